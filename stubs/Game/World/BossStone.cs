// Stand-in for the game, written for this plug-in: BossStone.
using System;
using System.Collections.Generic;
using UnityEngine;

public class BossStone : MonoBehaviour
{
}
