/*
 * Uses Harmony patches to make a Bag of Holding act as an extension of the local player's
 * inventory. Using the bag item toggles its window, and clicks or drops in the inventory move
 * items into it. The bag is loaded with the player and flushed on save, logout, death and
 * teleport. Item counts, have-checks and removals also see the bag's stock whenever
 * FairyBagOfHolding.BagCounts allows it, and a counter is raised around the crafting calls. The
 * file also holds the Beast Warden companion, with its bonding, cooldown and upkeep tick, and a
 * damage patch that scales an owned summon's hits by its stored power.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

namespace FairyRace
{
    // Bag of Holding: use it to toggle the window.
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
    public static class BagOfHolding_UseItem_Patch
    {
        /// <summary>
        /// Returning false skips the game's UseItem for the bag item. Any other item, or a humanoid
        /// that is not the local player, falls through to normal handling.
        /// </summary>
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item)
        {
            if (!FairyBagOfHolding.IsBagItem(item) || __instance != Player.m_localPlayer) return true;
            if (FairyBagOfHolding.IsOpen) FairyBagOfHolding.Close();
            else FairyBagOfHolding.Open();
            return false;
        }
    }

    // The bag's contents are loaded with the player and flushed when the player is saved.
    [HarmonyPatch(typeof(Player), nameof(Player.Load))]
    public static class BagOfHolding_PlayerLoad_Patch
    {
        private static void Postfix(Player __instance)
        {
            // Also loads when no local player is set yet, which is the case while the character
            // itself is being loaded.
            if (__instance == Player.m_localPlayer || Player.m_localPlayer == null)
                FairyBagOfHolding.Load(__instance);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Save))]
    public static class BagOfHolding_PlayerSave_Patch
    {
        /// <summary>
        /// Runs as a prefix so the bag's contents are flushed before the game writes the player
        /// out.
        /// </summary>
        private static void Prefix(Player __instance)
        {
            if (__instance == Player.m_localPlayer)
                FairyBagOfHolding.FlushNow();
        }
    }

    // Logging out writes every bag's contents to disk - a restart must not swallow them.
    [HarmonyPatch(typeof(Game), nameof(Game.Logout))]
    public static class BagOfHolding_Logout_Patch
    {
        private static void Prefix()
        {
            FefBagPersist.FlushAll();
        }
    }

    // Dying or teleporting flushes the bag first.
    [HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
    public static class BagOfHolding_Death_Patch
    {
        private static void Prefix(Player __instance)
        {
            if (__instance == Player.m_localPlayer)
                FairyBagOfHolding.FlushNow();
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.TeleportTo))]
    public static class BagOfHolding_Teleport_Patch
    {
        /// <summary>
        /// A prefix, so the flush happens before the player is moved.
        /// </summary>
        private static void Prefix(Player __instance)
        {
            if (__instance == Player.m_localPlayer)
                FairyBagOfHolding.FlushNow();
        }
    }

    // Shift+click in the inventory stores the item in the bag.
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnSelectedItem))]
    public static class BagOfHolding_ShiftClick_Patch
    {
        private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, InventoryGrid.Modifier mod)
        {
            // Acts only on a shift-click (the Move modifier) while the bag is open; everything
            // else gets the game's normal handling.
            if (!FairyBagOfHolding.IsOpen || item == null || mod != InventoryGrid.Modifier.Move) return true;
            // While a drag is in progress, the click belongs to that drag.
            if (__instance.m_dragGo != null) return true;
            if (!FairyBagOfHolding.IsLocalPlayerInventory(grid.GetInventory())) return true;

            FairyBagOfHolding.Deposit(item, -1);
            return false;
        }
    }

    // In favorite mode, a plain click toggles an item's favorite mark.
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnSelectedItem))]
    public static class BagOfHolding_FavoriteClick_Patch
    {
        /// <summary>
        /// High priority runs this before normal-priority prefixes. Returning false skips the
        /// game's selection, so a click in favorite mode marks the item instead of picking it up.
        /// </summary>
        [HarmonyPriority(Priority.High)]
        private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, InventoryGrid.Modifier mod)
        {
            if (!FairyBagOfHolding.IsOpen || !FairyBagOfHolding.FavoriteMode || item == null ||
                mod != InventoryGrid.Modifier.Select) return true;
            if (__instance.m_dragGo != null || !FairyBagOfHolding.IsLocalPlayerInventory(grid.GetInventory())) return true;

            FairyBagOfHolding.ToggleFavorite(item);
            return false;
        }
    }

    // Add the bag's stock to every ingredient readout (the crafting panel and the
    // upgrade panel).
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.SetupRequirement))]
    public static class BagOfHolding_RequirementCount_Patch
    {
        private static void Postfix(bool __result, Transform elementRoot, Piece.Requirement req, Player player, int quality, int craftMultiplier)
        {
            try
            {
                if (!__result || req == null || req.m_resItem == null || player == null ||
                    player != Player.m_localPlayer) return;
                // The amount per craft times the craft multiplier. For example, 5 wood with a
                // multiplier of 3 gives 15, shown as "15/" plus the inventory and bag counts added
                // together.
                int need = req.GetAmount(quality) * craftMultiplier;
                if (need <= 0) return;
                string item = req.m_resItem.m_itemData.m_shared.m_name;
                int inInv = FairyBagOfHolding.RawCount(player.GetInventory(), item);
                BagBox bag = FairyBagOfHolding.Bag;
                int inBag = bag != null ? FairyBagOfHolding.RawCount(bag, item) : 0;
                var text = elementRoot.Find("res_amount")?.GetComponent<TMP_Text>();
                if (text != null) text.text = FefLoc.L($"{need}/{inInv + inBag}");
                var tip = elementRoot.GetComponent<UITooltip>();
                if (tip != null)
                    tip.m_text = FefLoc.L($"{Localization.instance.Localize(item)}\nNeeded: {need}\nIn inventory: {inInv}" +
                        (inBag > 0 || (bag != null && bag.NrOfItems() > 0) ? $"\nIn Bag of Holding: {inBag}" : ""));
            }
            catch (Exception) { }
        }
    }

    // Dropping an item onto the bag window stores it instead of dropping it on the
    // ground; dropped on the trash it asks before destroying it.
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnDropOutside))]
    public static class BagOfHolding_DropOnWindow_Patch
    {
        private static bool Prefix(InventoryGui __instance)
        {
            // Only takes over when the bag is open, a drag is active and the mouse is over the bag
            // window; otherwise the game drops the item as usual.
            if (!FairyBagOfHolding.IsOpen || __instance.m_dragGo == null ||
                !FairyBagOfHoldingGui.MouseOverWindow()) return true;
            var item = __instance.m_dragItem;
            var from = __instance.m_dragInventory;
            int amount = __instance.m_dragAmount;
            // The dragged item must still sit in the local player's inventory it came from. If it
            // does not, nothing is stored.
            if (item != null && FairyBagOfHolding.IsLocalPlayerInventory(from) && from.ContainsItem(item))
            {
                if (FairyBagOfHoldingGui.MouseOverTrash())
                    FairyBagOfHoldingGui.AskTrash(item, from, amount, false);
                else
                    FairyBagOfHolding.Deposit(item, amount);
            }
            // Clears the drag in every handled case. Returning false stops the game's
            // drop-to-ground.
            __instance.SetupDragItem(null, null, 1);
            return false;
        }
    }

    // Typing in the bag's search box must not trigger inventory hotkeys
    // (tool switching, armor swap, equip shortcuts).
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Update))]
    public static class BagOfHolding_TypingBlocksInventoryKeys_Patch
    {
        /// <summary>
        /// Returning false skips all of InventoryGui.Update while the search box has focus, not
        /// just the hotkey handling.
        /// </summary>
        private static bool Prefix() => !FairyBagOfHolding.SearchFocused;
    }

    // The bag's stock counts as available in every crafting-count path, so requirement
    // checks, amount readouts and craft success/failure all speak the same language.
    [HarmonyPatch]
    public static class BagOfHolding_CraftScope_Patch
    {
        /// <summary>
        /// All four methods share one counter rather than a flag. Nested entries each add one, and
        /// the scope only ends when the outermost call leaves.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Player), nameof(Player.HaveRequirementItems));
            yield return AccessTools.Method(typeof(Player), nameof(Player.HaveRequirements), new[] { typeof(Piece), typeof(Player.RequirementMode) });
            yield return AccessTools.Method(typeof(Player), nameof(Player.ConsumeResources));
            yield return AccessTools.Method(typeof(InventoryGui), nameof(InventoryGui.SetupRequirement));
        }

        private static void Prefix() => FairyBagOfHolding.CraftScope++;

        // As a finalizer, so an exception thrown mid-call (rare, but it would strand
        // the counter high and permanently wedge the bag) can never leak the scope.
        private static Exception Finalizer(Exception __exception)
        {
            // The decrement stops at zero, so an unmatched exit cannot drive the counter negative.
            if (FairyBagOfHolding.CraftScope > 0) FairyBagOfHolding.CraftScope--;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.CountItems))]
    public static class BagOfHolding_CountItems_Patch
    {
        private static void Postfix(Inventory __instance, string name, int quality, bool matchWorldLevel, ref int __result)
        {
            // Adds the bag's stock using the same quality and world-level filters. For example, 3
            // in the inventory and 7 in the bag report 10.
            if (!FairyBagOfHolding.BagCounts(__instance, name)) return;
            var bag = FairyBagOfHolding.Bag;
            if (bag != null)
                __result += FairyBagOfHolding.RawCount(bag, name, quality, matchWorldLevel);
        }
    }

    // Same for HaveItem: the bag's stock counts too.
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.HaveItem), new[] { typeof(string), typeof(bool) })]
    public static class BagOfHolding_HaveItem_Patch
    {
        private static void Postfix(Inventory __instance, string name, bool matchWorldLevel, ref bool __result)
        {
            // Only looks in the bag when the inventory alone returned false.
            if (__result || !FairyBagOfHolding.BagCounts(__instance, name)) return;
            var bag = FairyBagOfHolding.Bag;
            if (bag != null && FairyBagOfHolding.RawCount(bag, name, -1, matchWorldLevel) > 0)
                __result = true;
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem), new[] { typeof(string), typeof(int), typeof(int), typeof(bool) })]
    public static class BagOfHolding_RemoveItem_Patch
    {
        // Draws from the inventory first and from the bag only for the shortfall, then lowers
        // amount so the game removes just the rest. For example, need 10 with 4 in the inventory
        // and 20 in the bag: take is 6, amount becomes 4, and the game removes the inventory's 4.
        private static void Prefix(Inventory __instance, string name, ref int amount, int itemQuality, bool worldLevelBased)
        {
            if (!FairyBagOfHolding.BagCounts(__instance, name)) return;
            var bag = FairyBagOfHolding.Bag;
            if (bag == null) return;
            int inInv = FairyBagOfHolding.RawCount(__instance, name, itemQuality, worldLevelBased);
            if (inInv >= amount) return;  // inventory has enough on its own
            int fromBag = amount - inInv;
            int inBag = FairyBagOfHolding.RawCount(bag, name, itemQuality, worldLevelBased);
            int take = Mathf.Min(fromBag, inBag);
            if (take > 0)
            {
                bag.RemoveItem(name, take, itemQuality, worldLevelBased);
                amount -= take;
            }
            // any remainder is for the inventory's count
        }
    }

    // Recipes that need only one ingredient: pull whatever the inventory still lacks
    // of the first ingredient the bag can cover into the inventory before crafting.
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
    public static class BagOfHolding_DoCrafting_Patch
    {
        private static void Prefix(InventoryGui __instance, Player player)
        {
            var recipe = __instance.m_craftRecipe;
            if (recipe == null || !recipe.m_requireOnlyOneIngredient || player != Player.m_localPlayer)
                return;
            var bag = FairyBagOfHolding.Bag;
            if (bag == null) return;
            // A new craft is quality 1; an upgrade targets the item's current quality plus one.
            int quality = __instance.m_craftUpgradeItem == null ? 1 : __instance.m_craftUpgradeItem.m_quality + 1;
            int times = __instance.m_multiCrafting ? __instance.m_multiCraftAmount : 1;
            foreach (var req in recipe.m_resources)
            {
                if (req.m_resItem == null) continue;
                string item = req.m_resItem.m_itemData.m_shared.m_name;
                int need = req.GetAmount(quality) * times;
                if (need <= 0) continue;
                int have = FairyBagOfHolding.RawCount(player.GetInventory(), item);
                // If the inventory already covers an ingredient, nothing is pulled, since one
                // ingredient is enough for this recipe.
                if (have >= need) return;
                // Skips ingredients the bag cannot cover and pulls only the shortfall of the first
                // one it can. For example, need 4 with 1 held and 5 in the bag pulls 3.
                if (FairyBagOfHolding.RawCount(bag, item) < need - have) continue;
                FairyBagOfHolding.PullToInventory(item, need - have);
                return;
            }
        }
    }
    /// <summary>
    /// Manages one bonded beast per Beast Warden. Its ZDOID is stored on the player's ZDO, and a
    /// rebond cooldown after its death is kept in the player's custom data.
    /// </summary>
    public static class FefBeastWarden
    {
        public const string SubclassId = "BeastWarden";
        /// <summary>
        /// The stored value is the companion's ZDOID written as "userID:id", or empty when there is
        /// none.
        /// </summary>
        static readonly int CompanionKey = "fef_bw_companion".GetStableHashCode();

        /// <summary>
        /// Holds the FefSummons.Now() time at which a new bond becomes allowed, written with the
        /// invariant culture.
        /// </summary>
        const string RebondKey = "fef_bw_rebond";
        public const float RebondSeconds = 600f;

        public static bool Is(Player p) => Subclass.Is(p, SubclassId);

        // Tiny, Small and Medium beasts, plus Large ones once the allowed CR reaches 1.
        public static System.Collections.Generic.List<FefSummons.SummonOption> Options(Player p = null)
        {
            // Without a player, the CR cap is 0.25.
            float cr = p != null ? FefPetScaling.WardenCr(FefPhbGates.Lvl(p, "Ranger")) : 0.25f;
            return FefSummons.Beasts(cr)
                .Where(o => o.Size == "Tiny" || o.Size == "Small" || o.Size == "Medium" ||
                            (cr >= 1f && o.Size == "Large")).ToList();
        }

        /// <summary>
        /// Summons tagged "companion" that came from True Polymorph do not count as the bonded
        /// beast.
        /// </summary>
        public static Character Companion(Player p) =>
            FefSummons.Mine(p, "companion").FirstOrDefault(c => FefSummons.SpellOf(c) != FairyAbility.TruePolymorph);

        // Its full hit points with a tenth more per Ranger level, scaled further by summon feedback.
        public static float HealthMult(Player p) => (1f + 0.1f * FefPhbGates.Lvl(p, "Ranger")) * FefFeedback2.SummonMult(p);

        // Damage: proficiency, the long game (level 11+) and the
        // subclass ladder; summon feedback applies on top of all of it.
        public static float Power(Player p)
        {
            // For example, a proficiency bonus of 3 gives 1.15, and a Ranger of level 11 or higher
            // turns that into 1.725 before the ladder and feedback factors apply.
            float power = 1f + 0.05f * FifthEd.ProficiencyBonus(p);
            if (FefPhbGates.Lvl(p, "Ranger") >= 11) power *= 1.5f;
            power *= FefSubclassLadder.CompanionPower(p);
            return power * FefFeedback2.SummonMult(p);
        }

        /// <summary>
        /// Returns 0 when the key is missing or unparseable, which means there is no cooldown.
        /// </summary>
        static double RebondAt(Player p) =>
            p?.m_customData != null && p.m_customData.TryGetValue(RebondKey, out var v) &&
            double.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double d) ? d : 0.0;

        /// <summary>
        /// Starts a 600-second cooldown from now and forgets the stored companion id.
        /// </summary>
        public static void MarkDied(Player p)
        {
            if (p?.m_customData == null) return;
            p.m_customData[RebondKey] = (FefSummons.Now() + RebondSeconds)
                .ToString(System.Globalization.CultureInfo.InvariantCulture);
            SetCompanionId(p, ZDOID.None);
        }

        public static void ClearRebond(Player p) => p?.m_customData?.Remove(RebondKey);

        public static ZDOID CompanionId(Player p)
        {
            var zdo = p != null && p.m_nview != null && p.m_nview.IsValid() ? p.m_nview.GetZDO() : null;
            // Anything other than two parseable parts gives ZDOID.None. For example, "123:45"
            // gives ZDOID(123, 45).
            var parts = (zdo != null ? zdo.GetString(CompanionKey, "") : "").Split(':');
            return parts.Length == 2 && long.TryParse(parts[0], out long u) && uint.TryParse(parts[1], out uint i)
                ? new ZDOID(u, i) : ZDOID.None;
        }

        static void SetCompanionId(Player p, ZDOID id)
        {
            // Only the owner of the player's network view writes; on any other peer the call does
            // nothing.
            var zdo = p != null && p.m_nview != null && p.m_nview.IsValid() && p.m_nview.IsOwner() ? p.m_nview.GetZDO() : null;
            zdo?.Set(CompanionKey, id == ZDOID.None ? "" : id.UserID + ":" + id.ID);
        }

        public static void OnKey(Player p)
        {
            if (p == null || !Is(p)) return;
            var comp = Companion(p);
            // A companion that is found opens its command menu instead of a new bond.
            if (comp != null) { OpenCommands(p, comp); return; }
            double left = RebondAt(p) - FefSummons.Now();
            // Divides the remaining seconds by 75 and rounds up, so a fresh 600-second cooldown
            // reads 8.
            if (left > 0) { p.Message(MessageHud.MessageType.Center, FefLoc.L($"You're still mourning your companion. You can bond with a new beast in {Mathf.CeilToInt((float)left / 75f)} in-game hour(s).")); return; }
            // An id is still stored but Companion found no beast, so the note warns that bonding
            // replaces it.
            string oldNote = CompanionId(p) != ZDOID.None ? " Your old companion is far away - bonding with a new beast sends it home." : "";
            FefPicker.Open("Beast Warden - choose a companion",
                $"A beast of CR 1/4 or lower, Medium or smaller, joins you for good. It follows you, fights at your side and grows stronger with you.{oldNote}",
                Options(p).Select(o => new FefPicker.Option { Label = o.Name, Caption = $"CR {o.Cr}, {o.Size.ToLowerInvariant()}", Icon = FefSummons.IconFor(o),
                    OnPick = () => Bond(p, o.Prefab) }).ToList());
        }

        public static Character Bond(Player p, string prefab)
        {
            var summoned = FefSummons.Spawn(p, prefab, 1, "companion", null, 0f, Power(p)).FirstOrDefault();
            // If the spawn returned nothing, no id is stored and the cooldown stays as it was.
            if (summoned == null) { p.Message(MessageHud.MessageType.Center, FefLoc.L("No beast answers you.")); return null; }
            // On top of the standard summon multipliers: the warden's own health multiplier.
            float hp = summoned.GetMaxHealth() * HealthMult(p);
            summoned.SetMaxHealth(hp); summoned.SetHealth(hp);
            // Recording the id, clearing the cooldown and hooking death all follow a successful
            // spawn, so Tick keeps this beast and removes other companions.
            SetCompanionId(p, summoned.m_nview.GetZDO().m_uid);
            ClearRebond(p);
            HookDeath(summoned);
            p.Message(MessageHud.MessageType.Center, FefLoc.L($"A {Localization.instance.Localize(summoned.m_name)} becomes your companion!"));
            FairyJournal.Log(p, "Bonded with an animal companion");
            return summoned;
        }

        static void OpenCommands(Player p, Character c)
        {
            // The stay flag is read from the companion's ZDO, and the first option flips it.
            bool stay = c.m_nview.GetZDO().GetBool(FefSummons.StayKey, false);
            string name = Localization.instance.Localize(c.m_name);
            FefPicker.Open($"Your companion: {name}",
                $"Health {Mathf.CeilToInt(c.GetHealth())} / {Mathf.CeilToInt(c.GetMaxHealth())}. Its hits deal +{Mathf.RoundToInt((Power(p) - 1f) * 100f)}% damage.",
                new System.Collections.Generic.List<FefPicker.Option>
                {
                    new FefPicker.Option { Label = stay ? "Follow me" : "Stay here", Caption = stay ? "(staying)" : "(following)",
                        OnPick = () => { FefSummons.SetStay(c, !stay); p.Message(MessageHud.MessageType.Center, FefLoc.L(stay ? $"{name} follows you." : $"{name} stays here.")); } },
                    new FefPicker.Option { Label = "Release", Caption = "set it free",
                        OnPick = () => { FefSummons.Remove(c); SetCompanionId(p, ZDOID.None); p.Message(MessageHud.MessageType.Center, FefLoc.L($"{name} returns to the wild.")); } },
                });
        }

        /// <summary>
        /// Remembers the characters already hooked so m_onDeath is subscribed only once each.
        /// Destroyed entries compare equal to null and are purged first.
        /// </summary>
        static readonly System.Collections.Generic.HashSet<Character> s_hooked = new System.Collections.Generic.HashSet<Character>();
        static void HookDeath(Character c)
        {
            s_hooked.RemoveWhere(x => x == null);
            if (!s_hooked.Add(c)) return;
            c.m_onDeath += () =>
            {
                var p = Player.m_localPlayer;
                // Only starts the cooldown when the dead beast belongs to the local player.
                if (p == null || FefSummons.OwnerOf(c) != p.GetPlayerID()) return;
                MarkDied(p);
                p.Message(MessageHud.MessageType.Center, FefLoc.L("Your companion has fallen..."));
            };
        }

        /// <summary>
        /// Throttles Tick to one pass every 3 seconds.
        /// </summary>
        static float s_next;

        // Every few seconds: send away any companion that is not the warden's bonded one,
        // and keep the bonded one's power and health in step with the warden.
        public static void Tick(Player p)
        {
            if (p == null || Time.time < s_next) return;
            s_next = Time.time + 3f;
            foreach (var c in FefSummons.Mine(p, "companion"))
            {
                if (FefSummons.SpellOf(c) == FairyAbility.TruePolymorph) continue;
                // Removes every companion once the player is no longer a warden. It also removes
                // any that are not the stored one; with no id stored, all of them are kept.
                if (!Is(p) || (CompanionId(p) != ZDOID.None && c.m_nview.GetZDO().m_uid != CompanionId(p)))
                {
                    FefSummons.Remove(c, true);
                    continue;
                }
                HookDeath(c);
                // Only the owner writes power and health; other peers just hook death.
                if (!c.m_nview.IsOwner()) continue;
                var zdo = c.m_nview.GetZDO();
                float power = Power(p);
                // Writes only on a real change, so an unchanged value is not rewritten every 3
                // seconds.
                if (Mathf.Abs(zdo.GetFloat(FefSummons.PowerKey, 1f) - power) > 0.001f)
                    zdo.Set(FefSummons.PowerKey, power);
                var prefab = ZNetScene.instance?.GetPrefab(Utils.GetPrefabName(c.gameObject))?.GetComponent<Character>();
                if (prefab == null) continue;
                // Starts from the prefab's base health rather than the current maximum, so
                // repeated ticks do not compound the multiplier.
                float hp = prefab.m_health * HealthMult(p);
                if (Mathf.Abs(c.GetMaxHealth() - hp) > 1f)
                {
                    // Keeps the same health fraction. For example, 50/100 with a new maximum of
                    // 120 becomes 60; Max(1, ...) avoids dividing by zero.
                    float frac = c.GetHealth() / Mathf.Max(1f, c.GetMaxHealth());
                    c.SetMaxHealth(hp);
                    c.SetHealth(hp * frac);
                }
            }
        }
    }

    [HarmonyPatch(typeof(Player), "Update")]
    public static class FefBeastWarden_Tick_Patch
    {
        /// <summary>
        /// Runs every frame for the local player; Tick throttles itself.
        /// </summary>
        private static void Postfix(Player __instance)
        {
            if (__instance == Player.m_localPlayer)
                FefBeastWarden.Tick(__instance);
        }
    }

    // A summon's stored power scales the damage of its hits.
    [HarmonyPatch(typeof(Character), "Damage")]
    public static class FefSummons_Power_Patch
    {
        /// <summary>
        /// Any non-player attacker with a nonzero owner key counts as a summon.
        /// </summary>
        private static void Prefix(HitData hit)
        {
            var attacker = hit?.GetAttacker();
            if (attacker == null || attacker.IsPlayer() || attacker.m_nview == null || !attacker.m_nview.IsValid()) return;
            var zdo = attacker.m_nview.GetZDO();
            if (zdo.GetLong(FefSummons.OwnerKey, 0L) == 0L) return;
            float power = zdo.GetFloat(FefSummons.PowerKey, 1f);
            // Only a power above 1 scales the hit, so a stored value of 1 or less leaves the
            // damage as it is.
            if (power > 1.001f)
                hit.m_damage.Modify(power);
        }
    }
}
