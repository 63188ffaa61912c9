/*
 * Turns English text into speech samples by loading ONNX Runtime and MisakiSharp from disk through
 * reflection and running a Kokoro model in-process. Load checks both folders, hooks assembly
 * resolution, preloads the native runtime, builds the inference session and caches the reflected
 * methods used later; until it succeeds, Ready stays false and Phonemize and Run return empty
 * results. Speak drives the pipeline: Speakable cleans the text, Chunks splits it, and each chunk
 * goes through Phonemize to phonemes, Tokens to vocabulary ids and Run to one float array handed
 * to the callback. A single lock object serializes loading, phonemizing and inference on an
 * instance, while voice style tables are cached under their own lock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace FairyRace
{
    // Kokoro text-to-speech, run entirely in-process through ONNX Runtime and MisakiSharp's
    // English G2P.
    //
    // All referenced types (Microsoft.ML.OnnxRuntime.*, MisakiSharp.*) are loaded straight from
    // disk, so the plugin assembly itself has no hard link to those DLLs and never fails to load
    // when they are missing; everything goes through reflection and degrades to "not installed".
    public class FefKokoro
    {
        public const int Rate = 24000;

        /// <summary>
        /// Set true only at the end of a successful Load; Load clears it before doing any work, and
        /// Phonemize and Run return empty results while it is false.
        /// </summary>
        public bool Ready { get; private set; }
        public string Dir { get; private set; }
        public string CodeDir { get; private set; }
        /// <summary>
        /// Empty after a successful Load; otherwise it holds the type name and message of the
        /// exception that stopped it.
        /// </summary>
        public string LastError = "";
        public long LoadMs;
        /// <summary>
        /// Measured from just before the ONNX call until the first output has been copied out; it
        /// is not updated when Run returns early.
        /// </summary>
        public long LastSynthMs;
        public string Model = "";       // fp32 or int8 file actually loaded
        public int Threads { get; private set; }

        // Phoneme symbol -> Kokoro token id.
        public static readonly Dictionary<char, int> Vocab = BuildVocab();
        // The managed assemblies that must be present in the code folder.
        public static readonly string[] CodeFiles =
        {
            "Microsoft.ML.OnnxRuntime.dll", "MisakiSharp.dll"
        };
        public static readonly string[] DataFiles =
        {
            "voices-v1.0.bin"
        };

        /// <summary>
        /// Add keeps the first id given for a character, so a duplicate later in the table cannot
        /// overwrite it. No character maps to 0, which Run leaves at both ends of the token row as
        /// padding.
        /// </summary>
        static Dictionary<char, int> BuildVocab()
        {
            var v = new Dictionary<char, int>();
            void Add(int id, char c) { if (!v.ContainsKey(c)) v[c] = id; }
            Add(1, ';'); Add(2, ':'); Add(3, ','); Add(4, '.'); Add(5, '!'); Add(6, '?');
            Add(9, '—'); Add(10, '…'); Add(11, '"'); Add(12, '('); Add(13, ')'); Add(14, '“'); Add(15, '”');
            Add(16, ' ');
            Add(17, '\u0303'); // combining tilde (nasalization)
            Add(18, 'ʣ'); Add(19, 'ʥ'); Add(20, 'ʦ'); Add(21, 'ʨ'); Add(22, 'ᵝ'); Add(23, 'ꭧ');
            Add(24, 'A'); Add(25, 'I'); Add(31, 'O'); Add(33, 'Q'); Add(35, 'S'); Add(36, 'T'); Add(39, 'W'); Add(41, 'Y');
            Add(42, 'ᵊ');
            Add(43, 'a'); Add(44, 'b'); Add(45, 'c'); Add(46, 'd'); Add(47, 'e'); Add(48, 'f'); Add(50, 'h');
            Add(51, 'i'); Add(52, 'j'); Add(53, 'k'); Add(54, 'l'); Add(55, 'm'); Add(56, 'n'); Add(57, 'o');
            Add(58, 'p'); Add(59, 'q'); Add(60, 'r'); Add(61, 's'); Add(62, 't'); Add(63, 'u'); Add(64, 'v');
            Add(65, 'w'); Add(66, 'x'); Add(67, 'y'); Add(68, 'z');
            Add(69, 'ɑ'); Add(70, 'ɐ'); Add(71, 'ɒ'); Add(72, 'æ');
            Add(75, 'β'); Add(76, 'ɔ'); Add(77, 'ɕ'); Add(78, 'ç'); Add(80, 'ɖ'); Add(81, 'ð');
            Add(82, 'ʤ'); Add(83, 'ə'); Add(85, 'ɚ'); Add(86, 'ɛ'); Add(87, 'ɜ');
            Add(90, 'ɟ'); Add(92, 'ɡ'); Add(99, 'ɥ');
            Add(101, 'ɨ'); Add(102, 'ɪ'); Add(103, 'ʝ');
            Add(110, 'ɯ'); Add(111, 'ɰ'); Add(112, 'ŋ'); Add(113, 'ɳ'); Add(114, 'ɲ'); Add(115, 'ɴ');
            Add(116, 'ø'); Add(118, 'ɸ'); Add(119, 'θ'); Add(120, 'œ');
            Add(123, 'ɹ'); Add(125, 'ɾ'); Add(126, 'ɻ'); Add(128, 'ʁ'); Add(129, 'ɽ'); Add(130, 'ʂ');
            Add(131, 'ʃ'); Add(132, 'ʈ'); Add(133, 'ʧ'); Add(135, 'ʊ'); Add(136, 'ʋ'); Add(138, 'ʌ');
            Add(139, 'ɣ'); Add(140, 'ɤ'); Add(142, 'χ'); Add(143, 'ʎ'); Add(147, 'ʒ'); Add(148, 'ʔ');
            Add(156, 'ˈ'); Add(157, 'ˌ'); Add(158, 'ː'); Add(162, 'ʰ'); Add(164, 'ʲ');
            Add(169, '↓'); Add(171, '→'); Add(172, '↗'); Add(173, '↘');
            Add(177, 'ᵻ');
            return v;
        }

        // Which model file to load inside the data folder: the fp32 model when it is there,
        // otherwise the int8 one.
        public static string ModelFile(string dir)
        {
            // The fp32 name is checked first, so when both models are present the int8 one is
            // ignored.
            return File.Exists(Path.Combine(dir, "kokoro-v1.0.onnx")) ? "kokoro-v1.0.onnx" : "kokoro-v1.0.int8.onnx";
        }

        // The two halves are checked independently: the code folder (managed DLLs + native
        // runtime) and the data folder (voices + model).
        public static bool CodeInstalled(string codeDir)
        {
            // Needs both managed DLLs plus any one of the native names NativeFile knows; a null or
            // empty path fails at once.
            return !string.IsNullOrEmpty(codeDir)
                && CodeFiles.All(f => File.Exists(Path.Combine(codeDir, f)))
                && NativeFile(codeDir) != null;
        }

        public static bool DataInstalled(string dataDir)
        {
            // Needs the voice bank plus whichever model ModelFile picks; when neither model
            // exists, ModelFile names the int8 file and this check fails.
            return !string.IsNullOrEmpty(dataDir)
                && DataFiles.All(f => File.Exists(Path.Combine(dataDir, f)))
                && File.Exists(Path.Combine(dataDir, ModelFile(dataDir)));
        }

        public static bool Installed(string codeDir, string dataDir)
        {
            return CodeInstalled(codeDir) && DataInstalled(dataDir);
        }

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern IntPtr LoadLibraryW(string path);
        [DllImport("libdl.so.2")]
        static extern IntPtr dlopen(string path, int flags);

        // The native ONNX Runtime library under its Windows, Linux or macOS name.
        public static string NativeFile(string dir)
        {
            // Names are tried in this fixed order and the first one present wins; the full path is
            // returned, or null when none exists.
            foreach (string n in new[] { "onnxruntime.dll", "libonnxruntime.so", "libonnxruntime.dylib" })
                if (File.Exists(Path.Combine(dir, n))) return Path.Combine(dir, n);
            return null;
        }

        // Preload the native runtime by full path (and on Windows the shared-provider library
        // first) so the managed bindings find it already loaded.
        static void PreloadNative(string dir)
        {
            string main = NativeFile(dir);
            if (main == null) return;
            try
            {
                // Windows loads the shared-provider library before the main one; other systems use
                // dlopen. Any loader failure is swallowed, so Load carries on and the bindings
                // search for the library themselves.
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    string shared = Path.Combine(dir, "onnxruntime_providers_shared.dll");
                    if (File.Exists(shared)) LoadLibraryW(shared);
                    LoadLibraryW(main);
                }
                else
                {
                    dlopen(main, 0x102); // RTLD_NOW | RTLD_GLOBAL
                }
            }
            catch { }
        }

        // Managed references resolve from assemblies already loaded, then from the code folder
        // (and its "compat" subfolder). System.Buffers and System.Memory fall back to the core
        // library when it already carries their types.
        static string s_resolveDir;   // set per Load
        /// <summary>
        /// Keeps the static handler attached once per app domain, even though Load runs repeatedly
        /// or on several instances; s_resolveDir is static too, so the most recent Load decides
        /// which folder is searched.
        /// </summary>
        static bool s_resolveHooked;
        static Assembly Resolve(object sender, ResolveEventArgs e)
        {
            // Matching uses the simple name only, so an already-loaded assembly of any version
            // satisfies the request before the disk is consulted.
            string name = new AssemblyName(e.Name).Name;
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                try { if (a.GetName().Name == name) return a; } catch { }
            if (s_resolveDir == null) return null;
            foreach (string sub in new[] { "", "compat" })
            {
                // Looks for the DLL in the code folder itself, then in its compat subfolder; a
                // file that fails to load is skipped rather than ending the search.
                string path = Path.Combine(Path.Combine(s_resolveDir, sub), name + ".dll");
                if (!File.Exists(path)) continue;
                try { return Assembly.LoadFrom(path); } catch { }
            }
            if (name == "System.Buffers" || name == "System.Numerics.Vectors" || name == "System.Memory" || name == "System.Runtime.CompilerServices.Unsafe")
            {
                Assembly core = typeof(object).Assembly;
                if (name == "System.Buffers" && core.GetType("System.Buffers.ArrayPool`1") != null) return core;
                if (name == "System.Memory" && core.GetType("System.Span`1") != null) return core;
            }
            return null;
        }

        Assembly m_ort, m_misaki;
        /// <summary>
        /// The InferenceSession; disposed and replaced by each Load that gets past the early
        /// return.
        /// </summary>
        object m_session;
        MethodInfo m_run;

        // ONNX bindings
        MethodInfo m_toTensor2Long, m_toTensor2Float, m_toTensor1Float;
        MethodInfo m_createLong, m_createFloat;
        MethodInfo m_asTensorFloat;
        Type m_namedType;

        // G2P passes: US built at load, British built lazily the first time a British voice is used.
        Func<string, string> m_g2pUs, m_g2pGb;

        /// <summary>
        /// Returns at once when already Ready with the same folders, model file and thread count.
        /// Threads below 1 are raised to 1 first, so 0 and 1 count as the same setting.
        /// </summary>
        public bool Load(string codeDir, string dir, int threads)
        {
            lock (m_lock)
            {
                threads = Math.Max(1, threads);
                if (Ready && Dir == dir && CodeDir == codeDir && Model == ModelFile(dir) && Threads == threads) return true;
                // Cleared before any work, so a reload that throws leaves Ready false.
                Ready = false;
                var sw = Stopwatch.StartNew();
                try
                {
                    Dir = dir; CodeDir = codeDir;
                    if (!CodeInstalled(codeDir)) throw new FileNotFoundException("the Voices package (ONNX Runtime, MisakiSharp) isn't installed");
                    if (!DataInstalled(dir)) throw new FileNotFoundException("the Kokoro model isn't downloaded yet");
                    // The resolver reads this static path, so it is set before any type from these
                    // assemblies is touched.
                    s_resolveDir = codeDir;
                    if (!s_resolveHooked)
                    {
                        AppDomain.CurrentDomain.AssemblyResolve += Resolve;
                        s_resolveHooked = true;
                    }
                    PreloadNative(codeDir);
                    // Each assembly is loaded once per instance and kept across later Load calls.
                    if (m_ort == null) m_ort = Assembly.LoadFrom(Path.Combine(codeDir, "Microsoft.ML.OnnxRuntime.dll"));
                    if (m_misaki == null) m_misaki = Assembly.LoadFrom(Path.Combine(codeDir, "MisakiSharp.dll"));

                    Type seT = m_ort.GetType("Microsoft.ML.OnnxRuntime.SessionOptions", true);
                    var opt = Activator.CreateInstance(seT);
                    // The intra-op pool gets the requested thread count; graph execution is
                    // sequential with a single inter-op thread. Optional knobs are only set
                    // where the loaded build has them.
                    seT.GetProperty("IntraOpNumThreads")?.SetValue(opt, threads);
                    try { seT.GetProperty("InterOpNumThreads")?.SetValue(opt, 1); } catch { }
                    try
                    {
                        var emp = seT.GetProperty("ExecutionMode");
                        if (emp != null) emp.SetValue(opt, Enum.Parse(emp.PropertyType, "ORT_SEQUENTIAL"));
                    }
                    catch { }
                    try
                    {
                        MethodInfo addCfg = seT.GetMethod("AddSessionConfigEntry", new[] { typeof(string), typeof(string) });
                        // allow_spinning=0: workers sleep between operators instead of spinning.
                        if (addCfg != null) { addCfg.Invoke(opt, new object[] { "session.intra_op.allow_spinning", "0" }); addCfg.Invoke(opt, new object[] { "session.inter_op.allow_spinning", "0" }); }
                    }
                    catch { }
                    Type infT = m_ort.GetType("Microsoft.ML.OnnxRuntime.InferenceSession", true);
                    // The previous session is disposed before its replacement is constructed.
                    if (m_session is IDisposable d) d.Dispose();
                    Model = ModelFile(dir);
                    m_session = infT.GetConstructor(new[] { typeof(string), seT }).Invoke(new object[] { Path.Combine(dir, Model), opt });

                    m_namedType = m_ort.GetType("Microsoft.ML.OnnxRuntime.NamedOnnxValue", true);
                    Type collType = typeof(IReadOnlyCollection<>).MakeGenericType(m_namedType);
                    // Picks the Run overload whose only parameter is
                    // IReadOnlyCollection<NamedOnnxValue>; First throws if the loaded build lacks
                    // it, and that lands in the catch below.
                    m_run = infT.GetMethods().First(m => m.Name == "Run" && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == collType);

                    Type ate = m_ort.GetType("Microsoft.ML.OnnxRuntime.Tensors.ArrayTensorExtensions", true);
                    // The two ToTensor extension methods are told apart by the rank of their array
                    // parameter, then closed over long and float for the token row, the style row
                    // and the speed value.
                    MethodInfo t2d = ate.GetMethods().First(m => m.Name == "ToTensor" && m.GetParameters()[0].ParameterType.IsArray && m.GetParameters()[0].ParameterType.GetArrayRank() == 2);
                    MethodInfo t1d = ate.GetMethods().First(m => m.Name == "ToTensor" && m.GetParameters()[0].ParameterType.IsArray && m.GetParameters()[0].ParameterType.GetArrayRank() == 1);
                    m_toTensor2Long = t2d.MakeGenericMethod(typeof(long));
                    m_toTensor2Float = t2d.MakeGenericMethod(typeof(float));
                    m_toTensor1Float = t1d.MakeGenericMethod(typeof(float));
                    // CreateFromTensor is closed for the long token input and the float style and
                    // speed inputs; AsTensor<float> reads the output back in Run.
                    MethodInfo cn = m_namedType.GetMethods().First(m => m.Name == "CreateFromTensor" && m.IsGenericMethodDefinition);
                    m_createLong = cn.MakeGenericMethod(typeof(long));
                    m_createFloat = cn.MakeGenericMethod(typeof(float));
                    m_asTensorFloat = m_namedType.GetMethods().First(m => m.Name == "AsTensor" && m.IsGenericMethodDefinition).MakeGenericMethod(typeof(float));

                    m_g2pUs = MakeG2P(false);
                    // A reload discards any British G2P; it is rebuilt on the next British
                    // request.
                    m_g2pGb = null;
                    // Ready must be true before the warmup, since Phonemize and Run return empty
                    // otherwise. The warmup's nested locks on m_lock succeed because C# locks are
                    // reentrant on the same thread, and its voice name starts with 'b', so it also
                    // builds the British G2P.
                    Ready = true; Threads = threads;
                    LastError = "";
                    // First-synth warmup so the first real call doesn't pay JIT/model warmup costs.
                    try { Speak("Hello there.", "bm_george", 1f, _ => { }); } catch { }
                }
                catch (Exception ex)
                {
                    // Reflection wraps exceptions from invoked members in
                    // TargetInvocationException, so the inner exception is reported instead.
                    var e = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                    LastError = e.GetType().Name + ": " + e.Message;
                    Ready = false;
                }
                // Covers the whole attempt, including the warmup synthesis, and is recorded
                // whether or not loading succeeded.
                LoadMs = sw.ElapsedMilliseconds;
                return Ready;
            }
        }

        // Builds MisakiSharp's English G2P reflectively: an espeak-replay provider feeds the
        // espeak fallback, whose Phonemize is handed to the EnglishG2P constructor.
        Func<string, string> MakeG2P(bool british)
        {
            Type erT = m_misaki.GetType("MisakiSharp.EspeakReplay", true);
            var provider = (Func<string, string>)erT.GetMethod("Provider").Invoke(null, new object[] { british ? "en-gb" : "en-us" });
            Type efT = m_misaki.GetType("MisakiSharp.EspeakFallback", true);
            var efCtor = efT.GetConstructors().First();
            // Constructor arguments are matched first by the parameter name british, then by the
            // Func<string, string> type; anything else gets its declared default or null.
            object[] efArgs = efCtor.GetParameters().Select(p =>
                p.Name == "british" ? (object)british
                    : p.ParameterType == typeof(Func<string, string>) ? (object)provider
                    : p.HasDefaultValue ? p.DefaultValue : null).ToArray();
            object fb = efCtor.Invoke(efArgs);
            var fbFunc = (Func<string, string>)Delegate.CreateDelegate(typeof(Func<string, string>), fb,
                efT.GetMethod("Phonemize"));
            Type gT = m_misaki.GetType("MisakiSharp.EnglishG2P", true);
            // For EnglishG2P the constructor with the most parameters is chosen, and the same
            // matching hands it the espeak fallback delegate.
            var gCtor = gT.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
            object[] gArgs = gCtor.GetParameters().Select(p =>
                p.Name == "british" ? (object)british
                    : p.ParameterType == typeof(Func<string, string>) ? (object)fbFunc
                    : p.HasDefaultValue ? p.DefaultValue : null).ToArray();
            object g2p = gCtor.Invoke(gArgs);
            MethodInfo ph = gT.GetMethod("Phonemize", new[] { typeof(string) });
            return t =>
            {
                object tr = ph.Invoke(g2p, new object[] { t });
                // The phoneme string is read from the Item1 field of the returned value; a null
                // there becomes an empty string.
                return tr.GetType().GetField("Item1").GetValue(tr) as string ?? "";
            };
        }

        public string Phonemize(string text, bool british)
        {
            if (!Ready) return "";
            lock (m_lock)
            {
                // Built on first use while holding the lock, so two concurrent British calls build
                // it only once.
                if (british && m_g2pGb == null) m_g2pGb = MakeG2P(true);
                var f = british ? m_g2pGb : m_g2pUs;
                return f(text);
            }
        }

        /// <summary>
        /// Characters missing from Vocab are dropped and counted in unknown rather than causing a
        /// failure. For example, "hə?" gives [50, 83, 6] with unknown 0, while "hX" gives [50] with
        /// unknown 1; null input yields an empty list.
        /// </summary>
        public static List<long> Tokens(string phonemes, out int unknown)
        {
            var ids = new List<long>();
            unknown = 0;
            var safe = phonemes ?? "";
            for (int i = 0; i < safe.Length; i++)
            {
                char ch = safe[i];
                int id;
                if (Vocab.TryGetValue(ch, out id)) ids.Add(id);
                else unknown++;
            }
            return ids;
        }

        readonly Dictionary<string, float[]> m_voices = new Dictionary<string, float[]>(StringComparer.OrdinalIgnoreCase);
        public float[] Style(string voice, int tokens)
        {
            // Each voice is a table of 256-float style rows, cached after the first load. The row
            // used is the token count, clamped to the table's own row count.
            float[] all;
            lock (m_voices)
            {
                // Cache keys ignore case. A voice missing from the bank throws ArgumentException
                // and is not cached, so the file is read again on each retry.
                if (!m_voices.TryGetValue(voice, out all))
                {
                    all = FefNpz.Load(Path.Combine(Dir, "voices-v1.0.bin"), voice);
                    if (all == null) throw new ArgumentException("no Kokoro voice called " + voice);
                    m_voices[voice] = all;
                }
            }
            int rows = all.Length / 256;
            // Example: with a table of 300 rows, a request for 400 tokens uses row 299, and a
            // negative count uses row 0.
            int idx = Math.Max(0, Math.Min(rows - 1, tokens));
            var o = new float[256];
            // Returns a copy, so callers cannot alter the cached table.
            Array.Copy(all, idx * 256, o, 0, 256);
            return o;
        }

        // The voice names the loaded bank carries.
        public List<string> VoiceNames()
        {
            string path = Path.Combine(Dir ?? "", "voices-v1.0.bin");
            // Before any Load has set Dir, the bank is looked for relative to the current folder;
            // a missing file yields an empty list.
            return File.Exists(path) ? FefNpz.Names(path) : new List<string>();
        }

        // One synthesis at a time on this engine instance.
        readonly object m_lock = new object();

        // One ONNX Run for a whole token sequence (pad added internally), one float[] of samples out.
        public float[] Run(List<long> ids, string voice, float speed)
        {
            lock (m_lock)
            {
            // When not Ready, or when there are no tokens, an empty array is returned without
            // touching the session.
            if (!Ready || ids.Count == 0) return new float[0];
            if (ids.Count > 508) ids = ids.Take(508).ToList(); // model's static position table is 510 wide
            // The style row is chosen by the id count after truncation and before padding.
            float[] style256 = Style(voice, ids.Count);
            // The row is two longer than the ids and stays 0 at its first and last index; e.g. ids
            // [50, 83] become [0, 50, 83, 0].
            var input = new long[1, ids.Count + 2];
            for (int i = 0; i < ids.Count; i++) input[0, i + 1] = ids[i];
            var style = new float[1, 256];
            for (int i = 0; i < 256; i++) style[0, i] = style256[i];

            // Run takes IReadOnlyCollection<NamedOnnxValue>, so a List<NamedOnnxValue> is built
            // through reflection and filled via the non-generic IList. The names tokens, style and
            // speed must match the model's input names.
            Type listT = typeof(List<>).MakeGenericType(m_namedType);
            var inputs = (IList)Activator.CreateInstance(listT);
            inputs.Add(Call(m_createLong, null, "tokens", Call(m_toTensor2Long, null, input)));
            inputs.Add(Call(m_createFloat, null, "style", Call(m_toTensor2Float, null, style)));
            // Speed is clamped to 0.5–2 before it becomes a one-element tensor; e.g. 3 becomes 2
            // and 0.1 becomes 0.5.
            inputs.Add(Call(m_createFloat, null, "speed", Call(m_toTensor1Float, null, new[] { Math.Max(0.5f, Math.Min(2f, speed)) })));
            var runSw = Stopwatch.StartNew();
            // Only the first output is read; the result collection is disposed once that output
            // has been copied to a managed array.
            using (var res = (IDisposable)Call(m_run, m_session, inputs))
            {
                foreach (object t in (IEnumerable)res)
                {
                    var arr = ((IEnumerable<float>)Call(m_asTensorFloat, t)).ToArray();
                    LastSynthMs = runSw.ElapsedMilliseconds;
                    return arr;
                }
            }
            // Reached only when the session returned no outputs.
            return new float[0];
            }
        }

        // A plain Invoke with fewer args than parameters fails, so pad out whatever's missing
        // with its default (0/empty).
        static object Call(MethodInfo m, object target, params object[] args)
        {
            ParameterInfo[] ps = m.GetParameters();
            if (ps.Length == args.Length) return m.Invoke(target, args);
            var full = new object[ps.Length];
            // Missing parameters take their declared default, or a zeroed value type, or null;
            // when the counts already match, the args pass straight through.
            for (int i = 0; i < ps.Length; i++)
                full[i] = i < args.Length ? args[i]
                    : (ps[i].HasDefaultValue ? ps[i].DefaultValue
                       : (ps[i].ParameterType.IsValueType ? Activator.CreateInstance(ps[i].ParameterType) : null));
            return m.Invoke(target, full);
        }

        /// <summary>
        /// Splits at whitespace that follows . ! ? or … and precedes a quote, an opening
        /// parenthesis, a capital letter or a digit, so "e.g. x" stays whole. Sentences are joined
        /// while the joined chunk stays within 120 characters; a sentence longer than max is broken
        /// up on its own.
        /// </summary>
        public static List<string> Chunks(string text, int max = 220)
        {
            var outp = new List<string>();
            string[] sent = Regex.Split((text ?? "").Trim(), @"(?<=[.!?…])\s+(?=[\""“\(A-Z0-9])");
            string cur = "";
            foreach (string raw in sent)
            {
                string s = raw.Trim();
                if (s.Length == 0) continue;
                if (s.Length > max)
                {
                    // The pending short chunk is flushed first, so the long sentence's pieces keep
                    // their order.
                    if (cur.Length > 0) { outp.Add(cur); cur = ""; }
                    // Breaks after , ; : or — followed by whitespace, then packs the pieces back
                    // together up to max characters.
                    string[] parts = Regex.Split(s, @"(?<=[,;:—])\s+");
                    string buf = "";
                    foreach (string p in parts)
                    {
                        if (buf.Length + p.Length + 1 > max && buf.Length > 0) { outp.Add(buf); buf = ""; }
                        buf = buf.Length == 0 ? p : buf + " " + p;
                        while (buf.Length > max)
                        {
                            // LastIndexOf searches backward from index max, so the cut falls on
                            // the last space within the first max+1 characters. With no usable
                            // space the text is cut hard at max; e.g. 300 characters without
                            // spaces become pieces of 220 and 80.
                            int cut = buf.LastIndexOf(' ', max);
                            if (cut <= 0) cut = max;
                            outp.Add(buf.Substring(0, cut));
                            buf = buf.Substring(cut).Trim();
                        }
                    }
                    if (buf.Length > 0) outp.Add(buf);
                }
                else if (cur.Length + s.Length + 1 <= 120 && cur.Length > 0)
                    cur = cur + " " + s;
                else
                {
                    if (cur.Length > 0) outp.Add(cur);
                    cur = s;
                }
            }
            if (cur.Length > 0) outp.Add(cur);
            return outp;
        }

        // Cleans text before it reaches the G2P: strips rich-text tags and the "[!]"/"[?]"
        // markers, unwraps other bracketed text, and turns symbols that would be read aloud
        // or as odd pauses into plain words or commas.
        static readonly Regex ReRichTags = new Regex(@"<[^>]+>");
        static readonly Regex ReBracketSpeaker = new Regex(@"\[([^\]]*)\]");
        public static string Speakable(string text)
        {
            string t = text ?? "";
            // Tags go first; e.g. "<b>Hi</b>" becomes "Hi".
            t = ReRichTags.Replace(t, "");
            // These markers must go before the general unwrap below, or "[!]" would leave a bare
            // "!" in the text.
            t = t.Replace("[!]", "").Replace("[?]", "");
            // Other bracketed text keeps its contents; e.g. "[Bob] hi" becomes "Bob hi".
            t = ReBracketSpeaker.Replace(t, "$1");
            t = t.Replace("&", " and ");
            // " - " and "--" as light separators in running text read best as one comma.
            t = t.Replace(" - ", ", ").Replace("--", ", ");
            t = t.Replace("_", " "); // stray underscores read as noise, never as speech
            // Collapses every whitespace run, including those the replacements above leave, to one
            // space and trims the ends.
            return Regex.Replace(t, @"\s+", " ").Trim();
        }

        /// <summary>
        /// Returns how many chunks produced audio. Chunks with no known phonemes or with empty
        /// model output are skipped silently, and cancelled is polled only before each chunk, so a
        /// chunk that is already running finishes.
        /// </summary>
        public int Speak(string text, string voice, float speed, Action<float[]> onChunk, Func<bool> cancelled = null)
        {
            int produced = 0;
            // Voice names starting with a lowercase 'b' use the British G2P; every other name uses
            // the US one.
            bool british = voice.StartsWith("b", StringComparison.Ordinal);
            foreach (string chunk in Chunks(Speakable(text), 220))
            {
                if (cancelled != null && cancelled()) break;
                int unk;
                List<long> ids = Tokens(Phonemize(chunk, british), out unk);
                if (ids.Count == 0) continue;
                float[] audio = Run(ids, voice, speed);
                if (audio.Length == 0) continue;
                onChunk(audio);
                produced++;
            }
            return produced;
        }
    }
}
