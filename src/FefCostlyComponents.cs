using System.Collections.Generic;
using BepInEx.Configuration;

namespace FairyRace;

// House rule: costly material components. Each spell in the table needs the listed item in
// the pack; consumed components are removed after the casting, focus-style ones only have to
// be carried. A refusal names the reagent.
public static class FefCostlyComponents
{
    /// <summary>
    /// Null until Init runs; On treats that as off.
    /// </summary>
    public static ConfigEntry<bool> Enabled;

    // Counters: how many components were consumed and how many casts were refused this session.
    public static int Consumed, Refused;

    public static bool On => Enabled != null && Enabled.Value;

    public static void Init(ConfigFile cfg)
    {
        Enabled = cfg.Bind("2 House Rules", "CostlyComponents", false, FairyRacePlugin.AdminOnly(
            "Costly material components: Revivify, Raise Dead, Greater Restoration, Stoneskin, Heroes' Feast and Find Familiar use up gems or coins; Identify, Plane Shift and Gate need a focus in your pack."));
    }

    public class Need
    {
        public string Item;     // prefab name
        /// <summary>
        /// Check compares the pack with Count for both kinds, so Gate's focus means five rubies
        /// must be on hand.
        /// </summary>
        public int    Count;
        public bool   Consumed; // true: removed from the pack; false: one must be carried
        public string What;
    }

    /// <summary>
    /// Keyed by ability. An ability missing from the table is never gated. Several spells share one
    /// prefab.
    /// </summary>
    public static readonly Dictionary<FairyAbility, Need> Table = new Dictionary<FairyAbility, Need>
    {
        { FairyAbility.Revivify,         new Need { Item = "Ruby",       Count = 1, Consumed = true,  What = "a diamond (a ruby)" } },
        { FairyAbility.RaiseDead,        new Need { Item = "Ruby",       Count = 2, Consumed = true,  What = "a large diamond (two rubies)" } },
        { FairyAbility.GreaterRestoration, new Need { Item = "Crystal", Count = 1, Consumed = true,  What = "diamond dust (a crystal)" } },
        { FairyAbility.Stoneskin,        new Need { Item = "Crystal",    Count = 1, Consumed = true,  What = "diamond dust (a crystal)" } },
        { FairyAbility.HeroesFeast,      new Need { Item = "Coins",      Count = 200, Consumed = true, What = "a gem-encrusted bowl (200 coins)" } },
        { FairyAbility.FindFamiliar,     new Need { Item = "Coins",      Count = 10, Consumed = true,  What = "charcoal, incense and herbs (10 coins)" } },
        { FairyAbility.Resurrection,     new Need { Item = "Ruby", Count = 5, Consumed = true,  What = "a diamond worth a fortune (five rubies)" } },
        { FairyAbility.TrueResurrection, new Need { Item = "Ruby", Count = 10, Consumed = true, What = "diamonds worth a ransom (ten rubies)" } },
        { FairyAbility.Clone,            new Need { Item = "Ruby", Count = 3,  Consumed = true, What = "a diamond and a flask of blood (three rubies)" } },
        { FairyAbility.Simulacrum,       new Need { Item = "Ruby", Count = 5,  Consumed = true, What = "ruby dust (five rubies)" } },
        { FairyAbility.Symbol,           new Need { Item = "Ruby", Count = 1,  Consumed = true, What = "mercury, phosphorus and ruby dust (a ruby)" } },
        { FairyAbility.Shapechange,      new Need { Item = "Crystal", Count = 1, Consumed = true, What = "a jade circlet (a crystal)" } },
        { FairyAbility.Forcecage,        new Need { Item = "Ruby", Count = 2,  Consumed = true, What = "ruby dust (two rubies)" } },
        { FairyAbility.Identify,         new Need { Item = "AmberPearl", Count = 1, Consumed = false, What = "a pearl (an amber pearl)" } },
        { FairyAbility.PlaneShift,       new Need { Item = "Silver",  Count = 1, Consumed = false, What = "a forked metal rod (silver)" } },
        { FairyAbility.Gate,             new Need { Item = "Ruby",    Count = 5, Consumed = false, What = "a diamond worth a fortune (five rubies)" } },
    };

    // The inventory counts items by their display name, so the name is read off the prefab's
    // shared item data; an unknown prefab falls back to its own name.
    private static string Token(string prefab)
    {
        // A missing ObjectDB, prefab or ItemDrop each falls back to the raw prefab name.
        ItemDrop drop = ObjectDB.instance?.GetItemPrefab(prefab)?.GetComponent<ItemDrop>();
        return drop?.m_itemData.m_shared.m_name ?? prefab;
    }
    /// <summary>
    /// Counts every stack in the pack that carries that name.
    /// </summary>
    public static int Have(Player p, string prefab) => p.GetInventory().CountItems(Token(prefab));

    // True when the component is on hand (or the house rule is off); otherwise sets why and
    // returns false without touching the pack.
    public static bool Check(Player p, FairyAbility a, out string why)
    {
        why = null;
        // With the rule off, no player, or an unlisted spell, the cast passes without counting a
        // refusal.
        if (!On || p == null || !Table.TryGetValue(a, out Need n)) return true;
        if (Have(p, n.Item) >= n.Count) return true;
        ++Refused;
        why = "This spell needs " + n.What + (n.Consumed ? ", used up by the casting." : " in your pack.");
        return false;
    }

    // Removes the component from the pack after a spell that consumes it (no-op for the
    // focus-style components and when the house rule is off).
    public static void Consume(Player p, FairyAbility a)
    {
        if (!On || p == null || !Table.TryGetValue(a, out Need n) || !n.Consumed) return;
        // The count is not checked again here; this relies on Check having passed before the
        // casting.
        p.GetInventory().RemoveItem(Token(n.Item), n.Count);
        ++Consumed;
    }
}
