/*
 * Resolves the local player's hits on non-player characters as d20 attack rolls and changes the
 * HitData damage in place. Spells that use a saving throw skip the attack roll and scale damage by
 * the save result. Other hits roll the d20 and add a bonus; a target AC is built from its max
 * health plus cover. Advantage and disadvantage are worked out first, then the roll decides crit,
 * hit or glancing blow. The result goes to LastRollText, the dice log, the combat log and floating
 * damage text. Init must bind the config entries before they are read.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Combat rolls as in 5e: fixed weapon damage, d20 + attack bonus vs AC on melee hits to enemies.
    /// AC is derived from max health (level proxy): 10 + tier, up to 19 (bosses +2).
    /// Nat 20 = auto crit (double damage); nat 1 = glancing blow (half damage).
    /// Crits vs helpless also happen on normal rolls, as in 5e.
    /// </summary>
    public static class FifthEdCombat
    {
        public static ConfigEntry<bool> AttackRolls;
        public static ConfigEntry<bool> DeathSaves;
        public static ConfigEntry<float> DeathSaveInterval;
        public static ConfigEntry<string> DownedPose;
        public static ConfigEntry<float> StabilizeSeconds;
        public static ConfigEntry<float> StableWakeSeconds;
        public static ConfigEntry<float> DownedAlertRange;
        public static ConfigEntry<bool> DebugDownedCommand;
        /// <summary>
        /// Holds the last attack line, such as "d20 15/7 + 5 = 20 vs AC 13 (advantage: unseen)", or
        /// the save line when a spell save replaced the roll.
        /// </summary>
        public static string LastRollText;
        /// <summary>Death saves off until the session ends (the dev loop's plmortal): a killing blow kills.</summary>
        public static bool SessionNoDeathSaves;

        /// <summary>
        /// Binds every entry listed above. DownedPose passes a FefChoice as the ConfigDescription's
        /// acceptable values, so only the five listed emotes are accepted.
        /// </summary>
        public static void Init(ConfigFile cfg)
        {
            AttackRolls = cfg.Bind("2 House Rules", "AttackRolls", true,
                FairyRacePlugin.AdminOnly("Your hits roll d20 + attack bonus against the target's armor class: a miss is a glancing blow (half damage), a natural 20 doubles damage. Needs DiceRolls on."));
            DeathSaves = cfg.Bind("2 Rules", "DeathSaves", true,
                FairyRacePlugin.AdminOnly("At 0 health you're Downed and make death saving throws instead of dying at once. Healing gets you back up."));
            DeathSaveInterval = cfg.Bind("2 House Rules", "DeathSaveInterval", 5f,
                FairyRacePlugin.AdminOnly("Seconds between death saving throws while Downed."));
            DownedPose = cfg.Bind("1 Interface", "DownedPose", "rest",
                new ConfigDescription("Emote shown while Downed (everyone sees it).",
                    new FefChoice("rest", "despair", "kneel", "sit", "cower")));
            StabilizeSeconds = cfg.Bind("2 Rules", "StabilizeSeconds", 3f,
                FairyRacePlugin.AdminOnly("How long a teammate holds Use on a Downed player to attempt Stabilize (a DC 10 Medicine check)."));
            StableWakeSeconds = cfg.Bind("2 Rules", "StableWakeSeconds", 10f,
                FairyRacePlugin.AdminOnly("Seconds a stabilized player stays down before waking with 1 health."));
            DownedAlertRange = cfg.Bind("1 Interface", "DownedAlertRange", 150f,
                "Players within this many meters get the 'is down' alert and minimap pin.");
            DebugDownedCommand = cfg.Bind("9 Debug", "DebugDownedCommand", false,
                "Testing only: enables the 'fefdownme' console command, which drops your own character to 0 health (works on dedicated servers, where devcommands don't). Leave off for normal play.");
        }

        /// <summary>AC by tier derived from max health.</summary>
        public static int ArmorClass(Character c)
        {
            // A null target counts as the lowest tier.
            if (c == null) return 10;
            float hp = Mathf.Max(1f, c.GetMaxHealth());
            // Each doubling of max health above 25 adds 1.3 AC, rounded down after the multiply:
            // 200 hp gives 200/25 = 8, log2 = 3, 3 * 1.3 = 3.9, so AC 13. Anything at or below 25
            // hp stays at 10.
            int ac = 10 + Mathf.FloorToInt(Mathf.Log(Mathf.Max(1f, hp / 25f), 2f) * 1.3f);
            ac = Mathf.Clamp(ac, 10, 19);
            // The boss bonus comes after the clamp, so bosses can reach 21.
            if (c.IsBoss()) ac += 2;
            return ac;
        }

        /// <summary>
        /// An active spell replaces the whole formula with the spell attack bonus. Weapons add the
        /// proficiency bonus and the weapon's ability modifier, minus any injury penalty.
        /// </summary>
        public static int AttackBonus(Player p, HitData hit)
        {
            int pb = FifthEd.ProficiencyBonus(p);
            if (FairyCombat.CurrentSpell.HasValue)
                return FifthEd.SpellAttackBonus(p);
            return pb + FefWeaponAbility.Mod(p, hit.m_skill) - FefInjuries.MeleePenalty(p, hit);
        }
        /// <summary>
        /// Stable hashes of the status effect names, for checking the target's effects by hash.
        /// </summary>
        private static readonly int StunHash = StringExtensionMethods.GetStableHashCode("SE_FairyStun");
        private static readonly int FaerieFireHash = StringExtensionMethods.GetStableHashCode("SE_FaerieFire");

        /// <summary>5e advantage/disadvantage with explainable reasons: unseen target, prone (melee), helpless, outlined, high ground. Returns +1 / 0 / -1.</summary>
        public static int Advantage(Player p, Character target, HitData hit, List<string> why)
        {
            bool adv = false, dis = false;
            // Each reason is only recorded when its condition is true. Every condition is still
            // evaluated on each call, because A and D receive values that are already computed, so
            // calls such as ConsumeHelp run on every attack.
            void A(bool on, string r) { if (on) { adv = true; why?.Add(r); } }
            void D(bool on, string r) { if (on) { dis = true; why?.Add(r); } }
            BaseAI ai = target.GetComponent<BaseAI>();
            // Targets without a BaseAI never count as unseen.
            A(ai != null && !ai.IsAlerted(), "unseen");
            A(FairyStatusEffects.Has(target, FairyStatusEffects.Prone) && !hit.m_ranged, "prone");
            A(FairyStatusEffects.Has(target, FairyStatusEffects.Restrained) || FairyStatusEffects.Has(target, StunHash) || target.IsStaggering(), "helpless");
            A(FairyStatusEffects.Has(target, FaerieFireHash), "outlined");
            FairyTraits pt = p.GetComponent<FairyTraits>();
            A(pt != null && (pt.InvisibleActive || pt.GreaterInvisibilityActive), "invisible");
            FairyClassState pcs = p.GetComponent<FairyClassState>();
            A(pcs != null && pcs.RecklessOn && !hit.m_ranged && !FairyCombat.CurrentSpell.HasValue, "reckless");
            // High ground: 2.5 m above the target gives advantage.
            A(p.transform.position.y > target.transform.position.y + 2.5f, "high ground");
            A(FefSidekick.HelpfulNear(p, target), "your expert sidekick helps");
            string uw = FefUnderwater.Why(p, hit);
            // The underwater reason text doubles as the flag: a null reason means no disadvantage.
            D(uw != null, uw);
            D(FefInjuries.RangedDisadvantage(p, hit), "a lost eye");
            // Conditions from FefCond are checked next to the status effect checks. "helpless" can
            // therefore be listed twice when both kinds apply.
            A(FefCond.Has(target, Cond.Paralyzed) || FefCond.Has(target, Cond.Unconscious)
                || FefCond.Has(target, Cond.Petrified), "helpless");
            A(FefCond.Has(target, Cond.Blinded), "it can't see you");
            // The restrained reason only comes from the condition when the restrained status
            // effect hasn't already given advantage as "helpless".
            A(FefCond.Has(target, Cond.Restrained) && !FairyStatusEffects.Has(target, FairyStatusEffects.Restrained), "restrained");
            // The invisibility condition only counts when neither trait invisibility flag already
            // gave advantage.
            A(FefCond.Has(p, Cond.Invisible) && (pt == null || (!pt.InvisibleActive && !pt.GreaterInvisibilityActive)), "invisible");
            D(FefCond.Has(p, Cond.Blinded), "blinded");
            D(FefCond.Has(p, Cond.Restrained), "restrained");
            D(FefCond.Has(p, Cond.Prone), "you're prone");
            D(FefCond.Has(target, Cond.Invisible), "can't see it");
            D(FefCond.Has(target, Cond.Prone) && hit.m_ranged, "prone target at range");
            D(FefExhaustion.Level(p) >= 3, "exhaustion");
            D(FefRaceBody.InSunlight(p), "sunlight");
            D(FefVisuals.HasMark(target, "blurred"), "blurred");
            A(FefSpellData.BuffOn(p, FairyAbility.TrueStrike), "true strike");
            A(FefTeamwork.Flanking(p, target, hit), "flanking");
            A(FefTeamwork.ConsumeHelp(p, "attack"), "helped");
            bool extraAdv = false;
            // Class features can only add advantage here. They write their own reasons into why.
            FefClassFeatures.AdvantageExtra(p, target, hit, ref extraAdv, why);
            if (extraAdv) adv = true;
            D(FairyStatusEffects.Has(p, FairyStatusEffects.Frightened), "frightened");
            D(FairyStatusEffects.Has(p, FairyStatusEffects.Prone), "prone");
            D(p.GetSEMan() != null && p.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectPoison), "poisoned");
            D(p.IsEncumbered(), "encumbered");
            D(hit.m_ranged && !FairyCombat.CurrentSpell.HasValue && EnemyAdjacent(p), "enemy in reach");
            D(!FairyCombat.CurrentSpell.HasValue && FefArmorRules.Untrained(p), "untrained armor");
            // As in 5e, any advantage and any disadvantage cancel to a straight roll, however many
            // reasons each side has.
            if (adv != dis) return adv ? 1 : -1;
            return 0;
        }

        private static bool EnemyAdjacent(Player p)
        {
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsPlayer() || c.IsDead() || c.IsTamed()) continue;
                if (!BaseAI.IsEnemy(p, c)) continue;
                // A squared distance under 6.25 means within 2.5 m. Players, the dead, tamed
                // creatures and non-enemies are skipped.
                if ((c.transform.position - p.transform.position).sqrMagnitude < 6.25f) return true;
            }
            return false;
        }

        public static int RollD20(int advantage, out int other)
        {
            // Random.Range with ints excludes the upper bound, so this gives 1 to 20.
            int r = UnityEngine.Random.Range(1, 21);
            other = 0;
            if (advantage == 0) return r;
            other = UnityEngine.Random.Range(1, 21);
            // With advantage 1 and dice 7 and 15, kept is 15 and other becomes 7 + 15 - 15 = 7. On
            // a straight roll other stays 0.
            int kept = advantage > 0 ? Mathf.Max(r, other) : Mathf.Min(r, other);
            // Other is the die that was not kept.
            other = r + other - kept;
            return kept;
        }

        /// <summary>Rolls for a 5e attack: crit vs AC, otherwise a glancing blow (half damage).</summary>
        public static void AttackRoll(Character target, HitData hit)
        {
            // Only the local player's attacks are rolled. Hits on players keep their damage
            // unchanged.
            Player p = Player.m_localPlayer;
            if (p == null || target == null || target.IsPlayer()) return;
            FairyAbility? casting = FairyCombat.CurrentSpell;
            Vector3 at = hit.m_point + Vector3.up * 0.5f;
            Dmg5 elem = FefDamage.TagOf(hit);
            // An untagged hit from a spell takes the spell's damage type.
            if (elem == Dmg5.None && casting.HasValue) elem = FefDamage.SpellType(casting.Value);
            // The radiant bonus only applies when no true-damage trait did.
            string trueNote = FefDamage.ApplyTrueDamageTraits(target, hit, elem)
                ?? FefDamage.ApplyRadiantBonus(target, hit, elem);
            if (trueNote != null)
                DamageText.instance?.ShowText(DamageText.TextType.Normal, at + Vector3.up * 0.4f, trueNote, true);
            // Unmissable attacks deal their damage as-is.
            if (FefSkipRoll.Next) { FefSkipRoll.Next = false; return; }
            if (casting.HasValue)
            {
                // Spell save instead of attack roll (Sacred Flame and friends).
                if (FefSaves.AutoHit(casting.Value)) return;
                // Save spells only skip the attack roll while saves are enabled. Otherwise they
                // fall through to a normal attack roll below.
                Abil? save = FefSaves.SpellSave(casting.Value);
                if (save.HasValue && FefSaves.Enabled != null && FefSaves.Enabled.Value)
                {
                    // A failed save leaves the full damage. A success scales it, for example 0.5
                    // for a leveled spell.
                    if (FefSaves.SpellSave(target, save.Value))
                    {
                        bool cantrip = SpellAccess.SpellLevel(casting.Value) == 0;
                        // A successful save: cantrips take the configured share (at least half with
                        // Potent Cantrip), leveled spells half.
                        hit.m_damage.Modify(cantrip ? FefSubclassLadder.CantripSaveShare(p, FefSaves.CantripSaveDamage.Value) : 0.5f);
                        FefDamage.MarkSaved(hit);
                    }
                    LastRollText = FefSaves.LastLine;
                    return;
                }
            }
            List<string> why = new List<string>();
            int mode = Advantage(p, target, hit, why);
            // Advantage has already read the True Strike buff, so removing it here spends it on
            // this one attack.
            FefBuffs.Remove(p, FairyAbility.TrueStrike.ToString());
            int d20 = RollD20(mode, out int other);
            // Halfling lucky: reroll natural 1s once.
            if (d20 == 1 && (Race.Get(p) == "Halfling" || Race.Get(p) == "SturdyHalfling"))
                d20 = UnityEngine.Random.Range(1, 21);
            int bonus = AttackBonus(p, hit) + FefClassFeatures.AttackBonusExtra(p, hit, casting.HasValue);
            if (!casting.HasValue && FefSpellData.BuffOn(p, FairyAbility.MagicWeapon)) bonus += 1;
            if (!casting.HasValue && FefFeats120.Owns(p, FairyFeat.WeaponTraining)) bonus += 1;
            if (FairyTraits.BlessedBy(p))
            {
                // Bless adds a d4: Range(1, 5) gives 1 to 4.
                int b = UnityEngine.Random.Range(1, 5);
                bonus += b; why.Add("bless +" + b);
            }
            int ac = ArmorClass(target);
            int cover = FefCover.ForHit(p.GetEyePoint(), target, hit);
            // The cover reason goes into why. With advantage or disadvantage it is listed inside
            // those parentheses; on a straight roll it is shown alone.
            if (cover > 0) { ac += cover; why.Add(FefCover.LastText); }
            int total = d20 + bonus;
            // Spells only crit on a natural 20. Weapons use the class crit range, which can be
            // lower.
            int critRange = casting.HasValue ? 20 : FefClassFeatures.CritRange(p);
            bool helpless = !hit.m_ranged && (FefCond.Has(target, Cond.Paralyzed) || FefCond.Has(target, Cond.Unconscious));
            string rolls = mode > 0 ? " (advantage: " + string.Join(", ", why) + ")"
                : mode < 0 ? " (disadvantage: " + string.Join(", ", why) + ")" : cover > 0 ? " (" + FefCover.LastText + ")" : "";
            LastRollText = "d20 " + d20 + (mode != 0 ? "/" + other : "") + " + " + bonus + " = " + total + " vs AC " + ac + rolls;
            FefDiceLog.Add("Attack " + LastRollText);
            FefBuffs.Remove(p, FairyAbility.Sanctuary.ToString());
            // A roll in the crit range crits even below AC. A melee hit against a paralyzed or
            // unconscious target turns into a crit when it is not a natural 1 and meets AC: total
            // 14 vs AC 14 counts.
            bool crit = d20 >= critRange || helpless && d20 != 1 && !(total < ac);
            // A natural 1 never hits on its own. Any other roll hits when total >= ac.
            bool hitOk = crit || d20 != 1 && !(total < ac);
            string extra = null;
            if (!hitOk && d20 != 1)
            {
                // Precision and Guided Strike can turn a miss into a hit, except on a natural 1.
                // Precision only applies to weapon attacks.
                if (!casting.HasValue && FefClassFeatures.TryPrecision(p, total, ac, out int pBoost)) { hitOk = true; extra = "precision +" + pBoost; }
                else if (FefSubclasses120.TryGuidedStrike(p, total, ac)) { hitOk = true; extra = "guided strike"; }
            }
            // Stalker's Flurry is tried after those checks and has no natural 1 check, so it can
            // rescue any miss.
            if (!hitOk && FefSubclassLadder.StalkersFlurry(p, bonus, ac, out int again)) { hitOk = true; extra = "stalker's flurry " + again; }
            string weaponNote = null;
            if (!casting.HasValue)
            {
                // Weapon class features see the final outcome, including hits rescued above.
                // Spells skip them.
                weaponNote = FefClassFeatures.AfterWeaponRoll(p, target, hit, mode, hitOk, crit, d20, total, ac);
                FefSpellHooks.WeaponRiders(p, target, hit);
            }
            string more = (extra != null ? " - " + extra : "") + (weaponNote != null ? " (" + weaponNote + ")" : "");
            FefCombatLog.RollLine(p, target, LastRollText,
                crit ? (d20 == 20 ? "natural 20, critical hit!" : "critical hit!") :
                hitOk ? "hit" + more : (d20 == 1 ? "natural 1, glancing blow" : "glancing blow (half damage)"));
            // Modify scales every damage type, so a crit doubles all of the hit's damage.
            if (crit) hit.m_damage.Modify(2f); // crit: double damage
            if (crit)
            {
                // The helpless label is only used when the die alone was below the crit range.
                string text = d20 == 20 ? "Natural 20!" : helpless && d20 < critRange ? "Critical! (helpless)" : "Critical " + d20 + "!";
                DamageText.instance?.ShowText(DamageText.TextType.Bonus, at, text + (mode > 0 ? " (advantage)" : "") + more, true);
                if (d20 == 20) CD.Add(p, "fef_nat20", 1);
                // Non-boss targets already under half health are frightened by a crit, with a
                // duration argument of 4.
                if (target.GetHealthPercentage() < 0.5f && !target.IsBoss())
                    FefCond.Apply(target, Cond.Frightened, 4f);
            }
            else if (!hitOk)
            {
                // A miss still deals half damage instead of none.
                hit.m_damage.Modify(0.5f);
                DamageText.instance?.ShowText(DamageText.TextType.Resistant, at,
                    d20 == 1 ? "Natural 1..." : "Glancing (" + total + " vs AC " + ac + (mode < 0 ? ", disadvantage" : "") + ")", true);
            }
            else if (more.Length > 0)
            {
                DamageText.instance?.ShowText(DamageText.TextType.Bonus, at, "Hit" + more, true);
            }
            else if (mode > 0 && UnityEngine.Random.value < 0.35f)
            {
                DamageText.instance?.ShowText(DamageText.TextType.Bonus, at, "Advantage", true);
            }
        }
    }
}
