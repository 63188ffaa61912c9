/*
 * Backgrounds and deities are each a Def table of base entries plus extra entries from
 * FefFeats120. The chosen id is stored in CustomData and mirrored to the ZDO under the same key.
 * Get reads CustomData on the local or owning client and the mirror elsewhere, returning null when
 * nothing is chosen. Set stores and mirrors the choice, and journals it when it is not null.
 * FairyDeities.Strength turns the chosen deity into a boon multiplier of 0, 0.5, 1 or 2, based on
 * alignment, class and a prayer-blessing status effect.
 */
using System.Linq;

namespace FairyRace
{
    // Background: a personality-flavour choice with a small mechanical trait.
    public static class FairyBackgrounds
    {
        /// <summary>
        /// The same key string is hashed for the ZDO mirror, so remote peers read the background
        /// under this name.
        /// </summary>
        public const string Key = "fef_background"; // CustomData value

        public class Def { public string Id; public string Name; public string Desc; public string Feature; }

        private static readonly Def[] s_base = new Def[]
        {
            new Def { Id = "Soldier", Name = "Soldier", Desc = "Drilled for war: +10% melee damage." },
            new Def { Id = "Sage", Name = "Sage", Desc = "Years of study: +20 maximum Eitr." },
            new Def { Id = "Outlander", Name = "Outlander", Desc = "Raised in the wilds: +50 carry weight." },
            new Def { Id = "Criminal", Name = "Criminal", Desc = "Light-footed: creatures notice you from 20% closer." },
            new Def { Id = "Acolyte", Name = "Acolyte", Desc = "Touched by the divine: +20% healing received." },
            new Def { Id = "FolkHero", Name = "Folk Hero", Desc = "Hardy stock: +15 maximum health." },
        };

        /// <summary>
        /// Base entries come first, so when looked up with FirstOrDefault a duplicate id resolves
        /// to the base entry.
        /// </summary>
        public static readonly Def[] All = s_base.Concat(FefFeats120.NewBackgrounds).ToArray();

        /// <summary>
        /// Runs once, on the class's first use, filling Feature on every Def in the combined table.
        /// </summary>
        static FairyBackgrounds()
        {
            foreach (Def d in All)
            {
                d.Feature = FefBackgroundFeatures.FeatureText(d.Id);
            }
        }

        public static string Get(Player p)
        {
            if (p == null)
            {
                return null;
            }
            // CustomData is owner-authoritative; remote peers read the mirrored ZDO
            if (p == Player.m_localPlayer || (p.m_nview != null && p.m_nview.IsValid() && p.m_nview.IsOwner()))
            {
                return CD.Get(p, Key);
            }
            // An empty mirror maps to null, so "nothing chosen" reads the same on remote and local
            // clients.
            string s = CD.ReadMirror(p, Key);
            return string.IsNullOrEmpty(s) ? null : s;
        }

        public static bool Is(Player p, string id) => Get(p) == id;

        public static void Set(Player p, string id)
        {
            // Set(p, null) removes the stored key and mirrors "", which Get on other clients turns
            // back into null.
            CD.Set(p, Key, id);
            CD.Mirror(p, Key, id); // so other clients see it
            if (id != null)
            {
                // Uses the Def's display Name, or the raw id when the id is not in the table.
                FairyJournal.Log(p, "Took up the life of a " + (All.FirstOrDefault(d => d.Id == id)?.Name ?? id));
            }
        }
    }

    // Deity: an optional devotion that colours magic and faith.
    //   - the boon only applies while the deity is alignment-compatible (FefAlignment.DeityCompatible).
    public static class FairyDeities
    {
        public const string Key = "fef_deity";

        // prayer blessing: doubles the boon while active
        public static readonly int BlessingHash = StringExtensionMethods.GetStableHashCode("SE_FairyDeityBlessing");

        public class Def { public string Id; public string Name; public string Domain; public string Boon; }

        private static readonly Def[] s_base = new Def[]
        {
            new Def { Id = "Odin", Name = "Odin", Domain = "Knowledge", Boon = "+10% spirit and lightning damage from spells." },
            new Def { Id = "Thor", Name = "Thor", Domain = "Tempest", Boon = "+10% lightning and blunt damage." },
            new Def { Id = "Freyja", Name = "Freyja", Domain = "Life", Boon = "+15% healing received." },
            new Def { Id = "Tyr", Name = "Tyr", Domain = "War", Boon = "+8% melee damage and 10% less damage taken while blocking." },
            new Def { Id = "Loki", Name = "Loki", Domain = "Trickery", Boon = "Creatures notice you from 15% closer." },
        };

        public static readonly Def[] All = s_base.Concat(FefFeats120.NewDeities).ToArray();

        public static string Get(Player p)
        {
            if (p == null)
            {
                return null;
            }
            if (p == Player.m_localPlayer || (p.m_nview != null && p.m_nview.IsValid() && p.m_nview.IsOwner()))
            {
                return CD.Get(p, Key);
            }
            string s = CD.ReadMirror(p, Key);
            return string.IsNullOrEmpty(s) ? null : s;
        }

        public static void Set(Player p, string id)
        {
            CD.Set(p, Key, id);
            CD.Mirror(p, Key, id);
            if (id != null)
            {
                FairyJournal.Log(p, "Swore faith to " + id);
            }
        }

        /// <summary>
        /// Example: a non-Cleric devoted to Odin with compatible alignment gets 0.5, or 1 with the
        /// blessing active; a Cleric or Paladin gets 1 or 2; another deity or an incompatible
        /// alignment gives 0 whatever the blessing.
        /// </summary>
        public static float Strength(Player p, string deity)
        {
            if (p == null || Get(p) != deity)
            {
                return 0f;
            }
            if (!FefAlignment.DeityCompatible(p, deity))
            {
                return 0f; // straying from the faith strips its favour
            }
            string cls = PlayerClass.Get(p);
            bool devout = cls == "Cleric" || cls == "Paladin"; // full boon for the devout
            float power = devout ? 1f : 0.5f;                  // everyone else gets half
            // With no status-effect manager the blessing cannot double the power.
            if (p.GetSEMan() != null && p.GetSEMan().HaveStatusEffect(BlessingHash))
            {
                power *= 2f; // prayer blessing: doubled while active
            }
            return power;
        }
    }
}
