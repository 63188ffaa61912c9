using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    // Projectiles and AoEs, within the circle only: outside it the player is active and the same projectile
    // obeys the ordinary rules.
    [HarmonyPatch(typeof(Projectile), "FixedUpdate")]
    public static class FefFreeze_Projectile_Patch
    {
        private static bool Prefix(Projectile __instance)
        {
            // Once per physics tick, and nearly always false, so off it costs one boolean test.
            if (!FefFreeze.TimeStop && !FefCombat.Active) return true;

            if (!FefFreeze.FreezesWorldAt(__instance.transform.position)) return true;
            // Inside the frozen area the combat rules decide; returning false skips the vanilla
            // FixedUpdate, so the projectile hangs where it is for that tick.
            return FefCombat.ProjectileMayFly(__instance);
        }
    }

    [HarmonyPatch(typeof(Aoe), "CustomFixedUpdate")]
    public static class FefFreeze_Aoe_Patch
    {
        private static bool Prefix(Aoe __instance)
        {
            if (!FefFreeze.TimeStop && !FefCombat.Active) return true;

            // Returning false skips the vanilla tick, so the area effect is paused only while its
            // own position is inside the frozen area.
            return !FefFreeze.FreezesWorldAt(__instance.transform.position);
        }
    }

    // The day-night cycle. On the server the clock does not advance while time is stopped with the clock
    // option on, or while combat holds it.
    [HarmonyPatch(typeof(ZNet), "UpdateNetTime")]
    public static class FefFreeze_Clock_Patch
    {
        private static bool Prefix(ZNet __instance)
        {
            // False skips the vanilla clock step. The clock option applies only on the server,
            // while a combat hold stops it on every peer.
            return !FefCombat.ClockHeld && !(FefFreeze.Clock && FefFreeze.TimeStop && __instance.IsServer());
        }
    }

    // The player. SetControls is handed the intended movement and the buttons, so with the input voided
    // early every consumer of it - walking, combat, the dodge button - sees quiet. The camera is not touched,
    // so looking around still works.
    [HarmonyPatch(typeof(Player), "SetControls")]
    public static class FefFreeze_Controls_Patch
    {
        private static void Prefix(Player __instance,
            ref Vector3 movedir, ref bool attack, ref bool attackHold,
            ref bool secondaryAttack, ref bool secondaryAttackHold,
            ref bool block, ref bool blockHold, ref bool jump, ref bool crouch,
            ref bool run, ref bool autoRun, ref bool dodge)
        {
            // Only the local player's input is cleared (held, or paused by the DM); other Player instances are left alone.
            if (__instance != Player.m_localPlayer || !FefFreeze.LocalHeld && !FefDm.Frozen) return;
            movedir = Vector3.zero;
            attack = attackHold = secondaryAttack = secondaryAttackHold = false;
            block = blockHold = jump = crouch = run = autoRun = dodge = false;
        }
    }

    // A small note while time is stopped, shown for the local player only and not during combat.
    public class FefFreezeHud : MonoBehaviour
    {
        private static GUIStyle s_style;

        private void Awake() { useGUILayout = false; }

        private void OnGUI()
        {
            Event e = Event.current;
            // OnGUI runs several times a frame, once per event type, so the note is drawn only on
            // Repaint.
            if (e == null || e.type != EventType.Repaint) return;
            Player p = Player.m_localPlayer;
            if (p == null || FefCombat.Active) return;

            string line = null;
            if (FefFreeze.LocalHeld)
            {
                line = "Time is stopped";
            }
            else if (FefFreeze.TimeStop && FefFreeze.InScope(p.transform.position))
            {
                line = "Time is stopped - you can act";
            }
            else if (FefFreeze.Creatures && FefAdmin.IsAdmin() && FefFreeze.InScope(p.transform.position))
            {
                line = "Creatures frozen";
            }
            if (line == null) return;

            // Built lazily and shared, because GUI.skin can only be read inside OnGUI.
            if (s_style == null)
                s_style = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 18,
                    alignment = TextAnchor.MiddleCenter,
                    fontStyle = FontStyle.Bold
                };
            FefImgui.Ensure();
            Matrix4x4 saved = FefImgui.Begin();
            s_style.normal.textColor = new Color(0.6f, 0.8f, 1f);
            FefImgui.Shadowed(new Rect(FefImgui.W / 2f - 250, 98, 500, 28), line, s_style);
            FefImgui.End(saved);
        }
    }

    [HarmonyPatch(typeof(Player), "OnSpawned")]
    public static class FefFreeze_Spawned_Patch
    {
        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            FefFreezeRunner.Ensure();
            FefFreeze.LocalExcept = false;
            // OnSpawned can run again for the same object, so a second HUD is never added.
            if (__instance.GetComponent<FefFreezeHud>() == null) __instance.gameObject.AddComponent<FefFreezeHud>();
            // In case the state changed while this client was elsewhere.
            FefFreeze.RequestState();
            // And the combat settings, for the same reason.
            FefCombat.RequestState();
        }
    }

    [HarmonyPatch(typeof(Game), "Logout")]
    public static class FefFreeze_Logout_Patch
    {
        // Done before the player object goes, so no frozen state is carried off to the main menu.
        private static void Prefix()
        {
            FefFreeze.ResetAll();
            FefCombat.ResetLocal();
        }
    }
}
