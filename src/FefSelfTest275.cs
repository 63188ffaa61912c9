/*
 * Tests the scope registry using itself as the subject. Run records in static fields that it ran
 * and which filter it received. The first steps check how the registry looks up this scope's name
 * forms and how it splits a "<name>:<filter>" string. Run then clears the static fields, starts
 * itself again through FefScopes.Run with the filter "__nested__", and checks what that nested
 * call recorded. The nested call returns at once, so it doesn't nest again.
 */
using System;
using System.Collections;
using System.Linq;

namespace FairyRace
{
    // v275: checks that the scope registry lists this scope, resolves its name
    // forms, passes "<name>:<filter>" through to the run, and that a nested run
    // started through the registry gets its filter.
    public static class FefSelfTest275
    {
        /// <summary>
        /// Set by every call to Run, including the nested one. They are how the outer run learns
        /// what the nested run received.
        /// </summary>
        private static string s_lastFilter;
        private static bool s_ran;

        private static void E(bool ok, string what)
        {
            if (!ok)
            {
                throw new Exception(what);
            }
        }

        [FefScope("scopesself", "v275", Doc = "the scope registry finds itself; the filter is any text, echoed back")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            // Recorded before the "__nested__" check, so even a nested call that returns at once
            // is visible to the outer run.
            s_ran = true;
            s_lastFilter = filter;
            // The nested run started below stops here, so it doesn't nest again.
            if (filter == "__nested__")
            {
                yield break;
            }
            // Keeps this run's own filter for the log, because the static fields are overwritten
            // once the nested run starts.
            string started = filter;
            yield return Step("scopesself: the registry sees this scope", delegate
            {
                E(FefScopes.Problems.Count == 0, "registry problems: " + string.Join("; ", FefScopes.Problems));
                FefScopes.Entry e = FefScopes.Get("scopesself");
                E(e != null, "scopesself is not registered");
                E(e.Number == "v275" && e.Where == "FefSelfTest275.Run", "wrong entry " + e.Number + " " + e.Where);
                // Accepted forms are the scope name, its number, the name in upper case, and the
                // name with a filter attached.
                E(FefScopes.Has("scopesself") && FefScopes.Has("v275") && FefScopes.Has("SCOPESSELF")
                    && FefScopes.Has("scopesself:abc"), "a name form is missing");
                // An empty string, null and a bare ":abc" with no name must all be rejected.
                E(!FefScopes.Has("nosuchscope") && !FefScopes.Has("") && !FefScopes.Has(null) && !FefScopes.Has(":abc"),
                    "an unknown scope is accepted");
                E(FefScopes.All.Count(x => x.Name == "scopesself") == 1, "listed more than once");
                E(FairyAutoSelftest.Accepts("scopesself") && FairyAutoSelftest.Accepts("v275")
                    && FairyAutoSelftest.Accepts("scopesself:x+y"), "the autostart flag check refuses it");
                E(FairyAutoSelftest.Accepts("all") && FairyAutoSelftest.Accepts("dragonborn3d:red")
                    && !FairyAutoSelftest.Accepts("nosuchscope"), "the old flag check changed");
                Log("  registered: " + string.Join(", ", FefScopes.All.Select(x => x.Name + "/" + x.Number).ToArray()));
            }, 0.1f);

            yield return Step("scopesself: the filter is passed through", delegate
            {
                E(FefScopes.Base("scopesself:Red+Gold") == "scopesself", "Base");
                E(FefScopes.Filter("scopesself:Red+Gold") == "Red+Gold", "Filter keeps the text");
                E(FefScopes.Filter("scopesself") == null && FefScopes.Filter("scopesself:") == null,
                    "no filter -> null");
                // Traced: "a:b:c" splits at the first ':' only, so Base is "a" and Filter keeps
                // "b:c".
                E(FefScopes.Filter("a:b:c") == "b:c", "only the first ':' splits");
                Log("  started with filter " + (started == null ? "(none)" : "'" + started + "'"));
            }, 0.1f);

            // Route a filter through the registry and check what the nested run got.
            s_ran = false;
            s_lastFilter = null;
            yield return FefScopes.Run("scopesself:__nested__", player, Step, Log);
            yield return Step("scopesself: a nested run through the registry gets its filter", delegate
            {
                E(s_ran, "the nested run didn't run");
                E(s_lastFilter == "__nested__", "the nested run got '" + s_lastFilter + "'");
            }, 0.1f);
        }
    }
}
