using UnityEngine;

namespace FairyRace
{
    internal static class PrefabNames
    {
        // Prefab name of an instance, without the "(Clone)" suffix.
        public static string Of(GameObject go)
        {
            if (go == null) return "";
            string name = go.name;
            int paren = name.IndexOf('(');
            // Everything from the first '(' is cut off, so "Boar(Clone)" becomes "Boar".
            if (paren >= 0) name = name.Substring(0, paren);
            return name.Trim();
        }

        // Number of bosses the player has defeated.
        public static int Tier(Player p)
        {
            // Bosses count in any order, so the tier is how many were killed, not the furthest
            // one.
            int tier = 0;
            foreach (BossKey boss in new[] { BossKey.Eikthyr, BossKey.Elder, BossKey.Bonemass, BossKey.Moder, BossKey.Yagluth, BossKey.Queen, BossKey.Fader })
            {
                if (BossCredit.Has(p, boss)) tier++;
            }
            return tier;
        }
    }
}
