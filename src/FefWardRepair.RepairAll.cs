/*
 * Adds a "Repair all" action to wards. A Harmony prefix on the ward's Interact catches the
 * alternate (Shift) press, and a postfix on its hover text advertises it. Toggle collects the
 * damaged pieces around the ward with Damaged, then runs Run as a coroutine on the player. Run
 * repairs one piece per interval until the list ends, the player dies or walks off, or the walk is
 * stopped. At most one walk exists at a time: s_run, s_runner and s_ward hold it, and both Stop
 * and the end of Run clear all three.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    // Shift + Use on a ward you have access to ("Repair all") walks the damaged pieces inside its
    // radius, nearest first, repairing one at a time with a pause between. Plain Use keeps its own
    // behavior.

    public static class FefWardRepair
    {
        /// <summary>
        /// Read by Run at each pause, so a change applies from the next pause on; values below 0.1
        /// are raised to 0.1 there.
        /// </summary>
        public static ConfigEntry<float> Interval;   // seconds between pieces (at least 0.1)
        /// <summary>
        /// Handle of the running walk; null means idle, which is what Running reports.
        /// </summary>
        private static Coroutine s_run;
        /// <summary>
        /// The player whose MonoBehaviour hosts the coroutine; Stop has to call StopCoroutine on
        /// this same object.
        /// </summary>
        private static Player s_runner;
        /// <summary>
        /// Ward of the running walk, compared by Toggle to decide between a plain stop and
        /// switching wards.
        /// </summary>
        private static PrivateArea s_ward;
        /// <summary>
        /// Counters of the latest walk: LastFound is set once per Toggle, and LastRepaired rises
        /// with each successful repair.
        /// </summary>
        public static int LastRepaired, LastFound;

        public static bool Running => s_run != null;

        public static void Init(ConfigFile cfg)
        {
            Interval = cfg.Bind("3 World", "WardRepairSeconds", 2f,
                FairyRacePlugin.AdminOnly("Ward 'Repair all' (Shift + E on a ward you have access to): " +
                "seconds between repairing one piece and the next."));
        }

        public static float Health(WearNTear w)
        {
            // An invalid net view or a nonpositive max health counts as full health (1), so
            // Damaged and Run skip the piece instead of dividing by zero.
            if (w == null || w.m_nview == null || !w.m_nview.IsValid() || w.m_health <= 0f) return 1f;
            // Current health lives in the ZDO and defaults to the max; e.g. 150 of 600 gives 0.25,
            // and stored values above the max clamp to 1.
            return Mathf.Clamp01(w.m_nview.GetZDO().GetFloat(ZDOVars.s_health, w.m_health) / w.m_health);
        }

        public static bool CanUse(PrivateArea ward, Player p)
        {
            // Only the local player, on a player-faction ward with a valid net view and local
            // access, may start or stop a walk.
            return ward != null && p != null && p == Player.m_localPlayer && ward.m_ownerFaction == Character.Faction.Players
                && ward.m_nview != null && ward.m_nview.IsValid() && ward.HaveLocalAccess();
        }

        /// Damaged pieces standing within a ward's radius, nearest first.
        public static List<WearNTear> Damaged(PrivateArea ward)
        {
            Vector3 c = ward.transform.position;
            float r = ward.m_radius;
            var list = new List<WearNTear>();
            foreach (var piece in Piece.s_allPieces)
            {
                // Pieces on the ghost layer are left out.
                if (piece == null || piece.gameObject.layer == Piece.s_ghostLayer) continue;
                // Distance is measured flat, with height zeroed, against the squared radius, so a
                // piece 15 m out and 30 m up still counts inside a 20 m ward.
                Vector3 d = piece.transform.position - c;
                d.y = 0f;
                if (d.sqrMagnitude > r * r) continue;
                var w = piece.GetComponent<WearNTear>();
                if (w == null || w.m_nview == null || !w.m_nview.IsValid()) continue;
                // 0.999 rather than 1 leaves out pieces that fall short of full health only by
                // rounding.
                if (Health(w) >= 0.999f) continue;
                list.Add(w);
            }
            // Sorting uses full 3D distance, height included, so the walk starts with the pieces
            // nearest the ward itself.
            return list.OrderBy(w => (w.transform.position - c).sqrMagnitude).ToList();
        }

        /// Starts (or, if it's this ward's, stops) the repair walk.
        public static void Toggle(PrivateArea ward, Player p)
        {
            // Any running walk is stopped first; a press on the same ward is a plain stop, and a
            // press on another ward restarts the walk there.
            if (Running)
            {
                bool sameWard = s_ward == ward;
                Stop(p, "Ward repair stopped.");
                if (sameWard) return;
            }
            var todo = Damaged(ward);
            LastFound = todo.Count;
            LastRepaired = 0;
            if (todo.Count == 0)
            {
                p.Message(MessageHud.MessageType.Center, FefLoc.L("Nothing inside the ward needs repairing."));
                return;
            }
            s_runner = p;
            s_ward = ward;
            Coroutine run = p.StartCoroutine(Run(p, ward, todo));
            // A run with no pause left has already ended inside StartCoroutine and cleared the state.
            if (s_runner != null) s_run = run;
            // The count announced is the number found, not the number that will end up repaired.
            p.Message(MessageHud.MessageType.Center,
                FefLoc.L("Repairing " + todo.Count + " piece" + (todo.Count == 1 ? "" : "s") + " inside the ward..."));
        }

        public static void Stop(Player p, string msg)
        {
            // StopCoroutine is called on the runner that started the coroutine, since Unity
            // coroutines belong to the MonoBehaviour that launched them; the fields are cleared
            // even when nothing was running.
            if (Running && s_runner != null) s_runner.StopCoroutine(s_run);
            s_run = null;
            s_runner = null;
            s_ward = null;
            if (msg != null && p != null) p.Message(MessageHud.MessageType.TopLeft, FefLoc.L(msg));
        }

        private static IEnumerator Run(Player p, PrivateArea ward, List<WearNTear> todo)
        {
            // i counts every list entry visited, skipped ones included, so the progress message
            // can read 3/5 even when entry 2 was already whole.
            int done = 0, i = 0;
            foreach (var w in todo)
            {
                i++;
                // A dead player or a vanished ward leaves the loop, so the walk still ends with
                // the normal done message below.
                if (p == null || p.IsDead() || ward == null || ward.m_nview == null || !ward.m_nview.IsValid()) break;
                // Walked too far away: stop rather than keep repairing from afar.
                Vector3 d = p.transform.position - ward.transform.position;
                d.y = 0f;
                // Leash check: with a 20 m radius, standing more than 30 m away horizontally stops
                // the walk.
                if (d.magnitude > ward.m_radius + 10f)
                {
                    Stop(p, "Ward repair stopped: you walked away (" + done + " repaired).");
                    yield break;
                }
                // Pieces destroyed or repaired elsewhere since the list was built are passed over;
                // continue also skips the pause, so the next entry follows at once.
                if (w == null || w.m_nview == null || !w.m_nview.IsValid() || Health(w) >= 0.999f) continue;
                // Clearing the last repair time lets each piece be repaired without waiting on the
                // previous one.
                w.m_lastRepair = -10f;
                // Only a true result from Repair counts toward done and plays the placement
                // effect.
                if (w.Repair())
                {
                    done++;
                    LastRepaired = done;
                    var piece = w.GetComponent<Piece>();
                    if (piece != null)
                    {
                        piece.m_placeEffect.Create(piece.transform.position, piece.transform.rotation);
                        p.Message(MessageHud.MessageType.TopLeft,
                            FefLoc.L("Ward repair " + i + "/" + todo.Count + ": " + Localization.instance.Localize(piece.m_name)));
                    }
                }
                // There is no pause after the final entry, so a one-entry list finishes without
                // ever yielding.
                if (i < todo.Count)
                    yield return new WaitForSeconds(Mathf.Max(0.1f, Interval != null ? Interval.Value : 2f));
            }
            // Clears the same state Stop would, without calling StopCoroutine from inside the
            // coroutine.
            s_run = null;
            s_runner = null;
            s_ward = null;
            if (p != null)
                p.Message(MessageHud.MessageType.Center,
                    FefLoc.L("Ward repair done: " + done + " piece" + (done == 1 ? "" : "s") + " repaired."));
        }
    }

    /// The ward's own tooltip gains what Shift + Use does there.
    [HarmonyPatch(typeof(PrivateArea), nameof(PrivateArea.GetHoverText))]
    public static class FefWardRepair_Hover_Patch
    {
        /// <summary>
        /// Adds the hint only when the game produced hover text and CanUse accepts the local
        /// player; any exception is swallowed so the ward's normal tooltip still shows.
        /// </summary>
        private static void Postfix(PrivateArea __instance, ref string __result)
        {
            try
            {
                if (string.IsNullOrEmpty(__result) || !FefWardRepair.CanUse(__instance, Player.m_localPlayer)) return;
                // The interval shows at most one decimal, e.g. 2 as "2" and 2.5 as "2.5"; while
                // any walk runs, the hint offers to stop it instead.
                __result += FefLoc.L(Localization.instance.Localize("\n[<color=yellow><b>Shift + $KEY_Use</b></color>] ")
                    + (FefWardRepair.Running ? "Stop repairing" : "Repair all (one piece every " + (FefWardRepair.Interval?.Value ?? 2f).ToString("0.#") + " s)"));
            }
            catch (System.Exception) { }
        }
    }

    [HarmonyPatch(typeof(PrivateArea), nameof(PrivateArea.Interact))]
    public static class FefWardRepair_Interact_Patch
    {
        private static bool Prefix(PrivateArea __instance, Humanoid human, bool hold, bool alt, ref bool __result)
        {
            // Only an alternate (Shift) press that is not a hold is taken; everything else falls
            // through to the game's own Interact.
            if (!alt || hold) return true;
            var p = human as Player;
            if (!FefWardRepair.CanUse(__instance, p)) return true;
            try { FefWardRepair.Toggle(__instance, p); }
            catch (System.Exception e) { Jotunn.Logger.LogWarning("Ward repair: " + e.Message); }
            // Returning false skips the original Interact, and __result true reports the press as
            // handled, even if Toggle threw.
            __result = true;
            return false;
        }
    }
}
