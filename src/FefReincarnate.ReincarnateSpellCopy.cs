using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    /// <summary>L1 reincarnation (7.4.3, j): a druid's union with the fey - the book's Reincarnate spell on the character
    /// sheet. Alive, against a downed ally beside her (hauled back up in a new body); or dead, against a tombstone run
    /// (reborn in a new body at the spot). Every use rolls a new body; her level and class stay. First version rolls a race.</summary>
    public static class FefReincarnate
    {
        public const int DruidLevel = 9;       // 9th-level druid spell (PHB / 7.4.2)
        public const int SlotLevel = 5;        // castable from a 5th-level slot (7.6.3)
        public const float EitrCost = 60f;     // the spell's cast is spent like any other (7.16.3)

        /// <summary>The coins the book spell's sixteen-ingredient stone costs (app d's iron-coin equivalent).</summary>
        public static ConfigEntry<int> Coins;

        public static void Init(ConfigFile cfg)
        {
            Coins = cfg.Bind("2 House Rules", "ReincarnateCoins", 1000, FairyRacePlugin.AdminOnly(
                "Coins a druid's Reincarnate uses up (the book spell's 1,000 gp of rare oils). 0 = free.",
                new AcceptableValueRange<int>(0, 100000)));
        }

        /// <summary>The result for the local client's recent-actions line.</summary>
        public static string LastRace;       // the new race's ZDO name
        public static string LastResult;     // what happened, as the line reads

        /// <summary>May <paramref name="p"/> use Reincarnation - her class's spell list, the usual cast gates.</summary>
        public static bool Has(Player p)
        {
            return p != null && PlayerClass.Get(p) == "Druid" && PlayerLevel.Level(p) >= DruidLevel;
        }

        /// <summary>Roll a new race, anyone but the one she had.</summary>
        public static string RollRace(string current)
        {
            // An unknown race counts as Human, so a reroll always differs from the stored default.
            string cur = string.IsNullOrEmpty(current) ? "Human" : current;
            List<string> pool = FefHire.Races();
            // With no race list, the only result is Human.
            if (pool.Count == 0) pool = new List<string> { "Human" };
            // Removes the current race only when another remains. With a single race, that race
            // may come back.
            if (pool.Count > 1) pool.RemoveAll(r => r.Equals(cur, StringComparison.OrdinalIgnoreCase));
            return pool[UnityEngine.Random.Range(0, pool.Count)];
        }

        private static Player DownedAllyNear(Player caster, float range)
        {
            foreach (Player o in Player.GetAllPlayers())
            {
                if (o == null || o == caster) continue;
                if (Vector3.Distance(o.transform.position, caster.transform.position) > range) continue;
                // Only players within range and in the shared downed state qualify. The first
                // found wins.
                if (FifthEdDowned.SharedState(o) > 0) return o;
            }
            return null;
        }

        public static bool Use(Player p)
        {
            if (!Has(p)) return false;
            Player ally = DownedAllyNear(p, 3.5f);
            FefRevive.Fallen fallen = null;
            string refusal = null;
            // The tombstone is looked for only when no downed ally is beside her. A live ally
            // always comes first.
            if (ally == null) fallen = FefRevive.FindFallen(p, FairyAbility.RaiseDead, out refusal);
            if (ally == null && fallen == null)
            {
                p.Message(MessageHud.MessageType.Center, FefLoc.L(refusal ?? "No downed ally or fresh tombstone close enough."));
                return false;
            }
            int coins = Coins != null ? Coins.Value : 1000;
            // Coins are checked before the slot is spent but taken only after it. A missing slot
            // costs nothing.
            if (coins > 0 && FenringTalk.CountCoins(p) < coins)
            {
                p.Message(MessageHud.MessageType.Center, FefLoc.L("Reincarnate needs " + coins + " coins' worth of rare oils."));
                return false;
            }
            int slot;
            if (!FifthEd.TrySpendSlot(p, SlotLevel, out slot))
            {
                p.Message(MessageHud.MessageType.Center, FefLoc.L(FifthEd.NoSlotMessage(p, SlotLevel)));
                return false;
            }
            if (coins > 0) FenringTalk.SpendCoins(p, coins);

            // The new body: any race but the one the reborn had.
            string name = ally != null ? ally.GetPlayerName() : fallen.Name;
            // For a tombstone, the reborn's current race is read from an online player with the
            // same name. If nobody matches, the roll treats them as Human.
            Player acting = ally ?? Player.GetAllPlayers().FirstOrDefault(o => o != null && o.GetPlayerName().Equals(name, StringComparison.OrdinalIgnoreCase));
            string race = RollRace(acting != null ? Race.Get(acting) : null);
            LastRace = race;
            Vector3 at = ally != null ? ally.transform.position : fallen.Pos;
            if (ally != null)
            {
                // At least 20 health, so a tiny max health still gets them up.
                ally.Heal(Mathf.Max(20f, ally.GetMaxHealth()), true);
                FefSpellData.SendBuff(ally, FairyAbility.GreaterRestoration, 1f);
            }
            // SecondsAgo is 0 for a downed ally. The race rides with the revive message to the
            // reborn's own client.
            FefRevive.Send(new FefRevive.Fallen { Name = name, Pos = at, SecondsAgo = fallen != null ? fallen.SecondsAgo : 0d }, "Reincarnate", p, race);

            FefVisuals.Nova(at + Vector3.up, Dmg5.Radiant, 3f);
            FairySpellFx.Flash(at + Vector3.up, new Color(0.45f, 1f, 0.5f), 6f, 1.2f);
            LastResult = name + " is reborn as " + Article(FefHire.RaceName(race)) + "!";
            p.Message(MessageHud.MessageType.Center, FefLoc.L("Reincarnate: " + LastResult));
            FefDiceLog.Add("Reincarnate: " + LastResult);
            FairyJournal.Log(p, "Reincarnated " + name + " as " + Article(FefHire.RaceName(race)));
            return true;
        }

        /// <summary>The reborn's own computer: switch her race to <paramref name="race"/> (no saving throw - her species
        /// and features change, her level, class and gear stay). Returns the line for her journal.</summary>
        public static string ApplyNewBody(Player p, string race)
        {
            if (p == null || string.IsNullOrEmpty(race)) return "";
            string old = FefHire.RaceName(Race.Get(p));
            // Human is stored as null, the same as having no race set.
            try { Race.Set(p, race.Equals("Human", StringComparison.OrdinalIgnoreCase) ? null : race); ChoiceLock.MarkRace(p); }
            catch (Exception ex) { Jotunn.Logger.LogWarning("Reincarnate: setting the race failed: " + ex.Message); return ""; }
            string now = FefHire.RaceName(race);
            p.Message(MessageHud.MessageType.Center, FefLoc.L("You wake in a new body: " + Article(now) + "!"));
            FairyJournal.Log(p, "Was reincarnated: once " + Article(old) + ", now " + Article(now));
            return "You were reincarnated: once " + Article(old) + ", now " + Article(now) + ".";
        }

        /// <summary>"an Elf", "a Human", "a Half-orc" - the article of a race's name.</summary>
        private static string Article(string n)
        {
            // Goes by the first letter only, so "Unicorn" gets "an".
            return string.IsNullOrEmpty(n) ? n : ("AEIOU".IndexOf(char.ToUpperInvariant(n[0])) >= 0 ? "an " : "a ") + n;
        }
    }
}
