using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace FairyRace
{
    /// <summary>
    /// The scope registry: every method marked [FefScope] in this assembly, found by name, by
    /// number (vNNN) or by another name, case ignored. A scope is written "name" or
    /// "name:filter"; everything after the first ':' is the filter handed to the run.
    /// </summary>
    public static class FefScopes
    {
        public sealed class Entry
        {
            public string Name;
            public string Number;
            /// <summary>Type.Method of the run, e.g. "FefSelfTest275.Run".</summary>
            public string Where;
            public bool KeepState;
            internal MethodInfo Method;
        }

        static List<Entry> s_all;
        static Dictionary<string, Entry> s_byName;
        static readonly List<string> s_problems = new List<string>();

        public static List<Entry> All { get { Build(); return s_all; } }

        /// <summary>Marked methods that can't run as a scope, and names claimed twice.</summary>
        public static List<string> Problems { get { Build(); return s_problems; } }

        static void Build()
        {
            if (s_all != null) return;
            s_all = new List<Entry>();
            s_byName = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
            Type[] types;
            try { types = typeof(FefScopes).Assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            Type[] want = { typeof(Player), typeof(FefSelfTest120.StepFn), typeof(Action<string>), typeof(string) };
            foreach (Type t in types)
            {
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    FefScopeAttribute a = m.GetCustomAttribute<FefScopeAttribute>();
                    if (a == null) continue;
                    Entry e = new Entry { Name = a.Name, Number = a.Number, Where = t.Name + "." + m.Name, KeepState = a.KeepState, Method = m };
                    if (!typeof(IEnumerator).IsAssignableFrom(m.ReturnType) || !m.GetParameters().Select(p => p.ParameterType).SequenceEqual(want))
                    {
                        s_problems.Add(e.Where + " (" + a.Name + "): not Run(Player, StepFn, Action<string>, string filter) returning IEnumerator");
                        continue;
                    }
                    s_all.Add(e);
                    foreach (string n in new[] { a.Name, a.Number }.Concat(a.Aliases))
                    {
                        if (string.IsNullOrEmpty(n)) continue;
                        if (s_byName.TryGetValue(n, out Entry other)) s_problems.Add("'" + n + "' is claimed by " + other.Where + " and " + e.Where);
                        else s_byName[n] = e;
                    }
                }
            }
        }

        /// <summary>The scope's name: the text before the first ':'.</summary>
        public static string Base(string scope)
        {
            if (scope == null) return null;
            int i = scope.IndexOf(':');
            return (i < 0 ? scope : scope.Substring(0, i)).Trim();
        }

        /// <summary>The text after the first ':', or null when there is none.</summary>
        public static string Filter(string scope)
        {
            int i = scope == null ? -1 : scope.IndexOf(':');
            return i < 0 || i == scope.Length - 1 ? null : scope.Substring(i + 1);
        }

        public static Entry Get(string scope)
        {
            Build();
            string s = Base(scope);
            return !string.IsNullOrEmpty(s) && s_byName.TryGetValue(s, out Entry e) ? e : null;
        }

        public static bool Has(string scope) => Get(scope) != null;

        /// <summary>
        /// Runs the scope with its filter. A run that throws between its steps ends there with a
        /// FAIL line, so the caller still gets to its restore and summary.
        /// </summary>
        public static IEnumerator Run(string scope, Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            Entry e = Get(scope);
            if (e == null) { Log("FAIL no scope " + scope); yield break; }
            IEnumerator run;
            try { run = (IEnumerator)e.Method.Invoke(null, new object[] { player, Step, Log, Filter(scope) }); }
            catch (TargetInvocationException x) { Log("FAIL scope " + e.Name + " threw: " + x.InnerException); yield break; }
            while (true)
            {
                try { if (!run.MoveNext()) yield break; }
                catch (Exception x) { Log("FAIL scope " + e.Name + " threw: " + x); yield break; }
                yield return run.Current;
            }
        }
    }
}
