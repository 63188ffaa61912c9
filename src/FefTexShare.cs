using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    // Texture sharing map, read once from the embedded resource "fef.texshare.txt": one "from to" pair a line,
    // lines starting with # are skipped.
    public static class FefTexShare
    {
        private static Dictionary<string, string> s_map;

        public static Dictionary<string, string> Map
        {
            get
            {
                // The map is built once and cached, even if it came out empty or a read failed
                // partway.
                if (s_map != null) return s_map;
                Dictionary<string, string> m = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    using (Stream s = typeof(FefTexShare).Assembly.GetManifestResourceStream("fef.texshare.txt"))
                    {
                        if (s != null)
                        {
                            using (StreamReader r = new StreamReader(s, System.Text.Encoding.UTF8))
                            {
                                string line;
                                while ((line = r.ReadLine()) != null)
                                {
                                    // Fields are split on spaces and tabs. Fields after the second
                                    // are ignored.
                                    string[] f = line.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                                    // A "#" only skips the line when it begins the first field. A
                                    // later line with the same "from" overwrites an earlier one.
                                    if (f.Length >= 2 && !f[0].StartsWith("#")) m[f[0]] = f[1];
                                }
                            }
                        }
                    }
                }
                catch (Exception ex) { Debug.LogWarning("FefTexShare: " + ex.Message); }
                return s_map = m;
            }
        }

        // The shared counterpart of an asset, used only when the asset has no bundle of its own and the counterpart has one.
        public static string Resolve(string asset)
        {
            string to;
            if (asset == null || !Map.TryGetValue(asset, out to)) return asset;
            // If the asset has its own bundle, or the counterpart has none, the asset name is
            // returned unchanged.
            if (FefBundles.BundleOf(asset) != null || FefBundles.BundleOf(to) == null) return asset;
            return to;
        }

    }
}
