using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// A class key that casts one of the class's spells (the Sorcerer's Fire Bolt, the Druid's
    /// Goodberry, the Ranger's Hunter's Mark...): it casts only what the character could cast from
    /// the spellbook, learned or prepared, and pays for it the same way.
    /// </summary>
    public static class FefClassKeySpell
    {
        /// <summary>Why the last key press cast nothing (null when it was allowed).</summary>
        public static string LastRefusal;
        /// <summary>Whether the last allowed press actually went off (a cooldown, slot or Eitr was spent).</summary>
        public static bool LastCast;

        /// <summary>Why the spell can't be cast from the key now, or null.</summary>
        public static string Why(Player p, FairyAbility a)
        {
            if (p == null) return FefLoc.L("No character.");
            string name = FefSpellPrep.SpellName(a);
            int need = SpellAccess.UnlockLevel(p, a);
            if (need == SpellAccess.Never) return string.Format(FefLoc.L("{0} isn't available to your race or class."), name);
            if (PlayerLevel.Level(p) < need) return string.Format(FefLoc.L("{0} unlocks at level {1}."), name, need);
            if (!FefSpellPrep.Usable(p, a))
                return string.Format(FefLoc.L(FefSpellPrep.KindOf(p) == FefSpellPrep.Kind.Prepared
                    ? "Prepare {0} on the Spells tab first." : "Learn {0} on the Spells tab first."), name);
            return null;
        }

        /// <summary>Casts the spell if the character may; says why not otherwise. True when it went off.</summary>
        public static bool Cast(Player p, FairyAbility a)
        {
            LastCast = false;
            LastRefusal = Why(p, a);
            FairyTraits tr = p != null ? p.GetComponent<FairyTraits>() : null;
            if (LastRefusal == null && tr == null) LastRefusal = FefLoc.L("No spellcasting here.");
            if (LastRefusal != null)
            {
                FefAbilityCd.Slot = null;
                if (p != null) p.Message(MessageHud.MessageType.Center, LastRefusal);
                return false;
            }
            float cd = tr.GetCantripCooldownRemaining(a);
            int slots = SlotsLeft(p);
            float eitr = p.GetEitr();
            tr.CastAbilityDirect(a);
            LastCast = tr.GetCantripCooldownRemaining(a) > cd + 0.01f || SlotsLeft(p) < slots || p.GetEitr() < eitr - 0.01f;
            return LastCast;
        }

        static int SlotsLeft(Player p)
        {
            int n = 0;
            for (int l = 1; l <= 9; l++) n += FifthEd.SlotsLeft(p, l);
            return n;
        }
    }
}
