using System.Linq;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// <b>Reshaped race parts (v1.8.17).</b> Every race part (horns, tails, ears, wings) can be
    /// made bigger, longer, wider or curled, and the part is rebuilt with the new shape.
    /// <para>
    /// What this has to prove: a shape packs to text and parses back, and out-of-range values are
    /// clamped. Each race's parts are <b>rebuilt at the new length</b> and their mesh grows. The
    /// saved shape reaches the ZDO, which the other players see. A reshaped wing still opens to a
    /// bigger size, and a reset puts the race's own parts back.
    /// </para>
    /// <para>
    /// It also proves that a <b>live preview</b> stays out of the ZDO until it is finished, and that
    /// cancelling it puts the part back. The height setting has to scale the body and reach the ZDO.
    /// </para>
    /// <para>
    /// Writes real photographs to <c>BepInEx/fef-photos/racesliders/</c>.
    /// </para>
    /// </summary>
    public static class FefSelfTest187
    {
        /// <summary>
        /// A failed check throws, which ends the current step with the message.
        /// </summary>
        private static void E(bool ok, string what) { if (!ok) throw new System.Exception(what); }
        // The "racesliders" folder inside fef-photos.
        private static string Dir => System.IO.Path.Combine(
            System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, "fef-photos"), "racesliders");

        /// <summary>
        /// Photograph a character with the camera far enough back to frame the wings AND the
        /// drapes behind them — the wings hang behind the back, so a close shot crops them out.
        /// <c>back = false</c> is the chest, three quarters; <c>back = true</c> is the back.
        /// </summary>
        private static void Photo(Player player, string tag, bool back)
        {
            var t = player.transform;
            Vector3 f = t.forward, s = t.right, u = Vector3.up;
            var visual = t.Find("Visual");
            // Camera offsets are multiplied by the body scale so the framing holds after the
            // height change.
            float vs = visual != null ? visual.localScale.x : 1f;
            var gb = GearBody.Of(player.m_visEquipment);
            // When the bone is missing, the point falls back to a fixed height above the feet,
            // also scaled.
            Vector3 head = gb.Bone("Head") != null ? gb.Bone("Head").position + u * 0.08f * vs : t.position + u * 1.7f * vs;
            Vector3 chest = gb.Bone("Spine2") != null ? gb.Bone("Spine2").position : t.position + u * 1.3f * vs;
            if (back)
            {
                FefSelfTest180.Shot(tag + "_back.jpg", chest + (-f * 2.6f + u * 0.3f) * vs, chest, 46f, 640, Dir);
                FefSelfTest180.Shot(tag + "_side.jpg", chest + (s * 2.4f - f * 0.4f + u * 0.2f) * vs, chest, 46f, 640, Dir);
            }
            else
            {
                FefSelfTest180.Shot(tag + "_front34.jpg", head + (f * 0.85f + s * 0.55f + u * 0.05f) * vs, head, 40f, 640, Dir);
                FefSelfTest180.Shot(tag + "_back34.jpg", head + (-f * 0.8f + s * 0.6f + u * 0.15f) * vs, head, 40f, 640, Dir);
            }
        }

        /// <summary>The biggest mesh of one race part — how big it grew (or shrank, folded).</summary>
        private static float Size(FairyRaceLooks looks, string kind)
        {
            float s = 0f;
            // Only the largest mesh of the kind counts. The result is 0 when the kind has no
            // parts.
            foreach (var e in looks.PartSizes()) if (e.Key == kind) s = Mathf.Max(s, e.Value.magnitude);
            return s;
        }

        /// <summary>The reshape this one saved in this one's ZDO ("" when there is none).</summary>
        private static string ZShape(Player p, string kind)
        {
            // Without a valid net view this returns "?", which never equals "" or a saved string,
            // so every ZDO check fails instead of passing by accident.
            if (p.m_nview == null || !p.m_nview.IsValid()) return "?";
            // The key is the stable hash of the name, so every client reads the same slot.
            return p.m_nview.GetZDO().GetString(("fairyrace.ap.shape." + kind).GetStableHashCode(), "");
        }

        public static System.Collections.IEnumerator Run(Player player,
            FefSelfTest120.StepFn Step, System.Action<string> Log)
        {
            // Steps is lazy, so nothing runs until the caller walks this enumerator. Each Step
            // runs its action and then waits the given seconds, which gives the rebuild time to
            // land before the next step checks it.
            foreach (var x in Steps(player, Step, Log)) yield return x;
        }

        private static System.Collections.Generic.IEnumerable<object> Steps(Player player,
            FefSelfTest120.StepFn Step, System.Action<string> Log)
        {
            System.IO.Directory.CreateDirectory(Dir);
            string before = Race.Get(player);
            var kept = new System.Collections.Generic.List<ItemDrop.ItemData>();
            var savedShapes = new System.Collections.Generic.Dictionary<string, string>();
            float savedHeight = 1f;
            bool dbg0 = EnvMan.instance != null && EnvMan.instance.m_debugTimeOfDay;
            float t0 = EnvMan.instance != null ? EnvMan.instance.m_debugTime : 0.5f;
            // The counters keep running for the whole session, so they are captured here and the
            // summary compares against these values rather than against zero.
            int failed0 = FefRaceParts.Failed, rebuilds0 = FefRaceShape.Rebuilds;
            var problems = new System.Collections.Generic.List<string>();
            FairyRaceLooks looks = null;

            // Race, and the body parts that get reshaped.
            var rows = new[] {
                (race: "Fairy", kinds: new[] { "ear", "gossamer" }, back: true),
                (race: "Tiefling", kinds: new[] { "horn", "tail" }, back: false),
                (race: "Kobold", kinds: new[] { "muzzle", "horn", "tail" }, back: false),
                (race: "Skyfolk", kinds: new[] { "birdwing", "beak", "crest" }, back: true) };

            // ── ready, bare, default ──────────────────────────────────────────────
            yield return Step("v187 setup", () =>
            {
                // The time of day is pinned so the photos from every stage share the same light.
                // It is put back in the restore step.
                if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = 0.5f; }
                // ToList copies the equipped list because unequipping changes it during the loop.
                foreach (var it in player.GetInventory().GetEquippedItems().ToList()) { kept.Add(it); player.UnequipItem(it, false); }
                PlayerAppearanceCustom.ClearLiveEdit();
                FefWingSync.TestOpen = false;
                foreach (var r in rows) foreach (var k in r.kinds)
                    if (!savedShapes.ContainsKey(k)) savedShapes[k] = PlayerAppearanceCustom.GetShapeRaw(player, k) ?? "";
                savedHeight = PlayerAppearanceCustom.GetHeight(player);
                // Default: nothing saved — the race builds itself.
                foreach (var k in savedShapes.Keys) PlayerAppearanceCustom.CommitShape(player, k, "");
                PlayerAppearanceCustom.CommitHeight(player, 1f);
                looks = player.GetComponent<FairyRaceLooks>();
                E(looks != null, "no FairyRaceLooks on the player");
                // The parse round-trips a shape, and the race's own
                // shape packs down to nothing.
                var s0 = new PartShape { Scale = 1.2f, Len = 0.8f, Wid = 1.1f, Curl = 1.5f };
                var s1 = FefRaceShape.Parse("horn", FefRaceShape.Format("horn", s0));
                E(Mathf.Abs(s1.Scale - 1.2f) < 0.01f && Mathf.Abs(s1.Len - 0.8f) < 0.01f
                    && Mathf.Abs(s1.Curl - 1.5f) < 0.01f,
                    "shape doesn't round-trip: " + FefRaceShape.Format("horn", s0));
                E(FefRaceShape.Format("horn", FefRaceShape.Identity("horn")) == "",
                    "the race's own shape should pack to \"\"");
                // Every field is out of range. The parsed Curl must be clamped to 25 or less and
                // Scale to 1.3 or less.
                E(FefRaceShape.Parse("ear", "9|9|9|90").Curl <= 25f
                    && FefRaceShape.Parse("ear", "9|9|9|90").Scale <= 1.3f,
                    "out-of-range values aren't clamped");
            }, 0.6f);

            // ── reshape each race's own part ──────────────────────────────────────
            foreach (var r in rows)
            {
                // The tuple fields are copied into locals because the step lambdas capture them
                // and run later, when the loop has moved on.
                string race = r.race;
                string[] kinds = r.kinds;
                bool back = r.back;
                // These are fresh per race. Horn and tail have different spec lengths on Tiefling
                // and Kobold, so a baseline must not carry over between races.
                var spec0 = new System.Collections.Generic.Dictionary<string, float>();
                var size0 = new System.Collections.Generic.Dictionary<string, float>();
                yield return Step("v187 " + race, () => { Race.Set(player, race); }, 1.8f);
                yield return Step("v187 " + race + " as built", () =>
                {
                    var spec = RaceLooks.Get(race);
                    E(spec != null, "no look for " + race);
                    foreach (var k in kinds)
                    {
                        var lp = spec.Parts.FirstOrDefault(p => p.Kind == k);
                        E(lp != null, race + " has no " + k);
                        spec0[k] = lp.Len; size0[k] = Size(looks, k);
                        E(Mathf.Abs(looks.PartLen(k) - lp.Len) < 0.0005f, race + " " + k
                            + " isn't built at its spec length before any slider (" + looks.PartLen(k) + " vs " + lp.Len + ")");
                        E(size0[k] > 0f, race + " " + k + ": no mesh");
                    }
                    Photo(player, race + "_before", back);
                }, 0.1f);
                // Reshape: bigger, longer, narrower, and curled by each kind's own measure.
                yield return Step("v187 " + race + " reshape", () =>
                {
                    foreach (var k in kinds)
                    {
                        var ck = FefRaceShape.CurlOf(k);
                        var sh = new PartShape
                        {
                            Scale = 1.25f, Len = 1.2f, Wid = 0.85f,
                            Curl = ck == FefRaceShape.CurlKind.Angle ? 20f : ck == FefRaceShape.CurlKind.Curl ? 1.5f : 1f
                        };
                        PlayerAppearanceCustom.CommitShape(player, k, FefRaceShape.Format(k, sh));
                    }
                }, 0.8f);
                yield return Step("v187 " + race + " reshaped", () =>
                {
                    foreach (var k in kinds)
                    {
                        string raw = PlayerAppearanceCustom.GetShapeRaw(player, k);
                        E(!string.IsNullOrEmpty(raw), k + ": nothing saved");
                        E(ZShape(player, k) == raw, k + ": the ZDO has \"" + ZShape(player, k) + "\", saved \"" + raw + "\"");
                        E(looks.ShapeApplied.Contains(k + "="), k + ": the parts weren't rebuilt with it (" + looks.ShapeApplied + ")");
                        // The part is built at its own length times the scale and the length multiplier.
                        float want = spec0[k] * 1.25f * (FefRaceShape.HasLen(k) ? 1.2f : 1f);
                        float built = looks.PartLen(k);
                        // A wrong length is collected rather than thrown, so the other kinds and
                        // races still run and get photographed. The summary step fails on it.
                        if (Mathf.Abs(built - want) > 0.002f)
                            problems.Add(race + " " + k + ": built at length " + built.ToString("0.000") + ", want " + want.ToString("0.000"));
                        float now = Size(looks, k);
                        // Max keeps the division finite even though size0 was already checked to
                        // be above zero.
                        float grew = now / Mathf.Max(0.0001f, size0[k]);
                        Log("  " + race + " " + k + ": \"" + raw + "\", length " + spec0[k].ToString("0.000")
                            + " -> " + built.ToString("0.000") + ", mesh " + size0[k].ToString("0.000")
                            + " -> " + now.ToString("0.000") + " (x" + grew.ToString("0.00") + ")");
                        // The mesh must grow by at least 5%. Scale 1.25 alone should exceed that.
                        if (grew < 1.05f) problems.Add(race + " " + k + ": the mesh didn't grow (x" + grew.ToString("0.00") + ")");
                    }
                    Photo(player, race + "_after", back);
                }, 0.1f);
                // Skyfolk: a reshaped (longer, wider) wing has to open to a bigger size
                // than the folded one measured before reshaping.
                if (race == "Skyfolk")
                {
                    yield return Step("v187 Skyfolk reshaped wing opens", () => { FefWingSync.TestOpen = true; }, 1.5f);
                    yield return Step("v187 Skyfolk reshaped wing open", () =>
                    {
                        float now = Size(looks, "birdwing");
                        Log("  reshaped birdwing open: mesh " + now.ToString("0.000") + " (folded " + size0["birdwing"].ToString("0.000") + " before reshaping)");
                        // This is compared with the folded size measured before reshaping. Opening
                        // alone may enlarge the mesh, so this check does not separate opening from
                        // reshaping.
                        E(now > size0["birdwing"] * 1.05f, "the reshaped wing didn't open to a bigger size (fold frames stale?)");
                        Photo(player, "Skyfolk_after_open", back);
                    }, 0.1f);
                    // The wing is folded again before the reset so the next race starts closed.
                    yield return Step("v187 Skyfolk fold", () => { FefWingSync.TestOpen = false; }, 1.2f);
                }
                // Reset: the slots empty and the race's own parts back.
                yield return Step("v187 " + race + " reset", () =>
                {
                    foreach (var k in kinds) PlayerAppearanceCustom.CommitShape(player, k, "");
                }, 0.8f);
                yield return Step("v187 " + race + " back to the race's own", () =>
                {
                    foreach (var k in kinds)
                    {
                        E(string.IsNullOrEmpty(PlayerAppearanceCustom.GetShapeRaw(player, k)), k + ": still saved after reset");
                        E(string.IsNullOrEmpty(ZShape(player, k)), k + ": the ZDO still has \"" + ZShape(player, k) + "\"");
                        // After reset the length must match the spec captured before reshaping,
                        // within the same tolerance as the as-built check.
                        E(Mathf.Abs(looks.PartLen(k) - spec0[k]) < 0.0005f, k + ": not back to its spec length after reset");
                    }
                    E(looks.ShapeApplied == "", "parts still built with shapes: " + looks.ShapeApplied);
                }, 0.1f);
            }

            // ── the live preview, and cancelling it ───────────────────────────────
            yield return Step("v187 live preview", () => { Race.Set(player, "Tiefling"); }, 1.8f);
            float hornTouchLen = 0f;
            yield return Step("v187 live preview drag", () =>
            {
                hornTouchLen = looks.PartLen("horn");
                // Shown, not saved — the ZDO is untouched until Finish.
                PlayerAppearanceCustom.SetLiveShape("horn", FefRaceShape.Format("horn",
                    new PartShape { Scale = 0.75f, Len = 0.8f, Wid = 1.2f, Curl = 0.6f }));
            }, 0.7f);
            yield return Step("v187 live preview shows", () =>
            {
                // Scale 0.75 alone leaves 75% of the length, which is above the 0.7 limit. The
                // check passes only if the length multiplier 0.8 also applies: 0.75 × 0.8 = 0.6.
                E(looks.PartLen("horn") < hornTouchLen * 0.7f, "the live horn shape didn't preview ("
                    + looks.PartLen("horn") + " vs " + hornTouchLen + ")");
                // A live shape must be visible on the body while the ZDO slot stays empty.
                E(string.IsNullOrEmpty(ZShape(player, "horn")), "a live preview reached the ZDO before Finish");
                Photo(player, "Tiefling_live_small", false);
                // Cancel runs inside this step so that the next step's wait covers the rebuild.
                PlayerAppearanceCustom.ClearLiveEdit();             // Cancel
            }, 0.7f);
            yield return Step("v187 live preview cancelled", () =>
            {
                // The horn is compared with the length read just before the drag, not with the
                // spec.
                E(Mathf.Abs(looks.PartLen("horn") - hornTouchLen) < 0.0005f, "Cancel didn't put the horns back");
            }, 0.1f);

            // ── height ────────────────────────────────────────────────────────────
            float vs0 = 1f, cap0 = 1f;
            yield return Step("v187 height", () =>
            {
                var visual = player.transform.Find("Visual");
                // Setup committed height 1, but the visual scale is still read rather than
                // assumed, and the check below uses the ratio.
                vs0 = visual != null ? visual.localScale.x : 1f;
                cap0 = player.m_collider != null ? player.m_collider.height : 1f;
                PlayerAppearanceCustom.CommitHeight(player, 1.12f);
            }, 1.4f);
            yield return Step("v187 height applied", () =>
            {
                var visual = player.transform.Find("Visual");
                float vs1 = visual != null ? visual.localScale.x : 1f;
                Log("  visual scale " + vs0.ToString("0.000") + " -> " + vs1.ToString("0.000")
                    + ", collider " + cap0.ToString("0.00") + " -> " + (player.m_collider != null ? player.m_collider.height : 0f).ToString("0.00"));
                // A commit of 1.12 must scale the visual by 1.12 relative to the baseline, within
                // 1%.
                E(Mathf.Abs(vs1 / vs0 - 1.12f) < 0.01f, "body scale x" + (vs1 / vs0).ToString("0.000") + ", want x1.12");
                // The ZDO (the body scale and the height) is what the other players get.
                float zvs = player.m_nview.GetZDO().GetFloat(FefRaceShape.ZVisualScale, 0f);
                E(Mathf.Abs(zvs - vs1) < 0.002f, "the ZDO body scale " + zvs + " isn't the body's " + vs1);
                // Only presence is checked here, not the stored value.
                E(player.m_nview.GetZDO().GetString(("fairyrace.ap.height").GetStableHashCode(), "") != "",
                    "height not in the ZDO");
                Photo(player, "Tiefling_tall", back: true);
                // The reset is committed inside this step so that the next step's wait covers it.
                PlayerAppearanceCustom.CommitHeight(player, 1f);
            }, 1.4f);
            yield return Step("v187 height reset", () =>
            {
                var visual = player.transform.Find("Visual");
                float vs2 = visual != null ? visual.localScale.x : 1f;
                E(Mathf.Abs(vs2 - vs0) < 0.002f, "height reset left the body at " + vs2 + " (was " + vs0 + ")");
            }, 0.1f);

            yield return Step("v187 summary", () =>
            {
                Log("  " + (FefRaceShape.Rebuilds - rebuilds0) + " shape rebuilds, "
                    + FefRaceShape.Reshaped + " reshaped parts built in all, "
                    + (FefRaceParts.Failed - failed0) + " fell back to the old builder");
                // Any part that fell back during this run fails the test, even if it still drew.
                E(FefRaceParts.Failed == failed0, (FefRaceParts.Failed - failed0) + " parts failed to build");
                // At least one shape change must have caused a rebuild. The per-kind checks alone
                // could pass against a stale build.
                E(FefRaceShape.Rebuilds > rebuilds0, "no shape change ever rebuilt the parts");
                E(problems.Count == 0, string.Join("; ", problems));
            }, 0.1f);

            // ── back ──────────────────────────────────────────────────────────────
            yield return Step("v187 restore", () =>
            {
                // The open wings and any live preview are cleared first so they cannot override
                // the saved shapes restored next.
                FefWingSync.TestOpen = false;
                PlayerAppearanceCustom.ClearLiveEdit();
                foreach (var kv in savedShapes) PlayerAppearanceCustom.CommitShape(player, kv.Key, kv.Value);
                PlayerAppearanceCustom.CommitHeight(player, savedHeight);
                // The race is restored before the gear is re-equipped, so the gear goes onto the
                // player's own body.
                Race.Set(player, before);
                // Items no longer in the inventory are skipped.
                foreach (var it in kept) if (player.GetInventory().ContainsItem(it)) player.EquipItem(it, false);
                if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = dbg0; EnvMan.instance.m_debugTime = t0; }
                Log("  photos in " + Dir);
            }, 1f);
        }
    }
}
