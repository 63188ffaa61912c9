// Stand-in for the game, written for this plug-in: Game.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Game : MonoBehaviour
{
}
