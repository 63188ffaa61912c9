/*
 * Stops a character who is Downed, incapacitated or held frozen from acting, using Harmony
 * prefixes on each action entry point that skip the original method whenever Block says so.
 * CantActCore covers being downed, being incapacitated, and the DM freeze on the local player.
 * CantAct adds the local FefFreeze hold on top of that. Block picks which of the two tests
 * applies, with the inventory judged by the core test only, records what was refused, and shows
 * the local player at most one centred message every 1.5 seconds. The inventory is refused when
 * shown and also closed on every update while the core test holds, and placement is refused
 * silently.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace FairyRace;

// What a Downed, incapacitated or frozen character may not do: no inventory, consuming, using, placing,
// interacting, background ability, race ability, class ability, spell or feat.
public static class FefDownedLock
{
    /// <summary>
    /// Holds the action name passed to the most recent Block call that refused.
    /// </summary>
    public static string LastBlocked;
    /// <summary>
    /// Earliest Time.time at which Block may show another message; it starts at zero, so the first
    /// refusal always shows one.
    /// </summary>
    private static float s_nextMsg;

    // The local player is also held by a local freeze.
    public static bool CantAct(Player p)
    {
        // The freeze term applies only to a living local player; a dead player or any other player
        // falls back to CantActCore alone.
        return CantActCore(p) || p != null && p == Player.m_localPlayer && !p.IsDead() && FefFreeze.LocalHeld;
    }

    // Downed, incapacitated, or - for the local player - frozen by the DM.
    public static bool CantActCore(Player p)
    {
        // Null or dead characters always give false, so death is never treated as a lock here; the
        // DM freeze counts only when p is the local player.
        return p != null && !p.IsDead() && (FifthEdDowned.IsDowned(p) || FefCond.Incapacitated(p) || FefDm.Frozen && p == Player.m_localPlayer);
    }

    /// <summary>
    /// Returns true when the action should be refused; every prefix below returns its negation, so
    /// true here skips the original method.
    /// </summary>
    public static bool Block(Player p, string what)
    {
        // The inventory is judged by the core test only, so a local freeze blocks every other
        // action but still lets the inventory open; any other name uses the wider CantAct.
        if (what == "inventory" ? !CantActCore(p) : !CantAct(p)) return false;
        LastBlocked = what;
        // Only the local player is messaged, and the message is throttled: a refusal at Time.time
        // 10.0 sets the next allowed message to 11.5, and refusals before then are still blocked
        // but stay silent.
        if (p == Player.m_localPlayer && Time.time >= s_nextMsg)
        {
            s_nextMsg = Time.time + 1.5f;
            // Downed takes precedence. When the core test is false, the refusal came from the
            // local freeze alone, shown as a turn wait while FefCombat is active and as stopped
            // time otherwise. Anything else is incapacitation or the DM freeze.
            p.Message(MessageHud.MessageType.Center,
                FefLoc.L(FifthEdDowned.IsDowned(p) ? "You're Downed - you can't act." : !CantActCore(p) && FefCombat.Active ? "Wait for your turn." : !CantActCore(p) ? "Time is stopped." : "You can't act right now."),
                0, null);
        }
        return true;
    }
}

// Casting a spell through the ability wheel.
[HarmonyPatch(typeof(FairyTraits), nameof(FairyTraits.CastByAbility))]
public static class FefDownedLock_Cast_Patch
{
    /// <summary>
    /// Returning false skips CastByAbility itself, so the spell is never started.
    /// </summary>
    private static bool Prefix(FairyTraits __instance)
    {
        return !FefDownedLock.Block(__instance.GetComponent<Player>(), "spell");
    }
}

// The spell keys that do NOT go through CastByAbility: Druidcraft, Faerie Fire and the enlarge toggle.
[HarmonyPatch]
public static class FefDownedLock_DirectSpells_Patch
{
    /// <summary>
    /// A name that AccessTools cannot resolve yields nothing, so only the methods that resolve are
    /// patched.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods()
    {
        foreach (string name in new[] { "CastDruidcraft", "CastFaerieFire", "ToggleEnlarge" })
        {
            MethodInfo m = AccessTools.Method(typeof(FairyTraits), name);
            if (m != null) yield return m;
        }
    }
    private static bool Prefix(FairyTraits __instance)
    {
        return !FefDownedLock.Block(__instance.GetComponent<Player>(), "spell");
    }
}

// The race ability and the class ability key - each its own entry point.
[HarmonyPatch(typeof(FairyRaceAbilityState), nameof(FairyRaceAbilityState.TriggerAbility))]
public static class FefDownedLock_Race_Patch
{
    private static bool Prefix(FairyRaceAbilityState __instance)
    {
        return !FefDownedLock.Block(__instance.GetComponent<Player>(), "race ability");
    }
}

[HarmonyPatch(typeof(FairyClassState), nameof(FairyClassState.TriggerClassKeys))]
public static class FefDownedLock_Class_Patch
{
    private static bool Prefix(FairyClassState __instance)
    {
        // Uses OwnerPlayer here, where the other prefixes fetch the Player component from the same
        // object.
        return !FefDownedLock.Block(__instance.OwnerPlayer, "class ability");
    }
}

// The feat key acts its own way rather than through CastByAbility.
[HarmonyPatch(typeof(FairyFeatState), nameof(FairyFeatState.DoFeatAction))]
public static class FefDownedLock_Feat_Patch
{
    private static bool Prefix(FairyFeatState __instance)
    {
        return !FefDownedLock.Block(__instance.GetComponent<Player>(), "feat");
    }
}

[HarmonyPatch(typeof(FefBackgroundFeatures), nameof(FefBackgroundFeatures.Use))]
public static class FefDownedLock_Background_Patch
{
    /// <summary>
    /// Harmony binds p by name to the patched Use method's own argument, so the check is on the
    /// player passed to Use.
    /// </summary>
    private static bool Prefix(Player p)
    {
        return !FefDownedLock.Block(p, "background");
    }
}

// Humanoid.UseItem and Player.ConsumeItem are what every consume - a food, a drink, a medicine - routes through;
// Player simply does not declare UseItem itself, so the patch names Humanoid.
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
public static class FefDownedLock_UseItem_Patch
{
    /// <summary>
    /// Priority.First orders this prefix ahead of others on the same method.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    private static bool Prefix(Humanoid __instance)
    {
        // Non-player humanoids pass through untouched; only players are checked.
        return !(__instance is Player p) || !FefDownedLock.Block(p, "item");
    }
}

[HarmonyPatch]
public static class FefDownedLock_Consume_Patch
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        // Every ConsumeItem overload declared on Player is patched, so each signature is covered.
        return AccessTools.GetDeclaredMethods(typeof(Player)).Where(m => m.Name == nameof(Player.ConsumeItem)).Cast<MethodBase>();
    }
    [HarmonyPriority(Priority.First)]
    private static bool Prefix(Player __instance, ref bool __result)
    {
        if (!FefDownedLock.Block(__instance, "item")) return true;
        // Setting __result to false makes the skipped call report that nothing was consumed.
        __result = false;
        return false;
    }
}

// Every Show overload of the inventory screen, including the one that opens a container alongside it.
[HarmonyPatch]
public static class FefDownedLock_InventoryShow_Patch
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        return AccessTools.GetDeclaredMethods(typeof(InventoryGui)).Where(m => m.Name == nameof(InventoryGui.Show)).Cast<MethodBase>();
    }
    private static bool Prefix()
    {
        // Show takes no player, so the local player is checked; under the inventory name a local
        // freeze alone does not stop it.
        return !FefDownedLock.Block(Player.m_localPlayer, "inventory");
    }
}

// Refusing to OPEN the inventory is not enough on its own: it may already be open when the character can no
// longer act, so it is closed as well.
[HarmonyPatch(typeof(InventoryGui), "Update")]
public static class FefDownedLock_InventoryHide_Patch
{
    private static void Postfix(InventoryGui __instance)
    {
        // Runs after every InventoryGui update and closes the screen on the frame the core test
        // turns true; it uses the same test as opening, so a freeze alone leaves an open inventory
        // open.
        if (InventoryGui.IsVisible() && FefDownedLock.CantActCore(Player.m_localPlayer)) __instance.Hide();
    }
}

[HarmonyPatch]
public static class FefDownedLock_Interact_Patch
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        // Every Interact overload declared on Player is patched.
        return AccessTools.GetDeclaredMethods(typeof(Player)).Where(m => m.Name == nameof(Player.Interact)).Cast<MethodBase>();
    }
    private static bool Prefix(Player __instance)
    {
        return !FefDownedLock.Block(__instance, "interact");
    }
}

// The placement ghost - standing a crate, a bench, a chest - would otherwise be the first thing still moving.
[HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacement))]
public static class FefDownedLock_Placement_Patch
{
    private static bool Prefix(Player __instance)
    {
        // Calls CantAct directly rather than Block, so placement stops with no message and no
        // LastBlocked entry, and the local freeze holds it too.
        return !FefDownedLock.CantAct(__instance);
    }
}
