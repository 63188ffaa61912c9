using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Turn-based time: during a turn-based fight the local player's countdown timers are held still in real time and
    /// advance by one 6-second round at each round boundary (the start of the player's own turn, or a round change while
    /// not a combatant).
    ///
    /// The timers are found by reflection: float fields whose names end in a known suffix, or float-valued dictionaries,
    /// on the player's components and on a few static classes. Each holds an absolute expiry time compared against
    /// `Time.time`, so shifting it forward by the frame time holds it, and shifting it back by a round advances it.
    /// </summary>
    public static class FefRoundClock
    {
        /// <summary>
        /// One round is this many seconds; AdvanceRound moves every running timer back by it, and
        /// Rounds divides by it.
        /// </summary>
        public const float RoundSeconds = 6f;

        public static ConfigEntry<bool> Enabled;

        // name suffixes for the timer fields (float fields or float-valued dictionaries):
        static readonly Regex s_name = new Regex("(Until|ExpiresAt|ReadyAt|NextTick)$", RegexOptions.IgnoreCase);
        // never counted in rounds: the HUD's snapshot timer
        static readonly HashSet<string> s_skip = new HashSet<string> { "_hudKnownUntil" };
        /// <summary>
        /// These names are taken even without a timer suffix. A name in s_skip is still dropped.
        /// </summary>
        static readonly HashSet<string> s_extra = new HashSet<string> { "_huntersMarks", "s_conc" };

        /// <summary>
        /// Instance fields are read from the local player's component of each type. A player
        /// without that component simply has those timers skipped.
        /// </summary>
        static readonly Type[] s_onPlayer = { typeof(FairyTraits), typeof(FairyClassState), typeof(FairyRaceAbilityState),
                                              typeof(FairyFeatState), typeof(FairySubclassState) };
        /// <summary>
        /// Static fields are read and written with a null holder, so they are shifted for the local
        /// player regardless of which object set them.
        /// </summary>
        static readonly Type[] s_statics = { typeof(FefClassFeatures), typeof(FefBuffs), typeof(FefSpellData), typeof(FefRaceTraits) };
        /// <summary>
        /// Dict marks a Dictionary whose float values are each an expiry time; the field itself is
        /// never reassigned.
        /// </summary>
        class Slot { public Type Owner; public FieldInfo F; public bool Dict; }
        static List<Slot> s_slots;

        public static void Init(ConfigFile cfg)
        {
            Enabled = cfg.Bind("2 Turn-based", "RoundTimers", true,
                FairyRacePlugin.AdminOnly("During a turn-based fight your spell durations, concentration and ability cooldowns " +
                    "count in rounds (6 s at the start of each of your turns) instead of real seconds."));
        }

        public static IEnumerable<string> FieldNames { get { Build(); return s_slots.Select(s => s.Owner.Name + "." + s.F.Name); } }

        static void Build()
        {
            if (s_slots != null) { return; }
            // built once, in field declaration order
            s_slots = new List<Slot>();
            foreach (Type c in s_onPlayer)
            {
                foreach (FieldInfo f in c.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance
                                                    | BindingFlags.Public | BindingFlags.NonPublic)) { Consider(c, f); }
            }
            foreach (Type c in s_statics)
            {
                foreach (FieldInfo f in c.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Static
                                                    | BindingFlags.Public | BindingFlags.NonPublic)) { Consider(c, f); }
            }
            Jotunn.Logger.LogInfo("fef round clock: " + s_slots.Count + " timers (" +
                                   string.Join(", ", s_slots.Select(s => s.Owner.Name + "." + s.F.Name)) + ")");
        }

        static void Consider(Type owner, FieldInfo f)
        {
            // Constants are never touched. Readonly fields are skipped unless they hold a float
            // dictionary, whose values can still be changed in place.
            if (f.IsLiteral || (f.IsInitOnly && !IsFloatDict(f.FieldType))) { return; }
            // A field needs the suffix or an s_extra name, and s_skip overrides both.
            if ((!s_name.IsMatch(f.Name) && !s_extra.Contains(f.Name)) || s_skip.Contains(f.Name)) { return; }
            // Matching names of any other type are ignored without a log.
            if (f.FieldType == typeof(float)) { s_slots.Add(new Slot { Owner = owner, F = f }); }
            else if (IsFloatDict(f.FieldType)) { s_slots.Add(new Slot { Owner = owner, F = f, Dict = true }); }
        }

        /// <summary>
        /// Only an exact Dictionary&lt;,&gt; with float values counts. Other IDictionary types are
        /// not picked up.
        /// </summary>
        static bool IsFloatDict(Type t) { return t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Dictionary<,>) && t.GetGenericArguments()[1] == typeof(float); }

        /// <summary>Shifts every running countdown timer of the local player by `delta` seconds (negative = sooner).
        /// Timers the shift would drive to ≤ expireBelow end just before "now" rather than evaporating, so the game's own
        /// expiry path runs. Does nothing for a null or non-local player. Returns how many values changed.</summary>
        public static int Shift(Player p, float delta, float expireBelow = 0f)
        {
            // A zero shift would change nothing, so it returns before building or touching any
            // field.
            if (p == null || p != Player.m_localPlayer || delta == 0f) { return 0; }
            Build();
            float now = Time.time; int n = 0;
            // Cleared every call so a component added or removed since the last shift is looked up
            // again.
            s_comp.Clear();
            foreach (Slot s in s_slots)
            {
                object holder = null;
                if (!s.F.IsStatic)
                {
                    // A missing component is cached as null too, so it is looked up once per
                    // shift, not once per field.
                    if (!s_comp.TryGetValue(s.Owner, out Component c)) { s_comp[s.Owner] = c = p.GetComponent(s.Owner); }
                    if (c == null) { continue; }
                    holder = c;
                }
                try
                {
                    if (!s.Dict)
                    {
                        float until = (float)s.F.GetValue(holder);
                        // Already expired timers stay put. Pushing them forward during a hold
                        // would revive them.
                        if (until <= now) { continue; }
                        s.F.SetValue(holder, Moved(until, now, delta, expireBelow)); n++;
                    }
                    else
                    {
                        var d = s.F.GetValue(holder) as IDictionary; if (d == null || d.Count == 0) { continue; }
                        // Keys are copied first because writing d[k] while enumerating Keys would
                        // break the enumeration.
                        foreach (var k in d.Keys.Cast<object>().ToList())
                        {
                            float until = (float)d[k];
                            if (until <= now) { continue; }
                            d[k] = Moved(until, now, delta, expireBelow); n++;
                        }
                    }
                }
                catch (Exception e) { Jotunn.Logger.LogWarning("fef round clock: " + s.Owner.Name + "." + s.F.Name + ": " + e.Message); }
            }
            return n;
        }

        /// <summary>A timer that would land at or below the expire floor lands just before now instead of on it, so it
        /// reads as expired on every `> now` test.</summary>
        static float Moved(float v, float now, float delta, float expireBelow)
        {
            // Example: 8 s left, delta -6, floor 0.5 gives 2 s left. With 6.3 s left it gives 0.3
            // s, at or below the floor, so the timer ends.
            float left = RemainingAfter(v - now, delta, expireBelow);
            // -0.01 puts an ended timer just behind now instead of exactly on it.
            return now + (left > 0f ? left : -0.01f);
        }

        /// <summary>Remaining life after a shift: `left + delta`, or 0 when that is at or below the floor.</summary>
        public static float RemainingAfter(float left, float delta, float expireBelow = 0f)
        {
            float l = left + delta;
            // A negative floor is treated as 0. A positive delta on a running timer therefore
            // never ends it.
            return l > Mathf.Max(0f, expireBelow) ? l : 0f;
        }

        /// <summary>Seconds → whole 6s rounds, ≥ 1 for any positive time left.</summary>
        public static int Rounds(float seconds) { return seconds <= 0f ? 0 : Mathf.Max(1, Mathf.CeilToInt(seconds / RoundSeconds - 0.001f)); }

        // ---- per-turn advance --------------------------------------------------------------------------------------

        public static bool Holding;       // true while the local player's timers are being held
        /// <summary>
        /// -1 makes the first frame of a fight only record the round, without advancing.
        /// </summary>
        static int s_round = -1;          // last combat round seen (-1 = not in a fight)
        static int s_ownTurn = -1;        // last own-turn id already advanced
        /// <summary>Number of rounds advanced this session.</summary>
        public static int RoundsPassed;
        /// <summary>Real seconds the timers have been held this session.</summary>
        public static float HeldSeconds;
        public static bool Applies(Player me)
        {
            // Before Init binds the setting, the feature counts as on.
            if (me == null || (Enabled != null && !Enabled.Value)) { return false; }
            if (!FefCombat.Active || FefCombat.FreeRoam || me.IsDead()) { return false; }
            if (FefCombat.DmOut.Contains(me.GetPlayerName())) { return false; }
            return FefCombat.InFight(me.transform.position);
        }

        /// <summary>Called every frame: while a turn-based fight applies, the timers are pushed back by the frame time so
        /// they hold still. A player who is not a combatant advances one round whenever the combat round changes.</summary>
        public static void Tick(float dt)
        {
            Player me = Player.m_localPlayer;
            // Leaving the fight resets the round, so a later fight does not compare against a
            // stale number.
            if (!Applies(me)) { Holding = false; s_round = -1; return; }
            Holding = true;
            // Pushing expiry forward by the frame time cancels the real time that passed, so
            // timers stand still.
            if (dt > 0f) { Shift(me, dt); HeldSeconds += dt; }
            if (FefCombat.Phase == 2 && !FefCombat.IAmCombatant)
            {
                // Only an increase advances, and by one round however far the counter jumped.
                if (s_round >= 0 && FefCombat.Round > s_round) { AdvanceRound(me); }
                s_round = FefCombat.Round;
            }
            else { s_round = FefCombat.Round; }       // combatants advance in OwnTurnStarts
        }

        /// <summary>Start of the local player's own turn: advances one round, once per turn id.</summary>
        public static void OwnTurnStarts(Player me, int turnId)
        {
            // A repeated call for the same turn id does not advance twice.
            if (turnId == s_ownTurn || !Applies(me)) { return; }
            s_ownTurn = turnId;
            AdvanceRound(me);
        }

        /// <summary>Advances every running timer by one round; timers with half a second or less left end.</summary>
        public static int AdvanceRound(Player me)
        {
            // Counted even when no timer was running to shift.
            RoundsPassed++;
            return Shift(me, -RoundSeconds, 0.5f);
        }

        // per-shift cache of the player's components
        static readonly Dictionary<Type, Component> s_comp = new Dictionary<Type, Component>();
    }
}
