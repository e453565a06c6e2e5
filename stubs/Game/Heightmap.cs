// Stand-in for the host game's Heightmap: a zone's terrain grid. It samples the world's height (WorldGenerator), applies the
// terrain modifiers around it (ApplyModifiers), builds its render mesh and paint mask (RebuildRenderMesh) and a terrain collider
// over that mesh; Poke rebuilds it.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512,
        All = Meadows | Swamp | Mountain | BlackForest | Plains | AshLands | DeepNorth | Ocean | Mistlands,
    }

    [Flags]
    public enum BiomeArea
    {
        Edge = 1,
        Median = 2,
        Everything = Edge | Median,
    }

    public static List<Heightmap> s_heightmaps = new List<Heightmap>();

    // Vertices per side are m_width + 1, m_scale metres apart, centred on the transform.
    public int m_width = 32;
    public float m_scale = 2f;
    public Material m_material;

    // Heights in world units, row by row (z, then x).
    public float[] m_heights;
    public Texture2D m_paintMask;
    public Mesh m_renderMesh;
    // The ground others stand on and cast rays at: a terrain-layer collider over the rebuilt mesh.
    public MeshCollider m_collider;
    public bool m_dirty;

    public void Awake()
    {
        s_heightmaps.Add(this);
    }

    public void Start()
    {
        if (m_heights == null) Regenerate();
    }

    public void OnDestroy()
    {
        s_heightmaps.Remove(this);
    }

    public void Update()
    {
        if (!m_dirty) return;
        m_dirty = false;
        Regenerate();
    }

    // The host rebuilds a heightmap when the ground under it has been changed: now, or on its next update.
    public void Poke(bool delayed = false)
    {
        if (delayed) m_dirty = true;
        else Regenerate();
    }

    public void Regenerate()
    {
        Generate();
        ApplyModifiers();
        RebuildRenderMesh();
        if (m_collider == null)
        {
            gameObject.layer = LayerMask.NameToLayer("terrain");
            m_collider = gameObject.AddComponent<MeshCollider>();
        }
        m_collider.sharedMesh = m_renderMesh;
    }

    // The world's own ground.
    public void Generate()
    {
        int side = m_width + 1;
        if (m_heights == null || m_heights.Length != side * side) m_heights = new float[side * side];
        WorldGenerator world = WorldGenerator.instance;
        Vector3 c = transform.position;
        for (int z = 0; z < side; z++)
            for (int x = 0; x < side; x++)
            {
                Vector3 p = VertexWorldXZ(c, x, z);
                m_heights[z * side + x] = world ? world.GetHeight(p.x, p.z) : 0f;
            }
    }

    // Levels the ground under every live terrain modifier that reaches this heightmap, lowest sort order first.
    // Never inlined, so a Harmony patch on it holds at every call.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyModifiers()
    {
        if (m_heights == null) return;
        List<TerrainModifier> modifiers = new List<TerrainModifier>(TerrainModifier.s_instances);
        modifiers.Sort((a, b) => a.m_sortOrder.CompareTo(b.m_sortOrder));
        int side = m_width + 1;
        Vector3 c = transform.position;
        float extent = m_width * m_scale * 0.5f;
        foreach (TerrainModifier modifier in modifiers)
        {
            if (modifier == null || !modifier.m_level) continue;
            Vector3 at = modifier.transform.position;
            float radius = modifier.m_levelRadius;
            if (Mathf.Abs(at.x - c.x) > extent + radius || Mathf.Abs(at.z - c.z) > extent + radius) continue;
            float level = at.y + modifier.m_levelOffset;
            for (int z = 0; z < side; z++)
                for (int x = 0; x < side; x++)
                    if (modifier.Covers(VertexWorldXZ(c, x, z), radius)) m_heights[z * side + x] = level;
        }
    }

    // The render mesh (vertices relative to the transform, coloured by biome) and a clear paint mask.
    // Never inlined, so a Harmony patch on it holds at every call.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RebuildRenderMesh()
    {
        if (m_heights == null) return;
        int side = m_width + 1;
        Vector3 c = transform.position;
        WorldGenerator world = WorldGenerator.instance;
        var vertices = new Vector3[side * side];
        var colours = new Color32[side * side];
        for (int z = 0; z < side; z++)
            for (int x = 0; x < side; x++)
            {
                int i = z * side + x;
                Vector3 p = VertexWorldXZ(c, x, z);
                vertices[i] = new Vector3(p.x - c.x, m_heights[i] - c.y, p.z - c.z);
                colours[i] = GetBiomeColor(world ? world.GetBiome(p.x, p.z) : Biome.Ocean);
            }
        var triangles = new int[m_width * m_width * 6];
        int t = 0;
        for (int z = 0; z < m_width; z++)
            for (int x = 0; x < m_width; x++)
            {
                int i = z * side + x;
                triangles[t++] = i;
                triangles[t++] = i + side;
                triangles[t++] = i + 1;
                triangles[t++] = i + 1;
                triangles[t++] = i + side;
                triangles[t++] = i + side + 1;
            }
        if (m_renderMesh == null) m_renderMesh = new Mesh { name = "Terrain mesh" };
        m_renderMesh.vertices = vertices;
        m_renderMesh.colors32 = colours;
        m_renderMesh.triangles = triangles;
        if (m_paintMask == null)
        {
            m_paintMask = new Texture2D(m_width, m_width) { name = "_PaintMask" };
            var pixels = new Color[m_width * m_width];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color(0f, 0f, 0f, 1f);
            m_paintMask.SetPixels(pixels);
            m_paintMask.Apply(false);
        }
    }

    private Vector3 VertexWorldXZ(Vector3 centre, int x, int z) =>
        new Vector3(centre.x + (x - m_width / 2) * m_scale, 0f, centre.z + (z - m_width / 2) * m_scale);

    public float GetHeight(int x, int y) => m_heights[y * (m_width + 1) + x];

    public void SetHeight(int x, int y, float h) => m_heights[y * (m_width + 1) + x] = h;

    public bool IsPointInside(Vector3 point, float radius = 0f)
    {
        float extent = m_width * m_scale * 0.5f;
        Vector3 c = transform.position;
        return point.x + radius >= c.x - extent && point.x - radius <= c.x + extent &&
               point.z + radius >= c.z - extent && point.z - radius <= c.z + extent;
    }

    // The ground height at a world point, read between the four nearest vertices.
    public bool GetWorldHeight(Vector3 worldPos, out float height)
    {
        height = 0f;
        if (m_heights == null || !IsPointInside(worldPos)) return false;
        Vector3 c = transform.position;
        float fx = (worldPos.x - c.x) / m_scale + m_width / 2;
        float fz = (worldPos.z - c.z) / m_scale + m_width / 2;
        int ix = Mathf.Clamp((int)fx, 0, m_width - 1), iz = Mathf.Clamp((int)fz, 0, m_width - 1);
        float tx = Mathf.Clamp01(fx - ix), tz = Mathf.Clamp01(fz - iz);
        float a = GetHeight(ix, iz), b = GetHeight(ix + 1, iz);
        float d = GetHeight(ix, iz + 1), e = GetHeight(ix + 1, iz + 1);
        height = Mathf.Lerp(Mathf.Lerp(a, b, tx), Mathf.Lerp(d, e, tx), tz);
        return true;
    }

    public Biome GetBiome(Vector3 point) => WorldGenerator.instance ? WorldGenerator.instance.GetBiome(point) : Biome.Ocean;

    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (Heightmap heightmap in s_heightmaps)
            if (heightmap != null && heightmap.IsPointInside(point)) return heightmap;
        return null;
    }

    public static void FindHeightmap(Vector3 point, float radius, List<Heightmap> heightmaps)
    {
        foreach (Heightmap heightmap in s_heightmaps)
            if (heightmap != null && heightmap.IsPointInside(point, radius)) heightmaps.Add(heightmap);
    }

    // The vertex colour that tells the terrain shader which biome's ground to draw.
    public static Color32 GetBiomeColor(Biome biome)
    {
        switch (biome)
        {
            case Biome.Meadows: return new Color32(0, 0, 0, 0);
            case Biome.Swamp: return new Color32(255, 0, 0, 0);
            case Biome.Mountain: return new Color32(0, 255, 0, 0);
            case Biome.BlackForest: return new Color32(0, 0, 255, 0);
            case Biome.Plains: return new Color32(0, 0, 0, 255);
            case Biome.AshLands: return new Color32(255, 0, 0, 255);
            case Biome.DeepNorth: return new Color32(0, 255, 0, 255);
            case Biome.Mistlands: return new Color32(0, 0, 255, 255);
            case Biome.Ocean: return new Color32(255, 255, 0, 0);
            default: return new Color32(0, 0, 0, 0);
        }
    }
}
