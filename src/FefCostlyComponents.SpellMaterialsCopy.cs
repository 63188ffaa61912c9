using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace FairyRace;

/// <summary>
/// Costly material components, a house rule. Some spells need a component in the
/// caster's pack: a ruby each for Revivify and Raise Dead, a crystal (diamond dust) for
/// Greater Restoration and Stoneskin, two hundred coins for Heroes' Feast, ten coins for
/// Find Familiar, all used up by the casting. Identify, Plane Shift and Gate need theirs
/// in the pack to cast, but don't use it up. Off by default.
/// </summary>
public static class FefCostlyComponents
{
    /// <summary>
    /// Stays null until Init binds it, and On treats null as off, so the rule is inert before the
    /// config is loaded.
    /// </summary>
    public static ConfigEntry<bool> Enabled;

    // the component a spell needs: the vanilla item it appears as, how many, whether the
    // casting uses it up, and a glossed name for the message
    public class Need
    {
        public string Item;
        public int Count;
        public bool Consumed;
        public string What;
    }

    /// <summary>
    /// Item is a prefab name. Token turns it into the item's m_name for counting and removing. A
    /// spell with no entry here passes Check and is never charged by Consume.
    /// </summary>
    public static readonly Dictionary<FairyAbility, Need> Table = new Dictionary<FairyAbility, Need>
    {
        [FairyAbility.Revivify] = new Need { Item = "Ruby", Count = 1, Consumed = true, What = "a diamond (a ruby)" },
        [FairyAbility.RaiseDead] = new Need { Item = "Ruby", Count = 2, Consumed = true, What = "a large diamond (two rubies)" },
        [FairyAbility.GreaterRestoration] = new Need { Item = "Crystal", Count = 1, Consumed = true, What = "diamond dust (a crystal)" },
        [FairyAbility.Stoneskin] = new Need { Item = "Crystal", Count = 1, Consumed = true, What = "diamond dust (a crystal)" },
        [FairyAbility.HeroesFeast] = new Need { Item = "Coins", Count = 200, Consumed = true, What = "a gem-encrusted bowl (200 coins)" },
        [FairyAbility.FindFamiliar] = new Need { Item = "Coins", Count = 10, Consumed = true, What = "charcoal, incense and herbs (10 coins)" },
        [FairyAbility.Identify] = new Need { Item = "AmberPearl", Count = 1, Consumed = false, What = "a pearl (an amber pearl)" },
        [FairyAbility.PlaneShift] = new Need { Item = "Silver", Count = 1, Consumed = false, What = "a forked metal rod (silver)" },
        [FairyAbility.Gate] = new Need { Item = "Ruby", Count = 5, Consumed = false, What = "a diamond worth a fortune (five rubies)" },
    };

    /// <summary>
    /// Running tallies: castings that used up a component, and checks that failed.
    /// </summary>
    public static int Consumed, Refused;
    public static bool On => Enabled != null && Enabled.Value;

    public static void Init(ConfigFile cfg)
        => Enabled = cfg.Bind("2 House Rules", "CostlyComponents", false,
            FairyRacePlugin.AdminOnly(
                "Costly material components: Revivify, Raise Dead, Greater Restoration, Stoneskin, Heroes' Feast and Find Familiar use up gems or coins; Identify, Plane Shift and Gate need a focus in your pack."));

    // item token: the m_name of the vanilla item with this prefab name, or the prefab
    // name itself where the item isn't found
    private static string Token(string prefab)
        => ObjectDB.instance?.GetItemPrefab(prefab)?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name ?? prefab;

    /// <summary>
    /// CountItems matches by m_name, so the prefab name is mapped first. Where ObjectDB isn't
    /// ready, the prefab name itself is counted.
    /// </summary>
    public static int Have(Player p, string prefab) => p.GetInventory().CountItems(Token(prefab));

    /// <summary>Is the component there? Where it is, nothing is taken and the spell can
    /// be cast; where it isn't, the reason comes back in why and the check fails.</summary>
    public static bool Check(Player p, FairyAbility a, out string why)
    {
        why = null;
        // When the rule is off, there is no player, or the spell has no entry, the check passes
        // and why stays null.
        if (!On || p == null || !Table.TryGetValue(a, out Need n)) return true;
        // More than Count is fine. Nothing is taken here; Consume does that separately after the
        // cast.
        if (Have(p, n.Item) >= n.Count) return true;
        Refused++;
        why = "This spell needs " + n.What + (n.Consumed ? ", used up by the casting." : " in your pack.");
        return false;
    }

    /// <summary>Use it up, where this spell asks for out-and-out consumption.</summary>
    public static void Consume(Player p, FairyAbility a)
    {
        // Foci that aren't consumed (Identify, Plane Shift, Gate) stop here, so they only ever
        // face the presence check.
        if (!On || p == null || !Table.TryGetValue(a, out Need n) || !n.Consumed) return;
        // Removes Count items by token. For example, Heroes' Feast takes 200 coins.
        p.GetInventory().RemoveItem(Token(n.Item), n.Count);
        Consumed++;
    }
}
