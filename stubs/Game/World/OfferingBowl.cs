// Stand-in for the game, written for this plug-in: OfferingBowl.
using System;
using System.Collections.Generic;
using UnityEngine;

public class OfferingBowl : MonoBehaviour
{
}
