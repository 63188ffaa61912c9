// Stand-in for the game, written for this plug-in: TombStone.
using System;
using System.Collections.Generic;
using UnityEngine;

public class TombStone : MonoBehaviour
{
}
