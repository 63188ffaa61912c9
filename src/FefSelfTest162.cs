/*
 * Runs a fixed sequence of self-test steps for racial traits. Each step is built as a named check
 * lambda, handed to the caller's Step function and yielded through Run. The checks cover natural
 * weapons, swimming and breath, size, natural armor, sunlight sensitivity, Feline Agility, Deep
 * Gnome, Dwarf and Gnome abilities. Later steps read values and objects set by earlier ones
 * through locals shared across the lambdas, so the steps must keep their order. The final step
 * destroys every spawned object and restores the player's starting race and health.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// v162 self-test scenarios.
    /// The "v162 cleanup" step runs last and removes all scenario objects.
    /// </summary>
    public static class FefSelfTest162
    {
        /// <summary>
        /// Turns each failed check into an exception carrying the given message, which ends the
        /// lambda at the first failed assertion.
        /// </summary>
        private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        /// <summary>
        /// Forwards every object yielded by Steps, so a caller's coroutine can drive the sequence
        /// one step at a time.
        /// </summary>
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            foreach (object b in Steps(player, Step, Log)) yield return b;
        }

        private static FairyRaceAbilityState State(Player p) => p.GetComponent<FairyRaceAbilityState>();
        private static FefRaceBodyState Body(Player p) => p.GetComponent<FefRaceBodyState>();

        /// <summary>
        /// Uses reflection to zero the private ready-at timestamps before a step triggers an
        /// ability, so cooldowns left over from earlier steps are cleared.
        /// </summary>
        private static void ResetCooldowns(Player p)
        {
            FairyRaceAbilityState s = State(p);
            AccessTools.Field(typeof(FairyRaceAbilityState), "_abilityReadyAt").SetValue(s, 0f);
            AccessTools.Field(typeof(FairyRaceAbilityState), "_secondaryReadyAt").SetValue(s, 0f);
        }

        /// <summary>
        /// Calls the private TriggerSecondary through reflection, passing the race name as its only
        /// argument.
        /// </summary>
        private static void Secondary(Player p, string race)
        {
            AccessTools.Method(typeof(FairyRaceAbilityState), "TriggerSecondary")
                .Invoke(State(p), new object[] { race });
        }

        /// <summary>
        /// race0 and hp0 are captured before any step changes the player, and the cleanup step
        /// restores them; every spawned object goes into placed so cleanup can destroy it.
        /// </summary>
        private static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            string race0 = Race.Get(player);
            float hp0 = player.GetHealth();
            List<GameObject> placed = new List<GameObject>();

            // 1. Per-race weapon / swim values (pure functions)
            yield return Step("v162 trait values per race", () =>
            {
                // NaturalWeapon returns a tuple of die size (Item1) and damage type (Item2).
                E(FefRaceBody.NaturalWeapon("Shellfolk").Item1 == 4 && FefRaceBody.NaturalWeapon("Shellfolk").Item2 == HitData.DamageType.Slash, "tortle claws d4 slashing");
                E(FefRaceBody.NaturalWeapon("Catfolk").Item1 == 4, "tabaxi claws d4");
                E(FefRaceBody.NaturalWeapon("Minotaur").Item1 == 6 && FefRaceBody.NaturalWeapon("Minotaur").Item2 == HitData.DamageType.Pierce, "minotaur horns d6 piercing");
                // A die size of 0 marks a race with no natural weapon.
                E(FefRaceBody.NaturalWeapon("Human").Item1 == 0 && FefRaceBody.NaturalWeapon("Dwarf").Item1 == 0, "no claws for humans / dwarves");
                // Only the pair die 4 with second argument 1f is pinned, and it must give exactly
                // 12.
                E(Mathf.Approximately(FefRaceBody.NaturalWeaponDamage(4, 1f), 12f), "d4 face 4 = 12 damage");
                foreach (string swimmer in new[] { "Triton", "Tidekin", "Lizardfolk", "Shellfolk" })
                    E(FefRaceBody.HasSwimSpeed(swimmer) && FefRaceBody.SwimSpeedBonus(swimmer) > 0.4f && FefRaceBody.SwimStaminaSaving(swimmer) > 0.4f, swimmer + " swims fast");
                E(!FefRaceBody.HasSwimSpeed("Human") && FefRaceBody.SwimSpeedBonus("Dwarf") == 0f, "no swim speed for others");
                E(FefRaceBody.HoldBreathMinutes("Lizardfolk", 0) == 15f, "lizardfolk 15 minutes");
                E(FefRaceBody.HoldBreathMinutes("Shellfolk", 0) == 60f, "shellfolk 1 hour");
                // The amphibious races must give infinity whatever the modifier; both 0 and -1 are
                // tried.
                E(float.IsPositiveInfinity(FefRaceBody.HoldBreathMinutes("Triton", 0)) && float.IsPositiveInfinity(FefRaceBody.HoldBreathMinutes("Tidekin", -1)), "amphibious");
                // 1 minute plus the modifier: with 2 the result is 1 + 2 = 3.
                E(FefRaceBody.HoldBreathMinutes("Human", 2) == 3f, "PHB 1 + CON");
                // With -3, 1 - 3 = -2 is below the minimum, so the result is clamped up to 0.5
                // minutes.
                E(FefRaceBody.HoldBreathMinutes("Human", -3) == 0.5f, "PHB minimum 30 s");
                // Minutes times seconds-per-minute: 15 × 10 = 150, and a factor of 0 gives 0.
                E(FefRaceBody.BreathSeconds(15f, 10f) == 150f && FefRaceBody.BreathSeconds(3f, 0f) == 0f, "breath seconds");
                E(float.IsPositiveInfinity(FefRaceBody.BreathSeconds(float.PositiveInfinity, 10f)), "infinite breath stays infinite");
                // Only the prefix is compared, and the failure message carries the full text to
                // show a mismatch.
                E(FefRaceBody.SizeText("Halfling").StartsWith("Small (85%"), "halfling size: " + FefRaceBody.SizeText("Halfling"));
                E(FefRaceBody.SizeText("Goliath").StartsWith("Medium, large build (110%"), "goliath size: " + FefRaceBody.SizeText("Goliath"));
                E(FefRaceBody.SizeText("Human").StartsWith("Medium (100%"), "human size");
                E(FefRaceBody.SizeText("Fairy").StartsWith("Small (70%"), "fairy size");
                Log("  sizes: halfling " + FefRaceBody.SizeText("Halfling") + ", minotaur " + FefRaceBody.SizeText("Minotaur"));
            }, 0.2f);

            // 2. Natural armor floor
            yield return Step("v162 natural armor floor", () =>
            {
                // An unarmored Shellfolk's AC of 12 is raised to the floor of 17, a higher AC is
                // kept, and wearing body armor turns the floor off.
                E(FefRaceBody.ApplyNaturalArmorFloor("Shellfolk", 12, false) == 17, "12 -> 17");
                E(FefRaceBody.ApplyNaturalArmorFloor("Shellfolk", 19, false) == 19, "19 stays 19");
                E(FefRaceBody.ApplyNaturalArmorFloor("Shellfolk", 12, true) == 12, "body armor: no floor");
                E(FefRaceBody.ApplyNaturalArmorFloor("Human", 12, false) == 12, "humans have no shell");
                Race.Set(player, "Shellfolk");
                var lines = new List<string>();
                int ac = FefArmor.AC(player, lines);
                bool unarmored = FefArmor.Kind(player) == FefArmor.ArmorKind.None;
                Log("  shellfolk AC " + ac + " (" + string.Join(", ", lines) + "), no body armor: " + unarmored);
                // The live AC can only be held to the floor when the player wears no body armor,
                // because armor turns the floor off.
                if (unarmored) E(ac >= 17, "unarmored shellfolk AC " + ac + " < 17");
                Race.Set(player, "Lizardfolk");
                E(FefRaceTraits.NaturalArmor(player) == 13 + FifthEd.Mod(player, Abil.DEX), "lizardfolk 13 + DEX");
                // The one-argument form must match 15 minutes times the configured
                // seconds-per-minute.
                E(FefRaceBody.BreathSeconds(player) == FefRaceBody.BreathSeconds(15f, FefRaceBody.HoldBreathSecondsPerMinute.Value), "lizardfolk breath seconds");
            }, 0.3f);

            // 3. Sunlight sensitivity
            Character boar = null;
            yield return Step("v162 sunlight sensitivity", () =>
            {
                // Only daylight with no blocker counts; each following case sets exactly one
                // blocker flag, and that flag alone must veto.
                E( FefRaceBody.SunlightApplies(true, false, false, false, false), "open daylight");
                E(!FefRaceBody.SunlightApplies(false, false, false, false, false), "night");
                E(!FefRaceBody.SunlightApplies(true,  true,  false, false, false), "dungeon");
                E(!FefRaceBody.SunlightApplies(true,  false, true,  false, false), "under a roof");
                E(!FefRaceBody.SunlightApplies(true,  false, false, true,  false), "mistlands");
                E(!FefRaceBody.SunlightApplies(true,  false, false, false, true),  "storm-dark sky");
                E(FefRaceBody.HasSunlightSensitivity("Drow") && FefRaceBody.HasSunlightSensitivity("Duergar") && FefRaceBody.HasSunlightSensitivity("Kobold"), "drow / duergar / kobold");
                E(!FefRaceBody.HasSunlightSensitivity("Human") && !FefRaceBody.HasSunlightSensitivity("DeepGnome"), "others aren't");
                Race.Set(player, "Drow");
                // ForceSun overrides sunlight detection: false forces shade here, true forces sun
                // later, and null removes the override.
                FefRaceBody.ForceSun = false;
                // If the Boar prefab is missing, boar stays null and the attack-disadvantage check
                // in the glare step is skipped.
                GameObject prefab = ZNetScene.instance.GetPrefab("Boar");
                if (prefab != null)
                {
                    GameObject go = UnityEngine.Object.Instantiate(prefab, player.transform.position + player.transform.forward * 6f, Quaternion.identity);
                    placed.Add(go);
                    boar = go.GetComponent<Character>();
                }
            }, 0.7f);

            int passiveShade = 0;
            yield return Step("v162 sunlight: in the shade", () =>
            {
                // The shade baseline for passive Perception is taken here, before forced sun is
                // switched on for the next step.
                E(!FefRaceBody.InSunlight(player), "forced shade still reads sunlight");
                passiveShade = FefSkills.Passive(player, Skill.Perception);
                FefRaceBody.ForceSun = true;
            }, 0.7f);

            yield return Step("v162 sunlight: in the glare", () =>
            {
                E(FefRaceBody.InSunlight(player), "forced sun not picked up");
                int raw = FefSkills.Passive(player, Skill.Perception);
                // The penalty must be exactly 5; for example a shade value of 14 must read 9 in
                // the glare.
                E(raw == passiveShade - 5, "passive Perception " + passiveShade + " -> " + raw + " (want -5)");
                if (boar != null)
                {
                    var reasons = new List<string>();
                    // Advantage fills reasons with its labels; a "sunlight" entry must appear.
                    FifthEdCombat.Advantage(player, boar, new HitData(), reasons);
                    E(reasons.Contains("sunlight"), "no sunlight disadvantage: " + string.Join(", ", reasons));
                }
                else Log("  (no boar prefab - attack disadvantage not checked)");
                // ForceSun stays true while the race changes to Human, so the next step checks
                // that forced sun does not apply to a race without sensitivity.
                Race.Set(player, "Human");
            }, 0.7f);

            yield return Step("v162 sunlight: humans don't mind", () =>
            {
                E(!FefRaceBody.InSunlight(player), "a human squints");
                FefRaceBody.ForceSun = null;
            }, 0.2f);

            // 4. Feline Agility
            yield return Step("v162 feline agility", () =>
            {
                // Pins three argument pairs: (6, 0) and (0, 60) count as recharged, (5, 30) does
                // not.
                E(FefRaceBody.FelineRecharged(6f, 0f) && FefRaceBody.FelineRecharged(0f, 60f) && !FefRaceBody.FelineRecharged(5f, 30f), "recharge rule");
                Race.Set(player, "Catfolk");
                ResetCooldowns(player);
                FefRaceBodyState b = Body(player);
                // Marks the trait ready with no active window before triggering, so the outcome
                // does not depend on earlier state.
                b.FelineReady = true; b.FelineUntil = 0f;
                Secondary(player, "Catfolk");
                E(b.FelineActive && !b.FelineReady, "didn't start");
                StatusEffect se = player.GetSEMan().GetStatusEffect("SE_RaceTraits".GetStableHashCode());
                // The speed check is skipped if the player is swimming or the SE_RaceTraits status
                // effect is missing.
                if (se != null && !player.IsSwimming())
                {
                    float sp = 5f;
                    se.ModifySpeed(5f, ref sp, player, Vector3.forward);
                    // A base speed of 5 must come out as 10, doubled while the trait is active.
                    E(Mathf.Approximately(sp, 10f), "speed " + sp + " (want 10)");
                }
                else Log("  (no SE_RaceTraits on the player - speed not checked)");
                string tileName;
                // The secondary ability's tile is keyed "R2" in the name map.
                E(FefAbilityCd.Names(player).TryGetValue("R2", out tileName) && tileName.Contains("Feline Agility"), "no J tile name");
                b.FelineUntil = 0f;
                // Ends the active window and backdates the last use by 61 seconds, one beyond the
                // 60 in the recharge check, so the next step expects the trait to be ready again.
                b.FelineUsedAt = Time.time - 61f;
            }, 0.5f);

            yield return Step("v162 feline agility recharged", () =>
            {
                E(Body(player).FelineReady, "didn't recharge after the cooldown");
                Race.Set(player, "Minotaur");
                FefRaceBodyState b = Body(player);
                // A horn charge stamped now must count as a dash; the stamp is pushed back to -999
                // so it does not affect later steps.
                b.LastHornChargeAt = Time.time;
                E(b.JustDashed, "horn charge doesn't count as a dash");
                b.LastHornChargeAt = -999f;
                E(FairyRaceAbilities.AbilityDescription("Minotaur").Contains("Hammering Horns"), "minotaur text");
            }, 0.2f);

            // 5. Deep Gnome
            yield return Step("v162 deep gnome", () =>
            {
                Race.Set(player, "DeepGnome");
                ResetCooldowns(player);
                // The primary ability must start Blur on FairyTraits, and the secondary one must
                // start hidden-step camouflage.
                State(player).TriggerAbility("DeepGnome");
                E(player.GetComponent<FairyTraits>().BlurActive, "no blur");
                Secondary(player, "DeepGnome");
                E(FairyRaceAbilityState.HiddenStepActive(player), "no stone camouflage");
            }, 0.3f);

            // 6. Dwarven Fortitude
            int dice0 = 0;
            yield return Step("v162 dwarven fortitude", () =>
            {
                Race.Set(player, "Dwarf");
                ResetCooldowns(player);
                FifthEd.State fed = FifthEd.GetState(player);
                // If no hit dice are left, used dice are reset to 0 so one can be spent and the
                // decrement check can pass.
                if (FifthEd.HitDiceLeft(player) == 0) { fed.HitDiceUsed = 0; FifthEd.Save(player, fed); }
                dice0 = FifthEd.HitDiceLeft(player);
                // Health is lowered by 30, but never below 1, so the healing can be measured.
                player.SetHealth(Mathf.Max(1f, player.GetMaxHealth() - 30f));
                float hp = player.GetHealth();
                State(player).TriggerAbility("Dwarf");
                E(FefClassFeatures.Dodging(player), "not dodging");
                E(FifthEd.HitDiceLeft(player) == dice0 - 1, "hit dice " + dice0 + " -> " + FifthEd.HitDiceLeft(player));
                E(player.GetHealth() > hp, "no healing");
                // The state is read again after the trigger, then the spent die is given back; Max
                // keeps the used count from going below 0.
                fed = FifthEd.GetState(player);
                fed.HitDiceUsed = Mathf.Max(0, fed.HitDiceUsed - 1);
                FifthEd.Save(player, fed);
            }, 0.3f);

            // 7. Gnome Engineering: Tinker
            GameObject fire = null;
            yield return Step("v162 gnome tinker: place a cold fire", () =>
            {
                Race.Set(player, "Gnome");
                ResetCooldowns(player);
                Inventory inv = player.GetInventory();
                // Two Wood and two Resin are added so the ability has materials to spend.
                inv.AddItem("Wood", 2, 1, 0, 0L, "", false, false);
                inv.AddItem("Resin", 2, 1, 0, 0L, "", false, false);
                GameObject prefab = ZNetScene.instance.GetPrefab("fire_pit");
                E(prefab != null, "no fire_pit prefab");
                Vector3 pos = player.transform.position + player.transform.forward * 2f;
                RaycastHit hit;
                // Casts down 4 units from 1.5 above the target on terrain, static, default and
                // piece layers to set the fire on the ground; if nothing is hit, the player's
                // height is used.
                pos.y = Physics.Raycast(pos + Vector3.up * 1.5f, Vector3.down, out hit, 4f,
                    LayerMask.GetMask(new[] { "terrain", "static_solid", "Default", "piece" }),
                    QueryTriggerInteraction.Ignore) ? hit.point.y : player.transform.position.y;
                fire = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
                placed.Add(fire);
            }, 0.5f);

            yield return Step("v162 gnome tinker: light it", () =>
            {
                Fireplace hearth = fire.GetComponent<Fireplace>();
                // Fuel is set to 0 first, so any fuel after the trigger must come from the
                // ability.
                hearth.m_nview.GetZDO().Set(ZDOVars.s_fuel, 0f);
                Inventory inv = player.GetInventory();
                // Material counts are taken by item name before the trigger, as a base for the
                // spending check.
                int wood0 = inv.CountItems("$item_wood", -1, true), resin0 = inv.CountItems("$item_resin", -1, true);
                State(player).TriggerAbility("Gnome");
                float fuel = hearth.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
                E(fuel >= 1f, "the fire got no fuel");
                // Exactly one Wood and one Resin must be consumed, and the fire must get at least
                // 1 fuel.
                E(inv.CountItems("$item_wood", -1, true) == wood0 - 1 && inv.CountItems("$item_resin", -1, true) == resin0 - 1, "materials not spent");
                E(FairyRaceAbilities.AbilityDescription("Gnome").Contains("Tinker"), "gnome text");
            }, 0.3f);

            // 8. Cleanup — always last
            yield return Step("v162 cleanup", () =>
            {
                // Entries already destroyed compare equal to null in Unity and are skipped.
                foreach (GameObject go in placed)
                {
                    if (go == null) continue;
                    ZNetView nv = go.GetComponent<ZNetView>();
                    // Objects with a valid ZNetView are removed through ZNetScene, which destroys
                    // the networked object; all others are destroyed locally.
                    if (nv != null && nv.IsValid()) ZNetScene.instance.Destroy(go);
                    else UnityEngine.Object.Destroy(go);
                }
                // Clears any sunlight override left by a step that failed before reaching its own
                // reset.
                FefRaceBody.ForceSun = null;
                Race.Set(player, race0);
                // Restores the starting health, clamped between 1 and the current max health.
                player.SetHealth(Mathf.Min(player.GetMaxHealth(), Mathf.Max(hp0, 1f)));
            }, 0.3f);
        }
    }
}
