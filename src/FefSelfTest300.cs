/*
 * Runs a companion-gear check on a raised stone pad with a workbench, using one freshly hired
 * Human Fighter companion. The first two steps build the site, hire the companion, set it to
 * passive follow and restore its gear to full durability. A filter containing "1" runs the shield
 * case: a block must wear the shield, and that wear must reach the pack's stored ZDO bytes. A
 * filter containing "2" runs the broken-gear case: a zero-durability piece is left flagged as worn
 * but taken off. The test then waits for the companion's worker to repair it and put it back on.
 * Steps share the captured locals h, bench, you, Y0, broken, r0 and t2, so they must run in order,
 * and cleanup always dismisses companions and teleports the player home.
 */
using System;
using System.Collections;
using System.Linq;
using UnityEngine;

namespace FairyRace;

/// <summary>v300 — companion gear: a shield's block wear is saved with the pack, and a broken piece that is
/// flagged worn but taken off is mended at the bench and put back on by the companion's errand.</summary>
public static class FefSelfTest300
{
    private static void E (bool ok, string what) => FefSelfTest151.E(ok, what);

    [FefScope("repair2", "v300",
        Doc = "companion gear: block wear saved with the pack; broken gear mended and put back on (filter: 1 or 2)")]
    public static IEnumerator Run (Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
    {
        FefHireling h = null;
        var O = new Vector3(-21f, 0f, 60f);
        var Y0 = 0f;
        CraftingStation bench = null;
        Vector3 you = Vector3.zero;

        Vector3 At (float x, float y, float z) => new Vector3(O.x + x, Y0 + y, O.z + z);
        // An empty filter runs both cases. Contains is used, so "12" also runs both.
        bool Filter (string n) => string.IsNullOrEmpty(filter) || filter.Contains(n);
        // Clones a prefab's item data at full durability into the companion's inventory. It
        // returns null if the prefab is missing, and it needs h, so it is only usable after the
        // second step.
        ItemDrop.ItemData Spawn (string prefab, bool equip)
        {
            var drop = ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>();
            if (drop == null) return null;
            var it = drop.m_itemData.Clone();
            it.m_dropPrefab = ObjectDB.instance.GetItemPrefab(prefab);
            it.m_durability = it.GetMaxDurability();
            h.Hum.GetInventory().AddItem(it);
            if (equip) h.Hum.EquipItem(it, false);
            return it;
        }

        yield return Step("v300 site and companion", () =>
        {
            // Dismisses existing companions and empties the roster, so FirstOrDefault in the next
            // step finds the one spawned here.
            foreach (var x in FefHire.Mine(player).ToList()) x.Quit("selftest");
            FefHire.SaveRoster(player, new System.Collections.Generic.List<FefHire.RosterEntry>());
            FefSelfTest145.ClearCourse();
            // The grid samples offsets -6, -2, … 22 on each axis, giving 64 points that cover the
            // 24 x 20 pad with a margin.
            var nh = -1e4f;  // highest ground under the pad
            for (var ix = -6f; ix <= 24f; ix += 4f) for (var iz = -6f; iz <= 24f; iz += 4f)
            {
                var gx = O.x + ix; var gz = O.z + iz;
                var g = ZoneSystem.instance.GetGroundHeight(new Vector3(gx, 0, gz));
                // The higher of the zone ground height and the world generator height is used.
                // Generator errors are ignored.
                try { if (WorldGenerator.instance != null) g = Mathf.Max(g, WorldGenerator.instance.GetHeight(gx, gz)); }
                catch { }
                nh = Mathf.Max(nh, g);
            }
            // The pad floor sits 12 m above the highest ground or water level, rounded up, e.g.
            // ground 31.2 and water 30 give Y0 = ceil(43.2) = 44.
            Y0 = Mathf.Ceil(Mathf.Max(nh, ZoneSystem.instance.m_waterLevel) + 12f);
            FefSelfTest145.s_solid = LayerMask.NameToLayer("static_solid");
            try { FefSelfTest145.s_mat = FefRealmBuild.MainMaterial(FefRealmBuild.Tpl("stone_floor_2x2", "stone_wall_1x1", "wood_floor")); } catch { FefSelfTest145.s_mat = null; }
            // The box spans one metre below Y0, so its top face is the floor at Y0.
            FefSelfTest145.Box(At(0f, -1f, 0f), At(24f, 0f, 20f));
            // Syncs transforms so the new colliders count for the bench seating and the player
            // placement that follow.
            Physics.SyncTransforms();
            var wb = FefSelfTest145.Piece(new[] { "piece_workbench" }, At(14f, 0.05f, 8f), Quaternion.identity, Log);
            if (wb != null) FefSelfTest145.Seat(wb, O.x + 14f, O.z + 8f, Y0);
            Physics.SyncTransforms();
            bench = wb != null ? wb.GetComponent<CraftingStation>() : null;
            E(bench != null, "could not place the workbench");
            you = At(5f, 0f, 8f);   // inside the standing area, far enough from the bench that the repair errand is real
            FefSelfTest145.PutPlayer(player, you);
            var res = FefSelfTest151.Fef("companion spawn male Human Fighter", Log);
            // Spawn success is judged only by the command's reply text.
            E(res.Contains("joins you"), "spawn failed: " + res);
        }, 2f);
        yield return Step("v300 the companion: passive, following", () =>
        {
            h = FefHire.Mine(player).FirstOrDefault();
            E(h != null, "no companion");
            // The companion is set passive and to follow, so it does not wander or fight during
            // the test.
            var s = h.Settings; s.Aggro = HireAggro.Passive; s.Stay = false; s.TravelMin = 1f; s.TravelMax = 3f;
            h.SaveSettings(s);
            var j = h.Job.Copy(); j.Job = HireJob.Follow; h.SaveJob(j);
            h.TeleportTo(you + new Vector3(2f, 0f, 1f));
            System.Collections.Generic.List<ItemDrop.ItemData> Meml () => h.Hum.GetInventory().GetAllItems()
                .Where(i => i.m_shared.m_useDurability && i.m_shared.m_canBeReparied
                    && (i.IsEquipable() || i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)).ToList();
            // Only durable, repairable, wearable gear or shields are reset to full, so in case 2
            // the test piece is the only thing left needing repair.
            foreach (var i in Meml()) i.m_durability = i.GetMaxDurability();
        }, 1f);

        if (Filter("1")) yield return Step("v300 1) a shield's block wear is saved with the pack", () =>
        {
            var sh = Spawn("ShieldWood", true);
            E(sh != null, "no wooden shield");
            // The pack is saved before the block, so the later ZDO read shows whether the wear was
            // stored by the block itself.
            h.Pack.Save();
            var hit = new HitData();
            hit.m_damage.m_slash = 120f;
            // The hit is aimed back along the companion's forward axis, from the front where a
            // raised shield faces.
            hit.m_dir = -h.transform.forward;
            hit.m_point = h.transform.position + Vector3.up;
            var before = sh.m_durability;
            var blocked = false;
            // A throwing BlockAttack is only logged. The durability check below decides the case.
            try { blocked = h.Hum.BlockAttack(hit, null); } catch (Exception ex) { Log("  BlockAttack threw: " + ex.Message); }
            Log("  blocked " + blocked + ", shield " + Mathf.RoundToInt(before) + " -> " + Mathf.RoundToInt(sh.m_durability) + " of " + Mathf.RoundToInt(sh.GetMaxDurability()));
            E(sh.m_durability < before - 0.5f, "blocking did not wear the shield (blocked=" + blocked + ")");
            var zdo = h.Pack.m_nview.GetZDO().GetByteArray(ZDOVars.s_items, null);
            var live = h.Hum.GetInventory();
            // The check inventory takes the live grid size, so grid positions from the stored
            // bytes line up with the live ones.
            var chk = new Inventory("check", null, live.GetWidth(), live.GetHeight());
            chk.Load(new ZPackage(zdo));
            var sv = chk.GetAllItems().FirstOrDefault(i => i.m_shared.m_name == sh.m_shared.m_name && i.m_gridPos == sh.m_gridPos);
            Log("  stored: " + (sv != null ? Mathf.RoundToInt(sv.m_durability).ToString() : "missing"));
            E(sv != null && Mathf.Abs(sv.m_durability - sh.m_durability) < 0.5f, "the block wear was not saved with the pack");
            // Restores the shield to full so its wear does not give the repair errand in case 2
            // extra work.
            sh.m_durability = sh.GetMaxDurability();
        }, 0.5f);

        ItemDrop.ItemData broken = null;
        var r0 = 0;
        var t2 = 0f;
        if (Filter("2"))
        {
            yield return Step("v300 2) broken gear, flagged worn but off: set up", () =>
            {
                // r0 is the repair count before this case, so the result reports only the repairs
                // made here.
                r0 = h.Worker.Repairs;
                foreach (var pn in new[] { "ArmorLeatherChest", "ArmorRagsChest", "ArmorLeatherLegs", "HelmetLeather", "ArmorRagsLegs", "ShieldWood" })
                {
                    var go = ObjectDB.instance.GetItemPrefab(pn);
                    var ip = go != null ? go.GetComponent<ItemDrop>() : null;
                    var rec = ip != null ? ObjectDB.instance.GetRecipe(ip.m_itemData) : null;
                    // Only items whose recipe needs a level-1 workbench are used, so the bench
                    // placed here can mend them. The first match in the list is taken.
                    if (rec == null || rec.m_craftingStation == null || rec.m_craftingStation.m_name != "$piece_workbench" || rec.m_minStationLevel > 1) continue;
                    broken = Spawn(pn, false);
                    if (broken != null) break;
                }
                E(broken != null, "no chest armour to break");
                h.Hum.EquipItem(broken, false);
                E(h.Hum.IsItemEquiped(broken), "could not wear it first");
                broken.m_durability = 0f;
                h.Hum.UnequipItem(broken, false);
                // Wearing, zeroing, unequipping and then setting m_equipped again leaves the piece
                // in the worn-flag-but-off state under test.
                broken.m_equipped = true;
                h.Pack.Save();
                h.Worker.Restart();
                Log("  " + DurabilityText(broken) + ", worn now: " + h.Hum.IsItemEquiped(broken));
                t2 = Time.time;
            }, 0.5f);

            // Waits up to 80 s, ending early once the piece is within 0.1 of full and the worker
            // is off its errand. Progress is logged every 10 s.
            var until = Time.time + 80f;
            var nextLog = 0f;
            while (Time.time < until && h != null && broken != null
                && (broken.m_durability < broken.GetMaxDurability() - 0.1f || h.Worker.OnErrand))
            {
                if (Time.time >= nextLog)
                {
                    nextLog = Time.time + 10f;
                    Log("  t+" + (Time.time - t2).ToString("0") + " errand " + h.Worker.OnErrand + ", status '" + h.Worker.Status + "', "
                        + (bench != null ? Vector3.Distance(h.transform.position, bench.transform.position).ToString("0.0") : "?")
                        + " m from the bench, " + DurabilityText(broken) + " | " + h.Worker.RepairDiag());
                }
                yield return null;
            }

            // The action is empty, so this step's only effect comes from Step and its 4f argument
            // before the result is checked.
            yield return Step("v300 2) broken gear is mended and worn again", () => { }, 4f);
            yield return Step("v300 2) result", () =>
            {
                Log("  " + DurabilityText(broken) + "; worn " + h.Hum.IsItemEquiped(broken) + "; repairs " + (h.Worker.Repairs - r0)
                    + " in " + (Time.time - t2).ToString("0") + " s; status '" + h.Worker.Status + "'");
                E(broken.m_durability >= broken.GetMaxDurability() - 0.1f, "the broken piece was not mended");
                E(h.Hum.IsItemEquiped(broken), "the mended piece was not put back on");
            }, 0.1f);
        }

        yield return Step("v300 cleanup", () =>
        {
            foreach (var x in FefHire.Mine(player).ToList()) x.Quit("selftest");
            FefHire.SaveRoster(player, new System.Collections.Generic.List<FefHire.RosterEntry>());
            FefSelfTest145.ClearCourse();
            var home = new Vector3(-11f, 0, -10f);
            home.y = FefSelfTest145.SafeY(home);
            player.TeleportTo(home, Quaternion.identity, true);
        }, 2f);
        // Waits up to 20 s for the teleport home to finish before the scope returns.
        var settle = Time.time + 20f;
        while (Time.time < settle && player != null && player.IsTeleporting()) yield return null;
    }

    /// <summary>
    /// Returns the localized name, a * when the item is flagged m_equipped, and durability as a
    /// percent, e.g. 150 of 200 gives "75%". The 0.01 floor keeps a zero maximum from dividing by
    /// zero.
    /// </summary>
    internal static string DurabilityText (ItemDrop.ItemData i) => Localization.instance.Localize(i.m_shared.m_name)
        + (i.m_equipped ? "*" : "") + " " + Mathf.RoundToInt(i.m_durability / Mathf.Max(0.01f, i.GetMaxDurability()) * 100f) + "%";
}
