// Stand-in for the host game's Floating and LiquidType: the surface of the water (the world's water level everywhere).
using UnityEngine;

public enum LiquidType
{
    Water,
    Tar,
    All = 10,
}

public class Floating : MonoBehaviour
{
    public float m_waterLevelOffset;

    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All) =>
        ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : WorldGenerator.waterLevel;
}
