// Stand-in for the game, written for this plug-in: Achievements.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Achievement lists; a game counts as cheated when the profile used cheats.</summary>
public class Achievements
{
    public static Achievements m_instance = new Achievements();

    public List<AchievementList> m_achievementLists = new List<AchievementList>();

    public static bool IsWorldCheated()
    {
        return false;
    }

    public static bool IsCheatedAtAll()
    {
        PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        return Game.isModded || IsWorldCheated() || (profile != null && profile.m_usedCheats);
    }

    public static bool CanGetAchievements(bool log)
    {
        return !IsCheatedAtAll();
    }
}
