/*
 * Chooses and plays location music when a player arrives in a realm. Names lists MusicMan's
 * enabled entries that have clips. Pick turns the realm's site id and kind into an ordered list of
 * keywords and takes the first keyword that matches any track name. OnArrive uses the lair
 * keywords while the campaign's last chapter is unfinished and set in this realm.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace;

public static class FefRealmMusic
{
    // Picks one of MusicMan's tracks by name to suit the realm's site and plays it as location music.
    public static string Last = "";

    public static List<string> Names()
    {
        return MusicMan.instance != null
            ? MusicMan.instance.m_music.Where(m => m != null && m.m_enabled && m.m_clips is not null
                                                   && m.m_clips.Length > 0).Select(m => m.m_name).ToList()
            : new List<string>();
    }

    public static string Pick(Realm r, bool lair)
    {
        List<string> names = Names();
        if (names.Count == 0 || r == null)
        {
            return null;
        }

        // Site id and kind are lowercased together, and a missing site leaves only a space, which
        // falls through to the meadows keywords.
        string theme = ((r.Site?.Id ?? "") + " " + r.Site?.Kind).ToLowerInvariant();
        string[] prefs = lair ? ["boss", "combat"]
            : theme.Contains("crypt") || theme.Contains("barrow") || theme.Contains("tomb")
                ? ["crypt", "dungeon", "swamp"]
                : theme.Contains("tavern") || theme.Contains("town") || theme.Contains("village")
                  || theme.Contains("market") || theme.Contains("castle")
                    ? ["home", "morning", "evening"]
                    : theme.Contains("ruin") || theme.Contains("camp")
                        ? ["fuling", "forest", "blackforest"] : ["morning", "meadows"];
        foreach (string pref in prefs)
        {
            List<string> hits = names.Where(n => n.ToLowerInvariant().Contains(pref)).ToList();
            if (hits.Count > 0)
            {
                // The realm seed's stable hash picks among the matching tracks, so the same seed
                // and track list always give the same track.
                return hits[Mathf.Abs((r.Seed ?? "").GetStableHashCode()) % hits.Count];
            }
        }

        return null;
    }

    public static void OnArrive(FefRealmBuild.Instance inst, Player p)
    {
        if (inst == null || MusicMan.instance == null)
        {
            return;
        }

        RCampaign c = FefRealmPlus.Campaign;
        // A lair is the realm of the campaign's last chapter while that chapter is not done.
        bool lair = c is { Chapters.Count: > 0 } && c.Chapters.Last().Realm == inst.Key && !c.Chapters.Last().Done;
        string track = Pick(inst.Realm, lair);
        if (track == null)
        {
            return;
        }

        Last = track;
        MusicMan.instance.LocationMusic(track);
    }
}
