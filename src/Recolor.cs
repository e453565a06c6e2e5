/*
 * Makes recoloured copies of materials, textures and icon sprites. A Shift maps one pixel colour
 * to another, and ToHue, Pale and Lift each build one as a closure over their arguments. Item
 * walks a prefab's renderers, armour material and icons. Material clones each material and swaps
 * the textures in the listed properties for shifted copies from Texture, which caches one copy per
 * source and shift. Copy reads any texture back through a temporary RenderTexture, and Apply runs
 * the shift on every pixel. Nothing happens without a graphics device.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace IslandsOfValheim;

internal static class Recolor
{
    /// <summary>
    /// Each shift built here copies the input alpha onto its result.
    /// </summary>
    internal delegate Color Shift(Color c);

    /// <summary>
    /// Replaces the hue, moves saturation 60% toward the target and scales value. For example,
    /// saturation 0.5 with a target of 0.3 becomes 0.38. Greyish (saturation below 0.12) or
    /// near-black pixels are returned unchanged.
    /// </summary>
    internal static Shift ToHue(float hue, float saturation, float value) => c =>
    {
        Color.RGBToHSV(c, out float _, out float sat, out float val);
        if (sat < 0.12f || val < 0.06f) return c;       // stone

        Color shifted = Color.HSVToRGB(hue,
            Mathf.Clamp01(Mathf.Lerp(sat, saturation, 0.6f)), Mathf.Clamp01(val * value));
        shifted.a = c.a;
        return shifted;
    };

    /// <summary>
    /// Keeps the hue and multiplies both saturation and value.
    /// </summary>
    internal static Shift Pale(float saturation, float value) => c =>
    {
        Color.RGBToHSV(c, out float hue, out float sat, out float val);
        Color shifted = Color.HSVToRGB(hue, sat * saturation, Mathf.Clamp01(val * value));
        shifted.a = c.a;
        return shifted;
    };

    /// <summary>
    /// Sets hue and saturation outright, then raises value toward 1 by 80% of lift times the
    /// remaining gap. For example, value 0.5 with lift 0.5 gives 0.5 + 0.5*0.5*0.8 = 0.7.
    /// </summary>
    internal static Shift Lift(float hue, float saturation, float lift) => c =>
    {
        Color.RGBToHSV(c, out float _, out float sat, out float val);
        Color shifted = Color.HSVToRGB(hue, saturation, Mathf.Clamp01(val + lift * (1f - val) * 0.8f));
        shifted.a = c.a;
        return shifted;
    };

    /// <summary>
    /// A Null device type means no GPU is present, as in a headless run, so the blits in Copy could
    /// not work.
    /// </summary>
    private static bool CanRender => SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null;

    internal static void Item(GameObject prefab, ItemDrop.ItemData.SharedData shared, Shift shift)
    {
        if (!CanRender || shift == null) return;

        try
        {
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers keep their materials.
                if (renderer is ParticleSystemRenderer) continue;
                Material[] materials = renderer.sharedMaterials;
                // sharedMaterials hands back a copy of the array, so the edited array must be
                // assigned back.
                for (int i = 0; i < materials.Length; i++) materials[i] = Material(materials[i], shift);
                renderer.sharedMaterials = materials;
            }

            if (shared.m_armorMaterial != null)
                shared.m_armorMaterial = Material(shared.m_armorMaterial, shift);

            if (shared.m_icons != null)
                for (int i = 0; i < shared.m_icons.Length; i++)
                    shared.m_icons[i] = Icon(shared.m_icons[i], shift);
        }
        catch (Exception ex)
        {
            // Changes made before the failure stay in place; only a warning is logged.
            Plugin.Log.LogWarning($"Could not recolour {prefab.name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Each call makes a fresh clone, so only textures are shared between calls. A null slot stays
    /// null.
    /// </summary>
    internal static Material Material(Material source, Shift shift)
    {
        if (source == null) return null;

        Material clone = new Material(source);
        clone.name = source.name + "_IoV";

        foreach (string property in textureNames)
        {
            if (!clone.HasProperty(property)) continue;
            Texture texture = clone.GetTexture(property);
            if (texture != null) clone.SetTexture(property, Texture(texture, shift));
        }
        return clone;
    }

    /// <summary>
    /// Keyed by source texture and shift, so a texture is recoloured once for each shift that
    /// uses it.
    /// </summary>
    private static readonly Dictionary<(Texture, Shift), Texture2D> textures = new Dictionary<(Texture, Shift), Texture2D>();

    /// <summary>
    /// Only these properties are recoloured; any other texture slot keeps its original.
    /// </summary>
    private static readonly string[] textureNames = { "_MainTex", "_ChestTex", "_LegsTex" };

    /// <summary>
    /// The cache key uses the delegate instance, so two shifts built from the same numbers are
    /// separate keys and each gets its own copy.
    /// </summary>
    private static Texture2D Texture(Texture source, Shift shift)
    {
        if (textures.TryGetValue((source, shift), out Texture2D cached)) return cached;

        Texture2D copy = Copy(source, new Rect(0, 0, source.width, source.height), true);
        Apply(copy, shift);
        copy.name = source.name + "_IoV";
        copy.wrapMode = source.wrapMode;
        copy.filterMode = source.filterMode;
        copy.anisoLevel = source.anisoLevel;
        // Rebuilds mipmaps from the shifted pixels and drops the CPU-side copy, which leaves the
        // texture no longer readable.
        copy.Apply(true, true);

        textures[(source, shift)] = copy;
        return copy;
    }

    /// <summary>
    /// Copies only the sprite's rectangle out of its texture and centres the pivot. The result is
    /// not cached, so each call makes a new texture.
    /// </summary>
    internal static Sprite Icon(Sprite source, Shift shift)
    {
        if (source == null) return null;
        Rect rect = source.textureRect;
        Texture2D copy = Copy(source.texture, rect, false);
        Apply(copy, shift);
        copy.Apply(false, true);

        Sprite sprite = Sprite.Create(copy, new Rect(0, 0, copy.width, copy.height),
            new Vector2(0.5f, 0.5f), source.pixelsPerUnit);
        sprite.name = source.name + "_IoV";
        return sprite;
    }

    /// <summary>
    /// GetPixels needs a readable texture; the copies from Copy remain readable until their final
    /// Apply.
    /// </summary>
    private static void Apply(Texture2D texture, Shift shift)
    {
        Color[] pixels = texture.GetPixels();
        for (int i = 0; i < pixels.Length; i++) pixels[i] = shift(pixels[i]);
        texture.SetPixels(pixels);
    }

    /// <summary>
    /// Blitting through a RenderTexture lets unreadable sources be copied. Scale and offset pick
    /// the rectangle in UV space; for example, a 64x64 rect at (128,0) in a 512x512 texture gives a
    /// scale of 0.125 and an offset of (0.25, 0).
    /// </summary>
    internal static Texture2D Copy(Texture source, Rect rect, bool mipmaps)
    {
        // Clamping to at least 1 avoids a zero-sized target.
        int w = Mathf.Max(1, Mathf.RoundToInt(rect.width));
        int h = Mathf.Max(1, Mathf.RoundToInt(rect.height));

        RenderTexture target = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        Vector2 scale = new Vector2(rect.width / source.width, rect.height / source.height);
        Vector2 offset = new Vector2(rect.x / source.width, rect.y / source.height);
        Graphics.Blit(source, target, scale, offset);

        // The active render target is swapped only for ReadPixels and then restored.
        RenderTexture previous = RenderTexture.active;
        RenderTexture.active = target;
        Texture2D copy = new Texture2D(w, h, TextureFormat.RGBA32, mipmaps);
        copy.ReadPixels(new Rect(0, 0, w, h), 0, 0);
        RenderTexture.active = previous;
        RenderTexture.ReleaseTemporary(target);
        return copy;
    }
}
