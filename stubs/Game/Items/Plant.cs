// Stand-in for the game, written for this plug-in: Plant.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Plant : MonoBehaviour
{
}
