// Stand-in for the game, written for this plug-in: Fireplace.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Fireplace : MonoBehaviour
{
}
