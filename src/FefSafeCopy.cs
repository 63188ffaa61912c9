using System;
using System.IO;
using System.Text;
using System.Threading;

namespace FairyRace
{
    /// <summary>
    /// File.Copy that waits out a holder: while another process (or a memory-mapped view) holds the
    /// destination, the copy is retried until a time bound, and it never overlaps a build of the
    /// folder it writes into (the build script's named mutex).
    /// </summary>
    public static class FefSafeCopy
    {
        private const int SharingViolation = 32;
        private const int LockViolation = 33;
        private const int UserMappedFile = 1224;
        /// <summary>Off Windows the runtime reports a held file with the bare errno EWOULDBLOCK.</summary>
        private const int WouldBlock = 11;

        /// <summary>True for the errors a holder causes: sharing or lock violation, or a mapped section.</summary>
        public static bool IsHeld(IOException e)
        {
            if (e == null || e is FileNotFoundException || e is DirectoryNotFoundException)
            {
                return false;
            }
            int code = e.HResult & 0xFFFF;
            return code == SharingViolation || code == LockViolation || code == UserMappedFile || e.HResult == WouldBlock;
        }

        /// <summary>
        /// The session-local mutex a build of this folder holds: the folder's full path (as a hash)
        /// and its name, lower case.
        /// </summary>
        public static string BuildMutexName(string folder)
        {
            string full = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string leaf = Path.GetFileName(full).ToLowerInvariant();
            uint h = 2166136261;
            foreach (byte b in Encoding.UTF8.GetBytes(full.ToLowerInvariant()))
            {
                h = (h ^ b) * 16777619;
            }
            return "Local\\fef-build-" + h.ToString("x8") + "_" + leaf;
        }

        /// <summary>
        /// Copy src over dst, retrying every stepMs while the destination is held, for at most
        /// timeoutMs. With buildFolder given, the folder's build mutex is taken for the copy. Returns
        /// the attempts made; the last holder error is thrown once the bound runs out, and any other
        /// error at once.
        /// </summary>
        public static int Copy(string src, string dst, int timeoutMs, int stepMs, string buildFolder, Action<string> log)
        {
            Mutex build = null;
            bool owned = false;
            DateTime until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            try
            {
                if (!string.IsNullOrEmpty(buildFolder))
                {
                    build = new Mutex(false, BuildMutexName(buildFolder));
                    try { owned = build.WaitOne(Math.Max(0, timeoutMs)); }
                    catch (AbandonedMutexException) { owned = true; }
                    if (!owned)
                    {
                        throw new IOException("fef copy: the build of " + buildFolder + " did not finish within " + timeoutMs + " ms");
                    }
                }
                int attempts = 0;
                while (true)
                {
                    attempts++;
                    try
                    {
                        File.Copy(src, dst, true);
                        return attempts;
                    }
                    catch (IOException e) when (IsHeld(e))
                    {
                        if (attempts == 1)
                        {
                            log?.Invoke("fef copy: " + dst + " is in use, waiting up to " + timeoutMs + " ms (holders: " + Holders(dst) + ")");
                        }
                        if (DateTime.UtcNow >= until)
                        {
                            throw;
                        }
                        Thread.Sleep(Math.Max(1, stepMs));
                    }
                }
            }
            finally
            {
                if (owned)
                {
                    build.ReleaseMutex();
                }
                build?.Dispose();
            }
        }

        /// <summary>Who holds the file, as far as a plain copy can tell.</summary>
        private static string Holders(string path)
        {
            return "another process or a mapped view of " + Path.GetFileName(path);
        }
    }
}
