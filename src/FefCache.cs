/*
 * Hides a loose-stone cache inside a newly built realm site, lets the local player reveal it
 * through passive Perception, and rewards a successful Investigation search with coins and a
 * healing mead. A Harmony postfix on BuildDetails calls Place, which attaches a FefCache to a
 * small rock. The component starts invisible. Update then polls proximity until Notice or Spot
 * reveals it, and only after that does Interact run Search. The realm's "cache" flag, set by
 * Search, stops Place from spawning it again and makes Update remove any copy still standing.
 */
using System;
using UnityEngine;
using HarmonyLib;
using Jotunn.Managers;
using System.Linq;

namespace FairyRace
{
    public class FefCache : MonoBehaviour, Hoverable, Interactable
    {
        // Ambient hidden caches: loose stones you can spot with Perception and then
        // search with Investigation for coins and a healing mead. Each cache once per realm.
        public string Key; public int Dc = 13; public int Level = 1;
        /// <summary>
        /// Static counters shared by every instance; LastLoot keeps the text of the most recent
        /// successful search.
        /// </summary>
        public static int Placed, Found; public static string LastLoot = "";
        /// <summary>
        /// Set only by Spot; it stops Update polling and is required before Interact will search.
        /// </summary>
        public bool Seen;
        private Renderer[] m_r;
        private float m_next;

        private void Start()
        {
            m_r = GetComponentsInChildren<Renderer>(true);
            // The cache starts with its renderers and first collider disabled until it is spotted.
            Show(false);
        }
        private void Show(bool on)
        {
            if (m_r != null) foreach (Renderer r in m_r) if (r != null) r.enabled = on;
            Collider col = GetComponent<Collider>(); if (col != null) col.enabled = on;
        }
        private void Update()
        {
            // Polls at most every 0.5 seconds and stops for good once spotted.
            if (Seen || Time.time < m_next) return;
            m_next = Time.time + 0.5f;
            Player p = Player.m_localPlayer; if (p == null) return;
            // If the realm already records this key's cache as found, the object is removed before
            // it can be spotted.
            if (FefRealmPlus.Has(Key, "cache")) { UnityEngine.Object.Destroy(gameObject); return; }
            Notice(p);
        }

        // spot the cache from proximity
        public bool Notice(Player p)
        {
            if (Seen) return true;
            // Example: with Dc 13 the player must be within 6 m with passive Perception of at
            // least 13; FefCacheTest.Force adds 50, which passes any Dc Place can set.
            if (p == null || Vector3.Distance(p.transform.position, transform.position) > 6f) return false;
            int pc = FefSkills.Passive(p, Skill.Perception) + (FefCacheTest.Force ? 50 : 0);
            if (pc < Dc) return false;
            Spot(p); return true;
        }
        /// <summary>
        /// Reveals the cache with no range or Perception check.
        /// </summary>
        public void Spot(Player p)
        {
            Seen = true; Show(true);
            p.Message(MessageHud.MessageType.Center, FefLoc.L("You notice something hidden..."));
        }
        public string GetHoverText() { return FefLoc.L(FefRealmNpc.Loc("A loose stone, a hidden cache\n[<color=yellow><b>$KEY_Use</b></color>] Search it (Investigation, DC " + Dc + ")")); }
        public string GetHoverName() { return FefLoc.L("Hidden cache"); }
        public float GetHoverOffset() { return 0.5f; }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold) return false;
            // Only the local player may search, and only after the cache has been spotted.
            Player p = user as Player; if (p == null || p != Player.m_localPlayer || !Seen) return false;
            p.Message(MessageHud.MessageType.Center, FefLoc.L(Search(p)));
            return true;
        }
        public string Search(Player p)
        {
            string how;
            // A failed check changes nothing, so the player can retry.
            if (!FefSkills.Check(p, Skill.Investigation, Dc, "Searching the cache", out how))
                return "You can't find the catch (" + how + "). Try again.";
            FefRealmPlus.Send("set|" + Key + "|cache|1");
            // Level is floored at 1: level 1 gives 27 coins, level 4 gives 63.
            int coin = 15 + Mathf.Max(1, Level) * 12;
            ObjectDB odb = ObjectDB.instance;
            if (odb != null)
            {
                GameObject coins = odb.GetItemPrefab("Coins");
                if (coins != null) p.GetInventory().AddItem(coins, coin);
                // Level 5 and above gets the medium mead instead of the minor one.
                GameObject mead = odb.GetItemPrefab(Level >= 5 ? "MeadHealthMedium" : "MeadHealthMinor");
                if (mead != null) p.GetInventory().AddItem(mead, 1);
            }
            Found++; LastLoot = coin + " coins and a healing mead";
            UnityEngine.Object.Destroy(gameObject, 0.2f);
            return "Hidden cache: " + LastLoot + " (" + how + ").";
        }

        // ---- placement: ruins, camps, crypts, barrows and mines ----------------------
        public static void Place(FefRealmBuild.Instance inst, Transform parent)
        {
            Realm r = inst.Realm;
            string sid = r.Site?.Id ?? "";
            string skind = r.Site?.Kind ?? "";
            // A missing Site yields empty strings, which fail every test here. Only ruins, camps
            // and sites whose Id contains crypt, barrow or mine get a cache.
            if (skind != "ruin" && skind != "camp" && !sid.Contains("crypt") && !sid.Contains("barrow") && !sid.Contains("mine")) return;
            if (FefRealmPlus.Has(inst.Key, "cache")) return;
            int level = r.Level;
            RealmRng rg = new RealmRng(r.Seed, "cache");
            RealmTpl m = FefRealmBuild.Tpl("Rock_3", "rock4_forest", "rock1_mountain");
            if (m == null) return;
            // Up to 20 attempts; the first clear spot wins, and if all fail no cache is placed.
            for (int k = 0; k < 20; k++)
            {
                double a = rg.Range(0.0, Math.PI * 2.0);
                // Distance from the centre is 25–70% of the layout radius, e.g. R 40 gives 10 to
                // 28.
                double d = r.Layout.R * rg.Range(0.25, 0.7);
                float lx = (float)(Math.Cos(a) * d), lz = (float)(Math.Sin(a) * d);
                if (!FefRealmBuild.Clear(inst, lx, lz, 1f, null)) continue;
                GameObject c = FefRealmBuild.PlaceBase(m, inst.World(lx, lz, -0.1f),
                    Quaternion.Euler(0f, (float)rg.Range(0.0, 360.0), 0f), Vector3.one * 0.25f, parent);
                c.name = "hidden_cache";
                // The 2-unit sphere added alongside the rock's own geometry.
                SphereCollider sc = c.AddComponent<SphereCollider>(); sc.radius = 2f;
                FefCache fc = c.AddComponent<FefCache>();
                // Dc is 11 + level, capped at 17: level 1 gives 12, level 6 or higher gives 17.
                fc.Key = inst.Key; fc.Level = level; fc.Dc = 11 + Mathf.Min(6, level);
                Placed++; return;
            }
        }
    }

    [HarmonyPatch(typeof(FefRealmBuild), "BuildDetails")]
    public static class FefCache_Build_Patch
    {
        /// <summary>
        /// True only when Details did not exist before BuildDetails ran, so a cache is placed only
        /// on the call that creates Details.
        /// </summary>
        private static void Prefix(FefRealmBuild.Instance inst, out bool __state)
        { __state = (inst != null && inst.Details == null); }
        private static void Postfix(FefRealmBuild.Instance inst, bool __state)
        {
            if (!__state || inst == null || inst.Details == null) return;
            // Errors are logged as warnings so the rest of the build still completes.
            try { FefCache.Place(inst, inst.Details.transform); }
            catch (Exception e) { Jotunn.Logger.LogWarning("Realm Forge: cache: " + e.Message); }
        }
    }
}
