// Stand-in for the game, written for this plug-in: ItemStand.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ItemStand : MonoBehaviour
{
    public class OrientationSettings
    {
    }
}
