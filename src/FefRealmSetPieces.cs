using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace FairyRace
{
    /// <summary>The game's own set pieces (a runestone, a ruin, a troll cave ...) as still copies in a realm: one of
    /// its biome's SetPieces stands in the open, clear of the roads and the gate, and nothing else grows there.</summary>
    public static class FefRealmSetPieces
    {
        public static ConfigEntry<bool> Enabled;

        private static readonly Dictionary<string, RealmTpl> s_tpl = new Dictionary<string, RealmTpl>();
        private static readonly List<Vector3> s_blocks = new List<Vector3>();
        private static GameObject s_holder;

        public static void Init(ConfigFile cfg)
        {
            Enabled = cfg.Bind("3 Realm Forge", "SetPieces", true,
                FairyRacePlugin.AdminOnly("Realm Forge places show one of their biome's own ruins, stones or caves (a still copy: no loot, no spawns)."));
        }

        /// <summary>Counts as on before Init has bound the config.</summary>
        public static bool On => Enabled == null || Enabled.Value;

        /// <summary>A still copy of the set piece: no scripts, no net objects. Null when the game has no such
        /// prefab or location. Made once.</summary>
        public static RealmTpl Template(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            if (s_tpl.TryGetValue(id, out RealmTpl have)) return have;
            GameObject src = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(id) : null;
            if (src == null && ZoneSystem.instance != null)
            {
                ZoneSystem.ZoneLocation loc = ZoneSystem.instance.m_locations.FirstOrDefault(l => l != null && l.m_prefab.IsValid && l.m_prefab.Name == id);
                if (loc != null)
                {
                    loc.m_prefab.Load();
                    src = loc.m_prefab.Asset;
                }
            }
            RealmTpl t = null;
            if (src != null)
            {
                if (s_holder == null)
                {
                    s_holder = new GameObject("FEF_RealmSetPieces");
                    s_holder.SetActive(false);
                    Object.DontDestroyOnLoad(s_holder);
                }
                bool was = src.activeSelf;
                GameObject clone;
                // The source is switched off for the copy, so none of its scripts wake in it.
                try { src.SetActive(false); clone = Object.Instantiate(src, s_holder.transform); }
                finally { src.SetActive(was); }
                clone.name = "setpiece_" + id;
                clone.transform.localPosition = Vector3.zero;
                clone.transform.localRotation = Quaternion.identity;
                FefRealmBuild.Strip(clone);
                t = new RealmTpl { Go = clone, Name = id, B = FefRealmBuild.LocalBounds(clone) };
            }
            s_tpl[id] = t;
            return t;
        }

        /// <summary>Sets the realm's set piece, if its biome has one the game can supply and there is room.</summary>
        public static void Place(FefRealmBuild.Instance inst, Transform parent)
        {
            s_blocks.Clear();
            Realm r = inst.Realm;
            if (!On || r.Biome == null || r.Biome.SetPieces.Length == 0) return;
            RealmRng rng = new RealmRng(r.Seed, "setpiece");
            RealmTpl t = Template(rng.Pick(r.Biome.SetPieces));
            if (t == null) return;
            float rad = FefRealmBuild.Radius(t);
            float R = r.Layout.R;
            for (int i = 0; i < 24; i++)
            {
                double ang = rng.Range(0, System.Math.PI * 2);
                double dist = rng.Range(0.45, 0.8) * R;
                float x = (float)(System.Math.Cos(ang) * dist), z = (float)(System.Math.Sin(ang) * dist);
                if (dist + rad > R * 0.9f || !FefRealmBuild.Clear(inst, x, z, rad) || FefRealmBuild.NearGate(inst, x, z, rad + 6f)) continue;
                if (r.Layout.Roads.Any(road => Enumerable.Range(0, road.Count - 1).Any(k => FefRealmGen.SegDist(x, z, road[k], road[k + 1]) < rad + 3.0))) continue;
                if (r.Layout.Walls.Any(w => FefRealmGen.SegDist(x, z, w.A, w.B) < rad + 2.0)) continue;
                if (FefRealmBuild.Steep(inst, x, z, rad)) continue;
                FefRealmBuild.PlaceBase(t, inst.World(x, z, -0.1f), Quaternion.Euler(0f, (float)rng.Range(0, 360), 0f), Vector3.one, parent);
                FefRealmBuild.Claim(x, z, rad);
                s_blocks.Add(new Vector3(x, rad, z));
                return;
            }
        }

        /// <summary>Whether the point lies under the set piece of the realm built last.</summary>
        public static bool Blocks(double x, double z)
        {
            foreach (Vector3 b in s_blocks)
                if ((x - b.x) * (x - b.x) + (z - b.z) * (z - b.z) < b.y * b.y) return true;
            return false;
        }
    }
}
