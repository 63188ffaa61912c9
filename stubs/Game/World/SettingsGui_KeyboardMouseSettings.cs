// Stand-in for the game, written for this plug-in: KeyboardMouseSettings.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Valheim.SettingsGui
{
    public class KeyboardMouseSettings : MonoBehaviour
    {
    }
}
