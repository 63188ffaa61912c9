/*
 * Adds race abilities to players through Harmony patches on player creation, movement speed and
 * incoming damage, plus a shell status effect, its registration in the object database, per-race
 * description text and English strings. When a player spawns, it gets a FairyRaceAbilityState
 * component. The damage prefix later asks that component whether a one-shot bonus or ward can be
 * used up on the current hit. Race identity comes from Race.Get and is matched against fixed race
 * id strings. The shell effect is added to ObjectDB under a fixed name, and its display tokens are
 * resolved through the strings registered in RegisterLocalization.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace FairyRace
{
    [HarmonyPatch(typeof(Player), "Awake")]
    public static class Player_Awake_RaceAbilityState_Patch
    {
        /// <summary>
        /// Gives every player one FairyRaceAbilityState. The damage patch depends on it for the
        /// Bugbear, Halfling and Goliath abilities. The null check stops a second component from
        /// being added if the player already has one.
        /// </summary>
        private static void Postfix(Player __instance)
        {
            if (__instance.GetComponent<FairyRaceAbilityState>() == null)
            {
                __instance.gameObject.AddComponent<FairyRaceAbilityState>();
            }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.GetEquipmentMovementModifier))]
    public static class Humanoid_MovementModifier_RaceAbilities_Patch
    {
        /// <summary>
        /// The patch targets Player but receives a Humanoid, so the type test guards the cast. The
        /// bonus is added to whatever the equipment modifier already is, so a -0.10 armour penalty
        /// becomes -0.02 for a WoodElf.
        /// </summary>
        private static void Postfix(Humanoid __instance, ref float __result)
        {
            if (__instance is Player player && Race.Get(player) == "WoodElf")
            {
                __result += 0.08f;
            }
        }
    }

    // Covers every incoming hit: player attacks (attacker-side passives, need the hit attacker) and
    // monster attacks / splash / DoT (victim-side wards). Runs before vanilla resistance math.
    [HarmonyPatch(typeof(Character), nameof(Character.Damage), new[] { typeof(HitData) })]
    public static class Character_Damage_RaceAbilities_Patch
    {
        // The two branches are independent, so a player hitting a player can get both. For a
        // Goblin hitting a warded Halfling, the multipliers compound: 1.15 then 0.5 gives 0.575 of
        // the original damage.
        private static void Prefix(Character __instance, ref HitData hit)
        {
            if (hit.GetAttacker() is Player attacker)
            {
                ApplyAttackerRace(attacker, __instance, ref hit);
            }

            if (__instance is Player victim)
            {
                ApplyVictimRace(victim, ref hit);
            }
        }

        // Attacker bonuses are chosen only by the attacker's race, so at most one of them applies
        // to a hit. Any other race id falls through the switch and changes nothing.
        private static void ApplyAttackerRace(Player attacker, Character target, ref HitData hit)
        {
            string race = Race.Get(attacker);
            switch (race)
            {
                case "Kobold":
                    // Any other player counts as the ally, and distance is measured to the target
                    // rather than to the attacker. The break after the first match means the 1.2
                    // bonus is applied once, however many players are close.
                    foreach (Player other in Player.GetAllPlayers())
                    {
                        if (other != attacker && Vector3.Distance(other.transform.position, target.transform.position) <= 5f)
                        {
                            ScaleAll(ref hit.m_damage, 1.2f);
                            break;
                        }
                    }
                    break;

                case "Goblin":
                    ScaleAll(ref hit.m_damage, 1.15f);
                    break;

                case "Bugbear":
                    // With no state component there is no bonus. Whether the bonus is ready is
                    // decided entirely by TryConsumeSurpriseAttack.
                    FairyRaceAbilityState state = attacker.GetComponent<FairyRaceAbilityState>();
                    if (state != null && state.TryConsumeSurpriseAttack())
                    {
                        ScaleAll(ref hit.m_damage, 1.5f);
                    }
                    break;
            }
        }

        private static void ApplyVictimRace(Player victim, ref HitData hit)
        {
            // Without the state component no ward can be checked, so the hit passes through
            // unchanged.
            FairyRaceAbilityState state = victim.GetComponent<FairyRaceAbilityState>();
            if (state == null)
            {
                return;
            }

            string race = Race.Get(victim);
            // The race is tested before TryConsume is called, so a ward is only used up by the
            // race that owns it. Because of the else-if, at most one ward reduces a hit. For
            // example, 30 slash against an armed Lucky ward becomes 15.
            if (race == "Halfling" && state.TryConsumeLucky())
            {
                ScaleAll(ref hit.m_damage, 0.5f);
            }
            else if (race == "Goliath" && state.TryConsumeStonesEndurance())
            {
                ScaleAll(ref hit.m_damage, 0.6f);
            }
        }

        // Multiplies all eleven damage fields by the same factor, including chop and pickaxe. For
        // example, 40 slash and 10 fire at 1.2 become 48 and 12. Fields that are zero stay zero.
        private static void ScaleAll(ref HitData.DamageTypes dmg, float mult)
        {
            dmg.m_damage *= mult;
            dmg.m_blunt *= mult;
            dmg.m_slash *= mult;
            dmg.m_pierce *= mult;
            dmg.m_chop *= mult;
            dmg.m_pickaxe *= mult;
            dmg.m_fire *= mult;
            dmg.m_frost *= mult;
            dmg.m_lightning *= mult;
            dmg.m_poison *= mult;
            dmg.m_spirit *= mult;
        }
    }

    /// <summary>
    /// Shell Guard's defensive half (blunt/slash/pierce resist + no movement).
    /// </summary>
    public class SE_RaceShellDefense : StatusEffect
    {
        /// <summary>
        /// Only blunt, slash and pierce are improved. Every other damage type keeps whatever
        /// modifier the player already has.
        /// </summary>
        public override void ModifyDamageMods(ref HitData.DamageModifiers modifiers)
        {
            Apply(ref modifiers.m_blunt);
            Apply(ref modifiers.m_slash);
            Apply(ref modifiers.m_pierce);
        }

        private static void Apply(ref HitData.DamageModifier mod)
        {
            // Moves the modifier one step toward resistance, so Weak becomes SlightlyWeak and
            // Normal becomes SlightlyResistant. VeryResistant and any value without a case are
            // left as they are, so the shift can never go past VeryResistant.
            switch (mod)
            {
                case HitData.DamageModifier.VeryWeak:
                    mod = HitData.DamageModifier.Weak;
                    break;
                case HitData.DamageModifier.Weak:
                    mod = HitData.DamageModifier.SlightlyWeak;
                    break;
                case HitData.DamageModifier.SlightlyWeak:
                    mod = HitData.DamageModifier.Normal;
                    break;
                case HitData.DamageModifier.Normal:
                    mod = HitData.DamageModifier.SlightlyResistant;
                    break;
                case HitData.DamageModifier.SlightlyResistant:
                    mod = HitData.DamageModifier.Resistant;
                    break;
                case HitData.DamageModifier.Resistant:
                    mod = HitData.DamageModifier.VeryResistant;
                    break;
            }
        }

        /// <summary>
        /// The speed is set to zero whatever the base speed or direction, so the player cannot move
        /// while this effect is active.
        /// </summary>
        public override void ModifySpeed(float baseSpeed, ref float speed, global::Character character, Vector3 dir)
        {
            speed = 0f;
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    public static class ObjectDB_Awake_EnsureShellDefense_Patch
    {
        /// <summary>
        /// This string must stay identical to the name given at creation below, so that a later
        /// Awake call finds the effect already present and does not add it again.
        /// </summary>
        private static readonly int Hash = "SE_RaceShellDefense".GetStableHashCode();

        private static void Postfix(ObjectDB __instance)
        {
            // Skipping an existing entry keeps the status effect list free of duplicates if Awake
            // runs again.
            if (__instance.GetStatusEffect(Hash) != null)
            {
                return;
            }

            SE_RaceShellDefense se = ScriptableObject.CreateInstance<SE_RaceShellDefense>();
            se.name = "SE_RaceShellDefense";
            // These are localization tokens. Their keys, without the $ prefix, are supplied by
            // RegisterLocalization.
            se.m_name = "$fairy_se_shelldefense_name";
            se.m_tooltip = "$fairy_se_shelldefense_tooltip";
            // The effect has no icon.
            se.m_icon = null;
            __instance.m_StatusEffects.Add(se);
        }
    }

    public static class FairyRaceAbilities
    {
        /// <summary>
        /// Returns the player-facing text for a race id. Ids not listed here are passed to
        /// RaceDefsExtra.Description. The passive numbers quoted here (20% within 5m, 15%, 50%, 8%,
        /// half and 60%) repeat the constants in the patches above, so a change to one must be
        /// copied to the other.
        /// </summary>
        public static string AbilityDescription(string raceId)
        {
            switch (raceId)
            {
                case "Skyfolk":
                    return "Active (H): Talon Strike - dive in and rake with talons for slashing damage (8s cooldown)";
                case "Glidefolk":
                    return "Active (H): Glide Pounce - dive down onto a foe for piercing damage (8s cooldown)";
                case "Catfolk":
                    return "Active (H): Claw Swipe - a quick slashing strike (8s cooldown)";
                case "Lizardfolk":
                    return "Active (H): Bite - a piercing bite that heals you slightly (10s cooldown)";
                case "Tuskfolk":
                    return "Active (H): Trunk Slam - a heavy blunt strike with your trunk (10s cooldown)";
                case "Minotaur":
                    return "Active (H): Horn Charge - charge forward and gore with your horns for blunt/pierce damage (12s cooldown)";
                case "Triton":
                    return "Active (H): Call the Tide - a wave that damages and knocks back everything nearby (12s cooldown)";
                case "Tiefling":
                    return "Active (H): Hellish Rebuke - hurl a bolt of hellfire (8s cooldown)";
                case "Emberkin":
                    return "Active (H): Kindle Flame - a self-centered burst of flame that damages everything nearby without harming you (12s cooldown)";
                case "Serpentblood":
                    return "Active (H): Poison Spray - an at-will bolt of venom (6s cooldown)";
                case "ShadowElf":
                    return "Active (H): Shadow Blessing - a short teleport forward (15s cooldown)";
                case "Owlkin":
                    return "Active (H): Silent Wings - a brief window of heavy stealth (20s cooldown)";
                case "Firbolg":
                    return "Active (H): Fade Step - a longer window of heavy stealth (25s cooldown)";
                case "Halfling":
                    return "Active (H): Lucky - arms a ward that halves the next hit you take (20s cooldown)";
                case "Goliath":
                    return "Active (H): Stone's Endurance - arms a ward that cuts the next hit you take to 60% (25s cooldown)";
                case "Duergar":
                    return "Active (H): Enlarge - the Enlarge spell: grow larger, press again to return to normal size (unlocks at level 3). Racial spell: Invisibility joins your O/P spell cycle at level 5";
                case "Shellfolk":
                    return "Active (H): Shell Guard - toggle a shell stance that strongly resists blunt/slash/pierce damage but locks your movement while active";
                case "Kobold":
                    return "Passive: Pack Tactics - your attacks deal +20% damage when an ally is within 5m of your target";
                case "Goblin":
                    return "Passive: Small but Fierce - your attacks deal a flat +15% damage";
                case "Bugbear":
                    return "Passive: Surprise Attack - your attacks deal +50% damage, once every 20s";
                case "WoodElf":
                    return "Passive: Fleet of Foot - +8% movement speed";
                case "Gnome":
                    return "Racial cantrip: Minor Illusion, cast from your O/P spell cycle";
                default:
                    return RaceDefsExtra.Description(raceId);
            }
        }

        public static void RegisterLocalization()
        {
            // Registers English text for the ability messages and for the shell effect's name and
            // tooltip. The keys have no $ prefix, while the status effect refers to them with one.
            FefLoc.AddEnglish(LocalizationManager.Instance.GetLocalization(), new Dictionary<string, string>
            {
                ["fairy_race_ability_miss"] = "Nothing in range.",
                ["fairy_race_talon_strike"] = "You rake with diving talons.",
                ["fairy_race_glide_pounce"] = "You pounce from above.",
                ["fairy_race_claw_swipe"] = "You swipe with sharp claws.",
                ["fairy_race_bite"] = "You bite hard - and your wound already starts closing.",
                ["fairy_race_trunk_slam"] = "You slam your trunk into your foe.",
                ["fairy_race_goring_rush"] = "You charge and gore with your horns.",
                ["fairy_race_call_the_tide"] = "A wave slams into your foes.",
                ["fairy_race_call_the_tide_miss"] = "The tide finds nothing to strike.",
                ["fairy_race_hellish_rebuke"] = "Hellfire lashes out.",
                ["fairy_race_serpentblood_poisonspray"] = "You spit a spray of venom.",
                ["fairy_race_reach_blaze"] = "Flame bursts outward, leaving you untouched.",
                ["fairy_race_raven_queen"] = "You vanish into shadow and reappear.",
                ["fairy_race_silent_wings"] = "Your wingbeats fall silent.",
                ["fairy_race_hidden_step"] = "You fade from sight.",
                ["fairy_race_lucky"] = "Luck favors you - the next blow will be softened.",
                ["fairy_race_stones_endurance"] = "You brace like stone against the next blow.",
                ["fairy_race_shell_on"] = "You withdraw into your shell.",
                ["fairy_race_shell_off"] = "You emerge from your shell.",
                ["fairy_se_shelldefense_name"] = "Shell Guard",
                ["fairy_se_shelldefense_tooltip"] = "Withdrawn into your shell - strongly resistant to blunt/slash/pierce damage, but can't move.",
            });
        }
    }
}
