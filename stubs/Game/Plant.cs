// Stand-in for the host game's Plant: a sapling that checks now and then whether it can grow where it stands (its biome).
using System.Runtime.CompilerServices;
using UnityEngine;

public class Plant : MonoBehaviour
{
    public enum Status
    {
        Healthy,
        NoSun,
        NotEnoughSpace,
        WrongBiome,
        NotCultivated,
    }

    public Heightmap.Biome m_biome;
    public Status m_status;
    public float m_checkInterval = 10f;
    public float m_untilCheck;
    public double m_plantedAt = -1.0;

    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void Update()
    {
        if (m_plantedAt < 0.0) m_plantedAt = TimeSeconds();
        m_untilCheck -= Time.deltaTime;
        if (m_untilCheck > 0f) return;
        m_untilCheck = m_checkInterval;
        UpdateHealth(TimeSeconds() - m_plantedAt);
    }

    private static double TimeSeconds() => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;

    // Never inlined, so a Harmony patch on it holds at every call.

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateHealth(double timeSincePlanted)
    {
        Heightmap.Biome here = WorldGenerator.instance ? WorldGenerator.instance.GetBiome(transform.position) : Heightmap.Biome.None;
        m_status = (here & m_biome) != 0 ? Status.Healthy : Status.WrongBiome;
    }
}
