/*
 * Runs an in-game wing check as a coroutine of named steps, each handed to FefSelfTest120.StepFn
 * with an action and a wait in seconds. Steps records the race, the equipped items, the debug time
 * of day and three build and write counters before changing anything. The counting step compares
 * the counters against those records, and the last step puts the rest back. Wing state is driven
 * through the FefWingSync test flags and read back from FefWingSync.Value. Per-race faults gather
 * in a shared list that is thrown only in the counting step, so one bad race still lets every
 * later race be photographed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// In-game check of each race's wings and of the Wings of Flying. It checks the following:
    /// - every race's wings are built smooth and start folded;
    /// - the wings open and fold again;
    /// - the ZDO's wings value follows the wings out, own wings and radiant flags.
    /// It also checks that the Wings of Flying have their fold steps, start folded and open.
    /// Logs a lighting check of the bird wings and writes photos to
    /// &lt;BepInEx root&gt;/pelmezo-photos/wings. Everything it changes is put back.
    /// </summary>
    public static class FefSelfTest185
    {
        /// <summary>
        /// Fails the current step by throwing the message when ok is false; nothing after it in the
        /// same action runs.
        /// </summary>
        static void E(bool ok, string what) { if (!ok) throw new Exception(what); }
        /// <summary>
        /// Built fresh on every use; Steps creates the folder before the first photo is taken.
        /// </summary>
        static string Dir => Path.Combine(Paths.BepInExRootPath, "pelmezo-photos", "wings");

        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            // Steps is an iterator, so none of its body runs until the caller first advances this
            // enumerator.
            foreach (object step in Steps(player, Step, Log)) yield return step;
        }

        // Three views of the wearer (back, side, front three-quarter), framed from where he stands and scaled with his size.
        static void Photos(Player player, string tag, float reach)
        {
            Transform t = player.transform;
            Vector3 fwd = t.forward, right = t.right, up = Vector3.up;
            Transform visual = t.Find("Visual");
            // The wearer's size comes from the x scale of the child named Visual, or 1 when that
            // child is absent.
            float scale = visual != null ? visual.localScale.x : 1f;
            GearBody body = GearBody.Of(player.m_visEquipment);
            // Aims at the Spine2 bone when the rig has one, otherwise at a point 1.3 times the
            // scale above the player's origin.
            Vector3 target = body.Bone("Spine2") != null ? body.Bone("Spine2").position
                           : t.position + up * (1.3f * scale);
            // Example: reach 1 at scale 1 gives a distance of 3.6; Fairy folded passes reach 0.3,
            // giving 2.48.
            float dist = (2f + 1.6f * reach) * scale;
            // All three shots aim at the same target with the same 46 and 720 settings; only the
            // camera position differs.
            FefSelfTest180.Shot(tag + "_back.jpg",    target + (-fwd * dist + up * 0.25f * scale),                target, 46f, 720, Dir);
            // The side view sits 0.9 of the distance to the right, pulled slightly back and up so
            // the wing edge is seen against the body.
            FefSelfTest180.Shot(tag + "_side.jpg",    target + (right * dist * 0.9f - fwd * 0.15f * scale + up * 0.15f * scale), target, 46f, 720, Dir);
            FefSelfTest180.Shot(tag + "_front34.jpg", target + ((fwd * 0.75f + right * 0.65f) * dist + up * 0.3f * scale),       target, 46f, 720, Dir);
        }

        // Lighting check of the bird wings. It logs the following:
        // - which shader and texture settings their material has;
        // - whether it has a normal map;
        // - how the covert half of the atlas faces.
        // It then photographs them as they are, without shadows, without the normal map and with the item shader.
        static void Diagnose(Player player, Action<string> Log)
        {
            // Includes inactive children; only the first match is inspected below, but every match
            // gets the material swaps.
            List<MeshRenderer> wings = player.GetComponentsInChildren<MeshRenderer>(true)
                .Where(r => r.name.StartsWith("RaceLook_birdwing")).ToList();
            if (wings.Count == 0) { Log("  lighting check: no birdwing renderers"); return; }
            Material m = wings[0].sharedMaterial;
            Log("  lighting check: shader " + (m.shader != null ? m.shader.name : "?")
                + ", main scale " + m.mainTextureScale + " offset " + m.mainTextureOffset
                + ", bump " + (m.HasProperty("_BumpMap") && m.GetTexture("_BumpMap") != null)
                + ", normal keyword " + m.IsKeywordEnabled("_NORMALMAP")
                + ", cast " + wings[0].shadowCastingMode + ", receive " + wings[0].receiveShadows);

            MeshFilter mf = wings[0].GetComponent<MeshFilter>();
            if (mf != null && mf.sharedMesh != null)
            {
                Mesh ms = mf.sharedMesh;
                Vector2[] uvs = ms.uv; Vector3[] ns = ms.normals;
                int backward = 0, covert = 0;
                for (int i = 0; i < uvs.Length; i++)
                {
                    // Vertices with uv.y of 0.5 or more are counted as the covert half; the rest
                    // are skipped.
                    if (uvs[i].y < 0.5f) continue;      // the covert half of the atlas
                    covert++;
                    // A negative z normal is counted in the mesh's own space, not world space.
                    if (ns[i].z < 0f) backward++;
                }
                // Tangents are reported true only when there is exactly one per vertex.
                Log("  lighting check: " + ms.vertexCount + " verts, " + covert + " in the covert half of the atlas, "
                    + backward + " of them facing -Z (part space), tangents " + (ms.tangents != null && ms.tangents.Length == ms.vertexCount));
            }

            Transform t = player.transform;
            GearBody body = GearBody.Of(player.m_visEquipment);
            Vector3 chest = body.Bone("Spine2") != null ? body.Bone("Spine2").position : t.position + Vector3.up * 1.3f;
            // Unlike Photos, these cameras use a fixed 3.2 distance and 0.4 lift that do not
            // follow the wearer's scale.
            Vector3 camBehind = chest - t.forward * 3.2f + Vector3.up * 0.4f;
            Vector3 camFront = chest + t.forward * 3.2f + Vector3.up * 0.4f;

            // Keeps each renderer's material by index so the end of the method can put every one
            // back.
            List<Material> wingMats = wings.Select(r => r.sharedMaterial).ToList();
            FefSelfTest180.Shot("diag_a_asis.jpg", camBehind, chest, 46f, 720, Dir);
            FefSelfTest180.Shot("diag_a_asis_front.jpg", camFront, chest, 46f, 720, Dir);

            foreach (MeshRenderer r in wings) r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            FefSelfTest180.Shot("diag_b_noshadow.jpg", camBehind, chest, 46f, 720, Dir);
            // Shadows go back to On, not to whatever mode was logged above.
            foreach (MeshRenderer r in wings) r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;

            // A copy of the first wing's material with the normal map removed, put on every wing
            // renderer.
            Material flat = new Material(m); flat.SetTexture("_BumpMap", null); flat.DisableKeyword("_NORMALMAP");
            foreach (MeshRenderer r in wings) r.sharedMaterial = flat;
            FefSelfTest180.Shot("diag_c_nonormal.jpg", camBehind, chest, 46f, 720, Dir);

            // The item shader with the wings' texture, put on the wings for one photo.
            if (GearMaterials.Template != null)
            {
                Material item = GearMaterials.Make(GearMaterials.Template, new GearMat(Color.white, 0f, 0.25f, 0f, null));
                // The texture is copied over with tiling reset to the whole image, so the atlas
                // scale and offset of the wing material do not carry over.
                item.mainTexture = m.mainTexture; item.mainTextureScale = Vector2.one; item.mainTextureOffset = Vector2.zero;
                foreach (MeshRenderer r in wings) r.sharedMaterial = item;
                FefSelfTest180.Shot("diag_d_itemshader.jpg", camBehind, chest, 46f, 720, Dir);
                Log("  lighting check: item shader " + (item.shader != null ? item.shader.name : "?"));
            }

            // Restores the original materials by index; the flat and item materials made here are
            // left unassigned.
            for (int i = 0; i < wings.Count; i++) wings[i].sharedMaterial = wingMats[i];
        }

        static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            // Must exist before any Shot writes into it.
            Directory.CreateDirectory(Dir);
            // Snapshot taken before any step runs; the restore step and the counting step read
            // these values.
            string before = Race.Get(player);
            List<ItemDrop.ItemData> kept = new List<ItemDrop.ItemData>();
            // Without an EnvMan, the time defaults to 0.5 and the debug flag to off.
            bool dbg0 = EnvMan.instance != null && EnvMan.instance.m_debugTimeOfDay;
            float t0 = EnvMan.instance != null ? EnvMan.instance.m_debugTime : 0.5f;
            int wings0 = FefRaceParts.WingsBuilt, failed0 = FefRaceParts.Failed, writes0 = FefWingSync.Writes;
            // Faults found per race are collected here and thrown together in the counting step.
            List<string> problems = new List<string>();

            // 1. midday, own gear off
            yield return Step("v185 setup", () =>
            {
                // Fixes the clock at midday so every photo gets the same light.
                if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = 0.5f; }
                // ToList copies the equipped set because unequipping changes it during the loop.
                foreach (var it in player.GetInventory().GetEquippedItems().ToList())
                { kept.Add(it); player.UnequipItem(it, false); }
                // Clears the test flags left by any earlier run so the first race starts folded.
                FefWingSync.TestOpen = FefWingSync.TestRevelation = FefWingSync.TestDragon = false;
                // Later steps call FairyRaceLooks without a null check, so its absence stops the
                // run here.
                E(player.GetComponent<FairyRaceLooks>() != null, "no FairyRaceLooks on the player");
                E(player.GetComponent<FairyFlight>() != null, "no FairyFlight on the player");
            }, 0.6f);

            // 2. each race's wings: built smooth, folded, opened, folded again
            var races = new[]
            {
                new { race = "Fairy", tag = "Fairy", reach = 0.6f, kind = "gossamer" },
                new { race = "Skyfolk", tag = "Skyfolk", reach = 1f, kind = "birdwing" },
                new { race = "Owlkin", tag = "Owlkin", reach = 0.9f, kind = "birdwing" },
                new { race = "Glidefolk", tag = "Glidefolk", reach = 0.4f, kind = "" },
                new { race = "Aesborn", tag = "Aesborn", reach = 1.1f, kind = "birdwing" },
                new { race = (string)null, tag = "DragonWings", reach = 1.1f, kind = "dragonwing" },
                new { race = (string)null, tag = "FlySpell", reach = 0.5f, kind = "" },
            };
            foreach (var r in races)
            {
                // Copied into locals so each step's lambda captures this race's values.
                string race = r.race, tag = r.tag, kind = r.kind;
                float reach = r.reach;
                yield return Step("v185 wear " + tag, () =>
                {
                    FefWingSync.TestOpen = false;
                    // Only Aesborn turns on the radiant flag and only DragonWings turns on the
                    // dragon flag; both of those rows, and FlySpell, set a null race.
                    FefWingSync.TestRevelation = tag == "Aesborn";
                    FefWingSync.TestDragon = tag == "DragonWings";
                    // The 1.6 second wait gives the new race's parts time to be built before they
                    // are checked.
                    Race.Set(player, race);
                }, 1.6f);
                yield return Step("v185 " + tag + " folded", () =>
                {
                    // Only report lines whose first word names a wing are logged.
                    List<string> report = player.GetComponent<FairyRaceLooks>().FitReport();
                    foreach (string line in report)
                        if (FefWingModels.IsWing(line.Split(' ')[0])) Log("    " + line);
                    // An empty kind, as for Glidefolk and FlySpell, skips the build check.
                    if (kind != "")
                    {
                        // A line belongs to this kind when it starts with the kind followed by a
                        // space.
                        List<string> mine = report.Where(l => l.StartsWith(kind + " ")).ToList();
                        if (mine.Count == 0) problems.Add(tag + ": no " + kind + " built");
                        foreach (string l in mine) if (!l.Contains("smooth")) problems.Add(tag + ": " + l);
                    }
                    // Bit 1 of the value is the wings-out flag, which must still be clear while
                    // folded.
                    E((FefWingSync.Value(player) & 1) == 0, tag + ": the ZDO says the wings are out before they are");
                    // Folded shots use half the reach, so the camera sits closer.
                    Photos(player, tag + "_folded", reach * 0.5f);
                }, 0.2f);
                yield return Step("v185 " + tag + " open", () => { FefWingSync.TestOpen = true; }, 1.4f);
                yield return Step("v185 " + tag + " open shows", () =>
                {
                    int value = FefWingSync.Value(player);
                    // Bits are 1 shows, 2 own wings and 4 radiant; for example, Aesborn open
                    // should read 7.
                    Log("  " + tag + ": pelmezo_wings_open = " + value + " (shows " + ((value & 1) != 0)
                        + ", own wings " + ((value & 2) != 0) + ", radiant " + ((value & 4) != 0) + ")");
                    E((value & 1) != 0, tag + ": the ZDO didn't flip to wings-out (" + value + ")");
                    // FlySpell must lack bit 2, while every row with a kind, and also Glidefolk,
                    // must have it.
                    if (tag == "FlySpell")
                        E((value & 2) == 0, "a wingless character says it has wings of its own");
                    else if (kind != "" || tag == "Glidefolk")
                        E((value & 2) != 0, tag + ": its own wings aren't flagged");
                    if (tag == "Aesborn") E((value & 4) != 0, "Aesborn's radiant wings aren't flagged");
                    // the Fly spell shows its light-wings
                    if (tag == "FlySpell")
                    {
                        Transform light = player.GetComponentsInChildren<Transform>(true)
                            .FirstOrDefault(t => t.name.StartsWith("FairyWingLight"));
                        // A missing light-wing object is only logged; the step fails only when it
                        // exists but is hidden.
                        Log("  light-wings: " + (light != null ? (light.gameObject.activeInHierarchy ? "showing" : "built, hidden") : "not built (no asset bundle?)"));
                        if (light != null) E(light.gameObject.activeInHierarchy, "the Fly spell's light-wings didn't show");
                    }
                    Photos(player, tag + "_open", reach);
                }, 0.2f);
                // The lighting check runs once, for Skyfolk, while its wings are open.
                if (tag == "Skyfolk") yield return Step("v185 Skyfolk lighting check", () => Diagnose(player, Log), 0.1f);
                // TestOpen is cleared and given a second to fold before the value is read again.
                yield return Step("v185 " + tag + " fold again", () => { FefWingSync.TestOpen = false; }, 1.0f);
                yield return Step("v185 " + tag + " folded again", () =>
                    E((FefWingSync.Value(player) & 1) == 0, tag + ": the ZDO didn't flip back"), 0.1f);
            }

            // 3. everything counted: the new wings were built smooth, nothing fell back
            yield return Step("v185 every wing built smooth", () =>
            {
                // Clears the race-specific flags so the Wings of Flying are checked without them;
                // TestOpen is already off from the last fold.
                FefWingSync.TestDragon = FefWingSync.TestRevelation = false;
                // Each figure is a change since the snapshot taken before setup.
                Log("  " + (FefRaceParts.WingsBuilt - wings0) + " wings built by PelmezoWingModels ("
                    + FefWingModels.Built + " wing meshes incl. fold steps), " + (FefRaceParts.Failed - failed0)
                    + " fell back; " + (FefWingSync.Writes - writes0) + " ZDO writes");
                E(FefRaceParts.Failed == failed0, (FefRaceParts.Failed - failed0) + " parts failed to build");
                // At least one wing must have come from the builder since the snapshot.
                E(FefRaceParts.WingsBuilt > wings0, "no wing came from the new builder");
                E(FefWingSync.Writes > writes0, "the flight state never went into the ZDO");
                // The collected race faults are thrown here as one message joined by semicolons.
                E(problems.Count == 0, string.Join("; ", problems.ToArray()));
            }, 0.1f);

            // 4. the Wings of Flying: two animated pieces with their fold steps, folded on the ground, then opened
            ItemDrop.ItemData wings = null;
            yield return Step("v185 Wings of Flying on", () =>
            {
                // The race is cleared so the only wings present are the item's.
                Race.Set(player, null);
                wings = player.GetInventory().AddItem(FefSelfTest180.PrefabOf("WingsFlying"), 1, 1, 0, 0, "", false, false);
                E(wings != null, "couldn't add " + FefSelfTest180.PrefabOf("WingsFlying"));
                // The item is equipped right after it is added; the restore step unequips and
                // removes it.
                player.EquipItem(wings, false);
            }, 1.6f);
            yield return Step("v185 Wings of Flying folded", () =>
            {
                FefWingGearAnim[] pieces = player.GetComponentsInChildren<FefWingGearAnim>(true);
                Log("  " + pieces.Length + " wing pieces, " + pieces.Count(a => a.Built) + " with their fold steps");
                // Exactly two animated pieces are expected, one per side.
                E(pieces.Length == 2, pieces.Length + " animated wing pieces (want 2)");
                E(pieces.All(a => a.Built), "a wing has no fold steps (vertex counts differ)");
                // Under 0.1 counts as folded here, and the open step below wants more than 0.9.
                E(pieces.All(a => a.OpenAmount < 0.1f), "the wings are open on the ground");
                Photos(player, "WingsOfFlying_folded", 0.4f);
            }, 0.2f);
            yield return Step("v185 Wings of Flying open", () => { FefWingSync.TestOpen = true; }, 1.4f);
            yield return Step("v185 Wings of Flying open shows", () =>
            {
                FefWingGearAnim[] pieces = player.GetComponentsInChildren<FefWingGearAnim>(true);
                E(pieces.Length == 2 && pieces.All(a => a.OpenAmount > 0.9f),
                    "the wings didn't open (" + string.Join(", ", pieces.Select(a => a.OpenAmount.ToString("0.00")).ToArray()) + ")");
                // Masking with 3 requires both the wings-out and own-wings bits; radiant is
                // ignored.
                E((FefWingSync.Value(player) & 3) == 3, "the ZDO doesn't say the Wings of Flying are out (" + FefWingSync.Value(player) + ")");
                Transform light = player.GetComponentsInChildren<Transform>(true)
                    .FirstOrDefault(t => t.name.StartsWith("FairyWingLight"));
                // Passes when the light-wings were never built or are hidden.
                E(light == null || !light.gameObject.activeInHierarchy, "the Fly spell's light-wings show over the Wings of Flying");
                Photos(player, "WingsOfFlying_open", 0.8f);
            }, 0.2f);

            // 5. back
            yield return Step("v185 restore", () =>
            {
                // All three test flags are cleared first so the restored race starts folded.
                FefWingSync.TestOpen = FefWingSync.TestRevelation = FefWingSync.TestDragon = false;
                if (wings != null) { player.UnequipItem(wings, false); player.GetInventory().RemoveItem(wings); }
                Race.Set(player, before);
                // Only items still in the inventory are re-equipped.
                foreach (var it in kept) if (player.GetInventory().ContainsItem(it)) player.EquipItem(it, false);
                // The clock goes back to the values recorded before setup.
                if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = dbg0; EnvMan.instance.m_debugTime = t0; }
                Log("  photos in " + Dir);
            }, 1f);
        }
    }
}
