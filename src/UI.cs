/*
 * Holds the monster ability list and a small struct of four float values for a part's shape.
 */
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace FairyRace
{
    /// <summary>
    /// The default value is PackTactics. New members keep earlier integers unchanged only when
    /// appended.
    /// </summary>
    public enum MonAb
    {
        PackTactics,
        SunlightSensitivity,
        Regeneration,
        Lycanthrope,
        BloodDrain,
        OnHitEffect,
        Rider,
        Corrode,
        Split,
        DeathBurst,
        Aura,
        Absorb,
        FirstStrike,
        UndeadFortitude,
        Summon,
        Blink,
        Flicker,
        Enlarge,
        Siege,
        FrightfulPresence,
        MagicResistance,
        Passive,
        Skittish,
        EffectAura,
        Swimmer,
        HealingTouch,
        Breath,
        NightmareHaunting,
        Gaze,
        Freeze,
        Charge,
        TreeStride,
        Pounce,
        DeathGlare,
        DamageReflect,
    }

    /// <summary>
    /// All four fields are zero in a default instance, so Scale starts at 0 unless it is set
    /// explicitly.
    /// </summary>
    public struct PartShape
    {
        public float Scale;

        public float Len;

        public float Wid;

        public float Curl;
    }
}
