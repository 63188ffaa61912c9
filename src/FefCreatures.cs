/*
 * Turns a Valheim Character or prefab name into a FefProfile. The profile holds a D&D-style
 * challenge rating, creature type, alignment, six ability modifiers, damage and condition
 * immunities, resistances and vulnerabilities, and legendary and magic-resistance flags. Of and
 * ForPrefab look the prefab name up in a shared static cache and call Build only on a miss, so
 * every caller asking about the same prefab gets the same profile object. Build tries three
 * sources in order: a FefBestiary entry, then the Vanilla table, then an estimate from the
 * character's health, faction and boss flag. Each path sets the CR before ApplyArchetype scales
 * modifiers from it, adds type defaults, and then lets the entry's own trait or modifier string
 * override them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    // Lazy per-prefab combat profiles (cached).
    public static class FefCreatures
    {
        /// <summary>
        /// Produces the cache key for a character. If Utils.GetPrefabName throws, the GameObject's
        /// own name is used instead.
        /// </summary>
        public static string PrefabOf(Character c)
        {
            if (c == null) { return null; }
            try { return Utils.GetPrefabName(c.gameObject); } catch { return c.name; }
        }

        /// <summary>
        /// Characters whose prefab name comes back null are all keyed as "?", so they share one
        /// profile built from the first such character seen. The cached instance itself is
        /// returned, not a copy, so any change made to it is seen by every later caller for that
        /// prefab.
        /// </summary>
        public static FefProfile Of(Character c)
        {
            if (c == null) { return null; }
            string prefab = PrefabOf(c) ?? "?";
            FefProfile p;
            if (s_cache.TryGetValue(prefab, out p)) { return p; }
            p = Build(c, prefab);
            s_cache[prefab] = p;
            return p;
        }

        /// <summary>
        /// Shares the cache with Of but starts from a name with no live character; the prefab's
        /// Character component is fetched from ZNetScene when the scene exists. If the scene or
        /// prefab is absent, Build runs with a null character, so the display name is the prefab
        /// string and an unlisted prefab gets the no-health estimate of CR 1. That result is cached
        /// too and is not rebuilt on later calls.
        /// </summary>
        public static FefProfile ForPrefab(string prefab)
        {
            if (prefab == null) { return null; }
            FefProfile p;
            if (s_cache.TryGetValue(prefab, out p)) { return p; }
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            p = Build(go != null ? go.GetComponent<Character>() : null, prefab);
            s_cache[prefab] = p;
            return p;
        }

        private static FefProfile Build(Character c, string prefab)
        {
            FefProfile p = new FefProfile();
            // The localized in-game name is only the default; a bestiary entry replaces it with
            // its own Name below.
            p.Name = c != null ? Localization.instance.Localize(c.m_name) : prefab;

            // Order matters here: CR must be parsed before ApplyArchetype scales modifiers with
            // it. ParseKind must set Type before ArchetypeFor and ApplyTypeDefaults read it.
            // ApplyValheimMods runs after the type defaults so the entry's modifiers replace them
            // per damage type.
            FefMonsterDef def = FefBestiary.ByPrefab(prefab);
            if (def != null)
            {
                p.FromBestiary = true;
                p.Name = def.Name;
                p.Cr = ParseCr(def.Cr);
                ParseKind(def.Kind, p);
                ApplyArchetype(p, ArchetypeFor(p.Type, def));
                ApplyTypeDefaults(p);
                ApplyValheimMods(p, def.Mods);
                // Legendary is assigned rather than only switched on, so StormGiant and IronGolem
                // get false at this point. The epic check further down can still set it to true.
                // All three Ids get magic resistance.
                if (def.Id == "Lich" || def.Id == "StormGiant" || def.Id == "IronGolem")
                {
                    p.Legendary = def.Id == "Lich";
                    p.MagicResistance = true;
                }
                // EndsWith makes this a suffix match, so StormGiant and any other Id ending in
                // Giant gain CON and WIS save proficiencies.
                if (def.Id == "Lich" || def.Id == "Treant" || def.Id.EndsWith("Giant"))
                {
                    p.SaveProfs.Add(Abil.CON);
                    p.SaveProfs.Add(Abil.WIS);
                }
                // exact SRD ability scores for the signature monsters (the archetype
                // approximation is kept for everything else)
                int[] srd;
                // For listed Ids the archetype estimate is replaced wholesale. Clone gives the
                // profile its own array, so writing to p.Mods cannot alter the shared SrdMods
                // entry.
                if (SrdMods.TryGetValue(def.Id, out srd)) { p.Mods = (int[])srd.Clone(); }
                // AdultWhiteDragon and any Id that FefEpicBosses reports as epic become legendary
                // with DEX, CON, WIS and CHA saves, whatever the earlier blocks set.
                if (def.Id == "AdultWhiteDragon" || FefEpicBosses.IsEpic(def.Id))
                {
                    p.Legendary = true;
                    p.SaveProfs.Add(Abil.DEX);
                    p.SaveProfs.Add(Abil.CON);
                    p.SaveProfs.Add(Abil.WIS);
                    p.SaveProfs.Add(Abil.CHA);
                }
                return p;
            }

            // non-bestiary vanilla creatures
            ValueTuple<CreatureType, float, string, char, string> vt;
            // Tuple fields are type, CR, alignment code, archetype letter and trait string.
            // ApplyTypeDefaults runs before ParseTraits so the table's traits have the last word.
            // For example, Skeleton first gets the Undead defaults of poison immunity, necrotic
            // resistance and radiant vulnerability, then adds bludgeoning vulnerability and two
            // more condition immunities from its string.
            if (Vanilla.TryGetValue(prefab, out vt))
            {
                p.Type = vt.Item1; p.Cr = vt.Item2; p.Alignment = vt.Item3;
                ApplyArchetype(p, vt.Item4);
                ApplyTypeDefaults(p);
                ParseTraits(p, vt.Item5);
                // Legendary is only known once ParseTraits has read an "L" token, so this check
                // comes after it. Entries such as Eikthyr or Dragon get STR, CON and WIS saves.
                if (p.Legendary) { p.SaveProfs.Add(Abil.STR); p.SaveProfs.Add(Abil.CON); p.SaveProfs.Add(Abil.WIS); }
                return p;
            }

            // unknown / tamed animal / anything else: infer from numbers.
            float hpMax = c != null ? Mathf.Max(1f, c.GetMaxHealth()) : 50f;
            // With no live character, 50 HP is assumed, giving 50/60*2 = 1.67, rounded to 2,
            // halved to CR 1. With 200 max HP: 6.67 rounds to 7, giving CR 3.5. With 10 HP: 0.33
            // rounds to 0 and is clamped up to 0.125. Any result above 20 is capped at 20.
            p.Cr = Mathf.Clamp(Mathf.Round(hpMax / 60f * 2f) / 2f, 0.125f, 20f);
            // Without a character, Type and Alignment keep whatever FefProfile starts with.
            // Otherwise the faction decides: AnimalsVeg sets only the type, and any faction not
            // listed becomes a neutral-evil monstrosity.
            if (c != null)
            {
                switch (c.m_faction)
                {
                    case Character.Faction.Undead: p.Type = CreatureType.Undead; p.Alignment = "NE"; break;
                    case Character.Faction.Demon:  p.Type = CreatureType.Fiend; p.Alignment = "CE"; break;
                    case Character.Faction.AnimalsVeg: p.Type = CreatureType.Beast; break;
                    case Character.Faction.Dverger: p.Type = CreatureType.Humanoid; p.Alignment = "LN"; break;
                    default: p.Type = CreatureType.Monstrosity; p.Alignment = "NE"; break;
                }
                // Bosses are legendary and at least CR 8 regardless of the health-based estimate.
                if (c.IsBoss()) { p.Legendary = true; p.Cr = Mathf.Max(p.Cr, 8f); }
            }
            // Every inferred creature gets the brawler spread; type defaults still apply for the
            // faction-derived type.
            ApplyArchetype(p, 'B');
            ApplyTypeDefaults(p);
            return p;
        }

        /// <summary>
        /// Reads CR text in the invariant culture. "1/4" gives 0.25 and "10" gives 10. Null, empty
        /// or unparsable plain text gives 1. A fraction whose parts fail to parse, or whose
        /// denominator is zero or negative, gives 0.25.
        /// </summary>
        public static float ParseCr(string cr)
        {
            if (string.IsNullOrEmpty(cr)) { return 1f; }
            if (cr.Contains("/"))
            {
                // Only the first two pieces are read, so "1/2/3" parses as 0.5; text with a slash
                // but nothing after it fails the parse and falls to 0.25.
                string[] parts = cr.Split('/');
                float np, dp;
                if (float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out np) &&
                    float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out dp) && dp > 0f)
                { return np / dp; }
                return 0.25f;
            }
            float v;
            return float.TryParse(cr, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 1f;
        }

        private static void ParseKind(string kind, FefProfile p)
        {
            // Matching is by lower-cased substring. The first CreatureType value, in enum
            // declaration order, whose name appears anywhere in the text wins. If none appears,
            // Type is left unchanged.
            string low = (kind ?? "").ToLowerInvariant();
            foreach (CreatureType t in Enum.GetValues(typeof(CreatureType)))
            {
                if (low.Contains(t.ToString().ToLowerInvariant())) { p.Type = t; break; }
            }
            // The alignment is whatever follows the last comma. In "..., lawful evil" that is
            // "lawful evil", giving "LE"; with no comma the text is empty and the code becomes
            // "U".
            int comma = low.LastIndexOf(',');
            string align = comma >= 0 ? low.Substring(comma + 1).Trim() : "";
            p.Alignment = AlignmentCode(align);
        }

        /// <summary>
        /// Maps free text to an alignment code. "chaotic evil" gives "CE", "lawful neutral" gives
        /// "LN", "neutral good" gives "NG" and plain "neutral" gives "N". Empty text or any mention
        /// of unaligned gives "U", and text containing "any evil" gives "NE" before the axis checks
        /// run.
        /// </summary>
        public static string AlignmentCode(string text)
        {
            text = (text ?? "").ToLowerInvariant().Trim();
            if (text.Length == 0 || text.Contains("unaligned")) { return "U"; }
            if (text.Contains("any evil")) { return "NE"; }
            // Lawful is tested before chaotic and good before evil, so text naming both words of
            // an axis takes the first one tested.
            string law = text.Contains("lawful") ? "L" : text.Contains("chaotic") ? "C" : "N";
            string good = text.Contains("good") ? "G" : text.Contains("evil") ? "E" : "N";
            if (law == "N" && good == "N") { return "N"; }
            return law + good;
        }

        // ---- stat archetypes (SRD-approximation) ------------------------------

        private static char ArchetypeFor(CreatureType t, FefMonsterDef d)
        {
            // Picks the archetype letter for ApplyArchetype from the type set by ParseKind and the
            // bestiary entry. Types with no case here, such as Plant or Aberration, fall through
            // to brawler.
            switch (t)
            {
                case CreatureType.Construct:
                case CreatureType.Ooze:
                    return 'M';
                case CreatureType.Undead:
                    // The five undead Ids listed get the sly DEX/CHA spread; every other undead is
                    // a brawler.
                    return d.Id == "Lich" || d.Id == "Banshee" || d.Id == "Specter" || d.Id == "Shadow" || d.Id == "WillOWisp" ? 'S' : 'B';
                case CreatureType.Giant:
                case CreatureType.Dragon:
                    return 'B';
                case CreatureType.Beast:
                case CreatureType.Monstrosity:
                    // Beasts and monstrosities switch on the bestiary Scale: 1.2 or more is
                    // brawler, anything smaller is agile.
                    return d.Scale >= 1.2f ? 'B' : 'A';
                case CreatureType.Humanoid:
                    // Humanoid Ids containing "Shaman" (case-sensitive) are casters; other
                    // humanoids are agile.
                    return d.Id.Contains("Shaman") ? 'C' : 'A';
                case CreatureType.Fiend:
                case CreatureType.Celestial:
                case CreatureType.Fey:
                case CreatureType.Elemental:
                    return 'S';
                default:
                    return 'B';
            }
        }

        // mods order: STR DEX CON INT WIS CHA
        private static void ApplyArchetype(FefProfile p, char arch)
        {
            // n grows with CR and is clamped to 0..8. CR 5 gives round(2.67) = 3, so the brawler
            // modifiers are {4, 0, 3, -2, 0, -1}. CR 24 gives 9, clamped to 8. Entries without n
            // stay fixed, so only each archetype's signature abilities scale with CR.
            int n = Mathf.Clamp(Mathf.RoundToInt(1f + p.Cr / 3f), 0, 8);
            // An archetype letter the switch does not handle leaves all six modifiers at 0.
            int[] m = new int[6];
            switch (arch)
            {
                case 'B': m = new[] { n + 1, 0, n, -2, 0, -1 }; break;     // brawler STR/CON
                case 'A': m = new[] { n - 1, n + 1, n - 1, -1, 1, -1 }; break; // agile  DEX
                case 'C': m = new[] { -1, 1, n - 1, n, n, n - 1 }; break;  // caster  INT/WIS
                case 'M': m = new[] { n, -2, n + 1, -5, -3, -5 }; break;   // mindless STR/CON
                case 'S': m = new[] { -2, n + 1, 0, 0, n - 1, n }; break;  // sly    DEX/CHA
            }
            p.Mods = m;
        }

        private static void ApplyTypeDefaults(FefProfile p)
        {
            // Only adds entries and never removes them, so whatever ParseTraits or
            // ApplyValheimMods applies afterwards decides the final state of each damage type they
            // mention. Types without a case, such as Beast, Giant or Humanoid, get nothing here.
            switch (p.Type)
            {
                case CreatureType.Undead:
                    p.Immune.Add(Dmg5.Poison);
                    p.Resist.Add(Dmg5.Necrotic);
                    p.Vuln.Add(Dmg5.Radiant);
                    p.CondImmune.Add(Cond.Poisoned);
                    break;
                case CreatureType.Construct:
                    p.Immune.Add(Dmg5.Poison);
                    p.Immune.Add(Dmg5.Psychic);
                    p.CondImmune.Add(Cond.Charmed);
                    p.CondImmune.Add(Cond.Frightened);
                    p.CondImmune.Add(Cond.Paralyzed);
                    p.CondImmune.Add(Cond.Petrified);
                    p.CondImmune.Add(Cond.Poisoned);
                    break;
                case CreatureType.Ooze:
                    p.CondImmune.Add(Cond.Blinded);
                    p.CondImmune.Add(Cond.Charmed);
                    p.CondImmune.Add(Cond.Deafened);
                    p.CondImmune.Add(Cond.Frightened);
                    p.CondImmune.Add(Cond.Prone);
                    break;
                case CreatureType.Elemental:
                    p.Immune.Add(Dmg5.Poison);
                    p.CondImmune.Add(Cond.Paralyzed);
                    p.CondImmune.Add(Cond.Petrified);
                    p.CondImmune.Add(Cond.Poisoned);
                    p.CondImmune.Add(Cond.Unconscious);
                    break;
                case CreatureType.Fiend:
                    p.Resist.Add(Dmg5.Cold);
                    p.Resist.Add(Dmg5.Fire);
                    p.Immune.Add(Dmg5.Poison);
                    p.CondImmune.Add(Cond.Poisoned);
                    break;
                case CreatureType.Celestial:
                    p.Resist.Add(Dmg5.Radiant);
                    p.CondImmune.Add(Cond.Charmed);
                    break;
                case CreatureType.Plant:
                    p.CondImmune.Add(Cond.Blinded);
                    p.CondImmune.Add(Cond.Deafened);
                    break;
                default:
                    break;
            }
        }

        // parse "r:poison,fire i:cold v:radiant c:charmed MR L"  → resist/immune/vuln/condition-immune
        private static void ParseTraits(FefProfile p, string traits)
        {
            // Tokens are split on single spaces. L and MR set flags; any other token without a
            // colon, including empty tokens from doubled spaces, is skipped. Each listed name is
            // matched case-insensitively against Dmg5 or Cond, and unknown names or kind letters
            // do nothing.
            if (string.IsNullOrEmpty(traits)) { return; }
            foreach (string tok in traits.Split(' '))
            {
                if (tok == "L") { p.Legendary = true; continue; }
                if (tok == "MR") { p.MagicResistance = true; continue; }
                int colon = tok.IndexOf(':');
                if (colon < 0) { continue; }
                string kind = tok.Substring(0, colon);
                string[] names = tok.Substring(colon + 1).Split(',');
                foreach (string n in names)
                {
                    Dmg5 d;
                    // For "c:" lists only condition names are tried; a damage name there is
                    // silently ignored.
                    if (kind == "c")
                    {
                        Cond cn;
                        if (TryCond(n, out cn)) { p.CondImmune.Add(cn); }
                    }
                    else if (TryDmg(n, out d))
                    {
                        // Each kind clears the conflicting category: r removes a vulnerability, i
                        // removes resistance and vulnerability, and v removes a resistance. An
                        // existing immunity survives r and v. So "i:necrotic" on an Undead turns
                        // its default necrotic resistance into an immunity.
                        if (kind == "r") { p.Resist.Add(d); p.Vuln.Remove(d); }
                        else if (kind == "i") { p.Immune.Add(d); p.Resist.Remove(d); p.Vuln.Remove(d); }
                        else if (kind == "v") { p.Vuln.Add(d); p.Resist.Remove(d); }
                    }
                }
            }
        }

        // Valheim-style "damagetype:modifier" pairs from a bestiary entry override the type defaults.
        private static void ApplyValheimMods(FefProfile p, string mods)
        {
            // Input is comma-separated key:value pairs. For example, "fire:weak, frost:immune"
            // makes fire a vulnerability and cold an immunity. Keys are Valheim damage names
            // mapped to Dmg5: frost to Cold, spirit to Radiant, and blunt, slash and pierce to the
            // physical types. Unknown keys and pairs without exactly one colon are skipped.
            if (string.IsNullOrEmpty(mods)) { return; }
            foreach (string pair in mods.Split(','))
            {
                string[] kv = pair.Split(':');
                if (kv.Length != 2) { continue; }
                Dmg5 d;
                switch (kv[0].Trim().ToLowerInvariant())
                {
                    case "fire": d = Dmg5.Fire; break;
                    case "frost": d = Dmg5.Cold; break;
                    case "lightning": d = Dmg5.Lightning; break;
                    case "poison": d = Dmg5.Poison; break;
                    case "spirit": d = Dmg5.Radiant; break;
                    case "blunt": d = Dmg5.Bludgeoning; break;
                    case "slash": d = Dmg5.Slashing; break;
                    case "pierce": d = Dmg5.Piercing; break;
                    default: continue;
                }
                string v = kv[1].Trim().ToLowerInvariant();
                // Each mentioned type is first cleared from all three sets, so a value matching
                // none of the checks below, such as "normal", removes any type default for that
                // damage.
                p.Resist.Remove(d);
                p.Immune.Remove(d);
                p.Vuln.Remove(d);
                // Checks run in this order by substring: immune or exactly "ignore", then weak,
                // then resist. So a value such as "veryweak" counts as weak.
                if (v.Contains("immune") || v == "ignore") { p.Immune.Add(d); }
                else if (v.Contains("weak")) { p.Vuln.Add(d); }
                else if (v.Contains("resist")) { p.Resist.Add(d); }
            }
        }

        /// <summary>
        /// Case-insensitive match against the enum names. A name equal to None sets t to None but
        /// returns false, so None is never added through ParseTraits.
        /// </summary>
        public static bool TryDmg(string name, out Dmg5 t)
        {
            foreach (Dmg5 d in Enum.GetValues(typeof(Dmg5)))
            {
                if (string.Equals(d.ToString(), name, StringComparison.OrdinalIgnoreCase)) { t = d; return d != Dmg5.None; }
            }
            t = Dmg5.None;
            return false;
        }

        /// <summary>
        /// On a miss the out value is Blinded and false is returned, so callers must check the
        /// result rather than the out value.
        /// </summary>
        public static bool TryCond(string name, out Cond c)
        {
            foreach (Cond x in Enum.GetValues(typeof(Cond)))
            {
                if (string.Equals(x.ToString(), name, StringComparison.OrdinalIgnoreCase)) { c = x; return true; }
            }
            c = Cond.Blinded;
            return false;
        }

        /// <summary>
        /// Both exclude players, and for any other character they build and cache a profile through
        /// Of as a side effect.
        /// </summary>
        public static bool IsUndead(Character c) { return c != null && !c.IsPlayer() && Of(c)?.Type == CreatureType.Undead; }
        public static bool IsType(Character c, CreatureType t) { return c != null && !c.IsPlayer() && Of(c)?.Type == t; }

        /// <summary>
        /// Joins parts with "; ". CR, type and the long alignment come first. Then come only the
        /// non-empty sets, in the order vulnerable, resists, immune, condition immunities, followed
        /// by the legendary and magic-resistance flags. Names are lower-cased enum names, for
        /// example "immune: poison".
        /// </summary>
        public static string Summary(FefProfile p)
        {
            List<string> bits = new List<string>();
            bits.Add("CR " + p.CrText + " " + p.TypeText + ", " + FefAlignment.Long(p.Alignment));
            if (p.Vuln.Count > 0) { bits.Add("vulnerable: " + string.Join(", ", p.Vuln.Select(d => d.ToString().ToLowerInvariant()))); }
            if (p.Resist.Count > 0) { bits.Add("resists: " + string.Join(", ", p.Resist.Select(d => d.ToString().ToLowerInvariant()))); }
            if (p.Immune.Count > 0) { bits.Add("immune: " + string.Join(", ", p.Immune.Select(d => d.ToString().ToLowerInvariant()))); }
            if (p.CondImmune.Count > 0) { bits.Add("can't be " + string.Join(", ", p.CondImmune.Select(d => d.ToString().ToLowerInvariant()))); }
            if (p.Legendary) { bits.Add("legendary"); }
            if (p.MagicResistance) { bits.Add("magic resistance"); }
            return string.Join("; ", bits);
        }

        // prefab → (type, CR, alignment, archetype, traits)
        private static readonly Dictionary<string, ValueTuple<CreatureType, float, string, char, string>> Vanilla =
            new Dictionary<string, ValueTuple<CreatureType, float, string, char, string>>(StringComparer.OrdinalIgnoreCase)
        {
            { "Boar",      new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Beast, 0.125f, "U", 'B', "") },
            { "Boar_piggy", new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Beast, 0f, "U", 'A', "") },
            { "Deer",      new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Beast, 0f, "U", 'A', "") },
            { "Neck",      new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Beast, 0.125f, "U", 'A', "") },
            { "Greyling",  new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Plant, 0.125f, "NE", 'A', "v:fire") },
            { "Hare",      new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Beast, 0f, "U", 'A', "") },
            { "Chicken",   new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Beast, 0f, "U", 'A', "") },
            { "Hen",       new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Beast, 0f, "U", 'A', "") },
            { "Eikthyr",   new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Monstrosity, 5f, "N", 'B', "i:lightning c:frightened,charmed L") },
            { "Greydwarf", new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Plant, 0.25f, "NE", 'A', "v:fire") },
            { "Greydwarf_Elite", new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Plant, 2f, "NE", 'B', "v:fire") },
            { "Greydwarf_Shaman", new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Plant, 1f, "NE", 'C', "v:fire") },
            { "Troll",     new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Giant, 5f, "CE", 'B', "") },
            { "Troll_Summoned", new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Giant, 5f, "CE", 'B', "") },
            { "Skeleton",  new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Undead, 0.25f, "LE", 'M', "i:poison r:necrotic v:radiant,bludgeoning c:poisoned,frightened,charmed") },
            { "Skeleton_NoArcher", new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Undead, 0.25f, "LE", 'M', "i:poison r:necrotic v:radiant,bludgeoning c:poisoned,frightened,charmed") },
            { "Skeleton_Poison", new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Undead, 1f, "LE", 'M', "i:poison r:necrotic v:radiant,bludgeoning c:poisoned,frightened,charmed") },
            { "Skeleton_Hildir", new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Undead, 4f, "LE", 'B', "i:poison r:necrotic v:radiant c:poisoned,frightened,charmed") },
            { "Ghost",     new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Undead, 1f, "CE", 'S', "i:poison,necrotic,cold r:acid,fire,lightning,thunder,bludgeoning,piercing,slashing v:radiant c:poisoned,charmed,frightened,grappled,paralyzed,petrified,prone,restrained") },
            { "gd_king",   new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Plant, 8f, "NE", 'B', "v:fire r:bludgeoning,piercing c:charmed,frightened,blinded,deafened L") },
            { "Bjorn",     new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Beast, 2f, "U", 'B', "") },
            { "Draugr",    new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Undead, 0.5f, "NE", 'B', "i:poison r:necrotic v:radiant c:poisoned") },
            { "Draugr_Ranged", new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Undead, 0.5f, "NE", 'A', "i:poison r:necrotic v:radiant c:poisoned") },
            { "Draugr_Elite", new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Undead, 3f, "NE", 'B', "i:poison r:necrotic v:radiant c:poisoned,frightened") },
            { "Blob",      new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Ooze, 0.5f, "U", 'M', "i:acid,poison c:blinded,charmed,deafened,frightened,prone") },
            { "BlobElite", new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Ooze, 2f, "U", 'M', "i:acid,poison c:blinded,charmed,deafened,frightened,prone") },
            { "Leech",     new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Beast, 0.25f, "U", 'A', "") },
            { "Surtling",  new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Elemental, 1f, "CN", 'A', "i:fire,poison v:cold c:poisoned,paralyzed,petrified,unconscious") },
            { "Wraith",    new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Undead, 5f, "NE", 'S', "i:poison,necrotic r:acid,cold,fire,lightning,thunder,bludgeoning,piercing,slashing v:radiant c:charmed,grappled,paralyzed,petrified,poisoned,prone,restrained") },
            { "Abomination", new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Plant, 6f, "NE", 'B', "v:fire r:piercing c:blinded,deafened") },
            { "Bonemass",  new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Ooze, 10f, "NE", 'B', "i:poison,acid r:necrotic v:radiant c:blinded,charmed,deafened,frightened,poisoned,prone L") },
            { "Unbjorn",   new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Beast, 3f, "U", 'B', "") },
            { "Wolf",      new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Beast, 1f, "U", 'A', "") },
            { "Wolf_cub",  new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Beast, 0f, "U", 'A', "") },
            { "Fenring",   new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Monstrosity, 3f, "CE", 'A', "r:bludgeoning,piercing,slashing") },
            { "Fenring_Cultist", new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Humanoid, 4f, "CE", 'C', "r:fire") },
            { "Fenring_Cultist_Hildir", new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Humanoid, 6f, "CE", 'C', "r:fire c:frightened") },
            { "StoneGolem", new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Construct, 8f, "U", 'M', "i:poison,psychic r:piercing,slashing c:charmed,frightened,paralyzed,petrified,poisoned MR") },
            { "Hatchling", new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Dragon, 2f, "CE", 'A', "i:cold v:fire") },
            { "Ulv",       new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Monstrosity, 3f, "NE", 'A', "") },
            { "Bat",       new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Beast, 0f, "U", 'A', "") },
            { "Dragon",    new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Dragon, 13f, "CE", 'B', "i:cold v:fire c:frightened,charmed L") },
            { "Goblin",    new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Humanoid, 2f, "CE", 'A', "") },
            { "GoblinArcher", new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Humanoid, 2f, "CE", 'A', "") },
            { "GoblinBrute", new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Humanoid, 4f, "CE", 'B', "") },
            { "GoblinShaman", new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Humanoid, 3f, "CE", 'C', "r:fire") },
            { "GoblinBruteBros", new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Humanoid, 6f, "CE", 'B', "c:frightened") },
            { "GoblinShaman_Hildir", new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Humanoid, 6f, "CE", 'C', "r:fire c:frightened") },
            { "Deathsquito", new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Beast, 1f, "U", 'A', "") },
            { "Lox",       new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Beast, 3f, "U", 'B', "") },
            { "Lox_Calf",  new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Beast, 0.25f, "U", 'B', "") },
            { "BlobTar",   new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Ooze, 2f, "U", 'M', "i:acid,poison v:fire c:blinded,charmed,deafened,frightened,prone") },
            { "GoblinKing", new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Undead, 16f, "CE", 'C', "i:poison,fire r:necrotic,cold v:radiant c:charmed,frightened,poisoned L MR") },
            { "Seeker",    new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Aberration, 5f, "NE", 'A', "") },
            { "SeekerBrute", new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Aberration, 7f, "NE", 'B', "r:piercing,slashing") },
            { "SeekerBrood", new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Aberration, 0.5f, "NE", 'M', "") },
            { "Gjall",     new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Aberration, 9f, "NE", 'B', "") },
            { "Tick",      new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Beast, 0.5f, "U", 'M', "") },
            { "Dverger",   new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Humanoid, 4f, "LN", 'B', "") },
            { "DvergerMage", new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Humanoid, 5f, "LN", 'C', "") },
            { "DvergerMageFire", new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Humanoid, 5f, "LN", 'C', "r:fire") },
            { "DvergerMageIce", new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Humanoid, 5f, "LN", 'C', "r:cold") },
            { "DvergerMageSupport", new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Humanoid, 5f, "LN", 'C', "") },
            { "SeekerQueen", new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Aberration, 18f, "NE", 'B', "r:poison c:charmed,frightened,blinded L MR") },
            { "Charred_Melee", new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Undead, 6f, "NE", 'B', "i:fire,poison v:radiant,cold c:poisoned,frightened") },
            { "Charred_Archer", new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Undead, 6f, "NE", 'A', "i:fire,poison v:radiant,cold c:poisoned,frightened") },
            { "Charred_Mage", new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Undead, 7f, "NE", 'C', "i:fire,poison v:radiant,cold c:poisoned,frightened") },
            { "Charred_Twitcher", new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Undead, 4f, "NE", 'A', "i:fire,poison v:radiant c:poisoned,frightened") },
            { "Morgen",    new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Fiend, 10f, "CE", 'B', "i:poison r:cold,fire,lightning c:poisoned MR") },
            { "FallenValkyrie", new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Celestial, 12f, "NE", 'S', "r:radiant,necrotic c:charmed,frightened") },
            { "Volture",   new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Beast, 4f, "U", 'A', "") },
            { "Asksvin",   new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Beast, 5f, "U", 'B', "") },
            { "BlobLava",  new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Elemental, 5f, "U", 'M', "i:fire,poison,acid v:cold c:blinded,charmed,deafened,frightened,prone,poisoned") },
            { "BonemawSerpent", new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Monstrosity, 12f, "U", 'B', "r:fire") },
            { "Fader",     new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Dragon, 20f, "CE", 'B', "i:fire c:frightened,charmed,poisoned L MR") },
            { "Serpent",   new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Monstrosity, 8f, "U", 'B', "") },
            { "JotunWarrior", new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Giant, 12f, "NE", 'B', "i:cold c:frightened") },
            { "JotunWarriorDualWield", new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Giant, 12f, "NE", 'B', "i:cold c:frightened") },
            { "JotunWitch", new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Giant, 11f, "NE", 'C', "i:cold r:lightning MR") },
            { "TrollFrost", new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Giant, 9f, "CE", 'B', "i:cold") },
            { "Elaking",   new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Monstrosity, 7f, "NE", 'A', "c:blinded BS") },
            { "ElakingLantern", new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Monstrosity, 7f, "NE", 'A', "c:blinded BS") },
            { "ElakingMole", new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Monstrosity, 10f, "NE", 'B', "c:blinded BS r:bludgeoning") },
            { "Moose",     new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Beast, 2f, "U", 'B', "") },
            { "Moose_calf", new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Beast, 0.25f, "U", 'A', "") },
            { "BlobFrost", new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Ooze, 3f, "U", 'M', "i:cold,acid,poison c:blinded,charmed,deafened,frightened,prone") },
            { "FrostWisp", new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Elemental, 2f, "N", 'S', "i:cold,poison c:poisoned,paralyzed,petrified,prone") },
            { "Greydwarf_Frozen", new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Plant, 4f, "NE", 'A', "i:cold v:fire") },
            { "Greydwarf_Shaman_Frozen", new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Plant, 5f, "NE", 'C', "i:cold v:fire") },
            { "Skeleton_DeepNorth", new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Undead, 6f, "LE", 'M', "i:poison,cold r:necrotic v:radiant,bludgeoning c:poisoned,frightened,charmed") },
            { "GoblinDeepNorth", new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Humanoid, 8f, "CE", 'B', "r:cold") },
            { "DvergerDeepNorth", new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Humanoid, 10f, "LN", 'B', "r:cold") },
            { "FrozenKing", new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Giant, 24f, "CE", 'B', "i:cold,poison c:frightened,charmed,poisoned,paralyzed L MR") },
            { "FrozenKing_p2", new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Giant, 24f, "CE", 'B', "i:cold,poison c:frightened,charmed,poisoned,paralyzed L MR") },
            { "FrozenKing_p3", new ValueTuple<CreatureType, float, string, char, string>(CreatureType.Giant, 26f, "CE", 'B', "i:cold,poison c:frightened,charmed,poisoned,paralyzed L MR") },
        };

        // Exact SRD ability scores for the signature monsters; tuple order = STR DEX CON INT WIS CHA.
        public static readonly Dictionary<string, int[]> SrdMods = new Dictionary<string, int[]>
        {
            { "GreenHag", new[] { 4, 1, 3, 1, 2, 2 } },
            { "AdultWhiteDragon", new[] { 6, 0, 6, -1, 1, 1 } },
            { "AdultRedDragon", new[] { 7, 0, 6, 2, 1, 4 } },
            { "AdultBlueDragon", new[] { 7, 0, 6, 2, 1, 4 } },
            { "AdultGreenDragon", new[] { 7, 0, 6, 2, 1, 4 } },
            { "AdultBlackDragon", new[] { 7, 0, 6, 2, 1, 4 } },
            { "AdultBrassDragon", new[] { 7, 0, 6, 2, 1, 4 } },
            { "AdultBronzeDragon", new[] { 7, 0, 6, 2, 1, 4 } },
            { "AdultCopperDragon", new[] { 7, 0, 6, 2, 1, 4 } },
            { "AdultGoldDragon", new[] { 7, 0, 6, 2, 1, 4 } },
            { "AdultSilverDragon", new[] { 7, 0, 6, 2, 1, 4 } },
            { "AncientRedDragon", new[] { 9, 0, 8, 3, 2, 5 } },
            { "AncientBlueDragon", new[] { 9, 0, 8, 3, 2, 5 } },
            { "AncientGreenDragon", new[] { 9, 0, 8, 3, 2, 5 } },
            { "AncientBlackDragon", new[] { 9, 0, 8, 3, 2, 5 } },
            { "AncientBrassDragon", new[] { 9, 0, 8, 3, 2, 5 } },
            { "AncientBronzeDragon", new[] { 9, 0, 8, 3, 2, 5 } },
            { "AncientCopperDragon", new[] { 9, 0, 8, 3, 2, 5 } },
            { "AncientGoldDragon", new[] { 9, 0, 8, 3, 2, 5 } },
            { "AncientSilverDragon", new[] { 9, 0, 8, 3, 2, 5 } },
            { "AncientWhiteDragon", new[] { 9, 0, 8, 3, 2, 5 } },
            { "Kraken", new[] { 10, 0, 7, 6, 4, 5 } },
            { "PurpleWorm", new[] { 9, -2, 6, -5, -1, -3 } },
            { "Tarrasque", new[] { 10, 0, 10, -4, 0, 0 } },
        };

        /// <summary>
        /// Maps a prefab name to its built profile. Keys use default case-sensitive string
        /// comparison, unlike the Vanilla table. Entries are added by Of and ForPrefab and never
        /// removed in this class.
        /// </summary>
        private static readonly Dictionary<string, FefProfile> s_cache = new Dictionary<string, FefProfile>();
    }
}
