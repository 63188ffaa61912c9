// Stand-in for the game, written for this plug-in: Aoe.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Aoe : MonoBehaviour
{
}
