// Stand-in for the game, written for this plug-in: ISocket.
using System;
using System.Collections.Generic;
using UnityEngine;

public interface ISocket
{
    string GetHostName();
}
