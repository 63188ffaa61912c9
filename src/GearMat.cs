using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Describes how a gear piece should look on the player's body.
    /// </summary>
    public struct GearMat : System.IEquatable<GearMat>
    {
        public Color C;          // tint
        public float Metal;      // 0 dull .. 1 mirror
        public float Smooth;     // 0 rough .. 1 glossy
        public float Glow;       // emission strength (0 = none)
        public string Tex;        // optional Valheim built-in texture hint: "leather","weave","fur","stone", null
        public bool Cutout;       // alpha-cutout
        public bool Plain;        // force flat untextured (ignore hint) e.g. leather trims

        /// <summary>
        /// Cutout and Plain always start false and must be set afterwards. rough (1 - smooth),
        /// gloss (smooth), metallic (metal), emit (glow) and alpha (the tint's alpha) win when
        /// given; crevice (a cavity shade the material template has no slot for) is not kept.
        /// </summary>
        public GearMat(Color c, float metal = 0f, float smooth = 0.25f, float glow = 0f, string tex = null,
                       float rough = -1f, float gloss = -1f, float metallic = -1f, float alpha = -1f, float emit = -1f, float crevice = 0f)
        {
            C = c; Metal = metal; Smooth = smooth; Glow = glow; Tex = tex; Cutout = false; Plain = false;
            if (rough >= 0f) Smooth = 1f - rough;
            if (gloss >= 0f) Smooth = gloss;
            if (metallic >= 0f) Metal = metallic;
            if (alpha >= 0f) C.a = alpha;
            if (emit >= 0f) Glow = emit;
        }

        public bool Equals(GearMat o) => C == o.C && Metal == o.Metal && Smooth == o.Smooth && Glow == o.Glow
                                      && Tex == o.Tex && Cutout == o.Cutout && Plain == o.Plain;
        public override bool Equals(object o) => o is GearMat a && Equals(a);
        /// <summary>
        /// Smooth, Cutout and Plain are left out of the hash. Equal values still hash alike, but
        /// values differing only in those fields share a hash.
        /// </summary>
        public override int GetHashCode() => C.GetHashCode() ^ (Tex ?? "").GetHashCode() ^ Metal.GetHashCode()*7 ^ Glow.GetHashCode()*13;

        /// <summary>
        /// Rounds C to 3 decimals and the floats to 2, in the current culture, so Metal 0.851 and
        /// 0.849 both give "0.85" and share a key while Equals tells them apart.
        /// </summary>
        public string Key => C.ToString("F3") + "|" + Metal.ToString("F2") + "|" + Smooth.ToString("F2") + "|" + Glow.ToString("F2") + "|" + (Tex??"") + "|" + Cutout.ToString() + "|" + Plain.ToString();

        /// <summary>
        /// Only lowers values: Metal_ defaults 0.85/0.65 become 0.55/0.5, while Leather's 0/0.28
        /// stays. The texture hint is kept.
        /// </summary>
        public GearMat AsPlain() { var g = this; g.Plain = true; g.Metal = Mathf.Min(Metal, 0.55f); g.Smooth = Mathf.Min(Smooth, 0.5f); return g; }

        // ---------- palette ----------
        public static readonly Color Gold    = new Color(0.86f, 0.66f, 0.24f);
        public static readonly Color Silver  = new Color(0.78f, 0.80f, 0.84f);
        public static readonly Color Bronze  = new Color(0.72f, 0.46f, 0.20f);
        public static readonly Color Iron    = new Color(0.42f, 0.43f, 0.46f);
        public static readonly Color Steel   = new Color(0.60f, 0.63f, 0.68f);
        public static readonly Color Copper  = new Color(0.72f, 0.38f, 0.22f);
        public static readonly Color Black   = new Color(0.08f, 0.08f, 0.09f);
        public static readonly Color Bone    = new Color(0.86f, 0.82f, 0.7f);

        // ---------- factories ----------
        public static GearMat Leather(Color c)   => new GearMat(c, 0f,   0.28f, 0f,  "leather");
        public static GearMat Suede(Color c)     => new GearMat(c, 0f,   0.12f, 0f,  "leather");
        public static GearMat Cloth(Color c, string tex="weave") => new GearMat(c, 0f, 0.10f, 0f, tex);
        public static GearMat Fur(Color c)       => new GearMat(c, 0f,   0.05f, 0f,  "fur");
        /// <summary>
        /// The trailing underscore avoids a clash with the Metal field.
        /// </summary>
        public static GearMat Metal_(Color c, float smooth=0.65f) => new GearMat(c, 0.85f, smooth, 0f, null);
        public static GearMat Gem(Color c, float glow=0.35f)      => new GearMat(c, 0.2f, 0.92f, glow, null);
        public static GearMat Shine(Color c, float glow=1.2f)     => new GearMat(c, 0f, 0.6f, glow, null);
        public static GearMat Wood(Color c)      => new GearMat(c, 0f,   0.3f, 0f,  "leather");
        public static GearMat Stone(Color c)     => new GearMat(c, 0.05f, 0.55f, 0f, null);
        public static GearMat WeatheredStone(Color c) => new GearMat(c, 0f, 0.25f, 0f, "stone");
    }
}
