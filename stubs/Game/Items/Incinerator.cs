// Stand-in for the game, written for this plug-in: Incinerator.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Incinerator : MonoBehaviour
{
}
