using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    public partial class FairyTraits
    {
        /// <summary>Self-test: puts the O/P rotation on a given index.</summary>
        public void SetCycleIndexForTest(int index) { _spellCycleIndex = index; }

        /// <summary>Self-test: one press of the cycle key; returns the spell it lands on.</summary>
        public FairyAbility? CycleOnceForTest()
        {
            CycleSpell();
            List<FairySpellDef> known = KnownSpells();
            return known.Count > 0 && _spellCycleIndex >= 0 && _spellCycleIndex < known.Count ? known[_spellCycleIndex].Id : (FairyAbility?)null;
        }

        /// <summary>Self-test: where Teleport goes instead of the picked destination (null = as picked).</summary>
        public static Vector3? TeleportTestDest;
        /// <summary>How many came along on the last Teleport.</summary>
        public static int TeleportedWith;
        /// <summary>Self-test: the form Shapechange takes without the picker (null = the picker).</summary>
        public static string ShapechangeTestForm;
        /// <summary>How many creatures the last Divine Word killed outright.</summary>
        public static int DivineWordKilled;
    }
}
