// Stand-in for the game, written for this plug-in: Menu.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Menu : MonoBehaviour
{
}
