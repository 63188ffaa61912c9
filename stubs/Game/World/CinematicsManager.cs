// Stand-in for the game, written for this plug-in: CinematicsManager.
using System;
using System.Collections.Generic;
using UnityEngine;

public class CinematicsManager : MonoBehaviour
{
}
