/*
 * Defines the added subclasses and their spell grants as static tables, with hooks for the combat
 * rolls and hit handling plus three patches. The cooldown features share static timestamps
 * compared against Time.time, so their timers belong to this static class, not to any one player.
 * The Damage prefix routes the local player's outgoing hits through AttackerHit, which applies
 * each subclass the player holds. VictimHit, DefenseAdvantage, NegateHit, TryGuidedStrike and
 * TryPortent are public entry points that use up their charge when they return true or -1. The
 * movement and stealth postfixes add Transmuter's Stone and Eagle rage speed and Guile Domain
 * stealth.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    public static class FefSubclasses120
    {
        /// <summary>
        /// The first argument is the id that Is, Grants and the switch statements match on, and the
        /// second is the parent class. The description strings are display text.
        /// </summary>
        public static readonly SubclassDef[] New = new[]
        {
            new SubclassDef("LoreDomain", "Cleric", "Lore Domain", "Blessings of Knowledge: expertise in Arcana and History. Domain spells: Command, Identify-like Detect Magic, Suggestion, Counterspell (5)."),
            new SubclassDef("WildDomain", "Cleric", "Wild Domain", "Acolyte of Nature: the Druidcraft cantrip. Dampen Elements (L6): you take 30% less fire, frost and lightning damage. Domain spells: Entangle, Barkskin, Plant Growth (5)."),
            new SubclassDef("GuileDomain", "Cleric", "Guile Domain", "Blessing of the Trickster: much harder to spot while sneaking. Invoke Duplicity (Channel Divinity, L2): a minute of +20% damage against creatures that aren't targeting you. Domain spells: Mirror Image, Pass without Trace, Blink (5)."),
            new SubclassDef("BattleDomain", "Cleric", "Battle Domain", "War Priest: weapon hits deal 10% more damage. Guided Strike: once per short rest a missed attack roll gets +10. Domain spells: Divine Favor, Shield of Faith, Magic Weapon (3), Spiritual Weapon (3)."),
            new SubclassDef("Elements", "Monk", "Way of the Elements", "Elemental Disciplines: your unarmed hits add fire, frost or lightning damage in turn (scales with level) and knock foes back. Learn Burning Hands (3) and Gust of Wind (6)."),
            new SubclassDef("DeepDreamer", "Warlock", "The Deep Dreamer", "Awakened Mind. Entropic Ward (6): once per short rest a creature's attack against you has disadvantage, and your next hit on it has advantage. Expanded spells: Hideous Laughter, Suggestion (3), Slow (5). Thought Shield (10), Create Thrall (14)."),
            new SubclassDef("Conjuration", "Wizard", "School of Summoning", "Minor Conjuration (G): a torch for an hour. Benign Transposition (6): a free Misty Step once per long rest. Focused Conjuration (10). Durable Summons (14): creatures you conjure have 30% more health and deal 20% more damage."),
            new SubclassDef("Divination", "Wizard", "School of Foresight", "Portent: two d20s rolled each day - a failed save of yours takes the lowest one that makes it succeed. Expert Divination (6), The Third Eye (10), Greater Portent (14): three dice."),
            new SubclassDef("Enchantment", "Wizard", "School of Beguiling", "Hypnotic Gaze: creatures you charm or frighten stay that way 50% longer. Instinctive Charm (6): once per long rest the first attack against you each fight has a WIS save or misses. Split Enchantment (10), Alter Memories (14)."),
            new SubclassDef("Illusion", "Wizard", "School of Glamours", "Improved Minor Illusion. Malleable Illusions (6). Illusory Self (10): once per short rest an attack that would hit you misses. Illusory Reality (14)."),
            new SubclassDef("Necromancy", "Wizard", "School of Grave Arts", "Grim Harvest: heal on a kill (the school's own since F5.1b). Undead Thralls (6): Animate Dead raises two skeletons and they're 30% stronger. Inured to Undeath (10): resistance to necrotic. Command Undead (14)."),
            new SubclassDef("Transmutation", "Wizard", "School of Change", "Minor Alchemy: at a workbench, turn a material into another of the same tier (wood <-> stone, copper <-> tin) - class feature key G. Transmuter's Stone (6): make a stone that gives its carrier darkvision, +10% speed, CON save proficiency or a resistance. Shapechanger (10): Polymorph yourself into a beast, free once per short rest. Master Transmuter (14): use up the stone for a permanent Major Transformation, a Panacea, Restore Life or Restore Youth."),
            new SubclassDef("EagleSpirit", "Barbarian", "Path of the Eagle Spirit", "While raging you move 20% faster and ranged attacks against you have disadvantage."),
            new SubclassDef("WolfSpirit", "Barbarian", "Path of the Wolf Spirit", "While raging, you have advantage on melee attacks whenever an ally is within 5 m of you."),
        };

        /// <summary>
        /// Each entry pairs a subclass id with an ability and its Level. An id can appear several
        /// times, and an ability can appear under two ids, as Suggestion does for LoreDomain and
        /// DeepDreamer.
        /// </summary>
        public static readonly (string Id, FairyAbility Ability, int Level)[] Grants = new[]
        {
            ("LoreDomain", FairyAbility.Command, 1), ("LoreDomain", FairyAbility.DetectMagic, 1), ("LoreDomain", FairyAbility.Suggestion, 3), ("LoreDomain", FairyAbility.Counterspell, 5),
            ("WildDomain", FairyAbility.Druidcraft, 1), ("WildDomain", FairyAbility.Entangle, 1), ("WildDomain", FairyAbility.Barkskin, 3), ("WildDomain", FairyAbility.PlantGrowth, 5),
            ("GuileDomain", FairyAbility.MirrorImage, 3), ("GuileDomain", FairyAbility.PassWithoutTrace, 3), ("GuileDomain", FairyAbility.Blink, 5),
            ("BattleDomain", FairyAbility.DivineFavor, 1), ("BattleDomain", FairyAbility.ShieldOfFaith, 1), ("BattleDomain", FairyAbility.MagicWeapon, 3), ("BattleDomain", FairyAbility.SpiritualWeapon, 3),
            ("Elements", FairyAbility.BurningHands, 3), ("Elements", FairyAbility.GustOfWind, 6), ("Elements", FairyAbility.Fireball, 11),
            ("DeepDreamer", FairyAbility.HideousLaughter, 1), ("DeepDreamer", FairyAbility.Suggestion, 3), ("DeepDreamer", FairyAbility.Slow, 5),
            ("Conjuration", FairyAbility.MistyStep, 6),
        };

        /// <summary>
        /// A start of -1000 makes Time.time minus the stamp 1000 or more. The 300 s features are
        /// therefore ready at once, while Instinctive Charm's 1800 s test first passes once
        /// Time.time exceeds 800.
        /// </summary>
        private static float s_guidedStrikeAt = -1000f, s_entropicAt = -1000f, s_illusoryAt = -1000f, s_charmAt = -1000f;
        /// <summary>
        /// Uses left today; refilled to 2 whenever the in-game day differs from s_portentDay.
        /// </summary>
        private static int s_portentLeft;
        /// <summary>
        /// Starts at -1 so the first call always refills.
        /// </summary>
        private static int s_portentDay = -1;

        public static bool Is(Player p, string id) { return Subclass.Is(p, id); }

        /// <summary>Guided Strike (Battle Domain): after a miss on a To Hit, one re-roll +10 per short rest.</summary>
        public static bool TryGuidedStrike(Player p, int total, int ac)
        {
            // Requires Battle Domain at subclass level 2 or more, and +10 must reach the AC. Total
            // 12 against AC 20 gives 22 and qualifies; total 9 gives 19 and fails without spending
            // the charge. It does not itself check that total was below ac.
            if (!Is(p, "BattleDomain") || FefPhbGates.SubLvl(p, "BattleDomain") < 2 || total + 10 < ac) return false;
            // 300 s cooldown, stamped only when the strike is granted.
            if (Time.time - s_guidedStrikeAt < 300f) return false;
            s_guidedStrikeAt = Time.time;
            FefDiceLog.Add("Guided Strike +10");
            return true;
        }

        /// <summary>Portent: two rolled dice per day.</summary>
        public static bool TryPortent(Player p)
        {
            // A day change resets the count to 2 and unused dice are lost. Each day yields true
            // twice, then false until the day changes.
            if (!Is(p, "Divination") || EnvMan.instance == null) return false;
            int day = EnvMan.instance.GetDay();
            if (day != s_portentDay) { s_portentDay = day; s_portentLeft = 2; }
            if (s_portentLeft <= 0) return false;
            s_portentLeft--;
            return true;
        }

        /// <summary>Deep Dreamer Entropic Ward (L6): once per short rest, the attacker gets disadvantage.</summary>
        public static int DefenseAdvantage(Player p, Character attacker)
        {
            // Returns -1 for disadvantage and 0 otherwise, marking the attacker when it fires.
            // Each trigger restarts the 300 s window.
            if (Is(p, "DeepDreamer") && FefPhbGates.SubLvl(p, "DeepDreamer") >= 6 && Time.time - s_entropicAt > 300f)
            {
                s_entropicAt = Time.time;
                FefVisuals.Mark(attacker, "distracted", 6f);
                return -1;
            }
            return 0;
        }

        /// <summary>Illusory Self (Illusion L10) and Instinctive Charm (Enchantment L6).</summary>
        public static bool NegateHit(Player p, Character attacker)
        {
            // Illusion is tested first; when it fires, Enchantment's timer is left untouched.
            if (Is(p, "Illusion") && FefPhbGates.SubLvl(p, "Illusion") >= 10 && Time.time - s_illusoryAt > 300f)
            {
                s_illusoryAt = Time.time;
                return true;
            }
            // The 1800 s cooldown is spent as soon as the save is rolled, even if the attacker
            // resists. The hit is negated only on a failed WIS save against the player's spell
            // save DC.
            if (Is(p, "Enchantment") && FefPhbGates.SubLvl(p, "Enchantment") >= 6 && Time.time - s_charmAt > 1800f)
            {
                s_charmAt = Time.time;
                string resisted;
                if (!FefSaves.Creature(attacker, Abil.WIS, FifthEd.SpellSaveDC(p), true, "Instinctive Charm", out resisted))
                    return true;
            }
            return false;
        }

        /// <summary>Attacker-side hooks: War Priest, Invoke Duplicity, Elemental Disciplines.</summary>
        public static void AttackerHit(Player p, Character target, HitData hit)
        {
            // Every subclass the player holds is applied in turn. Modify calls multiply, so two
            // matching bonuses compound.
            foreach (string sub in Subclass.All(p)) AttackerHitOne(p, target, hit, sub);
        }
        private static void AttackerHitOne(Player p, Character target, HitData hit, string sub)
        {
            // Computed once per subclass; only the Elements case uses scale.
            bool weapon = SubclassMechanics.IsWeaponHit(hit);
            float scale = SubclassMechanics.LevelScale(p);
            switch (sub)
            {
                case "BattleDomain":
                    if (weapon) hit.m_damage.Modify(1.10f);
                    break;
                case "GuileDomain":
                    MonsterAI ai = target.GetBaseAI() as MonsterAI;
                    // Only targets driven by a MonsterAI qualify. While Duplicity is active, the
                    // bonus applies when the monster isn't targeting the player, or always with
                    // Improved Duplicity.
                    if (ai != null && FefSubclassLadder.DuplicityActive(p) && (!ReferenceEquals(ai.GetTargetCreature(), p) || FefSubclassLadder.ImprovedDuplicity(p)))
                        hit.m_damage.Modify(1.20f);
                    break;
                case "Elements":
                    if (hit.m_skill == Skills.SkillType.Unarmed)
                    {
                        // The element comes from the clock: truncated Time.time×2 modulo 3, which
                        // changes every half second. At Time.time 10.3 that gives 20 % 3 = 2, so
                        // lightning. Each hit adds 6×scale of that element.
                        int which = ((int)(Time.time * 2f)) % 3;
                        if (which == 0) hit.m_damage.m_fire += 6 * scale;
                        else if (which == 1) hit.m_damage.m_frost += 6 * scale;
                        else hit.m_damage.m_lightning += 6 * scale;
                        // Adds knockback to every unarmed hit, on top of the element.
                        hit.m_pushForce += 30f;
                    }
                    break;
            }
        }

        /// <summary>Victim-side hooks: Dampen Elements (L6), Necromancy L10 resistance, the Transmuter's Stone poison resistance,
        /// and the Eagle rage's ranged-disadvantage.</summary>
        public static void VictimHit(Player p, HitData hit)
        {
            // The victim-side counterpart, again applied once per subclass the player holds.
            foreach (string sub in Subclass.All(p)) VictimHitOne(p, hit, sub);
        }
        private static void VictimHitOne(Player p, HitData hit, string sub)
        {
            // Multiplying fire, frost and lightning by 0.7 makes each 30% smaller.
            if (sub == "WildDomain" && FefSubclassLadder.DampenElements(p))
            { hit.m_damage.m_fire *= 0.7f; hit.m_damage.m_frost *= 0.7f; hit.m_damage.m_lightning *= 0.7f; }
            // Halves only the m_damage component; the typed components are left as they are.
            if (sub == "Necromancy" && FefPhbGates.SubLvl(p, "Necromancy") >= 10)
                hit.m_damage.m_damage *= 0.5f;
            if (sub == "Transmutation" && FefTransmuter.LegacyAlwaysOn(p))
                hit.m_damage.m_poison *= 0.5f;
            FairyClassState state = p.GetComponent<FairyClassState>();
            // A null FairyClassState skips this. During rage, a random 30% of ranged hits are cut
            // to 60% damage.
            if (sub == "EagleSpirit" && state != null && state.RageActive && hit.m_ranged && UnityEngine.Random.value < 0.30f)
                hit.m_damage.Modify(0.6f);
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.Damage), new[] { typeof(HitData) })]
    public static class FefSubclasses120_Damage_Patch
    {
        // Only hits dealt by the local player to another character reach AttackerHit. Exceptions
        // are logged as warnings and not rethrown, so the game's Damage still runs.
        private static void Prefix(Character __instance, HitData hit)
        {
            Player p = Player.m_localPlayer;
            if (p == null || hit == null) return;
            try
            {
                if (ReferenceEquals(hit.GetAttacker(), p) && !ReferenceEquals(__instance, p))
                    FefSubclasses120.AttackerHit(p, __instance, hit);
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("Subclass 1.2.0 hit: " + e.Message); }
        }
    }
    [HarmonyPatch(typeof(Player), nameof(Player.GetEquipmentMovementModifier))]
    public static class FefSubclasses120_Speed_Patch
    {
        /// <summary>
        /// Adds to the same modifier as the background patch. The Transmuter's Stone bonus is added
        /// as returned, and Eagle rage adds 0.20 while FairyClassState reports rage.
        /// </summary>
        private static void Postfix(Player __instance, ref float __result)
        {
            if (!ReferenceEquals(__instance, Player.m_localPlayer)) return;
            FairyClassState state = __instance.GetComponent<FairyClassState>();
            __result += FefTransmuter.SpeedBonus(__instance);
            if (Subclass.Is(__instance, "EagleSpirit") && state != null && state.RageActive) __result += 0.20f;
        }
    }
    [HarmonyPatch(typeof(Player), nameof(Player.GetStealthFactor))]
    public static class FefSubclasses120_Stealth_Patch
    {
        private static void Postfix(Player __instance, ref float __result)
        {
            // Applies only to the local player while crouching, cutting the stealth factor by 30%.
            if (ReferenceEquals(__instance, Player.m_localPlayer) && __instance.IsCrouching() && Subclass.Is(__instance, "GuileDomain"))
                __result *= 0.7f; // Guile Domain: a far smaller profile
        }
    }
}
