// Stand-in for the game, written for this plug-in: Tameable.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Tameable : MonoBehaviour
{
}
