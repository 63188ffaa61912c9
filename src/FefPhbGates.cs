using System.Collections.Generic;
using UnityEngine;
using static FairyRace.CD;

// PHB class level gates and the class feature lines of the perk sheet.

namespace FairyRace
{
    public static class FefPhbGates
    {
        // PHB thresholds.
        public const int RecklessAttack = 2;      // barbarian
        public const int ChannelDivinityCleric = 2;
        public const int ChannelDivinityPaladin = 3;
        public const int WildShape = 2;           // druid
        public const int Ki = 2;                  // monk
        public const int UnarmoredMovement = 2;
        public const int StunningStrike = 5;
        public const int KiEmpoweredStrikes = 6;
        public const int FeralInstinct = 7;
        public const int RelentlessRage = 11;

        /// <summary>Levels won in one PHB class. Single-classed, that is class level.
        /// Multiclassed, its entry in the ledger.</summary>
        public static int Lvl(Player p, string cls)
        {
            if (p == null || cls == null) return 0;
            // Without multiclassing, the matching class gets the whole player level and every
            // other class gets 0.
            if (!FefPhbMulticlass.On) return PlayerClass.Get(p) == cls ? PlayerLevel.Level(p) : 0;
            return FefClassLedger.ClassLevel(p, cls);
        }

        /// <summary>Levels in the class that chose <paramref name="sub"/>.</summary>
        public static int SubLvl(Player p, string sub)
            => SubclassDefs.Get(sub) is SubclassDef d ? Lvl(p, d.ClassId) : 0;

        /// <summary>
        /// The PHB level is converted through PlayerLevel.Phb before comparing.
        /// </summary>
        public static bool Has(Player p, string cls, int phbLevel)
            => Lvl(p, cls) >= PlayerLevel.Phb(phbLevel);

        /// <summary>Refuse with why, when the class is under
        /// the level. Returns true when refused.</summary>
        public static bool Refuse(Player p, string cls, string feature, int phbLevel)
        {
            // Returns false when allowed. When refused it shows the converted level needed.
            if (Has(p, cls, phbLevel)) return false;
            if (p != null) p.Message(MessageHud.MessageType.Center,
                FefLoc.F("{0} comes at level {1}.", FefLoc.L(feature), PlayerLevel.Phb(phbLevel)));
            return true;
        }
        /// <summary>PHB speed bonus by Monk class level.</summary>
        public static float UnarmoredMovementBonus(Player p)
        {
            int lv = Lvl(p, "Monk");
            if (lv < UnarmoredMovement) return 0f;
            // The result is feet over 100. For example, a monk of level 6 to 9 gets 15, which is
            // 0.15 of base speed.
            int feet = lv >= PlayerLevel.Phb(18) ? 30 : lv >= PlayerLevel.Phb(14) ? 25
                     : lv >= 10 ? 20 : lv >= 6 ? 15 : 10;
            return feet / 100f; // fraction of base
        }

        /// <summary>Relentless Rage use count so far (owner's in-memory state).</summary>
        public static int RelentlessUses(Player p)
            => p != null && s_relentlessUses.TryGetValue(p, out int u) ? u : 0;

        /// <summary>Relentless Rage DC: 10, then +5 for each successive use.</summary>
        public static int RelentlessDC(Player p) => 10 + 5 * RelentlessUses(p);

        /// <summary>Clear the Relentless Rage use count (long rest).</summary>
        public static void ResetRelentless(Player p)
        {
            if (p != null) s_relentlessUses.Remove(p);
        }

        /// <summary>Clear every player's Relentless Rage use count.</summary>
        public static void ResetRelentlessAll() { s_relentlessUses.Clear(); }

        /// <summary>Relentless Rage (11): if at 0 HP while raging, make a CON save. Each
        /// use is harder (DC 10 then +5). On a success you stay at 1.
        /// Returns true if so. A given d20 replaces the roll.</summary>
        public static bool TryRelentless(Player p, int d20 = 0)
        {
            if (!Has(p, "Barbarian", RelentlessRage)) return false;
            int dc = RelentlessDC(p);
            // Count the use now, whatever the roll.
            s_relentlessUses[p] = RelentlessUses(p) + 1;
            // The integer Random.Range excludes its maximum, so this rolls 1 to 20.
            int d = d20 > 0 ? d20 : Random.Range(1, 21);
            int total = d + FifthEd.SaveBonus(p, Abil.CON);
            try { FefDiceLog.Add("Relentless Rage: CON save " + d + " = " + total
                + " vs DC " + dc); } catch { }
            // A natural 20 always succeeds and a natural 1 always fails, whatever the bonus.
            return d == 20 || (d != 1 && total >= dc);
        }

        /// <summary>Class features the perk sheet shows.</summary>
        public static System.Collections.Generic.IEnumerable<string> SheetLines(Player p)
        {
            if (p == null) yield break;
            // The ladder's choices.
            foreach (var l in FefSubclassLadder.SheetLines(p)) yield return l;
            string c = PlayerClass.Get(p);
            // Multiclassed, a feature's key is shown only for the first class.
            int bar = Lvl(p, "Barbarian");
            if (bar > 0)
            {
                if (bar >= RecklessAttack)
                    yield return c == "Barbarian" ? "Reckless Attack (X)" : "Reckless Attack";
                if (bar >= FeralInstinct)
                    yield return "Feral Instinct: never caught off guard";
                if (bar >= RelentlessRage)
                    yield return "Relentless Rage: at 0 HP while raging, a CON save (DC "
                        + RelentlessDC(p) + ") leaves you at 1";
            }
            int brd = Lvl(p, "Bard");
            if (brd >= 2)
                yield return "Song of Rest: d" + (brd >= PlayerLevel.Phb(17) ? 12
                    : brd >= PlayerLevel.Phb(13) ? 10 : brd >= 9 ? 8 : 6);
            int drd = Lvl(p, "Druid");
            if (drd > 0)
            {
                if (drd >= WildShape)
                    yield return c == "Druid"
                        ? "Wild Shape (Z)"
                        : "Wild Shape (the first class's key only)";
                if (drd >= PlayerLevel.Phb(18))
                    yield return "Timeless Body: you age slowly";
            }
            int mon = Lvl(p, "Monk");
            if (mon > 0)
            {
                if (mon >= UnarmoredMovement)
                    yield return "Unarmored Movement: +" + Mathf.RoundToInt(UnarmoredMovementBonus(p) * 100f) + "% speed without chest armour";
                if (mon >= StunningStrike)
                    yield return c == "Monk" ? "Stunning Strike (Z)" : "Stunning Strike";
                if (mon >= KiEmpoweredStrikes)
                    yield return "Ki-Empowered Strikes: unarmed hits count as magical";
                if (mon >= 9)
                    yield return "Unarmored Movement (9): while moving without chest armour you run up walls and across water";
                if (mon >= PlayerLevel.Phb(15))
                    yield return "Timeless Body: you age slowly and need no food to live";
            }
            if (Lvl(p, "Ranger") > 0)
            {
                yield return "Favored Enemies: "
                    + FefClassFeatures.FavoredEnemyCount(p);
                yield return "Favored Terrains: "
                    + FefClassFeatures.FavoredTerrainCount(p);
            }
            if (Lvl(p, "Runesmith") > 0)
                foreach (var l in FefRunesmith.SheetLines(p)) yield return l;
            // The PHB kit's lines.
            foreach (var l in FefPhbKit.SheetLines(p)) yield return l;
        }

        /// <summary>
        /// Keyed by Player reference and kept in memory only. Entries last until reset.
        /// </summary>
        static readonly Dictionary<Player, int> s_relentlessUses
            = new Dictionary<Player, int>();
    }
}
