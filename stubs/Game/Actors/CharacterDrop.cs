// Stand-in for the game, written for this plug-in: CharacterDrop.
using System;
using System.Collections.Generic;
using UnityEngine;

public class CharacterDrop : MonoBehaviour
{
    public class Drop
    {
    }
}
