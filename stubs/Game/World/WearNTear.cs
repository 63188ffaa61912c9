// Stand-in for the game, written for this plug-in: WearNTear.
using System;
using System.Collections.Generic;
using UnityEngine;

public class WearNTear : MonoBehaviour
{
}
