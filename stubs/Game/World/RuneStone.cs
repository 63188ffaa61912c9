// Stand-in for the game, written for this plug-in: RuneStone.
using System;
using System.Collections.Generic;
using UnityEngine;

public class RuneStone : MonoBehaviour
{
}
