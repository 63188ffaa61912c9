using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Saving throws: a creature's (d20 + its profile's save bonus, advantage against magic with
    /// Magic Resistance), a player's (d20 + their save bonus), and which save a spell calls for. Every
    /// save goes to the dice log as "Success: Goblin DEX save 12+2 = 14 vs DC 13".
    /// </summary>
    public static class FefSaves
    {
        /// <summary>Spells with a save roll it instead of an attack roll.</summary>
        public static ConfigEntry<bool> Enabled;
        /// <summary>The share of damage a cantrip still deals when the save is made (5e: none).</summary>
        public static ConfigEntry<float> CantripSaveDamage;

        public static string LastLine = "";
        public static Character LastSaveTarget;
        public static bool LastSaveOk;
        /// <summary>Self-test switch: every creature save fails.</summary>
        public static bool TestFailAll;

        /// <summary>The save each of the base spells calls for (the data spells carry their own).</summary>
        private static readonly Dictionary<FairyAbility, Abil> s_baseSaves = new Dictionary<FairyAbility, Abil>
        {
            { FairyAbility.SacredFlame, Abil.DEX }, { FairyAbility.PoisonSpray, Abil.CON }, { FairyAbility.AcidSplash, Abil.DEX },
            { FairyAbility.ViciousMockery, Abil.WIS }, { FairyAbility.DeathKnell, Abil.WIS }, { FairyAbility.RadiantBurst, Abil.DEX },
            { FairyAbility.BurningHands, Abil.DEX }, { FairyAbility.Thunderwave, Abil.CON }, { FairyAbility.CharmPerson, Abil.WIS },
            { FairyAbility.Command, Abil.WIS }, { FairyAbility.Entangle, Abil.STR }, { FairyAbility.HoldPerson, Abil.WIS },
            { FairyAbility.IceKnife, Abil.DEX }, { FairyAbility.Shatter, Abil.CON }, { FairyAbility.Moonbeam, Abil.CON },
            { FairyAbility.Fireball, Abil.DEX }, { FairyAbility.LightningBolt, Abil.DEX }, { FairyAbility.CallLightning, Abil.DEX },
            { FairyAbility.SpiritGuardians, Abil.WIS }, { FairyAbility.IceStorm, Abil.DEX }, { FairyAbility.ConeOfCold, Abil.CON },
            { FairyAbility.FlameStrike, Abil.DEX }, { FairyAbility.ChainLightning, Abil.DEX }, { FairyAbility.Sunbeam, Abil.CON },
        };

        public static void Init(ConfigFile cfg)
        {
            Enabled = cfg.Bind("2 House Rules", "SpellSaves", true, FairyRacePlugin.AdminOnly(
                "Spells that call for a saving throw roll the target's save (made: half damage, or none for a cantrip) instead of an attack roll."));
            CantripSaveDamage = cfg.Bind("2 House Rules", "CantripSaveDamage", 0f, FairyRacePlugin.AdminOnly(
                "Share of a cantrip's damage dealt when the target makes its save (0 = none, as in 5e).",
                new AcceptableValueRange<float>(0f, 1f)));
        }

        /// <summary>The save a spell calls for, or null when it hits by attack roll or not at all.</summary>
        public static Abil? SpellSave(FairyAbility a)
        {
            if (FefSpellData.TryGet(a, out FefSpell sd))
            {
                return sd.Save;
            }
            return s_baseSaves.TryGetValue(a, out Abil s) ? s : (Abil?)null;
        }

        /// <summary>Spells that never miss and allow no save (Magic Missile).</summary>
        public static bool AutoHit(FairyAbility a)
        {
            if (FefSpellData.TryGet(a, out FefSpell sd))
            {
                return sd.AutoHit;
            }
            return a == FairyAbility.MagicMissile;
        }

        /// <summary>
        /// A creature's saving throw. magic: against a spell or magical effect (Magic Resistance gives
        /// advantage). A creature immune to the condition the save is against makes it at once;
        /// paralysed, stunned, unconscious or petrified ones fail STR and DEX saves.
        /// </summary>
        public static bool Creature(Character c, Abil a, int dc, bool magic, string label, out string line, Cond? cond = null)
        {
            string who = FefFreeze.Name(c);
            string save = who + " " + FifthEd.AbilNames[(int)a] + " save" + (string.IsNullOrEmpty(label) ? "" : " (" + label + ")");
            FefProfile p = c != null ? FefCreatures.Of(c) : null;
            bool ok;
            if (c == null)
            {
                line = save + ": no target";
                ok = false;
            }
            else if (TestFailAll)
            {
                line = save + " fails (test) vs DC " + dc;
                ok = false;
            }
            else if (cond.HasValue && p != null && p.CondImmune.Contains(cond.Value))
            {
                line = save + ": immune to " + cond.Value.ToString().ToLowerInvariant();
                ok = true;
            }
            else if ((a == Abil.STR || a == Abil.DEX) && (FefCond.Has(c, Cond.Paralyzed) || FefCond.Has(c, Cond.Stunned)
                     || FefCond.Has(c, Cond.Unconscious) || FefCond.Has(c, Cond.Petrified)))
            {
                line = save + " fails automatically (helpless) vs DC " + dc;
                ok = false;
            }
            else
            {
                int adv = 0;
                if (magic && p != null && p.MagicResistance) adv++;
                if (a == Abil.DEX && FefCond.Has(c, Cond.Restrained)) adv--;
                if (FefSubclassLadder.CoronaDisadvantage(c)) adv--;
                // Heightened metamagic: only the first creature's save against the armed cast.
                if (magic && FefClassFeatures.ArmedMeta == "Heightened" && !FefClassFeatures.HeightenedUsed && FefSpellcastingSkill.s_depth > 0) { FefClassFeatures.HeightenedUsed = true; adv--; }
                if (FefSubclassLadder.EldritchStruck(c, magic)) adv--;
                if (FefSubclassLadder.MagicalAmbush(magic)) adv--;
                int bonus = (p != null ? p.SaveBonus(a) : 0) - FefSubclassLadder.BendPenalty(c);
                int roll = FifthEdCombat.RollD20(System.Math.Sign(adv), out int other);
                ok = roll + bonus >= dc;
                line = save + " " + roll + (adv != 0 ? "/" + other : "") + FifthEd.Signed(bonus) + " = " + (roll + bonus) + " vs DC " + dc;
            }
            if (c != null && !ok && !TestFailAll && FefLegendary.TryUseResistance(c))
            {
                line += ", Legendary Resistance: succeeds instead";
                ok = true;
            }
            Record(c, ok, line);
            return ok;
        }

        /// <summary>
        /// A player's saving throw: d20 + their save bonus. normal: a save against a foe, a spell or
        /// the DM, where Inspiration rerolls a miss; false for the background saves (concentration,
        /// the cold, a hazard), which never spend it.
        /// </summary>
        public static bool PlayerSave(Player p, Abil a, int dc, bool normal, string label, out string line, Cond? cond = null)
        {
            string save = FifthEd.AbilNames[(int)a] + " save" + (string.IsNullOrEmpty(label) ? "" : " (" + label + ")");
            bool ok;
            if (p == null)
            {
                line = save + ": nobody";
                ok = false;
            }
            else if (cond.HasValue && FefSubclassLadder.CondImmune(p, cond.Value))
            {
                line = save + ": immune to " + cond.Value.ToString().ToLowerInvariant();
                ok = true;
            }
            else if ((a == Abil.STR || a == Abil.DEX) && (FefCond.Has(p, Cond.Paralyzed) || FefCond.Has(p, Cond.Stunned)
                     || FefCond.Has(p, Cond.Unconscious) || FefCond.Has(p, Cond.Petrified)))
            {
                line = save + " fails automatically (helpless) vs DC " + dc;
                ok = false;
            }
            else
            {
                int adv = 0;
                if (a == Abil.DEX && FefCond.Has(p, Cond.Restrained)) adv--;
                if (FefExhaustion.Level(p) >= 3) adv--;
                bool mad = a == Abil.WIS && FefMadness.WisDisadvantage(p);
                if (mad) adv--;
                if (FefSubclassLadder.SaveAdvantage(p)) adv++; // Zealous Presence
                if ((cond == Cond.Charmed || cond == Cond.Frightened) && FefAuras.CountercharmNear(p)) adv++; // Countercharm
                if (cond == Cond.Petrified && FefCreatureFoods.PetrifyAdvantage(p)) adv++; // the Cockatrice Pie
                if (label == "concentration" && p.GetComponent<FairyTraits>()?.CarefulConcentration == true) adv++; // Careful metamagic
                if (label == "concentration" && FeatsExtra.Has(p, FairyFeat.BattleMage)) adv++; // Battle Mage (War caster)
                int bonus = FifthEd.SaveBonus(p, a);
                int roll = FifthEdCombat.RollD20(System.Math.Sign(adv), out int other);
                int total = roll + bonus;
                ok = total >= dc;
                line = save + " " + roll + (adv != 0 ? "/" + other : "") + FifthEd.Signed(bonus) + " = " + total + " vs DC " + dc
                    + (mad ? " (madness: disadvantage)" : "");
                // On a miss: a portent die, Fanatical Focus's reroll, Dark One's Own Luck, Flash of Genius.
                int portent = ok ? 0 : FefSubclassLadder.UsePortent(p, bonus, dc);
                if (portent > 0) { ok = true; line += ", Portent " + portent + FifthEd.Signed(bonus) + " = " + (portent + bonus); }
                if (!ok && FefSubclassLadder.FanaticalFocus(p))
                {
                    int again = UnityEngine.Random.Range(1, 21);
                    total = again + bonus;
                    ok = total >= dc;
                    line += ", Fanatical Focus " + again + FifthEd.Signed(bonus) + " = " + total;
                }
                int luck = ok ? 0 : FefSubclassLadder.DarkLuck(p, dc - total);
                if (luck > 0) { total += luck; ok = total >= dc; line += ", Dark One's Own Luck +" + luck + " = " + total; }
                int flash = ok ? 0 : FefRunesmith.FlashOfGenius(p, dc - total);
                if (flash > 0) { total += flash; ok = total >= dc; line += ", Flash of Genius +" + flash + " = " + total; }
                // Fortune's Favored (on a miss): a fresh d20, then a minute's wait.
                FairyFeatsExtraState fx = p.GetComponent<FairyFeatsExtraState>();
                if (!ok && FeatsExtra.Has(p, FairyFeat.FortunesFavored) && Time.time >= fx.LuckyReadyAt)
                {
                    fx.LuckyReadyAt = Time.time + 60f;
                    int lucky = UnityEngine.Random.Range(1, 21);
                    total = lucky + bonus;
                    ok = total >= dc;
                    line += ", Fortune's Favored " + lucky + FifthEd.Signed(bonus) + " = " + total;
                }
                // Inspiration (on a miss): spend it for a fresh d20.
                if (!ok && normal && FefDm.UseInspiration(p, FifthEd.AbilNames[(int)a] + " save"))
                {
                    int second = UnityEngine.Random.Range(1, 21);
                    ok = second + bonus >= dc;
                    line += ", Inspiration " + second + FifthEd.Signed(bonus) + " = " + (second + bonus);
                }
            }
            Record(p, ok, line);
            return ok;
        }

        /// <summary>A player's save for half: 0.5 when it's made, 1 when it isn't.</summary>
        public static float PlayerSaveForHalf(Player p, Abil a, int dc, string label)
        {
            bool ok = PlayerSave(p, a, dc, true, label, out string line);
            p?.Message(MessageHud.MessageType.TopLeft, FefLoc.L(label + ": " + line + (ok ? " - half damage" : " - full damage")));
            return ok ? 0.5f : 1f;
        }

        /// <summary>A creature's save against the local player's spell save DC and the spell being cast.</summary>
        public static bool SpellSave(Character c, Abil a, Cond? cond = null)
        {
            Player me = Player.m_localPlayer;
            int dc = me != null ? FifthEd.SpellSaveDC(me) : 13;
            string label = FairyCombat.CurrentSpell.HasValue ? FairyCombat.CurrentSpell.Value.ToString() : "spell";
            bool ok = Creature(c, a, dc, true, label, out string _, cond);
            ShowSaveText(c, ok, a);
            return ok;
        }

        /// <summary>Floats "DEX save!" or "failed DEX save" over the creature.</summary>
        public static void ShowSaveText(Character c, bool saved, Abil a)
        {
            if (c == null || DamageText.instance == null)
            {
                return;
            }
            string ab = FifthEd.AbilNames[(int)a];
            DamageText.instance.ShowText(saved ? DamageText.TextType.Immune : DamageText.TextType.Weak, c.GetTopPoint(),
                saved ? ab + " save!" : "failed " + ab + " save", c == Player.m_localPlayer);
        }

        private static void Record(Character c, bool ok, string line)
        {
            LastLine = line;
            LastSaveTarget = c;
            LastSaveOk = ok;
            FefDiceLog.Add((ok ? "Success: " : "Failure: ") + line);
        }
    }
}
