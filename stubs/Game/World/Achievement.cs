// Stand-in for the game, written for this plug-in: Achievement.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Achievement
{
    public bool m_unlocked;
}
