/*
 * Loads the fairy AssetBundle lazily and caches it, trying a macOS-specific bundle first on
 * OSXPlayer, then the generic bundle as a loose file or embedded resource. It also holds fixed
 * tint colors and a per-character reference count, so overlapping SpawnOutline and ClearOutline
 * calls keep the emission glow on every child renderer until the count falls to zero.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Jotunn.Utils;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Asset and render plumbing for the fairy visuals.
    /// </summary>
    public static class FairyVfx
    {
        private static AssetBundle _bundle;
        /// <summary>
        /// Keeps the macOS search to one attempt; if the Bundle getter retries after a null result,
        /// only the generic path runs again.
        /// </summary>
        private static bool _macBundleTried;

        /// <summary>
        /// Platform-specific AssetBundle loader.  <see cref="Bundle"/> is the one
        /// entry point: on macOS it first tries the <c>fairyrace_osx</c> bundle
        /// (loose file, then embedded resource), everywhere else and as fallback
        /// it loads the <c>fairyrace</c> bundle.
        /// </summary>
        public static AssetBundle Bundle => _bundle ?? (_bundle = LoadPlatformBundle());

        private static AssetBundle LoadPlatformBundle()
        {
            if (Application.platform == RuntimePlatform.OSXPlayer && !_macBundleTried)
            {
                // Set before the attempt so a miss or an exception does not repeat the macOS
                // search on later calls.
                _macBundleTried = true;
                // (1) loose file
                try
                {
                    AssetBundle macBundle = FefBundles.LoadLooseOnly("fairyrace_osx");
                    if (macBundle != null)
                    {
                        Debug.Log("[FifthEditionFantasy] Loaded macOS AssetBundle (loose file).");
                        return macBundle;
                    }
                    // (2) embedded manifest resource (LoadFromMemory)
                    Assembly asm = typeof(FairyVfx).Assembly;
                    // The suffix match ignores whatever namespace prefix the resource name
                    // carries, and the first matching resource that loads wins.
                    foreach (string resName in asm.GetManifestResourceNames())
                    {
                        if (resName.EndsWith(".fairyrace_osx"))
                        {
                            using (Stream s = asm.GetManifestResourceStream(resName))
                            using (MemoryStream ms = new MemoryStream())
                            {
                                // LoadFromMemory takes a byte array, so the resource stream is
                                // first copied into memory.
                                s.CopyTo(ms);
                                AssetBundle embedded = AssetBundle.LoadFromMemory(ms.ToArray());
                                if (embedded != null)
                                {
                                    Debug.Log("[FifthEditionFantasy] Loaded macOS AssetBundle (" + resName + ").");
                                    return embedded;
                                }
                            }
                        }
                    }
                    // Control then falls through to the generic bundle loader below.
                    Debug.LogWarning("[FifthEditionFantasy] macOS AssetBundle not found - falling back to the Windows bundle; some visuals may render incorrectly.");
                }
                catch (Exception e)
                {
                    // The exception is logged and swallowed, and loading continues with the
                    // generic bundle.
                    Debug.LogWarning("[FifthEditionFantasy] macOS AssetBundle failed to load: " + e.Message);
                }
            }
            // A loose file takes precedence over the embedded resource; if both fail, null is
            // returned and _bundle stays unset.
            AssetBundle loose = FefBundles.LoadLooseOnly("fairyrace");
            if (loose != null) return loose;
            return AssetUtils.LoadAssetBundleFromResources("fairyrace");
        }

        public static readonly Color SkinTint = new Color(0.93f, 0.9f, 0.88f);
        public static readonly Color EarSkinTone = new Color(0.48f, 0.27f, 0.19f);
        public static readonly Color HairTint = new Color(0.97f, 0.94f, 0.95f);
        public static readonly Color EyeGlow = new Color(0.1f, 1f, 0.45f);
        public static readonly Color TailColor = new Color(0.62f, 0.58f, 0.55f);

        /// <summary>
        /// An entry is removed only when ClearOutline brings its count to zero.
        /// </summary>
        private static readonly Dictionary<Character, int> s_outlineRefCounts = new Dictionary<Character, int>();


        public static void SpawnOutline(Character target)
        {
            if (target == null) return;
            int count;
            s_outlineRefCounts.TryGetValue(target, out count);
            // For example, two spawns give a count of 2, the first clear lowers it to 1 and keeps
            // the glow, and the second clear removes the entry and resets the emission.
            s_outlineRefCounts[target] = count + 1;
            foreach (Renderer r in target.GetComponentsInChildren<Renderer>())
            {
                // Reading the existing block first keeps other per-renderer overrides while only
                // the emission color changes.
                MaterialPropertyBlock mpb = new MaterialPropertyBlock();
                r.GetPropertyBlock(mpb);
                mpb.SetColor("_EmissionColor", EyeGlow * 2f);
                r.SetPropertyBlock(mpb);
            }
        }

        public static void ClearOutline(Character target)
        {
            if (target == null) return;
            int count;
            if (s_outlineRefCounts.TryGetValue(target, out count))
            {
                count--;
                // Returning early leaves the glow in place while another caller still holds an
                // outline.
                if (count > 0) { s_outlineRefCounts[target] = count; return; }
                s_outlineRefCounts.Remove(target);
            }
            // Also reached for a character that was never counted, so the glow is cleared
            // immediately.
            foreach (Renderer r in target.GetComponentsInChildren<Renderer>())
            {
                MaterialPropertyBlock mpb = new MaterialPropertyBlock();
                r.GetPropertyBlock(mpb);
                mpb.SetColor("_EmissionColor", Color.black);
                r.SetPropertyBlock(mpb);
            }
        }
    }
}
