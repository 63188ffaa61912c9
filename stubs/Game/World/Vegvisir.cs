// Stand-in for the game, written for this plug-in: Vegvisir.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Vegvisir : MonoBehaviour
{
}
