using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace;

/// <summary>
/// Scroll of Revivify: keep one on your hotbar and you will not die. When a lethal blow would
/// take you, the scroll is consumed, and you are healed to a third of your maximum health in a
/// burst of holy light.
///
/// The save runs on the Character.CheckDeath prefix with __runOriginal.
/// </summary>
public static class FefRevivifyScroll
{
    public const float HealthFraction = 0.33333334f;
    public static float LastSavedAt = -1f;

    public static ItemDrop.ItemData OnHotbar(Player p)
    {
        var inv = p != null ? p.GetInventory() : null;
        if (inv == null) return null;
        foreach (var it in inv.GetAllItems())
            if (it.m_gridPos.y == 0 && it.m_dropPrefab != null
                && it.m_dropPrefab.name == FairyMagicItems.RevivifyScroll && it.m_stack > 0)
                return it;
        return null;
    }

    /// <summary>Consume a charge and bring the player back. Returns true when the save happened.</summary>
    public static bool TrySave(Player p)
    {
        var scroll = OnHotbar(p);
        if (scroll == null) return false;
        p.GetInventory().RemoveItem(scroll, 1);
        // Max with 1 keeps the player alive even when max health times a third rounds near zero.
        p.SetHealth(Mathf.Max(1f, p.GetMaxHealth() * HealthFraction));
        LastSavedAt = Time.time;
        p.Message(MessageHud.MessageType.Center, FefLoc.L("Your Scroll of Revivify burns away - you rise again!"));
        try { FefVisuals.Nova(p.transform.position + Vector3.up, Dmg5.Radiant, 3f); } catch { }
        FairyJournal.Log(p, "Was saved from death by a Scroll of Revivify");
        // Count what is left so the warning is honest.
        int left = 0;
        // Every hotbar stack is counted, so the message gives the total left after one charge is
        // removed.
        foreach (var it in p.GetInventory().GetAllItems())
            if (it.m_gridPos.y == 0 && it.m_dropPrefab != null
                && it.m_dropPrefab.name == FairyMagicItems.RevivifyScroll) left += it.m_stack;
        p.Message(MessageHud.MessageType.TopLeft,
            FefLoc.L(left > 0 ? left + " Scroll" + (left == 1 ? "" : "s") + " of Revivify left on your hotbar"
                              : "No Scrolls of Revivify left on your hotbar"));
        return true;
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.CheckDeath))]
public static class FefRevivifyScroll_Death_Patch
{
    [HarmonyPriority(Priority.Low)]
    private static bool Prefix(Character __instance, bool __runOriginal)
    {
        // When a higher-priority prefix has already cancelled CheckDeath, this one keeps it
        // cancelled and does not save.
        if (!__runOriginal) return false;
        // Only the local player at zero or less health, not already dead and not in god mode, can
        // be saved. Everyone else goes through normal death handling.
        if (__instance is not Player p || p != Player.m_localPlayer || p.IsDead()
            || p.GetHealth() > 0f || p.InGodMode()) return true;
        // Returning false after a save skips the original CheckDeath, so the player does not die.
        // If the save throws, the original runs.
        try { return !FefRevivifyScroll.TrySave(p); }
        catch (System.Exception e) { Jotunn.Logger.LogWarning("Scroll of Revivify: " + e.Message); return true; }
    }
}
