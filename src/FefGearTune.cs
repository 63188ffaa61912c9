/*
 * Keeps per-kind placement tweaks for fitted gear and measures how far worn sleeves sit from the
 * arm. FefGearTune loads a text file into a case-insensitive dictionary the first time any of its
 * public methods runs. Get turns an entry into a TRS matrix. Command edits the dictionary, writes
 * the file back, raises Version and calls FefGearWear.RefreshAll. FefGearArmGap skins the drawn
 * race body and each worn chest renderer on the CPU and maps arm vertices to (position along
 * segment, angle, radius). It then returns a text report of per-cell radius differences in
 * centimetres.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using Jotunn;
using UnityEngine;

namespace FairyRace
{
    // Moves/rotates/scales fitted gear pieces per kind. Tune in game with
    // `fef gear tune <kind> x y z [pitch yaw roll] [scale]`; the values are
    // saved to the gear tune file and every worn piece is rebuilt.
    public static class FefGearTune
    {
        /// <summary>
        /// Command accepts only these names, after lowercasing. Load does not check them, so a file
        /// line with any other kind is still kept and returned by Get.
        /// </summary>
        public static readonly string[] Kinds = new[]
        { "foot", "shin", "hand", "forearm", "finger", "ring", "neck", "waist", "head", "hood", "cape", "pouch", "ioun", "quiver", "wings" };

        /// <summary>
        /// Pos is a translation, Rot is Euler angles in degrees as passed to Quaternion.Euler, and
        /// Scale is one uniform factor.
        /// </summary>
        private struct T { public Vector3 Pos, Rot; public float Scale; }
        /// <summary>
        /// Null means not loaded yet, and Load is skipped once this exists. Keys compare
        /// case-insensitively.
        /// </summary>
        private static Dictionary<string, T> s_t;
        /// <summary>
        /// Goes up by one per applied Command, including resets, so a stored copy that differs
        /// means the tune changed since it was taken.
        /// </summary>
        public static int Version;

        /// <summary>
        /// FefCfg.DevFile gets the file name plus a default path in a FifthEditionFantasy folder
        /// under the BepInEx config directory.
        /// </summary>
        private static string PathFile => FefCfg.DevFile("gear-tune.txt",
            Path.Combine(Path.Combine(Paths.ConfigPath, "FifthEditionFantasy"), "gear-tune.txt"));

        /// <summary>
        /// Lazy load that runs once per session: edits made to the file by hand after the first
        /// call are not re-read.
        /// </summary>
        private static void Load()
        {
            if (s_t != null)
            {
                return;
            }
            // Created before the read, so a missing or unreadable file still leaves an empty,
            // non-null dictionary and no retry happens.
            s_t = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (!File.Exists(PathFile))
                {
                    return;
                }
                foreach (string line in File.ReadAllLines(PathFile))
                {
                    string[] p = line.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    // A line needs the kind plus at least seven numbers; for example "hand 0 0.02
                    // 0 0 90 0" has only seven tokens and is dropped. Extra tokens past the
                    // seventh number are parsed but unused.
                    if (p.Length < 8 || p[0].StartsWith("#"))
                    {
                        continue;
                    }
                    // Every token after the kind is parsed. A line with a non-numeric token is
                    // skipped with a warning; the other lines still load.
                    float[] v;
                    try
                    {
                        // Only FormatException is caught here; any other exception reaches the
                        // outer catch, which stops reading the remaining lines.
                        v = p.Skip(1).Select(x => float.Parse(x,
                            CultureInfo.InvariantCulture)).ToArray();
                    }
                    catch (FormatException)
                    {
                        Jotunn.Logger.LogWarning("Gear tune: bad number in line: " + line);
                        continue;
                    }
                    // A later line for the same kind overwrites an earlier one.
                    s_t[p[0]] = new T { Pos = new Vector3(v[0], v[1], v[2]),
                        Rot = new Vector3(v[3], v[4], v[5]), Scale = v[6] };
                }
            }
            catch (Exception e)
            {
                // Whatever was loaded before the failure stays in use.
                Jotunn.Logger.LogWarning($"Gear tune: {e.Message}");
            }
        }

        /// <summary>
        /// Rewrites the whole file from the dictionary, header first; the header starts with '#' so
        /// Load skips it.
        /// </summary>
        private static void Save()
        {
            try
            {
                // Creates the config folder if it does not exist yet.
                Directory.CreateDirectory(Path.GetDirectoryName(PathFile));
                var ci = CultureInfo.InvariantCulture;
                // Numbers use "0.####", so 0.123456 is saved as 0.1235 and a reload can differ
                // slightly from the values held in memory.
                File.WriteAllLines(PathFile, new[] { "# kind x y z pitch yaw roll scale  (fef gear tune)" }
                    .Concat(s_t.Select(kv => kv.Key + " " + string.Join(" ",
                        new[] { kv.Value.Pos.x, kv.Value.Pos.y, kv.Value.Pos.z,
                            kv.Value.Rot.x, kv.Value.Rot.y, kv.Value.Rot.z, kv.Value.Scale }
                        .Select(x => x.ToString("0.####", ci)).ToArray()))).ToArray());
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning($"Gear tune: {e.Message}");
            }
        }

        /// <summary>
        /// Returns identity for a null or untuned kind, which leaves such pieces where they are.
        /// </summary>
        public static Matrix4x4 Get(string kind)
        {
            Load();
            if (kind == null || !s_t.TryGetValue(kind, out T t))
            {
                return Matrix4x4.identity;
            }
            // A saved scale of 0 or below is treated as 1, so a file scale of -2 yields an
            // unscaled matrix.
            return Matrix4x4.TRS(t.Pos, Quaternion.Euler(t.Rot),
                Vector3.one * (t.Scale <= 0f ? 1f : t.Scale));
        }

        /// <summary>
        /// One-line summary for the usage text, or "none" when nothing is tuned. Rotation is
        /// printed in whole degrees.
        /// </summary>
        public static string Text()
        {
            Load();
            return s_t.Count == 0 ? "none"
                : string.Join("; ", s_t.Select(kv =>
                    kv.Key + " " + kv.Value.Pos.ToString("F3") + " " + kv.Value.Rot.ToString("F0")
                    + " x" + kv.Value.Scale.ToString("0.00")).ToArray());
        }

        /// <summary>
        /// a[0] is the kind and a[1..7] are numbers or the word "reset". The reply string is the
        /// only feedback.
        /// </summary>
        public static string Command(string[] a)
        {
            Load();
            if (a.Length == 0)
            {
                return "Usage: fef gear tune <" + string.Join("|", Kinds) + "> <x> <y> <z> [pitch] [yaw]"
                    + " [roll] [scale], or fef gear tune <kind> reset. Now: " + Text();
            }
            // Lowercased, so "Hand" is stored under "hand".
            string kind = a[0].ToLowerInvariant();
            if (!Kinds.Contains(kind))
            {
                return "Unknown kind '" + kind + "'. Kinds: " + string.Join(", ", Kinds);
            }
            if (a.Length >= 2 && a[1].Equals("reset", StringComparison.OrdinalIgnoreCase))
            {
                // Removing a kind that has no entry is harmless; the file is still saved and the
                // pieces rebuilt.
                s_t.Remove(kind);
            }
            else
            {
                var ci = CultureInfo.InvariantCulture;
                // Defaults for values not given: zero position and rotation, scale 1. So "hand 0
                // 0.02 0" gives Pos (0, 0.02, 0), no rotation, scale 1.
                float[] v = { 0, 0, 0, 0, 0, 0, 1 };
                // Reads at most seven numbers; further arguments are ignored.
                for (int i = 1; i < a.Length && i <= 7; i++)
                {
                    // Invariant culture with NumberStyles.Float rejects "1,5". A bad value returns
                    // before the dictionary, file or Version change.
                    if (!float.TryParse(a[i], NumberStyles.Float, ci, out v[i - 1]))
                    {
                        return "Not a number: " + a[i];
                    }
                }
                s_t[kind] = new T { Pos = new Vector3(v[0], v[1], v[2]),
                    Rot = new Vector3(v[3], v[4], v[5]), Scale = v[6] };
            }
            // The file is written before Version rises and before the rebuild runs, and a failed
            // save is only logged.
            Save();
            Version++;
            // n is the count RefreshAll returns and is reported as pieces rebuilt.
            int n = FefGearWear.RefreshAll();
            // After a reset the entry is gone, so the reply shows "reset" instead of values.
            return "Gear tune " + kind + ": " + (s_t.TryGetValue(kind, out T t) ? t.Pos.ToString("F3") + " "
                + t.Rot.ToString("F0") + " x" + t.Scale.ToString("0.00") : "reset")
                + " (rebuilt " + n + " pieces).";
        }
    }

    // Probe for the sleeve-vs-arm gap: skins the drawn race body and the worn
    // chest pieces, takes the vertices whose dominant bone is an arm segment,
    // bins them to a cylindrical grid around the segment and reports the gap
    // per cell in cm.
    public static class FefGearArmGap
    {
        /// <summary>
        /// Paired by index with Tail: segment i runs from bone Segs[i] to bone Tail[i], for example
        /// LeftArm to LeftForeArm.
        /// </summary>
        private static readonly string[] Segs =
        { "LeftArm", "LeftForeArm", "RightArm", "RightForeArm" };
        private static readonly string[] Tail =
        { "LeftForeArm", "LeftHand", "RightForeArm", "RightHand" };

        /// <summary>
        /// Linear blend skinning in the current pose: each bone's world matrix times its bindpose
        /// moves the vertex, and the results are averaged by weight. dom gets the name of each
        /// vertex's highest-weight bone.
        /// </summary>
        private static Vector3[] Skin(SkinnedMeshRenderer r, out string[] dom)
        {
            Mesh m = r.sharedMesh;
            Vector3[] v = m.vertices;
            BoneWeight[] w = m.boneWeights;
            Transform[] bones = r.bones;
            Matrix4x4[] bp = m.bindposes;
            var skin = new Matrix4x4[bones.Length];
            var names = new string[bones.Length];
            for (int i = 0; i < bones.Length; i++)
            {
                // A null bone gets identity and the name "?".
                skin[i] = bones[i] != null ? bones[i].localToWorldMatrix * bp[i] : Matrix4x4.identity;
                names[i] = bones[i] != null ? bones[i].name : "?";
            }
            var outw = new Vector3[v.Length];
            dom = new string[v.Length];
            for (int i = 0; i < v.Length; i++)
            {
                BoneWeight k = w[i];
                Vector3 acc = Vector3.zero;
                float sw = 0f;
                // Starts from slot 0 even when its weight is zero. Strict ">" means ties keep the
                // earlier slot, so a 0.5/0.5 split goes to boneIndex0.
                int dmg = k.boneIndex0;
                float dmgW = k.weight0;
                // Slots with zero weight or an index past the bone list add nothing.
                if (k.weight0 > 0f && k.boneIndex0 < skin.Length)
                {
                    acc += k.weight0 * skin[k.boneIndex0].MultiplyPoint3x4(v[i]);
                    sw += k.weight0;
                }
                if (k.weight1 > 0f && k.boneIndex1 < skin.Length)
                {
                    acc += k.weight1 * skin[k.boneIndex1].MultiplyPoint3x4(v[i]);
                    sw += k.weight1;
                    if (k.weight1 > dmgW)
                    {
                        dmg = k.boneIndex1;
                        dmgW = k.weight1;
                    }
                }
                if (k.weight2 > 0f && k.boneIndex2 < skin.Length)
                {
                    acc += k.weight2 * skin[k.boneIndex2].MultiplyPoint3x4(v[i]);
                    sw += k.weight2;
                    if (k.weight2 > dmgW)
                    {
                        dmg = k.boneIndex2;
                        dmgW = k.weight2;
                    }
                }
                if (k.weight3 > 0f && k.boneIndex3 < skin.Length)
                {
                    acc += k.weight3 * skin[k.boneIndex3].MultiplyPoint3x4(v[i]);
                    sw += k.weight3;
                    if (k.weight3 > dmgW)
                    {
                        dmg = k.boneIndex3;
                        dmgW = k.weight3;
                    }
                }
                // Dividing by the summed weight renormalises. For example 0.6 on A and 0.4 on B
                // gives 0.6·A + 0.4·B. With no usable weight the vertex keeps its mesh-space
                // position.
                outw[i] = sw > 0f ? acc / sw : v[i];
                dom[i] = dmg < names.Length ? names[dmg] : "?";
            }
            return outw;
        }

        /// <summary>
        /// Builds the report line by line; tag only labels the header. Exceptions end up in the
        /// text rather than being thrown.
        /// </summary>
        public static string Run(Player p, string tag)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("== armgap " + tag + " (drawn world space, cm; cells " + 6
                + "x" + 12 + ")");
            try
            {
                FefRaceModelBody body = p.GetComponent<FefRaceModelBody>();
                GameObject drawn = body != null ? body.DrawnInst() : null;
                SkinnedMeshRenderer race = null;
                if (drawn != null)
                {
                    // Picks the child renderer with the most vertices, inactive ones included,
                    // leaving out FEF_Skin and FEF_Lining.
                    foreach (SkinnedMeshRenderer rr in drawn.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    {
                        if (rr.sharedMesh != null && rr.name != "FEF_Skin"
                            && rr.name != "FEF_Lining"
                            && (race == null || rr.sharedMesh.vertexCount > race.sharedMesh.vertexCount))
                        {
                            race = rr;
                        }
                    }
                }
                // Skin reads vertex data, so an unreadable mesh ends the report here.
                if (race == null || !race.sharedMesh.isReadable)
                {
                    sb.AppendLine("no readable race body");
                    return sb.ToString();
                }
                Vector3[] raceW = Skin(race, out string[] raceDom);
                var raceBones = new Dictionary<string, Transform>();
                // Name-to-bone map; the first bone with each name wins.
                foreach (Transform bn in race.bones)
                {
                    if (bn != null && !raceBones.ContainsKey(bn.name))
                    {
                        raceBones[bn.name] = bn;
                    }
                }
                // worn chest pieces, skinned per renderer on their own skeleton
                var shells = new List<KeyValuePair<string, KeyValuePair<Vector3[], string[]>>>();
                VisEquipment visEq = p.GetComponent<VisEquipment>();
                List<GameObject> insts = visEq != null ? visEq.m_chestItemInstances : null;
                if (insts != null)
                {
                    foreach (GameObject inst in insts)
                    {
                        if (inst == null)
                        {
                            continue;
                        }
                        foreach (SkinnedMeshRenderer sr in inst.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                        {
                            if (sr.sharedMesh == null || !sr.sharedMesh.isReadable)
                            {
                                continue;
                            }
                            Vector3[] w2 = Skin(sr, out string[] d2);
                            shells.Add(new KeyValuePair<string, KeyValuePair<Vector3[], string[]>>(
                                inst.name + "/" + sr.name, new KeyValuePair<Vector3[], string[]>(w2, d2)));
                        }
                    }
                }
                sb.AppendLine("race " + race.name + " (" + raceW.Length + " vertices); chest piece renderers " + shells.Count);
                // Counts vertices per dominant bone and prints the 14 largest counts in descending
                // order.
                var hist = new Dictionary<string, int>();
                foreach (string d3 in raceDom)
                {
                    hist.TryGetValue(d3, out int c3);
                    hist[d3] = c3 + 1;
                }
                var hl = new List<KeyValuePair<string, int>>(hist);
                hl.Sort((x, y) => y.Value.CompareTo(x.Value));
                var hs = new System.Text.StringBuilder();
                for (int j = 0; j < Math.Min(14, hl.Count); j++)
                {
                    hs.Append(hl[j].Key + "=" + hl[j].Value + " ");
                }
                sb.AppendLine("race dominant-bone histogram: " + hs);
                var rs = new System.Text.StringBuilder();
                foreach (KeyValuePair<string, Transform> bn in raceBones)
                {
                    // Lists bones whose names contain "Fore" or "Hand" but no finger name, with
                    // their world positions.
                    if (bn.Key.Contains("Fore") || (bn.Key.Contains("Hand") && !bn.Key.Contains("Index")
                        && !bn.Key.Contains("Thumb") && !bn.Key.Contains("Middle") && !bn.Key.Contains("Ring")
                        && !bn.Key.Contains("Pinky")))
                    {
                        rs.Append(bn.Key + "(" + (raceBones.ContainsKey(bn.Key) ? bn.Value.position.ToString("0.00") : "") + ") ");
                    }
                }
                sb.AppendLine("fore/hand bones: " + rs);
                for (int i = 0; i < Segs.Length; i++)
                {
                    Transform body0, tail0;
                    // Both ends of the segment are needed to define its axis.
                    if (!raceBones.TryGetValue(Segs[i], out body0) || !raceBones.TryGetValue(Tail[i], out tail0))
                    {
                        sb.AppendLine(Segs[i] + ": bone missing");
                        continue;
                    }
                    // o is the segment bone, ax the unit direction toward the tail bone, and len
                    // the segment length in world units. Segments under 1e-4 long are skipped
                    // without a line.
                    Vector3 o = body0.position;
                    Vector3 ax = tail0.position - o;
                    float len = ax.magnitude;
                    if (len < 1e-4f)
                    {
                        continue;
                    }
                    ax /= len;
                    Matrix4x4 wl = body0.worldToLocalMatrix;
                    var rEnds = new List<Vector3>();
                    for (int j = 0; j < raceW.Length; j++)
                    {
                        if (raceDom[j] != Segs[i])
                        {
                            continue;
                        }
                        Vector3 r1 = raceW[j] - o;
                        // t is 0 at the segment bone and 1 at the tail. With len 0.25, a vertex
                        // projecting 0.1 along the axis gets t 0.4. Race vertices get a 5% margin
                        // past each end.
                        float t1 = Vector3.Dot(r1, ax) / len;
                        if (t1 < -0.05f || t1 >= 1.05f)
                        {
                            continue;
                        }
                        // d1 is the offset at right angles to the axis. Vertices almost on the
                        // axis are dropped. Each sample is packed as (t, angle, radius).
                        Vector3 d1 = r1 - ax * (t1 * len);
                        float rr1 = d1.magnitude;
                        if (rr1 >= 0.00001f)
                        {
                            rEnds.Add(new Vector3(t1, FefRaceModelBody.GaAngle(wl, ax, d1), rr1));
                        }
                    }
                    // Fewer than 12 race samples is reported and the segment is skipped.
                    if (rEnds.Count < 12)
                    {
                        sb.AppendLine(Segs[i] + ": race segment has " + rEnds.Count + " vertices");
                        continue;
                    }
                    // The grid built from the race samples supplies the cell index and the values
                    // in V that shell radii are compared with.
                    FefRaceModelBody.GaGrid grid = FefRaceModelBody.GaGrid.Build(rEnds, RaceModel.GaPct);
                    // Sorted race radii, used for the percentile figures in the last line.
                    var raceDistSorted = new List<float>();
                    foreach (Vector3 e in rEnds)
                    {
                        raceDistSorted.Add(e.z);
                    }
                    raceDistSorted.Sort();
                    foreach (KeyValuePair<string, KeyValuePair<Vector3[], string[]>> sv in shells)
                    {
                        Vector3[] sw = sv.Value.Key;
                        string[] sd = sv.Value.Value;
                        var gap = new Dictionary<int, float>();
                        // per cell: smallest and largest shell radius
                        var wallMax = new Dictionary<int, float>();
                        for (int j = 0; j < sw.Length; j++)
                        {
                            if (sd[j] != Segs[i])
                            {
                                continue;
                            }
                            Vector3 r2 = sw[j] - o;
                            float t2 = Vector3.Dot(r2, ax) / len;
                            // Shell vertices count only in the middle of the segment, t from 0.05
                            // to 0.95, unlike the wider race range.
                            if (t2 < 0.05f || t2 > 0.95f)
                            {
                                continue;
                            }
                            Vector3 dd = r2 - ax * (t2 * len);
                            float rr2 = dd.magnitude;
                            if (rr2 < 0.00001f)
                            {
                                continue;
                            }
                            // The cell index encodes the t bin and angle bin as bin·12 + angle,
                            // read back below as [c / 12, c % 12].
                            int c = grid.Cell(t2, FefRaceModelBody.GaAngle(wl, ax, dd), out _, out _);
                            if (!gap.TryGetValue(c, out float pv) || rr2 < pv)
                            {
                                gap[c] = rr2;
                            }
                            if (!wallMax.TryGetValue(c, out float wv) || rr2 > wv)
                            {
                                wallMax[c] = rr2;
                            }
                        }
                        // A chest piece with no matching vertices on this segment adds no lines.
                        if (gap.Count == 0)
                        {
                            continue;
                        }
                        var cellVals = new List<float>();
                        foreach (KeyValuePair<int, float> g in gap)
                        {
                            // Innermost shell radius minus the grid value, ×100 for centimetres.
                            // Shell 0.052 against 0.045 gives 0.7. A negative value means the
                            // shell dips below it.
                            cellVals.Add((g.Value - grid.V[g.Key / 12, g.Key % 12]) * 100f);
                        }
                        cellVals.Sort();
                        var wallFail = new List<float>();
                        foreach (KeyValuePair<int, float> wv in wallMax)
                        {
                            // The same difference using the outermost shell radius per cell.
                            wallFail.Add((wv.Value - grid.V[wv.Key / 12, wv.Key % 12]) * 100f);
                        }
                        wallFail.Sort();
                        var deep = new System.Text.StringBuilder();
                        foreach (KeyValuePair<int, float> g in gap)
                        {
                            float want = (g.Value - grid.V[g.Key / 12, g.Key % 12]) * 100f;
                            // Cell 38 lists as "(t0.5,a2)": 38/12 is t bin 3, 3/6 is 0.5, and 38 %
                            // 12 is angle bin 2.
                            if (want < -1.5f)
                            {
                                deep.Append("(t" + (g.Key / 12 / 6f) + ",a" + g.Key % 12 + "):" + want.ToString("0.0") + " ");
                            }
                        }
                        // gap and wallMax gain keys together, so wallFail is not empty here. With
                        // 11 values, p50 is index 5, p90 is index 9 and max is index 10.
                        sb.AppendLine("  " + Segs[i] + " outer-surface gap cm p50/p90/max "
                            + wallFail[wallFail.Count / 2].ToString("0.0") + "/"
                            + wallFail[(int)(0.9f * (wallFail.Count - 1))].ToString("0.0") + "/"
                            + wallFail[wallFail.Count - 1].ToString("0.0")
                            + "; cells deeper than 1.5 cm inside [t-bin start,angle bin]: "
                            + (deep.Length > 0 ? deep.ToString() : "none"));
                        // Quartiles use integer indices Count/4, Count/2 and Count·3/4. Inside
                        // counts cells below -0.5 cm and loose counts cells above 2 cm.
                        sb.AppendLine(Segs[i] + " " + sv.Key + ": cells " + cellVals.Count
                            + " gap cm min/p25/med/p75/max " + cellVals[0].ToString("0.0") + "/"
                            + cellVals[cellVals.Count / 4].ToString("0.0") + "/"
                            + cellVals[cellVals.Count / 2].ToString("0.0") + "/"
                            + cellVals[cellVals.Count * 3 / 4].ToString("0.0") + "/"
                            + cellVals[cellVals.Count - 1].ToString("0.0")
                            + "; inside(<-0.5) " + cellVals.FindAll(x => x < -0.5f).Count
                            + " loose(>2) " + cellVals.FindAll(x => x > 2f).Count + "; race axis L "
                            + (len * 100f).ToString("0.0") + " cm; race arm radius p25/p50/p72/p90 "
                            + (raceDistSorted[raceDistSorted.Count / 4] * 100f).ToString("0.0") + "/"
                            + (raceDistSorted[raceDistSorted.Count / 2] * 100f).ToString("0.0") + "/"
                            + (raceDistSorted[(int)(0.72f * (raceDistSorted.Count - 1))] * 100f).ToString("0.0") + "/"
                            + (raceDistSorted[(int)(0.9f * (raceDistSorted.Count - 1))] * 100f).ToString("0.0")
                            + " cm (n " + raceDistSorted.Count + ")");
                    }
                }
            }
            catch (Exception e)
            {
                // The whole exception text, stack included, follows whatever lines were already
                // written.
                sb.AppendLine("armgap failed: " + e);
            }
            return sb.ToString();
        }
    }
}
