using System;

namespace FairyRace
{
    /// <summary>The fork's spells, as data.</summary>
    public class FefSpell
    {
        public FairyAbility Id;
        public string Key;        // "MistyStep"
        public string Name;
        public int Level;
        public TargetShape Shape = TargetShape.Self;
        public float Range;
        public float Radius;
        public float Cone = 25f;
        public Dmg5 Damage;
        public string Dice;
        public System.Nullable<Abil> Save;
        public bool HalfOnSave = true;
        public bool AutoHit;       // magic missile style
        public bool SpellAttack;
        public System.Nullable<Cond> Condition;
        public float CondSeconds;
        public bool RepeatSave;
        public float Duration;
        public bool Concentration;
        public bool Ritual;
        public FefVisuals.Pose Pose;
        public string School = "Evocation";
        public string Desc = "";
        public string[] Classes = new string[0];
        public bool Enabled = true;
        /// <summary>
        /// Custom spells are resolved by dedicated code rather than by these data fields.
        /// </summary>
        public bool Custom;        // the real simulation does it (Find Familiar, Magic Jar, ...)
        public string Component;   // verbal / somatic / material
        /// <summary>
        /// When set, the cast is handed to this action.
        /// </summary>
        public Action<Player, FefSpell, Character, UnityEngine.Vector3> ApiCast;

        /// <summary>Expected damage: average of each die plus constants. 0 when the spell deals none.</summary>
        public float Avg()
        {
            // A spell with no dice string deals no damage.
            if (string.IsNullOrEmpty(Dice)) return 0f;
            float t = 0f;
            // Spaces are stripped and parts split on '+', so "2d6 + 3" gives 2·3.5 + 3 = 10.
            foreach (var part in Dice.Replace(" ", "").Split('+'))
            {
                int d = part.IndexOf('d');
                // A flat part that cannot be parsed adds 0.
                if (d < 0) { float f; float.TryParse(part, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out f); t += f; continue; }
                // A missing count, as in "d8", parses as 0, so that part adds nothing.
                int n, s; int.TryParse(part.Substring(0, d), out n); int.TryParse(part.Substring(d + 1), out s);
                // Dividing by 2f avoids integer truncation: n(s+1)/2 is the mean of n dice with s
                // sides.
                t += n * (s + 1) / 2f; // d6 averages 3.5
            }
            return t;
        }
    }
}
