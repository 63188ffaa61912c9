using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    // Warms up the 3D dice when the local player spawns, so the first roll doesn't stall.
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    public static class FefDice3D_PreWarm_Patch
    {
        /// <summary>
        /// Runs for every player that spawns; only the local player warms the dice, and a null
        /// toggle counts as on.
        /// </summary>
        private static void Postfix(Player __instance)
        {
            // A failure while warming up must not break spawning, so any exception is swallowed
            // here.
            try
            {
                if (__instance == Player.m_localPlayer && (FefDiceFx.On == null || FefDiceFx.On.Value))
                    FefDice3D.PreWarm(3f);
            }
            catch { }
        }
    }

    public static class FefV160
    {
        public static void Init(BepInEx.Configuration.ConfigFile cfg)
        {
            // Earthwork is the only one of these that takes the config file; the rest need none.
            FefEarthwork.Init(cfg); FefCompanionChest.Init(); FefGroundwright.Init(); FefRodInput.Ensure();
        }
    }

    // Damage cantrips step up with character level (2014 PHB): levels 5/11/17 give
    // x2/x3/x4 the dice, x1 below 5. Blade Guard and Shillelagh are left out.
    public static class FefCantripTiers
    {
        /// <summary>
        /// Null until FefArmorRules.Init binds it; a null entry counts as on.
        /// </summary>
        public static ConfigEntry<bool> On;

        public static bool Enabled { get { return On == null || On.Value; } }

        /// <summary>
        /// Dice multiplier by character level: 4 gives 1, 5 gives 2, 11 gives 3, 17 and above give
        /// 4.
        /// </summary>
        public static float Dice(int level)
        {
            return level >= 17 ? 4f : level >= 11 ? 3f : level >= 5 ? 2f : 1f;
        }

        /// <summary>
        /// A damage cantrip is any level 0 spell except Blade Guard and Shillelagh.
        /// </summary>
        public static bool DamageCantrip(FairyAbility a)
        {
            if (a == FairyAbility.BladeGuard || a == FairyAbility.Shillelagh) return false;
            return SpellAccess.SpellLevel(a) == 0;
        }

        // The current cast's cantrip multiplier - 0 means vanilla applies.
        public static float ForCurrentCast(Player p)
        {
            var cur = FairyCombat.CurrentSpell;
            // Returns 0 when the rule is off, there is no player, nothing is being cast, or the
            // spell is not a damage cantrip; callers read 0 as no change.
            return Enabled && p != null && cur.HasValue && DamageCantrip(cur.Value)
                ? Dice(PlayerLevel.Level(p))
                : 0f;
        }
    }

    // House rules from the 2014 Player's Handbook:
    //  - Heavy armour needs a Strength score (HeavyArmorStrength); below it you move
    //    slower, except dwarves.
    //  - Opt-in armour proficiency: wearing armour you aren't proficient with gives
    //    disadvantage on Strength and Dexterity rolls and stops spellcasting.
    //    Proficiency comes from class, multiclass, cleric domain, race or an armour
    //    training feat.
    public static class FefArmorRules
    {
        public static ConfigEntry<int> HeavyStrength;
        public static ConfigEntry<float> HeavySlow;
        public static ConfigEntry<bool> Proficiency;
        public static bool TestProficiency;

        public static void Init(BepInEx.Configuration.ConfigFile cfg)
        {
            // The cantrip toggle is bound under "2 Rules" while the armour rules use "2 House
            // Rules".
            FefCantripTiers.On = cfg.Bind("2 Rules", "CantripDamageTiers", true, FairyRacePlugin.AdminOnly("Cantrip damage steps up at character levels 5, 11 and 17 (twice, three and four times the dice, 2014 PHB) instead of +6% a level."));
            HeavyStrength = cfg.Bind("2 House Rules", "HeavyArmorStrength", 13, FairyRacePlugin.AdminOnly("Strength score heavy armour needs (PHB chain mail: 13). Below it you move slower (HeavyArmorStrengthSlow). 0 turns it off. Dwarves are never slowed."));
            HeavySlow = cfg.Bind("2 House Rules", "HeavyArmorStrengthSlow", 0.1f, FairyRacePlugin.AdminOnly("How much slower you move in heavy armour you aren't strong enough for (0.1 = 10%, the PHB's -10 ft)."));
            Proficiency = cfg.Bind("2 House Rules", "ArmorProficiency", false, FairyRacePlugin.AdminOnly("Wearing armour you aren't proficient with (by class, multiclass, cleric domain, race or armour training feat): disadvantage on Strength and Dexterity checks, saves and attacks, and no spellcasting (2014 PHB)."));
        }

        /// <summary>
        /// TestProficiency forces the rule on whatever the config says; before Init, Proficiency is
        /// null and the rule is off.
        /// </summary>
        public static bool ProficiencyOn { get { return TestProficiency || (Proficiency != null && Proficiency.Value); } }

        // Level 1 class armour proficiencies.
        public static FefArmor.ArmorKind ClassArmor(string cls)
        {
            // Unknown, null or empty class names fall through to no armour.
            switch (cls)
            {
                case "Fighter":
                case "Paladin":
                    return FefArmor.ArmorKind.Heavy;
                case "Barbarian":
                case "Runesmith":
                case "Cleric":
                case "Ranger":
                case "Druid":
                    return FefArmor.ArmorKind.Medium;
                case "Warlock":
                case "Rogue":
                case "Bard":
                    return FefArmor.ArmorKind.Light;
            }
            return FefArmor.ArmorKind.None;
        }

        // Armour proficiencies gained by multiclassing.
        public static FefArmor.ArmorKind MulticlassArmor(string cls)
        {
            // Multiclassing never grants heavy armour, so Fighter and Paladin give only medium
            // here.
            switch (cls)
            {
                case "Fighter":
                case "Paladin":
                case "Cleric":
                case "Ranger":
                case "Druid":
                case "Runesmith":
                    return FefArmor.ArmorKind.Medium;
                case "Warlock":
                case "Rogue":
                case "Bard":
                    return FefArmor.ArmorKind.Light;
            }
            return FefArmor.ArmorKind.None;
        }

        private static FefArmor.ArmorKind Max(FefArmor.ArmorKind a, FefArmor.ArmorKind b)
        {
            // Relies on ArmorKind being ordered None < Light < Medium < Heavy.
            return a >= b ? a : b;
        }

        // Pure form: the heaviest armour kind these inputs are proficient with.
        public static FefArmor.ArmorKind ProficientUpTo(string cls, string multi,
            string race, string domain,
            bool lightFeat, bool mediumFeat, bool heavyFeat)
        {
            FefArmor.ArmorKind r = ClassArmor(cls);
            // A multiclass equal to the main class adds nothing.
            if (!string.IsNullOrEmpty(multi) && multi != cls)
                r = Max(r, MulticlassArmor(multi));
            // These domains set Heavy outright rather than through Max, since nothing is above it.
            if (cls == "Cleric")
            {
                // PHB: domains that give armour proficiency.
                if (domain == "Life" || domain == "Tempest" || domain == "BattleDomain" || domain == "WildDomain")
                    r = FefArmor.ArmorKind.Heavy;
            }
            if (cls == "Bard" && domain == "Skald") r = Max(r, FefArmor.ArmorKind.Medium); // College of the Skald: medium armour
            // Highland dwarves are raised to at least medium.
            if (race == "HighlandDwarf") r = Max(r, FefArmor.ArmorKind.Medium);
            if (lightFeat) r = Max(r, FefArmor.ArmorKind.Light);
            if (mediumFeat) r = Max(r, FefArmor.ArmorKind.Medium);
            if (heavyFeat) r = FefArmor.ArmorKind.Heavy;
            return r;
        }

        public static FefArmor.ArmorKind ProficientUpTo(Player p)
        {
            // With no player, every kind counts as proficient, so nothing is flagged.
            if (p == null) return FefArmor.ArmorKind.Heavy;
            string cls = PlayerClass.Get(p);
            // The multiclass is only counted from level 4; below that it is ignored even if
            // stored.
            string multi = PlayerLevel.Level(p) >= 4 ? FairyMulticlass.Get(p) : null;
            return ProficientUpTo(cls, multi, Race.Get(p), Subclass.GetStored(p),
                FefFeats120.Owns(p, FairyFeat.LightArmorTraining),
                FefFeats120.Owns(p, FairyFeat.MediumArmorTraining),
                FefFeats120.Owns(p, FairyFeat.HeavyArmorTraining));
        }

        // What kind of armour a worn piece is, by weight.
        public static FefArmor.ArmorKind PieceKind(ItemDrop.ItemData it)
        {
            // Pieces with no armour value, such as cosmetic gear, are never classed as armour.
            if (it == null || it.m_shared == null || it.m_shared.m_armor <= 0f) return FefArmor.ArmorKind.None;
            var t = it.m_shared.m_itemType;
            // Only chest, legs and helmet count; shields and capes are left out.
            if (t != ItemDrop.ItemData.ItemType.Chest && t != ItemDrop.ItemData.ItemType.Legs
                && t != ItemDrop.ItemData.ItemType.Helmet) return FefArmor.ArmorKind.None;
            // By weight: 12 and up is heavy, 6 up to 12 is medium, below 6 is light.
            if (it.m_shared.m_weight >= 12f) return FefArmor.ArmorKind.Heavy;
            if (it.m_shared.m_weight >= 6f) return FefArmor.ArmorKind.Medium;
            return FefArmor.ArmorKind.Light;
        }

        // The result is cached for half a second for the local player.
        private static Player s_p;
        /// <summary>
        /// Cache expiry time, set half a second ahead.
        /// </summary>
        private static float s_at;
        private static bool s_untrained;

        public static bool Untrained(Player p)
        {
            // Only the local player is checked; everyone else is treated as proficient.
            if (!ProficiencyOn || p == null || p != Player.m_localPlayer) return false;
            // Recomputes on a new player, on expiry, or when the clock has gone backwards by more
            // than the half-second window, such as after a reset of Time.time.
            if (p != s_p || Time.time >= s_at || Time.time < s_at - 1f)
            {
                s_p = p;
                s_at = Time.time + 0.5f;
                s_untrained = FefArmor.Kind(p) > ProficientUpTo(p);
            }
            return s_untrained;
        }

        // Drops the cached result.
        public static void Forget() { s_p = null; }

        /// <summary>
        /// A bound value below 0 is treated as 0, which turns the rule off.
        /// </summary>
        public static int StrengthNeeded { get { return HeavyStrength == null ? 13 : Mathf.Max(0, HeavyStrength.Value); } }

        public static bool NeverSlowed(string race) { return race == "Dwarf" || race == "HighlandDwarf" || race == "Duergar"; }

        // Movement lost to worn heavy armour whose Strength requirement you don't meet.
        // Shared by the move speed patch and the armour tooltip.
        public static float StrengthSlow(FefArmor.ArmorKind kind, int str, int needed, string race)
        {
            // No slowdown unless the armour is heavy, the rule is on, Strength is short and the
            // race is not a dwarf kind.
            if (kind != FefArmor.ArmorKind.Heavy || needed <= 0 || str >= needed || NeverSlowed(race)) return 0f;
            // Clamped to 0 to 0.5, so even a bad config slows by at most half; 0.1 takes 0.1 off
            // the movement modifier.
            return Mathf.Clamp(HeavySlow != null ? HeavySlow.Value : 0.1f, 0f, 0.5f);
        }

        // Why a worn piece costs, as lines for the equipment tooltip.
        public static void Problems(Player p, ItemDrop.ItemData it, List<string> r)
        {
            var k = PieceKind(it);
            if (k == FefArmor.ArmorKind.None) return;
            int need = StrengthNeeded;
            // Checks this piece's kind against the player's Strength, even when the armour worn
            // overall is lighter.
            if (k == FefArmor.ArmorKind.Heavy && StrengthSlow(k, FifthEd.Score(p, Abil.STR), need, Race.Get(p)) > 0f)
                r.Add("Heavy armor needs Strength " + need + ": you move slower in it.");
            // The ToString of the kind gives the words "light", "medium" or "heavy" in the
            // message.
            if (ProficiencyOn && k > ProficientUpTo(p))
                r.Add("You aren't proficient with " + k.ToString().ToLowerInvariant() + " armor: disadvantage on Strength and Dexterity rolls, and no spellcasting.");
        }
    }

    // Heavy armour you lack the Strength for slows the local player (FefArmorRules.StrengthSlow).
    [HarmonyPatch(typeof(Player), "GetEquipmentMovementModifier")]
    public static class FefArmorRules_Speed_Patch
    {
        private static Player s_p;
        private static float s_at;
        private static float s_slow;

        /// <summary>
        /// Low priority so it subtracts after most other patches have set the modifier.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        private static void Postfix(Player __instance, ref float __result)
        {
            if (__instance != Player.m_localPlayer) return;
            // Same half-second cache with the backward-clock check as FefArmorRules.Untrained,
            // kept apart from it.
            if (__instance != s_p || Time.time >= s_at || Time.time < s_at - 1f)
            {
                s_p = __instance;
                s_at = Time.time + 0.5f;
                s_slow = FefArmorRules.StrengthNeeded <= 0 ? 0f
                    : FefArmorRules.StrengthSlow(FefArmor.Kind(__instance),
                        FifthEd.Score(__instance, Abil.STR), FefArmorRules.StrengthNeeded,
                        Race.Get(__instance));
            }
            // Subtracted from the modifier: 0.1 turns a modifier of 0 into -0.1, roughly 10%
            // slower.
            __result -= s_slow;
        }
    }

    // A caster in armour he isn't proficient with can't cast.
    [HarmonyPatch(typeof(FairyTraits), "CastByAbility")]
    public static class FefArmorRules_Cast_Patch
    {
        private static bool Prefix(FairyTraits __instance)
        {
            var p = __instance.GetComponent<Player>();
            // Untrained is false for non-local players, so only the local player is stopped.
            if (!FefArmorRules.Untrained(p)) return true;
            p.Message(MessageHud.MessageType.Center, FefLoc.L("You can't cast spells in armor you aren't proficient with."));
            // Returning false skips the original cast entirely.
            return false;
        }
    }
}
