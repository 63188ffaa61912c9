using System;
using Jotunn.Entities;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Mod-facing API for mods that add spells.
    ///  - RegisterSpell() makes sure the built-in catalog exists first, then adds the
    ///    spell to the catalog and the casting access lists. Ids come from a dedicated
    ///    20000+ range.
    /// </summary>
    public static class FefApi
    {
        /// <summary>Register a spell into the catalog, book and casting path.</summary>
        /// <param name="key">Your internal name, e.g. "MySpell".</param>
        /// <param name="level">Spell level 0-9 (cantrips are 0).</param>
        /// <param name="classes">Class ids allowed to cast it, e.g. wizard, sorcerer, cleric.</param>
        /// <param name="cast">Effect callback. target may be null.</param>
        public static FairyAbility RegisterSpell(string key, string name, int level, string[] classes,
            TargetShape shape, float range, string desc, Action<Player, FefSpell, Character, Vector3> cast)
        {
            // Build must run first so that the built-in spells are in the catalog and index before
            // an external one is added next to them.
            FefSpellData.Build();  // make sure the built-in catalog exists before touching the index
            // Ids count up from 20000 in call order; there is no duplicate-key check, so
            // registering the same key twice gives two separate spells.
            var ab = (FairyAbility)s_next++;
            var d = new FefSpell
            {
                Id = ab, Key = key, Name = name, Level = level,
                Classes = classes ?? new string[0],
                Shape = shape, Range = range, Desc = desc, ApiCast = cast
            };
            // Adding the spell to All, to the external list and to the access lists keeps the
            // catalog, the book and the casting path in step; skipping one leaves the spell listed
            // but uncastable, or castable but unlisted.
            FefSpellData.All.Add(d);
            FefSpellData.AddExternal(d);
            SpellAccess.RegisterDataSpell(ab, level, d.Classes);
            return ab;
        }

        /// <summary>
        /// Not thread-safe; registration is expected to happen from one thread during load.
        /// </summary>
        static int s_next = 20000;
    }
}
