/*
 * Adds the FEF inventory component to each InventoryGui on Awake and defines the small pointer
 * handlers its UI uses. FefHover records whether the pointer is over an element and clears the
 * flag on disable, so a hidden element never stays hovered. FefUiClick forwards clicks to a
 * callback and logs any exception it throws. FefPreviewInput turns drag, scroll and clicks on the
 * preview into changes to its owner's Yaw and Zoom, or into equipping the dragged item.
 */
using System;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace FairyRace
{
    [HarmonyPatch(typeof(InventoryGui), "Awake")]
    public static class FefInventoryUi_Awake_Patch
    {
        private static void Postfix(InventoryGui __instance)
        {
            try
            {
                // The check keeps a repeated Awake on the same object from adding a second
                // component.
                if (__instance.GetComponent<FefInventoryUi>() == null)
                    __instance.gameObject.AddComponent<FefInventoryUi>();
            }
            catch (Exception ex) { Jotunn.Logger.LogWarning("[FEF inv] " + ex.Message); }
        }
    }

    /// <summary>Tracks whether the pointer is over this element.</summary>
    public class FefHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public bool Over;
        public TMP_Text Label;
        public void OnPointerEnter(PointerEventData e) { Over = true; }
        public void OnPointerExit(PointerEventData e) { Over = false; }
        private void OnDisable() { Over = false; }
    }

    /// <summary>Fires OnClick on a pointer click.</summary>
    public class FefUiClick : MonoBehaviour, IPointerClickHandler
    {
        public Action<PointerEventData> OnClick;
        public void OnPointerClick(PointerEventData e)
        {
            try { OnClick?.Invoke(e); }
            catch (Exception ex) { Jotunn.Logger.LogWarning("[FEF inv] click: " + ex.Message); }
        }
    }

    /// <summary>Drag rotates, scroll zooms and right-click resets the FEF
    /// preview.</summary>
    public class FefPreviewInput : MonoBehaviour, IDragHandler, IScrollHandler, IPointerClickHandler
    {
        public FefInventoryUi Owner;

        public void OnDrag(PointerEventData e)
        {
            if (Owner != null) Owner.Yaw -= e.delta.x * 0.45f;
        }

        public void OnScroll(PointerEventData e)
        {
            if (Owner != null)
                Owner.Zoom = Mathf.Clamp(Owner.Zoom - e.scrollDelta.y * 0.07f, 0.55f, 1.25f);
        }

        public void OnPointerClick(PointerEventData e)
        {
            // A click that ends a drag is ignored, so rotating the preview does not also reset it.
            if (Owner == null || e.dragging) return;
            if (InventoryGui.instance != null && InventoryGui.instance.m_dragItem != null)
            {
                // clicking the preview with an item drag in flight equips it
                Owner.EquipDragged(null);
                return;
            }
            // A left click with no dragged item changes nothing.
            if (e.button == PointerEventData.InputButton.Right)
            {
                Owner.Yaw = 0f;
                Owner.Zoom = 1f;
            }
        }
    }
}
