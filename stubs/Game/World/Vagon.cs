// Stand-in for the game, written for this plug-in: Vagon.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Vagon : MonoBehaviour
{
}
