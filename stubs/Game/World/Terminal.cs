// Stand-in for the game, written for this plug-in: Terminal.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public class ConsoleCommand
    {
    }
    public class ConsoleEventArgs
    {
    }
}
