// Stand-in for the game, written for this plug-in: PieceTable.
using System;
using System.Collections.Generic;
using UnityEngine;

public class PieceTable : MonoBehaviour
{
}
