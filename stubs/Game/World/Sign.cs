// Stand-in for the game, written for this plug-in: Sign.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Sign : MonoBehaviour
{
}
