// Stand-in for the game, written for this plug-in: Chat.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Chat : Terminal
{
}
