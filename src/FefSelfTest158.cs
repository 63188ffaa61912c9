/*
 * Runs an in-game round trip over a character's save, checking that worn and pouched items kept
 * outside the 8 x 4 pack grid survive both a modded load and a simulated vanilla load. Steps
 * yields one step at a time through the supplied Step callback: snapshot and clear the character,
 * build a known set-up, save, load it back modded, load it as vanilla and then modded, save while
 * still vanilla, and finally restore the snapshot. Parse turns the bytes from player.Save into the
 * parts under test, and Load replays them onto the live player, dropping what vanilla would drop.
 * Sig, Diff and Comparable turn the pack into sorted strings so that two states compare by value.
 * Later steps depend on state set by earlier ones (want, ready, the snapshot), so the steps must
 * run in order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    // v1.5.8. The parked mod gear used to come back to your FEET in vanilla - only the copy in the
    // save's own custom data survived the trip out. v1.5.8 mirrors every parked item and every kept-out
    // food timer there too, and gives them back when the mod loads the save again.
    //
    // Checked on a save of its own, so a character you care about isn't touched:
    //   put your character aside, then wear a full set, fill both food pouches, load a full pack and two
    //   foods, and train Flying
    //   save - the saved pack holds the whole pack on its 8 x 4 grid, nothing off it, the kept-out
    //   items under fef_vsafe_worn, the foods mirrored under fef_vsafe_foods
    //   the save loaded back with the mod gives back the same pack, the same foods, the same Flying,
    //   and the kept-out list is gone from the character
    //   the same save loaded AS VANILLA puts nothing at your feet, the unknown items are gone, the
    //   foods are spent past their own timers; loaded back with the mod everything is back, and the
    //   kept-out list is gone
    //   a save taken while it was still loaded as vanilla, loaded back with the mod - kept out for
    //   vanilla is not lost, the items are back and do not exist twice
    //   the character the test started as is back
    public static class FefSelfTest158
    {
        /// <summary>
        /// Every check in the test goes through this helper, so the first failed condition stops
        /// the test with its message.
        /// </summary>
        private static void E(bool ok, string what)
        {
            if (!ok) throw new Exception(what);
        }

        // Only the parts of a save this test needs; the rest are read so the offset stays right and
        // the full read at the end proves nothing is left over.
        private class Saved
        {
            /// <summary>
            /// Key is the int from ItemData.Load's tuple, which Load later passes to GetItemPrefab;
            /// the value holds the item with its saved grid position and custom data.
            /// </summary>
            public readonly List<KeyValuePair<int, ItemDrop.ItemData>> Items = new List<KeyValuePair<int, ItemDrop.ItemData>>();
            public readonly List<KeyValuePair<string, float>> Foods = new List<KeyValuePair<string, float>>();
            /// <summary>
            /// x holds the skill level and y the accumulator; the accumulator is 0 when the save's
            /// skill block predates it.
            /// </summary>
            public readonly List<KeyValuePair<Skills.SkillType, Vector2>> Skills = new List<KeyValuePair<Skills.SkillType, Vector2>>();
            public readonly Dictionary<string, string> Custom = new Dictionary<string, string>();
        }

        /// <summary>
        /// Reads the package strictly in the order the save writes it. Fields the test doesn't
        /// check are read and thrown away, because skipping one would shift every later read.
        /// </summary>
        private static Saved Parse(byte[] data)
        {
            var s = new Saved();
            var z = new ZPackage(data);
            int ver = z.ReadInt();
            // Any other version throws here rather than misreading the bytes that follow.
            E(ver == 33, "player save version " + ver + " - this reader follows version 33 (Player.Save changed?)");
            z.ReadSingle(); z.ReadSingle(); z.ReadSingle(); z.ReadSingle();
            z.ReadString();
            z.ReadSingle();
            // The item version read here is passed to each ItemData.Load call, so every item is
            // decoded with the layout it was written with.
            int itemver = z.ReadInt();
            int n = z.ReadUShort();
            for (int i = 0; i < n; i++)
            {
                var item = ItemDrop.ItemData.Load(z, (Version.Item)itemver);
                s.Items.Add(new KeyValuePair<int, ItemDrop.ItemData>(item.Item1, item.Item2));
            }
            n = z.ReadInt();
            for (int i = 0; i < n; i++) z.ReadString();
            n = z.ReadInt();
            for (int i = 0; i < n; i++) { z.ReadString(); z.ReadInt(); }
            // Five string lists in a row, all skipped.
            for (int s5 = 0; s5 < 5; s5++)
            {
                n = z.ReadInt();
                for (int i = 0; i < n; i++) z.ReadString();
            }
            n = z.ReadInt();
            for (int i = 0; i < n; i++) { z.ReadString(); z.ReadString(); }
            z.ReadString(); z.ReadString(); z.ReadVector3(); z.ReadVector3();
            z.ReadInt();
            // Foods come as name and remaining time pairs, in the order they are stored.
            n = z.ReadInt();
            for (int i = 0; i < n; i++)
            {
                string name = z.ReadString();
                s.Foods.Add(new KeyValuePair<string, float>(name, z.ReadSingle()));
            }
            int skillver = z.ReadInt();
            n = z.ReadInt();
            for (int i = 0; i < n; i++)
            {
                var type = (Skills.SkillType)z.ReadInt();
                float level = z.ReadSingle();
                // A skill block below version 2 has no accumulator, so 0 stands in for it and the
                // read position stays aligned.
                float acc = skillver >= 2 ? z.ReadSingle() : 0f;
                s.Skills.Add(new KeyValuePair<Skills.SkillType, Vector2>(type, new Vector2(level, acc)));
            }
            // The character's custom data, which holds the fef_vsafe_worn and fef_vsafe_foods
            // mirrors the later steps look for.
            n = z.ReadInt();
            for (int i = 0; i < n; i++)
            {
                string key = z.ReadString();
                s.Custom[key] = z.ReadString();
            }
            z.ReadSingle(); z.ReadSingle(); z.ReadSingle();
            z.ReadByteArray();
            // A leftover byte count means the reader and the writer disagree about the layout, so
            // this throws instead of returning a partial parse.
            E(z.GetPos() == z.Size(), "the save has " + (z.Size() - z.GetPos()) + " bytes past what Player.Load reads");
            return s;
        }

        // What Player.Load does with what this save says, minus the parts that need a live world.
        private class Trip
        {
            /// <summary>
            /// Items whose prefab is unknown or belongs to the mod, in a vanilla load only.
            /// </summary>
            public int Deleted;
            /// <summary>
            /// Items whose saved cell lies outside the pack's width and height, in a vanilla load
            /// only.
            /// </summary>
            public int AtYourFeet;
            public int FoodsSkipped;
            public int SkillsSkipped;
        }

        /// <summary>
        /// Replaces the player's pack, foods, skills and custom data with the saved ones. With
        /// vanilla false everything goes back as saved; with vanilla true it drops mod items,
        /// off-grid items, mod foods and unknown skills, and takes digest seconds off each food.
        /// </summary>
        private static Trip Load(Player p, Saved s, bool vanilla, float digest)
        {
            var trip = new Trip();
            var inv = p.GetInventory();
            // Width and height are read before the pack is cleared; the off-grid check below
            // compares saved positions against them.
            int width = inv.m_width;
            int height = inv.m_height;
            // Items are unequipped before the list is cleared, so nothing stays marked as worn
            // after its item has left the pack.
            p.UnequipAllItems();
            inv.m_inventory.Clear();

            foreach (var kv in s.Items)
            {
                var prefab = ObjectDB.instance.GetItemPrefab(kv.Key);
                if (vanilla && (prefab == null || FefVanillaSafe.IsModPrefab(prefab.name)))
                {
                    trip.Deleted++;
                    continue;
                }
                var item = kv.Value;
                // This is what ItemData.Load does with a cell that isn't there any more.
                if (vanilla && (item.m_gridPos.x < 0 || item.m_gridPos.y < 0 || item.m_gridPos.x >= width || item.m_gridPos.y >= height))
                {
                    trip.AtYourFeet++;
                    continue;
                }
                inv.AddItem(kv.Key, item, true);
            }

            p.m_foods.Clear();
            foreach (var f in s.Foods)
            {
                var prefab = ObjectDB.instance.GetItemPrefab(f.Key);
                // A food with no prefab is skipped in both modes; a mod food is skipped only in
                // vanilla.
                bool kept = prefab == null || (vanilla && FefVanillaSafe.IsModPrefab(f.Key));
                if (kept)
                {
                    trip.FoodsSkipped++;
                    continue;
                }
                // With a 120 s digest, meat saved at 1000 s comes back at 880 s; a food at 100 s
                // would reach -20, and the next line drops it without counting it as skipped.
                float left = f.Value - (vanilla ? digest : 0f);
                if (left <= 0f) continue;
                p.m_foods.Add(new Player.Food { m_name = f.Key, m_item = prefab.GetComponent<ItemDrop>().m_itemData, m_time = left });
            }

            var skills = p.GetSkills();
            skills.m_skillData.Clear();
            foreach (var kv in s.Skills)
            {
                // Only in vanilla are skill values outside the SkillType enum counted and left
                // out.
                if (vanilla && !Enum.IsDefined(typeof(Skills.SkillType), kv.Key)) { trip.SkillsSkipped++; continue; }
                var sk = skills.GetSkill(kv.Key);
                // GetSkill may return null, in which case that saved skill is not applied.
                if (sk != null) { sk.m_level = kv.Value.x; sk.m_accumulator = kv.Value.y; }
            }
            p.m_customData.Clear();
            foreach (var kv in s.Custom) p.m_customData[kv.Key] = kv.Value;

            // Gear is equipped again from the loaded pack before the inventory is marked changed.
            p.EquipInventoryItems();
            inv.Changed(false, false);
            return trip;
        }

        private static string Name(ItemDrop.ItemData i)
        {
            // Uses the drop prefab name when there is one, otherwise the shared item name.
            return i.m_dropPrefab != null ? i.m_dropPrefab.name : i.m_shared.m_name;
        }

        private static List<string> Sig(Player p)
        {
            var inv = p.GetInventory();
            return inv.m_inventory.Select(i =>
            {
                string custom = i.m_customData == null ? "" : string.Join(",", i.m_customData.OrderBy(k => k.Key).Select(k => k.Key + "=" + k.Value));
                return Name(i) + " x" + i.m_stack + " q" + i.m_quality + " d" + Mathf.RoundToInt(i.m_durability)
                       + (p.IsItemEquiped(i) ? " worn" : "")
                       + (custom.Length > 0 ? " {" + custom + "}" : "")
                       + (i.m_gridPos.y >= inv.m_height ? " @" + i.m_gridPos.x + "," + i.m_gridPos.y : "");
            }).OrderBy(x => x, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// Treats both lists as multisets: Remove takes out one match at a time, so a duplicate in
        /// got with only one copy in want is reported as extra.
        /// </summary>
        private static string Diff(List<string> want, List<string> got)
        {
            var left = new List<string>(want);
            var extra = new List<string>();
            foreach (string g in got) { if (!left.Remove(g)) extra.Add(g); }
            return "missing [" + string.Join("; ", left) + "] extra [" + string.Join("; ", extra) + "]";
        }

        private static string Foods(Player p)
        {
            return string.Join(", ", p.m_foods.Select(f => f.m_name + " " + f.m_time.ToString("0.#", CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Returns -1 when no food of that name is active, which can never be within 0.5 of a real
        /// expected time.
        /// </summary>
        private static float FoodTime(Player p, string name)
        {
            var f = p.m_foods.FirstOrDefault(x => x.m_name == name);
            return f == null ? -1f : f.m_time;
        }

        /// <summary>
        /// Runs the step sequence as an IEnumerator so it can be driven as a coroutine, passing on
        /// whatever each Step call returns.
        /// </summary>
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            foreach (object step in Steps(player, Step, Log))
                yield return step;
        }

        private static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            // Four vanilla armor pieces, worn at row 3, columns 0 to 3, during set-up.
            string[] armor = { "ArmorLeatherChest", "ArmorLeatherLegs", "HelmetLeather", "CapeDeerHide" };
            // The snapshot taken by the first step (items, worn items, positions, foods, custom
            // data, skills); the last step puts it back.
            List<ItemDrop.ItemData> mine = null;
            Inventory inv = player.GetInventory();
            List<ItemDrop.ItemData> mineWorn = null;
            var minePos = new Dictionary<ItemDrop.ItemData, Vector2i>();
            List<Player.Food> mineFoods = null;
            Dictionary<string, string> mineData = null;
            List<KeyValuePair<Skills.SkillType, Vector2>> mineSkills = null;
            bool ready = false;
            yield return Step("v158 put your character aside, an empty pack", () =>
            {
                mine = inv.m_inventory.ToList();
                mineWorn = mine.Where(i => player.IsItemEquiped(i)).ToList();
                foreach (var i in mine) minePos[i] = i.m_gridPos;
                // Foods are copied into new Food objects, so edits to the live list during the
                // test leave the snapshot as it was.
                mineFoods = player.m_foods.Select(f => new Player.Food { m_name = f.m_name, m_item = f.m_item, m_time = f.m_time, m_health = f.m_health, m_stamina = f.m_stamina, m_eitr = f.m_eitr }).ToList();
                mineData = new Dictionary<string, string>(player.m_customData);
                mineSkills = player.GetSkills().m_skillData.Select(kv => new KeyValuePair<Skills.SkillType, Vector2>(kv.Key, new Vector2(kv.Value.m_level, kv.Value.m_accumulator))).ToList();
                Log("  put aside " + mine.Count + " items (" + mineWorn.Count + " worn), foods: " + Foods(player));
                player.UnequipAllItems();
                inv.m_inventory.Clear();
                inv.Changed(false, false);
                // The test fails early unless worn items are taken off the grid; otherwise there
                // would be nothing parked to save.
                E(FefWornStash.Active, "worn items don't leave the grid here ([UI] WornItemsLeaveGrid / CharacterPanel off, or another inventory mod) - nothing to test");
                E(inv.m_width == 8 && inv.m_height == 4, "the pack is " + inv.m_width + " x " + inv.m_height + ", this test is for 8 x 4");
                // All needed prefabs are checked up front, so a missing one fails here with its
                // name rather than partway through set-up.
                foreach (string need in armor.Concat(new[] { "FEF_SRD_Rations", "FEF_SRD_BootsSpeed", "FEF_SRD_PotionHealing", "CookedMeat", "Club", "Wood" }))
                    E(ObjectDB.instance.GetItemPrefab(need) != null, "no item prefab " + need);
            }, 1f);

            // Everything worn, both food pouches in use, a full pack, two foods, and Flying trained.
            yield return Step("v158 set up: worn gear, both food pouches, a full pack, two foods, Flying", () =>
            {
                for (int a = 0; a < armor.Length; a++)
                {
                    var item = Put(armor[a], 1, a, 3);
                    E(player.EquipItem(item, false), "couldn't wear " + armor[a]);
                }
                // With the four armor pieces, the modded boots and the two pouches, this makes the
                // 7 items Reconcile is expected to park.
                E(player.EquipItem(Put("FEF_SRD_BootsSpeed", 1, 4, 3), false), "couldn't wear FEF_SRD_BootsSpeed");
                // The pouch items go into slots 0 and 1, with 5 cooked meat and 3 rations.
                FefWornStash.SetPouch(Put("CookedMeat", 5, 5, 3), 0);
                FefWornStash.SetPouch(Put("FEF_SRD_Rations", 3, 6, 3), 1);
                FefWornStash.Reconcile(player, true);
                int parked = FefWornStash.Parked(inv);
                Log("  " + FefWornStash.Describe(player));
                E(parked == 7, "parked " + parked + " of the 7 worn / pouched items");
                Put("FEF_SRD_PotionHealing", 3, 0, 1);
                Put("Wood", 30, 1, 1);
                int clubs = 0;
                // Every empty cell gets a club except (6,2) and (7,2), so exactly two grid cells
                // stay free for the save to lend to parked items.
                for (int y = 0; y < 4; y++)
                    for (int x = 0; x < 8; x++)
                        if (inv.GetItemAt(x, y) == null && !(y == 2 && x >= 6))
                        {
                            Put("Club", 1, x, y);
                            clubs++;
                        }
                // 32 is the 8 x 4 grid; the count takes only items with y below 4 and leaves
                // parked rows out.
                Log("  " + clubs + " clubs, empty cells in the grid: " + (32 - inv.m_inventory.Count(i => i.m_gridPos.y < 4)));
                player.m_foods.Clear();
                player.m_foods.Add(new Player.Food { m_name = "CookedMeat", m_item = ObjectDB.instance.GetItemPrefab("CookedMeat").GetComponent<ItemDrop>().m_itemData, m_time = 1000f });
                player.m_foods.Add(new Player.Food { m_name = "FEF_SRD_Rations", m_item = ObjectDB.instance.GetItemPrefab("FEF_SRD_Rations").GetComponent<ItemDrop>().m_itemData, m_time = 900f });
                var sk = player.GetSkills().GetSkill(FefFlyingSkill.Type);
                sk.m_level = 12.5f;
                sk.m_accumulator = 0.25f;
                inv.Changed(false, false);
                ready = true;
            }, 1f);

            List<string> want = null;
            float wantMeat = 0f, wantRations = 0f, wantFly = 0f;
            yield return Step("v158 save: the live pack untouched, the saved pack has no parked rows", () =>
            {
                E(ready, "not set up");
                want = Sig(player);
                wantMeat = FoodTime(player, "CookedMeat");
                wantRations = FoodTime(player, "FEF_SRD_Rations");
                // want, the food times and the Flying level are the reference that the modded and
                // vanilla loads are compared against.
                wantFly = player.GetSkills().GetSkill(FefFlyingSkill.Type).m_level;

                var saved = Parse(Save("save"));
                // Any saved item at y >= 4 or x >= 8 would be one vanilla drops at the player's
                // feet.
                int outside = saved.Items.Count(kv => kv.Value.m_gridPos.y >= 4 || kv.Value.m_gridPos.x >= 8);
                int amongCells = saved.Items.Count(kv => kv.Value.m_customData.ContainsKey("fef_vsafe_parked"));
                int keptOut = KeptOut(saved);
                Log("  saved: " + saved.Items.Count + " items, " + outside + " outside the grid, " + amongCells + " lent a grid cell, " + keptOut + " kept out in custom data; foods " + string.Join(", ", saved.Foods.Select(f => f.Key)) + "; mirror " + (saved.Custom.TryGetValue("fef_vsafe_foods", out string fm) ? fm : "(none)"));
                E(outside == 0, outside + " items saved outside the 8 x 4 grid - vanilla drops them at your feet");
                // The two free cells hold two parked items marked fef_vsafe_parked; the other 5 go
                // into the kept-out list, and 30 grid items plus 2 lent make the 32 saved.
                E(amongCells == 2, amongCells + " parked items lent a grid cell, 2 free cells");
                E(keptOut == 5, keptOut + " items kept out of the saved pack, expected 5 (2 armor, the meat pouch, the modded boots and rations)");
                E(saved.Items.Count == 32, saved.Items.Count + " items in the saved pack, expected the full 32");
                E(saved.Custom.ContainsKey("fef_vsafe_foods"), "no foods mirror in the save");
            }, 1f);

            yield return Step("v158 the save loaded with the mod gives back the same character", () =>
            {
                E(want != null, "no save");
                // Food times are read again here, so the comparison uses the state right before
                // this save.
                wantMeat = FoodTime(player, "CookedMeat");
                wantRations = FoodTime(player, "FEF_SRD_Rations");
                var saved = Parse(Save("modded trip"));
                // A modded load takes no digest, so the foods should come back within 0.5 s of
                // what they were.
                Load(player, saved, false, 0f);
                // AfterLoad runs before Reconcile, as in the vanilla step below; the check after
                // this expects fef_vsafe_worn to be gone from the character.
                FefVanillaSafe.AfterLoad(player);
                FefWornStash.Reconcile(player, true);
                var got = Sig(player);
                Log("  foods: " + Foods(player) + "; " + FefWornStash.Describe(player));
                E(got.SequenceEqual(want), "not the same pack: " + Diff(want, got));
                E(Mathf.Abs(FoodTime(player, "CookedMeat") - wantMeat) < 0.5f && Mathf.Abs(FoodTime(player, "FEF_SRD_Rations") - wantRations) < 0.5f, "foods changed: " + Foods(player));
                E(Mathf.Abs(player.GetSkills().GetSkill(FefFlyingSkill.Type).m_level - wantFly) < 0.01f, "Flying changed");
                E(!player.m_customData.ContainsKey("fef_vsafe_worn"), "the kept-out list is still on the character after loading it");
            }, 1f);

            // The save as vanilla would read it, then back with the mod.
            yield return Step("v158 to vanilla and back: nothing at your feet, nothing lost", () =>
            {
                E(want != null, "no save");
                // The restore counters are read first, so the log shows only what this step
                // restored.
                int beforeWorn = FefVanillaSafe.RestoredWorn;
                int beforeFoods = FefVanillaSafe.RestoredFoods;
                wantMeat = FoodTime(player, "CookedMeat");
                wantRations = FoodTime(player, "FEF_SRD_Rations");
                // Simulates 120 s of play in vanilla: foods lose 120 s and mod items are deleted.
                var trip = Load(player, Parse(Save("vanilla trip")), true, 120f);
                var label = inv.m_inventory.Where(i => player.IsItemEquiped(i)).Select(Name).ToList();
                Log("  in vanilla: " + inv.m_inventory.Count + " items, " + trip.Deleted + " deleted (prefab unknown), " + trip.AtYourFeet + " dropped at your feet, " + trip.FoodsSkipped + " foods and " + trip.SkillsSkipped + " skills skipped; wearing " + string.Join(", ", label) + "; foods " + Foods(player));
                E(trip.AtYourFeet == 0, trip.AtYourFeet + " items dropped at your feet in vanilla");
                // Only two worn pieces are expected to come back in vanilla.
                E(label.Count == 2, "vanilla wears " + label.Count + " pieces, 2 fit in the pack");
                FefVanillaSafe.AfterLoad(player);
                FefWornStash.Reconcile(player, true);
                var same = Sig(player);
                Log("  back with the mod: foods " + Foods(player) + "; " + FefWornStash.Describe(player) + "; restored worn " + (FefVanillaSafe.RestoredWorn - beforeWorn) + ", foods " + (FefVanillaSafe.RestoredFoods - beforeFoods));
                E(want.SequenceEqual(same), "not the same pack: " + Diff(want, same));
                // Both foods are expected 120 s lower, e.g. meat read at 1000 s comes back at 880
                // s, including the modded rations the vanilla load skipped.
                E(Mathf.Abs(FoodTime(player, "CookedMeat") - (wantMeat - 120f)) < 0.5f, "meat: " + Foods(player));
                E(Mathf.Abs(FoodTime(player, "FEF_SRD_Rations") - (wantRations - 120f)) < 0.5f, "the modded food isn't back with " + (wantRations - 120f) + " s: " + Foods(player));
                E(Mathf.Abs(player.GetSkills().GetSkill(FefFlyingSkill.Type).m_level - wantFly) < 0.01f, "Flying not back");
                E(!player.m_customData.ContainsKey("fef_vsafe_worn"), "the kept-out list is still on the character");
            }, 1f);

            yield return Step("v158 vanilla, then a save before the mod put things back: kept, not lost or doubled", () =>
            {
                E(want != null, "no save");
                // The vanilla load is not followed by AfterLoad, so the next save is taken from a
                // character still in its vanilla state.
                Load(player, Parse(Save("first trip")), true, 0f);
                var save2 = Parse(Save("second save"));
                int still = KeptOut(save2);
                // The kept-out list has to survive a save taken in that state, still counting 5
                // items.
                E(still == 5, "the second save keeps " + still + " of the 5 items still out");
                Load(player, save2, false, 0f);
                FefVanillaSafe.AfterLoad(player);
                FefWornStash.Reconcile(player, true);
                // Comparable drops the healing potion lines and the cell suffix before comparing,
                // so this step checks identity and count but not where parked items sit.
                var wanted = Comparable(want);
                var back = Comparable(Sig(player));
                E(wanted.SequenceEqual(back), "not the same pack: " + Diff(wanted, back));
            }, 1f);

            yield return Step("v158 your character back", () =>
            {
                // If the first step never ran, there is no snapshot to put back.
                if (mine == null) return;
                player.UnequipAllItems();
                inv.m_inventory.Clear();
                foreach (var i in mine)
                {
                    i.m_gridPos = minePos[i];
                    // The flag is cleared so that the EquipItem calls below equip the snapshotted
                    // worn items from scratch.
                    i.m_equipped = false;
                    inv.m_inventory.Add(i);
                }
                foreach (var i in mineWorn) player.EquipItem(i, false);
                inv.Changed(false, false);
                player.m_foods.Clear();
                player.m_foods.AddRange(mineFoods);
                player.m_customData.Clear();
                foreach (var kv in mineData) player.m_customData[kv.Key] = kv.Value;
                var sk = player.GetSkills();
                // Skill data is cleared, then only skills that GetSkill returns are given their
                // saved level and accumulator.
                sk.m_skillData.Clear();
                foreach (var kv in mineSkills)
                {
                    var s = sk.GetSkill(kv.Key);
                    if (s != null) { s.m_level = kv.Value.x; s.m_accumulator = kv.Value.y; }
                }
                FefWornStash.Reconcile(player, true);
                Log("  back: " + inv.m_inventory.Count + " items, foods " + Foods(player));
                // Only the item count is checked against the snapshot; worn state and positions
                // are not.
                E(inv.m_inventory.Count == mine.Count, "your pack has " + inv.m_inventory.Count + " of " + mine.Count + " items");
            }, 1f);

            Log("selftest done: v158 roundtrip.");

            ItemDrop.ItemData Put(string name, int stack, int x, int y)
            {
                // Fails unless the add succeeded and the target cell is filled; the item returned
                // is read back from that cell.
                E(inv.AddItem(name, stack, 1, 0, 0L, "", new Vector2i(x, y), false, false, true) != null && inv.GetItemAt(x, y) != null, "couldn't put " + name + " at " + x + "," + y);
                return inv.GetItemAt(x, y);
            }

            string PackNow()
            {
                // The cell of every item in list order, so the save check notices a move even when
                // Sig stays the same.
                return string.Join(";", inv.m_inventory.Select(i => i.m_gridPos.x + "," + i.m_gridPos.y));
            }

            // Saves the live player and checks that saving left the pack, the item positions and
            // fef_vsafe_worn as they were before the call, whether the key was there or not.
            byte[] Save(string what)
            {
                var before = Sig(player);
                string packBefore = PackNow();
                bool hadWorn = player.m_customData.TryGetValue("fef_vsafe_worn", out string wornBefore);
                var z = new ZPackage();
                player.Save(z);

                var after = Sig(player);
                E(before.SequenceEqual(after), what + ": saving changed the live pack: " + Diff(before, after));
                E(packBefore == PackNow(), what + ": saving moved items in the live pack");
                player.m_customData.TryGetValue("fef_vsafe_worn", out string wornAfter);
                E(hadWorn == player.m_customData.ContainsKey("fef_vsafe_worn") && wornBefore == wornAfter, what + ": saving left its kept-out list on the live character");
                return z.GetArray();
            }
        }

        private static int KeptOut(Saved s)
        {
            // A missing or empty fef_vsafe_worn entry counts as zero kept-out items.
            if (!s.Custom.TryGetValue("fef_vsafe_worn", out string kept) || string.IsNullOrEmpty(kept)) return 0;
            int n = 0;
            // Each part split on '|' is loaded into its own 8 x 6 inventory and its items are
            // counted, e.g. parts with 3 and 2 items give 5.
            foreach (string pkg in kept.Split('|'))
            {
                var bag = new Inventory("v158", null, 8, 6);
                bag.Load(new ZPackage(pkg));
                n += bag.m_inventory.Count;
            }
            return n;
        }

        /// <summary>
        /// Removes FEF_SRD_PotionHealing lines, cuts each line at its last " @" to drop the cell,
        /// and sorts again, since trimming can change the order.
        /// </summary>
        internal static List<string> Comparable(IEnumerable<string> list)
        {
            return list.Where(x => !x.StartsWith("FEF_SRD_PotionHealing ", StringComparison.Ordinal)).Select(x =>
            {
                int at = x.LastIndexOf(" @", StringComparison.Ordinal);
                return at < 0 ? x : x.Substring(0, at);
            }).OrderBy(x => x, StringComparer.Ordinal).ToList();
        }
    }
}
