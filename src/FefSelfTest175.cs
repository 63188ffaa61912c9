/*
 * Runs an in-game check of jump landings, bag storage, companion chests, ground-shaping plans with
 * the rod, companions sharing a field and a companion climbing a mound. The work is a long chain
 * of named steps. Run and RunPerf are coroutines that replay the lazy iterators Steps and
 * PerfSteps, and pass on whatever the caller's Step function returns for each label and action.
 * Locals captured by the lambdas carry state from one step to the next: the field spot, the boots,
 * the companion h, the plan lists and the baseline counts. Each step therefore depends on the
 * earlier ones having run in order. Every assertion goes through E as an exception. Static helpers
 * at the end read ground height, remove and spawn objects, count items and place the player.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// The v175 run: falling damage after jumps with and without the boots, the Bag of Holding
    /// (worn, pouched and equipped gear and one stack of each favorite kept, restock, stash),
    /// the Companion's Chest (built, rebuilt elsewhere, knocked down, opened through the bag
    /// window, emptied into the bag on dismissal), the Groundwright's Rod (plans in every mode,
    /// undo, cancel, caps and snapping, colours, its build menu, dropped), Earthwork by a
    /// companion, two companions clearing one field, and a companion climbing a steep mound.
    /// </summary>
    public static class FefSelfTest175
    {
        /// <summary>
        /// Every assertion in the run ends up here. A false condition throws with the message,
        /// which leaves the step's action at that point, so later lines in the same action do not
        /// run.
        /// </summary>
        private static void E(bool ok, string what)
        {
            if (!ok) throw new Exception(what);
        }

        /// <summary>A chat command through the operator's own executor; echoed to the log.</summary>
        private static string Fef(string line, Action<string> Log)
        {
            // The reply is trimmed so callers can test it with plain Contains checks, such as
            // looking for "joins you" after a spawn.
            string s = FefAdmin.RunForTest(line).Trim();
            // Each line of a multi-line reply is indented under the echoed command, so long
            // replies stay readable in the log.
            Log("  > fef " + line + "\n    " + s.Replace("\n", "\n    "));
            return s;
        }

        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            // Steps is a lazy iterator. Nothing in it runs, not even the Step call for a stage,
            // until this loop asks for the next value.
            foreach (object o in Steps(player, Step, Log)) yield return o;
        }

        /// <summary>The flat, dry stretch to work on: a few offsets round the home spot (the
        /// old fields are not always dry).</summary>
        private static Vector3 FindField(Vector3 near, Action<string> Log)
        {
            // Seven candidate centres as offsets from the given spot, tried in this order. The
            // first one that is both dry and flat is used.
            Vector3[] offs =
            {
                new Vector3(-30f, 0f, 0f),
                new Vector3(-30f, 0f, -30f),
                new Vector3(0f, 0f, -30f),
                new Vector3(30f, 0f, -30f),
                new Vector3(-60f, 0f, 0f),
                new Vector3(0f, 0f, 30f),
                new Vector3(30f, 0f, 0f),
            };
            foreach (Vector3 o in offs)
            {
                Vector3 c = near + o;
                // Candidate height comes from the ground. A centre less than 1.5 m above the water
                // level is rejected before any sampling.
                c.y = Ground(c);
                if (c.y < ZoneSystem.instance.m_waterLevel + 1.5f) continue;
                // lo and hi start at the centre height, so the measured rise covers the centre as
                // well as the 25 grid samples.
                float lo = c.y, hi = c.y;
                // Samples a 5 x 5 grid at -8, -4, 0, 4 and 8 m on each axis, which spans a 16 m
                // square around the candidate.
                for (int dx = -8; dx <= 8; dx += 4)
                    for (int dz = -8; dz <= 8; dz += 4)
                    {
                        float y = Ground(c + new Vector3(dx, 0f, dz));
                        lo = Mathf.Min(lo, y); hi = Mathf.Max(hi, y);
                    }
                // Accepts when the samples vary by less than 1.5 m and even the lowest is more
                // than 1 m above water. Example: samples from 30.2 to 31.4 give a rise of 1.2 m,
                // and they pass only if the water level is below 29.2.
                if (hi - lo < 1.5f && lo > ZoneSystem.instance.m_waterLevel + 1f)
                {
                    Log("  field at offset " + o + " (rise " + (hi - lo).ToString("0.0") + " m)");
                    return c;
                }
            }
            // Fallback when no candidate passes: the first offset at its ground height is used
            // anyway, even if it is wet or uneven, and the log says so.
            Vector3 o0 = near + offs[0];
            o0.y = Ground(o0);
            Log("  (no flat dry field found - using offset " + offs[0] + ")");
            return o0;
        }

        // ------------------------------------------------------------ falling damage

        /// <summary>The steps of the run, one part after another, each with its own clean-up.</summary>
        private static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            // Spawn adds every object it creates to this list, and the final clean-up step
            // destroys the whole list.
            List<GameObject> placed = new List<GameObject>();
            Inventory inv = player.GetInventory();
            // Fixed home spot in world x and z. Its y is filled in from the ground at the first
            // step, and the last step returns the player here.
            Vector3 home = new Vector3(-21f, 0f, -24f);
            Vector3 field = home;
            // Stays NaN until the plain jump is measured. The boosted-jump checks compare against
            // it, so the plain measurement has to run first.
            float plainRise = float.NaN;
            ItemDrop.ItemData boots = null;
            GameObject ledge = null;
            Vector3 top = Vector3.zero, edgeDir = Vector3.forward;
            float fallBoots = float.NaN, fallPlain = float.NaN;
            // Drop from takeoff to landing for the boots jump off the ledge. It is kept until the
            // plain ledge jump, so both drops can be checked together.
            float riseDropBoots = 0f;

            // Resets the world before anything is measured. All of the player's companions quit,
            // the roster is saved empty, any course is cleared, and the player is moved home
            // facing +z.
            yield return Step("v175 start", () =>
            {
                Log("  1.6.0: jump damage, Bag of Holding, Companion's Chest, Groundwright's Rod, Earthwork, shared jobs");
                // A clean one: no hireling, no course.
                foreach (FefHireling hh in FefHire.Mine(player).ToList()) hh.Quit("selftest");
                // The empty roster is saved after the quits, so no entries are left recorded for
                // the player when later parts spawn fresh companions.
                FefHire.SaveRoster(player, new List<FefHire.RosterEntry>());
                FefSelfTest145.ClearCourse();
                // The layer index is looked up by name. NameToLayer returns -1 if no layer has
                // that name.
                FefSelfTest145.s_solid = LayerMask.NameToLayer("static_solid");
                home.y = Ground(home);
                player.TeleportTo(home + new Vector3(0f, 0.5f, 0f), Quaternion.LookRotation(Vector3.forward), true);
                // Companion's chests left behind by earlier runs, bound to no companion.
                int orphans = 0;
                // ToList snapshots the marks so chests can be destroyed while looping. A chest is
                // removed only when it has a Container and Bound reports no companion for it; the
                // ZDO from the out parameter is not used.
                foreach (FefCompanionChestMark m in UnityEngine.Object.FindObjectsByType<FefCompanionChestMark>(
                    FindObjectsSortMode.None).ToList())
                {
                    Container c = m != null ? m.GetComponent<Container>() : null;
                    ZDO z;
                    if (c != null && !FefCompanionChest.Bound(c, out z))
                    {
                        Kill(c.gameObject);
                        orphans++;
                    }
                }
                if (orphans > 0) Log("  removed " + orphans + " orphaned companion chest(s) left by earlier runs");
                // The registration checks come after the clean-up. The rod, its plan marker, the
                // chest prefab and the rod item must all exist, or the later parts would fail for
                // unrelated reasons.
                E(FefGroundwright.Registered && FefGroundwright.Plan != null,
                    "the Groundwright's Rod / plan marker didn't register");
                E(FefCompanionChest.Prefab != null, "the Companion's Chest didn't register");
                E(ObjectDB.instance.GetItemPrefab("FEF_GroundwrightRod") != null, "no rod item");
            }, 8f);

            yield return Step("v175 the field", () =>
            {
                // The field is chosen once. Every later part places its work at an offset from it:
                // the ledge, the plans, the stone fields and the mound.
                field = FindField(home, Log);
                Place(player, field + Vector3.up * 0.3f);
            }, 3f);

            yield return Step("v175 no monsters about", () =>
            {
                int removed = 0;
                // Only non-player, untamed creatures with a BaseAI, no FefHireling, an enemy
                // relation to the player and a valid network view are removed. The distance is
                // measured on the ground plane, within 80 m of the field.
                foreach (Character c in Character.GetAllCharacters().ToList())
                {
                    if (c == null || c is Player || c.IsTamed()) continue;
                    if (c.GetComponent<FefHireling>() != null || c.GetBaseAI() == null) continue;
                    if (Utils.DistanceXZ(c.transform.position, field) > 80f) continue;
                    if (!BaseAI.IsEnemy(player, c)) continue;
                    ZNetView nv = c.GetComponent<ZNetView>();
                    if (nv == null || !nv.IsValid()) continue;
                    // Ownership is claimed before Destroy, the same pattern Kill uses for
                    // networked objects.
                    nv.ClaimOwnership();
                    nv.Destroy();
                    removed++;
                }
                Log("  removed " + removed + " hostile creature(s) within 80 m");
            }, 0.5f);

            // A) the jump: plain first.
            yield return Step("v175 A) a plain jump on the spot", () =>
            {
                // Landings is set to 0 right before each jump, so the check that follows can tell
                // that a new landing was recorded.
                Place(player, field + Vector3.up * 0.2f); FefJumpLanding.Landings = 0;
            }, 1.5f);
            yield return Step("v175 A) jump (plain)", () => player.Jump(false), 3f);
            yield return Step("v175 A) plain jump measured", () =>
            {
                E(FefJumpLanding.Landings >= 1, "no landing recorded for a plain jump");
                // Rise is the real apex minus the takeoff height. This plain value is the baseline
                // the boots jump is judged against.
                plainRise = FefJumpLanding.LastRealApex - FefJumpLanding.LastTakeoffY;
                Log("  plain jump: rise " + plainRise.ToString("0.00") + " m, boost x" +
                    FefJumpLanding.LastBoost.ToString("0.00"));
                // A boost factor under 1.05 counts as unboosted. The boosted check uses the other
                // side of the same threshold.
                E(FefJumpLanding.LastBoost < 1.05f, "a plain jump counted as boosted (x" +
                    FefJumpLanding.LastBoost.ToString("0.00") + ")");
                // The boots are added and worn only after the plain jump has been measured, so the
                // baseline is free of their effect.
                boots = inv.AddItem("FEF_BootsOfStriding", 1, 1, 0, 0L, "", false, false);
                E(boots != null, "couldn't add Boots of Striding and Springing");
                player.EquipItem(boots, false);
                E(player.IsItemEquiped(boots), "the boots aren't worn");
                FefJumpLanding.Landings = 0;
            }, 1.5f);
            yield return Step("v175 A) jump on the spot (boots)", () => player.Jump(false), 3.5f);
            yield return Step("v175 A) boosted jump on the spot", () =>
            {
                E(FefJumpLanding.Landings >= 1, "no landing recorded for the boosted jump");
                // Three heights from the same landing. The real rise uses the true apex. The
                // counted rise uses the capped apex that the fall is measured from. The fall runs
                // from the capped apex down to the landing height.
                float realRise = FefJumpLanding.LastRealApex - FefJumpLanding.LastTakeoffY;
                float counted = FefJumpLanding.LastCappedApex - FefJumpLanding.LastTakeoffY;
                float fall = FefJumpLanding.LastCappedApex - FefJumpLanding.LastLandY;
                // The damage figure the check uses: nothing for falls up to 4 m, then rising
                // linearly to 100 at 20 m. Example: a fall of 6 m gives (6 - 4) / 16 = 0.125, so
                // 12.5; a fall of 3 m clamps to 0.
                float dmg = Mathf.Clamp01((fall - 4f) / 16f) * 100f;
                Log("  boots: boost x" + FefJumpLanding.LastBoost.ToString("0.00") +
                    ", real rise " + realRise.ToString("0.00") + " m, counted rise " + counted.ToString("0.00") +
                    " m (plain rise " + plainRise.ToString("0.00") + "), fall " + fall.ToString("0.00") +
                    " m -> damage " + dmg.ToString("0"));
                // The boosted jump must be seen as boosted and really go more than 0.1 m higher
                // than the plain one. Yet its counted rise must stay within 0.2 m of the plain
                // rise.
                E(FefJumpLanding.LastBoost > 1.05f, "the boots' jump wasn't seen as boosted");
                E(realRise > plainRise + 0.1f, "the boots didn't make the jump higher (" +
                    realRise.ToString("0.00") + " vs " + plainRise.ToString("0.00") + ")");
                E(counted <= plainRise + 0.2f, "the fall counted from the top of the boosted jump (counted rise " +
                    counted.ToString("0.00") + " m)");
                // On the spot, takeoff and landing are at about the same height, so the fall is
                // about the counted rise. Any damage above 0 fails the check.
                E(dmg <= 0f, "jumping on the spot with the boots would hurt (" + dmg.ToString("0") + ")");
            }, 0.2f);

            // The same for a bigger drop, off a ledge: with the boots and without.
            yield return Step("v175 A) a 10 m ledge", () =>
            {
                // Ledge centre, 8 m out on both x and z from the field, at the ground height
                // there.
                Vector3 c = field + new Vector3(8f, 0f, 8f);
                c.y = Ground(c);
                // The box is 3 m square and runs from 1 m below the ground to 10 m above it, so
                // its top is 10 m over c.
                ledge = FefSelfTest145.Box(c + new Vector3(-1.5f, -1f, -1.5f), c + new Vector3(1.5f, 10f, 1.5f));
                // SyncTransforms pushes the new collider into the physics scene at once, so the
                // player placed on top in this same step stands on it.
                Physics.SyncTransforms();
                // Start point 0.1 m above the top and 1.25 m toward +z, which is 0.25 m short of
                // the box's 1.5 m half-width. A small forward push is then enough to carry the
                // player off the edge.
                top = c + new Vector3(0f, 10.1f, 1.25f);
                edgeDir = Vector3.forward;
                Place(player, top);
                FefJumpLanding.Landings = 0;
            }, 1.5f);
            yield return Step("v175 A) jump off (boots)", () =>
            {
                player.Jump(false);
                // 4 m/s is added along edgeDir right after the jump, so the player leaves the top
                // instead of landing back on it. The push is skipped if there is no body.
                if (player.m_body != null) player.m_body.linearVelocity += edgeDir * 4f;
            }, 5f);
            yield return Step("v175 A) off the ledge with the boots", () =>
            {
                E(FefJumpLanding.Landings >= 1, "no landing after jumping off the ledge (boots)");
                // For the ledge jumps, what is compared is the counted height above the takeoff.
                // The drop is the takeoff height minus the landing height.
                fallBoots = FefJumpLanding.LastCappedApex - FefJumpLanding.LastTakeoffY;
                riseDropBoots = FefJumpLanding.LastTakeoffY - FefJumpLanding.LastLandY;
                Log("  boots: counted rise " + fallBoots.ToString("0.00") + " m, landed " +
                    riseDropBoots.ToString("0.00") + " m below the takeoff (real top " +
                    (FefJumpLanding.LastRealApex - FefJumpLanding.LastTakeoffY).ToString("0.00") + " m over it)");
                // The boots come off before the plain jump, which starts from the same point on
                // top.
                if (player.IsItemEquiped(boots)) player.UnequipItem(boots, false);
                Place(player, top);
                FefJumpLanding.Landings = 0;
            }, 1.5f);
            yield return Step("v175 A) jump off (plain)", () =>
            {
                player.Jump(false);
                if (player.m_body != null) player.m_body.linearVelocity += edgeDir * 4f;
            }, 5f);
            yield return Step("v175 A) off the ledge without boots", () =>
            {
                E(FefJumpLanding.Landings >= 1, "no landing after jumping off the ledge (plain)");
                fallPlain = FefJumpLanding.LastCappedApex - FefJumpLanding.LastTakeoffY;
                float dropPlain = FefJumpLanding.LastTakeoffY - FefJumpLanding.LastLandY;
                Log("  plain: counted rise " + fallPlain.ToString("0.00") + " m, landed " +
                    dropPlain.ToString("0.00") + " m below the takeoff");
                // Both drops must exceed 9 m of the 10 m ledge, which shows that each jump really
                // went over the edge.
                E(dropPlain > 9f && riseDropBoots > 9f,
                    "a jump off the ledge didn't fall 9 m (" + riseDropBoots.ToString("0.0") + " / " +
                    dropPlain.ToString("0.0") + ")");
                // Off the ledge, the boots and plain jumps must count within 0.25 m of each other
                // above the takeoff, so the boots add no counted fall height on a real drop.
                E(Mathf.Abs(fallBoots - fallPlain) < 0.25f,
                    "off the ledge the boots' jump counted " + fallBoots.ToString("0.00") +
                    " m over the takeoff, a plain one " + fallPlain.ToString("0.00") + " m");
                // The ledge is not in placed, so it is destroyed here directly, and the boots
                // leave the inventory with it.
                if (ledge != null) UnityEngine.Object.Destroy(ledge);
                if (boots != null && inv.ContainsItem(boots)) inv.RemoveItem(boots);
                Place(player, field + Vector3.up * 0.3f);
            }, 1f);

            // ----------------------------------------------- the Bag of Holding

            List<ItemDrop.ItemData> addedInv = new List<ItemDrop.ItemData>();
            // Prefab names of the test items. Shared turns each one into the item's shared name
            // wherever the code compares with m_shared.m_name.
            string arrows = "ArrowWood", resin = "Resin", club = "Club", berry = "Raspberry";
            // Bag counts taken before anything is deposited. Checks and clean-up work on the
            // differences, so whatever the bag already held is left alone.
            int bagArrows0 = 0, bagResin0 = 0;
            ItemDrop.ItemData worn = null, pouch = null, eqArrows = null;

            yield return Step("v175 B) set up: worn gear, a pouch, equipped arrows, favorites", () =>
            {
                BagBox rs = FairyBagOfHolding.Bag;
                E(rs != null, "no Bag of Holding storage");
                bagArrows0 = InvCount(rs, arrows);
                bagResin0 = InvCount(rs, resin);
                // Clear what an earlier run left in the inventory.
                foreach (ItemDrop.ItemData i in inv.GetAllItems().Where(x =>
                    x.m_shared.m_name == Shared(arrows) || x.m_shared.m_name == Shared(resin) ||
                    x.m_shared.m_name == Shared(berry)).ToList())
                    inv.RemoveItem(i);
                // Clearing leftovers by shared name first lets the later counts start from zero
                // for arrows, resin and raspberries.
                Log("  before: " + inv.GetEmptySlots() + " empty slots; " + FefWornStash.Describe(player));

                worn = inv.AddItem("ArmorLeatherChest", 1, 1, 0, 0L, "", false, false);
                addedInv.Add(worn);
                player.EquipItem(worn, false);
                pouch = inv.AddItem(berry, 10, 1, 0, 0L, "", false, false);
                addedInv.Add(pouch);
                E(pouch != null, "no room for the raspberries (" + inv.GetEmptySlots() + " empty slots)");
                // Puts the raspberries in pouch 0 and reconciles. Clean-up passes -1 to SetPouch
                // on every test item.
                FefWornStash.SetPouch(pouch, 0);
                FefWornStash.Reconcile(player, true);

                E(FefWornStash.PouchOf(pouch) >= 0 && FefWornStash.IsParked(player, pouch),
                    "the raspberries didn't go into the food pouch: " + FefWornStash.Describe(player));
                // 60 arrows, equipped as the ammo stack, kept by reference so the check can ask
                // whether this exact item survives the deposit.
                eqArrows = inv.AddItem(arrows, 60, 1, 0, 0L, "", false, false);
                addedInv.Add(eqArrows);
                player.EquipItem(eqArrows, false);

                // What stays: a full stack of the equipped arrows, one of the favorite resin
                // (3 x 50 here) and the favorite club; the rest goes on.
                for (int i = 0; i < 2; i++) addedInv.Add(inv.AddItem(arrows, 100, 1, 0, 0L, "", false, false));
                for (int i = 0; i < 3; i++) addedInv.Add(inv.AddItem(resin, 50, 1, 0, 0L, "", false, false));
                ItemDrop.ItemData c = inv.AddItem(club, 1, 1, 0, 0L, "", false, false);
                addedInv.Add(c);
                // Items that landed in the top row (y == 0) are moved to a free slot lower down.
                // FindEmptySlot gives a negative x when nothing is free, and a slot that is still
                // in row 0 is not taken.
                foreach (ItemDrop.ItemData i in addedInv)
                    if (i != null && i.m_gridPos.y == 0)
                    {
                        Vector2i s = inv.FindEmptySlot(false);
                        if (s.x >= 0 && s.y > 0) i.m_gridPos = s;
                    }
                // ToggleFavorite flips the mark, so it is called only when the item is not yet a
                // favorite. A favorite left from an earlier run therefore stays set instead of
                // being cleared.
                if (!FairyBagOfHolding.IsFavorite(addedInv.First(x => x != null && x.m_shared.m_name == Shared(resin))))
                    FairyBagOfHolding.ToggleFavorite(addedInv.First(x => x != null && x.m_shared.m_name == Shared(resin)));
                if (!FairyBagOfHolding.IsFavorite(c)) FairyBagOfHolding.ToggleFavorite(c);
                Log("  inventory: arrows " + InvCount(inv, arrows) + " (60 equipped), resin " +
                    InvCount(inv, resin) + " (favorite), club (favorite, doesn't stack), raspberries in a pouch, leather tunic worn");
            }, 0.5f);
            yield return Step("v175 B) Put in everything", () =>
            {
                // DepositAll moves everything it deposits. The checks that follow spell out what
                // has to stay: the worn tunic, the pouch, the equipped arrows, one full stack of
                // each favorite, and the club.
                FairyBagOfHolding.DepositAll();
                int arr = InvCount(inv, arrows), res = InvCount(inv, resin);
                Log("  after: arrows " + arr + ", resin " + res + ", club " + InvCount(inv, club) +
                    ", raspberries " + InvCount(inv, berry) + ", tunic " + (inv.ContainsItem(worn) ? "kept" : "GONE"));
                E(inv.ContainsItem(worn) && player.IsItemEquiped(worn), "the worn tunic was put away");
                E(inv.ContainsItem(pouch) && FefWornStash.PouchOf(pouch) >= 0,
                    "the pouch's raspberries were put away");
                E(inv.ContainsItem(eqArrows), "the equipped arrows were put away");
                // The equipped 60 alone would not reach 100, so the check requires a full stack to
                // stay, not just the equipped item.
                E(arr == 100, "one full stack of the equipped arrows should stay (100), there are " + arr);
                E(res == 50, "one full stack of the favorite resin should stay (50), there are " + res);
                E(InvCount(inv, club) == 1, "the favorite club (it doesn't stack) was put away");
                // Worked numbers: 260 arrows minus one kept stack of 100 gives 160 in the bag. 150
                // resin minus one kept stack of 50 gives 100.
                E(InvCount(FairyBagOfHolding.Bag, arrows) - bagArrows0 == 160,
                    "the bag got " + (InvCount(FairyBagOfHolding.Bag, arrows) - bagArrows0) + " arrows, not the 160 over a stack");
                E(InvCount(FairyBagOfHolding.Bag, resin) - bagResin0 == 100,
                    "the bag got " + (InvCount(FairyBagOfHolding.Bag, resin) - bagResin0) + " resin, not the 100 over a stack");
            }, 0.3f);
            yield return Step("v175 B) Restock", () =>
            {
                // Take 70 arrows and 30 resin back out, then top up: the rest comes from the bag.
                inv.RemoveItem(Shared(arrows), 70, -1, true);
                inv.RemoveItem(Shared(resin), 30, -1, true);
                // Restock returns how many items it moved. Topping both back to one full stack
                // needs at least 70 + 30 = 100, and more is allowed because the pouch may also be
                // refilled.
                int n = FairyBagOfHolding.Restock();
                Log("  restocked " + n + ": arrows " + InvCount(inv, arrows) + ", resin " + InvCount(inv, resin));
                E(InvCount(inv, arrows) == 100 && InvCount(inv, resin) == 50, "Restock didn't top up to one full stack");
                E(n >= 100, "Restock took only " + n + " items (70 arrows + 30 resin at least; the pouch's raspberries may be topped up too)");
                E(InvCount(inv, club) == 1, "Restock touched the club");
            }, 0.3f);
            GameObject stashChest = null;
            yield return Step("v175 B) Stash keeps one stack too", () =>
            {
                // Two more full stacks of resin, off the top row.
                for (int i = 0; i < 2; i++) addedInv.Add(inv.AddItem(resin, 50, 1, 0, 0L, "", false, false));
                foreach (ItemDrop.ItemData i in addedInv)
                    if (i != null && inv.ContainsItem(i) && i.m_gridPos.y == 0)
                    {
                        Vector2i s = inv.FindEmptySlot(false);
                        if (s.x >= 0 && s.y > 0) i.m_gridPos = s;
                    }
                // The chest stands 2 m in front of the player on the ground and is added to placed
                // through Spawn.
                Vector3 at = player.transform.position + player.transform.forward * 2f;
                at.y = Ground(at);
                stashChest = Spawn(placed, "piece_chest_wood", at, Log);
                Container box = stashChest.GetComponent<Container>();
                // The chest is tagged for resin, so Stash is expected to send resin there while
                // keeping one favorite stack: 150 - 50 = 100 in the chest and 50 with the player.
                E(FefChestTags.SetItems(box, new List<string> { resin }), "couldn't assign resin to the chest");
                string msg = FefChestTags.Stash(player);
                Log("  " + msg + " - resin left with you " + InvCount(inv, resin) + ", in the chest " +
                    box.GetInventory().CountItems(Shared(resin), -1, true));
                E(InvCount(inv, resin) == 50, "Stash should leave one full stack of the favorite resin (50), left " + InvCount(inv, resin));
                E(box.GetInventory().CountItems(Shared(resin), -1, true) == 100,
                    "the chest got " + box.GetInventory().CountItems(Shared(resin), -1, true) + " resin, not 100");
            }, 0.3f);
            yield return Step("v175 B) clean up", () =>
            {
                // Back to what it was: the run's items out, the favorites off their items.
                foreach (ItemDrop.ItemData i in addedInv.Where(x => x != null))
                {
                    if (player.IsItemEquiped(i)) player.UnequipItem(i, false);
                    if (inv.ContainsItem(i)) inv.RemoveItem(i);
                }
                foreach (ItemDrop.ItemData i in inv.GetAllItems().Where(x =>
                    x.m_shared.m_name == Shared(arrows) || x.m_shared.m_name == Shared(resin) ||
                    x.m_shared.m_name == Shared(club) || x.m_shared.m_name == Shared(berry)).ToList())
                {
                    if (player.IsItemEquiped(i)) player.UnequipItem(i, false);
                    // The pouch assignment is cleared with -1 before each stack is removed.
                    FefWornStash.SetPouch(i, -1);
                    inv.RemoveItem(i);
                }
                BagBox rs = FairyBagOfHolding.Bag;
                // Only the increase over the starting counts is taken back out, so bag contents
                // from before the run are kept.
                int a = InvCount(rs, arrows) - bagArrows0, r = InvCount(rs, resin) - bagResin0;
                if (a > 0) rs.RemoveItem(Shared(arrows), a, -1, true);
                if (r > 0) rs.RemoveItem(Shared(resin), r, -1, true);
                // The favorite state is checked on each prefab's own item data and turned off only
                // if it is set, the same guarded toggle as in setup.
                foreach (string p in new[] { resin, club })
                {
                    GameObject go = ObjectDB.instance.GetItemPrefab(p);
                    ItemDrop.ItemData d = go != null ? go.GetComponent<ItemDrop>().m_itemData : null;
                    if (d != null && FairyBagOfHolding.IsFavorite(d)) FairyBagOfHolding.ToggleFavorite(d);
                }
                Kill(stashChest);
            }, 0.3f);

            // ----------------------------------------------- the Companion's Chest

            FefHireling h = null;
            Container cc = null;
            Vector3 oldAt = Vector3.zero;
            yield return Step("v175 C) a companion and its chest", () =>
            {
                // A fresh companion comes from the admin command. A reply containing "joins you"
                // is what counts as success.
                string r = Fef("companion spawn male Human Fighter", Log);
                E(r.Contains("joins you"), "spawn failed: " + r);
                h = FefHire.Mine(player).FirstOrDefault();
                E(h != null, "no companion");
                // The settings are read, Aggro is set to Passive, and the result is written back
                // with SaveSettings.
                HireSettings s = h.Settings; s.Aggro = HireAggro.Passive; h.SaveSettings(s);
                Vector3 at = field + new Vector3(-3f, 0f, -3f); at.y = Ground(at);
                string why;
                // Build returns null on failure and gives the reason in why. The last argument is
                // false here and in every other Build call in this run.
                cc = FefCompanionChest.Build(h, player, at, Quaternion.identity, false, out why);
                E(cc != null, "couldn't build the chest: " + why);
                oldAt = at;
                E(FefCompanionChest.HasChest(h), "the companion doesn't know its chest");
                JobConfig j = h.Job;
                // The chest must be the job's work chest by ZDO id, and the recorded anchor must
                // be within 0.5 m of where the chest was built.
                E(j.HasChest && j.Chest == cc.m_nview.GetZDO().m_uid, "the chest isn't its work chest (anchor)");
                E(Vector3.Distance(j.ChestPos, at) < 0.5f, "the anchor isn't at the chest");
                // The chest's inventory must be the very object FacadeOf returns, so anything put
                // into the chest goes into the companion's store.
                E(cc.GetInventory() == FefCompanionChest.FacadeOf(h), "the chest doesn't show the companion's store");
                // Access is checked with the player's own id and with the next id up, which stands
                // for any other player: only the first may get in.
                E(cc.CheckAccess(player.GetPlayerID()) && !cc.CheckAccess(player.GetPlayerID() + 1),
                    "only the owner should get in");
                cc.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 30);
                cc.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Flint"), 7);
                // The contents must be saved on the companion's ZDO under ZItems. The chest's own
                // items field must stay empty.
                string isz = h.View.GetZDO().GetString(FefCompanionChest.ZItems, "");
                Log("  chest built; the companion's store holds " + cc.GetInventory().NrOfItems() +
                    " stacks, saved on the companion (" + isz.Length + " chars)");
                E(isz.Length > 0, "the contents weren't saved on the companion");
                E(cc.m_nview.GetZDO().GetString(ZDOVars.s_items, "").Length == 0,
                    "the contents were saved on the chest's own ZDO");
            }, 1f);

            yield return Step("v175 C) rebuild it elsewhere", () =>
            {
                Vector3 at = field + new Vector3(-6f, 0f, -3f); at.y = Ground(at);
                string why;
                // Building again for the same companion somewhere else. The old chest's fate is
                // checked in the next step, after time has passed.
                Container cc2 = FefCompanionChest.Build(h, player, at, Quaternion.identity, false, out why);
                E(cc2 != null, "rebuild failed: " + why);
                E(h.Job.Chest == cc2.m_nview.GetZDO().m_uid && Vector3.Distance(h.Job.ChestPos, at) < 0.5f,
                    "the anchor didn't move to the new chest");
                cc = cc2;
            }, 1.5f);
            yield return Step("v175 C) nothing lost", () =>
            {
                // Counts wood and flint drops within 4 m of the first chest and chest marks within
                // 0.5 m of it. Both must be zero: the old chest is gone and dropped nothing.
                int drops = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                    .Count(d => d != null && Vector3.Distance(d.transform.position, oldAt) < 4f &&
                        (d.m_itemData.m_shared.m_name == Shared("Wood") || d.m_itemData.m_shared.m_name == Shared("Flint")));
                int marks = UnityEngine.Object.FindObjectsByType<FefCompanionChestMark>(FindObjectsSortMode.None)
                    .Count(m => m != null && Vector3.Distance(m.transform.position, oldAt) < 0.5f);
                Inventory store = cc.GetInventory();
                Log("  old chest " + (marks == 0 ? "gone" : "STILL THERE") + ", items dropped there " + drops +
                    "; new chest: wood " + store.CountItems(Shared("Wood"), -1, true) + ", flint " +
                    store.CountItems(Shared("Flint"), -1, true));
                E(marks == 0, "the old chest is still standing");
                E(drops == 0, "the old chest dropped " + drops + " item(s)");
                // All 30 wood and 7 flint must be in the new chest, since both chests show the
                // same companion store.
                E(store.CountItems(Shared("Wood"), -1, true) == 30 && store.CountItems(Shared("Flint"), -1, true) == 7,
                    "the contents didn't follow to the new chest");
                // Now knock this one down.
                Vector3 oldCc = cc.transform.position;
                // The second chest is knocked down through WearNTear.Remove when it has one,
                // otherwise destroyed directly. oldAt moves to it, so the next step looks for
                // drops there.
                cc.m_nview.ClaimOwnership();
                WearNTear wnt2 = cc.GetComponent<WearNTear>();
                if (wnt2 != null) wnt2.Remove(false); else cc.m_nview.Destroy();
                oldAt = oldCc;
            }, 1.5f);

            yield return Step("v175 C) knocked down: the store is safe; the window; dismissal", () =>
            {
                int drops = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                    .Count(d => d != null && Vector3.Distance(d.transform.position, oldAt) < 4f &&
                        (d.m_itemData.m_shared.m_name == Shared("Wood") || d.m_itemData.m_shared.m_name == Shared("Flint")));
                // The store is read from the companion, because no chest stands at this point.
                Inventory store = FefCompanionChest.FacadeOf(h);
                Log("  chest removed: wood/flint dropped " + drops + ", the store holds wood " +
                    store.CountItems(Shared("Wood"), -1, true) + ", flint " + store.CountItems(Shared("Flint"), -1, true));
                E(drops == 0, "removing the chest dropped its companion's items");
                E(store.CountItems(Shared("Wood"), -1, true) == 30 && store.CountItems(Shared("Flint"), -1, true) == 7,
                    "the store lost items when the chest went");
                // Rebuild once more, then open it from the pouch.
                Vector3 at = field + new Vector3(-3f, 0f, -6f); at.y = Ground(at);
                string why;
                cc = FefCompanionChest.Build(h, player, at, Quaternion.identity, false, out why);
                E(cc != null, "third build failed: " + why);
                // Open shows the companion's store in the bag window. The window must be open,
                // flagged as a companion store, and pointing at StoreOf(h).
                FefCompanionChest.Open(h, player);
                E(FairyBagOfHolding.IsOpen && FairyBagOfHolding.StoreIsCompanion && FairyBagOfHolding.Store == FefCompanionChest.StoreOf(h),
                    "the bag window didn't open on the companion's chest");
                // Deposit through the bag window goes where it points.
                ItemDrop.ItemData stone = inv.AddItem("Stone", 12, 1, 0, 0L, "", false, false);
                // Same top-row move as in the bag part, applied to the new stone stack before it
                // is deposited.
                if (stone.m_gridPos.y == 0)
                {
                    Vector2i s = inv.FindEmptySlot(false);
                    if (s.x >= 0 && s.y > 0) stone.m_gridPos = s;
                }
                // Depositing through the open window with -1 as the second argument. All 12 stone
                // must reach the companion's store, not the player's bag.
                FairyBagOfHolding.Deposit(stone, -1);
                E(store.CountItems(Shared("Stone"), -1, true) == 12,
                    "Deposit through the window didn't reach the companion's chest");
                // Closing must hand the window back to the player's own bag.
                FairyBagOfHolding.Close();
                E(!FairyBagOfHolding.StoreIsCompanion && FairyBagOfHolding.Store == FairyBagOfHolding.Bag,
                    "closing didn't give the window back to your bag");
                // The jobs code must reach the same store object through this chest and the
                // owner's id.
                E(FefJobs.Writable(cc, h.OwnerId) == store, "the jobs code doesn't reach the companion's store through its chest");
            }, 1f);

            int bagWood0 = 0, bagFlint0 = 0, bagStone0 = 0;
            yield return Step("v175 C) dismissed: everything to your bag", () =>
            {
                BagBox rs = FairyBagOfHolding.Bag;
                // Bag counts before the quit, so the results step can measure exactly what the
                // dismissal moved in.
                bagWood0 = InvCount(rs, "Wood");
                bagFlint0 = InvCount(rs, "Flint");
                bagStone0 = InvCount(rs, "Stone");
                h.Quit("selftest");
                // h is cleared so no later step uses the companion that has quit.
                h = null;
            }, 1f);
            yield return Step("v175 C) results", () =>
            {
                BagBox rs = FairyBagOfHolding.Bag;
                int dw = InvCount(rs, "Wood") - bagWood0;
                int df = InvCount(rs, "Flint") - bagFlint0;
                int ds = InvCount(rs, "Stone") - bagStone0;
                Log("  into the bag: wood " + dw + ", flint " + df + ", stone " + ds);
                // Expected: the whole store arrives in the bag, that is 30 wood, 7 flint and 12
                // stone. The increases are then removed again.
                E(dw == 30 && df == 7 && ds == 12, "the dismissed companion's chest didn't all go to the bag");
                if (dw > 0) rs.RemoveItem(Shared("Wood"), dw, -1, true);
                if (df > 0) rs.RemoveItem(Shared("Flint"), df, -1, true);
                if (ds > 0) rs.RemoveItem(Shared("Stone"), ds, -1, true);
                if (cc != null) Kill(cc.gameObject);
            }, 0.5f);

            // ------------------------------------------------------------ plans

            long me = player.GetPlayerID();
            ItemDrop.ItemData rod = null;
            yield return Step("v175 D) plans: create, undo, cancel in every mode", () =>
            {
                // Any plans the player still has are cancelled first, so the later count checks
                // start from none.
                foreach (FefEarthPlan p in FefGroundwright.Mine(me).ToList()) p.Cancel();
                Vector3 at = field + new Vector3(4f, 0f, -6f);
                // Turns an x/z offset from "at" into a point on the ground.
                Vector3 Dfn(float x, float z) { Vector3 v = at + new Vector3(x, 0f, z); v.y = Ground(v); return v; }
                // A one-point mode needs nothing else.
                foreach (EarthMode m in new[] { EarthMode.Dig, EarthMode.Raise })
                {
                    string why;
                    // A one-point mode is ready after one Place. Undoing its only point removes
                    // the plan, and Undo then returns false.
                    FefEarthPlan p = FefGroundwright.Place(player, m, Dfn(0f, 0f), out why, null);
                    E(p != null && p.Ready && p.Mode == m, m + ": no plan (" + why + ")");
                    E(!p.Undo(), m + ": undo of the only point should remove the plan");
                }
                // A four-corner mode: a closed square, then undone point by point.
                foreach (EarthMode m in new[] { EarthMode.Level, EarthMode.Slope, EarthMode.Paint, EarthMode.Clear })
                {
                    FefEarthPlan p = null;
                    string why = null;
                    // Five points: four corners and then the first again, which closes the area.
                    // The closing click adds no corner, so Points must hold 4.
                    foreach (Vector3 c in new[]
                    { Dfn(0f, 0f), Dfn(3f, 0f), Dfn(3f, 3f), Dfn(0f, 3f), Dfn(0f, 0f) })
                    {
                        p = FefGroundwright.Place(player, m, c, out why, p);
                        E(p != null, m + ": " + why);
                    }
                    E(p.Closed && p.Points.Count == 4, m + ": the area didn't close (" + p.Points.Count +
                        " corners, closed " + p.Closed + ")");
                    if (m == EarthMode.Slope)
                    {
                        // A slope without its edges is neither high nor low.
                        E(p.NeedsMore && !p.Ready, "a slope without edges counts as ready");
                        // Two picks just inside the z = 0 and z = 3 sides. The check expects edge
                        // 0 as High and edge 2 as Low, so the first pick sets the high edge and
                        // the second the low one.
                        FefGroundwright.Place(player, m, Dfn(1.5f, 0.1f), out why, p);
                        FefGroundwright.Place(player, m, Dfn(1.5f, 2.9f), out why, p);
                        E(p.High == 0 && p.Low == 2 && p.Ready,
                            "slope edges: high " + p.High + ", low " + p.Low);
                        // A point of an edge between its two ends takes the height between theirs.
                        List<Vector3> corners = p.Points;
                        // A made-up edge from corner 0 to corner 1, with the second end lifted 1
                        // m, to test height interpolation along a sloped edge.
                        Vector3 lo = corners[0], hi0 = corners[1], hi = new Vector3(hi0.x, hi0.y + 1f, hi0.z);
                        // Worked example: with lo.y = 10 and hi.y = 11, the points at 0.1 and 0.9
                        // along must read 10.1 and 10.9. The midpoint, moved 1.5 m across the
                        // x-running edge, must read 10.5, so an offset across the edge does not
                        // change the result.
                        float loSeen = FefGroundwright.AlongEdgeY(Vector3.Lerp(lo, hi, 0.1f), lo, hi);
                        float hiSeen = FefGroundwright.AlongEdgeY(Vector3.Lerp(lo, hi, 0.9f), lo, hi);
                        float midSeen = FefGroundwright.AlongEdgeY((lo + hi) * 0.5f + new Vector3(0f, 0f, 1.5f), lo, hi);
                        Log("  a sloped high edge: " + loSeen.ToString("0.00") + " near its low corner, " +
                            midSeen.ToString("0.00") + " half way, " + hiSeen.ToString("0.00") + " near its high corner" +
                            " (corners " + lo.y.ToString("0.00") + " / " + hi.y.ToString("0.00") + ")");
                        E(Mathf.Abs(loSeen - (lo.y + (hi.y - lo.y) * 0.1f)) < 0.01f &&
                          Mathf.Abs(hiSeen - (lo.y + (hi.y - lo.y) * 0.9f)) < 0.01f,
                          "the edge's height doesn't follow its own slope");
                        E(Mathf.Abs(midSeen - (lo.y + hi.y) * 0.5f) < 0.01f, "half way along the edge isn't half way up it");
                        // Undo takes a slope's edges back, low before high.
                        E(p.Undo() && p.Low < 0 && p.High == 0, "undo didn't remove the low edge");
                        E(p.Undo() && p.High < 0, "undo didn't remove the high edge");
                    }
                    // For every area mode, the next undo reopens the area and the one after
                    // removes the fourth corner, which leaves 3.
                    E(p.Undo() && !p.Closed, m + ": undo didn't open the area");
                    E(p.Undo() && p.Points.Count == 3, m + ": undo didn't remove the last corner");
                    p.Cancel();
                }
                Log("  every mode: placed, undone, cancelled");
            }, 1f);
            yield return Step("v175 D) gone, caps and snapping", () =>
            {
                // Every plan above was cancelled.
                bool none = !FefGroundwright.Mine(me).Any();
                E(none, "cancelled plans are still there: " + FefGroundwright.Mine(me).Count());
                Vector3 at = field + new Vector3(4f, 0f, -6f);
                Vector3 Dfn(float x, float z) { Vector3 v = at + new Vector3(x, 0f, z); v.y = Ground(v); return v; }
                // Only three Clear areas fit near the player; the fourth is refused.
                for (int i = 0; i < 3; i++)
                {
                    FefEarthPlan p = null;
                    foreach (Vector3 c in new[]
                    { Dfn(i * 4, 0f), Dfn(i * 4 + 2, 0f), Dfn(i * 4 + 2, 2f), Dfn(i * 4, 0f) })
                    {
                        string why;
                        p = FefGroundwright.Place(player, EarthMode.Clear, c, out why, p);
                    }
                    E(p != null && p.Closed, "Clear area " + (i + 1) + " didn't close");
                }
                string why4;
                // A fourth Clear plan is refused at its first point: Place returns null and gives
                // the reason in why4.
                FefEarthPlan fourth = FefGroundwright.Place(player, EarthMode.Clear, Dfn(20f, 0f), out why4, null);
                Log("  a fourth Clear area: " + (fourth == null ? "refused (" + why4 + ")" : "ALLOWED"));
                E(fourth == null, "a fourth Clear debris area was allowed");
                // Snapping: a free position lands on the 0.5 m grid; a nearby existing point
                // wins over it.
                Vector3 s = FefGroundwright.Snap(Dfn(1.23f, 0.71f), false, me);
                E(Mathf.Abs(s.x / 0.5f - Mathf.Round(s.x / 0.5f)) < 0.01f &&
                  Mathf.Abs(s.z / 0.5f - Mathf.Round(s.z / 0.5f)) < 0.01f,
                  "no snapping to the 0.5 m grid: " + s);
                // A point 0.2 m and 0.15 m off the Clear triangles' corner at offset (2, 0) must
                // snap onto that corner rather than the grid.
                Vector3 near = FefGroundwright.Snap(Dfn(2.2f, 0.15f), false, me);
                E(Utils.DistanceXZ(near, Dfn(2f, 0f)) < 0.05f, "no snapping to an existing plan point: " + near);
                Vector3 free = Dfn(1.23f, 0.71f);
                // With free placing on, the point must come back unchanged in x and z.
                E(Utils.DistanceXZ(FefGroundwright.Snap(free, true, me), free) < 0.001f, "free placing still snapped");
            }, 0.5f);

            // ------------------------------------------------ the Groundwright's Rod

            int redraws0 = 0;
            yield return Step("v175 D) no lines without the rod", () =>
            {
                // Baseline of the indicator's redraw counter, taken while no rod is held. The next
                // step compares against it.
                redraws0 = FefEarthIndicator.Redraws;
                E(!FefEarthIndicator.Shown && FefEarthIndicator.LinesUp == 0, "lines are up without the rod");
            }, 2f);
            yield return Step("v175 D) the rod in hand: lines, red", () =>
            {
                // No redraws may have happened since the baseline, because no rod was held in
                // between.
                E(FefEarthIndicator.Redraws == redraws0, "the indicator worked without the rod (" +
                    (FefEarthIndicator.Redraws - redraws0) + " redraws)");
                rod = inv.AddItem("FEF_GroundwrightRod", 1, 1, 0, 0L, "", false, false);
                E(rod != null, "couldn't add the rod");
                player.EquipItem(rod, false);
                E(FefGroundwright.Holding(player), "the rod isn't held");
                // The rod's first icon sprite, or null when it has none.
                Sprite ic = rod.m_shared.m_icons != null && rod.m_shared.m_icons.Length > 0 ? rod.m_shared.m_icons[0] : null;
                Log("  rod icon: " + (ic != null ? ic.name + " " + ic.rect.width + "x" + ic.rect.height : "none") +
                    (FefRodModel.IconRendered ? " (rendered from its model)" : " (NOT rendered - the hoe's)"));
                E(FefRodModel.IconRendered, "the rod's icon wasn't rendered from its own model");
                // The icon's texture is written as a PNG to the BepInEx root. Any failure,
                // including a null icon, is caught and only logged.
                try
                {
                    File.WriteAllBytes(Path.Combine(Paths.BepInExRootPath, "fef-rod-icon.png"),
                        ic.texture.EncodeToPNG());
                    Log("  saved BepInEx/fef-rod-icon.png");
                }
                catch (Exception e) { Log("  (couldn't save the icon: " + e.Message + ")"); }
            }, 1f);
            yield return Step("v175 D) colours", () =>
            {
                // Lights: 0 red, 1 yellow, 2 green.
                List<FefEarthPlan> all = FefGroundwright.Mine(me).ToList();
                Log("  lines up for " + FefEarthIndicator.LinesUp + " of " + all.Count +
                    " plans; lights " + string.Join(",", all.Select(p => p.Light)));
                // Lines must be up for at least as many plans as the player has. The three Clear
                // areas from the caps check are still standing.
                E(FefEarthIndicator.Shown && FefEarthIndicator.LinesUp >= all.Count, "no lines with the rod in hand");
                // Lights are 0 red, 1 yellow and 2 green. Untouched plans may be red or green
                // before they are set back.
                E(all.All(p => p.Light == 0 || p.Light == 2), "a plan nobody touched isn't red (or green)");
                // SetDone(false) on each plan. With nothing started, they must all read 0.
                foreach (FefEarthPlan p in all) p.SetDone(false);
                E(all.All(p => p.Light == 0), "plans not done and untouched aren't red");
                // SetStatus(true, "") and SetStatus(false, reason) must both give light 1: in
                // progress and blocked both show yellow.
                all[0].SetStatus(true, "");
                all[1].SetStatus(false, "it needs a hoe");
                E(all[0].Light == 1 && all[1].Light == 1,
                    "in progress / blocked aren't yellow");
                // The reason is cleared before every plan is cancelled, so none are left for the
                // build-menu part.
                all[1].SetStatus(false, "");
                foreach (FefEarthPlan p in all) p.Cancel();
            }, 1f);

            // ---- the rod's own build menu

            yield return Step("v175 D) the rod's build menu: Valheim's own, the rod's tools", () =>
            {
                // Holding the rod must put the player in place mode, with the rod's piece table as
                // the build pieces.
                E(player.InPlaceMode(), "holding the rod isn't the build mode (no build menu)");
                E(FefRodMenu.Built && FefRodMenu.Table != null, "the rod's piece table wasn't built");
                E(player.m_buildPieces == FefRodMenu.Table, "the build menu isn't the rod's");
                // One menu piece per RodTool value.
                E(FefRodMenu.Table.m_pieces.Count == Enum.GetValues(typeof(RodTool)).Length,
                    "the menu has " + FefRodMenu.Table.m_pieces.Count + " tools");
                // The known-recipe and available-piece lists are refreshed before counting what
                // the menu shows. Every tool must be available, and each must have an icon.
                player.UpdateKnownRecipesList();
                player.UpdateAvailablePiecesList();
                Log("  the menu: " + FefRodMenu.Table.m_pieces.Count + " tools, " +
                    FefRodMenu.Table.m_availablePieces.Count + " shown: " +
                    string.Join(", ", FefRodMenu.Pieces.Values.Select(pc => Localization.instance.Localize(pc.m_name))));
                E(FefRodMenu.Table.m_availablePieces.Count == FefRodMenu.Table.m_pieces.Count,
                    "not every tool shows in the menu");
                E(FefRodMenu.Pieces.Values.All(pc => pc.m_icon != null), "a tool has no icon");
                // Each tool is selected in turn, and the menu must report the same tool back.
                foreach (RodTool t in Enum.GetValues(typeof(RodTool)))
                {
                    E(FefRodMenu.Select(player, t), "couldn't select " + t);
                    E(FefRodMenu.Selected(player) == t, "selected " + t + " but the menu says " + FefRodMenu.Selected(player));
                }
                E(FefRodMenu.Select(player, RodTool.Dig), "couldn't select Dig");
                // The wheel widens the radius.
                FefRodInput.Radius = 2f;
                FefRodInput.Wheel(RodTool.Dig, 1);
                E(Mathf.Abs(FefRodInput.Radius - 2.25f) < 0.01f, "the wheel didn't widen the radius: " + FefRodInput.Radius);
                FefRodInput.Amount = 1f;
                // Amount is reset and Active is cleared, so the menu step that follows starts with
                // no plan in progress.
                FefRodInput.Active = null;
                // The look direction is tilted down so the ghost has ground to point at.
                player.SetLookDir(new Vector3(0f, -0.6f, 1f).normalized, 0f);
            }, 1f);

            yield return Step("v175 D) the ghost and placing through the menu", () =>
            {
                // The placement ghost must carry FefRodPiece set to the Dig tool.
                GameObject g = player.m_placementGhost;
                E(g != null && g.GetComponent<FefRodPiece>() != null &&
                    g.GetComponent<FefRodPiece>().Tool == RodTool.Dig, "the placement ghost isn't the Dig tool's");
                CircleProjector proj = g.GetComponentInChildren<CircleProjector>();
                Log("  ghost: " + g.name + (proj != null ? ", ring " + proj.m_radius.ToString("0.00") + " m" : ", no ring") +
                    ", at " + (FefRodInput.GhostAt.HasValue ? FefRodInput.GhostAt.Value.ToString("0.0") : "(pointing at nothing)") +
                    ", status " + player.m_placementStatus);
                // When the ghost has a ring projector, its radius must be the 2.25 m set by the
                // wheel.
                if (proj != null)
                    E(Mathf.Abs(proj.m_radius - 2.25f) < 0.01f, "the ring isn't the radius");
                // The aim ring goes out at the point the ghost goes to.
                if (FefRodInput.GhostAt.HasValue)
                {
                    LineRenderer aim = FefRodAimRing.Ring;
                    E(aim != null && aim.gameObject.activeInHierarchy && aim.positionCount > 16, "no aim ring under the ghost");
                    // The check takes the aim ring's first point to lie on its circle, so that
                    // point's ground distance from the ghost point must equal the radius within
                    // 0.05 m.
                    float off = Utils.DistanceXZ(aim.GetPosition(0), FefRodInput.GhostAt.Value);
                    Log("  aim ring: " + aim.positionCount + " points, " + off.ToString("0.00") +
                        " m from the point (the radius), drawn " + FefRodAimRing.Draws + " times");
                    E(Mathf.Abs(off - 2.25f) < 0.05f, "the aim ring isn't the Dig radius: " + off);
                }
                // Placing through Valheim's own placement makes a plan, not a piece.
                int before = FefGroundwright.Mine(me).Count();
                if (FefRodInput.GhostAt.HasValue)
                {
                    // Placing through the game's own TryPlacePiece must create a Dig plan with the
                    // 2.25 m radius. No FefRodPiece other than the ghost may exist afterwards.
                    E(player.TryPlacePiece(FefRodMenu.Pieces[RodTool.Dig]), "placing the Dig tool through Valheim's own placement failed");
                    FefEarthPlan got = FefGroundwright.Mine(me).FirstOrDefault(x => x.Mode == EarthMode.Dig);
                    E(got != null && Mathf.Abs(got.Radius - 2.25f) < 0.01f, "no Dig plan with the wheel's radius");
                    E(!UnityEngine.Object.FindObjectsByType<FefRodPiece>(FindObjectsSortMode.None)
                        .Any(x => x.gameObject != g), "placing built a piece");
                    got.Cancel();
                }
                // The other tools through the rod's own input.
                Vector3 at = field + new Vector3(4f, 0f, -6f);
                Vector3 Dfn(float x, float z) { Vector3 v = at + new Vector3(x, 0f, z); v.y = Ground(v); return v; }
                // Raise is placed and then undone at the same point with the Undo tool. The plan
                // must no longer be valid.
                E(FefRodInput.Use(player, RodTool.Raise, Dfn(0f, 0f)), "Raise through the menu failed");
                FefEarthPlan rp = FefRodInput.Active;
                E(rp != null && rp.Mode == EarthMode.Raise, "no Raise plan");
                E(FefRodInput.Use(player, RodTool.Undo, Dfn(0f, 0f)) && !rp.Valid, "Undo didn't take the Raise point back");
                // Five clicks, the fourth corner closed by the first, draw the level square
                // through the menu input.
                foreach (Vector3 c in new[] { Dfn(0f, 0f), Dfn(3f, 0f), Dfn(3f, 3f), Dfn(0f, 3f), Dfn(0f, 0f) })
                    E(FefRodInput.Use(player, RodTool.Level, c), "Level corner refused: " + FefRodInput.Note);
                FefEarthPlan lv = FefRodInput.Active;
                E(lv != null && lv.Closed && lv.Ready, "the level area didn't close through the menu");
                float y0 = lv.TargetY;
                // One wheel step with Level must raise the target height by 0.1 m.
                FefRodInput.Wheel(RodTool.Level, 1);
                E(Mathf.Abs(lv.TargetY - y0 - 0.1f) < 0.01f, "the wheel didn't raise the level's height");
                // A paved triangle closed by repeating its first corner. The tool must give a
                // Paint plan of type Paved.
                foreach (Vector3 c in new[] { Dfn(5f, 0f), Dfn(7f, 0f), Dfn(7f, 2f), Dfn(5f, 0f) })
                    FefRodInput.Use(player, RodTool.PaintPaved, c);
                FefEarthPlan pt = FefRodInput.Active;
                E(pt != null && pt.Mode == EarthMode.Paint && pt.PaintType == EarthPaint.Paved, "the paved tool didn't make a paved area");
                // Cancel on the ground takes a plan away.
                E(FefRodInput.Use(player, RodTool.Cancel, Dfn(1.5f, 1.5f)) && !lv.Valid, "Cancel on the level area didn't remove it");
                E(FefRodInput.Use(player, RodTool.Cancel, Dfn(6f, 0.5f)) && !pt.Valid, "Cancel on the paved area didn't remove it");
                E(!FefRodInput.Use(player, RodTool.Cancel, Dfn(30f, 30f)), "Cancel with no plan there did something");
                Log("  through the menu: raise placed and undone, a level area drawn, raised by the wheel and cancelled, a paved area cancelled");
                E(FefGroundwright.Mine(me).Count() == before, "plans left over: " + (FefGroundwright.Mine(me).Count() - before));
            }, 0.5f);

            int dropSeen0 = 0;
            yield return Step("v175 D) the rod thrown down", () =>
            {
                // Baseline of the drop-check counter, so the next step can log how many checks the
                // drop triggered.
                dropSeen0 = FefRodDropCheck.Seen;
                E(player.DropItem(inv, rod, 1), "couldn't drop the rod");
            }, 2f);
            yield return Step("v175 D) the rod lies there, and shows", () =>
            {
                // The first item drop within 8 m of the player that IsRod accepts.
                ItemDrop lying = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                    .FirstOrDefault(d => d != null && FefGroundwright.IsRod(d.m_itemData) &&
                        Vector3.Distance(d.transform.position, player.transform.position) < 8f);
                Log("  " + (lying != null ? FefRodDropCheck.Last : "NO rod lying within 8 m") +
                    "; checks " + (FefRodDropCheck.Seen - dropSeen0) + ", models added " + FefRodDropCheck.Fixed);
                E(lying != null, "the dropped rod is gone");
                // Counts enabled, active mesh renderers under the drop that use the rod's own
                // mesh. There must be at least one, and the first must have bounds more than 1 m
                // across.
                List<MeshRenderer> mr = lying.GetComponentsInChildren<MeshRenderer>(true)
                    .Where(x => x.enabled && x.gameObject.activeInHierarchy &&
                        x.GetComponent<MeshFilter>()?.sharedMesh == FefRodModel.Mesh).ToList();
                Log("  drawn models " + mr.Count + (mr.Count > 0
                    ? ", bounds " + mr[0].bounds.size.ToString("0.00") + " at " + mr[0].bounds.center.ToString("0.0") +
                      ", visible to a camera " + mr.Any(x => x.isVisible)
                    : ""));
                E(mr.Count > 0, "the dropped rod has no model drawn");
                E(mr[0].bounds.size.magnitude > 1f, "the dropped rod's model is tiny: " + mr[0].bounds.size);
                Kill(lying.gameObject);
                // Back to the player for the rest of the run.
                rod = inv.AddItem("FEF_GroundwrightRod", 1, 1, 0, 0L, "", false, false);
                E(rod != null, "couldn't give the rod back");
                player.EquipItem(rod, false);
            }, 0.5f);
            yield return Step("v175 D) the rod put away: lines gone", () =>
            {
                player.UnequipItem(rod, false);
            }, 1f);
            yield return Step("v175 D) lines gone", () =>
            {
                // With the rod put away, no lines may be up. A fresh redraw baseline is taken for
                // the final check.
                E(!FefEarthIndicator.Shown && FefEarthIndicator.LinesUp == 0, "lines stayed up after the rod was put away");
                int before = FefEarthIndicator.Redraws;
                redraws0 = before;
            }, 2f);
            yield return Step("v175 D) still no work without the rod", () =>
            {
                // The counter must not move after the rod has been put away.
                E(FefEarthIndicator.Redraws == redraws0, "the indicator redrew without the rod");
            }, 0.1f);

            // ------------------------------------------------------------ the earthwork run

            Container echest = null;
            GameObject bench = null;
            List<FefEarthPlan> ework = new List<FefEarthPlan>();
            FefEarthPlan far = null;
            // eIds, eModes and eCells are filled in the same order as ework, so index i means the
            // same plan in each. They still hold the plan's id and cells after the plan object is
            // gone.
            List<ZDOID> eIds = new List<ZDOID>();
            List<EarthMode> eModes = new List<EarthMode>();
            List<List<Vector3>> eCells = new List<List<Vector3>>();
            // Indexes of plans seen done at least once. A plan stays counted here after it closes
            // out and stops being valid.
            HashSet<int> eSeen = new HashSet<int>();
            List<GameObject> debris = new List<GameObject>();
            int stone0 = 0, earthT = 0;
            float t0 = 0f;
            // The spot for this part, away from the earlier plans.
            Vector3 ec = field + new Vector3(0f, 0f, 6f);

            // A plan counts as done once seen done, or once closed out.
            bool Done(int i)
            {
                // Done records a valid plan that is done in eSeen, then counts it if it was ever
                // seen done or its id is in ClosedIds.
                FefEarthPlan p = ework[i];
                if (p != null && p.Valid && p.Done) eSeen.Add(i);
                return eSeen.Contains(i) || FefEarthPlan.ClosedIds.Contains(eIds[i]);
            }
            string Status(int i)
            {
                FefEarthPlan p = ework[i];
                // Order of the labels: gone or closed first, then done, then blocked with its
                // reason, then busy once started, else "-".
                if (p == null || !p.Valid) return FefEarthPlan.ClosedIds.Contains(eIds[i]) ? "closed" : "GONE";
                if (p.Done) return "done";
                if (p.Why.Length > 0) return "blocked(" + p.Why + ")";
                return p.Started ? "busy" : "-";
            }
            bool ClosedOut(int i) { return FefEarthPlan.ClosedIds.Contains(eIds[i]); }
            // Ground point at an offset from ec, the centre of the earthwork part.
            Vector3 Dfp(float x, float z) { Vector3 v = ec + new Vector3(x, 0f, z); v.y = Ground(v); return v; }
            // A closed area: its corners, then the first again.
            FefEarthPlan PlaceArea(EarthMode m, Vector3[] pts)
            {
                // Each corner is placed in turn starting from null, which begins a new plan, and
                // then the first corner again closes the area.
                FefEarthPlan p = null;
                string why;
                foreach (Vector3 c in pts) p = FefGroundwright.Place(player, m, c, out why, p);
                FefGroundwright.Place(player, m, pts[0], out why, p);
                return p;
            }

            yield return Step("v175 E) no plans left from before", () =>
            {
                // Any plans still standing are cancelled and the rod is put away, so only this
                // part's plans are worked.
                foreach (FefEarthPlan p in FefGroundwright.Mine(me).ToList()) p.Cancel();
                if (rod != null && player.IsItemEquiped(rod)) player.UnequipItem(rod, false);
            }, 0.5f);
            yield return Step("v175 E) a workbench", () =>
            {
                ec.y = Ground(ec);
                // The workbench stands 3.5 m on the -z side of ec. The plans must lie inside its
                // range and the far plan outside it.
                bench = Spawn(placed, "piece_workbench", ec + new Vector3(0f, 0f, -3.5f), Log);
                E(bench != null, "no workbench");
            }, 1f);
            yield return Step("v175 E) a companion with tools, its chest with stone, six plans", () =>
            {
                string r = Fef("companion spawn male Human Fighter", Log);
                E(r.Contains("joins you"), "spawn failed: " + r);
                h = FefHire.Mine(player).FirstOrDefault();
                HireSettings s = h.Settings; s.Aggro = HireAggro.Passive; h.SaveSettings(s);
                Inventory hinv = h.Hum.GetInventory();
                // Its tools.
                foreach (string tool in new[] { "PickaxeAntler", "Hoe", "Cultivator", "AxeFlint" })
                    E(hinv.AddItem(tool, 1, 1, 0, 0L, "", false, false) != null, "couldn't give it a " + tool);
                h.Pack?.Save();

                Vector3 at = ec + new Vector3(-2f, 0f, -2f); at.y = Ground(at);
                string why;
                echest = FefCompanionChest.Build(h, player, at, Quaternion.identity, false, out why);
                E(echest != null, "no chest: " + why);
                // 50 stone in the companion's chest, which the Raise plan can draw on. StoneUsed
                // is read just after as the baseline.
                echest.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Stone"), 50);

                stone0 = FefEarthwork.StoneUsed;
                FefRodInput.Radius = 1.2f;            // a small spot
                FefRodInput.Amount = 0.8f;            // the digging depth
                string why2;
                // One plan per mode, in a tidy row.
                ework.Add(FefGroundwright.Place(player, EarthMode.Dig, Dfp(3f, 0f), out why2, null));
                FefRodInput.Amount = 0.5f;            // the raise height
                ework.Add(FefGroundwright.Place(player, EarthMode.Raise, Dfp(-3f, 0f), out why2, null));
                FefEarthPlan lv = PlaceArea(EarthMode.Level, new[] { Dfp(1f, 3f), Dfp(3f, 3f), Dfp(3f, 5f), Dfp(1f, 5f) });
                lv.SetTargetY(lv.TargetY + 0.3f);     // 0.3 m over where it was set
                ework.Add(lv);
                FefEarthPlan slo = PlaceArea(EarthMode.Slope, new[] { Dfp(-4f, 3f), Dfp(-1f, 3f), Dfp(-1f, 6f), Dfp(-4f, 6f) });
                // Edge picks just inside the z = 3 and z = 6 sides. As in the earlier slope check,
                // the first becomes the high edge and the second the low edge.
                FefGroundwright.Place(player, EarthMode.Slope, Dfp(-2.5f, 3.05f), out why2, slo);
                FefGroundwright.Place(player, EarthMode.Slope, Dfp(-2.5f, 5.95f), out why2, slo);
                ework.Add(slo);
                // The Paint plan takes its type from PaintType, which is set to Paved just before
                // the area is placed.
                FefRodInput.PaintType = EarthPaint.Paved;
                ework.Add(PlaceArea(EarthMode.Paint, new[] { Dfp(4f, 3f), Dfp(6f, 3f), Dfp(6f, 5f), Dfp(4f, 5f) }));
                FefEarthPlan cl = PlaceArea(EarthMode.Clear, new[] { Dfp(-1f, -3f), Dfp(2f, -3f), Dfp(2f, -6f), Dfp(-1f, -6f) });
                ework.Add(cl);
                // Every plan must be non-null and ready before the job starts. The message names
                // the modes that are missing or not ready.
                E(ework.All(p => p != null && p.Ready), "not every plan is ready: " +
                    string.Join(", ", ework.Select(p => p == null ? "null" : p.Mode + (p.Ready ? "" : " (not ready)"))));
                // Debris in the Clear area, and one plan far from any workbench.
                foreach (string pick in new[]
                {
                    FirstPrefab("Beech_small1", "Beech_small2"),
                    FirstPrefab("Bush01", "Bush01_heath", "Bush02_en"),
                    FirstPrefab("Beech_Stub", "stubbe", "FirTree_Stub"),
                    "Wood"
                })
                {
                    // FirstPrefab gives null when none of its names exists, and that kind of
                    // debris is skipped.
                    if (pick == null) continue;
                    // Random spot inside the Clear square, which runs x -1..2 and z -6..-3, kept
                    // 0.5 m from its sides. Wood is dropped from 0.3 m up.
                    GameObject d = Spawn(placed, pick, Dfp(UnityEngine.Random.Range(-0.5f, 1.5f), UnityEngine.Random.Range(-5.5f, -3.5f)) +
                        Vector3.up * (pick == "Wood" ? 0.3f : 0f), Log);
                    if (d != null) debris.Add(d);
                }
                // The far Dig plan is 25 m to -x and 25 m to +z of the field. The check right
                // after requires it to be out of every workbench's range.
                Vector3 farAt = field + new Vector3(-25f, 0f, 25f); farAt.y = Ground(farAt);
                far = FefGroundwright.Place(player, EarthMode.Dig, farAt, out why2, null);
                E(CraftingStation.HaveBuildStationInRange("$piece_workbench", farAt) == null,
                    "the far plan is inside a workbench's range");
                E(CraftingStation.HaveBuildStationInRange("$piece_workbench", ec) != null,
                    "the plans aren't inside the workbench's range");

                // The job: earthwork to 40 m, no follow back.
                JobConfig j = h.Job.Copy();
                j.Job = HireJob.Earthwork;
                j.Range = 40f;
                j.FollowWhenDone = false;
                h.SaveJob(j);
                h.Worker.Restart();
                E(h.Working, "not working on the Earthwork job");
                // t0 marks when work started. earthT is counted in polling time, not from t0.
                t0 = Time.time;
                foreach (FefEarthPlan p in ework)
                {
                    // Ids, modes and cells are recorded now, while every plan is still valid.
                    eIds.Add(p.Nv.GetZDO().m_uid);
                    eModes.Add(p.Mode);
                    eCells.Add(p.Cells());
                }
                Log("  plans: " + string.Join(", ", ework.Select(p => p.Mode + " " + p.Cells().Count + " cells")) +
                    "; debris " + debris.Count);
            }, 1f);
            // Polls up to 36 times at 5 s each, 180 s in all. earthT takes the first poll time at
            // which every plan counts as done, and the loop ends after that poll.
            for (int k = 1; k <= 36; k++)
            {
                int qq = k;
                yield return Step("v175 E) earthwork (" + (qq * 5) + " s)", () =>
                {
                    FefCompanionWorker w = h.Worker;
                    Log("  " + w.Status + " [" + w.TaskKind + "] swings " + w.EarthSwings +
                        ", ops " + FefGroundwright.Ops + ", stone used " + (FefEarthwork.StoneUsed - stone0) +
                        "; plans " + string.Join(" ", Enumerable.Range(0, ework.Count).Select(i => eModes[i] + ":" + Status(i))) +
                        "; far plan: " + (far.Why.Length > 0 ? far.Why : far.Started ? "busy" : "-"));
                    // Each plan checked again.
                    foreach (FefEarthPlan p in ework)
                        if (p != null && p.Valid) p.Check();
                    // All(Done) also adds plans to eSeen as it goes, but All stops at the first
                    // plan that is not done.
                    if (earthT == 0 && Enumerable.Range(0, ework.Count).All(Done)) earthT = qq * 5;
                }, 5f);
                if (earthT > 0) break;
            }
            // Up to six more 5 s polls. The loop ends once the chest holds anything other than
            // stone, which shows debris was brought in.
            for (int k = 1; k <= 6; k++)
            {
                yield return Step("v175 E) debris to the chest (" + (k * 5) + " s)", () =>
                {
                    Log("  " + h.Worker.Status + " [" + h.Worker.TaskKind + "], in the chest: " + string.Join(", ",
                        echest.GetInventory().GetAllItems().Select(i => i.m_stack + " " + Localization.instance.Localize(i.m_shared.m_name))));
                }, 5f);
                if (echest.GetInventory().GetAllItems().Any(i => i.m_shared.m_name != Shared("Stone"))) break;
            }
            yield return Step("v175 E) results", () =>
            {
                for (int i = 0; i < ework.Count; i++)
                {
                    FefEarthPlan p = ework[i];
                    if (p == null || !p.Valid)
                    {
                        Log("  " + eModes[i] + ": " + (Done(i) ? "done, closed out" : "GONE without being finished"));
                        continue;
                    }
                    float worst;
                    // The leftover work is reported by mode: unpainted cells for Paint, remaining
                    // debris for Clear, and for height modes the cells off and the worst
                    // difference.
                    string left = p.Mode == EarthMode.Paint ? p.PaintWorkLeft() + " cells unpainted"
                        : p.Mode == EarthMode.Clear ? p.Debris().Count + " debris left"
                        : p.HeightWorkLeft(out worst) + " cells off (worst " + worst.ToString("0.00") + " m)";
                    Log("  " + p.Mode + ": " + (p.Done ? "done (green)" : "NOT done: " + left + (p.Why.Length > 0 ? ", " + p.Why : "")));
                }
                Log("  all done by " + (earthT > 0 ? earthT + " s" : "never") + "; stone used " + (FefEarthwork.StoneUsed - stone0) +
                    " (only the Raise plan pays: half a stone a metre); the chest got " + string.Join(", ",
                    echest.GetInventory().GetAllItems().Where(i => i.m_shared.m_name != Shared("Stone"))
                    .Select(i => i.m_stack + " " + Localization.instance.Localize(i.m_shared.m_name))));
                E(Enumerable.Range(0, ework.Count).All(Done), "not every plan got done");
                // Stone used must be above 0 and at most 6 for a 1.2 m ring raised 0.5 m, since
                // only the Raise plan uses stone.
                E(FefEarthwork.StoneUsed - stone0 > 0, "raising the ground used no stone");
                E(FefEarthwork.StoneUsed - stone0 <= 6, "raising a small ring by half a metre took " + (FefEarthwork.StoneUsed - stone0) + " stone");
                // Passes if the status says finished, or if it starts with none of the four work
                // words.
                E(h.Worker.Status.Contains("finished") ||
                  (!h.Worker.Status.StartsWith("Grading") && !h.Worker.Status.StartsWith("Levelling") &&
                   !h.Worker.Status.StartsWith("Raising") && !h.Worker.Status.StartsWith("Digging")),
                  "every plan done but it still says: " + h.Worker.Status);
                E(echest.GetInventory().GetAllItems().Any(i => i.m_shared.m_name != Shared("Stone")),
                  "the debris didn't go into its chest");
                // The far plan must be blocked with a reason mentioning a workbench and must show
                // yellow (1).
                E(far.Why.Contains("workbench"), "the plan far from a workbench isn't blocked for it: '" + far.Why + "'");
                E(far.Light == 1, "the blocked plan isn't yellow");
            }, 0.5f);
            // Up to eight 2 s waits for the plans to close out. The condition is checked before
            // each wait, so no step is yielded once all are closed.
            for (int k = 1; k <= 8; k++)
            {
                if (Enumerable.Range(0, ework.Count).All(ClosedOut)) break;
                yield return Step("v175 E) finished plans close out (" + (k * 2) + " s)", () =>
                {
                    Log("  " + string.Join(" ", Enumerable.Range(0, ework.Count).Select(i => eModes[i] + ":" + Status(i))));
                }, 2f);
            }
            yield return Step("v175 E) every finished plan closed itself out", () =>
            {
                int closed = Enumerable.Range(0, ework.Count).Count(ClosedOut);
                Log("  closed out " + closed + " of " +
                    ework.Count + "; the far plan (not finished) " +
                    (far != null && far.Valid ? "still there" : "GONE"));
                E(closed == ework.Count,
                    "finished plans still standing: " + string.Join(", ",
                    Enumerable.Range(0, ework.Count).Where(i => !ClosedOut(i)).Select(i => eModes[i] + " (" + Status(i) + ")")));
                // The unfinished far plan must still be standing.
                E(far != null && far.Valid, "the unfinished far plan was closed out too");
            }, 0.3f);

            // ---- the same with no hoe at hand: the raise plan waits, 'which tool' said.
            FefEarthPlan raise2 = null;
            yield return Step("v175 E) no hoe: a raise plan is blocked for it", () =>
            {
                // Take its hoe away.
                Inventory hinv = h.Hum.GetInventory();
                // IsHoe is used directly as the predicate. The hoe is unequipped first if the
                // companion is holding it.
                ItemDrop.ItemData hoe = hinv.GetAllItems().FirstOrDefault(FefEarthwork.IsHoe);
                if (hoe != null) { if (h.Hum.IsItemEquiped(hoe)) h.Hum.UnequipItem(hoe, false); hinv.RemoveItem(hoe); }
                Vector3 rt = ec + new Vector3(0f, 0f, 2f); rt.y = Ground(rt);
                FefRodInput.Amount = 0.4f;
                FefRodInput.Radius = 1f;
                string why;
                // A 0.4 m raise with a 1 m radius, 2 m to +z of ec. The worker restarts so it
                // looks at the new plan.
                raise2 = FefGroundwright.Place(player, EarthMode.Raise, rt, out why, null);
                h.Worker.Restart();
            }, 3f);
            // Waits in 4 s steps, at most six, until the plan's reason mentions a hoe. The
            // condition is checked before each step.
            for (int k = 1; k <= 6 && raise2 != null && !raise2.Why.Contains("hoe"); k++)
                yield return Step("v175 E) waiting for it to look at the raise plan (" + (k * 4) + " s)", () =>
                {
                    Log("  " + h.Worker.Status + " [" + h.Worker.TaskKind + "], raise plan: " + (raise2.Why.Length > 0 ? raise2.Why : "-"));
                }, 4f);
            yield return Step("v175 E) blocked: needs a hoe", () =>
            {
                Log("  raise plan: " + (raise2.Why.Length > 0 ? raise2.Why : "(no reason)") + ", light " + raise2.Light);
                // Blocked means yellow (1) with "hoe" in the reason.
                E(raise2.Why.Contains("hoe") && raise2.Light == 1,
                    "the raise plan without a hoe isn't yellow with the reason");
            }, 0.3f);

            // Put the ground back.
            yield return Step("v175 E) put the ground back", () =>
            {
                // Every cell recorded at the start goes back to its base height and is painted
                // grass, including plans that have already closed out. Plans that are still valid
                // get the same treatment and are then cancelled.
                foreach (List<Vector3> old in eCells)
                    foreach (Vector3 c in old)
                    {
                        float y0 = FefGroundwright.BaseHeight(c);
                        FefGroundwright.SetHeight(c, y0);
                        FefGroundwright.Paint(new Vector3(c.x, y0, c.z), EarthPaint.Grass);
                    }
                foreach (FefEarthPlan p in ework.Concat(new[] { raise2, far }).Where(x => x != null && x.Valid))
                {
                    foreach (Vector3 c in p.Cells())
                    {
                        float y0 = FefGroundwright.BaseHeight(c);
                        FefGroundwright.SetHeight(c, y0);
                        FefGroundwright.Paint(new Vector3(c.x, y0, c.z), EarthPaint.Grass);
                    }
                    p.Cancel();
                }
                foreach (GameObject g in debris) Kill(g);
                // Dismiss empties the store before quitting. Then the chest and the workbench are
                // removed.
                Dismiss(h); h = null;
                Kill(echest != null ? echest.gameObject : null);
                Kill(bench);
            }, 1f);

            // ---- two companions share one field: the same stones, none fought over.

            List<GameObject> stonesA = new List<GameObject>(), stonesB = new List<GameObject>();
            FefHireling solo = null, h1 = null, h2 = null;
            Container fa1 = null, fa2 = null;
            // Timings in seconds and tallies from the pair's samples. A timing of 0 means the
            // field was not cleared.
            int tSolo = 0, tPair = 0, sameTarget = 0, samples = 0, diffPhase = 0;
            // Two fields 20 m apart on x, both 12 m to -z of the field, so the solo run and the
            // pair run use separate ground.
            Vector3 fieldA = field + new Vector3(-10f, 0f, -12f), fieldB = field + new Vector3(10f, 0f, -12f);

            // Item drops lying within 20 m go.
            void KillNear(Vector3 around)
            {
                // Destroys every valid item drop within 20 m on the ground plane, claiming
                // ownership first.
                foreach (ItemDrop d in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                    if (d != null && Utils.DistanceXZ(d.transform.position, around) < 20f &&
                        d.m_nview != null && d.m_nview.IsValid())
                    {
                        d.m_nview.ClaimOwnership();
                        d.m_nview.Destroy();
                    }
            }
            // Ten stones in two rows in front of the spot.
            List<GameObject> StoneField(Vector3 c)
            {
                List<GameObject> list = new List<GameObject>();
                for (int i = 0; i < 10; i++)
                {
                    // i % 5 makes five columns 1.6 m apart, from -3.2 to 3.2. i / 5 makes two
                    // rows, at +2 and +5 m in z. Example: i = 7 lands at (0, 5).
                    Vector3 d = c + new Vector3(i % 5 * 1.6f - 3.2f, 0f, i / 5 * 3f + 2f);
                    d.y = Ground(d);
                    GameObject s = Spawn(placed, "Pickable_Stone", d, Log);
                    if (s != null) list.Add(s);
                }
                return list;
            }
            // A new companion on the farm job (pickables only), with its own chest at the spot.
            FefHireling BuildWorker(Vector3 at, out Container chest)
            {
                Fef("companion spawn male Human Fighter", Log);
                // Takes the first of the player's companions that is none of the three tracked
                // ones. That is the one just spawned, as long as no other companions remain.
                FefHireling nh = FefHire.Mine(player).Where(o => o != solo && o != h1 && o != h2).FirstOrDefault();
                HireSettings s = nh.Settings; s.Aggro = HireAggro.Passive; nh.SaveSettings(s);
                Vector3 c = at; c.y = Ground(c);
                string why;
                chest = FefCompanionChest.Build(nh, player, c, Quaternion.identity, false, out why);
                JobConfig j = nh.Job.Copy();
                // Farm job, 12 m range, pickables and ground only. Trees, rocks, bushes and
                // hunting are off, and it neither keeps going nor follows back.
                j.Job = HireJob.Farm;
                j.Range = 12f;
                j.Trees = j.Rocks = j.Bushes = j.Hunt = false;
                j.Pickables = true;
                j.Ground = true;
                j.KeepGoing = false;
                j.FollowWhenDone = false;
                nh.SaveJob(j);
                nh.Worker.Restart();
                return nh;
            }

            yield return Step("v175 F) one companion, ten stones", () =>
            {
                KillNear(fieldA);
                fieldA.y = Ground(fieldA);
                stonesA = StoneField(fieldA);
                solo = BuildWorker(fieldA, out fa1);
                Place(player, fieldA + new Vector3(0f, 0.5f, -3f));
                t0 = Time.time;
            }, 1f);
            // Up to 30 polls of 5 s. tSolo is set to the poll time when no stone is left, which
            // ends the loop.
            for (int k = 1; k <= 30 && tSolo == 0; k++)
            {
                int qq = k;
                yield return Step("v175 F) solo (" + (qq * 5) + " s)", () =>
                {
                    // A stone counts as left while its network view is valid and its Pickable is
                    // not picked.
                    int left = stonesA.Count(g => Alive(g) && !g.GetComponent<Pickable>().m_picked);
                    if (left == 0) tSolo = qq * 5;
                    Log("  " + solo.Worker.Status + " - " + left + " stones left");
                }, 5f);
            }
            yield return Step("v175 F) two companions, ten stones", () =>
            {
                Dismiss(solo); solo = null;
                KillNear(fieldB);
                fieldB.y = Ground(fieldB);
                stonesB = StoneField(fieldB);
                h1 = BuildWorker(fieldB, out fa1);
                h2 = BuildWorker(fieldB + new Vector3(1f, 0f, 0f), out fa2);
                // The second one works out of the first one's chest.
                JobConfig j2 = h2.Job.Copy(); j2.HasChest = true; j2.ChestUser = h1.Job.ChestUser; j2.ChestId = h1.Job.ChestId; j2.ChestPos = h1.Job.ChestPos;
                h2.SaveJob(j2);
                h2.Worker.Restart();
                Place(player, fieldB + new Vector3(0f, 0.5f, -3f));
                t0 = Time.time;
            }, 1f);
            // Up to 60 polls of 2.5 s, 150 s in all. The shorter interval samples both companions'
            // targets more often.
            for (int k = 1; k <= 60 && tPair == 0; k++)
            {
                int qq = k;
                yield return Step("v175 F) pair (" + (qq * 2.5f).ToString("0.0") + " s)", () =>
                {
                    int left = stonesB.Count(g => Alive(g) && !g.GetComponent<Pickable>().m_picked);
                    // The time is rounded up to whole seconds. Example: the 5th poll gives 12.5,
                    // recorded as 13.
                    if (left == 0) tPair = Mathf.CeilToInt(qq * 2.5f);
                    Vector3? t1 = h1.Worker.TaskPos, t2 = h2.Worker.TaskPos;
                    if (t1.HasValue && t2.HasValue)
                    {
                        samples++;
                        // Targets less than 0.3 m apart count as the same target. Differing phases
                        // are tallied and never checked.
                        if (Vector3.Distance(t1.Value, t2.Value) < 0.3f) sameTarget++;
                        if (h1.Worker.CurrentPhase != h2.Worker.CurrentPhase) diffPhase++;
                    }
                    // Logged every fourth poll, every 10 s.
                    if (qq % 4 == 0) Log("  " + h1.Worker.Status + " | " + h2.Worker.Status + " - " + left + " left");
                }, 2.5f);
            }
            yield return Step("v175 F) results", () =>
            {
                Log("  solo cleared ten stones in " + (tSolo > 0 ? tSolo + " s" : "never") + ", the pair in " +
                    (tPair > 0 ? tPair + " s" : "never") + "; both on the same target in " + sameTarget + " of " +
                    samples + " samples; claims " + FefJobClaims.Claims + ", passed over (claimed) " + (h1.Worker.ClaimSkips + h2.Worker.ClaimSkips));
                E(tSolo > 0 && tPair > 0, "a field wasn't cleared");
                // At most one sample on the same stone is tolerated, and the pair must clear its
                // field faster than the solo companion did.
                E(sameTarget <= 1, "the two companions went for the same stone (" + sameTarget + " samples)");
                E(tPair < tSolo, "two companions weren't faster than one (" + tPair + " s vs " + tSolo + " s)");
            }, 0.3f);

            // ---- a mound too steep to walk up: the walker gets there by jumping the steps.
            Vector3 mound = field + new Vector3(14f, 0f, 10f);
            List<Vector3> moundCells = new List<Vector3>();
            float moundTop = 0f;
            FefHireling climber = null;
            int catch0 = 0, tClimb = 0;

            yield return Step("v175 G) a steep mound of earth", () =>
            {
                KillNear(mound);
                float highest = float.MinValue;
                // A 7 x 7 block of 1 m cells around the rounded mound centre. moundTop is 2.5 m
                // above the highest ground among them.
                for (int dx = -3; dx <= 3; dx++)
                    for (int dz = -3; dz <= 3; dz++)
                    {
                        Vector3 c = new Vector3(Mathf.Round(mound.x) + dx, 0f, Mathf.Round(mound.z) + dz);
                        highest = Mathf.Max(highest, Ground(c));
                        moundCells.Add(c);
                    }
                moundTop = highest + 2.5f;
                foreach (Vector3 c in moundCells)
                    FefGroundwright.SetHeight(c, FefGroundwright.Reachable(c, moundTop));
            }, 2f);
            yield return Step("v175 G) you on top, your companion at its foot", () =>
            {
                // Transforms are synced before the ground under the peak is read.
                UnityEngine.Physics.SyncTransforms();
                Vector3 peak = new Vector3(Mathf.Round(mound.x), 0f, Mathf.Round(mound.z));
                peak.y = Ground(peak);
                Log("  the mound: top " + (peak.y - Ground(mound + new Vector3(7f, 0f, 0f))).ToString("0.0") +
                    " m over the ground beside it, sides over 1 m");
                // The peak must come within 0.6 m of moundTop, so the mound really rose.
                E(peak.y > moundTop - 0.6f, "the mound didn't rise (top at " + peak.y.ToString("0.0") + ", wanted " + moundTop.ToString("0.0") + ")");
                Place(player, peak + Vector3.up * 0.3f);
                // Every companion is dismissed first, so the one spawned next is the only one and
                // FirstOrDefault finds it.
                foreach (FefHireling hh in FefHire.Mine(player).ToList()) Dismiss(hh);
                h1 = h2 = null;
                string r = Fef("companion spawn male Human Fighter", Log);
                E(r.Contains("joins you"), "spawn failed: " + r);
                climber = FefHire.Mine(player).FirstOrDefault();
                // Passive, not staying, travel limits set to 1 and 3. Navigation counters are
                // reset and catch-ups get a baseline, so the results measure only this climb.
                HireSettings s = climber.Settings; s.Aggro = HireAggro.Passive; s.Stay = false;
                s.TravelMin = 1f; s.TravelMax = 3f; climber.SaveSettings(s);
                climber.Nav.ResetCounters();
                catch0 = climber.StuckCatchUps;
                // The climber starts 8 m to +x of the centre, at the foot of the mound.
                Vector3 foot = mound + new Vector3(8f, 0f, 0f); foot.y = Ground(foot);
                climber.TeleportTo(foot + Vector3.up * 0.2f);
                t0 = Time.time;
            }, 1f);
            // Up to 20 polls of 2 s. The loop also ends if there is no climber.
            for (int k = 1; k <= 20 && tClimb == 0; k++)
            {
                if (climber == null) break;
                int qq = k;
                yield return Step("v175 G) climbing (" + (qq * 2) + " s)", () =>
                {
                    Vector3 p = climber.transform.position;
                    // On top means within 0.8 m of moundTop in height and within 4.2 m of the
                    // centre on the ground plane.
                    bool up = p.y > moundTop - 0.8f && Utils.DistanceXZ(p, mound) < 4.2f;
                    if (up) tClimb = qq * 2;
                    // The non-short-circuit | logs on every second poll and on the poll that
                    // reaches the top. The format shows the signed distance from the top.
                    if (qq % 2 == 0 | up) Log("  " + (p.y - moundTop).ToString("+0.0;-0.0") + " m from the top, " +
                        Utils.DistanceXZ(p, mound).ToString("0.0") + " m out; climb jumps " + climber.Nav.Climbs +
                        ", steps " + climber.Nav.Kinds() + ", last: " + climber.Nav.LastNote);
                }, 2f);
            }
            yield return Step("v175 G) results", () =>
            {
                E(climber != null, "no companion to climb");
                FefNavState n = climber.Nav;
                Log("  up the mound in " + (tClimb > 0 ? tClimb + " s" : "never") + "; climb jumps " + n.Climbs +
                    ", teleports " + n.Teleports + " (catch-ups " + (climber.StuckCatchUps - catch0) + ")");
                E(tClimb > 0, "it didn't get up the steep mound");
                // Any rise in catch-ups or any teleport means it was moved up, not climbed.
                E(climber.StuckCatchUps == catch0 && n.Teleports == 0,
                    "it was teleported up (the catch-up), it didn't climb");
                // At least one climb jump is required; without one the mound proves nothing about
                // climbing.
                E(n.Climbs > 0, "it got up without climbing (the mound isn't steep enough to test)");
            }, 0.3f);
            yield return Step("v175 G) put the ground back", () =>
            {
                // The mound cells go back to their base height and the climber is dismissed.
                foreach (Vector3 c in moundCells)
                    FefGroundwright.SetHeight(c, FefGroundwright.BaseHeight(c));
                if (climber != null) Dismiss(climber);
                climber = null;
            }, 1f);

            // Baseline of chests taken down, so the log reports only the ones removed during this
            // run.
            int down0 = FefCompanionChest.TakenDown;
            yield return Step("v175 clean up", () =>
            {
                foreach (FefHireling hh in FefHire.Mine(player).ToList()) Dismiss(hh);
                FefHire.SaveRoster(player, new List<FefHire.RosterEntry>());
                // Counts chest marks still valid within 60 m of the field on the ground plane.
                // After every dismissal none may remain.
                int marks = UnityEngine.Object.FindObjectsByType<FefCompanionChestMark>(
                    FindObjectsSortMode.None).Count(m => m != null && Alive(m.gameObject) &&
                    Utils.DistanceXZ(m.transform.position, field) < 60f);
                Log("  companion chests taken down on dismissal this scope: " + (FefCompanionChest.TakenDown - down0) +
                    "; still standing near the field: " + marks);
                E(marks == 0, marks + " companion chest(s) still standing after their companions were dismissed");
                // Everything spawned is removed, leftover plans are cancelled, the rod is taken
                // away, and the player goes home.
                foreach (GameObject g in placed) Kill(g);
                foreach (FefEarthPlan p in FefGroundwright.Mine(me).ToList()) p.Cancel();
                if (rod != null && inv.ContainsItem(rod)) inv.RemoveItem(rod);
                BagBox bag = FairyBagOfHolding.Bag;
                Log("  bag after the scope: " + bag.NrOfItems() + " stacks");
                FefSelfTest145.ClearCourse();
                player.TeleportTo(home + new Vector3(0f, 0.5f, 0f), Quaternion.LookRotation(Vector3.forward), true);
            }, 3f);
        }

        /// <summary>A short perf run: 30 s with the rod put away, then 30 s with the rod in hand
        /// and three plans in view. The reports go to the BepInEx folder as fef-perf-idle160.txt /
        /// fef-perf-rod160.txt.</summary>
        public static IEnumerator RunPerf(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            // Replays PerfSteps as a coroutine, with the same lazy behaviour as Run.
            foreach (object o in PerfSteps(player, Step, Log)) yield return o;
        }

        private static IEnumerable<object> PerfSteps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            // Same home spot as the main run. Its y is filled from the ground in the first step.
            Vector3 home = new Vector3(-21f, 0f, -24f);
            Inventory inv = player.GetInventory();
            long me = player.GetPlayerID();
            ItemDrop.ItemData rod = null;
            int r0 = 0;
            yield return Step("perf160 home, no companions, no plans, rod put away", () =>
            {
                foreach (FefHireling h in FefHire.Mine(player).ToList()) h.Quit("selftest");
                foreach (FefEarthPlan p in FefGroundwright.Mine(me).ToList()) p.Cancel();
                home.y = Ground(home);
                player.TeleportTo(home + new Vector3(0f, 0.5f, 0f), Quaternion.LookRotation(Vector3.forward), true);
            }, 8f);
            yield return Step("perf160 idle (30 s, the rod put away)", () =>
            {
                // Redraw baseline taken before the idle measurement. The next step requires it
                // unchanged and no lines shown.
                r0 = FefEarthIndicator.Redraws;
                // FefPerf.Start is given 30 s and a report name, and its reply is logged.
                Log("  " + FefPerf.Start(30f, "idle160"));
            }, 32f);
            yield return Step("perf160 the rod in hand, three plans in view", () =>
            {
                E(FefEarthIndicator.Redraws == r0 && !FefEarthIndicator.Shown,
                    "the indicator ran without the rod");
                Vector3 at = home + new Vector3(0f, 0f, 8f);
                Vector3 Dfn(float x, float z) { Vector3 v = at + new Vector3(x, 0f, z); v.y = Ground(v); return v; }
                string why;
                // Three plans 8 m ahead of home: a Dig point, a 4 m Level square and a Clear
                // triangle. The rod is then equipped and the view tilted down toward them.
                FefGroundwright.Place(player, EarthMode.Dig, Dfn(-4f, 0f), out why, null);
                FefEarthPlan made = null;
                foreach (Vector3 c in new[] { Dfn(0f, 0f), Dfn(4f, 0f), Dfn(4f, 4f), Dfn(0f, 4f), Dfn(0f, 0f) })
                    made = FefGroundwright.Place(player, EarthMode.Level, c, out why, made);
                made = null;
                foreach (Vector3 c in new[] { Dfn(6f, 0f), Dfn(9f, 0f), Dfn(9f, 3f), Dfn(6f, 0f) })
                    made = FefGroundwright.Place(player, EarthMode.Clear, c, out why, made);
                rod = inv.AddItem("FEF_GroundwrightRod", 1, 1, 0, 0L, "", false, false);
                E(rod != null, "couldn't add the rod");
                player.EquipItem(rod, false);
                player.SetLookDir(new Vector3(0f, -0.4f, 1f).normalized, 0f);
            }, 3f);
            yield return Step("perf160 rod in hand (30 s)", () =>
            {
                Log("  " + FefPerf.Start(30f, "rod160"));
            }, 32f);
            yield return Step("perf160 clean up", () =>
            {
                // The rod is unequipped and removed only if it was added, and the plans are
                // cancelled.
                if (rod != null)
                {
                    if (player.IsItemEquiped(rod)) player.UnequipItem(rod, false);
                    if (inv.ContainsItem(rod)) inv.RemoveItem(rod);
                }
                foreach (FefEarthPlan p in FefGroundwright.Mine(me).ToList()) p.Cancel();
                Log("  reports: BepInEx\\fef-perf-idle160.txt, fef-perf-rod160.txt");
            }, 1f);
        }

        // ------------------------------------------------------------ helpers

        private static float Ground(Vector3 p) { return ZoneSystem.instance.GetGroundHeight(p); }

        /// <summary>
        /// Alive means the object exists and has a ZNetView that is still valid. An object without
        /// one never counts as alive.
        /// </summary>
        private static bool Alive(GameObject go)
        {
            if (go == null) return false;
            ZNetView nv = go.GetComponent<ZNetView>();
            return nv != null && nv.IsValid();
        }

        /// <summary>
        /// Null is ignored. A networked object is destroyed through its ZNetView after claiming
        /// ownership; anything else is destroyed locally.
        /// </summary>
        private static void Kill(GameObject go)
        {
            if (go == null) return;
            ZNetView nv = go.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid()) { nv.ClaimOwnership(); nv.Destroy(); }
            else UnityEngine.Object.Destroy(go);
        }

        /// <summary>
        /// Looks the prefab up in ZNetScene. A missing name is logged and gives null. The instance
        /// is added to placed for the final clean-up.
        /// </summary>
        private static GameObject Spawn(List<GameObject> placed, string prefab, Vector3 at, Action<string> Log)
        {
            GameObject g = ZNetScene.instance.GetPrefab(prefab);
            if (g == null) { Log("  (no prefab " + prefab + ")"); return null; }
            GameObject o = UnityEngine.Object.Instantiate(g, at, Quaternion.identity);
            placed.Add(o);
            return o;
        }

        /// <summary>
        /// Empties the companion's store before Quit, so its contents do not pass to the player's
        /// bag the way step C checks they do.
        /// </summary>
        private static void Dismiss(FefHireling h)
        {
            if (h == null) return;
            BagBox store = FefCompanionChest.StoreOf(h);
            if (store != null && store.NrOfItems() > 0) { store.RemoveAll(); }
            h.Quit("selftest");
        }

        /// <summary>The first of the given prefabs this install has (names differ between
        /// versions).</summary>
        private static string FirstPrefab(params string[] names)
        {
            // Returns the first name the scene knows, or null when none exists.
            return names.FirstOrDefault(n => ZNetScene.instance.GetPrefab(n) != null);
        }

        private static string Shared(string prefab) { return FefJobs.SharedName(prefab); }

        /// <summary>
        /// Gives -1 for a null inventory, so a missing one fails equality checks instead of reading
        /// as empty.
        /// </summary>
        private static int InvCount(Inventory inv, string prefab)
        {
            return inv != null ? FairyBagOfHolding.RawCount(inv, Shared(prefab), -1, false) : -1;
        }

        private static int InvCount(BagBox bag, string prefab) { return bag != null ? bag.RawCount(Shared(prefab), -1, false) : -1; }

        /// <summary>
        /// Moves the body and the transform together and zeroes the velocity, so the player arrives
        /// at rest and carries no fall over.
        /// </summary>
        private static void Place(Player p, Vector3 at)
        {
            if (p.m_body != null)
            {
                p.m_body.position = at;
                p.m_body.linearVelocity = Vector3.zero;
            }
            p.transform.position = at;
        }
    }
}
