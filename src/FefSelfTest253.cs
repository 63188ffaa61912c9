/*
 * Runs an in-game check of two generated races, Orc and HalfOrc, as a chain of steps handed to
 * Step. First it takes off the helmet and shoulder items, clears the race, dumps and photographs
 * the plain head. Then, for each race, it wears the race on both body models, photographs it and
 * checks it with CheckOrc, and reshoots it at midnight and in fog. CheckOrc records each tusk
 * kit's height per model in s_kitLen, and later steps compare those heights, so they rely on
 * CheckOrc having run first. The last step restores the model, race, gear and the time and weather
 * debug settings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using Jotunn.Utils;

namespace FairyRace
{
    // v253's test: two races named Orc and HalfOrc, built the way the v253
    // racegen produces them. Drives the real game's code and reports what
    // happened.
    public static class FefSelfTest253
    {
        /// <summary>
        /// Passes each step object from Steps through unchanged, so the caller, not this class,
        /// decides when the next step starts.
        /// </summary>
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log) { foreach (object _s in Steps(player, Step, Log)) yield return _s; }

        /// <summary>
        /// A failed check throws with the given message, so inside a step's action the first
        /// failing check ends that action.
        /// </summary>
        static void E(bool ok, string what) { if (!ok) throw new Exception(what); }
        /// <summary>
        /// Photos go to fef-photos/orc3d under the BepInEx root; Steps creates this folder before
        /// any shot is taken.
        /// </summary>
        static string Dir { get { return Path.Combine(Path.Combine(Paths.BepInExRootPath, "fef-photos"), "orc3d"); } }
        /// <summary>
        /// Target of the head dump; the dump step fails unless head_model0.txt ends up here.
        /// </summary>
        static string DumpDir { get { return Path.Combine(Paths.BepInExRootPath, "fef-orc"); } }

        // Evening and fog: with midnight and fog on, are the face, 3/4 and
        // body still readable?
        static void NightFogPhotos(Player player, string tag)
        {
            GearBody gear = GearBody.Of(((Humanoid)player).m_visEquipment);
            Transform t = player.transform;
            Vector3 f = t.forward, r = t.right, up = Vector3.up;
            // Camera offsets are multiplied by the Visual child's x scale, or by 1 when there is
            // none; at scale 1.2 the face camera sits 0.84 m in front of the head point instead of
            // 0.7 m.
            float f_ = ((UnityEngine.Object)t.Find("Visual") != null) ? t.Find("Visual").localScale.x : 1f;
            Transform head = gear.Bone("Head");
            // Without a Head bone the aim point falls back to 1.6 m above the root; that fallback
            // height is not scaled, only the 0.1 m lift is.
            Vector3 head_pt = (head != null ? head.position : t.position + up * 1.6f) + up * 0.1f * f_;
            FefSelfTest180.Shot(tag + "_face.jpg", head_pt + (f * 0.7f + up * 0.02f) * f_, head_pt - up * 0.03f * f_, 30f, 720, Dir);
            FefSelfTest180.Shot(tag + "_3q.jpg", head_pt + (f * 0.6f + r * 0.45f + up * 0.05f) * f_, head_pt - up * 0.02f * f_, 32f, 720, Dir);
            // Without a Spine1 bone the body shot aims one metre above the root.
            Vector3 body_pt = gear.Bone("Spine1") != null ? gear.Bone("Spine1").position : t.position + up;
            FefSelfTest180.Shot(tag + "_body.jpg", body_pt + (f * 2.2f + r * 0.9f + up * 0.2f) * f_, body_pt, 40f, 720, Dir);
        }

        /// <summary>
        /// Takes the same face, three-quarter and body shots as NightFogPhotos, plus a side view
        /// and one from below.
        /// </summary>
        static void Photos(Player player, string tag)
        {
            GearBody gear = GearBody.Of(((Humanoid)player).m_visEquipment);
            Transform t = player.transform;
            Vector3 f = t.forward, r = t.right, up = Vector3.up;
            float f_ = ((UnityEngine.Object)t.Find("Visual") != null) ? t.Find("Visual").localScale.x : 1f;
            Transform head = gear.Bone("Head");
            Vector3 head_pt = (head != null ? head.position : t.position + up * 1.6f) + up * 0.1f * f_;
            FefSelfTest180.Shot(tag + "_face.jpg", head_pt + (f * 0.7f + up * 0.02f) * f_, head_pt - up * 0.03f * f_, 30f, 720, Dir);
            FefSelfTest180.Shot(tag + "_side.jpg", head_pt + (r * 0.75f + f * 0.1f) * f_, head_pt + (f * 0.08f - up * 0.03f) * f_, 30f, 720, Dir);
            FefSelfTest180.Shot(tag + "_3q.jpg", head_pt + (f * 0.6f + r * 0.45f + up * 0.05f) * f_, head_pt - up * 0.02f * f_, 32f, 720, Dir);
            // The low shot places the camera 0.18 m below the head point and 0.25 m to the
            // character's left, because the right vector is subtracted.
            FefSelfTest180.Shot(tag + "_low.jpg", head_pt + (f * 0.55f - r * 0.25f - up * 0.18f) * f_, head_pt - up * 0.04f * f_, 32f, 720, Dir);
            Vector3 body_pt = gear.Bone("Spine1") != null ? gear.Bone("Spine1").position : t.position + up;
            FefSelfTest180.Shot(tag + "_body.jpg", body_pt + (f * 2.2f + r * 0.9f + up * 0.2f) * f_, body_pt, 40f, 720, Dir);
        }

        // An Orc (or Half-Orc) at racegen v253. Either wears a finished Tripo
        // body (RaceModel) or the plain rigged blend (sculpted FEF head +
        // generated tusk kit).
        static void CheckOrc(Player player, Action<string> Log, string race, string tag)
        {
            LookSpec look = RaceLooks.Get(race);
            E(look != null, "no " + race + " look");
            VisEquipment vis = player.GetComponent<VisEquipment>();
            // When RaceModel reports a whole replacement body for this race and model index, only
            // the swap is checked and the method returns early, so no kit height is stored in
            // s_kitLen for that case.
            if (RaceModel.Wears(race, vis.m_modelIndex))
            {
                FefRaceModelBody rb = player.GetComponent<FefRaceModelBody>();
                E(rb != null && rb.Shown, race + ": the race body is not swapped in: " + RaceModel.Problem);
                Transform mesh = player.GetComponentsInChildren<Transform>(true)
                    .FirstOrDefault(t => t.name == "FEF_" + race + "Body");
                E(mesh != null, race + ": no FEF_" + race + "Body child");
                SkinnedMeshRenderer smr = mesh.GetComponentsInChildren<SkinnedMeshRenderer>(true).FirstOrDefault();
                // The replacement body's renderer must be enabled, active in the hierarchy and
                // more than 1.2 units tall in its world bounds.
                E(smr != null && smr.enabled && smr.gameObject.activeInHierarchy && smr.bounds.size.y > 1.2f,
                    race + ": body renderer missing, off or too small: " + (smr != null ? smr.bounds.size.ToString("0.00") : "-"));
                E(vis.m_bodyModel != null && !vis.m_bodyModel.enabled, race + ": the vanilla body is still drawn");
                E(string.IsNullOrEmpty(RaceModel.Problem), race + ": RaceModel.Problem: " + RaceModel.Problem);
                Log("  " + race + " " + tag + ": Tripo race body " + RaceModel.PrefabFor(race, vis.m_modelIndex)
                    + ", " + smr.name + " bounds " + smr.bounds.size.ToString("0.00"));
                return;
            }
            // From here on the race uses the rigged blend, so the look must name the race as its
            // head shape.
            E(look.Shape == race, "the " + race + " look has no 'shape " + race + "' line");
            HeadShape shape = HeadShape.Get(race);
            E(shape != null, "no " + race + " head shape: " + string.Join("; ", HeadShape.Problems.ToArray()));
            VisEquipment bvis = player.GetComponent<VisEquipment>();
            Mesh body = bvis.m_bodyModel.sharedMesh;
            int model = bvis.m_modelIndex;
            Log("  " + race + " " + tag + ": model " + model + ", body " + body.name + " (" + body.vertexCount + " vertices), shape " + shape.Source
                + ", " + shape.Points(model) + " points, levels " + shape.Levels);
            Log("  " + FefHeadSculpt.LastInfo);
            E(FefHeadSculpt.IsSculpted(body), "the body isn't the sculpted copy");
            // The generated shape must have exactly 3 levels and more than 3000 points for the
            // model currently worn.
            E(shape.Levels == 3, race + ": the head shape is on " + shape.Levels + " levels (racegen makes 3)");
            E(shape.Points(model) > 3000, "the head shape has only " + shape.Points(model) + " points for model " + model);
            E(FefHeadSculpt.LastInfo.Contains("head shape " + race), "the last sculpt didn't use the generated shape: " + FefHeadSculpt.LastInfo);
            E(FefHeadSculpt.HeadSkinOn(bvis), race + ": the baked head skin isn't on: " + string.Join("; ", FefHeadSculpt.HeadSkinProblems.ToArray()));

            // The generated tusk kit must be on the body: hidden by a closed helm.
            LookPart tusks = look.Parts.FirstOrDefault(FefRaceShape.IsGeneratedKit);
            E(tusks != null, race + " has no generated kit");
            E(tusks.Hide == "helm", race + ": the tusk kit should hide only under a closed helm (hide=helm)");
            // Model 1 uses the part's ModelF when it is set, and Model otherwise. Exactly one mesh
            // among all children, inactive ones included, may have a name starting with this.
            string kitName = "racepart_model_" + ((model == 1 && !string.IsNullOrEmpty(tusks.ModelF)) ? tusks.ModelF : tusks.Model);
            List<MeshFilter> kit = player.GetComponentsInChildren<MeshFilter>(true)
                .Where(m => m.sharedMesh != null && m.sharedMesh.name.StartsWith(kitName)).ToList();
            E(kit.Count == 1, kit.Count + " kit meshes named " + kitName + ": " + string.Join("; ", FefRaceParts.ModelProblems.ToArray()));
            MeshFilter k = kit[0];
            MeshRenderer kr = k.GetComponent<MeshRenderer>();
            E(kr.sharedMaterial.mainTexture != null && kr.sharedMaterial.HasProperty("_BumpMap") && kr.sharedMaterial.GetTexture("_BumpMap") != null,
                "the tusk kit has no baked maps");
            Bounds kb = k.sharedMesh.bounds;
            Log("    kit " + k.sharedMesh.name + ": " + k.sharedMesh.vertexCount + " vertices, bounds "
                + kb.min.ToString("F3") + " .. " + kb.max.ToString("F3"));
            float[] len;
            // Each race gets a two-slot array indexed by model. Clamp folds any other index into
            // slot 0 or 1, and the slot holds the kit's local bounds height.
            if (!s_kitLen.TryGetValue(race, out len)) s_kitLen[race] = len = new float[2];
            len[Mathf.Clamp(model, 0, 1)] = kb.size.y;

            // Both tusks sit on the upper lip, one either side of the mouth.
            Vector3[] kv = k.sharedMesh.vertices;
            // Vertices in the top 15% of the kit's height count as tusk tips; with bounds y from 0
            // to 0.04, top is 0.034.
            float top = kb.max.y - kb.size.y * 0.15f;
            List<Vector3> high = kv.Where(v => v.y >= top).ToList();
            // Tips are split by the sign of local x, and a vertex exactly at x = 0 falls into
            // neither list.
            List<Vector3> left = high.Where(v => v.x < 0).ToList();
            List<Vector3> right = high.Where(v => v.x > 0).ToList();
            E(left.Count > 0 && right.Count > 0, race + ": the kit's tips aren't on both sides of the mouth");
            // With tip averages lx = -0.020 and rx = 0.021, the span is 0.041 (4.1 cm) and passes
            // the 2 to 8 cm range. The centre offset is 0.0005, which must be at most 5% of the
            // span (0.00205) to count as mirrored.
            float lx = left.Average(v => v.x), rx = right.Average(v => v.x);
            float span = rx - lx;
            Log("    tusk tips " + (span * 100f).ToString("0.0") + " cm apart, centre " + ((lx + rx) * 0.5f * 1000f).ToString("0.0") + " mm off the middle");
            E(span > 0.02f && span < 0.08f, race + ": tusk tips " + (span * 100f).ToString("0.0") + " cm apart (one each side of the mouth: 2-8 cm)");
            E(Mathf.Abs(lx + rx) * 0.5f <= span * 0.05f, race + ": the tusks aren't mirrored about the head's middle");

            // One ear part, both ears.
            List<MeshFilter> ear = player.GetComponentsInChildren<MeshFilter>(true)
                .Where(m => m.gameObject.name.StartsWith("RaceLook_ear")).ToList();
            Log("    ears: " + string.Join(", ", ear.Select(e => e.gameObject.name + " " + e.sharedMesh.name + " " + (e.sharedMesh.bounds.size.y * 100f).ToString("0.0") + " cm").ToArray()));
            E(ear.Count == 1, ear.Count + " ear parts (one, both ears)");
            // First throws if the look has no ear part, which also ends this step's action.
            LookPart ears = look.Parts.First(p => p.Kind == "ear");
            // The expected ear mesh name is chosen the same way as the kit's: ModelF on model 1
            // when set, else Model.
            string earName = "racepart_model_" + ((model == 1 && !string.IsNullOrEmpty(ears.ModelF)) ? ears.ModelF : ears.Model);
            foreach (MeshFilter e in ear)
            {
                E(e.sharedMesh.name.StartsWith(earName), e.gameObject.name + " is " + e.sharedMesh.name + ", not " + earName + ": " + string.Join("; ", FefRaceParts.ModelProblems.ToArray()));
                E(e.GetComponent<MeshRenderer>().sharedMaterial == bvis.m_bodyModel.materials[0], "the ears don't wear the body's skin material");
            }
            // The value-1 bit of WantOf must be set for this body.
            E((FefHeadSculpt.WantOf(bvis) & 1) != 0, "the human ear isn't pressed in under the cut-out ear");
            // Any problem the part loader recorded fails the check, even if every mesh above was
            // found.
            E(FefRaceParts.ModelProblems.Count == 0, race + ": part problems: " + string.Join("; ", FefRaceParts.ModelProblems.ToArray()));
        }

        static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            Directory.CreateDirectory(Dir);
            string before = Race.Get(player);
            VisEquipment vis = player.GetComponent<VisEquipment>();
            // The starting model and the debug time, weather and flag are captured here so the
            // restore step can put them back. Without an EnvMan the defaults are 0.5 and an empty
            // weather name.
            int model0 = vis.m_modelIndex;
            List<ItemDrop.ItemData> kept = new List<ItemDrop.ItemData>();
            bool dbg0 = EnvMan.instance != null && EnvMan.instance.m_debugTimeOfDay;
            float t0 = EnvMan.instance != null ? EnvMan.instance.m_debugTime : 0.5f;
            string env0 = EnvMan.instance != null ? EnvMan.instance.m_debugEnv : "";

            // Forces a clear noon through the debug settings, and takes off the helmet and
            // shoulder items, keeping them so the restore step can equip them again.
            yield return Step("v253 setup and head dump", () =>
            {
                if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = 0.50f; EnvMan.instance.m_debugEnv = "Clear"; }
                foreach (ItemDrop.ItemData d in new[] { ((Humanoid)player).m_helmetItem, ((Humanoid)player).m_shoulderItem })
                    if (d != null) { kept.Add(d); ((Humanoid)player).UnequipItem(d, false); }
                Race.Set(player, null);
            }, 1.2f);

            yield return Step("v253 dump the real head for Blender", () =>
            {
                string written = FefHeadSculpt.DumpForBlender(player, DumpDir);
                Log("  " + written + " -> " + DumpDir);
                E(File.Exists(Path.Combine(DumpDir, "head_model0.txt")), "no head_model0.txt");
                Photos(player, "human_model" + model0);
            }, 0.3f);

            foreach (string race in new[] { "Orc", "HalfOrc" })
            {
                // Each race starts on the original model, because the previous race's steps leave
                // the other model on.
                yield return Step("v253 wear the " + race, () => { vis.SetModel(model0); Race.Set(player, race); }, 1.6f);
                yield return Step("v253 " + race + " shape, tusk kit and ears (model " + model0 + ")", () =>
                {
                    Photos(player, race.ToLowerInvariant() + "_model" + model0);
                    CheckOrc(player, Log, race, "body " + model0);
                }, 0.3f);
                // 1 - model0 swaps 0 and 1, so the second pass checks the other body.
                yield return Step("v253 " + race + ": the other body", () => vis.SetModel(1 - model0), 1.6f);
                yield return Step("v253 " + race + " shape, tusk kit and ears (model " + (1 - model0) + ")", () =>
                {
                    Photos(player, race.ToLowerInvariant() + "_model" + (1 - model0));
                    CheckOrc(player, Log, race, "body " + (1 - model0));
                }, 0.3f);

                // The night and fog photos are taken on the other model, which is still worn from
                // the second check, and their tags say so.
                yield return Step("v253 " + race + ": midnight", () => { if (EnvMan.instance != null) EnvMan.instance.m_debugTime = 0f; }, 3.0f);
                yield return Step("v253 " + race + ": night photos", () => NightFogPhotos(player, race.ToLowerInvariant() + "_model" + (1 - model0) + "_night"), 0.3f);
                // Fog is shown at noon, so the time is set back to 0.5 while the weather changes
                // to Misty.
                yield return Step("v253 " + race + ": fog at noon", () => { if (EnvMan.instance != null) { EnvMan.instance.m_debugTime = 0.5f; EnvMan.instance.m_debugEnv = "Misty"; } }, 4.0f);
                yield return Step("v253 " + race + ": fog photos", () => NightFogPhotos(player, race.ToLowerInvariant() + "_model" + (1 - model0) + "_fog"), 0.3f);
                yield return Step("v253 " + race + ": clear noon again", () => { if (EnvMan.instance != null) EnvMan.instance.m_debugEnv = "Clear"; }, 4.0f);
                // Slot 0 (model 0) must be more than 10% taller than slot 1; 0.050 against 0.044
                // passes because 0.044 × 1.1 = 0.0484. When no height was recorded for the race,
                // the step only logs.
                yield return Step("v253 " + race + ": the male tusks are bigger than the female", () =>
                {
                    float[] l;
                    if (!s_kitLen.TryGetValue(race, out l))
                    {
                        Log("  " + race + " wears a finished Tripo body: no racegen tusk kit to compare");
                        return;
                    }
                    Log("  " + race + " tusk kit height: male " + (l[0] * 100f).ToString("0.0") + " cm, female " + (l[1] * 100f).ToString("0.0") + " cm");
                    E(l[0] > l[1] * 1.1f, race + ": male tusks not clearly bigger than the female's");
                }, 0.1f);
            }
            // Both of the Half-Orc's kit heights must be strictly below the Orc's for the same
            // model; if either race stored none, the step only logs.
            yield return Step("v253 the Half-Orc's tusks are smaller than the Orc's", () =>
            {
                float[] o, h;
                if (!s_kitLen.TryGetValue("Orc", out o) || !s_kitLen.TryGetValue("HalfOrc", out h))
                {
                    Log("  the Orc or the Half-Orc wears a finished Tripo body: no racegen tusk kits to compare");
                    return;
                }
                E(h[0] < o[0] && h[1] < o[1], "Half-Orc tusk kits (" + h[0].ToString("F3") + "/" + h[1].ToString("F3") + ") not smaller than the Orc's (" + o[0].ToString("F3") + "/" + o[1].ToString("F3") + ")");
            }, 0.1f);

            // Restores the starting model and race, re-equips each kept item only if it is still
            // in the inventory, and puts back the debug time, weather and flag.
            yield return Step("v253 restore", () =>
            {
                vis.SetModel(model0);
                Race.Set(player, before);
                foreach (ItemDrop.ItemData d in kept)
                    if (((Humanoid)player).GetInventory().ContainsItem(d)) ((Humanoid)player).EquipItem(d, false);
                if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = dbg0; EnvMan.instance.m_debugTime = t0; EnvMan.instance.m_debugEnv = env0 ?? ""; }
                Log("  photos in " + Dir);
            }, 1.0f);
        }
        /// <summary>
        /// Maps a race name to its tusk kit heights on model 0 and model 1. CheckOrc writes it only
        /// on the rigged-blend path, and the comparison steps read it.
        /// </summary>
        static readonly Dictionary<string, float[]> s_kitLen = new Dictionary<string, float[]>();
    }
}
