// Stand-in for the game, written for this plug-in: LightFlicker.
using System;
using System.Collections.Generic;
using UnityEngine;

public class LightFlicker : MonoBehaviour
{
}
