using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Coin sharing: coins a party member picks up are split evenly with the party members close
    /// by (the picker keeps any remainder); each share arrives at its owner's client.
    /// </summary>
    public static class FefCoinShare
    {
        const string Rpc = "FEF_CoinShare";
        const float Range = 50f;
        public static ConfigEntry<bool> Enabled;

        public static void Init(ConfigFile cfg)
        {
            Enabled = cfg.Bind("2 House Rules", "ShareCoins", false, FairyRacePlugin.AdminOnly(
                "Coins a party member picks up are split evenly with the party members within 50 m."));
        }

        public static void Register()
        {
            if (ZRoutedRpc.instance == null) return;
            // A second registration throws; a later session's Game.Start is harmless that way.
            try { ZRoutedRpc.instance.Register<int>(Rpc, (long sender, int coins) => { Player me = Player.m_localPlayer; if (me != null) FefGames.GiveCoins(me, coins); }); }
            catch (ArgumentException) { }
        }

        /// <summary>
        /// Splits the coins p has just taken with the party members near p: p pays each share out of
        /// their pack. Returns what was done, or null when nobody is near to share with.
        /// </summary>
        public static string Share(Player p, int coins)
        {
            if (p == null || coins <= 0) return null;
            string party = FefParty.PartyOf(p);
            if (party == null) return null;
            List<Player> with = Player.GetAllPlayers().Where(o => o != null && o != p && FefParty.PartyOf(o) == party
                && Vector3.Distance(o.transform.position, p.transform.position) <= Range).ToList();
            if (with.Count == 0) return null;
            int each = coins / (with.Count + 1);
            if (each <= 0 || !FenringTalk.SpendCoins(p, each * with.Count)) return null;
            foreach (Player o in with)
            {
                if (o == Player.m_localPlayer || ZRoutedRpc.instance == null || o.m_nview == null || !o.m_nview.IsValid()) FefGames.GiveCoins(o, each);
                else ZRoutedRpc.instance.InvokeRoutedRPC(o.m_nview.GetZDO().GetOwner(), Rpc, new object[] { each });
            }
            return string.Format(FefLoc.L("Shared {0} coins: {1} each with {2}."), coins, each, string.Join(", ", with.Select(o => o.GetPlayerName()).ToArray()));
        }
    }

    [HarmonyPatch(typeof(Game), "Start")]
    public static class FefCoinShare_GameStart_Patch
    {
        private static void Postfix() { FefCoinShare.Register(); }
    }

    /// <summary>The local player's coin pickups are shared while the rule is on.</summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Pickup))]
    public static class FefCoinShare_Pickup_Patch
    {
        private static void Prefix(Humanoid __instance, GameObject go, out int __state)
        {
            __state = 0;
            if (FefCoinShare.Enabled == null || !FefCoinShare.Enabled.Value || __instance != Player.m_localPlayer || go == null) return;
            ItemDrop d = go.GetComponent<ItemDrop>();
            if (d != null && d.m_itemData != null && d.m_itemData.m_shared.m_name == "$item_coins") __state = d.m_itemData.m_stack;
        }

        private static void Postfix(Humanoid __instance, bool __result, int __state)
        {
            if (!__result || __state <= 0) return;
            string note = FefCoinShare.Share((Player)__instance, __state);
            if (note != null) ((Player)__instance).Message(MessageHud.MessageType.TopLeft, note);
        }
    }
}
