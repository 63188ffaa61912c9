using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    // Ritual casting: Bards, Clerics, Druids and Wizards can cast ritual
    // spells without a spell slot by performing a timed, interruptible ritual.
    // Hold Shift when casting to use a slot instead.
    public static class FefRitual
    {
        // How long a ritual takes. Bound from Init() so it shares the mod's
        // config file.
        public static ConfigEntry<float> Seconds;

        // Spells that can always be done as a ritual, and the classes that may
        // do rituals.
        public static readonly HashSet<FairyAbility> Spells = new HashSet<FairyAbility> { FairyAbility.FindFamiliar, FairyAbility.SpeakWithAnimals };
        private static readonly HashSet<string> RitualClasses = new HashSet<string> { "Bard", "Cleric", "Druid", "Wizard" };

        public static void Init(ConfigFile cfg)
        {
            Seconds = cfg.Bind<float>("2 House Rules", "RitualSeconds", 10f, FairyRacePlugin.AdminOnly("How long a ritual takes. Bards, Clerics, Druids and Wizards can cast ritual spells (Find Familiar, Speak with Animals) this way without a spell slot. Hold Shift when casting to use a slot instead."));
        }

        // Whether this spell can be done as a ritual at all (special rituals
        // AND any ritual-tagged catalogue spell).
        public static bool IsRitual(FairyAbility a) { return Spells.Contains(a) || FefSpellData.IsRitual(a); }

        // Whether this player may do rituals: a Bard/Cleric/Druid/Wizard by
        // class, Ritekeeper, a multiclassed one, or the Tome pact.
        public static bool CanRitual(Player p)
        {
            if (p == null) return false;
            string c = PlayerClass.Get(p);
            if (c != null && RitualClasses.Contains(c)) return true;
            if (FeatsExtra.Has(p, FairyFeat.Ritekeeper)) return true;
            if (FefClassFeatures.Pact(p) == "Tome") return true;
            string mc = FairyMulticlass.Get(p);
            return mc != null && RitualClasses.Contains(mc);
        }

        // True while we re-cast after a completed ritual, so the UseEitr and
        // Finish gates let that call through instead of blocking it.
        public static bool Completing { get; private set; }

        /// <summary>
        /// All ritual state is static, so only one ritual runs at a time, for the local player
        /// only.
        /// </summary>
        private static FairyAbility? s_active;            // the ritual in progress
        private static FairyTraits s_traits;
        private static float s_start, s_end;

        // Where and at what HP it began - the ritual breaks if you move or get hit.
        private static Vector3 s_pos;
        private static float s_health;

        public static bool Active { get { return s_active.HasValue; } }
        public static FairyAbility? Current { get { return s_active; } }

        // Called from the cast entry point. Returns true if the cast was
        // absorbed - starting the ritual, or one of the same spell already
        // under way.
        public static bool TryTakeOver(Player p, FairyTraits t, FairyAbility a)
        {
            // Returning false means the normal cast path runs.
            if (p == null || p != Player.m_localPlayer) return false;

            if (s_active.HasValue)
            {
                if (s_active.Value == a) { p.Message(MessageHud.MessageType.Center, FefLoc.L("You're already performing that ritual.")); return true; }
                // Casting a different spell mid-ritual cancels the ritual and lets that cast
                // proceed normally.
                Cancel("You break off the ritual.");
                return false;
            }

            if (!IsRitual(a) || !CanRitual(p))
                return false;

            // Holding Shift means "use a slot, properly, spell attack and all".
            if (FefKeys.Held(KeyCode.LeftShift) || FefKeys.Held(KeyCode.RightShift)) return false;

            Begin(p, t, a);
            return true;
        }

        private static void Begin(Player p, FairyTraits t, FairyAbility a)
        {
            s_active = a;
            s_traits = t;
            s_start = Time.time;
            // Lasts at least 1 second whatever the config says, and defaults to 10 seconds before
            // Init has run.
            s_end = Time.time + Mathf.Max(1f, Seconds != null ? Seconds.Value : 10f);
            s_pos = p.transform.position;
            s_health = p.GetHealth();

            // Get to your knees and stay there.
            try { p.StartEmote("kneel", true); } catch { }

            p.Message(MessageHud.MessageType.Center, FefLoc.L("You begin the ritual of " + SpellName(a) + " (no spell slot). Stay still..."));
        }

        public static void Cancel(string why)
        {
            if (!s_active.HasValue) return;
            s_active = null;
            s_traits = null;
            Player p = Player.m_localPlayer;
            if (p != null && !string.IsNullOrEmpty(why))
                p.Message(MessageHud.MessageType.Center, FefLoc.L(why));
        }

        // Completes the ritual in progress right away.
        public static void DebugFinishNow()
        {
            // Sets the end time in the past so the Tick below completes the ritual, provided none
            // of the break checks fire first.
            if (s_active.HasValue) s_end = 0f;
            Tick();
        }

        public static void Tick()
        {
            if (!s_active.HasValue) return;
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead() || s_traits == null || FifthEdDowned.IsDowned(p)) { Cancel(null); return; }

            // Moving more than 1.5 units breaks the ritual.
            if (Vector3.Distance(p.transform.position, s_pos) > 1.5f)
            { Cancel("You moved - the ritual is broken."); return; }
            // The 0.5 HP margin ignores tiny drops. Healing raises the baseline (see below), so
            // later damage is measured from the highest HP reached.
            if (p.GetHealth() < s_health - 0.5f)
            { Cancel("You were hurt - the ritual is broken."); return; }
            if (p.InAttack())
            { Cancel("You broke off the ritual to attack."); return; }

            s_health = Mathf.Max(s_health, p.GetHealth());

            if (Time.time < s_end) return;

            FairyAbility a = s_active.Value;
            FairyTraits t = s_traits;
            // State is cleared before the re-cast, so a TryTakeOver reached from inside
            // CastAbilityDirect sees no active ritual.
            s_active = null;
            s_traits = null;

            Completing = true;
            // The finally always resets Completing, even if the cast throws.
            try { t.CastAbilityDirect(a); }
            finally { Completing = false; }

            FairyJournal.Log(p, "Performed the ritual of " + SpellName(a));
        }

        public static float Progress
        {
            // Fraction complete.
            get
            {
                if (!s_active.HasValue) return 0f;
                // The 0.01 floor guards against dividing by zero. Ten seconds in, at 4 seconds
                // elapsed, gives 0.4.
                return Mathf.Clamp01((Time.time - s_start) / Mathf.Max(0.01f, s_end - s_start));
            }
        }
        public static float Remaining
        {
            get { return s_active.HasValue ? Mathf.Max(0f, s_end - Time.time) : 0f; }
        }

        public static string SpellName(FairyAbility a)
        {
            foreach (FairySpellDef d in FairySpellDefs.All)
                if (d.Id == a) return Localization.instance.Localize(d.DisplayNameToken);
            return a.ToString();
        }
    }
}
