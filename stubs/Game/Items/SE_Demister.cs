// Stand-in for the game, written for this plug-in: SE_Demister.
using System;
using System.Collections.Generic;
using UnityEngine;

public class SE_Demister : StatusEffect
{
    public GameObject m_ballPrefab;
}
