// Stand-in for the game, written for this plug-in: MovementDamage.
using System;
using System.Collections.Generic;
using UnityEngine;

public class MovementDamage : MonoBehaviour
{
}
