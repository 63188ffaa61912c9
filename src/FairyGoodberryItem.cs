/*
 * Builds and registers the goodberry consumable and the status effect that delivers its heal.
 * RegisterGoodberryItem clones the vanilla Raspberry prefab and rewrites its shared item data so
 * that eating it applies SE_GoodberryHeal instead of filling a food slot. It also swaps in an icon
 * decoded from an embedded deflated RGBA resource and adds two tinted mesh copies beside the
 * original berry. The icon is loaded once and cached in static fields that the item and the status
 * effect share. A Prefix on ObjectDB.Awake puts the registered prefab into m_items, and
 * GrantGoodberries needs that to add berries to an inventory by prefab name.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    // Item-based, shareable healing: a three-berry consumable. Eating one
    // starts a 10s status effect whose Setup() heals 20 HP at once.
    public static class FairyItemHelpers
    {
        /// <summary>
        /// Quietly does nothing for a null player or inventory. The lookup by PrefabName works only
        /// once ObjectDB knows the prefab, which the Awake prefix below arranges.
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

    public static class FairyGoodberryItem
    {
        /// <summary>
        /// Serves as the prefab key for PrefabManager, the ObjectDB m_items check and the inventory
        /// add, so changing it changes all three together.
        /// </summary>
        public const string PrefabName = "FairyGoodberry";

        // Cloned from a vanilla Raspberry rather than built from scratch, so it
        // inherits the ItemDrop/shared-data/icon/pickup plumbing.
        private const string VanillaBaseName = "Raspberry";

        // Offset and tint of each of the three berries; the first entry is the
        // original berry, the other two are mesh clones beside it.
        private static readonly Vector3[] BerryOffsets = new Vector3[]
        {
            new Vector3(0f, 0f, 0f),
            new Vector3(0.05f, 0.02f, 0.03f),
            new Vector3(-0.04f, 0.03f, -0.02f),
        };
        /// <summary>
        /// Indexed in step with BerryOffsets; the clone loop runs to BerryColors.Length, so
        /// BerryOffsets needs at least as many entries.
        /// </summary>
        private static readonly Color[] BerryColors = new Color[]
        {
            new Color(0.85f, 0.12f, 0.28f),
            new Color(0.10f, 0.28f, 0.75f),
            new Color(0.85f, 0.68f, 0.05f),
        };

        /// <summary>
        /// Internal because SE_GoodberryHeal reads it when it heals.
        /// </summary>
        internal const float GoodberryHealAmount = 20f;
        /// <summary>
        /// Becomes the heal effect's m_ttl, the window the tooltip calls a cooldown.
        /// </summary>
        private const float GoodberryCooldownSeconds = 10f;
        private const int GoodberryMaxStack = 10;

        // Size of the icon embedded in the assembly.
        private const int IconWidth = 256;
        /// <summary>
        /// Used with IconWidth to size the texture and to check the decompressed length: 256 x 256
        /// x 4 bytes gives 262144.
        /// </summary>
        private const int IconHeight = 256;

        private static Sprite s_icon;
        /// <summary>
        /// Set on the first call even when loading fails, so a missing or bad resource is tried and
        /// logged once, not on every GetIcon call.
        /// </summary>
        private static bool s_iconLoadAttempted;

        public static void RegisterGoodberryItem()
        {
            // Makes repeated calls harmless: once the prefab exists, nothing is cloned or
            // registered again.
            if (PrefabManager.Instance.GetPrefab(PrefabName) != null)
            {
                return;
            }

            GameObject berry = PrefabManager.Instance.CreateClonedPrefab(PrefabName, VanillaBaseName);
            if (berry == null)
            {
                Jotunn.Logger.LogWarning("FairyRegistration: couldn't clone \"Raspberry\" - is that still the right vanilla prefab name in this build? FairyGoodberry will not be registered.");
                return;
            }

            ItemDrop itemDrop = berry.GetComponent<ItemDrop>();
            // On this path the prefab is still registered, but it keeps Raspberry's name, stats
            // and icon.
            if (itemDrop == null || itemDrop.m_itemData?.m_shared == null)
            {
                Jotunn.Logger.LogWarning("FairyRegistration: cloned \"Raspberry\" has no ItemDrop/m_itemData/m_shared - FairyGoodberry will be registered but won't have real name/food stats.");
            }
            else
            {
                ItemDrop.ItemData.SharedData shared = itemDrop.m_itemData.m_shared;
                shared.m_name = "$fairy_item_goodberry_name";
                shared.m_description = "$fairy_item_goodberry_desc";
                shared.m_maxStackSize = GoodberryMaxStack;

                // Not food: eating one doesn't take a food slot. The heal comes
                // from the consume status effect only.
                shared.m_food = 0f;
                shared.m_foodStamina = 0f;
                shared.m_foodEitr = 0f;
                shared.m_foodBurnTime = 0f;

                // A new effect instance is built per registration and stored on the shared data,
                // so every berry of this prefab applies the same configured effect.
                shared.m_consumeStatusEffect = BuildGoodberryHealStatusEffect();

                Sprite icon = GetIcon();
                // On a null icon Raspberry's inherited icon array is left in place rather than
                // replaced with an empty one.
                if (icon != null)
                {
                    // m_icons must be a non-empty array.
                    shared.m_icons = new Sprite[] { icon };
                }
            }

            // Runs whether or not the shared data was found, since it works only on the renderers.
            BuildTriBerryVisual(berry);

            berry.SetActive(true);
            // Registering it with PrefabManager alone does not put it in ObjectDB.m_items; the
            // Awake prefix handles that.
            PrefabManager.Instance.AddPrefab(new CustomPrefab(berry, false));
            RegisterGoodberryLocalization();
            Jotunn.Logger.LogInfo("FairyRegistration: \"FairyGoodberry\" prefab registered (cloned from \"Raspberry\").");
        }

        private static SE_GoodberryHeal BuildGoodberryHealStatusEffect()
        {
            var se = ScriptableObject.CreateInstance<SE_GoodberryHeal>();
            se.name = "SE_GoodberryHeal";
            se.m_name = "$fairy_item_goodberry_name";
            se.m_tooltip = "$fairy_se_goodberry_tooltip";
            // The icon may be null if loading failed; the effect is still built, only without an
            // icon.
            se.m_icon = GetIcon();
            se.m_ttl = GoodberryCooldownSeconds;
            return se;
        }

        // Clones the cloned berry's own mesh twice more as _Berry2/_Berry3
        // siblings (same mesh and materials, different offset/tint).
        private static void BuildTriBerryVisual(GameObject root)
        {
            // The true argument includes inactive children, so a renderer is found even on a
            // disabled child.
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            if (renderers.Length == 0)
            {
                Jotunn.Logger.LogWarning("FairyRegistration: cloned \"Raspberry\" has no Renderer to build the three-berry cluster from - FairyGoodberry will keep the plain single-berry look.");
                return;
            }

            Renderer original = renderers[0];
            // Tinted before the mesh check, so the early return below still leaves one recoloured
            // berry.
            TintRenderer(original, BerryColors[0]);

            MeshFilter originalMeshFilter = original.GetComponent<MeshFilter>();
            if (originalMeshFilter == null || originalMeshFilter.sharedMesh == null)
            {
                Jotunn.Logger.LogWarning("FairyRegistration: \"Raspberry\"'s renderer has no MeshFilter/sharedMesh (e.g. a SkinnedMeshRenderer instead of a plain mesh) - can't build the three-berry cluster, keeping just the single (now tinted) original berry.");
                return;
            }

            // Starts at 1 because index 0 is the original; names come out as FairyGoodberry_Berry2
            // and FairyGoodberry_Berry3.
            for (int i = 1; i < BerryColors.Length; i++)
            {
                var clone = new GameObject($"{PrefabName}_Berry{i + 1}");
                // False keeps the local transform values, which are then copied from the original
                // so the clone sits beside it under the same parent.
                clone.transform.SetParent(original.transform.parent, false);
                clone.transform.localPosition = original.transform.localPosition + BerryOffsets[i];
                clone.transform.localRotation = original.transform.localRotation;
                clone.transform.localScale = original.transform.localScale;

                MeshFilter meshFilter = clone.AddComponent<MeshFilter>();
                meshFilter.sharedMesh = originalMeshFilter.sharedMesh;
                var meshRenderer = clone.AddComponent<MeshRenderer>();
                // The clone shares the original's materials instead of copying them, so the tint
                // has to go through a property block to avoid changing the shared material for
                // every user.
                meshRenderer.sharedMaterials = original.sharedMaterials;

                TintRenderer(meshRenderer, BerryColors[i]);
            }
        }

        private static void TintRenderer(Renderer r, Color color)
        {
            var block = new MaterialPropertyBlock();
            // Reads the existing block first so other per-renderer overrides survive; only the
            // _Color entry is replaced, and it shows only on shaders that use that property.
            r.GetPropertyBlock(block);
            block.SetColor("_Color", color);
            r.SetPropertyBlock(block);
        }

        public static Sprite GetIcon()
        {
            if (!s_iconLoadAttempted)
            {
                s_iconLoadAttempted = true;
                Texture2D tex = LoadEmbeddedIconTexture("icon_goodberry.rgba.deflate");
                if (tex != null)
                {
                    // The sprite spans the whole texture with a centre pivot and 100 pixels per
                    // unit.
                    s_icon = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
                }
                else
                {
                    Jotunn.Logger.LogWarning("FairyRegistration: couldn't load the embedded \"icon_goodberry.rgba.deflate\" - is EmbeddedAssets\\icon_goodberry.rgba.deflate present and referenced in JotunnModStub.csproj? FairyGoodberry will keep Raspberry's inherited icon, and the spell HUD will fall back to the AssetBundle icon (if any) instead.");
                }
            }
            return s_icon;
        }

        // The embedded icon is raw RGBA32 pixel data, deflate-compressed,
        // loaded with LoadRawTextureData.
        private static Texture2D LoadEmbeddedIconTexture(string fileNameSuffix)
        {
            System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
            string resourceName = null;
            // Takes the first resource whose name ends with the suffix, ignoring case, so the
            // namespace prefix the build adds does not have to be known.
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

            using (System.IO.Stream stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    return null;
                }

                byte[] rawRgba;
                using (var output = new System.IO.MemoryStream())
                using (var deflate = new System.IO.Compression.DeflateStream(stream, System.IO.Compression.CompressionMode.Decompress))
                {
                    // The whole resource is inflated into memory before its size is checked.
                    deflate.CopyTo(output);
                    rawRgba = output.ToArray();
                }

                const int expectedBytes = IconWidth * IconHeight * 4;
                // Any length other than width times height times four is refused, because
                // LoadRawTextureData needs the exact byte count for the format.
                if (rawRgba.Length != expectedBytes)
                {
                    Jotunn.Logger.LogWarning($"FairyRegistration: embedded goodberry icon decompressed to {rawRgba.Length} bytes, expected {expectedBytes} ({IconWidth}x{IconHeight} RGBA32) - IconWidth/IconHeight no longer match the embedded file, or it's corrupt. Not loading it.");
                    return null;
                }

                // Built without mipmaps; Apply below pushes the loaded pixels to the GPU.
                var tex = new Texture2D(IconWidth, IconHeight, TextureFormat.RGBA32, false);
                tex.LoadRawTextureData(rawRgba);
                tex.Apply();
                return tex;
            }
        }

        private static void RegisterGoodberryLocalization()
        {
            Dictionary<string, string> english = new Dictionary<string, string>
            {
                { "fairy_item_goodberry_name", "Goodberries" },
                { "fairy_item_goodberry_desc", "Three enchanted berries fused together, each a different color. Eat one for a quick burst of healing - carry the rest for later. Works like a mead: doesn't fill up your food, just a short cooldown before the next one helps again." },
                { "fairy_se_goodberry_tooltip", "A quick burst of healing. Can't be re-triggered for a few seconds after eating one." },
            };
            // Keys have no leading $, while the shared data and effect fields refer to them with $
            // in front.
            FefLoc.AddEnglish(LocalizationManager.Instance.GetLocalization(), english);
        }
    }

    public class SE_FairySpellBuff : StatusEffect
    {
    }

    public class SE_GoodberryHeal : StatusEffect
    {
        public override void Setup(Character character)
        {
            base.Setup(character);
            // The heal comes only from Setup, not from UpdateStatusEffect, so each application
            // gives one 20 HP burst.
            character.Heal(FairyGoodberryItem.GoodberryHealAmount, true);
        }
    }

    // Adds the goodberry prefab to ObjectDB.m_items before Awake builds its
    // name lookup from that list, so Inventory.AddItem("FairyGoodberry", ...)
    // can find it.
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    public static class ObjectDB_Awake_EnsureGoodberryItem_Patch
    {
        /// <summary>
        /// A Prefix, so the prefab is in m_items before Awake itself runs; if the item was never
        /// registered there is nothing to add.
        /// </summary>
        private static void Prefix(ObjectDB __instance)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(FairyGoodberryItem.PrefabName);
            if (prefab == null)
            {
                return;
            }

            // Prevents a duplicate entry when Awake runs more than once or another path already
            // added the prefab.
            if (__instance.m_items.Contains(prefab))
            {
                return;
            }

            __instance.m_items.Add(prefab);
            Jotunn.Logger.LogInfo($"FairyRegistration: ObjectDB.Awake backstop added \"{FairyGoodberryItem.PrefabName}\" to m_items directly (PrefabManager.AddPrefab alone never reaches ObjectDB.m_itemByHash - see the comment above this patch) so Inventory.AddItem(\"{FairyGoodberryItem.PrefabName}\", ...) can actually find it.");
        }
    }
}
