/*
 * Runs the item-curse self-test as a chain of labelled steps, each handed to Step with a delegate
 * and a number. The delegates share the locals before, cursed, other and armor, so the steps
 * depend on each other and must run in order: the sword cursed in one step is the one checked,
 * broken and released in later steps. A failed check throws from E inside the delegate. The last
 * step strips the curse tags, unequips and removes the test items, and re-equips the weapon that
 * was held at the start.
 */
using System.Linq;
using HarmonyLib;

namespace FairyRace
{
    // Item curses: the tooltip, the clinging (no unequipping or swapping out the one worn),
    // the penalties, Detect Magic, Identify and a short rest revealing them, Remove Curse
    // breaking it, and cursed loot
    public static class FefSelfTest231
    {
        /// <summary>
        /// Turns a failed check into an exception that carries the message; the steps have no other
        /// way to report failure.
        /// </summary>
        private static void E(bool ok, string what) { if (!ok) throw new System.Exception(what); }

        /// <summary>
        /// Passes through each object that Steps yields, so the caller can drive the lazy sequence
        /// as an IEnumerator.
        /// </summary>
        public static System.Collections.IEnumerator Run(Player player, FefSelfTest120.StepFn Step, System.Action<string> Log)
        {
            foreach (object step in Steps(player, Step, Log)) yield return step;
        }

        private static System.Collections.Generic.IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, System.Action<string> Log)
        {
            // These stay null until a step sets them; the cleanup step skips any that are still
            // null.
            ItemDrop.ItemData before = null, cursed = null, other = null, armor = null;

            yield return Step("v231 the Identify spell", delegate
            {
                FefSpellData.Build();
                // Build runs first so that All is filled before the lookup; if Identify is
                // missing, id is null and the check fails before any member is read.
                var id = FefSpellData.All.FirstOrDefault(x => x.Id == FairyAbility.Identify);
                E(id != null && id.Level == 1 && id.Ritual && id.School == "Divination", "no 1st-level divination ritual Identify");
                Log("  Identify: " + string.Join(", ", id.Classes) + " - " + id.Desc);
            }, 0.1f);

            yield return Step("v231 a cursed sword clings once taken up", delegate
            {
                before = player.GetCurrentWeapon();
                // The unarmed weapon counts as held but is nothing to restore, so it is cleared
                // here and cleanup leaves the hands as they are.
                if (before == player.m_unarmedWeapon?.m_itemData) before = null;
                cursed = player.GetInventory().AddItem("SwordIron", 1, 1, 0, 0L, "");
                // The fef_curse key marks the sword as cursed with "thirst"; a curse that is not
                // yet known must not show on the tooltip.
                cursed.m_customData["fef_curse"] = "thirst";
                other = player.GetInventory().AddItem("AxeBronze", 1, 1, 0, 0L, "");
                E(FefCurses.Tooltip(cursed) == null, "an unidentified curse shows on the tooltip");

                // A rise in Clung across the EquipItem call shows that the curse took hold, and
                // taking hold also makes it known.
                int before1 = FefCurses.Clung;
                player.EquipItem(cursed);
                E(FefCurses.Clung > before1 && FefCurses.Known(cursed), "equipping it didn't reveal the curse");
                Log("  tooltip: " + FefCurses.Tooltip(cursed));
            }, 0.5f);

            yield return Step("v231 ... and won't come off", delegate
            {
                // ToggleEquipped is called through reflection, in the same way the game would
                // unequip the sword; the sword must still be equipped afterwards.
                AccessTools.Method(typeof(Player), "ToggleEquipped").Invoke(player, new object[] { cursed });
                E(cursed.m_equipped, "unequipping a cursed sword worked");

                bool swapped = player.EquipItem(other);
                // Swapping is refused in two ways: EquipItem returns false, and the axe stays
                // unequipped.
                E(!swapped && cursed.m_equipped && !other.m_equipped, "another weapon replaced the cursed one");
                Log("  refused " + FefCurses.Refused + " times");
            }, 3f);

            yield return Step("v231 ... still in hand after a moment", delegate
            {
                // Run as its own step, after a wait, so that an unequip queued by the game and
                // applied later would be caught here.
                E(cursed.m_equipped, "the cursed sword came off after all (the equip queue)");
            }, 0.2f);

            yield return Step("v231 the curses bite", delegate
            {
                // The damage patch prefix is called directly, with the target and the hit. The
                // spawned skeleton only provides a Character to use as target or attacker, and it
                // is destroyed at the end of the step.
                var prefix = AccessTools.Method(typeof(FefCurses_Damage_Patch), "Prefix");
                var attacker = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Skeleton"),
                    player.transform.position + UnityEngine.Vector3.up * 200f, UnityEngine.Quaternion.identity);
                var skel = attacker.GetComponent<Character>();
                // Full health first, so the drop measured below comes only from the curse.
                player.SetHealth(player.GetMaxHealth());
                float hp = player.GetHealth();

                var hit = new HitData();
                hit.SetAttacker(player);
                hit.m_damage.m_slash = 20f;
                prefix.Invoke(null, new object[] { skel, hit });
                Log("  Thirsting: you lose " + (hp - player.GetHealth()).ToString("0.0") + " health per blow");
                // A 20-slash blow with the thirsting sword should cost its wielder 2 health: hp
                // minus the new health equals 2.
                E(UnityEngine.Mathf.Abs(hp - player.GetHealth() - 2f) < 0.01f, "Thirsting didn't cost 2 health");

                cursed.m_customData["fef_curse"] = "dull";
                hit = new HitData();
                hit.SetAttacker(player);
                hit.m_damage.m_slash = 20f;
                prefix.Invoke(null, new object[] { skel, hit });
                // With the curse switched to "dull", the same 20-slash hit should leave with 20 -
                // 5 = 15.
                E(UnityEngine.Mathf.Abs(hit.m_damage.m_slash - 15f) < 0.01f, "Dulled didn't take a quarter off");

                // frailty on the blows that land
                cursed.m_customData["fef_curse"] = "thirst";
                // The sword goes back to "thirst" and a chest piece with the "frailty" curse is
                // worn. A 20-blunt blow from the skeleton on the player should rise by 15%, to 23.
                armor = player.GetInventory().AddItem("ArmorBronzeChest", 1, 1, 0, 0L, "");
                armor.m_customData["fef_curse"] = "frailty";
                player.EquipItem(armor);
                var hurt = new HitData();
                hurt.SetAttacker(skel);
                hurt.m_damage.m_blunt = 20f;
                prefix.Invoke(null, new object[] { player, hurt });
                E(UnityEngine.Mathf.Abs(hurt.m_damage.m_blunt - 23f) < 0.01f, "Frailty didn't add 15%: " + hurt.m_damage.m_blunt);

                armor.m_customData["fef_curse"] = "burden";
                var stamina = AccessTools.Method(typeof(FefCurses_Stamina_Patch), "Prefix");
                var cost = new object[] { player, 10f };
                stamina.Invoke(null, cost);
                // The stamina prefix writes its cost back through the args array, so cost[1] is
                // read after Invoke: 10 becomes 12.5 under "burden".
                E(UnityEngine.Mathf.Abs((float)cost[1] - 12.5f) < 0.01f, "Burden didn't add a quarter to stamina costs");

                ZNetScene.instance.Destroy(attacker);
            }, 0.3f);

            yield return Step("v231 Detect Magic, Identify and a short rest", delegate
            {
                // a second cursed blade, unknown: Detect Magic senses its malign aura,
                // and Identify names it
                var dagger = player.GetInventory().AddItem("KnifeFlint", 1, 1, 0, 0L, "");
                // The dagger is never equipped, so its curse stays unknown. Sense must find at
                // least one item, and its tooltip then shows the malign aura without naming the
                // curse.
                dagger.m_customData["fef_curse"] = "dull";
                E(FefCurses.Sense(player) >= 1 && FefCurses.Tooltip(dagger).Contains("malign aura"), "Detect Magic didn't sense the curse");
                var word = FefCurses.Identify(player);
                Log("  " + word);
                // After Identify the curse is known and the tooltip names it "Dulled".
                E(FefCurses.Known(dagger) && FefCurses.Tooltip(dagger).Contains("Dulled"), "Identify didn't reveal the curse");
                // Removed here so that the dagger is not counted by the Break call in the next
                // step.
                player.GetInventory().RemoveItem(dagger);

                // a short rest also identifies the worn magic items
                var head = player.GetInventory().AddItem("ArmorBronzeLegs", 1, 1, 0, 0L, "");
                // An fef_ench entry, using the first enchant key, makes the leggings a magic item;
                // OnShortRest must mark it known while it is worn.
                head.m_customData["fef_ench"] = FefSrdItems.Enchants.Keys.First();
                player.EquipItem(head);
                var rest = FefCurses.OnShortRest(player);
                Log("  " + rest);
                E(FefCurses.Known(head), "a short rest didn't identify the worn magic item");
                player.UnequipItem(head, false);
                player.GetInventory().RemoveItem(head);
            }, 0.3f);

            yield return Step("v231 Remove Curse breaks it", delegate
            {
                int n = FefCurses.Break(player);
                Log("  " + n + " curses broken");
                // Break returns how many curses it broke. At least two covers the sword and the
                // chest piece, and Of returns null for both afterwards.
                E(n >= 2 && FefCurses.Of(cursed) == null && FefCurses.Of(armor) == null, "the curses weren't broken");

                // and the sword releases its hold now
                AccessTools.Method(typeof(Player), "ToggleEquipped").Invoke(player, new object[] { cursed });
            }, 3f);

            yield return Step("v231 ... and it comes off", delegate
            {
                // Checked after the step's wait, once the toggle from the previous step has had
                // time to apply.
                E(!cursed.m_equipped, "the uncursed sword still clings");
            }, 0.2f);

            yield return Step("v231 cursed loot", delegate
            {
                FefCurses.TestLoot = true;
                ItemDrop.ItemData item = null;
                for (int i = 0; i < 300 && item == null; i++)
                {
                    // Up to 300 loot rolls with TestLoot on, stopping at the first item that
                    // carries a curse; TestLoot is switched off again before the checks can throw.
                    var it = FefSrdItems.RollLoot(4);
                    if (it != null && FefCurses.Of(it) != null) item = it;
                }
                FefCurses.TestLoot = false;
                E(item != null, "no cursed loot in 300 rolls");
                var curse = FefCurses.Of(item);
                // A curse's Weapon flag must match the kind of item it landed on.
                E(curse.Weapon == item.IsWeapon(), "a weapon curse on armour (or the other way)");
                Log("  " + Localization.instance.Localize(item.m_shared.m_name) + ": " + curse.Name);
            }, 0.2f);

            yield return Step("v231 clean up", delegate
            {
                // TestLoot is cleared again here in case the loot step did not finish.
                FefCurses.TestLoot = false;
                foreach (var x in new[] { cursed, other, armor })
                {
                    if (x == null) continue;
                    // The curse tag goes before the unequip, so a sword that still had a curse
                    // would not cling and refuse it.
                    x.m_customData.Remove("fef_curse");
                    player.UnequipItem(x, false);
                    player.GetInventory().RemoveItem(x);
                }
                // The earlier weapon is re-equipped only if it is still in the inventory.
                if (before != null && player.GetInventory().ContainsItem(before)) player.EquipItem(before, false);
            }, 0.3f);
        }
    }
}
