// Stand-in for the game, written for this plug-in: Destructible.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Destructible : MonoBehaviour
{
}
