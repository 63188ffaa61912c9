/*
 * Converts WAV bytes to mono float samples and back. Read walks the RIFF chunks, takes its
 * settings from the fmt chunk and decodes the first data chunk; Write always emits 16-bit mono PCM
 * behind a 44-byte header.
 */
using System;
using System.IO;
using System.Text;

namespace FairyRace
{
    // Minimal WAV <-> float[]; multichannel input is averaged down to mono.
    public static class FefWav
    {
        public static float[] Read(byte[] wav, out int rate)
        {
            // This rate, along with PCM, mono and 16-bit defaults, applies when no fmt chunk comes
            // before the data chunk. Non-RIFF input, or input under 44 bytes, gives null.
            rate = 22050;
            if (wav == null || wav.Length < 44 || Encoding.ASCII.GetString(wav, 0, 4) != "RIFF") return null;
            int p = 12;
            int fmt = 1, ch = 1, bits = 16;
            while (p + 8 <= wav.Length)
            {
                string id = Encoding.ASCII.GetString(wav, p, 4);
                int len = BitConverter.ToInt32(wav, p + 4);
                int body = p + 8;
                if (id == "fmt ")
                {
                    fmt = BitConverter.ToUInt16(wav, body);
                    ch = BitConverter.ToUInt16(wav, body + 2);
                    rate = BitConverter.ToInt32(wav, body + 4);
                    bits = BitConverter.ToUInt16(wav, body + 14);
                    if (fmt == 0xFFFE && len >= 26) fmt = BitConverter.ToUInt16(wav, body + 24); // WAVE_FORMAT_EXTENSIBLE sub-format
                }
                else if (id == "data")
                {
                    // A negative or overrunning length is clamped to the bytes actually present.
                    if (len < 0 || body + len > wav.Length) len = wav.Length - body;
                    int bytes = bits / 8;
                    int frames = len / (bytes * ch);
                    var o = new float[frames];
                    for (int i = 0; i < frames; i++)
                    {
                        float s = 0;
                        for (int c = 0; c < ch; c++)
                        {
                            int q = body + (i * ch + c) * bytes;
                            float v;
                            if (fmt == 3 && bits == 32)      v = BitConverter.ToSingle(wav, q);
                            else if (bits == 16)             v = BitConverter.ToInt16(wav, q) / 32768f;
                            else if (bits == 8)              v = (wav[q] - 128) / 128f;
                            else if (bits == 24)             v = ((wav[q] | wav[q + 1] << 8 | (sbyte)wav[q + 2] << 16) / 8388608f);
                            else                             v = BitConverter.ToInt32(wav, q) / 2147483648f;
                            s += v;
                        }
                        // Channels are averaged: 16-bit stereo samples of 16384 and 0 give (0.5 +
                        // 0) / 2 = 0.25.
                        o[i] = s / ch;
                    }
                    return o;
                }
                // Chunks are word-aligned, so an odd length skips one pad byte.
                p = body + len + (len & 1);
            }
            return null;
        }

        public static byte[] Write(float[] s, int rate)
        {
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms))
            {
                int data = s.Length * 2;
                w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + data);
                w.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); w.Write(16);
                w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
                w.Write(Encoding.ASCII.GetBytes("data")); w.Write(data);
                // Samples are scaled by 32767 and clamped, and the cast then truncates toward
                // zero: 0.5 becomes 16383 and 1.5 becomes 32767.
                foreach (float v in s) w.Write((short)Math.Max(-32768f, Math.Min(32767f, v * 32767f)));
                w.Flush();
                return ms.ToArray();
            }
        }
    }
}
