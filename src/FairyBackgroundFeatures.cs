/*
 * Harmony patches and helpers that apply fairy background perks to build range, fermenter output,
 * comfort, ship wind and the death skill penalty. The Hermit perk spans four patches. AddItem by a
 * local Hermit sends an RPC, and the barrel's owner answers by marking its ZDO. RPC_Tap turns that
 * mark into a PendingBonus entry, DelayedTap spawns one extra output from the entry, and
 * DropAllItems clears the mark. Read the Wind keeps its end time in a static field, so Tick has to
 * be called repeatedly to keep aiming the wind and to reset it once time runs out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    // Guild Artisan — +50% build range
    [HarmonyPatch(typeof(CraftingStation), "GetStationBuildRange")]
    public static class FefArtisan_Range_Patch
    {
        private static void Postfix(ref float __result)
        {
            // Scales whatever range the game computed: a range of 20 becomes 30.
            if (FefBackgroundFeatures.Local("GuildArtisan")) __result *= 1.5f;
        }
    }

    // Hermit — filling a barrel marks it (on the owner's ZDO); when it is tapped,
    // one extra item comes out.
    public static class FefHermit
    {
        public const string Key = "fef_hermit_fill", Rpc = "FEF_HermitFill";
        /// <summary>
        /// Holds barrels whose tap has already consumed the mark. An entry is added only on the
        /// owner in the RPC_Tap prefix and removed by the DelayedTap postfix.
        /// </summary>
        public static readonly HashSet<Fermenter> PendingBonus = new HashSet<Fermenter>();
    }

    // The fill RPC, registered on every fermenter as it wakes
    [HarmonyPatch(typeof(Fermenter), "Awake")]
    public static class FefHermit_Awake_Patch
    {
        private static void Postfix(Fermenter __instance)
        {
            ZNetView nv = __instance.m_nview;
            if (nv == null || !nv.IsValid()) return;
            nv.Register(FefHermit.Rpc, (long sender) =>
            {
                // Only the owner writes the ZDO, and only while the barrel holds content, so a
                // fill RPC for an empty barrel leaves no mark.
                if (nv.IsOwner() && nv.GetZDO().GetInt(ZDOVars.s_content) != 0) nv.GetZDO().Set(FefHermit.Key, true);
            });
        }
    }

    [HarmonyPatch(typeof(Fermenter), "AddItem")]
    public static class FefHermit_AddItem_Patch
    {
        private static void Postfix(Fermenter __instance, Humanoid user, bool __result)
        {
            // A false __result means the barrel refused the item, so nothing gets marked.
            if (!__result || !(user is Player p) || p != Player.m_localPlayer || !FairyBackgrounds.Is(p, "Hermit")) return;
            ZNetView nv = __instance.m_nview;
            // The RPC is used because the barrel's owner may be another peer, and only the owner
            // writes the mark.
            if (nv != null && nv.IsValid()) nv.InvokeRPC(FefHermit.Rpc);
        }
    }

    // RPC_Tap (owner side): consume the mark; DelayedTap then drops the extra item.
    [HarmonyPatch(typeof(Fermenter), "RPC_Tap")]
    public static class FefHermit_Tap_Patch
    {
        private static void Prefix(Fermenter __instance)
        {
            ZNetView nv = __instance.m_nview;
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            if (!nv.GetZDO().GetBool(FefHermit.Key, false)) return;
            // Clearing the mark before the tap finishes means one fill yields at most one bonus
            // item.
            nv.GetZDO().Set(FefHermit.Key, false);
            FefHermit.PendingBonus.Add(__instance);
        }
    }

    [HarmonyPatch(typeof(Fermenter), "DelayedTap")]
    public static class FefHermit_DelayedTap_Patch
    {
        private static void Postfix(Fermenter __instance)
        {
            // Remove returns false for unmarked barrels and also drops the entry, so a failed
            // spawn below cannot repeat on a later tap.
            if (!FefHermit.PendingBonus.Remove(__instance)) return;
            try
            {
                var conv = __instance.GetItemConversion(__instance.m_delayedTapItem);
                if (conv?.m_to == null) return;
                // Spawns 0.6 units above the output point.
                Vector3 pos = __instance.m_outputPoint.position + Vector3.up * 0.6f;
                var go = UnityEngine.Object.Instantiate(conv.m_to, pos, Quaternion.identity);
                ItemDrop.OnCreateNew(go, false);
            }
            catch (Exception ex) { FefBgLog.Once("hermit", ex); }
        }
    }

    // Dropping the barrel's contents clears the mark
    [HarmonyPatch(typeof(Fermenter), "DropAllItems")]
    public static class FefHermit_Drop_Patch
    {
        private static void Postfix(Fermenter __instance)
        {
            ZNetView nv = __instance.m_nview;
            if (nv != null && nv.IsValid() && nv.IsOwner()) nv.GetZDO().Set(FefHermit.Key, false);
        }
    }

    // Noble — Pride of Place: one comfort point more when sheltered near a comfort piece you built
    [HarmonyPatch(typeof(SE_Rested), "CalculateComfortLevel", new[] { typeof(Player) })]
    public static class FefNoble_Comfort_Patch
    {
        private static readonly List<Piece> s_tmp = new List<Piece>();
        private static void Postfix(Player player, ref int __result)
        {
            if (player == null || !player.InShelter() || !FairyBackgrounds.Is(player, "Noble")) return;
            s_tmp.Clear();
            // The static list is cleared first because it is reused on every call. Any comfort
            // piece within 10 units built by this player adds a flat 1, however many such pieces
            // there are.
            Piece.GetAllComfortPiecesInRadius(player.transform.position, 10f, s_tmp);
            long me = player.GetPlayerID();
            if (s_tmp.Any(pc => pc != null && pc.GetCreator() == me)) __result += 1;
        }
    }

    // Sailor — Read the Wind: once a day, two minutes of wind from behind your ship
    public static class FefReadTheWind
    {
        public const float Duration = 120f;
        private static float s_until;
        /// <summary>
        /// s_until starts at 0, so Active stays false until Start sets a future time.
        /// </summary>
        public static bool Active => Time.time < s_until;

        public static void Start(Player p)
        {
            if (Active) return;
            Ship ship = Ship.GetLocalShip();
            if (ship == null || !ship.IsPlayerInBoat(p)) { p.Message(MessageHud.MessageType.Center, FefLoc.L("You need to be aboard a ship.")); return; }
            if (FefBackgroundFeatures.WindUsedToday(p)) { p.Message(MessageHud.MessageType.Center, FefLoc.L("You've already read the wind today.")); return; }
            // The day is recorded before the wind changes, so this is the value WindUsedToday is
            // checked against.
            CD.Set(p, "fef_bg_windday", EnvMan.instance.GetDay().ToString());
            s_until = Time.time + Duration;
            Steer(ship.transform.forward);
            p.Message(MessageHud.MessageType.Center, FefLoc.L("You read the wind: it turns behind you."));
            FairyJournal.Log(p, "Read the wind at sea");
        }

        private static void Steer(Vector3 fwd)
        {
            if (EnvMan.instance == null) return;
            // Atan2(x, z) converts the forward vector to a heading in degrees: (0,0,1) gives 0 and
            // (1,0,0) gives 90.
            float a = Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg;
            EnvMan.instance.SetDebugWind(a, 1f);
        }

        public static void Tick(Player p)
        {
            // A value of 0 means no session is running. The expiry branch zeroes it, so the reset
            // and message happen once.
            if (s_until <= 0f) return;
            if (!Active) { s_until = 0f; EnvMan.instance?.ResetDebugWind(); p.Message(MessageHud.MessageType.TopLeft, FefLoc.L("The wind returns to its own course.")); return; }
            Ship ship = Ship.GetLocalShip();
            // The wind is re-aimed on every tick so it stays behind a ship that turns.
            if (ship != null) Steer(ship.transform.forward);
        }

        public static void DebugStop() { s_until = 0f; EnvMan.instance?.ResetDebugWind(); }
    }

    // Urchin — Street Brawler: dying costs three-quarters of the normal skill penalty
    [HarmonyPatch(typeof(Skills), "OnDeath")]
    public static class FefUrchin_Death_Patch
    {
        private static void Prefix(Skills __instance, out float __state)
        {
            // The prefix saves the original factor and the postfix restores it, so the 0.75
            // scaling applies to this death only: a factor of 0.2 becomes 0.15.
            __state = __instance.m_DeathLowerFactor;
            if (__instance.m_player != null && FairyBackgrounds.Is(__instance.m_player, "Urchin")) __instance.m_DeathLowerFactor *= 0.75f;
        }
        private static void Postfix(Skills __instance, float __state) { __instance.m_DeathLowerFactor = __state; }
    }
}
