using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Hair/beard style lists for the player editor's two cycle controls.
    ///
    /// Rather than hardcoding a list of style names, this scans ZNetScene's prefab registry on
    /// first use and collects names starting with "Hair" or "Beard". If this under-matches or
    /// over-matches, the two StartsWith checks in EnsureLoaded are the single spot to adjust.
    ///
    /// The scan is lazy: while ZNetScene.instance is not yet available, nothing is cached and the
    /// next access of HairNames/BeardNames retries.
    /// </summary>
    public static class HairBeardCatalog
    {
        private static List<string> _hair;
        private static List<string> _beard;

        public static List<string> HairNames { get { EnsureLoaded(); return _hair; } }
        public static List<string> BeardNames { get { EnsureLoaded(); return _beard; } }

        private static void EnsureLoaded()
        {
            // Both caches are set together below, so checking both only matters if one is ever
            // cleared without the other; once filled, the scan never reruns for the session.
            if (_hair != null && _beard != null) return;

            if (ZNetScene.instance == null || ZNetScene.instance.m_prefabs == null)
            {
                // Full miss - clear everything so the null checks at the top stay accurate and the
                // next request re-scans rather than returning previously-cached (possibly partial) data.
                _hair = null;
                _beard = null;
                return;
            }

            var hair = new List<string>();
            var beard = new List<string>();

            foreach (GameObject go in ZNetScene.instance.m_prefabs)
            {
                if (go == null) continue;
                string name = go.name;
                if (string.IsNullOrEmpty(name)) continue;

                // The check is an if/else-if chain, so a name is sorted into hair first: a prefab
                // named like "HairBeard..." lands only in the hair list.
                if (name.StartsWith("Hair", StringComparison.OrdinalIgnoreCase))
                {
                    hair.Add(name);
                }
                else if (name.StartsWith("Beard", StringComparison.OrdinalIgnoreCase))
                {
                    beard.Add(name);
                }
            }

            // Ordinal, case-insensitive sorting keeps the order independent of the current
            // culture, so the same prefab set always yields the same cycle order.
            hair.Sort(StringComparer.OrdinalIgnoreCase);
            beard.Sort(StringComparer.OrdinalIgnoreCase);

            // The locals are fully built and sorted before they are published to the static
            // fields, so a caller never sees a partly filled list.
            _hair = hair;
            // Index 0 of the beard list is always the empty string, the "none" choice, so a beard
            // cycle control has at least one entry even when no Beard prefabs were found. The hair
            // list gets no such entry and can be empty.
            _beard = new List<string> { "" };
            _beard.AddRange(beard);

            Jotunn.Logger.LogInfo(
                $"HairBeardCatalog: discovered {_hair.Count} hair style(s) and {beard.Count} "
                + "beard style(s) (plus \"none\") by scanning ZNetScene prefab names for a "
                + "\"Hair\"/\"Beard\" prefix - not decompile-verified this session, sanity-check "
                + $"against what actually shows in the dialog. Hair: [{string.Join(", ", _hair)}]  "
                + $"Beard: [{string.Join(", ", beard)}]");

            // Beard has no matching warning here because its list is never empty; the diagnostic
            // scan below still triggers on zero beard prefabs.
            if (_hair.Count == 0)
            {
                Jotunn.Logger.LogWarning(
                    "HairBeardCatalog: found ZERO hair prefabs starting with \"Hair\" - either the "
                    + "naming-convention guess is wrong, or ZNetScene hadn't finished loading its "
                    + "prefab list yet when this ran. The Hair section will show no style options "
                    + "(color/darkness sliders still work) until this is fixed.");
            }

            // When either list came back empty, dump every ZNetScene prefab name containing "hair" or
            // "beard" (case-insensitive, contains - much broader than the StartsWith scan above) to the
            // log as a diagnostic. It does not change the lists built above.
            if (_hair.Count == 0 || beard.Count == 0)
            {
                var hairish = new List<string>();
                var beardish = new List<string>();
                foreach (GameObject go in ZNetScene.instance.m_prefabs)
                {
                    if (go == null) continue;
                    string name = go.name;
                    if (string.IsNullOrEmpty(name)) continue;
                    // These are two separate ifs, unlike the scan above, so a name containing both
                    // words shows up in both diagnostic lists.
                    if (name.IndexOf("hair", StringComparison.OrdinalIgnoreCase) >= 0) hairish.Add(name);
                    if (name.IndexOf("beard", StringComparison.OrdinalIgnoreCase) >= 0) beardish.Add(name);
                }
                Jotunn.Logger.LogWarning(
                    "HairBeardCatalog: diagnostic \"contains\" scan (not used for the actual list) - "
                    + $"hair-ish: [{string.Join(", ", hairish)}]  beard-ish: [{string.Join(", ", beardish)}]  "
                    + $"(total prefabs scanned: {ZNetScene.instance.m_prefabs.Count}) - if the real "
                    + "names show up here under a different prefix/pattern, report them back so the "
                    + "StartsWith filter above can be corrected to match.");

                // Also dump any field on the live Player whose name matches "hair"/"beard".
                if (Player.m_localPlayer != null)
                {
                    // This only runs when a local player exists, so a scan during the main menu
                    // skips the reflection dump without spending its once-per-session guard.
                    DumpHairBeardReflection(Player.m_localPlayer);
                }
            }
        }

        // One-time diagnostic: enumerate the live Player's instance field names (walking the
        // BaseType chain) for anything mentioning hair/beard. Wrapped in try/catch so a
        // GetType()/GetValue failure never propagates to the caller.
        // Guard so the dump runs at most once per session.
        private static bool s_reflectionDumped;

        private static void DumpHairBeardReflection(Player player)
        {
            if (s_reflectionDumped) return;
            // The flag is set before the try, so even a dump that throws counts as done and is not
            // retried.
            s_reflectionDumped = true;
            try
            {
                var sb = new StringBuilder("HairBeardCatalog: reflection scan of Player (and base types) for any field whose name contains \"hair\" or \"beard\" - report this line back verbatim:");
                var seen = new HashSet<string>();
                bool any = false;
                Type t = player.GetType();
                // Stopping at object skips System.Object's fields, which never match, and
                // DeclaredOnly makes each level list only its own fields.
                while (t != null && t != typeof(object))
                {
                    foreach (FieldInfo fi in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (fi.Name.IndexOf("hair", StringComparison.OrdinalIgnoreCase) < 0
                            && fi.Name.IndexOf("beard", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        string key = t.Name + "." + fi.Name;
                        // Keys are qualified by declaring type, so two same-named fields on
                        // different levels of the hierarchy are both reported.
                        if (!seen.Add(key)) continue;
                        any = true;

                        object val;
                        // A failing GetValue is caught per field, so one unreadable field is
                        // logged in place of its value instead of aborting the whole dump.
                        try { val = fi.GetValue(player); } catch (Exception ex) { val = "<unreadable: " + ex.Message + ">"; }

                        sb.Append("\n  ").Append(t.Name).Append('.').Append(fi.Name)
                          .Append(" (").Append(fi.FieldType.Name).Append(") = ").Append(DescribeReflectedValue(val));
                    }
                    t = t.BaseType;
                }
                if (!any)
                {
                    sb.Append("\n  (none found on Player or its base types - the style list likely lives on a separate component, e.g. one reached via player.GetComponent<...>(), not on Player itself.)");
                }
                Jotunn.Logger.LogWarning(sb.ToString());
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("HairBeardCatalog: reflection scan threw - " + e);
            }
        }

        // Enumerables (other than strings) are listed up to 20 items; UnityEngine.Object values
        // report their name instead of the default ToString(); everything else goes through ToString().
        private static string DescribeReflectedValue(object val)
        {
            if (val == null) return "null";

            // Strings are IEnumerable of char, so they are excluded here to print as text rather
            // than as a list of characters.
            if (val is System.Collections.IEnumerable enumerable && !(val is string))
            {
                var parts = new List<string>();
                int count = 0;
                foreach (object item in enumerable)
                {
                    count++;
                    // Items past 20 are still counted, so for 35 items the output reads "[35
                    // item(s)]" with 20 names listed.
                    if (parts.Count >= 20) continue;
                    // UnityEngine.Object overloads ==, so a destroyed object compares equal to
                    // null and prints "null" instead of its name.
                    parts.Add(item is UnityEngine.Object o ? (o != null ? o.name : "null") : (item?.ToString() ?? "null"));
                }
                return $"[{count} item(s)] first up to 20: [" + string.Join(", ", parts) + "]";
            }

            if (val is UnityEngine.Object unityObj)
            {
                return unityObj != null ? unityObj.name : "null (destroyed/unassigned UnityEngine.Object)";
            }

            return val.ToString();
        }
    }
}
