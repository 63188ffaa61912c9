// Stand-in for the game, written for this plug-in: EggGrow.
using System;
using System.Collections.Generic;
using UnityEngine;

public class EggGrow : MonoBehaviour
{
}
