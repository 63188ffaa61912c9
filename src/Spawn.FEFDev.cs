/*
 * Developer console helpers for creature work: clearing the ground around the player, measuring
 * how far a creature's FEF body mesh sits above the ground, and reporting its weapon state,
 * renderers and materials. Each command coroutine reads its arguments from a string array and adds
 * its report to the shared res list, with lines that start with "ok", "FAIL", "note" or "R:". The
 * creature commands act on the object in LastSpawn. The measuring commands combine CreatureSoles
 * with the cached vertex flags from FootVertices, and the renderer dump builds its lines with
 * NodePath, MatText and DiagColor.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Utils;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace FairyRace
{
    /// <summary>Maintainer tools for the FEF content packs.</summary>
    public static partial class FefDevLoop
    {
        /// <summary>
        /// Removes networked objects within a horizontal radius of the player that carry a tree,
        /// log, destructible, rock, pickable or WearNTear component. It then removes nearby untamed
        /// non-player creatures and reports the counts and whether OpenColliders finds the spot
        /// open.
        /// </summary>
        private static IEnumerator ClearVegCmd(string[] a, Player p, List<string> res)
        {
            if (p == null || ZNetScene.instance == null) { res.Add("FAIL no local player"); yield break; }
            // The second argument, when present, is passed to F with 40 as the fallback, so the
            // radius defaults to 40 m.
            float rad = a.Length > 1 ? F(a[1], 40f) : 40f;
            Vector3 c = p.transform.position;
            int removed = 0;
            var kinds = new Dictionary<string, int>();
            // The scene is swept three times, 1.5 s apart, so objects that appear after an earlier
            // sweep are removed too; removed and kinds add up across all passes.
            for (int pass = 0; pass < 3; pass++)
            {
                // The instance table is copied with ToList, because destroying objects while
                // enumerating it would change the collection.
                foreach (ZNetView v in ZNetScene.instance.m_instances.Values.Where(v => v != null && v.gameObject != null).ToList())
                {
                    // This is checked again because an object destroyed earlier in this loop can
                    // now compare as null.
                    if (v == null || v.gameObject == null) continue;
                    GameObject go = v.gameObject;
                    // Only horizontal distance counts, so objects high above or below the player
                    // are still removed if their footprint is within the radius.
                    Vector3 d = go.transform.position - c; d.y = 0f;
                    // Anything with a Character on itself or a child is skipped here; creatures
                    // are handled by the second loop, with its own rules.
                    if (d.magnitude > rad || go.GetComponent<Character>() != null || go.GetComponentInChildren<Character>() != null) continue;
                    if (go.GetComponent<TreeBase>() == null && go.GetComponent<TreeLog>() == null && go.GetComponent<Destructible>() == null && go.GetComponent<MineRock>() == null && go.GetComponent<MineRock5>() == null && go.GetComponent<Pickable>() == null && go.GetComponent<WearNTear>() == null) continue;
                    // The "(Clone)" suffix is stripped so copies of one prefab are tallied
                    // together; two "Beech1(Clone)" objects give "Beech1 2".
                    string nm = go.name.Replace("(Clone)", "");
                    kinds[nm] = kinds.TryGetValue(nm, out int kc) ? kc + 1 : 1;
                    // Networked objects are destroyed through ZNetScene after claiming ownership
                    // so their ZDO goes too. Objects without a ZDO are only destroyed locally.
                    if (v.GetZDO() != null) { v.ClaimOwnership(); ZNetScene.instance.Destroy(go); } else UnityEngine.Object.Destroy(go);
                    removed++;
                }
                yield return new WaitForSeconds(1.5f);
            }
            int creatures = 0;
            // Players, tamed creatures and LastSpawn are kept, so the creature under test survives
            // the clearing.
            foreach (Character ch in Character.GetAllCharacters().ToList())
            {
                if (ch == null || ch.IsPlayer() || ch.IsTamed()) continue;
                if (LastSpawn != null && ch.gameObject == LastSpawn) continue;
                Vector3 d = ch.transform.position - c; d.y = 0f;
                if (d.magnitude > rad) continue;
                ZNetView v = ch.GetComponent<ZNetView>();
                // Only creatures with a ZDO are destroyed and counted; others inside the radius
                // stay.
                if (v != null && v.GetZDO() != null) { v.ClaimOwnership(); ZNetScene.instance.Destroy(ch.gameObject); creatures++; }
            }
            // The ground height at the player's position is used when ZoneSystem can give one;
            // otherwise the player's own height is used.
            float gy; float gh = ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(c, out gy) ? gy : c.y;
            bool openAfter = OpenColliders(c, gh, rad, out string after);
            // "removed" counts non-creature objects only, even though the creature count is
            // printed inside its parentheses. Only the eight most common names are listed.
            res.Add("ok clearveg " + rad.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " m: removed " + removed + " (" + creatures + " creatures, " + string.Join(", ", kinds.OrderByDescending(kv => kv.Value).Take(8).Select(kv => kv.Key + " " + kv.Value)) + "); " + (openAfter ? "open" : "still blocked by " + after));
        }

        /// <summary>
        /// For each vertex, it flags whether its first bone influence is a bone whose name ends in
        /// "Foot" or contains "Toe". A missing or out-of-range bone gives an empty name and so
        /// false. Results are cached per shared mesh, so the flags computed with the first
        /// renderer's bone array are reused for every renderer with that mesh.
        /// </summary>
        private static bool[] FootVertices(SkinnedMeshRenderer smr)
        {
            Mesh m = smr.sharedMesh;
            if (s_footVerts.TryGetValue(m, out bool[] known)) return known;
            BoneWeight[] w = m.boneWeights; Transform[] bones = smr.bones;
            bool[] foot = new bool[w.Length];
            for (int i = 0; i < w.Length; i++)
            {
                int bi = w[i].boneIndex0; string n = bi >= 0 && bi < bones.Length && bones[bi] != null ? bones[bi].name : "";
                foot[i] = n.EndsWith("Foot") || n.Contains("Toe");
            }
            s_footVerts[m] = foot; return foot;
        }

        /// <summary>The lowest point of the FEF creature's mesh, in cm above the sole floor, per side. feetOnly counts the soles alone (bones Foot/Toe).</summary>
        public static bool CreatureSoles(GameObject go, out float leftCm, out float rightCm, out string body, bool feetOnly = false)
        {
            // 9999 stays in place for a side that gets no vertex.
            leftCm = rightCm = 9999f;
            body = "none";
            // Only enabled renderers whose parent name starts with "FEF_" qualify, inactive
            // children included. The one with the most vertices is taken as the body.
            SkinnedMeshRenderer smr = go.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                .Where(r => r != null && r.enabled && r.sharedMesh != null && r.transform.parent != null && r.transform.parent.name.StartsWith("FEF_"))
                .OrderByDescending(r => r.sharedMesh.vertexCount).FirstOrDefault();
            if (smr == null) return false;
            body = smr.transform.parent.name + "/" + smr.sharedMesh.name;
            // A NaN SoleFloorY means no floor is set, and the creature's root height is used
            // instead.
            float floor = float.IsNaN(SoleFloorY) ? go.transform.position.y : SoleFloorY;
            // updateWhenOffscreen is forced on while the pose is baked and restored to its former
            // value afterwards.
            bool keep = smr.updateWhenOffscreen; smr.updateWhenOffscreen = true;
            // The baked mesh is temporary and is destroyed once the vertices have been read.
            Mesh mesh = new Mesh(); smr.BakeMesh(mesh, true);
            List<Vector3> v = new List<Vector3>(); mesh.GetVertices(v);
            bool[] foot = feetOnly ? FootVertices(smr) : null;
            for (int i = 0; i < v.Count; i++)
            {
                // With feetOnly, vertices without a foot flag are skipped, and so are vertices
                // past the end of the flag array.
                if (foot != null && !(i < foot.Length && foot[i])) continue;
                Vector3 w = smr.transform.TransformPoint(v[i]);
                // The height is in centimetres: a vertex at y 10.03 over a floor at 10.00 gives 3,
                // and negative values mean the vertex is below the floor.
                float above = (w.y - floor) * 100f;
                // The side is chosen by the creature's right axis. A negative dot product counts
                // as left, and a vertex exactly on the centre plane counts as right.
                if (Vector3.Dot(w - go.transform.position, go.transform.right) < 0f) leftCm = Mathf.Min(leftCm, above); else rightCm = Mathf.Min(rightCm, above);
            }
            UnityEngine.Object.Destroy(mesh); smr.updateWhenOffscreen = keep;
            return true;
        }

        /// <summary>
        /// Builds one diagnostic line from the creature's Humanoid and VisEquipment: the right-hand
        /// item, the current weapon, the hand socket, the visible weapon instance with its renderer
        /// counts, the inventory, and the default and random weapon lists formatted by glo.
        /// </summary>
        public static string CreatureWeaponLine(GameObject go)
        {
            // VisEquipment is looked up on the root first, then in children, inactive ones
            // included.
            Humanoid h = go.GetComponent<Humanoid>(); VisEquipment ve = go.GetComponent<VisEquipment>() ?? go.GetComponentInChildren<VisEquipment>(true);
            if (h == null || ve == null) return "weapon: no Humanoid/VisEquipment";
            GameObject inst = ve.m_rightItemInstance;
            string ri = h.RightItem != null ? h.RightItem.m_shared.m_name + " (" + (h.RightItem.m_dropPrefab != null ? h.RightItem.m_dropPrefab.name : "no prefab") + ")" : "none";
            string cur = h.GetCurrentWeapon() != null ? h.GetCurrentWeapon().m_shared.m_name : "none";
            string line = "weapon: RightItem " + ri + ", current " + cur + ", rightHand socket " + (ve.m_rightHand != null ? ve.m_rightHand.name : "null") + ", instance " + (inst != null ? inst.name + " under " + (inst.transform.parent != null ? inst.transform.parent.name : "-") : "none");
            if (inst != null)
            {
                Renderer[] rs = inst.GetComponentsInChildren<Renderer>(true);
                // "enabled" counts renderers that are enabled and active in the hierarchy;
                // "skinned" counts SkinnedMeshRenderers whatever their state.
                line += ", renderers " + rs.Length + " (enabled " + rs.Count(r => r.enabled && r.gameObject.activeInHierarchy) + ", skinned " + rs.Count(r => r is SkinnedMeshRenderer) + ")";
            }
            // A missing inventory reads as empty. Items without shared data are left out,
            // "NOPREFAB" marks items with no drop prefab, and "*" marks equipped items.
            line += "; inventory [" + string.Join(", ", ((h.GetInventory() == null ? new List<ItemDrop.ItemData>() : h.GetInventory().GetAllItems()).Where(i => i != null && i.m_shared != null).Select(i => i.m_shared.m_name + "/" + (i.m_dropPrefab != null ? i.m_dropPrefab.name : "NOPREFAB") + (i.m_equipped ? "*" : "")).ToArray())) + "]";
            // Each random set's items are joined with "|"; a null set array prints "-".
            line += "; default [" + glo(h.m_defaultItems) + "] randomWeapon [" + glo(h.m_randomWeapon) + "] sets [" + (h.m_randomSets == null ? "-" : string.Join("|", h.m_randomSets.Where(x => x != null).Select(x => glo(x.m_items)).ToArray())) + "]";
            return line;
        }

        /// <summary>The last spawned creature equips its best weapon, then its weapon line is reported.</summary>
        private static IEnumerator CreatureEquipCmd(Player p, List<string> res)
        {
            GameObject go = LastSpawn; Humanoid h = go != null ? go.GetComponent<Humanoid>() : null;
            if (h == null) { res.Add("FAIL cequip: nothing spawned"); yield break; }
            // The report is added only after ItemShotFill seconds, so it reads the equipment state
            // after that delay.
            h.EquipBestWeapon(p, null, null, null);
            yield return new WaitForSeconds(ItemShotFill);
            res.Add("ok cequip " + CreatureWeaponLine(go));
        }

        /// <summary>The creature's soles, sampled once it has settled (min and max of the lowest point per side).</summary>
        private static IEnumerator CreatureSolesCmd(string[] a, List<string> res)
        {
            var ci = System.Globalization.CultureInfo.InvariantCulture;
            GameObject go = LastSpawn;
            if (go == null) { res.Add("FAIL csoles: nothing spawned"); yield break; }
            // The sampling window defaults to 6 s and can be set by the second argument.
            float secs = a.Length > 1 ? F(a[1], 6f) : 6f;
            float t0 = Time.realtimeSinceStartup; float lmin = 9999f, lmax = -9999f, rmin = 9999f, rmax = -9999f; int n = 0; string bn = "";
            // AI components are disabled and not re-enabled by this command, so the creature stays
            // idle afterwards.
            foreach (BaseAI ai in go.GetComponents<BaseAI>()) ai.enabled = false;
            float lastHp = 0f;
            { Humanoid hg = go.GetComponent<Humanoid>(); float g0 = Time.realtimeSinceStartup; while (go != null && hg != null && Time.realtimeSinceStartup - g0 < 6f && (!hg.IsOnGround() || hg.GetVelocity().magnitude >= 0.1f)) yield return null; }
            // The clock restarts so the sampling window begins only after settling.
            t0 = Time.realtimeSinceStartup;
            while (Time.realtimeSinceStartup - t0 < secs)
            {
                // Each sample is taken at the end of a frame, after that frame's animation has
                // posed the mesh.
                yield return new WaitForEndOfFrame();
                if (go == null) { res.Add("FAIL csoles: the creature was destroyed after " + n + " samples (last health " + lastHp.ToString("0") + ")"); yield break; }
                Humanoid h = go.GetComponent<Humanoid>();
                // Health more than 0.5 below maximum is reported and refilled, for example 95 of
                // 100, so the creature can survive the whole window.
                if (h != null) { lastHp = h.GetHealth(); if (lastHp < h.GetMaxHealth() - 0.5f) { res.Add("note csoles: health " + lastHp.ToString("0") + " of " + h.GetMaxHealth().ToString("0") + " (something is hitting it), topped up"); h.SetHealth(h.GetMaxHealth()); } }
                if (!CreatureSoles(go, out float l, out float r, out bn)) { res.Add("FAIL csoles: no race body drawn"); yield break; }
                // Each side keeps the lowest and highest of its per-sample minimum. With 0.1 s
                // waits plus a frame per sample, 6 s gives fewer than 60 samples.
                lmin = Mathf.Min(lmin, l); lmax = Mathf.Max(lmax, l); rmin = Mathf.Min(rmin, r); rmax = Mathf.Max(rmax, r); n++;
                yield return new WaitForSeconds(0.1f);
            }
            // If no sample was taken, the 9999 and -9999 starting values are printed as the
            // ranges.
            res.Add("ok csoles " + bn + " " + n + " samples over " + secs.ToString("0.#", ci) + " s: lowest vertex above ground LEFT " + lmin.ToString("0.0", ci) + ".." + lmax.ToString("0.0", ci) + " cm, RIGHT " + rmin.ToString("0.0", ci) + ".." + rmax.ToString("0.0", ci) + " cm");
        }

        /// <summary>
        /// Builds a slash path from root down to t, root's own name included: "Troll/Body/Mesh". If
        /// root is not an ancestor of t, the walk goes to the top of the scene.
        /// </summary>
        private static string NodePath(Transform t, Transform root)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder(t.name);
            for (Transform p = t.parent; p != null && p != root.parent; p = p.parent) sb.Insert(0, p.name + "/");
            return sb.ToString();
        }
        /// <summary>
        /// Formats a colour with invariant culture and up to three decimals, for example
        /// (1,0.5,0,1).
        /// </summary>
        private static string DiagColor(Color c) { var inv = System.Globalization.CultureInfo.InvariantCulture; return "(" + c.r.ToString("0.###", inv) + "," + c.g.ToString("0.###", inv) + "," + c.b.ToString("0.###", inv) + "," + c.a.ToString("0.###", inv) + ")"; }
        /// <summary>
        /// Describes a material by name, shader and render queue, then by its shader properties. It
        /// lists colours with any property-block override in brackets, vectors whose name mentions
        /// colour or tint, and non-null textures by name. Floats appear only when the property
        /// block overrides them, and the shader keywords come last.
        /// </summary>
        private static string MatText(Material m, MaterialPropertyBlock mpb)
        {
            if (m == null) return "null-material";
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append(m.name).Append(" shader=").Append(m.shader != null ? m.shader.name : "-").Append(" q=").Append(m.renderQueue);
            Shader sh = m.shader;
            if (sh != null)
                for (int i = 0; i < sh.GetPropertyCount(); i++)
                {
                    string pn = sh.GetPropertyName(i); var pt = sh.GetPropertyType(i);
                    if (pt == UnityEngine.Rendering.ShaderPropertyType.Color)
                    {
                        sb.Append(' ').Append(pn).Append('=').Append(DiagColor(m.GetColor(pn)));
                        if (mpb != null && !mpb.isEmpty && mpb.HasColor(pn)) sb.Append("[MPB").Append(DiagColor(mpb.GetColor(pn))).Append(']');
                    }
                    else if (pt == UnityEngine.Rendering.ShaderPropertyType.Vector && (pn.IndexOf("color", StringComparison.OrdinalIgnoreCase) >= 0 || pn.IndexOf("tint", StringComparison.OrdinalIgnoreCase) >= 0)) sb.Append(' ').Append(pn).Append('=').Append(m.GetVector(pn).ToString("0.###"));
                    else if (pt == UnityEngine.Rendering.ShaderPropertyType.Texture) { var tx = m.GetTexture(pn); if (tx != null) sb.Append(' ').Append(pn).Append("=tex:").Append(tx.name); }
                    else if (pt == UnityEngine.Rendering.ShaderPropertyType.Float && mpb != null && !mpb.isEmpty && mpb.HasFloat(pn)) sb.Append(" [MPB ").Append(pn).Append('=').Append(mpb.GetFloat(pn).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)).Append(']');
                }
            sb.Append(" kw=").Append(string.Join("+", m.shaderKeywords));
            return sb.ToString();
        }
        /// <summary>Renderer diagnostic for the last spawn under a tag: every renderer with its node path, mesh, shader and colors (MPB included),
        /// the nodes without a renderer, and any outside-of-hierarchy renderer near its bounds.</summary>
        private static IEnumerator RDumpCmd2(string[] a, List<string> res)
        {
            GameObject go = LastSpawn;
            if (go == null || a.Length < 2) { res.Add("FAIL rdump <tag> (nothing spawned)"); yield break; }
            // One frame passes before the dump, so the creature has been updated at least once.
            yield return null;
            Transform root = go.transform; string tag = a[1];
            res.Add("R: dump " + tag + " root=" + go.name + " active=" + go.activeSelf + " pos=" + root.position.ToString("0.00"));
            Renderer[] rs0 = go.GetComponentsInChildren<Renderer>(true);
            var rl = new List<string>();
            // A renderer whose property block cannot be read gets a null block, so MatText leaves
            // out the MPB values.
            foreach (Renderer r in rs0)
            {
                string mn = r is SkinnedMeshRenderer sr ? (sr.sharedMesh != null ? sr.sharedMesh.name : "-") : (r.GetComponent<MeshFilter>() != null && r.GetComponent<MeshFilter>().sharedMesh != null ? r.GetComponent<MeshFilter>().sharedMesh.name : "-");
                MaterialPropertyBlock mpb = new MaterialPropertyBlock(); try { r.GetPropertyBlock(mpb); } catch { mpb = null; }
                var sb = new System.Text.StringBuilder("R: rend " + NodePath(r.transform, root) + " | " + r.GetType().Name + " enabled=" + r.enabled + " activeInH=" + r.gameObject.activeInHierarchy + " layer=" + r.gameObject.layer + " mesh=" + mn + " bounds=c" + r.bounds.center.ToString("0.00") + " e" + r.bounds.extents.ToString("0.00"));
                Material[] mats = r.sharedMaterials;
                for (int m2 = 0; m2 < mats.Length; m2++) sb.Append(" | mat" + m2 + ": " + MatText(mats[m2], mpb));
                rl.Add(sb.ToString());
            }
            // Each group of lines is sorted ordinally, so the output order does not depend on
            // hierarchy order.
            rl.Sort(StringComparer.Ordinal); res.AddRange(rl);
            var nl = new List<string>();
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
            {
                if (t.GetComponent<Renderer>() != null) continue;
                string[] cs = t.GetComponents<Component>().Where(c => c != null && !(c is Transform)).Select(c => c.GetType().Name).ToArray();
                // Grouping nodes that have children but no components other than Transform are
                // skipped; empty leaf nodes are still listed.
                if (cs.Length == 0 && t.childCount > 0) continue;
                nl.Add("R: node " + NodePath(t, root) + " | active=" + t.gameObject.activeSelf + " [" + string.Join(",", cs) + "]");
            }
            nl.Sort(StringComparer.Ordinal); res.AddRange(nl);
            // Expand grows the bounds' size by 3, which is 1.5 m on each side, to catch nearby
            // renderers outside the creature's hierarchy.
            Bounds b = Bounds(go); b.Expand(3f);
            var outl = new List<string>();
            // FindObjectsOfType returns only active objects, so inactive outside renderers are
            // never listed.
            foreach (Renderer r in UnityEngine.Object.FindObjectsOfType<Renderer>())
            {
                if (r == null || r.transform.IsChildOf(root) || !b.Intersects(r.bounds)) continue;
                MaterialPropertyBlock mpb = new MaterialPropertyBlock(); try { r.GetPropertyBlock(mpb); } catch { mpb = null; }
                var sb = new System.Text.StringBuilder("R: outside " + NodePath(r.transform, r.transform.root) + " | " + r.GetType().Name + " enabled=" + r.enabled + " activeInH=" + r.gameObject.activeInHierarchy + " bounds=c" + r.bounds.center.ToString("0.00") + " e" + r.bounds.extents.ToString("0.00"));
                Material[] mats = r.sharedMaterials;
                for (int m2 = 0; m2 < mats.Length; m2++) sb.Append(" | mat" + m2 + ": " + MatText(mats[m2], mpb));
                outl.Add(sb.ToString());
            }
            outl.Sort(StringComparer.Ordinal); res.AddRange(outl);
            res.Add("R: end " + tag + " renderers=" + rs0.Length + " nodes=" + nl.Count + " outside=" + outl.Count);
        }

        /// <summary>
        /// Looks only at animator layer 0. It returns true when a clip with exactly that name has a
        /// weight of at least 0.5, so in a 0.6/0.4 crossfade only the 0.6 clip passes. infos lists
        /// every current clip with its weight.
        /// </summary>
        private static bool ClipHasWeight(Animator anim, string clipName, out string infos)
        {
            AnimatorClipInfo[] info = anim.GetCurrentAnimatorClipInfo(0);
            infos = string.Join(" ", info.Select(i => i.clip.name + "(" + i.weight.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + ")").ToArray());
            return info.Any(i => i.clip.name == clipName && i.weight >= 0.5f);
        }

        /// <summary>
        /// Disables every enabled MonoBehaviour on the object or its children, inactive ones
        /// included, whose type name is in s_gameDrivers. A line is added only when at least one
        /// was disabled, and nothing here re-enables them.
        /// </summary>
        private static void DisableGameDrivers(GameObject go, List<string> res)
        {
            var off = new List<string>();
            foreach (MonoBehaviour mb in go.GetComponentsInChildren<MonoBehaviour>(true))
                if (mb != null && mb.enabled && s_gameDrivers.Contains(mb.GetType().Name))
                {
                    mb.enabled = false;
                    off.Add(mb.GetType().Name);
                }
            if (off.Count > 0) res.Add("  game drivers off: " + string.Join(",", off.ToArray()));
        }
    }
}
