// Stand-in for the game, written for this plug-in: Bed.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Bed : MonoBehaviour
{
}
