/*
 * Runs an in-game self-test, as a coroutine of named steps, for the staff, rod and ring items
 * listed in two id tables. It first checks that each listed item has a data row, a registered
 * prefab, the expected kind and a matching recipe. It then gives the player one item at a time,
 * freezes test creatures at set distances, uses the item and checks health, conditions, status
 * effects or remaining charges. Local helpers share the player, the filter and a list of spawned
 * creatures, so each test spawns its own targets and clears them before the next step. A final
 * cleanup step removes spawned creatures, test items and placed rods.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
namespace FairyRace
{
    public static class FefSelfTest312
    {
        /// <summary>
        /// Assertion helper: a false condition throws with the given text, which ends the current
        /// step with that message.
        /// </summary>
        static void E(bool ok, string what)
        {
            if (!ok) throw new Exception(what);
        }

        [FefScope("itemsf6", "v312", Doc = "item families F5+F6 (staves, rods, rings): registration, recipes and "
            + "one behaviour step per item; filter = item id text")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log,
            string filter)
        {
            // A null filter accepts every id; otherwise the match is a case-insensitive substring,
            // so "rod" selects RodOfLordlyMight, RodOfAbsorption, RodOfRulership,
            // RodOfResurrection and ImmovableRod.
            bool Wanted(string id) { return filter == null || id.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0; }
            // Ids to check in the registry step; the behaviour steps below test the same filter
            // again by name.
            List<string> ids = FefSrdItemsData.F5Ids.Concat(FefSrdItemsData.F6Ids).Where(Wanted).ToList();

            // Creatures spawned by the current test; SpawnAhead spares these when it clears the
            // area, and ClearFoes destroys them.
            List<GameObject> foes = new List<GameObject>();

            void ClearItems()
            {
                // Removes every item from the inventory that FefSrdItems recognises, unequipping
                // it first; other items stay.
                Inventory inv = player.GetInventory();
                // Snapshot with ToList because items are removed from the inventory while the loop
                // runs.
                foreach (ItemDrop.ItemData it in inv.GetAllItems().ToList())
                {
                    if (FefSrdItems.Of(it) == null) continue;
                    if (it.m_equipped) player.UnequipItem(it, false);
                    inv.RemoveItem(it);
                }
                // Runs after the removals so FefSrdItems no longer holds state for the items just
                // taken away.
                FefSrdItems.Invalidate();
            }
            ItemDrop.ItemData Give(string id)
            {
                // The inventory holds only one test item at a time, so the item being used is
                // never confused with an earlier one.
                ClearItems();
                SrdItemDef d = FefSrdItems.ById(id);
                GameObject prefab = ObjectDB.instance.GetItemPrefab(d.Prefab);
                E(prefab != null, "no item " + d.Prefab);
                E(player.GetInventory().GetEmptySlots() > 0, "inventory full");
                player.GetInventory().AddItem(prefab, 1);
                // Takes the last inventory entry built from this prefab, which is the stack just
                // added.
                ItemDrop.ItemData it = player.GetInventory().GetAllItems().LastOrDefault(i => i.m_dropPrefab == prefab);
                E(it != null, id + " not in inventory");
                return it;
            }
            Character Spawn(string prefab, Vector3 at)
            {
                // Spawns the given creature prefab, records it for cleanup and gives it 100000
                // health, so damage checks can read a health drop without killing it.
                GameObject pf = ZNetScene.instance.GetPrefab(prefab);
                E(pf != null, "no prefab " + prefab);
                GameObject go = UnityEngine.Object.Instantiate(pf, at, Quaternion.identity);
                foes.Add(go);
                // A real creature, frozen in place so the distance under test stays put.
                MonsterAI ai = go.GetComponent<MonsterAI>();
                if (ai != null) ai.enabled = false;
                Character ch = go.GetComponent<Character>();
                ch.SetMaxHealth(100000f);
                ch.SetHealth(100000f);
                return ch;
            }
            Character SpawnAhead(float dist = 3f, string prefab = "Greyling")
            {
                // Destroys every non-player creature within 20 m that this test did not spawn, so
                // targeting and area effects only find the test creatures.
                foreach (Character c in Character.GetAllCharacters().ToArray())
                {
                    if (c != null && !c.IsPlayer()
                        && Vector3.Distance(c.transform.position, player.transform.position) < 20f
                        && !foes.Contains(c.gameObject))
                        ZNetScene.instance.Destroy(c.gameObject);
                }
                // Places the target dist metres in front, 0.3 m up. The player then looks from the
                // eye point to the creature's centre, so front-facing items aim at it.
                Vector3 at = player.transform.position + player.transform.forward * dist;
                Character ch = Spawn(prefab, at + Vector3.up * .3f);
                player.SetLookDir((ch.GetCenterPoint() - player.GetEyePoint()).normalized, 0f);
                return ch;
            }
            void ClearFoes()
            {
                foreach (GameObject g in foes)
                    if (g != null && ZNetScene.instance != null) ZNetScene.instance.Destroy(g);
                foes.Clear();
            }
            ItemDrop.ItemData Use(string id, out SrdItemDef d, bool expect = true)
            {
                d = FefSrdItems.ById(id);
                ItemDrop.ItemData it = Give(id);
                // Items marked WearCharged only work when worn, so the flag is set directly on the
                // item before use.
                if (d != null && d.WearCharged) it.m_equipped = true;     // a wear item: it must be on
                E(FefSrdItems.TryUse(player, it) == expect, id
                    + (expect ? " could not be used" : " was used with nothing to act on"));
                return it;
            }

            // Gathers every problem across all selected ids before throwing, so one failure lists
            // every bad item at once.
            void CheckRegistry()
            {
                List<string> bad = new List<string>();
                foreach (string id in ids)
                {
                    SrdItemDef d = FefSrdItems.ById(id);
                    if (d == null) { bad.Add(id + ": no row"); continue; }
                    if (ObjectDB.instance.GetItemPrefab(d.Prefab) == null)
                    { bad.Add(id + ": not registered"); continue; }
                    // Only RingElementalCommand is expected to be a Wear item; every other id here
                    // must be Charged.
                    SrdKind want = id == "RingElementalCommand" ? SrdKind.Wear : SrdKind.Charged;
                    if (d.Kind != want) bad.Add(id + ": kind " + d.Kind);

                    Recipe r = ObjectDB.instance.m_recipes.FirstOrDefault(x => x.m_item != null
                        && x.m_item.name == d.Prefab);
                    // RingThreeWishes must have no recipe at all. The continue skips the station
                    // and ingredient checks that a recipe would need.
                    if (id == "RingThreeWishes")
                    { if (r != null) bad.Add(id + ": has a recipe, should be loot only"); continue; }
                    if (r == null || !r.m_enabled) { bad.Add(id + ": no recipe"); continue; }
                    if (r.m_craftingStation == null || r.m_craftingStation.name != d.Station)
                        bad.Add(id + ": wrong station");
                    // The ingredient count comes from the comma-separated Recipe text: "A,B,C"
                    // gives 3, and the built recipe must have exactly 3 resources, each resolved
                    // to an item.
                    int want2 = d.Recipe.Split(',').Length;
                    if (r.m_resources.Length != want2 || r.m_resources.Any(q => q.m_resItem == null))
                        bad.Add(id + ": ingredients do not resolve");
                }
                E(bad.Count == 0, string.Join("; ", bad));
            }

            void TestStriking()
            {
                Character g = SpawnAhead();
                float h0 = g.GetHealth();
                SrdItemDef d;
                ItemDrop.ItemData it = Use("StaffOfStriking", out d);
                E(g.GetHealth() < h0 - 20f, "hp " + h0 + " -> " + g.GetHealth());
                E(Charges(it, "StaffOfStriking") == 9, "charge not spent");
                ClearFoes();
            }
            void TestPython()
            {
                Character g = SpawnAhead();
                SrdItemDef d;
                Use("StaffOfPython", out d);
                StatusEffect se = g.GetSEMan().GetStatusEffect(FairyStatusEffects.Restrained);
                // The Restrained effect must exist with at least 9 seconds of its duration left.
                E(se != null && se.m_ttl >= 9f, "not restrained: " + (se == null ? "no effect" : se.m_ttl.ToString()));
                ClearFoes();
            }
            void TestWithering()
            {
                // A Neck at 2.5 m. LastTarget must be this creature, not some other one.
                Character g = SpawnAhead(2.5f, "Neck");
                float h0 = g.GetHealth();
                SrdItemDef d;
                Use("StaffOfWithering", out d);
                E(FefSrdItemsData.LastTarget == g, "hit another creature: "
                    + (FefSrdItemsData.LastTarget == null ? "none" : FefSrdItemsData.LastTarget.name));
                // On failure the message gathers diagnostics in order. It calls StaffWither and
                // StaffStrike directly and applies 80 raw spirit and 80 raw blunt damage. Each
                // call can change health again, which the message reads between calls.
                E(g.GetHealth() < h0 - 20f, "hp " + h0 + " -> " + g.GetHealth()
                    + " " + g.name + " owner=" + g.m_nview.IsOwner() + " dead=" + g.IsDead()
                    + " direct=" + FefSrdItemsData.StaffWither(player) + " hp2=" + g.GetHealth()
                    + " strike=" + FefSrdItemsData.StaffStrike(player) + " hp3=" + g.GetHealth()
                    + " rawspirit=" + RawDamage(g, true) + " rawblunt=" + RawDamage(g, false));
                ClearFoes();
            }
            void TestCharming()
            {
                Character g = SpawnAhead(3f, "Neck");
                SrdItemDef d;
                Use("StaffOfCharming", out d);
                bool charmed0 = FefCond.Has(g, Cond.Charmed);
                // Diagnostics on failure. FefCond.Apply is called again, and CharmFront with a 30
                // m range, so the message shows whether charming works when called directly.
                E(charmed0, "not charmed; last=" + (FefSrdItemsData.LastTarget == null ? "none" : FefSrdItemsData.LastTarget.name)
                    + " same=" + (FefSrdItemsData.LastTarget == g) + " ok=" + FefCond.Apply(g, Cond.Charmed, 5f)
                    + " has=" + FefCond.Has(g, Cond.Charmed) + " sem=" + g.GetSEMan().GetStatusEffects().Count
                    + " immune=" + FefCreatures.Of(g)?.CondImmune.Contains(Cond.Charmed) + " " + g.name + " owner=" + g.m_nview.IsOwner()
                    + " direct=" + FefSrdItemsData.CharmFront(player, 30f) + " has2=" + FefCond.Has(g, Cond.Charmed));
                ClearFoes();
            }
            void TestLordlyMight()
            {
                SrdItemDef d;
                Use("RodOfLordlyMight", out d);
                E(FairyStatusEffects.Has(player, FairyStatusEffects.LordlyMight), "no Lordly Might effect");
                // The effect is removed again so it does not carry into later steps that read the
                // player's state.
                player.GetSEMan().RemoveStatusEffect(FairyStatusEffects.LordlyMight, false);
            }
            void TestAbsorption()
            {
                SrdItemDef d;
                Use("RodOfAbsorption", out d);
                E(FairyStatusEffects.Has(player, FairyStatusEffects.RodWard), "no ward effect");
                player.GetSEMan().RemoveStatusEffect(FairyStatusEffects.RodWard, false);
            }
            void TestRulership()
            {
                // One greyling 10 m ahead and one 12 m behind. Both must be charmed, so the rod's
                // area is not limited to where the player faces.
                Character g1 = Spawn("Greyling", player.transform.position + player.transform.forward * 10f + Vector3.up * .3f);
                Character g2 = Spawn("Greyling", player.transform.position - player.transform.forward * 12f + Vector3.up * .3f);
                SrdItemDef d;
                Use("RodOfRulership", out d);
                E(FefCond.Has(g1, Cond.Charmed) && FefCond.Has(g2, Cond.Charmed),
                    "charmed " + FefSrdItemsData.LastAffected);
                ClearFoes();
            }
            void TestResurrectionIdle()
            {
                SrdItemDef d;
                // With no Downed player around, using the rod must leave 5 charges.
                E(Charges(Use("RodOfResurrection", out d), "RodOfResurrection") == 5, "charge spent");
            }
            void TestResurrectionDowned()
            {
                FifthEdDowned dwn = player.GetComponent<FifthEdDowned>();
                E(dwn != null, "no FifthEdDowned");
                // DebugSelfView is switched on for this test, and the finally block switches it
                // off whatever the outcome.
                FifthEdDowned.DebugSelfView = true;
                try
                {
                    ItemDrop.ItemData it = Give("RodOfResurrection");
                    // God mode is turned off so that setting health to 0 can put the player into
                    // the Downed state.
                    player.SetGodMode(false);
                    player.SetHealth(0f);
                    E(dwn.TryGoDown(), "didn't go down");
                    // Uses the item directly rather than through Use, so the item given before
                    // going down is the one tested.
                    E(FefSrdItems.TryUse(player, it), "rod found nobody Downed");
                    E(player.GetHealth() >= player.GetMaxHealth() * .99f, "not at full health: " + player.GetHealth());
                    dwn.DebugWakeNow();
                }
                finally
                {
                    FifthEdDowned.DebugSelfView = false;
                    // Health is refilled and god mode switched back on even when an assertion
                    // above has thrown.
                    player.SetHealth(player.GetMaxHealth());
                    player.SetGodMode(true);
                }
            }
            void TestImmovableRod()
            {
                SrdItemDef d;
                ItemDrop.ItemData it = Use("ImmovableRod", out d);
                // Takes the last non-null entry in PlacedRods, the rod that this use placed.
                GameObject rod = FefSrdItemsData.PlacedRods.LastOrDefault(r => r != null);
                E(rod != null, "no rod placed");
                Rigidbody rb = rod.GetComponent<Rigidbody>();
                E(rb != null && rb.isKinematic && rb.constraints == RigidbodyConstraints.FreezeAll,
                    "rod is not anchored");
                E(rod.GetComponent<Collider>() != null && !rod.GetComponent<Collider>().isTrigger,
                    "rod is not solid");
                // Placing the rod must leave 2 charges. The rod is then moved to 1 m above the
                // player so the second use can reach it and take it back.
                E(Charges(it, "ImmovableRod") == 2, "charge not spent");
                rod.transform.position = player.transform.position + Vector3.up;
                // Passes if the second use does nothing, or if it runs and leaves the charge count
                // at 2. The rod must also no longer be in PlacedRods.
                E(!FefSrdItems.TryUse(player, it) || Charges(it, "ImmovableRod") == 2, "taking it back cost a charge");
                E(FefSrdItemsData.PlacedRods.All(r => r == null || r != rod), "rod still placed");
            }
            void TestAnimalInfluence()
            {
                // A wolf 6 m ahead and a greyling 6 m behind. Only the wolf may end up charmed.
                Character beast = Spawn("Wolf", player.transform.position + player.transform.forward * 6f + Vector3.up * .3f);
                Character talk = Spawn("Greyling", player.transform.position - player.transform.forward * 6f + Vector3.up * .3f);
                SrdItemDef d;
                Use("RingAnimalInfluence", out d);
                E(FefCond.Has(beast, Cond.Charmed), "wolf not charmed");
                E(!FefCond.Has(talk, Cond.Charmed), "the greyling (not a beast) was charmed");
                ClearFoes();
            }
            void TestShootingStars()
            {
                // A single greyling 20 m ahead must lose more than 10 health.
                Character g = Spawn("Greyling", player.transform.position + player.transform.forward * 20f + Vector3.up * .3f);
                float h0 = g.GetHealth();
                SrdItemDef d;
                Use("RingShootingStars", out d);
                E(g.GetHealth() < h0 - 10f, "hp " + h0 + " -> " + g.GetHealth());
                ClearFoes();
            }
            void TestTelekinesis()
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab("Stone");
                E(prefab != null, "no Stone prefab");
                // A dropped Stone 15 m ahead and 1 m up must end within 3 m of the player. The
                // finally block destroys it either way.
                GameObject go = UnityEngine.Object.Instantiate(prefab, player.transform.position
                    + player.transform.forward * 15f + Vector3.up, Quaternion.identity);
                try
                {
                    SrdItemDef d;
                    Use("RingTelekinesis", out d);
                    float dist = Vector3.Distance(go.transform.position, player.transform.position);
                    E(dist < 3f, "item still " + dist + " m away");
                }
                finally { if (go != null) UnityEngine.Object.Destroy(go); }
            }
            void TestXRay()
            {
                Spawn("Greyling", player.transform.position + player.transform.forward * 25f + Vector3.up * .3f);
                // Reset to -1 so a count left by an earlier run cannot pass the check for at least
                // one sensed creature.
                FefSrdItemsData.LastSensed = -1;
                SrdItemDef d;
                Use("RingXRayVision", out d);
                E(FefSrdItemsData.LastSensed >= 1, "sensed " + FefSrdItemsData.LastSensed);
                ClearFoes();
            }
            void TestThreeWishes()
            {
                // Health is set to 20% and stamina drained, so a full refill shows up as both
                // reaching at least 99% of their maximum.
                player.SetHealth(player.GetMaxHealth() * .2f);
                player.UseStamina(player.GetStamina());
                SrdItemDef d;
                ItemDrop.ItemData it = Use("RingThreeWishes", out d);
                E(player.GetHealth() >= player.GetMaxHealth() * .99f, "health " + player.GetHealth());
                E(player.GetStamina() >= player.GetMaxStamina() * .99f, "stamina " + player.GetStamina());
                // One wish is spent, so 2 must remain.
                E(Charges(it, "RingThreeWishes") == 2, "wishes left " + Charges(it, "RingThreeWishes"));
            }
            void Cleanup()
            {
                ClearFoes();
                ClearItems();
                // Placed rods are destroyed from a copy of the list, then the list is emptied.
                foreach (GameObject r in FefSrdItemsData.PlacedRods.ToList())
                    if (r != null) UnityEngine.Object.Destroy(r);
                FefSrdItemsData.PlacedRods.Clear();
            }

            // The registry step runs whatever the filter is, over the filtered ids. Each later
            // step runs only when the filter matches its item id.
            yield return Step("itemsf6: every item registered with its kind and recipe", CheckRegistry, 0.1f);
            if (Wanted("StaffOfStriking")) yield return Step("itemsf6: Staff of Striking hurts the greyling in front and spends a charge", TestStriking, 0.3f);
            if (Wanted("StaffOfPython")) yield return Step("itemsf6: Staff of the Python restrains the greyling ahead", TestPython, 0.3f);
            if (Wanted("StaffOfWithering")) yield return Step("itemsf6: Staff of Withering deals necrotic damage", TestWithering, 0.3f);
            if (Wanted("StaffOfCharming")) yield return Step("itemsf6: Staff of Charming charms the greyling in front", TestCharming, 0.3f);
            if (Wanted("RodOfLordlyMight")) yield return Step("itemsf6: Rod of Lordly Might puts +25% damage on the player", TestLordlyMight, 0.2f);
            if (Wanted("RodOfAbsorption")) yield return Step("itemsf6: Rod of Absorption wards the player", TestAbsorption, 0.2f);
            if (Wanted("RodOfRulership")) yield return Step("itemsf6: Rod of Rulership charms every greyling within 20 m", TestRulership, 0.3f);
            if (Wanted("RodOfResurrection"))
            {
                yield return Step("itemsf6: Rod of Resurrection with nobody Downed keeps its charge", TestResurrectionIdle, 0.1f);
                yield return Step("itemsf6: Rod of Resurrection stands a Downed player back up at full health", TestResurrectionDowned, 0.5f);
            }
            if (Wanted("ImmovableRod")) yield return Step("itemsf6: Immovable Rod is fixed in place, solid and kinematic, and taken back free", TestImmovableRod, 0.3f);
            if (Wanted("RingAnimalInfluence")) yield return Step("itemsf6: Ring of Animal Influence charms a beast, not a talking creature", TestAnimalInfluence, 0.3f);
            if (Wanted("RingShootingStars")) yield return Step("itemsf6: Ring of Shooting Stars strikes foes within 25 m", TestShootingStars, 0.3f);
            if (Wanted("RingTelekinesis")) yield return Step("itemsf6: Ring of Telekinesis pulls a dropped item to the player", TestTelekinesis, 0.3f);
            if (Wanted("RingXRayVision")) yield return Step("itemsf6: Ring of X-ray Vision senses a creature 25 m away", TestXRay, 0.3f);
            if (Wanted("RingElementalCommand")) yield return Step("itemsf6: Ring of Elemental Command carries fire, frost and lightning resistance", () =>
            {
                // Wear: this is the physical check — the mod list on the worn SE_Stats
                // is what changes the player's resistance.
                SrdItemDef d = FefSrdItems.ById("RingElementalCommand");
                // The ring is never equipped here; its resistance mods are read from a stats
                // effect built from its data row.
                List<HitData.DamageModPair> mods = d.Stats != null ? BuildMods(d) : null;
                E(mods != null, "no stats");
                foreach (HitData.DamageType t in new[]
                {
                    HitData.DamageType.Fire, HitData.DamageType.Frost, HitData.DamageType.Lightning
                })
                    E(mods.Any(m => m.m_type == t && m.m_modifier == HitData.DamageModifier.VeryResistant),
                        t + " resistance missing");
            }, 0.1f);
            if (Wanted("RingThreeWishes")) yield return Step("itemsf6: Ring of Three Wishes fills health and stamina, 3 wishes", TestThreeWishes, 0.3f);
            yield return Step("itemsf6: cleanup", Cleanup, 0.1f);
        }

        // A stats effect built from the item's row; its mod pairs
        // are what changes how a damage type lands.
        static List<HitData.DamageModPair> BuildMods(SrdItemDef d)
        {
            // A fresh SE_Stats each call; the row's Stats delegate fills it, and its m_mods list
            // is returned.
            SE_Stats se = ScriptableObject.CreateInstance<SE_Stats>();
            d.Stats(se);
            return se.m_mods;
        }

        internal static string RawDamage(Character c, bool spirit)
        {
            // Applies a raw 80-point hit of spirit or blunt damage at the creature's centre and
            // returns the health lost, as text, for failure messages.
            float h = c.GetHealth();
            HitData hi = new HitData();
            if (spirit) hi.m_damage.m_spirit = 80f;
            else hi.m_damage.m_blunt = 80f;
            hi.m_point = c.GetCenterPoint();
            hi.m_dir = Vector3.forward;
            c.Damage(hi);
            return (h - c.GetHealth()).ToString();
        }

        internal static int Charges(ItemDrop.ItemData it, string id)
        {
            // Looks up the item's definition by id, so callers pass the id instead of the
            // definition.
            return FefSrdItems.ChargesLeft(it, FefSrdItems.ById(id));
        }
    }
}
