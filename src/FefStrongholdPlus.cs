/*
 * Each upgrade level is read from the stronghold's realm key-value store. Costs, the raid delay
 * and the income multiplier are all derived from those levels. Upgrade checks ownership, presence,
 * the level cap and coins before spending, then sends the new level as a set message. OnArrive
 * applies the hall and shrine levels to a player who reaches the hold.
 */
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    /// <summary>fortifications for the landed hold. Upgrades are bought in coins at the stronghold and
    /// kept on its realm key (_stronghold|up_walls and so on), three levels each: walls (raiders wait
    /// longer, and take only half at the top level), steward (income x1.3 a level), hall (a heal and
    /// Good Cheer on arrival), shrine (Inspiration once a day there).</summary>
    public static class FefStrongholdPlus
    {
        public static readonly string[] Kinds = { "walls", "steward", "hall", "shrine" };
        /// <summary>
        /// FefRep.I turns the stored text into a level; this code treats a key that was never set
        /// as level 0.
        /// </summary>
        public static int Level(string kind) => FefRep.I(FefRealmPlus.Get("_stronghold", "up_" + kind));
        /// <summary>
        /// Cost grows with the square of the next level, plus 100 for walls. Steward level 3 costs
        /// 150*9 = 1350 coins; walls level 2 costs 150*4+100 = 700.
        /// </summary>
        public static int Cost(string kind, int next) => 150 * next * next + (kind == "walls" ? 100 : 0);

        /// <summary>
        /// Each steward level adds 0.3, so level 2 gives income x1.6.
        /// </summary>
        public static float IncomeMul => 1f + 0.3f * Level("steward");
        /// <summary>
        /// Raiders wait 7 days plus 4 per walls level, which is 19 days at level 3.
        /// </summary>
        public static int RaidDays => 7 + 4 * Level("walls");

        public static string Text()
            => "Upgrades: " + string.Join(", ", Kinds.Select(k => k + " " + Level(k) + "/3")) +
               ". fef stronghold upgrade walls|steward|hall|shrine (walls: raiders wait " + RaidDays + " days" +
               (Level("walls") >= 3 ? " and take only half" : "") + "; steward: income x" + IncomeMul.ToString("0.0", CultureInfo.InvariantCulture) +
               "; hall: a rest and Good Cheer on arrival; shrine: Inspiration once a day there).";

        public static string Upgrade(Player p, string kind)
        {
            if (p == null) return "fef: no character loaded.";
            // A null kind becomes "", which matches none of Kinds, so the caller gets the upgrade
            // summary instead.
            kind = (kind ?? "").Trim().ToLowerInvariant();
            if (!Kinds.Contains(kind)) return Text();
            string sh = FefStronghold.Realm;
            // A stronghold value of "0" is treated the same as having none.
            if (string.IsNullOrEmpty(sh) || sh == "0") return "You have no stronghold (fef stronghold claim, in a cleared castle).";
            // The player must stand inside the stronghold's own realm instance; anywhere else the
            // result is null and fails the comparison.
            if (FefRealm.InstanceAt(p.transform.position)?.Key != sh) return "Order the work in person, at the stronghold.";
            int cur = Level(kind);
            if (cur >= 3) return "The " + kind + " can't be improved any further.";
            int cost = Cost(kind, cur + 1);
            if (FenringTalk.CountCoins(p) < cost) return "That work costs " + cost + " coins.";
            // Coins are taken here, before the new level is sent.
            FenringTalk.SpendCoins(p, cost);
            FefRealmPlus.Send("set|_stronghold|up_" + kind + "|" + (cur + 1).ToString(CultureInfo.InvariantCulture));
            FefCampaign.Log("CAMPAIGN", new[] { p.GetPlayerName() + " improves the stronghold's " + kind + " (" + (cur + 1) + "/3)." });
            string what = kind == "walls" ? "The walls rise higher" : kind == "steward" ? "A steward takes charge of the accounts"
                        : kind == "hall" ? "The great hall is furnished" : "The shrine is consecrated";
            return what + " (" + kind + " " + (cur + 1) + "/3, " + cost + " coins).";
        }

        /// <summary>on arriving at the hold: the hall's welcome and the shrine's once-a-day Inspiration.</summary>
        public static void OnArrive(Player p)
        {
            if (p == null) return;
            if (Level("hall") > 0)
            {
                FefV135World.Cheer(p, "the great hall");
                // The heal is a quarter of max health for each hall level, so level 2 restores
                // half.
                p.Heal(p.GetMaxHealth() * 0.25f * Level("hall"), true);
            }
            if (Level("shrine") > 0)
            {
                // Without an EnvMan, the day is taken as 0.
                int day = EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
                // The last blessed day is stored on the player as text, which limits Inspiration
                // to once per in-game day per character.
                if (CD.Get(p, "fef_shrine_day", "") != day.ToString(CultureInfo.InvariantCulture))
                {
                    CD.Set(p, "fef_shrine_day", day.ToString(CultureInfo.InvariantCulture));
                    FefDm.SetInspiration(p, true);
                    p.Message(MessageHud.MessageType.TopLeft, FefLoc.L("The stronghold's shrine blesses you (Inspiration)."), 0, null);
                }
            }
        }
    }
}
