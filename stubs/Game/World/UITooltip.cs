// Stand-in for the game, written for this plug-in: UITooltip.
using System;
using System.Collections.Generic;
using UnityEngine;

public class UITooltip : MonoBehaviour
{
}
