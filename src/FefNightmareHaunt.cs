// ADR 24, section 3.12: the nightmare haunting. The behaviour runs while the creature is awake,
// checks every two seconds, and finds the sleeper by distance from the local player.
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
namespace FairyRace
{
    // AT:hot-frame - per-frame timer-driven behaviour
    /// <summary>ADR 24, section 3.12: nightmare haunting. Pure consequence code, no RPCs of its own.</summary>
    public class FefNightmareHaunt : MonoBehaviour
    {
        public FefMonsterDef Def;
        /// <summary>
        /// Per-creature time of the next check.
        /// </summary>
        float m_next;
        Character m_ch;
        public static int Saves, Fails;
        /// <summary>
        /// True from a failed save until the RESTED status is removed or the window lapses.
        /// </summary>
        public static bool Pending => s_failed;
        static bool s_failed;
        /// <summary>
        /// Static, so one haunting blocks every creature from re-rolling until the window ends.
        /// </summary>
        public static float HauntedUntil = -1f;
        /// <summary>
        /// A value of -1 means no verdict is pending.
        /// </summary>
        static float s_checkAt = -1f;
        // Tests only: a verdict instead of a save roll. true forces the failed save, false forces
        // the successful one.
        public static bool? TestOutcome;
        void Awake() { m_ch = GetComponent<Character>(); }
        void Update()
        {
            // Throttles checks to every two seconds per creature.
            if (Time.time < m_next || Def == null || m_ch == null || m_ch.IsDead()) return;
            m_next = Time.time + 2f;
            // Only the local player is checked.
            var p = Player.m_localPlayer;
            if (p == null || p.IsDead()) return;
            var nsAb = Def.Get(MonAb.NightmareHaunting);
            // The ability's radius, or 30 m when it carries none.
            float radius = nsAb != null && nsAb.A > 0 ? nsAb.A : 30f;
            // Asleep and recently haunted: no re-roll.
            if (p.IsSleeping() && Time.time > HauntedUntil &&
                Vector3.Distance(p.transform.position, transform.position) < radius)
                Haunt(p, Def.SaveDC, Def.Name);
        }
        /// <summary>Apply the effect to EXACTLY the player that slept. A failed save means no
        /// RESTED after the next wake.</summary>
        public static void Haunt(Player p, int dc, string source)
        {
            HauntedUntil = Time.time + 30f; // covers the verdict's 0.6 s and a sleep outlasting Weakened
            // The test path resolves at once and applies no effect.
            if (TestOutcome.HasValue) { Resolve(p, TestOutcome.Value); return; }
            // The DC is at least 1.
            FefBestiary.ApplyEffectLocal(p, FefMonsterSE.Hash("Weakened"), Mathf.Max(1, dc), source);
            // Read the verdict in LateUpdate, once the effect has had time to land.
            s_checkAt = Time.time + 0.6f;
        }
        static void Resolve(Player p, bool failed)
        {
            // A failed save widens the window to 120 s. That is how long LateUpdate waits for the
            // player to wake rested, and it also blocks re-haunting.
            if (failed) { Fails++; s_failed = true; HauntedUntil = Time.time + 120f;
                p.Message(MessageHud.MessageType.TopLeft, FefLoc.L("Nightmares ride your sleep...")); }
            else Saves++;
        }
        // AT:midframe (LateUpdate) - runs after Update each frame (s_checkAt read, RESTED removal)
        void LateUpdate()
        {
            // Every haunt component runs this method. Resetting s_checkAt and s_failed makes only
            // the first one each frame act.
            var p = Player.m_localPlayer;
            if (p == null) return;
            var se = p.GetSEMan();
            // Weakened still present after 0.6 s counts as a failed save.
            if (s_checkAt > 0f && Time.time >= s_checkAt)
            { s_checkAt = -1f; Resolve(p, se.HaveStatusEffect(FefMonsterSE.Hash("Weakened"))); }
            if (!s_failed) return;
            // Once the window lapses, the pending suppression is dropped unused.
            if (Time.time > HauntedUntil) { s_failed = false; return; }
            // Wait until the player is awake and actually rested.
            if (p.IsSleeping() || !se.HaveStatusEffect(SEMan.s_statusEffectRested)) return;
            s_failed = false; // one night's suppression per failed save
            se.RemoveStatusEffect(SEMan.s_statusEffectRested, true);
            p.Message(MessageHud.MessageType.Center, FefLoc.L("You wake from a nightmare, not rested at all."));
        }
    }
}
