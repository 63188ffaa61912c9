// Stand-in for the game, written for this plug-in: TreeLog.
using System;
using System.Collections.Generic;
using UnityEngine;

public class TreeLog : MonoBehaviour
{
}
