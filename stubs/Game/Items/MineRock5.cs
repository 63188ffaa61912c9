// Stand-in for the game, written for this plug-in: MineRock5.
using System;
using System.Collections.Generic;
using UnityEngine;

public class MineRock5 : MonoBehaviour
{
}
