// Stand-in for the host game's EnvMan: the time of day (from the network clock) and the weathers (environments),
// with a forced weather that overrides the usual one.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public long m_dayLengthSec = 1200L;
    public float m_transitionDuration = 2f;
    public bool m_debugTimeOfDay;
    public float m_debugTime = 0.5f;
    public string m_forceEnv = "";
    public EnvSetup m_currentEnv;

    // The host registers its base weathers on waking.
    // Never inlined, so a Harmony patch on it holds at every call.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        if (m_environments.Count == 0)
        {
            AppendEnvironment(new EnvSetup { m_name = "Clear", m_default = true, m_musicMorning = "morning", m_musicEvening = "evening" });
            AppendEnvironment(new EnvSetup { m_name = "Twilight_Clear", m_isCold = true, m_auroraIntensityNight = 1f, m_auroraIntensityEvening = 0.3f, m_auroraColors = new Gradient() });
            AppendEnvironment(new EnvSetup { m_name = "Misty", m_fogDensityDay = 0.05f, m_fogDensityNight = 0.05f });
            AppendEnvironment(new EnvSetup { m_name = "LightRain", m_isWet = true, m_rainCloudAlpha = 0.5f });
            AppendEnvironment(new EnvSetup { m_name = "Rain", m_isWet = true, m_rainCloudAlpha = 1f });
            AppendEnvironment(new EnvSetup { m_name = "ThunderStorm", m_isWet = true, m_rainCloudAlpha = 1f, m_windMin = 0.6f });
            AppendEnvironment(new EnvSetup { m_name = "SnowStorm", m_isFreezing = true, m_snowBuildup = 1f, m_windMin = 0.6f });
            AppendEnvironment(new EnvSetup { m_name = "Crypt", m_alwaysDark = true, m_ambientList = "crypt" });
            AppendEnvironment(new EnvSetup { m_name = "SunkenCrypt", m_alwaysDark = true, m_isWet = true, m_ambientList = "sunkencrypt" });
        }
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void Update()
    {
        // Only the forced weather or the default one is picked here, with the default being the
        // first marked m_default, else the first in the list. The game's EnvMan instead picks the
        // weather from the current biome's environments on a timed schedule. So in this stub the
        // weather never changes unless SetForceEnvironment is called.
        m_currentEnv = GetEnv(m_forceEnv) ?? GetDefaultEnv();
    }

    public void AppendEnvironment(EnvSetup env) => m_environments.Add(env);

    public EnvSetup GetEnv(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        foreach (EnvSetup env in m_environments)
            if (env.m_name == name) return env;
        return null;
    }

    public EnvSetup GetDefaultEnv()
    {
        foreach (EnvSetup env in m_environments)
            if (env.m_default) return env;
        return m_environments.Count > 0 ? m_environments[0] : null;
    }

    // "" (or null) gives back the usual weather.
    public void SetForceEnvironment(string env)
    {
        m_forceEnv = env ?? "";
        Update();
    }

    public EnvSetup GetCurrentEnvironment() => m_currentEnv ?? GetEnv(m_forceEnv) ?? GetDefaultEnv();

    public double GetTimeSeconds() => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;

    public float GetDayFraction()
    {
        if (m_debugTimeOfDay) return m_debugTime;
        double time = GetTimeSeconds();
        return (float)(time % m_dayLengthSec / m_dayLengthSec);
    }

    public int GetDay() => GetDay(GetTimeSeconds());

    public int GetDay(double time) => (int)(time / m_dayLengthSec);

    public static bool IsNight()
    {
        if (instance == null) return false;
        float fraction = instance.GetDayFraction();
        return fraction <= 0.25f || fraction >= 0.75f;
    }

    public static bool IsDay() => !IsNight();

    public static bool IsDaylight()
    {
        EnvSetup env = instance != null ? instance.GetCurrentEnvironment() : null;
        return (env == null || !env.m_alwaysDark) && IsDay();
    }

    public static bool IsWet()
    {
        EnvSetup env = instance != null ? instance.GetCurrentEnvironment() : null;
        return env != null && env.m_isWet;
    }
}
