// Stand-in for the game's EnvMan (game): the day clock read from the network time, time skipping and the weather pick.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public Light m_dirLight;
    public MeshRenderer m_clouds;
    public long m_dayLengthSec = 1200L;
    public long m_environmentDuration = 20L;
    public float m_sunHorizonTransitionH = 0.08f;
    public float m_sunHorizonTransitionL = 0.02f;
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public List<BiomeEnvSetup> m_biomes = new List<BiomeEnvSetup>();

    private bool m_skipTime;
    private double m_skipToTime;
    private double m_timeSkipSpeed = 1.0;
    private double m_totalSeconds;
    private float m_smoothDayFraction;
    private long m_environmentPeriod = -1L;
    private EnvSetup m_currentEnv;
    private Vector3 m_windDir = Vector3.forward;

    private void Awake() { instance = this; }

    private void OnDestroy() { if (instance == this) instance = null; }

    private void Update()
    {
        if (ZNet.instance == null) return;
        m_totalSeconds = ZNet.instance.GetTimeSeconds();
        if (m_skipTime)
        {
            m_totalSeconds = System.Math.Min(m_skipToTime, m_totalSeconds + m_timeSkipSpeed * Time.deltaTime);
            ZNet.instance.SetNetTime(m_totalSeconds);
            if (m_totalSeconds >= m_skipToTime) m_skipTime = false;
        }
        double len = m_dayLengthSec > 0L ? m_dayLengthSec : 1200.0;
        m_smoothDayFraction = RescaleDayFraction((float)(m_totalSeconds % len / len));
        long period = (long)m_totalSeconds / System.Math.Max(1L, m_environmentDuration);
        if (period != m_environmentPeriod || m_currentEnv == null)
        {
            m_environmentPeriod = period;
            m_currentEnv = PickEnvironment(period);
        }
        if (m_currentEnv == null) return;
        float day = Mathf.Clamp01(1f - Mathf.Abs(m_smoothDayFraction - 0.5f) / 0.25f);
        SetEnv(m_currentEnv, day, 1f - day, 0f, 0f, Time.deltaTime);
    }

    private EnvSetup PickEnvironment(long period)
    {
        List<EnvEntry> available = null;
        Player p = Player.m_localPlayer;
        if (p != null && WorldGenerator.instance != null)
            available = GetAvailableEnvironments(WorldGenerator.instance.GetBiomeSector(p.transform.position, false));
        if (available == null || available.Count == 0) return m_environments.Count > 0 ? m_environments[0] : null;
        Random.State saved = Random.state;
        Random.InitState((int)period);
        EnvSetup env = SelectWeightedEnvironment(available);
        Random.state = saved;
        return env;
    }

    public List<EnvEntry> GetAvailableEnvironments(BiomeSector sector)
    {
        foreach (BiomeEnvSetup b in m_biomes)
        {
            if (b == null || (b.m_biome & sector.Biome) == 0) continue;
            foreach (EnvEntry e in b.m_environments)
                if (e.m_env == null) e.m_env = m_environments.Find(x => x != null && x.m_name == e.m_environment);
            return b.m_environments;
        }
        return null;
    }

    private EnvSetup SelectWeightedEnvironment(List<EnvEntry> environments)
    {
        if (environments == null || environments.Count == 0) return null;
        return environments[Random.Range(0, environments.Count)].m_env;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetEnv(EnvSetup env, float dayInt, float nightInt, float morningInt, float eveningInt, float dt)
    {
        RenderSettings.fogDensity = env.m_fogDensityDay * dayInt + env.m_fogDensityNight * nightInt
            + env.m_fogDensityMorning * morningInt + env.m_fogDensityEvening * eveningInt;
        RenderSettings.fogColor = env.m_fogColorDay * dayInt + env.m_fogColorNight * nightInt
            + env.m_fogColorMorning * morningInt + env.m_fogColorEvening * eveningInt;
        RenderSettings.ambientLight = Color.Lerp(env.m_ambColorNight, env.m_ambColorDay, dayInt);
        if (m_dirLight != null)
            m_dirLight.intensity = env.m_lightIntensityDay * dayInt + env.m_lightIntensityNight * nightInt;
    }

    public EnvSetup GetCurrentEnvironment() => m_currentEnv;
    public float GetDayFraction() => m_smoothDayFraction;
    public bool IsTimeSkipping() => m_skipTime;

    /// <summary>
    /// The wind direction stays forward in this stub, unlike the game, where it changes with the
    /// weather.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetWindDir() => m_windDir;

    /// <summary>
    /// This stub returns the fraction unchanged, unlike the game, which stretches the daytime part
    /// of the day.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private float RescaleDayFraction(float fraction) => fraction;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetDay(double time) => (int)(time / (m_dayLengthSec > 0L ? m_dayLengthSec : 1200L));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetDay() => GetDay(ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : m_totalSeconds);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetCurrentDay() => GetDay(m_totalSeconds);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public double GetMorningStartSec(int day) => day * (double)m_dayLengthSec + m_dayLengthSec * 0.15;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SkipToMorning()
    {
        double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : m_totalSeconds;
        double morning = GetMorningStartSec(GetDay(now));
        if (morning <= now) morning = GetMorningStartSec(GetDay(now) + 1);
        m_skipTime = true;
        m_skipToTime = morning;
        m_timeSkipSpeed = (morning - now) / 12.0;
    }
}
