// Stand-in for the game, written for this plug-in: ZSyncTransform.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZSyncTransform : MonoBehaviour
{
}
