/*
 * Holds one spell's fixed data: its ability id, the tokens for its display name and description, a
 * cantrip flag, the required level and the icon name. All fields are set once in the constructor.
 */
namespace FairyRace {
    public class FairySpellDef {
        public readonly FairyAbility Id;
        public readonly string DisplayNameToken;
        public readonly bool IsCantrip;
        public readonly int RequiredLevel;
        public readonly string IconName;
        public readonly string DescriptionToken;

        public FairySpellDef(FairyAbility id, string token, bool isCantrip, int requiredLevel,
                             string icon, string description) {
            Id = id;
            DisplayNameToken = token;
            IsCantrip = isCantrip;
            RequiredLevel = requiredLevel;
            IconName = icon;
            DescriptionToken = description;
        }
    }
}
