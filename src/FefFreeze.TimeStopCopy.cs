using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Stop time: while time is stopped (or combat is active), projectiles and area effects inside a frozen area do not update.
    /// </summary>
    [HarmonyPatch(typeof(Projectile), "FixedUpdate")]
    public static class FefFreeze_Projectile_Patch
    {
        // A projectile that the combat mode lets fly keeps moving even inside a frozen area.
        private static bool Prefix(Projectile __instance)
        {
            // Outside a time stop and outside combat every projectile updates as normal; the
            // position test only runs when one of them is on.
            if (!FefFreeze.TimeStop && !FefCombat.Active) return true;
            // Skipping FixedUpdate halts the projectile where it is, and it resumes from that
            // point once the prefix returns true again.
            return !FefFreeze.FreezesWorldAt(__instance.transform.position) || FefCombat.ProjectileMayFly(__instance);
        }
    }

    /// <summary>
    /// Area effects follow the projectile rule, but combat never exempts them.
    /// </summary>
    [HarmonyPatch(typeof(Aoe), "CustomFixedUpdate")]
    public static class FefFreeze_Aoe_Patch
    {
        private static bool Prefix(Aoe __instance)
            => (!FefFreeze.TimeStop && !FefCombat.Active) || !FefFreeze.FreezesWorldAt(__instance.transform.position);
    }

    [HarmonyPatch(typeof(ZNet), "UpdateNetTime")]
    public static class FefFreeze_Clock_Patch
    {
        // The in-game clock stands still on the server while time is stopped with the clock held, or while combat holds it.
        private static bool Prefix(ZNet __instance) =>
            (!FefFreeze.Clock || !FefFreeze.TimeStop || !__instance.IsServer()) && !FefCombat.ClockHeld;
    }

    [HarmonyPatch(typeof(Player), "SetControls")]
    public static class FefFreeze_Controls_Patch
    {
        // A held local player stands still: no move, no attack, no block, no jump, no dodge.
        private static void Prefix(Player __instance,
            ref Vector3 movedir, ref bool attack, ref bool attackHold, ref bool secondaryAttack,
            ref bool secondaryAttackHold, ref bool block, ref bool blockHold, ref bool jump,
            ref bool crouch, ref bool run, ref bool autoRun, ref bool dodge)
        {
            // Only the local player's input is cleared; other players' controls are left to their
            // own clients.
            if (__instance != Player.m_localPlayer || !FefFreeze.LocalHeld) return;
            movedir = Vector3.zero;
            attack = attackHold = secondaryAttack = secondaryAttackHold = false;
            block = blockHold = jump = crouch = run = autoRun = dodge = false;
        }
    }

    /// <summary>A small line near the top middle of the screen while time is stopped.</summary>
    public class FefFreezeHud : MonoBehaviour
    {
        private static GUIStyle s_style;
        private void Awake()
        {
            // OnGUI draws with fixed coordinates only.
            useGUILayout = false;
        }

        private void OnGUI()
        {
            // Only repaint events draw, and nothing is shown while combat is active.
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            var player = Player.m_localPlayer;
            if (player == null || FefCombat.Active) return;
            string line = null;
            if (FefFreeze.LocalHeld)
                line = "Time is stopped";
            else if (FefFreeze.TimeStop && FefFreeze.InScope(player.transform.position))
                line = "Time is stopped - you can act";
            else if (FefFreeze.Creatures && FefAdmin.IsAdmin() && FefFreeze.InScope(player.transform.position))
                line = "Creatures frozen";
            if (line == null) return;

            // GUI.skin is only valid inside OnGUI, so the style is built lazily on first draw
            // rather than in Awake.
            s_style ??= new GUIStyle(GUI.skin.label) { fontSize = 18, alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };

            FefImgui.Ensure();
            var prev = FefImgui.Begin();
            s_style.normal.textColor = new Color(0.6f, 0.8f, 1f);
            // A 500-wide box centred on the screen width: on a 1920-wide screen its left edge is
            // at 710.
            FefImgui.Shadowed(new Rect(FefImgui.W / 2f - 250f, 98f, 500f, 28f), line, s_style);

            // The state returned by Begin is handed back so drawing settings are restored for
            // other GUI code.
            FefImgui.End(prev);
        }
    }

    [HarmonyPatch(typeof(Player), "OnSpawned")]
    public static class FefFreeze_Spawned_Patch
    {
        private static void Postfix(Player __instance)
        {
            // Remote player objects also spawn; only the local one gets the runner, HUD and state
            // requests.
            if (__instance != Player.m_localPlayer) return;
            FefFreezeRunner.Ensure();
            // A freshly spawned local player is not excepted from a freeze.
            FefFreeze.LocalExcept = false;
            // The check keeps a respawn from stacking a second HUD on the same object.
            if (__instance.GetComponent<FefFreezeHud>() == null) __instance.gameObject.AddComponent<FefFreezeHud>();
            // Ask for the current freeze and combat state.
            FefFreeze.RequestState();
            FefCombat.RequestState();
        }
    }

    [HarmonyPatch(typeof(Game), "Logout")]
    public static class FefFreeze_Logout_Patch
    {
        /// <summary>
        /// Runs before logout so the flags are cleared while the session objects still exist.
        /// </summary>
        private static void Prefix()
        {
            // Nothing we own outlives the session.
            FefFreeze.ResetAll();
            FefCombat.ResetLocal();
        }
    }
}
