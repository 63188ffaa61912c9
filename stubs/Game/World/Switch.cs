// Stand-in for the game, written for this plug-in: Switch.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Switch : MonoBehaviour
{
}
