// Stand-in for the game, written for this plug-in: EnemyHud.
using System;
using System.Collections.Generic;
using UnityEngine;

public class EnemyHud : MonoBehaviour
{
}
