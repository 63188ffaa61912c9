// Stand-in for the game, written for this plug-in: ClutterSystem.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ClutterSystem : MonoBehaviour
{
}
