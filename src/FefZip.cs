/*
 * Reads entries from a ZIP archive by finding the end-of-central-directory record, listing the
 * central-directory entries and decoding one entry's data from its local header. Central builds
 * the entry list, including Zip64 sizes and offsets. Read picks the first entry whose name ends
 * with a suffix, ignoring case, and ReadEntry copies or inflates it into memory. Extract writes
 * that result to disk, and Names lists all entry names. SubStream limits the Deflate input to the
 * entry's compressed size.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace FairyRace
{
    // Minimal ZIP reader. Reads the central directory, finds the first entry ending with a suffix,
    // inflates it. Stored (method 0) and Deflate (method 8); other methods throw.
    public static class FefZip
    {
        /// <summary>
        /// Comp and Size are the compressed and uncompressed byte counts; Offset points at the
        /// entry's local header.
        /// </summary>
        public class Entry { public string Name; public int Method; public long Comp, Size, Offset; }

        public static bool Extract(string zipPath, string endsWith, string outPath)
        {
            var data = Read(zipPath, endsWith);
            if (data == null) return false;
            Directory.CreateDirectory(Path.GetDirectoryName(outPath));
            // The data goes to a .part file first and replaces outPath only once fully written, so
            // a failed write leaves any existing file in place.
            File.WriteAllBytes(outPath + ".part", data);
            if (File.Exists(outPath)) File.Delete(outPath);
            File.Move(outPath + ".part", outPath);
            return true;
        }

        public static List<string> Names(string zipPath)
        {
            var names = new List<string>();
            using (var fs = File.OpenRead(zipPath)) foreach (var e in Central(fs)) names.Add(e.Name);
            return names;
        }

        public static byte[] Read(string zipPath, string endsWith)
        {
            using (var fs = File.OpenRead(zipPath))
            {
                // Entries are searched in central-directory order, so when several match, the
                // first one listed wins.
                var e = Central(fs).FirstOrDefault(x => x.Name.EndsWith(endsWith, StringComparison.OrdinalIgnoreCase));
                if (e == null) return null;
                return ReadEntry(fs, e);
            }
        }

        static byte[] ReadEntry(Stream fs, Entry e)
        {
            var br = new BinaryReader(fs);
            fs.Position = e.Offset;
            if (br.ReadUInt32() != 0x04034b50u) throw new InvalidDataException("bad local header");
            // The local header's name and extra lengths at offsets 26 and 28 can differ from the
            // central copy. The data start is therefore 30 fixed bytes plus both of these local
            // lengths.
            fs.Position = e.Offset + 26;
            int nameLen = br.ReadUInt16(), extraLen = br.ReadUInt16();
            fs.Position = e.Offset + 30 + nameLen + extraLen;
            // The buffer is sized from the uncompressed size, which equals the byte count of a
            // stored entry.
            var buf = new byte[e.Size];
            if (e.Method == 0) { ReadFull(fs, buf, (int)e.Size); return buf; }
            if (e.Method != 8) throw new InvalidDataException("unsupported zip method " + e.Method);
            // SubStream stops the inflater at the entry's compressed length.
            using (var ss = new SubStream(fs, e.Comp))
            using (var df = new DeflateStream(ss, CompressionMode.Decompress))
            { ReadFull(df, buf, (int)e.Size); return buf; }
        }

        static void ReadFull(Stream s, byte[] buf, int n)
        {
            int got = 0;
            // Throws if the stream ends before n bytes, instead of returning a partly filled
            // buffer.
            while (got < n) { int r = s.Read(buf, got, n - got); if (r <= 0) throw new EndOfStreamException(); got += r; }
        }

        // Central directory parse with Zip64 handling
        public static List<Entry> Central(Stream fs)
        {
            var br = new BinaryReader(fs);
            long len = fs.Length;
            // The end record is 22 bytes plus a comment of up to 65535 bytes, so the last 66000
            // bytes always contain it.
            int scan = (int)Math.Min(len, 66000);
            fs.Position = len - scan;
            byte[] tail = br.ReadBytes(scan);
            int eocd = -1;
            // Scanning backwards from the last position where a 22-byte record fits finds the end
            // signature nearest the file's end.
            for (int i = tail.Length - 22; i >= 0; i--)
                if (tail[i] == 0x50 && tail[i + 1] == 0x4b && tail[i + 2] == 0x05 && tail[i + 3] == 0x06) { eocd = i; break; }
            if (eocd < 0) throw new InvalidDataException("not a zip");
            // The total entry count is at offset 10 of the end record and the central-directory
            // offset at 16.
            long nEntries = BitConverter.ToUInt16(tail, eocd + 10);
            long cdOff = BitConverter.ToUInt32(tail, eocd + 16);
            // Saturated values mean the real ones are stored in the Zip64 records.
            if (cdOff == 0xFFFFFFFFu || nEntries == 0xFFFF)
            {
                // The Zip64 locator sits 20 bytes before the end record and holds, at +8, the
                // position of the Zip64 end record. That record has the entry count at +32 and the
                // directory offset at +48. Without a locator the saturated values are used as
                // read.
                int z64 = eocd - 20;
                if (z64 >= 0 && BitConverter.ToUInt32(tail, z64) == 0x07064b50u)
                {
                    long o = (long)BitConverter.ToUInt64(tail, z64 + 8);
                    fs.Position = o;
                    if (br.ReadUInt32() == 0x06064b50u) { fs.Position = o + 32; nEntries = (long)br.ReadUInt64(); fs.Position = o + 48; cdOff = (long)br.ReadUInt64(); }
                }
            }
            var list = new List<Entry>();
            fs.Position = cdOff;
            for (long i = 0; i < nEntries; i++)
            {
                // A wrong signature ends the loop early and returns the entries parsed so far.
                if (br.ReadUInt32() != 0x02014b50u) break;
                // Skips version made by, version needed and flags to reach the method, then
                // modification time, date and CRC-32 to reach the sizes.
                fs.Position += 6; int method = br.ReadUInt16(); fs.Position += 8;
                long compSize = br.ReadUInt32(), size = br.ReadUInt32(); int nameLen = br.ReadUInt16(), extraLen = br.ReadUInt16(), commentLen = br.ReadUInt16();
                // Skips the disk number and the internal and external attributes to reach the
                // local-header offset.
                fs.Position += 8; long offset = br.ReadUInt32();
                string name = System.Text.Encoding.UTF8.GetString(br.ReadBytes(nameLen));
                long extraEnd = fs.Position + extraLen;
                // Walks the extra fields as id, size and payload. Each field ends at next,
                // whatever its content.
                while (fs.Position + 4 <= extraEnd)
                {
                    ushort id = br.ReadUInt16(); int sz = br.ReadUInt16(); long next = fs.Position + sz;
                    // The Zip64 field holds only the values that are saturated in the fixed
                    // header, in the order uncompressed size, compressed size, offset. Each is
                    // therefore read only if its 32-bit value was 0xFFFFFFFF.
                    if (id == 0x0001)
                    {
                        if (size == 0xFFFFFFFFu) size = (long)br.ReadUInt64();
                        if (compSize == 0xFFFFFFFFu) compSize = (long)br.ReadUInt64();
                        if (offset == 0xFFFFFFFFu) offset = (long)br.ReadUInt64();
                    }
                    fs.Position = next;
                }
                // Jumps past the comment to the next central header.
                fs.Position = extraEnd + commentLen;
                list.Add(new Entry { Name = name, Method = method, Comp = compSize, Size = size, Offset = offset });
            }
            return list;
        }

        /// <summary>
        /// Read-only forward view that gives out at most n bytes of the wrapped stream and then
        /// reports end of data. Seeking and Position are not supported.
        /// </summary>
        class SubStream : Stream
        {
            readonly Stream m_s; long m_left;
            public SubStream(Stream s, long n) { m_s = s; m_left = n; }
            public override int Read(byte[] b, int o, int c) { if (m_left <= 0) return 0; int r = m_s.Read(b, o, (int)Math.Min(c, m_left)); m_left -= r; return r; }
            public override bool CanRead { get { return true; } } public override bool CanSeek { get { return false; } } public override bool CanWrite { get { return false; } }
            public override long Length { get { throw new NotSupportedException(); } } public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
            public override void Flush() { } public override long Seek(long o, SeekOrigin so) { throw new NotSupportedException(); }
            public override void SetLength(long v) { throw new NotSupportedException(); } public override void Write(byte[] b, int o, int c) { throw new NotSupportedException(); }
        }
    }
}
