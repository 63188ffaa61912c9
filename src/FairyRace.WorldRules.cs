/*
 * Binds the house-rule options and hotkeys, starts many subsystems, and implements several world
 * rules: shove and grapple, troll regeneration, tool and skill bonuses through Harmony patches,
 * travel pace, foraging and tracking. Init binds config, calls every subsystem Init, and only then
 * creates the persistent runner whose Update ticks those subsystems. Some ticks run every frame
 * and others once a second. Static state links the pieces: the damage prefix fills the troll burn
 * table that the regen tick reads, and FefPace.Current set by hotkey or command is read by the
 * speed and skill patches.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using TMPro;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

namespace FairyRace;

public static class FefV135World
{
    /// <summary>
    /// These stay null until Init binds them, so readers such as the troll tick, the carry patch,
    /// the forage patch and the runner's Down helper check for null first.
    /// </summary>
    public static ConfigEntry<bool> StrengthCarry, StrictCantrips, Foraging, TrollRegen;
    public static ConfigEntry<KeyboardShortcut> ShoveKey, GrappleKey, PaceKey;

    /// <summary>
    /// Call once: each call builds another runner GameObject. The runner is created after every
    /// sub-Init, so its first Update sees bound config.
    /// </summary>
    public static void Init(ConfigFile cfg)
    {
        StrengthCarry = cfg.Bind("2 House Rules", "StrengthCarry", false, FairyRacePlugin.AdminOnly(
            "Carrying capacity from Strength: +15 carry weight for each point of STR above 10 (less below 10)."));
        StrictCantrips = cfg.Bind("2 House Rules", "StrictCantrips", false, FairyRacePlugin.AdminOnly(
            "The strict 2014 PHB rule: cantrips you know can't be swapped when you level up."));
        // The value is stored on FefSpellPrep and clamped to 0..20 by the acceptable range.
        FefSpellPrep.ExtraSpellsKnown = cfg.Bind("2 House Rules", "ExtraSpellsKnown", 0, FairyRacePlugin.AdminOnly(
            "Extra spells every caster can know or prepare on top of the 5e table (cantrips not included); a Wizard's spellbook holds this many more too. 0 = the 2014 PHB numbers.", new AcceptableValueRange<int>(0, 20)));
        Foraging = cfg.Bind("2 House Rules", "Foraging", true, FairyRacePlugin.AdminOnly(
            "Picking wild plants rolls Wisdom (Survival) against the biome's DC; success gives one extra."));
        TrollRegen = cfg.Bind("2 House Rules", "TrollRegeneration", true, FairyRacePlugin.AdminOnly(
            "Trolls regenerate 4 health a second unless fire or poison (acid) hit them in the last 6 seconds."));
        // All three hotkeys default to an empty shortcut, so they do nothing until the user binds
        // them.
        ShoveKey = FefHotkeys.Bind(cfg, "TurnShove", KeyboardShortcut.Empty,
            "Shove the creature you look at (Athletics vs its Strength): push it 5 ft, or knock it prone while crouching.");
        GrappleKey = FefHotkeys.Bind(cfg, "TurnGrapple", KeyboardShortcut.Empty,
            "Grapple the creature you look at (Athletics vs its Strength): its speed drops to 0.");
        PaceKey = FefHotkeys.Bind(cfg, "TravelPace", KeyboardShortcut.Empty,
            "Cycle travel pace: normal, fast (+15% speed, -5 Perception), slow (-25% speed, +5 Stealth).");
        FefXpBar.Ensure();
        FefStory.Init(cfg);
        FefRealmLife.Init(cfg);
        FefPreviously.Ensure();
        FefV135Extra.Init(cfg);
        FefWild.Init(cfg);
        FefV136Story.Init(cfg);
        FefFinale.Init(cfg);
        FefArc.Init(cfg);
        FefV136Companion.Init(cfg);
        FefAttune.Init(cfg);
        FefItemGrowth.Init(cfg);
        FefPetScaling.Init(cfg);
        FefDiceFx.Init(cfg);
        FefCoinShare.Init(cfg);
        FefV137.Init(cfg);
        FefAutoDm.Init(cfg);
        FefTale.Init(cfg);
        FefDmTalk.Init(cfg);
        FefDmPersona.Init(cfg);
        FefDmScenes.Init(cfg);
        FefDmWorld.Init(cfg);
        FefDmVoice.Init(cfg); FefDmRecap.Init(cfg);
        FefV170World.Init(cfg);
        FefV136Loot.Init(cfg);

        var go = new GameObject("FEF_V135World");
        // DontDestroyOnLoad keeps the runner alive across scene loads.
        UnityEngine.Object.DontDestroyOnLoad(go);
        go.AddComponent<FefV135Runner>();
    }

    public static readonly int CheerHash = StringExtensionMethods.GetStableHashCode("SE_FefCheer");

    public static void RegisterEffects()
    {
        var cheer = ScriptableObject.CreateInstance<SE_Stats>();
        cheer.name = "SE_FefCheer";
        cheer.m_name = FefLoc.L("Good Cheer");
        cheer.m_tooltip = "A drink, a song or a festival: health and stamina come back faster.";
        // Lasts 600 s, with health regen ×1.15 and stamina regen ×1.25; the goodberry icon is
        // used, with the fallback sprite if it isn't found.
        cheer.m_ttl = 600f;
        cheer.m_healthRegenMultiplier = 1.15f;
        cheer.m_staminaRegenMultiplier = 1.25f;
        cheer.m_icon = FairyEmbeddedIcons.GetSprite("icon_spell_goodberry")
            ?? FairyEmbeddedIcons.GetSprite("icon_spell_expretreat");
        ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(cheer, false));
    }

    public static void Cheer(Player p, string why)
    {
        // A null player is a no-op. Errors from the status effect manager are swallowed. The
        // centre message only shows when a reason is given.
        if (p == null) { return; }
        try { p.GetSEMan().AddStatusEffect(CheerHash, true, 0, 0f, -1); }
        catch { }
        if (!string.IsNullOrEmpty(why)) { p.Message(MessageHud.MessageType.Center, FefLoc.L("Good Cheer (" + why + ")")); }
    }

    public static void Commands()
    {
        // Any first argument that starts with "pr" in any case picks prone, so "PRONE" or "pr"
        // gives prone, while "p", "push" or no argument gives push.
        FefAdmin.With(FefAdmin.Add("turn shove", "Shove the creature you look at: Athletics vs its Strength save. fef turn shove [push|prone].", false),
                      FefArg.Text, "push|prone", false).Local = a => FefAdmin.Out(FefShove.Do(Player.m_localPlayer,
            a.Length != 0 && (a[0] ?? "").StartsWith("pr", System.StringComparison.OrdinalIgnoreCase) ? "prone" : "push", false));
        FefAdmin.Add("turn grapple", "Grapple the creature you look at: Athletics vs its Strength save; its speed drops to 0.", false)
            .Local = a => FefAdmin.Out(FefShove.Do(Player.m_localPlayer, "grapple", false));
        // With no argument Set receives "", which reports the current pace without changing it.
        FefAdmin.With(FefAdmin.Add("pace", "Travel pace: fef pace fast|normal|slow (fast: +15% speed, -5 Perception; slow: -25% speed, +5 Stealth).", false),
                      FefArg.Text, "fast|normal|slow", false).Local = a =>
            FefAdmin.Out(FefPace.Set(Player.m_localPlayer, a.Length != 0 ? a[0] : ""));
        // Arguments are joined with spaces so multi-word names such as "rock golem" reach the
        // matcher whole.
        FefAdmin.With(FefAdmin.Add("track", "Survival check to find the nearest creature whose name matches, within 200 m. fef track <creature>.", false),
                      FefArg.Text, "creature", true).Local = a => FefAdmin.Out(FefTrack.Do(Player.m_localPlayer, string.Join(" ", a)));
        FefAdmin.Add("date", "Today's date on the calendar, and the next festival.", false)
            .Local = a => FefAdmin.Out(FefCalendar.Text());
        FefAdmin.With(FefAdmin.Add("personality", "Your personality: fef personality traits|ideal|bond|flaw <text>, or with no text to show it.", false), FefArg.Text, "traits|ideal|bond|flaw", false, FefArg.Text, "text", false)
            .Local = a => FefAdmin.Out(FefPersonality.Command(Player.m_localPlayer, a));
        // Admin-only command. The Local handler forwards to the server through ServerLocal, and
        // the Server handler joins and trims the arguments before FefWeather.ServerSet.
        var wx = FefAdmin.With(FefAdmin.Add("weather", "DM: force the weather for everyone. fef weather <environment> (Clear, Rain, ThunderStorm, Misty, Snow, SnowStorm, DeepForest Mist, Twilight_Clear, Ashrain...) or auto.", true), FefArg.Text, "environment|auto", false);
        wx.Local = a => FefAdmin.ServerLocal(wx, a);
        wx.Server = a => FefWeather.ServerSet(string.Join(" ", a).Trim());
        FefStory.Commands();
        FefV135Extra.Commands();
        FefWild.Commands();
        FefRep.Commands();
        FefV136Story.Commands();
        FefWorld2.Commands();
        FefFinale.Commands();
        FefArc.Commands();
        FefV136Companion.Commands();
        FefV136Mystery.Commands();
        FefAttune.Commands();
        FefDeepNorth.Commands();
        FefItemGrowth.Commands();
        FefV136Loot.Commands();
        FefPlannerLink.Commands();
        FefServerCheck.Commands();
        FefV137.Commands();
        FefAutoDm.Commands();
        FefTale.Commands();
        FefDmTalk.Commands();
        FefDmPersona.Commands();
        FefDmScenes.Commands();
        FefDmWorld.Commands();
        FefDmVoice.Commands();
        FefDmRecap.Commands();
        FefPlayByPost.Commands();
        FefV170World.Commands();
    }
}

/// <summary>
/// Three separate try blocks, so an exception in one group is logged and the others still run in
/// the same frame.
/// </summary>
public class FefV135Runner : MonoBehaviour
{
    /// <summary>
    /// Game time before which the once-a-second work is skipped.
    /// </summary>
    float m_next;
    void Update()
    {
        try
        {
            // These run before the local-player check, so they tick even when no character is
            // loaded.
            FefStory.Tick();
            FefCombatRunner.Ensure();
            FefServerCheck.ServerTick();
        }
        catch (Exception e) { Jotunn.Logger.LogWarning("fef story: " + e.Message); }
        try { FefV170World.Always(); }
        catch (Exception e) { Jotunn.Logger.LogWarning("fef 1.7.0: " + e.Message); }
        Player p = Player.m_localPlayer;
        if (p == null) { return; }
        try
        {
            // Hotkeys are ignored while FefKeys.Typing is true, so typed letters don't fire
            // actions.
            if (!FefKeys.Typing)
            {
                // Crouching turns the shove hotkey into a prone attempt; standing gives a push.
                if (Down(FefV135World.ShoveKey))
                    p.Message(MessageHud.MessageType.Center, FefLoc.L(FefShove.Do(p, p.IsCrouching() ? "prone" : "push", true)));
                if (Down(FefV135World.GrappleKey))
                    p.Message(MessageHud.MessageType.Center, FefLoc.L(FefShove.Do(p, "grapple", true)));
                if (Down(FefV135World.PaceKey))
                {
                    // Cycles Normal → fast → slow → normal.
                    string next = FefPace.Current == FefPace.Pace.Normal ? "fast" : (FefPace.Current == FefPace.Pace.Fast ? "slow" : "normal");
                    p.Message(MessageHud.MessageType.Center, FefLoc.L(FefPace.Set(p, next)));
                }
            }
            FefRealmLogin.Tick(p);
            FefV135Extra.Tick(p);
            FefWild.Tick(p);
            FefV136Story.Tick(p);
            FefLife2.Tick(p);
            FefV136Companion.Tick(p);
            FefMounted.Tick(p);
            FefV136Loot.Tick(p);
            FefV137.Tick(p);
            FefV170World.Tick(p);
            // Everything above runs every frame. Below this gate, work runs at most once a second,
            // so the troll tick's 4 health per call equals 4 per second.
            if (Time.time < m_next) { return; }
            m_next = Time.time + 1f;
            FefTrollRegen.Tick();
            FefCalendar.Tick(p);
            FefCartographer.Tick(p);
        }
        catch (Exception e) { Jotunn.Logger.LogWarning("fef 1.3.5: " + e.Message); }
    }
    /// <summary>
    /// A null entry counts as not pressed.
    /// </summary>
    static bool Down(ConfigEntry<KeyboardShortcut> k) { return k != null && FefKeys.Pressed(k.Value); }
}

// Priority: what the player is looking at within 2.8 m, then the nearest
// hostile creature that's within reach and roughly in front.
public static class FefShove
{
    /// <summary>
    /// Out of combat, the game time when the next shove or grapple is allowed; set 4 s after each
    /// attempt.
    /// </summary>
    static float s_ready;

    /// <summary>
    /// Distances are measured to the creature's edge (centre distance minus radius): a creature 3.5
    /// m away with radius 1 is 2.5 m off and within 2.8. The hovered creature is accepted without
    /// the friendliness or facing tests. The fallback scan skips friendly creatures and any with a
    /// dot product below 0.3 against the player's forward, about 72.5° off-axis, then keeps the
    /// closest.
    /// </summary>
    public static Character Target(Player p, float reach = 2.8f)
    {
        Character hit = null;
        try { hit = p.GetHoverCreature(); }
        catch { }
        if (hit != null && !(hit is Player) && !hit.IsDead()
            && Vector3.Distance(hit.transform.position, p.transform.position) - hit.GetRadius() <= reach) { return hit; }
        Character best = null;
        float bestDist = float.MaxValue;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c is Player || c.IsDead()) { continue; }
            if (FefCombat.IsFriendly(c)) { continue; }
            Vector3 to = c.transform.position - p.transform.position;
            float dist = to.magnitude - c.GetRadius();
            if (dist > reach) { continue; }
            if (Vector3.Dot(to.normalized, p.transform.forward) < 0.3f) { continue; }
            if (dist < bestDist)
            {
                bestDist = dist;
                best = c;
            }
        }
        return best;
    }

    // Bosses and anything over 1000 health shrug off a shove.
    public static bool TooBig(Character c) { return c.IsBoss() || c.GetMaxHealth() > 1000f; }

    /// <summary>
    /// Checks run in order: no player, downed lock, no target, too big, then turn and action budget
    /// in combat or the breather cooldown outside it. Every refusal returns before any cost is
    /// paid.
    /// </summary>
    public static string Do(Player p, string what, bool key)
    {
        if (p == null) { return "fef: no character loaded."; }
        if (FefDownedLock.CantActCore(p)) { return "You can't do that right now."; }
        Character t = Target(p);
        if (t == null) { return "There's no creature within reach in front of you."; }
        // Same test as TooBig, so bosses and creatures over 1000 max health are refused.
        if ((t.IsBoss() || t.GetMaxHealth() > 1000f)) { return Nm(t) + " is far too big to " + (what == "grapple" ? "grapple." : "shove."); }
        bool inFight = FefCombat.IAmCombatant;
        FefBudget bud = FefTurnBudget.Local;
        if (inFight)
        {
            if (!FefCombat.MyTurn) { return "Wait for your turn."; }
            if (bud == null || bud.Actions <= 0) { return "No action left."; }
        }
        else if (Time.time < s_ready) { return "You're still catching your breath."; }
        // DC is 10 plus the shover's Athletics bonus, so +5 gives DC 15. The target makes a STR
        // save against it. held is true when the target succeeds.
        int dc = 10 + FefSkills.Bonus(p, Skill.Athletics);
        string label = (what == "grapple" ? "Grapple" : "Shove") + " (" + p.GetPlayerName() + "'s Athletics, DC " + dc + ")";
        bool held = FefSaves.Creature(t, Abil.STR, dc, false, label, out string detail,
            what == "grapple" ? Cond.Grappled : (Cond?)Cond.Prone);
        // The action or cooldown is spent whether or not the target resists.
        if (inFight) { bud.Actions--; FefCombat.OnLocalSpent(what == "grapple" ? "Grapple" : "Shove"); }
        else { s_ready = Time.time + 4f; }
        // Animation errors are ignored so the result still returns.
        try { p.m_zanim?.SetTrigger("unarmed_attack0"); }
        catch { }
        string res;
        if (held) { res = Nm(t) + " holds its ground (" + detail + ")."; }
        else if (what == "grapple")
        {
            // A grapple lasts 12 s and carries the DC and STR, which are passed on to
            // FefCond.Apply. Prone lasts 6 s with no DC and adds a stagger away from the player.
            FefCond.Apply(t, Cond.Grappled, 12f, dc, Abil.STR);
            res = "You grapple " + Nm(t) + ": its speed is 0 (" + detail + ").";
        }
        else if (what == "prone")
        {
            FefCond.Apply(t, Cond.Prone, 6f, 0, default);
            t.Stagger((t.transform.position - p.transform.position).normalized);
            res = "You shove " + Nm(t) + " to the ground (" + detail + ").";
        }
        else
        {
            // Y is zeroed before normalising so the push is level, then 2.5 upward is added on top
            // of 9 horizontal. Creatures without a Rigidbody get the message but no movement.
            Vector3 away = t.transform.position - p.transform.position;
            away.y = 0f;
            away.Normalize();
            Rigidbody rb2 = t.GetComponent<Rigidbody>();
            if (rb2 != null) { FefForcedMove.Push(rb2, away * 9f + Vector3.up * 2.5f); }
            res = "You shove " + Nm(t) + " back 5 ft (" + detail + ").";
        }
        // Keeps the latest outcome text for other readers and writes it to the dice log. A failure
        // in the shared combat log is swallowed.
        LastResult = res;
        FefDiceLog.Add(res);
        try { FefCombatLog.Shared("action", p.GetPlayerName(), Nm(t), 0f, p.GetPlayerName() + ": " + res); }
        catch { }
        return res;
    }

    /// <summary>
    /// Falls back to the raw m_name when no Localization instance exists yet.
    /// </summary>
    static string Nm(Character c) { return Localization.instance == null ? c.m_name : Localization.instance.Localize(c.m_name); }
    public static string LastResult = "";
}

public static class FefTrollRegen
{
    /// <summary>
    /// Matches by prefab name only, "Troll" or "TrollFrost", so other creature names don't qualify.
    /// </summary>
    public static bool IsTroll(Character c)
    { // regenerate 4 health a second unless fire or poison (acid) damage hit them in the last 6 seconds
        if (c == null || c is Player) { return false; }
        string n = Utils.GetPrefabName(c.gameObject);
        return n == "Troll" || n == "TrollFrost";
    }

    /// <summary>
    /// Records when a troll last took fire or poison. Stopped is true for 6 s after that.
    /// </summary>
    public static void Hit(Character c) { if (IsTroll(c)) { s_burnt[c] = Time.time; } }
    public static bool Stopped(Character c) { return s_burnt.TryGetValue(c, out float t) && Time.time - t < 6f; }

    /// <summary>
    /// Called once a second by the runner. A null config entry is treated as enabled. Only the
    /// owner of the troll's network view heals it, so one machine applies the regen.
    /// </summary>
    public static void Tick()
    {
        if (FefV135World.TrollRegen != null && !FefV135World.TrollRegen.Value) { return; }
        foreach (Character c in Character.GetAllCharacters())
        {
            if (!IsTroll(c) || c.IsDead() || (c.m_nview == null) || !c.m_nview.IsValid() || !c.m_nview.IsOwner()) { continue; }
            if (Stopped(c)) { continue; }
            if (c.GetHealth() >= c.GetMaxHealth()) { continue; }
            // In a turn-based fight: 24 health once per round.
            if (FefRoundHeal.InTbFight(c))
            {
                if (FefRoundHeal.OncePerRound(c, "troll"))
                { c.Heal(24f, false); }
            }
            else
            { c.Heal(4f, false); }
        }
        // Once the table passes 64 entries, keys that compare equal to null (destroyed Unity
        // objects) are removed. The ToList copy avoids changing the dictionary while enumerating
        // it. Entries for live trolls stay.
        if (s_burnt.Count > 64)
        {
            foreach (Character k in s_burnt.Keys.Where(k => k == null).ToList()) { s_burnt.Remove(k); }
        }
    }
    static readonly Dictionary<Character, float> s_burnt = new Dictionary<Character, float>();
}

[HarmonyPatch(typeof(Character), "ApplyDamage")]
public static class FefTrollRegen_Patch
{
    /// <summary>
    /// Runs before ApplyDamage. Any positive fire or poison marks the instance; Hit ignores
    /// anything that isn't a troll.
    /// </summary>
    static void Prefix(Character __instance, HitData hit)
    {
        if (hit == null) { return; }
        if (hit.m_damage.m_fire > 0f || hit.m_damage.m_poison > 0f) { FefTrollRegen.Hit(__instance); }
    }
}

[HarmonyPatch(typeof(Tameable), "OnConsumedItem")]
public static class FefTaming_Patch
{
    /// <summary>
    /// Runs after a tameable eats. It only acts on the owner of the creature's network view, and
    /// only when the closest player within 15 m is the local one.
    /// </summary>
    static void Postfix(Tameable __instance)
    {
        try
        {
            if (__instance == null || __instance.IsTamed() || __instance.m_nview == null
                || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner()) { return; }
            Player p = Player.GetClosestPlayer(__instance.transform.position, 15f);
            if (p == null || p != Player.m_localPlayer) { return; }
            // Rangers and Druids get advantage on the DC 12 Animal Handling check.
            int adv = PlayerClass.Get(p) == "Ranger" || PlayerClass.Get(p) == "Druid" ? 1 : 0;
            if (!FefSkills.Check(p, Skill.AnimalHandling, 12,
                "Calming " + Localization.instance.Localize(__instance.GetHoverName()), out string detail, adv, false)) { return; }
            var z = __instance.m_nview.GetZDO();
            // With no stored value the full taming time is used. Success removes 10% of the full
            // taming time, floored at 1 s: tamingTime 1800 with 900 left gives 720.
            float timeLeft = z.GetFloat(ZDOVars.s_tameTimeLeft, __instance.m_tamingTime);
            z.Set(ZDOVars.s_tameTimeLeft, Mathf.Max(1f, timeLeft - __instance.m_tamingTime * 0.1f));
        }
        catch (Exception e) { Jotunn.Logger.LogWarning("fef taming: " + e.Message); }
    }
}

[HarmonyPatch(typeof(Player), "GetMaxCarryWeight")]
public static class FefCarry_Patch
{
    static void Postfix(Player __instance, ref float __result)
    {
        if (FefV135World.StrengthCarry == null || !FefV135World.StrengthCarry.Value) { return; }
        // STR 16 adds 90 and STR 8 subtracts 30. On an exception the game's value stays unchanged.
        try { __result += 15f * (FifthEd.Score(__instance, Abil.STR) - 10); }
        catch { }
    }
}

public static class FefBrewer
{
    public static bool Has(Player p) { return FefTools.Has(p, "brewer's supplies"); }
}

// Record the brewer at pour time (the fermenter's owner may not be the pourer).
[HarmonyPatch(typeof(Fermenter), "RPC_AddItem")]
public static class FefBrewer_Add_Patch
{
    /// <summary>
    /// sender is matched against each player's ZDO owner. Only the fermenter's owner writes the
    /// flag, and each pour overwrites it, so the latest pourer decides. Errors, including an
    /// unmatched sender, are swallowed.
    /// </summary>
    static void Postfix(Fermenter __instance, long sender)
    {
        try
        {
            var z = __instance.m_nview != null && __instance.m_nview.IsValid() ? __instance.m_nview.GetZDO() : null;
            if (z == null || !__instance.m_nview.IsOwner()) { return; }
            Player p = Player.GetAllPlayers().FirstOrDefault(pl =>
                pl != null && pl.m_nview != null && pl.m_nview.IsValid()
                && pl.m_nview.GetZDO().GetOwner() == sender);
            bool brewer = FefBrewer.Has(p);
            z.Set("fef_brewer", brewer);
            if (brewer && p == Player.m_localPlayer)
            {
                p.Message(MessageHud.MessageType.Center, FefLoc.L("Brewer's supplies: this batch will be ready a third sooner."));
            }
        }
        catch { }
    }
}

[HarmonyPatch(typeof(Fermenter), "GetFermentationTime")]
public static class FefBrewer_Time_Patch
{
    static void Postfix(Fermenter __instance, ref double __result)
    {
        // Non-positive values pass through unchanged. Flagged fermenters have the returned value
        // scaled by 1.33.
        if (__result <= 0d) { return; }
        try
        {
            if (__instance.m_nview != null && __instance.m_nview.IsValid()
                && __instance.m_nview.GetZDO().GetBool("fef_brewer", false))
            {
                __result *= 1.33d;
            }
        }
        catch { }
    }
}

public static class FefCartographer
{
    /// <summary>
    /// s_for remembers which Minimap instance s_base was read from. A new instance re-reads the
    /// base, so the 1.3× is never applied on top of itself.
    /// </summary>
    static Minimap s_for;
    public static bool Has(Player p) { return FefTools.Has(p, "cartographer's tools"); }

    public static void Tick(Player p)
    {
        Minimap m = Minimap.instance;
        if (m == null) { return; }
        if (m != s_for) { s_for = m; s_base = m.m_exploreRadius; }
        // With the tools a base radius of 100 becomes 130. The radius is only written when it
        // differs by more than 0.01.
        float want = Has(p) ? s_base * 1.3f : s_base;
        if (Mathf.Abs(m.m_exploreRadius - want) > 0.01f) { m.m_exploreRadius = want; }
    }
    static float s_base = -1f;
}

[HarmonyPatch(typeof(Ship), "GetSailForce")]
public static class FefNavigator_Patch
{
    static void Postfix(Ship __instance, ref Vector3 __result)
    {
        try
        {
            Player p = Player.m_localPlayer;
            // Only the ship the local player is steering gets the 12% sail force boost, and only
            // while they carry navigator's tools.
            if (p == null || __instance.m_shipControlls == null
                || __instance.m_shipControlls.GetUser() != p.GetPlayerID()) { return; }
            if (FefTools.Has(p, "navigator's tools")) { __result *= 1.12f; }
        }
        catch { }
    }
}

// Travel pace. Normal is 1.0; fast is +15% speed and -5 Perception;
// slow is -25% and +5 Stealth.
public static class FefPace
{
    public enum Pace { Normal, Fast, Slow }
    /// <summary>
    /// Static, shared by the hotkey, the command and the speed and skill patches.
    /// </summary>
    public static Pace Current = Pace.Normal;

    /// <summary>
    /// Because combatants are excluded, pace is suspended in combat without resetting Current.
    /// </summary>
    public static bool Applies(Player p)
    { // travel pace is for the local player outside combat
        return p != null && p == Player.m_localPlayer && !FefCombat.IAmCombatant;
    }

    /// <summary>
    /// The first letter decides: "f…" is fast, "s…" is slow (so "sprint" gives slow), anything else
    /// is normal. An empty or null argument only reports the current pace.
    /// </summary>
    public static string Set(Player p, string what)
    {
        what = (what ?? "").Trim().ToLowerInvariant();
        if (what == "") { return "Travel pace: " + Current.ToString().ToLowerInvariant() + ". (fef pace fast|normal|slow)"; }
        if (what.StartsWith("f")) { Current = Pace.Fast; }
        else if (what.StartsWith("s")) { Current = Pace.Slow; }
        else { Current = Pace.Normal; }
        return Current == Pace.Fast ? "Fast pace: +15% speed, -5 to Perception."
             : Current == Pace.Slow ? "Slow pace: -25% speed, +5 to Stealth." : "Normal pace.";
    }

    public static float SpeedMul(Player p)
    {
        if (!Applies(p)) { return 1f; }
        return Current == Pace.Fast ? 1.15f : (Current == Pace.Slow ? 0.75f : 1f);
    }

    public static int SkillMod(Player p, Skill s)
    {
        if (!Applies(p)) { return 0; }
        if (Current == Pace.Fast && s == Skill.Perception) { return -5; }
        if (Current == Pace.Slow && s == Skill.Stealth) { return 5; }
        return 0;
    }
}

[HarmonyPatch(typeof(Player), "GetJogSpeedFactor")]
public static class FefPace_Jog_Patch
{
    /// <summary>
    /// Jog and run are both scaled, so a run factor of 1.0 becomes 1.15 at fast pace and 0.75 at
    /// slow pace.
    /// </summary>
    static void Postfix(Player __instance, ref float __result) { __result *= FefPace.SpeedMul(__instance); }
}

[HarmonyPatch(typeof(Player), "GetRunSpeedFactor")]
public static class FefPace_Run_Patch
{
    static void Postfix(Player __instance, ref float __result) { __result *= FefPace.SpeedMul(__instance); }
}

[HarmonyPatch(typeof(Pickable), "Interact")]
public static class FefForage_Patch
{
    static float s_last;
    /// <summary>
    /// __state records whether the pickable was unpicked before Interact, so the postfix only rolls
    /// on a real pick.
    /// </summary>
    static void Prefix(Pickable __instance, out bool __state) { __state = !__instance.m_picked; }
    static void Postfix(Pickable __instance, Humanoid character, bool repeat, bool __result, bool __state)
    {
        try
        {
            // Skips failed interactions, already-picked plants, repeat interactions and a disabled
            // option.
            if (!__result || !__state || repeat || FefV135World.Foraging == null || !FefV135World.Foraging.Value) { return; }
            if (!(character is Player p) || p != Player.m_localPlayer || __instance.m_itemPrefab == null) { return; }
            if (__instance.m_respawnTimeMinutes <= 0f) { return; }           // pickables that never respawn
            // s_last is shared by every pickable, so picking several plants inside 1.5 s gives
            // only one roll.
            if (Time.time - FefForage_Patch.s_last < 1.5f) { return; }       // one roll per 1.5 s
            FefForage_Patch.s_last = Time.time;
            int dc = FefSkills.BiomeDc(__instance.transform.position);
            // Advantage needs both cartographer's tools and the Outlander background.
            int adv = FefCartographer.Has(p) && FairyBackgrounds.Get(p) == "Outlander" ? 1 : 0;
            if (!FefSkills.Check(p, Skill.Survival, dc, "Foraging", out string detail, adv, true))
            { return; }
            // One extra copy of the plant's item prefab goes into the inventory on a successful
            // Survival check.
            p.GetInventory().AddItem(__instance.m_itemPrefab, 1);
            p.Message(MessageHud.MessageType.Center, FefLoc.L("Foraging: you find one more " + Localization.instance.Localize(__instance.GetHoverName())));
        }
        catch { }
    }
}

// fef track [creature]: Survival to find the nearest creature whose name
// contains the query, within 200 m.
public static class FefTrack
{
    public static string Do(Player p, string what)
    {
        if (p == null) { return "fef: no character loaded."; }
        what = (what ?? "").Trim();
        // The query must be at least 2 characters after trimming.
        if (what.Length < 2) { return "Track what? fef track <creature> (e.g. boar, troll, greydwarf)."; }
        Character best = null;
        float bestD = 200f;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c is Player || c.IsDead()) { continue; }
            string nm = Localization.instance != null ? Localization.instance.Localize(c.m_name) : c.m_name;
            if (nm == null) { nm = ""; }
            // Case-insensitive substring match against the localised name or the prefab name.
            // bestD starts at 200, so only creatures strictly closer than 200 m count.
            bool match = nm.IndexOf(what, StringComparison.OrdinalIgnoreCase) >= 0
                || Utils.GetPrefabName(c.gameObject).IndexOf(what, StringComparison.OrdinalIgnoreCase) >= 0;
            if (!match) { continue; }
            float d = Vector3.Distance(c.transform.position, p.transform.position);
            if (d < bestD) { bestD = d; best = c; }
        }
        // The check is rolled before testing for a match, so a failed roll reports a lost trail
        // even when nothing matched.
        int adv = (PlayerClass.Get(p) == "Ranger" || FairyBackgrounds.Get(p) == "Outlander") ? 1 : 0;
        int dc = FefSkills.BiomeDc(p.transform.position);
        if (!FefSkills.Check(p, Skill.Survival, dc, "Tracking " + what, out string detail, adv, true))
        { return "You lose the trail (" + detail + ")."; }
        if (best == null) { return "No fresh tracks of any " + what + " nearby (" + detail + ")."; }
        Vector3 to = best.transform.position - p.transform.position;
        // Atan2(x, z) puts +z at 0° and +x at 90°. An offset of (10, 0, 10) gives 45°, index 1,
        // "north-east". 350° rounds to 8, which wraps to 0, "north".
        float ang = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
        if (ang < 0f) { ang += 360f; }
        string compass = new[] { "north", "north-east", "east", "south-east", "south", "south-west", "west", "north-west" }[Mathf.RoundToInt(ang / 45f) % 8];
        string msg = "Tracks of " + (Localization.instance != null ? Localization.instance.Localize(best.m_name) : best.m_name)
            + " lead " + compass + ", about " + Mathf.RoundToInt(bestD) + " m (" + detail + ").";
        p.Message(MessageHud.MessageType.TopLeft, FefLoc.L(msg));
        return msg;
    }
}
