/*
 * Relics are put into FefSrdItems.Enchants by id. At a campaign's end one relic is picked for the
 * local player by a seeded draw and made on a base item scaled to the level tier. It is stamped
 * with customData keys and placed in the pack, or dropped at the player's feet if the pack is
 * full. Those keys are what the rest of the code reads: IsRelic and IsBound test them, the hover
 * patch builds its block from them, and the drop and move patches hold bound items back.
 * BasePrefab needs ObjectDB loaded to find any base item.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace;

// Relics: named enchanted items handed out as the reward for finishing a campaign. A relic
// carries a rarity; themed relics are unveiled only by their campaign's theme, the others
// by the level tier the campaign was won at. A bound relic is refused when its living
// owner drops it or when it is moved into another inventory.
public static class FefRelics {
    /// <summary>
    /// Kind picks the row in Bases, and in R it also decides whether the enchant targets a shield,
    /// armour or a weapon.
    /// </summary>
    public enum Base { Sword, Mace, Bow, Chest, Shield }

    /// <summary>
    /// IsRelic and Tooltip treat an item as a relic just because this key is present. Its value is
    /// the full id, such as "RelicSunBlade", which Find resolves.
    /// </summary>
    public const string Key = "fef_relic";          // customData: relic id
    public const string FromKey = "fef_relic_from"; // campaign name
    /// <summary>
    /// The stored value is the numeric player ID as text. IsBound and the patches only test whether
    /// the key exists.
    /// </summary>
    public const string BoundKey = "fef_bound";     // customData: player id the relic is bound to
    public const string BoundNameKey = "fef_bound_name";

    /// <summary>
    /// OnCampaignEnd sets this only after an item was actually made, as the enchant name plus the
    /// localized base name. It stays empty until the first award.
    /// </summary>
    public static string LastAwarded = "";

    public class Relic {
        public string Id;                  // enchant id ("RelicSunblade")
        public string Theme;               // campaign theme that unveils it; null = any campaign
        public Base Kind;                  // the kind of base item it is made on
        /// <summary>
        /// Pick compares this with the tier from TierOf. For example, tier 2 admits relics with
        /// MinTier 1 and 2 only.
        /// </summary>
        public int MinTier = 1;            // the lowest tier that can award it
        public SrdEnch Ench;
    }

    /// <summary>
    /// Order matters here. All[0] is Pick's fallback when the general pool is empty, and it is the
    /// default for "relic grant" with no id.
    /// </summary>
    public static readonly List<Relic> All = new List<Relic> {
        R("SunBlade", "Sun Blade", Base.Sword, 1,
            "A hilt that blazes into a blade of sunlight. Radiant against the dead.",
            e => { e.Plus = 2; e.AddType = "spirit"; e.AddFrac = 0.3f; e.SlayerMult = 1.5f; e.SlayerMatch = new[] { "faction:Undead" }; }),
        R("Defender", "Defender", Base.Sword, 2,
            "A sword that shields its wielder as well as it strikes.",
            e => e.Plus = 3),
        R("DwarvenThrower", "Dwarven Thrower", Base.Mace, 2,
            "A runed war-hammer that hates giants and trolls.",
            e => { e.Plus = 3; e.SlayerMult = 1.6f; e.SlayerMatch = new[] { "Troll", "Jotun", "Krigen", "Gammeltroll", "Goblin_Brute" }; }),
        R("Oathbow", "Oathbow", Base.Bow, 1,
            "Its string whispers \"swift defeat to my enemies\". Its arrows bite deep.",
            e => { e.Plus = 2; e.AddType = "pierce"; e.AddFrac = 0.3f; }),
        R("LuckBlade", "Luck Blade", Base.Sword, 1,
            "Fortune favours whoever carries it: its wounds heal its wielder.",
            e => { e.Plus = 1; e.LifeSteal = 0.08f; }),
        R("ScimitarOfSpeed", "Scimitar of Speed", Base.Sword, 3,
            "Light as a thought; lightning dances on the edge.",
            e => { e.Plus = 2; e.AddType = "lightning"; e.AddFrac = 0.25f; }),
        R("MaceOfTerror", "Mace of Terror", Base.Mace, 2,
            "A black mace that fills the dying with dread.",
            e => { e.Plus = 2; e.AddType = "spirit"; e.AddFrac = 0.2f; e.InstantKill = 0.04f; }),
        R("Wyrmfang", "Wyrmfang", Base.Sword, 4,
            "A dragon's tooth set in a hilt of bone, cold as the deep places.",
            e => { e.Plus = 2; e.AddType = "frost"; e.AddFrac = 0.4f; e.SlayerMult = 1.5f; e.SlayerMatch = new[] { "Dragon", "Wyvern", "Hatchling" }; }),
        R("Stormcaller", "Stormcaller", Base.Bow, 3,
            "A bow strung with a thread of storm; thunder follows its arrows.",
            e => { e.Plus = 2; e.AddType = "lightning"; e.AddFrac = 0.35f; }),
        R("Dawnplate", "Dawnplate", Base.Chest, 2,
            "Armour forged in a single sunrise: it shrugs off fire and holds firm.",
            e => { e.Resist = "fire"; e.ArmorFlat = 8f; e.NoMovePenalty = true; }),
        R("AnimatedShield", "Animated Shield", Base.Shield, 2,
            "A shield that seems to move a heartbeat before the blow lands.",
            e => { e.ArmorFlat = 8f; e.Resist = "pierce"; }),
        R("LastStand", "Bulwark of the Last Stand", Base.Shield, 4,
            "Carried by the last of a fallen order. It does not break.",
            e => { e.ArmorFlat = 12f; e.Resist = "spirit"; }),
        // theme relics: unveiled by their campaign
        R("Tidecaller", "Tidecaller", Base.Sword, 1,
            "The Drowned Crown's last gift: a blade that remembers the sea.",
            e => { e.Plus = 2; e.AddType = "frost"; e.AddFrac = 0.25f; e.LifeSteal = 0.05f; }, theme: "drowned"),
        R("WyrmscaleAegis", "Wyrmscale Aegis", Base.Shield, 1,
            "A shield of scales taken from the Ember Tithe's wyrm. Fire won't pass it.",
            e => { e.ArmorFlat = 10f; e.Resist = "fire"; }, theme: "dragon"),
        R("Gravewarden", "Gravewarden", Base.Mace, 1,
            "The barrow's guardian-mace. The dead remember it and are afraid.",
            e => { e.Plus = 2; e.AddType = "spirit"; e.AddFrac = 0.35f; e.SlayerMult = 1.6f; e.SlayerMatch = new[] { "faction:Undead" }; }, theme: "barrow"),
        R("Rimeheart", "Rimeheart", Base.Chest, 1,
            "Armour lined with the Long Winter's frost: cold can't touch you.",
            e => { e.Resist = "frost"; e.ArmorFlat = 8f; }, theme: "frost"),
    };

    /// <summary>
    /// Builds the enchant with id "Relic" + id and tier 9, maps Kind to its target and sets a
    /// default rarity. It then runs set, so the lambda can add or override any field, rarity
    /// included. Example: R("Wyrmfang", ..., Base.Sword, 4, ...) gives id "RelicWyrmfang", a weapon
    /// target and "legendary".
    /// </summary>
    static Relic R(string id, string name, Base kind, int minTier, string desc, Action<SrdEnch> set, string theme = null) {
        var e = new SrdEnch { Id = "Relic" + id, Name = name, Desc = desc, Tier = 9,
            Target = kind == Base.Shield ? EnchTarget.Shield : kind == Base.Chest ? EnchTarget.Armor : EnchTarget.Weapon };
        // theme relics are legendary, like the relics of the deepest tiers
        e.Rarity = theme != null ? "legendary" : minTier >= 4 ? "legendary" : "very rare";
        set(e);
        return new Relic { Id = e.Id, Theme = theme, Kind = kind, MinTier = minTier, Ench = e };
    }

    /// <summary>
    /// Accepts the full id, the short id without "Relic", or the full id in any case. "SunBlade"
    /// matches through the prefix, and "relicsunblade" matches through the case-insensitive test.
    /// "sunblade" matches nothing and gives null.
    /// </summary>
    public static Relic Find(string id) =>
        All.FirstOrDefault(r => r.Id == id || r.Id == "Relic" + id || r.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

    public static void Register() {
        // Assigning by key overwrites any entry already stored under a relic id, so calling this
        // twice leaves the same table.
        foreach (var r in All) FefSrdItems.Enchants[r.Id] = r.Ench;
    }

    // a base to hang the name on: the best one at or below the tier that the world knows
    static readonly Dictionary<Base, string[]> Bases = new Dictionary<Base, string[]> {
        { Base.Sword, new[] { "SwordBronze", "SwordBronze", "SwordIron", "SwordSilver", "SwordBlackmetal", "SwordMistwalker", "SwordNiedhogg" } },
        { Base.Mace, new[] { "MaceBronze", "MaceBronze", "MaceIron", "MaceSilver", "MaceNeedle", "MaceEldner", "MaceEldner" } },
        { Base.Bow, new[] { "BowFineWood", "BowFineWood", "BowHuntsman", "BowHuntsman", "BowDraugrFang", "BowSpineSnap", "BowAshlands" } },
        { Base.Chest, new[] { "ArmorBronzeChest", "ArmorBronzeChest", "ArmorIronChest", "ArmorWolfChest", "ArmorPaddedCuirass", "ArmorCarapaceChest", "ArmorFlametalChest" } },
        { Base.Shield, new[] { "ShieldBronzeBuckler", "ShieldBronzeBuckler", "ShieldBanded", "ShieldSilver", "ShieldBlackmetal", "ShieldCarapace", "ShieldFlametal" } },
    };

    /// <summary>
    /// The row index is the tier minus one, after clamping the tier to 1..7. The loop steps down to
    /// cheaper entries until ObjectDB knows the prefab. Example: a sword at tier 5 tries index 4
    /// first, then 3, 2, 1 and 0. Returns null when ObjectDB isn't up or no entry exists.
    /// </summary>
    public static GameObject BasePrefab(Base kind, int tier) {
        var arr = Bases[kind];
        for (int i = Mathf.Clamp(tier, 1, 7) - 1; i >= 0; i--) {
            var p = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(arr[i]) : null;
            if (p != null) return p;
        }
        return null;
    }

    // level -> tier 1..7
    public static int TierOf(int level) => Mathf.Clamp((level + 1) / 2, 1, 7);

    // the per-player award: first from the same theme, else any relic the level
    // tier allows, with 50/50 odds between the two pools
    public static Relic Pick(string seed, string theme, int tier, string player) {
        // The stable hash of the seed, "/relic/" and the player name makes the draw repeatable.
        // The same campaign seed and player always get the same relic, while different players in
        // one campaign can get different ones.
        var rng = new System.Random((seed + "/relic/" + player).GetStableHashCode());
        // With a null theme this list is always empty, because themed relics need a non-null
        // Theme. The draw then goes straight to the general pool.
        var same = All.Where(r => r.Theme != null && r.Theme == theme && r.MinTier <= tier).ToList();
        var any = All.Where(r => r.Theme == null && r.MinTier <= tier).ToList();
        // The coin is tossed only when a themed match exists. So how many draws come first, and
        // thus which index is chosen next, depends on the theme.
        if (same.Count > 0 && rng.Next(2) == 0) return same[rng.Next(same.Count)];
        // The general pool is empty only when tier is below 1. TierOf never yields that, but a
        // tier typed into "relic grant" can, and All[0] covers it.
        return any.Count > 0 ? any[rng.Next(any.Count)] : All[0];
    }

    // make the win's relic, enchant it, and bind it to this character
    public static ItemDrop.ItemData Give(Player p, Relic r, int tier, string campaign) {
        // Every failure returns null, which callers take as nothing given. OnCampaignEnd then sets
        // no message and logs nothing.
        if (p == null || r == null) return null;
        var prefab = BasePrefab(r.Kind, tier);
        if (prefab == null) return null;
        // try the pack first, falling back to a drop
        var inv = p.GetInventory();
        // Copying the item list before AddItem lets the Except below pick out the item that the
        // add created.
        var before = inv.GetAllItems().ToList();
        if (inv.AddItem(prefab, 1)) {
            var it = inv.GetAllItems().Except(before).FirstOrDefault();
            if (it == null) return null;
            // The pack copy gets its base's max quality, capped at 4. The dropped copy below keeps
            // the prefab's own quality.
            it.m_quality = Mathf.Clamp(it.m_shared.m_maxQuality, 1, 4);
            Mark(it, r, campaign, p);
            // Signals the inventory change only after Mark has written the relic keys.
            inv.Changed(false, false);
            return it;
        }
        // This is the fallback when the pack refuses the item. The item spawns one metre ahead of
        // and one metre above the player, at world rotation.
        var drop = UnityEngine.Object.Instantiate(prefab, p.transform.position + p.transform.forward + Vector3.up,
            Quaternion.identity).GetComponent<ItemDrop>();
        if (drop == null) return null;
        Mark(drop.m_itemData, r, campaign, p);
        // Save runs after Mark, so the marked item data, relic keys included, is what the spawned
        // drop keeps.
        drop.Save();
        return drop.m_itemData;
    }

    static void Mark(ItemDrop.ItemData it, Relic r, string campaign, Player p) {
        // The id is written under "fef_ench" as well as under Key. IsRelic and Tooltip read only
        // Key.
        it.m_customData["fef_ench"] = r.Id;
        it.m_customData[Key] = r.Id;
        // A null campaign becomes "a campaign", the same text Tooltip falls back to.
        it.m_customData[FromKey] = campaign ?? "a campaign";
        it.m_customData[BoundKey] = p.GetPlayerID().ToString();
        it.m_customData[BoundNameKey] = p.GetPlayerName();
    }

    /// <summary>
    /// Both tests only check whether a key is present, and both accept null items and null
    /// customData.
    /// </summary>
    public static bool IsRelic(ItemDrop.ItemData it) => it != null && it.m_customData != null && it.m_customData.ContainsKey(Key);
    public static bool IsBound(ItemDrop.ItemData it) => it != null && it.m_customData != null && it.m_customData.ContainsKey(BoundKey);

    // the relic and its story, for the hover
    public static string Tooltip(ItemDrop.ItemData it) {
        // A non-relic yields null, which the tooltip postfix treats as nothing to add.
        if (!IsRelic(it)) return null;
        // A relic whose id no longer resolves still gets a block, titled "Relic" and with no
        // description.
        var r = Find(it.m_customData[Key]);
        string from = it.m_customData.TryGetValue(FromKey, out var f) ? f : "a campaign";
        string who = it.m_customData.TryGetValue(BoundNameKey, out var bn) ? bn : "its owner";
        return "<color=#ffcc66><b>" + (r != null ? r.Ench.Name : "Relic") + "</b> - " + (r != null ? r.Ench.Rarity : "relic") + "</color>\n"
            + (r != null ? r.Ench.Desc + "\n" : "")
            + "<color=#c8b38a>Reward of " + from + ". Bound to " + who + ".</color>";
    }

    // called at a campaign's end
    public static void OnCampaignEnd(string seed, string campaign, string theme, int level) {
        // Only the local client's player is awarded, so each client runs this for itself. Pick is
        // given the player name, so each player gets a separate draw.
        var p = Player.m_localPlayer;
        if (p == null) return;
        // Example: level 7 gives (7+1)/2 = tier 4, level 14 gives 7, and level 0 gives 0, which is
        // clamped to 1.
        int tier = TierOf(level);
        var r = Pick(seed, theme, tier, p.GetPlayerName());
        var it = Give(p, r, tier, campaign);
        if (it == null) return;
        // Localize turns the base item's name token into display text.
        LastAwarded = r.Ench.Name + " (" + Localization.instance.Localize(it.m_shared.m_name) + ")";
        p.Message(MessageHud.MessageType.Center, FefLoc.L("A reward of " + campaign + ": " + r.Ench.Name + "!"));
        FairyJournal.Log(p, "Received " + r.Ench.Name + ", a reward of " + campaign + ".");
    }

    // admin & debug
    public static void Commands() {
        // Substring(5) drops the "Relic" prefix and prints the short ids that Find and "relic
        // grant" accept.
        FefAdmin.Add("relic list", "The campaign relics (rewards of finished campaigns only).", false).Local = a => FefAdmin.Out(string.Join("\n",
            All.Select(r => r.Id.Substring(5) + ": " + r.Ench.Name + " (" + r.Kind + ", tier " + r.MinTier + "+" + (r.Theme != null ? ", " + r.Theme + " campaigns" : "") + ")")));
        FefAdmin.With(FefAdmin.Add("relic grant", "Admin: give yourself a campaign relic (fef relic grant [id] [tier]).", true), FefArg.Text, "id", false, FefArg.Int, "tier", false).Local = a => {
            var p = Player.m_localPlayer;
            // With no arguments, the first relic in All is granted.
            var r = a.Length > 0 ? Find(a[0]) : All[0];
            if (r == null) { FefAdmin.Out("No relic called " + a[0] + " (fef relic list)."); return; }
            // Without a valid tier argument, the tier follows the player's level through TierOf. A
            // typed tier is used as it is, and BasePrefab clamps it for the base item.
            int tier = a.Length > 1 && int.TryParse(a[1], out int t) ? t : TierOf(PlayerLevel.Level(p));
            FefAdmin.Out(Give(p, r, tier, "the DM's favour") != null ? "Given: " + r.Ench.Name + "." : "Couldn't make it.");
        };
    }
}

// the binding itself: a living player can't drop a bound relic
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.DropItem))]
public static class FefRelics_Drop_Patch {
    /// <summary>
    /// Returning true lets the original DropItem run. Returning false skips it and reports __result
    /// false. Only living Player instances are held back, so other humanoids and dead players drop
    /// bound items normally.
    /// </summary>
    static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result) {
        if (!FefRelics.IsBound(item) || !(__instance is Player p) || p.IsDead()) return true;
        p.Message(MessageHud.MessageType.Center, FefLoc.L("It's bound to you - it won't leave your hands."));
        __result = false;
        return false;
    }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis), new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int) })]
public static class FefRelics_Move_Patch {
    // Moves of a bound item into the local player's inventory, or within one inventory, go ahead.
    // Moves into any other inventory are refused with __result false.
    static bool Prefix(Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item, ref bool __result) {
        if (!FefRelics.IsBound(item)) return true;
        var me = Player.m_localPlayer;
        // When there is no local player the right side is null, so the check falls through to the
        // comparison below.
        if (__instance == me?.GetInventory()) return true; // back into its owner's pack is fine
        if (__instance != fromInventory) { // another inventory is not
            if (me != null) me.Message(MessageHud.MessageType.Center, FefLoc.L("It's bound to you - it can't be stored or given away."));
            __result = false;
            return false;
        }
        // Moves within the same inventory, such as reordering slots, go ahead unchanged.
        return true;
    }
}

// the item hover on a relic shows its name, its origin and its binding
[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
public static class FefRelics_Tooltip_Patch {
    // The relic block goes above the game's own tooltip and is passed through FefLoc.L first. Any
    // exception leaves the original text untouched.
    static void Postfix(ItemDrop.ItemData item, ref string __result) {
        try { var t = FefRelics.Tooltip(item); if (t != null) __result = FefLoc.L(t) + "\n" + __result; } catch { }
    }
}
