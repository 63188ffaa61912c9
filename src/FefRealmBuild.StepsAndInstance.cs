/*
 * Dresses each cliff line of a built realm with a row of boulders scaled to the drop, and defines
 * the live realm instance and the way-home gate. DressSteps reads the instance's ground function,
 * layout cliffs and already placed pieces. It walks each cliff across the realm, rejects spots
 * that are flat, claimed or crowded, and places scaled boulders through PlacePivot. It records
 * them in s_stepRocks and the bare-spot tallies. Instance caches its pushed-out entry point on
 * first use. The gate turns a use into a trip home or a quest return.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Jotunn.Managers;

namespace FairyRace
{
    // Realm Forge - the build: the steps of a realm dressed with boulders, and the live
    // instance of a built realm (its ground, its entry and its doorway zones).
    public static partial class FefRealmBuild
    {
        // A step is dressed with a whole line of boulders, not one; the build hands back the
        // boulders it placed, so the catalogue can place its dressing against them.
        public struct StepRock { public float X, Z, HalfLen, HalfDep; }
        /// <summary>
        /// Walks every cliff line from west to east edge in steps, sizing each boulder so its top
        /// clears the local drop plus the door lane; spots that cannot take one are tallied by
        /// reason in StepBare and StepBareWhy.
        /// </summary>
        public static void DressSteps(Instance inst, Transform parent)
        {
            // The static results and counters are reset first, so after the call they describe
            // only this realm.
            s_stepRocks.Clear();
            StepLines = StepBare = 0; StepBareWhy.Clear();
            var realm = inst.Realm; var L = realm.Layout;
            if (L.Cliffs == null || L.Cliffs.Count == 0) return;
            string forced = Environment.GetEnvironmentVariable("FEF_STEPROCK");
            if (forced == "none") return;
            var biome = realm.Biome?.Id ?? "";
            // A biome without its own list falls back to the two named rocks; templates under 0.5
            // m tall are dropped because the scale is divided by that top height.
            var wantTall = StepRockPrefabs.TryGetValue(biome, out var names) ? names : new[] { "rock1_mountain", "Rock_4" };
            var biomeT = wantTall.Select(n => Tpl(n)).Where(x => x != null && x.B.max.y >= 0.5f).ToList();
            // Generic rocks already in the biome list are excluded, so the fallback order never
            // repeats a template.
            var generic = new[] { "rock1_mountain", "cliff_mistlands1", "rock4_coast" }.Select(n => Tpl(n)).Where(x => x != null && x.B.max.y >= 0.5f && !biomeT.Contains(x)).ToList();
            void Bare(string why)
            {
                StepBare++;
                StepBareWhy.TryGetValue(why, out var count);
                StepBareWhy[why] = count + 1;
            }
            // With no usable template the lines are left undressed and StepLines stays at zero.
            if (biomeT.Count + generic.Count == 0) return;
            float R = inst.Radius;
            float ease = StepEase(inst);
            // a neighbour index over the pieces already placed, on a 4 m grid
            var near = new Dictionary<long, List<Vector2>>();
            // Every child already under parent is binned by its anchor-relative position; for
            // example x = -3, z = 9 lands in cell (-1, 2).
            foreach (var t in parent.GetComponentsInChildren<Transform>(true))
            {
                if (t == parent) continue;
                var p = t.position - inst.Anchor;
                int gi = Mathf.FloorToInt(p.x / 4f), gj = Mathf.FloorToInt(p.z / 4f);
                if (!near.TryGetValue(CellKey(gi, gj), out var bin)) near[CellKey(gi, gj)] = bin = new List<Vector2>();
                bin.Add(new Vector2(p.x, p.z));
            }
            // Scans every 4 m cell the square of side 2*rad touches, then does an exact circle
            // test, so a piece just across a cell border is still found.
            bool NearPiece(float x, float z, float rad)
            {
                int i0 = Mathf.FloorToInt((x - rad) / 4f), i1 = Mathf.FloorToInt((x + rad) / 4f);
                int j0 = Mathf.FloorToInt((z - rad) / 4f), j1 = Mathf.FloorToInt((z + rad) / 4f);
                for (int i = i0; i <= i1; i++) for (int j = j0; j <= j1; j++)
                        if (near.TryGetValue(CellKey(i, j), out var bin))
                            foreach (var p in bin) if ((p.x - x) * (p.x - x) + (p.y - z) * (p.y - z) < rad * rad) return true;
                return false;
            }
            // Samples a 5 by 3 grid over the footprint: x at -hl, -hl/2, 0, hl/2, hl and z at -hd,
            // 0, +hd. It returns the first reason met or "" when every sample is clear.
            string SpotWhy(float cx, float cz, float hl, float hd)
            {
                for (int k = -2; k <= 2; k++) for (int side = -1; side <= 1; side++)
                {
                    float x = cx + k * hl / 2, z = cz + side * hd;
                    var why = StepLayoutWhy(inst, x, z); if (why != "") return why;
                    // Each occupied entry stores its radius in y, widened here by 0.4 m.
                    foreach (var o in s_occ) { float dx = x - o.x, dz = z - o.z, rr = o.y + 0.4f; if (dx * dx + dz * dz < rr * rr) return "claimed"; }
                    if (NearPiece(x, z, StepPieceClear)) return "piece";
                }
                return "";
            }
            var rng = new RealmRng(realm.Seed, "steprocks");
            var claims = new List<Vector3>();
            var steproc = new List<string>();
            foreach (var l in L.Cliffs)
            {
                float lz = (float)l[0];
                // A flag of 1 marks a line dressed from the east; such lines skip the broad
                // boulder and allow a 7 m footprint instead of 6 m.
                bool fromEast = l[1] == 1;
                StepLines++;
                // The drop is measured once at x = 0, from just below the edge to just above it,
                // and only sets the first-guess scale.
                float drop = inst.Ground(0, lz + ease * 0.6f) - inst.Ground(0, lz - ease * 0.75f);
                // FEF_STEPROCK pins the prefab for an audit probe.
                string envRock = Environment.GetEnvironmentVariable("FEF_STEPROCK");
                RealmTpl low = null;
                if (!fromEast && StepLowRockPrefabs.TryGetValue(biome, out var lows))
                {
                    low = lows.Select(n => Tpl(n)).FirstOrDefault(q => q != null && q.B.max.y >= DoorLaneIn);
                    if (low == null) steproc.Add("no broad boulder (" + string.Join(", ", lows.Select(n => { var t = Tpl(n); return n + (t != null ? " top " + t.B.max.y.ToString("0.00") : " missing"); })) + ")");
                }
                // An environment override wins when it names a known template; an unknown name
                // yields null and falls through.
                var tpl = !string.IsNullOrEmpty(envRock) ? Tpl(envRock) : null;
                tpl = tpl ?? low ?? biomeT.Concat(generic).First();
                float topN = tpl.B.max.y;
                // Scales the template so its top sits 0.8 m over the drop; a 2 m tall rock on a 3
                // m drop gets (3 + 0.8) / 2 = 1.9.
                float scale = (Mathf.Max(1, drop) + 0.8f) / topN;
                float footL = Mathf.Clamp(tpl.B.extents.x * tpl.Go.transform.localScale.x * scale * 0.8f, 1.5f, fromEast ? 7 : 6);
                float footD = ease * 0.6f + 0.7f;
                steproc.Add(tpl.Name + " (top " + topN.ToString("0.0") + ", " + (2 * tpl.B.extents.x).ToString("0.0") + " x " + (2 * tpl.B.extents.z).ToString("0.0") + " m)");
                // The first boulder starts a random 0.3 to 1 footprint in from the west edge at 93
                // % of the radius, so rows on different lines do not line up.
                float edgeZ = lz - ease * 0.15f, x0 = -R * 0.93f + footL * (float)rng.Range(0.3, 1.0);
                while (x0 < R * 0.93f)
                {
                    // Ground is sampled at five points along the footprint: the lowest foot below
                    // the edge and the highest ground above it give the local cliff height.
                    float gLo = float.MaxValue, gHi = float.MinValue;
                    for (int k = -2; k <= 2; k++)
                    {
                        float xk = x0 + k * footL / 2;
                        gLo = Mathf.Min(gLo, Mathf.Min(inst.Ground(xk, edgeZ - footD), inst.Ground(xk, edgeZ)));
                        gHi = Mathf.Max(gHi, inst.Ground(xk, lz + ease * 0.6f));
                    }
                    float cliff = gHi - gLo;
                    // Under 1 m of height difference no boulder is needed; the walk moves 0.8 of a
                    // footprint on.
                    if (cliff < 1) { Bare("flat"); x0 += footL * 0.8f; continue; }
                    // The boulder is sunk by carriers metres, growing with the cliff, so its base
                    // stays buried on uneven ground.
                    float carriers = 0.15f + 0.05f * cliff;
                    // want is the vertical scale whose top reaches cliff height plus the door lane
                    // above the sunk base.
                    float want = (cliff + carriers + DoorLaneIn) / topN; // door lane above the cliff
                    float sx = 0, sz = 0, fL = 0, fD = 0;
                    string why = "";
                    // Each try proposes length and depth factors, clamped relative to want; the
                    // first try whose footprint, padded by the door lane in depth, is clear is
                    // kept.
                    foreach (var t in StepTries)
                    {
                        sx = Mathf.Clamp(footL * t.x / Mathf.Max(0.2f, tpl.B.extents.x), want * SettleRigidDrop, want * 2);
                        sz = Mathf.Clamp(footD * t.y / Mathf.Max(0.2f, tpl.B.extents.z), want * 0.12f, want * 2);
                        fL = tpl.B.extents.x * sx * tpl.Go.transform.localScale.x;
                        fD = tpl.B.extents.z * sz * tpl.Go.transform.localScale.z;
                        why = SpotWhy(x0, edgeZ, fL, fD + DoorLaneIn);
                        if (why == "") break;
                    }
                    // If every try is blocked, the last reason is tallied and the walk moves only
                    // half a footprint so a nearby spot can still be tried.
                    if (why != "") { Bare(why); x0 += footL * 0.5f; continue; }
                    var slot = new Vector3(sx, want, sz);
                    // The boulder faces either way at random, with up to 8 degrees of jitter.
                    var rot = Quaternion.Euler(0, (rng.F() < 0.5 ? 0 : 180) + (float)rng.Range(-8, 8), 0);
                    var scaled = Vector3.Scale(tpl.Go.transform.localScale, slot);
                    // The template's horizontal bounds centre is scaled and rotated, then
                    // subtracted, so the visible rock rather than its pivot sits on x0 and edgeZ.
                    var rotCen = rot * Vector3.Scale(new Vector3(tpl.B.center.x, 0, tpl.B.center.z), scaled);
                    var pos = inst.Anchor + new Vector3(x0, gLo - carriers, edgeZ) - new Vector3(rotCen.x, 0, rotCen.z);
                    if (PlacePivot(tpl, pos, rot, slot, parent, nameof(FefRealmBuild), nameof(DressSteps)) != null)
                    {
                        s_stepRocks.Add(new StepRock { X = x0, Z = edgeZ, HalfLen = fL, HalfDep = fD });
                        // A successful boulder also lays a row of claim circles of radius fD along
                        // its length, spaced at least 0.8 m apart.
                        for (float fx = x0 - fL + fD * 0.5f; fx <= x0 + fL; fx += Mathf.Max(0.8f, fD))
                            claims.Add(new Vector3(fx, edgeZ, fD));
                    }
                    // The walk advances by 1.55 half-lengths whether or not the placement
                    // succeeded.
                    x0 += fL * 1.55f;
                }
            }
            // Claims are registered only after every line is walked.
            foreach (var o in claims) Claim(o.x, o.y, o.z);
            Jotunn.Logger.LogInfo("Realm Forge: steps dressed: " + StepLines + " lines, " + s_stepRocks.Count + " rocks (" + string.Join("; ", steproc) + "), " + StepBare + " spots bare (" + string.Join(", ", StepBareWhy.Select(kv => kv.Key + " " + kv.Value)) + ")");
        }

        /// <summary>
        /// Puts i in the high 32 bits and j, zero-extended, in the low 32 bits, so each cell pair
        /// gets its own key; (-1, 2) gives 0xFFFFFFFF00000002.
        /// </summary>
        internal static long CellKey(int i, int j) => ((long)i << 32) ^ (uint)j;

        public class Instance { public string Key; public Realm Realm; public Vector3 Anchor; public GameObject Root, Shell, Details, Skirt; public Texture2D GroundTex, MaskTex; public float WaterY; public bool Sea; public float Radius; public List<FefRealmAudit.Rec> Placed; public float BuildMs; public int BuildObjects;
            public List<FefRealmBuild.DoorZone> Doorways;
            /// <summary>
            /// Uses the shifted layout entry and stands 0.6 m over the ground; on a boardwalk
            /// layout it is raised to at least 2.1 m over the water.
            /// </summary>
            public Vector3 Entry => Anchor + new Vector3((float)Realm.Layout.Entry[0] + EntryShift().x, Mathf.Max(Ground((float)Realm.Layout.Entry[0] + EntryShift().x, (float)Realm.Layout.Entry[1] + EntryShift().y) + 0.6f, Realm.Layout.Boardwalk ? WaterY + 2.1f : -999f), (float)Realm.Layout.Entry[1] + EntryShift().y);
            private Vector2? m_entryShift;
            // the entry is pushed out of any standing structure's footprint; a shift of more
            // than 2 m is dropped
            public Vector2 EntryShift()
            {
                // The shift is computed once and cached, so later layout changes are not picked
                // up.
                if (m_entryShift.HasValue) return m_entryShift.Value;
                var e = Realm.Layout.Entry;
                var at = new Vector2((float)e[0], (float)e[1]);
                // Up to four passes, since pushing out of one structure can land inside another; a
                // pass that moves nothing ends the loop.
                for (int pass = 0; pass < 4; pass++)
                {
                    bool moved = false;
                    foreach (var s in Realm.Layout.Structs)
                    {
                        // Ghosts, fields, docks and bridges are not treated as solid footprints.
                        if (s.Ghost || s.Field || s.Module == "dock" || s.Module == "bridge") continue;
                        var local = Quaternion.Euler(0, (float)s.Rot, 0) * new Vector3(at.x - (float)s.X, 0, at.y - (float)s.Z);
                        float hw = (float)s.W / 2 + StepPieceClear, hd = (float)s.D / 2 + StepPieceClear;
                        if (Mathf.Abs(local.x) >= hw || Mathf.Abs(local.z) >= hd) continue;
                        // The point leaves along the axis with the smaller overlap, ending 0.01 m
                        // past the padded edge.
                        if (hw - Mathf.Abs(local.x) < hd - Mathf.Abs(local.z)) local.x = Mathf.Sign(local.x) * (hw + 0.01f);
                        else local.z = Mathf.Sign(local.z) * (hd + 0.01f);
                        var back = Quaternion.Euler(0, -(float)s.Rot, 0) * local;
                        at = new Vector2((float)s.X + back.x, (float)s.Z + back.z);
                        moved = true;
                    }
                    if (!moved) break;
                }
                var shift = at - new Vector2((float)e[0], (float)e[1]);
                // If the pushes add up to more than 2 m, the unshifted layout entry is used.
                m_entryShift = shift.magnitude > 2f ? Vector2.zero : shift;
                return m_entryShift.Value;
            }
            public System.Func<float, float, float> GroundFn;
            public System.Func<float, float, float> GroundRaw;
            public float Ground(float x, float z) => GroundFn(x, z);
            public float[] HeightGrid;
            public Vector3 World(double x, double z, float dy = 0) => Anchor + new Vector3((float)x, Ground((float)x, (float)z) + dy, (float)z);
            /// <summary>
            /// True inside the radius times pad horizontally and from 80 m below to 260 m above the
            /// anchor.
            /// </summary>
            public bool Contains(Vector3 p, float pad = 1.15f) { var d = p - Anchor; var xz = new Vector2(d.x, d.z).magnitude; return xz < Radius * pad && d.y > -80 && d.y < 260; }
        }

        public class DoorZone { public RStruct S; public Quaternion Face; public Vector3 Centre; public float Front, Floor; }
    }

    public class FefRealmGate : UnityEngine.MonoBehaviour, Hoverable, Interactable
    {
        public string Key;
        public string GetHoverText()
        {
            // The return-to-giver line appears only when the local player has a job here, with a
            // pay reminder once it is done.
            string text = "Way home\n[<color=yellow><b>$KEY_Use</b></color>] Leave " + (FefRealm.Find(Key)?.Realm.Name ?? "this place");
            RQuest j = Player.m_localPlayer != null ? FefQuestTravel.JobHere(Player.m_localPlayer) : null;
            if (j != null)
                text += "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Back to " + FefRealmPlus.RealmName(j.Giver) + " (free" + (j.Done ? " - collect your pay" : "") + ")";
            text += "\n<size=13><color=#c0c0c0>The world map: fef realm worldmap</color></size>";
            return FefLoc.L(FefRealmNpc.Loc(text));
        }
        public string GetHoverName() => FefLoc.L("Way home");
        public float GetHoverOffset() => 2f;
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Holds and any user other than the local player are ignored.
            if (hold || user is not Player p || p != Player.m_localPlayer) return false;
            // An alternate use with a job returns to the giver and shows the first message line
            // top-left; without a job it falls through to the plain trip home.
            if (alt) { var job = FefQuestTravel.JobHere(p); if (job != null) { var msg = FefQuestTravel.Return(p); FefAdmin.Out(msg); p.Message(MessageHud.MessageType.TopLeft, FefLoc.L(msg.Split('\n')[0]), 0, null, false); return true; } }
            FefAdmin.Out(FefRealm.ReturnHome(p));
            return true;
        }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }
}
