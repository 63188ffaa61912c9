/*
 * Shared enumerations for creature types, damage types, conditions, boss keys, abilities,
 * signature kinds, colorblind modes and time slots. Each value takes its integer from declaration
 * order, starting at zero.
 */
namespace FairyRace
{
    /// <summary>
    /// The first member, Humanoid, is also the default(CreatureType) value.
    /// </summary>
    public enum CreatureType
    {
        Humanoid,
        Beast,
        Undead,
        Fiend,
        Celestial,
        Fey,
        Elemental,
        Giant,
        Dragon,
        Monstrosity,
        Construct,
        Ooze,
        Plant,
        Aberration,
    }

    /// <summary>
    /// None is zero, so an unset Dmg5 field means no damage type rather than Acid.
    /// </summary>
    public enum Dmg5
    {
        None,
        Acid,
        Bludgeoning,
        Cold,
        Fire,
        Force,
        Lightning,
        Necrotic,
        Piercing,
        Poison,
        Psychic,
        Radiant,
        Slashing,
        Thunder,
    }

    /// <summary>
    /// The default value is Blinded, because no None member exists. Code that needs "no condition"
    /// has to track that separately.
    /// </summary>
    public enum Cond
    {
        Blinded,
        Charmed,
        Deafened,
        Frightened,
        Grappled,
        Incapacitated,
        Invisible,
        Paralyzed,
        Petrified,
        Poisoned,
        Prone,
        Restrained,
        Stunned,
        Unconscious,
        Turned,
    }

    /// <summary>
    /// Inserting or reordering a member shifts the integer of every later member, including the
    /// numbered Morkhalla and Invasion entries.
    /// </summary>
    public enum BossKey
    {
        Eikthyr, Elder, Bonemass, Moder, Geirrhafa, Yagluth, HildirShaman, Queen,
        Brenna, LordReto, Fader,
        Kall, IntricateKey, Morkhalla1, Morkhalla2, Morkhalla3, Invasion1, Invasion2, Invasion3,
    }

    /// <summary>
    /// A single flat list, with default value Druidcraft. Any stored or compared integer values
    /// depend on this exact order, so new members are only order-safe when appended.
    /// </summary>
    public enum FairyAbility
    {
        Druidcraft, FaerieFire, EnlargeReduce, FireBolt, RayOfFrost, PoisonSpray, Mending, ShapeSoil, Prestidigitation, DancingLights,
        MinorIllusion, BladeGuard, EldritchBlast, BrambleLash, SpeakWithAnimals,

        MageArmor, Jump, ExpeditiousRetreat, Longstrider, FeatherFall,
        CureWounds, Goodberry, CharmPerson, MistyStep, PassWithoutTrace, Invisibility,
        SacredFlame, ShockingGrasp, ChillTouch, RimeTouch, DeathKnell, RadiantBurst, ProduceFlame, Shillelagh, AcidSplash,
        MagicMissile, BurningHands, Thunderwave, HealingWord, Shield, GuidingBolt, Hex, Bless,
        ThunderStrike, IceKnife, ScorchingRay, Shatter, Moonbeam, SpiritualWeapon, Blur,
        LesserRestoration, Aid, HoldPerson,
        Fireball, LightningBolt, Haste, Fly, SpiritGuardians, CallLightning, MassHealingWord, IceStorm, GreaterInvisibility,
        Stoneskin, ConeOfCold, MassCureWounds, FlameStrike, ChainLightning, HealSpell, Sunbeam,
        FindFamiliar, FindSteed, ConjureAnimals, ConjureMinorElementals, ConjureElemental, PlanarBinding,

        Light, Guidance, Resistance, SpareTheDying, MageHand, ViciousMockery, Thaumaturgy,
        TrueStrike, Sleep, Command, HuntersMark, HellishRebuke, Sanctuary, ProtectionFromEvilAndGood, DetectMagic, FogCloud, Entangle, ShieldOfFaith,
        InflictWounds, Heroism, Bane, FalseLife, ColorSpray, Grease, DivineFavor, HideousLaughter, Alarm, AnimalFriendship, CreateOrDestroyWater,
        Web, Darkness, Darkvision, Levitate, Silence, MirrorImage, FlamingSphere, HeatMetal, MagicWeapon, SpikeGrowth,
        PrayerOfHealing, Knock, Barkskin, BlindnessDeafness, AcidArrow, RayOfEnfeeblement, GustOfWind, CalmEmotions, EnhanceAbility, Suggestion, ProtectionFromPoison,
        Revivify, Counterspell, DispelMagic, Fear, HypnoticPattern, TinyHut, WaterBreathing, Daylight, PlantGrowth, RemoveCurse, CreateFoodAndWater, WindWall, SleetStorm, Slow, VampiricTouch, ProtectionFromEnergy,
        Blink, BeaconOfHope, BestowCurse, StinkingCloud, AnimateDead, Polymorph, Banishment, DimensionDoor, FreedomOfMovement, DeathWard, GuardianOfFaith, WallOfFire, FireShield, BlackTentacles, Blight, DominateBeast, RaiseDead, GreaterRestoration,
        TeleportationCircle, TreeStride, HoldMonster, Cloudkill, InsectPlague, Telekinesis, Disintegrate, GlobeOfInvulnerability, WindWalk, WordOfRecall, HeroesFeast, TrueSeeing, BladeBarrier, Harm, FindThePath,
        CircleOfDeath, WildClaws, FireStorm, FingerOfDeath, DelayedBlastFireball, PrismaticSpray, Regenerate, ReverseGravity, WallOfIce, Sunburst, IncendiaryCloud, Earthquake, Feeblemind, PowerWordStun, ControlWeather,
        MeteorSwarm, PowerWordKill, MassHeal, StormOfVengeance, TimeStop, Wish, Identify, FindGreaterSteed, PlaneShift, Gate,
        Reincarnate, Resurrection, TrueResurrection, TruePolymorph, Simulacrum, ProjectImage, WaterWalk, Symbol, Shapechange, Forcecage,
        Clone, AntimagicField, Teleport, SpiderClimb, PrismaticWall, MirageArcane, Maze, HolyAura, Foresight, Etherealness,
        DominateMonster, DivineWord, Demiplane, MinorWeb, MagicDetection, WarCaster, Acidic,
    }

    /// <summary>
    /// Eight kinds, with Cone as the default.
    /// </summary>
    public enum SigKind { Cone, Cloud, Spray, Gaze, Wail, Lightning, Meteor, Poison }

    /// <summary>
    /// Off is zero, so an unset mode means no colorblind adjustment.
    /// </summary>
    public enum FefColorblindMode { Off, Deuteranopia, Protanopia, Tritanopia }

    /// <summary>
    /// Four slots, starting at Night.
    /// </summary>
    public enum FefSlot { Night, Morning, Work, Evening }
}
