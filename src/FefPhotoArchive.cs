/*
 * Keep takes the path of a written photo and checks whether it lies in one of the three scope
 * folders under BepInEx/fef-photos. If so, it copies the file with the same relative path into a
 * folder named for the current process start under fef-photos-archive. The first qualifying call
 * fixes that folder name and prunes older ones, and errors are only logged as warnings.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    // Copies each image written under fef-photos/<scope>/ into fef-photos-archive/<startup>/,
    // grouped by the process start time. When a new startup begins archiving, all but the
    // nine newest earlier startups are removed. Never throws.
    public static class FefPhotoArchive
    {
        static readonly string[] Scopes = { "race3d", "dragonborn3d", "fairy3d" };
        static string s_run;

        public static string Root => Path.Combine(Paths.BepInExRootPath, "fef-photos-archive");
        public static void Keep(string path)
        {
            try
            {
                string live = Path.GetFullPath(Path.Combine(Paths.BepInExRootPath, "fef-photos"));
                string full = Path.GetFullPath(path), pre = live + Path.DirectorySeparatorChar;
                // The trailing separator stops a sibling folder whose name merely begins with
                // fef-photos from matching.
                if (!full.StartsWith(pre, StringComparison.OrdinalIgnoreCase)) return;
                string rel = full.Substring(pre.Length);
                // The first path segment names the scope, so files directly in fef-photos or in
                // other folders are ignored.
                string scope = rel.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar })[0];
                if (!Scopes.Contains(scope, StringComparer.OrdinalIgnoreCase)) return;
                if (s_run == null)
                {
                    // One folder per startup
                    s_run = System.Diagnostics.Process.GetCurrentProcess().StartTime.ToString("yyyyMMdd-HHmmss");
                    // Names in yyyyMMdd-HHmmss form sort by time as text, so descending order and
                    // Skip(9) delete all but the nine newest; a failed delete is ignored.
                    if (Directory.Exists(Root))
                        foreach (string old in Directory.GetDirectories(Root).OrderByDescending(d => d, StringComparer.Ordinal).Skip(9))
                            try { Directory.Delete(old, true); } catch { }
                }
                string dest = Path.Combine(Root, s_run, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                // An existing copy at the destination is overwritten.
                File.Copy(full, dest, true);
            }
            catch (Exception x) { Debug.LogWarning("FefPhotoArchive: " + x.Message); }
        }
    }
}
