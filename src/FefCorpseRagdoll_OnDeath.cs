using HarmonyLib;

namespace FairyRace;

// While the corpse-ragdoll dev aid is on, remembers which character is dying for the
// duration of Character.OnDeath.
[HarmonyPatch(typeof(Character), "OnDeath")]
public static class FefCorpseRagdoll_OnDeath
{
    private static void Prefix(Character __instance)
    {
        if (FefCorpseRagdoll.On) FefCorpseRagdoll.Dying = __instance;
    }

    /// <summary>
    /// A Harmony finalizer runs even when OnDeath throws, so Dying is always cleared after the
    /// call.
    /// </summary>
    private static void Finalizer()
    {
        FefCorpseRagdoll.Dying = null;
    }
}
