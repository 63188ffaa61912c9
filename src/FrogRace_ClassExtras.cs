/*
 * Connects several class-feature modules (reincarnation, transmuter, wild surge, patrons, genie
 * vessel) to the game. A static hub passes each entry point on to the modules, and a MonoBehaviour
 * ticks them on timers. Harmony patches feed in spawn, outgoing-damage and game-teardown events.
 * Init has to run first: it hooks item registration onto Jotunn's vanilla-prefab event, so
 * RegisterItems runs once and then unsubscribes. ResourceMax and ResourceLabel turn the fixed
 * Resources names into per-player limits and display text.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace FairyRace
{
    public static class FefClassExtras
    {
        /// <summary>
        /// Shared localization table: each module's Register fills it, then FefLoc.AddEnglish
        /// passes it to Jotunn's localization.
        /// </summary>
        private static readonly Dictionary<string, string> Loc =
            new Dictionary<string, string>();

        /// <summary>
        /// Each name here matches a case in ResourceMax. A name with no case there gets a limit of
        /// 0.
        /// </summary>
        public static readonly string[] Resources =
        {
            "TidesOfChaos", "TransmutersStone", "Shapechanger", "MasterTransmuter",
            "FormOfDread", "NecroticHusk", "BottledRespite"
        };

        /// <summary>
        /// The module Init calls run before anything else here, so each module has its config
        /// entries before any feature, resource or tick code reads them.
        /// </summary>
        public static void Init(BepInEx.Configuration.ConfigFile cfg)
        {
            FefReincarnate.Init(cfg);
            FefTransmuter.Init(cfg);
            FefWildSurge.Init(cfg);
            FefPatrons.Init(cfg);
            FefClassAnims.Init(cfg);
            // Item registration waits for the vanilla prefabs, so it is deferred to this event
            // instead of running now.
            Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable += RegisterItems;
        }

        private static void RegisterItems()
        {
            // A throw in any Register call skips the calls after it, AddEnglish included. It is
            // logged, and the handler is still removed below.
            try
            {
                FefTransmuter.Register(Loc);
                FefGenieVessel.Register(Loc);
                FefLoc.AddEnglish(Jotunn.Managers.LocalizationManager.Instance.GetLocalization(), Loc);
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("FefClassExtras: item registration failed: " + e);
            }
            // Unsubscribing here makes registration happen at most once, even if the event is
            // raised again later.
            Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable -= RegisterItems;
        }

        /// <summary>
        /// Appends feature entries to r. If a module throws, the entries already added stay and the
        /// modules after it are skipped.
        /// </summary>
        public static void AddFeatures(Player p, List<FefClassFeatures.Feature> r)
        {
            if (p == null) return;
            try
            {
                // When the Coins config entry is null, the text shows 1000 coins.
                if (FefReincarnate.Has(p))
                    r.Add(new FefClassFeatures.Feature
                    {
                        Id = "Reincarnate", Name = "Reincarnate",
                        Text = "Next to a Downed ally or a friend's fresh tombstone: they come back "
                            + "in a new body - a random race the DM allows - keeping class and level. "
                            + "A 5th-level slot and " + (FefReincarnate.Coins != null
                                ? FefReincarnate.Coins.Value : 1000)
                            + " coins of rare oils.",
                        Use = FefReincarnate.Use
                    });
                FefTransmuter.AddFeatures(p, r);
                FefWildSurge.AddFeatures(p, r);
                FefPatrons.AddFeatures(p, r);
                FefClassFeatures20.AddFeatures(p, r);
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("FefClassExtras features: " + e.Message);
            }
        }

        /// <summary>
        /// Returns how many uses of a resource the player gets, where 0 means none. For example, a
        /// level-5 transmuter gets 0 for TransmutersStone and only gets 1 from level 6, and only if
        /// the StoneItem config is true.
        /// </summary>
        public static int ResourceMax(Player p, string res)
        {
            int level = PlayerLevel.Level(p);
            switch (res)
            {
                case "TidesOfChaos":
                    // Tides of Chaos exists only when the surge Rule config is exactly "5e". A
                    // null config entry counts as off.
                    return FefWildSurge.Has(p) && FefWildSurge.Rule != null
                        && FefWildSurge.Rule.Value == "5e" ? 1 : 0;
                case "TransmutersStone":
                    return FefTransmuter.IsTransmuter(p) && level >= 6
                        && FefTransmuter.StoneItem != null && FefTransmuter.StoneItem.Value ? 1 : 0;
                case "Shapechanger":
                    return FefTransmuter.IsTransmuter(p) && level >= 10 ? 1 : 0;
                case "MasterTransmuter":
                    // The level threshold comes from FefTransmuter.MasterLevel rather than a fixed
                    // number.
                    return FefTransmuter.IsTransmuter(p) && level >= FefTransmuter.MasterLevel
                        ? 1 : 0;
                case "FormOfDread":
                    // The only resource whose count grows with level: it returns
                    // FifthEd.ProficiencyBonus at the player's level.
                    return Subclass.Is(p, "Undead") ? FifthEd.ProficiencyBonus(level) : 0;
                case "NecroticHusk":
                    return Subclass.Is(p, "Undead") && level >= 10 ? 1 : 0;
                case "BottledRespite":
                    return FefGenieVessel.IsGenie(p) ? 1 : 0;
            }
            // Unknown names, and names whose case conditions fail, give 0.
            return 0;
        }

        /// <summary>
        /// Names not matched here, Shapechanger included, get their label from
        /// FefClassFeatures20.ResourceLabel.
        /// </summary>
        public static string ResourceLabel(string res)
        {
            switch (res)
            {
                case "TidesOfChaos": return "Tides of Chaos";
                case "TransmutersStone": return "Transmuter's Stone";
                case "MasterTransmuter": return "Master Transmuter";
                case "FormOfDread": return "Form of Dread";
                case "NecroticHusk": return "Necrotic Husk";
                case "BottledRespite": return "Bottled Respite";
            }
            return FefClassFeatures20.ResourceLabel(res);
        }

        // Incoming damage to the local player.
        public static void VictimResist(Player p, HitData hit)
        {
            // Damage to any other character is ignored.
            if (p != Player.m_localPlayer) return;
            // These three run in this order on the same HitData, so each later handler sees
            // whatever the earlier ones changed.
            FefTransmuter.Resist(p, hit);
            FefPatrons.VictimHit(p, hit);
            FefSubclassCapstones.OnHurt(p, hit);
        }

        public static int SaveBonus(Player p, Abil a)
        {
            // The transmuter bonus applies only to the local player. The FefClassFeatures20 bonus
            // is added for any player.
            return (p == Player.m_localPlayer ? FefTransmuter.SaveBonus(p, a) : 0)
                + FefClassFeatures20.SaveBonus(p, a);
        }

        public static void Commands()
        {
            // Each command's Local handler gets the argument words as an array.
            FefAdmin.With(FefAdmin.Add("vessel invite",
                "Genie warlock: let a friend come along into your vessel "
                + "(Sanctuary Vessel, level 10; up to five).", false), FefArg.Text, "player", true).Local =
                a =>
                {
                    Player p = Player.m_localPlayer;
                    // The words are joined with spaces, so player names that contain spaces still
                    // arrive whole.
                    FefAdmin.Out(p == null ? "fef: no character loaded."
                        : FefGenieVessel.Invite(p, string.Join(" ", a)));
                };
            FefAdmin.With(FefAdmin.Add("vessel uninvite",
                "Genie warlock: take back an invitation into your vessel.", false),
                FefArg.Text, "player", true).Local = a =>
                {
                    Player p = Player.m_localPlayer;
                    FefAdmin.Out(p == null ? "fef: no character loaded."
                        : FefGenieVessel.Uninvite(p, string.Join(" ", a)));
                };
            FefAdmin.Add("vessel list",
                "Genie warlock: who may come into your vessel.", false).Local = _ =>
                {
                    Player p = Player.m_localPlayer;
                    if (p == null) { FefAdmin.Out("fef: no character loaded."); return; }
                    List<string> g = FefGenieVessel.Guests(p);
                    FefAdmin.Out(g.Count == 0
                        ? "Nobody is invited into your vessel (fef vessel invite <name>)."
                        : "Invited into your vessel: " + string.Join(", ", g) + ".");
                };
            FefAdmin.Add("vessel leave",
                "Step out of a Genie's Vessel you are in, back to where you went in.", false).Local =
                _ =>
                {
                    Player p = Player.m_localPlayer;
                    if (p == null) { FefAdmin.Out("fef: no character loaded."); return; }
                    // Leaving is only attempted from inside a vessel. LastMessage then reports
                    // what Leave did.
                    if (!FefGenieVessel.InVessel(p)) { FefAdmin.Out("You are not in a Genie's Vessel."); return; }
                    FefGenieVessel.Leave(p, true);
                    FefAdmin.Out(FefGenieVessel.LastMessage);
                };
            // The optional d100 argument is limited to 1–100.
            FefAdmin.Range(FefAdmin.With(FefAdmin.Add("surge",
                "Test: roll on the Wild Magic Surge table now, or apply one row (1-100).", true),
                FefArg.Int, "d100", false), 1, 100).Local = a =>
                {
                    Player p = Player.m_localPlayer;
                    if (p == null) { FefAdmin.Out("fef: no character loaded."); return; }
                    int k = 0;
                    int n;
                    // With no argument or an unparsable one, k stays 0. That is the case the help
                    // text calls rolling on the table now.
                    if (a.Length > 0 && int.TryParse(a[0], out n)) k = n;
                    FefWildSurge.Surge(p, k, "fef surge");
                    FefAdmin.Out("d100 = " + FefWildSurge.LastRoll + ": " + FefWildSurge.LastEffect + ".");
                };
        }

        public static void RegisterRpcs()
        {
            FefGenieVessel.RegisterRpcs();
        }
    }

    // ---- Driver -------------------------------------------------------
    public class FefClassExtrasDriver : MonoBehaviour
    {
        /// <summary>
        /// Single instance made by Ensure. It is kept through scene loads by DontDestroyOnLoad.
        /// </summary>
        private static FefClassExtrasDriver s_i;
        /// <summary>
        /// Next Time.time for the one-second transmuter tick. It starts at 0, so the first Update
        /// runs both timed ticks.
        /// </summary>
        private float _slow;
        /// <summary>
        /// Next Time.time for the half-second vessel tick.
        /// </summary>
        private float _half;

        public static void Ensure()
        {
            // Later calls, such as on every respawn, return early, so only one driver object
            // exists.
            if (s_i != null) return;
            GameObject go = new GameObject("FefClassExtras");
            DontDestroyOnLoad(go);
            s_i = go.AddComponent<FefClassExtrasDriver>();
        }

        /// <summary>
        /// Runs nothing until a local player exists. Each tick has its own try/catch, so one
        /// failing module does not stop the others.
        /// </summary>
        private void Update()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            // Wild surge ticks every frame, not on a timer.
            try { FefWildSurge.Tick(); }
            catch (Exception e) { Jotunn.Logger.LogWarning("Wild Magic Surge: " + e.Message); }
            if (Time.time >= _half)
            {
                // The next deadline is set before the tick runs, so a throwing tick is retried 0.5
                // s later rather than every frame. At Time.time 10.2 the next vessel tick is due
                // at 10.7.
                _half = Time.time + 0.5f;
                try { FefGenieVessel.Tick(p); }
                catch (Exception e) { Jotunn.Logger.LogWarning("Genie's Vessel: " + e.Message); }
            }
            if (Time.time >= _slow)
            {
                _slow = Time.time + 1.0f;
                try { FefTransmuter.Tick(p); }
                catch (Exception e) { Jotunn.Logger.LogWarning("Transmuter's Stone: " + e.Message); }
            }
        }
    }

    [HarmonyPatch(typeof(Player), "OnSpawned")]
    public static class FefClassExtras_Spawned_Patch
    {
        private static void Postfix(Player __instance)
        {
            // Only the local player's spawn creates the driver and restores vessel state.
            if (__instance != Player.m_localPlayer) return;
            FefClassExtrasDriver.Ensure();
            try { FefGenieVessel.AfterSpawn(__instance); }
            catch (Exception e) { Jotunn.Logger.LogWarning("Genie's Vessel: " + e.Message); }
        }
    }

    // Outgoing damage from the local player to non-player characters: patron effects.
    [HarmonyPatch(typeof(Character), nameof(Character.Damage), new Type[] { typeof(HitData) })]
    public static class FefClassExtras_Damage_Patch
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            Player local = Player.m_localPlayer;
            // Skips hits on the local player and on any other player, so only hits on non-player
            // characters are handled.
            if (local == null || hit == null || __instance == local || __instance.IsPlayer()) return;
            try
            {
                // Patron effects fire only when the hit's attacker is the local player.
                if (hit.GetAttacker() == local) FefPatrons.AttackerHit(local, __instance, hit);
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("FefClassExtras hit: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(Game), "OnDestroy")]
    public static class FefClassExtras_Logout_Patch
    {
        /// <summary>
        /// Clears vessel state when the Game object is destroyed, so it does not carry over to the
        /// next session.
        /// </summary>
        private static void Prefix() { FefGenieVessel.Clear(); }
    }
}
