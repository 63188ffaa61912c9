/*
 * Sorts networked prefabs into job target kinds, gathers nearby instances by kind, and provides
 * inventory helpers for moving items into and out of chests. KindOf caches Classify's result per
 * prefab hash. Classify may call SaplingFor, which builds a map from grown prefab to sapling out
 * of ZNetScene's prefabs on first use. Scan walks ZNetScene's live instances, filters them by
 * horizontal radius, sky band and height, and appends each view to the bucket of its kind; the
 * buckets come from NewBuckets and are cleared at the start of each scan. Fit sizes transfers for
 * Move, and Writable gates chest access before any write.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    public static partial class FefJobs
    {
        public enum Kind { None, Item, Pickable, Crop, Tree, Log, Stump, Rock, Bush, Game,
            Chest, Fire, Smelter, Kiln, Cook, Ferment, Hive, Sap, Station }

        // ZDO key for the hired one's job
        public static readonly int ZJob = "fef_hire_job".GetStableHashCode();
        /// <summary>
        /// Results are cached per prefab hash, None included, so unknown or failing prefabs are
        /// classified once.
        /// </summary>
        private static readonly Dictionary<int, Kind> s_kind = new Dictionary<int, Kind>();
        /// <summary>
        /// These are exact, case-sensitive prefab names that count as Game, but only when the
        /// prefab also has a Character.
        /// </summary>
        private static readonly HashSet<string> HuntNames = new HashSet<string> { "Deer", "Boar", "Boar_piggy", "Hare", "Neck" };
        private static Dictionary<string, Piece> s_saplingFor;

        // grown pickable prefab -> the sapling piece that grows it
        public static Piece SaplingFor(string grownPrefab)
        {
            // The map is built once, on the first call. If ZNetScene isn't up yet, the map stays
            // empty but non-null, so later calls don't rebuild it.
            if (s_saplingFor == null)
            {
                s_saplingFor = new Dictionary<string, Piece>();
                if (ZNetScene.instance != null)
                    foreach (GameObject go in ZNetScene.instance.m_prefabs)
                    {
                        if (go == null) continue;
                        var plant = go.GetComponent<Plant>();
                        var piece = go.GetComponent<Piece>();
                        if (plant == null || piece == null || plant.m_grownPrefabs == null) continue;
                        // The first sapling found for a grown prefab wins. Only grown prefabs that
                        // carry a Pickable are mapped.
                        foreach (GameObject grown in plant.m_grownPrefabs)
                            if (grown != null && grown.GetComponent<Pickable>() != null && !s_saplingFor.ContainsKey(grown.name))
                                s_saplingFor[grown.name] = piece;
                    }
            }
            return grownPrefab != null && s_saplingFor.TryGetValue(grownPrefab, out Piece found) ? found : null;
        }

        // prefab component -> our job type. Cached per prefab hash.
        public static Kind KindOf(int prefabHash)
        {
            if (s_kind.TryGetValue(prefabHash, out Kind cached)) return cached;
            Kind k = Kind.None;
            try
            {
                // If the scene isn't available yet, None is still cached for this hash.
                GameObject pf = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabHash) : null;
                if (pf != null) k = Classify(pf);
            }
            catch { }
            s_kind[prefabHash] = k;
            return k;
        }

        private static Kind Classify(GameObject pf)
        {
            string n = pf.name;
            string low = n.ToLowerInvariant();
            if (n == "FEF_Companion" || pf.GetComponent<Player>() != null) return Kind.None;

            // ItemDrop is checked before everything else, so a prefab that can be dropped is
            // always Item.
            if (pf.GetComponent<ItemDrop>() != null) return Kind.Item;

            if (pf.GetComponent<Piece>() != null)                       // player structures
            {
                // Containers count as chests except tombstones, carts and ships.
                if (pf.GetComponent<Container>() != null && pf.GetComponent<TombStone>() == null
                    && pf.GetComponent<Vagon>() == null && pf.GetComponent<Ship>() == null) return Kind.Chest;
                if (pf.GetComponent<Fireplace>() != null) return Kind.Fire;
                var sm = pf.GetComponent<Smelter>();
                if (sm != null)
                {
                    // If any conversion entry outputs a prefab named Coal, the smelter is a Kiln;
                    // otherwise it is a Smelter.
                    bool hasCoalInput = sm.m_conversion != null && sm.m_conversion.Any(c => c != null && c.m_to != null && c.m_to.name == "Coal");
                    return hasCoalInput ? Kind.Kiln : Kind.Smelter;
                }
                if (pf.GetComponent<CookingStation>() != null) return Kind.Cook;
                if (pf.GetComponent<Fermenter>() != null) return Kind.Ferment;
                if (pf.GetComponent<Beehive>() != null) return Kind.Hive;
                if (pf.GetComponent<SapCollector>() != null) return Kind.Sap;
                if (pf.GetComponent<CraftingStation>() != null) return Kind.Station;
                return Kind.None;
            }

            var pick = pf.GetComponent<Pickable>();
            if (pick != null)
            {
                // Pickables are excluded if they aggravate nearby creatures, have these name
                // fragments, or yield no item.
                if (pick.m_aggravateRange > 0f || low.Contains("dragonegg") || low.Contains("dvergr")
                    || low.Contains("totem") || pick.m_itemPrefab == null) return Kind.None;
                // A pickable that some sapling grows and that has no respawn time (≤ 0) is a Crop.
                // A pickable that respawns stays Pickable.
                if (SaplingFor(n) != null && pick.m_respawnTimeMinutes <= 0f) return Kind.Crop;
                return Kind.Pickable;
            }
            if (pf.GetComponent<TreeBase>() != null) return Kind.Tree;
            if (pf.GetComponent<TreeLog>() != null) return Kind.Log;
            if (pf.GetComponent<MineRock5>() != null || pf.GetComponent<MineRock>() != null) return Kind.Rock;

            var d = pf.GetComponent<Destructible>();
            if (d != null)
            {
                string dn = n.ToLowerInvariant();
                // Destructibles with these name fragments are never targets.
                if (dn.Contains("spawner") || dn.Contains("beehive") || dn.Contains("nest") || dn.Contains("runestone") || dn.Contains("bossstone") || dn.Contains("vegvisir")) return Kind.None;
                if (d.m_destructibleType == DestructibleType.Tree) return Kind.Stump;
                // A bush or shrub counts only when no child Pickable exists. Bushes that bear
                // berries fall through to the rock check and then to None.
                if ((low.Contains("bush") || low.Contains("shrub")) && pf.GetComponentInChildren<Pickable>() == null) return Kind.Bush;
                // Destructibles with rock-like names share the Rock kind with the MineRock
                // prefabs.
                if (low.Contains("rock") || low.Contains("stone") || low.Contains("boulder")) return Kind.Rock;
                return Kind.None;
            }

            if (pf.GetComponent<Character>() != null && HuntNames.Contains(n)) return Kind.Game;
            return Kind.None;
        }

        // Scan by instance list, one compare per distance axis. maxDy keeps the search at the
        // companion's own level; float.MaxValue is level-blind. Sky (y > 3000) and ground never mix.
        public static void Scan(Vector3 center, float r, Dictionary<Kind, List<ZNetView>> into)
        {
            // With float.MaxValue as maxDy, the height test passes for any finite height
            // difference.
            Scan(center, r, into, float.MaxValue);
        }

        public static void Scan(Vector3 center, float r, Dictionary<Kind, List<ZNetView>> into, float maxDy)
        {
            // Buckets are cleared even when the scene is missing, so callers never see entries
            // from an earlier scan.
            foreach (var l in into.Values) l.Clear();
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return;
            // Squared distances avoid a square root. With r = 30, r2 = 900; an instance 20 m east
            // and 25 m north gives 400 + 625 = 1025 > 900 and is skipped.
            float r2 = r * r;
            bool sky = center.y > 3000f;
            foreach (var kv in scene.m_instances)
            {
                ZDO z = kv.Key;
                ZNetView v = kv.Value;
                if (z == null || v == null) continue;
                Vector3 p = z.GetPosition();
                float dx = p.x - center.x, dz = p.z - center.z;
                if (dx * dx + dz * dz > r2) continue;
                // Anything above 3000 only matches a center that is also above 3000, and ground
                // matches only ground.
                if ((p.y > 3000f) != sky) continue;
                if (Mathf.Abs(p.y - center.y) > maxDy) continue;
                Kind k = KindOf(z.GetPrefab());
                // Kinds with no bucket in into are dropped silently, so a caller can narrow the
                // search by passing fewer buckets.
                if (k != Kind.None && into.TryGetValue(k, out var l)) l.Add(v);
            }
        }

        public static Dictionary<Kind, List<ZNetView>> NewBuckets()
        {
            var d = new Dictionary<Kind, List<ZNetView>>();
            // Creates one empty list for every Kind except None.
            foreach (Kind k in Enum.GetValues(typeof(Kind))) if (k != Kind.None) d[k] = new List<ZNetView>();
            return d;
        }

        // ---------------------------------------------------------------- inventory helpers

        // the item's shared name (Localize() it for display) - null off the ObjectDB
        public static string SharedName(string prefab)
        {
            GameObject pf = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            var it = pf != null ? pf.GetComponent<ItemDrop>() : null;
            // Returns null when ObjectDB is missing or the prefab has no ItemDrop.
            return it != null ? it.m_itemData.m_shared.m_name : null;
        }
        // display name for HUD / chat lines
        public static string NiceName(string prefab)
        {
            string nm = SharedName(prefab);
            // Falls back to the raw prefab name when there is no shared name or no localization.
            return nm != null && Localization.instance != null ? Localization.instance.Localize(nm) : prefab;
        }

        public static int Fit(Inventory inv, ItemDrop.ItemData it)
        {
            if (inv == null || it == null) return 0;
            // Adds free room in matching stacks to the room in empty slots. With a stack size of
            // 50, 30 free in partial stacks and 2 empty slots, the result is 30 + 2 × 50 = 130.
            // Max(1, …) keeps a zero stack size counting one per slot.
            return inv.FindFreeStackSpace(it.m_shared.m_name, it.m_worldLevel) + inv.GetEmptySlots() * Mathf.Max(1, it.m_shared.m_maxStackSize);
        }

        public static int Move(Inventory from, Inventory to, ItemDrop.ItemData it, int n)
        {
            if (from == null || to == null || it == null || n <= 0) return 0;
            // Clamps the amount to the request, the source stack and the room left, so Move never
            // overfills the target.
            n = Mathf.Min(n, it.m_stack, Fit(to, it));
            if (n <= 0) return 0;
            // The copy is unequipped and loses its fef_found mark before it enters the target.
            var clone = it.Clone();
            clone.m_stack = n;
            clone.m_equipped = false;
            clone.m_customData?.Remove("fef_found");
            // The source is only reduced after the add succeeds, so a failed add loses nothing.
            if (!to.AddItem(clone)) return 0;
            if (n >= it.m_stack) from.RemoveItem(it); else from.RemoveItem(it, n);
            return n;
        }

        // their claimed supply chest: null while it's in use or locked to them; takes ownership to write
        public static Inventory Writable(Container c, long playerId)
        {
            // Returns null for an invalid view, a chest someone has open, or a chest the player
            // can't access. A playerId of 0 skips the access check.
            if (c == null || c.m_nview == null || !c.m_nview.IsValid()) return null;
            if (c.IsInUse()) return null;
            if (playerId != 0L && !c.CheckAccess(playerId)) return null;
            if (!c.m_nview.IsOwner()) c.m_nview.ClaimOwnership();
            return c.GetInventory();
        }
    }
}
