// Stand-in for the game, written for this plug-in: AchievementList.
using System;
using System.Collections.Generic;
using UnityEngine;

public class AchievementList
{
    public List<Achievement> m_achievements = new List<Achievement>();
}
