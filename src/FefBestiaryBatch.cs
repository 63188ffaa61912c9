using System;
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;
using Jotunn.Configs;

namespace FairyRace
{
    /// <summary>
    /// The second batch: extra spawn configs, the skittish creatures that flee you, the docile
    /// ones that leave you be until provoked, and the unicorn whose slaying curses you.
    /// </summary>
    public static class FefBestiaryBatch
    {
        public const string UnicornId = "Unicorn";

        /// <summary>Slaying a unicorn is credited on the slayer's own client.</summary>
        public const string RpcUnicorn = "FEF_UnicornSlain";

        /// <summary>How long a skittish creature keeps fleeing after a scare, in seconds.</summary>
        public const float SkittishScaredFor = 4f;

        /// <summary>A hit keeps a docile creature hostile for this long, in seconds.</summary>
        public const float ProvokedFor = 20f;

        /// <summary>
        /// The temper patches act only on creatures registered here.
        /// </summary>
        public static readonly Dictionary<MonsterAI, FefMonsterDef> Temper = new Dictionary<MonsterAI, FefMonsterDef>();
        public static int Flees, Ignored, Heals;

        /// <summary>
        /// Keyed by Unity instance id. An entry is removed only when its scare runs out in
        /// Skittish.
        /// </summary>
        private static readonly Dictionary<int, float> s_scaredUntil = new Dictionary<int, float>();
        private static readonly Dictionary<int, Vector3> s_scaredOf = new Dictionary<int, Vector3>();

        /// <summary>Adds a creature's extra spawn configs, one per biome it also lives in.</summary>
        public static void AddMoreSpawns(CreatureConfig cfg, FefMonsterDef d)
        {
            // Chance is clamped after the multiplier, so 40 × 3 gives 100. Land creatures never
            // spawn below their biome's land floor. If an entry is both NightOnly and DayOnly it
            // spawns at neither time.
            foreach (var m in d.MoreSpawns)
                cfg.AddSpawnConfig(new SpawnConfig { Name = "FEF_Spawn_" + d.Id + "_" + m.Biome, Biome = m.Biome,
                    SpawnChance = Mathf.Clamp(m.Chance * FefBestiary.SpawnChanceMultiplier.Value, 0f, 100f), SpawnInterval = m.Interval,
                    MaxSpawned = m.Max, MinGroupSize = m.GroupMin, MaxGroupSize = m.GroupMax,
                    SpawnAtDay = !m.NightOnly, SpawnAtNight = !m.DayOnly, MinLevel = 1, MaxLevel = m.MaxLevel,
                    MinAltitude = d.Sea ? m.MinAltitude : Mathf.Max(m.MinAltitude, FefBestiary.LandFloor(m.Biome)), MaxAltitude = m.MaxAltitude,
                    RequiredGlobalKey = d.RequiredKey });
        }

        /// <summary>An untamed skittish or passive creature.</summary>
        public static bool IsGoodBeast(Character c)
        {
            var d = FefBestiary.Of(c);
            // A tamed creature is never a good beast.
            return d != null && (d.Has(MonAb.Skittish) || d.Has(MonAb.Passive)) && !c.IsTamed();
        }

        /// <summary>Whether a skittish creature is still fleeing from a scare.</summary>
        public static bool IsScared(Character c) => c != null && s_scaredUntil.TryGetValue(c.GetInstanceID(), out var t) && Time.time < t;

        /// <summary>
        /// Any value below zero on the good axis counts as evil.
        /// </summary>
        public static bool IsEvil(Player p) => p != null && FairyRace.FefAlignment.Good(FairyRace.FefAlignment.Get(p)) < 0;

        /// <summary>Water-only creatures attack a player who is swimming or standing in the
        /// shallows, when the config allows it.</summary>
        public static bool InMerfolkWater(FefMonsterDef d, Player p)
        {
            // A missing config entry counts as off.
            if (FefBestiary.MerfolkHostileInWater == null || !FefBestiary.MerfolkHostileInWater.Value) return false;
            if (d == null || p == null || !FefWaterOnly.IsWaterOnly(d)) return false;
            if (p.IsSwimming()) return true;
            var zs = ZoneSystem.instance;
            // Ground under the player less than 1.5 m above water level counts as the shallows.
            return zs != null && zs.GetSolidHeight(p.transform.position) < zs.m_waterLevel + 1.5f;
        }

        /// <summary>A docile creature turns on a player only when recently hurt, when the player
        /// is in its water, or when it is passive only toward the good and the player is evil.</summary>
        public static bool Provoked(MonsterAI ai, FefMonsterDef d, Player p) =>
            ai.m_timeSinceHurt < ProvokedFor || InMerfolkWater(d, p)
            || d.Get(MonAb.Passive)?.S == "evil" && IsEvil(p);

        public static void Before(MonsterAI ai, FefMonsterDef d)
        {
            // Both targets are cleared and the target-update timer is set to 5 s, so UpdateAI does
            // not pick a target at once.
            if (d.Has(MonAb.Skittish)) { ai.m_targetCreature = null; ai.m_targetStatic = null; ai.m_updateTargetTimer = 5f; return; }

            if (ai.m_targetCreature is Player p && !Provoked(ai, d, p)) { ai.m_targetCreature = null; Ignored++; }
        }

        public static void After(MonsterAI ai, FefMonsterDef d, float dt)
        {
            if (d.Has(MonAb.Skittish)) { Skittish(ai, d, dt); return; }

            // Repeated after UpdateAI because the update itself may have chosen a player.
            if (ai.m_targetCreature is Player p && !Provoked(ai, d, p)) { ai.m_targetCreature = null; Ignored++; }
        }

        /// <summary>A skittish creature flees when hurt or when a player comes within its
        /// (stealth-scaled) range, and settles where it stopped once the scare is over.</summary>
        private static void Skittish(MonsterAI ai, FefMonsterDef d, float dt)
        {
            var c = ai.m_character;
            int id = c.GetInstanceID();
            float range = d.Get(MonAb.Skittish).A;
            bool hurt = ai.m_timeSinceHurt < SkittishScaredFor;
            Player seen = null;
            if (range > 0f)
            {
                // The search takes 2 m of slack. The exact test then subtracts the player's radius
                // and scales by stealth, so range 10 at stealth 0.5 spots a player within 5 m.
                var near = Player.GetClosestPlayer(c.transform.position, range + 2f);
                if (near != null && !near.InGhostMode() && !near.InDebugFlyMode()
                    && Vector3.Distance(near.transform.position, c.transform.position) - near.GetRadius() < range * near.GetStealthFactor())
                    seen = near;
            }
            if (hurt || seen != null)
            {
                // It flees the player it sees, else its last attacker. With neither, it flees a
                // point just behind itself and so runs forward.
                Character from = seen != null ? seen : c.m_lastHit?.GetAttacker();
                // Each new scare restarts the 4 s window.
                s_scaredUntil[id] = Time.time + SkittishScaredFor;
                s_scaredOf[id] = from != null ? from.transform.position : c.transform.position - c.transform.forward;
            }
            if (s_scaredUntil.TryGetValue(id, out float until) && Time.time < until)
            {
                if (!ai.IsAlerted()) ai.SetAlerted(true);
                ai.Flee(dt, s_scaredOf.TryGetValue(id, out var away) ? away : c.transform.position - c.transform.forward);
                Flees++;
                return;
            }
            // Remove succeeds only on the first update after the scare ends. Moving the spawn
            // point there stops the creature walking back home.
            if (s_scaredUntil.Remove(id))
            {
                s_scaredOf.Remove(id);
                ai.m_spawnPoint = c.transform.position;
                if (ai.IsAlerted()) ai.SetAlerted(false);
                ai.StopMoving();
            }
        }

        public static void RegisterRpcs()
        {
            if (ZRoutedRpc.instance == null) return;
            try { ZRoutedRpc.instance.Register(RpcUnicorn, OnRpcUnicorn); }
            catch (ArgumentException) { }   // already registered
        }

        /// <summary>
        /// The sender is ignored, and the curse goes to this client's local player.
        /// </summary>
        private static void OnRpcUnicorn(long sender) { var lp = Player.m_localPlayer; if (lp != null) FefUnicornCurse.Apply(lp); }

        public static void OnUnicornDied(Character c)
        {
            if (c == null || FefSummons.IsSummon(c)) return;   // a summon - no curse
            if (!(c.m_lastHit?.GetAttacker() is Player p)) return;
            // A local slayer is cursed directly. A remote one gets the RPC on the client that owns
            // the player's ZDO.
            if (p == Player.m_localPlayer) { FefUnicornCurse.Apply(p); return; }
            var nv = p.m_nview;
            if (nv != null && nv.IsValid() && ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(nv.GetZDO().GetOwner(), RpcUnicorn, Array.Empty<object>());
        }
    }

    /// <summary>Slaying a unicorn: one step toward evil, and no Forsaken power for three days.</summary>
    public static class FefUnicornCurse
    {
        public const string Key = "fef_unicorn_curse";
        public const int Days = 3;
        public static int Applied, Lifted, Blocked;

        public static int Day => EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;

        public static bool Has(Player p)
        {
            if (p == null) return false;
            var s = CD.Get(p, Key, null);
            // The stored day is the first free day, so a kill on day 10 stores 13 and curses days
            // 10 to 12. Empty or unparseable text means no curse.
            return !string.IsNullOrEmpty(s) && int.TryParse(s, out int until) && Day < until;
        }

        public static void Apply(Player p)
        {
            if (p == null) return;
            var cur = FairyRace.FefAlignment.Get(p);
            // "U" is shifted as if it were "N".
            var changed = cur == "U" ? "N" : cur;
            // Only the good axis moves, one step down. The law axis is kept.
            var next = FairyRace.FefAlignment.FromAxes(FairyRace.FefAlignment.Law(changed), FairyRace.FefAlignment.Good(changed) - 1);
            CD.Set(p, "fef_alignment", next); CD.Mirror(p, "fef_alignment", next);
            // A second kill restarts the three days from today rather than adding to them.
            CD.Set(p, Key, (Day + Days).ToString());
            Applied++;
            LastLine = FefLoc.F("You slew a unicorn. You are {0} now, and the Forsaken turn from you: no Forsaken power for {1} days.", FairyRace.FefLoc.L(FairyRace.FefAlignment.Long(next)), Days);
            p.Message(MessageHud.MessageType.Center, LastLine); FairyJournal.Log(p, "Slew a unicorn: alignment " + FairyRace.FefAlignment.Long(next) + ", cursed by the Forsaken for " + Days + " days");
        }

        public static void Lift(Player p)
        {
            if (p == null || !Has(p)) return;
            // An empty value clears the curse, since Has treats empty text as none.
            CD.Set(p, Key, ""); Lifted++;
        }

        public static string LastLine = "";
    }
}
