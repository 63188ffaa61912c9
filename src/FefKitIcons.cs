using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Finished icon sprites that travel with the kit models in the asset bundles: the manifest
    /// line of an asset names its icon and bundle.
    /// </summary>
    public static class FefKitIcons
    {
        /// <summary>What each item got: "icon (bundle)".</summary>
        public static readonly Dictionary<string, string> Applied = new Dictionary<string, string>();
        static readonly Dictionary<string, Sprite> s_sprites = new Dictionary<string, Sprite>();

        static FefBundles.ManifestLine Line(string asset)
        {
            if (string.IsNullOrEmpty(asset)) return null;
            return FefBundles.Index.Manifest.FirstOrDefault(m => m.Name == asset && !string.IsNullOrEmpty(m.Icon));
        }

        /// <summary>The kit's icon for an asset, or null.</summary>
        public static Sprite Get(string asset)
        {
            if (asset != null && s_sprites.TryGetValue(asset, out Sprite s) && s != null) return s;
            FefBundles.ManifestLine line = Line(asset);
            if (line == null) return null;
            s = FefBundles.Find<Sprite>(line.Icon, line.Bundle);
            if (s == null)
            {
                Texture2D t = FefBundles.Find<Texture2D>(line.Icon, line.Bundle);
                if (t != null) s = Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f));
            }
            if (s != null) s_sprites[asset] = s;
            return s;
        }

        /// <summary>
        /// Gives the item the kit's icon: at index (or as its only icon for -1). male picks the
        /// asset's "_M" icon where the kit has one. False when the kit has no icon for it.
        /// </summary>
        public static bool TryApply(ItemDrop drop, string asset, int index, bool male)
        {
            if (drop == null) return false;
            Sprite s = (male ? Get(asset + "_M") : null) ?? Get(asset);
            if (s == null) return false;
            ItemDrop.ItemData.SharedData sh = drop.m_itemData.m_shared;
            if (index < 0 || sh.m_icons == null || index >= sh.m_icons.Length) sh.m_icons = new Sprite[] { s };
            else sh.m_icons[index] = s;
            FefBundles.ManifestLine line = Line(asset);
            Applied[asset] = (line != null ? line.Icon + " (" + line.Bundle + ")" : s.name);
            return true;
        }
    }
}
