// Stand-in for the game, written for this plug-in: ZSyncAnimation.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZSyncAnimation : MonoBehaviour
{
}
