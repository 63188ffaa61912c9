// Stand-in for the game, written for this plug-in: Settings.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Valheim.SettingsGui
{
    public class Settings : MonoBehaviour
    {
    }
}
