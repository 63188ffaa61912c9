using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;

namespace FairyRace;

/// <summary>
/// For playing face to face: a finished session COMES HOME. The host
/// gives the bot a Discord webhook and then, when the party wins a
/// chapter or a recap is asked for, the tale is posted to a real Discord
/// channel as an embed (title, what the party did, the awards, the names
/// the world gave the heroes), with the tale's own glow as its colour.
///
/// This is outbound only. It does not read a channel and it does not
/// take commands from chat. It exists for the players at the SAME table:
/// the session plays, the recap is waiting when they get home, with no
/// AI anywhere near it.
///
/// The webhook URL rides in config only, never a network message of its
/// own, and the settings are marked admin only so players cannot see the
/// URL or change where the tale goes.
/// </summary>
public static class FefDmRecap
{
    public static ConfigEntry<string> Webhook;
    public static ConfigEntry<bool> ChapterRecaps;
    public static int Posted;
    public static string LastPayload = "";
    public static string LastResult = "";
    private static int s_deedAt = -1;
    private static int s_lastChapter = -1;
    private static string s_seed = "";

    public static void Init(ConfigFile cfg)
    {
        Webhook = cfg.Bind("3 Campaign and DM", "DiscordWebhook", "",
            FairyRacePlugin.AdminOnly("A Discord webhook URL (Discord: Server Settings > Integrations > Webhooks > New Webhook > Copy Webhook URL). The DM posts a recap there when a session ends and when a chapter is won. Empty = off."));
        ChapterRecaps = cfg.Bind("3 Campaign and DM", "DiscordChapterRecaps", true,
            FairyRacePlugin.AdminOnly("Also post to Discord when the party wins a chapter (not only at the end of a session)."));
    }

    /// <summary>
    /// Ready is false when Init has not run yet, so nothing posts before config is bound.
    /// </summary>
    public static bool Ready { get { return Valid(Webhook != null ? Webhook.Value : ""); } }

    /// <summary>
    /// Only https webhook paths on these four Discord hosts pass; an empty or any other URL turns
    /// recaps off.
    /// </summary>
    public static bool Valid(string url)
    {
        return !string.IsNullOrEmpty(url)
            && (url.StartsWith("https://discord.com/api/webhooks/", StringComparison.OrdinalIgnoreCase)
             || url.StartsWith("https://discordapp.com/api/webhooks/", StringComparison.OrdinalIgnoreCase)
             || url.StartsWith("https://canary.discord.com/api/webhooks/", StringComparison.OrdinalIgnoreCase)
             || url.StartsWith("https://ptb.discord.com/api/webhooks/", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The deeds before this session, so the recap tells what
    /// TONIGHT did and not the whole campaign again.</summary>
    internal static void OnSessionStart()
    {
        s_deedAt = FefTale.Deeds().Count;
    }

    private static string Clip(string s, int n)
    {
        s = s ?? "";
        // The ellipsis takes the last slot: Clip of a 300-character text to 250 keeps 249
        // characters, trims the end, then adds "…".
        if (s.Length > n) { return s.Substring(0, n - 1).TrimEnd() + "…"; }
        return s;
    }

    public static Dictionary<string, object> Build(string kind, int chapter = -1)
    {
        RCampaign c = FefRealmPlus.Campaign;
        TaleTheme th = FefTale.Theme;
        string title; string desc;
        List<object> fields = new List<object>();
        if (c == null)
        {
            // Without a running campaign, every kind but "test" gets the generic session title.
            title = kind == "test" ? "The DM is listening" : "Session recap";
            desc = "No tale is running yet.";
        }
        else
        {
            string epithet = FefTale.Epithet();
            // The epithet line is left out while the party still has one of the two default names.
            desc = th.Name + " - " + FefTale.Fill(th.Tagline, c)
                 + (epithet != "the strangers" && epithet != "the wanderers"
                    ? "\nThe world calls the party **" + epithet + "**."
                    : "");
            if (kind == "chapter" && chapter >= 0 && chapter < c.Chapters.Count)
            {
                title = "Chapter won: " + c.Chapters[chapter].Title;
            }
            else if (kind == "finale")
            {
                title = "The tale is told: " + c.Name;
            }
            else if (kind == "test")
            {
                title = "The DM is listening: " + c.Name;
            }
            else
            {
                title = "Session recap: " + c.Name;
            }

            List<FefTale.Deed> deeds = FefTale.Deeds();
            // Chapter recaps carry the whole chapter; session recaps only
            // the night. Before any session has started, fall back to the
            // last few deeds.
            List<FefTale.Deed> tonight = kind == "chapter"
                ? deeds.Where(d => d.Chapter == chapter).ToList()
                : deeds.Skip(Math.Max(0, s_deedAt < 0 ? deeds.Count - 6 : s_deedAt)).ToList();
            Field(fields, kind == "chapter" ? "What the party did there" : "Tonight",
                string.Join("\n", tonight.Skip(Math.Max(0, tonight.Count - 8)).Select(d => "• "
                    + (d.Who.Length > 0 ? "**" + d.Who + "** " : "") + d.Text)));
            if (kind != "chapter")
            {
                try
                {
                    List<FefDmPersona.Award> aw = FefDmPersona.Awards();
                    Field(fields, "Awards", string.Join("\n", aw.Select(a
                        => "🏆 **" + a.Title + "** - " + a.Who + " (" + a.Why + ")")));
                }
                catch { }
                if (!string.IsNullOrEmpty(FefDmPersona.LastVote))
                {
                    Field(fields, "Best moment (the table's vote)", FefDmPersona.LastVote, true);
                }
            }
            // Current equal to or past the chapter count means every chapter is done and there is
            // no next one.
            int won = c.Chapters.Count(x => x.Done);
            Field(fields, "The tale so far", won + " of " + c.Chapters.Count + " chapters won"
                + (c.Current < c.Chapters.Count
                    ? "\nNext: **" + c.Chapters[c.Current].Title + "** - " + c.Chapters[c.Current].Goal
                    : "\nThe tale is over."));
            List<string> wire = new List<string>();
            if (FefDmWorld.LastRaid.Length > 0) { wire.Add("⚠️ " + FefDmWorld.LastRaid); }
            if (FefDmWorld.LastLetter.Length > 0) { wire.Add("✉️ " + FefDmWorld.LastLetter); }
            if (FefDmScenes.LastScene.Length > 0) { wire.Add("🎭 Last scene: " + FefDmScenes.LastScene); }
            Field(fields, "Meanwhile", string.Join("\n", wire));
            try
            {
                List<FefAutoDm.Member> party = FefAutoDm.Party();
                if (party.Count > 0)
                {
                    Field(fields, "At the table", string.Join(", ",
                        party.Select(m => m.Name)), inline: true);
                }
            }
            catch { }
        }

        // Colour the embed with the tale's own glow, clamped so a stray
        // value can never break the integer colour.
        int col = 0xF0A040;   // the house glow, the old default
        try
        {
            Color gl = th.Glow;
            // Each channel is scaled to 0..255 and clamped before packing, so 1.2 red still gives
            // 0xFF, not a carry into the next byte.
            col = (Mathf.Clamp((int)(gl.r * 255f), 0, 255) << 16)
                | (Mathf.Clamp((int)(gl.g * 255f), 0, 255) << 8)
                | Mathf.Clamp((int)(gl.b * 255f), 0, 255);
        }
        catch { }
        Dictionary<string, object> payload = Wrap(title, desc, fields, col);
        try
        {
            string footer = FefPlayByPost.FooterTag();
            // The footer is only replaced when a play-by-post tag exists; otherwise Wrap's plain
            // footer stays.
            if (footer != null && payload["embeds"] is List<object> embeds
                && embeds.Count > 0
                && embeds[0] is Dictionary<string, object> first)
            {
                first["footer"] = FefStrictJson.Obj(
                    "text", "Fifth Edition Fantasy - the Dungeon Master · " + footer);
            }
        }
        catch { }
        return payload;
    }

    public static Dictionary<string, object> Wrap(string title, string desc,
        List<object> fields, int color = 0xF0A040)
    {
        // The clips keep title and description under Discord's embed limits; here 250 and 3800.
        Dictionary<string, object> e = FefStrictJson.Obj(
            "title", Clip(title, 250),
            "description", Clip(desc, 3800),
            "color", color,
            "fields", fields ?? new List<object>(),
            "footer", FefStrictJson.Obj("text", "Fifth Edition Fantasy - the Dungeon Master"),
            "timestamp", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ",
                CultureInfo.InvariantCulture));
        return FefStrictJson.Obj(
            "username", "The Dungeon Master",
            "embeds", FefStrictJson.Arr(e),
            "allowed_mentions", FefStrictJson.Obj("parse", new List<object>()));
    }

    private static void Field(List<object> f, string name, string value, bool inline = false)
    {
        // Blank values are skipped, so sections with nothing to say, like an empty Meanwhile,
        // leave no empty field.
        if (string.IsNullOrWhiteSpace(value)) { return; }
        // Values are clipped to 1020, under Discord's 1024-character field value limit.
        f.Add(FefStrictJson.Obj("name", name, "value", Clip(value.Trim(), 1020), "inline", inline));
    }

    /// <summary>Post the tale so far. kind is "session", "chapter",
    /// "finale" or "test". Returns what happened, for the console.</summary>
    public static string Post(string kind, int chapter = -1)
    {
        if (!FefTale.IsServer) { return "Only the host posts recaps."; }
        return PostPayload(Build(kind, chapter), "the " + kind + " recap");
    }

    /// <summary>Post any embed (DM debrief, recap with a Hero's Journey field, award show).</summary>
    public static string PostEmbed(string title, string desc, string what)
    {
        if (!FefTale.IsServer) { return "Only the host posts to Discord."; }
        return PostPayload(Wrap(title, desc, null), what);
    }

    private static string PostPayload(Dictionary<string, object> payload, string what)
    {
        // The payload is kept even when nothing is sent, so the console can show what would have
        // gone out.
        LastPayload = FefStrictJson.Write(payload);
        if (!Ready) { LastResult = "no webhook"; return "No Discord webhook is set ([3 Campaign and DM] DiscordWebhook, or fef discord webhook <url>)."; }
        FefAutoDmRunner r = FefAutoDmRunner.Inst;
        if (r == null) { LastResult = "no runner"; return "Can't post right now."; }
        // The send runs as a coroutine on the runner, so this returns at once and the result lands
        // later in LastResult.
        r.StartCoroutine(Send(Webhook.Value, LastPayload));
        return "Posting " + what + " to Discord.";
    }

    private static IEnumerator Send(string url, string json)
    {
        using (UnityWebRequest req = new UnityWebRequest(url, "POST"))
        {
            req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json));
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Content-Type", "application/json");
            yield return req.SendWebRequest();
            if (req.result == UnityWebRequest.Result.Success)
            {
                LastResult = "posted (" + req.responseCode + ")";
                Posted++;
            }
            else
            {
                // The response body is clipped to 200 so a long error page does not flood the log
                // or status line.
                LastResult = "failed: " + req.responseCode + " " + req.error + " "
                    + Clip(req.downloadHandler?.text, 200);
            }
            try { Jotunn.Logger.LogInfo("fef discord: " + LastResult); } catch { }
        }
    }

    /// <summary>Called from FefAutoDm.Tick: chapter won, post it.</summary>
    internal static void Tick()
    {
        RCampaign c = FefRealmPlus.Campaign;
        if (c == null) { return; }
        // A new or changed campaign only records its current chapter, so loading a tale never
        // posts a chapter it did not see won.
        if (c.Seed != s_seed)
        {
            s_seed = c.Seed;
            s_lastChapter = c.Current;
            return;
        }
        // A jump of several chapters in one tick posts once, for the chapter that was current
        // before.
        if (c.Current > s_lastChapter && s_lastChapter >= 0)
        {
            int won = s_lastChapter;
            s_lastChapter = c.Current;
            if (Ready && (ChapterRecaps == null || ChapterRecaps.Value))
            {
                // Reaching the end posts the finale instead of a chapter recap; the won index is
                // still passed.
                Post(c.Current >= c.Chapters.Count ? "finale" : "chapter", won);
            }
        }
        else
        {
            s_lastChapter = c.Current;
        }
    }

    public static void Commands()
    {
        FefCmd dc = FefAdmin.With(FefAdmin.Add("discord",
            "DM: Discord recaps - fef discord [status|test|recap|webhook <url>|off].",
            true), FefArg.Text, "what", false, FefArg.Text, "url", false);
        dc.Local = a => FefAdmin.ServerLocal(dc, a);
        dc.Server = a =>
        {
            string s = a.Length > 0 ? a[0].ToLowerInvariant() : "status";
            if (s == "webhook")
            {
                // The URL is checked before saving, so a bad value never replaces a working
                // webhook.
                if (a.Length < 2 || !Valid(a[1]))
                {
                    return "fef discord webhook https://discord.com/api/webhooks/...";
                }
                Webhook.Value = a[1];
                return "Discord recaps will go to that webhook. fef discord test sends one now.";
            }
            if (s == "off") { Webhook.Value = ""; return "Discord recaps are off."; }
            if (s == "test") { return Post("test"); }
            if (s == "recap") { return Post("session"); }
            return "Discord recaps: " + (Ready ? "on" : "off (no webhook)")
                + ". Posted " + Posted + (LastResult.Length > 0 ? "; last: " + LastResult : "") + ".";
        };
    }
}

/// <summary>
/// Marks the start of a session: one patch on the automaton's Begin, so
/// a session recap tells only what the night did.
/// </summary>
[HarmonyPatch(typeof(FefAutoDm), "Begin")]
public static class FefDmRecap_Begin_Patch
{
    private static void Postfix()
    {
        // Failures are swallowed so the recap can never break the patched Begin.
        try { FefDmRecap.OnSessionStart(); } catch { }
    }
}
