// Stand-in for the game, written for this plug-in: MessageHud.
using System;
using System.Collections.Generic;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        Center,
        TopLeft,
    }
}
