/*
 * Harmony patches on Player.Save and Player.Load wrap each save and run a restore pass after a
 * load. Before a save, items placed outside the inventory's own width and height are handled in
 * one of two ways: non-modded ones are moved into free regular cells with their real cell recorded
 * on the item, and the rest are removed and serialized into a worn-bag string in the player's
 * custom data. The save also writes the foods, the custom skills that have progress, and clones of
 * the modded items. A SaveUndo object carries these changes from the prefix to the finalizer,
 * which reverts them whether or not the save threw. After a load, marked items return to the extra
 * rows, zeroed skills and vanished modded stacks, worn items and foods are put back, and anything
 * that cannot be placed goes to a delayed coroutine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace FairyRace;

/// <summary>
/// Keeps the player's stats and modded gear intact when a character is played without this mod.
/// On every save we record which custom skills have progress and copy all modded items into
/// their own bag in the character's custom data.
/// On every load whatever the game lost in the meantime is put back.
/// </summary>
public static class FefVanillaSafe
{
        /// <summary>
        /// Stored as entries of the form key=level:accumulator joined with ';', for example
        /// k=12.5:0.25, holding only custom skills that have some progress.
        /// </summary>
        public const string SkillsKey = "fef_vsafe_skills";
    /// <summary>
    /// Holds a base64 ZPackage of an Inventory with clones of every modded item in the regular list
    /// at save time.
    /// </summary>
    public const string ItemsKey = "fef_vsafe_items";
    /// <summary>Modded pack items lying outside the regular grid, taken out of the saved inventory and kept in this bag until they can be put back.</summary>
    public const string WornKey = "fef_vsafe_worn";
    /// <summary>The player's foods (names+remaining time), mirrored on every save so a lost food can be put back.</summary>
    public const string FoodsKey = "fef_vsafe_foods";
    /// <summary>An item's real grid position while it is parked in a regular cell, so it can be returned there on load.</summary>
    public const string ParkedAtKey = "fef_vsafe_parked";

    /// <summary>
    /// Counters raised by the restore steps and by DropLater; nothing here resets them.
    /// </summary>
    public static int RestoredSkills, RestoredItems, DroppedItems, RestoredWorn, RestoredFoods;

    /// <summary>
    /// Yields a skill only once its SkillType is non-zero, and pairs it with a fixed string key.
    /// The string is what gets stored, so on load the entry is matched to whatever SkillType the
    /// skill has then.
    /// </summary>
    private static IEnumerable<KeyValuePair<string, Skills.SkillType>> CustomSkills()
    {
        if (FefFlyingSkill.Type != (Skills.SkillType)0) yield return new KeyValuePair<string, Skills.SkillType>("alvovex.fifthedition.flying", FefFlyingSkill.Type);
        if (FefSpellcastingSkill.Type != (Skills.SkillType)0) yield return new KeyValuePair<string, Skills.SkillType>("alvovex.fifthedition.spellcasting", FefSpellcastingSkill.Type);
    }

    /// <summary>A modded item is one whose prefab is registered through the item manager.</summary>
    public static bool IsModItem(ItemDrop.ItemData it)
    {
        // A null item, a missing prefab or an empty name counts as not modded, and so does any
        // exception from the item manager.
        string n = it?.m_dropPrefab != null ? it.m_dropPrefab.name : null;
        if (string.IsNullOrEmpty(n)) return false;
        try { return ItemManager.Instance.GetItem(n) != null; }
        catch { return false; }
    }

    /// <summary>What was changed in the pack before a save, so it can be put back right after, whatever the save does (completed or an exception).</summary>
    public class SaveUndo
    {
        /// <summary>
        /// Set only after ParkedOutOfSave finds something to change; UndoSave returns at once while
        /// it is false.
        /// </summary>
        public bool Touched;
        public bool HadWorn;
        /// <summary>
        /// The worn-bag value before this save, written back unchanged by UndoSave; HadWorn tells
        /// an absent key apart from a present one.
        /// </summary>
        public string PrevWorn;

        public class Lent
        {
            public ItemDrop.ItemData Item;
            public Vector2i Pos;
            /// <summary>The item's own parked cell mark before this save set a new one.</summary>
            public string PrevMark;
        }
        /// <summary>
        /// Items moved into regular cells, each with its real cell and previous mark.
        /// </summary>
        public readonly List<Lent> Moved = new List<Lent>();
        /// <summary>
        /// Items removed from the inventory list; LeftAt holds their list indices in the same
        /// order.
        /// </summary>
        public readonly List<ItemDrop.ItemData> Left = new List<ItemDrop.ItemData>();
        public readonly List<int> LeftAt = new List<int>();
    }

    /// <summary>
    /// Returns null without player data, which UndoSave accepts. Each stage has its own try, so one
    /// failing stage does not stop the others. If parking fails it is rolled back at once, so a
    /// half-rearranged pack is not written.
    /// </summary>
    public static SaveUndo BeforeSave(Player p)
    {
        if (p == null || p.m_customData == null) return null;
        SaveUndo undo = new SaveUndo();
        try { ParkedOutOfSave(p, undo); }
        catch (Exception ex) { Jotunn.Logger.LogWarning("vanilla-safe save (worn): " + ex.Message); UndoSave(p, undo); }
        try { MirrorFoods(p); }
        catch (Exception ex) { Jotunn.Logger.LogWarning("vanilla-safe save (foods): " + ex.Message); }
        try
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            Skills skills = p.GetSkills();
            if (skills != null)
            {
                foreach (KeyValuePair<string, Skills.SkillType> cs in CustomSkills())
                {
                    Skills.Skill s = skills.GetSkill(cs.Value);
                    if (s == null) continue;
                    // Skills with neither level nor accumulator are left out. If none remain the
                    // key is removed, so an older entry cannot be restored later.
                    if (s.m_level <= 0f && s.m_accumulator <= 0f) continue;
                    if (sb.Length > 0) sb.Append(';');
                    // The round-trip format and invariant culture make AfterLoad parse back the
                    // exact float values on any locale.
                    sb.Append(cs.Key).Append('=')
                      .Append(s.m_level.ToString("R", CultureInfo.InvariantCulture)).Append(':')
                      .Append(s.m_accumulator.ToString("R", CultureInfo.InvariantCulture));
                }
            }
            if (sb.Length > 0) p.m_customData[SkillsKey] = sb.ToString();
            else p.m_customData.Remove(SkillsKey);

            // Out-of-grid items were already removed from the list by ParkedOutOfSave, so modded
            // items from the extra rows end up only in the worn bag, not here.
            Inventory inv = p.GetInventory();
            Inventory mod = null;
            if (inv != null)
            {
                foreach (ItemDrop.ItemData it in inv.GetAllItems())
                {
                    if (!IsModItem(it)) continue;
                    // Created on the first modded item only, sized at least 8 by 4 or the pack's
                    // size. AfterLoad uses the same size to load it.
                    if (mod == null) mod = new Inventory("fef_vsafe", null, Math.Max(8, inv.GetWidth()), Math.Max(4, inv.GetHeight()));
                    mod.m_inventory.Add(it.Clone());
                }
            }
            if (mod != null)
            {
                ZPackage pkg = new ZPackage();
                mod.Save(pkg);
                // Without modded items the key is removed instead, so items already re-added are
                // not re-added again.
                p.m_customData[ItemsKey] = pkg.GetBase64();
            }
            else p.m_customData.Remove(ItemsKey);
        }
        catch (Exception ex)
        {
            Jotunn.Logger.LogWarning("vanilla-safe save: " + ex.Message);
        }
        // Returned even when the skill or item stage failed, so the finalizer can still undo the
        // parking.
        return undo;
    }

    /// <summary>
    /// Handles the pack items lying outside the regular grid (this mod's extra rows): other items
    /// are parked in free regular cells with their real cell marked, modded items are taken out
    /// of the saved pack and written into the worn bag instead.
    /// </summary>
    private static void ParkedOutOfSave(Player p, SaveUndo undo)
    {
        Inventory inv = p.GetInventory();
        if (inv == null) return;
        // w and h bound the regular grid; any item outside it, including one at a negative
        // position, is handled below.
        int w = inv.m_width, h = inv.m_height;
        List<ItemDrop.ItemData> left = new List<ItemDrop.ItemData>();
        foreach (ItemDrop.ItemData it in inv.m_inventory)
        {
            if (it == null) continue;
            if (it.m_gridPos.y >= h || it.m_gridPos.x >= w || it.m_gridPos.x < 0 || it.m_gridPos.y < 0) left.Add(it);
        }
        bool hadWorn = p.m_customData.TryGetValue(WornKey, out string prevWorn);
        // Work is skipped only with no out-of-grid items and no earlier bag; with a bag and no
        // items, the bag is rewritten as it was.
        if (left.Count == 0 && !hadWorn) return;
        undo.Touched = true;
        undo.HadWorn = hadWorn;
        undo.PrevWorn = prevWorn;
        // free regular cells, from the second row down and the top row last;
        // anything that gets no cell goes to the worn bag
        List<Vector2i> cells = new List<Vector2i>();
        // Rows run from 1 to h - 1, and the last pass maps y == h to row 0, so with h = 4 the
        // order is rows 1, 2, 3, 0.
        for (int y = 1; y <= h; y++)
        {
            int rowY = y < h ? y : 0;
            for (int x = 0; x < w; x++) if (inv.GetItemAt(x, rowY) == null) cells.Add(new Vector2i(x, rowY));
        }
        // Equipped items come first, then by row and column, so equipped items take the earliest
        // free cells.
        left.Sort((a, b) => a.m_equipped != b.m_equipped ? (a.m_equipped ? -1 : 1)
            : a.m_gridPos.y != b.m_gridPos.y ? a.m_gridPos.y.CompareTo(b.m_gridPos.y) : a.m_gridPos.x.CompareTo(b.m_gridPos.x));
        int ci = 0;
        foreach (ItemDrop.ItemData it in left)
        {
            // Modded items are never parked; they, and non-modded items once the free cells run
            // out, go to the worn bag.
            if (!IsModItem(it) && ci < cells.Count)
            {
                if (it.m_customData == null) it.m_customData = new Dictionary<string, string>();
                it.m_customData.TryGetValue(ParkedAtKey, out string prevMark);
                undo.Moved.Add(new SaveUndo.Lent { Item = it, Pos = it.m_gridPos, PrevMark = prevMark });
                // The mark is the real cell as x,y, so an item at (3,4) gets 3,4, which ParseCell
                // reads back on load.
                it.m_customData[ParkedAtKey] = it.m_gridPos.x + "," + it.m_gridPos.y;
                it.m_gridPos = cells[ci++];
            }
            else undo.Left.Add(it);
        }
        // All indices are taken before any removal, so each is the item's position in the original
        // list.
        foreach (ItemDrop.ItemData it in undo.Left) undo.LeftAt.Add(inv.m_inventory.IndexOf(it));
        foreach (ItemDrop.ItemData it in undo.Left) inv.m_inventory.Remove(it);

        // the worn bag: any earlier bag plus the items taken out now, at their real cells
        List<string> bags = new List<string>();
        // An earlier bag is kept and the new bag is appended with '|'. Base64 never contains '|',
        // so the split on load is unambiguous.
        if (hadWorn && !string.IsNullOrEmpty(prevWorn)) bags.Add(prevWorn);
        if (undo.Left.Count > 0)
        {
            // The bag is two rows taller than the pack, so clones keep their real cells in the
            // extra rows.
            Inventory wb = new Inventory(WornKey, null, w, h + 2);
            foreach (ItemDrop.ItemData it in undo.Left) wb.m_inventory.Add(it.Clone());
            ZPackage pkg = new ZPackage();
            wb.Save(pkg);
            bags.Add(pkg.GetBase64());
        }
        if (bags.Count > 0) p.m_customData[WornKey] = string.Join("|", bags);
        else p.m_customData.Remove(WornKey);
    }

    /// <summary>Puts the pack back as it was before the save, so the game state continues unchanged.</summary>
    public static void UndoSave(Player p, SaveUndo undo)
    {
        // Nothing to revert when the parking step changed nothing.
        if (p == null || undo == null || !undo.Touched) return;
        Inventory inv = p.GetInventory();
        foreach (SaveUndo.Lent l in undo.Moved)
        {
            l.Item.m_gridPos = l.Pos;
            if (l.Item.m_customData != null)
            {
                // Puts back the item's earlier mark, or removes the one this save added.
                if (l.PrevMark != null) l.Item.m_customData[ParkedAtKey] = l.PrevMark;
                else l.Item.m_customData.Remove(ParkedAtKey);
            }
        }
        if (inv != null)
        {
            List<KeyValuePair<int, ItemDrop.ItemData>> order = new List<KeyValuePair<int, ItemDrop.ItemData>>();
            // Items without a recorded index get int.MaxValue and are appended last.
            for (int i = 0; i < undo.Left.Count; i++) order.Add(new KeyValuePair<int, ItemDrop.ItemData>(i < undo.LeftAt.Count ? undo.LeftAt[i] : int.MaxValue, undo.Left[i]));
            // Inserting in ascending index order restores each original position. For example,
            // items removed from 2 and 5 go back at 2 first, then at 5.
            order.Sort((a, b) => a.Key.CompareTo(b.Key));
            foreach (KeyValuePair<int, ItemDrop.ItemData> e in order)
            {
                // Skips items that are somehow still in the list, so none is duplicated.
                if (inv.m_inventory.Contains(e.Value)) continue;
                if (e.Key >= 0 && e.Key <= inv.m_inventory.Count) inv.m_inventory.Insert(e.Key, e.Value);
                else inv.m_inventory.Add(e.Value);
            }
        }
        if (p.m_customData != null)
        {
            // The live data gets the pre-save bag back; the bag built for this save exists only in
            // what was written.
            if (undo.HadWorn) p.m_customData[WornKey] = undo.PrevWorn;
            else p.m_customData.Remove(WornKey);
        }
        // Clearing the lists and Touched makes a second UndoSave call do nothing.
        undo.Moved.Clear();
        undo.Left.Clear();
        undo.LeftAt.Clear();
        undo.Touched = false;
    }

    /// <summary>Keeps the player's foods mirrored next to the character, so a lost food can be put back on the next load.</summary>
    private static void MirrorFoods(Player p)
    {
        List<Player.Food> foods = p.m_foods;
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        if (foods != null)
        {
            foreach (Player.Food f in foods)
            {
                // Names with ';' or '=' are skipped because they would break the name=time format
                // that RestoreFoods splits on.
                if (f == null || string.IsNullOrEmpty(f.m_name) || f.m_name.IndexOf(';') >= 0 || f.m_name.IndexOf('=') >= 0) continue;
                if (sb.Length > 0) sb.Append(';');
                sb.Append(f.m_name).Append('=').Append(f.m_time.ToString("R", CultureInfo.InvariantCulture));
            }
        }
        if (sb.Length > 0) p.m_customData[FoodsKey] = sb.ToString();
        else p.m_customData.Remove(FoodsKey);
    }

    /// <summary>
    /// The same check as IsModItem, but by prefab name; RestoreFoods uses it on food names, which
    /// it also looks up as item prefabs.
    /// </summary>
    public static bool IsModPrefab(string name)
    {
        if (string.IsNullOrEmpty(name)) return false;
        try { return ItemManager.Instance.GetItem(name) != null; }
        catch { return false; }
    }

    private static void RestoreFoods(Player p)
    {
        // ObjectDB is needed to find the food prefab, so nothing happens before it exists.
        if (!p.m_customData.TryGetValue(FoodsKey, out string raw) || string.IsNullOrEmpty(raw) || ObjectDB.instance == null) return;
        List<KeyValuePair<string, float>> saved = new List<KeyValuePair<string, float>>();
        foreach (string tok in raw.Split(';'))
        {
            // Splitting at the last '=' keeps the name intact; entries with an empty name or an
            // unparsable time are skipped.
            int eq = tok.LastIndexOf('=');
            if (eq <= 0) continue;
            if (!float.TryParse(tok.Substring(eq + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out float v)) continue;
            saved.Add(new KeyValuePair<string, float>(tok.Substring(0, eq), v));
        }
        List<Player.Food> foods = p.m_foods;
        Dictionary<string, float> have = new Dictionary<string, float>();
        foreach (Player.Food f in foods) if (f != null && f.m_name != null) have[f.m_name] = f.m_time;
        List<KeyValuePair<string, float>> missing = new List<KeyValuePair<string, float>>();
        // Only modded foods the player no longer has are candidates; vanilla foods are never
        // re-added.
        foreach (KeyValuePair<string, float> s in saved) if (!have.ContainsKey(s.Key) && IsModPrefab(s.Key)) missing.Add(s);
        if (missing.Count == 0) return;
        // time elapsed since the save, measured on a food that is still there;
        // else assume the saved non-modded foods have run out
        float elapsed = 0f;
        // elapsed is the largest drop in remaining time among foods still present. For example,
        // saved 600 and now 450 gives 150, so a missing food saved at 900 returns with 750.
        bool matched = false;
        foreach (KeyValuePair<string, float> s in saved)
        {
            if (!have.TryGetValue(s.Key, out float now)) continue;
            matched = true;
            elapsed = Mathf.Max(elapsed, s.Value - now);
        }
        // With no shared food, elapsed becomes the largest saved non-modded time, as if all of
        // them ran out. For example, saved vanilla times of 300 and 500 give 500.
        if (!matched) foreach (KeyValuePair<string, float> s in saved) if (!IsModPrefab(s.Key)) elapsed = Mathf.Max(elapsed, s.Value);
        foreach (KeyValuePair<string, float> s in missing)
        {
            float left = s.Value - elapsed;
            GameObject prefab = ObjectDB.instance.GetItemPrefab(s.Key);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            // Expired foods and prefabs without an ItemDrop are skipped.
            if (left <= 0f || drop == null) continue;
            // No food is added once three are held.
            if (foods.Count >= 3) { Jotunn.Logger.LogInfo("vanilla-safe: no free food slot for " + s.Key); continue; }
            foods.Add(new Player.Food { m_name = s.Key, m_item = drop.m_itemData, m_time = left });
            have[s.Key] = left;
            RestoredFoods++;
            Jotunn.Logger.LogInfo("vanilla-safe: " + s.Key + " was dropped from your foods (played in vanilla?) - back with "
                + left.ToString("0", CultureInfo.InvariantCulture) + " s left");
        }
    }

    /// <summary>Puts equipped or pouched items that were parked in a regular cell on save (parked cell mark) back to their real cells.</summary>
    private static void ReturnToParked(Player p)
    {
        Inventory inv = p.GetInventory();
        if (inv == null) return;
        int w = inv.m_width, h = inv.m_height;
        // marked pairs each item with its recorded real cell; stayed keeps its current parked cell
        // as a fallback.
        List<KeyValuePair<ItemDrop.ItemData, Vector2i>> marked = new List<KeyValuePair<ItemDrop.ItemData, Vector2i>>();
        Dictionary<ItemDrop.ItemData, Vector2i> stayed = new Dictionary<ItemDrop.ItemData, Vector2i>();
        foreach (ItemDrop.ItemData it in inv.m_inventory)
        {
            if (it?.m_customData != null && it.m_customData.TryGetValue(ParkedAtKey, out string raw))
            {
                // The mark is removed from every item that has one. Items neither equipped nor in
                // a pouch keep their current cell.
                it.m_customData.Remove(ParkedAtKey);
                if (p.IsItemEquiped(it) || FefWornStash.PouchOf(it) >= 0) { marked.Add(new KeyValuePair<ItemDrop.ItemData, Vector2i>(it, ParseCell(raw))); stayed[it] = it.m_gridPos; }
            }
        }
        if (marked.Count == 0) return;
        // vacate the parked cells first, so a sibling cannot take a return cell
        foreach (KeyValuePair<ItemDrop.ItemData, Vector2i> e in marked) e.Key.m_gridPos = new Vector2i(-1, -1);
        List<ItemDrop.ItemData> pending = new List<ItemDrop.ItemData>();
        foreach (KeyValuePair<ItemDrop.ItemData, Vector2i> e in marked)
        {
            Vector2i c = e.Value;
            // The real cell is used only if it lies in one of the two extra rows, is within the
            // width and is free.
            if (c.y >= h && c.y < h + 2 && c.x >= 0 && c.x < w && inv.GetItemAt(c.x, c.y) == null) e.Key.m_gridPos = c;
            else pending.Add(e.Key);
        }
        foreach (ItemDrop.ItemData it in pending)
        {
            Vector2i c = stayed[it];
            // Fallbacks in order: the parked cell if valid and free, then the first free extra-row
            // cell, then FindEmptySlot, and finally the parked cell regardless.
            if (c.x < 0 || c.y < 0 || c.x >= w || c.y >= h + 2 || inv.GetItemAt(c.x, c.y) != null)
            {
                c = new Vector2i(-1, -1);
                for (int y = h; y < h + 2 && c.x < 0; y++) for (int x = 0; x < w; x++) if (inv.GetItemAt(x, y) == null) { c = new Vector2i(x, y); break; }
                if (c.x < 0) c = inv.FindEmptySlot(inv.TopFirst(it));
                if (c.x < 0) c = stayed[it];
            }
            it.m_gridPos = c;
        }
        // Raised once after all moves, and only when something was marked.
        inv.Changed(false, false);
    }

    /// <summary>Puts the items kept in the worn bag back into this mod's extra rows and wears what was worn; items without a free cell are added or dropped later.</summary>
    private static void RestoreLeftOut(Player p)
    {
        Inventory inv = p.GetInventory();
        if (inv == null) return;
        int w = inv.m_width, h = inv.m_height;
        bool any = false;
        if (p.m_customData.TryGetValue(WornKey, out string raw))
        {
            List<string> keep = new List<string>();
            List<ItemDrop.ItemData> rest = new List<ItemDrop.ItemData>();
            int moved = 0;
            // Each '|' bag loads on its own. A bag that fails to load is kept for a later load,
            // and the others are consumed.
            foreach (string bag in (raw ?? "").Split('|'))
            {
                if (string.IsNullOrEmpty(bag)) continue;
                Inventory lb = new Inventory(WornKey, null, w, h + 2);
                try { lb.Load(new ZPackage(bag)); }
                catch (Exception ex) { keep.Add(bag); Jotunn.Logger.LogWarning("vanilla-safe load (worn): " + ex.Message); continue; }
                foreach (ItemDrop.ItemData it in new List<ItemDrop.ItemData>(lb.m_inventory))
                {
                    // The equipped flag is cleared before the item joins the pack and re-applied
                    // through EquipItem, so equip state goes through the player.
                    bool wasEquipped = it.m_equipped;
                    it.m_equipped = false;
                    Vector2i c = it.m_gridPos;
                    // Same rule as ReturnToParked: keep the stored cell if it is a free extra-row
                    // cell, otherwise take the first free extra-row cell.
                    if (c.y < h || c.y >= h + 2 || c.x < 0 || c.x >= w || inv.GetItemAt(c.x, c.y) != null)
                    {
                        c = new Vector2i(-1, -1);
                        for (int y = h; y < h + 2 && c.x < 0; y++) for (int x = 0; x < w; x++) if (inv.GetItemAt(x, y) == null) { c = new Vector2i(x, y); break; }
                    }
                    // Items without a free extra-row cell are not added here; DropLater adds or
                    // drops them.
                    if (c.x < 0) { rest.Add(it); continue; }
                    it.m_gridPos = c;
                    inv.m_inventory.Add(it);
                    any = true;
                    moved++;
                    RestoredWorn++;
                    try { if (wasEquipped && !p.EquipItem(it, false)) it.m_equipped = false; }
                    catch (Exception ex) { it.m_equipped = false; Jotunn.Logger.LogWarning("vanilla-safe load (wear " + it.m_shared.m_name + "): " + ex.Message); }
                }
            }
            // Only unreadable bags stay stored; bags that were read are removed even if some of
            // their items went to DropLater.
            if (keep.Count > 0) p.m_customData[WornKey] = string.Join("|", keep);
            else p.m_customData.Remove(WornKey);
            if (rest.Count > 0) p.StartCoroutine(DropLater(p, rest));
            if (moved > 0) Jotunn.Logger.LogInfo("vanilla-safe: " + moved + " worn / food-pouch item(s) kept out of the saved pack are back");
        }
        if (any) inv.Changed(false, false);
    }

    /// <summary>
    /// A null string, a missing or leading comma, or a non-integer part all yield (-1,-1).
    /// </summary>
    private static Vector2i ParseCell(string s)
    {
        int comma = s != null ? s.IndexOf(',') : -1;
        if (comma > 0 && int.TryParse(s.Substring(0, comma), out int x) && int.TryParse(s.Substring(comma + 1), out int y)) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    /// <summary>
    /// Marked items are returned before the worn bag is unpacked, so their real extra-row cells are
    /// taken first. Skills and modded stacks share one try block; the other steps each have their
    /// own.
    /// </summary>
    public static void AfterLoad(Player p)
    {
        if (p == null || p.m_customData == null) return;
        try { ReturnToParked(p); }
        catch (Exception ex) { Jotunn.Logger.LogWarning("vanilla-safe load (parked): " + ex.Message); }
        try
        {
            if (p.m_customData.TryGetValue(SkillsKey, out string skStr) && !string.IsNullOrEmpty(skStr))
            {
                Skills skills = p.GetSkills();
                foreach (string tok in skStr.Split(';'))
                {
                    int eq = tok.IndexOf('=');
                    // In key=level:accumulator the first '=' and the last ':' separate the parts.
                    // An unparsable accumulator leaves 0.
                    int col = tok.LastIndexOf(':');
                    if (eq <= 0 || col <= eq) continue;
                    string key = tok.Substring(0, eq);
                    if (!float.TryParse(tok.Substring(eq + 1, col - eq - 1), NumberStyles.Float, CultureInfo.InvariantCulture, out float lvl)) continue;
                    float.TryParse(tok.Substring(col + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out float acc);
                    foreach (KeyValuePair<string, Skills.SkillType> cs in CustomSkills())
                    {
                        if (cs.Key != key) continue;
                        Skills.Skill s = skills?.GetSkill(cs.Value);
                        // A value is written only into a skill that has no progress now, and only
                        // a positive saved level, so progress made since is kept.
                        if (s == null || s.m_level > 0f || s.m_accumulator > 0f) continue;
                        if (lvl <= 0f) continue;
                        s.m_level = lvl;
                        s.m_accumulator = acc;
                        RestoredSkills++;
                        Jotunn.Logger.LogInfo("vanilla-safe: " + key + " was missing (played in vanilla?) - back to " + lvl.ToString("0.#", CultureInfo.InvariantCulture));
                    }
                }
            }
            if (p.m_customData.TryGetValue(ItemsKey, out string itStr) && !string.IsNullOrEmpty(itStr))
            {
                Inventory inv = p.GetInventory();
                if (inv == null) throw new Exception("no inventory");
                // The same size as at save time, so the stored package fits when loaded.
                Inventory mod = new Inventory("fef_vsafe", null, Math.Max(8, inv.GetWidth()), Math.Max(4, inv.GetHeight()));
                mod.Load(new ZPackage(itStr));
                HashSet<string> have = new HashSet<string>();
                foreach (ItemDrop.ItemData it in inv.GetAllItems())
                    if (it?.m_dropPrefab != null) have.Add(it.m_dropPrefab.name);
                List<ItemDrop.ItemData> leftover = new List<ItemDrop.ItemData>();
                int added = 0;
                // only stacks whose prefab the pack no longer holds are put back;
                // anything that does not fit is retried later and otherwise dropped at the player's feet
                foreach (ItemDrop.ItemData it in new List<ItemDrop.ItemData>(mod.GetAllItems()))
                {
                    if (it?.m_dropPrefab == null || have.Contains(it.m_dropPrefab.name)) continue;
                    // Stored clones come back unequipped, and a further clone is the one added to
                    // the pack.
                    it.m_equipped = false;
                    ItemDrop.ItemData add = it.Clone();
                    if (inv.AddItem(add)) { RestoredItems++; added++; }
                    else leftover.Add(it.Clone());
                }
                if (added > 0) Jotunn.Logger.LogInfo("vanilla-safe: put back " + added + " modded item stack(s) the vanilla game had dropped.");
                if (leftover.Count > 0) p.StartCoroutine(DropLater(p, leftover));
            }
        }
        catch (Exception ex)
        {
            Jotunn.Logger.LogWarning("vanilla-safe load: " + ex.Message);
        }
        try { RestoreLeftOut(p); }
        catch (Exception ex) { Jotunn.Logger.LogWarning("vanilla-safe load (worn): " + ex.Message); }
        try { RestoreFoods(p); }
        catch (Exception ex) { Jotunn.Logger.LogWarning("vanilla-safe load (foods): " + ex.Message); }
    }

    /// <summary>
    /// Waits in one-second steps for up to 30 seconds while the player is teleporting or off the
    /// ground, then 3 more seconds. Each item is then added to the pack or dropped in front of and
    /// above the player, with one message if anything was dropped.
    /// </summary>
    private static IEnumerator DropLater(Player p, List<ItemDrop.ItemData> items)
    {
        float until = Time.time + 30f;
        while (p != null && Time.time < until && (p.IsTeleporting() || !p.IsOnGround())) yield return new WaitForSeconds(1f);
        yield return new WaitForSeconds(3f);
        if (p == null) yield break;
        int dropped = 0;
        foreach (ItemDrop.ItemData it in items)
        {
            if (p.GetInventory().AddItem(it)) RestoredItems++;
            else
            {
                ItemDrop.DropItem(it, it.m_stack, p.transform.position + p.transform.forward + Vector3.up, Quaternion.identity);
                DroppedItems++;
                dropped++;
            }
        }
        if (dropped > 0) p.Message(MessageHud.MessageType.Center, FefLoc.L("Your pack was full - modded items from before you played in vanilla are at your feet."));
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.Save))]
public static class FefVanillaSafe_Save_Patch
{
    /// <summary>
    /// The lowest priority places this prefix after the others, so the pack is rearranged right
    /// before the original Save.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    private static void Prefix(Player __instance, out FefVanillaSafe.SaveUndo __state) { __state = FefVanillaSafe.BeforeSave(__instance); }
    /// <summary>
    /// A finalizer runs whether Save returned or threw; a null state from BeforeSave is ignored by
    /// UndoSave.
    /// </summary>
    private static void Finalizer(Player __instance, FefVanillaSafe.SaveUndo __state) { try { FefVanillaSafe.UndoSave(__instance, __state); } catch (Exception ex) { Jotunn.Logger.LogWarning("vanilla-safe save undo: " + ex.Message); } }
}

[HarmonyPatch(typeof(Player), nameof(Player.Load))]
public static class FefVanillaSafe_Load_Patch
{
    [HarmonyPriority(Priority.Low)]
    private static void Postfix(Player __instance)
    {
        // Runs for the local player, or for any player while no local player is set yet.
        if (__instance == Player.m_localPlayer || Player.m_localPlayer == null) FefVanillaSafe.AfterLoad(__instance);
    }
}
