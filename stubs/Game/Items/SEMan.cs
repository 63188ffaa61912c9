// Stand-in for the game, written for this plug-in: SEMan.
using System;
using System.Collections.Generic;
using UnityEngine;

public class SEMan
{
}
