/*
 * Defines two movement status effects, a slow and a stun, plus two ObjectDB.Awake postfixes that
 * add them to ObjectDB when no effect with the matching name hash is there yet. The postfixes call
 * FairyRegistration's builders, so a fallback copy gets the same name, tooltip and duration as the
 * one handed to ItemManager.
 */
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    // Frost Ray's slow - a short ModifySpeed debuff.
    public class SE_FairyFrostSlow : StatusEffect
    {
        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
        {
            // Multiplies rather than sets, so the slow scales whatever speed arrives: a speed of 5
            // leaves as 2.
            speed *= 0.4f;
        }
    }

    // Holds the target in place and staggers it again every half second
    // while the effect lasts.
    public class SE_FairyStun : StatusEffect
    {
        private float _restaggerTimer;
        private const float RestaggerInterval = 0.5f;

        public override void Setup(Character character)
        {
            base.Setup(character);
            // Setup runs at the start of each application, so resetting here makes the first
            // re-stagger come one full interval after the opening stagger.
            _restaggerTimer = 0f;
            // Immediate first application.
            character.Stagger(Vector3.zero);
        }

        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
        {
            // Sets speed outright to zero, overriding any earlier boost or slow, which is what
            // holds the target in place.
            speed = 0f;
        }

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            if (m_character == null)
            {
                return;
            }

            _restaggerTimer += dt;
            // With 0.2s frames the timer reads 0.2, 0.4, 0.6 and fires on the third frame;
            // resetting to zero drops the extra 0.1, so re-staggers are never closer than 0.5s.
            if (_restaggerTimer >= RestaggerInterval)
            {
                _restaggerTimer = 0f;
                m_character.Stagger(Vector3.zero);
            }
        }
    }

    // Same backstop pattern as ObjectDB_Awake_EnsureFaerieFire_Patch: add the
    // effect to ObjectDB directly if ItemManager's registration didn't.
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    public static class ObjectDB_Awake_EnsureFrostSlow_Patch
    {
        private static readonly int FrostSlowHash = "SE_FairyFrostSlow".GetStableHashCode();

        private static void Postfix(ObjectDB __instance)
        {
            if (__instance.GetStatusEffect(FrostSlowHash) != null)
            {
                return;
            }
            var se = FairyRegistration.BuildFrostSlowStatusEffect();
            __instance.m_StatusEffects.Add(se);
            Jotunn.Logger.LogInfo("FairyRegistration: ObjectDB.Awake backstop added SE_FairyFrostSlow directly.");
        }
    }

    /// <summary>
    /// There is no AssetBundle check here, unlike the Faerie Fire backstop, because building the
    /// stun loads nothing from the bundle.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    public static class ObjectDB_Awake_EnsureStun_Patch
    {
        private static readonly int StunHash = "SE_FairyStun".GetStableHashCode();

        private static void Postfix(ObjectDB __instance)
        {
            if (__instance.GetStatusEffect(StunHash) != null)
            {
                return;
            }
            var se = FairyRegistration.BuildStunStatusEffect();
            __instance.m_StatusEffects.Add(se);
            Jotunn.Logger.LogInfo("FairyRegistration: ObjectDB.Awake backstop added SE_FairyStun directly.");
        }
    }
}
