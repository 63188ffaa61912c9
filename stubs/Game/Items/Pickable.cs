// Stand-in for the game, written for this plug-in: Pickable.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Pickable : MonoBehaviour
{
}
