// Stand-in for the game, written for this plug-in: MusicMan.
using System;
using System.Collections.Generic;
using UnityEngine;

public class MusicMan : MonoBehaviour
{
}
