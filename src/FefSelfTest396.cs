/*
 * Checks FefAdmin.AdminListHas against in-memory lists of adminlist entries, then checks that the
 * ForceNotAdmin flag makes IsAdmin return false.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    // v396: remote admin - a player on another machine can be a staff admin without
    // being the host. The check matches the character's Steam id against adminlist.txt
    // entries written either in Valheim's own format as Steam_<id> or as a bare <id> line.
    public static class FefSelfTest396
    {
        /// <summary>
        /// Throws with the given message when the check is false.
        /// </summary>
        static void E(bool ok, string what)
        {
            if (!ok) throw new Exception(what);
        }

        [FefScope("remoteadmin", "v396", Doc = "remote admin check: adminlist.txt entries as Steam_<id> or bare <id> match, strangers/empty list do not; no filter")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            yield return Step("remoteadmin: prefixed entry matches", () =>
            {
                E(FefAdmin.AdminListHas(new[] { "Steam_76561198000000009", "Steam_76561198000000001" }, "Steam_76561198000000001"),
                    "Steam_<id> entry must match");
            }, 0.1f);
            yield return Step("remoteadmin: bare id entry (hosting-panel format) matches, with spaces and CRLF", () =>
            {
                // The queried id keeps its Steam_ prefix while the entry is bare, and the entry's
                // leading space and trailing carriage return must be ignored for it to match.
                E(FefAdmin.AdminListHas(new[] { "76561198000000009", " 76561198000000001\r" }, "Steam_76561198000000001"),
                    "bare <id> entry must match");
            }, 0.1f);
            yield return Step("remoteadmin: a stranger, a prefix of the id and an empty or null list do not match", () =>
            {
                // The last entry is the id with its final digit dropped, so matching must be on
                // the whole id and not on a prefix.
                E(!FefAdmin.AdminListHas(new[] { "Steam_76561198000000002", "76561198000000002", "7656119800000000" }, "Steam_76561198000000001"),
                    "stranger/partial matched");
                E(!FefAdmin.AdminListHas(new string[0], "Steam_76561198000000001"), "empty list matched");
                E(!FefAdmin.AdminListHas(null, "Steam_76561198000000001"), "null list matched");
                // An empty line and a bare Steam_ with no id must not match.
                E(!FefAdmin.AdminListHas(new[] { "", "Steam_" }, "Steam_76561198000000001"), "blank entries matched");
                // An empty queried id matches nothing, even against a real entry.
                E(!FefAdmin.AdminListHas(new[] { "Steam_76561198000000001" }, ""), "empty id matched");
            }, 0.1f);
            yield return Step("remoteadmin: ForceNotAdmin still blocks", () =>
            {
                // ForceNotAdmin is a static flag, and the finally resets it even when the
                // assertion throws, so later checks see the normal admin state.
                FefAdmin.ForceNotAdmin = true;
                try { E(!FefAdmin.IsAdmin(), "ForceNotAdmin must make IsAdmin false"); }
                finally { FefAdmin.ForceNotAdmin = false; }
            }, 0.1f);
        }
    }
}
