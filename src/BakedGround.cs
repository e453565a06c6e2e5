/*
 * Bakes a square grid of islet-local heights once, then, while the component is enabled and baked,
 * keeps it in a static registry that Harmony patches on Heightmap and Plant read. Enabling or
 * disabling pokes the nearby heightmaps so they rebuild. During that rebuild, the ApplyModifiers
 * prefix lifts heightmap points up to the baked surface, and its postfix zeroes paint-mask alpha
 * inside the land radius for masked biomes. A RebuildRenderMesh postfix blends vertex colours
 * toward the islet's biome, and plants within the land radius gain the Ocean flag.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace IslandsOfValheim;

/// <summary>
/// Ground an islet can stand on: a grid of heights sampled once around the
/// islet and pressed into the terrain heightmaps nearby, which are only ever
/// raised. Within the islet's land radius the paint mask is cleared for some
/// biomes, the terrain is tinted to the islet's biome, and plants count as
/// being by the ocean.
/// </summary>
internal class BakedGround : MonoBehaviour
{
    /// <summary>
    /// Shared by every patch and by Covers; entries are null-checked because destroyed components
    /// compare equal to null.
    /// </summary>
    internal static readonly List<BakedGround> Loaded = new();

    // Samples the height function on a grid around the islet, once.
    internal static void Bake(GameObject on, float reach, float landRadius, Heightmap.Biome biome,
        Func<float, float, float> height)
    {
        var g = on.AddComponent<BakedGround>();
        g.biome = (int)biome;
        g.step = 1f;                              // metres per sample
        // Reach is rounded up to whole metres; with reach 10.3, half is 11 and size is 2*11/1+1 =
        // 23 samples, spanning -11..11.
        g.half = Mathf.Ceil(reach);
        g.size = Mathf.RoundToInt(g.half * 2f / g.step) + 1;
        g.land = landRadius;
        g.heights = new float[g.size * g.size];
        for (int z = 0; z < g.size; z++)
        {
            for (int x = 0; x < g.size; x++)
            {
                // Samples are taken in the islet's own axes; Apply rotates world points into this
                // frame before sampling.
                g.heights[z * g.size + x] = height(-g.half + x * g.step, -g.half + z * g.step);
            }
        }
    }

    /// <summary>
    /// Stored row-major at index z*size+x, holding offsets above the islet's own y, which Apply
    /// adds back.
    /// </summary>
    [SerializeField] internal float[] heights;           // row-major, size x size
    [SerializeField] internal int size;
    [SerializeField] internal float half;
    [SerializeField] internal float step = 1f;
    [SerializeField] internal float land;
    [SerializeField] internal int biome;

    void OnEnable()
    {
        // A component with no baked heights is never registered.
        if (heights == null || heights.Length == 0) return;
        Loaded.Add(this);
        // Poking happens after registration, so the rebuild it triggers already finds this ground.
        Poke();
    }

    void OnDisable()
    {
        // Only a ground that was registered triggers a rebuild.
        if (Loaded.Remove(this)) Poke();
    }

    // Makes the heightmaps around the islet rebuild, so the terrain follows it.
    private static readonly List<Heightmap> near = new();

    private void Poke()
    {
        near.Clear();
        // A factor of 1.42 is just over the square root of 2, so the grid's corners are covered at
        // any rotation, with a 4 m margin.
        Heightmap.FindHeightmap(transform.position, half * 1.42f + 4f, near);
        foreach (var h in near)
            if (h != null) h.Poke(0, false);
    }

    internal static bool Covers(Vector3 p)
    {
        foreach (var f in Loaded)
            if (f != null && Utils.DistanceXZ(f.transform.position, p) < f.land) return true;
        return false;
    }

    private float Sample(float x, float z)
    {
        float fx = (x + half) / step;
        float fz = (z + half) / step;
        // Points outside the grid return NaN, which Apply skips.
        if (fx < 0f || fz < 0f || fx > size - 1 || fz > size - 1) return float.NaN;
        // Clamping to size-2 keeps the far edge inside a cell; with size 23 and fx 22, x0 is 21
        // and tx is 1, which yields sample 22. This needs size of at least 2.
        int x0 = Mathf.Min((int)fx, size - 2);
        int z0 = Mathf.Min((int)fz, size - 2);
        float tx = fx - x0;
        float tz = fz - z0;
        float a = heights[z0 * size + x0], b = heights[z0 * size + x0 + 1];
        float c = heights[(z0 + 1) * size + x0], d = heights[(z0 + 1) * size + x0 + 1];
        // Bilinear blend of the four surrounding samples.
        return Mathf.Lerp(Mathf.Lerp(a, b, tx), Mathf.Lerp(c, d, tx), tz);
    }

    internal void Apply(Heightmap map)
    {
        var p = map.transform.position;
        int w = map.m_width;
        float s = map.m_scale;
        // Heightmap vertices run 0..w inclusive, centred on the map's position, so the tile
        // reaches tile metres each way.
        float tile = w * s * 0.5f;
        var c = transform.position;
        float reach = half * 1.42f;
        // Skips maps that the rotated grid cannot reach on either axis.
        if (Mathf.Abs(c.x - p.x) > tile + reach || Mathf.Abs(c.z - p.z) > tile + reach) return;
        var inv = Quaternion.Inverse(transform.rotation);
        float baseY = c.y;
        int raised = 0;
        for (int z = 0; z <= w; z++)
        {
            float az = p.z + (z - w / 2) * s;
            for (int x = 0; x <= w; x++)
            {
                float ax = p.x + (x - w / 2) * s;
                var local = inv * new Vector3(ax - c.x, 0f, az - c.z);
                float v = Sample(local.x, local.z);
                if (float.IsNaN(v)) continue;
                float want = baseY + v;
                // Heights are only ever raised; ground already above the islet surface is kept.
                if (want <= map.GetHeight(x, z)) continue;
                map.SetHeight(x, z, want);
                raised++;
            }
        }
        if (raised > 0)
            Plugin.Debug($"Large islet ground: raised {raised} points of the heightmap at {p:F0}");
    }

    // The biomes whose paint mask is cleared under an islet.
    private static bool MaskedLand(Heightmap.Biome biome)
    {
        switch (biome)
        {
            case Heightmap.Biome.AshLands:
            case Heightmap.Biome.Mistlands:
                return true;
        }
        // AshLands, Mistlands and DeepNorth are masked.
        return biome == Heightmap.Biome.DeepNorth;
    }

    /// <summary>
    /// Either lookup may come back null, and the patches then skip their work.
    /// </summary>
    private static readonly FieldInfo paintMask = AccessTools.Field(typeof(Heightmap), "m_paintMask");
    private static readonly FieldInfo renderMesh = AccessTools.Field(typeof(Heightmap), "m_renderMesh");

    [HarmonyPatch(typeof(Heightmap), "ApplyModifiers")]
    private static class GroundPatch
    {
        private static void Prefix(Heightmap __instance)
        {
            // Every registered ground raises this map before the original method runs.
            if (Loaded.Count == 0) return;
            foreach (var f in Loaded)
                if (f != null) f.Apply(__instance);
        }

        private static void Postfix(Heightmap __instance)
        {
            if (Loaded.Count == 0 || paintMask == null) return;
            var mask = paintMask.GetValue(__instance) as Texture2D;
            if (mask == null) return;
            var p = __instance.transform.position;
            float scale = __instance.m_scale;
            float tile = __instance.m_width * scale * 0.5f;
            bool changed = false;
            Color[] pixels = null;
            foreach (var f in Loaded)
            {
                if (f == null || !MaskedLand((Heightmap.Biome)f.biome)) continue;
                var c = f.transform.position;
                if (Mathf.Abs(c.x - p.x) > tile + f.land || Mathf.Abs(c.z - p.z) > tile + f.land) continue;
                // Pixels are read once, lazily, shared by all grounds and written back in a single
                // upload.
                if (pixels == null) pixels = mask.GetPixels();
                int w = mask.width, h = mask.height;
                for (int z = 0; z < h; z++)
                    for (int x = 0; x < w; x++)
                    {
                        // Maps pixel columns 0..w-1 across the full tile width; Max keeps a
                        // one-pixel mask from dividing by zero.
                        float ax = p.x - tile + x * (tile * 2f) / Mathf.Max(1, w - 1);
                        float az = p.z - tile + z * (tile * 2f) / Mathf.Max(1, h - 1);
                        if (Utils.DistanceXZ(c, new Vector3(ax, 0f, az)) > f.land) continue;
                        int i = z * w + x;
                        // Pixels that are already clear do not count as a change, so a mask that
                        // is already cleared is not uploaded again.
                        if (pixels[i].a == 0f) continue;
                        pixels[i].a = 0f;
                        changed = true;
                    }
            }
            if (!changed) return;
            mask.SetPixels(pixels);
            mask.Apply(false);
        }
    }

    [HarmonyPatch(typeof(Heightmap), "RebuildRenderMesh")]
    private static class ColourPatch
    {
        private static void Postfix(Heightmap __instance)
        {
            if (Loaded.Count == 0 || renderMesh == null) return;
            var p = __instance.transform.position;
            float tile = __instance.m_width * __instance.m_scale * 0.5f;
            bool any = false;
            // A cheap bounds test runs before the mesh is read at all.
            foreach (var f in Loaded)
                if (f != null && f.biome != (int)Heightmap.Biome.None &&
                    Mathf.Abs(f.transform.position.x - p.x) < tile + f.land &&
                    Mathf.Abs(f.transform.position.z - p.z) < tile + f.land) { any = true; break; }
            if (!any) return;
            var mesh = renderMesh.GetValue(__instance) as Mesh;
            if (mesh == null) return;
            var verts = mesh.vertices;
            var colors = mesh.colors32;
            // Nothing is done unless the mesh has one colour per vertex.
            if (colors == null || colors.Length != verts.Length) return;
            bool changed = false;
            for (int i = 0; i < verts.Length; i++)
            {
                var w = __instance.transform.TransformPoint(verts[i]);
                foreach (var f in Loaded)
                {
                    if (f == null || f.biome == (int)Heightmap.Biome.None) continue;
                    var d = Utils.DistanceXZ(f.transform.position, w);
                    if (d > f.land) continue;
                    // Blends into the islet's biome colour over the last 12 m.
                    var t = Mathf.Clamp01((f.land - d) / 12f);
                    colors[i] = Color32.Lerp(colors[i],
                        Heightmap.GetBiomeColor((Heightmap.Biome)f.biome), t);
                    changed = true;
                    // The first covering ground decides the vertex colour.
                    break;
                }
            }
            if (changed) mesh.colors32 = colors;
        }
    }

    [HarmonyPatch(typeof(Plant), "UpdateHealth")]
    private static class PlantPatch
    {
        // Plants standing on islet ground also accept the ocean biome.
        private static void Prefix(Plant __instance)
        {
            // Plants that already accept the ocean are left alone.
            if ((__instance.m_biome & Heightmap.Biome.Ocean) != 0) return;
            if (!BakedGround.Covers(__instance.transform.position)) return;
            // The flag is set on the plant instance and stays set afterwards.
            __instance.m_biome |= Heightmap.Biome.Ocean;
        }
    }
}
