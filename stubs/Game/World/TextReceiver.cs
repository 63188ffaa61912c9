// Stand-in for the game, written for this plug-in: TextReceiver.
using System;
using System.Collections.Generic;
using UnityEngine;

public interface TextReceiver
{
    string GetText();

    void SetText(string text);
}
