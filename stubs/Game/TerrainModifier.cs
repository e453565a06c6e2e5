// Stand-in for the host game's TerrainModifier: levels (and nominally smooths / paints) the ground around it; live ones are applied by Heightmap.ApplyModifiers.
using System.Collections.Generic;
using UnityEngine;

public class TerrainModifier : MonoBehaviour
{
    public enum PaintType
    {
        Dirt,
        Cultivate,
        Paved,
        Reset,
        ClearVegetation,
    }

    public static List<TerrainModifier> s_instances = new List<TerrainModifier>();

    public int m_sortOrder;
    public bool m_square = true;
    public bool m_level;
    public float m_levelRadius = 2f;
    public float m_levelOffset;
    public bool m_smooth;
    public float m_smoothRadius = 2f;
    public bool m_paintCleared = true;
    public bool m_paintHeightCheck;
    public PaintType m_paintType;
    public float m_paintRadius = 2f;

    public void OnEnable()
    {
        s_instances.Add(this);
        PokeHeightmaps();
    }

    public void OnDisable()
    {
        if (s_instances.Remove(this)) PokeHeightmaps();
    }

    public float GetRadius() => Mathf.Max(m_level ? m_levelRadius : 0f, Mathf.Max(m_smooth ? m_smoothRadius : 0f, m_paintRadius));

    // Whether a world point (only x and z count) lies within the radius, as a square turned with the modifier or a circle.
    public bool Covers(Vector3 point, float radius)
    {
        Vector3 offset = point - transform.position;
        offset.y = 0f;
        if (!m_square) return offset.sqrMagnitude <= radius * radius;
        Vector3 local = Quaternion.Inverse(transform.rotation) * offset;
        return Mathf.Abs(local.x) <= radius && Mathf.Abs(local.z) <= radius;
    }

    public void PokeHeightmaps()
    {
        var heightmaps = new List<Heightmap>();
        Heightmap.FindHeightmap(transform.position, GetRadius() + 1f, heightmaps);
        foreach (Heightmap heightmap in heightmaps) heightmap.Poke(true);
    }
}
