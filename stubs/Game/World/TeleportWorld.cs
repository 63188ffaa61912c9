// Stand-in for the game, written for this plug-in: TeleportWorld.
using System;
using System.Collections.Generic;
using UnityEngine;

public class TeleportWorld : MonoBehaviour
{
}
