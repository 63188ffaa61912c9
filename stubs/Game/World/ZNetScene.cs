// Stand-in for the game, written for this plug-in: ZNetScene.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
}
