using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    // Eitr Casting: instead of spell slots, a character may cast from a pool of Eitr
    // (20 + 5 x casting modifier + 5 x caster level) that regenerates after a pause in casting.
    // Each spell level has an Eitr cost; a 6th-level casting is once per long rest, and 7th and above once each.
    //
    // The server's House Rules may force Slots or Eitr; otherwise the player picks, and a change made
    // between rests takes effect at the next long rest.
    public static class FefEitrCasting
    {
        public static ConfigEntry<float> CostScale, RegenDelay;
        // Flexible Casting at the PHB rate instead of the lossless one.
        public static ConfigEntry<bool> SorceryPointsRaw;

        /// <summary>
        /// Indexed by spell level, 0 to 9; the 0 entry is never read, because Cost returns 0 for
        /// level 0 or below.
        /// </summary>
        private static readonly int[] s_costs = { 0, 10, 15, 25, 30, 35, 45, 55, 65, 80 };
        public static ConfigEntry<float> RegenPerSecond;

        /// <summary>
        /// Only a successful spend writes it, to null; the failure paths here leave it as it was.
        /// </summary>
        public static string LastWhy;        // why the last spend failed; cleared on success

        // The path the player chose ('eitr' or 'slots'), stored as a custom data string; slots when nothing picked.
        public const string ModeKey = "fef_spellmode";
        // A path chosen to take effect at the next long rest.
        public const string NextKey = "fef_spellmode_next";

        // The Eitr value carried between sessions in custom data.
        public const string ValueKey = "fef_eitr";

        // Set by tests to act as though alt were held.
        public static bool TestAltHeld;

        public static void Init(ConfigFile cfg)
        {
            SorceryPointsRaw = cfg.Bind("2 House Rules", "SorceryPointsRaw", false,
                FairyRacePlugin.AdminOnly("Eitr Casting, Flexible Casting: off, a 1st-level casting (10 Eitr) becomes 2 sorcery points "
                    + "and 2 points become 10 Eitr (lossless). On, the PHB rate: the casting gives 1 point (a slot gives points equal "
                    + "to its level), so turning Eitr into points and back loses some."));
            CostScale = cfg.Bind("2 House Rules", "EitrCostScale", 1f,
                FairyRacePlugin.AdminOnly("Eitr Casting: multiplies what a spell costs (1st 10, 2nd 15, 3rd 25, 4th 30, 5th 35, 6th 45).",
                    new AcceptableValueRange<float>(0.25f, 3f)));
            RegenDelay = cfg.Bind("2 House Rules", "EitrRegenDelay", 10f,
                FairyRacePlugin.AdminOnly("Eitr Casting: seconds without casting before Eitr starts to come back.",
                    new AcceptableValueRange<float>(0f, 120f)));
            RegenPerSecond = cfg.Bind("2 House Rules", "EitrRegenPerSecond", 0.5f,
                FairyRacePlugin.AdminOnly("Eitr Casting: Eitr regained per second after that (0 = only rests bring it back).",
                    new AcceptableValueRange<float>(0f, 10f)));
        }

        // The path the House Rules force (Slots or Eitr), or null when it is the player's choice.
        public static string Forced
        {
            get
            {
                // When the House Rules setting is unbound it acts as the player's choice; the
                // match ignores case, and any other value means no forced path.
                var raw = FifthEd.SpellSystem == null ? "PlayerChoice" : FifthEd.SpellSystem.Value;
                if (string.Equals(raw, "Slots", StringComparison.OrdinalIgnoreCase)) return "Slots";
                if (string.Equals(raw, "Eitr", StringComparison.OrdinalIgnoreCase)) return "Eitr";
                return null;
            }
        }

        public static bool Picked(Player p) => p != null && CD.Get(p, ModeKey, "slots") == "eitr";
        public static string Pending(Player p) => p == null ? null : CD.Get(p, NextKey, null);
        public static bool Uses(Player p)
        {
            if (p == null) return false;
            var rule = Forced;
            return rule != null ? rule == "Eitr" : Picked(p);
        }
        public static void SetNow(Player p, bool eitr)
        {
            if (p == null) return;
            CD.Set(p, ModeKey, eitr ? "eitr" : "slots");
            CD.Set(p, NextKey, null);
            if (eitr) Fill(p);
        }
        public static void SetNext(Player p, bool eitr)
        {
            if (p == null) return;
            // Picking the path already in use clears the pending change rather than queueing a
            // no-op.
            CD.Set(p, NextKey, eitr == Picked(p) ? null : eitr ? "eitr" : "slots");
        }
        internal static void OnLongRest(Player p, FifthEd.State st)
        {
            // The pending switch is applied before the pool is refilled, so a new Eitr caster
            // starts the rest full.
            var pend = Pending(p);
            if (pend != null)
            {
                CD.Set(p, ModeKey, pend);
                CD.Set(p, NextKey, null);
                p.Message(MessageHud.MessageType.TopLeft, FefLoc.L(pend == "eitr"
                    ? "You now cast with Eitr." : "You now cast with spell slots."));
            }
            st.Eitr6Used = false; // a new long rest, a new 6th-level casting
            if (Uses(p)) Fill(p); // the pool comes back full
        }

        // Casting level: full casters their level, Rangers and Paladins half, Runesmiths half rounded up,
        // Spellblade Fighters and Spellthief Rogues a third; capped at twenty.
        public static int CasterLevel(Player p)
        {
            if (p == null) return 0;
            var lvl = PlayerLevel.Level(p);
            int main = Weighted(PlayerClass.Get(p), Subclass.Get(p), lvl);
            // A second class at 4th level or higher is also weighed, as though taken three levels later; the higher figure counts.
            string multi = FairyMulticlass.Get(p);
            // A second class is weighed only when it differs from the main class. At level 10 a
            // Wizard second class counts as 7, against 5 for a Paladin main class.
            if (!string.IsNullOrEmpty(multi) && multi != PlayerClass.Get(p) && lvl >= 4)
                main = Mathf.Max(main, Weighted(multi, null, lvl - 3));
            // Capped at 20 even when the main class goes past it.
            return Mathf.Clamp(main, 0, 20);
        }

        private static int Weighted(string cls, string sub, int level)
        {
            if (level < 1 || cls == null) return 0;
            switch (cls)
            {
                case "Bard": case "Cleric": case "Wizard": case "Druid": case "Sorcerer": return level;
                case "Ranger": case "Paladin": return level / 2;
                // Rounds up: level 5 gives 3, where a Ranger or Paladin gets 2.
                case "Runesmith": return (level + 1) / 2;
                case "Fighter": return sub == "Spellblade" ? level / 3 : 0;
                case "Rogue": return sub == "Spellthief" ? level / 3 : 0;
                default: return 0;
            }
        }

        // Eitr the character CAN have (20 + 5 x casting modifier + 5 x caster level, floor five), if they cast at all.
        public static float PoolMax(Player p)
        {
            int cl = CasterLevel(p);
            if (cl <= 0) return 0f;
            // With a -1 modifier at caster level 1 this gives 20 - 5 + 5 = 20; the floor of 5
            // applies only for very low modifiers.
            return Mathf.Max(5f, 20f + 5f * FifthEd.Mod(p, FifthEd.CastingAbility(p)) + 5f * cl);
        }

        public static int MaxLevel(Player p)
        {
            int[] m = FifthEd.MaxSlots(p);
            // Index 0 is skipped; the result is the highest level with any slot, or 0 when there
            // are none.
            for (int i = 9; i >= 1; i--) if (m[i] > 0) return i;
            return 0;
        }

        public static int Cost(int level)
        {
            if (level <= 0) return 0;
            float scale = CostScale != null ? CostScale.Value : 1f;
            // Levels above 9 cost as 9th. At scale 0.25, 1st level gives 2.5, which rounds to 2;
            // the result is never below 1.
            return Mathf.Max(1, Mathf.RoundToInt(s_costs[Mathf.Clamp(level, 1, s_costs.Length - 1)] * scale));
        }

        // Current Eitr - the game's own value.
        public static float Current(Player p) => p != null ? p.GetEitr() : 0f;

        public static void Fill(Player p)
        {
            if (p == null) return;
            p.m_eitr = p.GetMaxEitr();
            Remember(p, true);
        }

        public static void Add(Player p, float v)
        {
            if (p == null || v <= 0f) return;
            p.m_eitr = Mathf.Min(p.GetMaxEitr(), p.m_eitr + v);
            Remember(p, true);
        }

        // Spends the Eitr for a casting of this level and returns true, or returns false with why.
        public static bool TrySpend(Player p, int level, out string why)
        {
            why = null;
            // Cantrips and a null player spend nothing and always succeed.
            if (p == null || level < 1) return true;
            int cap = MaxLevel(p);
            if (level > cap)
            {
                why = cap == 0 ? "You can't cast leveled spells with Eitr yet."
                               : "You can cast spells of up to " + FifthEd.Ordinal(cap) + " level.";
                return false;
            }
            var st = FifthEd.GetState(p);
            if ((level == 6 && st.Eitr6Used) || (level >= 7 && st.Once.Contains("eitr" + level)))
            {
                why = "You've cast your " + FifthEd.Ordinal(level) + "-level spell for this long rest.";
                return false;
            }
            int c = Cost(level);
            // The 0.01 slack lets a pool that sits a hair under the cost, from regen rounding,
            // still pay for it.
            if (p.GetEitr() + 0.01f < c)
            {
                why = "Not enough Eitr: a " + FifthEd.Ordinal(level) + "-level casting costs " + c
                      + " (you have " + Mathf.FloorToInt(p.GetEitr()) + ").";
                return false;
            }
            p.m_eitr = Mathf.Max(0f, p.m_eitr - c); // 6th and 7th+ are also marked as used for this long rest
            // Starts the regen pause that Tick compares against RegenDelay.
            s_lastSpend[p] = Time.time;
            if (level == 6) { st.Eitr6Used = true; FifthEd.Save(p, st); }
            if (level >= 7) { st.Once.Add("eitr" + level); FifthEd.Save(p, st); }
            Remember(p, true);
            LastWhy = null;
            return true;
        }

        /// <summary>
        /// With no spend recorded it returns a large value, so regeneration is not held back.
        /// </summary>
        public static float SinceSpend(Player p) => p != null && s_lastSpend.TryGetValue(p, out float t) ? Time.time - t : 9999f;

        // Which level the next cast of a key uses: its lowest by default, or the level last stepped to (up to the character's best).
        public static int ChosenLevel(Player p, FairyAbility a)
        {
            int low = SpellAccess.SpellLevel(a);
            if (low <= 0) return 0;
            // A stored level above what the character can now reach is clamped down, never below
            // the spell's own level.
            int cap = Mathf.Max(low, MaxLevel(p));
            return s_upcast.TryGetValue(a, out int l) ? Mathf.Clamp(l, low, cap) : low;
        }

        public static int StepLevel(Player p, FairyAbility a)
        {
            int low = SpellAccess.SpellLevel(a);
            if (low <= 0) return 0;
            // When the best level is below the spell's own level, the cap equals low and the step
            // always wraps back to low.
            int cap = Mathf.Max(low, Mathf.Min(MaxLevel(p), 5)); // stepping goes no higher than 5th
            int n = ChosenLevel(p, a) + 1;
            if (n > cap) n = low; // past the best, wraps back to the lowest
            // The lowest level is the default, so it is removed rather than stored.
            if (n == low) s_upcast.Remove(a); else s_upcast[a] = n;
            return n;
        }

        // Clears every chosen level.
        public static void ResetUpcast() { s_upcast.Clear(); }

        // While alt (or the test flag) is held, a spell key steps its cast level instead. Returns whether it did.
        internal static bool AltStep(Player p, FairyAbility a)
            => (TestAltHeld || FefKeys.Held(KeyCode.LeftAlt) || FefKeys.Held(KeyCode.RightAlt)) && Step(p, a);

        // Steps a spell key's cast level and tells the player the new level and its cost.
        internal static bool Step(Player p, FairyAbility a)
        {
            // Only the local Eitr caster steps; otherwise the key falls through to a normal cast.
            if (p == null || p != Player.m_localPlayer || !Uses(p)) return false;
            if (SpellAccess.SpellLevel(a) <= 0) return false;
            int lvl = StepLevel(p, a);
            var def = Array.Find(FairySpellDefs.All, d => d.Id == a);
            string name = def != null && Localization.instance != null ? Localization.instance.Localize(def.DisplayNameToken) : a.ToString();
            p.Message(MessageHud.MessageType.TopLeft, FefLoc.L(name + ": cast at " + FifthEd.Ordinal(lvl) + " level (" + Cost(lvl) + " Eitr)"));
            return true;
        }

        public static string Summary(Player p)
        {
            if (p == null) return "";
            string s = "Eitr " + Mathf.FloorToInt(p.GetEitr()) + "/" + Mathf.FloorToInt(p.GetMaxEitr());
            if (MaxLevel(p) >= 6)
            {
                var st = FifthEd.GetState(p);
                s += st.Eitr6Used ? "   6th used" : "   6th ready";
            }
            return s;
        }

        public static string Breakdown(Player p)
        {
            int mod = FifthEd.Mod(p, FifthEd.CastingAbility(p));
            int cl = CasterLevel(p);
            // Whatever the game's maximum holds beyond the pool comes from food and gear; under 1
            // point it is not shown.
            float extra = Mathf.Max(0f, p.GetMaxEitr() - PoolMax(p));
            return "Eitr " + Mathf.FloorToInt(p.GetEitr()) + "/" + Mathf.FloorToInt(p.GetMaxEitr())
                   + " (20 + 5 x " + FifthEd.Signed(mod) + " " + FifthEd.AbilNames[(int)FifthEd.CastingAbility(p)]
                   + " + 5 x caster level " + cl + (extra >= 1f ? ", +" + Mathf.RoundToInt(extra) + " food and gear" : "")
                   + "). Costs: 1st " + Cost(1) + ", 2nd " + Cost(2) + ", 3rd " + Cost(3) + ", 4th " + Cost(4)
                   + ", 5th " + Cost(5) + ", 6th " + Cost(6) + " (once per long rest); up to "
                   + FifthEd.Ordinal(Mathf.Max(1, MaxLevel(p))) + " level.";
        }

        // Stores the current Eitr in custom data so a relog keeps it; changes under 2 are skipped unless forced.
        internal static void Remember(Player p, bool force = false)
        {
            if (p == null || p.m_customData == null) return;
            int v = Mathf.RoundToInt(p.m_eitr);
            // Small regen changes are not written every frame; only changes of 2 or more, or
            // forced ones, are stored.
            if (!force && s_saved.TryGetValue(p, out int last) && Mathf.Abs(last - v) < 2) return;
            s_saved[p] = v;
            p.m_customData[ValueKey] = v.ToString(CultureInfo.InvariantCulture);
        }

        internal static void Tick(Player p, float dt)
        {
            if (!Uses(p) || PoolMax(p) <= 0f) return;
            if (!s_restored.Contains(p))
            {
                // Restoring before the pool is part of the maximum would clamp the saved value to
                // the food-only cap and lose it.
                if (p.GetMaxEitr() < PoolMax(p) - 0.5f) return; // still on the game's food-only budget: wait for the pool
                s_restored.Add(p);
                if (p.m_customData != null && p.m_customData.TryGetValue(ValueKey, out string s)
                    && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int saved))
                    p.m_eitr = Mathf.Clamp(saved, 0f, p.GetMaxEitr());
                else
                    p.m_eitr = p.GetMaxEitr(); // no record of this pool: begin at full
                Remember(p, true);
            }
            // Held at 1 every tick so the game's timer never runs out; this pool's own regen takes
            // its place.
            p.m_eitrRegenTimer = 1f; // keeps the game's own regeneration from running
            float rate = RegenPerSecond != null ? RegenPerSecond.Value : 0.5f;
            float delay = RegenDelay != null ? RegenDelay.Value : 10f;
            if (rate > 0f && SinceSpend(p) >= delay && p.m_eitr < p.GetMaxEitr())
                p.m_eitr = Mathf.Min(p.GetMaxEitr(), p.m_eitr + rate * dt);
            // Not forced, so ordinary regen writes only every 2 points.
            Remember(p);
        }

        public static void ResetForTest(Player p) { s_restored.Remove(p); s_lastSpend.Remove(p); s_upcast.Clear(); TestAltHeld = false; }
        public static void MarkSpentForTest(Player p, float secondsAgo) => s_lastSpend[p] = Time.time - secondsAgo;

        private static readonly Dictionary<Player, float> s_lastSpend = new Dictionary<Player, float>();
        private static readonly Dictionary<FairyAbility, int> s_upcast = new Dictionary<FairyAbility, int>();
        private static readonly Dictionary<Player, int> s_saved = new Dictionary<Player, int>();
        private static readonly HashSet<Player> s_restored = new HashSet<Player>();
    }

    // The pool is added to the food Eitr, so the game's maximum Eitr counts it.
    [HarmonyPatch(typeof(Player), nameof(Player.GetTotalFoodValue))]
    public static class FefEitrCasting_Pool_Patch
    {
        /// <summary>
        /// Spellslot users get no pool; the maximum then holds food Eitr only.
        /// </summary>
        private static void Postfix(Player __instance, ref float eitr) { if (FefEitrCasting.Uses(__instance)) eitr += FefEitrCasting.PoolMax(__instance); }
    }

    // Ticks the pool for the local player.
    [HarmonyPatch(typeof(Player), nameof(Player.UpdateStats), new Type[] { typeof(float) })]
    public static class FefEitrCasting_Regen_Patch
    {
        private static void Prefix(Player __instance, float dt)
        {
            // Only the local player ticks, because the pool state and last-spend time are per
            // client.
            if (__instance != Player.m_localPlayer) return;
            try { FefEitrCasting.Tick(__instance, dt); }
            catch (Exception e) { Jotunn.Logger.LogWarning("Eitr Casting tick: " + e.Message); }
        }
    }
}
