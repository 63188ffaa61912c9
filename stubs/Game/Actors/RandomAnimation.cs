// Stand-in for the game, written for this plug-in: RandomAnimation.
using System;
using System.Collections.Generic;
using UnityEngine;

public class RandomAnimation : MonoBehaviour
{
}
