/*
 * Produces the player-facing text for each class's abilities, decides whether a player currently
 * qualifies for flight or Wild Shape, and resolves the icon for each Wild Shape picker button. A
 * description starts from a fixed sentence for the class and then appends the ward line taken from
 * the class catalogue. When FifthEd has a rules note for the class, phrases about rest limits and
 * Eitr costs are stripped and the note is appended. An icon lookup first tries a per-form
 * override, then falls back to the vanilla trophy item's icon through ObjectDB, and logs the
 * outcome once per species per session.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace FairyRace
{
    // Human-readable rundown of every fairy class's ability loadout
    public static class FairyClassAbilities
    {
        /// <summary>
        /// Returns null for any class without base text, even if that class has a ward. For
        /// Sorcerer the ward line reads, for example, " Draconic Bloodline (level N) - Elemental
        /// Affinity: resistance (one tier) to Fire damage.", where the kind is printed from the
        /// enum's name.
        /// </summary>
        public static string ClassAbilityDescription(string classId)
        {
            string c = ClassAbilityText(classId);
            if (c == null) return null;
            ClassDef def = ClassDefs.Get(classId);
            if (def != null && def.WardEffect != RaceDamageEffect.None)
            {
                // Any ward effect other than Immune is described as a one-tier resistance.
                string eff = def.WardEffect == RaceDamageEffect.Immune ? "Immunity" : "resistance (one tier)";
                c += " " + WardName(classId) + ": " + eff + " to " + def.WardKind + " damage.";
            }
            string rules = FifthEd.ClassRulesNote(classId);
            if (rules != null)
                c = Regex.Replace(c, @",? ?(once per rest|costs Eitr per swing|, once per rest)", "") + " " + rules;
            return c;
        }

        /// <summary>
        /// Only Sorcerer's label embeds a level, which is computed at call time by
        /// PlayerLevel.Phb(6). Every class other than Cleric, Druid and Sorcerer gets the generic
        /// label.
        /// </summary>
        static string WardName(string classId)
        {
            if (classId == "Cleric") return "Passive - Divine Ward";
            if (classId == "Druid") return "Passive - Nature's Ward";
            if (classId == "Sorcerer")
                return "Draconic Bloodline (level " + PlayerLevel.Phb(6) + ") - Elemental Affinity";
            return "Passive - Ward";
        }

        /// <summary>
        /// Matches the id exactly and is case-sensitive. The levels in the Sorcerer, Wizard and
        /// Runesmith sentences come from PlayerLevel.Phb at call time, so the text follows that
        /// mapping. Any unlisted id gives null.
        /// </summary>
        static string ClassAbilityText(string classId)
        {
            if (classId == "Barbarian") return "Z: toggle Rage (+25% damage dealt, once per rest). X: toggle Reckless Attack (level 2; +20% damage taken while on). Relentless Rage (level 11): a hit that would kill you while Raging leaves you at 1 HP on a Constitution save (DC 10, +5 each time until you rest).";
            if (classId == "Bard") return "Z: Bardic Inspiration - the nearest other player gets a d6 (d8 at 5, d10 at 10, d12 at 15) to add to their next attack roll or saving throw within 10 minutes. Song of Rest (level 2): a short rest heals more.";
            if (classId == "Cleric") return "Z: Heal Pulse - heal yourself and every nearby ally at once (Channel Divinity from level 2; Healing Word on a spell slot at level 1).";
            if (classId == "Druid") return "Z: open the Wild Shape picker (level 2) - transform into one of several vanilla creatures. X: cast Goodberry (a 1st-level spell you prepare; it spends a slot).";
            if (classId == "Fighter") return "Z: Second Wind - heal yourself, once per rest. X: Action Surge (level 2) - full stamina, attacks cost no stamina and deal 20% more for 6 s.";
            if (classId == "Monk") return "Z: toggle Stunning Strike (level 5; your next hits deal +15 blunt damage, heavy knockback, and briefly stun the target - costs Eitr per swing). X: Flurry of Blows (level 2, 1 ki) - your next two unarmed hits each add a martial arts die. Way of the Open Hand, level 6: Wholeness of Body on the class feature key. Passive - Unarmored Movement (level 2): +10% move speed while wearing no chest armor, rising to +30% at level 18.";
            if (classId == "Paladin") return "Z: Lay on Hands - heal a nearby ally or yourself. X: toggle Divine Smite (+15 spirit damage per hit, costs Eitr per swing). Passive aura ticks while nearby allies are present.";
            if (classId == "Ranger") return "Z: cast Hunter's Mark (a 1st-level spell, known from level 2; concentration) - your weapon hits on the marked creature deal an extra 1d6. +10% stealth.";
            if (classId == "Rogue") return "Z / X: Cunning Action (level 2) - Dash / Hide (Disengage on the class feature key). Reaction - Uncanny Dodge (level 5): halve the damage of a hit you take. +10% stealth (Reliable Talent).";
            if (classId == "Sorcerer") return "Z: cast your Fire Bolt cantrip (it counts as one of your cantrips known; learn it on the Spells tab). Dragon Wings (Draconic Bloodline, level " + PlayerLevel.Phb(14) + "): you can fly (flight key), and leathery dragon wings sprout while you're airborne.";
            if (classId == "Warlock") return "Z: Eldritch Blast (one of your cantrips known; learn it on the Spells tab) - fires 1-4 force bolts with knockback (more beams as you level: 2 at level 5, 3 at level 11, 4 at level 17). X: Otherworldly Leap (the invocation, level 9) - short teleport forward.";
            if (classId == "Wizard") return "Z: Warding Shield (School of Warding, level " + PlayerLevel.Phb(2) + "; absorbs the next 15 physical damage). X: Graviturgy Shove - push the enemy in front of you (short cooldown). Grim Harvest (School of Grave Arts): a self-heal on a kill.";
            if (classId == "Runesmith") return "Z: Eldritch Cannon (Siegesmith, level " + PlayerLevel.Phb(3) + ") - fires a heavy cannonball dealing pierce+blunt damage (scales with level) with strong knockback.";
            return null;
        }

        /// <summary>
        /// True if any one flight source applies: Sorcerer level at least PlayerLevel.Phb(14)
        /// together with the Draconic subclass, the subclass ladder, angel flight, an active Fly
        /// spell, or Radiant Soul. The || operator short-circuits, so the later checks are skipped
        /// once one returns true.
        /// </summary>
        public static bool ClassGrantsFlight(Player player)
        {
            bool draconic = FefPhbGates.Lvl(player, "Sorcerer") >= PlayerLevel.Phb(14) &&
                            Subclass.Is(player, "Draconic");
            return draconic || FefSubclassLadder.GrantsFlight(player) ||
                   FefSubclassLadder.AngelFlight(player) ||
                   FairyTraits.FlySpellActive(player) ||
                   FairyRaceAbilityState.RadiantSoulFlight(player);
        }

        public static bool ClassGrantsWildShape(Player player)
        {
            // Checks the class only; the level-2 gate mentioned in the Druid text is not checked
            // here.
            return PlayerClass.Get(player) == "Druid";
        }

        /// <summary>
        /// Computed once, when the type is initialized, from WildShapeDiagnostics.AllSpecies with
        /// "fish" removed; the original order is kept.
        /// </summary>
        public static readonly string[] WildShapePickerSpecies = System.Array.FindAll(
            WildShapeDiagnostics.AllSpecies, s => s != "fish");

        // Vanilla trophy item whose icon is shown on each Wild Shape species' picker button
        static readonly Dictionary<string, string> WildShapeTrophyNames = new Dictionary<string, string>
        {
            { "boar", "TrophyBoar" },
            { "bear", "TrophyBjorn" },
            { "wolf", "TrophyWolf" },
            { "deer", "TrophyDeer" },
            { "neck", "TrophyNeck" },
            { "lox", "TrophyLox" },
            { "moose", "TrophyMoose" },
            { "asksvin", "TrophyAsksvin" },
            { "volture", "TrophyVolture" },
            { "seal", "TrophySeal" },
        };

        // Diagnostic pass, one line per species per session - tells exactly which lookup step
        // fails (if any) instead of guessing why a button icon is missing.
        static readonly HashSet<string> WildShapeIconLogged = new HashSet<string>();

        /// <summary>
        /// Every failure path returns null, which gives a text-only button. Because the ObjectDB
        /// check comes first, even species with an override get no icon before ObjectDB exists.
        /// </summary>
        public static Sprite GetWildShapeIcon(string species)
        {
            if (ObjectDB.instance == null)
            {
                LogIconStep(species, "ObjectDB.instance is null (called before world load?)");
                return null;
            }

            // An override short-circuits the trophy lookup, and that success is not logged.
            Sprite overridden = FefWildShapeForms.Icon(species);
            if (overridden != null) return overridden;

            if (!WildShapeTrophyNames.TryGetValue(species, out string trophyName))
            {
                LogIconStep(species, "no vanilla trophy exists for this species (confirmed, not a lookup gap) - text-only button");
                return null;
            }

            // Resolves the trophy by its item prefab name. A species missing from
            // WildShapeTrophyNames never reaches this line.
            GameObject prefab = ObjectDB.instance.GetItemPrefab(trophyName);
            if (prefab == null)
            {
                LogIconStep(species, "ObjectDB.GetItemPrefab(\"" + trophyName + "\") returned null - wrong/unregistered item name");
                return null;
            }

            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            if (drop == null)
            {
                LogIconStep(species, "\"" + trophyName + "\" prefab has no ItemDrop component");
                return null;
            }

            if (drop.m_itemData == null)
            {
                LogIconStep(species, "\"" + trophyName + "\" prefab's ItemDrop.m_itemData is null");
                return null;
            }

            // The icon is returned even when it is null; only the log message tells the two cases
            // apart.
            Sprite icon = drop.m_itemData.GetIcon();
            LogIconStep(species, icon == null
                ? "\"" + trophyName + "\" resolved but GetIcon() returned null (m_icons empty?)"
                : "\"" + trophyName + "\" resolved - icon OK");
            return icon;
        }

        /// <summary>
        /// HashSet.Add returns false for a species already in the set, so only the first message
        /// for each species is logged. Any later, different failure for that species stays silent,
        /// because the static set is never cleared here.
        /// </summary>
        static void LogIconStep(string species, string message)
        {
            if (!WildShapeIconLogged.Add(species)) return;
            Jotunn.Logger.LogInfo("[WildShapeIcon] \"" + species + "\": " + message);
        }
    }
}
