// Stand-in for the game, written for this plug-in: RandomFlyingBird.
using System;
using System.Collections.Generic;
using UnityEngine;

public class RandomFlyingBird : MonoBehaviour
{
}
