/*
 * Builds a lookup from icon names to manifest resources of this assembly that end in
 * ".rgba.deflate" and contain one of six icon prefixes. It then inflates a requested icon into a
 * 128x128 RGBA32 texture the first time that icon is asked for. Has, Count and GetTexture each
 * trigger the one-time Index scan before reading the lookup. GetTexture caches every outcome,
 * including null for a missing or malformed icon, so each name is decoded at most once. GetSprite
 * wraps the cached texture in a centered sprite and caches that result as well.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Loads the DnD icons embedded in this assembly as manifest resources. Each icon is a raw
    /// Size x Size RGBA32 deflate blob, decoded into a bilinear-filtered texture without mipmaps.
    /// Callers get a Sprite (UI) or Texture2D (RawImage/StatusEffect); both are cached per name.
    /// </summary>
    public static class FairyEmbeddedIcons
    {
        /// <summary>
        /// Decoded payloads must be exactly Size*Size*4 bytes, which is 128*128*4 = 65536.
        /// </summary>
        private const int Size = 128;      // embedded frames are Size x Size RGBA

        /// <summary>
        /// Stays null until Index runs, and being non-null is the only "already indexed" flag.
        /// </summary>
        private static Dictionary<string, string> s_resourceByIcon;   // icon name -> resource name
        /// <summary>
        /// Holds null for names that failed or were not found, so later calls return null without
        /// retrying the decode.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> s_tex = new Dictionary<string, Texture2D>();
        private static readonly Dictionary<string, Sprite> s_sprite = new Dictionary<string, Sprite>();

        private static void Index()
        {
            // After the first call the assembly is never rescanned, so resources are read once per
            // process.
            if (s_resourceByIcon != null) return;
            s_resourceByIcon = new Dictionary<string, string>();
            const string rgba = ".rgba.deflate";
            foreach (string resource in Assembly.GetExecutingAssembly().GetManifestResourceNames())
            {
                if (!resource.EndsWith(rgba)) continue;
                // Prefixes are tried in this fixed order and the first one found wins. LastIndexOf
                // takes the prefix's last occurrence, so a resource named
                // "FairyRace.Icons.icon_spell_fireball.rgba.deflate" gives the key
                // "icon_spell_fireball". A resource with none of the six prefixes is skipped.
                int i = resource.LastIndexOf("icon_spell_", StringComparison.Ordinal);
                if (i < 0) i = resource.LastIndexOf("icon_item_", StringComparison.Ordinal);
                if (i < 0) i = resource.LastIndexOf("icon_mon_", StringComparison.Ordinal);
                if (i < 0) i = resource.LastIndexOf("icon_cond_", StringComparison.Ordinal);
                if (i < 0) i = resource.LastIndexOf("icon_feat_", StringComparison.Ordinal);
                if (i < 0) i = resource.LastIndexOf("icon_abil_", StringComparison.Ordinal);
                if (i >= 0)
                    s_resourceByIcon[resource.Substring(i, resource.Length - i - rgba.Length)] = resource;
            }
        }

        public static bool Has(string iconName)
        {
            if (string.IsNullOrEmpty(iconName)) return false;
            Index();
            return s_resourceByIcon.ContainsKey(iconName);
        }

        public static int Count
        {
            get
            {
                Index();
                return s_resourceByIcon.Count;
            }
        }

        public static Texture2D GetTexture(string iconName)
        {
            if (string.IsNullOrEmpty(iconName)) return null;
            // The cache is checked before Index, so a cached null is returned as well.
            if (s_tex.TryGetValue(iconName, out Texture2D cached)) return cached;

            Index();
            Texture2D tex = null;
            if (s_resourceByIcon.TryGetValue(iconName, out string resource))
            {
                try
                {
                    using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
                    using (var buffer = new MemoryStream())
                    {
                        // The inner using disposes the DeflateStream as soon as the copy finishes,
                        // so the buffer holds the full inflated payload before ToArray. A null
                        // resource stream or corrupt data throws here and is caught below.
                        using (var deflate = new DeflateStream(stream, CompressionMode.Decompress))
                            deflate.CopyTo(buffer);
                        byte[] data = buffer.ToArray();
                        const int expectedBytes = Size * Size * 4;
                        // A size mismatch is rejected before LoadRawTextureData, because that call
                        // needs a buffer matching the texture's dimensions and format.
                        if (data.Length == expectedBytes)
                        {
                            tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
                            tex.name = iconName;
                            tex.LoadRawTextureData(data);
                            tex.filterMode = FilterMode.Bilinear;
                            // Uploads to the GPU without generating mipmaps, matching the
                            // mipmap-less texture created above, and leaves the texture readable.
                            tex.Apply(false, false);
                        }
                        else
                        {
                            Jotunn.Logger.LogWarning($"FairyEmbeddedIcons: {iconName} has {data.Length} bytes, expected {expectedBytes}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Jotunn.Logger.LogWarning($"FairyEmbeddedIcons: {iconName}: {ex.Message}");
                }
            }
            // Stored even when tex is null, so missing or failed icons are not retried.
            s_tex[iconName] = tex;
            return tex;
        }

        public static Sprite GetSprite(string iconName)
        {
            if (string.IsNullOrEmpty(iconName)) return null;
            if (s_sprite.TryGetValue(iconName, out Sprite sprite)) return sprite;

            Texture2D tex = GetTexture(iconName);
            // The rect covers the whole 128x128 frame, with the pivot at the center and 100 pixels
            // per world unit.
            sprite = tex != null ? Sprite.Create(tex, new Rect(0f, 0f, Size, Size), new Vector2(0.5f, 0.5f), 100f) : null;
            s_sprite[iconName] = sprite;
            return sprite;
        }
    }
}
