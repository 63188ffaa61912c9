// Stand-in for the game, written for this plug-in: Procreation.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Procreation : MonoBehaviour
{
}
