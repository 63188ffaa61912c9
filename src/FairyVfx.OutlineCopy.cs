/*
 * Supplies the mod's asset bundle, loaded lazily on first access to Bundle, along with shared tint
 * colors and an emission glow used as a character outline. On macOS it first tries an embedded
 * bundle built for that platform and otherwise loads the Windows resource bundle. SpawnOutline and
 * ClearOutline share a per-character reference count, so each spawn needs a matching clear.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using Jotunn.Utils;

namespace FairyRace
{
    public static class FairyVfx
    {
        static AssetBundle _bundle;
        /// <summary>
        /// A null load result is not cached, so a later access tries loading again.
        /// </summary>
        public static AssetBundle Bundle => _bundle ?? (_bundle = LoadPlatformBundle());

        // On macOS a bundle built for the OSX platform target is loaded from an embedded
        // <name>.fairyrace_osx resource; otherwise the Windows bundle is used.
        static bool _macBundleTried;
        static AssetBundle LoadPlatformBundle()
        {
            // _macBundleTried limits the embedded search to the first attempt; later retries go
            // straight to the Windows bundle.
            if (Application.platform == RuntimePlatform.OSXPlayer && !_macBundleTried)
            {
                _macBundleTried = true;
                try
                {
                    Assembly asm = typeof(FairyVfx).Assembly;
                    foreach (string name in asm.GetManifestResourceNames())
                    {
                        if (!name.EndsWith(".fairyrace_osx")) continue;
                        using (Stream s = asm.GetManifestResourceStream(name))
                        using (MemoryStream ms = new MemoryStream())
                        {
                            s.CopyTo(ms);
                            // The first resource with the matching suffix that loads is used; one
                            // that yields null lets the search continue.
                            AssetBundle b = AssetBundle.LoadFromMemory(ms.ToArray());
                            if (b != null)
                            {
                                Debug.Log("[FifthEditionFantasy] Loaded macOS AssetBundle (" + name + ").");
                                return b;
                            }
                        }
                    }
                    Debug.LogWarning("[FifthEditionFantasy] macOS AssetBundle not found - falling back to the Windows bundle; some visuals may render incorrectly.");
                }
                catch (System.Exception e)
                {
                    Debug.LogWarning("[FifthEditionFantasy] macOS AssetBundle failed to load: " + e.Message);
                }
            }
            // Reached on every platform other than OSXPlayer, and on macOS after the embedded
            // bundle fails.
            return AssetUtils.LoadAssetBundleFromResources("fairyrace");
        }

        public static readonly Color SkinTint = new Color(0.93f, 0.90f, 0.88f);
        public static readonly Color EarSkinTone = new Color(0.48f, 0.27f, 0.19f);
        public static readonly Color HairTint = new Color(0.85f, 0.86f, 0.9f);
        public static readonly Color EyeGlow = new Color(0.1f, 1f, 0.45f);
        public static readonly Color TailColor = new Color(0.1f, 0.08f, 0.09f);

        // Reference-counted so overlapping outline users do not clear each other's emission.
        static readonly Dictionary<Character, int> s_outlineRefCounts = new Dictionary<Character, int>();

        public static void SpawnOutline(Character target)
        {
            if (target == null) return;
            int count;
            // An absent key leaves count at 0, so the first spawn stores 1. Every call re-applies
            // the glow.
            s_outlineRefCounts.TryGetValue(target, out count);
            s_outlineRefCounts[target] = count + 1;
            foreach (var r in target.GetComponentsInChildren<Renderer>())
            {
                var mpb = new MaterialPropertyBlock();
                // Reading the current block first keeps the renderer's other property overrides,
                // so only _EmissionColor changes.
                r.GetPropertyBlock(mpb);
                mpb.SetColor("_EmissionColor", EyeGlow * 2f);
                r.SetPropertyBlock(mpb);
            }
        }

        public static void ClearOutline(Character target)
        {
            if (target == null) return;
            // Two spawns give 2; the first clear stores 1 and returns, and the second removes the
            // entry and resets emission to black. A target that was never counted is cleared at
            // once.
            if (s_outlineRefCounts.TryGetValue(target, out int count))
            {
                count--;
                if (count > 0)
                {
                    s_outlineRefCounts[target] = count;
                    return;
                }
                s_outlineRefCounts.Remove(target);
            }
            foreach (var r in target.GetComponentsInChildren<Renderer>())
            {
                var mpb = new MaterialPropertyBlock();
                r.GetPropertyBlock(mpb);
                mpb.SetColor("_EmissionColor", Color.black);
                r.SetPropertyBlock(mpb);
            }
        }
    }
}
