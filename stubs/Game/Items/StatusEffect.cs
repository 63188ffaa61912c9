// Stand-in for the game, written for this plug-in: StatusEffect.
using System;
using System.Collections.Generic;
using UnityEngine;

public class StatusEffect : ScriptableObject
{
    public enum StatusAttribute
    {
    }
}
