/*
 * Reads one float32 array out of an NPZ archive: FefZip pulls the .npy entry, the NPY header gives
 * the payload start and the dtype, and the raw bytes are copied into a flat float array.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace FairyRace
{
    // Minimal NPZ/NPY reader for float32 arrays.
    public static class FefNpz
    {
        // Returns the named float32 array, or null if no such entry
        public static float[] Load(string npzPath, string name)
        {
            // The slash form matches only an entry with exactly this base name inside a folder.
            // The bare form then also matches a top-level entry.
            var data = FefZip.Read(npzPath, "/" + name + ".npy") ?? FefZip.Read(npzPath, name + ".npy");
            if (data == null) return null;
            if (data.Length < 10 || data[0] != 0x93) throw new InvalidDataException("not an npy");
            int major = data[6];
            // Byte 6 is the format's major version. Version 1 stores the header length as 16 bits
            // at offset 8. Version 2 and later use 32 bits there, which moves the header start
            // from 10 to 12.
            int hlen = major >= 2 ? BitConverter.ToInt32(data, 8) : BitConverter.ToUInt16(data, 8);
            int off = (major >= 2 ? 12 : 10) + hlen;
            string descr = Encoding.ASCII.GetString(data, major >= 2 ? 12 : 10, hlen);
            if (!descr.Contains("<f4")) throw new InvalidDataException("voice isn't float32: " + descr);
            // Trailing bytes that do not fill a whole float are dropped.
            var floats = new float[(data.Length - off) / 4];
            Buffer.BlockCopy(data, off, floats, 0, floats.Length * 4);
            return floats;
        }

        public static List<string> Names(string npzPath)
        {
            return FefZip.Names(npzPath).Where(n => n.EndsWith(".npy")).Select(n => Path.GetFileNameWithoutExtension(n)).ToList();
        }
    }
}
