/*
 * Runs an in-game self test of the ten dragonborn colours and the kobold on both body models,
 * taking photos and throwing on the first failed check. Run forwards what Steps yields, and Steps
 * yields Step calls in a fixed order: setup, a shared-texture check, a head dump on full runs,
 * then for each body a model switch followed by a wear step and a check step per race, and finally
 * restore. The race, model index, time-of-day settings and removed head gear are captured before
 * setup so restore can put them back. Check reads whatever Race.Set left on the player in the step
 * before it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace FairyRace;

public static class FefSelfTest255
{
    /// <summary>
    /// Every check goes through here, so a failed condition surfaces as an Exception whose message
    /// is the text built at the call site.
    /// </summary>
    private static void E(bool ok, string what)
    {
        if (!ok)
        {
            throw new Exception(what);
        }

    }

    /// <summary>
    /// Photo folder under the BepInEx root; Steps creates it before any shot is written, and Photos
    /// and the kobold tail shot both write into it.
    /// </summary>
    public static string Dir => Path.Combine(Path.Combine(Paths.BepInExRootPath, "fef-photos"), "dragonborn3d");

    private static string DumpDir => Path.Combine(Paths.BepInExRootPath, "fef-dragonborn");

    /// <summary>
    /// Exposes Steps as an IEnumerator so it can be driven as a coroutine; only, when given,
    /// narrows the races as Pick describes.
    /// </summary>
    public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string? only = null)
    {
        foreach (object item in Steps(player, Step, Log, only))
        {
            yield return item;
        }

    }

    /// <summary>
    /// Null or empty returns the Races array itself, whose length Steps compares to decide whether
    /// the run is full.
    /// </summary>
    private static string[] Pick(string? only)
    {
        if (string.IsNullOrEmpty(only))
        {
            return Races;
        }

        // Splits on '+', trims, lowercases and drops empty pieces, so "Red + kobold+" gives
        // ["red", "kobold"].
        List<string> want = only.Split(new char[1] { '+' }).Select((string s) => s.Trim().ToLowerInvariant()).Where((string s) => s.Length > 0).ToList();
        // A race matches on its full name or its colour: "red" picks DragonbornRed through Colour,
        // and "kobold" picks Kobold because Colour returns it whole. Results keep the Races order,
        // unknown names are dropped, and a repeated name still picks its race once; if nothing
        // matches, no race steps run.
        return Races.Where((string r) => want.Contains(r.ToLowerInvariant()) || want.Contains(Colour(r).ToLowerInvariant())).ToArray();
    }

    /// <summary>
    /// Takes face, three-quarter and profile shots aimed at the head bone, or 1.6 m above the feet
    /// when there is none, raised 0.1 m times the model scale.
    /// </summary>
    private static void Photos(Player player, string tag)
    {
        GearBody gearBody = GearBody.Of(((Humanoid)player).m_visEquipment);
        Transform transform = ((Component)player).transform;
        Vector3 forward = transform.forward;
        Vector3 right = transform.right;
        Vector3 up = Vector3.up;
        // The Visual child's x scale multiplies every camera offset, so a scaled model is framed
        // the same way; without that child the scale is 1.
        float scale = ((transform.Find("Visual") != null) ? transform.Find("Visual").localScale.x : 1f);
        Transform bone = gearBody.Bone("Head");
        Vector3 position = ((bone != null) ? bone.position : (transform.position + up * 1.6f)) + up * 0.1f * scale;
        // Offsets use the player's own forward and right, so the face shot is taken from in front
        // whichever way the player faces.
        FefSelfTest180.Shot(tag + "_face.jpg", position + (forward * 0.75f + up * 0.03f) * scale, position - up * 0.02f * scale, 30f, 900, Dir);
        FefSelfTest180.Shot(tag + "_3q.jpg", position + (forward * 0.6f + right * 0.5f + up * 0.06f) * scale, position - up * 0.01f * scale, 32f, 900, Dir);
        FefSelfTest180.Shot(tag + "_profile.jpg", position + (right * 0.8f + forward * 0.08f) * scale, position + (forward * 0.08f - up * 0.02f) * scale, 32f, 900, Dir);
    }

    /// <summary>
    /// Strips the "Dragonborn" prefix: "DragonbornBlue" gives "Blue", while "Kobold" is returned
    /// unchanged. The result builds kit and head-skin names and is matched in Pick.
    /// </summary>
    private static string Colour(string race)
    {
        if (!race.StartsWith("Dragonborn"))
        {
            return race;
        }

        return race.Substring("Dragonborn".Length);
    }

    /// <summary>
    /// A race that RaceModel.Wears for this model index is checked as a whole swapped body and
    /// returns early; every other race goes through the sculpted head, kit mesh and baked head skin
    /// checks.
    /// </summary>
    private static void Check(Player player, string race, Action<string> Log)
    {
        VisEquipment vis = ((Component)player).GetComponent<VisEquipment>();
        int modelIndex = vis.m_modelIndex;
        LookSpec look = RaceLooks.Get(race);
        E(look != null, "no " + race + " look");
        if (RaceModel.Wears(race, modelIndex))
        {
            FefRaceModelBody raceBody = ((Component)player).GetComponent<FefRaceModelBody>();
            E(raceBody != null && raceBody.Shown, race + ": the race body is not swapped in: " + RaceModel.Problem);
            Transform bodyChild = ((IEnumerable<Transform>)((Component)player).GetComponentsInChildren<Transform>(true)).FirstOrDefault((Transform t) => ((Object)t).name == "FEF_" + race + "Body");
            E(bodyChild != null, race + ": no FEF_" + race + "Body child");
            SkinnedMeshRenderer bodyRenderer = ((IEnumerable<SkinnedMeshRenderer>)((Component)bodyChild).GetComponentsInChildren<SkinnedMeshRenderer>(true)).FirstOrDefault();
            // The first skinned renderer under the body child must be enabled, active and more
            // than 1 m tall, which rules out a hidden or collapsed body.
            E(bodyRenderer != null && ((Renderer)bodyRenderer).enabled && ((Component)bodyRenderer).gameObject.activeInHierarchy && ((Renderer)bodyRenderer).bounds.size.y > 1f, race + ": body renderer missing, off or too small: " + ((bodyRenderer != null) ? ((Renderer)bodyRenderer).bounds.size.ToString("0.00") : "-"));
            // The vanilla body renderer must exist but be disabled, otherwise both bodies would
            // draw.
            E(vis.m_bodyModel != null && !((Renderer)vis.m_bodyModel).enabled, race + ": the vanilla body is still drawn");
            E(string.IsNullOrEmpty(RaceModel.Problem), race + ": RaceModel.Problem: " + RaceModel.Problem);
            Log("  " + race + " body " + modelIndex + ": Tripo race body " + RaceModel.PrefabFor(race, modelIndex) + ", " + ((Object)bodyRenderer).name + " bounds " + ((Renderer)bodyRenderer).bounds.size.ToString("0.00"));
            return;
        }

        // From here the look must name this race as its shape, the head shape must load, and the
        // worn mesh must be the sculpted copy.
        E(look.Shape == race, race + ": the look has no 'shape " + race + "' line");
        HeadShape headShape = HeadShape.Get(race);
        E(headShape != null, race + ": no head shape: " + string.Join("; ", HeadShape.Problems.ToArray()));
        Mesh sharedMesh = vis.m_bodyModel.sharedMesh;
        Log("  " + race + " body " + modelIndex + ": " + FefHeadSculpt.LastInfo);
        E(FefHeadSculpt.IsSculpted(sharedMesh), race + ": the body isn't the sculpted copy");
        E(headShape.Levels == 3, race + ": the shape asks for " + headShape.Levels + " levels, the generator made it on 3");
        // More than 3000 points for this model index are required; the count is per model, so each
        // body is checked separately.
        E(headShape.Points(modelIndex) > 3000, race + ": the head shape has only " + headShape.Points(modelIndex) + " points for model " + modelIndex);
        HeadShape worn = FefHeadSculpt.ShapeOf(vis);
        E(worn != null && worn.Name == race, race + ": the head wears " + ((worn != null) ? worn.Name : "no shape") + ", not the generated " + race);
        // Example: DragonbornRed on model 1 expects "racepart_model_DBRedF", on model 0
        // "racepart_model_DBRedM", and Kobold on model 0 "racepart_model_DBKoboldM". It is
        // compared with StartsWith, so longer names pass.
        string expectedKit = "racepart_model_DB" + Colour(race) + ((modelIndex == 1) ? "F" : "M");
        // Both lists search inactive children too and split the "racepart_model_DB" meshes by
        // whether the name contains "Tail".
        List<MeshFilter> kits = ((IEnumerable<MeshFilter>)((Component)player).GetComponentsInChildren<MeshFilter>(true)).Where((MeshFilter m) => (Object)(object)m.sharedMesh != null && ((Object)m.sharedMesh).name.StartsWith("racepart_model_DB") && !((Object)m.sharedMesh).name.Contains("Tail")).ToList();
        List<MeshFilter> tails = ((IEnumerable<MeshFilter>)((Component)player).GetComponentsInChildren<MeshFilter>(true)).Where((MeshFilter m) => (Object)(object)m.sharedMesh != null && ((Object)m.sharedMesh).name.StartsWith("racepart_model_DB") && ((Object)m.sharedMesh).name.Contains("Tail")).ToList();
        if (race == "Kobold")
        {
            // E throws when the count isn't one, so tails[0] below is only read when exactly one
            // tail exists.
            E(tails.Count == 1, "Kobold: " + tails.Count + " tails (one expected)");
            Bounds bounds = ((Renderer)((Component)tails[0]).GetComponent<MeshRenderer>()).bounds;
            Log("    tail " + ((Object)tails[0].sharedMesh).name + ": size " + bounds.size.ToString("F3") + ", centre " + (bounds.center - ((Component)player).transform.position).ToString("F3") + " from the feet");
            E(bounds.size.magnitude > 0.3f && bounds.size.magnitude < 1.6f, "Kobold: tail size " + bounds.size.ToString("F3"));
            Transform transform = ((Component)player).transform;
            Transform hips = GearBody.Of(vis).Bone("Hips");
            Vector3 at = ((hips != null) ? hips.position : (transform.position + Vector3.up));
            // The tail shot is taken from 2.2 m behind, 1.4 m to the right and 0.4 m above the
            // hips, or 1 m above the feet when there is no hips bone.
            FefSelfTest180.Shot("Kobold_" + ((modelIndex == 1) ? "female" : "male") + "_tail.jpg", at + (-transform.forward * 2.2f + transform.right * 1.4f + Vector3.up * 0.4f), at - Vector3.up * 0.2f, 40f, 900, Dir);
        }

        // Exactly one non-tail kit is required; the message adds FefRaceParts.ModelProblems to
        // explain a count of zero.
        E(kits.Count == 1, race + ": " + kits.Count + " kit meshes (one expected): " + string.Join("; ", FefRaceParts.ModelProblems.ToArray()));
        MeshFilter kit = kits[0];
        E(((Object)kit.sharedMesh).name.StartsWith(expectedKit), race + ": the kit is " + ((Object)kit.sharedMesh).name + ", not " + expectedKit);
        MeshRenderer kitRenderer = ((Component)kit).GetComponent<MeshRenderer>();
        // The kit needs a colour texture on its shared material and a texture in _BumpMap.
        E(((Renderer)kitRenderer).sharedMaterial != null && (Object)(object)((Renderer)kitRenderer).sharedMaterial.mainTexture != (Object)null, race + ": the kit has no baked colour map");
        E(((Renderer)kitRenderer).sharedMaterial.HasProperty("_BumpMap") && (Object)(object)((Material)((Renderer)kitRenderer).sharedMaterial).GetTexture("_BumpMap") != (Object)null, race + ": the kit has no baked normal map");
        Transform head = GearBody.Of(vis).Bone("Head");
        Bounds kitBounds = ((Renderer)kitRenderer).bounds;
        Log("    kit " + ((Object)kit.sharedMesh).name + ": " + kit.sharedMesh.vertexCount + " vertices, " + (kit.sharedMesh.triangles.Length / 3) + " tris, bounds centre " + (kitBounds.center - head.position).ToString("F3") + " from the head bone, size " + kitBounds.size.ToString("F3"));
        // A kit whose size magnitude is between 0.05 and 0.8 m and whose centre lies within 0.35 m
        // of the head bone counts as placed on the head.
        E(kitBounds.size.magnitude > 0.05f && kitBounds.size.magnitude < 0.8f, race + ": kit bounds " + kitBounds.size.ToString("F3") + " (0.05-0.8 m)");
        E((kitBounds.center - head.position).magnitude < 0.35f, race + ": the kit sits " + (kitBounds.center - head.position).magnitude.ToString("F2") + " m from the head");
        Texture texture = ((Renderer)vis.m_bodyModel).material.GetTexture("_MainTex");
        Log("    head skin: " + ((texture != null) ? (((Object)texture).name + " " + texture.width + "x" + texture.height) : "none") + "; " + FefHeadSculpt.HeadSkinInfo);
        E(FefHeadSculpt.HeadSkinOn(vis), race + ": the baked head skin isn't on: " + string.Join("; ", FefHeadSculpt.HeadSkinProblems.ToArray()));
        // The head texture name must contain "DBHead" plus the colour, for example "DBHeadRed".
        E(texture != null && ((Object)texture).name.Contains("DBHead" + Colour(race)), race + ": _MainTex is " + ((texture != null) ? ((Object)texture).name : "none") + ", not the baked head skin");
        // These lists are cleared only in setup, so a problem logged during any earlier race also
        // fails this check for every later race.
        E(FefRaceParts.ModelProblems.Count == 0, race + ": part problems: " + string.Join("; ", FefRaceParts.ModelProblems.ToArray()));
        E(FefHeadSculpt.HeadSkinProblems.Count == 0, race + ": head skin problems: " + string.Join("; ", FefHeadSculpt.HeadSkinProblems.ToArray()));
    }

    private static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string? only)
    {
        string[] races = Pick(only);
        // Full when the picked set has as many races as Races; only a full run dumps the head.
        bool full = races.Length == Races.Length;
        Directory.CreateDirectory(Dir);
        string before = Race.Get(player);
        VisEquipment vis = ((Component)player).GetComponent<VisEquipment>();
        int model0 = vis.m_modelIndex;
        List<ItemDrop.ItemData> kept = new List<ItemDrop.ItemData>();
        // The debug time-of-day flag and time are saved here, before setup overrides them, so
        // restore can put them back; t0 falls back to 0.5 when there is no EnvMan.
        bool dbg0 = (Object)(object)EnvMan.instance != (Object)null && EnvMan.instance.m_debugTimeOfDay;
        float t0 = ((Object)(object)EnvMan.instance != (Object)null) ? EnvMan.instance.m_debugTime : 0.5f;
        yield return Step("v255 setup", delegate
        {
            if ((Object)(object)EnvMan.instance != (Object)null)
            {
                // Fixes the time of day at 0.5 so every photo is lit the same.
                EnvMan.instance.m_debugTimeOfDay = true;
                EnvMan.instance.m_debugTime = 0.5f;
            }

            // Helmet and shoulder items are unequipped and remembered, so nothing covers the head
            // or kit during shots and checks.
            ItemDrop.ItemData[] headGear = new ItemDrop.ItemData[2] { ((Humanoid)player).m_helmetItem, ((Humanoid)player).m_shoulderItem };
            foreach (ItemDrop.ItemData itemData in headGear)
            {
                if (itemData != null)
                {
                    kept.Add(itemData);
                    ((Humanoid)player).UnequipItem(itemData, false);
                }
            }

            // Clears the race and all three problem lists, so the checks start from the vanilla
            // look with no leftover problems.
            Race.Set(player, null);
            FefRaceParts.ModelProblems.Clear();
            FefHeadSculpt.HeadSkinProblems.Clear();
            HeadShape.Problems.Clear();
        }, 1.2f);
        yield return Step("v255 shared textures: every texshare.txt name loads", delegate
        {
            // Each texshare name starting with "DB" must load as a Texture2D from the "fefdragons"
            // bundle; the error lists at most six missing names.
            List<string> missing = FefTexShare.Map.Keys.Where((string k) => k.StartsWith("DB") && (Object)(object)FefBundles.Find<Texture2D>(k, "fefdragons") == (Object)null).ToList();
            // Counts names that Resolve maps to a different name, meaning they are served by a
            // shared texture.
            int shared = FefTexShare.Map.Keys.Count((string k) => FefTexShare.Resolve(k) != k);
            Log("  texshare: " + FefTexShare.Map.Count + " names, " + shared + " served by the shared texture");
            if (missing.Count > 0)
            {
                throw new Exception("no texture for " + string.Join(", ", missing.Take(6)));
            }

        }, 0.2f);
        if (full)
        {
            yield return Step("v255 dump the real head for the generator", delegate
            {
                string info = FefHeadSculpt.DumpForBlender(player, DumpDir);
                Log("  " + info + " -> " + DumpDir);
                // Both head_model0.txt and head_model1.txt must exist afterwards, one per body
                // model.
                E(File.Exists(Path.Combine(DumpDir, "head_model0.txt")) && File.Exists(Path.Combine(DumpDir, "head_model1.txt")), "head dump missing");
            }, 0.3f);
        }

        // The current model is tested first, then the other: model0 0 gives {0, 1} and model0 1
        // gives {1, 0}.
        int[] bodies = new int[2] { model0, 1 - model0 };
        foreach (int b in bodies)
        {
            // Copied into a local that each delegate captures, so each step uses the body of its
            // own iteration.
            int body = b;
            yield return Step($"v255 body {body}", delegate
            {
                vis.SetModel(body);
            }, 1.2f);
            foreach (string r in races)
            {
                string race = r;
                // Wearing is its own step, so the race is already applied when the check step
                // runs.
                yield return Step("v255 wear " + race + " (body " + body + ")", delegate
                {
                    Race.Set(player, race);
                }, 1.8f);
                yield return Step($"v255 {race} body {body}: shape, kit, head skin", delegate
                {
                    // Tags look like "DragonbornRed_female"; the photos are taken before Check, so
                    // they are saved even when a check throws.
                    Photos(player, race + "_" + ((body == 1) ? "female" : "male"));
                    Check(player, race, Log);
                }, 0.4f);
            }
        }

        yield return Step("v255 restore", delegate
        {
            // Switches the model back first, then reapplies the earlier race and re-equips removed
            // gear that is still in the inventory.
            vis.SetModel(model0);
            Race.Set(player, before);
            foreach (ItemDrop.ItemData item in kept)
            {
                if (((Humanoid)player).GetInventory().ContainsItem(item))
                {
                    ((Humanoid)player).EquipItem(item, false);
                }
            }

            if ((Object)(object)EnvMan.instance != (Object)null)
            {
                EnvMan.instance.m_debugTimeOfDay = dbg0;
                EnvMan.instance.m_debugTime = t0;
            }

            Log("  photos in " + Dir);
        }, 1.0f);
    }

    /// <summary>
    /// The order here sets the run order and the order Pick returns; eleven names, with Kobold
    /// last.
    /// </summary>
    public static readonly string[] Races = new string[11] { "DragonbornBlack", "DragonbornBlue", "DragonbornGreen", "DragonbornRed", "DragonbornWhite", "DragonbornBrass", "DragonbornBronze", "DragonbornCopper", "DragonbornGold", "DragonbornSilver", "Kobold" };
}
