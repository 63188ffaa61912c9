// Stand-in for the game, written for this plug-in: SapCollector.
using System;
using System.Collections.Generic;
using UnityEngine;

public class SapCollector : MonoBehaviour
{
}
