// Stand-in for the game, written for this plug-in: InstanceRenderer.
using System;
using System.Collections.Generic;
using UnityEngine;

public class InstanceRenderer : MonoBehaviour
{
}
