// Stand-in for the game, written for this plug-in: Chair.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Chair : MonoBehaviour
{
    public Transform m_attachPoint;
}
