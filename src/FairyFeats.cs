/*
 * Lists the feats a player can hold and keeps shared static state for subclass healing. FairyFeat
 * values are looped over in order when feats are reset.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace FairyRace
{
    public enum FairyFeat
    {
        HeavySwing,
        SpearDancer,
        TwinBlades,
        Bonebreaker,
        Skewerer,
        SavageAttacker,
        ShieldBearer,
        Deadeye,
        BoltSlinger,
        Tough,

        Durable,
        Ironclad,
        MailAdept,
        Alert,
        Resilient,
        FleetFooted,
        Athlete,
        BarrowDelver,

        Observant,
        SharpMind,
        FeyBlessed,

        UnseenHand,
        MindSpeaker,
        Grappler,
        MagicInitiate,

        ShadowBlessed,
        BattleMage,
        FarCaster,
        ElementBound,
        Spellshaper,
        FortunesFavored,

        Healer,
        WitchHunter,
        ShieldwallGuard,
        ShadowWalker,
        MeadHallBrawler,
        Venomcrafter,
        Cleaver,
        WarChief,
        Chef,
        BatteringRush,
        SeasonedRider,
        SilverTongue,
        ParryingBlade,

        HeavyArmorTraining,
        MediumArmorTraining,
        LightArmorTraining,

        Polyglot,
        BattleStudent,
        Ritekeeper,
        WeaponTraining,
        Skilled,
    }

    public static class FairySubclassHealScope
    {
        /// <summary>
        /// Plain static fields with no reset here. They keep whatever the last writer stored until
        /// someone changes them.
        /// </summary>
        public static int Depth;
        public static Player Caster;
        public static bool FromHandOfHealing;
    }
}
