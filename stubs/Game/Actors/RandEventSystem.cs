// Stand-in for the game, written for this plug-in: RandEventSystem.
using System;
using System.Collections.Generic;
using UnityEngine;

public class RandEventSystem : MonoBehaviour
{
}
