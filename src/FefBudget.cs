using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// One character's turn under the 2014 rules: speed in feet and what of it is used, one Action
    /// (plus a hasted one), one Bonus Action, one free object interaction, and for a
    /// creature its attacks (Multiattack).
    /// </summary>
    public class FefBudget
    {
        public float SpeedFt;
        public float UsedFt;
        public int Actions = 1;
        public int Bonus = 1;
        public int HasteActions;
        public int Attacks = 1;
        public int AttacksMax = 1;
        public bool FreeInteractUsed;
        public bool AttackTaken;
        public bool BonusSwing;
        public bool Dashed;
        public bool Disengaged;
        public bool Dodging;
        public bool LeveledSpellCast;
        public bool BonusSpellCast;

        /// <summary>Where the character stood at the last billed step (see FefBudget_Measure_Patch).</summary>
        public bool HasPos;
        public Vector3 LastPos;

        /// <summary>Feet of movement left this turn.</summary>
        public float LeftFt => Mathf.Max(0f, SpeedFt - UsedFt);

        /// <summary>
        /// Nothing left to do this turn: no movement, no Action (hasted or not) and no Bonus Action.
        /// The reaction and the free interaction don't keep a turn going.
        /// </summary>
        public bool Spent => LeftFt <= 0.05f && Actions <= 0 && HasteActions <= 0 && Bonus <= 0;

        /// <summary>
        /// Spends the hasted action (it can only Dash, Disengage, Hide, Use an Object or make one
        /// attack), or the Action when none is left. False when neither is left.
        /// </summary>
        public bool SpendLimitedAction()
        {
            if (HasteActions > 0)
            {
                HasteActions--;
                return true;
            }
            if (Actions > 0)
            {
                Actions--;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Use an Object: the free interaction first, then the hasted action, then the Action. Returns
        /// what it takes ("free", "haste" or "action"), or null when nothing is left; with spend false
        /// it only asks.
        /// </summary>
        public string Interact(bool spend)
        {
            if (!FreeInteractUsed)
            {
                if (spend)
                {
                    FreeInteractUsed = true;
                }
                return "free";
            }
            if (HasteActions > 0)
            {
                if (spend)
                {
                    HasteActions--;
                }
                return "haste";
            }
            if (Actions > 0)
            {
                if (spend)
                {
                    Actions--;
                }
                return "action";
            }
            return null;
        }

        public override string ToString()
        {
            return Mathf.RoundToInt(LeftFt) + "/" + Mathf.RoundToInt(SpeedFt) + " ft, action " + Actions
                + (HasteActions > 0 ? " (+" + HasteActions + " hasted)" : "")
                + ", bonus " + Bonus
                + ", object " + (FreeInteractUsed ? 0 : 1)
                + (AttacksMax > 1 || Attacks != 1 ? ", attacks " + Attacks + "/" + AttacksMax : "");
        }
    }
}
