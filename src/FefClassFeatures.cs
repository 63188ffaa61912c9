/*
 * Holds the class-feature rules that sit beside spellcasting, and the Class Features tab that
 * edits them. Choices are stored per player as comma-joined strings through CD and read back with
 * built-in defaults. A static list of Feature entries, rebuilt from the player's levels on each
 * call, drives both the G key (use or cycle the selected entry) and the tab buttons. Combat code
 * calls AttackBonusExtra, AdvantageExtra, AfterWeaponRoll, TryPrecision and CritRange around each
 * weapon roll. Short-lived effects such as surge, flurry, dodge, wind, dash, disengage and hide
 * are static Time.time deadlines, so they only ever describe the local player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using BepInEx.Configuration;
namespace FairyRace;

// Class features beyond plain spellcasting: fighting styles, extra attacks, sneak attack,
// battle maneuvers, metamagic, invocations and pact boons, Channel Divinity, ki, Cunning
// Action and the ranger's favored enemies and terrains. One key uses the selected feature,
// Shift + that key picks the next one.
public static class FefClassFeatures
{
    /// <summary>
    /// Bound in Init through FefHotkeys.Bind, so it stays null until Init runs; SheetBlock and
    /// DrawTab read FeatureKey.Value without a null check.
    /// </summary>
    public static ConfigEntry<KeyboardShortcut> FeatureKey;
    public static ConfigEntry<bool> WildShapeCrLimits;

    /// <summary>
    /// Each of these fields holds the Time.time at which an effect ends or a cooldown clears. They
    /// are static rather than per player, which is why every getter below compares against
    /// Player.m_localPlayer first.
    /// </summary>
    private static float s_sneakReadyAt;
    private static float s_surgeUntil;
    private static float s_flurryUntil;
    /// <summary>
    /// Unarmed hits left in the current Flurry of Blows. It is only read while Time.time &lt;
    /// s_flurryUntil, so leftover hits expire on their own.
    /// </summary>
    private static int s_flurryLeft;
    private static float s_dodgeUntil;
    private static float s_windUntil;
    private static float s_cunningReadyAt;
    private static float s_dashUntil;
    private static float s_disengageUntil;
    private static float s_hideUntil;

    public const int EitrPerPoint = 5;

    public static void Init(ConfigFile cfg)
    {
        // The last argument passes an older config name (FairyClasses.ClassFeatureKey) to the
        // hotkey helper alongside the new "ClassFeature" entry.
        FeatureKey = FefHotkeys.Bind(cfg, "ClassFeature",
            new KeyboardShortcut(KeyCode.G),
            "Use your selected class feature (Turn Undead, Action Surge, a maneuver, metamagic, Cunning Action...). Shift + this key picks the next feature.",
            new[] { "FairyClasses.ClassFeatureKey" });
        WildShapeCrLimits = cfg.Bind("2 House Rules", "WildShapeCrLimits", true, FairyRacePlugin.AdminOnly(
            "2014 Wild Shape limits for the vanilla forms too: CR 1/4 without flying or swimming at level 2, CR 1/2 without flying at 4, CR 1 at 8 (Circle of the Beast: CR 1 at 2, level/3 from 6)."));
    }

    /// <summary>
    /// Short helpers: Cls is the main class, L the level in one class through the PHB gates, and Is
    /// a level threshold test. A class the player doesn't have gives level 0, so Is(p, cls, 1)
    /// fails.
    /// </summary>
    private static string Cls(Player p) => PlayerClass.Get(p);
    private static int L(Player p, string cls) => FefPhbGates.Lvl(p, cls);
    private static int Lvl(Player p) => L(p, Cls(p));
    private static bool Is(Player p, string cls, int lvl) => L(p, cls) >= lvl;

    public static List<string> ListOf(Player p, string key)
        => (CD.Get(p, key, "") ?? "").Split(',').Where(s => s.Length > 0).ToList();
    /// <summary>
    /// An empty list is written as null, which clears the key, so ListOf reads it back as empty and
    /// the caller's defaults apply again.
    /// </summary>
    private static void SetList(Player p, string key, List<string> l)
        => CD.Set(p, key, l.Count == 0 ? null : string.Join(",", l));

    public static void ClearChoices(Player p)
    {
        // Clears every stored pick this class uses, including the second and third favored enemy
        // and terrain slots and the Champion's second style. The Circle of the Land choice and the
        // Divine Intervention day are not in the list.
        foreach (var c in new[] { "fef_style", "fef_maneuvers", "fef_meta", "fef_invoc", "fef_pact", "fef_tome",
                                  "fef_secrets", "fef_favenemy", "fef_terrain", "fef_feature",
                                  "fef_favenemy2", "fef_favenemy3", "fef_terrain2", "fef_terrain3", "fef_style2" })
            CD.Set(p, c, null);
    }

    /// <summary>
    /// The stored ids the style buttons write to "fef_style" / "fef_style2"; StyleName and
    /// StyleText map each id to its label and tooltip.
    /// </summary>
    public static readonly string[] Styles = { "Archery", "Defense", "Dueling", "GreatWeaponFighting", "Protection", "TwoWeaponFighting" };

    public static string StyleName(string s) => s switch
    {
        "GreatWeaponFighting" => "Great Weapon Fighting",
        "TwoWeaponFighting"   => "Two-Weapon Fighting",
        _ => s,
    };

    public static string StyleText(string s) => s switch
    {
        "Archery"            => "+2 to attack rolls with bows and crossbows.",
        "Defense"            => "+1 AC while wearing armor.",
        "Dueling"            => "+2 damage (about 15%) with a one-handed weapon and nothing else but a shield.",
        "GreatWeaponFighting" => "Two-handed weapons reroll poor damage dice (about +8%).",
        "Protection"         => "With a shield, creatures attacking a friend within 2 m have disadvantage.",
        "TwoWeaponFighting"  => "Dual-wielded weapons add your ability modifier to the off-hand (about +15%).",
        _ => "",
    };

    /// <summary>
    /// Whether a Fighting Style applies at all: any Fighter level, or Paladin or Ranger from level
    /// 2. FightingStyle, the sheet line and the style picker all check this first.
    /// </summary>
    public static bool HasStyle(Player p) => Is(p, "Fighter", 1) || Is(p, "Paladin", 2) || Is(p, "Ranger", 2);

    public static string FightingStyle(Player p)
    {
        if (p == null || !HasStyle(p)) return null;
        // The value is read raw, so a style id that isn't in Styles is returned unchanged and
        // simply matches no style check.
        var s = CD.Get(p, "fef_style", null);
        // Nothing picked yet: Archery for rangers, Defense for everyone else
        if (string.IsNullOrEmpty(s))
            s = Cls(p) == "Ranger" || (L(p, "Ranger") > 0 && L(p, "Fighter") == 0 && L(p, "Paladin") == 0)
                ? "Archery" : "Defense";
        return s;
    }

    // The Champion's Additional Fighting Style counts for the style it picks too
    public static bool HasStyleNamed(Player p, string style)
        => FightingStyle(p) == style || FefSubclassLadder.SecondStyle(p) == style;

    // Your own style is read directly; other players' comes from the mirrored value.
    public static string FightingStyleOf(Player p)
    {
        if (p == null) return null;
        // The local player's style includes the default from FightingStyle. Others only have the
        // mirrored value, so a remote player who never picked one gives null here, not Defense.
        if (p == Player.m_localPlayer) return FightingStyle(p);
        var mirrored = CD.ReadMirror(p, "fef_style");
        if (!string.IsNullOrEmpty(mirrored)) return mirrored;
        return null;
    }

    // ---- Extra Attack ---------------------------------------------------------------------
    // Fighter 5/11/20, Barbarian/Monk/Paladin/Ranger 5. Extra attacks are bonus rolls with the
    // same attack: each hits on a natural 20 or when it meets the target's AC, and each hit
    // adds half damage.
    public static int ExtraAttacks(Player p)
    {
        // The checks run in order and the first match wins, so a Fighter 5+ never falls through to
        // the single-attack grants. Fighter 20 gives 3, 11-19 gives 2, 5-10 gives 1.
        int f = L(p, "Fighter");
        if (f >= 5) return f >= 20 ? 3 : f >= 11 ? 2 : 1;
        if (Is(p, "Barbarian", 5) || Is(p, "Monk", 5) || Is(p, "Paladin", 5) || Is(p, "Ranger", 5)) return 1;
        // Pact of the Blade warlocks get the Extra Attack from Thirsting Blade
        if (Is(p, "Warlock", 5) && Pact(p) == "Blade" && HasInvocation(p, "ThirstingBlade")) return 1;
        if (Is(p, "Bard", 6) && Subclass.Is(p, "Skald")) return 1;
        if (FefSubclassLadder.At(p, "ForgeWarden", 5)) return 1;
        return 0;
    }

    // ---- Sneak Attack ----------------------------------------------------------------------
    public static int SneakDice(Player p) => (L(p, "Rogue") + 1) / 2;

    private static bool FinesseOrRanged(HitData hit, Player p)
    {
        // The weapon is looked up by the hit's skill. A Swords hit with no weapon found is
        // rejected before the property test, so only a real finesse or ranged weapon qualifies.
        var w = FefWeaponAbility.WeaponFor(p, hit.m_skill);
        var props = FefWeaponAbility.Props(w?.m_shared, hit.m_skill);
        if (hit.m_skill == Skills.SkillType.Swords && w == null) return false;
        return (props & (WProp.Finesse | WProp.Ranged)) != 0;
    }

    private static bool AllyNear(Player p, Character target)
    {
        foreach (var c in Character.GetAllCharacters())
        {
            // Counts as an ally anyone other than the attacker and the target who is alive and is
            // a player, tamed, or in the Players faction.
            if (c == null || c == p || c == target || c.IsDead()) continue;
            if (!c.IsPlayer() && !c.IsTamed() && c.m_faction != Character.Faction.Players) continue;
            // The reach grows with the target's size: a target of radius 1 needs an ally within
            // 3.5 m of its centre.
            if (Vector3.Distance(c.transform.position, target.transform.position) <= 2.5f + target.GetRadius()) return true;
        }
        return false;
    }

    // ---- Barbarian: brutal critical ---------------------------------------------------
    // Critical damage multiplier: x1.25 from level 9, x1.5 at 13, x1.75 at 17.
    public static float BrutalCritical(Player p)
    {
        int k = L(p, "Barbarian");
        // Barbarian levels below 13, including none, give 1.25. AfterWeaponRoll also calls this
        // for half-orcs, so a half-orc without Barbarian levels still gets x1.25.
        return k >= 17 ? 1.75f : k >= 13 ? 1.5f : 1.25f;
    }

    // ---- Monk: martial arts die ------------------------------------------------------
    public static int MartialArtsDie(Player p)
    {
        int l = L(p, "Monk");
        // No Monk levels and levels 1-4 give d4, 5-10 d6, 11-16 d8, 17+ d10. Unarmed hits roll the
        // die and double it.
        return l <= 0 ? 4 : (l >= 17 ? 10 : l >= 11 ? 8 : l >= 5 ? 6 : 4);
    }

    // ---- Fighter: maneuvers -----------------------------------------------------------
    public static readonly string[] Maneuvers = { "TripAttack", "PrecisionAttack", "Riposte", "Parry", "MenacingAttack", "PushingAttack",
                                                  "DisarmingAttack", "DistractingStrike", "GoadingAttack", "SweepingAttack", "Rally", "FeintingAttack" };

    // Three maneuvers at Fighter 3, five at 7, seven at 10, nine at 15; Battle Student adds two.
    public static int ManeuversKnown(Player p) => (IsTactician(p) ? FighterLv(p) >= PlayerLevel.Phb(15) && FighterLv(p) >= 15 ? 9 : FighterLv(p) >= 10 ? 7 : FighterLv(p) >= 7 ? 5 : 3 : 0)
        + (BattleStudent(p) ? 2 : 0);

    public static List<string> KnownManeuvers(Player p)
    {
        int k = ManeuversKnown(p);
        if (k == 0) return new List<string>();
        // Stored names not in Maneuvers are dropped, then the list is capped at k, so a lowered
        // level quietly trims the latest picks.
        var l = ListOf(p, "fef_maneuvers").Where(m => Maneuvers.Contains(m)).Take(k).ToList();
        // Nothing valid picked: the first k of a fixed seven-name list. A Battle Student with no
        // Tactician levels (k = 2) gets Trip Attack and Precision Attack.
        if (l.Count == 0) l = new List<string> { "TripAttack", "PrecisionAttack", "Riposte", "Parry", "MenacingAttack", "PushingAttack", "Rally"}.Take(k).ToList();
        return l;
    }

    public static bool KnowsManeuver(Player p, string m) => KnownManeuvers(p).Contains(m);
    public static bool TrySpendSuperiority(Player p, out int die)
    {
        // The die size is set even when the spend fails, so callers must check the return value
        // before using it.
        die = SuperiorityDie(p);
        return (IsTactician(p) || BattleStudent(p))
            && FifthEd.TrySpendResource(p, "Superiority", 1, true);
    }

    // The maneuver queued for the next weapon attack. The attack code reads it once, so a
    // miss never wastes the die - it sits there until something connects.
    public static string ArmedManeuver { get; private set; }

    public static string ManeuverName(string m) => m switch
    {
        "TripAttack" => "Trip Attack", "PrecisionAttack" => "Precision Attack",
        "MenacingAttack" => "Menacing Attack", "PushingAttack" => "Pushing Attack",
        "DisarmingAttack" => "Disarming Attack", "DistractingStrike" => "Distracting Strike",
        "GoadingAttack" => "Goading Attack", "SweepingAttack" => "Sweeping Attack",
        "FeintingAttack" => "Feinting Attack",
        _ => m,
    };

    public static string ManeuverText(string m) => m switch
    {
        "TripAttack"       => "Your next hit adds the die; STR save or the target is knocked prone.",
        "PrecisionAttack"  => "When your attack roll misses, add the die to it (automatic).",
        "Riposte"          => "Reaction: a creature misses you in melee - strike back with the die added.",
        "Parry"            => "Reaction: reduce a big melee hit by the die + DEX.",
        "MenacingAttack"   => "Your next hit adds the die; WIS save or the target is frightened.",
        "PushingAttack"    => "Your next hit adds the die and hurls the target back (STR save).",
        "DisarmingAttack"  => "Your next hit adds the die; STR save or it staggers and deals less damage for a while.",
        "DistractingStrike" => "Your next hit adds the die; the next attack against it from anyone has advantage.",
        "GoadingAttack"    => "Your next hit adds the die; WIS save or it can only attack you.",
        "SweepingAttack"   => "Your next hit also cuts another enemy next to the target for the die.",
        "Rally"            => "Use now: you and friends within 10 m regain the die + CHA x2 health.",
        "FeintingAttack"   => "Your next attack roll has advantage and adds the die.",
        _ => ""
    };

    // The Battle Master gate itself - Battle Student grants maneuvers without it.
    // Battle Master-only effects use this.
    public static bool IsTactician(Player p) => Is(p, "Fighter", 3) && Subclass.Is(p, "Tactician");
    /// <summary>
    /// Fighter level for the maneuver and superiority-die tables; it counts even without the
    /// Tactician subclass.
    /// </summary>
    private static int FighterLv(Player p) => L(p, "Fighter");

    public static bool BattleStudent(Player p) => FeatsExtra.Has(p, FairyFeat.BattleStudent);

    /// <summary>
    /// Tacticians use d8, d10 from Fighter 10 and d12 from 18; Battle Student alone rolls d6.
    /// </summary>
    public static int SuperiorityDie(Player p) => IsTactician(p) ? (FighterLv(p) >= 18 ? 12 : FighterLv(p) >= 10 ? 10 : 8) : 6;

    private static bool ArmManeuver(Player p, string m)
    {
        // Rally resolves at once instead of arming: it spends the die here and heals straight
        // away.
        if (m == "Rally")
        {
            if (!TrySpendSuperiority(p, out int d)) { p.Message(MessageHud.MessageType.Center, FefLoc.L("No superiority dice left. A short rest restores them.")); return false; }
            // Heal = (die roll + CHA modifier, never below 0) x 2. A d8 roll of 5 with CHA +3
            // heals 16.
            float heal = (UnityEngine.Random.Range(1, d + 1) + Mathf.Max(0, FifthEd.Mod(p, Abil.CHA))) * 2f;
            // Every player within 10 m is healed, the user included, since p is also in
            // GetAllPlayers.
            foreach (var o in Player.GetAllPlayers())
                if (o != null && Vector3.Distance(o.transform.position, p.transform.position) <= 10f) o.Heal(heal, showText: true);
            p.Message(MessageHud.MessageType.Center, FefLoc.L($"Rally! (+{Mathf.RoundToInt(heal)})"));
            return true;
        }
        // The other maneuvers only check that a die is left. The die is spent later in
        // AfterWeaponRoll when a melee hit lands, so a miss keeps both the die and the armed
        // maneuver.
        if (FifthEd.ResourceLeft(p, "Superiority") <= 0)
        {
            p.Message(MessageHud.MessageType.Center, FefLoc.L("No superiority dice left. A short rest restores them."));
            return false;
        }
        // Arming a new maneuver replaces any maneuver already armed and not yet used.
        ArmedManeuver = m;
        p.Message(MessageHud.MessageType.Center, FefLoc.L($"{ManeuverName(m)} ready - your next hit uses it."));
        return true;
    }

    // Dodging and Step of the Wind wear off on their own clock, like Action Surge
    public static bool Dodging(Player p) => p == Player.m_localPlayer && Time.time < s_dodgeUntil;
    /// <summary>
    /// Both are true only for the local player, because the deadlines are shared statics.
    /// </summary>
    public static bool WindActive(Player p) => p == Player.m_localPlayer && Time.time < s_windUntil;
    /// <summary>
    /// Takes the later of the current and the new deadline, so a short dodge never cuts a longer
    /// one short.
    /// </summary>
    public static void StartDodge(float seconds) => s_dodgeUntil = Mathf.Max(s_dodgeUntil, Time.time + seconds);

    private static bool Flurry(Player p)
    {
        // One ki pays for the effect; if the spend fails, nothing changes.
        if (!FifthEd.TrySpendResource(p, "Ki", 1)) return false;
        s_flurryUntil = Time.time + 4f;
        // AfterWeaponRoll counts this down once per unarmed Monk hit. Two extra martial arts dice
        // are available within the next 4 s.
        s_flurryLeft = 2;
        p.Message(MessageHud.MessageType.Center, FefLoc.L("Flurry of Blows!"));
        return true;
    }

    private static bool PatientDefense(Player p)
    {
        if (!FifthEd.TrySpendResource(p, "Ki", 1)) return false;
        // Sets the dodge deadline directly; a longer dodge from StartDodge still running is
        // replaced by this 6 s.
        s_dodgeUntil = Time.time + 6f;
        p.Message(MessageHud.MessageType.Center, FefLoc.L("Patient Defense: dodging."));
        return true;
    }

    private static bool StepOfWind(Player p)
    {
        if (!FifthEd.TrySpendResource(p, "Ki", 1)) return false;
        s_windUntil = Time.time + 6f;
        p.Message(MessageHud.MessageType.Center, FefLoc.L("Step of the Wind!"));
        return true;
    }

    private static bool StillnessOfMind(Player p)
    {
        // Costs nothing and always reports success. It clears the Frightened and Charmed
        // conditions and the Frightened status effect.
        FefCond.Remove(p, Cond.Frightened);
        FefCond.Remove(p, Cond.Charmed);
        p.GetSEMan()?.RemoveStatusEffect(FairyStatusEffects.Frightened, true);
        p.Message(MessageHud.MessageType.Center, FefLoc.L("Stillness of Mind: your mind clears."));
        return true;
    }

    // ---- Ranger: primeval awareness (spends a slot) ------------------------------------
    private static bool PrimevalAwareness(Player p)
    {
        // A 1st-level slot pays for it (the level passed to TrySpendSlot); with none left, the
        // shared no-slot message explains why.
        if (!FifthEd.TrySpendSlot(p, 1, out _)) { p.Message(MessageHud.MessageType.Center, FefLoc.L(FifthEd.NoSlotMessage(p, 1))); return false; }
        var found = new Dictionary<CreatureType, int>();
        foreach (var c in Character.GetAllCharacters())
        {
            if (c == null || c.IsPlayer() || c.IsDead() || Vector3.Distance(c.transform.position, p.transform.position) > 150f) continue;
            var t = FefCreatures.Of(c).Type;
            // Only these seven creature types are reported. Each one found gets a 60 s map pin
            // labelled with its type.
            if (t is CreatureType.Aberration or CreatureType.Celestial or CreatureType.Dragon or CreatureType.Elemental or CreatureType.Fey or CreatureType.Fiend or CreatureType.Undead)
            {
                found[t] = found.TryGetValue(t, out var n) ? n + 1 : 1;
                FefVisuals.TempPin(c.transform.position, t.ToString(), 60f);
            }
        }
        p.Message(MessageHud.MessageType.Center, FefLoc.L(found.Count == 0 ? "Primeval Awareness: the land is quiet."
            : "Primeval Awareness: " + string.Join(", ", found.Select(kv => $"{kv.Value} {kv.Key.ToString().ToLowerInvariant()}"))));
        return true;
    }

    // ---- Rogue: cunning action key --------------------------------------------------------
    // Dash / Disengage / Hide on a 4 s cooldown - each has its own effect for 6 s.
    public static bool Dashing(Player p) => p == Player.m_localPlayer && Time.time < s_dashUntil;
    public static bool Disengaged(Player p) => p == Player.m_localPlayer && Time.time < s_disengageUntil;
    public static bool Hiding(Player p) => p == Player.m_localPlayer && Time.time < s_hideUntil;
    /// <summary>
    /// Setting the deadline to 0 ends Hide at once; AfterWeaponRoll calls this on every weapon roll
    /// it handles.
    /// </summary>
    public static void BreakHide() => s_hideUntil = 0f;

    private static bool Cunning(Player p, string what)
    {
        // Remaining time is rounded up, so 2.3 s left shows as "3 s".
        if (Time.time < s_cunningReadyAt) { p.Message(MessageHud.MessageType.TopLeft, FefLoc.L($"Cunning Action ready in {Mathf.CeilToInt(s_cunningReadyAt - Time.time)} s")); return false; }
        // One cooldown covers all three actions: using Dash blocks Hide for 4 s, even though each
        // effect lasts 6 s.
        s_cunningReadyAt = Time.time + 4f;
        if (what == "Dash") s_dashUntil = Time.time + 6f;
        else if (what == "Disengage") s_disengageUntil = Time.time + 6f;
        else s_hideUntil = Time.time + 6f;
        p.Message(MessageHud.MessageType.Center, FefLoc.L($"Cunning Action: {what}"));
        return true;
    }

    // ---- Sorcerer: flexible casting ---------------------------------------------------
    // Slot -> points: the lowest unspent slot becomes that many points
    // Points -> slot: 1st = 2, 2nd = 3, 3rd = 5, 4th = 6, 5th = 7
    private static readonly int[] SlotCost = { 0, 2, 3, 5, 6, 7 };  // by resulting slot level

    internal static bool SlotToPoints(Player p)
    {
        // With Eitr casting a 1st-level casting's Eitr becomes sorcery points instead
        if (FefEitrCasting.Uses(p))
        {
            // Sorcery points are tracked as ResUsed (points spent), so the remaining points are
            // max minus used.
            if (FifthEd.ResourceLeft(p, "SorceryPoints") >= FifthEd.ResourceMax(p, "SorceryPoints"))
            { p.Message(MessageHud.MessageType.Center, FefLoc.L("Your sorcery points are full.")); return false; }
            if (!FefEitrCasting.TrySpend(p, 1, out var why))
            { p.Message(MessageHud.MessageType.Center, FefLoc.L(why ?? "Not enough Eitr.")); return false; }
            var st0 = FifthEd.GetState(p);
            int used0 = st0.ResUsed.TryGetValue("SorceryPoints", out var u0) ? u0 : 0;
            // A true SorceryPointsRaw config yields 1 point per conversion, otherwise 2.
            int points0 = FefEitrCasting.SorceryPointsRaw != null && FefEitrCasting.SorceryPointsRaw.Value ? 1 : 2;
            // Points are gained by lowering the spent count. The clamp at 0 keeps the total at or
            // below the maximum: with 1 point spent, a 2-point gain only restores 1.
            st0.ResUsed["SorceryPoints"] = Mathf.Max(0, used0 - points0);
            FifthEd.Save(p, st0);
            p.Message(MessageHud.MessageType.Center, FefLoc.L($"Flexible Casting: {FefEitrCasting.Cost(1)} Eitr becomes {points0} sorcery point{(points0 == 1 ? "" : "s")}."));
            return true;
        }
        var st = FifthEd.GetState(p);
        var max = FifthEd.MaxSlots(p);
        // Looks for the lowest level, 1 to 6, that has an unspent slot and uses the first one
        // found. MaxSlots and SlotsUsed are indexed by slot level.
        for (int s = 1; s <= 6; s++)
            if (max[s] - st.SlotsUsed[s] > 0) { st.SlotsUsed[s]++;
                int used = st.ResUsed.TryGetValue("SorceryPoints", out var u) ? u : 0;
                // The same lowered-spent-count trick as the Eitr path: converting a 2nd-level slot
                // when 3 points are spent leaves 1 spent, a gain of 2.
                st.ResUsed["SorceryPoints"] = Mathf.Max(0, used - s);  // points = that slot's level
                FifthEd.Save(p, st);
                p.Message(MessageHud.MessageType.Center, FefLoc.L($"Flexible Casting: a {FifthEd.Ordinal(s)}-level slot becomes {s} sorcery point{(s == 1 ? "" : "s")}."));
                return true; }
        p.Message(MessageHud.MessageType.Center, FefLoc.L("No spell slot to convert."));
        return false;
    }

    internal static bool PointsToSlot(Player p)
    {
        if (FefEitrCasting.Uses(p))
        {
            // The 0.5 margin treats Eitr within half a point of the maximum as full.
            if (p.GetEitr() >= p.GetMaxEitr() - 0.5f)
            { p.Message(MessageHud.MessageType.Center, FefLoc.L("Your Eitr is full.")); return false; }
            if (FifthEd.ResourceLeft(p, "SorceryPoints") < 2)
            { p.Message(MessageHud.MessageType.Center, FefLoc.L("Not enough sorcery points.")); return false; }
            // The balance was already checked, so the spend's result is ignored; the 2 points
            // always turn into a flat 10 Eitr.
            FifthEd.TrySpendResource(p, "SorceryPoints", 2);
            FefEitrCasting.Add(p, 10f);
            p.Message(MessageHud.MessageType.Center, FefLoc.L("Flexible Casting: 2 sorcery points become 10 Eitr."));
            return true;
        }
        var st = FifthEd.GetState(p);
        // Restores the lowest used slot level the points can pay for. For example, with 1st-level
        // slots all unspent, a used 2nd-level slot and 4 points, it spends 3 and restores the
        // 2nd-level slot.
        for (int s = 1; s <= 5; s++)  // 6th and higher can't be created
            if (st.SlotsUsed[s] > 0 && FifthEd.ResourceLeft(p, "SorceryPoints") >= SlotCost[s])
            { FifthEd.TrySpendResource(p, "SorceryPoints", SlotCost[s]);
                // The state is read again after the spend, so the save that follows starts from
                // the state the spend left rather than from the copy fetched earlier.
                st = FifthEd.GetState(p); st.SlotsUsed[s]--; FifthEd.Save(p, st);
                p.Message(MessageHud.MessageType.Center, FefLoc.L($"Flexible Casting: {SlotCost[s]} points become a {FifthEd.Ordinal(s)}-level slot."));
                return true; }
        p.Message(MessageHud.MessageType.Center, FefLoc.L("Nothing to restore, or not enough sorcery points."));
        return false;
    }

    // ---- Sorcerer: metamagic (arms the next spell cast) --------------------------------
    public static string ArmedMeta { get; private set; }
    // Set once Heightened has given its disadvantage to the first save of the cast (FefSaves.Creature).
    public static bool HeightenedUsed;
    /// <summary>
    /// Resets both the armed option and the Heightened flag together so the next cast starts clean.
    /// </summary>
    public static void ClearMeta() { ArmedMeta = null; HeightenedUsed = false; }

    public static readonly string[] Metamagics = { "Empowered", "Extended", "Heightened", "Quickened", "Distant", "Twinned", "Subtle", "Careful" };

    public static string MetaText(string m) => m switch
    {
        "Empowered" => "1 point: the spell deals 25% more damage.",
        "Extended"  => "1 point: the spell's effect lasts twice as long.",
        "Heightened"=> "3 points: the first target has disadvantage on its save.",
        "Quickened" => "2 points: no recast wait afterwards.",
        "Distant"   => "1 point: double range.",
        "Twinned"   => "Points = spell level: a single-target spell also hits a second target.",
        "Subtle"    => "1 point: cast without gestures or sound (no cast pose, doesn't alert sleeping creatures).",
        "Careful"   => "1 point: your area spells also spare tamed creatures and summons next to foes (and give you advantage on the concentration check).",
        _ => ""
    };

    public static int MetaCost(string m, FairyAbility a)
        => m == "Heightened" ? 3 : m == "Quickened" ? 2 : m == "Twinned" ? Mathf.Max(1, SpellAccess.SpellLevel(a)) : 1;

    // Metamagic options a sorcerer knows (2 at 3, 3 at 10, 4 at 17), from the saved picks
    public static int MetamagicKnown(Player p) => FefClassFeatures20.At(p, "Sorcerer", 17) ? 4 : Is(p, "Sorcerer", 10) ? 3 : Is(p, "Sorcerer", 3) ? 2 : 0;
    public static List<string> KnownMetamagic(Player p)
    {
        int k = MetamagicKnown(p);
        if (k == 0) return new List<string>();
        var picks = ListOf(p, "fef_meta").Where(m => Metamagics.Contains(m)).Take(k).ToList();
        // No valid pick yet: the first k of Empowered, Quickened, Twinned. At k = 2, Twinned is
        // left out.
        if (picks.Count == 0) picks = new List<string> { "Empowered", "Quickened", "Twinned" }.Take(k).ToList();
        return picks;
    }

    private static bool ArmMeta(Player p, string m)
    {
        // Picking the armed option again clears it. Nothing is spent here: the cast pays (FefSpellcasting_Cast_Patch).
        ArmedMeta = ArmedMeta == m ? null : m;
        p.Message(MessageHud.MessageType.Center, FefLoc.L(ArmedMeta == null ? "Metamagic cleared." : $"Metamagic: {m} on your next spell."));
        return true;
    }

    // ---- Warlock invocations & pact boons ----------------------------------------------
    public static readonly string[] Invocations = { "AgonizingBlast", "RepellingBlast", "EldritchSpear", "DevilsSight", "ArmorOfShadows", "FiendishVigor",
                                                    "BeastSpeech", "OneWithShadows", "AscendantStep", "ThirstingBlade", "Lifedrinker",
                                                    "VoiceOfTheChainMaster", "BookOfAncientSecrets", "OtherworldlyLeap" };

    public static string InvocationName(string i) => i switch
    {
        "AgonizingBlast" => "Agonizing Blast", "RepellingBlast" => "Repelling Blast",
        "EldritchSpear" => "Eldritch Spear", "DevilsSight" => "Devil's Sight",
        "ArmorOfShadows" => "Armor of Shadows", "FiendishVigor" => "Fiendish Vigor",
        "BeastSpeech" => "Beast Speech", "OneWithShadows" => "One with Shadows",
        "AscendantStep" => "Ascendant Step", "ThirstingBlade" => "Thirsting Blade",
        "VoiceOfTheChainMaster" => "Voice of the Chain Master",
        "BookOfAncientSecrets" => "Book of Ancient Secrets", "OtherworldlyLeap" => "Otherworldly Leap",
        _ => i,
    };

    public static string InvocationText(string i) => i switch
    {
        "AgonizingBlast" => "Eldritch Blast adds your CHA modifier (x2) to each beam.",
        "RepellingBlast" => "Eldritch Blast hurls creatures back.",
        "EldritchSpear"  => "Eldritch Blast flies much farther.",
        "DevilsSight"    => "You see normally in darkness (a faint light only you see).",
        "ArmorOfShadows" => "Cast Mage Armor on yourself at will (G).",
        "FiendishVigor"  => "Gain temporary vigor at will: +15 max health for 10 minutes (G).",
        "BeastSpeech"    => "Cast Speak with Animals at will (G).",
        "OneWithShadows" => "Level 5: crouch still in the dark to become invisible until you move.",
        "AscendantStep"  => "Level 9: no falling damage and higher jumps.",
        "ThirstingBlade" => "Level 5, Pact of the Blade: Extra Attack.",
        "Lifedrinker"    => "Level 12, Pact of the Blade: melee hits add your CHA modifier (x2) necrotic damage.",
        "VoiceOfTheChainMaster" => "Pact of the Chain: your familiar strikes the enemies it marks.",
        "BookOfAncientSecrets" => "Pact of the Tome: perform any ritual spell as a ritual.",
        "OtherworldlyLeap" => "Level 9: leap a short way forward at will (class key X).",
        _ => ""
    };

    /// <summary>
    /// Minimum Warlock level for each invocation; everything not listed is available from 2.
    /// </summary>
    public static int InvocationLevel(string i) => i switch
    {
        "OneWithShadows" or "ThirstingBlade" => 5,
        "AscendantStep" or "OtherworldlyLeap" => 9,
        "Lifedrinker" => 12,
        _ => 2,
    };
    /// <summary>
    /// The pact an invocation requires; null means any pact or none.
    /// </summary>
    public static string InvocationPact(string i) => i switch
    {
        "ThirstingBlade" or "Lifedrinker" => "Blade",
        "VoiceOfTheChainMaster" => "Chain",
        "BookOfAncientSecrets" => "Tome",
        _ => null,
    };

    public static int InvocationsKnown(Player p)
    {
        int warlock = L(p, "Warlock");
        // 2 at Warlock 2, 3 at 5, 4 at 7, 5 at 9, 6 at 12, 7 at 15, 8 at 18. Eight also requires
        // the level to pass PlayerLevel.Phb(18); Warlock 1 gets none.
        return warlock <= 0 ? 0 : warlock >= PlayerLevel.Phb(18) && warlock >= 18 ? 8 : warlock >= 15 ? 7 : warlock >= 12 ? 6 : warlock >= 9 ? 5 : warlock >= 7 ? 4 : warlock >= 5 ? 3 : warlock >= 2 ? 2 : 0;
    }
    public static bool InvocationAllowed(Player p, string i) => L(p, "Warlock") >= InvocationLevel(i)
        && (InvocationPact(i) == null || Pact(p) == InvocationPact(i));

    public static List<string> KnownInvocations(Player p)
    {
        int k = InvocationsKnown(p);
        if (k == 0) return new List<string>();
        // Picks that are unknown, below their level, or tied to another pact are dropped before
        // the cap. Changing the pact therefore silently removes pact-bound picks.
        var picks = ListOf(p, "fef_invoc").Where(i => Invocations.Contains(i) && InvocationAllowed(p, i)).Take(k).ToList();
        // The default set is filtered by the same rule. All six defaults need only level 2, so a
        // new Warlock 2 gets Agonizing and Repelling Blast.
        if (picks.Count == 0) picks = new[] { "AgonizingBlast", "RepellingBlast", "DevilsSight", "ArmorOfShadows", "FiendishVigor", "BeastSpeech" }
            .Where(i => InvocationAllowed(p, i)).Take(k).ToList();
        return picks;
    }

    // Cached per player and rebuilt only when the picks, the warlock level or the pact change.
    private sealed class InvCache { public string Raw; public string Pact; public int Lvl; public List<string> List; }
    /// <summary>
    /// Keyed weakly by the Player object, so an entry goes away with its player and no removal is
    /// needed.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Player, InvCache> s_invCache = new();

    public static bool HasInvocation(Player p, string i)
    {
        if (p == null || InvocationsKnown(p) == 0) return false;
        // Checked on every weapon hit through ExtraAttacks and AfterWeaponRoll. Rebuilding
        // KnownInvocations each time is avoided unless the stored picks, the Warlock level or the
        // pact differ from the cached ones.
        var c = s_invCache.GetValue(p, _ => new InvCache());
        string raw = CD.Get(p, "fef_invoc", "") ?? "";
        int lv = L(p, "Warlock");
        string pact = Pact(p);
        if (c.List == null || c.Lvl != lv || c.Raw != raw || c.Pact != pact)
        {
            c.List = KnownInvocations(p); c.Raw = raw; c.Lvl = lv; c.Pact = pact;  // pact-bound invocations depend on it
        }
        return c.List.Contains(i);
    }

    public static readonly string[] Pacts = { "Chain", "Blade", "Tome" };
    public static string Pact(Player p)
    {
        // No pact before Warlock 3. From 3 an unset pact reads as Chain, so the pact-based checks
        // see Chain until another is chosen.
        if (!Is(p, "Warlock", 3)) return null;
        var pact = CD.Get(p, "fef_pact", null);
        return string.IsNullOrEmpty(pact) ? "Chain" : pact;
    }
    public static string PactText(string pact) => pact switch
    {
        "Chain" => "Your familiar is sturdier and fights beside you (with Voice of the Chain Master).",
        "Blade" => "Your melee attacks use CHA instead of STR, and count as magical.",
        "Tome"  => "Learn three cantrips from any class's list (pick them below).",
        _ => "",
    };

    // Pact of the Tome: three cantrips from any list
    public static List<FairyAbility> TomeCantrips(Player p)
    {
        if (Pact(p) != "Tome") return new List<FairyAbility>();
        var list = new List<FairyAbility>();
        foreach (var s in ListOf(p, "fef_tome"))
            if (Enum.TryParse<FairyAbility>(s, out var a) && SpellAccess.SpellLevel(a) == 0) list.Add(a);
        // With no valid pick, three fixed cantrips stand in; either way the result is capped at
        // three.
        if (list.Count == 0) list.AddRange(new[] { FairyAbility.SacredFlame, FairyAbility.FireBolt, FairyAbility.ShockingGrasp });
        return list.Take(3).ToList();
    }

    // Bard: Magical Secrets picks from any list
    public static List<FairyAbility> MagicalSecrets(Player p)
    {
        if (FefClassFeatures20.MagicalSecretsCount(p) <= 0) return new List<FairyAbility>();
        var list = new List<FairyAbility>();
        foreach (var s in ListOf(p, "fef_secrets"))
            if (Enum.TryParse<FairyAbility>(s, out var a)) list.Add(a);
        // With nothing picked, two default spells are used only from Bard 10; before that an empty
        // pick list stays empty.
        if (list.Count == 0 && Is(p, "Bard", 10)) list.AddRange(new[] { FairyAbility.Fireball, FairyAbility.MagicMissile });
        return list.Take(FefClassFeatures20.MagicalSecretsCount(p)).ToList();
    }

    // The level at which a spell granted by a class feature becomes available (int.MaxValue: not granted)
    public static int GrantedSpellLevel(Player p, FairyAbility a) => GrantedSpellLevel(p, a, Cls(p));

    public static int GrantedSpellLevel(Player p, FairyAbility a, string cls)
    {
        // With the PHB multiclass rule on, any Warlock level grants the Tome cantrips even when
        // the asked-for class is another one. They become available at level 3.
        if ((cls == "Warlock" || (FefPhbMulticlass.On && L(p, "Warlock") > 0)) && TomeCantrips(p).Contains(a))
            return 3;
        if ((cls == "Bard" || (FefPhbMulticlass.On && L(p, "Bard") > 0)) && MagicalSecrets(p).Contains(a))
            return FefSubclassLadder.ExtraSecrets(p) <= 0 ? 10 : PlayerLevel.Phb(6);
        return int.MaxValue;
    }

    // ---- Cleric & Paladin --------------------------------------------------------------
    // Turn Undead spends Channel Divinity; undead that fail flee. From level 5, weak undead
    // are destroyed instead (the CR limit rises with level).
    private static bool TurnUndead(Player p)
    {
        if (!FifthEd.TrySpendResource(p, "ChannelDivinity", 1)) return false;
        // All undead in range save against the cleric's normal spell save DC.
        int dc = FifthEd.SpellSaveDC(p);
        int turned = 0, destroyed = 0;
        int l = L(p, "Cleric");
        // Below Cleric 5, -1 is used so no creature's CR can be at or under it and nothing is
        // destroyed.
        float destroyCr = l >= 5 ? DestroyCr(l) : -1f;
        // ToList takes a snapshot, because destroying creatures during the loop could change the
        // live character list.
        foreach (var c in Character.GetAllCharacters().ToList())
        {
            if (c == null || c.IsPlayer() || c.IsDead() || !FefCreatures.IsUndead(c)) continue;
            if (Vector3.Distance(c.transform.position, p.transform.position) > 9f) continue;   // 30 ft
            // A true result is a successful save: the creature is shown saving and is neither
            // turned nor destroyed.
            if (FefSaves.Creature(c, Abil.WIS, dc, true, "Turn Undead", out _, Cond.Turned)) { FefSaves.ShowSaveText(c, true, Abil.WIS); continue; }
            if (FefCreatures.Of(c).Cr <= destroyCr && !c.IsBoss())
            {
                var hit = new HitData { m_point = c.GetCenterPoint() };
                // Damage is set far above the creature's maximum health so the hit kills it.
                // Bosses are excluded above and are turned instead.
                hit.m_damage.m_damage = c.GetMaxHealth() * 3f + 1000f;
                hit.m_attacker = p.GetZDOID();
                // The flag is set right before the Damage call, the same way the sweeping-attack
                // hit is dealt below.
                FefSkipRoll.Next = true;
                c.Damage(hit);
                destroyed++;
                FefVisuals.Burst(c.GetCenterPoint(), Dmg5.Radiant, 2f, true);
            }
            else if (FefCond.Apply(c, Cond.Turned, 60f)) turned++;
        }
        FefVisuals.CastPose(p, FairyAbility.SacredFlame);
        FefVisuals.Nova(p.transform.position + Vector3.up, Dmg5.Radiant, 9f);
        p.Message(MessageHud.MessageType.Center, FefLoc.L($"Turn Undead! {turned} turned" + (destroyed > 0 ? $", {destroyed} destroyed" : "")));
        return true;
    }

    private static string DestroyCrText(int l) => l >= 17 ? "4" : l >= 14 ? "3" : l >= 11 ? "2" : l >= 8 ? "1" : "1/2";
    /// <summary>
    /// Numeric twin of DestroyCrText, kept in step: Cleric 5-7 destroys CR 1/2 or lower, 8 CR 1, 11
    /// CR 2, 14 CR 3, 17 CR 4.
    /// </summary>
    private static float DestroyCr(int l) => l >= 17 ? 4f : l >= 14 ? 3f : l >= 11 ? 2f : l >= 8 ? 1f : 0.5f;

    // Cleric 10: d100 against the cleric level; once a week when answered
    private static bool DivineIntervention(Player p)
    {
        // Days come from the world clock; without an EnvMan the day is 0.
        int today = EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
        int last = CD.GetInt(p, "fef_di_day");
        // The 7-day lock only applies once a success has stored a day. Answered on day 10 and
        // tried on day 13, 13 - 10 = 3 < 7, so it reports 4 more days.
        if (CD.Get(p, "fef_di_day", null) != null && today - last < 7)
        { p.Message(MessageHud.MessageType.Center, FefLoc.L($"Your god answered you recently ({7 - (today - last)} more days).")); return false; }
        if (!FifthEd.TrySpendResource(p, "DivineIntervention", 1)) return false;
        // Success when the d100 roll is at or under the Cleric level (Cleric 12: 1-12), or always
        // when FefClassFeatures20 says so.
        int roll = UnityEngine.Random.Range(1, 101), chance = L(p, "Cleric");
        bool answered = roll <= chance || FefClassFeatures20.DivineInterventionAlwaysAnswers(p);
        FefDiceLog.Add("Divine Intervention: d100 " + roll + " vs " + chance + (answered ? " - answered" : " - silence"));
        if (!answered)
        { p.Message(MessageHud.MessageType.Center, FefLoc.L($"Divine Intervention: your god is silent ({roll}).")); return true; }
        CD.Set(p, "fef_di_day", today.ToString());
        foreach (var o in Player.GetAllPlayers())
            if (o != null && Vector3.Distance(o.transform.position, p.transform.position) <= 20f)
            { o.Heal(o.GetMaxHealth(), true); FefCond.Remove(o, Cond.Frightened); FefCond.Remove(o, Cond.Charmed); }
        FefVisuals.Nova(p.transform.position + Vector3.up, Dmg5.Radiant, 20f);
        p.Message(MessageHud.MessageType.Center, FefLoc.L($"Divine Intervention! Your god answers ({roll})."));
        FairyJournal.Log(p, "Divine Intervention answered");
        return true;
    }

    // Paladin's Divine Sense: outlines celestials, fiends and undead within 20 m for 10 s.
    private static bool DivineSense(Player p)
    {
        if (!FifthEd.TrySpendResource(p, "DivineSense", 1)) return false;
        int n = 0;
        foreach (var c in Character.GetAllCharacters())
        {
            if (c == null || c.IsPlayer() || c.IsDead()) continue;
            if (Vector3.Distance(c.transform.position, p.transform.position) > 20f) continue;
            var t = FefCreatures.Of(c).Type;
            // Only these three creature types are outlined; each gets a 10 s mark.
            if (t is not (CreatureType.Celestial or CreatureType.Fiend or CreatureType.Undead)) continue;
            FairyVfx.SpawnOutline(c);
            FefVisuals.Mark(c, "icon_feat_divinesense", 10f);
            n++;
        }
        FefVisuals.Nova(p.transform.position + Vector3.up, Dmg5.Radiant, 6f);
        p.Message(MessageHud.MessageType.Center, FefLoc.L(n == 0 ? "Divine Sense: nothing celestial, fiendish or undead nearby." : $"Divine Sense: {n} presence{(n == 1 ? "" : "s")} revealed."));
        return true;
    }

    // Action Surge: full stamina, and attacks landed while surging deal 20% more for 6 s.
    public static bool SurgeActive(Player p) => p == Player.m_localPlayer && Time.time < s_surgeUntil;

    // Other features can grant surges: seconds extend the current surge instead of
    // overwriting it; a negative value ends it.
    public static void GrantSurge(Player p, float seconds)
    {
        // Remote players are ignored because the deadline is the local player's. For example,
        // calling this with 3 s while 5 s remain keeps the 5 s.
        if (p == Player.m_localPlayer)
            s_surgeUntil = seconds < 0 ? -1f : Mathf.Max(s_surgeUntil, Time.time + seconds);
    }
    private static bool ActionSurge(Player p)
    {
        if (!FifthEd.TrySpendResource(p, "ActionSurge", 1)) return false;
        // Sets a fresh 6 s rather than extending, unlike GrantSurge.
        s_surgeUntil = Time.time + 6f;
        p.AddStamina(p.GetMaxStamina());
        FefVisuals.Nova(p.transform.position + Vector3.up, Dmg5.Force, 3f);
        p.Message(MessageHud.MessageType.Center, FefLoc.L("Action Surge!"));
        return true;
    }

    // ---- Attack hooks -----------------------------------------------------------------
    public static int AttackBonusExtra(Player p, HitData hit, bool spell)
    {
        int bonus = 0;
        // Archery adds +2 only to non-spell Bows or Crossbows skill hits, whether from the main or
        // the Champion's second style.
        if (!spell && (hit.m_skill == Skills.SkillType.Bows || hit.m_skill == Skills.SkillType.Crossbows) && HasStyleNamed(p, "Archery"))
            bonus += 2;
        if (!spell && Pact(p) == "Blade" && !hit.m_ranged)
            bonus += Mathf.Max(0, FifthEd.Mod(p, Abil.CHA) - FifthEd.Mod(p, Abil.STR));
        bonus += FefSubclassLadder.MartialAttackBonus(p, spell);
        return bonus;
    }

    public static void AdvantageExtra(Player p, Character target, HitData hit, ref bool adv, List<string> why)
    {
        // Feinting applies to melee attacks as soon as it is armed; the die itself is spent when
        // AfterWeaponRoll handles the landed hit.
        if (ArmedManeuver == "FeintingAttack" && !hit.m_ranged) { adv = true; why?.Add("feint"); }
        if (FefVisuals.HasMark(target, "distracted")) { adv = true; why?.Add("distracted"); }
        if (Hiding(p)) { adv = true; why?.Add("hidden"); }
        if (FefSubclassLadder.MartialAdvantage(p, target)) { adv = true; why?.Add("vow of enmity"); }
        if (FefSubclassLadder.AttackAdvantage(p, out string blessed)) { adv = true; why?.Add(blessed); }
        if (FefBuffs.Consume(p, "TidesOfChaos")) { adv = true; why?.Add("tides of chaos"); }
        if (!hit.m_ranged && Subclass.Is(p, "WolfSpirit"))
        {
            // Wolf Spirit melee gets advantage only while raging with an ally near the player.
            var state = p.GetComponent<FairyClassState>();
            if (state is not null && state.RageActive && AllyNear(p, p)) { adv = true; why?.Add("wolf spirit"); }
        }
    }

    // Applies the class riders to a weapon hit; returns a short note of what applied, or null.
    public static string AfterWeaponRoll(Player p, Character target, HitData hit, int adv, bool landed, bool crit, int roll, int total, int ac)
    {
        var notes = new List<string>();
        // A hit counts as melee only if it is not ranged and not a bow or crossbow skill, so the
        // riders below skip thrown and ranged weapons alike.
        bool melee = !hit.m_ranged && hit.m_skill != Skills.SkillType.Bows && hit.m_skill != Skills.SkillType.Crossbows;
        var weapon = p.GetCurrentWeapon();
        // The Modify calls stack by multiplication, and every multiplier below applies to the
        // damage already raised by the earlier ones.
        if (melee && HasStyleNamed(p, "Dueling") && weapon != null && weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon)
            hit.m_damage.Modify(1.15f);
        if (melee && HasStyleNamed(p, "GreatWeaponFighting") && weapon != null && weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon)
            hit.m_damage.Modify(1.08f);
        // Two-Weapon Fighting is recognised by "dual" in the held weapon's name, compared in lower
        // case.
        if (melee && HasStyleNamed(p, "TwoWeaponFighting") && weapon != null && (weapon.m_shared.m_name ?? "").ToLowerInvariant().Contains("dual"))
            hit.m_damage.Modify(1.15f);

        if (melee && Pact(p) == "Blade")
        {
            int chaOverStr = FifthEd.Mod(p, Abil.CHA) - FifthEd.Mod(p, Abil.STR);
            // +5% per point of CHA over STR, for example x1.15 when CHA is 3 higher.
            if (chaOverStr > 0) hit.m_damage.Modify(1f + 0.05f * chaOverStr);
            // Lifedrinker adds max(1, CHA) x 2 as flat damage; a CHA of 0 or below still adds 2.
            if (HasInvocation(p, "Lifedrinker")) hit.m_damage.m_damage += Mathf.Max(1, FifthEd.Mod(p, Abil.CHA)) * 2f;
        }

        // Uses the target's creature type; a non-Ranger has no favored enemies, so this is
        // skipped.
        if (Is(p, "Ranger", 1) && IsFavoredEnemy(p, FefCreatures.Of(target).Type))
        {
            hit.m_damage.Modify(1.05f);
            hit.m_damage.m_damage += FefClassFeatures20.FoeSlayer(p);
        }

        float giantSlayer = FefDeepNorthGear.GiantSlayer(p.GetCurrentWeapon(), target);
        if (giantSlayer > 1f) { hit.m_damage.Modify(giantSlayer); notes.Add("giant slayer"); }

        // Brutal Critical needs a critical melee hit and either Barbarian 9 or the half-orc race.
        if (crit && melee && (Is(p, "Barbarian", 9) || Race.Get(p) == "HalfOrc"))
        {
            hit.m_damage.Modify(BrutalCritical(p));
            notes.Add("brutal");
        }

        if (melee && Is(p, "Paladin", 11))
            hit.m_damage.m_spirit += UnityEngine.Random.Range(1, 9) * 2f;

        if (hit.m_skill == Skills.SkillType.Unarmed && Is(p, "Monk", 1))
        {
            int die = MartialArtsDie(p);
            hit.m_damage.m_blunt += UnityEngine.Random.Range(1, die + 1) * 2f;
            // Flurry adds a second martial arts die to each unarmed hit while hits are left and
            // the 4 s window is open.
            if (Time.time < s_flurryUntil && s_flurryLeft > 0)
            {
                s_flurryLeft--;
                hit.m_damage.m_blunt += UnityEngine.Random.Range(1, die + 1) * 2f;
                notes.Add("flurry");
            }
        }

        // Fires only on a landed melee hit, so ranged hits and misses leave the maneuver armed.
        if (ArmedManeuver != null && landed && melee)
        {
            string m = ArmedManeuver;
            // Cleared before the spend, so a failed spend drops the maneuver instead of retrying
            // it on the next hit.
            ArmedManeuver = null;
            if (TrySpendSuperiority(p, out int supDie))
            {
                // The rider is the die doubled: a d10 roll of 7 adds 14 blunt damage.
                float bonus = UnityEngine.Random.Range(1, supDie + 1) * 2f;
                hit.m_damage.m_blunt += bonus;
                // Maneuver DC uses the better of STR and DEX: proficiency +3 with STR +4 gives 8 +
                // 3 + 4 = 15.
                int dc = 8 + FifthEd.ProficiencyBonus(p) + Mathf.Max(FifthEd.Mod(p, Abil.STR), FifthEd.Mod(p, Abil.DEX));
                switch (m)
                {
                    case "MenacingAttack":
                        if (!FefSaves.Creature(target, Abil.WIS, dc, false, "Menacing Attack", out _, Cond.Frightened))
                            FefCond.Apply(target, Cond.Frightened, 6f);
                        break;
                    case "PushingAttack":
                        if (!FefSaves.Creature(target, Abil.STR, dc, false, "Pushing Attack", out _, null))
                        {
                            hit.m_pushForce += 150f;
                            hit.m_staggerMultiplier *= 3f;
                        }
                        break;
                    case "GoadingAttack":
                        if (!FefSaves.Creature(target, Abil.WIS, dc, false, "Goading Attack", out _, null))
                            FefVisuals.Mark(target, "goaded", 6f);
                        break;
                    case "TripAttack":
                        if (!FefSaves.Creature(target, Abil.STR, dc, false, "Trip Attack", out _, Cond.Prone))
                        {
                            FefCond.Apply(target, Cond.Prone, 3f);
                            target.Stagger(hit.m_dir);
                        }
                        break;
                    case "DisarmingAttack":
                        if (!FefSaves.Creature(target, Abil.STR, dc, false, "Disarming Attack", out _, null))
                        {
                            target.Stagger(hit.m_dir);
                            FefVisuals.Mark(target, "disarmed", 12f);
                        }
                        break;
                    case "DistractingStrike":
                        FefVisuals.Mark(target, "distracted", 6f);
                        break;
                    case "SweepingAttack":
                        // Sweeps into the first other hostile, non-tamed, non-player creature
                        // within 3 m of the target, dealing the same amount as slash.
                        var other = Character.GetAllCharacters().FirstOrDefault(c => c != null && c != target && !c.IsPlayer() && !c.IsDead() && !c.IsTamed()
                            && c.m_faction != Character.Faction.Players && Vector3.Distance(c.transform.position, target.transform.position) < 3f);
                        if (other != null)
                        {
                            var sweep = new HitData { m_point = other.GetCenterPoint(), m_dir = hit.m_dir, m_attacker = p.GetZDOID() };
                            sweep.m_damage.m_slash = bonus;
                            FefSkipRoll.Next = true;
                            other.Damage(sweep);
                        }
                        break;
                }
                // Maneuvers with no case here, such as Rally or Feinting, still get the die damage
                // and a note.
                notes.Add(ManeuverName(m).ToLowerInvariant());
            }
        }

        int sneak = SneakDice(p);
        // Sneak Attack needs a landed finesse or ranged hit, no disadvantage (adv >= 0), and
        // either advantage or an ally next to the target. The 2 s cooldown stands in for once per
        // turn.
        if (sneak > 0 && landed && Time.time >= s_sneakReadyAt && FinesseOrRanged(hit, p) && adv >= 0 && (adv > 0 || AllyNear(p, target)))
        {
            s_sneakReadyAt = Time.time + 2f;
            int sum = 0;
            // A critical doubles the dice: a Rogue 5 crit rolls 6d6 instead of 3d6; the sum is
            // then doubled as damage.
            for (int n = 0; n < sneak * (crit ? 2 : 1); n++) sum += UnityEngine.Random.Range(1, 7);
            float extraDamage = sum * 2f;
            // The dice go to piercing or slashing, whichever the hit already has more of; a tie
            // goes to piercing.
            if (hit.m_damage.m_pierce >= hit.m_damage.m_slash) hit.m_damage.m_pierce += extraDamage;
            else hit.m_damage.m_slash += extraDamage;
            notes.Add("sneak attack " + sneak + "d6");
            FefDiceLog.Add("Sneak Attack " + sneak + "d6 = " + sum);
        }

        if (Hiding(p)) BreakHide();

        // Extra attacks are rolled only for melee and bow or crossbow hits, using the same
        // advantage state and the target's AC.
        int extra = melee || hit.m_skill == Skills.SkillType.Bows || hit.m_skill == Skills.SkillType.Crossbows ? ExtraAttacks(p) : 0;
        if (extra > 0)
        {
            int hits = 0;
            int attackBonus = FifthEdCombat.AttackBonus(p, hit);
            for (int n = 0; n < extra; n++)
            {
                int d20 = FifthEdCombat.RollD20(adv, out _);
                // A natural 20 always hits and a natural 1 always misses; otherwise the roll plus
                // bonus must meet the AC.
                if (d20 == 20 || (d20 != 1 && d20 + attackBonus >= ac)) hits++;
            }
            if (hits > 0)
            {
                // Each hit adds half the damage: two extra hits at Fighter 11 make x2.
                hit.m_damage.Modify(1f + 0.5f * hits);
                notes.Add("extra attack" + (hits > 1 ? " x" + hits : ""));
            }
        }

        // Action Surge is applied last, on top of all riders, including the extra attacks.
        if (SurgeActive(p)) hit.m_damage.Modify(1.2f);

        return notes.Count > 0 ? string.Join(", ", notes) : null;
    }

    // Precision Attack: a miss the superiority die could turn into a hit spends the die.
    public static bool TryPrecision(Player p, int total, int ac, out int added)
    {
        added = 0;
        // The die is only spent when its highest face could reach the AC: a total of 14 against AC
        // 18 with a d8 qualifies (14 + 8 >= 18).
        if (!KnowsManeuver(p, "PrecisionAttack") || total + SuperiorityDie(p) < ac) return false;
        if (!TrySpendSuperiority(p, out int die)) return false;
        // The roll can still fall short, for example 3 gives 17 against 18: the die is spent and
        // false is returned, with added left set.
        added = UnityEngine.Random.Range(1, die + 1);
        FefDiceLog.Add("Precision Attack +" + added);
        return total + added >= ac;
    }

    public static int CritRange(Player p)
        => Mathf.Min(Is(p, "Fighter", 3) && Subclass.Is(p, "Champion") ? 19 : 20, FefSubclassCapstones.CritRange(p));

    public static bool RecklessDrawback(Player p)
    {
        var state = p.GetComponent<FairyClassState>();
        // True only when the player has FairyClassState with Reckless Attack switched on.
        return state != null && state.RecklessOn;
    }

    // ---- Feature list & the api -------------------------------------------------------
    public class Feature { public string Id; public string Name; public string Text; public Func<Player, bool> Use; }

    /// <summary>
    /// Rebuilt on every call from current levels and picks, and the order added here is the order
    /// the G key cycles through. Ids must stay stable because "fef_feature" stores the selected
    /// one.
    /// </summary>
    public static List<Feature> Features(Player p)
    {
        var list = new List<Feature>();
        int cl = L(p, "Cleric");
        if (cl >= 2)
        {
            list.Add(new Feature { Id = "TurnUndead", Name = "Turn Undead",
                Text = "Channel Divinity: undead within 9 m make a WIS save or flee for a minute" + (cl >= 5 ? $"; weak ones (CR {(DestroyCrText(cl))} or lower) are destroyed" : "") + ".",
                Use = TurnUndead });
            if (cl >= 10)
                list.Add(new Feature { Id = "DivineIntervention", Name = "Divine Intervention",
                    Text = $"Call on your god ({cl}% chance): allies within 20 m are fully healed and freed of fear. Once per week on success, once per long rest otherwise.",
                    Use = DivineIntervention });
        }
        if (Is(p, "Paladin", 1))
            list.Add(new Feature { Id = "DivineSense", Name = "Divine Sense", Text = "Sense celestials, fiends and undead within 20 m for 10 s (1 + CHA uses per long rest).", Use = DivineSense });
        if (Is(p, "Fighter", 2))
            list.Add(new Feature { Id = "ActionSurge", Name = "Action Surge", Text = "Push beyond your limits: full stamina, attacks cost no stamina and deal 20% more for 6 s (once per short rest).", Use = ActionSurge });
        if (IsTactician(p))
        {
            // Riposte, Parry and Precision Attack are left off the key list; Precision is
            // triggered from TryPrecision.
            foreach (var m in KnownManeuvers(p).Where(x => x != "Riposte" && x != "Parry" && x != "PrecisionAttack"))  // reactions and automatic ones, not key picks
            {
                var mm = m;
                list.Add(new Feature { Id = "M_" + m, Name = ManeuverName(m), Text = ManeuverText(m) + $" (superiority die d{SuperiorityDie(p)})",
                    Use = (Player pl) => ArmManeuver(pl, mm) });
            }
        }
        if (Is(p, "Monk", 2))
        {
            list.Add(new Feature { Id = "Flurry", Name = "Flurry of Blows", Text = "1 ki: your next two unarmed hits within 4 s each add a martial arts die.", Use = Flurry });
            list.Add(new Feature { Id = "PatientDefense", Name = "Patient Defense", Text = "1 ki: Dodge - attacks against you have disadvantage for 6 s.", Use = PatientDefense });
            list.Add(new Feature { Id = "StepOfTheWind", Name = "Step of the Wind", Text = "1 ki: +50% speed and a big jump for 6 s.", Use = StepOfWind });
            if (Is(p, "Monk", 7)) list.Add(new Feature { Id = "StillnessOfMind", Name = "Stillness of Mind", Text = "End being charmed or frightened.", Use = StillnessOfMind });
        }
        if (FefPhbKit.SubAt(p, "Monk", "OpenHand", 6))
            list.Add(new Feature { Id = "WholenessOfBody", Name = "Wholeness of Body",
                Text = $"Heal yourself {Mathf.RoundToInt(FairyClassState.WholenessOfBodyHeal(p))} health (3 x monk level), once per long rest.",
                Use = WholenessOfBody });
        if (Is(p, "Ranger", 3))
            list.Add(new Feature { Id = "PrimevalAwareness", Name = "Primeval Awareness", Text = "Spend a spell slot: sense aberrations, dragons, elementals, fiends and undead within 150 m (map pins for a minute).", Use = PrimevalAwareness });
        if (Is(p, "Rogue", 2))
        {
            list.Add(new Feature { Id = "Dash", Name = "Cunning Action: Dash", Text = "+40% speed and sprinting costs no stamina for 6 s (4 s cooldown).", Use = pl => Cunning(pl, "Dash") });
            list.Add(new Feature { Id = "Disengage", Name = "Cunning Action: Disengage", Text = "Dodging costs no stamina and nothing gets an opportunity strike for 6 s.", Use = pl => Cunning(pl, "Disengage") });
            list.Add(new Feature { Id = "Hide", Name = "Cunning Action: Hide", Text = "Much harder to notice for 6 s (stops if you attack).", Use = pl => Cunning(pl, "Hide") });
        }
        if (Is(p, "Sorcerer", 2))
        {
            bool eitr = FefEitrCasting.Uses(p);
            // With Eitr casting both flexible-casting entries change their labels and text to
            // Eitr, but keep their ids, so the selection survives switching modes.
            list.Add(new Feature { Id = "SlotToPoints", Name = "Flexible Casting: " + (eitr ? "Eitr" : "slot") + " to points", Text = eitr ? $"Spend a 1st-level casting ({FefEitrCasting.Cost(1)} Eitr) for " + (FefEitrCasting.SorceryPointsRaw != null && FefEitrCasting.SorceryPointsRaw.Value ? "1 sorcery point." : "2 sorcery points.") : "Spend your lowest spell slot for sorcery points equal to its level.", Use = SlotToPoints });
            list.Add(new Feature { Id = "PointsToSlot", Name = "Flexible Casting: points to " + (eitr ? "Eitr" : "slot"), Text = eitr ? "Turn 2 sorcery points into 10 Eitr." : "Create a spell slot: 1st = 2 points, 2nd = 3, 3rd = 5, 4th = 6, 5th = 7.", Use = PointsToSlot });
            foreach (var m in KnownMetamagic(p))
            {
                var mm = m;
                list.Add(new Feature { Id = "MM_" + m, Name = "Metamagic: " + m, Text = MetaText(m) + " Applies to your next spell.", Use = pl => ArmMeta(pl, mm) });
            }
        }
        if (FefMinorAlchemy.Has(p))
            list.Add(new Feature { Id = "MinorAlchemy", Name = "Minor Alchemy",
                Text = "At a workbench, forge or galdr table: turn a material into another of the same tier (wood <-> stone, resin <-> coal, copper <-> tin...). Free once per long rest, then a 1st-level slot. It changes back after an hour if you still carry it.",
                Use = FefMinorAlchemy.UseFeature });
        if (Is(p, "Warlock", 1))
        {
            if (HasInvocation(p, "ArmorOfShadows")) list.Add(new Feature { Id = "ArmorOfShadows", Name = "Armor of Shadows", Text = "Mage Armor at will.", Use = pl => FreeCast(pl, FairyAbility.MageArmor) });
            if (HasInvocation(p, "FiendishVigor"))  list.Add(new Feature { Id = "FiendishVigor",  Name = "Fiendish Vigor",  Text = "+15 max health for 10 minutes, at will.", Use = pl => { FefBuffs.Add(pl, "FiendishVigor", 600f); pl.Message(MessageHud.MessageType.Center, FefLoc.L("Fiendish Vigor!")); return true; } });
            if (HasInvocation(p, "BeastSpeech"))    list.Add(new Feature { Id = "BeastSpeech",    Name = "Beast Speech",    Text = "Speak with Animals at will.", Use = pl => FreeCast(pl, FairyAbility.SpeakWithAnimals) });
        }
        // The list is then handed to FefClassExtras and FefOptionalFeatures, which receive it
        // after the entries above are added.
        FefClassExtras.AddFeatures(p, list);
        FefOptionalFeatures.Adjust(p, list);
        return list;
    }

    public static Feature Selected(Player p)
    {
        var list = Features(p);
        if (list.Count == 0) return null;
        var id = CD.Get(p, "fef_feature", null);
        // A stored id no longer in the list, for example after a level change, falls back to the
        // first feature.
        return list.FirstOrDefault(f => f.Id == id) ?? list[0];
    }

    public static void CycleFeature(Player p)
    {
        var list = Features(p);
        if (list.Count == 0) { p.Message(MessageHud.MessageType.Center, FefLoc.L("Your class has no feature for this key yet.")); return; }
        var cur = Selected(p);
        int i = list.FindIndex(f => f.Id == cur?.Id);
        // Wraps around: from the last feature the key returns to the first.
        var next = list[(i + 1) % list.Count];
        CD.Set(p, "fef_feature", next.Id);
        p.Message(MessageHud.MessageType.Center, FefLoc.L($"Class feature: {next.Name}"));
    }

    public static void UseSelected(Player p)
    {
        var f = Selected(p);
        if (f == null) { p.Message(MessageHud.MessageType.Center, FefLoc.L("Your class has no feature for this key yet.")); return; }
        // Incapacitated or downed players do nothing and get no message.
        if (FefCond.Incapacitated(p) || FifthEdDowned.IsDowned(p)) return;
        // Begin and End bracket the use so the stamina cost follows whether Use returned true; the
        // finally runs End even when Use throws.
        if (!FefAbilityStamina.Begin(p, "Feature:" + f.Id, false)) return;
        bool used = false;
        try { used = f.Use.Invoke(p); }
        catch (Exception e) { Jotunn.Logger.LogWarning($"Class feature {f.Id}: {e.Message}"); }
        finally { FefAbilityStamina.End(used); }
    }

    // Uses a feature by its id, if the character has it.
    public static bool UseById(Player p, string id)
    {
        // Unlike UseSelected, this skips the incapacitated, downed and stamina checks.
        var f = Features(p).FirstOrDefault(x => x.Id == id);
        return f != null && f.Use(p);
    }

    private static bool FreeCast(Player p, FairyAbility a)
    {
        var fairy = p.GetComponent<FairyTraits>();
        return fairy != null && fairy.CastFromItem(a);
    }

    // ---- Sheet & gui ------------------------------------------------------------------

    public static string SheetBlock(Player p)
    {
        var lines = new List<string>();
        int extra = ExtraAttacks(p);
        // The swing itself plus the extra rolls: Fighter 11 shows "3 attacks per swing".
        if (extra > 0) lines.Add("Extra Attack: " + (extra + 1) + " attacks per swing");
        if (HasStyle(p)) lines.Add("Fighting Style: " + StyleName(FightingStyle(p)));
        int sneak = SneakDice(p);
        if (sneak > 0) lines.Add("Sneak Attack: " + sneak + "d6");
        if (Is(p, "Monk", 1)) lines.Add("Martial Arts: d" + MartialArtsDie(p));
        if (IsTactician(p)) lines.Add($"Maneuvers (d{SuperiorityDie(p)}): " + string.Join(", ", KnownManeuvers(p).Select(ManeuverName)));
        if (MetamagicKnown(p) > 0) lines.Add("Metamagic: " + string.Join(", ", KnownMetamagic(p)));
        if (InvocationsKnown(p) > 0) lines.Add("Invocations: " + string.Join(", ", KnownInvocations(p).Select(InvocationName)));
        if (Pact(p) != null) lines.Add("Pact Boon: Pact of the " + Pact(p));
        string ranger = RangerSheetLine(p);
        if (ranger != null) lines.Add(ranger);
        lines.AddRange(FefPhbGates.SheetLines(p));
        lines.AddRange(FefClassFeatures20.SheetLines(p));
        lines.AddRange(FefSubclassCapstones.SheetLines(p));
        var sel = Selected(p);
        if (sel != null) lines.Add($"Class feature ({FeatureKey.Value.MainKey}): {sel.Name}");
        // Ends with a newline when there is anything to show, otherwise "", which DrawTab tests by
        // length.
        return lines.Count == 0 ? "" : string.Join("\n", lines) + "\n";
    }

    // ---- The Tab page -----------------------------------------------------------------
    public static void DrawTab(Player p, GUIStyle h, GUIStyle txt, GUIStyle small, GUIStyle btn, GUIStyle sel)
    {
        // Immediate-mode GUI: a button click writes the pick straight to CD, and the next frame
        // redraws from the stored value.
        GUILayout.Label(FefLoc.L("Class Features"), h);
        GUILayout.Label(FefLoc.L($"Press {FeatureKey.Value.MainKey} to use the selected feature, Shift + {FeatureKey.Value.MainKey} to pick the next one."), small);

        var features = Features(p);
        var cur = Selected(p);
        foreach (var f in features)
        {
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(FefLoc.L((cur?.Id == f.Id ? "> " : "") + f.Name), cur?.Id == f.Id ? sel : btn, GUILayout.Width(280), GUILayout.Height(28)))
                CD.Set(p, "fef_feature", f.Id);
            GUILayout.Label(FefLoc.L(f.Text), small);
            GUILayout.EndHorizontal();
        }
        if (features.Count == 0) GUILayout.Label(FefLoc.L("Your class has no G-key feature at this level."), small);

        string block = SheetBlock(p);
        if (block.Length > 0) { GUILayout.Space(4); GUILayout.Label(FefLoc.L(block), txt); }

        if (HasStyle(p))
        {
            GUILayout.Label(FefLoc.L("Fighting Style"), h);
            foreach (var s in Styles)
            {
                GUILayout.BeginHorizontal();
                if (GUILayout.Button(FefLoc.L(StyleName(s)), FightingStyle(p) == s ? sel : btn, GUILayout.Width(240), GUILayout.Height(28)))
                    CD.Set(p, "fef_style", s);
                GUILayout.Label(FefLoc.L(StyleText(s)), small);
                GUILayout.EndHorizontal();
            }
            if (FefSubclassLadder.At(p, "Champion", 10))
            {
                GUILayout.Label(FefLoc.L("Additional Fighting Style"), h);
                GUILayout.BeginHorizontal();
                foreach (var s in Styles)
                {
                    // The second style list hides the style already chosen as the first.
                    if (s == FightingStyle(p)) continue;
                    if (GUILayout.Button(FefLoc.L(StyleName(s)), FefSubclassLadder.SecondStyle(p) == s ? sel : btn, GUILayout.Width(160), GUILayout.Height(26)))
                        CD.Set(p, "fef_style2", s);
                }
                GUILayout.EndHorizontal();
            }
        }
        if (IsTactician(p))
            PickList(p, "Maneuvers", "fef_maneuvers", Maneuvers, ManeuversKnown(p), KnownManeuvers(p), ManeuverName, ManeuverText, h, small, btn, sel);
        if (MetamagicKnown(p) > 0)
            PickList(p, "Metamagic", "fef_meta", Metamagics, MetamagicKnown(p), KnownMetamagic(p), s => s, MetaText, h, small, btn, sel);
        if (Is(p, "Warlock", 3))
        {
            GUILayout.Label(FefLoc.L("Pact Boon"), h);
            foreach (var pact in Pacts)
            {
                GUILayout.BeginHorizontal();
                if (GUILayout.Button(FefLoc.L("Pact of the " + pact), Pact(p) == pact ? sel : btn, GUILayout.Width(240), GUILayout.Height(28)))
                    CD.Set(p, "fef_pact", pact);
                GUILayout.Label(FefLoc.L(PactText(pact)), small);
                GUILayout.EndHorizontal();
            }
            if (Pact(p) == "Tome")
                PickList(p, "Book of Shadows cantrips", "fef_tome", FairySpellDefs.All.Where(d => SpellAccess.SpellLevel(d.Id) == 0).Select(d => d.Id.ToString()).ToArray(),
                    3, TomeCantrips(p).Select(a => a.ToString()).ToList(),
                    s => Enum.TryParse<FairyAbility>(s, out var a) ? FairyTraits.SpellName(a) : s, s => "", h, small, btn, sel);
        }
        if (InvocationsKnown(p) > 0)
            PickList(p, "Eldritch Invocations", "fef_invoc", Invocations.Where(i => InvocationAllowed(p, i)).ToArray(), InvocationsKnown(p), KnownInvocations(p), InvocationName, InvocationText, h, small, btn, sel);

        if (FefClassFeatures20.MagicalSecretsCount(p) > 0)
            PickList(p, "Magical Secrets", "fef_secrets",
                FairySpellDefs.All.Where(d => SpellAccess.SpellLevel(d.Id) is >= 1 and <= 9).Select(d => d.Id.ToString()).ToArray(),
                FefClassFeatures20.MagicalSecretsCount(p), MagicalSecrets(p).Select(a => a.ToString()).ToList(),
                s => Enum.TryParse<FairyAbility>(s, out var a) ? FairyTraits.SpellName(a) + " (" + FifthEd.Ordinal(Mathf.Max(1, SpellAccess.SpellLevel(a))) + ")" : s,
                s => "", h, small, btn, sel);

        // The other modules call back with a title, key, options and maximum, and get the same
        // PickList here; their current picks come from FefClassFeatures20.Picks.
        FefClassFeatures20.DrawPicks(p, (title, key, opts, max) => PickList(p, title, key, opts, max, FefClassFeatures20.Picks(p, key).Select(a => a.ToString()).ToList(),
            s => Enum.TryParse<FairyAbility>(s, out var a) ? FairyTraits.SpellName(a) : s, s => "", h, small, btn, sel));

        FefRunesmith.DrawPicks(p, (title, key, opts, max) => PickList(p, title, key, opts, max, FefClassFeatures20.Picks(p, key).Select(a => a.ToString()).ToList(),
            s => Enum.TryParse<FairyAbility>(s, out var a) ? FairyTraits.SpellName(a) + " (" + FifthEd.Ordinal(Mathf.Max(1, SpellAccess.SpellLevel(a))) + ")" : s, s => "", h, small, btn, sel));

        FefSubclassLadder.DrawArcaneSpellPicks(p, (title, key, opts, max) => PickList(p, title, key, opts, max, FefClassFeatures20.Picks(p, key).Select(a => a.ToString()).ToList(),
            s => Enum.TryParse<FairyAbility>(s, out var a) ? FairyTraits.SpellName(a) + " (" + FifthEd.Ordinal(Mathf.Max(1, SpellAccess.SpellLevel(a))) + ")" : s, s => "", h, small, btn, sel));

        FefSubclassLadder.DrawArcanePicks(p, h, small, btn, sel);

        if (Subclass.Is(p, "Land"))
        {
            GUILayout.Label(FefLoc.L("Circle of the Land"), h);
            GUILayout.BeginHorizontal();
            int i = 0;
            foreach (var l in FefSubclassLadder.Lands)
            {
                if (GUILayout.Button(FefLoc.L(l), FefSubclassLadder.Land(p) == l ? sel : btn, GUILayout.Width(120), GUILayout.Height(26))) CD.Set(p, "fef_land", l);
                // Starts a new row after every fourth land button.
                if (++i % 4 == 0) { GUILayout.EndHorizontal(); GUILayout.BeginHorizontal(); }
            }
            GUILayout.EndHorizontal();
            GUILayout.Label(string.Join(", ", FefSubclassLadder.CircleList(FefSubclassLadder.Land(p)).Select(FairyTraits.SpellName)), small);
        }

        if (Is(p, "Ranger", 1)) DrawRangerPicks(p, h, small, btn, sel);
    }

    private static void PickList(Player p, string title, string key, string[] options, int max, List<string> current,
        Func<string, string> name, Func<string, string> text, GUIStyle h, GUIStyle small, GUIStyle btn, GUIStyle sel)
    {
        GUILayout.Label(FefLoc.L(title + " (" + current.Count + "/" + max + ")"), h);
        foreach (var o in options)
        {
            GUILayout.BeginHorizontal();
            bool on = current.Contains(o);
            if (GUILayout.Button(FefLoc.L((on ? "* " : "") + name(o)), on ? sel : btn, GUILayout.Width(280), GUILayout.Height(26)))
            {
                // Only stored entries that are still valid options are kept, so outdated names
                // vanish on the next edit.
                var l = ListOf(p, key).Where(x => options.Contains(x)).ToList();
                // When nothing valid is stored, the first edit starts from the shown list, which
                // can be defaults, so toggling one entry keeps the rest.
                if (l.Count == 0) l = new List<string>(current);   // first edit - keep what was set elsewhere (command)
                if (l.Contains(o)) l.Remove(o);
                else if (l.Count < max) l.Add(o);
                else p.Message(MessageHud.MessageType.TopLeft, FefLoc.L($"Unpick one first ({max} max)."));
                SetList(p, key, l);
                // An emptied list is stored as the word "none" instead of a cleared key.
                if (l.Count == 0) CD.Set(p, key, "none");
            }
            string desc = text(o);
            if (!string.IsNullOrEmpty(desc)) GUILayout.Label(FefLoc.L(desc), small);
            GUILayout.EndHorizontal();
        }
    }
    // Lets other features fire the same actions the key uses without duplicating their logic.
    internal static bool KitActionSurge(Player p) => ActionSurge(p);
    internal static bool KitFlurry(Player p) => Flurry(p);
    internal static bool KitCunning(Player p, string what) => Cunning(p, what);
    internal static bool WholenessOfBody(Player p)
    {
        var state = p != null ? p.GetComponent<FairyClassState>() : null;
        return state != null && state.CastWholenessOfBody();
    }

    // ================================================================================
    // Ranger: favored enemies & terrains
    // One favored enemy and one favored terrain from level 1; a second of each at 6,
    // a third enemy at 14 and a third terrain at 10.
    // ================================================================================

    public static int FavoredEnemyCount(Player p)
    {
        int lvl = FefPhbGates.Lvl(p, "Ranger");
        // 1 favored enemy from Ranger 1, 2 from 6, 3 from PlayerLevel.Phb(14); no Ranger levels
        // give 0.
        return lvl <= 0 ? 0 : lvl >= PlayerLevel.Phb(14) ? 3 : lvl >= 6 ? 2 : 1;
    }
    public static int FavoredTerrainCount(Player p)
    {
        int lvl = FefPhbGates.Lvl(p, "Ranger");
        // 1 terrain from Ranger 1, 2 from 6, 3 from 10.
        return lvl <= 0 ? 0 : lvl >= 10 ? 3 : lvl >= 6 ? 2 : 1;
    }

    /// <summary>
    /// Only when Ranger is the main class; multiclass Rangers get null here and so no favored
    /// enemies. Unset or unparsable values default to Undead.
    /// </summary>
    public static CreatureType? FavoredEnemy(Player p) => Cls(p) == "Ranger"
        ? (Enum.TryParse<CreatureType>(CD.Get(p, EnemyKeys[0], null) ?? "Undead", out var t) ? t : CreatureType.Undead) : (CreatureType?)null;
    public static Heightmap.Biome? FavoredTerrain(Player p) => Cls(p) == "Ranger"
        ? (Enum.TryParse<Heightmap.Biome>(CD.Get(p, TerrainKeys[0], null) ?? "BlackForest", out var t) ? t : Heightmap.Biome.BlackForest) : (Heightmap.Biome?)null;

    public static List<CreatureType> FavoredEnemies(Player p)
    {
        var list = new List<CreatureType>();
        var first = FavoredEnemy(p);
        if (first == null) return list;
        list.Add(first.Value);
        int using_ = FavoredEnemyCount(p);
        for (int n = 1; n < using_; n++)
            if (Enum.TryParse<CreatureType>(CD.Get(p, EnemyKeys[n], null) ?? "", out var t) && !list.Contains(t)) list.Add(t);
        return list;
    }
    public static List<Heightmap.Biome> FavoredTerrains(Player p)
    {
        var list = new List<Heightmap.Biome>();
        var first = FavoredTerrain(p);
        if (first == null) return list;
        list.Add(first.Value);
        int using_ = FavoredTerrainCount(p);
        for (int n = 1; n < using_; n++)
            if (Enum.TryParse<Heightmap.Biome>(CD.Get(p, TerrainKeys[n], null) ?? "", out var t) && !list.Contains(t)) list.Add(t);
        return list;
    }

    public static bool IsFavoredEnemy(Player p, CreatureType t) => FavoredEnemies(p).Contains(t);
    // The biome you stand in is one of your favored terrains; Ocean also counts while swimming.
    public static bool InFavoredTerrain(Player p)
    {
        // Deft Explorer turns this feature off entirely.
        if (FefOptionalFeatures.DeftExplorer(p)) return false;
        var terrains = FavoredTerrains(p);
        if (terrains.Count == 0) return false;
        try
        {
            var b = Heightmap.FindBiome(p.transform.position);
            // Ocean counts only while swimming; standing in any listed biome counts.
            return terrains.Contains(b) || (terrains.Contains(Heightmap.Biome.Ocean) && p.IsSwimming());
        }
        catch { return false; }
    }

    // Sheet line for the gui / a detail column
    public static string RangerSheetLine(Player p)
    {
        var e = FavoredEnemies(p); if (e.Count == 0) return null;
        return "Favored Enemy: " + string.Join(", ", e) + ", Favored Terrain: " + string.Join(", ", FavoredTerrains(p))
            + (FavoredEnemyCount(p) > e.Count || FavoredTerrainCount(p) > FavoredTerrains(p).Count ? " (a pick is waiting on the Features tab)" : "");
    }

    public static readonly CreatureType[] FavoredChoices =
        { CreatureType.Beast, CreatureType.Undead, CreatureType.Monstrosity, CreatureType.Humanoid,
          CreatureType.Giant, CreatureType.Dragon, CreatureType.Plant, CreatureType.Aberration,
          CreatureType.Ooze, CreatureType.Elemental, CreatureType.Fiend };

    public static readonly Heightmap.Biome[] TerrainChoices =
        { Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain,
          Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.Ocean };

    // The first slot's pick keeps the original singular keys.
    public static readonly string[] EnemyKeys = { "fef_favenemy", "fef_favenemy2", "fef_favenemy3" };
    public static readonly string[] TerrainKeys = { "fef_terrain", "fef_terrain2", "fef_terrain3" };

    private static void DrawRangerPicks(Player p, GUIStyle h, GUIStyle small, GUIStyle btn, GUIStyle sel)
    {
        int howManyE = FavoredEnemyCount(p), howManyT = FavoredTerrainCount(p);
        var chosenN = FavoredEnemies(p);
        for (int n = 0; n < howManyE; n++)
        {
            string tag = n == 1 ? "Favored Enemy (2nd, level 6)" : n == 0 ? "Favored Enemy" : "Favored Enemy (3rd, level 14)";
            GUILayout.Label(FefLoc.L(tag), h);
            // Slot 0 shows its effective value including the default, while later slots show only
            // what is stored.
            string me = n == 0 ? FavoredEnemy(p)?.ToString() : CD.Get(p, EnemyKeys[n], null);
            GUILayout.BeginHorizontal();
            int col = 0;
            foreach (var t in FavoredChoices)
            {
                bool currentPick = me == t.ToString();
                // Types already taken by another slot are hidden, but a slot's own pick stays
                // visible so it shows as selected.
                if (!currentPick && chosenN.Contains(t)) continue;
                if (GUILayout.Button(FefLoc.L(t.ToString()), currentPick ? sel : btn, GUILayout.Width(120), GUILayout.Height(26)))
                    CD.Set(p, EnemyKeys[n], t.ToString());
                // Starts a new row every six enemy buttons; the terrain buttons below stay on one
                // row.
                if (++col % 6 == 0) { GUILayout.EndHorizontal(); GUILayout.BeginHorizontal(); }
            }
            GUILayout.EndHorizontal();
        }
        GUILayout.Label(FefLoc.L("+5% damage and advantage on lore checks against them."), small);

        var chosenT = FavoredTerrains(p);
        for (int n = 0; n < howManyT; n++)
        {
            string tag = n == 1 ? "Favored Terrain (2nd, level 6)" : n == 0 ? "Favored Terrain" : "Favored Terrain (3rd, level 10)";
            GUILayout.Label(FefLoc.L(tag), h);
            string mt = n == 0 ? FavoredTerrain(p)?.ToString() : CD.Get(p, TerrainKeys[n], null);
            GUILayout.BeginHorizontal();
            foreach (var b in TerrainChoices)
            {
                bool currentPick = mt == b.ToString();
                if (!currentPick && chosenT.Contains(b)) continue;
                if (GUILayout.Button(FefLoc.L(b.ToString()), currentPick ? sel : btn, GUILayout.Width(100), GUILayout.Height(26)))
                    CD.Set(p, TerrainKeys[n], b.ToString());
            }
            GUILayout.EndHorizontal();
        }
        GUILayout.Label(FefLoc.L("There: +15% speed, stamina recovers faster, and you can't be slowed by the ground."), small);
    }
}
