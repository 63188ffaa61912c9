/*
 * Draws a centred status banner for the local player when the DM pause flag is set or the player
 * has Inspiration, stacking the two lines. A Harmony postfix on the local player's spawn clears
 * the pause flag and attaches the banner component.
 */
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    /// <summary>A small on-screen banner while paused or while Inspiration is banked.</summary>
    public class FefDmHud : MonoBehaviour
    {
        private void Awake() { useGUILayout = false; }

        private static GUIStyle s_style;

        private void OnGUI()
        {
            // Skips every non-repaint event, so the banner is drawn once per frame.
            if (Event.current == null || Event.current.type != EventType.Repaint) { return; }
            Player player = Player.m_localPlayer;
            if (player == null) { return; }
            var inspired = FefDm.HasInspiration(player);
            if (!FefDm.Frozen && !inspired) { return; }

            // Built lazily inside OnGUI, where GUI.skin is available, then shared by every
            // instance.
            if (s_style == null)
            {
                s_style = new GUIStyle(GUI.skin.label) { fontSize = 18, alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
            }
            FefImgui.Ensure();
            // Begin returns the prior GUI matrix, which End restores afterwards.
            Matrix4x4 saved = FefImgui.Begin();
            float y = 70f;
            if (FefDm.Frozen)
            {
                s_style.normal.textColor = FefImgui.Orange;
                FefImgui.Shadowed(new Rect(FefImgui.W / 2f - 250f, y, 500f, 28f), "Paused by the DM", s_style);
                y += 28f;
            }
            // If paused, y is now 98, so this line sits below the pause line.
            if (inspired)
            {
                s_style.normal.textColor = new Color(1f, 0.85f, 0.4f);
                FefImgui.Shadowed(new Rect(FefImgui.W / 2f - 250f, y, 500f, 28f), "Inspiration ready", s_style);
            }
            FefImgui.End(saved);
        }
    }

    /// <summary>Clears the pause when our player spawns.</summary>
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    public static class FefDm_Spawned_Patch
    {
        private static void Postfix(Player __instance)
        {
            // The postfix fires for every spawned Player, so other players are ignored.
            if (__instance != Player.m_localPlayer) { return; }
            FefDm.Frozen = false;
            // The check stops a respawn from adding a second banner.
            if (__instance.GetComponent<FefDmHud>() == null) { __instance.gameObject.AddComponent<FefDmHud>(); }
        }
    }
}
