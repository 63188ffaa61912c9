using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace FairyRace
{
    // Play-by-post: messages players send from Discord (/tell-dm) arrive in
    // config/FEFCampaign/pbp-inbox.txt, one per line as fields separated by '|' (the second field is
    // the sender, the third the text). Deliver moves them into the campaign log as PBP lines and
    // announces the count; fef pbp reads the latest ten back.
    public static class FefPlayByPost
    {
        public static string Dir { get { return Path.Combine(BepInEx.Paths.ConfigPath, "FEFCampaign"); } }
        public static string Inbox { get { return Path.Combine(Dir, "pbp-inbox.txt"); } }
        public static int Delivered;
        public static List<string> LastPosts = new List<string>();      // "Player: text", newest last

        // the campaign footer for cards: seed, hub level, chapter count and the current chapter
        // (null without a campaign)
        public static string FooterTag()
        {
            var c = FefRealmPlus.Campaign;
            if (c == null || c.Chapters.Count == 0) return null;
            // Uses level 3 when the hub record is missing or the lookup throws.
            int level = 3;
            try { var hub = FefRealm.Records.FirstOrDefault(r => r.Key == c.Hub); if (hub != null) level = hub.Level; } catch { }
            // The current chapter is shown counting from one and never past the chapter count.
            return "campaign " + c.Seed + " | level " + level + " | chapters " + c.Chapters.Count + " | at " + (Math.Min(c.Chapters.Count, c.Current + 1));
        }

        // collect the inbox into the log and return a note with the count; empty inbox → nothing said
        public static string Deliver()
        {
            // Cleared even when there is no inbox, so old posts never linger.
            LastPosts.Clear();
            if (!File.Exists(Inbox)) return null;
            string[] lines;
            try { lines = File.ReadAllLines(Inbox); } catch (Exception e) { return "The play-by-post inbox couldn't be read: " + e.Message; }
            foreach (var raw in lines)
            {
                // Splitting into at most three fields keeps any '|' inside the text.
                var f = raw.Split(new[] { '|' }, 3);
                // Lines with fewer than three fields or blank text are skipped.
                if (f.Length < 3 || string.IsNullOrWhiteSpace(f[2])) continue;
                string post = f[1].Trim() + ": " + f[2].Trim();
                LastPosts.Add(post);
                FefCampaign.Log("PBP", f[1].Trim(), f[2].Trim());
            }
            // move it aside, or delete it if that fails
            try { string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture); File.Move(Inbox, Path.Combine(Dir, "pbp-read-" + stamp + ".txt")); }
            catch { try { File.Delete(Inbox); } catch { } }
            // An inbox holding only skipped lines is still moved aside but announces nothing.
            if (LastPosts.Count == 0) return null;
            Delivered += LastPosts.Count;
            string toast = LastPosts.Count + " message" + (LastPosts.Count == 1 ? "" : "s") + " from the table since last time (fef pbp reads them).";
            // the same news as a notice card — but not during the self-test
            try { if (!FairySelfTest.Running) FefSceneCard.Broadcast("Between sessions", toast); } catch { }
            return toast;
        }

        public static string Read()
        {
            // Keeps the last ten PBP lines in their original order, oldest first.
            var posts = FefCampaign.ServerLines().Where(l => l.Contains("PBP|")).Reverse().Take(10).Reverse()
                .Select(l => { var i = l.IndexOf("PBP|", StringComparison.Ordinal); var f = l.Substring(i + 4).Split('|'); return f.Length > 1 ? f[0] + ": " + f[1] : l; }).ToList();
            return posts.Count == 0 ? "No play-by-post messages yet (players send them with /tell-dm in Discord)."
                : "From the table, between sessions:\n" + string.Join("\n", posts);
        }

        public static void Commands()
        {
            var pb = FefAdmin.Add("pbp", "The play-by-post messages players sent the DM from Discord (/tell-dm).", false);
            pb.Server = _ => Read();
            // The local command asks the server, where the campaign log is read.
            pb.Local = a => FefAdmin.ServerLocal(pb, a);
        }
    }
}
