/*
 * Clones a named backup world and its character into a temporary save called Temp, checks the
 * copy, then deletes it again. The steps run in order and share one clone result, `r`. The first
 * step removes any Temp files an earlier run left behind. The clone step fills `r`. The two check
 * steps fail with "no clone" unless `r` holds a successful result, and the delete step runs last.
 * A filter that starts with "clone" or "only" adds one more step after the delete, which makes
 * several slot saves or remakes one of them through FefSlots.CloneCommand.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    // v274: clones a source world and character under a new name, checks that the
    // copy loads with its own name and the source's seed and uid, and deletes it
    // again. With a filter "clone<N>[+force]" or "only<N>[+force]" it also makes
    // the slot saves.
    public static class FefSelfTest274
    {
        /// <summary>
        /// Turns a failed check into an exception whose message is `what`. Every check in this file
        /// reports failure this way.
        /// </summary>
        private static void E(bool ok, string what)
        {
            if (!ok)
            {
                throw new Exception(what);
            }
        }

        /// <summary>
        /// Worlds are looked up under this exact name, but the character is always created, looked
        /// up and deleted under its lower-case form.
        /// </summary>
        private const string Temp = "ClaudeTestZ";

        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter = null)
        {
            // The clone steps share a result (declared outside them).
            FefSlots.Result r = null;

            yield return Step("v274 the source world and character are there", delegate
            {
                // FindSourceWorld and FindSourceCharacter return null when no source is found and
                // give the reason in `why`, which becomes the failure message.
                string why;
                SaveFile src = FefSlots.FindSourceWorld("ClaudeTest_backup_auto-20261013-174845", out why);
                E(src != null, why);
                SaveFile character = FefSlots.FindSourceCharacter(out why);
                E(character != null, why);
                Log("  source " + (src.IsChunked ? src.ChunkedDirectory : src.PathPrimary) + " (" + src.m_source
                    + "), character " + character.PathPrimary + " (" + character.m_source + ")");

                // An earlier run may have left the temporary world or character behind.
                int leftover = FefSlots.DeleteLocal(Temp, SaveDataType.World)
                    + FefSlots.DeleteLocal(Temp.ToLowerInvariant(), SaveDataType.Character);
                if (leftover > 0)
                {
                    Log("  removed a ClaudeTestZ left by an earlier run (" + leftover + " files)");
                }
            }, 0.1f);

            yield return Step("v274 clone into ClaudeTestZ", delegate
            {
                // The last argument is false. The filtered steps below pass "--force" only when
                // asked, which suggests this flag controls replacing an existing copy; the
                // leftover cleanup above keeps Temp from already existing.
                r = FefSlots.CloneOne("ClaudeTest_backup_auto-20261013-174845", Temp, false);
                Log("  " + r.Summary);
                E(r.Ok, r.Summary);
            }, 0.2f);

            yield return Step("v274 ClaudeTestZ is a Local world with its own name and the source's seed and uid", delegate
            {
                // Stops here if the clone step failed or never stored a result, so no load is
                // tried on a missing copy.
                E(r != null && r.Ok, "no clone");
                // Both world caches are dropped first so the lookups and the world list below see
                // the files the clone has just written.
                SaveSystem.InvalidateCache(SaveDataType.World);
                SaveSystem.ClearWorldListCache(false);
                SaveWithBackups title;
                E(SaveSystem.TryGetSaveByName(Temp, SaveDataType.World, out title) && !title.IsDeleted, "no world " + Temp);
                E(FileSourceHelper.IsLocal(title.PrimaryFile.m_source),
                    "the world is " + title.PrimaryFile.m_source + ", not Local");
                E(title.PrimaryFile.IsChunked, "the copy isn't a chunked save");
                World loaded = World.LoadWorld(title);
                E(loaded != null && loaded.m_dataError == World.SaveDataError.None,
                    "it doesn't load: " + (loaded == null ? "null" : loaded.m_dataError.ToString()));
                E(loaded.m_name == Temp, "the name inside is " + loaded.m_name);
                // `r` carries the seed and uid read from the source, so a match shows the copy
                // kept the source's identity and changed only its name.
                E(loaded.m_seed == r.Seed && loaded.m_uid == r.Uid,
                    "seed/uid " + loaded.m_seed + "/" + loaded.m_uid + " vs the source's " + r.Seed + "/" + r.Uid);
                // a live world shares its source's seed
                SaveWithBackups back;
                // This comparison runs only when the live world exists, isn't marked deleted and
                // loads. Otherwise it is skipped without failing the step.
                if (SaveSystem.TryGetSaveByName("ClaudeTest", SaveDataType.World, out back) && !back.IsDeleted)
                {
                    World w = World.LoadWorld(back);
                    if (w != null)
                    {
                        E(w.m_seed == loaded.m_seed,
                            "the live ClaudeTest seed " + w.m_seed + " differs from the copy's " + loaded.m_seed);
                    }
                }
                // The copy must also show up in the full world list as a Local world, not only
                // through the lookup by name.
                E(SaveSystem.GetWorldList().Any(delegate(World w) { return w.m_name == Temp && FileSourceHelper.IsLocal(w.m_fileSource); }),
                    "the world list doesn't show ClaudeTestZ");
                Log("  " + title.PrimaryFile.PathPrimary + " seed " + loaded.m_seed + " (" + loaded.m_seedName + ") uid " + loaded.m_uid);
            }, 0.2f);

            yield return Step("v274 the character " + Temp.ToLowerInvariant() + " is named ClaudeTestZ", delegate
            {
                E(r != null && r.Ok, "no clone");
                SaveSystem.InvalidateCache(SaveDataType.Character);
                SaveWithBackups ch;
                string lower = Temp.ToLowerInvariant();
                E(SaveSystem.TryGetSaveByName(lower, SaveDataType.Character, out ch) && !ch.IsDeleted, "no character " + lower);
                E(FileSourceHelper.IsLocal(ch.PrimaryFile.m_source),
                    "the character is " + ch.PrimaryFile.m_source + ", not Local");
                // The profile is built from the lower-case name and the file source found above,
                // and its stored name must still be the mixed-case Temp.
                PlayerProfile p = new PlayerProfile(Temp.ToLowerInvariant(), ch.PrimaryFile.m_source);
                E(p.Load(), "it doesn't load");
                E(p.GetName() == Temp, "its name is " + p.GetName());
                E(SaveSystem.GetAllPlayerProfiles().Any(delegate(PlayerProfile x) { return x.GetName() == Temp; }),
                    "the character list doesn't show ClaudeTestZ");
                // the tooling has to be able to recognise both ends
                E(FefTestInventory.IsTestName("ClaudeTest") && FefTestInventory.IsTestName("ClaudeTest3")
                    && !FefTestInventory.IsTestName(Temp) && !FefTestInventory.IsTestName("Bertram"), "IsTestName");
            }, 0.2f);

            yield return Step("v274 delete ClaudeTestZ", delegate
            {
                // Counts the files removed for both the world and the lower-case character. The
                // caches are then dropped so the checks below don't report stale entries.
                int after = FefSlots.DeleteLocal(Temp, SaveDataType.World)
                    + FefSlots.DeleteLocal(Temp.ToLowerInvariant(), SaveDataType.Character);
                SaveSystem.InvalidateCache(SaveDataType.World);
                SaveSystem.InvalidateCache(SaveDataType.Character);
                SaveWithBackups tw;
                // Passes when the save is not found or is found but marked deleted.
                E(!SaveSystem.TryGetSaveByName(Temp, SaveDataType.World, out tw) || tw.IsDeleted, "the world is still there");
                SaveWithBackups cw;
                E(!SaveSystem.TryGetSaveByName(Temp.ToLowerInvariant(), SaveDataType.Character, out cw) || cw.IsDeleted,
                    "the character is still there");
                Log("  deleted " + after + " save file(s)");
            }, 0.2f);

            // Makes the slot saves ClaudeTest1-N; "force" in the filter replaces
            // existing copies.
            if (!string.IsNullOrEmpty(filter) && filter.StartsWith("clone"))
            {
                // Traced: "clone12+force" leaves rest "12+force", so digits is "12", count is 12
                // and force is true. Plain "clone" gives count 5 and no force.
                string rest = filter.Substring(5);
                bool force = rest.Contains("force");
                string digits = new string(rest.TakeWhile(Char.IsDigit).ToArray());
                int count = digits.Length > 0 ? int.Parse(digits) : 5;
                yield return Step("v274 make the slot saves ClaudeTest1-" + count, delegate
                {
                    string line = FefSlots.CloneCommand(force ? new[] { count.ToString(), "--force" } : new[] { count.ToString() });
                    // The output is split on '\n', and TrimEnd removes any '\r' left at the end of
                    // each line.
                    foreach (var l in line.Split('\n'))
                    {
                        Log("  " + l.TrimEnd());
                    }
                    // Success is read from CloneCommand's text output, which must contain " 0
                    // failed".
                    E(line.Contains(" 0 failed"), "some slot saves failed");
                }, 0.5f);
            }

            // Remakes a single slot save without touching the others.
            if (!string.IsNullOrEmpty(filter) && filter.StartsWith("only"))
            {
                // Traced: "only3+force" gives which 3 with force. "only" or "only+force" gives
                // which 0, so the check below fails.
                string rest = filter.Substring(4);
                bool force = rest.Contains("force");
                string digits = new string(rest.TakeWhile(Char.IsDigit).ToArray());
                int which = digits.Length > 0 ? int.Parse(digits) : 0;
                // This check runs in the iterator itself, not inside a Step delegate, so it throws
                // out of Run before the step is yielded.
                E(which >= 1, "slotsaves:only<N>[+force] needs a slot number");
                yield return Step("v274 remake only the slot save ClaudeTest" + which, delegate
                {
                    string line = FefSlots.CloneCommand(force
                        ? new[] { "--only", which.ToString(), "--force" }
                        : new[] { "--only", which.ToString() });
                    // Splitting on every character of NewLine can leave empty pieces between "\r"
                    // and "\n"; RemoveEmptyEntries drops them.
                    foreach (var l in line.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries))
                    {
                        Log("  " + l.TrimEnd());
                    }
                    E(line.Contains(" 0 failed"), "the slot save failed");
                    // "1 ready" means the one slot was actually made. If the slot already existed
                    // and force was not given, this check fails.
                    E(line.Contains("1 ready"), "the slot save was not made (already there? use +force)");
                    // The world list must contain the rebuilt slot, TempPrefix followed by the
                    // number. For which 3 that is TempPrefix + "3".
                    E(SaveSystem.GetWorldList().Select(x => x.m_name).Where(n => n.StartsWith(TempPrefix)).Contains(TempPrefix + which),
                        "the world list doesn't show " + TempPrefix + which);
                }, 0.5f);
            }
        }

        private const string TempPrefix = "ClaudeTest";
    }
}
