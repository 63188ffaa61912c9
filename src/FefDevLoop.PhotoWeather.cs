// Fairy: keep Dev Loop photo runs covered by clear weather.
namespace FairyRace;

using System.Collections.Generic;
using UnityEngine;

public static partial class FefDevLoop
{
    /// <summary>
    /// Forces the Clear environment, stops leftover precipitation systems and removes the wet
    /// effect from p, then returns a one-line report. An exception is appended to the weather text
    /// rather than thrown, so a report is still returned.
    /// </summary>
    public static string ClearPhotoWeather(Player p)
    {
        // Stays "no EnvMan" when there is no instance; the precipitation and wet-effect steps
        // still run.
        var weather = "no EnvMan";
        var wetEff = false;
        try
        {
            if (EnvMan.instance != null)
            {
                EnvMan.instance.m_debugEnv = "Clear";
                EnvMan.instance.SetForceEnvironment("Clear");
                // Keep debug wind neutral.
                EnvMan.instance.SetDebugWind(0f, 0f);
                weather = $"Clear (debugEnv {EnvMan.instance.m_debugEnv})";
            }
            // Passing true stops each counted system; null skips name collection.
            var stopped = PrecipitationSystems(true, null);
            if (stopped > 0) weather += $", {stopped} leftover precipitation systems stopped";
            SEMan sm = p != null ? p.GetSEMan() : null;
            // A null player or SEMan leaves wetEff false, so the report says "was off".
            if (sm != null && sm.HaveStatusEffect(SEMan.s_statusEffectWet))
            {
                sm.RemoveStatusEffect(SEMan.s_statusEffectWet, true); wetEff = true;
            }
        }
        catch (System.Exception e) { weather += $" (failed: {e.Message})"; }
        return $"weather {weather}, wet effect {(wetEff ? "removed" : "was off")}";
    }

    public static string CurrentEnvName()
    {
        try
        {
            var env = EnvMan.instance != null ? EnvMan.instance.GetCurrentEnvironment() : null;
            // With no EnvMan, no current environment or an exception, the result cannot equal
            // "Clear", so PhotoWeatherClear gives false.
            return env != null ? env.m_name : "";
        }
        catch { return ""; }
    }

    public static int ActivePrecipitation() => PrecipitationSystems(false, null);

    // Particle systems from the Clear EnvSetup.m_psystems are valid in Clear and are skipped.
    public static int PrecipitationSystems(bool stop, List<string> names)
    {
        // On an exception, the count reached so far is returned.
        var count = 0;
        try
        {
            if (EnvMan.instance == null) return 0;
            // The first pass collects every particle system under Clear's sources, inactive
            // children included, so the second pass skips them even when another environment lists
            // the same ones.
            var clearPSystems = new HashSet<ParticleSystem>();
            foreach (var env in EnvMan.instance.m_environments)
            {
                if (env == null || env.m_name != "Clear" || env.m_psystems == null) continue;
                foreach (var source in env.m_psystems)
                {
                    if (source == null) continue;
                    foreach (var ps in source.GetComponentsInChildren<ParticleSystem>(true))
                        clearPSystems.Add(ps);
                }
            }

            var seen = new HashSet<ParticleSystem>();
            foreach (var env in EnvMan.instance.m_environments)
            {
                if (env == null || env.m_name == "Clear" || env.m_psystems == null) continue;
                foreach (var source in env.m_psystems)
                {
                    if (source == null) continue;
                    foreach (var ps in source.GetComponentsInChildren<ParticleSystem>(true))
                    {
                        if (clearPSystems.Contains(ps)) continue;
                        // A system shared by several environments is counted and stopped once.
                        if (!seen.Add(ps)) continue;
                        // Only playing systems with emission enabled count, so a system stopped by
                        // an earlier call is skipped next time.
                        if (!ps.isPlaying) continue;
                        var emission = ps.emission;
                        if (!emission.enabled) continue;
                        ++count;
                        // At most 8 names are kept, as "env/system", while the count keeps rising.
                        if (names != null && names.Count < 8) names.Add($"{env.m_name}/{ps.name}");
                        if (stop)
                        {
                            // With emission disabled, a later count skips this system at the
                            // emission check even if it plays again.
                            emission.enabled = false;
                            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                        }
                    }
                }
            }
        }
        catch { }
        return count;
    }

    /// <summary>
    /// True only when the current environment is named Clear and no non-Clear precipitation system
    /// is still emitting.
    /// </summary>
    public static bool PhotoWeatherClear() => CurrentEnvName() == "Clear" && ActivePrecipitation() == 0;
}
