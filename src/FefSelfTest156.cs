/*
 * Builds a test site high above the terrain near a fixed origin: a plateau, a walled house with a
 * workbench, a forge in the yard and a chest outside the doorway. It then spawns one companion and
 * walks it through a run of timed steps. Each step wears chosen gear down to a fraction of its
 * maximum durability, restarts the companion's worker, polls every frame until the gear is mended
 * or a timeout passes, and asserts the outcome through E. Locals declared in Steps are captured by
 * the step lambdas and local functions, so values set in one step (the companion, the stations,
 * the repair counters) are read by later ones and the steps must run in the order written. The
 * static helpers at the end decide which station mends an item, describe items for the log and
 * make worn copies of items.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace;

/// <summary>
/// Mending at work: hirelings repair the damaged gear in their packs at a station that does it - the
/// inventory window's own rule - and keep working. Every case ends with the gear checked, and the pack
/// is re-read from its saved bytes.
/// </summary>
public static class FefSelfTest156
{
    /// <summary>
    /// Every check in this test goes through here with its condition and a failure message; what
    /// happens on failure is decided by FefSelfTest151.E.
    /// </summary>
    private static void E(bool ok, string what) { FefSelfTest151.E(ok, what); }

    /// <summary>Test 156: mending at the workbench and the forge, what is saved, the game's repair rule, one trip per station.</summary>
    public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
    {
        // Replays each object Steps produces, so the caller can drive the whole sequence as one
        // IEnumerator.
        foreach (object b in Steps(player, Step, Log)) yield return b;
    }

    /// <summary>
    /// Each Step action runs only when the caller advances the enumerator, so the locals below act
    /// as shared state between steps. The polling loops between steps yield null to wait a frame.
    /// </summary>
    private static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
    {
        FefHireling? h = null;
        // Site origin; V builds world positions from offsets to it, and Pos turns world positions
        // back into those offsets.
        Vector3 O = new Vector3(-21, 0, 60);
        // Stays 0 until the site step computes the plateau height, so V and Pos are only
        // meaningful after that step.
        float Y0 = 0;
        CraftingStation? bench = null, forge = null;
        Container? chest = null;
        Vector3 you = Vector3.zero;
        // The "worn to 20%" fraction used by steps 2, 3 and 5.
        const float frac = 0.2f;
        // Example: a world point at (O.x+24.3, Y0+1, O.z+12) is logged as "(24.3, 1.0, 12.0)".
        string Pos(Vector3 p) => "(" + (p.x - O.x).ToString("0.0") + ", " + (p.y - Y0).ToString("0.0") + ", " + (p.z - O.z).ToString("0.0") + ")";

        Vector3 V(float x, float y, float z) => new(O.x + x, Y0 + y, O.z + z);

        yield return Step("v156 start", () =>
        {
            Log("  repairs as you'd see them: a house with a workbench, a forge in the yard, a chest to work from");
        }, 0.3f);

        yield return Step("v156 clean slate, the site, a companion", () =>
        {
            // Quits every existing companion and empties the saved roster, so the companion
            // spawned below is the only one and FirstOrDefault in the next step picks it.
            foreach (var w in FefHire.Mine(player).ToList()) w.Quit("selftest");
            FefHire.SaveRoster(player, new List<FefHire.RosterEntry>());
            FefSelfTest145.ClearCourse();

            // Samples the ground on a 4 m grid, with 16 x positions from -12 to 48 and 14 z
            // positions from -12 to 40, keeping the highest value seen. A failing WorldGenerator
            // lookup is ignored for that sample.
            float ground = -10000f;
            for (float dx = -12; dx <= 50; dx += 4)
                for (float dz = -12; dz <= 40; dz += 4)
                {
                    float gx = O.x + dx, gz = O.z + dz;
                    float g = ZoneSystem.instance.GetGroundHeight(new Vector3(gx, 0, gz));
                    try { if (WorldGenerator.instance != null) g = Mathf.Max(g, WorldGenerator.instance.GetHeight(gx, gz)); } catch { }
                    ground = Mathf.Max(ground, g);
                }
            // Puts the plateau 12 m above the highest ground and the water level, rounded up.
            // Example: ground 31.4 and water 30 give ceil(43.4) = 44.
            Y0 = Mathf.Ceil(Mathf.Max(ground, ZoneSystem.instance.m_waterLevel) + 12f);
            // Fills FefSelfTest145's shared s_solid and s_mat before any box is made below; if the
            // template lookup throws, s_mat is left null instead of failing the step.
            FefSelfTest145.s_solid = LayerMask.NameToLayer("static_solid");
            try { FefSelfTest145.s_mat = FefRealmBuild.MainMaterial(FefRealmBuild.Tpl("stone_floor_2x2", "stone_wall_1x1", "wood_floor")); }
            catch { FefSelfTest145.s_mat = null; }

            // plateau 40 by 30 m; the house is 6x6 inside, the forge stands in the yard
            FefSelfTest156.der(V(0, -1, 0), V(40, 0, 30));

            // the house: four walls, a doorway on the west side, and a roof
            FefSelfTest156.der(V(20, 0, 10), V(26, 3, 10.3f));
            // North wall, 0.3 m thick; the south wall above it sits at z 10 to 10.3, so the inside
            // runs from z 10.3 to 15.7.
            FefSelfTest156.der(V(20, 0, 15.7f), V(26, 3, 16));
            // East wall, closing the room between x 20 and 26.
            FefSelfTest156.der(V(25.7f, 0, 10), V(26, 3, 16));
            // The west wall is split: solid up to z 12.2 and again from 13.8, with a lintel from
            // 2.2 m to 3 m, leaving a doorway 1.6 m wide and 2.2 m high.
            FefSelfTest156.der(V(20, 0, 10), V(20.3f, 3, 12.2f));
            FefSelfTest156.der(V(20, 0, 13.8f), V(20.3f, 3, 16));
            FefSelfTest156.der(V(20, 2.2f, 12.2f), V(20.3f, 3, 13.8f));
            // Roof slab 0.3 m thick, overhanging each wall by 0.2 m.
            FefSelfTest156.der(V(19.8f, 3, 9.8f), V(26.2f, 3.3f, 16.2f));
            // Makes the new boxes visible to physics queries before the stations are placed on
            // them.
            Physics.SyncTransforms();

            // The workbench goes inside the house (walls x 20 to 26), turned 90 degrees. The forge
            // goes out in the yard at (10, 24), and the chest at (16, 13), west of the doorway and
            // outside the house.
            GameObject? b = FefSelfTest145.Piece(new[] { "piece_workbench" }, V(24, 0.05f, 13), Quaternion.Euler(0, 90, 0), Log);
            if (b != null) FefSelfTest145.Seat(b, O.x + 24.3f, O.z + 12, Y0);
            GameObject? c = FefSelfTest145.Piece(new[] { "forge" }, V(10, 0.05f, 24), Quaternion.identity, Log);
            if (c != null) FefSelfTest145.Seat(c, O.x + 10, O.z + 23, Y0);
            GameObject? d = FefSelfTest145.Piece(new[] { "piece_chest_wood" }, V(16, 0.05f, 13), Quaternion.identity, Log);
            if (d != null) FefSelfTest145.Seat(d, O.x + 16, O.z + 12.6f, Y0);
            Physics.SyncTransforms();
            bench = b != null ? b.GetComponent<CraftingStation>() : null;
            forge = c != null ? c.GetComponent<CraftingStation>() : null;
            chest = d != null ? d.GetComponent<Container>() : null;
            // Later steps dereference bench, forge and chest with the null-forgiving operator, so
            // all three must exist.
            E(bench != null && forge != null && chest != null, "couldn't place the workbench, forge and chest");

            // The spot that every "with you" distance check below is measured from.
            you = V(5, 0, 5);
            FefSelfTest145.PutPlayer(player, you);
            Log("  site at " + FefSelfTest145.V(V(0, 0, 0)) + "; workbench at " + Pos(bench!.transform.position)
                + " (level " + bench.GetLevel().ToString() + "), forge at " + Pos(forge!.transform.position)
                + " (level " + forge.GetLevel().ToString() + "), chest at " + Pos(chest!.transform.position));
            // Logs the two config values, or "?" when the repair threshold entry is missing.
            Log("  config: RepairBelow " + (FefJobs.RepairAt != null ? FefJobs.RepairAt.Value.ToString("0.00") : "?")
                + ", GearWears " + (FefJobs.GearWear != null && FefJobs.GearWear.Value));

            // Success is judged only by the reply text containing "joins you".
            string s = FefSelfTest151.Fef("companion spawn male Human Fighter", Log);
            E(s.Contains("joins you"), "spawn failed: " + s);
        }, 2f);

        yield return Step("v156 the companion: passive, following", () =>
        {
            // The clean slate above makes the first companion the one just spawned.
            h = FefHire.Mine(player).FirstOrDefault();
            E(h != null, "no companion");
            var cfg = h!.Settings;
            // Passive and following, so it does nothing during the tests but trail the player and
            // run its repair errands.
            cfg.Aggro = HireAggro.Passive; cfg.Stay = false; cfg.TravelMin = 1; cfg.TravelMax = 3;
            h.SaveSettings(cfg);
            var job = h.Job.Copy();
            job.Job = HireJob.Follow;
            h.SaveJob(job);
            // Placed 2 m east and 1 m north of the player.
            h.TeleportTo(you + new Vector3(2, 0, 1));
            // and one tool it could mend: a club
            ItemDrop.ItemData? copy = ObjectDB.instance.GetItemPrefab("Club")?.GetComponent<ItemDrop>()?.m_itemData.Clone();
            if (copy != null) h.Hum.GetInventory().AddItem(copy);
            Log("  its gear: " + FefSelfTest156.det(damaged()));
            // If none of its gear is workbench-repairable, the workbench steps would pass without
            // proving anything, so this is required.
            E(damaged().Any(i => deu(bench!, i)), "none of its gear is mended at a workbench - nothing to test");
        }, 1.0f);

        int r0 = 0;
        yield return Step("v156 1) worn to 50%: it stays with you", () =>
        {
            // Each phase compares Worker.Repairs against a snapshot like this one to count only
            // its own repairs.
            r0 = h!.Worker.Repairs;
            // damaged() lists every durable, repairable equipable or tool item, worn or not; all
            // of them go to half durability here.
            setDurability(0.5f, _ => true);
            h.Worker.Restart();
        }, 8);
        yield return Step("v156 1) result", () =>
        {
            Log("  repairs " + (h!.Worker.Repairs - r0) + ", on an errand " + h.Worker.OnErrand
                + ", status '" + h.Worker.Status + "', at " + Pos(h.transform.position));
            // At half durability the companion must not have repaired anything or started an
            // errand.
            E(h!.Worker.Repairs == r0 && !h.Worker.OnErrand, "it went to mend gear at 50% (the line is 40%)");
        }, 0.1f);

        // Declared here rather than inside the lambdas so that values set in one step survive the
        // yields into the polling loops and later steps.
        float until = 0;
        float t2 = 0, t3 = 0, t5 = 0, t6 = 0, far2d = 0; string last2 = "", last3 = "", last5 = "", last6 = "";
        Vector3 far2 = Vector3.zero;
        ItemDrop.ItemData? spare = null, axe = null;
        var batchChest = new List<ItemDrop.ItemData>();
        var batchPack = new List<ItemDrop.ItemData>();
        ItemDrop.ItemData? cant = null;
        Dictionary<string, int>? visits0 = null;
        // Filled just before step 7's polling loop, which is its first reader.
        List<string> chestNames = null!;
        // 2) worn to 20%: back to the house, to the bench the club is mended on
        spare = null; t2 = 0; far2 = Vector3.zero; far2d = 0; last2 = "";
        yield return Step("v156 2) worn to 20%: to the workbench in the house", () =>
        {
            r0 = h!.Worker.Repairs;
            // Only items the workbench can mend are worn to 20%, so the trip has a single target
            // station.
            setDurability(frac, i => deu(bench!, i));
            // a spare that isn't equipped, and an iron sword worn almost through
            spare = damaged().FirstOrDefault(i => !i.m_equipped && deu(bench!, i));
            var sw = ObjectDB.instance.GetItemPrefab("SwordIron")?.GetComponent<ItemDrop>()?.m_itemData.Clone();
            // Adds an iron sword at 5% of its maximum durability, logged alongside the rest.
            if (sw != null) { sw.m_durability = sw.GetMaxDurability() * 0.05f; h!.Hum.GetInventory().AddItem(sw); }
            h!.Worker.Restart();
            Log("  worn: " + FefSelfTest156.det(damaged()));
            t2 = Time.time;
        }, 0.5f);
        until = Time.time + 90f;
        // Polls each frame for up to 90 s, until all bench-mendable gear is full and the companion
        // is off its errand. It records the point furthest from the player in XZ and logs each new
        // status with the elapsed time. The loop also ends if h becomes null.
        while (Time.time < until && h != null && (!benchGearMended() || h.Worker.OnErrand))
        {
            Vector3 p = h.transform.position;
            float dist = Utils.DistanceXZ(p, you);
            if (dist > far2d) { far2d = dist; far2 = p; }
            if (!string.IsNullOrEmpty(h.Worker.Status) && h.Worker.Status != last2)
            {
                last2 = h.Worker.Status;
                Log("    " + (Time.time - t2).ToString("0.0") + " s  " + Pos(p) + "  " + last2);
            }
            yield return null!;
        }
        // Leaves time for the companion to walk back before distance is judged.
        yield return Step("v156 2) back with you", () => { }, 8f);
        yield return Step("v156 2) result", () =>
        {
            Log("  repairs " + (h!.Worker.Repairs - r0) + " in " + (Time.time - t2).ToString("0") + " s; furthest at " + Pos(far2)
                + " (" + far2d.ToString("0.0") + " m from you); now " + Utils.DistanceXZ(h.transform.position, you).ToString("0.0")
                + " m from you, nav teleports " + h.Nav.Teleports);
            Log("  gear: " + FefSelfTest156.det(damaged()));
            E(h!.Worker.Repairs > r0, "it never mended its gear (status '" + h.Worker.Status + "')");
            // "Mended" means within 0.1 of maximum durability, the same tolerance used throughout.
            foreach (var i in damaged().Where(i0 => deu(bench!, i0)))
                E(i.m_durability >= i.GetMaxDurability() - 0.1f, Localization.instance.Localize(i.m_shared.m_name) + " wasn't mended");
            if (spare != null) E(spare.m_durability >= spare.GetMaxDurability() - 0.1f, "the spare in its pack wasn't mended");
            E(!h.Worker.OnErrand, "still on its errand");
            // It must end within 8 m of the player, having walked, with no navigation teleports.
            E(Utils.DistanceXZ(h.transform.position, you) < 8, "it didn't come back to you");
            E(h.Nav.Teleports == 0, "it was teleported");
        }, 0.1f);

        // 3) the forge in the yard
        axe = null; t3 = 0; last3 = "";
        yield return Step("v156 3) a bronze axe worn to 20%: to the forge in the yard", () =>
        {
            r0 = h!.Worker.Repairs;
            // The prefab's own item data; it is only cloned below, never changed.
            var p = ObjectDB.instance.GetItemPrefab("AxeBronze")?.GetComponent<ItemDrop>()?.m_itemData;
            E(p != null, "no bronze axe in this game");
            axe = p!.Clone();
            axe.m_durability = axe.GetMaxDurability() * frac;
            // The item is set to 20% before it is added, and the add must succeed.
            E(h.Hum.GetInventory().AddItem(axe), "no room for the axe");
            // Looks the axe up again by name in the inventory, so the durability polled later is
            // that of the item the inventory holds.
            axe = h.Hum.GetInventory().GetAllItems().FirstOrDefault(i => i.m_shared.m_name == p.m_shared.m_name);
            Log("  the axe: " + det(new[] { axe! })
                + "; the forge mends it: " + deu(forge!, axe!) + ", the workbench: " + deu(bench!, axe!));
            h.Worker.Restart();
            t3 = Time.time;
        }, 0.5f);
        until = Time.time + 60f;
        // Waits up to 60 s for the axe to come within 0.1 of its maximum.
        while (Time.time < until && h != null && axe != null && axe.m_durability < axe.GetMaxDurability() - 0.1f)
        {
            if (!string.IsNullOrEmpty(h.Worker.Status) && h.Worker.Status != last3)
            {
                last3 = h.Worker.Status;
                Log("    " + (Time.time - t3).ToString("0.0") + " s  " + Pos(h.transform.position) + "  " + last3);
            }
            yield return null!;
        }
        yield return Step("v156 3) result", () =>
        {
            Log("  repairs " + (h!.Worker.Repairs - r0) + " in " + (Time.time - t3).ToString("0") + " s; the axe " + det(new[] { axe! }) + "; at " + Pos(h.transform.position));
            E(axe!.m_durability >= axe.GetMaxDurability() - 0.1f, "the bronze axe wasn't mended at the forge (status '" + h.Worker.Status + "')");
        }, 0.1f);
        // 4) what it mended is SAVED, not just shown: the pack read back from its own zdo
        yield return Step("v156 4) what was mended is saved", () =>
        {
            var pack = h!.Pack;
            E(pack != null && pack.m_nview != null && pack.m_nview.IsValid(), "no pack to read back");
            // The pack's saved item bytes live in its ZDO under ZDOVars.s_items; null means
            // nothing was ever written.
            byte[]? bytes = pack!.m_nview.GetZDO().GetByteArray(ZDOVars.s_items);
            E(bytes != null, "the pack was never saved");
            var inv0 = h.Hum.GetInventory();
            // A scratch inventory of the same size loads those bytes, so the durabilities checked
            // come from the saved data and not from the live items.
            var copy = new Inventory("check", null, inv0.GetWidth(), inv0.GetHeight());
            copy.Load(new ZPackage(bytes));
            var stored = copy.GetAllItems().Where(i => i.m_shared.m_useDurability && i.m_shared.m_canBeReparied).ToList();
            Log("  stored: " + det(stored));
            // Every stored item that either station can mend must have been saved at full
            // durability; the message reports the stored percentage.
            foreach (var i in stored.Where(i => deu(bench!, i) || deu(forge!, i)))
                E(i.m_durability >= i.GetMaxDurability() - 0.1f, Localization.instance.Localize(i.m_shared.m_name) + " is stored at "
                    + Mathf.RoundToInt(i.m_durability / i.GetMaxDurability() * 100) + "% - the mending wasn't saved");
        }, 0.1f);
        // 5) at work, from its chest
        t5 = 0; last5 = "";
        yield return Step("v156 5) at work from the chest: worn to 20%, it mends and goes back", () =>
        {
            r0 = h!.Worker.Repairs;
            // The chest is identified by its ZDO id, split into user and id for the job, plus its
            // position and a 10 m work range.
            var ch = chest!.m_nview.GetZDO().m_uid;
            var job = h.Job.Copy();
            job.Job = HireJob.Base;
            job.HasChest = true;
            job.ChestUser = ch.UserID; job.ChestId = ch.ID;
            job.ChestPos = chest.transform.position;
            job.Range = 10;
            h.SaveJob(job);
            setDurability(frac, i => deu(bench!, i));
            h.Worker.Restart();
            t5 = Time.time;
        }, 0.5f);
        until = Time.time + 60f;
        // Waits up to 60 s until at least one repair has happened and the errand is over.
        while (Time.time < until && h != null && (h.Worker.Repairs == r0 || h.Worker.OnErrand))
        {
            if (!string.IsNullOrEmpty(h.Worker.Status) && h.Worker.Status != last5)
            {
                last5 = h.Worker.Status;
                Log("    " + (Time.time - t5).ToString("0.0") + " s  " + Pos(h.transform.position) + "  " + last5);
            }
            yield return null!;
        }
        yield return Step("v156 5) result", () =>
        {
            Log("  repairs " + (h!.Worker.Repairs - r0) + " in " + (Time.time - t5).ToString("0") + " s, working " + h.Working + ", status '" + h.Worker.Status + "', " + Utils.DistanceXZ(h.transform.position, chest!.transform.position).ToString("0.0") + " m from its chest");
            Log("  gear: " + FefSelfTest156.det(damaged().ToList()));
            E(h!.Worker.Repairs > r0, "it never mended its gear at work");
            E(!h.Worker.OnErrand, "still on its errand");
            // After the repair trip it must have gone back to its job.
            E(h.Working, "it stopped working");
        }, 0.1f);

        // 6) the repair rule matches the game's own CanRepair station by station
        yield return Step("v156 6) the repair rule matches the game's CanRepair", () =>
        {
            var ui = InventoryGui.instance;
            E(ui != null, "no inventory window");
            // With the no-cost cheat the game's answer says yes to anything, so the comparison
            // would prove nothing.
            if (player!.NoCostCheat())
            {
                Log("  no-cost cheat on: the game repairs anything - skipped");
                return;
            }
            // The player's station and the world level are changed below and restored in finally,
            // even when a check throws.
            var was = player.m_currentStation;
            int lvl = Game.m_worldLevel;
            int n = 0;
            try
            {
                // Three items, two world levels and two stations give up to 12 comparisons. Each
                // item found adds 4, so n >= 6 needs at least two of them.
                foreach (string nm in new[] { "Club", "AxeBronze", "SwordIron" })
                {
                    ItemDrop.ItemData? item = ObjectDB.instance.GetItemPrefab(nm)?.GetComponent<ItemDrop>()?.m_itemData.Clone();
                    if (item == null) continue;
                    foreach (int w in new[] { 0, 2 })
                    {
                        Game.m_worldLevel = w;
                        // The item's own world level stays 0 while the game's level is switched
                        // between 0 and 2, so both rules are compared under each combination.
                        item.m_worldLevel = 0;
                        foreach (CraftingStation st in new[] { bench!, forge! })
                        {
                            // CanRepair is asked with the player placed at st by setting
                            // m_currentStation directly.
                            player!.m_currentStation = st;
                            bool g = ui!.CanRepair(item);
                            bool m = FairyRace.FefCompanionWorker.CanRepairAt(st, item);
                            Log("  " + nm + " at the " + Localization.instance.Localize(st.m_name) + ", world level " + w + ": game " + g + ", companions " + m);
                            E(g == m, nm + " at " + st.m_name + " (world level " + w + "): the game says " + g + ", the companions " + m);
                            n++;
                        }
                    }
                }
            }
            finally
            {
                player!.m_currentStation = was;
                Game.m_worldLevel = lvl;
            }
            E(n >= 6, "only " + n + " checks");
        }, 0.1f);

        // 7) one trip: the chest and the pack together, so each station needs exactly one trip
        batchChest = new List<ItemDrop.ItemData>(); batchPack = new List<ItemDrop.ItemData>(); cant = null; visits0 = null; t6 = 0; last6 = "";
        yield return Step("v156 6) five damaged items in its pack and the chest, workbench and forge, one it can't mend", () =>
        {
            var inv = chest!.GetInventory();

            // the chest: two clubs for the bench, a bronze axe for the forge
            foreach (string nm in new[] { "Club", "Club", "AxeBronze" })
            {
                // dev makes a fresh copy at half durability.
                ItemDrop.ItemData? d = FefSelfTest156.dev(nm, 0.5f);
                E(d != null && inv.AddItem(d), "couldn't put a " + nm + " in the chest");
            }
            // Takes every chest item below maximum, so anything already damaged there also counts
            // toward the five checked below. The item neither station can mend is added after this
            // line and is left out.
            batchChest.AddRange(inv.GetAllItems().Where(i => i.m_durability < i.GetMaxDurability() - 0.1f));
            // one that neither station mends
            foreach (string nm in new[] { "SwordIron", "MaceIron", "AtgeirIron", "SwordBlackmetal" })
            {
                // Takes the first candidate that neither deu nor CanRepairAt lets either station
                // mend. If none qualifies, cant stays null and its checks are skipped.
                ItemDrop.ItemData? d = FefSelfTest156.dev(nm, 0.5f);
                if (d != null && !deu(bench!, d) && !deu(forge!, d) && !FefCompanionWorker.CanRepairAt(bench!, d) && !FefCompanionWorker.CanRepairAt(forge!, d))
                {
                    inv.AddItem(d);
                    cant = inv.GetAllItems().Last(i => i.m_shared.m_name == d.m_shared.m_name);
                    break;
                }
            }
            // its pack: a flint axe and a club
            var pack = h!.Hum.GetInventory();
            // Restores the companion's existing gear to full, so only the two new pack items are
            // damaged.
            foreach (var e in damaged()) e.m_durability = e.GetMaxDurability();
            foreach (string nm in new[] { "AxeFlint", "Club" })
            {
                ItemDrop.ItemData? d = FefSelfTest156.dev(nm, 0.6f);
                E(d != null && pack.AddItem(d), "no room for a " + nm + " in its pack");
            }
            batchPack.AddRange(pack.GetAllItems().Where(i => i.m_durability < i.GetMaxDurability() - 0.1f));

            Log("  chest: " + det(inv.GetAllItems()) + (cant != null ? " (it can't mend " + Localization.instance.Localize(cant.m_shared.m_name) + ")" : " (no item found that neither station mends)"));
            Log("  pack: " + det(batchPack));
            {
                // Three from the chest and two from the pack are expected.
                bool ab = batchChest.Count + batchPack.Count == 5;
                E(ab, (batchChest.Count + batchPack.Count) + " damaged items, want 5");

                // Snapshot of the per-station visit counts, so visitsLive counts only this batch's
                // trips.
                visits0 = new Dictionary<string, int>(h!.Worker.RepairVisits);
                r0 = h.Worker.Repairs;
                // Range raised from 10 to 16 for the batch.
                var j = h.Job.Copy(); j.Range = 16; h.SaveJob(j);
                h.Worker.Restart();
                t6 = Time.time;
            }
        }, 0.5f);
        // Only names are kept for the chest batch. Example: Club, Club, AxeBronze is later checked
        // as two mended clubs and one mended axe back in the chest.
        chestNames = new List<string>();
        chestNames.AddRange(batchChest.Select(i => i.m_shared.m_name));
        until = Time.time + 150f;
        // Allows up to 150 s for both stations and the return trip.
        while (Time.time < until && h != null && !allMendedAndBack())
        {
            if (!string.IsNullOrEmpty(h.Worker.Status) && h.Worker.Status != last6)
            {
                last6 = h.Worker.Status;
                Log("    " + (Time.time - t6).ToString("0.0") + " s  " + Pos(h.transform.position) + "  " + last6);
            }
            yield return null!;
        }
        yield return Step("v156 6) result: all mended, one trip per station, the batch put back", () =>
        {
            // Visits made since the snapshot taken before this batch.
            int wb = visitsLive(bench!.m_name), fg = visitsLive(forge!.m_name);
            Log("  repairs " + (h!.Worker.Repairs - r0) + " in " + (Time.time - t6).ToString("0") + " s; visits: workbench " + wb + ", forge " + fg + "; last line \"" + h.Worker.LastRepairLine + "\"");
            Log("  chest now: " + det(chest!.GetInventory().GetAllItems()));
            Log("  pack now: " + det(batchPack));
            // Per name, counts mended copies in the chest, excluding cant; two clubs need at least
            // two mended clubs present.
            foreach (var gn in chestNames.GroupBy(n => n))
            {
                var present = items(gn.Key).Count(i => i.m_durability >= i.GetMaxDurability() - 0.1f);
                E(present >= gn.Count(), gn.Count() + " " + Localization.instance.Localize(gn.Key) + " from the chest weren't all mended and put back");
            }
            foreach (var i in batchPack) E(i.m_durability >= i.GetMaxDurability() - 0.1f, Localization.instance.Localize(i.m_shared.m_name) + " in its pack wasn't mended");
            // Exactly one trip per station is required for the whole batch.
            E(wb == 1, "the workbench was visited " + wb + " times for this (want one trip)");
            E(fg == 1, "the forge was visited " + fg + " times for this (want one trip)");
            // The item neither station mends must still be worn and still in the chest.
            if (cant != null) { E(cant.m_durability < cant.GetMaxDurability() - 0.1f, "it \"mended\" " + Localization.instance.Localize(cant.m_shared.m_name) + ", which neither station can"); E(chest.GetInventory().ContainsItem(cant), Localization.instance.Localize(cant.m_shared.m_name) + " left the chest"); }
            // Iterates over a copy so removal doesn't change the list being walked; every chest
            // item with a batch name is removed, along with cant.
            foreach (var e in chest.GetInventory().GetAllItems().ToList())
                if (chestNames.Contains(e.m_shared.m_name) || e == cant) chest.GetInventory().RemoveItem(e);
            // Removes the two batch items from the companion's pack.
            foreach (var e in batchPack) h.Hum.GetInventory().RemoveItem(e);
        }, 0.1f);

        yield return Step("v156 cleanup", () =>
        {
            // Same clean slate as at the start, then the player is moved off the test site to a
            // safe height.
            foreach (var w in FefHire.Mine(player).ToList()) w.Quit("selftest");
            FefHire.SaveRoster(player, new List<FefHire.RosterEntry>());
            FefSelfTest145.ClearCourse();
            Vector3 o = new(-11, 0, -10); o.y = FefSelfTest145.SafeY(o);
            player.TeleportTo(o, Quaternion.identity, true);
        }, 2);

        // the damaged gear, as you'd see it in your own inventory
        List<ItemDrop.ItemData> damaged() =>
            h!.Hum.GetInventory().GetAllItems().Where(i => i.m_shared.m_useDurability && i.m_shared.m_canBeReparied && (i.IsEquipable() || i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Tool)).ToList();
        // True when every bench-mendable item is within 0.1 of maximum, and also true when there
        // are none.
        bool benchGearMended() => damaged().Where(i => deu(bench!, i)).All(i => i.m_durability >= i.GetMaxDurability() - 0.1f);
        // Chest items with that name, leaving out the one neither station can mend.
        List<ItemDrop.ItemData> items(string name) => chest!.GetInventory().GetAllItems().Where(i => i.m_shared.m_name == name && i != cant).ToList();
        // For each name in the chest batch, at least as many mended copies must be back in the
        // chest.
        bool mendedAndBack() => chestNames.GroupBy(n => n).All(gn => items(gn.Key).Count(i => i.m_durability >= i.GetMaxDurability() - 0.1f) >= gn.Count());
        // The batch counts as finished only when the chest items and both pack items are all
        // mended.
        bool allMendedAndBack() => mendedAndBack() && batchPack.All(i => i.m_durability >= i.GetMaxDurability() - 0.1f);
        // A station missing from either dictionary counts as 0. Example: 3 visits in the snapshot
        // and 4 now give 1.
        int visitsLive(string st) => (h!.Worker.RepairVisits.TryGetValue(st, out int v1) ? v1 : 0) - (visits0!.TryGetValue(st, out int v0) ? v0 : 0);
        // Sets each chosen item to a fraction of its maximum, so 0.2 on a maximum of 200 gives 40.
        void setDurability(float f, Func<ItemDrop.ItemData, bool> which)
        {
            foreach (var i in damaged()) if (which(i)) i.m_durability = i.GetMaxDurability() * f;
        }
    }
    /// <summary>
    /// Looks up the item's recipe and matches the station by name against the recipe's repair
    /// station or its crafting station. Station level, capped at 4, must reach the recipe's
    /// minimum: a level 1 station mends a minimum 1 recipe but not a minimum 2 one. No recipe or no
    /// station gives false.
    /// </summary>
    internal static bool deu(CraftingStation st, ItemDrop.ItemData it)
    {
        var r = ObjectDB.instance.GetRecipe(it);
        if (st == null || r == null) return false;
        return (r.m_repairStation != null && r.m_repairStation.m_name == st.m_name) || (r.m_craftingStation != null && r.m_craftingStation.m_name == st.m_name)
            ? Mathf.Min(st.GetLevel(), 4) >= r.m_minStationLevel : false;
    }
    /// <summary>
    /// Builds a box spanning the two corners through FefSelfTest145.Box and returns it.
    /// </summary>
    internal static GameObject der(Vector3 a, Vector3 b) => FefSelfTest145.Box(a, b);
    /// <summary>
    /// Names the repair station when the recipe has one, otherwise the crafting station, followed
    /// by "lv" and the recipe's minimum level.
    /// </summary>
    internal static string des(ItemDrop.ItemData it)
    {
        var r = ObjectDB.instance.GetRecipe(it);
        if (r == null) return "no recipe";
        var st = r.m_repairStation != null ? r.m_repairStation : r.m_craftingStation;
        return (st != null ? st.m_name : "no station") + " lv" + r.m_minStationLevel;
    }
    /// <summary>
    /// Each item is logged as its localized name, "*" if equipped, durability as a rounded
    /// percentage, and its station in brackets. A maximum below 0.01 is raised to 0.01 so the
    /// division can't blow up; 40 of 200 logs as 20%.
    /// </summary>
    internal static string det(IEnumerable<ItemDrop.ItemData> items) => string.Join(", ", items.Select(i =>
        Localization.instance.Localize(i.m_shared.m_name) + (i.m_equipped ? "*" : "") + " " + Mathf.RoundToInt(i.m_durability / Mathf.Max(0.01f, i.GetMaxDurability()) * 100) + "% [" + des(i) + "]"));
    /// <summary>
    /// Returns a clone of the prefab's item data at the given fraction of maximum durability, or
    /// null when the prefab or its ItemDrop is missing.
    /// </summary>
    internal static ItemDrop.ItemData? dev(string n, float frac)
    {
        var p = ObjectDB.instance.GetItemPrefab(n)?.GetComponent<ItemDrop>();
        var d = p?.m_itemData.Clone();
        if (d != null) d.m_durability = d.GetMaxDurability() * frac;
        return d;
    }
}
