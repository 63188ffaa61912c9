// Stand-in for the game, written for this plug-in: Fermenter.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Fermenter : MonoBehaviour
{
}
