using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace FairyRace
{
    // Runesmith class features (FEF p. 11-12): tool expertise, Flash of
    // Genius, the magic item plates, Spell-Storing Item and Soul of Artifice.
    public static class FefRunesmith
    {
        // The FEF levels of the class list.
        public const int ToolExpertiseLevel = 6, FlashLevel = 7, AdeptLevel = 10,
            StoringLevel = 11, SavantLevel = 14, MasterLevel = 18, SoulLevel = 20;
        /// <summary>
        /// Custom-data key holding the stored spell's enum name, as written by the Features-tab
        /// picker.
        /// </summary>
        public const string StoreKey = "fef_spellstore";
        public static int FlashUses, SoulSaves;

        // A Spell-Storing spell cast through KeySpells this cast: the handler
        // reads it instead of the marked spell, and pays in store uses.
        private static FairyAbility? s_pending;

        public static int Lvl(Player p) { return FefPhbGates.Lvl(p, "Runesmith"); }
        public static bool At(Player p, int phbLevel) { return FefPhbGates.Has(p, "Runesmith", phbLevel); }

        // Tool Expertise (p. 12): double proficiency with the tools you hold.
        public static bool ToolExpertise(Player p) { return At(p, ToolExpertiseLevel); }
        public static int ToolMultiplier(Player p) { return ToolExpertise(p) ? 2 : 1; }

        // Flash of Genius (p. 12): when a check or save would fail, add INT
        // (one a long rest).
        public static int FlashOfGenius(Player p, int shortBy)
        {
            // Flash only fires when INT can close the gap. With shortBy 3 and INT +2 it returns 0
            // and spends no use.
            if (!At(p, FlashLevel) || shortBy <= 0) return 0;
            int int0 = FifthEd.Mod(p, Abil.INT);
            if (int0 <= 0 || shortBy > int0) return 0;
            // The use is spent only after every check has passed, so a failed or useless attempt
            // keeps it.
            if (!FifthEd.TrySpendResource(p, "FlashOfGenius", 1)) return 0;
            FlashUses++;
            // A failing message must not lose a bonus that has already been paid for.
            try { ((Character)p).Message(MessageHud.MessageType.TopLeft,
                      FefLoc.F("Flash of Genius: +{0}.", int0), 0, null); } catch { }
            return int0;
        }

        // Attunement (p. 12): 3 at one, 4 at Magic Item Adept (10), 5 at
        // Savant (14), 6 at Master (18).
        public static int AttuneMax(Player p)
        {
            if (At(p, MasterLevel)) return 6;
            if (At(p, SavantLevel)) return 5;
            if (At(p, AdeptLevel)) return 4;
            return 3;
        }

        // Magic Item Adept (p. 12): a common or uncommon item takes a quarter
        // of the time and half the coins, at a floor of one.
        public static void AdeptCost(Player p, string rarity, ref int days, ref int coins)
        {
            if (!At(p, AdeptLevel)) return;
            // A null rarity is read as empty and gets no discount.
            string r = (rarity ?? "").ToLowerInvariant();
            if (r != "common" && r != "uncommon") return;
            // Days round up and coins round down, each with a floor of 1. 10 days, 5 coins gives 3
            // days, 2 coins, and 1 coin stays 1.
            days = Mathf.Max(1, Mathf.CeilToInt(days / 4f));
            coins = Mathf.Max(1, coins / 2);
        }

        // ---- Spell-Storing Item (p. 12) ----

        // The spell chosen on the Features tab, while the Runesmith still knows
        // it and its slot is 1st or 2nd - a retrained or wrong slot stores
        // nothing, as the plate reads "cast a 1st- or 2nd-level spell".
        public static FairyAbility? Stored(Player p)
        {
            string s = CD.Get(p, StoreKey, (string)null);
            if (string.IsNullOrEmpty(s) || !Enum.TryParse(s, out FairyAbility a)) return null;
            // A spell no longer known, or one whose level changed, reads as nothing stored.
            if (!SpellAccess.Knows(p, a) || !StoreLevelOk(a)) return null;
            return a;
        }

        private static bool StoreLevelOk(FairyAbility a)
        { int l = SpellAccess.SpellLevel(a); return l == 1 || l == 2; }

        public static string[] StoreOptions(Player p)
        {
            return FairySpellDefs.All.Where(d => StoreLevelOk(d.Id) && SpellAccess.Knows(p, d.Id))
                .Select(d => d.Id.ToString()).ToArray();
        }

        // CastSlot hook: the one stored spell costs no slot, and is paid in
        // store uses at its own level (p. 12). True with the level to cast at
        // when the pending stored spell is cast.
        public static bool StoredCast(Player p, FairyAbility a, int spellLevel, out int castLevel)
        {
            castLevel = 0;
            // Only a cast armed by UseStored matches. Casting the same spell any other way is not
            // paid from the store.
            if (s_pending != a || !At(p, StoringLevel)) return false;
            if (!FifthEd.TrySpendResource(p, "SpellStoring", 1)) return false;
            // Cleared at once so a second cast in the same call is not also paid from the store.
            s_pending = null;
            castLevel = spellLevel;
            return true;
        }

        public static void ArmForTest(FairyAbility? a) => s_pending = a;

        /// <summary>
        /// The "Cast" button of the Spell-Storing row.
        /// </summary>
        private static bool UseStored(Player p)
        {
            FairyAbility? a = Stored(p);
            if (a == null)
            {
                ((Character)p).Message(MessageHud.MessageType.Center,
                    FefLoc.L("Pick a spell to store on the Features tab first."), 0, null);
                return false;
            }
            // Checked before arming so the player gets this message rather than a cast the store
            // cannot pay for.
            if (FifthEd.ResourceLeft(p, "SpellStoring") <= 0)
            {
                ((Character)p).Message(MessageHud.MessageType.Center,
                    FefLoc.L("The stored spell is spent. A long rest restores it."), 0, null);
                return false;
            }
            // Armed only for this one cast. The finally clears it even if the cast throws or never
            // reaches StoredCast.
            s_pending = a;
            try { return FefClassKeySpell.Cast(p, a.Value); }
            finally { s_pending = null; }
        }

        // ---- Soul of Artifice (p. 12): attuned items, at most the attunement cap. ----
        public static int AttunedItems(Player p)
        {
            Inventory inv = ((Humanoid)p)?.GetInventory();
            if (inv == null) return 0;
            // The count is capped at AttuneMax. Seven attuned items at level 18 count as 6.
            return Mathf.Min(FefAttune.Enabled
                ? inv.GetAllItems().Count(FefAttune.Attuned)
                : inv.GetAllItems().Count(i => i.m_equipped && FefSrdItems.EnchOf(i) != null),
                AttuneMax(p));
        }
        public static int SoulSaveBonus(Player p) => At(p, SoulLevel) ? AttunedItems(p) : 0;

        // Once a long rest, a hit that would drop you to 0 HP leaves you at 1.
        public static bool Victim(Player p, HitData hit)
        {
            if (p == null || hit == null || !At(p, SoulLevel)) return false;
            float dmg = hit.GetTotalDamage(), hp = ((Character)p).GetHealth();
            // A hit equal to current HP counts, since it drops you to exactly 0. A hit that
            // doesn't kill, or HP already at 1 or less, is left alone.
            if (dmg <= 0 || dmg < hp || hp <= 1) return false;
            if (!FifthEd.TrySpendResource(p, "SoulOfArtifice", 1)) return false;
            // Scales the hit by (hp - 1) / dmg. At 20 HP a 50-damage hit becomes 20 damage.
            hit.m_damage.Modify((hp - 1) / dmg);
            SoulSaves++;
            ((Character)p).Message(MessageHud.MessageType.Center,
                FefLoc.L("Soul of Artifice!"), 0, null);
            return true;
        }

        // ---- resource pools ----
        public static int ResourceMax(Player p, string res)
        {
            switch (res)
            {
                case "FlashOfGenius": return At(p, FlashLevel) ? Mathf.Max(1, FifthEd.Mod(p, Abil.INT)) : 0;
                // At least 2 uses. INT +4 gives 8 and INT 0 gives 2.
                case "SpellStoring": return At(p, StoringLevel) ? Mathf.Max(2, 2 * FifthEd.Mod(p, Abil.INT)) : 0;
                case "SoulOfArtifice": return At(p, SoulLevel) ? 1 : 0;
                // -1 tells a pool this class doesn't own apart from an owned pool that is still
                // locked at 0.
                default: return -1;
            }
        }

        // ---- sheet plates ----
        public static readonly string[] Resources =
            { "FlashOfGenius", "SpellStoring", "SoulOfArtifice" };

        public static string ResourceLabel(string res)
        {
            switch (res)
            {
                case "FlashOfGenius": return "Flash of Genius";
                case "SpellStoring": return "Spell-Storing Item";
                case "SoulOfArtifice": return "Soul of Artifice";
                default: return null;
            }
        }

        // Spell-Storing as a Features-tab row: a choice plus "Cast ...".
        public static void AddFeatures(Player p, List<FefClassFeatures.Feature> r)
        {
            if (!At(p, StoringLevel)) return;
            FairyAbility? s = Stored(p);
            r.Add(new FefClassFeatures.Feature
            {
                Id = "SpellStoring", Name = "Spell-Storing Item",
                Text = (s != null ? "Cast " + FairyTraits.SpellName(s.Value)
                     : "Cast the spell you stored (pick it on the Features tab)")
                     + " with no slot (" + FifthEd.ResourceLeft(p, "SpellStoring") + " uses left; "
                     + ResourceMax(p, "SpellStoring") + " per long rest).",
                Use = UseStored
            });
        }

        // The stored-spell picker on the Features tab: only a Runesmith draws it.
        public static void DrawPicks(Player p, Action<string, string, string[], int> pickList)
        {
            if (At(p, StoringLevel))
                pickList("Spell-Storing Item: a 1st- or 2nd-level spell to store",
                    StoreKey, StoreOptions(p), 1);
        }

        public static IEnumerable<string> SheetLines(Player p)
        {
            // Every later line needs level 6 or higher, so nothing shows below it.
            if (!At(p, ToolExpertiseLevel)) yield break;
            yield return "Tool Expertise: double proficiency with your tools";
            if (At(p, FlashLevel))
                yield return "Flash of Genius: +" + Mathf.Max(0, FifthEd.Mod(p, Abil.INT))
                    + " to a check or save that falls short ("
                    + FifthEd.ResourceLeft(p, "FlashOfGenius") + " left)";
            if (At(p, AdeptLevel))
                yield return "Magic Item Adept: common and uncommon magic items take a quarter of the time and half the coins";
            if (At(p, StoringLevel))
                yield return "Spell-Storing Item: " + (Stored(p) != null
                    ? FairyTraits.SpellName(Stored(p).Value) : "nothing stored yet");
            if (At(p, SavantLevel)) yield return "Magic Item Savant: you can attune to more items";
            if (At(p, MasterLevel)) yield return "Magic Item Master: attune to " + AttuneMax(p) + " items";
            else if (At(p, AdeptLevel)) yield return "Attunement: " + AttuneMax(p) + " items";
            if (At(p, SoulLevel))
                yield return "Soul of Artifice: +" + AttunedItems(p)
                    + " to saves; once per long rest you drop to 1 instead of 0";
        }
    }
}
