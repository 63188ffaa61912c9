/*
 * Runs an in-game check of the curse system as a series of named steps. Each step is built by the
 * caller's Step function and yielded in order, and a failed check throws from E with its message.
 * The steps share the locals declared at the top of Steps, so the test items created early are
 * cursed, equipped, hit, identified and uncursed, and the last step removes them. The damage and
 * stamina patch prefixes are called directly through reflection on hand-made hits, so each curse's
 * effect is checked as an exact number.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace FairyRace
{
    /// Version 2.3.1 tested in play: Identify is a 1st-level divination ritual that unveils a magic item's curse,
    /// Detect Magic senses a curse, a cursed item clings - you can strap it off, but a moment later it's
    /// back in hand, and taking up another weapon doesn't displace it, and the curses bite - and Remove Curse
    /// snaps it.
    public static class FefSelfTest231
    {
        /// <summary>
        /// Fails the current step by throwing an Exception that carries the message; nothing here
        /// catches it.
        /// </summary>
        private static void E(bool ok, string what)
        {
            if (!ok) throw new System.Exception(what);
        }

        /// <summary>
        /// Turns the step sequence into an IEnumerator by yielding each element of Steps unchanged
        /// and in order.
        /// </summary>
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            foreach (object b in Steps(player, Step, Log)) yield return b;
        }

        static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            // Shared by every step lambda. before remembers the weapon held at the start so
            // clean-up can re-equip it. Any of these may still be null at clean-up if a step threw
            // early, and clean-up skips those.
            ItemDrop.ItemData before = null, cursed = null, other = null, armor = null;

            // -------------------------
            yield return Step("v231 the Identify spell", () =>
            {
                // The spell list is built before it is searched. FirstOrDefault gives null when
                // there is no Identify, and E throws on that before Log reads s.Classes.
                FefSpellData.Build();
                FefSpell s = FefSpellData.All.FirstOrDefault(x => x.Id == FairyAbility.Identify);
                E(s != null && s.Level == 1 && s.Ritual && s.School == "Divination",
                  "no 1st-level divination ritual Identify");
                Log("  Identify: " + string.Join(", ", s.Classes) + " - " + s.Desc);
            }, 0.1f);

            // -------------------------
            yield return Step("v231 a cursed sword clings once taken up", () =>
            {
                before = player.GetCurrentWeapon();
                // The unarmed weapon counts as holding nothing, so clean-up won't try to re-equip
                // fists.
                if (ReferenceEquals(before, player.m_unarmedWeapon?.m_itemData)) before = null;
                cursed = player.GetInventory().AddItem("SwordIron", 1, 1, 0, 0L, "", false, false);
                // The curse is stored in the item's custom data under fef_curse, and the value
                // names which curse it is.
                cursed.m_customData["fef_curse"] = "thirst";
                other = player.GetInventory().AddItem("AxeBronze", 1, 1, 0, 0L, "", false, false);
                E(FefCurses.Tooltip(cursed) == null, "an unidentified curse shows on the tooltip");

                // Clung is read first so the check can see that this equip raised it. The equip
                // must also mark the curse Known.
                int before2 = FefCurses.Clung;
                player.EquipItem(cursed);
                E(FefCurses.Clung > before2 && FefCurses.Known(cursed), "equipping it didn't reveal the curse");
                Log("  tooltip: " + FefCurses.Tooltip(cursed));
            }, 0.5f);

            yield return Step("v231 ... and won't come off", () =>
            {
                // ToggleEquipped is reached by name through reflection. The sword must still be
                // equipped after the toggle.
                MethodInfo toggle = AccessTools.Method(typeof(Player), "ToggleEquipped");
                toggle.Invoke(player, new object[] { cursed });
                E(cursed.m_equipped, "unequipping a cursed sword worked");
                // and picking up another weapon doesn't displace it
                E(!player.EquipItem(other) && cursed.m_equipped && !other.m_equipped,
                  "another weapon replaced the cursed one");
                Log("  refused " + FefCurses.Refused + " times");
            }, 3f);

            yield return Step("v231 ... still in hand after a moment", () =>
            {
                // This is checked in a separate step, so an unequip that takes effect after the
                // toggle call, rather than during it, is still caught.
                E(cursed.m_equipped, "the cursed sword came off after all (the equip queue)");
            }, 0.2f);

            // -------------------------
            yield return Step("v231 the curses bite", () =>
            {
                // The damage prefix is static, so it is invoked with a null target. Its arguments
                // are the character being hit and the HitData.
                MethodInfo hit = AccessTools.Method(typeof(FefCurses_Damage_Patch), "Prefix");

                // A Skeleton is spawned 200 m above the player to be the other party in the
                // hand-made hits. It is destroyed at the end of this step.
                GameObject g = UnityEngine.Object.Instantiate(
                    ZNetScene.instance.GetPrefab("Skeleton"), player.transform.position + Vector3.up * 200f,
                    Quaternion.identity);
                Character attacker = g.GetComponent<Character>();

                // Thirsting: 2 health a blow while it's in hand
                player.SetHealth(player.GetMaxHealth());
                float h1 = player.GetHealth();
                HitData h = new HitData();
                h.SetAttacker(player);
                h.m_damage.m_slash = 20f;
                // The player strikes the skeleton for 20 slash while holding the Thirsting sword.
                // The wielder must lose exactly 2 health, within 0.01.
                hit.Invoke(null, new object[] { attacker, h });
                Log("  Thirsting: you lose " + (h1 - player.GetHealth()).ToString("0.0") + " health per blow");
                E(Mathf.Abs(h1 - player.GetHealth() - 2f) < 0.01f, "Thirsting didn't cost 2 health");

                // Dulled: a quarter off what you do
                cursed.m_customData["fef_curse"] = "dull";
                h = new HitData();
                h.SetAttacker(player);
                h.m_damage.m_slash = 20f;
                // Dulled takes a quarter off the 20 slash: 20 × 0.75 = 15.
                hit.Invoke(null, new object[] { attacker, h });
                E(Mathf.Abs(h.m_damage.m_slash - 15f) < 0.01f, "Dulled didn't take a quarter off");
                // The sword's curse is set back to thirst, as it was set up, for the steps that
                // follow.
                cursed.m_customData["fef_curse"] = "thirst";

                // Frailty, from the other side: the cursed armour adds 15% to what gets in
                armor = player.GetInventory().AddItem("ArmorBronzeChest", 1, 1, 0, 0L, "", false, false);
                armor.m_customData["fef_curse"] = "frailty";
                player.EquipItem(armor);
                h = new HitData();
                h.SetAttacker(attacker);
                h.m_damage.m_blunt = 20f;
                // Now the skeleton hits the player, who wears the frailty armour: 20 blunt × 1.15
                // = 23.
                hit.Invoke(null, new object[] { player, h });
                E(Mathf.Abs(h.m_damage.m_blunt - 23f) < 0.01f, "Frailty didn't add 15%: " + h.m_damage.m_blunt);

                // Burden
                armor.m_customData["fef_curse"] = "burden";
                MethodInfo stam = AccessTools.Method(typeof(FefCurses_Stamina_Patch), "Prefix");
                object[] args = { player, 10f };
                // The second argument is read back from args after the call, so the prefix must
                // change it through a ref parameter. A stamina cost of 10 × 1.25 should become
                // 12.5.
                stam.Invoke(null, args);
                E(Mathf.Abs((float)args[1] - 12.5f) < 0.01f, "Burden didn't add a quarter to stamina costs");

                ZNetScene.instance.Destroy(g);
            }, 0.3f);

            // -------------------------
            yield return Step("v231 Detect Magic, Identify and a short rest", () =>
            {
                // Detect Magic senses the aura on a blade that isn't even the weapon in hand
                ItemDrop.ItemData knife = player.GetInventory().AddItem("KnifeFlint", 1, 1, 0, 0L, "", false, false);
                knife.m_customData["fef_curse"] = "dull";
                // The knife is only in the inventory and is never equipped. Sense must still
                // report at least one cursed item, and the knife's tooltip must then mention the
                // aura.
                E(FefCurses.Sense(player) >= 1 && FefCurses.Tooltip(knife).Contains("malign aura"),
                  "Detect Magic didn't sense the curse");

                // Identify reveals it
                string said = FefCurses.Identify(player);
                Log("  " + said);
                E(FefCurses.Known(knife) && FefCurses.Tooltip(knife).Contains("Dulled"), "Identify didn't reveal the curse");
                player.GetInventory().RemoveItem(knife);

                // and a short rest identifies the magic item you are wearing
                ItemDrop.ItemData robe = player.GetInventory().AddItem("ArmorBronzeLegs", 1, 1, 0, 0L, "", false, false);
                // Any enchant will do, so the first key of the table is used. The legs are
                // equipped because the check is that a short rest identifies a worn item.
                robe.m_customData["fef_ench"] = FefSrdItems.Enchants.Keys.First();
                player.EquipItem(robe);
                string r = FefCurses.OnShortRest(player);
                Log("  " + r);
                E(FefCurses.Known(robe), "a short rest didn't identify the worn magic item");
                player.UnequipItem(robe, false);
                player.GetInventory().RemoveItem(robe);
            }, 0.3f);

            // -------------------------
            yield return Step("v231 Remove Curse breaks it", () =>
            {
                // Break returns how many curses it lifted. The sword and the armour must both be
                // counted, and Of must then return null for each.
                int removed = FefCurses.Break(player);
                Log("  " + removed + " curses broken");
                E(removed >= 2 && FefCurses.Of(cursed) == null && FefCurses.Of(armor) == null,
                  "the curses weren't broken");
                MethodInfo toggle = AccessTools.Method(typeof(Player), "ToggleEquipped");
                // The sword is toggled again, and the next step checks that this time it came off.
                toggle.Invoke(player, new object[] { cursed });
            }, 3f);

            yield return Step("v231 ... and it comes off", () =>
            {
                E(!cursed.m_equipped, "the uncursed sword still clings");
            }, 0.2f);

            // -------------------------
            yield return Step("v231 cursed loot", () =>
            {
                // TestLoot is on only around the rolls. Up to 300 RollLoot(4) calls run, stopping
                // at the first item that Of reports as cursed.
                FefCurses.TestLoot = true;
                ItemDrop.ItemData loot = null;
                FefCurses.Curse c;
                for (int i = 0; i < 300 && loot == null; i++)
                {
                    ItemDrop.ItemData it = FefSrdItems.RollLoot(4);
                    if (it != null && FefCurses.Of(it) != null) loot = it;
                }
                FefCurses.TestLoot = false;
                E(loot != null, "no cursed loot in 300 rolls");
                c = FefCurses.Of(loot);
                // The curse's Weapon flag must match the kind of item, so a weapon curse can't
                // land on armour or the other way round.
                E(c.Weapon == loot.IsWeapon(), "a weapon curse on armour (or the other way)");
                Log("  " + Localization.instance.Localize(loot.m_shared.m_name) + ": " + c.Name);
            }, 0.2f);

            // -------------------------
            yield return Step("v231 clean up", () =>
            {
                // Cleared again here in case the loot step threw before it could turn the flag
                // off.
                FefCurses.TestLoot = false;
                foreach (ItemDrop.ItemData it in new[] { cursed, other, armor })
                {
                    if (it == null) continue;
                    // The curse key is removed before unequipping, because the earlier steps show
                    // that a cursed item refuses to come off.
                    it.m_customData.Remove("fef_curse");
                    player.UnequipItem(it, false);
                    player.GetInventory().RemoveItem(it);
                }
                // The original weapon is re-equipped only if it is still in the inventory.
                if (before != null && player.GetInventory().ContainsItem(before)) player.EquipItem(before, false);
            }, 0.3f);
        }
    }
}
