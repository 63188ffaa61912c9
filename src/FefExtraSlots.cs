/*
 * Adds a second ring slot and an amulet slot to any Humanoid, alongside the game's trinket slot,
 * which serves as the first ring. The EquipItem prefix asks Route whether an item belongs in an
 * extra slot and, if so, lets Equip handle it instead of the game. The UnequipItem prefix and the
 * IsItemEquiped postfix do the same for items already held there. What each Humanoid wears lives
 * in a ConditionalWeakTable keyed by that Humanoid. BeforeEffects and AfterEffects keep the extra
 * slots' equip status effects off the game's equipment list and on the SEMan.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace FairyRace
{
	// Ring2 (with the game's trinket slot as ring1) and Amulet.
	public static class FefExtraSlots
	{
		/// <summary>
		/// Order matters: AfterEffects pairs each entry of its keep list with a slot by position in
		/// this array.
		/// </summary>
		public static readonly string[] Keys = new[] { Ring2, Amulet };

		public const string Ring2 = "ring2";
		public const string Amulet = "amulet";

		/// <summary>
		/// These are matched against the prefab name after the FEF_SRD_ prefix has been stripped.
		/// </summary>
		private static readonly string[] AmuletPrefixes = new[] { "Amulet", "Periapt", "Brooch", "Necklace", "Scarab", "Talisman" };

		// "ring1" / "ring2" picks the hand a trinket ring goes on - what the self-test drives it with.
		public static string Force;

		/// <summary>
		/// Classifies an item by its prefab name. Only Trinket or Utility items with a drop prefab
		/// qualify, and boots are ruled out first. A name starting with Ring gives "ring", and an
		/// amulet prefix gives the Amulet key. A prefab named FEF_SRD_RingFoo becomes RingFoo and
		/// returns "ring"; which hand it goes on is left to Route.
		/// </summary>
		public static string KindOf(ItemDrop.ItemData it)
		{
			if (it?.m_shared == null || it.m_dropPrefab == null) return null;
			if (it.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Trinket &&
				it.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Utility) return null;
			var p = it.m_dropPrefab.name;
			if (p.StartsWith("FEF_SRD_", StringComparison.Ordinal)) p = p.Substring(8);
			if (FefBootsSlot.IsBoots(it)) return null;
			if (p.StartsWith("Ring", StringComparison.Ordinal)) return "ring";
			foreach (var a in AmuletPrefixes) if (p.StartsWith(a, StringComparison.Ordinal)) return Amulet;
			return null;
		}

		/// <summary>
		/// "ring" is not a slot key, so it never collides with Ring2 or Amulet.
		/// </summary>
		public static bool IsRing(ItemDrop.ItemData it) { return KindOf(it) == "ring"; }
		public static bool IsAmulet(ItemDrop.ItemData it) { return KindOf(it) == Amulet; }

		// ---------------- state ----------------
		private class Slot
		{
			public ItemDrop.ItemData Item;
			public StatusEffect Effect;          // added to the SEMan by AfterEffects
		}
		private class State
		{
			public readonly Slot Ring2 = new Slot();
			public readonly Slot Amulet = new Slot();
		}
		/// <summary>
		/// The table does not keep a Humanoid alive. StateOf gives any Humanoid not seen before a
		/// fresh, empty State.
		/// </summary>
		private static readonly ConditionalWeakTable<Humanoid, State> s_state =
			new ConditionalWeakTable<Humanoid, State>();

		static State StateOf(Humanoid h) { return s_state.GetValue(h, _ => new State()); }
		static Slot SlotOf(Humanoid h, string key) { return key == Amulet ? StateOf(h).Amulet : StateOf(h).Ring2; }

		/// <summary>
		/// Creates no state for Humanoids not seen before. If the slotted item is no longer in the
		/// inventory, it clears the slot and the item's m_equipped flag, with no unequip effects.
		/// </summary>
		public static ItemDrop.ItemData Worn(Humanoid h, string key)
		{
			State s;
			if (h == null || !s_state.TryGetValue(h, out s)) return null;
			var sl = key == Amulet ? s.Amulet : s.Ring2;
			if (sl.Item != null && (h.GetInventory() == null || !h.GetInventory().ContainsItem(sl.Item)))
			{
				sl.Item.m_equipped = false;
				sl.Item = null;
			}
			return sl.Item;
		}

		/// <summary>
		/// Returns null for an item in neither extra slot, including a ring in the trinket slot.
		/// Because it goes through Worn, it also clears any stale slots along the way.
		/// </summary>
		public static string SlotKeyOf(Humanoid h, ItemDrop.ItemData it)
		{
			if (it == null) return null;
			foreach (var k in Keys) if (Worn(h, k) == it) return k;
			return null;
		}

		// ---------------- equip and unequip ----------------
		internal static string Route(Humanoid h, ItemDrop.ItemData item)
		{
			// Returns the extra-slot key to use, or null to let the game's EquipItem run. Amulets
			// always go to Amulet, and Utility rings always go to Ring2. For Trinket rings, Force
			// decides first. Otherwise, with no trinket worn the game fills ring1; an empty Ring2
			// takes the ring; a Ring2 holding the same prefab takes it when ring1 holds a
			// different one; anything else leaves the game's prompt.
			string kind = KindOf(item);
			if (kind == null) return null;
			string force = Force;
			if (kind == Amulet) return Amulet;
			bool shared = item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trinket;
			if (force == Ring2 || !shared) return Ring2;
			if (force == "ring1") return null;
			var t = h.m_trinketItem;
			var r2 = Worn(h, Ring2);
			if (t == null) return null;                       // the game's own rule
			if (r2 != null && r2.m_dropPrefab == item.m_dropPrefab && t.m_dropPrefab != item.m_dropPrefab) return Ring2;
			if (r2 == null) return Ring2;                     // first on, second hand
			return null;                                      // full: the usual prompt
		}

		// Mirrors h.EquipItem for an extra slot.
		internal static bool Equip(Humanoid h, ItemDrop.ItemData item, string key, bool triggerEquipEffects)
		{
			// Refuses as the game does when the item is not in the inventory, the wearer is
			// mid-attack or mid-dodge, the item is broken, or the item already sits in this slot
			// or the trinket slot.
			var inv = h.GetInventory();
			if (inv == null || !inv.ContainsItem(item)) return false;
			if (h.InAttack() || h.InDodge()) return false;
			if (item.m_shared.m_useDurability && item.m_durability <= 0f) return false;
			var slot = SlotOf(h, key);
			if (slot.Item == item || h.m_trinketItem == item) return false;

			// Applies only to Ring2: a trinket ring of the same prefab is taken off first, so the
			// same ring is not worn on both hands.
			ItemDrop.ItemData t = key == Ring2 ? h.m_trinketItem : null;
			if (t != null && t.m_dropPrefab == item.m_dropPrefab && IsRing(t)) h.UnequipItem(t, triggerEquipEffects);
			// An item already in the slot is swapped out through Unequip, which plays its own
			// effects.
			if (slot.Item != null) Unequip(h, slot.Item, triggerEquipEffects);

			slot.Item = item;
			item.m_equipped = true;
			// The slot and visuals are updated before SetupEquipment, so SetupEquipment sees the
			// new item.
			FefExtraSlotsVis.Set(h, key, item);
			h.SetupEquipment();
			// Equip effects play only for a player's visuals, never on the start screen, and only
			// when requested; they appear one unit above the feet.
			if (h.m_visEquipment != null && h.m_visEquipment.m_isPlayer && FejdStartup.instance == null && triggerEquipEffects)
			{
				item.m_shared.m_equipEffect.Create(h.transform.position + Vector3.up, h.transform.rotation,
					null, 1f, -1, h.GetZDOID());
			}
			return true;
		}

		internal static bool Unequip(Humanoid h, ItemDrop.ItemData item, bool triggerEquipEffects)
		{
			if (h == null || item == null) return false;
			string key = SlotKeyOf(h, item);
			if (key == null) return false;

			// Clears the slot before SetupEquipment, mirroring Equip. The unequip effect plays at
			// the feet, not raised.
			SlotOf(h, key).Item = null;
			item.m_equipped = false;
			FefExtraSlotsVis.Set(h, key, null);
			h.SetupEquipment();
			if (triggerEquipEffects)
				item.m_shared.m_unequipEffect.Create(h.transform.position, Quaternion.identity, null, 1f, -1, h.GetZDOID());
			return true;
		}

		// Takes off whatever the extra slots hold.
		internal static void UnequipAny(Humanoid h)
		{
			// Each occupied slot goes through Unequip with no effects played.
			foreach (var k in Keys) { var it = Worn(h, k); if (it != null) Unequip(h, it, false); }
		}

		// Drops the extra slots' effects from the equipment status effects.
		internal static void BeforeEffects(Humanoid h)
		{
			// Only removes entries from the game's list. It does nothing for a Humanoid with no
			// state and leaves the SEMan untouched.
			State s;
			if (s_state.TryGetValue(h, out s))
			{
				if (s.Ring2.Effect != null) h.m_equipmentStatusEffects.Remove(s.Ring2.Effect);
				if (s.Amulet.Effect != null) h.m_equipmentStatusEffects.Remove(s.Amulet.Effect);
			}
		}

		// Keeps the SEMan in step with what the extra slots hold now.
		internal static void AfterEffects(Humanoid h)
		{
			StateOf(h);                                  // make sure the tables exist
			var se = h.GetSEMan();
			if (se == null) return;

			// keep holds each slot's current equip status effect in Keys order, or null for an
			// empty slot or an item without one.
			var keep = new List<StatusEffect>();
			var boots = FefBootsSlot.Worn(h)?.m_shared.m_equipStatusEffect;
			foreach (var k in Keys) keep.Add(Worn(h, k)?.m_shared.m_equipStatusEffect);

			int i = 0;
			foreach (var k in Keys)
			{
				var slot = SlotOf(h, k);
				var now = keep[i++];
				// An old effect leaves the SEMan only if nothing still grants it: the game's
				// equipment list, the boots slot and both extra slots must all lack it. If two
				// rings share one effect and one comes off, the effect is still in keep, so it
				// stays.
				if (slot.Effect != null && slot.Effect != now
					&& !h.m_equipmentStatusEffects.Contains(slot.Effect) && slot.Effect != boots
					&& !keep.Contains(slot.Effect))
					se.RemoveStatusEffect(slot.Effect.NameHash());
				// Cleared for every slot. The second pass sets it again for each current effect
				// that the game's list does not already hold.
				slot.Effect = null;
			}
			i = 0;
			foreach (var k in Keys)
			{
				var slot = SlotOf(h, k);
				var now = keep[i++];
				// Effects that the game's own equipment already grants are left to the game, so
				// the slot does not claim them.
				if (now == null || h.m_equipmentStatusEffects.Contains(now)) continue;
				if (!se.HaveStatusEffect(now.NameHash())) se.AddStatusEffect(now, false);
				slot.Effect = now;
			}
		}
	}

	// Right-click an extra ring or amulet from its inventory to put on or take off.
	[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
	public static class FefExtraSlots_Equip_Patch
	{
		/// <summary>
		/// With low priority, other prefixes run first; if one of them has already skipped the
		/// original, this prefix steps aside.
		/// </summary>
		[HarmonyPriority(Priority.Low)]
		static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, bool triggerEquipEffects,
			ref bool __result, bool __runOriginal)
		{
			if (!__runOriginal || item == null) return __runOriginal;
			try
			{
				string key = FefExtraSlots.Route(__instance, item);
				// A null route leaves the item to the game's own EquipItem.
				if (key == null) return true;
				__result = FefExtraSlots.Equip(__instance, item, key, triggerEquipEffects);
				return false;
			}
			catch (Exception e)
			{
				// On an exception the equip is reported as failed and the original is still
				// skipped.
				Jotunn.Logger.LogWarning("Extra slots: equip: " + e.Message);
				__result = false;
				return false;
			}
		}
	}

	[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
	public static class FefExtraSlots_Unequip_Patch
	{
		static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, bool triggerEquipEffects)
		{
			// Only items in an extra slot are intercepted. Everything else, including the
			// trinket-slot ring, goes to the game.
			if (item == null || FefExtraSlots.SlotKeyOf(__instance, item) == null) return true;
			try { FefExtraSlots.Unequip(__instance, item, triggerEquipEffects); }
			catch (Exception e) { Jotunn.Logger.LogWarning("Extra slots: unequip: " + e.Message); }
			// The original is skipped even if Unequip threw.
			return false;
		}
	}

	[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.IsItemEquiped))]
	public static class FefExtraSlots_IsEquipped_Patch
	{
		static void Postfix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
		{
			// Only turns false into true, and only for items held in an extra slot.
			if (!__result && item != null && FefExtraSlots.SlotKeyOf(__instance, item) != null) __result = true;
		}
	}
}
