/*
 * Implements the Help action, the flanking advantage and the Inspiration handoff. TryHelp picks a
 * target, starts a 6 s cooldown and broadcasts the target and helper names. Each receiver's OnHelp
 * acts only if the name is its own local player, and sets a 12 s window that ConsumeHelp spends
 * once. GiveInspiration clears the giver's flag and broadcasts, and OnInspiration sets the named
 * player's flag. Flanking is pure local geometry with no networking. A driver component, attached
 * on spawn, polls the Help key.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace FairyRace;

/// <summary>Teamwork: the Help action (an ally gets advantage from you), the flanking house rule, DM-awarded Inspiration you can hand to an ally.</summary>
public static class FefTeamwork
{
    /// <summary>
    /// RPC names that every peer registers and invokes, so they must match across peers.
    /// </summary>
    public const string RpcHelp = "FEF_Help", RpcInspiration = "FEF_GiveInspiration";
    public static ConfigEntry<KeyboardShortcut>? HelpKey;
    public static ConfigEntry<bool>? FlankingOn;
    /// <summary>
    /// Local-only cooldown, as a Time.time deadline.
    /// </summary>
    private static float s_cooldownUntil;
    /// <summary>
    /// Time.time until which the local player holds Help advantage; ConsumeHelp sets it to 0 when
    /// the advantage is spent.
    /// </summary>
    public static float HelpedUntil;
    public static string? HelpedBy;
    public static string? LastHelpTarget;

    public static void Init(ConfigFile cfg)
    {
        HelpKey = FefHotkeys.Bind(cfg, "HelpAlly", new KeyboardShortcut(KeyCode.V),
            "Help action: the ally you look at (or the nearest one in front of you, 4 m) gets advantage on their next attack or ability check within 12 s.");
        FlankingOn = cfg.Bind("2 House Rules", "Flanking", true,
            FairyRacePlugin.AdminOnly("Melee attacks have advantage when another player is next to the same enemy on its far side (the DMG optional flanking rule)."));
    }

    public static void RegisterRpcs()
    {
        if (ZRoutedRpc.instance == null) return;
        // An ArgumentException from registering an already-registered name is ignored, so this can
        // run more than once.
        try { ZRoutedRpc.instance.Register<string, string>(RpcHelp, OnHelp); }
        catch (ArgumentException) { }
        try { ZRoutedRpc.instance.Register<string, string>(RpcInspiration, OnInspiration); }
        catch (ArgumentException) { }
    }

    private static void Broadcast(string rpc, string a, string b)
    {
        // Routed to target 0 for all peers. Receivers filter by player name. Without a routed RPC
        // instance, the matching handler runs locally.
        if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(0L, rpc, a, b);
        else if (rpc == RpcHelp) OnHelp(0L, a, b);
        else OnInspiration(0L, a, b);
    }

    // ---------- Help ----------

    /// <summary>The ally to help: whoever you look at, else the nearest one roughly in front (within 4 m).</summary>
    public static Player? HelpTarget(Player p)
    {
        // A looked-at living ally wins outright. Otherwise the scan keeps the nearest player
        // within 4 m, shrinking bd as it goes.
        if (p.GetHoverCreature() is Player hov && hov != p && !hov.IsDead()) return hov;
        Player? best = null;
        float bd = 4f;
        foreach (var o in Player.GetAllPlayers())
        {
            if (o == null || o == p || o.IsDead()) continue;
            var to = o.transform.position - p.transform.position;
            var d = to.magnitude;
            if (d > bd) continue;
            to.y = 0;
            // Players within 1 m count from any direction. Farther ones must be within 70 degrees
            // of facing, measured flat, so an ally 3 m away at 80 degrees is skipped.
            if (d > 1f && Vector3.Angle(p.transform.forward, to) > 70f) continue;
            bd = d;
            best = o;
        }
        return best;
    }

    public static string? TryHelp(Player p)
    {
        if (p == null) return null;
        if (FefDownedLock.CantAct(p)) return "You can't help anyone right now.";
        // Rounded up: 2.3 s left reads "3 s".
        if (Time.time < s_cooldownUntil) return "Help is ready again in " + Mathf.CeilToInt(s_cooldownUntil - Time.time) + " s.";
        var t = HelpTarget(p);
        if (t == null) return "No ally close enough to help (4 m).";
        // The cooldown starts only once a target is found, so a failed attempt costs nothing.
        s_cooldownUntil = Time.time + 6f;
        LastHelpTarget = t.GetPlayerName();
        Broadcast(RpcHelp, t.GetPlayerName(), p.GetPlayerName());
        return "You help " + t.GetPlayerName() + ": advantage on their next attack or check.";
    }

    private static void OnHelp(long sender, string target, string from)
    {
        var p = Player.m_localPlayer;
        // The name match ignores case. Every other receiver returns here.
        if (p == null || !target.Equals(p.GetPlayerName(), StringComparison.OrdinalIgnoreCase)) return;
        HelpedUntil = Time.time + 12f;
        HelpedBy = from;
        p.Message(MessageHud.MessageType.TopLeft, FefLoc.L(from + " helps you: advantage on your next attack or ability check (12 s)."));
    }

    /// <summary>Spend a pending Help advantage on the local player. Returns true once per help.</summary>
    public static bool ConsumeHelp(Player? p, string what)
    {
        // Once consumed, HelpedUntil is 0, so later calls return false until another OnHelp.
        if (p == null || p != Player.m_localPlayer || Time.time > HelpedUntil) return false;
        HelpedUntil = 0f;
        FefDiceLog.Add("Advantage from " + HelpedBy + "'s help on your " + what);
        return true;
    }

    // ---------- Flanking (DMG optional rule) ----------

    /// <summary>True when a melee attack has advantage because another living player stands next to the same enemy on its far side. Local to the attacker; no networking.</summary>
    public static bool Flanking(Player? p, Character? target, HitData? hit)
    {
        if (FlankingOn != null && !FlankingOn.Value) return false;
        // Target players and ranged hits never flank; a null hit counts as melee.
        if (p == null || target == null || target.IsPlayer() || hit != null && hit.m_ranged) return false;
        var tp = target.transform.position;
        var to = p.transform.position - tp;
        to.y = 0;
        // Horizontal reach of 3.5 m plus the target's radius, used for both the attacker and the
        // ally.
        float reach = 3.5f + target.GetRadius();
        if (to.magnitude > reach) return false;
        foreach (var o in Player.GetAllPlayers())
        {
            if (o == null || o == p || o.IsDead()) continue;
            var t2 = o.transform.position - tp;
            t2.y = 0;
            if (t2.magnitude > reach) continue;
            // The ally must stand at least 120 degrees around the target from the attacker. With
            // the attacker due north, an ally to the south-east (135 degrees) counts, but one due
            // east (90 degrees) does not.
            if (Vector3.Angle(to, t2) >= 120f) return true;
        }
        return false;
    }

    // ---------- Inspiration handoff ----------

    /// <summary>Give your Inspiration to the nearby player (20 m) named.</summary>
    public static string GiveInspiration(Player p, string name)
    {
        if (p == null) return "no character loaded.";
        if (!FefDm.HasInspiration(p)) return "you don't have Inspiration to give.";
        // An exact name match comes first. Otherwise the prefix must match exactly one player:
        // "Al" with both "Alma" and "Alex" nearby gives null, because SingleOrDefaultSafe rejects
        // two results.
        var t = Player.GetAllPlayers().FirstOrDefault(o => o != null && o != p && o.GetPlayerName().Equals(name, StringComparison.OrdinalIgnoreCase))
                ?? Player.GetAllPlayers().Where(o => o != null && o != p && o.GetPlayerName().StartsWith(name ?? "", StringComparison.OrdinalIgnoreCase)).Take(2).SingleOrDefaultSafe();
        if (t == null || Vector3.Distance(t.transform.position, p.transform.position) > 20f) return "no player named " + name + " within 20 m.";
        // Checked before the giver's flag is cleared, so a refused gift loses nothing.
        if (FefDm.HasInspirationRemote(t)) return t.GetPlayerName() + " already has Inspiration.";
        FefDm.SetInspiration(p, false);
        Broadcast(RpcInspiration, t.GetPlayerName(), p.GetPlayerName());
        return "you give your Inspiration to " + t.GetPlayerName() + ".";
    }

    /// <summary>
    /// Returns the player only when the list holds exactly one; zero or several give null.
    /// </summary>
    private static Player? SingleOrDefaultSafe(this System.Collections.Generic.IEnumerable<Player> list)
    {
        var l = list.ToList();
        return l.Count == 1 ? l[0] : null;
    }

    private static void OnInspiration(long sender, string target, string from)
    {
        var p = Player.m_localPlayer;
        if (p == null || !target.Equals(p.GetPlayerName(), StringComparison.OrdinalIgnoreCase)) return;
        FefDm.SetInspiration(p, true);
        p.Message(MessageHud.MessageType.Center, FefLoc.L(from + " gives you their Inspiration!"));
    }

    // ---------- Commands ----------

    public static void Commands()
    {
        // Both commands run locally and print the result of the matching method.
        FefAdmin.Add("inspiration give", "Hand your Inspiration to a nearby player (20 m) who has none.", false).With(FefArg.Text, "player", true)
            .Local = a => FefAdmin.Out("fef: " + GiveInspiration(Player.m_localPlayer!, a[0]));
        FefAdmin.Add("assist", "The Help action on the ally you look at (same as the HelpAlly key).", false)
            .Local = _ => FefAdmin.Out("fef: " + TryHelp(Player.m_localPlayer!));
    }
}

/// <summary>Drives the Help key for the local player.</summary>
public class FefTeamworkDriver : MonoBehaviour
{
    private Player? _p;
    private void Awake() => _p = GetComponent<Player>();
    private void Update()
    {
        // Runs only on the local player's own driver.
        if (_p == null || _p != Player.m_localPlayer || FefTeamwork.HelpKey == null) return;
        var h = FefTeamwork.HelpKey.Value;
        if (h.MainKey == KeyCode.None || !FefKeys.Down(h.MainKey)) return;
        // The key is ignored while the inventory, map or menu is open.
        if (InventoryGui.IsVisible() || Minimap.IsOpen() || Menu.IsVisible()) return;
        var r = FefTeamwork.TryHelp(_p);
        if (!string.IsNullOrEmpty(r)) _p.Message(MessageHud.MessageType.TopLeft, FefLoc.L(r));
    }
}

/// <summary>Attach the helper driver to the local player on spawn, and keep the synced Inspiration flag readable on the ZNetView.</summary>
[HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
public static class FefTeamwork_Spawned_Patch
{
    private static void Postfix(Player __instance)
    {
        if (__instance != Player.m_localPlayer) return;
        if (__instance.GetComponent<FefTeamworkDriver>() == null) __instance.gameObject.AddComponent<FefTeamworkDriver>();
        // Re-sends the stored fef_inspiration value, empty if none is stored, through Mirror on
        // each local spawn.
        FairyRace.CD.Mirror(__instance, "fef_inspiration", FairyRace.CD.Get(__instance, "fef_inspiration", ""));
    }
}
