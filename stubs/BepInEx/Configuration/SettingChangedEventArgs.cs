// Stand-in for BepInEx, written for this plug-in: SettingChangedEventArgs.
using System;

namespace BepInEx.Configuration
{
    public class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }

        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }
    }
}
