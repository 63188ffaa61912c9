/*
 * Lets players name storage chests and assign up to eight item prefabs to each, stored as strings
 * on the chest's ZDO. It also implements the Stash button, which moves carried items into nearby
 * chests assigned to them. Every write goes through Writable, which claims network ownership
 * unless another player has the chest open, and is followed by FefChestPaint.Touch. Assigned
 * chests are found by scanning FefChestPaint.Live rather than the ZDOs. Init must run before Stash
 * for StashRange to apply; otherwise Stash uses 15 m.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace FairyRace
{
    /// Chest names and assigned items, stored on the chest's ZDO, plus the inventory's Stash button.
    public static class FefChestTags
    {
        /// <summary>
        /// Cap on assigned prefabs: Toggle refuses additions past it and SetItems truncates the
        /// list to it.
        /// </summary>
        public const int MaxItems = 8;

        public static ConfigEntry<bool> Paint;
        public static ConfigEntry<float> StashRange;
        public static Container RemotePack;

        /// <summary>
        /// ZDO keys for the chest's custom name and for its semicolon-joined list of assigned
        /// prefab names.
        /// </summary>
        public static readonly int ZName = "fef_chest_name".GetStableHashCode();
        public static readonly int ZItems = "fef_chest_items".GetStableHashCode();

        /// <summary>
        /// Maps a shared item name to the first prefab in ObjectDB that carries it; built once, on
        /// demand.
        /// </summary>
        private static Dictionary<string, string> s_prefabOfShared;

        public static void Init(ConfigFile cfg)
        {
            Paint = cfg.Bind(FefCfg.Interface, "PaintAssignedItems", true, "Paint the icons of the items assigned to a chest on the chest's front.");
            StashRange = cfg.Bind(FefCfg.Interface, "StashRange", 15f, "How far (m) the inventory's Stash button reaches for chests with items assigned.");
        }

        public static bool IsChest(Container c)
        {
            // Only built pieces count. Graves, carts, ships and hirelings are excluded even though
            // they have a Container.
            if (c == null || c.GetComponent<Piece>() == null) return false;
            return c.GetComponent<TombStone>() == null && c.GetComponent<Vagon>() == null
                && c.GetComponent<Ship>() == null && c.GetComponent<FefHireling>() == null;
        }

        private static ZDO Z(Container c)
        {
            // Returns null when the network view is missing or invalid, so callers then see no
            // name and no items.
            if (c == null || c.m_nview == null || !c.m_nview.IsValid()) return null;
            return c.m_nview.GetZDO();
        }

        public static string NameOf(Container c)
        {
            ZDO zdo = Z(c);
            if (zdo == null) return "";
            return zdo.GetString(ZName, "");
        }

        public static string Shown(Container c)
        {
            string name = NameOf(c);
            if (name.Length > 0) return name;
            // With no custom name, falls back to the chest's localized built-in name.
            if (c == null || Localization.instance == null) return "";
            return Localization.instance.Localize(c.m_name);
        }

        public static List<string> ItemsOf(Container c)
        {
            return Parse(Z(c)?.GetString(ZItems, "") ?? "");
        }

        /// <summary>
        /// Splits on semicolons, trims each part, and drops blanks and duplicates while keeping
        /// first-seen order. "Wood; Stone;;Wood" gives [Wood, Stone], and null gives an empty list.
        /// </summary>
        public static List<string> Parse(string s)
        {
            return (s ?? "").Split(new[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim())
                .Where(x => x.Length > 0)
                .Distinct()
                .ToList();
        }

        private static ZDO Writable(Container c)
        {
            ZDO zdo = Z(c);
            if (zdo == null) return null;
            // A non-owner claims ownership, but not while another player has the chest in use.
            // Having it open in this client's own inventory GUI is allowed.
            if (!c.m_nview.IsOwner())
            {
                InventoryGui gui = InventoryGui.instance;
                bool openHere = gui != null && gui.m_currentContainer == c;
                if (c.IsInUse() && !openHere) return null;
                c.m_nview.ClaimOwnership();
            }
            return zdo;
        }

        public static bool SetName(Container c, string name)
        {
            ZDO zdo = Writable(c);
            if (zdo == null) return false;
            name = Clean(name, 32);
            zdo.Set(ZName, name);
            FefChestPaint.Touch(c);
            return true;
        }

        public static string Clean(string s, int max)
        {
            // Newlines and semicolons become spaces and angle brackets are dropped, so no
            // rich-text tag markers remain.
            s = (s ?? "").Replace("\n", " ").Replace("\r", " ").Replace(";", " ").Replace("<", "").Replace(">", "").Trim();
            // After truncation the text is trimmed again, so the result can end up shorter than
            // max.
            if (s.Length <= max) return s;
            return s.Substring(0, max).Trim();
        }

        /// <summary>
        /// Returns 1 when the prefab was added, -1 when removed, and 0 when nothing changed, with
        /// the reason in why.
        /// </summary>
        public static int Toggle(Container c, string prefab, out string why)
        {
            why = "";
            if (string.IsNullOrEmpty(prefab))
            {
                why = "That item can't be assigned.";
                return 0;
            }
            List<string> items = ItemsOf(c);
            int result;
            if (items.Contains(prefab))
            {
                items.Remove(prefab);
                result = -1;
            }
            else
            {
                if (items.Count >= MaxItems)
                {
                    why = "A chest holds at most " + MaxItems + " assigned items - click one of its icons to unassign it first.";
                    return 0;
                }
                items.Add(prefab);
                result = 1;
            }
            // SetItems fails only when Writable cannot get the ZDO. The message assumes another
            // player is the cause.
            if (!SetItems(c, items))
            {
                why = "Someone else has that chest open.";
                return 0;
            }
            return result;
        }

        public static bool SetItems(Container c, List<string> list)
        {
            ZDO zdo = Writable(c);
            if (zdo == null) return false;
            // Take silently drops anything past MaxItems.
            zdo.Set(ZItems, string.Join(";", list.Take(MaxItems)));
            FefChestPaint.Touch(c);
            return true;
        }

        public static string PrefabOf(ItemDrop.ItemData it)
        {
            if (it == null) return null;
            // Items with a drop prefab use its name. Others are matched by shared name, and the
            // cache stays null and is retried on later calls until ObjectDB exists.
            if (it.m_dropPrefab != null) return it.m_dropPrefab.name;
            if (s_prefabOfShared == null && ObjectDB.instance != null)
            {
                s_prefabOfShared = new Dictionary<string, string>();
                foreach (GameObject go in ObjectDB.instance.m_items)
                {
                    ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
                    if (drop != null && !s_prefabOfShared.ContainsKey(drop.m_itemData.m_shared.m_name))
                    {
                        s_prefabOfShared[drop.m_itemData.m_shared.m_name] = go.name;
                    }
                }
            }
            string prefab;
            if (s_prefabOfShared == null || !s_prefabOfShared.TryGetValue(it.m_shared.m_name, out prefab)) return null;
            return prefab;
        }

        public static Sprite IconOf(string prefab)
        {
            GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            // Any exception from GetIcon is turned into a null sprite.
            try
            {
                return drop != null ? drop.m_itemData.GetIcon() : null;
            }
            catch
            {
                return null;
            }
        }

        public static string NiceName(string prefab)
        {
            return FefJobs.NiceName(prefab);
        }

        /// <summary>
        /// Returns the nearest chest within range that has the prefab assigned and passes the
        /// access check, the room check when sample is given, and extra. A playerId of 0 skips the
        /// access check.
        /// </summary>
        public static Container AssignedChest(string prefab, ItemDrop.ItemData sample, Vector3 near, float range, long playerId, System.Func<Container, bool> extra = null)
        {
            if (string.IsNullOrEmpty(prefab)) return null;
            Container best = null;
            float bestSq = range * range;
            foreach (FefChestPaint paint in FefChestPaint.Live())
            {
                Container chest = paint.Chest;
                if (chest == null || !paint.Has(prefab)) continue;
                float sq = (chest.transform.position - near).sqrMagnitude;
                // bestSq shrinks whenever a closer chest is found, so this also discards chests
                // farther than the current best. A chest exactly at range still qualifies.
                if (sq > bestSq) continue;
                if (playerId != 0L && !chest.CheckAccess(playerId)) continue;
                if (sample != null && FefJobs.Fit(chest.GetInventory(), sample) <= 0) continue;
                if (extra != null && !extra(chest)) continue;
                bestSq = sq;
                best = chest;
            }
            return best;
        }

        /// <summary>
        /// True if any other chest within range has the prefab assigned, whatever its room or
        /// access. Stash uses this to tell "no room" apart from "not assigned".
        /// </summary>
        public static bool AssignedElsewhere(string prefab, Container c, Vector3 near, float range)
        {
            float rangeSq = range * range;
            foreach (FefChestPaint paint in FefChestPaint.Live())
            {
                if (paint.Chest != null && paint.Chest != c && paint.Has(prefab))
                {
                    // Distance is measured from the paint component's position, not from the
                    // chest's.
                    if ((paint.transform.position - near).sqrMagnitude <= rangeSq) return true;
                }
            }
            return false;
        }

        public static string Stash(Player p)
        {
            if (p == null) return "";
            Inventory inv = p.GetInventory();
            if (inv == null) return "";
            // The configured range is clamped to 2–60 m.
            float range = StashRange != null ? Mathf.Clamp(StashRange.Value, 2f, 60f) : 15f;
            long playerId = p.GetPlayerID();
            InventoryGui gui = InventoryGui.instance;
            int moved = 0;
            HashSet<Container> chests = new HashSet<Container>();
            HashSet<string> noRoom = new HashSet<string>();
            int height = inv.GetHeight();
            HashSet<string> keepKinds = FairyBagOfHolding.KeepStackKinds(p);
            // For stack kinds the Bag of Holding keeps, only the amount beyond one stack may be
            // stashed.
            Dictionary<string, int> excess = FairyBagOfHolding.ExcessOverOneStack(inv, keepKinds);

            // Goes through stacks from smallest to largest. ToList takes a snapshot, so moving
            // items out does not disturb the enumeration.
            foreach (ItemDrop.ItemData item in inv.GetAllItems().OrderBy(i => i.m_stack).ToList())
            {
                // Skips equipped items, the first row, anything outside the grid height, worn
                // items and the item being dragged.
                if (item == null || item.m_equipped || item.m_gridPos.y == 0 || item.m_gridPos.y >= height || FairyBagOfHolding.IsWorn(p, item)) continue;
                if (gui != null && gui.m_dragItem == item) continue;
                string prefab = PrefabOf(item);
                if (prefab == null) continue;
                int amount = item.m_stack;
                bool keep = keepKinds.Contains(item.m_shared.m_name);
                if (keep)
                {
                    int extra;
                    excess.TryGetValue(item.m_shared.m_name, out extra);
                    if (extra <= 0) continue;
                    amount = Mathf.Min(extra, item.m_stack);
                }
                Container chest = AssignedChest(prefab, item, p.transform.position, range, playerId,
                    x => !x.IsInUse() || gui != null && gui.m_currentContainer == x);
                if (chest == null)
                {
                    if (AssignedElsewhere(prefab, null, p.transform.position, range)) noRoom.Add(NiceName(prefab));
                    continue;
                }
                Inventory dest = Writable(chest) != null ? chest.GetInventory() : null;
                if (dest == null) continue;
                int count = FefJobs.Move(inv, dest, item, amount);
                if (count > 0)
                {
                    moved += count;
                    chests.Add(chest);
                    // Lowers the remaining excess so later stacks of the same kind don't move more
                    // than the allowance.
                    if (keep) excess[item.m_shared.m_name] -= count;
                }
            }

            foreach (Container chest in chests)
            {
                // Each chest that received items is saved once; errors are ignored.
                try { chest.Save(); } catch { }
            }

            // Example: nothing moved and noRoom holds "Wood" gives "No room in the chests for
            // Wood.". Only the first three names are listed.
            if (moved == 0)
            {
                if (noRoom.Count <= 0)
                {
                    return "Nothing to stash: no chest within " + Mathf.RoundToInt(range) + " m has any of your items assigned.";
                }
                return "No room in the chests for " + string.Join(", ", noRoom.Take(3)) + ".";
            }
            return "Stashed " + moved + " item" + (moved == 1 ? "" : "s") + " into " + chests.Count + " chest" + (chests.Count == 1 ? "" : "s")
                + (noRoom.Count > 0 ? " (no room for " + string.Join(", ", noRoom.Take(3)) + ")" : "") + ".";
        }

        public static void AskRename(Container c)
        {
            if (c == null || TextInput.instance == null) return;
            // An empty name falls back to the built-in name, because Shown shows the localized
            // m_name when no custom name is stored.
            TextInput.instance.RequestText(new Renamer { C = c }, "Name this chest (empty: its own name)", 32);
        }

        public class Renamer : TextReceiver
        {
            public Container C;

            public string GetText()
            {
                return NameOf(C);
            }

            public void SetText(string text)
            {
                if (C == null) return;
                if (SetName(C, text))
                {
                    // Repeats the same cleaning SetName applied, so the message shows exactly what
                    // was stored.
                    string clean = Clean(text, 32);
                    Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft,
                        FefLoc.L(clean.Length > 0 ? "Chest renamed: " + clean : "The chest has its own name back"), 0, null, false);
                }
            }
        }
    }
}
