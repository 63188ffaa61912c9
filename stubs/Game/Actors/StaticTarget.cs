// Stand-in for the game, written for this plug-in: StaticTarget.
using System;
using System.Collections.Generic;
using UnityEngine;

public class StaticTarget : MonoBehaviour
{
}
