// Stand-in for the game, written for this plug-in: PrivateArea.
using System;
using System.Collections.Generic;
using UnityEngine;

public class PrivateArea : MonoBehaviour
{
}
