// Stand-in for the game, written for this plug-in: Minimap.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Minimap : MonoBehaviour
{
    public enum MapMode
    {
        Large,
        Small,
    }
    public class PinData
    {
    }
    public enum PinType
    {
        Death,
        Icon0,
        Icon3,
        Player,
    }
}
