// Stand-in for the game, written for this plug-in: Hoverable.
using System;
using System.Collections.Generic;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();

    string GetHoverName();
}
