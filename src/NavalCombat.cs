using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// The sea as the rules reach it: ships have an armour class and hit points,
    /// rowing and sail speed grow with the crew (count, not name - it is a ship),
    /// hull and sails can be upgraded, and a ship under way at sea has its
    /// chance of being boarded by raiders.
    /// </summary>
    public static class FefNaval
    {
        /// <summary>
        /// ZDO keys; they are stored with the ship, so renaming them drops upgrades already fitted.
        /// </summary>
        public const string ZHull = "fef_ship_hull", ZSails = "fef_ship_sails";
        public const float HullDamage = 0.7f, SailsBonus = 0.15f;
        public static int Boardings, Glances;
        public static string LastBoard = "", LastRoll = "";
        /// <summary>
        /// Time of the next one-minute roll for a boarding; kept only in memory.
        /// </summary>
        static float s_nextCheck;
        // After a raid, the next one waits twenty minutes.
        static float s_quietUntil;
        /// <summary>
        /// Keys must match the lowered command word; hull and sails are the only upgrades.
        /// </summary>
        static readonly Dictionary<string, (string, int)[]> s_cost = new Dictionary<string, (string, int)[]> {
            { "hull", new[] { ("Iron", 10), ("FineWood", 20) } },
            { "sails", new[] { ("LinenThread", 10), ("FineWood", 10) } } };

        /// <summary>
        /// Maps prefab names to display kinds; an unknown or null ship falls back to "Ship".
        /// </summary>
        public static string Kind(Ship s) =>
            (s != null ? Utils.GetPrefabName(s.gameObject) : "") switch {
                "Raft" => "Raft", "Karve" => "Karve", "VikingShip" => "Longship",
                "VikingShip_Ashlands" => "Drakkar", _ => "Ship" };

        /// <summary>The class the hull's kind starts armour at: enough that a
        /// raft's own hide is worth a number, not worth much.</summary>
        static int BaseAc(Ship s) => Kind(s) == "Raft" ? 11 : Kind(s) == "Karve" ? 13
            : Kind(s) == "Longship" ? 15 : Kind(s) == "Drakkar" ? 16 : 13;

        /// <summary>
        /// False for a null ship or a missing or invalid net view, so reads never throw on a ship
        /// being torn down.
        /// </summary>
        public static bool Has(Ship s, string key) =>
            s != null && s.m_nview != null && s.m_nview.IsValid() && s.m_nview.GetZDO().GetBool(key);

        public static int Ac(Ship s) => BaseAc(s) + (Has(s, ZHull) ? 2 : 0);

        /// <summary>Crew: players aboard and tamed or friendly characters
        /// standing on the hull.</summary>
        public static int Crew(Ship s)
        {
            if (s == null) return 0;
            // Players aboard are counted once here; the loop below skips players, so no one is
            // counted twice.
            int n = s.m_players.Count;
            foreach (var c in Character.GetAllCharacters())
                if (c != null && !c.IsPlayer() && !c.IsDead() && (c.IsTamed() || c.GetFaction() == Character.Faction.Players)
                    && c.GetStandingOnShip() == s) n++;
            return n;
        }
        /// <summary>
        /// The first crew member adds nothing, and at most four more count: five or more crew gives
        /// 1.4.
        /// </summary>
        public static float RowMult(Ship s) => 1f + 0.10f * Mathf.Clamp(Crew(s) - 1, 0, 4);
        /// <summary>
        /// Crew adds 5% each up to 20%, and sails add 0.15 on top, so the largest mult is 1.35.
        /// </summary>
        public static float SailMult(Ship s) => 1f + 0.05f * Mathf.Clamp(Crew(s) - 1, 0, 4) + (Has(s, ZSails) ? SailsBonus : 0f);

        public static Ship ShipOf(Player p) => p == null ? null : p.GetControlledShip() ?? p.GetStandingOnShip();

        public static string Sheet(Ship s)
        {
            if (s == null) return "Stand on a ship (or take its helm) first.";
            var wear = s.GetComponent<WearNTear>();
            int crew = Crew(s);
            return Kind(s) + ": AC " + Ac(s) + ", hull "
                + (wear != null ? Mathf.RoundToInt(wear.GetHealthPercentage() * 100f) + "% of " + wear.m_health.ToString("0") : "?")
                + " hit points; crew " + crew + " (+" + Mathf.RoundToInt((RowMult(s) - 1f) * 100f)
                + "% rowing, +" + Mathf.RoundToInt((SailMult(s) - 1f) * 100f) + "% under sail); upgrades: "
                + (Has(s, ZHull) || Has(s, ZSails)
                    ? string.Join(", ", new[] { Has(s, ZHull) ? "reinforced hull" : null, Has(s, ZSails) ? "fine sails" : null }.Where(x => x != null))
                    : "none") + ". fef ship upgrade hull|sails fits more.";
        }

        static string Cost(string what) => string.Join(" and ",
            s_cost[what].Select(c => c.Item2 + " " + Name(c.Item1)).ToArray());

        // Price lines carry names as well as counts: the player reads these
        // localized, not as prefab ids.
        static string Name(string prefab, bool token = false)
        {
            // Falls back to the prefab id while ObjectDB or the prefab is missing.
            ItemDrop d = ObjectDB.instance?.GetItemPrefab(prefab)?.GetComponent<ItemDrop>();
            if (d == null) return prefab;
            return token ? d.m_itemData.m_shared.m_name : (Localization.instance == null ? prefab : Localization.instance.Localize(d.m_itemData.m_shared.m_name));
        }
        /// <summary>
        /// Inventory counts by the item's name token, not its prefab id, hence the token lookup.
        /// </summary>
        static int Count(Inventory inv, string prefab) => inv.CountItems(Name(prefab, true));

        public static string Upgrade(Player p, string what)
        {
            Ship s = ShipOf(p);
            if (s == null) return "Stand on the ship you want to fit out.";
            what = (what ?? "").Trim().ToLowerInvariant();
            if (!s_cost.TryGetValue(what, out var cost))
                return "Upgrades: hull (" + Cost("hull") + ": +2 AC, 30% less damage) or sails (" + Cost("sails") + ": +15% under sail).";
            string key = what == "hull" ? ZHull : ZSails;
            if (Has(s, key)) return "This " + Kind(s).ToLowerInvariant() + " already has " + (what == "hull" ? "a reinforced hull" : "fine sails") + ".";
            // Checked after the upgrade-already-fitted test, and before any cost is taken.
            if (what == "sails" && Kind(s) == "Raft") return "A raft has no sail worth the linen.";
            Inventory inv = p.GetInventory();
            if (!p.NoCostCheat())
            {
                // Every cost is checked before anything is removed, so a short payment takes
                // nothing.
                foreach (var (pre, n) in cost)
                    if (Count(inv, pre) < n) return "You need " + Cost(what) + " (you have " + Count(inv, pre) + " " + Name(pre) + ").";
                foreach (var (pre, n) in cost) inv.RemoveItem(Name(pre, true), n);
            }
            // Ownership is claimed before writing, since only the owner's ZDO write holds.
            s.m_nview.ClaimOwnership();
            s.m_nview.GetZDO().Set(key, true);
            return what == "hull"
                ? "Iron straps and fresh planking: the " + Kind(s).ToLowerInvariant() + "'s hull is reinforced (AC " + Ac(s) + ", blows do 30% less)."
                : "New sails of fine linen: the " + Kind(s).ToLowerInvariant() + " runs 15% faster under sail.";
        }

        // --- combat ---

        /// <summary>Blows are rolled against the armour class instead of being
        /// checked against wood: a hit rolled and delivered, a miss went into
        /// the water. Returns whether the blow should be allowed through.</summary>
        public static bool RollAgainstShip(Ship s, HitData hit)
        {
            Character a = hit.GetAttacker();
            if (a == null || a.IsPlayer()) return true;   // a player's blows are the game's business
            // Bonus is 3 plus the level, at least 1, plus CR/4 rounded; a level 2 attacker with CR
            // 8 gets 3 + 2 + 2 = 7.
            int bonus = 3 + Mathf.Max(1, a.GetLevel()) + Mathf.RoundToInt(FefCreatures.Of(a)?.Cr ?? 0f) / 4;
            int ac = Ac(s);
            int d = FifthEdCombat.RollD20(0, out _), total = d + bonus;
            // A natural 20 always lands and a natural 1 always misses, whatever the totals.
            bool landed = d == 20 || (d != 1 && total >= ac);
            LastRoll = a.GetHoverName() + " at the " + Kind(s).ToLowerInvariant() + ": d20 " + d + " + " + bonus + " = " + total + " vs AC " + ac + (landed ? " - hits the hull" : " - glances off");
            // Only misses are counted and logged; hits reach the hull and show as damage.
            if (!landed) { Glances++; FefDiceLog.Add(LastRoll); }
            return landed;
        }

        /// <summary>A DM command or the sea tick: two to five raiders, chosen by
        /// the player's level, are spawned on the deck.</summary>
        public static string Board(Player p, bool forced)
        {
            Ship s = ShipOf(p);
            if (s == null) return "Board whom? Stand on a ship first.";
            int lvl = Mathf.Max(1, PlayerLevel.Level(p));
            // The raiders scale with the player's level: lizardfolk first,
            // then orcs, then hobgoblins and bugbears.
            string[] foes = lvl < 5 ? new[] { "Lizardfolk" } : lvl < 10 ? new[] { "Orc", "Lizardfolk" } : new[] { "Hobgoblin", "Bugbear", "Orc" };
            string who = lvl < 5 ? "sea raiders" : lvl < 10 ? "orc pirates" : "hobgoblin corsairs";
            // Level 1 to 4 gives 2 raiders, 5 to 9 gives 3, 10 to 14 gives 4, and from 15 on, 5.
            int n = Mathf.Clamp(2 + lvl / 5, 2, 5);
            Transform t = s.transform;
            int spawned = 0;
            for (int i = 0; i < n; i++)
            {
                GameObject prefab = FefDm.CreaturePrefab(foes[i % foes.Length]);
                if (prefab == null) continue;
                // fore and aft of the plank, facing inboard
                Vector3 at = t.position + t.forward * ((i - (n - 1) / 2f) * 1.4f) + t.right * ((i % 2 == 0 ? 1f : -1f) * 0.6f) + t.up * 1.4f;
                if (FefDm.SpawnOne(prefab, at, Quaternion.LookRotation(-t.right * (i % 2 == 0 ? 1f : -1f)), 1) != null) spawned++;
            }
            // Missing prefabs are skipped, so a boarding counts only if at least one raider
            // spawned.
            if (spawned == 0) return "No raiders could be raised (the bestiary is off?).";
            Boardings++;
            LastBoard = "Grappling hooks bite into the rail - " + spawned + " " + who + " climb aboard the " + Kind(s).ToLowerInvariant() + "!";
            if (!FairySelfTest.Running) FefDm.Announce(LastBoard);
            FefCampaign.Log("SEA", LastBoard);
            return LastBoard;
        }

        /// <summary>A ship steered at speed on the open ocean: once a minute a
        /// small chance of raiders boarding, then a quiet spell.</summary>
        public static void Tick(Player p)
        {
            if (Time.time < s_nextCheck) return;
            // The next check is set before the other tests, so each early return still waits a
            // full minute.
            s_nextCheck = Time.time + 60f;
            if (FairySelfTest.Running || Time.time < s_quietUntil || PlayerLevel.Level(p) < 3) return;   // seas stay peaceful below level 3
            Ship s = p.GetControlledShip();
            if (s == null) return;
            var rb = s.GetComponent<Rigidbody>();
            if (rb == null || rb.velocity.magnitude < 2f || WorldGenerator.instance == null) return;
            if (WorldGenerator.instance.GetBiome(s.transform.position) != Heightmap.Biome.Ocean || FefRealm.InstanceAt(s.transform.position) != null) return;
            // Roughly one chance in sixty per qualifying minute, about once an hour at sea.
            if (UnityEngine.Random.value > 1f / 60f) return;
            // The quiet spell is set before Board runs, so it holds even when no raiders spawn.
            s_quietUntil = Time.time + 20f * 60f;
            Board(p, false);
        }

        public static void Commands()
        {
            FefAdmin.Add("ship", "Your ship's sheet: AC, hull, crew and what they add, upgrades.", false)
                .Local = a => FefAdmin.Out(Sheet(ShipOf(Player.m_localPlayer)));
            FefAdmin.With(FefAdmin.Add("ship upgrade", "Fit out the ship you stand on: hull (iron, fine wood) or sails (linen, fine wood).", false),
                FefArg.Text, "hull|sails", true).Local = a => FefAdmin.Out(Upgrade(Player.m_localPlayer, string.Join(" ", a)));
            FefAdmin.Add("ship board", "DM: raiders board the ship you're on.", true).Local = a => FefAdmin.Out(Board(Player.m_localPlayer, true));
        }
    }

    /// <summary>Ship armour class puts itself between the enemy and the hull:
    /// a creature's blow is rolled against the ship's number, and a reinforced
    /// hull takes less from the blows that land.</summary>
    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Damage))]
    public static class FefNaval_Hull_Patch
    {
        static bool Prefix(WearNTear __instance, HitData hit)
        {
            if (__instance == null || hit == null) return true;
            Ship s = __instance.GetComponent<Ship>();
            if (s == null) return true;
            try
            {
                // A false return skips the game's Damage, so the miss does no harm at all.
                if (!FefNaval.RollAgainstShip(s, hit)) return false;      // glanced off the hull
                // Blows that land do 70% of their damage when the hull is reinforced.
                if (FefNaval.Has(s, FefNaval.ZHull)) hit.m_damage.Modify(FefNaval.HullDamage);
            }
            catch (Exception ex) { Jotunn.Logger.LogWarning("naval: " + ex.Message); }
            return true;
        }
    }
}
