// Stand-in for the game, written for this plug-in: Windmill.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Windmill : MonoBehaviour
{
}
