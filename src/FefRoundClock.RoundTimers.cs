using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace FairyRace
{
    /// <summary>
    /// Durations in a turn-based fight are rounds, not seconds. While a fight applies to the local player,
    /// every timer of his is held in place against real time and moves on by one round (6 s) at the start
    /// of each of his turns, or at each new round when he is not a combatant.
    /// Off in free roam.
    /// </summary>
    public static class FefRoundClock
    {
        public const float RoundSeconds = 6f;

        public static ConfigEntry<bool> Enabled;

        public static void Init(ConfigFile cfg)
        {
            Enabled = cfg.Bind("2 Turn-based",
                "RoundTimers", true,
                FairyRacePlugin.AdminOnly("During a turn-based fight your spell durations, concentration" +
                " and ability cooldowns count in rounds (6 s at the start of each of your turns) instead" +
                " of real seconds."));
        }

        /// <summary>Owner and field name of every timer found.</summary>
        public static IEnumerable<string> FieldNames
        {
            get
            {
                Build();
                return s_slots.Select(s => s.Owner.Name + "." + s.F.Name);
            }
        }

        /// <summary>
        /// Every float field and float-valued Dictionary that is one of this mod's timers —
        /// named *Until/ExpiresAt/ReadyAt/NextTick or listed in s_extra. Found once.
        /// </summary>
        private static List<Slot> s_slots;

        private class Slot
        {
            public Type Owner;
            public FieldInfo F;
            public bool Dict;
        }

        static readonly Regex s_name = new Regex(@"(Until|ExpiresAt|ReadyAt|NextTick)$", RegexOptions.IgnoreCase);

        // Matches the name pattern but is not a timer.
        static readonly HashSet<string> s_skip = new HashSet<string> { "_hudKnownUntil" };
        // Timers whose names do not match the pattern.
        static readonly HashSet<string> s_extra = new HashSet<string> { "_huntersMarks", "s_conc" };

        // Components on the player object...
        static readonly Type[] s_onPlayer = new[]
        {
            typeof(FairyTraits), typeof(FairyClassState), typeof(FairyRaceAbilityState),
            typeof(FairyFeatState), typeof(FairySubclassState),
        };
        // ...and static state.
        static readonly Type[] s_statics = new[]
        {
            typeof(FefClassFeatures), typeof(FefBuffs), typeof(FefSpellData), typeof(FefRaceTraits),
        };

        static readonly Dictionary<Type, Component> s_comp = new Dictionary<Type, Component>();

        static void Build()
        {
            // The fields are found by reflection only once and reused for every shift after that.
            if (s_slots != null) return;
            s_slots = new List<Slot>();

            foreach (Type t in s_onPlayer)
                foreach (FieldInfo f in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance |
                    BindingFlags.Public | BindingFlags.NonPublic))
                    Consider(t, f);
            foreach (Type t in s_statics)
                foreach (FieldInfo f in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Static |
                    BindingFlags.Public | BindingFlags.NonPublic))
                    Consider(t, f);

            Logger.LogInfo("fef round clock: " + s_slots.Count + " timers (" +
                string.Join(", ", s_slots.Select(s => s.Owner.Name + "." + s.F.Name)) + ")");
        }

        static void Consider(Type owner, FieldInfo f)
        {
            if (f.IsLiteral) return;
            // A readonly float cannot be held in place, but a readonly dictionary can still have
            // its entries changed in place, so it is kept.
            if (f.IsInitOnly && !IsFloatDict(f.FieldType)) return;
            if (!s_name.IsMatch(f.Name) && !s_extra.Contains(f.Name)) return;
            // Checked after the name match, because these names do match the pattern but are not
            // timers.
            if (s_skip.Contains(f.Name)) return;

            // Only float fields and dictionaries with float values are kept; any other field type
            // that matches a name is ignored.
            if (f.FieldType == typeof(float))
                s_slots.Add(new Slot { Owner = owner, F = f });
            else if (IsFloatDict(f.FieldType))
                s_slots.Add(new Slot { Owner = owner, F = f, Dict = true });
        }

        static bool IsFloatDict(Type t)
        {
            return t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Dictionary<,>)
                && t.GetGenericArguments()[1] == typeof(float);
        }

        /// <summary>Moves every live timer of the local player by delta seconds (later when positive,
        /// sooner when negative). A timer whose remainder falls to expireBelow or below is set just
        /// before now, so its owner reads it as spent. Returns the number of timers moved.</summary>
        public static int Shift(Player p, float delta, float expireBelow = 0f)
        {
            // Only the local player's state is touched, and a zero shift is a no-op.
            if (p == null || p != Player.m_localPlayer || delta == 0f) return 0;
            Build();
            float now = Time.time;
            int n = 0;
            // Components are looked up again on each shift, so a replaced or removed component is
            // never reused from an earlier call.
            s_comp.Clear();

            foreach (Slot s in s_slots)
            {
                object owner = null;
                if (!s.F.IsStatic)
                {
                    Component c;
                    if (!s_comp.TryGetValue(s.Owner, out c))
                        s_comp[s.Owner] = c = p.GetComponent(s.Owner);
                    // A player without this component has no such timers to move.
                    if (c == null) continue;
                    owner = c;
                }
                try
                {
                    if (!s.Dict)
                    {
                        float v = (float)s.F.GetValue(owner);
                        // A timer already spent is left alone. Moving it later would bring it back
                        // to life, and moving it sooner changes nothing.
                        if (v <= now) continue;
                        s.F.SetValue(owner, Moved(v, now, delta, expireBelow));
                        n++;
                    }
                    else
                    {
                        IDictionary d = s.F.GetValue(owner) as IDictionary;
                        if (d == null || d.Count == 0) continue;
                        // The keys are copied first, because writing d[key] while enumerating
                        // d.Keys would throw.
                        foreach (object key in d.Keys.Cast<object>().ToList())
                        {
                            float v = (float)d[key];
                            if (v <= now) continue;
                            d[key] = Moved(v, now, delta, expireBelow);
                            n++;
                        }
                    }
                }
                catch (Exception ex) { Logger.LogWarning("fef round clock: " + s.Owner.Name + "." + s.F.Name + ": " + ex.Message); }
            }
            return n;
        }

        /// <summary>The new deadline of one timer after a shift.</summary>
        static float Moved(float v, float now, float delta, float expireBelow)
        {
            float left = RemainingAfter(v - now, delta, expireBelow);
            // A spent timer is set a little before now, so an owner that checks "deadline >
            // Time.time" reads it as over.
            return left <= 0f ? now - 0.01f : now + left;
        }

        /// <summary>A timer's remainder after a shift; 0 once it falls to the clamp or below.</summary>
        public static float RemainingAfter(float left, float delta, float expireBelow = 0f)
        {
            float n = left + delta;
            // A negative clamp counts as 0. Example: 6.3 s left, delta -6, clamp 0.5 gives 0.3,
            // which is at or below 0.5, so the timer ends.
            return n <= Mathf.Max(0f, expireBelow) ? 0f : n;
        }

        /// <summary>Rounds left for a remainder in seconds: rounded up, 0 when spent.</summary>
        public static int Rounds(float seconds)
        {
            // The 0.001 keeps float error on whole rounds from adding an extra round, and the Max
            // keeps any positive remainder at one round or more. Example: 12 s gives 2 rounds,
            // 12.5 s gives 3, and 0.003 s gives 1.
            return seconds > 0f ? Mathf.Max(1, Mathf.CeilToInt(seconds / RoundSeconds - 0.001f)) : 0;
        }

        /// <summary>Whether round timers apply to this player now: enabled, in an active fight that is
        /// not free roam, alive, not left out by the DM, and inside the fight area.</summary>
        public static bool Applies(Player me)
        {
            // A null Enabled, before Init has run, is treated as on.
            if (me == null || (Enabled != null && !Enabled.Value)) return false;
            if (!FefCombat.Active || FefCombat.FreeRoam || me.IsDead()) return false;
            if (FefCombat.DmOut.Contains(me.GetPlayerName())) return false;
            return FefCombat.InFight(me.transform.position);
        }

        public static bool Holding;
        public static int RoundsPassed;
        public static float HeldSeconds;

        /// <summary>Runs every frame. While the round clock applies, every timer is held in place
        /// against real time; a player who is not a combatant moves on one round with each new round
        /// of the fight.</summary>
        public static void Tick(float dt)
        {
            Player p = Player.m_localPlayer;
            // Resetting s_round to -1 means the first round seen after the clock starts to apply
            // only records that round and does not advance.
            if (!Applies(p)) { Holding = false; s_round = -1; return; }
            Holding = true;

            // Hold every timer still for the time that has passed.
            if (dt > 0f) { Shift(p, dt, 0f); HeldSeconds += dt; }

            if (FefCombat.Phase == 2 && !FefCombat.IAmCombatant)
            {
                // Only a non-combatant advances here, once per new round. Combatants advance in
                // OwnTurnStarts, so the two paths never both move the same round.
                if (s_round >= 0 && FefCombat.Round > s_round) AdvanceRound(p);
                s_round = FefCombat.Round;
                return;
            }
            s_round = FefCombat.Round;
        }

        static int s_round = -1;
        static int s_ownTurn = -1;

        /// <summary>Moves the timers on one round at the start of each of the player's own turns,
        /// once per turn id.</summary>
        public static void OwnTurnStarts(Player me, int turnId)
        {
            // The same turn id may be reported more than once; remembering it keeps a turn to a
            // single round.
            if (turnId == s_ownTurn || !Applies(me)) return;
            s_ownTurn = turnId;
            AdvanceRound(me);
        }

        /// <summary>Moves every timer one round sooner; a remainder of half a second or less ends.</summary>
        public static int AdvanceRound(Player me)
        {
            RoundsPassed++;
            return Shift(me, -RoundSeconds, 0.5f);
        }
    }

    /// <summary>Drives FefRoundClock.Tick every frame.</summary>
    [DefaultExecutionOrder(-1000)]
    public class FefRoundClockRunner : MonoBehaviour
    {
        static FefRoundClockRunner s_inst;

        public static void Ensure()
        {
            if (s_inst != null) return;
            var go = new GameObject("FEF_RoundClock");
            // Kept across scene loads so the clock keeps running.
            DontDestroyOnLoad(go);
            s_inst = go.AddComponent<FefRoundClockRunner>();
        }

        void Update()
        {
            // An exception is logged here so it does not escape Update.
            try { FefRoundClock.Tick(Time.deltaTime); }
            catch (Exception ex) { Logger.LogWarning("fef round clock: " + ex.Message); }
        }
    }
}
