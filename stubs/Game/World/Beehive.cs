// Stand-in for the game, written for this plug-in: Beehive.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Beehive : MonoBehaviour
{
}
