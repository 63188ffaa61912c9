using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace FairyRace;

/// <summary>One chapter of a readable campaign definition.</summary>
public class CampaignChapterDef
{
    public int Level;
    public bool Boss;
    public string Title = "";
    public string Seed = "";
    public string Kind = "";
    public string Locks = "";
    public string Goal = "";
    public string Intro = "";
    public string Monsters = "";
    public string Difficulty = "";
    public string If = "";
    public List<string> Quests = new();
}

/// <summary>
/// A full campaign, readable: a name, its villain, an intro, the hub it starts at and the
/// chapters to play through.
/// </summary>
public class CampaignDef
{
    public string Name = "";
    public string Villain = "";
    public string Intro = "";
    public string Hub = "";
    public string HubLocks = "";
    public int Level = 3;
    public List<CampaignChapterDef> Chapters = new();
}

/// <summary>Copy the local player's journal milestones into the campaign log.</summary>
[HarmonyPatch(typeof(FairyJournal), nameof(FairyJournal.Log))]
public static class FefCampaign_Journal_Patch
{
    private static void Postfix(Player p, string text)
    {
        if (p == null || p != Player.m_localPlayer || string.IsNullOrEmpty(text))
            return;
        try
        {
            string who = p.GetPlayerName();
            // The prefix lengths are fixed: "Reached level " is 14 characters, "Defeated " is 9,
            // "Earned the title \"" is 18 and "Completed a bounty: " is 20. Changing any journal
            // wording in FairyJournal means changing these offsets too.
            if (text.StartsWith("Reached level "))     FefCampaign.Log("LEVEL", who, text.Substring(14));
            else if (text.StartsWith("Defeated "))     FefCampaign.Log("BOSS", text.Substring(9), who);
            else if (text.StartsWith("Earned the title \""))
                FefCampaign.Log("TITLE", who, text.Substring(18).TrimEnd('"'));
            else if (text.StartsWith("Completed a bounty: "))
                FefCampaign.Log("BOUNTY", who, text.Substring(20));
        }
        catch { }
    }
}

/// <summary>Who killed the poor creature - or what - goes in the log too.</summary>
[HarmonyPatch(typeof(Player), "OnDeath")]
public static class FefCampaign_Death_Patch
{
    /// <summary>
    /// This is a prefix so that m_lastHit is read before the death is handled.
    /// </summary>
    private static void Prefix(Player __instance)
    {
        if (__instance != Player.m_localPlayer)
            return;
        try
        {
            string how = "";
            HitData h = Traverse.Create(__instance).Field("m_lastHit").GetValue<HitData>();
            Character atk = h?.GetAttacker();
            if (atk != null) how = atk.GetHoverName();
            else if (h != null) how = h.m_hitType.ToString().ToLowerInvariant();
            FefCampaign.Log("DEATH", __instance.GetPlayerName(),
                Localization.instance != null ? Localization.instance.Localize(how) : how);
        }
        catch { }
    }
}

/// <summary>When the local player spawns, ask for the campaign's quests.</summary>
[HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
public static class FefCampaign_Spawned_Patch
{
    private static void Postfix(Player __instance)
    {
        if (__instance == Player.m_localPlayer)
            FefCampaign.Request("quests", "");
    }
}

/// <summary>
/// Campaign characters: a character made while a campaign is running IS a character of that
/// campaign - at its level, with a starting kit - and while the campaign lasts it may not leave
/// the realms the campaign is played in.  When the campaign is over (its last chapter won, or
/// the running campaign shut down) the character retires - "character retire", its tale goes
/// into the campaign log - and a new one is made to play on.
/// The rule lives in the character's custom data: the campaign's seed, its name, and a mark for
/// a retired character.
/// </summary>
public static class FefCampaignChar
{
    public const string Key = "fef_campaign_only";
    public const string NameKey = "fef_cc_name";
    public const string RetiredKey = "fef_cc_retired";

    /// <summary>How many times the tether has returned a campaign character to its realm.</summary>
    public static int SentHome;
    public static string LastAction = "";

    /// <summary>Forget the cached campaign levels so they are read afresh.</summary>
    public static void Refresh() { s_level.Clear(); }

    public static bool Is(Player p) { return p != null && p.m_customData != null && p.m_customData.ContainsKey(Key); }
    public static string Seed(Player p)
    {
        return p != null && p.m_customData.TryGetValue(Key, out string v) ? v : null;
    }

    /// <summary>A retired campaign character may not play on.</summary>
    public static bool Retired(Player p) { return p != null && p.m_customData.ContainsKey(RetiredKey); }

    /// <summary>The campaign a character belongs to - only when it is the RUNNING campaign (same seed).</summary>
    public static RCampaign Mine(Player p)
    {
        // A character belongs to the running campaign only while the seeds match. A rebuilt or
        // different campaign leaves old characters without one.
        RCampaign camp = FefRealmPlus.Campaign;
        return camp != null && Is(p) && camp.Seed == Seed(p) ? camp : null;
    }

    /// <summary>
    /// A character is held when it has retired, when its campaign is no longer the running one, or
    /// when the last chapter is already won. Characters outside any campaign are never held.
    /// </summary>
    public static bool Held(Player p)
    {
        if (!Is(p))
            return false;
        if (Retired(p))
            return true;
        RCampaign camp = Mine(p);
        return camp == null || camp.Current >= camp.Chapters.Count;
    }

    /// <summary>The level a campaign's places are played at - its current chapter's realm, else its last one.</summary>
    public static int CampaignLevel(RCampaign c)
    {
        if (c == null) return 1;
        // Current is clamped at 0 so that a negative chapter index still reads the first chapter.
        // Past the end, the last chapter's realm is used, and with no chapters the hub is used.
        string key = c.Current < c.Chapters.Count ? c.Chapters[Mathf.Max(0, c.Current)].Realm
            : c.Chapters.Count > 0 ? c.Chapters[c.Chapters.Count - 1].Realm : c.Hub;
        // If the chapter's realm has no record, the hub's level is used. With neither, the level
        // is 1, always clamped to 1..MaxLevel.
        RealmRecord r = FefRealm.Records.FirstOrDefault(x => x.Key == key)
            ?? FefRealm.Records.FirstOrDefault(x => x.Key == c.Hub);
        return Mathf.Clamp(r != null ? r.Level : 1, 1, PlayerLevel.MaxLevel);
    }

    /// <summary>
    /// A campaign character's level - taken from the running campaign when it is the character's
    /// own, else from the last level stored on the character; cached for a second.
    /// </summary>
    static readonly Dictionary<Player, (float at, int level)> s_level = new();
    /// <summary>
    /// Returns -1 for a character outside any campaign, so callers can tell it apart from level 1.
    /// </summary>
    public static int LevelOf(Player p)
    {
        if (p == null || p.m_customData == null || !p.m_customData.TryGetValue(Key, out string seed))
            return -1;
        if (s_level.TryGetValue(p, out (float at, int level) c) && Time.time < c.at)
            return c.level;
        int lv;
        RCampaign camp = FefRealmPlus.Campaign;
        if (camp != null && camp.Seed == seed)
        {
            lv = CampaignLevel(camp);
            string s = lv.ToString(CultureInfo.InvariantCulture);
            // The level is stored on the character so it survives the campaign ending or changing.
            // It is written only when it changes.
            if (!p.m_customData.TryGetValue("fef_cc_level", out string cache) || cache != s)
                p.m_customData["fef_cc_level"] = s;
        }
        else
        {
            // A missing or unparsable stored level falls back to 1.
            lv = p.m_customData.TryGetValue("fef_cc_level", out string cache) && int.TryParse(cache, out int v) ? v : 1;
        }
        // The cache lasts one second. Refresh clears it so a chapter change shows at once.
        s_level[p] = (Time.time + 1f, lv);
        return lv;
    }

    /// <summary>The realm keys a campaign's players spend their time in - its hub and every chapter's realm.</summary>
    public static HashSet<string> Places(RCampaign c)
    {
        HashSet<string> s = new();
        if (c == null)
            return s;
        // Empty keys are skipped, so an empty realm can never match a place.
        if (!string.IsNullOrEmpty(c.Hub))
            s.Add(c.Hub);
        foreach (RChapter ch in c.Chapters)
            if (!string.IsNullOrEmpty(ch.Realm))
                s.Add(ch.Realm);
        return s;
    }

    /// <summary>
    /// fef character campaign - makes YOUR new character a campaign character: level and kit of
    /// the running campaign's current place, home in its hub.  "force" lets a character that has
    /// already won boss credits join.
    /// </summary>
    public static string Make(Player p, bool force = false)
    {
        RCampaign camp = FefRealmPlus.Campaign;
        if (p == null)
            return "No character.";
        // A campaign whose last chapter is won counts as not running, so no one can join a
        // finished tale.
        if (camp == null || camp.Current >= camp.Chapters.Count)
            return "No campaign is running on this server - the DM starts one with fef campaign build.";
        if (Is(p))
            return p.GetPlayerName() + " already belongs to a campaign.";
        if (!force && PlayerLevel.BossLevel(p) > 1)
            return "Only a new character can become a campaign character (this one has already won boss credits).";
        // The seed must be stored before SendHome, because SendHome finds the hub through Mine,
        // which needs this key.
        p.m_customData[Key] = camp.Seed;
        p.m_customData[NameKey] = camp.Name;
        int lv = CampaignLevel(camp);
        // starting kit: Fighter by default, or the class they're already on
        int g = Mathf.Clamp((lv - 1) / 2, 0, 6);
        int gave = 0;
        foreach ((string pre, int amt) in FefHire.Kit(PlayerClass.Get(p) ?? "Fighter", g))
        {
            GameObject pref = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(pre) : null;
            // Only items whose prefab exists and that fit in the inventory are counted. An amount
            // below 1 is raised to 1.
            if (pref != null && p.GetInventory().AddItem(pref, Mathf.Max(1, amt)))
                gave++;
        }
        FefCampaign.Log("CAMPAIGN", p.GetPlayerName() + " joins " + camp.Name + " (a campaign character, level " + lv + ").");
        LastAction = "made, level " + lv + ", " + gave + " kit items";
        SendHome(p, "Welcome to " + camp.Name + ".");
        return p.GetPlayerName() + " is now a character of " + camp.Name + ": level " + lv + ", " + gave +
            " pieces of starting gear. Its home is " + FefRealmPlus.RealmName(camp.Hub) + ".";
    }

    /// <summary>
    /// fef character retire - stops a campaign character playing on in a campaign that is over:
    /// its tale goes into the campaign log once, it may make a new character.  Only after the
    /// campaign's last chapter has been won, or the running campaign has been shut down.
    /// </summary>
    public static string Retire(Player p)
    {
        if (!Is(p))
            return "Only a campaign character can retire.";
        if (Retired(p))
            return p.GetPlayerName() + " has already retired.";
        // Mine is null when the campaign was shut down or replaced. That counts as over, so
        // retiring is allowed.
        RCampaign camp = Mine(p);
        if (camp != null && camp.Current < camp.Chapters.Count)
            return "The campaign is still being played - retire when it is over.";
        string name = p.m_customData.TryGetValue(NameKey, out string v) ? v : "a campaign";
        // The retired mark is set before logging, so a second retire is refused and the tale is
        // logged once.
        p.m_customData[RetiredKey] = "1";
        FairyJournal.Log(p, "Retired: the tale of " + p.GetPlayerName() + " in " + name + " is told.");
        FefCampaign.Log("CAMPAIGN", p.GetPlayerName() + " of " + name + " retires (level " + PlayerLevel.Level(p) + "). Their tale is told.");
        LastAction = "retired";
        return p.GetPlayerName() + " retires. Their tale is written into the campaign log. Make a new character to play on.";
    }

    /// <summary>Return a campaign character to its campaign's hub.</summary>
    public static string SendHome(Player p, string why)
    {
        RCampaign camp = Mine(p);
        // Without a hub nothing happens and SentHome is not counted.
        if (camp == null || string.IsNullOrEmpty(camp.Hub))
            return "no hub";
        SentHome++;
        p.Message(MessageHud.MessageType.Center, FefLoc.L(why + " (A campaign character stays in " + camp.Name + ".)"));
        return FefRealm.GoTo(p, camp.Hub);
    }

    /// <summary>
    /// The tether: once a second, the local player's campaign character is checked.  One whose
    /// campaign is over is reminded every half minute to retire; one that has left the
    /// campaign's places is sent back to its hub and told why.
    /// </summary>
    static float s_next, s_nextNag;

    public static void Tick(Player p)
    {
        if (p == null || p != Player.m_localPlayer || !Is(p) || Time.time < s_next)
            return;
        // The check runs at most once a second, however often Update is called.
        s_next = Time.time + 1f;
        // Held characters are only reminded, never teleported, and the reminder repeats every 30
        // seconds.
        if (Held(p))
        {
            if (Time.time >= s_nextNag)
            {
                s_nextNag = Time.time + 30f;
                p.Message(MessageHud.MessageType.Center, FefLoc.L(Retired(p)
                    ? p.GetPlayerName() + "'s tale is told. Make a new character to play on."
                    : "Your campaign is over. Retire " + p.GetPlayerName() + " (fef character retire) - their tale goes into the campaign log - then make a new character."));
            }
            return;
        }
        // Mid-teleport or dead, the position says nothing about where the character belongs, so it
        // is left alone.
        if (p.IsTeleporting() || p.IsDead())
            return;
        RCampaign camp = Mine(p);
        FefRealmBuild.Instance inst = FefRealm.InstanceAt(p.transform.position);
        // Standing outside every realm instance counts as leaving, just as a foreign realm does.
        if (inst != null && Places(camp).Contains(inst.Key))
            return;
        s_next = Time.time + 4f;  // give the trip home time before checking again
        SendHome(p, inst == null ? "You can't leave the campaign." : "That place isn't part of your campaign.");
    }

    public static void Commands()
    {
        FefAdmin.Add("character campaign", "Make your new character a campaign character of the running campaign (it lives in the campaign's places, at the campaign's level).", false)
            .Local = a => FefAdmin.Out(Make(Player.m_localPlayer));
        FefAdmin.Add("character retire", "Retire a campaign character whose campaign is over (its tale goes into the campaign log).", false)
            .Local = a => FefAdmin.Out(Retire(Player.m_localPlayer));
    }
}

/// <summary>
/// A held campaign character (retired, or its campaign over) is kept still: its movement and
/// combat controls are dropped before the player acts on them.
/// </summary>
[HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
public static class FefCampaignChar_Hold_Patch
{
    private static void Prefix(Player __instance,
        ref Vector3 movedir, ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold,
        ref bool block, ref bool blockHold, ref bool jump, ref bool crouch, ref bool run, ref bool autoRun, ref bool dodge)
    {
        // Only the local player's own input is cleared. Other players' characters are left to
        // their own clients.
        if (__instance != Player.m_localPlayer || !FefCampaignChar.Is(__instance) || !FefCampaignChar.Held(__instance))
            return;
        movedir = Vector3.zero;
        attack = attackHold = secondaryAttack = secondaryAttackHold = false;
        block = blockHold = jump = crouch = run = autoRun = dodge = false;
    }
}

[HarmonyPatch(typeof(Player), "Update")]
public static class FefCampaignChar_Tick_Patch
{
    private static void Postfix(Player __instance)
    {
        // An error in the tether is logged as a warning instead of escaping Player.Update every
        // frame.
        try { FefCampaignChar.Tick(__instance); }
        catch (Exception e) { Jotunn.Logger.LogWarning("Campaign character: " + e.Message); }
    }
}
