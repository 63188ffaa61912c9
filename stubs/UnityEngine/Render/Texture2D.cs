// Stand-in for UnityEngine, written for this plug-in: Texture2D.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    /// <summary>Holds its pixels (rows bottom-up); PNG and JPG encode and decode for real.</summary>
    public class Texture2D : Texture
    {
        private TextureFormat m_format;
        private bool m_mipChain;
        private bool m_linear;
        private bool m_readable = true;
        private static Texture2D s_white;
        private static Texture2D s_black;
        private static Texture2D s_gray;

        public Texture2D(int width, int height)
            : this(width, height, TextureFormat.RGBA32, true, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
            : this(width, height, textureFormat, mipChain, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            m_width = width;
            m_height = height;
            m_format = textureFormat;
            m_mipChain = mipChain;
            m_linear = linear;
            m_pixels = new Color[width * height];
        }

        /// <summary>Mipmap streaming is off; every level is loaded.</summary>
        public bool streamingMipmaps
        {
            get { return false; }
        }

        public int loadedMipmapLevel
        {
            get { return 0; }
        }

        public TextureFormat format
        {
            get { return m_format; }
        }

        public override bool isReadable
        {
            get { return m_readable; }
        }

        public override int mipmapCount
        {
            get { return m_mipChain ? MipCount(m_width, m_height) : 1; }
        }

        public override GraphicsFormat graphicsFormat
        {
            get
            {
                switch (m_format)
                {
                    case TextureFormat.RGBAHalf: return GraphicsFormat.R16G16B16A16_SFloat;
                    case TextureFormat.RGB24: return m_linear ? GraphicsFormat.R8G8B8_UNorm : GraphicsFormat.R8G8B8_SRGB;
                    default: return m_linear ? GraphicsFormat.R8G8B8A8_UNorm : GraphicsFormat.R8G8B8A8_SRGB;
                }
            }
        }

        public static Texture2D whiteTexture
        {
            get { return s_white ?? (s_white = Filled("UnityWhite", new Color(1f, 1f, 1f, 1f))); }
        }

        public static Texture2D blackTexture
        {
            get { return s_black ?? (s_black = Filled("UnityBlack", new Color(0f, 0f, 0f, 0f))); }
        }

        public static Texture2D grayTexture
        {
            get { return s_gray ?? (s_gray = Filled("UnityGrey", new Color(0.5f, 0.5f, 0.5f, 0.5f))); }
        }

        private static Texture2D Filled(string name, Color c)
        {
            Texture2D t = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            t.name = name;
            for (int i = 0; i < t.m_pixels.Length; i++) t.m_pixels[i] = c;
            return t;
        }

        internal override Color[] ReadablePixels()
        {
            return m_pixels;
        }

        private void CheckReadable()
        {
            if (!m_readable)
            {
                throw new InvalidOperationException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts. You can make the texture readable in the Texture Import Settings.");
            }
        }

        /// <summary>8-bit formats keep only what 8 bits per channel hold.</summary>
        private Color Store(Color c)
        {
            if (m_format == TextureFormat.RGBAHalf) return c;
            Color q = (Color32)c;
            if (m_format == TextureFormat.RGB24) q.a = 1f;
            return q;
        }

        public Color GetPixel(int x, int y)
        {
            CheckReadable();
            bool rep = wrapMode == TextureWrapMode.Repeat;
            return m_pixels[Wrap(y, m_height, rep) * m_width + Wrap(x, m_width, rep)];
        }

        public Color GetPixelBilinear(float u, float v)
        {
            CheckReadable();
            return Sample(m_pixels, m_width, m_height, u, v, wrapMode == TextureWrapMode.Repeat);
        }

        public Color[] GetPixels()
        {
            CheckReadable();
            return (Color[])m_pixels.Clone();
        }

        public Color32[] GetPixels32()
        {
            CheckReadable();
            Color32[] r = new Color32[m_pixels.Length];
            for (int i = 0; i < r.Length; i++) r[i] = m_pixels[i];
            return r;
        }

        public void SetPixel(int x, int y, Color color)
        {
            CheckReadable();
            if (x < 0 || y < 0 || x >= m_width || y >= m_height) return;
            m_pixels[y * m_width + x] = Store(color);
        }

        public void SetPixels(Color[] colors)
        {
            SetPixels(0, 0, m_width, m_height, colors);
        }

        private void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            CheckReadable();
            if (colors == null || colors.Length < blockWidth * blockHeight)
            {
                throw new ArgumentException("Array size must be at least width*height");
            }
            for (int j = 0; j < blockHeight; j++)
            {
                for (int i = 0; i < blockWidth; i++)
                {
                    m_pixels[(y + j) * m_width + x + i] = Store(colors[j * blockWidth + i]);
                }
            }
        }

        public void SetPixels32(Color32[] colors)
        {
            SetPixels32(0, 0, m_width, m_height, colors);
        }

        private void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors)
        {
            CheckReadable();
            if (colors == null || colors.Length < blockWidth * blockHeight)
            {
                throw new ArgumentException("Array size must be at least width*height");
            }
            for (int j = 0; j < blockHeight; j++)
            {
                for (int i = 0; i < blockWidth; i++)
                {
                    m_pixels[(y + j) * m_width + x + i] = Store(colors[j * blockWidth + i]);
                }
            }
        }

        public void Apply()
        {
            Apply(true, false);
        }

        public void Apply(bool updateMipmaps)
        {
            Apply(updateMipmaps, false);
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            // Only the readable flag changes here; Unity also uploads the pixels to the GPU and,
            // with updateMipmaps, rebuilds the mip levels.
            if (makeNoLongerReadable) m_readable = false;
        }

        /// <summary>
        /// Empty here: format and pixels stay as they are, while Unity compresses the texture.
        /// </summary>
        public void Compress(bool highQuality)
        {
        }

        /// <summary>Copies from the active render texture (bottom-left origin) into this texture at destX, destY.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            ReadPixels(source, destX, destY, true);
        }

        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            CheckReadable();
            RenderTexture rt = RenderTexture.active;
            // With no active render texture nothing is copied here, while Unity reads from the
            // screen.
            if (rt == null) return;
            Color[] src = rt.ReadablePixels();
            int sx = (int)source.x;
            int sy = (int)source.y;
            int w = (int)source.width;
            int h = (int)source.height;
            for (int j = 0; j < h; j++)
            {
                for (int i = 0; i < w; i++)
                {
                    int x = sx + i, y = sy + j, dx = destX + i, dy = destY + j;
                    if (x < 0 || y < 0 || x >= rt.width || y >= rt.height) continue;
                    if (dx < 0 || dy < 0 || dx >= m_width || dy >= m_height) continue;
                    m_pixels[dy * m_width + dx] = Store(src[y * rt.width + x]);
                }
            }
        }

        public byte[] GetRawTextureData()
        {
            CheckReadable();
            // Only the top mip level is written, even with a mip chain, while Unity's raw data
            // holds every level; LoadRawTextureData likewise wants just that level.
            return EncodeRaw(m_pixels, m_format);
        }

        public void LoadRawTextureData(byte[] data)
        {
            int bpp = BytesPerPixel(m_format);
            if (data == null || data.Length < m_pixels.Length * bpp)
            {
                throw new ArgumentException("LoadRawTextureData: not enough data provided (will result in overread).");
            }
            DecodeRaw(data, 0, m_format, m_pixels);
        }

        public void SetPixelData<T>(T[] data, int mipLevel, int sourceDataStartIndex = 0) where T : struct
        {
            // Data for any other mip level is dropped here, while Unity writes it into that level.
            if (mipLevel != 0) return;
            byte[] bytes = MemoryMarshal.AsBytes(new ReadOnlySpan<T>(data)).ToArray();
            int start = sourceDataStartIndex * Marshal.SizeOf<T>();
            if (bytes.Length - start < m_pixels.Length * BytesPerPixel(m_format))
            {
                throw new ArgumentException("SetPixelData: not enough data provided.");
            }
            DecodeRaw(bytes, start, m_format, m_pixels);
        }

        public byte[] EncodeToPNG()
        {
            bool alpha = m_format != TextureFormat.RGB24;
            byte[] rows = TopDown(alpha);
            using (MemoryStream ms = new MemoryStream())
            {
                new StbImageWriteSharp.ImageWriter().WritePng(rows, m_width, m_height, alpha ? StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha : StbImageWriteSharp.ColorComponents.RedGreenBlue, ms);
                return ms.ToArray();
            }
        }

        public byte[] EncodeToJPG(int quality)
        {
            byte[] rows = TopDown(false);
            using (MemoryStream ms = new MemoryStream())
            {
                new StbImageWriteSharp.ImageWriter().WriteJpg(rows, m_width, m_height, StbImageWriteSharp.ColorComponents.RedGreenBlue, ms, Math.Max(1, Math.Min(100, quality)));
                return ms.ToArray();
            }
        }

        /// <summary>Decodes a PNG or JPG into this texture, which takes the image's size (RGBA32, or RGB24 without alpha).</summary>
        public bool LoadImage(byte[] data)
        {
            if (data == null || data.Length == 0) return false;
            StbImageSharp.ImageResult img;
            try
            {
                img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            bool alpha = img.SourceComp == StbImageSharp.ColorComponents.RedGreenBlueAlpha || img.SourceComp == StbImageSharp.ColorComponents.GreyAlpha;
            m_width = img.Width;
            m_height = img.Height;
            m_format = alpha ? TextureFormat.RGBA32 : TextureFormat.RGB24;
            m_pixels = new Color[m_width * m_height];
            for (int y = 0; y < m_height; y++)
            {
                int row = (m_height - 1 - y) * m_width * 4;
                for (int x = 0; x < m_width; x++)
                {
                    int o = row + x * 4;
                    m_pixels[y * m_width + x] = new Color32(img.Data[o], img.Data[o + 1], img.Data[o + 2], alpha ? img.Data[o + 3] : (byte)255);
                }
            }
            m_readable = true;
            return true;
        }

        /// <summary>8-bit rows, top row first, as the image codecs want them.</summary>
        private byte[] TopDown(bool alpha)
        {
            CheckReadable();
            int n = alpha ? 4 : 3;
            byte[] r = new byte[m_width * m_height * n];
            for (int y = 0; y < m_height; y++)
            {
                int row = (m_height - 1 - y) * m_width * n;
                for (int x = 0; x < m_width; x++)
                {
                    Color32 c = m_pixels[y * m_width + x];
                    int o = row + x * n;
                    r[o] = c.r;
                    r[o + 1] = c.g;
                    r[o + 2] = c.b;
                    if (alpha) r[o + 3] = c.a;
                }
            }
            return r;
        }

        internal static int BytesPerPixel(TextureFormat f)
        {
            switch (f)
            {
                case TextureFormat.RGB24: return 3;
                case TextureFormat.RGBAHalf: return 8;
                // Every other format counts as four bytes in R, G, B, A order here, so formats
                // such as BGRA32 or single-channel ones get a layout Unity does not give them.
                default: return 4;
            }
        }

        /// <summary>Pixels as the raw bytes of a format.</summary>
        internal static byte[] EncodeRaw(Color[] px, TextureFormat f)
        {
            int bpp = BytesPerPixel(f);
            byte[] r = new byte[px.Length * bpp];
            for (int i = 0; i < px.Length; i++)
            {
                int o = i * bpp;
                if (f == TextureFormat.RGBAHalf)
                {
                    BitConverter.TryWriteBytes(new Span<byte>(r, o, 2), (Half)px[i].r);
                    BitConverter.TryWriteBytes(new Span<byte>(r, o + 2, 2), (Half)px[i].g);
                    BitConverter.TryWriteBytes(new Span<byte>(r, o + 4, 2), (Half)px[i].b);
                    BitConverter.TryWriteBytes(new Span<byte>(r, o + 6, 2), (Half)px[i].a);
                    continue;
                }
                Color32 c = px[i];
                if (f == TextureFormat.ARGB32)
                {
                    r[o] = c.a; r[o + 1] = c.r; r[o + 2] = c.g; r[o + 3] = c.b;
                }
                else
                {
                    r[o] = c.r; r[o + 1] = c.g; r[o + 2] = c.b;
                    if (bpp == 4) r[o + 3] = c.a;
                }
            }
            return r;
        }

        internal static void DecodeRaw(byte[] data, int start, TextureFormat f, Color[] px)
        {
            int bpp = BytesPerPixel(f);
            for (int i = 0; i < px.Length; i++)
            {
                int o = start + i * bpp;
                if (f == TextureFormat.RGBAHalf)
                {
                    px[i] = new Color((float)BitConverter.ToHalf(data, o), (float)BitConverter.ToHalf(data, o + 2), (float)BitConverter.ToHalf(data, o + 4), (float)BitConverter.ToHalf(data, o + 6));
                }
                else if (f == TextureFormat.ARGB32)
                {
                    px[i] = new Color32(data[o + 1], data[o + 2], data[o + 3], data[o]);
                }
                else
                {
                    px[i] = new Color32(data[o], data[o + 1], data[o + 2], bpp == 4 ? data[o + 3] : (byte)255);
                }
            }
        }
    }
}
