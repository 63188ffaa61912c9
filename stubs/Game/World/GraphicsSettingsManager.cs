// Stand-in for the game, written for this plug-in: GraphicsSettingsManager.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>The graphics settings of this session: integer and boolean settings by name.</summary>
public class GraphicsSettingsManager
{
    public static GraphicsSettingsManager Instance = new GraphicsSettingsManager();

    public PlayerSettings m_currentPlayerSettings = new PlayerSettings();
    public int m_currentPresetID;

    /// <summary>
    /// An empty body in this stub; the game's version applies the current player settings to the
    /// running session.
    /// </summary>
    public void ApplyGraphicsSettingsToCurrentSession()
    {
    }

    public struct PlayerSettings
    {
        private Dictionary<GraphicsSettingInt, int> m_ints;
        private Dictionary<GraphicsSettingBool, bool> m_bools;

        public void SetValue(GraphicsSettingInt setting, int value)
        {
            if (m_ints == null)
            {
                m_ints = new Dictionary<GraphicsSettingInt, int>();
            }
            m_ints[setting] = value;
        }

        public void SetValue(GraphicsSettingBool setting, bool value)
        {
            if (m_bools == null)
            {
                m_bools = new Dictionary<GraphicsSettingBool, bool>();
            }
            m_bools[setting] = value;
        }
    }
}
