/*
 * Declares fourteen new subclasses and the spells they grant, and implements their combat,
 * movement and stealth effects. The once-per-rest checks keep their timers and the Portent counter
 * in static fields. Those fields are shared by every player in the process and reset only when the
 * process restarts. Three Harmony patches feed in: one passes the local player's outgoing hits to
 * AttackerHit, one adds speed bonuses, and one scales stealth. VictimHit and the
 * Try/Defense/Negate checks are public entry points for damage taken and rolls.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    public static class FefSubclasses120
    {
        /// <summary>
        /// Entries are matched by their first string, e.g. "BattleDomain", against what
        /// Subclass.Get and Is return in the mechanics below.
        /// </summary>
        public static readonly SubclassDef[] New = new SubclassDef[]
        {
            new SubclassDef("LoreDomain", "Cleric", "Lore Domain", "Blessings of Knowledge: expertise in Arcana and History. Domain spells: Command, Identify-like Detect Magic, Suggestion, Counterspell (5)."),
            new SubclassDef("WildDomain", "Cleric", "Wild Domain", "Acolyte of Nature: the Druidcraft cantrip. Dampen Elements: you take 30% less fire, frost and lightning damage. Domain spells: Entangle, Barkskin, Plant Growth (5)."),
            new SubclassDef("GuileDomain", "Cleric", "Guile Domain", "Blessing of the Trickster: much harder to spot while sneaking. Invoke Duplicity: +20% damage against creatures that aren't targeting you. Domain spells: Mirror Image, Pass without Trace, Blink (5)."),
            new SubclassDef("BattleDomain", "Cleric", "Battle Domain", "War Priest: weapon hits deal 10% more damage. Guided Strike: once per short rest a missed attack roll gets +10. Domain spells: Divine Favor, Shield of Faith, Magic Weapon (3), Spiritual Weapon (3)."),
            new SubclassDef("Elements", "Monk", "Way of the Elements", "Elemental Disciplines: your unarmed hits add fire, frost or lightning damage in turn (scales with level) and knock foes back. Learn Burning Hands (3) and Gust of Wind (6)."),
            new SubclassDef("DeepDreamer", "Warlock", "The Deep Dreamer", "Awakened Mind. Entropic Ward (6): once per short rest a creature's attack against you has disadvantage, and your next hit on it has advantage. Expanded spells: Hideous Laughter, Suggestion (3), Slow (5)."),
            new SubclassDef("Conjuration", "Wizard", "School of Summoning", "Durable Summons: creatures you conjure have 30% more health and deal 20% more damage. Benign Transposition: a free Misty Step once per long rest."),
            new SubclassDef("Divination", "Wizard", "School of Foresight", "Portent: each day, your first two failed saving throws are rerolled."),
            new SubclassDef("Enchantment", "Wizard", "School of Beguiling", "Hypnotic Gaze: creatures you charm or frighten stay that way 50% longer. Instinctive Charm (6): once per long rest the first attack against you each fight has a WIS save or misses."),
            new SubclassDef("Illusion", "Wizard", "School of Glamours", "Improved Minor Illusion. Illusory Self (10): once per short rest an attack that would hit you misses."),
            new SubclassDef("Necromancy", "Wizard", "School of Grave Arts", "Grim Harvest doubled. Undead Thralls (6): Animate Dead raises two skeletons and they're 30% stronger. Inured to Undeath (10): resistance to necrotic."),
            new SubclassDef("Transmutation", "Wizard", "School of Change", "Minor Alchemy: at a workbench, turn a material into another of the same tier (wood <-> stone, copper <-> tin) - class feature key G. Transmuter's Stone (6): make a stone that gives its carrier darkvision, +10% speed, CON save proficiency or a resistance. Shapechanger (10): Polymorph yourself into a beast, free once per short rest. Master Transmuter (12): use up the stone for a permanent Major Transformation, a Panacea, Restore Life or Restore Youth."),
            new SubclassDef("EagleSpirit", "Barbarian", "Path of the Eagle Spirit", "While raging you move 20% faster and ranged attacks against you have disadvantage."),
            new SubclassDef("WolfSpirit", "Barbarian", "Path of the Wolf Spirit", "While raging, you have advantage on melee attacks whenever an ally is within 5 m of you.")
        };

        // Spells each subclass grants, with the level at which they are granted.
        public static readonly (string Id, FairyAbility Ability, int GrantLevel)[] Grants = new (string, FairyAbility, int)[]
        {
            ("LoreDomain", FairyAbility.Command, 1), ("LoreDomain", FairyAbility.DetectMagic, 1), ("LoreDomain", FairyAbility.Suggestion, 3), ("LoreDomain", FairyAbility.Counterspell, 5),
            ("WildDomain", FairyAbility.Druidcraft, 1), ("WildDomain", FairyAbility.Entangle, 1), ("WildDomain", FairyAbility.Barkskin, 3), ("WildDomain", FairyAbility.PlantGrowth, 5),
            ("GuileDomain", FairyAbility.MirrorImage, 3), ("GuileDomain", FairyAbility.PassWithoutTrace, 3), ("GuileDomain", FairyAbility.Blink, 5),
            ("BattleDomain", FairyAbility.DivineFavor, 1), ("BattleDomain", FairyAbility.ShieldOfFaith, 1), ("BattleDomain", FairyAbility.MagicWeapon, 3), ("BattleDomain", FairyAbility.SpiritualWeapon, 3),
            ("Elements", FairyAbility.BurningHands, 3), ("Elements", FairyAbility.GustOfWind, 6),
            ("DeepDreamer", FairyAbility.HideousLaughter, 1), ("DeepDreamer", FairyAbility.Suggestion, 3), ("DeepDreamer", FairyAbility.Slow, 5),
            ("Conjuration", FairyAbility.MistyStep, 2)
        };

        // ----- mechanics -----
        // Once-per-rest features are gated on real-time timers: 300 s for a short rest, 1800 s for a long rest.

        public static bool Is(Player p, string id) { return Subclass.Is(p, id); }

        /// <summary>
        /// Starting at -1000 makes the first use pass the 300 s check at any Time.time, since 0 -
        /// (-1000) = 1000.
        /// </summary>
        private static float s_guidedStrikeAt = -1000f;

        // Guided Strike (Battle Domain, L2+; 1/short rest): a missed attack roll gets +10 if that
        // reaches the target's AC.
        public static bool TryGuidedStrike(Player p, int total, int ac)
        {
            if (!Is(p, "BattleDomain") || PlayerLevel.Level(p) < 2) return false;
            // A total of 8 against AC 17 passes (18 ≥ 17). A total of 6 fails (16 < 17) and leaves
            // the timer untouched, so a miss that +10 can't save never spends the use.
            if (total + 10 < ac) return false;
            bool shortRest = Time.time - s_guidedStrikeAt >= 300f;
            if (!shortRest) return false;
            s_guidedStrikeAt = Time.time;
            FefDiceLog.Add("Guided Strike +10");
            return true;
        }

        /// <summary>
        /// s_portentDay starts at -1, so the first call on any day resets the count to 2.
        /// </summary>
        private static int s_portentDay = -1; private static int s_portentLeft;

        // Portent (School of Foresight; 2/day): reroll each of the first two saves per in-game day.
        public static bool TryPortent(Player p)
        {
            if (!Is(p, "Divination") || EnvMan.instance == null) return false;
            int day = EnvMan.instance.GetDay();
            if (day != s_portentDay) { s_portentDay = day; s_portentLeft = 2; }
            if (s_portentLeft <= 0) return false;
            // Each true result spends one use. The third save on a day returns false until GetDay
            // changes.
            s_portentLeft--;
            return true;
        }

        private static float s_entropicAt = -1000f;

        // Entropic Ward (DeepDreamer; L6; 1/short rest): marks the attacker as distracted and
        // gives the attack disadvantage.
        public static int DefenseAdvantage(Player p, Character attacker)
        {
            // This uses a strict > 300, unlike Guided Strike's ≥. The result is -1 for
            // disadvantage or 0 for none, and each trigger marks the attacker for 6 s.
            if (Is(p, "DeepDreamer") && PlayerLevel.Level(p) >= 6 && Time.time - s_entropicAt > 300f)
            {
                s_entropicAt = Time.time;
                FefVisuals.Mark(attacker, "distracted", 6f);
                return -1;
            }
            return 0;
        }

        private static float s_illusoryAt = -1000f;
        private static float s_charmAt    = -1000f;

        // Negate hit: Illusory Self (Illusion; L10; 1/short rest), and Instinctive Charm
        // (Enchantment; L6; 1/long rest): the attacker makes a WIS save or misses.
        public static bool NegateHit(Player p, Character attacker)
        {
            // Illusory Self is checked first, so for an Illusion wizard the Enchantment branch is
            // never reached.
            if (Is(p, "Illusion") && PlayerLevel.Level(p) >= 10 && Time.time - s_illusoryAt > 300f)
            { s_illusoryAt = Time.time; return true; }
            if (Is(p, "Enchantment") && PlayerLevel.Level(p) >= 6 && Time.time - s_charmAt > 1800f)
            {
                // The long-rest timer is spent before the save, so a successful save still uses up
                // the feature.
                s_charmAt = Time.time;
                // A false save result means the attacker failed, so the hit is negated.
                if (!FefSaves.Creature(attacker, Abil.WIS, FifthEd.SpellSaveDC(p), true, "Instinctive Charm", out _)) return true;
            }
            return false;
        }

        // Hits dealt by the player.
        public static void AttackerHit(Player p, Character target, HitData hit)
        {
            string s = Subclass.Get(p);
            bool weapon = SubclassMechanics.IsWeaponHit(hit);
            // weapon and scale are computed for every subclass, though only Battle Domain and
            // Elements use them.
            float scale = SubclassMechanics.LevelScale(p);
            // Battle Domain returns here, so no later branch can also apply.
            if (s == "BattleDomain") { if (weapon) hit.m_damage.Modify(1.10f); return; }
            if (s == "GuileDomain")
            {
                MonsterAI ai = target?.GetBaseAI() as MonsterAI;
                // The bonus applies when the target's MonsterAI is aimed at anything other than
                // the player, including no target. Targets without MonsterAI get nothing.
                if (ai != null && ai.GetTargetCreature() != p) hit.m_damage.Modify(1.20f);
                return;
            }
            if (s == "Elements")
            {
                if (hit.m_skill != Skills.SkillType.Unarmed) return;
                // Time.time × 2 steps every 0.5 s. At t = 3.2 the pick is 6 % 3 = 0 (fire), at 3.6
                // it is 7 % 3 = 1 (frost), and at 4.1 it is 8 % 3 = 2 (lightning).
                int pick = (int)(Time.time * 2f) % 3;                  // element cycles with time
                if (pick == 0) hit.m_damage.m_fire += 6f * scale;
                else if (pick == 1) hit.m_damage.m_frost += 6f * scale;
                else hit.m_damage.m_lightning += 6f * scale;
                // The push is added only for unarmed hits, since other skills returned above.
                hit.m_pushForce += 30f;
            }
        }

        // Hits taken by the player.
        public static void VictimHit(Player p, HitData hit)
        {
            string s = Subclass.Get(p);
            // A factor of 0.7 cuts each elemental part by 30%. Fire 20 becomes 14.
            if (s == "WildDomain") { hit.m_damage.m_fire *= 0.7f; hit.m_damage.m_frost *= 0.7f; hit.m_damage.m_lightning *= 0.7f; }
            // This halves only the plain m_damage component, and only from level 10.
            if (s == "Necromancy" && PlayerLevel.Level(p) >= 10) hit.m_damage.m_damage *= 0.5f;
            // FefTransmuter.LegacyAlwaysOn decides whether poison is halved.
            if (s == "Transmutation" && FefTransmuter.LegacyAlwaysOn(p)) hit.m_damage.m_poison *= 0.5f;
            FairyClassState fcs = p.GetComponent<FairyClassState>();
            // Ranged hits taken while raging have a 30% chance to be scaled to 60%, so 50 damage
            // becomes 30.
            if (s == "EagleSpirit" && fcs != null && fcs.RageActive && hit.m_ranged && UnityEngine.Random.value < 0.30f) hit.m_damage.Modify(0.6f);
        }
    }

    // Applies the local player's subclass effects to hits they deal.
    [HarmonyPatch(typeof(Character), nameof(Character.Damage), new Type[] { typeof(HitData) })]
    public static class FefSubclasses120_Damage_Patch
    {
        // Only hits the local player deals to others reach AttackerHit. Hits the player takes are
        // not routed here.
        private static void Prefix(Character __instance, HitData hit)
        {
            Player lp = Player.m_localPlayer;
            if (lp == null || hit == null) return;
            try
            {
                // Exceptions are logged and swallowed, so the hit continues with whatever changes
                // were already applied.
                if (hit.GetAttacker() == lp && __instance != lp) FefSubclasses120.AttackerHit(lp, __instance, hit);
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("Subclass 1.2.0 hit: " + e.Message); }
        }
    }

    // Movement: the Transmuter's speed bonus, plus the Eagle Spirit's speed while raging.
    [HarmonyPatch(typeof(Player), nameof(Player.GetEquipmentMovementModifier))]
    public static class FefSubclasses120_Speed_Patch
    {
        private static void Postfix(Player __instance, ref float __result)
        {
            // Remote players keep the game's modifier unchanged.
            if (__instance != Player.m_localPlayer) return;
            string s = Subclass.Get(__instance);
            FairyClassState fcs = __instance.GetComponent<FairyClassState>();
            // The Transmuter bonus is added for any subclass; SpeedBonus decides its size.
            __result += FefTransmuter.SpeedBonus(__instance);
            // The Eagle Spirit adds 0.20 to the summed modifier while raging, on top of any
            // Transmuter bonus.
            if (s == "EagleSpirit" && fcs != null && fcs.RageActive) __result += 0.20f;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.GetStealthFactor))]
    public static class FefSubclasses120_Stealth_Patch
    {
        private static void Postfix(Player __instance, ref float __result)
        {
            // The stealth factor is scaled to 70% only while the local Guile Domain player is
            // crouching.
            if (__instance == Player.m_localPlayer && __instance.IsCrouching() && Subclass.Is(__instance, "GuileDomain")) __result *= 0.70f;
        }
    }
}
