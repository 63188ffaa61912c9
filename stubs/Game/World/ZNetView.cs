// Stand-in for the game, written for this plug-in: ZNetView.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    public enum ZDOType
    {
    }
}
