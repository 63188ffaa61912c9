using System;
using HarmonyLib;
using Jotunn;

namespace FairyRace
{
    /// <summary>
    /// Hooks the DM persona into the auto DM's session lifecycle (begin, stop, tick) and restyles scripted
    /// replies before they are sent. The AI-routed DM is left alone (it has no scripted lines to restyle).
    /// </summary>
    [HarmonyPatch(typeof(FefAutoDm), "Begin")]
    public static class FefDmPersona_Begin_Patch
    {
        /// <summary>
        /// Postfix, so the persona starts after Begin has set up the session.
        /// </summary>
        private static void Postfix(bool resume)
        {
            // Failures are logged as warnings and swallowed, so a persona error never breaks the
            // DM's own begin.
            try { FefDmPersona.OnSessionStart(resume); }
            catch (Exception ex) { Logger.LogWarning("fef dm persona: begin: " + ex.Message); }
        }
    }

    [HarmonyPatch(typeof(FefAutoDm), "Stop")]
    public static class FefDmPersona_Stop_Patch
    {
        private static void Prefix()
        {
            // Prefix runs before Stop, so Running still reflects the live session; OnStop fires
            // only if a session was actually running.
            try { if (FefAutoDm.Running) FefDmPersona.OnStop(); }
            catch (Exception ex) { Logger.LogWarning("fef dm persona: stop: " + ex.Message); }
        }
    }

    [HarmonyPatch(typeof(FefAutoDm), "Tick")]
    public static class FefDmPersona_Tick_Patch
    {
        private static void Postfix()
        {
            try { FefDmPersona.Tick(); } catch (Exception ex) { Logger.LogWarning("fef dm persona: tick: " + ex.Message); }
        }
    }

    [HarmonyPatch(typeof(FefAutoDm), "Reply")]
    public static class FefDmPersona_Reply_Patch
    {
        // Runs before the reply is sent, so the scripted text goes out styled.
        private static void Prefix(ref string text, string onlyTo)
        {
            try
            {
                // Restyling is skipped when the AI-routed DM is usable, when the DM isn't running,
                // or when the text is null or empty; in those cases the reply goes out unchanged.
                if (FefAutoDm.Running && !FefAiDm.Usable && !string.IsNullOrEmpty(text))
                    text = FefDmPersona.Styled(text, onlyTo);
            }
            catch { }
        }
    }
}
