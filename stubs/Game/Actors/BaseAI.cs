// Stand-in for the game, written for this plug-in: BaseAI.
using System;
using System.Collections.Generic;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
}
