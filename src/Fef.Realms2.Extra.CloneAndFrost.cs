/*
 * Holds a frost tint helper and the saved clone point. Grow stores a spot near the caster as text
 * in the player's data through CD and shows a glowing capsule there, and Position reads that text
 * back. OnDeath, called from the Player death patch, spends the point on a single revive. The
 * static Vessel holds the one capsule, and the spawn patch draws it again while a point is still
 * saved.
 */
using HarmonyLib;
using Jotunn.Managers;
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    public static class FefRealms2
    {
        public static float SimulacrumCasterMax;
        /// Tints every renderer of the character, particles excluded, with a frost colour
        /// through a property block.
        public static void Frost(Character c, Color? tint)
        {
            // With no tint the colour is a pale blue-white, and the emission is 30% of the colour,
            // so a white tint glows at 0.3.
            Color col = tint.HasValue ? tint.Value : new Color(0.85f, 0.92f, 1f);
            MaterialPropertyBlock mpb = new MaterialPropertyBlock();
            foreach (Renderer r in c.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer) continue;
                r.GetPropertyBlock(mpb);
                mpb.SetColor("_Color", col);
                mpb.SetColor("_EmissionColor", col * 0.3f);
                r.SetPropertyBlock(mpb);
            }
        }
        public static int ImageSpawned;
    }
    public static class FefClone
    {
        /// The saved clone point, stored as x|y|z. It is where you are revived when you die,
        /// and it stays until then.
        public const string Key = "fef_clone";
        public static GameObject Vessel;
        public static int Woke;
        /// <summary>
        /// The round-trip format in the invariant culture always writes a dot as the decimal mark,
        /// so Position parses back the exact float on any locale.
        /// </summary>
        private static string R(float f) { return f.ToString("R", CultureInfo.InvariantCulture); }

        public static Vector3? Position(Player p)
        {
            string s = CD.Get(p, Key, null);
            if (string.IsNullOrEmpty(s)) return null;
            string[] q = s.Split('|');
            // Fewer than three parts, or any number that fails to parse, gives null, the same as
            // no saved point.
            if (q.Length < 3) return null;
            try { return new Vector3(float.Parse(q[0], CultureInfo.InvariantCulture), float.Parse(q[1], CultureInfo.InvariantCulture), float.Parse(q[2], CultureInfo.InvariantCulture)); }
            catch { return null; }
        }

        /// Saves a point just ahead of the caster, set down on the ground, and shows the vessel there.
        public static void Grow(Player p)
        {
            Vector3 at = p.transform.position + p.transform.forward * 1.8f;
            float g;
            // The point drops to the ground, but by at most 1 m. A caster at y 10 over ground at 7
            // gives 9, and ground at 9.5 gives 9.5.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out g)) at.y = Mathf.Max(g, at.y - 1f);
            string s = R(at.x) + "|" + R(at.y) + "|" + R(at.z);
            CD.Set(p, Key, s);
            Show(at);
        }
        public static void Show(Vector3 at)
        {
            if (Vessel != null) UnityEngine.Object.Destroy(Vessel);
            GameObject v = GameObject.CreatePrimitive(PrimitiveType.Capsule); v.name = "FEF_CloneVessel";
            UnityEngine.Object.Destroy(v.GetComponent<Collider>());
            // The unit capsule is 2 m tall, so lifting it by 1 m puts its base on the saved point.
            v.transform.position = at + Vector3.up * 1f; v.transform.localScale = new Vector3(0.9f, 1f, 0.9f);
            FefPrismaticWall.Tint(v, new Color(0.5f, 1f, 0.8f));
            GameObject l = new GameObject("light"); l.transform.SetParent(v.transform, false);
            Light li = l.AddComponent<Light>(); li.color = new Color(0.5f, 1f, 0.8f); li.range = 5; li.intensity = 1.5f;
            Vessel = v;
        }

        public static bool OnDeath(Player p)
        {
            if (p == null || p != Player.m_localPlayer) return false;
            Vector3? at = Position(p);
            if (!at.HasValue) return false;
            // The key is cleared before the revive is sent, so the point is used once. Dying again
            // without a new Grow finds nothing and returns false.
            CD.Set(p, Key, null);
            if (Vessel != null) { UnityEngine.Object.Destroy(Vessel); Vessel = null; }
            FefRevive.Send(new FefRevive.Fallen { Name = p.GetPlayerName(), Pos = at.Value, SecondsAgo = 0 }, "Clone", p, null);
            Woke++;
            return true;
        }
    }
}
