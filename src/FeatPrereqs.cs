namespace FairyRace;

using HarmonyLib;

/// <summary>
/// Class and proficiency prerequisites for the selectable Fairy Race feats.
/// </summary>
public static class FeatPrereqs
{
    // ------------------------------------------------------------------ //
    // armor‑proficiency prerequisites
    // ------------------------------------------------------------------ //

    private static readonly string[] HeavyArmorClasses = { "Fighter", "Paladin" };
    /// <summary>
    /// Fighter and Paladin appear in both lists, so a heavy-armour class also meets the
    /// medium-armour feat.
    /// </summary>
    private static readonly string[] MediumArmorClasses = { "Barbarian", "Cleric", "Druid", "Fighter", "Paladin", "Ranger", "Runesmith" };

    /// <summary>Classes that qualify for the feat; null when the feat has no class requirement.</summary>
    private static string[] RequiredClasses(FairyFeat f) => f switch
    {
        FairyFeat.Ironclad  => HeavyArmorClasses,
        FairyFeat.MailAdept => MediumArmorClasses,
        _ => null,
    };

    /// <summary>Prereq description for the picker; null when no class/predicate is required.</summary>
    public static string RequirementText(FairyFeat f) => f switch
    {
        FairyFeat.Ironclad  => "heavy armor proficiency (Fighter or Paladin)",
        FairyFeat.MailAdept => "medium armor proficiency (Barbarian, Cleric, Druid, Fighter, Paladin, Ranger or Runesmith)",
        FairyFeat.BattleMage or FairyFeat.FarCaster or FairyFeat.ElementBound or FairyFeat.Spellshaper => "the ability to cast at least one spell",
        _ => null,
    };

    /// <summary>True when the player's class/proficiency meets the feat's prerequisite (no requirement ⇒ true).</summary>
    public static bool Meets(Player player, FairyFeat f, out string reason)
    {
        // Cleared first so every true return leaves reason null; only the false paths set it.
        reason = null;
        // spell-touching feats need a real spell source
        if (f is FairyFeat.BattleMage or FairyFeat.FarCaster or FairyFeat.ElementBound or FairyFeat.Spellshaper)
        {
            // Spell feats are checked before the class table because they have no class list;
            // holding a spell source is the whole test.
            if (SpellAccess.HasAnySpellSource(player)) return true;
            reason = "requires the ability to cast at least one spell (a casting class, subclass, race or Magic Initiate)";
            return false;
        }

        string[] need = RequiredClasses(f);
        // Feats with no class list go to the extra feature check, which sets reason itself, so
        // this method adds no text of its own.
        if (need == null) return FefFeats120.ExtraPrereq(player, f, out reason); // feature-gated feats

        // Exact, case-sensitive match against the class names in the tables above; an unknown or
        // null class matches none.
        string cls = PlayerClass.Get(player);
        foreach (string c in need)
        {
            if (c == cls) return true;
        }
        // Owning the training feat counts as the armour proficiency
        if (f == FairyFeat.Ironclad  && FefFeats120.Owns(player, FairyFeat.HeavyArmorTraining))  return true;
        // Heavy Armor Training also counts for Mail Adept, because heavy proficiency covers
        // medium.
        if (f == FairyFeat.MailAdept && (FefFeats120.Owns(player, FairyFeat.MediumArmorTraining) ||
                                          FefFeats120.Owns(player, FairyFeat.HeavyArmorTraining))) return true;
        // Only Ironclad and Mail Adept reach this line, so RequirementText always has a value
        // here.
        reason = "requires " + RequirementText(f);
        return false;
    }

    /// <summary>Bool overload for call sites that don't need the reason (e.g. active-bonus gating).</summary>
    public static bool Meets(Player player, FairyFeat f) => Meets(player, f, out _);
}

/// <summary>
/// Medium-armour query based on the weight of the equipped helmet, chest and leg pieces.
/// </summary>
public static class ArmourWeightExtra
{
    /// <summary>
    /// Minimum weight of an armour piece that counts as medium armour.
    /// </summary>
    public const float LightThreshold = 6f;

    /// <summary>
    /// "Wearing Medium Armour": at least one equipped helmet, chest or leg piece weighs 6 or more, and
    /// none of them weighs 12 or more (that is heavy armour).
    /// </summary>
    public static bool WearingMediumArmour(Player player)
    {
        // No inventory means no armour, so the answer is false instead of an exception.
        Inventory inv = player.GetInventory();
        if (inv == null) return false;
        bool any = false;
        foreach (ItemDrop.ItemData it in inv.GetEquippedItems())
        {
            // Any single heavy piece (weight 12 or more) makes the whole answer false, even if
            // other pieces are medium. Example: chest 8 and helmet 14 gives false.
            if ((it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Chest
              || it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Legs
              || it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Helmet)
                && it.m_shared.m_weight >= 12f) return false;
            // Pieces under 6 count as light and neither qualify nor disqualify; at least one piece
            // from 6 up to 11.99 is needed.
            if ((it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Chest
              || it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Legs
              || it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Helmet)
                && it.m_shared.m_weight >= LightThreshold) any = true;
        }
        return any;
    }
}
