// Stand-in for the game, written for this plug-in: FejdStartup.
using System;
using System.Collections.Generic;
using UnityEngine;

public class FejdStartup : MonoBehaviour
{
}
