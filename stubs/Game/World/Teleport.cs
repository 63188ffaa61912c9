// Stand-in for the game, written for this plug-in: Teleport.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Teleport : MonoBehaviour
{
}
