// Stand-in for the game, written for this plug-in: Ragdoll.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Ragdoll : MonoBehaviour
{
}
