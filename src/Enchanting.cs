/*
 * Runs the paid character changes sold by the Fenring NPC. The race and class catalogs each build
 * a fixed array of FenringOption entries once, and each entry pairs an id and localization token
 * with a price, an Apply action and an AlreadyHas test. A player's class is stored in m_customData
 * and copied into the network ZDO by Mirror. The owning client reads its own dictionary, and other
 * clients read the hashed ZDO string. CharacterReset clears race, class, feats and related choices
 * in one call. A Harmony prefix on Trader.Interact opens a FenringTalk panel instead of the shop
 * unless a bypass flag is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    public enum EnchTarget { Weapon, Armor, Shield }

    /// <summary>
    /// One purchasable change. Apply performs it on a player, and AlreadyHas lets a caller test
    /// whether the player already holds that choice.
    /// </summary>
    public struct FenringOption
    {
        public string Id;
        public string DisplayNameToken;
        public int GoldCost;
        /// <summary>
        /// Invoked with the buying player. Each catalog entry builds it as a lambda that closes
        /// over the entry's id.
        /// </summary>
        public Action<Player> Apply;
        public Func<Player, bool> AlreadyHas;

        public FenringOption(string id, string displayNameToken, int goldCost, Action<Player> apply, Func<Player, bool> alreadyHas)
        {
            Id = id;
            DisplayNameToken = displayNameToken;
            GoldCost = goldCost;
            Apply = apply;
            AlreadyHas = alreadyHas;
        }
    }

    public static class RaceCatalog
    {
        /// <summary>
        /// The flat price given to every race option. Options copies it into each entry when the
        /// array is built.
        /// </summary>
        public const int Cost = 200;

        /// <summary>
        /// Built once during type initialization. Races added to RaceDefs.All after the first
        /// access of RaceCatalog never appear here.
        /// </summary>
        public static readonly FenringOption[] Options = BuildOptions();

        static FenringOption[] BuildOptions()
        {
            // The two fixed entries always come first. Human means no race: Apply passes null, and
            // AlreadyHas is true whenever Race.Get returns null.
            var list = new List<FenringOption>
            {
                new FenringOption("Fairy", "$fairy_race_name", Cost, p => Race.Set(p, "Fairy"), p => Race.IsFairy(p)),
                new FenringOption("Human", "$fairy_race_human_name", Cost, p => Race.Set(p, null), p => Race.Get(p) == null),
            };
            foreach (RaceDef d in RaceDefs.All)
            {
                // Copying the id into a per-iteration local gives each lambda its own string. For
                // example, two RaceDefs yield four options: Fairy, Human, then the two defs.
                string id = d.Id;
                list.Add(new FenringOption(id, d.DisplayNameToken, Cost,
                    p => Race.Set(p, id), p => Race.Get(p) == id));
            }
            return list.ToArray();
        }
    }

    public static class ClassCatalog
    {
        /// <summary>
        /// Class options have no fixed entries, so Options is an empty array when ClassDefs.All is
        /// empty.
        /// </summary>
        public const int Cost = 100;

        /// <summary>
        /// Like the race options, this is built once. ClassDefs.All must be filled before
        /// ClassCatalog is first touched.
        /// </summary>
        public static readonly FenringOption[] Options = BuildOptions();

        static FenringOption[] BuildOptions()
        {
            var list = new List<FenringOption>();
            foreach (ClassDef d in ClassDefs.All)
            {
                string id = d.Id;
                list.Add(new FenringOption(id, d.DisplayNameToken, Cost,
                    p => PlayerClass.Set(p, id), p => PlayerClass.Get(p) == id));
            }
            return list.ToArray();
        }
    }

    public static class PlayerClass
    {
        /// <summary>
        /// The same string serves as the m_customData key and, once hashed, as the ZDO key.
        /// </summary>
        public const string Key = "fairyrace.class";

        /// <summary>
        /// Hashed once. Get and Mirror both use this value, so they always address the same ZDO
        /// field.
        /// </summary>
        private static readonly int ZdoKey = Key.GetStableHashCode();

        /// <summary>
        /// Returns null for a null player, for a missing entry or for a missing view or ZDO. On a
        /// non-owner, a class cleared by Set reads back as an empty string, because Mirror stores
        /// "" in place of null.
        /// </summary>
        public static string Get(Player player)
        {
            if (player == null) return null;

            // The owner's m_customData is read directly and the ZDO is ignored. The owner writes
            // the ZDO but never reads it here.
            if (player.m_nview != null && player.m_nview.IsValid() && player.m_nview.IsOwner())
                return player.m_customData != null && player.m_customData.TryGetValue(Key, out string v) ? v : null;

            var zdo = player.m_nview != null ? player.m_nview.GetZDO() : null;
            return zdo == null ? null : zdo.GetString(ZdoKey, null);
        }

        /// <summary>
        /// Passing null removes the key instead of storing null. The dictionary is created on first
        /// use, and every change is mirrored at once.
        /// </summary>
        public static void Set(Player player, string playerClass)
        {
            if (player == null) return;

            if (player.m_customData == null)
                player.m_customData = new Dictionary<string, string>();

            if (playerClass == null)
                player.m_customData.Remove(Key);
            else
                player.m_customData[Key] = playerClass;

            Mirror(player);
        }

        /// <summary>
        /// Only an owning client with a valid view writes. On any other client this returns without
        /// error, so remote copies change only through the owner.
        /// </summary>
        public static void Mirror(Player player)
        {
            ZNetView nv = player.m_nview;
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            nv.GetZDO().Set(ZdoKey, Get(player) ?? "");
        }
    }

    public static class CharacterReset
    {
        /// <summary>
        /// Clears every stored character choice on the given player. Each step goes through the
        /// setter that owns that data, so mirrored copies are updated as well.
        /// </summary>
        public static void ResetRaceClassFeats(Player player)
        {
            if (player == null) return;

            Race.Set(player, null);
            PlayerClass.Set(player, null);
            Subclass.Set(player, null);
            FairyMulticlass.Set(player, null);
            FifthEd.ClearAbilityChoices(player);
            // This is a static flag, not per player. It resets the local session's state
            // regardless of which player is passed.
            FefSessionZero.ShownThisSession = false;
            ChoiceLock.Clear(player);
            FefSpellPrep.ClearChoices(player);
            FairyBackgrounds.Set(player, null);

            // Each feat is switched off one at a time. If the player has no FairyFeatState
            // component, this step is skipped.
            var state = player.GetComponent<FairyFeatState>();
            if (state != null)
                foreach (FairyFeat f in System.Enum.GetValues(typeof(FairyFeat)))
                    state.SetActive(f, false);
        }
    }

    public static class FenringNPC
    {
        /// <summary>
        /// Price shown in the appearance header and Finish button strings.
        /// </summary>
        public const int AppearanceCost = 50;

        /// <summary>
        /// Price shown in the reset header. The race header text also uses this constant.
        /// </summary>
        public const int ResetCost = 200;

        /// <summary>
        /// Adds English strings to Jotunn's localization. The header strings read the cost
        /// constants when this method runs, so the displayed prices match them. The "Style {0}"
        /// entry still needs its number formatted in by whoever uses it.
        /// </summary>
        public static void RegisterLocalization()
        {
            FefLoc.AddEnglish(LocalizationManager.Instance.GetLocalization(),
                new Dictionary<string, string>
                {
                    { "fairy_fenring_name", "Fenring" },
                    { "fairy_fenring_interact", "Talk" },
                    { "fairy_fenring_greeting", "\"I can help you change more than what's in my shop, if you've got the coin.\"" },

                    { "fairy_race_name", "Fairy" },
                    { "fairy_race_human_name", "Human" },
                    { "fairy_fenring_race_header", $"Change Race ({ResetCost} coins)" },
                    { "fairy_fenring_class_header", $"Change Class ({ClassCatalog.Cost} coins)" },
                    { "fairy_fenring_no_classes", "\"I've nothing to offer there yet - come back another time.\"" },
                    { "fairy_fenring_current", "(current)" },

                    { "fairy_fenring_reset_header", $"Reset Everything ({ResetCost} coins)" },
                    { "fairy_fenring_reset_body",
                        "\"Race, class, everything you've learned since we last spoke - wiped clean, like the day we first met. " +
                        "One flat price, no matter how much you've picked up.\"" },
                    { "fairy_fenring_reset_button", "Reset Race, Class & Feats" },
                    { "fairy_fenring_reset_done",
                        "Everything has been reset. Pick your race and class on the character sheet (L); Session Zero then lets you choose your ability scores again." },

                    { "fairy_fenring_close", "Leave" },
                    { "fairy_fenring_not_enough_gold", "Not enough coins." },
                    { "fairy_fenring_purchased", "The change has taken root." },

                    { "fairy_fenring_shop_button", "Shop" },

                    { "fairy_fenring_appearance_header", $"Change Appearance ({AppearanceCost} coins)" },
                    { "fairy_fenring_appearance_button", "Customize Appearance" },

                    { "fairy_fenring_ap_title", "Customize Appearance" },
                    { "fairy_fenring_ap_intro", "Adjust your look below, then Finish to keep it or Cancel to walk away unchanged. Hold Left/Right to turn." },
                    { "fairy_fenring_ap_skin", "Skin Tone" },
                    { "fairy_fenring_ap_hair", "Hair" },
                    { "fairy_fenring_ap_beard", "Beard" },
                    { "fairy_fenring_ap_ears", "Ears" },
                    { "fairy_fenring_ap_wings", "Wings" },
                    { "fairy_fenring_ap_tail", "Tail" },
                    { "fairy_fenring_ap_back", "< Back" },
                    { "fairy_fenring_ap_cancel", "Cancel" },
                    { "fairy_fenring_ap_finish", $"Finish ({AppearanceCost} coins)" },
                    { "fairy_fenring_ap_rotate_hint", "Hold Left / Right to rotate, Up / Down to zoom" },

                    { "fairy_fenring_ap_color", "Color" },
                    { "fairy_fenring_ap_darkness", "Darkness" },
                    { "fairy_fenring_ap_opacity", "Opacity" },
                    { "fairy_fenring_ap_glow", "Glow" },
                    { "fairy_fenring_ap_hairstyle", "Hairstyle" },
                    { "fairy_fenring_ap_beardstyle", "Beard Style" },
                    { "fairy_fenring_ap_none", "(none)" },
                    { "fairy_fenring_ap_no_styles", "No styles found." },
                    { "fairy_fenring_ap_style_n", "Style {0}" },
                });
        }
    }

    // Redirects Fenring's Trader.Interact to his talk (vendor via his button).
    [HarmonyLib.HarmonyPatch(typeof(Trader), nameof(Trader.Interact))]
    public static class Trader_Interact_VendorKiosk_Patch
    {
        /// <summary>
        /// True only while TryOpenVendorShop is inside its Interact call. This lets the prefix pass
        /// that call through to the vanilla shop instead of reopening the talk panel.
        /// </summary>
        private static bool s_bypassKiosk;

        /// <summary>
        /// Opens the real trader shop and returns the original Interact result. The finally block
        /// clears the flag even if Interact throws, so later interactions go back to the talk
        /// panel.
        /// </summary>
        public static bool TryOpenVendorShop(Trader trader, Player player)
        {
            if (trader == null || player == null)
                return false;

            s_bypassKiosk = true;
            try
            {
                return trader.Interact(player, hold: false, alt: false);
            }
            finally
            {
                s_bypassKiosk = false;
            }
        }

        /// <summary>
        /// __0 is the interacting Humanoid and __1 is the hold flag. Returning true runs the
        /// vanilla Interact, and returning false skips it and uses __result.
        /// </summary>
        private static bool Prefix(Trader __instance, Humanoid __0, bool __1, ref bool __result)
        {
            if (s_bypassKiosk)
                return true;

            if (__1) // hold-E

                return true;

            // Only the local player's tap is redirected. Other humanoids and remote players get
            // the vanilla behaviour.
            if (!(__0 is Player player) || player != Player.m_localPlayer)
                return true;

            // Fenring IS the only Trader in this mod, so every Trader Interact is the kiosk.
            FenringTalk talk = __instance.GetComponent<FenringTalk>();
            // FenringTalk is added on first use and reused after that, so repeated taps toggle the
            // same panel.
            if (talk == null)
                talk = __instance.gameObject.AddComponent<FenringTalk>();
            talk.Toggle();
            // Reports the interaction as handled even though the vanilla method is skipped.
            __result = true;
            return false;
        }
    }
}
