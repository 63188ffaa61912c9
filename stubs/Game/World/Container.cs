// Stand-in for the game, written for this plug-in: Container.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Container : MonoBehaviour
{
    public enum PrivacySetting
    {
        Private,
        Public,
    }
}
