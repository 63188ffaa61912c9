using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;
using static FairyRace.CD;

// The PHB class kit: action economy features, their gates and sheet lines.

namespace FairyRace
{
    public static class FefPhbKit
    {
        // PHB thresholds.
        public const int ActionSurge = 2;
        public const int Flurry = 2;
        public const int CunningAction = 2;
        public const int WholenessOfBody = 6;     // open hand monk
        public const int ArcaneWard = 2;          // abjuration wizard
        public const int EldritchCannon = 3;      // artificer
        public const int DraconicAffinity = 6;    // fire resistance
        public const int LandsStride = 8;         // ranger: no difficult terrain
        public const int HideInPlainSightLevel = 10;

        /// <summary>True when <paramref name="p"/> has
        /// <paramref name="sub"/> chosen and <paramref name="cls"/> at the PHB
        /// level.</summary>
        public static bool SubAt(Player p, string cls, string sub, int phbLevel)
            => p != null && Subclass.Is(p, sub) && FefPhbGates.Has(p, cls, phbLevel);

        public static bool RefuseSub(Player p, string cls, string sub, string subName,
                                     string feature, int phbLevel)
        {
            // Same convention as Refuse: false when allowed, and true with a message naming the
            // subclass when refused.
            if (SubAt(p, cls, sub, phbLevel)) return false;
            if (p != null) p.Message(MessageHud.MessageType.Center,
                FefLoc.F("{0} is a {1} feature (level {2}).",
                    FefLoc.L(feature), FefLoc.L(subName), PlayerLevel.Phb(phbLevel)));
            return true;
        }

        /// <summary>Concealment bonus: crouched and still (PHB 10).</summary>
        public static bool HideInPlainSight(Player p)
        {
            if (p == null) return false;
            if (!FefPhbGates.Has(p, "Ranger", HideInPlainSightLevel)) return false;
            if (!p.IsCrouching()) return false;
            // A squared speed under 0.04 means under 0.2 units per second, so the player must be
            // crouched and nearly still.
            return p.GetVelocity().sqrMagnitude < 0.04f;
        }

        /// <summary>PHB feature lines for the perk sheet.</summary>
        public static System.Collections.Generic.IEnumerable<string> SheetLines(Player p)
        {
            if (p == null) yield break;
            string c = PlayerClass.Get(p);
            // The key hint is shown only when Fighter is the main class.
            if (FefPhbGates.Has(p, "Fighter", ActionSurge))
                yield return c == "Fighter"
                    ? "Action Surge (X)"
                    : "Action Surge (feature key)";
            if (FefPhbGates.Has(p, "Monk", Flurry))
                yield return c == "Monk"
                    ? "Flurry of Blows (X, 1 ki)"
                    : "Flurry of Blows (feature key, 1 ki)";
            if (FefPhbGates.Has(p, "Rogue", CunningAction))
                yield return c == "Rogue"
                    ? "Cunning Action: Dash (Z), Hide (X), Disengage (feature key)"
                    : "Cunning Action: Dash, Hide, Disengage (feature key)";
            if (FefPhbGates.Has(p, "Ranger", LandsStride))
                yield return "Land's Stride: undergrowth never slows you (Valheim has no difficult terrain)";
            if (FefPhbGates.Has(p, "Ranger", HideInPlainSightLevel))
                yield return "Hide in Plain Sight: crouched and still, you're much harder to notice";
        }

        /// <summary>Whether the Draconic Bloodline's affinity applies
        /// (sorcerer level 6).</summary>
        public static bool WardActive(Player p)
        {
            if (p == null) return false;
            return SubAt(p, "Sorcerer", "Draconic", DraconicAffinity);
        }

        /// <summary>Otherworldly Leap: allowed with the invocation; otherwise
        /// says where to get it.</summary>
        public static bool LeapAllowed(Player p)
        {
            if (FefClassFeatures.HasInvocation(p, "OtherworldlyLeap")) return true;
            if (p != null) p.Message(MessageHud.MessageType.Center,
                FefLoc.L("Otherworldly Leap is an Eldritch Invocation (level 9). Pick it with your invocations."));
            return false;
        }

        /// <summary>Action Surge on the secondary key (PHB).</summary>
        public static void FighterSecondary(Player p)
        {
            if (FefPhbGates.Refuse(p, "Fighter", "Action Surge",
                ActionSurge)) return;
            // Stamina marking and the subclass hook run only when the surge actually started.
            if (FefClassFeatures.KitActionSurge(p))
            {
                FefAbilityStamina.MarkFired();
                FefSubclassLadder.OnActionSurge(p);
            }
        }

        /// <summary>Flurry of Blows on the secondary key, 1 ki
        /// (PHB).</summary>
        public static void MonkSecondary(Player p)
        {
            if (FefPhbGates.Refuse(p, "Monk", "Flurry of Blows",
                Flurry)) return;
            if (FefClassFeatures.KitFlurry(p)) FefAbilityStamina.MarkFired();
        }

        /// <summary>Cunning Action key: Dash as primary, Hide as X (PHB).</summary>
        public static void Rogue(Player p, bool primary)
        {
            if (FefPhbGates.Refuse(p, "Rogue", "Cunning Action",
                CunningAction)) return;
            // primary selects Dash; otherwise Hide.
            if (FefClassFeatures.KitCunning(p, primary ? "Dash" : "Hide"))
                FefAbilityStamina.MarkFired();
        }
    }
}
