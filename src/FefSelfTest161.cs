/*
 * Runs a second set of in-game checks through the caller's Step and Log delegates, failing a check
 * by throwing from E. They pin cantrip damage dice by character level and which spells get that
 * step, the Strength slowdown in heavy armor and its tooltip warning, armor proficiency by class,
 * multiclass, race, domain and feats, and a limit of three attuned items. Wherever a check changes
 * static state (FairyCombat.CurrentSpell, FefArmorRules.TestProficiency, FefAttune.TestOn), it
 * saves the old value and restores it in finally, and the attunement check also strips the
 * attunements and swords it created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    /// Self-test for the v161 round of fixes.
    public static class FefSelfTest161
    {
        /// <summary>
        /// Throws with the message when the condition is false, ending the current check.
        /// </summary>
        private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        public static System.Collections.IEnumerator Run(Player player, FefSelfTest120.StepFn Step,
            Action<string> Log)
        {
            yield return Step("v161 cantrip dice by level", () =>
            {
                // levels 1..20 across every tier break
                var expected = new Dictionary<int, float>
                {
                    { 1, 1f }, { 4, 1f }, { 5, 2f }, { 10, 2f }, { 11, 3f },
                    { 12, 3f }, { 16, 3f }, { 17, 4f }, { 20, 4f },
                };
                // Each level must map to its dice count: 1 at levels 1-4, 2 at 5-10, 3 at 11-16
                // and 4 at 17-20, with pairs on both sides of every break.
                foreach (var kv in expected)
                    E(Mathf.Approximately(FefCantripTiers.Dice(kv.Key), kv.Value),
                        "cantrip dice at level " + kv.Key + ": " + FefCantripTiers.Dice(kv.Key)
                        + ", want " + kv.Value);
                // Damage cantrips count; a levelled spell such as Fireball and cantrips without
                // damage such as Blade Guard and Shillelagh must not.
                E(FefCantripTiers.DamageCantrip(FairyAbility.FireBolt)
                  && FefCantripTiers.DamageCantrip(FairyAbility.SacredFlame)
                  && FefCantripTiers.DamageCantrip(FairyAbility.ViciousMockery),
                    "a damage cantrip isn't counted as one");
                E(!FefCantripTiers.DamageCantrip(FairyAbility.Fireball)
                  && !FefCantripTiers.DamageCantrip(FairyAbility.BladeGuard)
                  && !FefCantripTiers.DamageCantrip(FairyAbility.Shillelagh),
                    "a levelled spell or a duration-only cantrip took the cantrip step");

                // the step the cast actually takes - while CurrentSpell is set
                var saved = FairyCombat.CurrentSpell;
                // CurrentSpell is static state, so the saved value is put back in finally whatever
                // happens inside.
                try
                {
                    // The player's real level is used so the live Fire Bolt step can be compared
                    // with Dice(level).
                    int level = PlayerLevel.Level(player);
                    FairyCombat.CurrentSpell = FairyAbility.FireBolt;
                    float bolt = FefCantripTiers.ForCurrentCast(player);
                    FairyCombat.CurrentSpell = FairyAbility.Fireball;
                    float fireball = FefCantripTiers.ForCurrentCast(player);
                    FairyCombat.CurrentSpell = null;
                    float nothing = FefCantripTiers.ForCurrentCast(player);
                    Log.Invoke("  level " + level + ": Fire Bolt step " + bolt + ", Fireball " + fireball
                        + ", nothing cast " + nothing + (FefCantripTiers.Enabled ? "" : " (CantripDamageTiers is off)"));
                    // A levelled spell or no spell at all must get a step of exactly 0.
                    E(fireball == 0f && nothing == 0f, "the cantrip step reached a levelled spell or no cast at all");
                    // With the setting off, even Fire Bolt gets 0; with it on, the step must equal
                    // the table, e.g. 2 at level 7.
                    E(FefCantripTiers.Enabled
                        ? Mathf.Approximately(bolt, FefCantripTiers.Dice(level))
                        : bolt == 0f, "Fire Bolt's step while casting is wrong");
                }
                finally
                {
                    FairyCombat.CurrentSpell = saved;
                }
            }, 0.1f);

            yield return Step("v161 heavy armor Strength", () =>
            {
                var heavy = FefArmor.ArmorKind.Heavy;
                // Expected slowdown is the configured HeavySlow clamped to [0, 0.5], or 0.10 when
                // there is no setting; a configured 0.8 is therefore expected as 0.5.
                float slow = FefArmorRules.HeavySlow != null
                    ? Mathf.Clamp(FefArmorRules.HeavySlow.Value, 0f, 0.5f) : 0.10f;
                // 12 STR is 1 short of the 13 heavy armor needs
                E(Mathf.Approximately(FefArmorRules.StrengthSlow(heavy, 12, 13, "Human"), slow),
                    "STR 12 in heavy armor (needs 13) isn't slowed");
                // Meeting or exceeding the requirement gives no slow, as in 13 of 13 and 18 of 15.
                E(FefArmorRules.StrengthSlow(heavy, 13, 13, "Human") == 0f
                  && FefArmorRules.StrengthSlow(heavy, 18, 15, "Human") == 0f,
                    "slowed with enough Strength");
                E(FefArmorRules.StrengthSlow(FefArmor.ArmorKind.Medium, 6, 13, "Human") == 0f
                  && FefArmorRules.StrengthSlow(FefArmor.ArmorKind.None, 6, 13, "Human") == 0f,
                    "slowed out of heavy armor");
                // Dwarf races are exempt even at STR 8 against a requirement of 13.
                E(FefArmorRules.StrengthSlow(heavy, 8, 13, "Dwarf") == 0f
                  && FefArmorRules.StrengthSlow(heavy, 8, 13, "HighlandDwarf") == 0f,
                    "a dwarf was slowed by heavy armor");
                // A requirement of 0 turns the rule off, even at STR 3.
                E(FefArmorRules.StrengthSlow(heavy, 3, 0, "Human") == 0f,
                    "HeavyArmorStrength 0 doesn't turn it off");

                // the tooltip: a test chest piece weighty enough to count as heavy armor
                var piece = new ItemDrop.ItemData();
                // A Chest item type with weight 17 is what must make PieceKind class this test
                // piece as heavy.
                piece.m_shared = new ItemDrop.ItemData.SharedData
                {
                    m_name = "v161 plate", m_itemType = ItemDrop.ItemData.ItemType.Chest,
                    m_armor = 20f, m_weight = 17f,
                };
                E(FefArmorRules.PieceKind(piece) == heavy, "a 17 weight chest piece isn't heavy");
                int score = FifthEd.Score(player, Abil.STR);
                // The tooltip must warn about Strength exactly when the player's live STR, the
                // configured requirement and race would cause a slowdown.
                bool underSized = FefArmorRules.StrengthSlow(heavy, score,
                    FefArmorRules.StrengthNeeded, Race.Get(player)) > 0f;
                var problems = FefItemCompat.Problems(player, piece);
                Log.Invoke("  STR " + score + ", needs " + FefArmorRules.StrengthNeeded + ", race " + Race.Get(player)
                    + ": " + (problems.Count == 0 ? "suits you" : string.Join(" | ", problems)));
                E(problems.Any(x => x.Contains("Strength")) == underSized,
                    underSized ? "the tooltip doesn't say heavy armor needs more Strength"
                               : "the tooltip asks for Strength you have");
                // Logs the slowdown for the armor actually worn; there is no assertion here.
                var armor = FefArmor.Kind(player);
                Log.Invoke("  you wear " + armor + " armor: slowed by "
                    + FefArmorRules.StrengthSlow(armor, score, FefArmorRules.StrengthNeeded, Race.Get(player)));
            }, 0.1f);

            yield return Step("v161 armor proficiency", () =>
            {
                // Base proficiency by class: none for wizard and monk, light for rogue and bard,
                // medium for druid and barbarian, heavy for fighter and paladin.
                E(Prof("Wizard") == FefArmor.ArmorKind.None
                  && Prof("Monk") == FefArmor.ArmorKind.None, "a wizard or monk is proficient with armor");
                E(Prof("Rogue") == FefArmor.ArmorKind.Light && Prof("Bard") == FefArmor.ArmorKind.Light,
                    "rogue/bard aren't light");
                E(Prof("Druid") == FefArmor.ArmorKind.Medium && Prof("Barbarian") == FefArmor.ArmorKind.Medium,
                    "druid/barbarian aren't medium");
                E(Prof("Fighter") == FefArmor.ArmorKind.Heavy && Prof("Paladin") == FefArmor.ArmorKind.Heavy,
                    "fighter/paladin aren't heavy");
                // Clerics depend on domain: Life gives heavy, LoreDomain medium.
                E(Prof("Cleric", dom: "Life") == FefArmor.ArmorKind.Heavy
                  && Prof("Cleric", dom: "LoreDomain") == FefArmor.ArmorKind.Medium, "cleric domains are wrong");
                // A multiclass adds only part of that class's armor: Wizard into Fighter yields
                // medium, and Wizard into Barbarian yields nothing.
                E(Prof("Wizard", "Fighter") == FefArmor.ArmorKind.Medium,
                    "a wizard multiclassed into fighter should get medium (not heavy)");
                E(Prof("Wizard", "Barbarian") == FefArmor.ArmorKind.None, "multiclassing into barbarian gave armor");
                // Race and training feats can raise proficiency on their own, as for a highland
                // dwarf sorcerer, a monk with heavy training or a wizard with light training.
                E(Prof("Sorcerer", race: "HighlandDwarf") == FefArmor.ArmorKind.Medium,
                    "highland dwarf armor training missing");
                E(Prof("Monk", heavy: true) == FefArmor.ArmorKind.Heavy
                  && Prof("Wizard", light: true) == FefArmor.ArmorKind.Light,
                    "armor training feats don't grant proficiency");

                // the live answer
                bool saved = FefArmorRules.TestProficiency;
                // TestProficiency is switched on only for the live check and restored in finally,
                // with Forget called on both sides of the change.
                try
                {
                    FefArmorRules.TestProficiency = true;
                    FefArmorRules.Forget();
                    var worn = FefArmor.Kind(player);
                    var allowed = FefArmorRules.ProficientUpTo(player);
                    bool untrained = FefArmorRules.Untrained(player);
                    Log.Invoke("  you: " + PlayerClass.Get(player) + ", wear " + worn + ", proficient up to "
                        + allowed + (untrained ? " - untrained" : ""));
                    // Untrained must be true exactly when the worn kind's enum value is greater
                    // than the allowed kind's value.
                    E(untrained == ((int)worn > (int)allowed), "the live untrained answer doesn't match");
                }
                finally
                {
                    FefArmorRules.TestProficiency = saved;
                    FefArmorRules.Forget();
                }
            }, 0.1f);

            yield return Step("v161 attunement: three at most", () =>
            {
                int limit = FefAttune.Limit;
                E(limit == 3, "the attunement limit is " + limit);
                var made = new List<ItemDrop.ItemData>();
                // Items attuned before the test are remembered so the cleanup removes only the
                // attunements this check created.
                var preAttuned = new HashSet<ItemDrop.ItemData>(FefAttune.Candidates(player).Where(
                    FefAttune.Attuned));
                bool saved = FefAttune.TestOn;
                try
                {
                    FefAttune.TestOn = true;
                    // Four swords, with FlameTongue used twice, each tagged under fef_ench, so the
                    // fourth attunement would go past the limit of three.
                    foreach (string brand in new[] { "FlameTongue", "FrostBrand", "Lightning", "FlameTongue" })
                    {
                        var sword = player.GetInventory()
                            .AddItem("SwordBronze", 1, 1, 0, 0L, "", false, false);
                        // A null result means the sword couldn't be added, which aborts the check
                        // before any attuning.
                        E(sword != null, "the inventory is full");
                        sword.m_customData["fef_ench"] = brand;
                        made.Add(sword);
                    }
                    int before = FefAttune.Candidates(player).Count(FefAttune.Attuned);
                    string last = "";
                    // Only the last AttuneItem message is kept, and it must be a refusal
                    // containing already.
                    foreach (var sword in made) last = FefAttune.AttuneItem(player, sword, true);
                    int after = FefAttune.Candidates(player).Count(FefAttune.Attuned);
                    Log.Invoke("  attuned before " + before + ", after " + after + "; the last try: " + last);
                    // Requiring exactly 3 assumes the player starts with no attuned candidates;
                    // the before count is logged so that can be checked.
                    E(after == 3, "attuned to " + after + " items, want 3");
                    E(last.Contains("already"), "the fourth attunement wasn't refused");
                }
                finally
                {
                    // Cleanup removes the fef_attuned mark from items this test attuned, restores
                    // TestOn, and then removes the swords it made.
                    foreach (var c in FefAttune.Candidates(player))
                        if (FefAttune.Attuned(c) && !preAttuned.Contains(c))
                            c.m_customData.Remove("fef_attuned");
                    FefAttune.TestOn = saved;
                    foreach (var sword in made)
                        if (sword != null) player.GetInventory().RemoveItem(sword);
                }
            }, 0.3f);
        }

        /// <summary>
        /// Named optional arguments default to a Human with no multiclass, no domain and no
        /// training feats, so each check above states only what differs.
        /// </summary>
        internal static FefArmor.ArmorKind Prof(string cls, string multi = null, string race = "Human",
            string dom = null, bool light = false, bool medium = false, bool heavy = false)
        {
            return FefArmorRules.ProficientUpTo(cls, multi, race, dom, light, medium, heavy);
        }
    }
}
