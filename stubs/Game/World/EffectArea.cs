// Stand-in for the game, written for this plug-in: EffectArea.
using System;
using System.Collections.Generic;
using UnityEngine;

public class EffectArea : MonoBehaviour
{
}
