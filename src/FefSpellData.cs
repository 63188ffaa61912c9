/*
 * Builds a fixed catalogue of spell records and serves it to the rest of the mod. Build fills the
 * list once, on first use, through the Sp factory and small chaining setters. It then indexes
 * every record by enum id and by case-insensitive key, and applies per-row edits from a
 * spells.json file in the BepInEx config folder, writing that file from the defaults if it is
 * absent. Lookup, access registration, definition and localization entry points each call Build
 * first, so callers need no setup order. The class also keeps process-wide runtime state: local
 * concentration timers, forced weather with an expiry, and routed RPCs that carry buffs, weather
 * and recall teleports to the client that owns another player.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using UnityEngine; using BepInEx;
using HarmonyLib; using Jotunn.Entities; using Jotunn.Managers; using Jotunn.Utils;
namespace FairyRace {
public static class FefSpellData {
    /// <summary>
    /// Creates a record, copies the id's enum name into Key, and picks a default animation pose
    /// from the target shape. Bolt gives Cast, Area gives Summon, Ally gives Heal, Line or Cone
    /// gives Chant, Single gives Point, and any other shape, such as Self or Aura, gives Buff; a
    /// later Po call replaces it. For example Sleep, an Area spell, starts with Summon. The record
    /// is appended to All at once, so the order of Sp calls in Build is the order that export,
    /// access registration and definitions follow.
    /// </summary>
    static FefSpell Sp(FairyAbility id, string name, int level, string school, string[] classes, TargetShape shape, float range, string desc) { var s = new FefSpell { Id = id, Key = id.ToString(), Name = name, Level = level, School = school, Classes = classes, Shape = shape, Range = range, Desc = desc, Pose = shape == TargetShape.Bolt ? FefVisuals.Pose.Cast : shape == TargetShape.Area ? FefVisuals.Pose.Summon : shape == TargetShape.Ally ? FefVisuals.Pose.Heal : shape == TargetShape.Line || shape == TargetShape.Cone ? FefVisuals.Pose.Chant : shape == TargetShape.Single ? FefVisuals.Pose.Point : FefVisuals.Pose.Buff }; All.Add(s); return s; }
    /// <summary>
    /// Chaining setters: each writes its fields on the same record and returns it, so calls compose
    /// in any order. Sv defaults HalfOnSave to true; Vicious Mockery passes false and so stores a
    /// save with no half-damage flag.
    /// </summary>
    static FefSpell Dmg(this FefSpell s, Dmg5 t, string dice) { s.Damage = t; s.Dice = dice; return s; } static FefSpell Sv(this FefSpell s, Abil a, bool half = true) { s.Save = a; s.HalfOnSave = half; return s; }
    /// <summary>
    /// Cd stores a condition, its length in seconds and whether the target repeats the save; Dur
    /// stores the effect length in seconds and the concentration flag, both flags defaulting to
    /// false. Durations are written in seconds, so 3600 is the one-hour Hunter's Mark and 1200 the
    /// twenty-minute Light.
    /// </summary>
    static FefSpell Cd(this FefSpell s, Cond c, float secs, bool repeat = false) { s.Condition = c; s.CondSeconds = secs; s.RepeatSave = repeat; return s; } static FefSpell Dur(this FefSpell s, float secs, bool conc = false) { s.Duration = secs; s.Concentration = conc; return s; }
    /// <summary>
    /// Rad and Cn store the area radius and cone value unchanged; Cu only raises the Custom flag,
    /// which most entries below set and a few damage spells, such as Hellish Rebuke, Harm and Fire
    /// Storm, leave off.
    /// </summary>
    static FefSpell Rad(this FefSpell s, float r) { s.Radius = r; return s; } static FefSpell Cn(this FefSpell s, float cone) { s.Cone = cone; return s; } static FefSpell Cu(this FefSpell s) { s.Custom = true; return s; }
    /// <summary>
    /// Rit marks a spell castable as a ritual, which IsRitual reads back; Po overrides the pose
    /// that Sp derived from the shape.
    /// </summary>
    static FefSpell Rit(this FefSpell s) { s.Ritual = true; return s; } static FefSpell Po(this FefSpell s, FefVisuals.Pose p) { s.Pose = p; return s; }
    /// <summary>
    /// Atk flags a spell attack roll; Comp stores a free-form component string, written in the
    /// table as a name and an amount separated by a colon, such as Coins:300.
    /// </summary>
    static FefSpell Atk(this FefSpell s) { s.SpellAttack = true; return s; } static FefSpell Comp(this FefSpell s, string c) { s.Component = c; return s; }
    /// <summary>
    /// Every built-in record in declaration order, disabled ones included; records passed to
    /// AddExternal are not added here.
    /// </summary>
    public static readonly List<FefSpell> All = new List<FefSpell>();
    /// <summary>
    /// Id index used by TryGet, filled at the end of Build and by AddExternal; a repeated id keeps
    /// the last record written.
    /// </summary>
    static readonly Dictionary<FairyAbility, FefSpell> s_byId = new Dictionary<FairyAbility, FefSpell>();
    /// <summary>
    /// Key index with case-insensitive comparison, so ByKey("magehand") and spells.json keys in any
    /// casing find MageHand.
    /// </summary>
    static readonly Dictionary<string, FefSpell> s_byKey = new Dictionary<string, FefSpell>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Class names stored in each spell's Classes array; the single letters only shorten the table,
    /// so SpellAccess and spells.json see the full strings.
    /// </summary>
    const string B = "Bard", C = "Cleric", D = "Druid", P = "Paladin",
                 R = "Ranger", S = "Sorcerer", K = "Warlock", W = "Wizard", A = "Runesmith";
    /// <summary>
    /// Set before the table is built, so a nested or repeated call to Build returns at once and the
    /// catalogue is created at most once per process, even if a later step throws.
    /// </summary>
    static bool s_built;
    /// <summary>
    /// Process-wide nullable point, null until assigned.
    /// </summary>
    public static Vector3? DebugAreaPoint;
    /// <summary>
    /// Process-wide counter shared by every caller, starting at zero.
    /// </summary>
    public static int MirrorImages;
    /// <summary>
    /// Turns the listed class names into the array stored on a spell, keeping the order given.
    /// </summary>
    static string[] L(params string[] c) => c;

    /// <summary>
    /// Builds on first use, then answers false both for an unknown id and for a record that
    /// spells.json disabled, so callers treat disabled spells as absent.
    /// </summary>
    public static bool TryGet(FairyAbility a, out FefSpell sd) { Build(); return s_byId.TryGetValue(a, out sd) && sd.Enabled; }
    /// <summary>
    /// Unlike TryGet, this returns disabled records too; a null key yields null instead of reaching
    /// the dictionary.
    /// </summary>
    public static FefSpell ByKey(string k) { Build(); return k != null && s_byKey.TryGetValue(k, out var s) ? s : null; }
    /// <summary>
    /// Indexes a record supplied from outside the table without adding it to All. TryGet and ByKey
    /// find it, but RegisterAccess, BuildDefs, RegisterLocalization and the exported JSON skip it.
    /// It does not call Build; if it runs first, the indexing loop at the end of Build replaces it
    /// wherever a built-in record shares its id or key.
    /// </summary>
    public static void AddExternal(FefSpell s) { s_byId[s.Id] = s; s_byKey[s.Key] = s; }
    /// <summary>
    /// True only when the key names a record, the player is non-null and FefSpellPrep.Usable
    /// accepts the spell's id; ByKey also returns disabled records, so Usable decides for those.
    /// </summary>
    public static bool Knows(Player p, string key) { var s = ByKey(key); return s != null && p != null && FefSpellPrep.Usable(p, s.Id); }

    /// <summary>
    /// Declares the whole spell table, indexes it, then applies spells.json. Indexing must come
    /// first because override rows are matched through s_byKey.
    /// </summary>
    public static void Build() {
        if (s_built) return; s_built = true;
        // Short local aliases keep each table row on one line; Si, Bo, Ar, Co, Ln, Au, Al and Sf
        // are the target shapes passed to Sp.
        var Si = TargetShape.Single; var Bo = TargetShape.Bolt; var Ar = TargetShape.Area; var Co = TargetShape.Cone; var Ln = TargetShape.Line; var Au = TargetShape.Aura; var Al = TargetShape.Ally; var Sf = TargetShape.Self;
        // Pose aliases for the Po overrides below; Cast, Point and Chant need none because Sp
        // already derives them from the shape.
        var I = FefVisuals.Pose.Buff; var H = FefVisuals.Pose.Heal; var Su = FefVisuals.Pose.Summon; var Di = FefVisuals.Pose.Divine; var To = FefVisuals.Pose.Touch;
        // cantrips (8)
        Cu(Sp(FairyAbility.Light, "Light", 0, "Evocation", L(B, C, S, W, A), Sf, 0, "Your hand sheds bright light around you for 20 minutes. Cast again to put it out.").Dur(1200));
        // Guidance is a 60-second concentration spell with the Ally shape, so BuffOn counts it on
        // a target without checking that the caster still holds it.
        Cu(Sp(FairyAbility.Guidance, "Guidance", 0, "Divination", L(C, D, A), Al, 6, "You or an ally in front of you adds 1d4 to the next ability check within a minute.").Dur(60, true));
        Cu(Sp(FairyAbility.Resistance, "Resistance", 0, "Abjuration", L(C, D, A), Al, 6, "You or an ally in front of you adds 1d4 to the next saving throw within a minute.").Dur(60, true));
        Cu(Sp(FairyAbility.SpareTheDying, "Spare the Dying", 0, "Necromancy", L(C, A), Al, 6, "A downed ally within 6 m stops dying and becomes stable.").Po(H));
        // Mage Hand is Self-shaped yet carries a 10 m range; the Touch pose replaces the Buff pose
        // that Sf would give.
        Cu(Sp(FairyAbility.MageHand, "Mage Hand", 0, "Conjuration", L(B, S, K, W, A), Sf, 10, "A spectral hand fetches the loose item you're looking at (10 m) and drops it at your feet.").Po(To));
        // Sv(WIS, false) stores a save with HalfOnSave off, so the 1d4 is all or nothing.
        Cu(Sp(FairyAbility.ViciousMockery, "Vicious Mockery", 0, "Enchantment", L(B), Si, 18, "A barrage of cutting words: 1d4 psychic damage on a failed WIS save, and its next attack has disadvantage.").Dmg(Dmg5.Psychic, "1d4").Sv(Abil.WIS, false));
        // Po is applied to the value Cu returns, which is the same record, so the Divine pose
        // still replaces the Buff pose that the Aura shape gives.
        Cu(Sp(FairyAbility.Thaumaturgy, "Thaumaturgy", 0, "Transmutation", L(C), Au, 9, "Your voice booms and the ground trembles: advantage on Intimidation for a minute, and timid creatures (CR 1/4 or less) within 9 m flee on a failed WIS save.").Rad(9)).Po(Di);
        Cu(Sp(FairyAbility.TrueStrike, "True Strike", 0, "Divination", L(B, S, K, W), Sf, 0, "You glimpse your foe's defenses: your next attack within 30 s has advantage.").Dur(30, true));
        // 1st (22)
        Cu(Sp(FairyAbility.Sleep, "Sleep", 1, "Enchantment", L(B, S, W), Ar, 25, "Creatures in a 6 m burst fall asleep, weakest first, until the spell's pool of health is used up. Sleepers wake when hurt. Undead and constructs are unaffected.").Rad(6));
        // Sv(WIS, true) passes the default explicitly; Cd gives Incapacitated for 6 seconds with
        // no repeat save.
        Cu(Sp(FairyAbility.Command, "Command", 1, "Enchantment", L(C, P), Si, 18, "\"Grovel!\" On a failed WIS save the creature falls prone and can't act for 6 s.").Sv(Abil.WIS, true).Cd(Cond.Incapacitated, 6));
        Cu(Sp(FairyAbility.HuntersMark, "Hunter's Mark", 1, "Divination", L(R), Si, 27, "Mark a creature: your weapon hits on it deal an extra 1d6. Concentration, up to an hour.").Dur(3600, true));
        // Declared without Cu, so Custom stays false; it keeps the Point pose of a Single target
        // and takes half damage on a DEX save.
        Sp(FairyAbility.HellishRebuke, "Hellish Rebuke", 1, "Evocation", L(K), Si, 18, "Hellish flames engulf a creature: 2d10 fire, DEX save for half. Also works as a reaction when something hits you.").Dmg(Dmg5.Fire, "2d10").Sv(Abil.DEX);
        Cu(Sp(FairyAbility.Sanctuary, "Sanctuary", 1, "Abjuration", L(C), Al, 9, "Wards you or an ally for a minute: a creature attacking the warded one must pass a WIS save or its attack falls away. Ends if the warded one attacks.").Dur(60));
        Cu(Sp(FairyAbility.ProtectionFromEvilAndGood, "Protection from Evil and Good", 1, "Abjuration", L(C, P, K, W), Al, 6, "Aberrations, celestials, elementals, fey, fiends and undead attack you with disadvantage, and you have advantage on saves against their magic. Concentration, 10 minutes.").Dur(600, true));
        // Rit wraps the Sp call and Cu wraps that; each returns the same record, so nesting and
        // chaining are interchangeable.
        Cu(Rit(Sp(FairyAbility.DetectMagic, "Detect Magic", 1, "Divination", L(B, C, D, P, R, S, W, A), Sf, 30, "For 10 minutes, magic within 30 m shows itself: treasure chests, magical items and spellcasting creatures are marked, and a malign aura on anything cursed you carry. Ritual.").Dur(600, true)));
        Cu(Rit(Sp(FairyAbility.Identify, "Identify", 1, "Divination", L(B, W, A), Sf, 0, "Every magic item you carry gives up its secrets: its enchantment, whether it has a mind of its own, and any curse on it. Ritual.")));
        // The blindness is stored as a 2-second condition, while the cloud itself lasts 60 seconds
        // with concentration.
        Cu(Sp(FairyAbility.FogCloud, "Fog Cloud", 1, "Conjuration", L(D, R, S, W), Ar, 36, "A 6 m sphere of fog: creatures inside are blinded. Concentration, 1 minute.").Rad(6).Dur(60, true).Cd(Cond.Blinded, 2));
        // Entangle's Restrained condition lasts the full 60 seconds with repeat saves, the same
        // length as its concentration.
        Cu(Sp(FairyAbility.Entangle, "Entangle", 1, "Conjuration", L(D), Ar, 27, "Grasping weeds fill a 6 m area: STR save or restrained (repeat each 6 s). Concentration, 1 minute.").Rad(6).Sv(Abil.STR).Cd(Cond.Restrained, 60, true).Dur(60, true));
        Cu(Sp(FairyAbility.ShieldOfFaith, "Shield of Faith", 1, "Abjuration", L(C, P), Al, 18, "A shimmering field gives you or an ally +2 AC. Concentration, 10 minutes.").Dur(600, true));
        // A Single touch spell: range 3.5, Touch pose, a cone value of 50 and the spell-attack
        // flag, without Custom.
        Sp(FairyAbility.InflictWounds, "Inflict Wounds", 1, "Necromancy", L(C), Si, 3.5f, "A necrotic touch: melee spell attack, 3d10 necrotic.").Dmg(Dmg5.Necrotic, "3d10").Po(To).Cn(50).Atk();
        Cu(Sp(FairyAbility.Heroism, "Heroism", 1, "Enchantment", L(B, P), Al, 6, "You or an ally can't be frightened and regain health equal to twice your casting modifier every 6 s. Concentration, 1 minute.").Dur(60, true));
        // Bane is an Aura with a 9 m radius and a CHA save without half damage; its Divine pose
        // comes from the Po applied after Cu.
        Cu(Sp(FairyAbility.Bane, "Bane", 1, "Enchantment", L(B, C), Au, 9, "Up to three creatures within 9 m make a CHA save or subtract 1d4 from their attacks and saves. Concentration, 1 minute.").Rad(9).Sv(Abil.CHA, false).Dur(60, true)).Po(Di);
        Cu(Sp(FairyAbility.FalseLife, "False Life", 1, "Necromancy", L(S, W), Sf, 0, "Bolster yourself with a necromantic facsimile of life: +1d4+4 (x3) max health for an hour.").Dur(3600));
        // Color Spray is Cone-shaped, so its default pose is Chant; Cn(35) sets its cone value,
        // and no damage type or save is stored.
        Cu(Sp(FairyAbility.ColorSpray, "Color Spray", 1, "Illusion", L(S, W), Co, 5, "A dazzling cone of colors blinds the weakest creatures in front of you for 6 s (6d10 health's worth).").Cn(35));
        Cu(Sp(FairyAbility.Grease, "Grease", 1, "Conjuration", L(W), Ar, 18, "Slick grease covers a 3 m area for a minute: DEX save or fall prone.").Rad(3).Sv(Abil.DEX).Cd(Cond.Prone, 2).Dur(60));
        Cu(Sp(FairyAbility.DivineFavor, "Divine Favor", 1, "Evocation", L(P), Sf, 0, "Your weapon hits deal an extra 1d4 radiant damage. Concentration, 1 minute.").Dur(60, true)).Po(Di);
        Cu(Sp(FairyAbility.HideousLaughter, "Hideous Laughter", 1, "Enchantment", L(B, W), Si, 9, "A creature collapses in fits of laughter: WIS save or prone and helpless (repeat each 6 s). Concentration, 1 minute.").Sv(Abil.WIS).Cd(Cond.Incapacitated, 60, true).Dur(60, true));
        Cu(Rit(Sp(FairyAbility.Alarm, "Alarm", 1, "Abjuration", L(R, W), Ar, 12, "Ward a 12 m circle for 10 minutes: you're alerted when a creature enters it. Ritual.").Rad(12).Dur(600)));
        // 1440 seconds is the 24 minutes of charm in the description.
        Cu(Sp(FairyAbility.AnimalFriendship, "Animal Friendship", 1, "Enchantment", L(B, D, R), Si, 9, "A beast makes a WIS save or becomes friendly toward you for 24 minutes.").Sv(Abil.WIS).Cd(Cond.Charmed, 1440));
        Cu(Sp(FairyAbility.CreateOrDestroyWater, "Create or Destroy Water", 1, "Transmutation", L(C, D), Au, 10, "Rain falls around you: you and allies within 10 m stop burning.").Rad(10));
        // 2nd (21)
        Cu(Sp(FairyAbility.Web, "Web", 2, "Conjuration", L(S, W, A), Ar, 18, "Sticky webbing fills a 4 m area: DEX save or restrained (repeat each 6 s). Fire burns it away. Concentration, 1 minute.").Rad(4).Sv(Abil.DEX).Cd(Cond.Restrained, 60, true).Dur(60, true));
        Cu(Sp(FairyAbility.Darkness, "Darkness", 2, "Evocation", L(S, K, W), Ar, 18, "Magical darkness fills a 5 m sphere: creatures inside are blinded unless they see in the dark. Concentration, 1 minute.").Rad(5).Cd(Cond.Blinded, 2).Dur(60, true));
        Cu(Sp(FairyAbility.Darkvision, "Darkvision", 2, "Transmutation", L(D, R, S, W, A), Al, 6, "You or an ally can see in the dark for 20 minutes.").Dur(1200));
        Cu(Sp(FairyAbility.Levitate, "Levitate", 2, "Transmutation", L(S, W, A), Sf, 0, "Rise and drift through the air (use your flight key). Concentration, 1 minute.").Dur(60, true));
        Cu(Rit(Sp(FairyAbility.Silence, "Silence", 2, "Illusion", L(B, C, R), Ar, 36, "No sound can pass a 6 m sphere: creatures inside are deafened and can't cast spells. Concentration, 1 minute. Ritual.").Rad(6).Cd(Cond.Deafened, 2).Dur(60, true)));
        Cu(Sp(FairyAbility.MirrorImage, "Mirror Image", 2, "Illusion", L(S, K, W), Sf, 0, "Three illusory duplicates of you appear for a minute. Attacks that hit you may strike a duplicate instead, destroying it.").Dur(60));
        Cu(Sp(FairyAbility.FlamingSphere, "Flaming Sphere", 2, "Conjuration", L(D, W), Ar, 18, "A 1.5 m ball of fire rolls after the nearest enemy, burning everything next to it for 2d6 fire (DEX half) every 2 s. Concentration, 1 minute.").Rad(1.5f).Dmg(Dmg5.Fire, "2d6").Sv(Abil.DEX).Dur(60, true)).Po(Su);
        Cu(Sp(FairyAbility.HeatMetal, "Heat Metal", 2, "Transmutation", L(B, D, A), Si, 18, "A creature's metal glows red-hot: 2d8 fire now and every 6 s. On a failed CON save it's weakened. Concentration, 1 minute.").Dmg(Dmg5.Fire, "2d8").Dur(60, true));
        Cu(Sp(FairyAbility.MagicWeapon, "Magic Weapon", 2, "Transmutation", L(P, W, A), Sf, 0, "Your weapon becomes magical: +1 to attack rolls and 10% more damage. Concentration, 1 hour.").Dur(3600, true));
        Cu(Sp(FairyAbility.SpikeGrowth, "Spike Growth", 2, "Transmutation", L(D, R), Ar, 45, "The ground in a 6 m circle sprouts hidden thorns: creatures moving in it take 2d4 piercing every second. Concentration, 1 minute.").Rad(6).Dmg(Dmg5.Piercing, "2d4").Dur(60, true));
        // Dmg5.None with dice records a healing roll rather than damage; Prayer of Healing stores
        // 2d8 this way, as Regenerate does with 4d8+15.
        Cu(Sp(FairyAbility.PrayerOfHealing, "Prayer of Healing", 2, "Evocation", L(C), Au, 10, "You and up to five allies within 10 m regain 2d8 + your casting modifier (x3) health.").Rad(10).Dmg(Dmg5.None, "2d8")).Po(H);
        Cu(Sp(FairyAbility.Knock, "Knock", 2, "Transmutation", L(B, S, W, A), Si, 18, "A loud knock, and the locked chest you're looking at (18 m) springs open."));
        Cu(Sp(FairyAbility.Barkskin, "Barkskin", 2, "Transmutation", L(D, R), Al, 6, "Your (or an ally's) skin turns bark-rough: AC can't be lower than 16. Concentration, 1 hour.").Dur(3600, true));
        Cu(Sp(FairyAbility.BlindnessDeafness, "Blindness/Deafness", 2, "Necromancy", L(B, C, S, W), Si, 9, "A creature makes a CON save or is blinded for a minute (repeat each 6 s).").Sv(Abil.CON).Cd(Cond.Blinded, 60, true));
        Cu(Sp(FairyAbility.AcidArrow, "Acid Arrow", 2, "Evocation", L(W, A), Bo, 27, "A shimmering green arrow: ranged spell attack, 4d4 acid, then 2d4 more acid a moment later.").Dmg(Dmg5.Acid, "4d4").Atk());
        // Dur is called here as a plain static method; the result is the same as chaining .Dur(60,
        // true).
        Cu(Dur(Sp(FairyAbility.RayOfEnfeeblement, "Ray of Enfeeblement", 2, "Necromancy", L(K, W), Si, 18, "A black beam: on a failed CON save the creature deals half damage (repeat each 6 s). Concentration, 1 minute.").Sv(Abil.CON), 60, true));
        Cu(Sp(FairyAbility.GustOfWind, "Gust of Wind", 2, "Evocation", L(D, S, W), Ln, 18, "A 18 m line of strong wind: STR save or be hurled back.").Rad(2).Sv(Abil.STR, false));
        Cu(Sp(FairyAbility.CalmEmotions, "Calm Emotions", 2, "Enchantment", L(B, C), Au, 6, "Allies within 6 m stop being frightened or charmed; hostile creatures make a CHA save or lose the will to fight. Concentration, 1 minute.").Rad(6).Sv(Abil.CHA).Cd(Cond.Charmed, 60).Dur(60, true)).Po(Di);
        Cu(Sp(FairyAbility.EnhanceAbility, "Enhance Ability", 2, "Transmutation", L(B, C, D, S, A), Al, 6, "You or an ally gains advantage on ability checks. Concentration, 1 hour.").Dur(3600, true));
        // The Charmed condition and the duration both last 480 seconds, the eight minutes in the
        // text.
        Cu(Dur(Sp(FairyAbility.Suggestion, "Suggestion", 2, "Enchantment", L(B, S, K, W), Si, 9, "A reasonable-sounding suggestion: on a failed WIS save the creature wanders off peacefully. Concentration, 8 minutes.").Sv(Abil.WIS).Cd(Cond.Charmed, 480), 480, true));
        Cu(Sp(FairyAbility.ProtectionFromPoison, "Protection from Poison", 2, "Abjuration", L(C, D, P, R, A), Al, 6, "Neutralizes poison on you or an ally, then gives resistance to poison and advantage against being poisoned for an hour.").Dur(3600));
        // 3rd (21)
        Cu(Comp(Sp(FairyAbility.Revivify, "Revivify", 3, "Necromancy", L(C, P, A), Al, 3.5f, "A downed ally stands up with a third of their health. Consumes 300 coins as the diamond it needs."), "Coins:300").Po(H));
        Cu(Sp(FairyAbility.Counterspell, "Counterspell", 3, "Abjuration", L(S, K, W), Si, 18, "Interrupt a creature casting a spell and strip its magical effects. Also a reaction (Log > Reactions)."));
        Cu(Sp(FairyAbility.DispelMagic, "Dispel Magic", 3, "Abjuration", L(B, C, D, P, S, K, W, A), Si, 36, "End magic on a creature: an enemy loses its magical effects and summons, an ally is freed of conditions and curses."));
        Cu(Sp(FairyAbility.Fear, "Fear", 3, "Illusion", L(B, S, K, W), Co, 9, "A phantasm of dread: creatures in a 9 m cone make a WIS save or flee (repeat each 6 s). Concentration, 1 minute.").Cn(35).Sv(Abil.WIS).Cd(Cond.Frightened, 60, true).Dur(60, true));
        Cu(Sp(FairyAbility.HypnoticPattern, "Hypnotic Pattern", 3, "Illusion", L(B, S, K, W), Ar, 36, "A twisting pattern of colors: creatures in a 4 m area make a WIS save or stand transfixed for a minute (damage breaks it). Concentration.").Rad(4).Sv(Abil.WIS).Cd(Cond.Incapacitated, 60).Dur(60, true));
        // Tiny Hut is Self-shaped but still stores a 3 m radius and a 600-second duration.
        Cu(Rit(Sp(FairyAbility.TinyHut, "Tiny Hut", 3, "Evocation", L(B, W), Sf, 0, "A dome of force around you for 10 minutes: shelter from the weather, and you can rest inside - a short rest without a fire, a long rest by sitting for 2 minutes. Ritual.").Rad(3).Dur(600)));
        Cu(Rit(Sp(FairyAbility.WaterBreathing, "Water Breathing", 3, "Transmutation", L(D, R, S, W, A), Au, 10, "You and allies within 10 m swim without tiring for 24 minutes. Ritual.").Rad(10).Dur(1440)));
        Cu(Sp(FairyAbility.Daylight, "Daylight", 3, "Evocation", L(C, D, P, R, S), Ar, 18, "A sphere of daylight 18 m across blazes at the spot you choose for 10 minutes.").Rad(18).Dur(600));
        Cu(Sp(FairyAbility.PlantGrowth, "Plant Growth", 3, "Transmutation", L(B, D, R), Au, 30, "Every crop and sapling within 30 m of you grows to full size at once.").Rad(30)).Po(Di);
        Cu(Sp(FairyAbility.RemoveCurse, "Remove Curse", 3, "Abjuration", L(C, P, K, W), Al, 6, "Ends curses, draining and weakening on you or an ally."));
        Cu(Sp(FairyAbility.CreateFoodAndWater, "Create Food and Water", 3, "Conjuration", L(C, P, A), Sf, 0, "Conjures a hearty meal at your feet (enough for a small party).").Po(Su));
        Cu(Sp(FairyAbility.WindWall, "Wind Wall", 3, "Evocation", L(D, R), Ar, 36, "A wall of strong wind in a 4 m ring for a minute: arrows and other missiles that enter it are blown away. Concentration.").Rad(4).Dur(60, true));
        // Sleet Storm stores a 2-second Prone condition and a DEX save with no half flag, under a
        // 60-second concentration duration.
        Cu(Sp(FairyAbility.SleetStorm, "Sleet Storm", 3, "Conjuration", L(D, S, W), Ar, 45, "Freezing sleet in an 8 m circle: creatures inside are slowed and make a DEX save each 6 s or fall prone. Concentration, 1 minute.").Rad(8).Sv(Abil.DEX, false).Cd(Cond.Prone, 2).Dur(60, true));
        Cu(Sp(FairyAbility.Slow, "Slow", 3, "Transmutation", L(S, W), Ar, 36, "Up to six creatures in a 6 m area make a WIS save or move at half speed and hit weaker (repeat each 6 s). Concentration, 1 minute.").Rad(6).Sv(Abil.WIS).Dur(60, true));
        Cu(Sp(FairyAbility.VampiricTouch, "Vampiric Touch", 3, "Necromancy", L(K, W), Si, 3.5f, "A shadowy touch: melee spell attack, 3d6 necrotic, and you regain half the damage dealt.").Dmg(Dmg5.Necrotic, "3d6").Po(To).Cn(50).Atk());
        Cu(Sp(FairyAbility.ProtectionFromEnergy, "Protection from Energy", 3, "Abjuration", L(C, D, R, S, W, A), Al, 6, "You or an ally resists one element - the last kind that hurt you (fire if none). Concentration, 1 hour.").Dur(3600, true));
        Cu(Sp(FairyAbility.Blink, "Blink", 3, "Transmutation", L(S, K, W, A), Sf, 0, "For a minute you flicker in and out of the Ethereal Plane: half of the attacks aimed at you find nothing there.").Dur(60));
        Cu(Sp(FairyAbility.BeaconOfHope, "Beacon of Hope", 3, "Abjuration", L(C), Au, 10, "You and allies within 10 m get the most out of every heal (+50%) and advantage on WIS and death saves. Concentration, 1 minute.").Rad(10).Dur(60, true)).Po(Di);
        Cu(Sp(FairyAbility.BestowCurse, "Bestow Curse", 3, "Necromancy", L(B, C, W), Si, 3.5f, "Curse a creature you touch (WIS save): your hits on it deal an extra 1d8 necrotic and it hits weaker. Concentration, 1 minute.").Sv(Abil.WIS).Dur(60, true)).Po(To);
        Cu(Sp(FairyAbility.StinkingCloud, "Stinking Cloud", 3, "Conjuration", L(B, S, W), Ar, 27, "A 4 m cloud of nauseating gas: creatures inside make a CON save each 6 s or spend it retching. Concentration, 1 minute.").Rad(4).Sv(Abil.CON).Cd(Cond.Incapacitated, 5).Dur(60, true));
        Cu(Sp(FairyAbility.AnimateDead, "Animate Dead", 3, "Necromancy", L(C, W), Sf, 0, "Raise a skeleton servant that follows and fights for you for 24 minutes - crouch to raise a zombie instead. +2 undead per slot level above 3rd; at most 4 serve you at once (+2 per slot level above 3rd).").Dur(1440)).Po(Su);
        // 4th (11)
        Cu(Sp(FairyAbility.Polymorph, "Polymorph", 4, "Transmutation", L(B, D, S, W), Si, 18, "A creature makes a WIS save or turns into a harmless little beast for a minute. Concentration. Not bosses or shapechangers.").Sv(Abil.WIS).Dur(60, true));
        Cu(Sp(FairyAbility.Banishment, "Banishment", 4, "Abjuration", L(C, P, S, K, W), Si, 18, "A creature makes a CHA save or vanishes to another plane for a minute. Fiends, elementals, celestials and fey don't come back. Concentration.").Sv(Abil.CHA).Dur(60, true));
        Cu(Sp(FairyAbility.DimensionDoor, "Dimension Door", 4, "Conjuration", L(B, S, K, W), Sf, 150, "Teleport to the spot you're looking at, up to 150 m away.").Po(I));
        Cu(Sp(FairyAbility.FreedomOfMovement, "Freedom of Movement", 4, "Abjuration", L(B, C, D, R, A), Al, 6, "You or an ally can't be restrained, grappled or paralyzed for an hour, and wades through anything.").Dur(3600));
        Cu(Sp(FairyAbility.DeathWard, "Death Ward", 4, "Abjuration", L(C, P), Al, 6, "The first time you (or the warded ally) would drop to 0 health within 24 minutes, you drop to 1 instead.").Dur(1440));
        Cu(Sp(FairyAbility.GuardianOfFaith, "Guardian of Faith", 4, "Conjuration", L(C), Ar, 9, "A spectral guardian stands at a spot for 2 minutes: enemies that come near take 20 radiant damage (DEX half), up to 60 in total.").Rad(3).Dmg(Dmg5.Radiant, "4d6").Sv(Abil.DEX).Dur(120)).Po(Su);
        Cu(Sp(FairyAbility.WallOfFire, "Wall of Fire", 4, "Evocation", L(D, S, W), Ar, 36, "A 5 m ring of roaring flame for a minute: creatures inside or crossing it take 5d8 fire (DEX half) every 2 s. Concentration.").Rad(5).Dmg(Dmg5.Fire, "5d8").Sv(Abil.DEX).Dur(60, true));
        Cu(Sp(FairyAbility.FireShield, "Fire Shield", 4, "Evocation", L(W), Sf, 0, "Warm flames wreathe you for 10 minutes: creatures that hit you in melee take 2d8 fire, and you resist cold.").Dur(600));
        Cu(Sp(FairyAbility.BlackTentacles, "Black Tentacles", 4, "Conjuration", L(W), Ar, 27, "Squirming tentacles fill a 6 m area for a minute: 3d6 bludgeoning every 6 s and DEX save or restrained. Concentration.").Rad(6).Dmg(Dmg5.Bludgeoning, "3d6").Sv(Abil.DEX, false).Cd(Cond.Restrained, 6).Dur(60, true));
        Cu(Sp(FairyAbility.Blight, "Blight", 4, "Necromancy", L(D, S, K, W), Si, 9, "Drain the moisture and vitality from a creature: 8d8 necrotic, CON save for half. Plants take the full amount.").Dmg(Dmg5.Necrotic, "8d8").Sv(Abil.CON));
        Cu(Sp(FairyAbility.DominateBeast, "Dominate Beast", 4, "Enchantment", L(D, S), Si, 18, "A beast makes a WIS save or fights for you for a minute. Concentration.").Sv(Abil.WIS).Dur(60, true));
        // 5th (8)
        Cu(Comp(Sp(FairyAbility.RaiseDead, "Raise Dead", 5, "Necromancy", L(B, C, P), Al, 3.5f, "A downed ally - even one out of death saves - rises at full health and loses a level of exhaustion. Consumes 500 coins as the diamond it needs."), "Coins:500").Po(H));
        Cu(Sp(FairyAbility.GreaterRestoration, "Greater Restoration", 5, "Abjuration", L(B, C, D, A), Al, 6, "Removes one level of exhaustion from you or an ally and ends charm, petrification, curses and draining."));
        Cu(Sp(FairyAbility.TeleportationCircle, "Teleportation Circle", 5, "Conjuration", L(B, S, W), Sf, 0, "Draw a circle and step through to any tagged portal in the world (you pick).").Po(Su));
        Cu(Sp(FairyAbility.TreeStride, "Tree Stride", 5, "Conjuration", L(D, R), Sf, 150, "Step into a tree and out of the tree you're looking at, up to 150 m away.").Po(I));
        Cu(Sp(FairyAbility.HoldMonster, "Hold Monster", 5, "Enchantment", L(B, S, K, W), Si, 27, "A creature makes a WIS save or is paralyzed (repeat each 6 s). Concentration, 1 minute. Bosses shake it off quickly.").Sv(Abil.WIS).Cd(Cond.Paralyzed, 60, true).Dur(60, true));
        Cu(Sp(FairyAbility.Cloudkill, "Cloudkill", 5, "Conjuration", L(S, W), Ar, 36, "A 6 m cloud of yellow-green poison that drifts away from you: 5d8 poison (CON half) every 3 s. Concentration, 1 minute.").Rad(6).Dmg(Dmg5.Poison, "5d8").Sv(Abil.CON).Dur(60, true));
        Cu(Sp(FairyAbility.InsectPlague, "Insect Plague", 5, "Conjuration", L(C, D, S), Ar, 90, "A swarm of biting locusts in a 6 m sphere: 4d10 piercing (CON half) every 3 s. Concentration, 1 minute.").Rad(6).Dmg(Dmg5.Piercing, "4d10").Sv(Abil.CON).Dur(60, true));
        Cu(Sp(FairyAbility.Telekinesis, "Telekinesis", 5, "Transmutation", L(S, W), Si, 18, "Seize a creature with your mind (its STR against your spell DC) and hurl it 10 m: 3d6 bludgeoning.").Dmg(Dmg5.Bludgeoning, "3d6").Sv(Abil.STR, false));
        // 6th (11)
        Cu(Sp(FairyAbility.Disintegrate, "Disintegrate", 6, "Transmutation", L(S, W), Bo, 30, "A thin green ray: on a failed DEX save, 10d6+40 force damage. A creature it kills turns to dust.").Dmg(Dmg5.Force, "10d6+40").Sv(Abil.DEX, false));
        Cu(Sp(FairyAbility.GlobeOfInvulnerability, "Globe of Invulnerability", 6, "Abjuration", L(S, W), Sf, 0, "A shimmering barrier: spells and magic missiles from creatures can't reach you. Concentration, 1 minute.").Dur(60, true));
        Cu(Sp(FairyAbility.WindWalk, "Wind Walk", 6, "Transmutation", L(D), Au, 10, "You and allies within 10 m turn to mist and wind: fly for 8 minutes.").Rad(10).Dur(480));
        Cu(Sp(FairyAbility.WordOfRecall, "Word of Recall", 6, "Conjuration", L(C), Au, 5, "You and allies within 5 m are whisked back to your bed (or the world's start).").Rad(5)).Po(Di);
        Cu(Sp(FairyAbility.HeroesFeast, "Heroes' Feast", 6, "Conjuration", L(C, D), Au, 10, "A magnificent feast: you and allies within 10 m gain 20 max health, can't be poisoned or frightened, and resist poison for 24 minutes.").Rad(10).Dur(1440)).Po(Su);
        Cu(Sp(FairyAbility.TrueSeeing, "True Seeing", 6, "Divination", L(B, C, S, K, W), Sf, 30, "For 10 minutes you see invisible creatures and notice every hidden cache within 30 m.").Dur(600));
        Cu(Sp(FairyAbility.BladeBarrier, "Blade Barrier", 6, "Evocation", L(C), Ar, 27, "A whirling ring of razor blades 6 m across: 6d10 slashing (DEX half) to creatures inside every 2 s. Concentration, 1 minute.").Rad(6).Dmg(Dmg5.Slashing, "6d10").Sv(Abil.DEX).Dur(60, true));
        // Harm, Wall of Ice and Circle of Death are declared without Cu, so their Custom flag
        // stays false.
        Sp(FairyAbility.Harm, "Harm", 6, "Necromancy", L(C), Si, 18, "A virulent disease: 14d6 necrotic, CON save for half.").Dmg(Dmg5.Necrotic, "14d6").Sv(Abil.CON);
        Cu(Sp(FairyAbility.FindThePath, "Find the Path", 6, "Divination", L(B, C, D), Sf, 0, "The way to the nearest Forsaken altar you haven't beaten is marked on your map for 5 minutes.").Po(Di));
        Sp(FairyAbility.WallOfIce, "Wall of Ice", 6, "Evocation", L(W), Ar, 36, "A wall of ice bursts from the ground in a 6 m ring: 10d6 cold to creatures caught in it (DEX half), and the cold slows them for 10 s.").Rad(6).Dmg(Dmg5.Cold, "10d6").Sv(Abil.DEX).Cd(Cond.Restrained, 3);
        // Circle of Death stores 12 for the 24 m sphere in its text, so Rad holds a radius, not a
        // diameter.
        Sp(FairyAbility.CircleOfDeath, "Circle of Death", 6, "Necromancy", L(S, K, W), Ar, 45, "A sphere of negative energy 24 m across: 8d6 necrotic, CON save for half.").Rad(12).Dmg(Dmg5.Necrotic, "8d6").Sv(Abil.CON);
        // 7th (7)
        Cu(Sp(FairyAbility.PlaneShift, "Plane Shift", 7, "Conjuration", L(C, D, S, K, W), Sf, 0, "Strike a tuning fork and step, with your party within 10 m, onto the plane it is attuned to (fef plane attune): the Feywild, the Shadowfell, or the Planes of Fire, Water, Air or Earth. Cast it on a plane to go home.").Po(Su));
        Sp(FairyAbility.FireStorm, "Fire Storm", 7, "Evocation", L(C, D, S), Ar, 45, "Sheets of roaring flame fill a 10 m circle: 7d10 fire, DEX save for half. Your buildings and allies are spared.").Rad(10).Dmg(Dmg5.Fire, "7d10").Sv(Abil.DEX);
        Sp(FairyAbility.FingerOfDeath, "Finger of Death", 7, "Necromancy", L(S, K, W), Si, 18, "Negative energy wracks a creature: 7d8+30 necrotic, CON save for half.").Dmg(Dmg5.Necrotic, "7d8+30").Sv(Abil.CON).Po(Di);
        Sp(FairyAbility.DelayedBlastFireball, "Delayed Blast Fireball", 7, "Evocation", L(S, W), Ar, 45, "A bead of fire bursts in a 6 m sphere: 12d6 fire, DEX save for half.").Rad(6).Dmg(Dmg5.Fire, "12d6").Sv(Abil.DEX);
        // Prismatic Spray stores Fire as its single damage type with 10d6 dice and a cone value of
        // 35.
        Cu(Sp(FairyAbility.PrismaticSpray, "Prismatic Spray", 7, "Evocation", L(S, W), Co, 18, "Eight rays of light flash from your hand: 10d6 of a random colour's damage (fire, acid, lightning, poison or cold), DEX save for half.").Cn(35).Dmg(Dmg5.Fire, "10d6").Sv(Abil.DEX));
        Cu(Sp(FairyAbility.Regenerate, "Regenerate", 7, "Transmutation", L(B, C, D), Al, 6, "You or an ally in front of you regains 4d8+15 health at once and 1 health a second for the next hour.").Dmg(Dmg5.None, "4d8+15")).Po(H);
        Cu(Sp(FairyAbility.ReverseGravity, "Reverse Gravity", 7, "Transmutation", L(D, S, W), Ar, 30, "Gravity flips in an 8 m circle: creatures that fail a DEX save are flung into the air and crash down for 4d6 bludgeoning.").Rad(8).Dmg(Dmg5.Bludgeoning, "4d6").Sv(Abil.DEX, false));
        // 8th (6)
        Sp(FairyAbility.Sunburst, "Sunburst", 8, "Evocation", L(D, S, W), Ar, 45, "Brilliant sunlight flashes in an 18 m circle: 12d6 radiant and blinded for a minute, CON save for half and not blinded.").Rad(18).Dmg(Dmg5.Radiant, "12d6").Sv(Abil.CON).Cd(Cond.Blinded, 60, true);
        Sp(FairyAbility.IncendiaryCloud, "Incendiary Cloud", 8, "Conjuration", L(S, W), Ar, 45, "A cloud of smoke and white-hot embers 6 m across: 10d8 fire, DEX save for half.").Rad(6).Dmg(Dmg5.Fire, "10d8").Sv(Abil.DEX);
        // Earthquake stores radius 30 with a 150 m range; its DEX save has no half flag, and the
        // Prone condition lasts 6 seconds.
        Sp(FairyAbility.Earthquake, "Earthquake", 8, "Evocation", L(C, D, S), Ar, 150, "The ground heaves in a 30 m circle: creatures take 5d6 bludgeoning and fall prone unless they make a DEX save. The land itself is spared.").Rad(30).Dmg(Dmg5.Bludgeoning, "5d6").Sv(Abil.DEX, false).Cd(Cond.Prone, 6);
        // Feeblemind's stun lasts 30 seconds with a repeat save, and its INT save has no half
        // flag.
        Sp(FairyAbility.Feeblemind, "Feeblemind", 8, "Enchantment", L(B, D, K, W), Si, 45, "You blast a creature's mind: 4d6 psychic, and on a failed INT save it is stunned for 30 s, trying again every 6 s.").Dmg(Dmg5.Psychic, "4d6").Sv(Abil.INT, false).Cd(Cond.Stunned, 30, true).Po(Di);
        Cu(Sp(FairyAbility.PowerWordStun, "Power Word Stun", 8, "Enchantment", L(B, S, K, W), Si, 18, "One word of power: a creature with 450 health or less is stunned for 30 s (a CON save every 6 s ends it). A tougher one is only staggered.").Po(Di));
        Cu(Sp(FairyAbility.ControlWeather, "Control Weather", 8, "Transmutation", L(C, D, W), Sf, 0, "You take hold of the sky for 10 minutes: cast it to clear the weather, cast it again to call a blizzard, a third time to let the sky go.").Po(I));
        // 9th (7)
        Cu(Sp(FairyAbility.Gate, "Gate", 9, "Conjuration", L(C, S, W), Sf, 0, "A shimmering portal tears open onto the plane your tuning fork is attuned to (fef plane attune), and every player within 20 m steps through with you. Cast it on a plane to open the way home.").Po(Su));
        // Meteor Swarm's two 20d6 parts are stored as one roll under a single damage type: 20 + 20
        // gives 40d6 fire.
        Sp(FairyAbility.MeteorSwarm, "Meteor Swarm", 9, "Evocation", L(S, W), Ar, 90, "Blazing orbs of fire plummet in a 12 m circle: 20d6 fire and 20d6 bludgeoning, DEX save for half.").Rad(12).Dmg(Dmg5.Fire, "40d6").Sv(Abil.DEX);
        Cu(Sp(FairyAbility.PowerWordKill, "Power Word Kill", 9, "Enchantment", L(B, S, K, W), Si, 18, "One word: a creature with 300 health or less dies. A tougher one takes 12d12 psychic.").Dmg(Dmg5.Psychic, "12d12")).Po(Di);
        Cu(Sp(FairyAbility.MassHeal, "Mass Heal", 9, "Evocation", L(C), Au, 18, "A flood of healing: up to 700 health shared among you and your allies within 18 m, and their blindness, deafness and poison end.").Rad(18)).Po(H);
        // Storm of Vengeance's deafness lasts 60 seconds, without a repeat save.
        Sp(FairyAbility.StormOfVengeance, "Storm of Vengeance", 9, "Conjuration", L(D), Ar, 150, "A churning storm cloud 30 m across: thunder deafens, then lightning, hail and acid rain - 10d6 lightning, CON save for half.").Rad(30).Dmg(Dmg5.Lightning, "10d6").Sv(Abil.CON).Cd(Cond.Deafened, 60);
        Cu(Sp(FairyAbility.TimeStop, "Time Stop", 9, "Transmutation", L(S, W), Sf, 0, "Time stops for everything but you: every creature within 40 m is frozen for 12 s. It ends early if you harm one of them.").Po(I));
        Cu(Sp(FairyAbility.Wish, "Wish", 9, "Conjuration", L(S), Sf, 0, "The mightiest spell: duplicate any spell of 8th level or lower at no cost, or ask for more - and risk never wishing again.").Po(I));

        // Indexes every record once the table is complete; a repeated id or key keeps the later
        // record.
        foreach (var spell in All) { s_byId[spell.Id] = spell; s_byKey[spell.Key] = spell; }
        // Any exception from reading or parsing spells.json is logged as a warning with its
        // message, and Build still completes. Rows applied before the exception stay applied; the
        // rest keep their table values.
        try { LoadOverrides(); } catch (Exception e) { Jotunn.Logger.LogWarning("spells.json: " + e.Message); }
    }
    /// <summary>
    /// Registers only enabled spells, using level and classes after spells.json edits, so
    /// overriding either changes who can learn the spell.
    /// </summary>
    public static void RegisterAccess() { Build(); foreach (var s in All) if (s.Enabled ) SpellAccess.RegisterDataSpell(s.Id, s.Level, s.Classes); }

    /// <summary>
    /// An iterator: Build runs when enumeration starts, not when the method is called.
    /// </summary>
    public static IEnumerable<FairySpellDef> BuildDefs() {
        Build();
        foreach (var s in All)
        {
            // Disabled spells get no definition, matching TryGet.
            if (s.Enabled is false) continue;
            // Name and description tokens come from the lowercased key; MageHand gives
            // $fairy_spell_d_magehand_name and $fairy_spell_d_magehand_desc. The third argument is
            // true only for level 0, and the fourth is 1 for levels 0 and 1 and 3 for any higher
            // level.
            yield return new FairySpellDef(s.Id, "$fairy_spell_d_" + s.Key.ToLowerInvariant() + "_name", s.Level == 0, s.Level <= 1 ? 1 : 3, FairyTraits.IconFor(s.Id), "$fairy_spell_d_" + s.Key.ToLowerInvariant() + "_desc");
        }
    }
    /// <summary>
    /// Adds English strings for the tokens BuildDefs emits, written without the leading $. Every
    /// spell, enabled or not, gets an entry, using its name and description as spells.json left
    /// them.
    /// </summary>
    public static void RegisterLocalization() {
        Build();
        var d = new Dictionary<string, string>();
        // Spells above level 0 get a sentence about level scaling appended to their description;
        // cantrip text stays as written.
        foreach (var s in All) { d["fairy_spell_d_" + s.Key.ToLowerInvariant() + "_name"] = s.Name; d["fairy_spell_d_" + s.Key.ToLowerInvariant() + "_desc"] = s.Desc + (s.Level > 0 ? " Damage and healing scale with your level." : ""); }
        FefLoc.AddEnglish(LocalizationManager.Instance.GetLocalization(), d);
    }
    /// <summary>
    /// False for unknown or disabled ids, since it goes through TryGet.
    /// </summary>
    public static bool IsRitual(FairyAbility a) => TryGet(a, out var s) && s.Ritual;
    /// <summary>
    /// Concentration end time per ability, as a Time.time value; an entry stays after it lapses
    /// until StopConcentration or ClearConcentration removes it.
    /// </summary>
    static readonly Dictionary<FairyAbility, float> s_conc = new Dictionary<FairyAbility, float>();
    /// <summary>
    /// Only the local player can be concentrating: any other player always reads false, because the
    /// timers are not kept per player.
    /// </summary>
    public static bool ConcentrationActive(Player p, FairyAbility a) => p == Player.m_localPlayer && s_conc.TryGetValue(a, out var t) && Time.time < t;
    /// <summary>
    /// Stores an absolute end time. Starting at Time.time 100 with 60 seconds stores 160, and
    /// ConcentrationActive is true while Time.time is below 160; starting again replaces the
    /// earlier end time.
    /// </summary>
    public static void StartConcentration(FairyAbility a, float seconds) => s_conc[a] = Time.time + seconds;
    /// <summary>
    /// Removing an ability that has no timer does nothing.
    /// </summary>
    public static void StopConcentration(FairyAbility a) => s_conc.Remove(a);
    /// <summary>Creatures Acid Arrow's acid still eats at, by network id, with its damage each second.</summary>
    public static readonly Dictionary<ZDOID, float> AcidPerSecond = new Dictionary<ZDOID, float>();
    /// <summary>Ends every concentration timer and the lingering acid; returns how many were running.</summary>
    public static int ClearConcentration() { int n = s_conc.Count + AcidPerSecond.Count; s_conc.Clear(); AcidPerSecond.Clear(); return n; }
    /// <summary>
    /// Requires both that FairyTraits records this ability as the one being concentrated on and
    /// that its timer has not lapsed; a null player or missing FairyTraits gives false.
    /// </summary>
    public static bool Holding(Player p, FairyAbility a) { var t = p != null ? p.GetComponent<FairyTraits>() : null; return t != null && t.Concentrating == a && ConcentrationActive(p, a); }
    /// <summary>
    /// A buff present in FefBuffs counts unless it belongs to an enabled, non-Ally concentration
    /// spell whose caster no longer holds it. Ally-shaped concentration buffs, and abilities with
    /// no enabled record, count as soon as FefBuffs has them; they skip the Holding check, which
    /// could only succeed for the local caster.
    /// </summary>
    public static bool BuffOn(Player p, FairyAbility a) => FefBuffs.Has(p, a.ToString()) && (!TryGet(a, out var s) || !s.Concentration || s.Shape == TargetShape.Ally || Holding(p, a));
    public static bool ShieldOfFaithOn(Player p) => BuffOn(p, FairyAbility.ShieldOfFaith);
    /// <summary>
    /// The pattern match yields false for a null player or one without FairyTraits.
    /// </summary>
    public static bool HasteOn(Player p) => p?.GetComponent<FairyTraits>() is FairyTraits t && t.HasteActive;
    /// <summary>
    /// Returns 16 while BuffOn reports Barkskin, otherwise 0.
    /// </summary>
    public static int AcFloor(Player p) => BuffOn(p, FairyAbility.Barkskin) ? 16 : 0;   // AC floor (Barkskin: bark-rough skin)

    // ---- weather control ----
    public static string ForcedWeather = "";
    /// <summary>
    /// Time.time after which TickWeather releases the forced weather.
    /// </summary>
    static float s_weatherUntil;
    /// <summary>
    /// Applies the weather locally first, then sends it through the routed RPC to target 0L; a null
    /// name is sent as empty.
    /// </summary>
    public static void SendWeather(string env, float seconds) { ReceiveWeather(env, seconds); ZRoutedRpc.instance?.InvokeRoutedRPC(0L, RpcWeather, env ?? "", seconds); }
    /// <summary>
    /// Does nothing before EnvMan exists; otherwise it stores the name and expiry and forces that
    /// environment. A later call replaces both, so the latest cast wins.
    /// </summary>
    public static void ReceiveWeather(string env, float seconds) { if (EnvMan.instance == null) return; ForcedWeather = env ?? ""; s_weatherUntil = Time.time + seconds; EnvMan.instance.SetForceEnvironment(ForcedWeather); }
    /// <summary>
    /// Has to be polled to end the forced weather: once Time.time passes the stored expiry, it
    /// resets ForcedWeather and the forced environment to an empty name. Each client counts its own
    /// expiry from when its call arrived.
    /// </summary>
    public static void TickWeather() { if (ForcedWeather != "" && Time.time > s_weatherUntil && EnvMan.instance != null) { ForcedWeather = ""; EnvMan.instance.SetForceEnvironment(""); } }

    // ---- cross-player effects ----
    public const string RpcBuff = "FEF_Buff", RpcWeather = "FEF_Weather", RpcRecall = "FEF_Recall";
    /// <summary>
    /// Registers handlers for the three RPC names. It returns without effect when no routed RPC
    /// instance exists yet, so it must be called again once one does. Each registration is wrapped
    /// on its own, so an ArgumentException from one still lets the others register.
    /// </summary>
    public static void RegisterRpcs() {
        if (ZRoutedRpc.instance == null) return;
        try { ZRoutedRpc.instance.Register<string, float>(RpcBuff, (_, key, secs) => ReceiveBuff(key, secs)); } catch (ArgumentException) { }
        try { ZRoutedRpc.instance.Register<string, float>(RpcWeather, (_, env, secs) => ReceiveWeather(env, secs)); } catch (ArgumentException) { }
        // Recall always moves the receiving client's own player, half a metre above the sent
        // position, keeping its current rotation.
        try { ZRoutedRpc.instance.Register<Vector3>(RpcRecall, (_, home) => Player.m_localPlayer?.TeleportTo(home + Vector3.up * 0.5f, Player.m_localPlayer.transform.rotation, true)); } catch (ArgumentException) { }
    }
    /// <summary>
    /// Delivers a timed buff keyed by the ability's enum name. For the local player it applies
    /// directly; for anyone else it routes the RPC to the peer that owns the target's ZDO. Without
    /// a valid network view or an RPC instance, nothing is sent and no error is raised.
    /// </summary>
    public static void SendBuff(Player target, FairyAbility a, float seconds) {
        if (target == null) return;
        if (target == Player.m_localPlayer) { ReceiveBuff(a.ToString(), seconds); return; }
        var nv = target.m_nview;
        if (nv != null && nv.IsValid() && ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(nv.GetZDO().GetOwner(), RpcBuff, a.ToString(), seconds);
    }
    /// <summary>
    /// Runs on the receiving client and always applies to its local player. The key goes into
    /// FefBuffs as given; the icon appears only when the key parses back to a FairyAbility.
    /// </summary>
    static void ReceiveBuff(string key, float seconds) {
        var p = Player.m_localPlayer; if (p == null) return;
        FefBuffs.Add(p, key, seconds);
        if (Enum.TryParse<FairyAbility>(key, out var fa)) p.GetComponent<FairyTraits>()?.ShowBuffIcon(fa, seconds);
        // Protection from Poison also clears any current poison status at once; Levitate and Wind
        // Walk also grant Fly for the buff's full length.
        if (key == "ProtectionFromPoison") p.GetSEMan()?.RemoveStatusEffect(SEMan.s_statusEffectPoison, true);
        if (key == "Levitate" || key == "WindWalk") p.GetComponent<FairyTraits>()?.GrantTimedSpellEffect(FairyAbility.Fly, seconds);
    }
    /// <summary>
    /// Routes like SendBuff: a local target teleports at once, a remote one gets RpcRecall at its
    /// ZDO owner, and an invalid network view drops the request silently.
    /// </summary>
    public static void SendRecall(Player target, Vector3 home) {
        if (target == null) return;
        if (target == Player.m_localPlayer) { target.TeleportTo(home + Vector3.up * 0.5f, target.transform.rotation, true); return; }
        var nv = target.m_nview; if (nv != null && nv.IsValid() && ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(nv.GetZDO().GetOwner(), RpcRecall, home);
    }

    // portals for Teleportation Circle
    public static List<(string tag, Vector3 pos)> Portals() {
        // Collects tag and position pairs for every object of the three prefab names, tagged or
        // not, sorted by tag, so an empty tag sorts first. Returns an empty list before ZDOMan
        // exists.
        var list = new List<(string tag, Vector3 pos)>();
        if (ZDOMan.instance == null) return list;
        foreach (var prefab in new[] { "portal_wood", "portal_stone", "portal" }) {
            // zdos and skip start fresh for each prefab; skip carries the iterator's position from
            // one call to the next.
            var zdos = new List<ZDO>(); int skip = 0;
            // GetAllZDOsWithPrefabIterative adds results to zdos and returns true when it has
            // finished. The loop stops then or after 1001 passes, whichever comes first, so a very
            // large world can yield a partial list.
            for (int g = 0; g <= 1000 && !ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, zdos, ref skip); g++) { }
            // A portal without a tag is listed with an empty tag.
            foreach (var z in zdos) { var tag = z.GetString(ZDOVars.s_tag, ""); list.Add((tag, z.GetPosition())); }
        }
        // OrderBy is stable, so portals sharing a tag keep the prefab order above.
        return list.OrderBy(x => x.tag).ToList();
    }
    // Find the Path: nearest un-beaten boss altar
    static readonly (string loc, string key)[] Altars = {
        ("Eikthyrnir", "defeated_eikthyr"), ("GDKing", "defeated_gdking"), ("Bonemass", "defeated_bonemass"),
        ("Dragonqueen", "defeated_dragon"), ("GoblinKing", "defeated_goblinking"), ("Mistlands_DvergrBossEntrance1", "defeated_queen"),
        ("FaderLocation", "defeated_fader") };
    /// <summary>
    /// Walks the altar table in its listed order and returns the closest location of the first
    /// entry whose global key is not set, so an earlier undefeated boss wins over a nearer later
    /// one. Returns null when ZoneSystem is missing, the player is null, every key is set, or no
    /// undefeated entry has a location that can be found.
    /// </summary>
    public static Vector3? NextBossAltar(Player p) {
        if (ZoneSystem.instance == null || p == null) return null;
        foreach (var (loc, key) in Altars) if (!ZoneSystem.instance.GetGlobalKey(key) && ZoneSystem.instance.FindClosestLocation(loc, p.transform.position, out var li)) return li.m_position;
        return null;
    }

    // ---- data overrides ----
    public static Dmg5 LastElementTaken = Dmg5.Fire;

    /// <summary>
    /// Folder under BepInEx's config path that holds spells.json.
    /// </summary>
    public static string ConfigDir => Path.Combine(Paths.ConfigPath, "FifthEditionFantasy");
    /// <summary>
    /// Reads spells.json and edits matching records in place; it is called only from Build, after
    /// indexing.
    /// </summary>
    static void LoadOverrides() {
        var path = Path.Combine(ConfigDir, "spells.json");
        // Creating the folder first lets the first run write the file; CreateDirectory does
        // nothing when the folder already exists.
        Directory.CreateDirectory(ConfigDir);
        // When the file is missing, it is written from the current table and nothing is overridden
        // on that run; edits take effect the next time Build runs in a new process.
        if (!File.Exists(path)) { File.WriteAllText(path, ExportSpellsJson(All)); return; }
        // A document whose top level is not a list is ignored, with no log line.
        if (!(FefJson.Parse(File.ReadAllText(path)) is List<object> rows)) return;
        int n = 0;
        foreach (var r in rows) {
            // A row is skipped unless it is an object whose key string matches a known spell,
            // ignoring case; rows with unknown keys or no key are ignored.
            if (!(r is Dictionary<string, object> d) || !d.TryGetValue("key", out var k) || !s_byKey.TryGetValue(k as string ?? "", out var s)) continue;
            // Each field is optional and stays unchanged when absent or of the wrong JSON type.
            if (d.TryGetValue("name", out var v) && v is string nm) s.Name = nm; if (d.TryGetValue("desc", out v) && v is string ds) s.Desc = ds;
            // Level is truncated, then clamped to 0 through 9: 3.7 becomes 3, 12 becomes 9, -1
            // becomes 0.
            if (d.TryGetValue("level", out v) && v is double lv) s.Level = Mathf.Clamp((int)lv, 0, 9);
            // Dice is taken whenever it is present, and any non-string value, null included,
            // clears it; range and radius are taken only when the parser returns a double.
            if (d.TryGetValue("dice", out v)) s.Dice = v as string; if (d.TryGetValue("range", out v) && v is double rg) s.Range = (float)rg; if (d.TryGetValue("radius", out v) && v is double rd) s.Radius = (float)rd;
            if (d.TryGetValue("duration", out v) && v is double du) s.Duration = (float)du; if (d.TryGetValue("enabled", out v) && v is bool en) s.Enabled = en;
            // Save is also taken whenever it is present. A string naming an Abil member, matched
            // case-sensitively, sets it; null, another type or an unknown name removes the save.
            if (d.TryGetValue("save", out v)) s.Save = (v as string) is string sv && Enum.TryParse<Abil>(sv, out var ab) ? (Abil?)ab : null;
            // Classes keeps only string entries. n counts every matched row, whether or not a
            // field changed. School, shape, damage type, condition, concentration and ritual are
            // exported but never read back.
            if (d.TryGetValue("classes", out v) && v is List<object> cl) s.Classes = cl.OfType<string>().ToArray(); n++;
        }
        Jotunn.Logger.LogInfo("spells.json: applied " + n + " spell rows");
    }
    /// <summary>
    /// Writes one object per spell with the record's fields, forming the default spells.json that
    /// LoadOverrides reads; save and condition are written as null when unset.
    /// </summary>
    public static string ExportSpellsJson(IEnumerable<FefSpell> spells) {
        var rows = new List<object>();
        foreach (var s in spells) rows.Add(new Dictionary<string, object> { { "key", s.Key }, { "name", s.Name }, { "level", s.Level }, { "school", s.School }, { "classes", s.Classes.Cast<object>().ToList() },
            { "shape", s.Shape.ToString() }, { "range", s.Range }, { "radius", s.Radius }, { "damageType", s.Damage.ToString() }, { "dice", s.Dice }, { "save", s.Save?.ToString() }, { "condition", s.Condition?.ToString() },
            { "duration", s.Duration }, { "concentration", s.Concentration }, { "ritual", s.Ritual }, { "enabled", s.Enabled }, { "desc", s.Desc } });
        return FefJson.Write(rows, true, 0);
    }
}
}
