using System.Globalization;
using System.Linq;

namespace FairyRace {
    // one morph line: a deformation of the head around a point, optionally mirrored
    public class HeadMorph {
        public UnityEngine.Vector3 At;        // centre of the morph
        public UnityEngine.Vector3 R = new UnityEngine.Vector3(0.03f, 0.03f, 0.03f); // reach per axis
        public UnityEngine.Vector3 Scale = UnityEngine.Vector3.one;
        public UnityEngine.Vector3 Move;             // offset applied by the morph
        public float Core;                          // fraction of the reach at full strength, at most 0.9
        public bool Mirror;
        public string Text = "";                    // the line it came from, for the report

        // ─── text format ───
        //   morph [mirror] at=x,y,z [r=2,4,4] [scale=2,0.6,1] move=x,y,z [core=0.75]
        // a single number fills every axis

        public static HeadMorph Parse(string[] tok) {
            var m = new HeadMorph();
            // tok[0] is the line's keyword and is skipped.
            for (int i = 1; i < tok.Length; i++) {
                // Matched case-sensitively, unlike the keys below, which are lowercased.
                if (tok[i] == "mirror") { m.Mirror = true; continue; }
                int eq = tok[i].IndexOf('=');
                // Other words without '=' are ignored, as are unknown keys.
                if (eq < 0) continue;

                string key = tok[i].Substring(0, eq).ToLowerInvariant();
                var p = tok[i].Substring(eq + 1).Split(',')
                                  .Select(s => float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture)).ToArray();
                UnityEngine.Vector3 v = p.Length >= 3 ? new UnityEngine.Vector3(p[0], p[1], p[2])
                                                      : new UnityEngine.Vector3(p[0], p[0], p[0]);
                switch (key) {
                    case "at": m.At = v; break;
                    case "r": m.R = v; break;
                    case "move": m.Move = v; break;
                    case "scale": m.Scale = v; break;
                    // Only the first value counts; it is clamped to 0..0.9.
                    case "core": m.Core = UnityEngine.Mathf.Clamp(p[0], 0f, 0.9f); break;
                }
            }
            m.Text = string.Join(" ", tok);
            return m;
        }
    }
}
