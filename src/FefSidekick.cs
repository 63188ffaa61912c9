using System;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Sidekicks: a companion becomes an 'Essentials Kit' sidekick when its
    /// player chooses a kind. The upgraded companion still works as ordinary
    /// help; the sidekick part adds one rule:
    ///
    ///   expert     - Helpful: you have advantage against a foe beside it
    ///   warrior <attacker|defender>
    ///              - attacker: +2 to the companion's attack rolls
    ///                (+ criticals on 19-20 at level 3+)
    ///              - defender: when it's beside an ally, attacks on that ally
    ///                have disadvantage
    ///   spellcaster <healer|mage>
    ///              - healer: casts as a Cleric
    ///              - mage: casts as a Wizard
    /// </summary>
    public static class FefSidekick
    {
        public const string ZKind = "fef_hire_sidekick";

        /// <summary>How often Helpful granted advantage, and how often a defender guarded an ally.</summary>
        public static int Helped;
        public static int Guarded;

        /// <summary>
        /// Returns null unless the companion has a valid network view, so every reader below falls
        /// back to the empty kind for a companion that isn't loaded.
        /// </summary>
        static ZDO Z(FefHireling h) => (h != null && h.View != null && h.View.IsValid()) ? h.View.GetZDO() : null;

        /// <summary>The companion's sidekick kind ('' = an ordinary companion).</summary>
        public static string Kind(FefHireling h) => Z(h)?.GetString(ZKind, "") ?? "";

        /// <summary>
        /// The empty kind never matches, so an ordinary companion is never taken for any sidekick,
        /// even with an empty prefix.
        /// </summary>
        public static bool Is(FefHireling h, string prefix) => Kind(h).Length > 0 && Kind(h).StartsWith(prefix);

        /// <summary>Spell slots of levels 1 to 5 for a sidekick level (clamped to 1-20).</summary>
        public static int[] Slots(int lvl)
        {
            // Row 0 is empty and rows run to 20, so the clamp keeps the lookup in range; a level
            // of 0 or below reads as level 1.
            lvl = Mathf.Clamp(lvl, 1, 20);
            int[][] t =
            {
                new int[0], new[] { 2 }, new[] { 2 }, new[] { 3 }, new[] { 3 }, new[] { 4, 2 }, new[] { 4, 2 },
                new[] { 4, 3 }, new[] { 4, 3 }, new[] { 4, 3, 2 }, new[] { 4, 3, 2 }, new[] { 4, 3, 3 },
                new[] { 4, 3, 3 }, new[] { 4, 3, 3, 1 }, new[] { 4, 3, 3, 1 }, new[] { 4, 3, 3, 2 },
                new[] { 4, 3, 3, 2 }, new[] { 4, 3, 3, 3, 1 }, new[] { 4, 3, 3, 3, 1 }, new[] { 4, 3, 3, 3, 2 },
                new[] { 4, 3, 3, 3, 2 }
            };
            // Always five entries, padded with zeros, so callers can index levels 1 to 5 without
            // checking the length. Level 9, for example, gives 4, 3, 2, 0, 0.
            var slots = new int[5];
            for (int i = 0; i < t[lvl].Length; i++) slots[i] = t[lvl][i];
            return slots;
        }

        /// <summary>The warrior sidekick's attack-roll bonus.</summary>
        public static int AttackBonus(FefHireling h) => Kind(h) == "warrior-attacker" ? 2 : 0;

        /// <summary>True when the sidekick crits on 19-20.</summary>
        public static bool ImprovedCritical(FefHireling h) => Is(h, "warrior") && h.Level >= 3;

        /// <summary>
        /// True when an expert sidekick of the player's is beside the target
        /// (within 2m of its edge).
        /// </summary>
        public static bool HelpfulNear(Player p, Character target)
        {
            if (p == null || target == null) return false;
            foreach (FefHireling h in FefHire.Mine(p))
            {
                // Downed experts don't help; a companion of any other kind is skipped.
                if (!Is(h, "expert") || h.Downed) continue;
                // The reach grows with the target's radius, so a large foe counts as beside the
                // companion from farther away. A radius of 1.5 gives 3.5m.
                if (Vector3.Distance(h.transform.position, target.transform.position) <= 2f + target.GetRadius())
                {
                    // Counts only the first helper found, so several experts beside one foe still
                    // add one.
                    Helped++;
                    return true;
                }
            }
            return false;
        }

        /// <summary>True when a warrior defender sidekick (not the ally itself) is beside the ally.</summary>
        public static bool Guards(Character ally)
        {
            if (ally == null) return false;
            // Every loaded companion counts here, not only the player's own, so any defender can
            // guard any ally.
            foreach (FefHireling h in FefHire.Loaded())
            {
                // A defender never guards itself, since the ally is compared with the companion's
                // own character.
                if (h.Hum == ally || Kind(h) != "warrior-defender" || h.Downed) continue;
                // Unlike Helpful, this fixed 2m ignores the ally's radius.
                if (Vector3.Distance(h.transform.position, ally.transform.position) <= 2f)
                {
                    Guarded++;
                    return true;
                }
            }
            return false;
        }

        /// <summary>Inspector text for a sidekick companion.</summary>
        public static string Text(FefHireling h)
        {
            switch (Kind(h))
            {
                case "expert":
                    return h.Name + " is an expert sidekick: Helpful (you have advantage against a foe beside it).";
                case "warrior-attacker":
                    return h.Name + " is a warrior sidekick (attacker): +2 to its attack rolls"
                        + (h.Level >= 3 ? ", criticals on 19-20" : "") + ".";
                case "warrior-defender":
                    return h.Name + " is a warrior sidekick (defender): attacks on an ally beside it have disadvantage"
                        + (h.Level >= 3 ? "; criticals on 19-20" : "") + ".";
                case "spellcaster-healer":
                    return h.Name + " is a spellcaster sidekick (healer): " + FefCompanionSpells.SlotText(h) + ".";
                case "spellcaster-mage":
                    return h.Name + " is a spellcaster sidekick (mage): " + FefCompanionSpells.SlotText(h) + ".";
                default:
                    return h.Name + " is a companion, not a sidekick. fef companion sidekick " + h.Name
                        + " expert | warrior attacker|defender | spellcaster healer|mage.";
            }
        }

        public static void Commands()
        {
            // The longest leading words that name one of your companions are the name; the rest is the kind.
            FefAdmin.With(
                FefAdmin.Add("companion sidekick", "Make a companion a sidekick (Essentials Kit): <name> expert | warrior attacker|defender | spellcaster healer|mage | none.", false),
                FefArg.Text, "name", true, FefArg.Text, "kind", false, FefArg.Text, "role", false)
                .Local = a =>
                {
                    Player p = Player.m_localPlayer;
                    if (p == null) { FefAdmin.Out("fef: no character loaded."); return; }
                    // Tries the longest prefix first, so "Old Tom warrior attacker" matches a
                    // companion called "Old Tom" before one called "Old".
                    for (int n = a.Length; n >= 1; n--)
                    {
                        string name = string.Join(" ", a.Take(n).ToArray());
                        FefHireling byName = FefHire.Mine(p).FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                        if (byName != null) { FefAdmin.Out(Make(byName, string.Join(" ", a.Skip(n).ToArray()))); return; }
                    }
                    // No multi-word name matched, so this falls back to the first word as the name
                    // and the rest as the kind.
                    FefAdmin.Out(Make(FefHire.FindMine(p, a[0]), string.Join(" ", a.Skip(1).ToArray())));
                };
        }

        public static string Make(FefHireling h, string what)
        {
            if (h == null) return "No such companion of yours.";
            ZDO zdo = Z(h);
            // Only the owner of the network object may write its kind, so changes made elsewhere
            // aren't lost.
            if (zdo == null || !h.IsOwner) return "That companion isn't yours to change right now.";
            // Lower-cased and split on spaces, so the kind words are case-insensitive and extra
            // spaces are ignored.
            string[] p = (what ?? "").Trim().ToLowerInvariant()
                .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (p.Length == 0) return Text(h);
            switch (p[0])
            {
                case "expert":
                    zdo.Set(ZKind, "expert");
                    // Each kind also sets the companion's class and clears its subclass before the
                    // spells are refreshed, so the slot list follows the new class.
                    zdo.Set(FefHire.ZClass, "Rogue");
                    zdo.Set(FefHire.ZSub, "");
                    FefCompanionSpells.Refresh(h);
                    return "Sidekick: " + Text(h);
                case "warrior":
                    if (p.Length < 2 || (p[1] != "attacker" && p[1] != "defender"))
                        return "A warrior sidekick's role: attacker or defender.";
                    zdo.Set(ZKind, "warrior-" + p[1]);
                    zdo.Set(FefHire.ZClass, "Fighter");
                    zdo.Set(FefHire.ZSub, "");
                    FefCompanionSpells.Refresh(h);
                    return "Sidekick: " + Text(h);
                case "spellcaster":
                    if (p.Length < 2 || (p[1] != "healer" && p[1] != "mage"))
                        return "A spellcaster sidekick's role: healer or mage.";
                    zdo.Set(ZKind, "spellcaster-" + p[1]);
                    zdo.Set(FefHire.ZClass, p[1] == "healer" ? "Cleric" : "Wizard");
                    zdo.Set(FefHire.ZSub, "");
                    FefCompanionSpells.Refresh(h);
                    return "Sidekick: " + Text(h);
                case "none":
                    // "none" clears only the kind and leaves the class it was given, which the
                    // reply states.
                    zdo.Set(ZKind, "");
                    return h.Name + " is a plain companion again (still a "
                        + FefHire.ClassName(h.Class) + ").";
                default:
                    return "Sidekick kinds: expert, warrior attacker|defender, spellcaster healer|mage (or none).";
            }
        }
    }
}
