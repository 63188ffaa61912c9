using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// The druid's Reincarnate: revives a downed ally close by or, failing that, the most recently
    /// slain (fresh tombstone), and the target is reborn as a random race from the Anthology,
    /// other than their current one. Costs coins (house rule ReincarnateCoins) on top of the
    /// 5th level slot.
    /// </summary>
    public static class FefReincarnate
    {
        public const int DruidLevel = 9;
        public const int SlotLevel = 5;
        public const float EitrCost = 60f;

        public static ConfigEntry<int> Coins;

        /// <summary>Last rolled race and the result line.</summary>
        public static string LastRace, LastResult;

        public static void Init(ConfigFile cfg)
        {
            Coins = cfg.Bind("2 House Rules", "ReincarnateCoins", 1000,
                FairyRacePlugin.AdminOnly("Coins a druid's Reincarnate uses up (the book spell's 1,000 gp of rare oils). 0 = free.",
                new AcceptableValueRange<int>(0, 100000)));
        }

        /// <summary>A caster who knows the spell.</summary>
        public static bool Has(Player p) => p != null && FefSpellPrep.Usable(p, FairyAbility.Reincarnate);

        public static bool CanPay(Player p, out string why)
        {
            // Falls back to the bound default when Init has not run. Zero or less makes the spell
            // free.
            int c = Coins != null ? Coins.Value : 1000;
            why = c <= 0 || FenringTalk.CountCoins(p) >= c ? null : FefLoc.L($"Reincarnate needs {c} coins' worth of rare oils.");
            return why == null;
        }

        /// <summary>
        /// A random race with a book in the Anthology, excluding the current one when there is a
        /// choice.
        /// </summary>
        public static string RollRace(string current)
        {
            // A missing race counts as Human, matching ApplyNewBody, which stores Human as null.
            string cur = string.IsNullOrEmpty(current) ? "Human" : current;
            var races = FefHire.Races();
            // The list is never empty from here on, so the index below stays in range.
            // Random.Range with ints excludes the upper bound.
            if (races.Count == 0) races = new List<string> { "Human" };
            // The current race is dropped only when another remains, so a one-race list can return
            // the target's current race.
            if (races.Count > 1) races.RemoveAll(r => r.Equals(cur, StringComparison.OrdinalIgnoreCase));
            return races[UnityEngine.Random.Range(0, races.Count)];
        }

        private static Player DownedAllyNear(Player caster, float range)
        {
            foreach (Player o in Player.GetAllPlayers())
            {
                if (o == null || o == caster) continue;
                if (Vector3.Distance(o.transform.position, caster.transform.position) > range) continue;
                // This returns the first qualifying player in list order, not the nearest.
                if (FifthEdDowned.SharedState(o) > 0) return o;
            }
            return null;
        }

        /// <summary>Cast through the interrupt menu.</summary>
        public static bool Use(Player p)
        {
            if (!Has(p)) return false;
            Player downed = DownedAllyNear(p, 3.5f);
            FefRevive.Fallen fallen = null;
            string why = null;
            // A downed ally always wins over a tombstone. why keeps FindFallen's reason for the
            // message below.
            if (downed == null) fallen = FefRevive.FindFallen(p, FairyAbility.RaiseDead, out why);
            if (downed == null && fallen == null)
            {
                p.Message(MessageHud.MessageType.Center, FefLoc.L(why ?? "No downed ally or fresh tombstone close enough."));
                return false;
            }
            // Coins are only checked here and spent later in Rebirth. Checking them before the
            // slot means a caster short of coins keeps the slot.
            if (!CanPay(p, out var payWhy)) { p.Message(MessageHud.MessageType.Center, payWhy); return false; }
            if (!FifthEd.TrySpendSlot(p, SlotLevel, out _)) { p.Message(MessageHud.MessageType.Center, FefLoc.L(FifthEd.NoSlotMessage(p, SlotLevel))); return false; }
            return Rebirth(p, downed, fallen, true);
        }

        /// <summary>
        /// The spell itself: pays the coins, heals a downed target and grants them Greater
        /// Restoration, rolls a new race and sends the revival with it, then shows and logs the
        /// outcome.
        /// </summary>
        public static bool Rebirth(Player p, Player downed, FefRevive.Fallen fallen, bool pay)
        {
            if (p == null || (downed == null && fallen == null))
            {
                if (p != null) p.Message(MessageHud.MessageType.Center, FefLoc.L("No downed ally or fresh tombstone close enough."));
                return false;
            }
            int coins = Coins != null ? Coins.Value : 1000;
            // With pay false, no coins are taken, and none are checked here either.
            if (pay && coins > 0) FenringTalk.SpendCoins(p, coins);

            string name = downed != null ? downed.GetPlayerName() : fallen.Name;
            // The target's own character, if it is online right now.
            Player target = downed ?? Player.GetAllPlayers().FirstOrDefault(o => o != null && o.GetPlayerName().Equals(name, StringComparison.OrdinalIgnoreCase));
            string old = target != null ? Race.Get(target) : null;
            string race = RollRace(old);
            LastRace = race;
            Vector3 pos = downed != null ? downed.transform.position : fallen.Pos;
            if (downed != null)
            {
                // Heals at least 20, even when max health is lower.
                downed.Heal(Mathf.Max(20f, downed.GetMaxHealth()), true);
                FefSpellData.SendBuff(downed, FairyAbility.GreaterRestoration, 1f);
            }
            FefRevive.Send(new FefRevive.Fallen { Name = name, Pos = pos, SecondsAgo = fallen != null ? fallen.SecondsAgo : 0 }, "Reincarnate", p, race);
            FefVisuals.Nova(pos + Vector3.up, Dmg5.Radiant, 3f);
            FairySpellFx.Flash(pos + Vector3.up, new Color(0.45f, 1f, 0.5f), 6f, 1.2f);
            LastResult = $"{name} is reborn as {Article(FefHire.RaceName(race))}!";
            p.Message(MessageHud.MessageType.Center, FefLoc.L("Reincarnate: " + LastResult));
            FefDiceLog.Add("Reincarnate: " + LastResult);
            FairyJournal.Log(p, $"Reincarnated {name} as {Article(FefHire.RaceName(race))}");
            return true;
        }

        /// <summary>
        /// Applies the rolled race to the reincarnated player's character and marks the race choice.
        /// </summary>
        /// <returns>A chat line for the caller.</returns>
        public static string ApplyNewBody(Player p, string race)
        {
            if (p == null || string.IsNullOrEmpty(race)) return "";
            string old = FefHire.RaceName(Race.Get(p));
            try
            {
                Race.Set(p, race.Equals("Human", StringComparison.OrdinalIgnoreCase) ? null : race);
                // Kept inside the try, so a failed Set leaves the choice unmarked and returns an
                // empty line.
                ChoiceLock.MarkRace(p);
            }
            catch (Exception e) { Jotunn.Logger.LogWarning($"Reincarnate: setting the race failed: {e.Message}"); return ""; }
            string now = FefHire.RaceName(race);
            p.Message(MessageHud.MessageType.Center, FefLoc.L($"You wake in a new body: {Article(now)}!"));
            FairyJournal.Log(p, $"Was reincarnated: once {Article(old)}, now {Article(now)}");
            return $"You were reincarnated: once {Article(old)}, now {Article(now)}.";
        }

        /// <summary>
        /// The article is picked by first letter only: "Elf" gives "an Elf" and "Human" gives "a
        /// Human". Null or empty comes back unchanged.
        /// </summary>
        private static string Article(string n)
            => string.IsNullOrEmpty(n) ? n : (("AEIOU".IndexOf(char.ToUpperInvariant(n[0])) >= 0 ? "an " : "a ") + n);
    }
}
