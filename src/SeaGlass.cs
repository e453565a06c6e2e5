using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using static Heightmap;

/**
 * The materials and textures of Ægir's hall under the sea.
 *
 * SEAGLASS (the windows and the glass floor). Each pane's uvs are worked out again every frame from
 * its own corners, so the water drawn on it drifts slowly across the glass.
 */
namespace IslandsOfValheim
{
  /** Dark glass and light under it, the one material apart from the hall's own so their queues can set the order. */
  internal class SeaGlass : MonoBehaviour
  {
    private static Material window;
    private static Material door;
    private static Texture2D ripple;
    private static Texture2D deep;
    private static Texture2D bed;
    private static Texture2D above;
    private Mesh[] meshes;
    private Vector3[][] corners;
    private Vector2[][] uvs;
    private static Material surface;
    private static Texture2D shaftTex;
    private static Texture2D bubbleTex;

    public float width = 4f;
    public float height = 4f;
    public float tile = 3.5f;

    private static readonly Dictionary<int, Material> shafts = new Dictionary<int, Material>();
    internal static readonly Color FogColour = new Color(0.025f, 0.12f, 0.14f);
    internal static readonly Color LidColour = new Color(0.13f, 0.4f, 0.44f);
    internal static readonly Color ShaftColour = new Color(0.7f, 0.95f, 1f);
    internal static readonly Color ShaftGold = new Color(1f, 0.86f, 0.5f);

    private void Start()
    {
      MeshFilter[] filters = GetComponentsInChildren<MeshFilter>(true);
      meshes = new Mesh[filters.Length];
      corners = new Vector3[filters.Length][];
      uvs = new Vector2[filters.Length][];
      for (int i = 0; i < filters.Length; i++)
      {
        // MeshFilter.mesh gives this object its own copy of the mesh, so rewriting uvs leaves the
        // shared mesh alone. OnDestroy frees these copies.
        meshes[i] = filters[i].mesh;
        // The vertices are read once. uvs[i] is sized to match and refilled every frame, because
        // mesh.uv needs one entry per vertex.
        corners[i] = meshes[i].vertices;
        uvs[i] = new Vector2[corners[i].Length];
      }
    }

    private void Update()
    {
      if (meshes == null) return;
      float t = Time.time;
      for (int i = 0; i < meshes.Length; i++)
      {
        Mesh mesh = meshes[i];
        if (mesh == null) continue;
        // the first mesh sways and drifts slowly; the others drift faster and at a finer scale.
        float scale = i == 0 ? 1f : 1.6f;
        Vector2 drift = i == 0
          ? new Vector2(Mathf.Sin(t * 0.21f) * 0.08f, t * 0.06f)
          : new Vector2(t * 0.05f, t * 0.035f + Mathf.Sin(t * 0.33f) * 0.05f);
        Vector3[] points = corners[i];
        Vector2[] coords = uvs[i];
        for (int j = 0; j < points.Length; j++)
        {
          // a quad is a unit square sized by width and height; anything else is mapped from above.
          Vector2 place = points.Length == 4
            ? new Vector2((points[j].x + 0.5f) * width, (points[j].y + 0.5f) * height)
            : new Vector2(points[j].x, points[j].z);
          // A quad corner at (0.5, 0.5) with width 4, height 4, tile 3.5 and scale 1 gives place
          // (4, 4) and a uv of about (1.14, 1.14) plus drift.
          coords[j] = place / tile * scale + drift;
        }
        mesh.uv = coords;
      }
    }

    private void OnDestroy()
    {
      if (meshes == null) return;
      foreach (Mesh mesh in meshes)
        if (mesh != null) Object.Destroy(mesh);
    }

    /// <summary>
    /// Each kind is built once and shared. The door is more opaque than the windows, alpha 0.5
    /// against 0.32.
    /// </summary>
    internal static Material Material(bool isDoor)
    {
      if (isDoor && door != null) return door;
      if (!isDoor && window != null) return window;
      Shader shader = ValhallaClouds.Find("Sprites/Default");
      Material material = new Material(shader);
      material.mainTexture = Ripple();
      material.color = isDoor ? new Color(0.5f, 0.9f, 0.95f, 0.5f) : new Color(0.4f, 0.8f, 0.85f, 0.32f);
      // Lower queues draw first: murk and lid at 2600, surface at 2650, shafts at 3000, then this
      // glass at 3050 over the light.
      material.renderQueue = 3050;
      if (isDoor) door = material; else window = material;
      return material;
    }

    private static Texture2D Make(int size, System.Func<float, float, Color> pixel, TextureWrapMode wrap)
    {
      Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, true);
      Color[] colours = new Color[size * size];
      for (int y = 0; y < size; y++)
        for (int x = 0; x < size; x++)
          colours[y * size + x] = pixel.Invoke((x + 0.5f) / size, (y + 0.5f) / size);
      texture.SetPixels(colours);
      texture.Apply(true, false);
      texture.wrapMode = wrap;
      return texture;
    }

    // Perlin noise blended with itself shifted one tile back in each direction, so the pattern
    // meets itself at the texture's edges.
    private static float Tiling(float u, float v, float scale, float seed)
    {
      float aa = Mathf.PerlinNoise(u * scale + seed, v * scale + seed);
      float ba = Mathf.PerlinNoise((u - 1f) * scale + seed, v * scale + seed);
      float ab = Mathf.PerlinNoise(u * scale + seed, (v - 1f) * scale + seed);
      float bb = Mathf.PerlinNoise((u - 1f) * scale + seed, (v - 1f) * scale + seed);
      // At u = 1 the shifted sample reads the same noise that aa reads at u = 0, and likewise for
      // v, so opposite edges match.
      return Mathf.Lerp(Mathf.Lerp(aa, ba, u), Mathf.Lerp(ab, bb, u), v);
    }

    private static Texture2D Ripple()
    {
      if (ripple != null) return ripple;
      ripple = Make(256, (u, v) =>
      {
        // the ripple structure plus bright glints: tiling Perlin at scales 6 and 14 (see Tiling).
        float a = Tiling(u, v, 6f, 3.3f), b = Tiling(u, v, 14f, 8.1f);
        // This is bright only where a is near 0.5 and falls to zero once |a - 0.5| passes 1/6. For
        // example, a = 0.6 gives 0.4² = 0.16.
        float rim = Mathf.Pow(Mathf.Clamp01(1f - Mathf.Abs(a - 0.5f) * 6f), 2f);
        float glint = Mathf.Lerp(0.6f, 1f, b);
        // Alpha spans about 0.2 to 1: a 0.35 base, up to 0.5 from the rim, and ±0.15 from b.
        return new Color(glint, glint, glint, Mathf.Clamp01(0.35f + rim * 0.5f + (b - 0.5f) * 0.3f));
      }, TextureWrapMode.Repeat);
      return ripple;
    }

    internal static Texture2D Deep()
    {
      if (deep != null) return deep;
      // deep and dark at the bottom, brighter towards the top.
      deep = Make(128, (u, v) =>
      {
        float ripples = Tiling(u, v, 5f, 1.7f);
        // The power 1.4 keeps the lower part dark for longer. Halfway up, v = 0.5 blends only 0.38
        // of the way.
        Color colour = Color.Lerp(new Color(0.010f, 0.060f, 0.080f), new Color(0.070f, 0.300f, 0.340f), Mathf.Pow(v, 1.4f));
        return colour * (0.85f + 0.3f * ripples);
      }, TextureWrapMode.Clamp);
      return deep;
    }

    internal static Texture2D Bed()
    {
      if (bed != null) return bed;
      bed = Make(128, (u, v) =>
      {
        float ripples = Tiling(u, v, 9f, 5.2f);
        return Color.Lerp(new Color(0.03f, 0.07f, 0.07f), new Color(0.09f, 0.14f, 0.12f), ripples);
      }, TextureWrapMode.Clamp);
      return bed;
    }

    internal static Texture2D Above()
    {
      if (above != null) return above;
      above = Make(128, (u, v) =>
      {
        float s = Tiling(u, v, 4f, 9.4f);
        float d = Vector2.Distance(new Vector2(u, v), new Vector2(0.5f, 0.5f));
        // The centre is brightest. Beyond a distance of 0.625, only the noise term lifts the
        // colour.
        return Color.Lerp(new Color(0.06f, 0.26f, 0.30f), new Color(0.16f, 0.48f, 0.50f), Mathf.Clamp01(0.6f * (1f - d * 1.6f) + 0.4f * s));
      }, TextureWrapMode.Clamp);
      return above;
    }

    /** The surface, lit from above: Ripple, tinted. */
    internal static Material Surface()
    {
      if (surface != null) return surface;
      surface = new Material(ValhallaClouds.Find("Sprites/Default"));
      surface.mainTexture = Ripple();
      surface.color = new Color(0.55f, 0.92f, 0.95f, 0.55f);
      surface.renderQueue = 2650;
      return surface;
    }

    /** A vertical gradient from the deep through the fog colour at height 0 up to the horizon. */
    internal static Material Murk(float low, float high)
    {
      // Every call builds a new texture and material, and nothing here caches them. This expects
      // low below 0 and high above it.
      Texture2D texture = new Texture2D(4, 256, TextureFormat.RGBA32, false);
      texture.wrapMode = TextureWrapMode.Clamp;
      Color deep = new Color(0.008f, 0.04f, 0.05f), horizon = new Color(0.12f, 0.38f, 0.42f);
      for (int y = 0; y < 256; y++)
      {
        float height = Mathf.Lerp(low, high, (y + 0.5f) / 256f);
        // Below 0 the blend is (height - low) / -low. With low = -20, a height of -10 gives 0.5
        // before SmoothStep.
        Color c = height < 0f ? Color.Lerp(deep, FogColour, Mathf.SmoothStep(0f, 1f, (height - low) / -low))
                              : Color.Lerp(FogColour, horizon, Mathf.Pow(height / high, 1.3f));
        for (int x = 0; x < 4; x++) texture.SetPixel(x, y, c);
      }
      texture.Apply();
      return new Material(ValhallaClouds.Find("Sprites/Default")) { mainTexture = texture, renderQueue = 2600 };
    }

    /// <summary>
    /// Every call makes a new material in the flat LidColour, in the same queue as the murk.
    /// </summary>
    internal static Material Lid()
    {
      return new Material(ValhallaClouds.Find("Sprites/Default"))
      {
        mainTexture = Texture2D.whiteTexture,
        color = LidColour,
        renderQueue = 2600
      };
    }

    /** The shafts of light past each opening, one material per strength in hundredths. */
    internal static Material Shaft(float strength)
    {
      // Strengths are keyed to hundredths, so 0.42 and 0.421 share one material.
      int key = Mathf.RoundToInt(strength * 100f);
      if (shafts.TryGetValue(key, out Material material)) return material;
      if (shaftTex == null)
      {
        // soft at both sides, fading towards the bottom.
        shaftTex = Make(64, (u, v) =>
        {
          float across = Mathf.Sin(u * Mathf.PI);
          // Zero at v = 0, eased in over the first quarter, and full at v = 1.
          float along = Mathf.Pow(v, 1.6f) * Mathf.SmoothStep(0f, 1f, v * 4f);
          return new Color(1f, 1f, 1f, across * across * along);
        }, TextureWrapMode.Clamp);
      }
      material = new Material(ValhallaClouds.Find("Sprites/Default"));
      material.mainTexture = shaftTex;
      material.color = new Color(ShaftColour.r, ShaftColour.g, ShaftColour.b, strength);
      material.renderQueue = 3000;
      shafts[key] = material;
      return material;
    }

    /** Sets every shaft to its own strength times `share`, in `tint` or the usual colour. */
    internal static void ShaftsAt(float share, Color? tint = null)
    {
      Color colour = tint ?? ShaftColour;
      foreach (KeyValuePair<int, Material> shaft in shafts)
        if (shaft.Value != null) shaft.Value.color = new Color(colour.r, colour.g, colour.b, Mathf.Clamp01(shaft.Key / 100f * share));
    }

    /** A ring with a highlight, faintly filled. */
    internal static Texture2D Bubble()
    {
      if (bubbleTex != null) return bubbleTex;
      bubbleTex = Make(32, (u, v) =>
      {
        float r = Vector2.Distance(new Vector2(u, v), new Vector2(0.5f, 0.5f)) * 2f;
        float ring = Mathf.Clamp01(1f - Mathf.Abs(r - 0.8f) * 6f);
        float shine = Mathf.Clamp01(1f - Vector2.Distance(new Vector2(u, v), new Vector2(0.36f, 0.64f)) * 9f);
        // Clear outside the circle. Inside, alpha is at least 0.12, with the ring peaking at r =
        // 0.8 and a highlight up and left of centre.
        return new Color(1f, 1f, 1f, r > 1f ? 0f : Mathf.Max(Mathf.Max(ring, shine), 0.12f));
      }, TextureWrapMode.Clamp);
      return bubbleTex;
    }
  }
}
