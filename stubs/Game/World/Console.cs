// Stand-in for the game, written for this plug-in: Console.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Console : Terminal
{
}
