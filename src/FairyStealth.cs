/*
 * Harmony postfixes on the player's stealth getter and stealth updater both pass the game's raw
 * stealth value through FairyStealth.Apply. Apply multiplies that value by race, class, subclass,
 * feat, armour, background, deity, ability and shape-shift factors, where lower means harder to
 * spot. Only the client that owns the player applies them. The slower-changing factors are cached
 * in static fields for one player at a time and recomputed at most every quarter second. The
 * updater postfix then writes the adjusted value into the player's ZDO.
 */
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Applies the mod's stealth multipliers to the player's stealth factor.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.GetStealthFactor))]
    public static class Player_GetStealthFactor_FairyStealth_Patch
    {
        static void Postfix(Player __instance, ref float __result)
        {
            ZNetView view = __instance.m_nview;
            // Non-owners return the game's result unchanged, so the multipliers are applied only
            // on the owning client.
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                return;
            }
            __result = FairyStealth.Apply(__instance, __result);
        }
    }

    /// <summary>
    /// Re-applies the multipliers where the game publishes the stealth value on the ZDO.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.UpdateStealth))]
    public static class Player_UpdateStealth_FairyStealth_Patch
    {
        static void Postfix(Player __instance)
        {
            ZNetView view = __instance.m_nview;
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                return;
            }
            // The value is recomputed from m_stealthFactor and written only when it differs from
            // the stored float, which avoids a redundant ZDO set on every update.
            float value = FairyStealth.Apply(__instance, __instance.m_stealthFactor);
            ZDO zdo = view.GetZDO();
            if (!Mathf.Approximately(zdo.GetFloat(ZDOVars.s_stealth, 0f), value))
            {
                zdo.Set(ZDOVars.s_stealth, value);
            }
        }
    }

    /// <summary>
    /// Every other hider in the mod, assembled. Applied in GetStealthFactor (lower = harder
    /// to spot) and again in UpdateStealth, where the ZDO copy is written.
    /// </summary>
    public static class FairyStealth
    {
        public const float MediumArmourPenalty = 1.1f;
        private const float SlowRefresh = 0.25f;

        /// <summary>
        /// The cache serves one player only: the components and slow multipliers below belong to
        /// s_for, and a call for another player clears them.
        /// </summary>
        private static Player s_for;
        private static FairyTraits s_traits;
        private static FairyRaceAbilityState s_ras;
        private static WildShapeVisual s_ws;

        /// <summary>
        /// Starting at -1 forces a refresh on the first call; each multiplier is 1 when its
        /// condition does not apply.
        /// </summary>
        private static float s_slowUntil = -1f;
        private static float s_mRace = 1f, s_mClass = 1f, s_mSub = 1f, s_mShadow = 1f,
            s_mArmour = 1f, s_mCriminal = 1f, s_mLoki = 1f;

        private static void RefreshSlow(Player p)
        {
            RaceDef def = RaceDefs.Get(Race.Get(p));
            // A StealthBonus of 0.3 gives 0.7, and any bonus of 1 or more clamps the factor to 0.
            s_mRace = (def != null && def.StealthBonus > 0f)
                ? Mathf.Clamp01(1f - def.StealthBonus) : 1f;
            string cls = PlayerClass.Get(p);
            s_mClass = (cls == "Ranger" || cls == "Rogue") ? 0.9f : 1f;
            string sub = Subclass.Get(p);
            s_mSub = sub == "Shadow" ? 0.7f : (sub == "NightWarden" ? 0.8f : 1f);
            s_mShadow = FeatsExtra.Has(p, FairyFeat.ShadowWalker) ? 0.75f : 1f;
            s_mArmour = 1f;
            // Wearing medium armour raises the factor by ten percent unless the MailAdept feat is
            // present.
            if (ArmourWeightExtra.WearingMediumArmour(p))
            {
                FairyFeatState st = p.GetComponent<FairyFeatState>();
                if (!(st != null && st.Has(FairyFeat.MailAdept)))
                {
                    s_mArmour = MediumArmourPenalty;
                }
            }
            s_mCriminal = FairyBackgrounds.Is(p, "Criminal") ? 0.8f : 1f;
            float loki = FairyDeities.Strength(p, "Loki");
            // A Loki strength of 1 gives 0.85.
            s_mLoki = loki > 0f ? 1f - 0.15f * loki : 1f;
        }

        public static float Apply(Player p, float raw)
        {
            if (p == null)
            {
                return raw;
            }
            // Casting to object forces a reference comparison instead of Unity's overloaded
            // equality.
            if ((object)p != (object)s_for)
            {
                s_for = p;
                s_slowUntil = -1f;
                s_traits = null; s_ras = null; s_ws = null;
            }
            float now = Time.time;
            // The second test catches the clock going backwards: after a refresh at 10.0,
            // s_slowUntil is 10.25, so a call at 9.7 refreshes again.
            if (now >= s_slowUntil || now < s_slowUntil - 0.5f)
            {
                RefreshSlow(p);
                s_slowUntil = now + SlowRefresh;
            }
            // Components are looked up lazily and kept until the player changes; a missing
            // component is looked up again on every call.
            if (s_traits == null) s_traits = p.GetComponent<FairyTraits>();
            if (s_ras == null) s_ras = p.GetComponent<FairyRaceAbilityState>();
            if (s_ws == null) s_ws = p.GetComponent<WildShapeVisual>();
            float v = raw;
            // Trace: raw 1.0 for a Rogue (0.9) with the Shadow subclass (0.7) gives 0.63, and
            // Darkness then brings it to 0.063.
            v *= s_mRace;
            v *= s_mClass;
            v *= s_mSub;
            v *= s_mShadow;
            v *= s_mArmour;
            FairyTraits t = s_traits;
            if (t != null && t.PassWithoutTraceActive)
            {
                v *= 0.7f;
            }
            FairyRaceAbilityState ras = s_ras;
            if (ras != null && ras.DarknessActive)
            {
                v *= 0.10f;
            }
            if (FairyRaceAbilityState.HiddenStepActive(p))
            {
                // This caps the value instead of multiplying it, so a smaller value is left as is,
                // while the Criminal and Loki factors that follow can push it below 0.10.
                v = Mathf.Min(v, 0.10f);
            }
            v *= s_mCriminal;
            v *= s_mLoki;
            WildShapeVisual ws = s_ws;
            // Only the first matching shape applies: a deer halves the value, an instant de-aggro
            // shape caps it at 0.02, and a swimming seal caps it at 0.30.
            if (ws != null && ws.Active)
            {
                if (ws.Species == "deer")
                {
                    v *= 0.5f;
                }
                else if (ws.GetsInstantDeAggro)
                {
                    v = Mathf.Min(v, 0.02f);
                }
                else if (ws.Species == "seal" && p.IsSwimming())
                {
                    v = Mathf.Min(v, 0.30f);
                }
            }
            return Mathf.Max(0f, v);
        }
    }
}
