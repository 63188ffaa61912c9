using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace;


/// <summary>
/// How a creature picks its target.
///
/// A pack fights the same thing, a brute goes for whoever is most wounded, cunning
/// ones go for the caster, archers keep to targets they can see. It is worked out
/// from what the creature is rather than from anything said about it, so a DM's
/// ogres and a public game's act the same way without being told.
/// </summary>
public static class FefTactics
{
    static readonly string[] PackNames = { "wolf", "ulv", "fenring", "hound", "worg", "kobold", "hyena", "jackal" };
    static readonly string[] BruteNames = { "troll", "abomination", "golem", "ogre", "ettin", "giant", "lox",
        "bjorn", "minotaur", "bulette", "owlbear" };

    static readonly Dictionary<string, FefTactic> s_cache = new Dictionary<string, FefTactic>();

    public static FefTactic Of(Character c)
    {
        if (c == null || (FefCombatPlus.Tactics != null && !FefCombatPlus.Tactics.Value)) return FefTactic.Default;
        string pf = FefCreatures.PrefabOf(c) ?? "";
        var p = FefCreatures.Of(c);
        // The key joins bestiary id, prefab and creature name, so a match on any of them picks the
        // tactic, and the result is cached per key.
        string id = ((FefBestiary.Of(c)?.Id ?? "") + " " + pf + " " + (p?.Name ?? "")).ToLowerInvariant();
        if (s_cache.TryGetValue(id, out var t)) return t;

        var tac = FefTactic.Default;
        // Order decides ties: a pack name wins over brute, brute over archer, archer over cunning.
        if (PackNames.Any(n => id.Contains(n))) tac = FefTactic.Pack;
        else if (c.IsBoss() || BruteNames.Any(n => id.Contains(n)) || c.GetMaxHealth() >= 600f) tac = FefTactic.Brute;
        else if (OnlyRanged(c)) tac = FefTactic.Archer;
        else if (p != null && p.Mods[3] >= 1 && p.Type != CreatureType.Beast) tac = FefTactic.Cunning;
        // The cache never clears, so a creature's tactic stays fixed once worked out, even if its
        // health or inventory changes later.
        s_cache[id] = tac;
        return tac;
    }

    /// <summary>Only throws things, out to a distance, and has nothing it can use
    /// up close: an orc archer, a troll with a rock.</summary>
    static bool OnlyRanged(Character c)
    {
        var hum = c as Humanoid;
        var inv = hum != null ? hum.GetInventory() : null;
        if (inv == null) return false;
        bool far = false, close = false;
        foreach (var it in inv.GetAllItems())
        {
            if (it == null || !it.IsWeapon()) continue;
            // Weapons reaching 8 or more count as far; any weapon with a range above 0 but under 8
            // counts as close, and one close weapon rules out Archer.
            if (it.m_shared.m_aiAttackRange >= 8f) far = true; else if (it.m_shared.m_aiAttackRange > 0f) close = true;
        }
        return far && !close;
    }

    public static bool IsCaster(Character t)
    {
        if (t is Player p)
        {
            string cls = PlayerClass.Get(p) ?? "";
            // Class names are compared exactly, case included.
            return cls == "Wizard" || cls == "Sorcerer" || cls == "Warlock" || cls == "Cleric" || cls == "Druid" || cls == "Bard";
        }
        return FefReactions.IsSpellcaster(t);
    }

    /// <summary>Extra points for this target, on top of the plain band. Small on
    /// purpose: a pack still goes for something, it just finishes the hurt one rather
    /// than walking past it on its way to the next.</summary>
    public static float Score(Character c, FefTactic tac, Character t, float d)
    {
        switch (tac)
        {
            case FefTactic.Pack:
                int near = 0;
                foreach (var o in Character.GetAllCharacters())
                    if (o != null && o != c && !o.IsDead() && !(o is Player) && !FefCombat.IsFriendly(o)
                        && Vector3.Distance(o.transform.position, t.transform.position) < 3.5f) near++;
                // Each other non-player, non-friendly creature within 3.5 m of the target lowers
                // its score by 5, so with two already there it is 10 lower.
                return -5f * near; // one already on it, add another
            case FefTactic.Brute:
                // A lower score is better here: a target at full health scores 0, one nearly dead
                // about -4.
                return (t.GetHealthPercentage() - 1f) * 4f; // finish rather than spread
            case FefTactic.Cunning:
                return IsCaster(t) ? -10f : 0f; // take the caster out first
            case FefTactic.Archer:
                // a target behind three-quarters cover is one it cannot see well
                return FefCover.Level(c.GetEyePoint(), t) >= 5 ? 15f : 0f;
        }
        return 0f;
    }
}
