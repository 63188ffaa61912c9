using System;
using System.Linq;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using Jotunn.Managers;
using Jotunn;
using HarmonyLib;
using Logger = Jotunn.Logger;

namespace FairyRace
{
    /// <summary>
    /// The extra class-feature pack: Transmuter, Wild Magic Surge, Otherworldly Patrons, the Genie's
    /// Vessel, the subclass ladder, the Runesmith rows and the 20th-level capstones.
    /// One <see cref="Init"/> call wires it all in; the items are registered once vanilla prefabs exist.
    /// </summary>
    public static class FefClassExtras
    {
        public static void Init(ConfigFile cfg)
        {
            FefReincarnate.Init(cfg);
            FefTransmuter.Init(cfg);
            FefWildSurge.Init(cfg);            // Wild Magic Surge rule set
            FefPatrons.Init(cfg);              // Otherworldly Patron subclasses
            FefClassAnims.Init(cfg);
            // The items are registered once vanilla prefabs exist.
            PrefabManager.OnVanillaPrefabsAvailable += RegisterItems;
        }

        static readonly System.Collections.Generic.Dictionary<string, string> Loc = new System.Collections.Generic.Dictionary<string, string>();

        /// <summary>Registers the pack's items and adds their English text through LocalizationManager.</summary>
        static void RegisterItems()
        {
            try
            {
                FefTransmuter.Register(Loc);
                FefGenieVessel.Register(Loc);
                FefHippogriffMount.RegisterSaddle(Loc);
                FefMount.RegisterSaddles(Loc);
                // English text is added only after every Register call above has filled Loc.
                FefLoc.AddEnglish(LocalizationManager.Instance.GetLocalization(), Loc);
            }
            catch (Exception e) { Logger.LogWarning("FefClassExtras: item registration failed: " + e); }
            // The handler unsubscribes after the try, so registration is attempted only once per
            // process, even if it failed.
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterItems;   // once
        }

        /// <summary>Adds every feature row this pack contributes.</summary>
        public static void AddFeatures(Player p, List<FefClassFeatures.Feature> r)
        {
            if (p == null) return;
            // A throw in one feature source stops the sources after it for this call, and only the
            // message is logged.
            try
            {
                FefSubclassLadder.AddFeatures(p, r);
                FefRunesmith.AddFeatures(p, r);
                FefTransmuter.AddFeatures(p, r);
                FefWildSurge.AddFeatures(p, r);
                FefPatrons.AddFeatures(p, r);
                FefClassFeatures20.AddFeatures(p, r);
            }
            catch (Exception e) { Logger.LogWarning("FefClassExtras features: " + e.Message); }
        }

        /// <summary>Maximum uses of a resource, or 0.</summary>
        public static int ResourceMax(Player p, string res)
        {
            int lvl = PlayerLevel.Level(p);
            int wiz = FefPhbGates.Lvl(p, "Wizard");
            int warl = FefPhbGates.Lvl(p, "Warlock");
            switch (res)
            {
                case "TidesOfChaos": return FefWildSurge.Has(p) && FefWildSurge.Rule != null && FefWildSurge.Rule.Value == "5e" ? 1 : 0;
                case "TransmutersStone": return FefTransmuter.IsTransmuter(p) && wiz >= 6 && FefTransmuter.StoneItem != null && FefTransmuter.StoneItem.Value ? 1 : 0;
                case "Shapechanger": return FefTransmuter.IsTransmuter(p) && wiz >= 10 ? 1 : 0;
                case "MasterTransmuter": return FefTransmuter.IsTransmuter(p) && wiz >= FefTransmuter.MasterLevel ? 1 : 0;
                case "FormOfDread": return Subclass.Is(p, "Undead") ? FifthEd.ProficiencyBonus(lvl) : 0;
                case "NecroticHusk": return Subclass.Is(p, "Undead") && warl >= 10 ? 1 : 0;
                case "BottledRespite": return FefGenieVessel.IsGenie(p) ? 1 : 0;
                // Runesmith returns a negative value for a resource it doesn't know, and only then
                // does the subclass ladder answer.
                default: { int r = FefRunesmith.ResourceMax(p, res); if (r >= 0) return r; return FefSubclassLadder.ResourceMax(p, res); }
            }
        }

        /// <summary>Every resource this pack tracks.</summary>
        public static readonly string[] Resources = new[] { "TidesOfChaos", "TransmutersStone",
                                                            "Shapechanger", "MasterTransmuter", "FormOfDread", "NecroticHusk", "BottledRespite" }
                                                    .Concat(FefSubclassLadder.Resources).Concat(FefRunesmith.Resources).ToArray();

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
                // Each lookup returns null for names it doesn't know, so the first table that
                // knows the name supplies the label.
                default: return FefSubclassLadder.ResourceLabel(res) ?? FefRunesmith.ResourceLabel(res) ?? FefClassFeatures20.ResourceLabel(res);
            }
        }

        /// <summary>Everything that reacts to a hit landing on the local player.</summary>
        public static void VictimResist(Player p, HitData hit)
        {
            // Hit reactions run only on the client of the player who was hit.
            if (p != Player.m_localPlayer) return;
            FefTransmuter.Resist(p, hit);
            FefPatrons.VictimHit(p, hit);
            FefSubclassCapstones.OnHurt(p, hit);
            FefSubclassLadder.Victim(p, hit);
            FefRunesmith.Victim(p, hit);
            FefSubclassLadder.MartialVictim(p, hit);
            FefSubclassLadder.ArcaneVictim(p, hit);
        }

        /// <summary>Bonuses that land on a saving throw; the Transmuter's part counts for the local
        /// player only.</summary>
        public static int SaveBonus(Player p, Abil a)
        {
            // The parentheses keep the conditional to the Transmuter's term. Without them, the two
            // added bonuses would bind into the false branch and vanish for the local player.
            return (p == Player.m_localPlayer ? FefTransmuter.SaveBonus(p, a) : 0)
                 + FefClassFeatures20.SaveBonus(p, a)
                 + FefSubclassLadder.SaveProfBonus(p, a)
                 + FefRunesmith.SoulSaveBonus(p);
        }

        public static void Commands()
        {
            // The remaining words are joined with spaces, so a player name containing spaces
            // arrives whole.
            FefAdmin.With(FefAdmin.Add("vessel invite", "Genie warlock: let a friend come along into your vessel (Sanctuary Vessel, level 10; up to five).", false), new object[] { FefArg.Text, "player", true }).Local = a => { var p = Player.m_localPlayer; FefAdmin.Out(p == null ? "fef: no character loaded." : FefGenieVessel.Invite(p, string.Join(" ", a))); };
            FefAdmin.With(FefAdmin.Add("vessel uninvite", "Genie warlock: take back an invitation into your vessel.", false), new object[] { FefArg.Text, "player", true }).Local = a => { var p = Player.m_localPlayer; FefAdmin.Out(p == null ? "fef: no character loaded." : FefGenieVessel.Uninvite(p, string.Join(" ", a))); };
            FefAdmin.Add("vessel list", "Genie warlock: who may come into your vessel.", false).Local = a => { var p = Player.m_localPlayer; if (p == null) { FefAdmin.Out("fef: no character loaded."); return; } var g = FefGenieVessel.Guests(p); FefAdmin.Out(g.Count == 0 ? "Nobody is invited into your vessel (fef vessel invite <name>)." : "Invited into your vessel: " + string.Join(", ", g) + "."); };
            FefAdmin.Add("vessel leave", "Step out of a Genie's Vessel you are in, back to where you went in.", false).Local = a => { var p = Player.m_localPlayer; if (p == null) { FefAdmin.Out("fef: no character loaded."); return; } if (!FefGenieVessel.InVessel(p)) { FefAdmin.Out("You are not in a Genie's Vessel."); return; } FefGenieVessel.Leave(p, true); FefAdmin.Out(FefGenieVessel.LastMessage); };
            // A missing or unparsable argument leaves forced at 0, which rolls the table at
            // random. Range limits a given row to 1-100.
            FefAdmin.Range(FefAdmin.With(FefAdmin.Add("surge", "Test: roll on the Wild Magic Surge table now, or apply one row (1-100).", true), new object[] { FefArg.Int, "d100", false }), 1, 100).Local = a => { var p = Player.m_localPlayer; if (p == null) { FefAdmin.Out("fef: no character loaded."); return; } int v; int forced = a.Length != 0 && int.TryParse(a[0], out v) ? v : 0; FefWildSurge.Surge(p, forced, "fef surge"); FefAdmin.Out("d100 = " + FefWildSurge.LastRoll + ": " + FefWildSurge.LastEffect + "."); };
        }

        public static void RegisterRpcs()
        {
            FefGenieVessel.RegisterRpcs();
        }
    }

    /// <summary>Drives the Wild Magic Surge, Genie's Vessel and Transmuter's Stone ticks.</summary>
    public class FefClassExtrasDriver : MonoBehaviour
    {
        static FefClassExtrasDriver s_i;
        public static void Ensure()
        {
            if (s_i != null) return;
            var go = new GameObject("FefClassExtras");
            // The driver survives scene loads, and s_i keeps it to a single instance.
            UnityEngine.Object.DontDestroyOnLoad(go);
            s_i = go.AddComponent<FefClassExtrasDriver>();
        }
        float _slow;
        float _half;
        void Update()
        {
            // The driver does nothing while no character is loaded.
            var p = Player.m_localPlayer; if (p == null) return;
            try { FefWildSurge.Tick(); } catch (Exception e) { Logger.LogWarning("Wild Magic Surge: " + e.Message); }
            // The timers start at 0, so both slower ticks also run on the first frame. After that
            // the vessel ticks every half second and the stone every second. Each tick has its own
            // try, so one failure never stops the others.
            if (Time.time >= _half) { _half = Time.time + 0.5f; try { FefGenieVessel.Tick(p); } catch (Exception e) { Logger.LogWarning("Genie's Vessel: " + e.Message); } }
            if (Time.time >= _slow) { _slow = Time.time + 1f; try { FefTransmuter.Tick(p); } catch (Exception e) { Logger.LogWarning("Transmuter's Stone: " + e.Message); } }
        }
    }

    /// <summary>Starts the driver and restores the Genie's Vessel state when the local player spawns.</summary>
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    public static class FefClassExtras_Spawned_Patch
    {
        static void Postfix(Player __instance)
        {
            // OnSpawned runs for every player, but the driver and vessel state belong to this
            // client only.
            if (__instance != Player.m_localPlayer) return;   // local player only
            FefClassExtrasDriver.Ensure();
            try { FefGenieVessel.AfterSpawn(__instance); } catch (Exception e) { Logger.LogWarning("Genie's Vessel: " + e.Message); }
        }
    }

    /// <summary>Hits the local player lands on other, non-player characters feed the patrons.</summary>
    [HarmonyPatch(typeof(Character), "Damage", new Type[] { typeof(HitData) })]
    public static class FefClassExtras_Damage_Patch
    {
        static void Prefix(Character __instance, HitData hit)
        {
            // Only this player's hits on creatures count. Hits on players, including this one, are
            // skipped before the attacker check.
            var p = Player.m_localPlayer; if (p == null || hit == null || __instance == p || __instance.IsPlayer()) return;   // my hits on creatures, never players
            try
            {
                if (hit.GetAttacker() == p)
                {
                    FefPatrons.AttackerHit(p, __instance, hit);
                }
            }
            catch (Exception e) { Logger.LogWarning("FefClassExtras hit: " + e.Message); }
        }
    }

    /// <summary>Clears the Genie's Vessel state when the game is torn down.</summary>
    [HarmonyPatch(typeof(Game), "OnDestroy")]
    public static class FefClassExtras_Logout_Patch
    {
        /// <summary>
        /// The vessel state is cleared when the game is torn down, so none of it carries into the
        /// next world or character.
        /// </summary>
        static void Prefix() { FefGenieVessel.Clear(); }
    }

    /// <summary>Bardic Inspiration dice given to allies and spent on the bearer's next roll.</summary>
    public static class FefBardicDie
    {
        const string Rpc = "FEF_BardicDie";
        public const float Seconds = 600f;
        /// <summary>The bard's die for a bard of level `bardLevel`.</summary>
        public static int DieFor(int bardLevel)
        {
            // Levels 1-4 give a d6, 5-9 a d8, 10 and up a d10, and PlayerLevel.Phb(15) and up a
            // d12. Below level 1 the result is 0, and Give ignores a die of 0.
            return bardLevel >= PlayerLevel.Phb(15) ? 12 : bardLevel >= 10 ? 10 : bardLevel >= 5 ? 8 : bardLevel >= 1 ? 6 : 0;
        }
        static int s_die;
        static float s_until;
        static bool s_combat;          // the held die was given as a combat die
        static int s_pendingDamage;    // a rolled combat die this client adds to its next dealt hit
        static float s_pendingUntil;

        /// <summary>The die currently held, or 0 once it has expired.</summary>
        public static int Held { get { return Time.time < s_until ? s_die : 0; } }

        public static void Register()
        {
            if (ZRoutedRpc.instance == null) return;
            // Registering the same RPC name twice raises ArgumentException. Swallowing it lets
            // Game.Start run again in a later session without failing.
            try { ZRoutedRpc.instance.Register<int>(Rpc, OnRpc); } catch (ArgumentException) { }
        }

        /// <summary>Give `die` to `ally` for 10 minutes, arriving at that ally's client.</summary>
        public static void Give(Player ally, int die, bool combat = false)
        {
            if (ally == null || die <= 0) return;
            // Combat dice travel as die + 100, so one int carries both facts. Die sizes never pass
            // 12, so anything above 100 is a combat die: a combat d8 is sent as 108 and read back
            // as 8.
            int msg = combat ? die + 100 : die;   // the offset leaves the die count itself alone
            // When the ally is this client's own player, or the message can't be routed, the die
            // is applied here without a network call.
            if (ally == Player.m_localPlayer || ZRoutedRpc.instance == null || ally.m_nview == null || !ally.m_nview.IsValid())
            { Receive(msg); return; }
            // The RPC goes to the client that owns the ally's ZDO. That client's OnRpc then calls
            // Receive for its own player.
            ZRoutedRpc.instance.InvokeRoutedRPC(ally.m_nview.GetZDO().GetOwner(), Rpc, new object[] { msg });
        }

        static void OnRpc(long sender, int die) { Receive(die); }

        /// <summary>Holds the larger of the current and the received die for another <see cref="Seconds"/>.</summary>
        public static void Receive(int die)
        {
            if (die <= 0) return;
            bool combat = die > 100;
            if (die > 100) die -= 100;
            s_combat = combat;
            // Held is 0 once the old die has expired, so an expired die never wins. A live larger
            // die is kept, and the timer restarts in every case: holding a d10 and receiving a d6
            // leaves a d10 for another 600 seconds.
            s_die = Mathf.Max(Held, die);
            s_until = Time.time + Seconds;
            // say the die is here — otherwise a 10-minute buff is received in silence and looks absent
            Player p = Player.m_localPlayer;
            if (p != null) p.Message(MessageHud.MessageType.Center, FefLoc.F("Bardic Inspiration: add a d{0} to your next attack roll or saving throw.", die));
        }

        /// <summary>Spends the held die on a roll: returns the added value, and clears the die so a
        /// single Inspiration is spent on one roll only.</summary>
        public static int Spend(Player p)
        {
            if (p == null || p != Player.m_localPlayer) return 0;   // Bardic Inspiration is spent by its own bearer only
            int d = Held;
            if (d <= 0) return 0;
            // The die is cleared before the roll, so one Inspiration is spent on one roll only.
            s_die = 0; s_until = 0f;
            // The integer Random.Range excludes its upper bound, so d + 1 gives 1..d. A d8 yields
            // 1 to 8.
            int add = UnityEngine.Random.Range(1, d + 1);
            if (s_combat)
            {
                s_pendingDamage = add;             // a combat die also adds to the next dealt hit
                // The damage bonus waits at most two seconds for the hit that the spent roll
                // belongs to.
                s_pendingUntil = Time.time + 2f;
                s_combat = false;
            }
            return add;
        }

        /// <summary>The rolled combat die, taken once for the hit this client just dealt. 0 unless a
        /// combat die was spent, and only for two seconds after it was spent.</summary>
        public static int TakeCombatDamage()
        {
            // A stale or empty bonus is zeroed, so it never reaches a later, unrelated hit.
            if (s_pendingDamage <= 0 || Time.time > s_pendingUntil) { s_pendingDamage = 0; return 0; }
            int d = s_pendingDamage;
            s_pendingDamage = 0;
            return d;
        }

        /// <summary>A combat die is still being held.</summary>
        public static bool HeldIsCombat { get { return Held > 0 && s_combat; } }

        public static void Clear() { s_die = 0; s_until = 0f; s_combat = false; s_pendingDamage = 0; }
    }

    [HarmonyPatch(typeof(Game), "Start")]
    public static class Game_Start_BardicDie_Patch
    {
        /// <summary>
        /// Register returns early without ZRoutedRpc.instance, so it runs again each time a game
        /// starts.
        /// </summary>
        static void Postfix() { FefBardicDie.Register(); }
    }
}
