// Stand-in for the game, written for this plug-in: GraphicsSettingIntExtentions.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class GraphicsSettingIntExtentions
{
    /// <summary>The values a setting may take.</summary>
    public static GraphicsSettingIntRange GetRange(this GraphicsSettingInt setting)
    {
        switch (setting)
        {
            case GraphicsSettingInt.PixelPerfectUIHeight: return new GraphicsSettingIntRange(360, 2160);
            case GraphicsSettingInt.ParticlesMaxEmitterCount: return new GraphicsSettingIntRange(100, 10000);
            case GraphicsSettingInt.ParticlesMinEmitterCount: return new GraphicsSettingIntRange(1, 1000);
            default: return new GraphicsSettingIntRange(10, 200);
        }
    }

    public struct GraphicsSettingIntRange
    {
        public int m_minValue;
        public int m_maxValue;

        public GraphicsSettingIntRange(int minValue, int maxValue)
        {
            m_minValue = minValue;
            m_maxValue = maxValue;
        }
    }
}
