/*
 * Streams a gzip-compressed tar archive one header at a time and writes the first regular-file
 * entry whose path ends with the suffix to outPath. Each 512-byte header is decoded for its name,
 * prefix, octal size and type. A GNU longname record carries the name of the header that follows
 * it. Every other entry is skipped by its padded size. Fill and Skip do the exact-length reads and
 * the discards.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace FairyRace
{
    // Streaming tar.gz reader: find one entry by name suffix and write it out. UStar with GNU longname (type L).
    public static class FefTgz
    {
        public static bool Extract(string tgzPath, string endsWith, string outPath)
        {
            using (var fs = File.OpenRead(tgzPath))
            using (var gz = new GZipStream(fs, CompressionMode.Decompress))
            {
                var hdr = new byte[512];
                string pendingName = null;
                while (Fill(gz, hdr, 512))
                {
                    // An all-zero block marks the end of the archive, so the search stops with
                    // false.
                    if (hdr.All(b => b == 0)) return false;
                    string name = pendingName ?? Encoding.ASCII.GetString(hdr, 0, 100).TrimEnd('\0');
                    pendingName = null;
                    string pre = Encoding.ASCII.GetString(hdr, 345, 155).TrimEnd('\0');
                    if (pre.Length > 0) name = pre + "/" + name;
                    long size = Convert.ToInt64(Encoding.ASCII.GetString(hdr, 124, 12).Trim('\0', ' '), 8);
                    char type = (char)hdr[156];
                    // Payloads take whole 512-byte blocks, so a size of 1000 rounds up to 1024.
                    long pad = (size + 511) / 512 * 512;
                    if (type == 'L') // GNU longname: payload is the next entry's name
                    {
                        var nm = new byte[pad]; Fill(gz, nm, (int)pad);
                        // Only the first size bytes are the name; the rest of the block is
                        // padding.
                        pendingName = Encoding.ASCII.GetString(nm, 0, (int)size).TrimEnd('\0');
                    }
                    else if ((type == '0' || type == 0) && name.EndsWith(endsWith, StringComparison.Ordinal))
                    {
                        var data = new byte[size];
                        Fill(gz, data, (int)size);
                        Directory.CreateDirectory(Path.GetDirectoryName(outPath));
                        File.WriteAllBytes(outPath, data);
                        return true;
                    }
                    else Skip(gz, pad);
                }
                return false;
            }
        }

        static bool Fill(Stream s, byte[] b, int n)
        {
            int got = 0;
            // Returns false if the stream ends before n bytes have arrived.
            while (got < n) { int r = s.Read(b, got, n - got); if (r <= 0) return false; got += r; }
            return true;
        }

        static void Skip(Stream s, long n)
        {
            var buf = new byte[1 << 16];
            while (n > 0) { int r = s.Read(buf, 0, (int)Math.Min(buf.Length, n)); if (r <= 0) return; n -= r; }
        }
    }
}
