// Stand-in for the game, written for this plug-in: Player_.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Player_ : MonoBehaviour
{
}
