// Stand-in for the game, written for this plug-in: EnvMan.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Time of day (from the network time, or m_debugTime) and the weather environment.</summary>
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public long m_dayLengthSec = 1200L;
    public long m_environmentDuration = 666L;
    public bool m_debugTimeOfDay;
    public float m_debugTime = 0.5f;
    public string m_debugEnv = "";
    public string m_forceEnv = "";
    public bool m_debugWind;
    public float m_edgeOfWorldWidth = 500f;
    public Light m_dirLight;
    public MeshRenderer m_clouds;
    public MeshRenderer m_rainClouds;
    public MeshRenderer m_rainCloudsDownside;
    public List<EnvSetup> m_environments = new List<EnvSetup>();

    private EnvSetup m_currentEnv;
    private float m_smoothDayFraction;
    private Heightmap.Biome m_currentBiome = Heightmap.Biome.Meadows;
    private long m_environmentPeriod = -1L;
    private float m_debugWindAngle;
    private float m_debugWindIntensity = 1f;
    private Vector4 m_wind = new Vector4(0f, 0f, 1f, 0.5f);

    private void Awake()
    {
        instance = this;
        if (m_environments.Count == 0)
        {
            foreach (string name in new[] { "Clear", "Twilight_Clear", "Misty", "Rain", "LightRain", "ThunderStorm", "Snow", "SnowStorm" })
            {
                m_environments.Add(new EnvSetup { m_name = name, m_default = name == "Clear" });
            }
        }
        m_currentEnv = GetDefaultEnv();
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    private void Update()
    {
        double time = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;
        m_smoothDayFraction = GetDayFraction();
        if (Player.m_localPlayer != null)
        {
            m_currentBiome = Heightmap.FindBiome(Player.m_localPlayer.transform.position);
        }
        UpdateEnvironment((long)time);
        UpdateWind((long)time, Time.deltaTime);
    }

    private void UpdateEnvironment(long sec)
    {
        string name = !string.IsNullOrEmpty(m_debugEnv) ? m_debugEnv : m_forceEnv;
        if (!string.IsNullOrEmpty(name))
        {
            m_currentEnv = GetEnv(name) ?? m_currentEnv;
            return;
        }
        long period = sec / Math.Max(1L, m_environmentDuration);
        if (period != m_environmentPeriod)
        {
            m_environmentPeriod = period;
            List<EnvEntry> entries = GetAvailableEnvironments(m_currentBiome);
            if (entries != null && entries.Count > 0)
            {
                UnityEngine.Random.State state = UnityEngine.Random.state;
                UnityEngine.Random.InitState((int)period);
                m_currentEnv = SelectWeightedEnvironment(entries) ?? m_currentEnv;
                UnityEngine.Random.state = state;
            }
        }
    }

    /// <summary>The biome's environments: every environment, weight 1 (the stand-in keeps no biome table).</summary>
    private List<EnvEntry> GetAvailableEnvironments(Heightmap.Biome biome)
    {
        var entries = new List<EnvEntry>();
        foreach (EnvSetup env in m_environments)
        {
            entries.Add(new EnvEntry { m_env = env, m_weight = env.m_default ? 2f : 1f });
        }
        return entries;
    }

    private EnvSetup SelectWeightedEnvironment(List<EnvEntry> environments)
    {
        float total = 0f;
        foreach (EnvEntry entry in environments)
        {
            total += entry.m_weight;
        }
        float pick = UnityEngine.Random.Range(0f, total);
        foreach (EnvEntry entry in environments)
        {
            pick -= entry.m_weight;
            if (pick <= 0f)
            {
                return entry.m_env;
            }
        }
        return environments.Count > 0 ? environments[environments.Count - 1].m_env : null;
    }

    public void UpdateWind(long timeSec, float dt)
    {
        if (m_debugWind)
        {
            Vector3 dir = Quaternion.Euler(0f, m_debugWindAngle, 0f) * Vector3.forward;
            m_wind = new Vector4(dir.x, dir.y, dir.z, m_debugWindIntensity);
            return;
        }
        var random = new System.Random((int)(timeSec / 120L));
        float angle = (float)random.NextDouble() * 360f;
        EnvSetup env = GetCurrentEnvironment();
        float intensity = env != null ? Mathf.Lerp(env.m_windMin, env.m_windMax, (float)random.NextDouble()) : 0.5f;
        Vector3 direction = Quaternion.Euler(0f, angle, 0f) * Vector3.forward;
        m_wind = new Vector4(direction.x, direction.y, direction.z, intensity);
    }

    public void SetDebugWind(float angle, float intensity)
    {
        m_debugWind = true;
        m_debugWindAngle = angle;
        m_debugWindIntensity = Mathf.Clamp01(intensity);
    }

    public void ResetDebugWind()
    {
        m_debugWind = false;
    }

    public Vector3 GetWindForce()
    {
        return new Vector3(m_wind.x, m_wind.y, m_wind.z) * m_wind.w;
    }

    public float GetWindIntensity()
    {
        return m_wind.w;
    }

    public float GetDayFraction()
    {
        if (m_debugTimeOfDay)
        {
            return m_debugTime;
        }
        double time = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;
        return (float)(time % m_dayLengthSec / m_dayLengthSec);
    }

    public int GetDay()
    {
        double time = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;
        return (int)(time / m_dayLengthSec);
    }

    public static bool IsDay()
    {
        float fraction = instance != null ? instance.GetDayFraction() : 0.5f;
        return fraction >= 0.25f && fraction <= 0.75f;
    }

    public static bool IsNight()
    {
        return !IsDay();
    }

    public static bool IsDaylight()
    {
        EnvSetup env = instance != null ? instance.GetCurrentEnvironment() : null;
        return IsDay() && (env == null || !env.m_name.StartsWith("Twilight", StringComparison.Ordinal));
    }

    /// <summary>
    /// This always returns false in the stub. In the game it is true while the clock is skipped
    /// during sleep.
    /// </summary>
    public bool IsTimeSkipping()
    {
        return false;
    }

    public EnvSetup GetCurrentEnvironment()
    {
        return m_currentEnv;
    }

    public bool IsEnvironment(List<string> names)
    {
        return m_currentEnv != null && names.Contains(m_currentEnv.m_name);
    }

    public void SetForceEnvironment(string env)
    {
        m_forceEnv = env ?? "";
        m_environmentPeriod = -1L;
        if (m_forceEnv.Length > 0)
        {
            m_currentEnv = GetEnv(m_forceEnv) ?? m_currentEnv;
        }
    }

    public EnvSetup GetEnv(string name)
    {
        return m_environments.Find(e => e.m_name == name);
    }

    private EnvSetup GetDefaultEnv()
    {
        return m_environments.Find(e => e.m_default) ?? (m_environments.Count > 0 ? m_environments[0] : null);
    }
}
