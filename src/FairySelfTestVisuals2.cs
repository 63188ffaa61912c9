/*
 * Runs two creature self-tests as coroutines that yield steps from a caller-supplied Step
 * function. FefSelfTest346 turns a '+'-joined filter into a list of ids and checks the shared folk
 * base once. For each id it then runs five steps in order: spawn, race look, parts on the body,
 * eye height and damage. Those steps share the spawned object, the bestiary entry and the look
 * through captured locals, so the later steps depend on what the spawn step assigned.
 * FefSelfTest347 rewrites a creature filter into FefSelfTest265's c_ tokens and passes on each
 * value that coroutine yields, or yields one skip step when no creature is named.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    /// <summary>The remake-misc self-test (v346): it puts thirteen humanoid monsters on the one Player-body
    /// model with a race look and their bestiary height, with a hit.</summary>
    public static class FefSelfTest346
    {
        /// <summary>
        /// Throws with the given message when ok is false, so the first failed check ends the
        /// current step's lambda and no later check in it runs.
        /// </summary>
        private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        /// <summary>The humanoid remake-misc monsters, spawned on the single base the folk cut built on (the
        /// Player's own humanoid model), each with its race look and its bestiary height.</summary>
        public static readonly string[] All =
        {
            "Orc", "Hobgoblin", "Bugbear", "Kobold", "Lizardfolk",
            "Gnoll", "Duergar", "Satyr", "Dryad", "GreenHag", "Medusa", "Deva", "FleshGolem",
        };

        [FefScope("remakemisc", "v346", new string[] { }, Doc = "cr-remake-misc: 13 humanoid creatures (orc, hobgoblin, " +
            "bugbear, kobold, lizardfolk, gnoll, duergar, satyr, dryad, green hag, medusa, deva, flesh golem) on the " +
            "Player-body base FEF_FolkBase with a race look, at their height, with a hit; filter = ids joined by +")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            // A null or empty filter selects all thirteen ids. Otherwise each token is matched
            // case-insensitively to its spelling in All, and an unknown token is kept as typed so
            // it fails later at the bestiary lookup. For example, "orc+ greenhag+Foo" gives Orc,
            // GreenHag, Foo. Duplicates are kept, so a repeated id runs twice.
            List<string> ids = string.IsNullOrEmpty(filter)
                ? All.ToList()
                : filter.Split(new[] { '+' }).Select(s => s.Trim()).Where(s => s.Length > 0)
                    .Select(s => All.FirstOrDefault(a => string.Equals(a, s, StringComparison.OrdinalIgnoreCase)) ?? s).ToList();
            // Set before any creature spawns near the player; nothing in this coroutine turns it
            // back off.
            player.SetGodMode(true);
            yield return Step("v346 the folk base is built and registered", () =>
            {
                E(FefFolkBody.Base() != null, "no FEF_FolkBase: " + FefFolkBody.LastError);
                // The problem list is logged before the check below, so it appears in the log even
                // when that check fails.
                Log("  looks from " + FefFolkBody.Source + "; built " + FefFolkBody.Built.Count
                    + "; problems: " + string.Join("; ", FefFolkBody.Problems.ToArray()));
                E(FefFolkBody.Problems.Count == 0, string.Join("; ", FefFolkBody.Problems.ToArray()));
            }, 0.1f);
            foreach (string entry in ids)
            {
                // The locals below are fresh for each id and are captured by all five step
                // lambdas; the later steps read what the spawn step assigned. If spawning fails,
                // go stays null and the look step fails on "no znetview".
                string id = entry;
                GameObject go = null;
                FefMonsterDef def = null;
                FefFolkBody.Look look = null;
                yield return Step("v346 " + id + ": spawns on the folk base", () =>
                {
                    // The bestiary match is case-insensitive, and the entry's own Id (not the
                    // filter spelling) is then used for the folk look.
                    def = FefBestiaryData.All.FirstOrDefault(d => string.Equals(d.Id, id, StringComparison.OrdinalIgnoreCase));
                    E(def != null, "no bestiary entry " + id);
                    look = FefFolkBody.Get(def.Id);
                    E(look != null, "no folk look for " + id);
                    // The first listed base must be FEF_FolkBase; a missing or empty Bases array
                    // also fails here.
                    E(def.Bases != null && def.Bases.Length > 0 && def.Bases[0] == "FEF_FolkBase",
                        "bases " + string.Join(",", def.Bases ?? new string[0]));
                    GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(def.PrefabName) : null;
                    // Falls back to Jotunn's PrefabManager when there is no ZNetScene or it does
                    // not know the prefab.
                    if (prefab == null) prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab(def.PrefabName);
                    E(prefab != null, "no prefab " + def.PrefabName);
                    E(prefab.GetComponent<FefFolkLook>() != null, def.PrefabName + " is not on the folk base");
                    if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = 0.5f; }
                    // The creature goes 0.2 m above the spot from ClearSpot. It is turned to face
                    // the player on the horizontal plane only; when the player is within 0.1 m
                    // horizontally (sqrMagnitude 0.01), it faces world forward instead, so
                    // LookRotation never gets a zero vector.
                    Vector3 at = FefSelfTest186.ClearSpot(player, 8f, Log) + Vector3.up * 0.2f;
                    Vector3 face = player.transform.position - at; face.y = 0f;
                    go = UnityEngine.Object.Instantiate(prefab, at,
                        Quaternion.LookRotation(face.sqrMagnitude > 0.01f ? face.normalized : Vector3.forward, Vector3.up));
                    FefSelfTest186.Inert(go);
                }, 2f);
                yield return Step("v346 " + id + ": wears its race look", () =>
                {
                    ZNetView nview = go != null ? go.GetComponent<ZNetView>() : null;
                    E(nview != null && nview.IsValid(), "no znetview");
                    // Defaults to "" when the ZDO holds no race key, which then fails the
                    // comparison with RaceOf(id).
                    string raceKey = nview.GetZDO().GetString(FairyRaceLooks.ZdoRaceKey, "");
                    Log("  " + id + ": race look " + raceKey);
                    E(raceKey == FefFolkBody.RaceOf(id),
                        "race key '" + raceKey + "', want " + FefFolkBody.RaceOf(id));
                    // Inactive children are searched too, but only renderers that are enabled and
                    // active in the hierarchy are counted; the creature must show more than one.
                    int shown = go.GetComponentsInChildren<Renderer>(true)
                        .Count(r => r.enabled && r.gameObject.activeInHierarchy);
                    E(shown > 1, "only " + shown + " renderers");
                }, 0.1f);
                yield return Step("v346 " + id + ": the race parts sit on the body (not floating)", () =>
                {
                    // The body mesh is the skinned renderer with the most vertices and a real mesh, outside
                    // the race parts and the model's own armour pieces.
                    Transform root = go.transform.Find("RaceLookParts");
                    SkinnedMeshRenderer body = go.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                        .Where(r => r.sharedMesh != null && (root == null || !r.transform.IsChildOf(root))
                            && !r.name.StartsWith("fef_cpart_"))
                        .OrderByDescending(r => r.sharedMesh.vertexCount).FirstOrDefault();
                    E(body != null, "no body mesh");
                    Transform visual = go.transform.Find("Visual");
                    Transform armature = visual != null ? visual.Find("Armature") : null;
                    // The head bone is searched under Armature, then under Visual, then under the
                    // root. Hips are then searched under Armature, with the same fallback order.
                    Transform headBone = Utils.FindChild(armature ?? visual ?? go.transform, "Head");
                    if (armature is null) armature = visual ?? go.transform;
                    Transform hips = Utils.FindChild(armature, "Hips");
                    // The head bone counts as the body's when the body mesh is skinned to it.
                    bool onRig = headBone != null && body.bones != null && body.bones.Contains(headBone);
                    Animator anim = go.GetComponentInChildren<Animator>();
                    // Logs layer 0's state hash and speed, but only for an enabled animator that
                    // has a controller.
                    string animState = anim != null && anim.runtimeAnimatorController != null && anim.isActiveAndEnabled
                        ? anim.GetCurrentAnimatorStateInfo(0).shortNameHash + " speed " + anim.speed.ToString("0.00")
                        : "no animator";
                    Vector3 at = go.transform.position;
                    Log("  " + id + ": body " + body.name + " bounds y " + (body.bounds.min.y - at.y).ToString("0.00")
                        + ".." + (body.bounds.max.y - at.y).ToString("0.00")
                        + "; head bone y " + (headBone != null ? (headBone.position.y - at.y).ToString("0.00") : "?")
                        + ", hips y " + (hips != null ? (hips.position.y - at.y).ToString("0.00") : "?")
                        + "; head bone is the body's: " + onRig + "; body root bone "
                        + (body.rootBone != null ? body.rootBone.name + " under " + body.rootBone.parent?.name : "-")
                        + "; animator " + animState + "; visual scale "
                        + (visual != null ? visual.localScale.x.ToString("0.00") : "?"));
                    // Without a RaceLookParts child the step only logs this and passes.
                    if (root == null) { Log("  " + id + ": no RaceLookParts"); return; }
                    Transform[] rig = (body.bones ?? new Transform[0]).Where(t => t != null).ToArray();
                    // The allowed gap is 0.7 m scaled by the root's local y scale and never less
                    // than 0.7 m. For example, a scale of 1.5 gives 1.05 m and a scale of 0.8
                    // gives 0.7 m.
                    float maxGap = 0.7f * Mathf.Max(1f, go.transform.localScale.y);
                    var floaters = new List<string>();
                    // Only active renderers are checked, so hidden race parts cannot count as
                    // floating.
                    foreach (Renderer r in root.GetComponentsInChildren<Renderer>(false))
                    {
                        Vector3 c = r.bounds.center;
                        // Measures from the renderer's bounds centre to the nearest non-null bone
                        // the body mesh is skinned to. With no bones the distance is 99, so every
                        // active part counts as floating.
                        float near = rig.Length > 0 ? rig.Min(t => (t.position - c).magnitude) : 99f;
                        if (near > maxGap) floaters.Add(r.name + " at y " + (c.y - at.y).ToString("0.00")
                            + ", " + near.ToString("0.00") + " m from the nearest bone");
                    }
                    Log("  " + id + ": " + root.childCount + " race parts, " + floaters.Count
                        + " off the body" + (floaters.Count > 0 ? ": " + string.Join("; ", floaters.Take(4).ToArray()) : ""));
                    E(floaters.Count == 0, floaters.Count + " parts float off the body: "
                        + string.Join("; ", floaters.Take(3).ToArray()));
                }, 0.1f);
                yield return Step("v346 " + id + ": stands at its height", () =>
                {
                    Character ch = go.GetComponent<Character>();
                    E(ch != null, "no character");
                    // Eye height is taken relative to the creature's root, in world units.
                    float eye = ch.GetEyePoint().y - go.transform.position.y;
                    float lossy = Mathf.Max(0.05f, go.transform.lossyScale.y);
                    // Dividing by the lossy scale (floored at 0.05 so it never divides by zero)
                    // and multiplying by def.Scale gives the eye height at the bestiary scale. For
                    // example, an eye at 1.2 with lossy 0.6 and def.Scale 1.0 gives 2.0 m.
                    float height = eye * def.Scale / lossy;
                    // The target is 90% of the look's height. With a height of 2.0 the target is
                    // 1.8, and the check below accepts anything strictly between 1.35 and 2.25.
                    float want = look.Height * 0.9f;
                    Log("  " + id + ": eye " + height.ToString("0.00") + " m at the bestiary scale (" + eye.ToString("0.00")
                        + " m as the tamed test pet), height " + look.Height.ToString("0.00")
                        + " m, scale " + go.transform.localScale.y.ToString("0.00"));
                    // These values are only logged; none of them feed the pass check.
                    float diag = FefDevLoop.CreatureHeightTrue(go);
                    Transform head = go.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "Head");
                    FefRaceModelBody raceBody = go.GetComponent<FefRaceModelBody>();
                    FefMonster monster = go.GetComponent<FefMonster>();
                    Transform eyeT = ch.m_eye;
                    Log("  " + id + " DIAG: trueHeight " + diag.ToString("0.00") + " lossy " + go.transform.lossyScale.x.ToString("0.000")
                        + " def.Scale " + def.Scale.ToString("0.000") + " BaseScale " + (monster != null ? monster.BaseScale.ToString("0.000") : "none")
                        + " raceBody " + (raceBody != null ? raceBody.RaceOverride + " shown " + raceBody.Shown : "none")
                        + " headY " + (head != null ? (head.position.y - go.transform.position.y).ToString("0.00") : "none")
                        + " m_eye " + (eyeT != null ? eyeT.name + " y " + (eyeT.position.y - go.transform.position.y).ToString("0.00")
                            + " local " + eyeT.localPosition.ToString("0.000") : "none"));
                    E(height > want * 0.75f && height < want * 1.25f, "eye " + height.ToString("0.00") + " m, want ~" + want.ToString("0.00"));
                }, 0.1f);
                yield return Step("v346 " + id + ": keeps a hit", () =>
                {
                    Humanoid h = go.GetComponent<Humanoid>();
                    E(h != null, "not a humanoid");
                    Inventory inv = h.GetInventory();
                    // Counts only inventory items with shared data that are weapons. A missing
                    // inventory gives an empty list.
                    var weapons = inv != null ? inv.GetAllItems().Where(i => i != null && i.m_shared != null && i.IsWeapon()).ToList()
                        : new List<ItemDrop.ItemData>();
                    // Takes the highest total damage among those weapons, otherwise the unarmed
                    // weapon's total, otherwise 0, which fails the check below.
                    float damage = weapons.Count > 0 ? weapons.Max(i => i.m_shared.m_damages.GetTotalDamage())
                        : h.m_unarmedWeapon != null ? h.m_unarmedWeapon.m_itemData.m_shared.m_damages.GetTotalDamage() : 0f;
                    Log("  " + id + ": " + (weapons.Count > 0 ? string.Join(", ", weapons.Select(i => i.m_shared.m_name).ToArray()) : "unarmed")
                        + ", damage " + damage.ToString("0"));
                    E(damage > 0f, "no damage");
                }, 0.1f);
                // Runs after this id's five steps have been yielded, so the next creature spawns
                // without this one in the scene.
                if (go != null) UnityEngine.Object.Destroy(go);
            }
        }
    }

    /// <summary>cr-model3d-creatures (v347): runs the v265 model test for named creatures only, so picking a
    /// creature never restyles the rest of the scene.</summary>
    public static class FefSelfTest347
    {
        /// <summary>Our creature classes in v265's c_ vocabulary.</summary>
        public static string ToModel3dFilter(string filter)
        {
            // A null or blank filter maps to null, which makes Run yield only the skip step.
            if (string.IsNullOrWhiteSpace(filter)) return null;
            // Tokens are lower-cased and trimmed. Each one is prefixed with "c_" unless it is in
            // Passthrough or already starts with it. For example, "Gryphon+manticore+assets"
            // becomes c_gryphon, c_manticore, assets.
            var tokens = filter.ToLowerInvariant().Split(new[] { '+' })
                .Select(s => s.Trim()).Where(s => s.Length > 0)
                .Select(t => Passthrough.Contains(t) || t.StartsWith("c_") ? t : "c_" + t).ToList();
            // Without a creature class in the filter there is nothing for v347 to do.
            if (!tokens.Any(t => t.StartsWith("c_"))) return null;
            // A filter such as "assets" alone has no c_ token and returns null before this join.
            return string.Join("+", tokens);
        }

        /// <summary>Filter tokens that are passed to v265 unchanged.</summary>
        private static readonly HashSet<string> Passthrough = new HashSet<string> { "assets", "bundles", "icons", "items", "game" };

        [FefScope("model3dc", "v347", new string[] { },
            Doc = "model3d for named creatures only; filter: creature names joined by +, optionally assets/bundles/icons (e.g. gryphon+manticore+assets)")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            string v265 = ToModel3dFilter(filter);
            // When no creature is named, one step that only logs the skip is yielded and the
            // coroutine ends without running FefSelfTest265.
            if (v265 == null)
            {
                yield return Step("v347 model3dc needs a creature name, skipped without one (filter 'gryphon' or 'gryphon+manticore')", () =>
                {
                    Log("  skipped: model3dc runs only with a creature name in the filter (e.g. model3dc:gryphon); filter '" + filter + "' names none");
                }, 0.1f);
                yield break;
            }
            Log("  model3dc: model3d filter " + v265);
            // Each value the inner coroutine yields is passed up unchanged, so its steps reach the
            // same runner as if FefSelfTest265.Run had been started directly with the rewritten
            // filter.
            IEnumerator inner = FefSelfTest265.Run(player, Step, Log, v265);
            while (inner.MoveNext()) yield return inner.Current;
        }
    }
}
