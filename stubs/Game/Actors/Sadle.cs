// Stand-in for the game, written for this plug-in: Sadle.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Sadle : MonoBehaviour
{
}
