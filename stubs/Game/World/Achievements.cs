// Stand-in for the game, written for this plug-in: Achievements.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Achievement lists; a game counts as cheated when it is modded, the profile used cheats or the world
/// has the global key of a world cheats were used in.</summary>
public class Achievements
{
    public const string c_CheatedKey = "cheated";

    public static Achievements m_instance = new Achievements();

    public List<AchievementList> m_achievementLists = new List<AchievementList>();

    public static bool IsWorldCheated()
    {
        return ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(c_CheatedKey);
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
