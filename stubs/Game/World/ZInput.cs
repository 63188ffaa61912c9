// Stand-in for the game, written for this plug-in: ZInput.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZInput : MonoBehaviour
{
}
