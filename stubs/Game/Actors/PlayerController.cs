// Stand-in for the game, written for this plug-in: PlayerController.
using System;
using System.Collections.Generic;
using UnityEngine;

public class PlayerController : MonoBehaviour
{
}
