// Stand-in for the game, written for this plug-in: HotkeyBar.
using System;
using System.Collections.Generic;
using UnityEngine;

public class HotkeyBar : MonoBehaviour
{
}
