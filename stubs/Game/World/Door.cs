// Stand-in for the game, written for this plug-in: Door.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Door : MonoBehaviour
{
}
