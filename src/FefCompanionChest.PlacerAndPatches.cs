// ============================================================================
//  FefCompanionChest.cs  v1.8.0 - the companion's OWN chest: a chest built for
//                        one hireling, that lives with THEM. Its contents
//                        are kept in the companion's ZDO, in a 10x2000
//                        inventory of their own.
//
//                        The binding lives ON the companion's ZDO
//                        (fef_cc_cu/fef_cc_ci for the chest) and on the
//                        chest's ZDO (fef_cc_for_* for whose chest it is).
//                        One chest per companion: building a new one takes
//                        the old one down.
//
//                        The piece is a clone of a vanilla chest, marked
//                        with FefCompanionChestMark; the patches at the
//                        bottom of this file replace its vanilla container
//                        behaviour (inventory, load, save, destroy, access,
//                        interact and hover text).
// ============================================================================

using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{


    /// <summary>Placing the chest: a translucent copy follows the player's aim; left click or Use builds it, the mouse wheel turns it, Escape or right click cancels.</summary>
    public class FefCompanionChestPlacer : MonoBehaviour
    {
        private static FefCompanionChestPlacer s_inst;
        private FefHireling m_h;
        public static void Begin(FefHireling h)
        {
            if (s_inst == null)
            {
                GameObject g = new GameObject("FEF_CompanionChestPlacer");
                UnityEngine.Object.DontDestroyOnLoad(g);
                s_inst = g.AddComponent<FefCompanionChestPlacer>();
            }
            // Calling Begin again restarts placement for the new companion and destroys any ghost
            // left over from before.
            s_inst.Stop();
            s_inst.m_h = h;
            s_inst.m_started = Time.time;
            s_inst.m_rot = 0f;
            s_inst.MakeGhost();
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, FefLoc.L("Place " + FefHire.ChestNameFor(h.Name) + ": left click or E to build (" + FefCompanionChest.CostText() + "), mouse wheel to turn, Esc to cancel"));
        }

        private GameObject m_ghost;
        private float m_rot, m_started;
        private bool m_ok;

        public static bool Active { get { return s_inst != null && s_inst.m_h != null; } }

        private void MakeGhost()
        {
            GameObject p = FefCompanionChest.Prefab;
            if (p == null) return;
            // Init is disabled while the ghost is created, so the preview never gets a networked
            // ZDO and never shows up in the world or on other clients.
            ZNetView.m_forceDisableInit = true;
            try { m_ghost = UnityEngine.Object.Instantiate(p); }
            finally { ZNetView.m_forceDisableInit = false; }
            foreach (Collider c in m_ghost.GetComponentsInChildren<Collider>()) c.enabled = false;
            foreach (Rigidbody r in m_ghost.GetComponentsInChildren<Rigidbody>()) UnityEngine.Object.Destroy(r);
            int l = LayerMask.NameToLayer("ghost");
            foreach (Transform t in m_ghost.GetComponentsInChildren<Transform>()) t.gameObject.layer = l;
        }

        private void Stop()
        {
            if (m_ghost != null) UnityEngine.Object.Destroy(m_ghost);
            m_ghost = null;
            m_h = null;
        }

        private void Update()
        {
            if (m_h == null) { if (m_ghost != null) Stop(); return; }
            Player p = Player.m_localPlayer;
            // Placement ends on its own after 120 s, on the player's death, or when the companion
            // goes out of reach.
            if (p == null || p.IsDead() || m_h.View == null || !m_h.View.IsValid() || Time.time - m_started > 120f) { Stop(); return; }
            if (Input.GetKeyDown(KeyCode.Escape) || Input.GetMouseButtonDown(1)) { Stop(); p.Message(MessageHud.MessageType.Center, FefLoc.L("Chest not built")); return; }
            Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
            if (cam == null || m_ghost == null) return;
            float w = Input.GetAxis("Mouse ScrollWheel");
            // Each wheel notch turns the chest by 22.5°, one sixteenth of a full turn, whatever
            // the scroll size.
            if (Mathf.Abs(w) > 0.01f) m_rot += Mathf.Sign(w) * 22.5f;
            int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            RaycastHit hit;
            // A spot is accepted only within 50 m of the camera, under 8 m from the player, and on
            // ground steeper-than-flat by no more than about 53° (normal.y > 0.6).
            m_ok = Physics.Raycast(cam.position, cam.forward, out hit, 50f, mask) && Vector3.Distance(hit.point, p.transform.position) < 8f && hit.normal.y > 0.6f;
            if (m_ok)
            {
                m_ghost.SetActive(true);
                m_ghost.transform.position = hit.point;
                // The 180° turn faces the chest's front toward the player before the wheel's extra
                // turn is added.
                m_ghost.transform.rotation = Quaternion.Euler(0f, p.transform.eulerAngles.y + 180f + m_rot, 0f);
            }
            else m_ghost.SetActive(false);
            // For the first 0.3 s, clicks are ignored, so the click that pressed Build doesn't
            // place the chest straight away.
            if (Time.time - m_started < 0.3f) return; // ignore the press that started placing
            if (!(Input.GetMouseButtonDown(0) || ZInput.GetButtonDown("Use"))) return;
            if (!m_ok) { p.Message(MessageHud.MessageType.Center, FefLoc.L("Aim at level ground within 8 m")); return; }
            FefHireling h = m_h;
            string why;
            if (FefCompanionChest.Build(h, p, m_ghost.transform.position, m_ghost.transform.rotation, true, out why) == null)
            { p.Message(MessageHud.MessageType.Center, FefLoc.L(why ?? "The chest couldn't be built.")); return; }
            Stop();
            p.Message(MessageHud.MessageType.Center, FefLoc.L(FefHire.ChestNameFor(h.Name) + " is built: " + h.Name + " works from it now (" + Mathf.RoundToInt(h.Job.Range) + " m around it)."));
        }
    }

    /// <summary>Container.GetInventory: a companion's chest answers with its companion's store (InventoryFor)</summary>
    [HarmonyPatch(typeof(Container), nameof(Container.GetInventory))]
    public static class FefCompanionChest_GetInventory_Patch
    {
        private static bool Prefix(Container __instance, ref Inventory __result)
        {
            if (!FefCompanionChest.Is(__instance)) return true;
            __result = FefCompanionChest.InventoryFor(__instance);
            // Every caller gets the companion's store, or the empty 0x0 inventory, never the
            // vanilla container's own inventory.
            return false;
        }
    }

    /// <summary>Container.Load: the contents are kept in the companion's ZDO, so the vanilla load sits out. Returns false (nothing loaded)</summary>
    [HarmonyPatch(typeof(Container), nameof(Container.Load))]
    public static class FefCompanionChest_Load_Patch
    {
        private static bool Prefix(Container __instance, ref bool __result)
        {
            if (!FefCompanionChest.Is(__instance)) return true;
            __result = false;
            return false;
        }
    }

    /// <summary>Container.Save: the store's m_onChanged does the real saving, into the companion's ZDO, so the vanilla save sits out</summary>
    [HarmonyPatch(typeof(Container), nameof(Container.Save))]
    public static class FefCompanionChest_Save_Patch
    {
        private static bool Prefix(Container __instance) { return !FefCompanionChest.Is(__instance); }
    }

    /// <summary>Container.OnDestroyed: the vanilla handling sits out for a companion's chest; its contents stay with the companion</summary>
    [HarmonyPatch(typeof(Container), nameof(Container.OnDestroyed))]
    public static class FefCompanionChest_Destroyed_Patch
    {
        private static bool Prefix(Container __instance) { return !FefCompanionChest.Is(__instance); }
    }

    /// <summary>Container.CanBeRemoved: a companion's chest can always be removed - its contents are kept with the companion, not in the chest</summary>
    [HarmonyPatch(typeof(Container), nameof(Container.CanBeRemoved))]
    public static class FefCompanionChest_CanRemove_Patch
    {
        private static bool Prefix(Container __instance, ref bool __result)
        {
            if (!FefCompanionChest.Is(__instance)) return true;
            __result = true;
            return false;
        }
    }

    /// <summary>Container.CheckAccess: exactly the hirer</summary>
    [HarmonyPatch(typeof(Container), nameof(Container.CheckAccess))]
    public static class FefCompanionChest_Access_Patch
    {
        private static bool Prefix(Container __instance, long playerID, ref bool __result)
        {
            if (!FefCompanionChest.Is(__instance)) return true;
            // A player id of 0 is refused, so an unset owner never grants access to anyone.
            __result = playerID != 0 && playerID == FefCompanionChest.OwnerOf(__instance);
            return false;
        }
    }

    /// <summary>Container.Interact: a press on a companion's chest opens its companion's store instead of the vanilla container</summary>
    [HarmonyPatch(typeof(Container), nameof(Container.Interact))]
    public static class FefCompanionChest_Interact_Patch
    {
        private static bool Prefix(Container __instance, Humanoid character, bool hold, ref bool __result)
        {
            if (!FefCompanionChest.Is(__instance)) return true;
            // A hold press reports false and does nothing. Only a single press opens the store.
            __result = !hold;
            if (!hold) FefCompanionChest.Interact(__instance, character);
            return false;
        }
    }

    /// <summary>It's named for who it's for, with the number of stacks inside</summary>
    [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
    public static class FefCompanionChest_Hover_Patch
    {
        private static void Postfix(Container __instance, ref string __result)
        {
            if (!FefCompanionChest.Is(__instance)) return;
            string nm = FefHire.ChestNameFor(FefCompanionChest.Who(__instance));
            bool live; int have; ZDO _;
            live = FefCompanionChest.Bound(__instance, out _);
            // The count shows stacks, as returned by NrOfItems, and is looked up only while the
            // chest is bound.
            have = live ? FefCompanionChest.InventoryFor(__instance).NrOfItems() : 0;
            __result = Localization.instance.Localize(FefLoc.L(nm) + (live ? FefLoc.L(" (" + have + " stack" + (have == 1 ? "" : "s") + ")") : FefLoc.L(" (empty)")) + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");
        }
    }
}
