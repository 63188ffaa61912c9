/*
 * Builds a temporary folder with a four-byte source and a four-byte destination, then runs five
 * steps in order against FefSafeCopy.Copy. The first step shows that a plain File.Copy over a
 * memory-mapped destination raises an IOException that FefSafeCopy.IsHeld recognises. Later steps
 * hold the destination or a named build mutex from a second thread and free it on a timer, so the
 * copy's waiting can be counted and timed. Every step shares the same src and dst paths, and only
 * the last step's body deletes the folder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Threading;

namespace FairyRace
{
    /// <summary>
    /// v405 (2026-10-27): FefSafeCopy's waiting holder surface. File.Copy
    /// over a file a stub thread still holds memory-mapped waits for the
    /// holder to let go and then succeeds; a holder that never lets go
    /// ends in the IOException after the bound, and an unrelated IO error
    /// is not retried.
    /// </summary>
    public static class FefSelfTest405
    {
        /// <summary>
        /// Turns a failed check into an exception carrying the message, so a step fails by throwing
        /// from its body.
        /// </summary>
        static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        [FefScope("mappedcopy", "v405", Doc =
            "FefSafeCopy: overwriting a file another thread holds memory-mapped " +
            "waits for the holder and succeeds; a permanent holder still fails " +
            "after the bound")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step,
            Action<string> Log, string filter)
        {
            // A fresh GUID in N format (32 hex digits, no dashes) gives each run its own folder.
            string dir = Path.Combine(Path.GetTempPath(), "fef-mappedcopy-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string src = Path.Combine(dir, "src.bin");
            string dst = Path.Combine(dir, "dst.bin");
            // The two files have distinct contents (1,2,3,4 against 9,9,9,9), so a later step can
            // tell whether a copy landed by checking byte 0.
            File.WriteAllBytes(src, new byte[] { 1, 2, 3, 4 });
            File.WriteAllBytes(dst, new byte[] { 9, 9, 9, 9 });

            yield return Step("mappedcopy: a mapped destination makes a plain " +
                "File.Copy fail with the sharing error (the holder pattern is real)",
                () =>
                {
                    // A capacity of 0 maps the whole existing file. The view accessor keeps the
                    // mapped section open for the whole using block while File.Copy runs.
                    using (var mf = MemoryMappedFile.CreateFromFile(dst, FileMode.Open,
                        null, 0, MemoryMappedFileAccess.ReadWrite))
                    using (var acc = mf.CreateViewAccessor())
                    {
                        bool threw = false;
                        // Only an IOException that IsHeld classifies as a holder error sets threw.
                        // Any other exception type escapes and fails the step.
                        try { File.Copy(src, dst, true); }
                        catch (IOException io) { threw = FefSafeCopy.IsHeld(io); }
                        E(threw, "File.Copy over a mapped file did not raise the " +
                            "sharing/mapped-section error");
                    }
                }, 0.1f);

            yield return Step("mappedcopy: FefSafeCopy.Copy waits out a holder that " +
                "lets go and then writes the new bytes", () =>
                {
                    // held tells this thread that the mapping exists, and release tells the holder
                    // to unmap. The holder waits at most 10 s, so a lost release cannot pin the
                    // thread.
                    var held = new ManualResetEventSlim(false);
                    var release = new ManualResetEventSlim(false);
                    Thread holder = new Thread(new ThreadStart(() =>
                    {
                        using (var mf = MemoryMappedFile.CreateFromFile(dst, FileMode.Open,
                            null, 0, MemoryMappedFileAccess.ReadWrite))
                        using (var acc = mf.CreateViewAccessor())
                        {
                            held.Set();
                            release.Wait(10000);
                        }
                    }));
                    holder.Start();
                    // Waits up to 5 s so the copy starts only once the file is really mapped; a
                    // first-try success would otherwise hide the retry path.
                    E(held.Wait(5000), "holder thread never mapped the file");
                    // Frees the holder after 700 ms, well inside the 8000 bound passed to Copy, so
                    // with 50 between tries the copy should be refused several times before it
                    // writes.
                    var releaseTimer = new System.Threading.Timer(_ => release.Set(),
                        null, 700, Timeout.Infinite);
                    string logged = null;
                    // Copy returns its attempt count. The callback keeps only the first message,
                    // the one the test expects to list the holders on the first violation.
                    int attempts = FefSafeCopy.Copy(src, dst, 8000, 50, null,
                        m => { if (logged == null) logged = m; });
                    // Joining makes sure the holder has unmapped and exited before the destination
                    // is read back.
                    holder.Join();
                    E(attempts > 1, "expected at least one retry while mapped, got " + attempts + " attempt(s)");
                    byte[] now = File.ReadAllBytes(dst);
                    // A first byte of 1 comes from src; a 9 would mean the old destination
                    // survived.
                    E(now.Length == 4 && now[0] == 1, "destination does not hold the new bytes");
                    E(logged != null && logged.Contains("holders:"),
                        "no holder line was logged on the first violation: " + logged);
                    Log("mappedcopy: copy needed " + attempts + " attempts; " + logged);
                }, 0.1f);

            yield return Step("mappedcopy: the copy takes the stub folder's build " +
                "mutex (live-slot.ps1's name), so it waits for a dotnet build and " +
                "never overlaps it", () =>
                {
                    string folder = Path.Combine(dir, "Stub");
                    // The name is derived from the folder path. The test only pins its
                    // session-local Local\fef-build- prefix and its _stub suffix, so a different
                    // folder must still produce a name of that shape.
                    string name = FefSafeCopy.BuildMutexName(folder);
                    E(name.StartsWith("Local\\fef-build-") && name.EndsWith("_stub"),
                        "mutex name " + name);
                    var held = new ManualResetEventSlim(false);
                    var release = new ManualResetEventSlim(false);
                    Thread holder = new Thread(new ThreadStart(() =>
                    {
                        // Opens or creates the named mutex without owning it, then acquires it.
                        // ReleaseMutex runs on this same thread, because a mutex can only be
                        // released by the thread that owns it.
                        using (var m = new Mutex(false, name))
                        {
                            m.WaitOne();
                            held.Set();
                            release.Wait(10000);
                            m.ReleaseMutex();
                        }
                    }));
                    holder.Start();
                    E(held.Wait(5000), "holder thread never took the mutex");
                    // t0 is taken after the mutex is held. The timer frees it at 600 ms, and the
                    // check below requires at least 500 ms, leaving 100 ms of slack.
                    DateTime t0 = DateTime.UtcNow;
                    var timer = new System.Threading.Timer(_ => release.Set(),
                        null, 600, Timeout.Infinite);
                    // This is the only step that passes a folder, which names the build mutex the
                    // copy must take; the others pass null.
                    FefSafeCopy.Copy(src, dst, 8000, 50, folder, null);
                    holder.Join();
                    E((DateTime.UtcNow - t0).TotalMilliseconds >= 500,
                        "the copy ran while the build mutex was held");
                }, 0.1f);

            yield return Step("mappedcopy: a holder that never lets go ends in the " +
                "sharing error after the bound, not a hang", () =>
                {
                    // This thread holds the mapping for the whole call, so the copy can never
                    // succeed and must give up with an IOException after its 300 bound.
                    using (var mf = MemoryMappedFile.CreateFromFile(dst, FileMode.Open,
                        null, 0, MemoryMappedFileAccess.ReadWrite))
                    using (var acc = mf.CreateViewAccessor())
                    {
                        bool threw = false;
                        try { FefSafeCopy.Copy(src, dst, 300, 50, null, null); }
                        catch (IOException) { threw = true; }
                        E(threw, "a permanent holder did not surface the IOException");
                    }
                }, 0.1f);

            yield return Step("mappedcopy: an unrelated IOException (missing source) " +
                "is not retried", () =>
                {
                    // FileNotFoundException is an IOException subtype. Finishing under 1 s with a
                    // 5000 bound shows that it was not treated as a held file.
                    DateTime t0 = DateTime.UtcNow;
                    bool threw = false;
                    try { FefSafeCopy.Copy(Path.Combine(dir, "nope.bin"), dst, 5000, 50, null, null); }
                    catch (FileNotFoundException) { threw = true; }
                    E(threw, "missing source did not raise FileNotFoundException");
                    E((DateTime.UtcNow - t0).TotalMilliseconds < 1000,
                        "a missing source was retried");
                    // Cleanup is best effort, and any failure to delete is swallowed.
                    try { Directory.Delete(dir, true); } catch { }
                }, 0.1f);
        }
    }
}
