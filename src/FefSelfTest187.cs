using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace FairyRace
{
    // v187, the length and shape sliders: proves a reshaped part actually changes on the character.
    //
    // For each race that can be reshaped (Tiefling/Kobold its tail, Skyfolk its birdwing) it proves:
    //   - packing a shape and reading it back round-trips, the race's own shape packs to "", and
    //     out-of-range values are clamped
    //   - the generated head kits are offered no slider, and FefRaceShape.Apply leaves them untouched
    //   - as built, each part is at its spec length and has a real mesh; the character is photographed
    //   - committing a shape saves it, writes the ZDO, rebuilds the parts (ShapeApplied names the
    //     kind), and the rebuilt part is at the reshaped length with a bigger mesh; photographed again
    //   - Skyfolk's reshaped birdwing opens to a bigger size, then folds back
    //   - resetting clears the local save and the ZDO and the parts go back to their spec length
    //   - the live preview (SetLiveShape) moves the tail without writing the ZDO, and clearing it
    //     puts the tail back
    //   - the height slider scales the visual transform, writes the ZDO, is photographed, then resets
    //   - the summary: shape rebuilds happened, no part failed to build, nothing went wrong
    //
    // Everything is put back at the end: the sliders, the height, the race, the gear, the wings, the day/night.
    public static class FefSelfTest187
    {
        /// <summary>
        /// A failed check throws with this text as its message, which ends the step that made it.
        /// </summary>
        private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }
        /// <summary>
        /// Photos go under the BepInEx root, in fef-photos/racesliders.
        /// </summary>
        private static string Dir { get { return Path.Combine(Path.Combine(BepInEx.Paths.BepInExRootPath, "fef-photos"), "racesliders"); } }

        /// <summary>
        /// Steps is lazy, so nothing runs, not even the folder creation, until this is enumerated;
        /// each yielded object is whatever Step returned.
        /// </summary>
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            foreach (object b in Steps(player, Step, Log)) yield return b;
        }

        /// <summary>
        /// Every camera offset is multiplied by the Visual scale, so a taller body is framed at the
        /// same relative distance. From behind it aims at the chest, otherwise at the head.
        /// </summary>
        private static void Photo(Player player, string tag, bool back)
        {
            Transform t = player.transform;
            Vector3 fwd = t.forward, right = t.right, up = Vector3.up;
            Transform vis = t.Find("Visual");
            float sx = vis != null ? vis.localScale.x : 1f;
            var g = GearBody.Of(player.m_visEquipment);
            // Without a Head or Spine2 bone the target falls back to a fixed height above the root
            // (1.70 or 1.30), also scaled by the body.
            Vector3 head = g.Bone("Head") != null ? g.Bone("Head").position + up * 0.08f * sx : t.position + up * 1.70f * sx;
            Vector3 chest = g.Bone("Spine2") != null ? g.Bone("Spine2").position : t.position + up * 1.30f * sx;
            if (back)
            {
                FefSelfTest180.Shot(tag + "_back.jpg", chest + (-fwd * 2.6f + up * 0.30f) * sx, chest, 46f, 640, Dir);
                FefSelfTest180.Shot(tag + "_side.jpg", chest + (right * 2.4f - fwd * 0.4f + up * 0.20f) * sx, chest, 46f, 640, Dir);
            }
            else
            {
                FefSelfTest180.Shot(tag + "_front34.jpg", head + (fwd * 0.85f + right * 0.55f + up * 0.05f) * sx, head, 40f, 640, Dir);
                FefSelfTest180.Shot(tag + "_back34.jpg", head + (-fwd * 0.80f + right * 0.60f + up * 0.15f) * sx, head, 40f, 640, Dir);
            }
        }

        // How big the race's part of this kind is: the largest mesh among the built parts of that kind.
        private static float Size(FairyRaceLooks looks, string kind)
        {
            float max = 0f;
            // Returns 0 when no part of this kind is built, which the as-built check treats as no
            // mesh.
            foreach (var kv in looks.PartSizes()) if (kv.Key == kind) max = Mathf.Max(max, kv.Value.magnitude);
            return max;
        }

        private static string ZShape(Player p, string kind)
        {
            // "?" is neither empty nor a saved shape, so with no valid net view the ZDO checks
            // fail instead of passing.
            if (p.m_nview == null || !p.m_nview.IsValid()) return "?";
            // A missing key reads back as "", the same as a cleared shape.
            return p.m_nview.GetZDO().GetString(("fairyrace.ap.shape." + kind).GetStableHashCode(), "");
        }

        private static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            Directory.CreateDirectory(Dir);
            // The race at the start, put back in the restore step.
            string before = Race.Get(player);

            List<ItemDrop.ItemData> kept = new List<ItemDrop.ItemData>();
            // Keyed by kind, so Tiefling and Kobold, which both reshape "tail", save it only once.
            Dictionary<string, string> savedShapes = new Dictionary<string, string>();   // kind -> raw, to put back
            float savedHeight = 1f;                                                      // ...and the body height
            bool dbg0 = EnvMan.instance != null && EnvMan.instance.m_debugTimeOfDay;
            float t0 = EnvMan.instance != null ? EnvMan.instance.m_debugTime : 0.5f;

            // The summary compares against these snapshots, so counts from earlier runs don't
            // count.
            int failed0 = FefRaceParts.Failed;
            int rebuilds0 = FefRaceShape.Rebuilds;
            List<string> problems = new List<string>();
            FairyRaceLooks looks = null;

            // (race, the kinds it can reshape, photographed from behind)
            var rows = new[] { ("Tiefling", new[] { "tail" }, false), ("Kobold", new[] { "tail" }, false),
                               ("Skyfolk", new[] { "birdwing" }, true) };

            // ---- setup: daylight, stow the gear, clean sliders ----
            yield return Step("v187 setup", () =>
            {
                if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = 0.5f; }
                // ToList copies the equipped list because unequipping changes it during the loop.
                foreach (var it in player.GetInventory().GetEquippedItems().ToList()) { kept.Add(it); player.UnequipItem(it, false); }
                // Clear any live preview first, then remember the saved shapes and height, then
                // clear every shape so the parts are built as the race made them.
                PlayerAppearanceCustom.ClearLiveEdit();
                // The wing is folded so the as-built birdwing size is measured folded.
                FefWingSync.TestOpen = false;
                foreach (var row in rows)
                    foreach (string kind in row.Item2)
                        if (!savedShapes.ContainsKey(kind)) savedShapes[kind] = PlayerAppearanceCustom.GetShapeRaw(player, kind) ?? "";
                savedHeight = PlayerAppearanceCustom.GetHeight(player);
                foreach (string kind in savedShapes.Keys) PlayerAppearanceCustom.CommitShape(player, kind, "");
                PlayerAppearanceCustom.CommitHeight(player, 1f);
                looks = player.GetComponent<FairyRaceLooks>();
                E(looks != null, "no FairyRaceLooks on the player");

                // A non-trivial shape has to survive packing and reading back.
                var full = new PartShape { Scale = 1.20f, Len = 0.80f, Wid = 1.10f, Curl = 1.5f };
                var back = FefRaceShape.Parse("horn", FefRaceShape.Format("horn", full));
                E(Mathf.Abs(back.Scale - 1.20f) < 0.01f && Mathf.Abs(back.Len - 0.80f) < 0.01f
                  && Mathf.Abs(back.Curl - 1.5f) < 0.01f,
                  "shape doesn't round-trip: " + FefRaceShape.Format("horn", full));
                // The race's identity shape is the empty shape.
                E(FefRaceShape.Format("horn", FefRaceShape.Identity("horn")) == "", "the race's own shape should pack to \"\"");
                // Every field is out of range here; the parsed Curl must come back at most 25 and
                // Scale at most 1.3.
                E(FefRaceShape.Parse("ear", "9|9|9|90").Curl <= 25f
                  && FefRaceShape.Parse("ear", "9|9|9|90").Scale <= 1.3f,
                  "out-of-range values aren't clamped");
            }, 0.6f);

            // ---- per race: build as the race, photo, reshape, rebuild, photo, reset ----
            foreach (var row in rows)
            {
                string race = row.Item1;
                string[] kinds = row.Item2;
                bool back = row.Item3;

                // Step-local scratch lives in the step's own closure: the values must match
                // between the steps, and a field on the class would go stale across two races.
                Dictionary<string, float> spec0 = new Dictionary<string, float>();
                Dictionary<string, float> size0 = new Dictionary<string, float>();

                yield return Step("v187 " + race, () =>
                {
                    Race.Set(player, race);
                }, 1.8f);

                // The race's own look: built, with a real size, photographed.
                yield return Step("v187 " + race + " as built", () =>
                {
                    LookSpec spec = RaceLooks.Get(race);
                    E(spec != null, "no look for " + race);
                    List<string> offered = FefRaceShape.Kinds(spec);
                    // The generated head kits: no slider may touch them.
                    foreach (LookPart p in spec.Parts.Where(FefRaceShape.IsGeneratedKit))
                    {
                        E(!offered.Contains(p.Kind), race + ": the generated head kit " + p.Model + " is offered a slider (" + string.Join(", ", offered.ToArray()) + ")");
                        // A generated kit must come back as the very same instance, not a reshaped
                        // copy.
                        E(ReferenceEquals(FefRaceShape.Apply(p, new PartShape { Scale = 1.25f, Len = 1.20f, Wid = 0.85f, Curl = 1f }), p),
                          race + ": the generated head kit " + p.Model + " was reshaped");
                    }
                    Log("  " + race + " sliders: " + string.Join(", ", offered.ToArray()));
                    foreach (string kind in kinds)
                    {
                        LookPart p = spec.Parts.FirstOrDefault(q => q.Kind == kind);
                        E(p != null, race + " has no " + kind);
                        // The spec length and the built size are kept for the reshaped and reset
                        // checks later in this race.
                        spec0[kind] = p.Len;
                        size0[kind] = Size(looks, kind);
                        // Built at the race's own spec length before any slider.
                        E(Mathf.Abs(looks.PartLen(kind) - p.Len) < 0.0005f,
                          race + " " + kind + " isn't built at its spec length before any slider (" + looks.PartLen(kind) + " vs " + p.Len + ")");
                        E(size0[kind] > 0f, race + " " + kind + ": no mesh");
                    }
                    Photo(player, race + "_before", back);
                }, 0.1f);

                // Every kind of the race gets the same non-trivial shape.
                yield return Step("v187 " + race + " reshape", () =>
                {
                    foreach (string kind in kinds)
                    {
                        // Curl depends on the kind: 20 for an angle kind, 1.5 for a curl kind, 1
                        // otherwise.
                        var shape = new PartShape { Scale = 1.25f, Len = 1.20f, Wid = 0.85f,
                                                    Curl = FefRaceShape.CurlOf(kind) == FefRaceShape.CurlKind.Angle ? 20f
                                                         : FefRaceShape.CurlOf(kind) == FefRaceShape.CurlKind.Curl  ? 1.5f
                                                         : 1f };
                        PlayerAppearanceCustom.CommitShape(player, kind, FefRaceShape.Format(kind, shape));
                    }
                }, 0.8f);

                // The whole chain: the rebuild happens, names the kind, and is at the new shape.
                yield return Step("v187 " + race + " reshaped", () =>
                {
                    foreach (string kind in kinds)
                    {
                        string shape = PlayerAppearanceCustom.GetShapeRaw(player, kind);
                        E(!string.IsNullOrEmpty(shape), kind + ": nothing saved");
                        // The ZDO must hold exactly the locally saved string, so other players
                        // rebuild the same shape.
                        E(ZShape(player, kind) == shape, kind + ": the ZDO has \"" + ZShape(player, kind) + "\", saved \"" + shape + "\"");
                        // ShapeApplied has to name this kind as "kind=".
                        E(looks.ShapeApplied.Contains(kind + "="), kind + ": the parts weren't rebuilt with it (" + looks.ShapeApplied + ")");

                        // The built length: the spec length times the scale, and times the length
                        // for kinds that have a length slider.
                        float wantLen = spec0[kind] * 1.25f * (FefRaceShape.HasLen(kind) ? 1.20f : 1f);
                        float got = looks.PartLen(kind);
                        // E.g. spec 0.400 with a length slider wants 0.400 x 1.25 x 1.20 = 0.600,
                        // without one 0.500, within 0.002. A miss is collected rather than thrown
                        // so the other kinds and the photo still run; the summary fails on it.
                        if (Mathf.Abs(got - wantLen) > 0.002f) problems.Add(race + " " + kind + ": built at length " + got.ToString("0.000") + ", want " + wantLen.ToString("0.000"));
                        float size = Size(looks, kind);
                        // The floor only guards the division; a size going 0.500 to 0.600 is
                        // x1.20, and under x1.05 counts as not grown.
                        float ratio = size / Mathf.Max(0.0001f, size0[kind]);
                        Log("  " + race + " " + kind + ": \"" + shape + "\", length " + spec0[kind].ToString("0.000") + " -> " + got.ToString("0.000")
                            + ", mesh " + size0[kind].ToString("0.000") + " -> " + size.ToString("0.000") + " (x" + ratio.ToString("0.00") + ")");
                        // The mesh has to grow noticeably.
                        if (ratio < 1.05f) problems.Add(race + " " + kind + ": the mesh didn't grow (x" + ratio.ToString("0.00") + ")");
                    }
                    Photo(player, race + "_after", back);
                }, 0.1f);

                // While reshaped, the opened birdwing should be bigger than it was folded.
                if (race == "Skyfolk")
                {
                    yield return Step("v187 Skyfolk reshaped wing opens", () =>
                    {
                        FefWingSync.TestOpen = true;
                    }, 1.5f);

                    yield return Step("v187 Skyfolk reshaped wing open", () =>
                    {
                        float open = Size(looks, "birdwing");
                        Log("  reshaped birdwing open: mesh " + open.ToString("0.000") + " (folded " + size0["birdwing"].ToString("0.000") + " before reshaping)");
                        // Compared with the folded size from before reshaping, so opening must
                        // beat it by more than 5%.
                        E(open > size0["birdwing"] * 1.05f, "the reshaped wing didn't open to a bigger size (fold frames stale?)");
                        Photo(player, "Skyfolk_after_open", back);
                    }, 0.1f);

                    yield return Step("v187 Skyfolk fold", () =>
                    {
                        // Folded again so the reset is measured on the folded wing.
                        FefWingSync.TestOpen = false;
                    }, 1.2f);
                }

                // "Reset to race look": every kind back to its own length, nothing left anywhere.
                yield return Step("v187 " + race + " reset", () =>
                {
                    // An empty shape clears both the local save and the ZDO.
                    foreach (string kind in kinds) PlayerAppearanceCustom.CommitShape(player, kind, "");
                }, 0.8f);
                yield return Step("v187 " + race + " back to the race's own", () =>
                {
                    foreach (string kind in kinds)
                    {
                        E(string.IsNullOrEmpty(PlayerAppearanceCustom.GetShapeRaw(player, kind)), kind + ": still saved after reset");
                        E(string.IsNullOrEmpty(ZShape(player, kind)), kind + ": the ZDO still has \"" + ZShape(player, kind) + "\"");
                        E(Mathf.Abs(looks.PartLen(kind) - spec0[kind]) < 0.0005f, kind + ": not back to its spec length after reset");
                    }
                    // Exactly "": no kind of this race may still be built with a shape.
                    E(looks.ShapeApplied == "", "parts still built with shapes: " + looks.ShapeApplied);
                }, 0.1f);
            }

            // ---- the live preview: drag, then cancel ----
            yield return Step("v187 live preview", () =>
            {
                // Tiefling, because the preview works on the tail.
                Race.Set(player, "Tiefling");
            }, 1.8f);

            float tailLen = 0f;
            yield return Step("v187 live preview drag", () =>
            {
                // Measured after the reset, so this is the tail at its race's spec length.
                tailLen = looks.PartLen("tail");
                // Scale 0.75 times length 0.80 gives 0.60 of the length, under the 0.70 the next
                // step requires.
                PlayerAppearanceCustom.SetLiveShape("tail", FefRaceShape.Format("tail",
                    new PartShape { Scale = 0.75f, Len = 0.80f, Wid = 1.20f, Curl = 0.6f }));
            }, 0.7f);

            yield return Step("v187 live preview shows", () =>
            {
                E(looks.PartLen("tail") < tailLen * 0.70f, "the live tail shape didn't preview (" + looks.PartLen("tail") + " vs " + tailLen + ")");
                // The preview is local only; the ZDO must still be empty.
                E(string.IsNullOrEmpty(ZShape(player, "tail")), "a live preview reached the ZDO before Finish");
                Photo(player, "Tiefling_live_small", false);
                // Clearing the live edit is the cancel; the next step checks the tail is back.
                PlayerAppearanceCustom.ClearLiveEdit();
            }, 0.7f);

            yield return Step("v187 live preview cancelled", () =>
            {
                E(Mathf.Abs(looks.PartLen("tail") - tailLen) < 0.0005f, "Cancel didn't put the tail back");
            }, 0.1f);

            // ---- the height slider: scales the whole visual and is saved locally and in the ZDO
            //      so everyone sees the same size. ----
            float vs0 = 1f, cap0 = 1f;
            yield return Step("v187 height", () =>
            {
                Transform v = player.transform.Find("Visual");
                vs0 = v != null ? v.localScale.x : 1f;
                // The collider height is only logged, never checked.
                cap0 = player.m_collider != null ? player.m_collider.height : 1f;
                PlayerAppearanceCustom.CommitHeight(player, 1.12f);
            }, 1.4f);

            yield return Step("v187 height applied", () =>
            {
                Transform v = player.transform.Find("Visual");
                float vs = v != null ? v.localScale.x : 1f;
                Log("  visual scale " + vs0.ToString("0.000") + " -> " + vs.ToString("0.000")
                    + ", collider " + cap0.ToString("0.00") + " -> " + (player.m_collider != null ? player.m_collider.height : 0f).ToString("0.00"));
                // Measured against the starting scale, so a body that wasn't at 1 still has to
                // grow by x1.12 within 0.01.
                E(Mathf.Abs(vs / vs0 - 1.12f) < 0.01f, "body scale x" + (vs / vs0).ToString("0.000") + ", want x1.12");
                // Defaulting to 0 makes a missing value fail the check.
                float zvs = player.m_nview.GetZDO().GetFloat(FefRaceShape.ZVisualScale, 0f);
                E(Mathf.Abs(zvs - vs) < 0.002f, "the ZDO body scale " + zvs + " isn't the body's " + vs);
                E(player.m_nview.GetZDO().GetString("fairyrace.ap.height".GetStableHashCode(), "") != "", "height not in the ZDO");
                Photo(player, "Tiefling_tall", true);
                // Reset inside the same step, after the photo, so the next step checks the way
                // back.
                PlayerAppearanceCustom.CommitHeight(player, 1f);
            }, 1.4f);

            yield return Step("v187 height reset", () =>
            {
                Transform v = player.transform.Find("Visual");
                float vs = v != null ? v.localScale.x : 1f;
                E(Mathf.Abs(vs - vs0) < 0.002f, "height reset left the body at " + vs + " (was " + vs0 + ")");
            }, 0.1f);

            // ---- summary: nothing fell back, nothing failed to build ----
            yield return Step("v187 summary", () =>
            {
                Log("  " + (FefRaceShape.Rebuilds - rebuilds0) + " shape rebuilds, " + FefRaceShape.Reshaped
                    + " reshaped parts built in all, " + (FefRaceParts.Failed - failed0) + " fell back to the old builder");
                E(FefRaceParts.Failed == failed0, (FefRaceParts.Failed - failed0) + " parts failed to build");
                // At least one rebuild must have come from the shape commits during the run.
                E(FefRaceShape.Rebuilds > rebuilds0, "no shape change ever rebuilt the parts");
                // Every length or growth miss collected above, joined into one message.
                E(problems.Count == 0, string.Join("; ", problems.ToArray()));
            }, 0.1f);

            // ---- put back: sliders, race, gear, wings, day/night ----
            yield return Step("v187 restore", () =>
            {
                // The wing is closed and the live edit cleared before the saved shapes go back.
                FefWingSync.TestOpen = false;
                PlayerAppearanceCustom.ClearLiveEdit();
                // Shapes that were empty are committed as "", clearing them again.
                foreach (var kv in savedShapes) PlayerAppearanceCustom.CommitShape(player, kv.Key, kv.Value);
                PlayerAppearanceCustom.CommitHeight(player, savedHeight);
                Race.Set(player, before);
                // Items no longer in the inventory are skipped.
                foreach (var it in kept) if (player.GetInventory().ContainsItem(it)) player.EquipItem(it, false);
                if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = dbg0; EnvMan.instance.m_debugTime = t0; }
                Log("  photos in " + Dir);
            }, 1f);
        }
    }
}
