// Stand-in for the game, written for this plug-in: MineRock.
using System;
using System.Collections.Generic;
using UnityEngine;

public class MineRock : MonoBehaviour
{
}
