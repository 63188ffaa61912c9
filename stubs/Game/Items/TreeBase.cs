// Stand-in for the game, written for this plug-in: TreeBase.
using System;
using System.Collections.Generic;
using UnityEngine;

public class TreeBase : MonoBehaviour
{
}
