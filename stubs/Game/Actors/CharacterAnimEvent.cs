// Stand-in for the game, written for this plug-in: CharacterAnimEvent.
using System;
using System.Collections.Generic;
using UnityEngine;

public class CharacterAnimEvent : MonoBehaviour
{
}
