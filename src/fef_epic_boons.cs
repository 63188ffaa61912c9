// Epic Boons.
//
// Past level 20 a character earns one every 30,000 XP or when the DM grants one: Fortitude (+40 maximum health),
// Speed (+25%), Spell Recall (a spent slot of 4th level or lower back once per long rest) or Resilience
// (10% less bludgeoning, piercing and slashing damage).
//
// Off by default; turned on per world in the House Rules (EpicBoons = true).
// Held boons are stored on the character, so a relog keeps them.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    public static class FefEpicBoons
    {
        public static ConfigEntry<bool> Enabled;

        /// <summary>
        /// The boon names used in storage, commands and the patches; the match must be exact.
        /// </summary>
        public static readonly string[] All = { "Fortitude", "Speed", "Spell Recall", "Resilience" };

        public static int Picked; // boons taken this session

        // The character keys: Have is comma-joined boon names; Earned the boons won; Xp the progress to the next.
        public const string KHave = "fef_boons", KEarned = "fef_boons_earned", KXp = "fef_boon_xp";

        // Spell Recall's once-per-long-rest resource.
        public const string RecallRes = "SpellRecall";
        public const int XpPerBoon = 30000;
        public static bool On => Enabled != null && Enabled.Value;
        public static void Init(ConfigFile cfg)
        {
            Enabled = cfg.Bind("2 House Rules", "EpicBoons", false,
                FairyRacePlugin.AdminOnly("DMG Epic Boons past level 20: every 30,000 XP past the cap (or a DM grant) "
                    + "earns a boon - Fortitude, Speed, Spell Recall or Resilience."));
        }

        public static List<string> Have(Player p)
            => (CD.Get(p, KHave, "") ?? "").Split(',').Where(x => x.Length > 0).ToList();

        public static bool Has(Player p, string boon)
            => On && p != null && Have(p).Contains(boon);

        // Earned total, and how many are yet to be taken (earned - held).
        public static int Earned(Player p) => CD.GetInt(p, KEarned);
        /// <summary>
        /// Never negative, even if the held count is more than the earned count.
        /// </summary>
        public static int Unspent(Player p) => Mathf.Max(0, Earned(p) - Have(p).Count);
        public static string Grant(Player p, string why)
        {
            if (!On) return "Epic Boons aren't in play (House Rules: EpicBoons).";
            if (PlayerLevel.Level(p) < 20) return p.GetPlayerName() + " isn't level 20 yet.";
            // No more boons are earned than there are boons, so every earned boon can be picked.
            if (Earned(p) >= All.Length) return p.GetPlayerName() + " has earned every boon there is.";
            CD.Add(p, KEarned, 1);
            string msg = "An Epic Boon" + (why != null ? " (" + why + ")" : "") + "! Pick it: fef boon pick "
                         + string.Join(" | ", All.Where(b => !Have(p).Contains(b)).ToArray()) + ".";
            p.Message(MessageHud.MessageType.Center, FefLoc.L(msg));
            FefCampaign.Log("BOON", p.GetPlayerName() + " earns an Epic Boon");
            return msg;
        }

        // XP past the cap, counted against XpPerBoon.
        public static void OnXpPastCap(Player p, int xp)
        {
            if (!On || p == null || xp <= 0 || PlayerLevel.Level(p) < 20) return;
            int left = CD.GetInt(p, KXp) + xp;
            // A large XP gain can grant more than one boon at once; the remainder carries over.
            // Grant stops adding once all four are earned, but the XP is still used up.
            while (left >= XpPerBoon) { left -= XpPerBoon; Grant(p, XpPerBoon.ToString("N0") + " XP past the cap"); }
            CD.Set(p, KXp, left.ToString());
        }

        public static string Pick(Player p, string what)
        {
            if (!On) return "Epic Boons aren't in play (House Rules: EpicBoons).";
            // Spaces and case are ignored, so "spellrecall" matches "Spell Recall".
            string boon = All.FirstOrDefault(x => x.Replace(" ", "").Equals((what ?? "").Replace(" ", ""),
                                                                            StringComparison.OrdinalIgnoreCase));
            if (boon == null) return "Boons: " + string.Join(", ", All) + ".";
            if (Unspent(p) <= 0) return "You have no boon to pick (one comes every " + XpPerBoon.ToString("N0") + " XP past level 20).";
            var have = Have(p);
            if (have.Contains(boon)) return "You already have the Boon of " + boon + ".";
            have.Add(boon);
            CD.Set(p, KHave, string.Join(",", have.ToArray()));
            Picked++;
            FairyJournal.Log(p, "Took the Boon of " + boon);
            return "Boon of " + boon + ": " + Text(boon);
        }

        public static string Text(string b)
        {
            switch (b)
            {
                case "Fortitude": return "+40 maximum health.";
                case "Speed": return "+25% speed.";
                case "Spell Recall": return "once per long rest, a spent slot of 4th level or lower comes back (G key).";
                case "Resilience": return "10% less bludgeoning, piercing and slashing damage.";
                default: return "";
            }
        }

        public static string Status(Player p)
        {
            if (!On) return "Epic Boons aren't in play on this server (House Rules: EpicBoons).";
            var have = Have(p);
            string s = have.Count == 0 ? "No Epic Boons yet." : "Boons: " + string.Join(", ", have.Select(b => b + " (" + Text(b) + ")").ToArray());
            if (Unspent(p) > 0) s += "\n" + Unspent(p) + " to pick: fef boon pick <name>.";
            if (PlayerLevel.Level(p) >= 20) s += "\nTowards the next: " + CD.GetInt(p, KXp).ToString("N0") + " / " + XpPerBoon.ToString("N0") + " XP.";
            return s;
        }
        public static bool Recall(Player p)
        {
            // Only the resource is checked here; it is spent only after the rest of the recall
            // succeeds.
            if (FifthEd.ResourceLeft(p, RecallRes) < 1)
            {
                p.Message(MessageHud.MessageType.Center, FefLoc.L("Spell Recall is spent until your next long rest."));
                return false;
            }
            bool gave = FifthEd.RegainSlot(p, 4);
            if (gave) FifthEd.TrySpendResource(p, RecallRes, 1, true);
            p.Message(MessageHud.MessageType.Center, FefLoc.L(gave ? "Spell Recall: a spell slot comes back to you."
                                                                   : "Spell Recall: no spent slot of 4th level or lower."));
            return gave;
        }
        public static void Commands()
        {
            // 'fef boon' or 'fef boon pick <name>', and 'fef boon grant <player>' (admin only).
            FefAdmin.With(FefAdmin.Add("boon", "Epic Boons past level 20: fef boon | pick <name>.", false),
                          FefArg.Text, "pick", false, FefArg.Text, "name", false).Local = a =>
            {
                Player p = Player.m_localPlayer;
                if (p == null) { FefAdmin.Out("fef: no character loaded."); return; }
                FefAdmin.Out(a.Length > 0 && a[0].Equals("pick", StringComparison.OrdinalIgnoreCase)
                             ? Pick(p, string.Join(" ", a.Skip(1).ToArray()))
                             : Status(p));
            };
            // The DM grant is subject to the same level and limit checks as an XP grant.
            FefAdmin.With(FefAdmin.Add("boon grant", "DM: grant a player an Epic Boon (at level 20).", true), FefArg.Player, "player", true).Apply = (p, a) => Grant(p, "the DM");
        }

        // Fortitude adds +40 to the food health, so every reader of max health sees it.
    }
    /// <summary>
    /// The food health gets the +40, so every reader of maximum health sees it.
    /// </summary>
    [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
    public static class FefEpicBoons_Health_Patch
    {
        private static void Postfix(Player __instance, ref float hp)
        {
            // Has checks On, so turning the rule off removes the health without clearing the
            // stored boon.
            if (FefEpicBoons.Has(__instance, "Fortitude")) hp += 40f;
        }
    }

    // Boon of Speed: +25% movement, only for the local player.
    [HarmonyPatch(typeof(Player), "GetEquipmentMovementModifier")]
    public static class FefEpicBoons_Speed_Patch
    {
        private static void Postfix(Player __instance, ref float __result)
        {
            if (__instance == Player.m_localPlayer && FefEpicBoons.Has(__instance, "Speed")) __result += 0.25f;
        }
    }

    // Resilience: 10% off bludgeoning, piercing and slashing damage the character takes.
    [HarmonyPatch(typeof(Character), "Damage")]
    public static class FefEpicBoons_Resilience_Patch
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            var p = __instance as Player;
            if (hit == null || p == null || !FefEpicBoons.Has(p, "Resilience")) return;
            // Changed before Damage runs, so the 10% cut applies ahead of the game's own
            // resistances.
            hit.m_damage.m_blunt *= 0.9f;
            hit.m_damage.m_pierce *= 0.9f;
            hit.m_damage.m_slash *= 0.9f;
        }
    }
}
