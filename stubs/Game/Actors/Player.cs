// Stand-in for the game, written for this plug-in: Player.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Player : Humanoid
{
    public class Food
    {
    }
    public class MinorActionData
    {
    }
    public enum RequirementMode
    {
        CanBuild,
    }
}
