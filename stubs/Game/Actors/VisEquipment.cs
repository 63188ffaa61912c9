// Stand-in for the game, written for this plug-in: VisEquipment.
using System;
using System.Collections.Generic;
using UnityEngine;

public class VisEquipment : MonoBehaviour
{
    public class PlayerModel
    {
    }
}
