// Stand-in for BepInEx, written for this plug-in: BaseUnityPlugin.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BepInEx
{
    public class BaseUnityPlugin : MonoBehaviour
    {
    }
}
