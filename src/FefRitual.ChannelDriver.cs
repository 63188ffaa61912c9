/*
 * A Harmony postfix on Player.Awake adds a FefRitualDriver to each Player, and the driver acts
 * only while its player is the local one. Update advances FefRitual's shared static timer every
 * frame. While FefRitual reports Active, OnGUI draws the spell name, the remaining seconds and a
 * progress bar. Drawing sits between FefImgui.Begin and End, which hand back and restore a matrix.
 */
using HarmonyLib;
using Jotunn.Extensions;
using UnityEngine;

namespace FairyRace
{
    /**
     * <summary>Client-side driver for the <see cref="FefRitual"/> channel timer: ticks it each frame for the local
     * player and draws the countdown + progress bar.</summary>
     */
    public class FefRitualDriver : MonoBehaviour
    {
        private Player _player;
        /// <summary>
        /// This style is shared by all drivers and built on the first draw, as a bold 22-point copy
        /// of FefImgui.Hint.
        /// </summary>
        private static GUIStyle s_label;

        private void Awake()
        {
            _player = GetComponent<Player>();
            useGUILayout = false;
        }

        private void Update()
        {
            // Ticking only for the local player keeps the static timer from advancing once per
            // player object in the scene.
            if (_player != null && _player == Player.m_localPlayer)
            {
                FefRitual.Tick();
            }
        }

        private void OnGUI()
        {
            if (_player == null || _player != Player.m_localPlayer || !FefRitual.Active)
            {
                return;
            }

            // OnGUI runs for several event types each frame, so drawing only on Repaint draws the
            // overlay once per frame.
            if (Event.current.type != EventType.Repaint)
            {
                return;
            }

            Matrix4x4 prev = FefImgui.Begin();
            if (s_label == null)
            {
                s_label = new GUIStyle(FefImgui.Hint) { fontSize = 22, fontStyle = FontStyle.Bold };
            }

            float cx = FefImgui.W / 2f;
            float y = FefImgui.H * 0.68f;
            string spellName = FefRitual.Current.HasValue ? FefRitual.SpellName(FefRitual.Current.Value) : "";
            // Remaining is rounded up, so 2.1 seconds shows as 3 s.
            FefImgui.Shadowed(new Rect(cx - 300f, y, 600f, 32f), "Ritual: " + spellName + "  (" + Mathf.CeilToInt(FefRitual.Remaining) + " s)", s_label);

            Rect bar = new Rect(cx - 170f, y + 38f, 340f, 16f);
            Color prevColor = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.7f);
            GUI.DrawTexture(bar, FefImgui.White);
            GUI.color = new Color(0.55f, 0.75f, 1f);
            // The fill is inset 2 pixels on each side, so at Progress 0.5 it is (340 - 4) * 0.5 =
            // 168 pixels wide.
            GUI.DrawTexture(new Rect(bar.x + 2f, bar.y + 2f, (bar.width - 4f) * FefRitual.Progress, bar.height - 4f), FefImgui.White);
            GUI.color = prevColor;

            FefImgui.End(prev);
        }
    }

    /**
     * <summary>Attaches the channel-timer driver to every local <see cref="Player"/>.</summary>
     */
    [HarmonyPatch(typeof(Player), "Awake")]
    public static class Player_Awake_FefRitual_Patch
    {
        private static void Postfix(Player __instance)
        {
            // This check stops a second driver from being added if Awake runs again on the same
            // object.
            if (__instance.GetComponent<FefRitualDriver>() == null)
            {
                __instance.gameObject.AddComponent<FefRitualDriver>();
            }
        }
    }
}
