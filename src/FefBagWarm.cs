using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;

namespace FairyRace
{
    /// <summary>JIT-warm every bag method on a background thread, with no game calls in flight.</summary>
    public static class FefBagWarm
    {
        /// <summary>Opt-out: <c>&lt;BepInEx&gt;/fef-bag-nowarm.txt</c>. The file name is the whole
        /// contract; its contents are not read.</summary>
        public static bool Disabled()
        {
            // Any failure while probing for the file leaves warm-up enabled.
            try { return File.Exists(Path.Combine(BepInEx.Paths.BepInExRootPath, "fef-bag-nowarm.txt")); }
            catch { return false; }
        }

        static int s_started;
        public static int Prepared, Failed;
        public static double Ms;
        public static bool Done;

        /// <summary>Fire-and-forget, exactly once.</summary>
        public static void Start()
        {
            // The exchange lets only the first caller queue the work.
            if (Disabled() || Interlocked.Exchange(ref s_started, 1) != 0) return;
            ThreadPool.QueueUserWorkItem(_ => Run());
        }

        static void Run()
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                var asm = typeof(FefBagStore).Assembly;
                foreach (var t in asm.GetTypes())
                {
                    // Nested types are checked against their declaring type's name below.
                    string n = t.Name;
                    // Only the bag's own types are prepared; everything else in the assembly is
                    // never on a bag path.
                    if (n.StartsWith("FefBag", StringComparison.Ordinal) ||
                        n.StartsWith("FairyBagOfHolding", StringComparison.Ordinal) ||
                        n.StartsWith("BagBox", StringComparison.Ordinal) ||
                        n.StartsWith("BagPrefabInfo", StringComparison.Ordinal) ||
                        n.StartsWith("BagRec", StringComparison.Ordinal) ||
                        // and everything compiled inside those classes
                        (t.DeclaringType != null && (t.DeclaringType.Name.StartsWith("FairyBagOfHolding", StringComparison.Ordinal) ||
                            t.DeclaringType.Name.StartsWith("FefBag", StringComparison.Ordinal)))) Prepare(t);
                }
                // Prepare compiles bytes and runs NOTHING, so lambda and generic instantiation bodies
                // are only compiled the first time bag code runs; exercising them now moves that cost here.
                try { Exercise(); }
                catch (Exception e) { Failed++; Jotunn.Logger.LogDebug("Bag warm-up (exercise): " + e.Message); }
                // The methods the gather path calls that are not declared in a bag-named type.
                Prepare(typeof(Inventory));
                Prepare(typeof(ItemDrop.ItemData));// item-level entries the above reach
            }
            catch (Exception e) { Failed++; Jotunn.Logger.LogDebug("Bag warm-up: " + e.Message); }
            // Ms and Done are set even when warm-up failed partway through.
            Ms = sw.Elapsed.TotalMilliseconds;
            Done = true;
        }

        /// <summary>Runs the gather path once on throwaway data, so its methods are JIT-compiled on
        /// this thread instead of on whichever thread reaches them first with players watching.</summary>
        static void Exercise()
        {
            // Instantiates the keyed-array sort and comparison-delegate sort used on the gather
            // path.
            var keys = new long[] { 3, 1, 2 };
            var vals = new object[] { "c", "a", "b" };
            Array.Sort(keys, vals, 0, 3);
            Array.Sort(new[] { 2, 0, 1 }, (a, b) => a.CompareTo(b));
            // Closures and LINQ instantiations a type-name prefix scan cannot pick up.
            var l = new List<KindKey> { new KindKey(0, 1, 0, 0), new KindKey(1, 2, 0, 0) };
            l.OrderByDescending(x => x.Quality == 1).ToList();
            new HashSet<string> { "a" }.Contains("a");
            // The FefBagStore snapshot / encode / deflate / decode path, exercised on toy data.
            var s = new FefBagStore.Snapshot
            {
                Names = new[] { "warm_a", "warm_b" },
                CountKeys = new KindKey[] { new KindKey(0, 1, 0, 0) },
                CountVals = new long[] { 3 }, RecCount = 1, Rev = 1, ChunkTotal = 1,
            };
            // Prefab 1 refers to "warm_b", the second name in the toy header.
            s.Chunks.Add(new KeyValuePair<int, BagRec[]>(0, new[]
                { new BagRec { Prefab = 1, Stack = 1, Quality = 1, CrafterName = "w", Custom = "c" } }));
            var kv = FefBagStore.Encode(s);
            // Chunks missing from the dictionary come back as null, which Decode skips.
            var back = FefBagStore.Decode(kv[""], i => { string v; return kv.TryGetValue(i.ToString(), out v) ? v : null; });
            var dst = new FefBagStore();
            // Also runs the Reset path of CopyFrom.
            dst.CopyFrom(back);
        }

        static void Prepare(Type t)
        {
            // Open generic types have no code to compile until they are instantiated.
            if (t.ContainsGenericParameters) return; // compiled per instantiation at call time
            // DeclaredOnly: inherited members belong to other types' method lists.
            // Static constructors are skipped: PrepareMethod on a .cctor initializes the type ahead of
            // its use, which is a real side effect a warm-up must not carry.
            foreach (var m in t.GetMethods(System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
            {
                // Methods without a body, such as extern ones, cannot be prepared.
                if (m.IsAbstract || m.ContainsGenericParameters || m.GetMethodBody() == null) continue;
                try { System.Runtime.CompilerServices.RuntimeHelpers.PrepareMethod(m.MethodHandle); Prepared++; }
                catch { Failed++; }
            }
            foreach (var c in t.GetConstructors(System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
            {
                if (c.IsStatic || c.GetMethodBody() == null) continue;
                try { System.Runtime.CompilerServices.RuntimeHelpers.PrepareMethod(c.MethodHandle); Prepared++; }
                catch { Failed++; }
            }
        }
    }
}
