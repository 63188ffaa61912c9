/*
 * Runs a fixed sequence of checks on the Hippogriff creature, where each check is an action handed
 * to Step and any failure is an exception thrown by E with a readable message. Run only passes on
 * what Steps yields: Step results and, between the death checks, plain WaitForSeconds pauses. The
 * locals in Steps carry results from one step to the next, such as the prefab, the spawned
 * instance, the corpse and baseline numbers, so the steps can't be reordered. The helpers read the
 * animator's weighted clips, sum the bone rotations and count nearby item drops. God mode and the
 * debug time of day are saved first and put back in the last step.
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
    /// v2.5.2 self-test: the Hippogriff. The prefab wears the real model with no
    /// code-built parts left on it. Its controller holds the state clips, and its
    /// mesh, material and bones look right, with the head ahead of the hips. Once
    /// spawned, it idles, walks, runs and strikes with the matching clips. Its death
    /// leaves a corpse that plays out, holds its pose and goes, and the drops spawn.
    /// Stills are shot along the way.
    /// </summary>
    public static class FefSelfTest252
    {
        /// <summary>
        /// Turns a failed check into an exception whose message is the text given, so the step
        /// reports what went wrong.
        /// </summary>
        private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }
        /// <summary>
        /// Photos go under the BepInEx root in fef-photos/hippogriff; the folder is created before
        /// the first step.
        /// </summary>
        private static string Dir => Path.Combine(Paths.BepInExRootPath, "fef-photos", "hippogriff");

        /// <summary>
        /// These clips must all be in the controller; Death is checked later through the corpse
        /// instead.
        /// </summary>
        private static readonly string[] Clips = { "Idle", "Walk", "Run", "Attack1", "Fly" };
        /// <summary>
        /// Legacy clip names accepted as equivalents of the standard names.
        /// </summary>
        private static readonly Dictionary<string, string> Old = new Dictionary<string, string>
        {
            { "Idle", "HG_Idle" }, { "Walk", "HG_Walk" }, { "Run", "HG_Run" },
            { "Attack1", "HG_Attack" }, { "Fly", "HG_WingFlap" }, { "Death", "HG_Death" },
        };
        /// <summary>
        /// Matches the standard name or its legacy alias, so "HG_Run" counts as "Run"; a name with
        /// no alias entry must match exactly.
        /// </summary>
        private static bool Is(string clip, string std) => clip == std || (Old.TryGetValue(std, out var o) && clip == o);

        public static System.Collections.IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            foreach (var step in Steps(player, Step, Log)) yield return step;
        }

        /// <summary>
        /// Lists the layer 0 clips, heaviest first, with their blend weights, for failure messages
        /// and logs.
        /// </summary>
        private static string Playing(Animator a) =>
            string.Join(", ", a.GetCurrentAnimatorClipInfo(0).Where(i => i.clip != null)
                .OrderByDescending(i => i.weight).Select(i => i.clip.name + " " + i.weight.ToString("0.00")));
        private static string Top(Animator a)
        {
            // With no clips, FirstOrDefault gives a default struct whose clip is null, so the
            // result is then an empty string, which matches no standard name.
            var top = a.GetCurrentAnimatorClipInfo(0).Where(i => i.clip != null).OrderByDescending(i => i.weight).FirstOrDefault();
            return top.clip != null ? top.clip.name : "";
        }
        /// <summary>
        /// Reduces a corpse's pose to one number, the summed angle of every bone's local rotation
        /// away from identity, so any bone turning changes it. With no skinned renderer it is
        /// always 0.
        /// </summary>
        private static float Pose(FefCorpse c)
        {
            var smr = c.GetComponentInChildren<SkinnedMeshRenderer>(true);
            if (smr == null) return 0f;
            float sum = 0f;
            foreach (var b in smr.bones) if (b != null) sum += Quaternion.Angle(Quaternion.identity, b.localRotation);
            return sum;
        }
        /// <summary>
        /// Counts every ItemDrop within 6 m, including any that were already there, which is why
        /// the death steps compare against the drops0 baseline.
        /// </summary>
        private static int Drops(Vector3 at)
        {
            return UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                .Count(d => d != null && (d.transform.position - at).magnitude < 6f);
        }
        private static void Photo(GameObject go, string name)
        {
            var box = FefSelfTest186.BodyBox(go);
            var g = go.transform.forward; var s = go.transform.right;
            float fov = 40f;
            // With a 40° field of view, tan(20°) ≈ 0.364, so dist ≈ 2.75 per unit of size.
            float dist = 1f / Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad);
            // Distance needed to frame the body box with 10% spare. An extents length of 1 m gives
            // 1 × 2.75 × 1.1 ≈ 3.0 m, and the result never goes below 1.2 m.
            float need = Mathf.Max(1.2f, box.extents.magnitude * dist * 1.1f);
            // Views the body from ahead, to the right and a little above: forward plus 0.65 right
            // plus 0.45 up, normalized and scaled by need.
            FefShotView.Photo(name + ".jpg", box.center, (g + s * 0.65f + Vector3.up * 0.45f).normalized * need, go, fov, 720, Dir, false);
        }

        private static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            var def = FefBestiaryData.All.FirstOrDefault(d => d.Id == "Hippogriff");
            GameObject pf = null, go = null; Animator anim = null; Character ch = null;
            // Saved so the restore step can put back god mode and the time of day. Without an
            // EnvMan the saved time defaults to 0.5.
            bool god0 = player.InGodMode();
            bool dbg0 = EnvMan.instance != null && EnvMan.instance.m_debugTimeOfDay;
            float t0 = EnvMan.instance != null ? EnvMan.instance.m_debugTime : 0.5f;

            Directory.CreateDirectory(Dir);

            yield return Step("v252 the prefab wears the model", () =>
            {
                E(def != null, "no Hippogriff in the bestiary");
                E(FefCreatureModels.BundleLoaded, "fefcreatures bundle not loaded (problems: " + string.Join("; ", FefCreatureModels.Problems) + ")");
                pf = ZNetScene.instance.GetPrefab(def.PrefabName);
                E(pf != null, def.PrefabName + " not registered");
                var real = pf.GetComponent<FefRealModel>();
                // Model name registered for the Hippogriff; null if none is, which fails the check
                // below.
                string m = FefCreatureModels.Uses.Where(kv => kv.Key == "Hippogriff").Select(kv => kv.Value).FirstOrDefault();
                E(m != null && real != null && real.Model == m, "real model " + (real?.Model ?? "none") + ", problems: " + string.Join("; ", FefCreatureModels.Problems));
                // Searches inactive children as well, and the message lists at most six leftover
                // names.
                var leftover = pf.GetComponentsInChildren<Transform>(true).Where(t => t.name.StartsWith("fef_cpart_")).Select(t => t.name).ToList();
                E(leftover.Count == 0, "code-built parts still on it: " + string.Join(", ", leftover.Take(6)));
                Log("  template " + (FefCreatureModels.TemplateInfo.TryGetValue("Hippogriff", out var tpl) ? tpl : "?"));
            }, 0.1f);

            // Relies on pf having been set by the previous step.
            yield return Step("v252 controller, clips, textures, facing", () =>
            {
                var ctl = pf.GetComponentInChildren<Animator>(true);
                E(ctl != null && ctl.runtimeAnimatorController != null, "no controller");
                var names = ctl.runtimeAnimatorController.animationClips.Select(c => c.name).ToList();
                foreach (var c in Clips)
                    E(names.Any(h => Is(h, c)), "clip " + c + " missing (have " + string.Join(", ", names) + ")");
                var smr = pf.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                    .OrderByDescending(r => r.sharedMesh != null ? r.sharedMesh.vertexCount : 0).FirstOrDefault();
                E(smr != null && smr.sharedMesh != null, "no skinned mesh");
                int tris = 0;
                // Each submesh's index count divided by 3 gives its triangles, so 30000 indices
                // make 10000 triangles. The check below accepts only 5001 to 39999.
                for (int i = 0; i < smr.sharedMesh.subMeshCount; i++) tris += (int)smr.sharedMesh.GetIndexCount(i) / 3;
                E(tris > 5000 && tris < 40000, "triangles " + tris);
                var mat = smr.sharedMaterial;
                E(mat != null && mat.shader != null && mat.shader.isSupported, "material/shader");
                var tex = mat.HasProperty("_MainTex") ? mat.GetTexture("_MainTex") : null;
                E(tex != null && tex != Texture2D.whiteTexture && tex.width >= 1024, "albedo " + (tex != null ? tex.name + " " + tex.width : "none"));
                E(smr.bones.Length >= 20, "bones " + smr.bones.Length);
                var t = pf.transform;
                // Tries the head names in order and keeps the first that exists anywhere under the
                // prefab; the hips lookup works the same way.
                var head = Bone("head") ?? Bone("T_Head_3") ?? Bone("T_Head_2") ?? Bone("T_Head_1") ?? Bone("T_Head_0");
                var hips = Bone("hips") ?? Bone("pelvis") ?? Bone("T_Spine_0") ?? Bone("T_Root");
                Log("  bones: " + string.Join(",", smr.bones.Take(40).Select(b => b != null ? b.name : "null")));
                E(head != null && hips != null, "head/hips bones");
                // Measured along the prefab root's local forward axis. A head at z 1.1 and hips at
                // z 0.4 give 0.7, which passes the 0.3 m minimum.
                float ahead = t.InverseTransformPoint(head.position).z - t.InverseTransformPoint(hips.position).z;
                E(ahead > 0.3f, "facing: head " + ahead.ToString("0.00") + " m ahead of the hips");
                Log("  " + tris + " tris, " + smr.bones.Length + " bones, " + mat.shader.name + ", albedo " + tex.name + " " + tex.width + ", head " + ahead.ToString("0.00") + " m ahead");
            }, 0.1f);
            // Local function that captures pf. It returns the first transform, inactive ones
            // included, whose name matches case-insensitively, or null.
            Transform Bone(string n) =>
                pf.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => string.Equals(t.name, n, StringComparison.OrdinalIgnoreCase));

            yield return Step("v252 spawn", () =>
            {
                // Pins the debug time of day to 0.5 so every photo is shot at the same time of
                // day.
                if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = 0.5f; }
                player.SetGodMode(true);
                var xz = FefSelfTest186.ClearSpot(player, 9f, Log);
                var at = xz + Vector3.up * 0.2f;
                var to = player.transform.position - at; to.y = 0f;
                // Up crossed with the direction to the player points sideways, so the creature
                // stands side-on to the player. If the player is within 0.1 m horizontally, the
                // player's own forward is used.
                var face = Vector3.Cross(Vector3.up, to.sqrMagnitude > 0.01f ? to.normalized : player.transform.forward);
                go = UnityEngine.Object.Instantiate(pf, at, Quaternion.LookRotation(face, Vector3.up));
                // Made inert right after spawning, before the movement steps drive it.
                FefSelfTest186.Inert(go);
                anim = go.GetComponentInChildren<Animator>();
                ch = go.GetComponent<Character>();
                E(anim != null && ch != null, "spawned without animator/character");
                Log("  speeds: walk " + ch.m_walkSpeed.ToString("0.0") + ", normal " + ch.m_speed.ToString("0.0") + ", run " + ch.m_runSpeed.ToString("0.0"));
            }, 2f);

            yield return Step("v252 idle", () =>
            {
                // Top picks the heaviest-weighted clip, which must be Idle or its alias.
                E(Is(Top(anim), "Idle"), "standing still plays " + Playing(anim));
                Photo(go, "idle");
            }, 0.2f);

            // Walk and run are both off, so this is plain movement. The next step reads the state
            // after the 1.5 s given to Step here.
            yield return Step("v252 walk", () => { ch.SetRun(false); ch.SetWalk(false); ch.SetMoveDir(go.transform.forward); }, 1.5f);
            yield return Step("v252 walking", () =>
            {
                // Sets the direction again so the creature is still being driven when the animator
                // is read.
                ch.SetMoveDir(go.transform.forward);
                Log("  forward_speed " + anim.GetFloat("forward_speed").ToString("0.00") + ": " + Playing(anim));
                // The animator's forward_speed parameter must be above 0.3 for the creature to
                // count as moving.
                E(anim.GetFloat("forward_speed") > 0.3f, "not moving");
                E(Is(Top(anim), "Walk"), "wandering plays " + Playing(anim));
                Photo(go, "walk");
            }, 0.2f);

            yield return Step("v252 run", () => { ch.SetWalk(false); ch.SetRun(true); ch.SetMoveDir(go.transform.forward); }, 1.5f);
            yield return Step("v252 running", () =>
            {
                ch.SetMoveDir(go.transform.forward);
                Log("  forward_speed " + anim.GetFloat("forward_speed").ToString("0.00") + ": " + Playing(anim));
                E(Is(Top(anim), "Run"), "running plays " + Playing(anim));
                Photo(go, "run");
                // Stops the movement after the run check so the strike starts from standing.
                ch.SetMoveDir(Vector3.zero); ch.SetRun(false);
            }, 1.5f);

            yield return Step("v252 strike", () => anim.SetTrigger("attack"), 0.55f);
            yield return Step("v252 striking", () =>
            {
                // Checks both the current and the next state, so an attack tag in the middle of a
                // transition still passes.
                E(anim.GetCurrentAnimatorStateInfo(0).IsTag("attack") || anim.GetNextAnimatorStateInfo(0).IsTag("attack"), "attack trigger plays " + Playing(anim));
                Photo(go, "attack");
            }, 1.5f);
            yield return Step("v252 back to idle", () =>
            {
                Log("  after the strike: " + Playing(anim));
                // After the strike, layer 0 must have left any attack-tagged state.
                E(!anim.GetCurrentAnimatorStateInfo(0).IsTag("attack"), "still in the attack");
            }, 0.2f);

            // Filled by the death steps and read by the later ones and by the waits between them.
            Vector3 deathAt = Vector3.zero; int drops0 = 0; FefCorpse fc = null;
            float rot0 = 0f, rotMid = 0f, rotEnd = 0f;
            float hAlive = 0f;

            yield return Step("v252 death: kill it", () =>
            {
                var cd = go.GetComponent<CharacterDrop>();
                Log("  drops: " + (cd != null ? string.Join(", ", cd.m_drops.Where(d => d.m_prefab != null).Select(d => d.m_prefab.name + " " + d.m_chance.ToString("0.##"))) : "no CharacterDrop")
                    + "; corpses built: " + string.Join("; ", FefCorpse.Built) + (FefCorpse.Problems.Count > 0 ? "; problems: " + string.Join("; ", FefCorpse.Problems) : ""));
                // The prefab's death effects need an enabled entry whose prefab carries a
                // FefCorpse, or no corpse can appear.
                E(pf.GetComponent<Character>().m_deathEffects.m_effectPrefabs.Any(fx => fx.m_enabled && fx.m_prefab != null && fx.m_prefab.GetComponent<FefCorpse>() != null),
                    "no FefCorpse death effect (" + string.Join("; ", FefCorpse.Problems) + ")");
                E(cd != null, "no CharacterDrop");
                // Adds a LeatherScraps drop with chance 1 when no drop is certain, so the final
                // step can expect at least one item.
                if (!cd.m_drops.Any(d => d.m_prefab != null && d.m_chance >= 1f))
                    cd.m_drops.Add(new CharacterDrop.Drop { m_prefab = ZNetScene.instance.GetPrefab("LeatherScraps"), m_amountMin = 1, m_amountMax = 1, m_chance = 1f });
                deathAt = go.transform.position;
                // Height while alive, the reference for the corpse size check.
                hAlive = FefCreatureModels.WorldHeight(go);
                drops0 = Drops(deathAt);
                // Switched off for the kill; the restore step sets it back to true.
                FefNoCorpse.On = false;
                ch.SetHealth(0f);
            }, 0.5f);

            yield return Step("v252 death: the corpse plays Death", () =>
            {
                // Takes the corpse nearest the death spot, which must lie within 3 m of it.
                fc = UnityEngine.Object.FindObjectsByType<FefCorpse>(FindObjectsSortMode.None)
                    .OrderBy(c => (c.transform.position - deathAt).sqrMagnitude).FirstOrDefault();
                E(fc != null && (fc.transform.position - deathAt).magnitude < 3f, "no corpse at the death spot");
                E(fc.Ragdolled || fc.Clip != null, "the corpse is neither the physics ragdoll nor a Death clip (" + fc.ClipName + ")");
                rot0 = Pose(fc);
                float h1 = FefCreatureModels.WorldHeight(fc.gameObject);
                Log("  corpse " + fc.name + (fc.Ragdolled ? ", physics ragdoll" : ", clip " + fc.Clip.name + " " + fc.Clip.length.ToString("0.00") + " s")
                    + ", corpse time " + fc.Ttl.ToString("0.#") + " s, height " + h1.ToString("0.00") + " m (alive " + hAlive.ToString("0.00") + ")");
                // The corpse must be between half and 1.6 times the living height, so an alive
                // height of 2.0 m allows 1.0 to 3.2 m.
                E(h1 > hAlive * 0.5f && h1 < hAlive * 1.6f, "corpse size " + h1.ToString("0.00") + " vs " + hAlive.ToString("0.00"));
            }, 0.8f);

            yield return Step("v252 death: mid-fall", () =>
            {
                E(fc != null, "the corpse is gone mid-fall");
                rotMid = Pose(fc);
                // The summed bone angle must change by more than 1° from the first reading.
                E(Mathf.Abs(rotMid - rot0) > 1f, "the pose doesn't move (" + rot0.ToString("0.0") + " -> " + rotMid.ToString("0.0") + ")");
                Photo(fc.gameObject, "death_mid");
            }, 0.1f);

            // Evaluated only once the mid-fall step has run, so fc is already set. It waits out
            // the rest of the Death clip plus 0.4 s, with a minimum of 0.2 s: a 2.5 s clip played
            // for 0.9 s gives 2.0 s. A ragdoll with no clip waits 0.2 s.
            yield return new WaitForSeconds(fc != null && fc.Clip != null ? Mathf.Max(0.2f, fc.Clip.length - fc.Played + 0.4f) : 0.2f);
            yield return Step("v252 death: frozen on the last frame, still there", () =>
            {
                E(fc != null, "the corpse went before the clip ended");
                E(fc.Frozen, "not at the end of the clip yet (" + fc.Played.ToString("0.0") + " s)");
                rotEnd = Pose(fc);
                Photo(fc.gameObject, "corpse");
            }, 0.6f);

            yield return Step("v252 death: holds the pose", () =>
            {
                E(fc != null, "the corpse is gone");
                // A ragdoll is exempt because physics may still move its bones. A clip corpse must
                // stay within 0.01° of its summed end pose.
                E(fc.Ragdolled || Mathf.Abs(Pose(fc) - rotEnd) < 0.01f, "the pose moved after the end (" + rotEnd.ToString("0.000") + " -> " + Pose(fc).ToString("0.000") + ")");
                Log("  drops while the corpse lies there: " + (Drops(deathAt) - drops0) + " (the vanilla ragdoll drops them when it goes)");
            }, 0.1f);

            // Waits out the rest of the corpse time plus 2.5 s, with a minimum of 0.5 s: a corpse
            // time of 10 s with 3.1 s played gives 9.4 s.
            yield return new WaitForSeconds(fc != null ? Mathf.Max(0.5f, fc.Ttl - fc.Played + 2.5f) : 1f);
            yield return Step("v252 death: the corpse goes, the drops spawn", () =>
            {
                // A destroyed FefCorpse compares equal to null under Unity's object equality, so
                // this passes once the corpse has been destroyed.
                E(fc == null, "the corpse is still there after its corpse time");
                int drops = Drops(deathAt);
                Log("  drops on the ground: " + (drops - drops0));
                E(drops > drops0, "no drops spawned");
                Photo(Player.m_localPlayer.gameObject, "corpse_gone_drops");
                // Cleared so the restore step doesn't try to remove the dead creature.
                go = null;
            }, 0.1f);

            yield return Step("v252 restore", () =>
            {
                if (go != null) FefSelfTest186.Remove(go);
                player.SetGodMode(god0);
                // Sets the flag back to true, the opposite of the switch made before the kill.
                FefNoCorpse.On = true;
                if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = dbg0; EnvMan.instance.m_debugTime = t0; }
                Log("  photos -> " + Dir);
            }, 0.1f);
        }
    }
}
