// Stand-in for the game, written for this plug-in: EnvMan.
using System;
using System.Collections.Generic;
using UnityEngine;

public class EnvMan : MonoBehaviour
{
}
