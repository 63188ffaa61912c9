using UnityEngine;
using HarmonyLib;
using Jotunn;

namespace FairyRace
{
    /// <summary>Runtime gear effects. First — the Phase Ring: standing still
    /// while sneaking fades you from view, and standing up, attacking, or
    /// taking the ring off breaks it.</summary>
    [HarmonyPatch(typeof(Player), "Update")]
    public static class FefGearEffects_Update_Patch
    {
        private static float s_next;
        private static Vector3 s_lastPos;
        /// <summary>True only while my phase fade is up — when it drops (you
        /// stand, attack, or take off the ring), it ends. A fade held by anything
        /// else (a rare, a spell) is never mine to end.</summary>
        private static bool s_ours;
        public static bool InvisibleFromRing => s_ours;

        private static void Postfix(Player __instance)
        {
            // Runs for the local player only, and at most once every 0.2 s. The stillness check
            // below measures movement between these ticks, so it relies on that spacing.
            if (__instance != Player.m_localPlayer || Time.time < s_next) return;
            s_next = Time.time + 0.2f;
            try
            {
                var p = __instance;
                bool wanted = false;
                foreach (var d in FefSrdItems.Active(p)) if (d.SneakInvisible) { wanted = true; break; }

                Vector3 pos = p.transform.position;
                // Still means moving less than 0.05 units since the last tick (0.0025 is that
                // distance squared). At 0.2 s ticks that is under about 0.25 units a second.
                bool still = wanted && p.IsCrouching() && !p.InAttack() && (pos - s_lastPos).sqrMagnitude < 0.0025f;
                s_lastPos = pos;

                // Go invisible only after standing still for a moment — walking by isn't a start.
                if (still) { if (s_stillSince < 0f) s_stillSince = Time.time; }
                else s_stillSince = -1f;
                // For example, still since 10.0 means settled from 10.8 on. Moving while crouched
                // resets the timer but does not end an active fade.
                bool settled = still && Time.time - s_stillSince >= 0.8f;

                if (settled)
                {
                    // A fade that already exists, from any source, is left alone and not claimed.
                    // s_ours stays false, so it is never removed here.
                    if (!FefCond.Has(p, Cond.Invisible))
                    {
                        // 10 minutes; breaking it below ends it sooner.
                        FefCond.Apply(p, Cond.Invisible, 600f);
                        s_ours = true;
                        p.Message(MessageHud.MessageType.TopLeft, FefLoc.L("You fade from sight."));
                    }
                }
                else if (s_ours && (!wanted || !p.IsCrouching() || p.InAttack()))
                {
                    // My fade, and something broke it — stand up, swing, or
                    // put the ring away. Only mine: a rare ingredient or a
                    // spell are left alone.
                    FefCond.Remove(p, Cond.Invisible);
                    s_ours = false;
                }
            }
            catch (System.Exception ex) { global::Jotunn.Logger.LogWarning("Gear effects: " + ex.Message); s_next = Time.time + 5f; }
        }
        /// <summary>
        /// -1 means not still. Otherwise it holds the time stillness began.
        /// </summary>
        private static float s_stillSince = -1f;
    }
}
