// Stand-in for the game, written for this plug-in: GameCamera.
using System;
using System.Collections.Generic;
using UnityEngine;

public class GameCamera : MonoBehaviour
{
}
