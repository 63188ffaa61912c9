/*
 * Adds optional class features for rangers, clerics and paladins, all behind one config switch.
 * Init binds that switch, and On reads it. Adjust adds the matching features to a player's feature
 * list. Harness and PrimalAwareness are the Use callbacks of those features. Each callback spends
 * a named resource first and only acts when that succeeds. The Roving, Canny and Tireless helpers
 * are checks that other code calls.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Tasha's optional class features, gated by one config switch so the module can be switched off.
    /// </summary>
    public static class FefOptionalFeatures
    {
        public static ConfigEntry<bool> Enabled;
        /// <summary>
        /// False until Init has bound the entry, so every gated feature stays off before then.
        /// </summary>
        public static bool On => Enabled != null && Enabled.Value;

        /// <summary>
        /// Used both as the feature Id and as the name of the resource that PrimalAwareness spends,
        /// so one name links the list entry to its per-rest charge.
        /// </summary>
        public const string PrimalUsed = "PrimalAwareness";

        /// <summary>
        /// Defaults to false, so the optional features are opt-in.
        /// </summary>
        public static void Init(ConfigFile cfg) => Enabled = cfg.Bind("2 House Rules",
            "OptionalClassFeatures", false,
            FairyRacePlugin.AdminOnly("Tasha's optional class features: the ranger's Deft Explorer and Primal Awareness, and Harness Divine Power for clerics and paladins."));

        // ---- the ranger - Deft Explorer (Tasha's): Canny, Roving, Tireless ----
        static bool Ranger(Player p) => PlayerClass.Get(p) == "Ranger";

        /// <summary>
        /// The shared gate for the Deft Explorer helpers: the switch must be on, the player not
        /// null, and the class exactly "Ranger".
        /// </summary>
        public static bool DeftExplorer(Player p) => On && p != null && Ranger(p);

        public static bool Canny(Player p, Skill s) => s == Skill.Survival && DeftExplorer(p);

        // Roving (level 6): a faster walk and a swim bonus.
        public static float RovingBonus(Player p)
        {
            // Only from level 6. Below that, or for anyone else, the bonus is 0, so callers can
            // add it without checking further.
            if (!DeftExplorer(p) || PlayerLevel.Level(p) < 6) return 0f;
            return 0.17f;
        }

        public static float RovingSwim(Player p)
        {
            if (!DeftExplorer(p) || PlayerLevel.Level(p) < 6) return 0f;
            return 0.5f;
        }

        // Tireless (level 10): a short rest takes off one level of exhaustion.
        public static string OnShortRest(Player p)
        {
            // Null means nothing happened, so the caller can skip the message. At exhaustion 0 it
            // returns early rather than going below zero, and each short rest removes exactly one
            // level.
            if (!DeftExplorer(p) || PlayerLevel.Level(p) < 10 || FefExhaustion.Level(p) <= 0) return null;
            FefExhaustion.Set(p, FefExhaustion.Level(p) - 1, "Tireless");
            return "Tireless: the rest eases your exhaustion.";
        }

        /// Adds the optional features (and the Spell Recall boon) to a player's feature list.
        public static void Adjust(Player p, List<FefClassFeatures.Feature> r)
        {
            // Spell Recall is added before the switch check, so it appears even with the optional
            // features turned off.
            if (p != null && FefEpicBoons.Has(p, "Spell Recall"))
                r.Add(new FefClassFeatures.Feature
                {
                    Id = "SpellRecall", Name = "Spell Recall",
                    Text = "Epic Boon: once per long rest, a spent slot of 4th level or lower comes back.",
                    Use = FefEpicBoons.Recall
                });
            if (!On || p == null) return;

            string cls = PlayerClass.Get(p);
            int level = PlayerLevel.Level(p);
            if (cls == "Ranger" && level >= 3)
            {
                // Drops any PrimevalAwareness entry so Primal Awareness replaces it instead of
                // sitting beside it.
                r.RemoveAll(f => f.Id == "PrimevalAwareness");
                r.Add(new FefClassFeatures.Feature
                {
                    Id = PrimalUsed, Name = "Primal Awareness",
                    Text = "Once per long rest, free: sense the beasts within 150 m (map pins for a minute).",
                    Use = PrimalAwareness
                });
            }
            // Clerics qualify from level 2 and paladins from level 3. The slot level in the text
            // is computed when the list is built.
            if ((cls == "Cleric" && level >= 2) || (cls == "Paladin" && level >= 3))
                r.Add(new FefClassFeatures.Feature
                {
                    Id = "HarnessDivinePower", Name = "Harness Divine Power",
                    Text = "Channel Divinity: regain a spell slot of up to level " + HarnessLevel(p) + ".",
                    Use = Harness
                });
        }

        // ---- a cleric or paladin - Harness Divine Power: one Channel Divinity charge buys back a slot ----
        public static int HarnessLevel(Player p) => Mathf.Max(1, (FifthEd.ProficiencyBonus(p) + 1) / 2);

        /// <summary>
        /// Static counters that only go up, read as evidence that a feature fired.
        /// </summary>
        public static int  Harnessed;         // divine power harnessed this session - test evidence
        public static int  Primal;            // Primal Awareness uses this session - test evidence

        public static bool Harness(Player p)
        {
            if (!FifthEd.TrySpendResource(p, "ChannelDivinity", 1, false))
            {
                p.Message(MessageHud.MessageType.Center, FefLoc.L("No Channel Divinity left - rest first."));
                return false;
            }
            // Asks for a slot of up to HarnessLevel. For proficiency bonus 2 that is (2+1)/2 = 1,
            // and for 4 it is 2. If no spent slot is found, the charge is refunded on the next
            // line, so a failed use costs nothing.
            bool regained = FifthEd.RegainSlot(p, HarnessLevel(p));
            if (regained) Harnessed++;
            else FefClassFeatures20.Give(p, "ChannelDivinity", 1);   // no slot to regain: the charge comes back
            p.Message(MessageHud.MessageType.Center, FefLoc.L(regained
                ? "Harness Divine Power: divine power floods back - a spell slot returns."
                : "Harness Divine Power: you have no spent slot to regain."));
            return regained;
        }

        public static bool PrimalAwareness(Player p)
        {
            // The resource is only refilled by a long rest, which limits this to one use.
            if (!FifthEd.TrySpendResource(p, PrimalUsed, 1, false))
            {
                p.Message(MessageHud.MessageType.Center, FefLoc.L("You've used Primal Awareness - it returns with a long rest."));
                return false;
            }
            int found = 0;
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || c.IsPlayer() || c.IsDead()) continue;
                if (Vector3.Distance(c.transform.position, p.transform.position) > 150f) continue;
                // Creatures with no type info are skipped, because the null-conditional gives
                // null, which never equals Beast.
                if (FefCreatures.Of(c)?.Type != CreatureType.Beast) continue;
                found++;
                FefVisuals.TempPin(c.transform.position, "Beast", 60f);
            }
            // Counted once the charge is spent, even when no beast was found. The method returns
            // true in both cases.
            Primal++;
            p.Message(MessageHud.MessageType.Center, FefLoc.L(found == 0
                ? "Primal Awareness: no beasts stir nearby."
                : "Primal Awareness: " + found + " beast" + (found == 1 ? "" : "s") + " within 150 m."));
            return true;
        }
    }
}
