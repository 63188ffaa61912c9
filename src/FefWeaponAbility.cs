/*
 * Decides which ability modifier a weapon uses and turns that into a tooltip line. Props
 * classifies a weapon by a name table when it has an entry, otherwise by skill and one- or
 * two-handed grip. Mod then picks a modifier from those properties in a fixed precedence: arcane
 * focus, ranged, finesse, Monk martial arts, else STR. Tooltip formats the modifier and the damage
 * percentage it yields, and a Harmony postfix appends that to weapon tooltips for the local
 * player.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    /// 5e weapon abilities: which ability score a weapon's attack and damage use.
    public static class FefWeaponAbility
    {
        /// Damage change per ability point.
        public const float DamagePerMod = 0.07f;

        /// <summary>
        /// Eleven skills count as weapon skills; Pickaxes and Blocking are not among them but still
        /// set Mod's counts flag.
        /// </summary>
        public static bool IsWeaponSkill(Skills.SkillType s)
        {
            switch (s)
            {
                case Skills.SkillType.Swords:
                case Skills.SkillType.Knives:
                case Skills.SkillType.Clubs:
                case Skills.SkillType.Polearms:
                case Skills.SkillType.Spears:
                case Skills.SkillType.Axes:
                case Skills.SkillType.Bows:
                case Skills.SkillType.ElementalMagic:
                case Skills.SkillType.BloodMagic:
                case Skills.SkillType.Unarmed:
                case Skills.SkillType.Crossbows:
                    return true;
            }
            return false;
        }

        private static bool TwoHanded(ItemDrop.ItemData.SharedData s)
        {
            // Null shared data counts as one-handed, which is the case when Mod has no held weapon
            // to inspect.
            return s != null
                && (s.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                 || s.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft);
        }

        /// Properties by item name where known, otherwise by skill and grip.
        public static WProp Props(ItemDrop.ItemData.SharedData s, Skills.SkillType skill)
        {
            WProp named;
            // A name-table entry replaces the skill defaults entirely, grip included.
            if (s != null && s.m_name != null && FefArmory.PropsByName.TryGetValue(s.m_name, out named)) return named;
            bool th = TwoHanded(s);
            // Defaults by skill: a one-handed sword is Finesse and a two-handed sword Heavy and
            // TwoHanded, while polearms, spears, unarmed, bows, crossbows and magic ignore the
            // grip; skills not listed get None.
            switch (skill)
            {
                case Skills.SkillType.Knives:
                    return WProp.Finesse | WProp.Light;
                case Skills.SkillType.Swords:
                    return th ? WProp.Heavy | WProp.TwoHanded : WProp.Finesse;
                case Skills.SkillType.Clubs:
                    return th ? WProp.Heavy | WProp.TwoHanded : WProp.None;
                case Skills.SkillType.Axes:
                    return th ? WProp.Heavy | WProp.TwoHanded : WProp.Light;
                case Skills.SkillType.Polearms:
                    return WProp.Heavy | WProp.TwoHanded | WProp.Reach;
                case Skills.SkillType.Spears:
                    return WProp.Thrown;
                case Skills.SkillType.Unarmed:
                    return WProp.Unarmed;
                case Skills.SkillType.Bows:
                    return WProp.Ranged | WProp.TwoHanded;
                case Skills.SkillType.Crossbows:
                    return WProp.Heavy | WProp.Ranged | WProp.TwoHanded;
                case Skills.SkillType.ElementalMagic:
                case Skills.SkillType.BloodMagic:
                    return WProp.Arcane;
            }
            return WProp.None;
        }

        public static WProp Props(ItemDrop.ItemData w)
        {
            // The item's own skill type decides, so the result matches what Tooltip shows for that
            // item.
            return w != null && w.m_shared != null
                ? Props(w.m_shared, w.m_shared.m_skillType)
                : WProp.None;
        }

        /// Classes that cast spells; Rogue/Fighter only under Spellblade or Spellthief.
        public static bool IsCaster(Player p)
        {
            // Classes not listed here, and a Rogue or Fighter without either subclass, are not
            // casters.
            switch (PlayerClass.Get(p))
            {
                case "Cleric":
                case "Ranger":
                case "Wizard":
                case "Druid":
                case "Runesmith":
                case "Bard":
                case "Sorcerer":
                case "Warlock":
                case "Paladin":
                    return true;
                case "Rogue":
                case "Fighter":
                {
                    string sub = Subclass.Get(p);
                    return sub == "Spellblade" || sub == "Spellthief";
                }
            }
            return false;
        }

        /// Martial Arts: unarmed, or a knife, club, spear, sword or polearm that is not heavy,
        /// ranged, arcane or two-handed.
        public static bool MonkWeapon(WProp pr, Skills.SkillType skill)
        {
            // Any of these flags rules the weapon out, so under the skill defaults a polearm
            // (Heavy and TwoHanded) fails unless the name table lists it without them.
            if ((pr & (WProp.Heavy | WProp.Ranged | WProp.Arcane | WProp.TwoHanded)) != 0) return false;
            return skill == Skills.SkillType.Unarmed || skill == Skills.SkillType.Knives || skill == Skills.SkillType.Clubs
                || skill == Skills.SkillType.Spears || skill == Skills.SkillType.Swords || skill == Skills.SkillType.Polearms;
        }

        /// <summary>The held weapon, but only if it's of the exact skill being read.</summary>
        public static ItemDrop.ItemData WeaponFor(Player p, Skills.SkillType skill)
        {
            // A held weapon of another skill yields null, so Mod falls back to that skill's
            // one-handed defaults.
            ItemDrop.ItemData w = p != null ? p.GetCurrentWeapon() : null;
            return w != null && w.m_shared != null && w.m_shared.m_skillType == skill ? w : null;
        }

        /// The ability score a skill adds to a d20 attack/damage roll, and its name.
        public static int Mod(Player p, ItemDrop.ItemData w, Skills.SkillType skill, out string label, out bool counts)
        {
            // counts is set before the null check, so callers get it even when p is null.
            counts = IsWeaponSkill(skill) || skill == Skills.SkillType.Pickaxes || skill == Skills.SkillType.Blocking;
            label = "STR";
            if (p == null) return 0;
            // Without a weapon, the properties come from the skill alone.
            WProp pr = Props(w != null ? w.m_shared : null, skill);
            int str = FifthEd.Mod(p, Abil.STR), dex = FifthEd.Mod(p, Abil.DEX);
            // Arcane wins over every other property: casters use their casting ability's modifier,
            // and non-casters get 0.
            if ((pr & WProp.Arcane) != 0)
            {
                if (!IsCaster(p)) { label = "spellcasting (none)"; return 0; }
                var cast = FifthEd.CastingAbility(p);
                label = cast.ToString();
                return FifthEd.Mod(p, cast);
            }
            // Ranged comes next, so a crossbow (Heavy and Ranged) uses DEX despite being heavy.
            if ((pr & WProp.Ranged) != 0) { label = "DEX"; return dex; }
            // Finesse takes the better of the two, e.g. STR +1 and DEX +3 gives +3.
            if ((pr & WProp.Finesse) != 0)
            {
                label = "STR or DEX";
                return Mathf.Max(str, dex);
            }
            // Monks get the same choice on qualifying weapons that lack finesse; every other case
            // returns STR, which may be negative.
            if (PlayerClass.Get(p) == "Monk" && MonkWeapon(pr, skill))
            {
                label = "STR or DEX (Martial Arts)";
                return Mathf.Max(str, dex);
            }
            return str;
        }

        /// The same, for the weapon held if it's of that skill.
        public static int Mod(Player p, Skills.SkillType skill)
        {
            // Discards label and counts for callers that only need the number.
            string label; bool counts;
            return Mod(p, WeaponFor(p, skill), skill, out label, out counts);
        }

        public static string PropNames(WProp pr)
        {
            // Names come out in a fixed order however the flags combine; None gives an empty
            // string.
            var l = new System.Collections.Generic.List<string>();
            if ((pr & WProp.Finesse) != 0) l.Add("finesse");
            if ((pr & WProp.Light) != 0) l.Add("light");
            if ((pr & WProp.Heavy) != 0) l.Add("heavy");
            if ((pr & WProp.TwoHanded) != 0) l.Add("two-handed");
            if ((pr & WProp.Reach) != 0) l.Add("reach");
            if ((pr & WProp.Thrown) != 0) l.Add("thrown");
            if ((pr & WProp.Ranged) != 0) l.Add("ranged");
            if ((pr & WProp.Arcane) != 0) l.Add("arcane focus");
            if ((pr & WProp.Unarmed) != 0) l.Add("unarmed");
            return string.Join(", ", l.ToArray());
        }

        public static string Tooltip(Player p, ItemDrop.ItemData item)
        {
            // Returns empty for a missing item or player, a non-weapon skill, or an item type
            // outside the four below, so e.g. a shield (Blocking) gets no extra line.
            if (item == null || item.m_shared == null || p == null) return "";
            var s = item.m_shared;
            if (!IsWeaponSkill(s.m_skillType)) return "";
            switch (s.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                    break;
                default:
                    return "";
            }
            string label; bool counts;
            int mod = Mod(p, item, s.m_skillType, out label, out counts);
            string props = PropNames(Props(item));
            // Damage changes by 7% per point, floored at -50%: mod 3 gives 21%, mod -2 gives -14%,
            // and mod -8 would be -56% but shows -50%.
            int pct = Mathf.RoundToInt(Mathf.Max(-50f, DamagePerMod * mod * 100f));
            // Plus signs are written out explicitly, so positive values read as "+3" and "+21%".
            return "\n\n<color=#CDB48C>" + FefLoc.L("Uses") + ":</color> " + FefLoc.L(label) + " (" + (mod >= 0 ? "+" : "") + mod
                + ")" + (props.Length > 0 ? "  <color=#9A8C78>" + FefLoc.L(props) + "</color>" : "")
                + "\n<color=#9A8C78>" + FefLoc.L("Attack roll") + " " + (mod >= 0 ? "+" : "") + mod
                + ", " + FefLoc.L("damage") + " " + (pct >= 0 ? "+" : "") + pct + "%</color>";
        }
    }

    /// Adds the ability line to weapon tooltips; turns itself off after the first failure.
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
        new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
    public static class FefWeaponAbility_Tooltip_Patch
    {
        // Set after the first exception and never reset, so one failure disables the extra line
        // for the rest of the session.
        private static bool s_failed;

        private static void Postfix(ItemDrop.ItemData item, ref string __result)
        {
            // Needs a local player, because the modifier is read from the player viewing the
            // tooltip.
            if (s_failed || item == null || Player.m_localPlayer == null) return;
            // A missing setting counts as on; only an explicit false hides the line.
            if (FifthEd.AbilityScoreEffects != null && !FifthEd.AbilityScoreEffects.Value) return;
            try
            {
                __result += FefWeaponAbility.Tooltip(Player.m_localPlayer, item);
            }
            catch (Exception e)
            {
                s_failed = true;
                Jotunn.Logger.LogWarning("Weapon ability tooltip turned off: " + e.Message);
            }
        }
    }
}
