// Stand-in for the game, written for this plug-in: DamageText.
using System;
using System.Collections.Generic;
using UnityEngine;

public class DamageText : MonoBehaviour
{
}
