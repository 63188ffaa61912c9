/*
 * Defines the Goodberries consumable: a clone of the vanilla Raspberry prefab with its food values
 * zeroed and a consume effect that heals when applied. In the world it shows as three tinted
 * berries, and in the inventory it uses an icon decoded from an embedded resource.
 * RegisterGoodberryItem clones, edits stats, builds the visual, registers with Jotunn and adds
 * localization in that order, returning early if the prefab already exists. The icon is loaded
 * lazily and cached in static fields shared by the item and its heal effect. A Harmony prefix on
 * ObjectDB.Awake puts the prefab into ObjectDB's item list, which GrantGoodberries relies on to
 * add berries by prefab name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Empty StatusEffect subclass with no overrides, so it behaves exactly like the base
    /// StatusEffect.
    /// </summary>
    public class SE_FairySpellBuff : StatusEffect
    {
    }

    public static class FairyItemHelpers
    {
        /// <summary>
        /// Does nothing for a null player or inventory. The item is added by prefab name at quality
        /// 1, so it only works once ObjectDB knows "FairyGoodberry". Any result AddItem returns is
        /// discarded.
        /// </summary>
        public static void GrantGoodberries(Player player, int count)
        {
            if (player == null)
            {
                return;
            }

            Inventory inventory = player.GetInventory();
            if (inventory == null)
            {
                return;
            }

            inventory.AddItem(FairyGoodberryItem.PrefabName, count, 1, 0, 0L, "", false, false);
        }
    }

    /// <summary>
    /// Goodberries: a clone of the vanilla Raspberry, shown as three tinted
    /// berries. Eating one heals instantly instead of filling a food slot,
    /// with a short cooldown status effect before the next one helps again.
    /// The icon is an embedded, deflate-compressed raw RGBA32 image.
    /// </summary>
    public static class FairyGoodberryItem
    {
        public const string PrefabName = "FairyGoodberry";
        private const string VanillaBaseName = "Raspberry";
        /// <summary>
        /// Internal so SE_GoodberryHeal can read it; each berry eaten restores 20 health.
        /// </summary>
        internal const float GoodberryHealAmount = 20f;
        private const float GoodberryCooldownSeconds = 10f;
        private const int GoodberryMaxStack = 10;
        /// <summary>
        /// Must match the embedded file. 256 × 256 pixels × 4 bytes per RGBA32 pixel gives 262,144
        /// bytes, the exact length LoadEmbeddedIconTexture requires after decompression.
        /// </summary>
        private const int IconWidth = 256;
        private const int IconHeight = 256;

        /// <summary>
        /// Offsets added to the original berry's local position. Entry 0 is never read, because the
        /// original keeps its own position and the loop in BuildTriBerryVisual starts at index 1.
        /// This array must be at least as long as BerryColors.
        /// </summary>
        private static readonly Vector3[] BerryOffsets =
        {
            new Vector3(0f, 0f, 0f),
            new Vector3(0.05f, 0.02f, 0.03f),
            new Vector3(-0.04f, 0.03f, -0.02f),
        };

        /// <summary>
        /// Index 0 tints the original berry, and indices 1 and 2 tint the added copies. The array
        /// length sets the cluster size, so three colors give two new berries.
        /// </summary>
        private static readonly Color[] BerryColors =
        {
            new Color(0.85f, 0.12f, 0.28f),
            new Color(0.1f, 0.28f, 0.75f),
            new Color(0.85f, 0.68f, 0.05f),
        };

        /// <summary>
        /// Cache for GetIcon. The flag is set before loading, so a failed load is attempted only
        /// once, and every later call returns null without retrying.
        /// </summary>
        private static Sprite s_icon;
        private static bool s_iconLoadAttempted;

        public static void RegisterGoodberryItem()
        {
            // Returns early if the prefab is already registered, so a second call neither clones
            // again nor adds another copy.
            if (PrefabManager.Instance.GetPrefab(PrefabName) != null)
            {
                return;
            }

            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName, VanillaBaseName);
            if (prefab == null)
            {
                Jotunn.Logger.LogWarning("FairyRegistration: couldn't clone \"Raspberry\" - is that still the right vanilla prefab name in this build? FairyGoodberry will not be registered.");
                return;
            }

            ItemDrop itemDrop = prefab.GetComponent<ItemDrop>();
            // A clone without item data is still registered below, keeping Raspberry's name and
            // stats, and still gets the three-berry visual.
            if (itemDrop == null || itemDrop.m_itemData == null || itemDrop.m_itemData.m_shared == null)
            {
                Jotunn.Logger.LogWarning("FairyRegistration: cloned \"Raspberry\" has no ItemDrop/m_itemData/m_shared - FairyGoodberry will be registered but won't have real name/food stats.");
            }
            else
            {
                ItemDrop.ItemData.SharedData shared = itemDrop.m_itemData.m_shared;
                shared.m_name = "$fairy_item_goodberry_name";
                shared.m_description = "$fairy_item_goodberry_desc";
                shared.m_maxStackSize = GoodberryMaxStack;
                // All four food values are zeroed, so the healing comes solely from
                // m_consumeStatusEffect, which is set next.
                shared.m_food = 0f;
                shared.m_foodStamina = 0f;
                shared.m_foodEitr = 0f;
                shared.m_foodBurnTime = 0f;
                shared.m_consumeStatusEffect = BuildGoodberryHealStatusEffect();

                // Without a loaded icon, the shared data keeps the icon array inherited from
                // Raspberry.
                Sprite icon = GetIcon();
                if (icon != null)
                {
                    shared.m_icons = new[] { icon };
                }
            }

            BuildTriBerryVisual(prefab);
            prefab.SetActive(true);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, false));
            RegisterGoodberryLocalization();
            Jotunn.Logger.LogInfo("FairyRegistration: \"FairyGoodberry\" prefab registered (cloned from \"Raspberry\").");
        }

        /// <summary>
        /// The heal happens in SE_GoodberryHeal.Setup when the effect is applied; m_ttl only sets
        /// how long the effect remains afterward. It reuses GetIcon, so it shares the cached sprite
        /// and may receive null.
        /// </summary>
        private static SE_GoodberryHeal BuildGoodberryHealStatusEffect()
        {
            SE_GoodberryHeal effect = ScriptableObject.CreateInstance<SE_GoodberryHeal>();
            effect.name = "SE_GoodberryHeal";
            effect.m_name = "$fairy_item_goodberry_name";
            effect.m_tooltip = "$fairy_se_goodberry_tooltip";
            effect.m_icon = GetIcon();
            effect.m_ttl = GoodberryCooldownSeconds;
            return effect;
        }

        private static void BuildTriBerryVisual(GameObject root)
        {
            // Passing true includes inactive children. Only the first renderer found becomes the
            // template, and any other renderers are left untinted.
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            if (renderers.Length == 0)
            {
                Jotunn.Logger.LogWarning("FairyRegistration: cloned \"Raspberry\" has no Renderer to build the three-berry cluster from - FairyGoodberry will keep the plain single-berry look.");
                return;
            }

            Renderer original = renderers[0];
            TintRenderer(original, BerryColors[0]);

            // Copies need a plain mesh to share. Without one, the original is already tinted and
            // stays as the only berry.
            MeshFilter meshFilter = original.GetComponent<MeshFilter>();
            if (meshFilter == null || meshFilter.sharedMesh == null)
            {
                Jotunn.Logger.LogWarning("FairyRegistration: \"Raspberry\"'s renderer has no MeshFilter/sharedMesh (e.g. a SkinnedMeshRenderer instead of a plain mesh) - can't build the three-berry cluster, keeping just the single (now tinted) original berry.");
                return;
            }

            for (int i = 1; i < BerryColors.Length; i++)
            {
                // For i = 1, the copy is named "FairyGoodberry_Berry2", placed at the original's
                // local position plus (0.05, 0.02, 0.03), and tinted blue. It is parented to the
                // original's parent with worldPositionStays false, so these local values share the
                // original's frame.
                GameObject berry = new GameObject($"{PrefabName}_Berry{i + 1}");
                berry.transform.SetParent(original.transform.parent, false);
                berry.transform.localPosition = original.transform.localPosition + BerryOffsets[i];
                berry.transform.localRotation = original.transform.localRotation;
                berry.transform.localScale = original.transform.localScale;
                // Mesh and materials are shared references. The per-berry colors come from
                // property blocks, which leave the shared materials unchanged.
                berry.AddComponent<MeshFilter>().sharedMesh = meshFilter.sharedMesh;

                Renderer berryRenderer = berry.AddComponent<MeshRenderer>();
                berryRenderer.sharedMaterials = original.sharedMaterials;
                TintRenderer(berryRenderer, BerryColors[i]);
            }
        }

        /// <summary>
        /// Reads the renderer's current block first so any existing overrides survive, then
        /// overwrites only "_Color".
        /// </summary>
        private static void TintRenderer(Renderer renderer, Color color)
        {
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(block);
            block.SetColor("_Color", color);
            renderer.SetPropertyBlock(block);
        }

        public static Sprite GetIcon()
        {
            if (!s_iconLoadAttempted)
            {
                s_iconLoadAttempted = true;
                Texture2D texture = LoadEmbeddedIconTexture("icon_goodberry.rgba.deflate");
                if (texture != null)
                {
                    s_icon = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
                }
                else
                {
                    Jotunn.Logger.LogWarning("FairyRegistration: couldn't load the embedded \"icon_goodberry.rgba.deflate\" - is EmbeddedAssets\\icon_goodberry.rgba.deflate present and referenced in JotunnModStub.csproj? FairyGoodberry will keep Raspberry's inherited icon, and the spell HUD will fall back to the AssetBundle icon (if any) instead.");
                }
            }
            return s_icon;
        }

        private static Texture2D LoadEmbeddedIconTexture(string fileNameSuffix)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            string resourceName = null;
            // Manifest resource names carry a namespace and folder prefix, so matching is by
            // case-insensitive suffix, and the first match wins.
            foreach (string name in assembly.GetManifestResourceNames())
            {
                if (name.EndsWith(fileNameSuffix, StringComparison.OrdinalIgnoreCase))
                {
                    resourceName = name;
                    break;
                }
            }

            if (resourceName == null)
            {
                return null;
            }

            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    return null;
                }

                byte[] pixels;
                using (MemoryStream buffer = new MemoryStream())
                {
                    // The resource is a raw deflate stream with no gzip or zlib header. It is
                    // decompressed fully into memory before the length check.
                    using (DeflateStream deflate = new DeflateStream(stream, CompressionMode.Decompress))
                    {
                        deflate.CopyTo(buffer);
                    }
                    pixels = buffer.ToArray();
                }

                // A mismatch means the data isn't exactly IconWidth × IconHeight RGBA32 pixels, so
                // it is rejected instead of being passed to LoadRawTextureData.
                int expectedLength = IconWidth * IconHeight * 4;
                if (pixels.Length != expectedLength)
                {
                    Jotunn.Logger.LogWarning($"FairyRegistration: embedded goodberry icon decompressed to {pixels.Length} bytes, expected {expectedLength} ({IconWidth}x{IconHeight} RGBA32) - IconWidth/IconHeight no longer match the embedded file, or it's corrupt. Not loading it.");
                    return null;
                }

                // No mipmaps. The bytes are copied as-is and Apply uploads them, so pixel rows
                // must already be in Unity's bottom-up order.
                Texture2D texture = new Texture2D(IconWidth, IconHeight, TextureFormat.RGBA32, false);
                texture.LoadRawTextureData(pixels);
                texture.Apply();
                return texture;
            }
        }

        private static void RegisterGoodberryLocalization()
        {
            FefLoc.AddEnglish(LocalizationManager.Instance.GetLocalization(), new Dictionary<string, string>
            {
                { "fairy_item_goodberry_name", "Goodberries" },
                { "fairy_item_goodberry_desc", "Three enchanted berries fused together, each a different color. Eat one for a quick burst of healing - carry the rest for later. Works like a mead: doesn't fill up your food, just a short cooldown before the next one helps again." },
                { "fairy_se_goodberry_tooltip", "A quick burst of healing. Can't be re-triggered for a few seconds after eating one." },
            });
        }
    }

    public class SE_GoodberryHeal : StatusEffect
    {
        /// <summary>
        /// Heals once, when the effect is set up on a character; this class adds no healing over
        /// the rest of its ten-second lifetime.
        /// </summary>
        public override void Setup(Character character)
        {
            base.Setup(character);
            character.Heal(FairyGoodberryItem.GoodberryHealAmount, true);
        }
    }

    // PrefabManager.AddPrefab alone never reaches ObjectDB.m_itemByHash, so
    // the goodberry prefab is added to m_items before Awake indexes it.
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    public static class ObjectDB_Awake_EnsureGoodberryItem_Patch
    {
        /// <summary>
        /// Adds nothing if Jotunn holds no such prefab yet. The Contains check keeps repeated Awake
        /// calls from adding it twice.
        /// </summary>
        private static void Prefix(ObjectDB __instance)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(FairyGoodberryItem.PrefabName);
            if (prefab == null)
            {
                return;
            }
            if (__instance.m_items.Contains(prefab))
            {
                return;
            }

            __instance.m_items.Add(prefab);
            Jotunn.Logger.LogInfo("FairyRegistration: ObjectDB.Awake backstop added \"FairyGoodberry\" to m_items directly (PrefabManager.AddPrefab alone never reaches ObjectDB.m_itemByHash - see the comment above this patch) so Inventory.AddItem(\"FairyGoodberry\", ...) can actually find it.");
        }
    }
}
