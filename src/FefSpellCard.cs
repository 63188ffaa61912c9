/*
 * Builds and shows 5e-style spell cards. FefSpellCard gathers a spell's level, school, casting
 * time, range, components, duration, effect line, description and source lists into a Card. It
 * reads them from FefSpellData when that has the spell, and otherwise from the row in s_legacy;
 * s_comp supplies components and casting time for structured spells. FefSpellCardWindow picks the
 * spell to show each GUI frame: first a pinned spell, otherwise the hovered or selected spell on
 * the sheet's Spells tab. It caches the built Card until that spell changes and draws it with
 * IMGUI. The "fef spellcard" command pins a spell and prints the same card as text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// A spell card (5e): level, School, casting time, range, components, duration, the
    /// text, and where the spell is known from. The picked spell shows on the character
    /// sheet's spell page, and "fef spellcard <spell>" prints it.
    /// </summary>
    public static class FefSpellCard
    {
        /// <summary>"3rd", "2nd", "1st", "11th": ordinal spell levels.</summary>
        static string Ord(int n) => n == 1 ? "1st" : n == 2 ? "2nd" : n == 3 ? "3rd" : n + "th";

        /// <summary>The one-line school/level/duration header ("3rd-level evocation",
        /// or "Evocation cantrip"), used by the card and the admin "spell" command.</summary>
        public static string Header(FairyAbility id)
        {
            FefSpell sd;
            // No data, or a null entry, gives an empty header instead of a partial one.
            if (!FefSpellData.TryGet(id, out sd) || sd == null) return "";
            string school = (sd.School ?? "").ToLowerInvariant();
            // Cantrips keep the school's own casing ("Evocation cantrip"); leveled spells use the
            // lowercased school, so level 3 and "Evocation" give "3rd-level evocation".
            string kind = sd.Level == 0 ? sd.School + " cantrip" : Ord(sd.Level) + "-level " + school;
            if (sd.Ritual) kind += " (ritual)";
            var parts = new List<string> { "Range: " + RangeText(sd) };
            string effect = EffectText(sd);
            if (effect.Length > 0) parts.Add(effect);
            parts.Add(DurationText(sd));
            // what the material component costs, so the sheet and the commands
            // tell the same story
            if (!string.IsNullOrEmpty(sd.Component))
            {
                // The component is read as "Coins:<amount>", so "Coins:300" adds "a diamond worth
                // 300 coins (used up)". Any other prefix adds nothing, and only the first two
                // pieces are used.
                string[] comp = sd.Component.Split(':');
                if (comp.Length > 1 && comp[0] == "Coins")
                    parts.Add("Components: a diamond worth " + comp[1] + " coins (used up)");
            }
            // The kind is wrapped in italic tags, followed by the parts joined with two-space
            // pipes: range, then the effect if it is non-empty, then the duration.
            return "<i>" + kind + "</i>  |  " + string.Join("  |  ", parts.ToArray());
        }

        /// <summary>
        /// Turns the spell's shape and distances into range text with M, so Range 9 and Radius 6 as
        /// an Area give "9 m (6 m radius)".
        /// </summary>
        public static string RangeText(FefSpell sd)
        {
            switch (sd.Shape)
            {
                case TargetShape.Self: return "Self";
                case TargetShape.Aura: return "Self (" + M(sd.Radius) + " aura)";
                // A cone uses Range when it is positive and falls back to Radius, so a cone given
                // only Radius 4.5 still reads "Self (4.5 m cone)".
                case TargetShape.Cone: return "Self (" + M(sd.Range > 0 ? sd.Range : sd.Radius) + " cone)";
                case TargetShape.Line: return "Self (" + M(sd.Range) + " line)";
                case TargetShape.Area: return M(sd.Range) + (sd.Radius > 0 ? " (" + M(sd.Radius) + " radius)" : "");
                case TargetShape.Ally: return (sd.Range > 0 ? M(sd.Range) : "Touch") + ", an ally";
                // Any other shape with Range 0 or less is shown as "Touch".
                default: return sd.Range > 0 ? M(sd.Range) : "Touch";
            }
        }

        public static string DurationText(FefSpell sd)
        {
            // Duration is in seconds and is formatted by S, so 60 with concentration gives
            // "Concentration, up to 1 min". Without a positive duration only the concentration
            // flag decides the text.
            if (sd.Duration > 0) return (sd.Concentration ? "Concentration, up to " : "") + S(sd.Duration);
            return sd.Concentration ? "Concentration" : "Instantaneous";
        }

        public static string EffectText(FefSpell sd)
        {
            // Collects up to three notes: how the spell hits, its damage, and its condition. An
            // empty list joins to "", which callers test by Length.
            var notes = new List<string>();
            // A spell attack takes the first slot and hides any save. "(half)" is added only when
            // the spell deals damage and HalfOnSave is set.
            if (sd.SpellAttack) notes.Add("Spell attack");
            else if (sd.Save.HasValue) notes.Add(sd.Save.Value + " save" + (sd.Damage != Dmg5.None && sd.HalfOnSave ? " (half)" : ""));
            // Dice are shown only with a damage type other than None, for example "8d6 fire".
            if (!string.IsNullOrEmpty(sd.Dice) && sd.Damage != Dmg5.None) notes.Add(sd.Dice + " " + sd.Damage.ToString().ToLowerInvariant());
            // A condition can carry its length and a repeat-save note, for example a condition
            // name followed by " 1 min, save each turn".
            if (sd.Condition.HasValue) notes.Add(sd.Condition.Value + (sd.CondSeconds > 0 ? " " + S(sd.CondSeconds) : "") + (sd.RepeatSave ? ", save each turn" : ""));
            return string.Join("  |  ", notes.ToArray());
        }

        /// <summary>
        /// Formats metres with at most one decimal in the invariant culture, so 4.5 gives "4.5 m"
        /// and 9.0 gives "9 m".
        /// </summary>
        static string M(float m) => m.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " m";
        /// <summary>
        /// Picks the largest unit that fits: 5400 gives "1.5 h", 90 gives "1.5 min" and 30 gives
        /// "30 s". Below a minute the seconds are rounded to whole numbers.
        /// </summary>
        static string S(float s)
        {
            if (s >= 3600f) return (s / 3600f).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " h";
            if (s >= 60f) return (s / 60f).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " min";
            return s.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " s";
        }

        /// <summary>
        /// Parses "key=value;key=value" into a case-sensitive dictionary. Only the first '='
        /// splits, so values may hold more. Pieces without a key before '=' are skipped, and a
        /// repeated key keeps its last value.
        /// </summary>
        static Dictionary<string, string> Table(string s)
        {
            var d = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string line in s.Split(';'))
            {
                int eq = line.IndexOf('=');
                if (eq > 0) d[line.Substring(0, eq)] = line.Substring(eq + 1);
            }
            return d;
        }

        /// <summary>School, casting time, range, components, duration, in the
        /// order the card and the admin "spell" command print them ("Self" / "Touch" for
        /// a self- or touch-only spell, "Instantaneous" for no duration).</summary>
        static readonly Dictionary<string, string> s_legacy = Table(
      "AcidSplash=Conjuration|1 action|18 m|V, S|Instantaneous;"
    + "Aid=Abjuration|1 action|9 m|V, S, M|8 hours;"
    + "BladeGuard=Abjuration|1 action|Self|V, S|1 round;"
    + "Bless=Enchantment|1 action|9 m|V, S, M|Concentration, up to 1 min;"
    + "Blur=Illusion|1 action|Self|V|Concentration, up to 1 min;"
    + "BrambleLash=Transmutation|1 action|9 m|V, S, M|Instantaneous;"
    + "BurningHands=Evocation|1 action|Self (4.5 m cone)|V, S|Instantaneous;"
    + "CallLightning=Conjuration|1 action|36 m|V, S|Concentration, up to 10 min;"
    + "ChainLightning=Evocation|1 action|45 m|V, S, M|Instantaneous;"
    + "CharmPerson=Enchantment|1 action|9 m|V, S|1 h;"
    + "ChillTouch=Necromancy|1 action|36 m|V, S|1 round;"
    + "ConeOfCold=Evocation|1 action|Self (18 m cone)|V, S, M|Instantaneous;"
    + "ConjureAnimals=Conjuration|1 action|18 m|V, S|Concentration, up to 1 h;"
    + "ConjureElemental=Conjuration|1 minute|27 m|V, S, M|Concentration, up to 1 h;"
    + "ConjureMinorElementals=Conjuration|1 minute|27 m|V, S|Concentration, up to 1 h;"
    + "CureWounds=Evocation|1 action|Touch|V, S|Instantaneous;"
    + "DancingLights=Evocation|1 action|36 m|V, S, M|Concentration, up to 1 min;"
    + "DeathKnell=Necromancy|1 action|18 m|V, S, M|Instantaneous;"
    + "Druidcraft=Transmutation|1 action|9 m|V, S|Instantaneous;"
    + "EldritchBlast=Evocation|1 action|36 m|V, S|Instantaneous;"
    + "EnlargeReduce=Transmutation|1 action|9 m|V, S, M|Concentration, up to 1 min;"
    + "ExpeditiousRetreat=Transmutation|1 bonus action|Self|V, S|Concentration, up to 10 min;"
    + "FaerieFire=Evocation|1 action|18 m|V|Concentration, up to 1 min;"
    + "FeatherFall=Transmutation|1 reaction|18 m|V, M|1 min;"
    + "FindFamiliar=Conjuration|1 hour|3 m|V, S, M|Instantaneous;"
    + "FindSteed=Conjuration|10 minutes|9 m|V, S|Instantaneous;"
    + "FireBolt=Evocation|1 action|36 m|V, S|Instantaneous;"
    + "Fireball=Evocation|1 action|45 m (6 m radius)|V, S, M|Instantaneous;"
    + "FlameStrike=Evocation|1 action|18 m|V, S, M|Instantaneous;"
    + "Fly=Transmutation|1 action|Touch|V, S, M|Concentration, up to 10 min;"
    + "Goodberry=Transmutation|1 action|Touch|V, S, M|Instantaneous;"
    + "GreaterInvisibility=Illusion|1 action|Touch|V, S|Concentration, up to 1 min;"
    + "GuidingBolt=Evocation|1 action|36 m|V, S|1 round;"
    + "Haste=Transmutation|1 action|9 m|V, S, M|Concentration, up to 1 min;"
    + "HealSpell=Evocation|1 action|18 m|V, S|Instantaneous;"
    + "HealingWord=Evocation|1 bonus action|18 m|V|Instantaneous;"
    + "Hex=Enchantment|1 bonus action|27 m|V, S, M|Concentration, up to 1 h;"
    + "HoldPerson=Enchantment|1 action|18 m|V, S, M|Concentration, up to 1 min;"
    + "IceKnife=Conjuration|1 action|18 m|S, M|Instantaneous;"
    + "IceStorm=Evocation|1 action|90 m|V, S, M|Instantaneous;"
    + "Invisibility=Illusion|1 action|Touch|V, S, M|Concentration, up to 1 h;"
    + "Jump=Transmutation|1 action|Touch|V, S, M|1 min;"
    + "LesserRestoration=Abjuration|1 action|Touch|V, S|Instantaneous;"
    + "LightningBolt=Evocation|1 action|Self (30 m line)|V, S, M|Instantaneous;"
    + "Longstrider=Transmutation|1 action|Touch|V, S, M|1 h;"
    + "MageArmor=Abjuration|1 action|Touch|V, S, M|8 hours;"
    + "MagicMissile=Evocation|1 action|36 m|V, S|Instantaneous;"
    + "MassCureWounds=Evocation|1 action|18 m|V, S|Instantaneous;"
    + "MassHealingWord=Evocation|1 bonus action|18 m|V|Instantaneous;"
    + "Mending=Transmutation|1 minute|Touch|V, S, M|Instantaneous;"
    + "MinorIllusion=Illusion|1 action|9 m|S, M|1 min;"
    + "MistyStep=Conjuration|1 bonus action|Self|V|Instantaneous;"
    + "Moonbeam=Evocation|1 action|36 m|V, S, M|Concentration, up to 1 min;"
    + "PassWithoutTrace=Abjuration|1 action|Self|V, S, M|Concentration, up to 1 h;"
    + "PlanarBinding=Abjuration|1 hour|18 m|V, S, M (a jewel, used up)|24 hours;"
    + "PoisonSpray=Conjuration|1 action|3 m|V, S|Instantaneous;"
    + "Prestidigitation=Transmutation|1 action|3 m|V, S|Up to 1 h;"
    + "ProduceFlame=Conjuration|1 action|Self|V, S|10 min;"
    + "RadiantBurst=Evocation|1 action|Self|V, S|Instantaneous;"
    + "RayOfFrost=Evocation|1 action|18 m|V, S|Instantaneous;"
    + "RimeTouch=Evocation|1 action|Touch|V, S|Instantaneous;"
    + "SacredFlame=Evocation|1 action|18 m|V, S|Instantaneous;"
    + "ScorchingRay=Evocation|1 action|36 m|V, S|Instantaneous;"
    + "ShapeSoil=Transmutation|1 action|9 m|S|Instantaneous or 1 h;"
    + "Shatter=Evocation|1 action|18 m|V, S, M|Instantaneous;"
    + "Shield=Abjuration|1 reaction|Self|V, S|1 round;"
    + "Shillelagh=Transmutation|1 bonus action|Touch|V, S, M|1 min;"
    + "ShockingGrasp=Evocation|1 action|Touch|V, S|Instantaneous;"
    + "SpeakWithAnimals=Divination|1 action|Self|V, S|10 min;"
    + "SpiritGuardians=Conjuration|1 action|Self (4.5 m radius)|V, S, M|Concentration, up to 10 min;"
    + "SpiritualWeapon=Evocation|1 bonus action|18 m|V, S|1 min;"
    + "Stoneskin=Abjuration|1 action|Touch|V, S, M (diamond dust, used up)|Concentration, up to 1 h;"
    + "Sunbeam=Evocation|1 action|Self (18 m line)|V, S, M|Concentration, up to 1 min;"
    + "ThunderStrike=Evocation|1 action|Self|V, S|Instantaneous;"
    + "Thunderwave=Evocation|1 action|Self (4.5 m cube)|V, S|Instantaneous;"
    + "WildClaws=Transmutation|1 action|Self|V, S|Instantaneous");

        /// <summary>
        /// Which table counts depends on whether FefSpellData knows the spell, the same choice
        /// Build makes. Structured spells need an s_comp entry; the others need an s_legacy row.
        /// </summary>
        public static bool HasCardData(FairyAbility id) { FefSpell sd; return FefSpellData.TryGet(id, out sd) ? s_comp.ContainsKey(id.ToString()) : s_legacy.ContainsKey(id.ToString()); }

        /// <summary>
        /// Returns the first definition with this id, or null; callers check for null.
        /// </summary>
        public static FairySpellDef Def(FairyAbility id) => FairySpellDefs.All.FirstOrDefault(d => d.Id == id);

        public static string NameOf(FairyAbility id)
        {
            var def = Def(id);
            // Localized text is used only when the definition and the localization instance both
            // exist.
            string n = def != null && Localization.instance != null ? Localization.instance.Localize(def.DisplayNameToken) : null;
            // Empty text, or text starting with "[", is not used as a name. The name then comes
            // from FefSpellData, or from the enum name as a last resort.
            if (string.IsNullOrEmpty(n) || n.StartsWith("[")) { FefSpell sd; n = FefSpellData.TryGet(id, out sd) ? sd.Name : id.ToString(); }
            return n;
        }

        public static Card Build(FairyAbility id)
        {
            // These are the defaults for when no table gives better values; the level comes from
            // SpellAccess until the structured data overrides it.
            var card = new Card { Id = id, Name = NameOf(id), Level = SpellAccess.SpellLevel(id), CastTime = "1 action", Components = "V, S" };
            var def = Def(id);
            card.Icon = def != null ? def.IconName : null;
            string key = id.ToString();
            FefSpell sd;
            // Structured data takes precedence: range, duration and effect are computed from it,
            // and the legacy row is not read at all.
            if (FefSpellData.TryGet(id, out sd) && sd != null)
            {
                card.Level = sd.Level;
                card.School = sd.School;
                card.Ritual = sd.Ritual;
                card.Range = RangeText(sd);
                card.Duration = DurationText(sd);
                card.Effect = EffectText(sd);
                string comp;
                if (s_comp.TryGetValue(key, out comp))
                {
                    // The value reads "components" or "components|casting time", so
                    // "Counterspell=S|1 reaction" gives components "S" and casting time "1
                    // reaction".
                    string[] p = comp.Split('|');
                    card.Components = p[0];
                    if (p.Length > 1) card.CastTime = p[1];
                }
                // A coin cost is appended to whatever components are set, for example "V, S, M (a
                // diamond worth 300 coins, used up)".
                if (!string.IsNullOrEmpty(sd.Component))
                {
                    string[] cost = sd.Component.Split(':');
                    if (cost.Length > 1 && cost[0] == "Coins")
                        card.Components = card.Components + " (a diamond worth " + cost[1] + " coins, used up)";
                }
            }
            else
            {
                string row;
                // The legacy row always has five '|' fields, in order: school, casting time,
                // range, components and duration. Without a row, School, Range and Duration stay
                // null until the fallbacks below.
                if (s_legacy.TryGetValue(key, out row))
                {
                    string[] p = row.Split('|');
                    card.School = p[0];
                    card.CastTime = p[1];
                    card.Range = p[2];
                    card.Components = p[3];
                    card.Duration = p[4];
                }
            }
            // A failure in the ritual lookup is ignored and the flag already taken from the data
            // is kept.
            try { card.Ritual = card.Ritual || FefRitual.IsRitual(id); }
            catch { }
            // A ritual extends the casting time, for example "1 minute or ritual".
            if (card.Ritual) card.CastTime += " or ritual";
            string school = string.IsNullOrEmpty(card.School) ? "spell" : card.School.ToLowerInvariant();
            // Level 0 with no school gives plain "Cantrip". Only leveled spells get the "(ritual)"
            // suffix, for example "2nd-level abjuration (ritual)".
            card.Kind = card.Level == 0
                ? (string.IsNullOrEmpty(card.School) ? "Cantrip" : card.School + " cantrip")
                : Ord(card.Level) + "-level " + school + (card.Ritual ? " (ritual)" : "");
            try
            {
                string desc = def != null && Localization.instance != null ? Localization.instance.Localize(def.DescriptionToken) : "";
                // The same rule as in NameOf: localized text that is empty or starts with "["
                // falls back to the spell data's description.
                if ((string.IsNullOrEmpty(desc) || desc.StartsWith("[")) && sd != null) desc = sd.Desc;
                // The description goes through FifthEd.SpellCostText for this id; if anything in
                // this block throws, the raw data description is used.
                card.Desc = FifthEd.SpellCostText(desc ?? "", id);
            }
            catch { card.Desc = (sd != null ? sd.Desc : null) ?? ""; }
            // A failed source lookup leaves the card without its learned-by line instead of
            // failing the build.
            try { card.LearnedBy = SpellAccess.SourcesText(id); }
            catch { card.LearnedBy = ""; }
            // These fallbacks stop the card's rows from showing nothing. An empty Effect lets Text
            // and Draw test Effect.Length safely.
            card.Range = card.Range ?? "-";
            card.Duration = card.Duration ?? "-";
            card.Effect = card.Effect ?? "";
            return card;
        }

        /// <summary>A spell by its shown name or id, or by the one shown name that starts so.</summary>
        public static System.Nullable<FairyAbility> Find(string what)
        {
            // Both sides are normalized with FefRealm.Norm, and a query that normalizes to empty
            // matches nothing.
            string n = FefRealm.Norm(what);
            if (n.Length == 0) return null;
            var ids = FairySpellDefs.All.Select(d => d.Id).Distinct().ToList();
            // An exact match on the shown name or the enum name wins first, in the order of
            // FairySpellDefs.All.
            foreach (var id in ids)
                if (FefRealm.Norm(NameOf(id)) == n || FefRealm.Norm(id.ToString()) == n) return id;
            // Otherwise only a prefix of the shown name counts, and it must be unique: a query
            // that starts two shown names returns null.
            var starts = ids.Where(a => FefRealm.Norm(NameOf(a)).StartsWith(n)).ToList();
            if (starts.Count != 1) return null;
            return starts[0];
        }

        /// <summary>
        /// Plain multi-line text for the console. The effect line is left out when it is empty, and
        /// markup is stripped from the description.
        /// </summary>
        public static string Text(Card c)
        {
            return c.Name + " - " + c.Kind
                + "\nCasting Time: " + c.CastTime
                + "\nRange: " + c.Range
                + "\nComponents: " + c.Components
                + "\nDuration: " + c.Duration
                + (c.Effect.Length > 0 ? "\n" + c.Effect : "")
                + "\n" + StripTags(c.Desc);
        }

        /// <summary>
        /// Removes every "&lt;...&gt;" run, so "&lt;b&gt;Fire&lt;/b&gt;" becomes "Fire"; null gives
        /// "".
        /// </summary>
        public static string StripTags(string s) => Regex.Replace(s ?? "", "<[^>]+>", "");

        /// <summary>
        /// Plain data holder filled by Build and read by Text and the window's Draw.
        /// </summary>
        public class Card
        {
            public FairyAbility Id;
            public string Name, Kind, School, CastTime, Range, Components, Duration, Effect, Desc, LearnedBy, Icon;
            public int Level;
            public bool Ritual;
        }

        /// <summary>
        /// Components for spells that FefSpellData describes, optionally followed by "|casting
        /// time". Build and HasCardData read it only for those spells.
        /// </summary>
        static readonly Dictionary<string, string> s_comp = Table(
          "AcidArrow=V, S, M"
        + ";Alarm=V, S, M|1 minute"
        + ";AnimalFriendship=V, S, M"
        + ";AnimateDead=V, S, M|1 minute"
        + ";Bane=V, S, M"
        + ";Banishment=V, S, M"
        + ";Barkskin=V, S, M"
        + ";BeaconOfHope=V, S"
        + ";BestowCurse=V, S"
        + ";BlackTentacles=V, S, M"
        + ";BladeBarrier=V, S"
        + ";Blight=V, S"
        + ";BlindnessDeafness=V"
        + ";Blink=V, S"
        + ";CalmEmotions=V, S"
        + ";CircleOfDeath=V, S, M"
        + ";Cloudkill=V, S"
        + ";ColorSpray=V, S, M"
        + ";Command=V"
        + ";Counterspell=S|1 reaction"
        + ";CreateFoodAndWater=V, S"
        + ";CreateOrDestroyWater=V, S, M"
        + ";Darkness=V, M"
        + ";Darkvision=V, S, M"
        + ";Daylight=V, S"
        + ";DeathWard=V, S"
        + ";DetectMagic=V, S"
        + ";DimensionDoor=V"
        + ";Disintegrate=V, S, M"
        + ";DispelMagic=V, S"
        + ";DivineFavor=V, S|1 bonus action"
        + ";DominateBeast=V, S"
        + ";EnhanceAbility=V, S, M"
        + ";Entangle=V, S"
        + ";FalseLife=V, S, M"
        + ";Fear=V, S, M"
        + ";FindThePath=V, S, M|1 minute"
        + ";FireShield=V, S, M"
        + ";FlamingSphere=V, S, M"
        + ";FogCloud=V, S"
        + ";FreedomOfMovement=V, S, M"
        + ";GlobeOfInvulnerability=V, S, M"
        + ";Grease=V, S, M"
        + ";GreaterRestoration=V, S, M"
        + ";GuardianOfFaith=V"
        + ";Guidance=V, S"
        + ";GustOfWind=V, S, M"
        + ";Harm=V, S"
        + ";HeatMetal=V, S, M"
        + ";HellishRebuke=V, S|1 reaction"
        + ";HeroesFeast=V, S, M|10 minutes"
        + ";Heroism=V, S"
        + ";HideousLaughter=V, S, M"
        + ";HoldMonster=V, S, M"
        + ";HuntersMark=V|1 bonus action"
        + ";HypnoticPattern=S, M"
        + ";InflictWounds=V, S"
        + ";InsectPlague=V, S, M"
        + ";Knock=V"
        + ";Levitate=V, S, M"
        + ";Light=V, M"
        + ";MageHand=V, S"
        + ";MagicWeapon=V, S|1 bonus action"
        + ";MirrorImage=V, S"
        + ";PlantGrowth=V, S"
        + ";Polymorph=V, S, M"
        + ";PrayerOfHealing=V|10 minutes"
        + ";ProtectionFromEnergy=V, S"
        + ";ProtectionFromEvilAndGood=V, S, M"
        + ";ProtectionFromPoison=V, S"
        + ";RaiseDead=V, S, M|1 hour"
        + ";RayOfEnfeeblement=V, S"
        + ";RemoveCurse=V, S"
        + ";Resistance=V, S, M"
        + ";Revivify=V, S, M"
        + ";Sanctuary=V, S, M|1 bonus action"
        + ";ShieldOfFaith=V, S, M|1 bonus action"
        + ";Silence=V, S"
        + ";Sleep=V, S, M"
        + ";SleetStorm=V, S, M"
        + ";Slow=V, S, M"
        + ";SpareTheDying=V, S"
        + ";SpikeGrowth=V, S, M"
        + ";StinkingCloud=V, S, M"
        + ";Suggestion=V, M"
        + ";Telekinesis=V, S"
        + ";TeleportationCircle=V, M|1 minute"
        + ";Thaumaturgy=V"
        + ";TinyHut=V, S, M|1 minute"
        + ";TreeStride=V, S"
        + ";TrueSeeing=V, S, M"
        + ";TrueStrike=S"
        + ";VampiricTouch=V, S"
        + ";ViciousMockery=V"
        + ";WallOfFire=V, S, M"
        + ";WaterBreathing=V, S, M"
        + ";Web=V, S, M"
        + ";WindWalk=V, S, M|1 minute"
        + ";WindWall=V, S, M"
        + ";WordOfRecall=V"
    );
    }

    /// <summary>
    /// A spell card beside the character sheet: it shows while the sheet's Spells
    /// page is open, and stays (pinned, with an x to put it away) on its own.
    /// </summary>
    public class FefSpellCardWindow : MonoBehaviour
    {
        /// <summary>
        /// Stays null until Init runs; Current treats a null entry as switched on.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<bool> Show;

        public static void Init(BepInEx.Configuration.ConfigFile cfg)
        {
            // Defaults to on, in the "1 Interface" section under the key "SpellCards".
            Show = cfg.Bind("1 Interface", "SpellCards", true,
                "A spell card (icon, school, level, casting time, range, components, duration, description) "
                + "stands beside the character sheet's Spells tab for the picked spell.");
        }

        /// <summary>
        /// Set by the command and cleared by "off" or the x button. While set it wins over the
        /// sheet and ignores the Show setting.
        /// </summary>
        public static System.Nullable<FairyAbility> Pinned;

        /// <summary>The spell under the pointer on the sheet's Spells page: its card stands in
        /// the card area until the pointer leaves, then the picked spell's card comes back.</summary>
        public static System.Nullable<FairyAbility> Hover;

        /// <summary>
        /// The single window component; Ensure creates it once.
        /// </summary>
        static FefSpellCardWindow s_inst;
        /// <summary>
        /// The card is built once per shown spell: OnGUI rebuilds it only when s_cardFor differs
        /// from the current id.
        /// </summary>
        static FefSpellCard.Card s_card;
        static System.Nullable<FairyAbility> s_cardFor;
        /// <summary>
        /// Created on the first OnGUI after FefImgui.Ensure, because they copy FefImgui's styles.
        /// </summary>
        static GUIStyle s_kind, s_label, s_name;

        /// <summary>
        /// Safe to call repeatedly. DontDestroyOnLoad keeps the window alive across scene loads.
        /// </summary>
        public static void Ensure()
        {
            if (s_inst != null) return;
            var go = new GameObject("FEF_SpellCard");
            UnityEngine.Object.DontDestroyOnLoad(go);
            s_inst = go.AddComponent<FefSpellCardWindow>();
        }

        /// <summary>Which spell's card should stand right now.</summary>
        public static System.Nullable<FairyAbility> Current
        {
            get
            {
                // The checks run in order: no local player shows nothing, then the pin, then the
                // setting, then the sheet.
                if (Player.m_localPlayer == null) return null;
                if (Pinned != null) return Pinned;
                if (Show != null && !Show.Value) return null;
                // Only on sheet tab 2 does the hovered spell show, falling back to the selected
                // one. Any exception while reading the sheet shows no card.
                try { if (FairyCharacterSheetPanel.IsOpen && FairyCharacterSheetPanel.ActiveTab == 2) return Hover ?? FairyCharacterSheetPanel.SelectedSpell; }
                catch { }
                return null;
            }
        }

        public static void Commands()
        {
            Ensure();
            FefAdmin.With(FefAdmin.Add("spellcard", "Show a spell's card (icon, school, level, casting time, range, components, duration): fef spellcard <spell>, or off.", false),
                          FefArg.Text, "spell|off", true).Local = a =>
            {
                // The arguments are rejoined with spaces, so multi-word names such as "magic
                // missile" arrive whole.
                string what = string.Join(" ", a);
                // "off" in any casing unpins. With no pin, the sheet-driven card takes over again.
                if (what.Equals("off", StringComparison.OrdinalIgnoreCase))
                { Pinned = null; FefAdmin.Out("Spell card put away."); return; }
                var id = FefSpellCard.Find(what);
                if (id == null) { FefAdmin.Out("fef: no spell called '" + what + "'."); return; }
                // Pinning makes the window show this spell, and the same card is printed as text
                // to the console.
                Pinned = id;
                FefAdmin.Out(FefSpellCard.Text(FefSpellCard.Build(id.Value)));
            };
        }

        void OnGUI()
        {
            // Runs for every IMGUI event. It returns early so nothing is drawn when no spell
            // applies.
            var id = Current;
            if (id == null) return;
            if (s_cardFor != id || s_card == null) { s_card = FefSpellCard.Build(id.Value); s_cardFor = id; }
            FefImgui.Ensure();
            if (s_kind == null)
            {
                s_kind = new GUIStyle(FefImgui.Small) { fontStyle = FontStyle.Italic };
                s_label = new GUIStyle(FefImgui.Small) { fontStyle = FontStyle.Bold, normal = { textColor = FefImgui.Orange }, wordWrap = false };
                s_name = new GUIStyle(FefImgui.Header) { fontSize = 26, wordWrap = true };
            }
            // Begin returns the previous GUI matrix, and the finally block restores it even if
            // Draw throws.
            var oldMatrix = FefImgui.Begin();
            try { Draw(s_card); }
            finally { FefImgui.End(oldMatrix); }
        }

        void Draw(FefSpellCard.Card c)
        {
            // Default placement is in FefImgui's scaled units: 380 wide, 24 from the right edge,
            // 90 from the top, and 140 shorter than the screen.
            float w = 380f, x = FefImgui.W - w - 24f, y = 90f, h = FefImgui.H - 140f;
            // When the sheet offers a place for the card, the card fills it.
            Rect ribbon;
            // The sheet gives its card slot in pixels; dividing by Scale converts it to GUI units,
            // so with Scale 2 an x of 1000 becomes 500.
            if (FairyCharacterSheetPanel.RibbonCardPixels(out ribbon))
            {
                float s = FefImgui.Scale;
                x = ribbon.x / s;
                y = ribbon.y / s;
                w = ribbon.width / s;
                h = ribbon.height / s;
            }
            GUILayout.BeginArea(new Rect(x, y, w, h));
            GUILayout.BeginVertical(FefImgui.Panel);
            GUILayout.BeginHorizontal();
            // The embedded texture is tried first, then the trait sprite; a failure in the sprite
            // lookup leaves no icon.
            var tex = FairyEmbeddedIcons.GetTexture(c.Icon);
            Sprite spr = null;
            if (tex == null) { try { spr = FairyTraits.IconSpriteFor(c.Icon); } catch { } }
            // The 72 by 72 slot is reserved even without an icon, so the name column stays in
            // place.
            Rect iconRect = GUILayoutUtility.GetRect(72f, 72f, GUILayout.Width(72f), GUILayout.Height(72f));
            if (tex != null) GUI.DrawTexture(iconRect, tex, ScaleMode.ScaleToFit);
            else if (spr != null && spr.texture != null)
            {
                Rect r = spr.textureRect;
                // A sprite may sit inside an atlas, so its rect is turned into 0-1 texture
                // coordinates: x 64 on a 256-wide texture gives 0.25.
                GUI.DrawTextureWithTexCoords(iconRect, spr.texture, new Rect(r.x / spr.texture.width, r.y / spr.texture.height, r.width / spr.texture.width, r.height / spr.texture.height));
            }
            GUILayout.Space(10f);
            GUILayout.BeginVertical();
            GUILayout.Label(FefLoc.L(c.Name), s_name);
            GUILayout.Label(FefLoc.L(c.Kind), s_kind);
            GUILayout.EndVertical();
            // The x button exists only while a spell is pinned; clicking it clears the pin, and
            // the next frame falls back to the sheet's spell.
            if (Pinned != null && GUILayout.Button("x", FefImgui.Button, GUILayout.Width(36f), GUILayout.Height(32f)))
                Pinned = null;
            GUILayout.EndHorizontal();
            FefImgui.Divider();
            Row("Casting Time", c.CastTime);
            Row("Range", c.Range);
            Row("Components", c.Components);
            Row("Duration", c.Duration);
            FefImgui.Divider();
            // The effect line appears only when EffectText produced notes.
            if (c.Effect.Length > 0) GUILayout.Label(FefLoc.L(c.Effect), FefImgui.Small);
            // the spell's own text, drawn plain with its markup tags stripped
            GUILayout.Label(FefLoc.L(FefSpellCard.StripTags(c.Desc)), FefImgui.Body);
            // which spell lists this spell is on
            if (!string.IsNullOrEmpty(c.LearnedBy)) GUILayout.Label(FefLoc.L(FefSpellCard.StripTags(c.LearnedBy)), FefImgui.Small);
            GUILayout.EndVertical();
            GUILayout.EndArea();
        }

        /// <summary>
        /// One label/value line; the fixed 120-wide label column keeps the values aligned, and both
        /// texts go through FefLoc.L.
        /// </summary>
        static void Row(string label, string value)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(FefLoc.L(label), s_label, GUILayout.Width(120f));
            GUILayout.Label(FefLoc.L(value), FefImgui.Small);
            GUILayout.EndHorizontal();
        }
    }
}
