// Stand-in for the game, written for this plug-in: Piece.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public enum PieceCategory
    {
    }
    public class Requirement
    {
    }
}
