/*
 * Shows a wand or staff model in a creature's left hand and makes it glow briefly after a cast.
 * For a networked creature, the owner re-chooses the focus at most every half second and writes
 * the prefab hash to the ZDO. Every VisEquipment update then reads that hash and rebuilds its own
 * local model when the hash changes. A successful spend or cantrip cooldown by the local player
 * stamps the network time on the ZDO, and each instance turns that stamp's age into a light and
 * emission level. Used records the player's last focus in custom data, and Choose prefers that
 * focus over the first one found.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine.SceneManagement;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace FairyRace
{
    /// <summary>The held focus, shown in the creature's left hand.
    ///
    /// <para>The owner chooses which focus to show and writes its prefab hash to the ZDO; every instance rebuilds the model from that hash. A cast stamps a glow time on the ZDO, and every instance samples it to pulse the focus's own tip light and emission.</para></summary>
    [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.UpdateVisuals))]
    public static class FefFocus
    {
        /// <summary>
        /// ZDO key for the stable hash of the chosen focus prefab name, where 0 means no focus.
        /// </summary>
        public static readonly int ZFocus = StringExtensionMethods.GetStableHashCode("fef_focus_vis");
        /// <summary>
        /// ZDO key for the network-time ticks of the last cast.
        /// </summary>
        public static readonly int ZGlow = StringExtensionMethods.GetStableHashCode("fef_focus_glow");
        public const string LastUsedKey = "fef_focus";
        /// <summary>
        /// Glow assumes this total: a 0.12 s rise plus a 1.48 s fade.
        /// </summary>
        public const float GlowSeconds = 1.6f;
        /// <summary>
        /// Built counts model builds; LocalGlow holds the local player's latest glow level, from 0
        /// to 1.
        /// </summary>
        public static int Built; public static float LocalGlow;
        /// <summary>
        /// Keyed weakly, so an entry does not keep its VisEquipment alive.
        /// </summary>
        private static readonly ConditionalWeakTable<VisEquipment, State> s_state = new ConditionalWeakTable<VisEquipment, State>();
        /// <summary>
        /// Shared by all instances and keyed by focus id; Rebuild copies these materials per model
        /// rather than using them directly.
        /// </summary>
        private static readonly Dictionary<string, KeyValuePair<UnityEngine.Mesh, Material[]>> s_mesh = new Dictionary<string, KeyValuePair<UnityEngine.Mesh, Material[]>>();
        /// <summary>
        /// Shown is the last applied glow level, and -1 forces the next Glow call to apply.
        /// Emission keeps each material's base emission colour.
        /// </summary>
        private class State { public int Hash; public GameObject Inst; public float NextCheck; public Light Light; public Material[] Mats; public Color[] Emission; public float Shown; public Humanoid Hum; public bool HumSet; } // Humanoid cached once
        // ---------- class helpers ----------
        public static bool IsFocusId(string srdId) { return srdId != null && (srdId.StartsWith("Wand") || srdId.StartsWith("Staff")) && FefGearModels.Has(srdId); }
        /// <summary>
        /// Strips the 8-character prefix, so "FEF_SRD_WandFireballs" gives "WandFireballs"; a null
        /// item or any other name gives null.
        /// </summary>
        public static string SrdIdOf(ItemDrop.ItemData it) { string n = it?.m_dropPrefab != null ? it.m_dropPrefab.name : null; return n != null && n.StartsWith("FEF_SRD_") ? n.Substring(8) : null; }

        /// <summary>
        /// Sets the tip light colour; any unlisted id gets a pale blue-white.
        /// </summary>
        public static Color GlowColour(string id)
        {
            switch (id)
            {
                case "WandFireballs": case "StaffFire": return new Color(1f, 0.5f, 0.15f);
                case "WandLightningBolts": case "StaffThunderLightning": return new Color(0.6f, 0.8f, 1f);
                case "WandParalysis": return new Color(0.7f, 0.4f, 1f);
                case "WandBinding": return new Color(0.4f, 1f, 0.6f);
                case "WandWarMage": return new Color(1f, 0.85f, 0.4f);
                case "StaffFrost": return new Color(0.55f, 0.9f, 1f);
                case "StaffHealing": return new Color(1f, 0.92f, 0.55f);
                case "StaffWoodlands": return new Color(0.5f, 1f, 0.35f);
                case "StaffStriking": return new Color(0.75f, 0.5f, 1f);
                default: return new Color(0.8f, 0.85f, 1f);
            }
        }

        /// <summary>Which focus a creature is showing. None while the left hand is busy or a two-handed weapon or bow is held. The last used focus wins, else the first one in the inventory.</summary>
        public static ItemDrop.ItemData Choose(Humanoid p)
        {
            // A null, dead or left-hand-busy creature shows nothing.
            if (p == null || p.IsDead() || p.LeftItem != null) return null;
            ItemDrop.ItemData held = p.RightItem; if (held != null) { var k = held.m_shared.m_itemType; if (k == ItemDrop.ItemData.ItemType.TwoHandedWeapon || k == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft || k == ItemDrop.ItemData.ItemType.Bow) return null; }
            Inventory inv = p.GetInventory(); if (inv == null) return null;
            // Only a Player has a remembered focus; other humanoids fall through to their first
            // focus.
            Player pl = p as Player; string order = pl != null && pl.m_customData != null && pl.m_customData.TryGetValue(LastUsedKey, out string o) ? o : null;
            ItemDrop.ItemData fallback = null;
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
            {
                if (!IsFocusId(SrdIdOf(it))) continue;
                // A match on the remembered prefab name wins at once; otherwise the first focus
                // seen is kept.
                if (order != null && it.m_dropPrefab.name == order) return it;
                if (fallback == null) fallback = it;
            }
            return fallback;
        }

        /// <summary>Remembers the focus a player last used.</summary>
        public static void Used(Player p, ItemDrop.ItemData item)
        {
            // Non-focus items are ignored, so the key only ever names a focus prefab.
            if (p == null || item?.m_dropPrefab == null || !IsFocusId(SrdIdOf(item))) return;
            if (p.m_customData == null) p.m_customData = new Dictionary<string, string>();
            p.m_customData[LastUsedKey] = item.m_dropPrefab.name;
        }

        /// <summary>Stamps the glow time on the owner's ZDO so every instance pulses the focus.</summary>
        public static void Pulse(Character p)
        {
            try
            {
                ZNetView nv = p?.m_nview;
                if (nv == null || !nv.IsValid() || !nv.IsOwner() || ZNet.instance == null) return;
                // Only the owner writes the stamp. It uses network time, so every instance
                // measures age against the same clock.
                nv.GetZDO().Set(ZGlow, ZNet.instance.GetTime().Ticks);
            }
            catch (Exception e) { Logger.LogWarning("Focus glow: " + e.Message); }
        }

        private static void Postfix(VisEquipment __instance)
        {
            try
            {
                VisEquipment v = __instance;
                if (v.m_leftHand == null || v.m_bodyModel == null) return; // not yet built
                ZNetView nv = v.m_nview;
                if (nv == null || !nv.IsValid())
                {
                    // No ZNetView - only a static creature carrying a FefFocusStatic marker shows a focus.
                    FefFocusStatic st0 = v.GetComponent<FefFocusStatic>(); if (st0 == null) return;
                    // A static creature gets a model rebuilt from its marker's hash but no glow.
                    State s0 = s_state.GetValue(v, _ => new State());
                    if (s0.Hash != st0.Hash || (st0.Hash != 0 && s0.Inst == null)) Rebuild(v, s0, st0.Hash);
                    return;
                }
                State s = s_state.GetValue(v, _ => new State());
                // HumSet makes the lookup run only once, even when it finds no Humanoid.
                if (!s.HumSet) { s.Hum = v.GetComponent<Humanoid>(); s.HumSet = true; }
                Humanoid hum = s.Hum;
                if (hum == null) return;
                if (nv.IsOwner() && Time.time >= s.NextCheck)
                {
                    // Limits Choose to at most once every 0.5 s per creature.
                    s.NextCheck = Time.time + 0.5f;
                    ItemDrop.ItemData it = Choose(hum);
                    int want = it != null ? it.m_dropPrefab.name.GetStableHashCode() : 0;
                    // The ZDO is written only when the choice differs from what it already holds.
                    if (nv.GetZDO().GetInt(ZFocus, 0) != want) nv.GetZDO().Set(ZFocus, want, false);
                }
                int hash = nv.GetZDO().GetInt(ZFocus, 0);
                // A nonzero hash with no model triggers another build, so a build that returned
                // early is retried on later updates.
                if (s.Hash != hash || (hash != 0 && s.Inst == null)) Rebuild(v, s, hash);
                if (s.Inst != null) Glow(nv, s, hum);
            }
            catch (Exception e) { Logger.LogWarning("Focus: " + e.Message); }
        }

        private static void Rebuild(VisEquipment vis, State st, int want)
        {
            // Clears the old model before anything else, so an early return below leaves nothing
            // shown.
            if (st.Inst != null) UnityEngine.Object.Destroy(st.Inst); // local only, never ZNetScene.Destroy
            st.Inst = null; st.Hash = want; st.Light = null; st.Mats = null;
            if (want == 0 || ObjectDB.instance == null) return;
            GameObject srd = ObjectDB.instance.GetItemPrefab(want); if (srd == null) return;
            string id = srd.name.StartsWith("FEF_SRD_") ? srd.name.Substring(8) : srd.name;
            // A cache miss, or a cached mesh that Unity reports as destroyed, builds the mesh and
            // materials again.
            if (!s_mesh.TryGetValue(id, out KeyValuePair<Mesh, Material[]> pair) || pair.Key == null)
            {
                GearMesh gm = FefGearItems.HeldRaw(id);
                if (gm == null || gm.Empty) return;
                pair = new KeyValuePair<Mesh, Material[]>(gm.Build("fef_focus_" + id), gm.Materials(GearMaterials.Template));
                s_mesh[id] = pair;
            }
            // The top of the mesh bounds is where the tip light sits.
            float height = pair.Key.bounds.max.y;
            bool staff = id.StartsWith("Staff");
            // The grip is how far up the shaft the hand holds it: 0.55 for a staff, 0.035 for a
            // wand, scaled by body height in FefFocusPose.
            float grip = staff ? 0.55f : 0.035f;

            GameObject root = new GameObject("fef_focus_model");
            root.transform.SetParent(vis.m_leftHand, false);
            root.layer = vis.m_bodyModel.gameObject.layer;
            FefFocusPose pose = root.AddComponent<FefFocusPose>();
            pose.Hand = vis.m_leftHand; pose.Body = vis.transform; pose.Grip = grip; pose.Staff = staff;
            // Poses the model once now, so it is placed correctly before its first LateUpdate.
            pose.LateUpdate();
            GameObject mesh = new GameObject("mesh");
            mesh.transform.SetParent(root.transform, false);
            mesh.layer = root.layer;
            mesh.AddComponent<MeshFilter>().sharedMesh = pair.Key;
            Material[] mats = new Material[pair.Value.Length]; Color[] em = new Color[mats.Length];
            // Each model gets its own material copies, so glowing never alters the cached
            // templates. Base emission is recorded only where emission is enabled, and black
            // otherwise.
            for (int i = 0; i < mats.Length; i++) { mats[i] = new Material(pair.Value[i]); em[i] = mats[i].HasProperty("_EmissionColor") && mats[i].IsKeywordEnabled("_EMISSION") ? mats[i].GetColor("_EmissionColor") : Color.black; }
            mesh.AddComponent<MeshRenderer>().sharedMaterials = mats;

            GameObject tip = new GameObject("tip_light"); // tip kept at the crown
            tip.transform.SetParent(root.transform, false);
            tip.transform.localPosition = new Vector3(0f, height, 0f);
            Light lt = tip.AddComponent<Light>();
            lt.type = LightType.Point; lt.range = 2.2f; lt.intensity = 0f; lt.color = GlowColour(id);
            lt.shadows = LightShadows.None; lt.enabled = false;

            // Setting Shown to -1 makes the first Glow call apply its level even when that level
            // is 0.
            st.Inst = root; st.Light = lt; st.Mats = mats; st.Emission = em; st.Shown = -1f;
            Built++;
        }

        /// <summary>Samples the glow stamp on the creature's ZDO and drives the focus's tip light and emission from it.</summary>
        private static void Glow(ZNetView nv, State st, Humanoid p)
        {
            float t = 0f;
            long stamp = nv.GetZDO().GetLong(ZGlow, 0);
            if (stamp > 0 && ZNet.instance != null)
            {
                // Ticks are 100 ns units, so dividing by 10,000,000 gives seconds.
                float age = (float)((ZNet.instance.GetTime().Ticks - stamp) / 10000000.0);
                // The glow rises linearly for 0.12 s, then fades over 1.48 s. At age 0.06 t is
                // 0.5, at 0.12 it is 1, at 0.86 it is 0.5 and from 1.6 it is 0. A negative age
                // gives 0.
                if (age >= 0f && age < GlowSeconds) t = age < 0.12f ? age / 0.12f : 1f - (age - 0.12f) / 1.48f;
            }
            // LocalGlow is set before the early return, so it updates even when the visuals don't
            // change.
            if (p == Player.m_localPlayer) LocalGlow = t;
            // Changes smaller than 0.01 are skipped to avoid touching the light and materials.
            if (Mathf.Abs(t - st.Shown) < 0.01f) return;
            st.Shown = t;
            // The light is off below 0.01 and reaches intensity 1.5 at the peak.
            if (st.Light != null) { st.Light.enabled = t > 0.01f; st.Light.intensity = 1.5f * t; }
            if (st.Mats != null)
            {
                // Emission scales from 1x its base to 5x at the peak; materials with black base
                // emission are left alone.
                for (int i = 0; i < st.Mats.Length; i++)
                    if (st.Emission[i].maxColorComponent > 0.001f) st.Mats[i].SetColor("_EmissionColor", st.Emission[i] * (1f + 4f * t));
            }
        }
    }

    /// <summary>Marker for a static creature with one focus and no ZNetView; Hash is the stable hash of the focus prefab's name.</summary>
    public class FefFocusStatic : MonoBehaviour { public int Hash; }

    /// <summary>
    /// Re-orients the focus every LateUpdate from the body's axes, so the animated hand bone only
    /// sets the position.
    /// </summary>
    public class FefFocusPose : MonoBehaviour
    {
        public Transform Hand; public Transform Body; public float Grip; public bool Staff;
        public void LateUpdate()
        {
            if (Hand == null || Body == null) return;
            Vector3 wup = Body.up, wfwd = Body.forward, wright = Body.right;
            // A staff stands nearly upright, tipped slightly forward and to the body's left. A
            // wand leans much further forward and to the left.
            Vector3 dir = (Staff ? wup * 1f + wfwd * 0.12f - wright * 0.08f : wup * 0.7f + wfwd * 0.6f - wright * 0.35f).normalized;
            // If the body's forward lies along the shaft, the body's right is used instead to keep
            // LookRotation defined.
            Vector3 fwd = Vector3.ProjectOnPlane(wfwd, dir); if (fwd.sqrMagnitude < 0.0001f) fwd = Vector3.ProjectOnPlane(wright, dir);
            transform.rotation = Quaternion.LookRotation(fwd.normalized, dir);
            // Sets the root so the hand sits Grip along the shaft from the mesh base. For a staff
            // at scale 1, the root lies 0.55 below the hand along dir.
            transform.position = Hand.position - dir * Grip * Body.lossyScale.y;
        }
    }

    /// <summary>Pulses the local player's focus whenever a spend or a cantrip cooldown succeeds.</summary>
    [HarmonyPatch]
    public static class FefFocusCast_Patch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            // TrySpend is always patched; the cantrip cooldown method is patched only if it is
            // found.
            yield return AccessTools.Method(typeof(FairyTraits), "TrySpend");
            MethodInfo cooldown = AccessTools.Method(typeof(FairyTraits), "TryStartCantripCooldown");
            if (cooldown != null) yield return cooldown;
        }

        private static void Postfix(FairyTraits __instance, bool __result)
        {
            // Only successful calls by the local player pulse the focus.
            if (!__result || __instance == null) return;
            Player p = __instance.GetComponent<Player>();
            if (p != null && p == Player.m_localPlayer) FefFocus.Pulse(p);
        }
    }
}
