/*
 * Registers a set of magic items and runs them at play time. Init indexes the item and enchantment
 * definitions and builds a status effect for each item that has stats or is a potion. It then
 * waits for vanilla prefabs, and at that point Register clones a base prefab for each item,
 * reshapes and tints it, and adds English text. During play, Active gathers a player's worn items
 * and potion effects, and ScoreOverride, SaveBonus and IsImmune read that list. TryUse handles
 * throwables, charged items and runes, and a rune stores its enchantment id in the item's custom
 * data, where EnchOf reads it back. RollLoot and BestiaryLoot pick random loot by tier.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    public static class FefSrdItems
    {
        /// <summary>
        /// Custom-data key that holds an item's enchantment id, which is looked up in Enchants.
        /// </summary>
        public const string EnchKey = "fef_ench";
        /// <summary>
        /// Custom-data key that holds the remaining charges as a decimal string. When the key is
        /// absent, ChargesLeft reads the item as fully charged.
        /// </summary>
        public const string ChargesKey = "fef_charges";

        /// <summary>
        /// Keyed by prefab name, which is how Of recognises an item. A later definition with the
        /// same prefab overwrites an earlier one.
        /// </summary>
        private static readonly Dictionary<string, SrdItemDef> s_byPrefab = new Dictionary<string, SrdItemDef>();
        /// <summary>
        /// Keyed by the stable hash of each built status effect's name, so OfSE can map an effect
        /// on a player back to its item.
        /// </summary>
        private static readonly Dictionary<int, SrdItemDef> s_bySE = new Dictionary<int, SrdItemDef>();
        /// <summary>
        /// Filled in Init and read by Shape to attach the item's effect. Init must therefore run
        /// before Register.
        /// </summary>
        private static readonly Dictionary<string, StatusEffect> s_seByName = new Dictionary<string, StatusEffect>();
        /// <summary>
        /// Keyed by enchantment Id with an exact, case-sensitive match. Runes, EnchOf and custom
        /// data all use these ids.
        /// </summary>
        public static readonly Dictionary<string, SrdEnch> Enchants = new Dictionary<string, SrdEnch>();
        /// <summary>
        /// Holds each item id that failed in Register, with its reason. It is written into the
        /// final log line.
        /// </summary>
        public static readonly List<string> Failed = new List<string>();
        public static int RegisteredCount;
        /// <summary>
        /// Maps localization tokens to English text. It is filled during Register and handed to the
        /// localization manager at the end of that method.
        /// </summary>
        private static readonly Dictionary<string, string> Loc = new Dictionary<string, string>();

        public static void Init()
        {
            foreach (SrdEnch e in FefSrdItemsData.Enchantments) Enchants[e.Id] = e;
            FefRelics.Register();
            foreach (SrdItemDef d in FefSrdItemsData.Items) s_byPrefab[d.Prefab] = d;
            foreach (SrdItemDef d in FefSrdItemsData.Items)
            {
                // Items that have no Stats and are not potions get no status effect. Shape then
                // finds none and leaves the consume or equip effect null.
                if (d.Stats == null && d.Kind != SrdKind.Potion) continue;
                FefItemSE se = ScriptableObject.CreateInstance<FefItemSE>();
                se.name = d.SEName;
                se.m_name = d.Name;
                se.m_tooltip = d.Desc;
                se.m_ttl = d.Ttl;
                // An empty Category falls back to the effect's own name.
                se.m_category = string.IsNullOrEmpty(d.Category) ? d.SEName : d.Category;
                se.DefId = d.Id;
                se.m_icon = FairyEmbeddedIcons.GetSprite("icon_spell_magearmor");
                // The Stats callback fills in the effect's modifiers. A potion without Stats keeps
                // only its name, tooltip, duration and icon.
                d.Stats?.Invoke(se);
                // OfSE looks up se.NameHash(), so this key has to be the same stable hash of the
                // same name.
                s_bySE[se.name.GetStableHashCode()] = d;
                s_seByName[se.name] = se;
                Jotunn.Managers.ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(se, false));
            }

            // Item creation waits for this event because Register looks up base prefabs by name,
            // and they must exist first.
            Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable += Register;
            Jotunn.Managers.CommandManager.Instance.AddConsoleCommand(new FefItemCommand());
        }

        /// <summary>
        /// Returns null for a null name or an unknown prefab.
        /// </summary>
        public static SrdItemDef ByPrefab(string n) => n != null && s_byPrefab.TryGetValue(n, out SrdItemDef d) ? d : null;

        /// <summary>
        /// Items without a drop prefab are never recognised as one of these items.
        /// </summary>
        public static SrdItemDef Of(ItemDrop.ItemData it) =>
            it?.m_dropPrefab != null ? ByPrefab(it.m_dropPrefab.name) : null;

        /// <summary>
        /// A linear scan with a case-insensitive match, unlike the exact prefab lookup. The first
        /// matching definition wins.
        /// </summary>
        public static SrdItemDef ById(string id) =>
            System.Linq.Enumerable.FirstOrDefault(FefSrdItemsData.Items, d => d.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

        public static SrdItemDef OfSE(StatusEffect se) =>
            se != null && s_bySE.TryGetValue(se.NameHash(), out SrdItemDef d) ? d : null;

        // ---- registering the items --------------------------------------------

        private static void Register()
        {
            // Unsubscribes first, so that any later raise of the event cannot register the items a
            // second time.
            Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable -= Register;
            foreach (SrdItemDef d in FefSrdItemsData.Items)
            {
                Loc[d.Token] = d.Name;
                // The description token also shows the rarity in a coloured tag after the text.
                Loc[d.Token + "_desc"] = d.Desc + " <color=#9ab8ff>(" + d.Rarity + ")</color>";
                try
                {
                    // An item with no colour entry leaves main as the default colour, whose alpha
                    // is zero. That skips tinting and the colour-based choice of potion base.
                    FefSrdItemColors.Main.TryGetValue(d.Id, out Color main);
                    // Potions try the mead picked from their liquid colour first, then their own
                    // listed bases. Other kinds use only d.Bases.
                    IEnumerable<string> bases = d.Kind == SrdKind.Potion
                        ? PotionBasesFor(main).Concat(d.Bases)
                        : d.Bases;
                    // The first base whose prefab exists is used. If none exists, the item is
                    // recorded as failed and skipped.
                    string baseName = bases.FirstOrDefault(
                        b => Jotunn.Managers.PrefabManager.Instance.GetPrefab(b) != null);
                    if (baseName == null) { Failed.Add(d.Id + " (no base)"); continue; }
                    // Name and description are "$" tokens, which resolve to the Loc entries
                    // written above.
                    var cfg = new Jotunn.Configs.ItemConfig { Name = "$" + d.Token, Description = "$" + d.Token + "_desc" };
                    Sprite sprite = FairyEmbeddedIcons.GetSprite("icon_item_srd_" + d.Id.ToLowerInvariant());
                    if (sprite != null) cfg.Icons = new[] { sprite };
                    else Jotunn.Logger.LogWarning("SRD items: no icon for " + d.Id);
                    // The recipe text has the form "Item:amount,Item:amount". An empty recipe
                    // yields no requirements, so the item gets no bench recipe.
                    var reqs = ParseReqs(d.Recipe);
                    if (reqs.Length > 0)
                    {
                        cfg.CraftingStation = d.Station; cfg.MinStationLevel = d.StationLevel;
                        cfg.Amount = 1; cfg.Requirements = reqs;
                    }
                    else cfg.Enabled = false;     // made by magic, not bench

                    // Clones the base prefab under the item's own prefab name. Shape then
                    // overwrites the cloned shared data.
                    var item = new Jotunn.Entities.CustomItem(d.Prefab, baseName, cfg);
                    Shape(item.ItemDrop.m_itemData.m_shared, d);
                    // A worn item built on BeltStrength counts as a ring. It gets a more saturated
                    // colour at full tint strength, where other items use 0.75.
                    bool ring = d.Kind == SrdKind.Worn && d.Bases.Contains("BeltStrength");
                    // Runes, charged items and worn items also get an emission glow.
                    if (main.a > 0f)
                        TintModel(item.ItemPrefab, ring ? Vivid(main) : main, d.Kind == SrdKind.Rune || d.Kind == SrdKind.Charged || d.Kind == SrdKind.Worn, ring ? 1f : 0.75f);
                    FefSrdItemModels.Apply(item.ItemPrefab, d.Id);
                    if (d.Kind == SrdKind.Potion && FefPotionModels.IsPotion(d.Id))
                        FefPotionModels.ApplyPotion(item, d.Id, main.a > 0f ? main : new Color(0.6f, 0.2f, 0.2f));
                    FefGear.Apply(item, d.Prefab);
                    Jotunn.Managers.ItemManager.Instance.AddItem(item);
                    RegisteredCount++;
                }
                catch (Exception e)
                {
                    // Each item is wrapped on its own, so one bad definition or base, including a
                    // bad recipe amount, only fails that item and the loop goes on.
                    Failed.Add(d.Id + " (" + e.GetType().Name + ": " + e.Message + ")");
                    Jotunn.Logger.LogWarning("SRD items: couldn't register " + d.Id + ": " + e);
                }
            }
            foreach (SrdEnch e in FefSrdItemsData.Enchantments)
                Loc["fef_ench_" + e.Id.ToLowerInvariant()] = e.Name;
            FefGear.Localize(Loc);
            FefLoc.AddEnglish(Jotunn.Managers.LocalizationManager.Instance.GetLocalization(), Loc);
            // Bestiary drops are added only after the item manager reports the items registered.
            Jotunn.Managers.ItemManager.OnItemsRegistered += OnItemsRegistered;
            // Example log: "registered 40 of 42; failed: X (no base), Y (FormatException: ...)".
            Jotunn.Logger.LogInfo("SRD items: registered " + RegisteredCount + " of " + FefSrdItemsData.Items.Count
                + (Failed.Count > 0 ? "; failed: " + string.Join(", ", Failed) : "") + ".");
        }

        private static void OnItemsRegistered()
        {
            // A failure here is only logged. It does not undo the items registered above.
            try { FefBestiary.AddModItemDrops(); }
            catch (Exception e) { Jotunn.Logger.LogWarning("Bestiary part drops: " + e); }
        }

        // The potion's liquid color picks the mead it is built on.
        private static IEnumerable<string> PotionBasesFor(Color c)
        {
            // A colour with zero alpha means no colour entry, so the potion relies only on its
            // listed bases.
            if (c.a <= 0f) return Array.Empty<string>();
            // Hue comes back in the range 0 to 1 and is turned into degrees. Red (1,0,0) gives 0°
            // and MeadHealthMinor. (0.2,0.2,0.8) has saturation 0.75 and 240°, which gives
            // MeadFrostResist.
            Color.RGBToHSV(c, out float h, out float s, out _);
            // Greyish colours below 0.25 saturation, such as (0.5,0.5,0.5), skip the hue test and
            // use the eitr or tasty mead.
            if (s < 0.25f) return new[] { "MeadEitrMinor", "MeadTasty" };
            float deg = h * 360f;
            if (deg < 20f || deg >= 330f) return new[] { "MeadHealthMinor" };
            if (deg < 70f) return new[] { "MeadStaminaMinor" };
            if (deg < 160f) return new[] { "MeadPoisonResist" };
            if (deg < 260f) return new[] { "MeadFrostResist" };
            return new[] { "MeadEitrMinor" };
        }

        private static Color Vivid(Color c)
        {
            Color.RGBToHSV(c, out float h, out float s, out float v);
            // Keeps the hue but raises saturation to at least 0.65 and brightness to at least 0.8.
            // For example, (0.4,0.2,0.2) has s 0.5 and v 0.4 and becomes about (0.8,0.28,0.28).
            return Color.HSVToRGB(h, Mathf.Max(s, 0.65f), Mathf.Max(v, 0.8f));
        }

        private static void TintModel(GameObject prefab, Color main, bool glow, float strength = 0.75f)
        {
            if (prefab == null) return;
            // Brightens main by 1.5 (capped at 1), then blends from white by strength. For main
            // (0.4,0.2,0.2) at 0.75 this gives (0.7,0.475,0.475), which then multiplies the
            // material's existing colour.
            Color color = Color.Lerp(Color.white, new Color(
                Mathf.Min(1f, main.r * 1.5f), Mathf.Min(1f, main.g * 1.5f), Mathf.Min(1f, main.b * 1.5f)), strength);
            // Each shared material is copied once, and every renderer that used it gets the same
            // copy. The original material stays untouched for other prefabs that share it.
            var done = new Dictionary<Material, Material>();
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                // Particle, trail and line renderers are effects, so they are left untinted.
                if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) continue;
                Material[] mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null) continue;
                    if (!done.TryGetValue(mats[i], out Material m))
                    {
                        m = new Material(mats[i]) { name = mats[i].name + "_srd" };
                        if (m.HasProperty("_Color"))
                        {
                            Color col = m.GetColor("_Color");
                            // Multiplies the existing colour rather than replacing it, and keeps
                            // the original alpha.
                            m.SetColor("_Color", new Color(col.r * color.r, col.g * color.g, col.b * color.b, col.a));
                        }
                        if (glow && m.HasProperty("_EmissionColor"))
                        {
                            m.EnableKeyword("_EMISSION");
                            // The emission is a dimmed copy of the raw colour, without the white
                            // blend.
                            m.SetColor("_EmissionColor", main * 0.35f);
                        }
                        done[mats[i]] = m;
                    }
                    mats[i] = m;
                }
                // Assigns the edited array back, because changing the array returned by
                // sharedMaterials does not update the renderer.
                r.sharedMaterials = mats;
            }
        }

        private static Jotunn.Configs.RequirementConfig[] ParseReqs(string spec)
        {
            if (string.IsNullOrEmpty(spec)) return Array.Empty<Jotunn.Configs.RequirementConfig>();
            // For example, "Wood:5, Resin:2" gives Wood ×5 and Resin ×2, recoverable, with no
            // per-level cost. Entries without exactly one colon are silently dropped, and a
            // non-numeric amount throws into Register's catch.
            return spec.Split(',').Select(s => s.Split(':')).Where(p => p.Length == 2)
                .Select(p => new Jotunn.Configs.RequirementConfig(p[0].Trim(), int.Parse(p[1]), 0, true)).ToArray();
        }

        // Turn the handed-down weapon clone into the item we want:
        private static void Shape(ItemDrop.ItemData.SharedData sh, SrdItemDef d)
        {
            // The effect is null for items that got none in Init.
            s_seByName.TryGetValue(d.SEName, out StatusEffect se);
            // Every kind loses any set bonus and trade value and is made teleportable, whatever
            // its base had.
            sh.m_setStatusEffect = null; sh.m_setName = ""; sh.m_value = 0;
            sh.m_teleportable = true; sh.m_questItem = false;
            switch (d.Kind)
            {
                case SrdKind.Potion:
                    sh.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
                    sh.m_food = 0f; sh.m_foodStamina = 0f; sh.m_foodEitr = 0f;
                    sh.m_consumeStatusEffect = se; sh.m_maxStackSize = 10; sh.m_weight = 0.5f;
                    break;
                case SrdKind.Food:
                    sh.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
                    sh.m_food = d.Food; sh.m_foodStamina = d.FoodStamina; sh.m_foodEitr = d.FoodEitr;
                    sh.m_foodBurnTime = d.FoodBurn; sh.m_foodRegen = d.FoodRegen;
                    sh.m_consumeStatusEffect = se; sh.m_maxStackSize = 20; sh.m_weight = 0.5f;
                    break;
                case SrdKind.Worn:
                    sh.m_equipStatusEffect = se; sh.m_maxQuality = 1;
                    // Worn items keep the base item type. A helmet keeps at most 4 armour and
                    // every other slot keeps none, so the bonus comes from the equip effect.
                    sh.m_armor = sh.m_itemType == ItemDrop.ItemData.ItemType.Helmet ? Mathf.Min(sh.m_armor, 4f) : 0f;
                    sh.m_armorPerLevel = 0f; sh.m_movementModifier = 0f; sh.m_fullAdrenalineSE = null;
                    break;
                case SrdKind.Material:
                    sh.m_itemType = ItemDrop.ItemData.ItemType.Material;
                    sh.m_maxStackSize = 50; sh.m_weight = 0.3f; sh.m_value = 0;
                    sh.m_consumeStatusEffect = null; sh.m_food = 0; sh.m_foodStamina = 0; sh.m_foodEitr = 0;
                    break;
                case SrdKind.Throwable:
                case SrdKind.Charged:
                case SrdKind.Rune:
                    sh.m_itemType = ItemDrop.ItemData.ItemType.Misc;
                    // Charged items stack to 1, so each one keeps its own charge count in custom
                    // data.
                    sh.m_maxStackSize = d.Kind == SrdKind.Charged ? 1 : 20;
                    sh.m_weight = d.Kind == SrdKind.Charged ? 1f : 0.3f;
                    break;
                // Any other kind keeps its base stats apart from the reset above.
                default:
                    break;
            }
        }

        // ---- what's actually being carried ------------------------------------

        private static int s_cacheFrame = -1, s_cacheEq = -1, s_cacheSe = -1;
        private static readonly List<SrdItemDef> s_active = new List<SrdItemDef>();

        /// <summary>
        /// Forces the next Active call for the local player to rebuild the list.
        /// </summary>
        public static void Invalidate() => s_cacheFrame = -1;

        /// <summary>
        /// The list contains equipped Worn items and active potion effects. For the local player it
        /// returns the shared s_active, so callers must not keep or change it.
        /// </summary>
        public static List<SrdItemDef> Active(Player p)
        {
            if (p == null) return new List<SrdItemDef>();
            Inventory inv = p.GetInventory();
            int eq = 0;
            if (inv != null) foreach (ItemDrop.ItemData it in inv.GetAllItems()) if (it.m_equipped) eq++;
            int se = p.GetSEMan() != null ? p.GetSEMan().GetStatusEffects().Count : 0;
            // Reuses the list only within the same frame and only when both counts are unchanged.
            if (p == Player.m_localPlayer && s_cacheFrame == Time.frameCount && s_cacheEq == eq && s_cacheSe == se) return s_active;

            // Other players get a fresh list on every call and are never cached.
            List<SrdItemDef> act = p == Player.m_localPlayer ? s_active : new List<SrdItemDef>();
            act.Clear();
            inv = p.GetInventory();
            if (inv != null) foreach (ItemDrop.ItemData it in inv.GetAllItems())
                if (it.m_equipped) { SrdItemDef d = Of(it); if (d != null && d.Kind == SrdKind.Worn) act.Add(d); }
            SEMan sm = p.GetSEMan();
            if (sm != null) foreach (StatusEffect e in sm.GetStatusEffects())
            { SrdItemDef d = OfSE(e); if (d != null && d.Kind == SrdKind.Potion) act.Add(d); }
            if (p == Player.m_localPlayer) { s_cacheFrame = Time.frameCount; s_cacheEq = eq; s_cacheSe = se; }
            return act;
        }

        public static int ScoreOverride(Player p, Abil a, int score)
        {
            // First raises the score to the highest fixed value among active items, and never
            // lowers it.
            foreach (SrdItemDef d in Active(p)) if (d.SetsScore.TryGetValue(a, out int s) && s > score) score = s;
            // Then adds bonuses, capped at 20. For example, base 12 with a "sets 19" item and a
            // "+2" item becomes 19, then min(20, 21) = 20.
            foreach (SrdItemDef d in Active(p)) if (d.AddsScore.TryGetValue(a, out int s) && score < 20) score = Mathf.Min(20, score + s);
            return score;
        }

        public static int SaveBonus(Player p) => Active(p).Sum(d => d.SaveBonus);

        public static bool IsImmune(Player p, int seHash)
        {
            foreach (SrdItemDef d in Active(p)) foreach (string im in d.Immune)
                if (ImmuneHash(im) == seHash) return true;
            return false;
        }

        /// <summary>
        /// Known names map to vanilla or fairy effect hashes. Any other name is hashed by
        /// FefMonsterSE.Hash.
        /// </summary>
        public static int ImmuneHash(string n) => n switch
        {
            "Poison" => SEMan.s_statusEffectPoison,
            "Burning" => SEMan.s_statusEffectBurning,
            "Frost" => SEMan.s_statusEffectFrost,
            "Cold" => SEMan.s_statusEffectCold,
            "Freezing" => SEMan.s_statusEffectFreezing,
            "Restrained" => FairyStatusEffects.Restrained,
            "Prone" => FairyStatusEffects.Prone,
            "FairyFrightened" => FairyStatusEffects.Frightened,
            _ => FefMonsterSE.Hash(n),
        };

        // ---- using them ---------------------------------------------------------

        public static bool TryUse(Player p, ItemDrop.ItemData item)
        {
            // Returns true for throwables, charged items and runes even when nothing happened. It
            // returns false for unknown items and every other kind.
            SrdItemDef d = Of(item);
            if (d == null || p == null) return false;
            switch (d.Kind)
            {
                case SrdKind.Throwable:
                    // Throw always returns true, so each throw uses up one item from the stack.
                    if (Throw(p, d)) p.GetInventory().RemoveItem(item, 1);
                    return true;
                case SrdKind.Charged:
                    UseCharged(p, item, d);
                    return true;
                case SrdKind.Rune:
                    // The rune is used up only when ApplyRune actually enchanted something.
                    if (ApplyRune(p, d.Ench)) p.GetInventory().RemoveItem(item, 1);
                    return true;
            }
            return false;
        }

        public static int ChargesLeft(ItemDrop.ItemData item, SrdItemDef d) =>
            item.m_customData.TryGetValue(ChargesKey, out string v) && int.TryParse(v, out int c) ? c : d.Charges;

        private static void UseCharged(Player p, ItemDrop.ItemData item, SrdItemDef d)
        {
            int left = ChargesLeft(item, d);
            if (left <= 0)
            {
                p.Message(MessageHud.MessageType.Center, FefLoc.L(d.Name + " is spent. It recharges after a long rest."));
                return;
            }
            bool used;
            // The TryUse callback can refuse a use. OnUse always counts as used. Otherwise the
            // item casts its spell, and crouching picks Spell2 when one is set.
            if (d.TryUse != null) used = d.TryUse(p, d);
            else if (d.OnUse != null) { d.OnUse(p, d); used = true; }
            else
            {
                var traits = p.GetComponent<FairyTraits>();
                FairyAbility sp = p.IsCrouching() && d.Spell2 != null ? d.Spell2.Value : d.Spell.Value;
                used = traits != null && traits.CastFromItem(sp);
            }

            // A refused use costs no charge.
            if (!used) return;
            FefFocus.Used(p, item);
            left--;
            // For example, with 3 charges the item stores "2", "1" and then "0". Items that are
            // used up when empty are removed instead. The rest stay at 0 until Recharge.
            if (left <= 0 && d.ConsumeWhenEmpty)
            {
                p.GetInventory().RemoveItem(item, 1);
                p.Message(MessageHud.MessageType.TopLeft, FefLoc.L(d.Name + " is used up."));
            }
            else
            {
                item.m_customData[ChargesKey] = left.ToString();
                p.Message(MessageHud.MessageType.TopLeft, FefLoc.L(d.Name + ": " + left + " charges left"));
            }
        }

        public static void Recharge(ItemDrop.ItemData it)
        {
            SrdItemDef d = Of(it);
            // Removing the key makes ChargesLeft fall back to full charges. Items that are used up
            // when empty are never refilled here.
            if (d != null && d.Kind == SrdKind.Charged && !d.ConsumeWhenEmpty) it.m_customData.Remove(ChargesKey);
        }

        public static bool Throw(Player p, SrdItemDef d)
        {
            // Aims 6 m along the look direction, or at the first solid or creature hit within 8 m.
            Vector3 at = p.GetEyePoint() + p.GetLookDir() * 6f;
            if (Physics.Raycast(p.GetEyePoint(), p.GetLookDir(), out RaycastHit ray, 8f,
                LayerMask.GetMask("terrain", "Default", "static_solid", "piece", "character", "character_net")))
                at = ray.point;

            var hit = new List<Character>();
            Character.GetCharactersInRange(at, d.ThrowRadius, hit);
            int struck = 0;
            foreach (Character c in hit)
            {
                // Only living, non-player enemies of the thrower are hit.
                if (c == p || c.IsDead() || c.IsPlayer() || !BaseAI.IsEnemy(p, c)) continue;
                // UndeadOnly items hit only the Undead and Demon factions.
                if (d.UndeadOnly && c.GetFaction() != Character.Faction.Undead && c.GetFaction() != Character.Faction.Demon) continue;
                var hd = new HitData { m_point = c.GetCenterPoint(), m_dir = (c.transform.position - p.transform.position).normalized };
                if (!string.IsNullOrEmpty(d.ThrowType) && d.ThrowType != "none")
                    FefBestiary.AddTypeDamage(hd, d.ThrowType, d.ThrowDamage * (1f + 0.25f * PrefabNames.Tier(p)));
                hd.SetAttacker(p);
                c.Damage(hd);
                // "restrain" and "prone" use fixed durations of 5 s and 3 s. Any other non-empty
                // effect name is passed on by name.
                if (d.ThrowEffect == "restrain")
                    FairyStatusEffects.Apply(c, FairyStatusEffects.Restrained, 5f);
                else if (d.ThrowEffect == "prone")
                    FairyStatusEffects.Apply(c, FairyStatusEffects.Prone, 3f);
                else if (!string.IsNullOrEmpty(d.ThrowEffect))
                    FefBestiary.SendEffect(c, d.ThrowEffect, 13, d.Name);
                struck++;
            }
            // The impact effect follows the damage type. Unknown types fall back to hit sparks.
            string fx = d.ThrowType == "fire" ? "vfx_FireballHit" : d.ThrowType == "frost" ? "fx_iceshard_hit"
                : d.ThrowType == "lightning" ? "fx_Lightning" : "vfx_HitSparks";
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(fx) : null;
            if (prefab != null) UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
            p.Message(MessageHud.MessageType.TopLeft, FefLoc.L(d.Name + (struck > 0 ? ": hit " + struck : ": nothing in reach")));
            return true;
        }

        // ---- weapon & armor enchantments -----------------------------------------
        // A weapon carries its enchantment on itself (custom data), so using a rune
        // while holding a weapon or wearing armor applies it.

        public static bool IsPlainPlus(SrdEnch e) =>
            e != null && (e.Id == "Weapon1" || e.Id == "Weapon2" || e.Id == "Weapon3"
                || e.Id == "Armor1" || e.Id == "Armor2" || e.Id == "Armor3" || e.Id == "Shield1" || e.Id == "Shield2" || e.Id == "Shield3");

        public static SrdEnch EnchOf(ItemDrop.ItemData it) =>
            it != null && it.m_customData != null && it.m_customData.TryGetValue(EnchKey, out string id) && Enchants.TryGetValue(id, out SrdEnch e) ? e : null;

        /// <summary>
        /// Maps equipment types to a rune target. Every other type returns null and cannot be
        /// enchanted.
        /// </summary>
        public static EnchTarget? TargetOf(ItemDrop.ItemData it)
        {
            if (it == null) return null;
            switch (it.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                case ItemDrop.ItemData.ItemType.Bow: return EnchTarget.Weapon;
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Helmet: return EnchTarget.Armor;
                case ItemDrop.ItemData.ItemType.Shield: return EnchTarget.Shield;
            }
            return null;
        }

        public static bool ApplyRune(Player p, string enchId)
        {
            // A null id is turned into an empty string because Dictionary lookup throws on a null
            // key.
            if (!Enchants.TryGetValue(enchId ?? "", out SrdEnch rune)) return false;
            ItemDrop.ItemData it;
            if (rune.Target == EnchTarget.Weapon) it = p.GetCurrentWeapon();
            else if (rune.Target == EnchTarget.Shield) it = p.m_leftItem;
            else it = p.m_chestItem ?? p.m_legItem ?? p.m_helmetItem;

            // Needs an item whose type matches the rune's target and that has a drop prefab.
            if (it == null || TargetOf(it) != rune.Target || it.m_dropPrefab == null)
            {
                p.Message(MessageHud.MessageType.Center, FefLoc.L("Equip a " + rune.Target.ToString().ToLowerInvariant() + " first."));
                return false;
            }

            SrdEnch cur = EnchOf(it);
            string itemName = Localization.instance.Localize(it.m_shared.m_name);
            // A non-plain enchantment can never be replaced by any rune.
            if (cur != null && !IsPlainPlus(cur))
            {
                p.Message(MessageHud.MessageType.Center, FefLoc.L(itemName + " is already magical (" + cur.Name + "). Runes can't change it."));
                return false;
            }
            // A plain value can be upgraded but not kept or lowered. For example, Weapon1 on a
            // Weapon2 item is refused. A non-plain rune may replace any plain value.
            if (cur != null && IsPlainPlus(cur) && IsPlainPlus(rune) && cur.Plus >= rune.Plus)
            {
                p.Message(MessageHud.MessageType.Center, FefLoc.L(itemName + " is already " + cur.Name + "."));
                return false;
            }

            // The enchantment lives only in this item's custom data, so it travels with the item.
            it.m_customData[EnchKey] = rune.Id;
            p.Message(MessageHud.MessageType.Center, FefLoc.L(itemName + " is now " + rune.Name + "!"));
            FairyJournal.Log(p, "Enchanted my " + itemName + ": " + rune.Name);
            return true;
        }

        // A slayer enchantment matches by prefab name, bestiary kind or "faction:<name>".
        public static bool SlayerMatches(SrdEnch e, Character target)
        {
            // An empty match list never matches.
            if (target == null || e.SlayerMatch.Length == 0) return false;
            string prefab = PrefabNames.Of(target.gameObject);
            FefMonsterDef mon = FefBestiary.Of(target);
            foreach (string m in e.SlayerMatch)
            {
                if (m.StartsWith("faction:"))
                {
                    // Compares the faction enum name with the text after "faction:" (8
                    // characters), case-sensitive.
                    if (target.GetFaction().ToString() == m.Substring(8)) return true;
                }
                else
                {
                    // Other entries are case-insensitive substrings of the prefab name or of the
                    // bestiary kind.
                    if (prefab.IndexOf(m, StringComparison.OrdinalIgnoreCase) >= 0) return true;
                    if (mon != null && mon.Kind.IndexOf(m, StringComparison.OrdinalIgnoreCase) >= 0) return true;
                }
            }
            return false;
        }

        // ---- loot -------------------------------------------------------------

        private static readonly string[][] TierGear =
        {
            new string[0],
            new[] { "KnifeFlint", "SpearFlint", "AxeFlint", "Club", "Bow", "ArmorLeatherChest", "ShieldWood", "HelmetLeather" },
            new[] { "SwordBronze", "AxeBronze", "MaceBronze", "SpearBronze", "AtgeirBronze", "KnifeCopper", "BowFineWood", "ArmorBronzeChest", "ShieldBronzeBuckler", "HelmetBronze" },
            new[] { "SwordIron", "AxeIron", "MaceIron", "SpearElderbark", "AtgeirIron", "SledgeIron", "BowHuntsman", "ArmorIronChest", "ShieldBanded", "HelmetIron" },
            new[] { "SwordSilver", "SpearWolfFang", "KnifeSilver", "BowDraugrFang", "ArmorWolfChest", "ShieldSilver", "HelmetDrake" },
            new[] { "SwordBlackmetal", "AxeBlackMetal", "MaceNeedle", "KnifeBlackMetal", "AtgeirBlackmetal", "ArmorPaddedCuirass", "ShieldBlackmetal", "HelmetPadded" },
            new[] { "SwordMistwalker", "THSwordKrom", "AxeJotunBane", "SpearCarapace", "KnifeSkollAndHati", "CrossbowArbalest", "ArmorCarapaceChest", "ShieldCarapace", "HelmetCarapace" },
        };

        public static ItemDrop.ItemData RollLoot(int tier)
        {
            // Tiers are clamped to the range 1 to 7. The single roll r drives every branch below.
            tier = Mathf.Clamp(tier, 1, 7);
            float r = UnityEngine.Random.value;
            // Enchanted gear first: a weapon, armor or shield with a rune applied.
            if (r < 0.2f)
            {
                // When r is below 0.2, up to five random gear picks are tried. If none can be
                // enchanted, the method falls through to the item pool.
                string[] tierList = TierGear[Mathf.Min(tier, TierGear.Length - 1)];
                for (int g = 0; g < 5; g++)
                {
                    GameObject bp = ObjectDB.instance?.GetItemPrefab(tierList[UnityEngine.Random.Range(0, tierList.Length)]);
                    var it = bp != null ? bp.GetComponent<ItemDrop>()?.m_itemData : null;
                    var tgt = TargetOf(it);
                    if (it == null || tgt == null) continue;
                    // Enchantments up to one tier above the loot tier are allowed.
                    var elig = FefSrdItemsData.Enchantments.Where(e => e.Target == tgt.Value && e.Tier <= tier + 1).ToList();
                    if (elig.Count == 0) continue;
                    ItemDrop.ItemData clone = it.Clone();
                    clone.m_dropPrefab = bp;
                    // Found gear starts at full durability.
                    clone.m_durability = clone.GetMaxDurability();
                    var ench = elig[UnityEngine.Random.Range(0, elig.Count)];
                    clone.m_customData[EnchKey] = ench.Id;
                    // Some of the rarer enchanted finds develop a mind.
                    if (ench.Rarity == "rare" || ench.Rarity == "very rare" || ench.Rarity == "legendary"
                        || ench.Rarity == "artifact")
                    {
                        // Rare or better enchantments awaken 10% of the time, or always in test
                        // mode.
                        if (FefSentient.TestLoot || UnityEngine.Random.value < 0.1f)
                            FefSentient.Awaken(clone, ench.Id + UnityEngine.Random.value);
                    }
                    FefCurses.MaybeCurse(clone);
                    return clone;
                }
            }
            // When r is below 0.7, which includes a failed gear roll, only potions and throwables
            // are drawn. Otherwise any non-rune item up to the tier can be drawn.
            var pool = FefSrdItemsData.Items.Where(d =>
                d.Tier <= tier && d.Kind != SrdKind.Rune && (r < 0.7f ? d.Kind == SrdKind.Potion || d.Kind == SrdKind.Throwable : true)).ToList();
            // Returns null when the pool is empty or the prefab is missing from ObjectDB.
            if (pool.Count == 0) return null;
            SrdItemDef pick = pool[UnityEngine.Random.Range(0, pool.Count)];
            GameObject prefab = ObjectDB.instance?.GetItemPrefab(pick.Prefab);
            if (prefab == null) return null;
            ItemDrop.ItemData loot = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            // Always a single item, with the drop prefab set so that Of can recognise it.
            loot.m_dropPrefab = prefab; loot.m_stack = 1;
            return loot;
        }

        public static int ChestTier(string chestName)
        {
            // Keywords are checked from the highest tier down, and the first hit wins. For
            // example, "forestcrypt" gives 2. A name with no keyword gives 1.
            string n = chestName.ToLowerInvariant();
            if (n.Contains("ashland") || n.Contains("charred") || n.Contains("fortress")) return 7;
            if (n.Contains("dvergr") || n.Contains("mistland")) return 6;
            if (n.Contains("plains") || n.Contains("goblin") || n.Contains("heath")) return 5;
            if (n.Contains("mountain") || n.Contains("frost") || n.Contains("cave")) return 4;
            if (n.Contains("sunken") || n.Contains("swamp")) return 3;
            if (n.Contains("forest") || n.Contains("troll")) return 2;
            return 1;
        }

        /// <summary>
        /// Biomes not listed here count as tier 1.
        /// </summary>
        public static int BiomeTier(Heightmap.Biome b) => b switch
        {
            Heightmap.Biome.Meadows => 1,
            Heightmap.Biome.BlackForest => 2,
            Heightmap.Biome.Swamp => 3,
            Heightmap.Biome.Mountain => 4,
            Heightmap.Biome.Plains => 5,
            Heightmap.Biome.Mistlands => 6,
            Heightmap.Biome.AshLands => 7,
            Heightmap.Biome.DeepNorth => 7,
            _ => 1,
        };

        /// <summary>
        /// A challenge rating written as text. "1/4" gives 0.25. An empty or non-numeric value
        /// counts as 1.
        /// </summary>
        public static float CrValue(string cr)
        {
            if (string.IsNullOrEmpty(cr)) return 1f;
            if (cr.Contains("/"))
            {
                string[] p = cr.Split('/');
                return float.Parse(p[0]) / float.Parse(p[1]);
            }
            return float.TryParse(cr, out float v) ? v : 1f;
        }

        // ---- Bestiary magic loot ---------------------------------------------
        // Slaying a bestiary monster can drop magic gear, likelier the higher its
        // challenge rating.

        public static void BestiaryLoot(FefMonsterDef d, Vector3 pos)
        {
            if (d == null || !FefBestiary.MagicLoot.Value) return;
            // The drop chance is 6% plus 3% per CR point, capped at 60%. CR 1/4 gives 6.75%, CR 5
            // gives 21%, and CR 18 or higher gives 60%.
            float chance = Mathf.Clamp(0.06f + CrValue(d.Cr) * 0.03f, 0.06f, 0.6f);
            if (UnityEngine.Random.value > chance) return;
            // The loot tier comes from the monster's biome, not from its challenge rating.
            ItemDrop.ItemData loot = RollLoot(BiomeTier(d.Biome));
            if (loot != null)
                ItemDrop.DropItem(loot, 1, pos + Vector3.up, Quaternion.identity);
        }
    }
}
