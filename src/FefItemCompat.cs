/*
 * Works out which items don't suit the local player and shows that in three places: tooltips,
 * inventory slots and crafting-list rows. Problems builds the list of reasons; Unsuited,
 * TooltipBlock, UpdateGrid and MarkRecipe all use that list. UpdateGrid lazily builds one overlay
 * per slot and turns it on or off on each due refresh. MarkRecipe recolours the row just added to
 * the crafting list. Harmony postfixes hook these into the game UI, and a fourth postfix adds
 * FefItemFx to each player's VisEquipment once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Logger = Jotunn.Logger;

// Item compatibility.
//
// Items that don't suit the local character get a red tint on their inventory slot and a
// red name in the crafting list, and the tooltip lists the reasons.
//
// The overlays are deactivated after a refresh instead of being destroyed and rebuilt,
// and every patch in this file is guarded so a failure turns the marks off instead of
// breaking the game's UI.

namespace FairyRace
{
    public static class FefItemCompat
    {
        /// <summary>
        /// Read as "on" when null, both in UpdateGrid and in MarkRecipe, so marks still show if
        /// Init was never called.
        /// </summary>
        public static ConfigEntry<bool> Marks;
        /// <summary>
        /// Name of the overlay child under each slot. UpdateGrid finds existing overlays by this
        /// exact name, so renaming it leaves old overlays orphaned.
        /// </summary>
        private const string RootName = "FEF_Compat";

        public static void Init(ConfigFile cfg)
        {
            Marks = cfg.Bind("1 HUD and hotbar", "CompatibilityMarks", true,
                "Mark items that don't suit your character (too heavy to fly in, armor that " +
                "switches off Unarmored Defense, books that would do nothing) with a red tint " +
                "in your inventory and a red name in the crafting list. The tooltip always " +
                "explains it.");
        }

        // Chest, legs and helmet pieces that give armor.
        private static bool IsArmorPiece(ItemDrop.ItemData it)
        {
            ItemDrop.ItemData.ItemType t = it.m_shared.m_itemType;
            // All three conditions are needed: a cape or a shield is never an armor piece, and
            // neither is a chest piece with 0 armor.
            return (t == ItemDrop.ItemData.ItemType.Chest || t == ItemDrop.ItemData.ItemType.Legs
                    || t == ItemDrop.ItemData.ItemType.Helmet) && it.m_shared.m_armor > 0f;
        }

        private static string PrefabName(ItemDrop.ItemData it)
        {
            return it.m_dropPrefab != null ? it.m_dropPrefab.name : null;
        }

        // Everything that is wrong with this item for this character.
        public static List<string> Problems(Player p, ItemDrop.ItemData it)
        {
            // An empty list means "suited". Null input ends here, so Unsuited returns false and
            // TooltipBlock returns "".
            List<string> r = new List<string>();
            if (p == null || it == null || it.m_shared == null)
            {
                return r;
            }

            // Each check appends its own reason, so one item can collect several.
            try
            {
                bool armorPiece = IsArmorPiece(it);
                // The weight limit is inclusive: a 12.0 chest piece is heavy and an 11.9 one is
                // not. Non-armor items are never heavy, whatever they weigh.
                bool heavy = armorPiece && it.m_shared.m_weight >= 12f;

                bool fairy = Race.CanFlyRace(p);

                // Both the race and the class can grant flight, so either one alone brings up the
                // flight warning.
                if (heavy && (fairy || FairyClassAbilities.ClassGrantsFlight(p)))
                {
                    r.Add("Too heavy to fly in: your flight stops while you wear it.");
                }

                string cls = PlayerClass.Get(p);

                if (cls == "Monk")
                {
                    if (armorPiece)
                    {
                        // A Monk's chest piece reads "...Unarmored Defense and Unarmored
                        // Movement." while a helmet or legs piece ends after "Defense.".
                        r.Add("Monk: wearing armor switches off Unarmored Defense"
                            + (it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Chest
                                ? " and Unarmored Movement." : "."));
                    }

                    if (it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
                    {
                        r.Add("Monk: a shield switches off Unarmored Defense.");
                    }
                }

                // Heavy already implies an armor piece, so this fires only for level 5 and up
                // Barbarians wearing a piece of 12 or more weight.
                if (cls == "Barbarian" && heavy && PlayerLevel.Level(p) >= 5)
                {
                    r.Add("Barbarian: Fast Movement doesn't work in heavy armor.");
                }

                // Adds its reasons straight into the same list r.
                FefArmorRules.Problems(p, it, r);

                // The tome and the manuals do nothing once their cap is reached.
                string pf = PrefabName(it);
                if (pf != null)
                {
                    // Once level reaches MaxLevel, the tome is flagged.
                    if (pf == FefAdmin.TomePrefab && PlayerLevel.Level(p) >= PlayerLevel.MaxLevel)
                    {
                        r.Add("You're already level " + PlayerLevel.MaxLevel + ": reading it does nothing.");
                    }

                    FefAdmin.ManualDef man = FefAdmin.Manuals.FirstOrDefault(x => x.Prefab == pf);
                    // The manual is flagged when the ability's maximum score is at least 30. For
                    // example, 30 gives a warning and 29 none.
                    if (man != null && FifthEd.MaxScore(p, man.Abil) >= 30)
                    {
                        r.Add("Your " + man.Abil + " can't go above " + 30 + ": reading it does nothing.");
                    }
                }
            }
            catch (Exception e)
            {
                // Reasons found before the exception are kept, so the caller may get a partial
                // list rather than none.
                Logger.LogWarning("Item compatibility: " + e.Message);
            }

            return r;
        }

        public static bool Unsuited(Player p, ItemDrop.ItemData it)
        {
            // Builds the full problem list only to count it. Callers that also need the text call
            // Problems themselves.
            return Problems(p, it).Count > 0;
        }

        public static string TooltipBlock(List<string> problems)
        {
            if (problems.Count == 0)
            {
                return "";
            }

            // Two problems A and B give a blank line, the bold red heading, then "- A" and "- B"
            // on their own lines, all inside one colour tag.
            return "\n\n<color=#ff5a46><b>Not suited to you</b>\n- " + string.Join("\n- ", problems) + "</color>";
        }

        /// <summary>
        /// Base colour of every mark. The tint is 22% opaque, the bar 95%, and rows that can't be
        /// crafted use 70% of its RGB.
        /// </summary>
        public static readonly Color Red = new Color(1f, 0.32f, 0.25f);
        /// <summary>
        /// Scratch set of slot transforms that should keep their mark during one UpdateGrid pass.
        /// </summary>
        private static readonly HashSet<Transform> s_want = new HashSet<Transform>();

        // The red mark is a tint over the slot and a bar along its top edge.
        private static Image[] GetParts(Component element)
        {
            // The overlay is built only on the first call for a slot. Later calls reuse it, even
            // when it is inactive.
            Transform root = element.transform.Find(RootName);
            if (root == null)
            {
                GameObject go = new GameObject(RootName, typeof(RectTransform));
                go.transform.SetParent(element.transform, false);
                RectTransform rt = (RectTransform)go.transform;
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                rt.offsetMin = Vector2.zero;
                rt.offsetMax = Vector2.zero;

                GameObject tintGo = new GameObject("Tint", typeof(RectTransform), typeof(Image));
                tintGo.transform.SetParent(go.transform, false);
                RectTransform tr = (RectTransform)tintGo.transform;
                tr.anchorMin = Vector2.zero;
                tr.anchorMax = Vector2.one;
                // The tint fills the slot inset by 2 px on every side.
                tr.offsetMin = new Vector2(2f, 2f);
                tr.offsetMax = new Vector2(-2f, -2f);
                Image tint = tintGo.GetComponent<Image>();
                tint.color = new Color(Red.r, Red.g, Red.b, 0.22f);
                tint.raycastTarget = false;

                GameObject barGo = new GameObject("Bar", typeof(RectTransform), typeof(Image));
                barGo.transform.SetParent(go.transform, false);
                RectTransform br = (RectTransform)barGo.transform;
                br.anchorMin = new Vector2(0f, 1f);
                br.anchorMax = new Vector2(1f, 1f);
                br.pivot = new Vector2(0.5f, 1f);
                // With both anchors on the top edge, the bar runs from 2 to 6 px below the top, so
                // it is 4 px tall and inset 3 px left and right.
                br.offsetMin = new Vector2(3f, -6f);
                br.offsetMax = new Vector2(-3f, -2f);
                Image bar = barGo.GetComponent<Image>();
                bar.color = new Color(Red.r, Red.g, Red.b, 0.95f);
                bar.raycastTarget = false;
                root = go.transform;
            }
            // Passing true includes inactive parts. The root has no Image, so this returns the
            // Tint and the Bar.
            return root.GetComponentsInChildren<Image>(true);
        }

        // FefGridRefresh decides how often this does its work.
        public static void UpdateGrid(InventoryGrid grid, Player player)
        {
            Inventory inv = grid.GetInventory();
            if (inv == null)
            {
                return;
            }

            // Skips the whole pass, including hiding, when a refresh isn't due, so existing marks
            // stay as they are until then.
            if (!FefGridRefresh.Due(grid, player))
            {
                return;
            }

            s_want.Clear();

            Player local = Player.m_localPlayer;
            // With marks off or no local player, nothing is added to s_want, and the loop below
            // hides every mark.
            if ((Marks == null || Marks.Value) && local != null)
            {
                int w = inv.GetWidth();
                foreach (ItemDrop.ItemData it in inv.GetAllItems())
                {
                    if (it == null || !Unsuited(local, it))
                    {
                        continue;
                    }

                    // Looks the slot up by the item's grid position and the inventory width.
                    Component element = grid.GetElement(it.m_gridPos.x, it.m_gridPos.y, w);
                    if (element == null)
                    {
                        continue;
                    }

                    GetParts(element); // make sure the Tint/Bar exist (they might be inactive)
                    // Can't be null here, because GetParts has just created it if it was missing.
                    Transform root = element.transform.Find(RootName);
                    s_want.Add(element.transform);
                    if (!root.gameObject.activeSelf)
                    {
                        root.gameObject.SetActive(true);
                    }
                    root.SetAsLastSibling(); // keep it above the icon and the durability bar
                }
            }

            // Hide the marks on every other slot.
            Transform rootT = grid.m_gridRoot != null ? grid.m_gridRoot : (RectTransform)grid.transform;
            // Walks every slot under the grid root. A mark is only switched off, never destroyed,
            // and only if it is currently active and its slot wasn't picked above.
            foreach (Transform child in rootT)
            {
                Transform root = child.Find(RootName);
                if (root != null && root.gameObject.activeSelf && !s_want.Contains(child))
                {
                    root.gameObject.SetActive(false);
                }
            }
            // Cleared again so the static set holds no slot transforms between refreshes.
            s_want.Clear();
        }

        // The recipe's item is not in the inventory, so a clone of it is checked with its
        // prefab set, which lets the prefab-name checks see it.
        public static void MarkRecipe(InventoryGui gui, Recipe recipe, bool canCraft)
        {
            // Only an explicit false turns this off; a null entry counts as on.
            if (Marks != null && !Marks.Value) { return; }
            Player p = Player.m_localPlayer;
            if (p == null
                || recipe == null || recipe.m_item == null
                || gui.m_recipeListRoot == null || gui.m_recipeListRoot.childCount == 0)
            {
                return;
            }

            // A clone with m_dropPrefab set to the recipe's own object, so PrefabName can match it
            // against the tome and manual prefabs.
            ItemDrop.ItemData data = recipe.m_item.m_itemData.Clone();
            data.m_dropPrefab = recipe.m_item.gameObject;

            if (!Unsuited(p, data))
            {
                return;
            }

            // The postfix treats the last row under the list root as the row for this recipe.
            Transform last = gui.m_recipeListRoot.GetChild(gui.m_recipeListRoot.childCount - 1);
            Transform nameT = last.Find("name");
            if (nameT == null)
            {
                return;
            }

            // Any component with both a text and a color property is accepted, so the label's
            // component type is found by reflection and never named.
            Component label = nameT.GetComponents<Component>()
                .FirstOrDefault(c => c != null && c.GetType().GetProperty("text") != null
                                      && c.GetType().GetProperty("color") != null);
            if (label == null)
            {
                return;
            }

            System.Type t = label.GetType();
            // A null text becomes "", so the label would read " (!)".
            string text = t.GetProperty("text").GetValue(label, null) as string ?? "";
            t.GetProperty("text").SetValue(label, text + " (!)", null);

            // A craftable row gets the full red; one that can't be crafted gets (0.7, 0.224,
            // 0.175), the same hue darkened to 70%.
            Color col = canCraft ? Red : new Color(Red.r * 0.7f, Red.g * 0.7f, Red.b * 0.7f, 1f);
            t.GetProperty("color").SetValue(label, col, null);
        }
    }

    // The problem block is appended after the item's own tooltip lines.
    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new System.Type[]
        { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
    public static class FefItemCompat_Tooltip_Patch
    {
        private static void Postfix(ItemDrop.ItemData item, ref string __result)
        {
            if (item == null || Player.m_localPlayer == null)
            {
                return;
            }
            // Problems is rebuilt on every tooltip build. An empty list appends only what FefLoc.L
            // returns for "".
            __result += FefLoc.L(FefItemCompat.TooltipBlock(FefItemCompat.Problems(Player.m_localPlayer, item)));
        }
    }

    [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
    public static class FefItemCompat_Grid_Patch
    {
        /// <summary>
        /// One flag per patch. Once set, it stays set for the rest of the session, since nothing
        /// shown here clears it.
        /// </summary>
        private static bool s_failed;

        private static void Postfix(InventoryGrid __instance, Player player)
        {
            // The exception is logged once, and inventory marks stop until restart.
            if (s_failed) { return; } // a failing update must not log every frame
            try { FefItemCompat.UpdateGrid(__instance, player); }
            catch (Exception e) { s_failed = true; Logger.LogWarning("Item compatibility marks turned off: " + e); }
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "AddRecipeToList")]
    public static class FefItemCompat_Recipe_Patch
    {
        private static bool s_failed;

        private static void Postfix(InventoryGui __instance, Recipe recipe, bool canCraft)
        {
            if (s_failed) { return; }
            try { FefItemCompat.MarkRecipe(__instance, recipe, canCraft); }
            catch (Exception e) { s_failed = true; Logger.LogWarning("Crafting list compatibility marks turned off: " + e); }
        }
    }

    // Adds FefItemFx once to every player's VisEquipment.
    [HarmonyPatch(typeof(VisEquipment), "UpdateVisuals")]
    public static class FefItemFx_Attach_Patch
    {
        /// <summary>
        /// Weak keys let entries go away with their VisEquipment. s_mark is a shared dummy value;
        /// only the presence of a key matters.
        /// </summary>
        private static readonly ConditionalWeakTable<VisEquipment, object> s_done =
            new ConditionalWeakTable<VisEquipment, object>();
        private static readonly object s_mark = new object();

        private static void Postfix(VisEquipment __instance)
        {
            try
            {
                // Non-player instances return without being recorded, so they are checked again on
                // each call.
                if (!__instance.m_isPlayer || s_done.TryGetValue(__instance, out _))
                {
                    return;
                }

                // Any VisEquipment that gets past the check above is recorded below, even without
                // a Player component, so it isn't checked again.
                if (__instance.GetComponent<FefItemFx>() == null && __instance.GetComponent<Player>() != null)
                {
                    __instance.gameObject.AddComponent<FefItemFx>();
                }
                // Add throws on a key that already exists. The TryGetValue guard above keeps that
                // from happening on the same instance.
                s_done.Add(__instance, s_mark);
            }
            catch (Exception e)
            {
                Logger.LogWarning("Item fx attach: " + e.Message);
            }
        }
    }
}
