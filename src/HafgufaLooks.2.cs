/*
 * Gives a model its Hafgufa look in two independent passes. Dress hangs an unshadowed point light
 * under every transform named Tail3, Tail6 or Tail9, inactive ones included. Colour returns at
 * once without a graphics device. Otherwise it zeroes every LevelEffects level setup, then swaps
 * each renderer's materials for copies: their main texture is the one Paint has recoloured and,
 * where the shader has emission, their emission map is Paint's glow texture. When at least one
 * glow was set, it adds a HafgufaGlow, which finds those materials again by the _HafgufaGlow
 * suffix Paint gives the glow texture.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace IslandsOfValheim
{
    /// <summary>
    /// Hafgufa's looks: soul lights along her tail, and her own two-tone skin painted from
    /// her textures, with a glow in its pale scales where the shader allows it.
    /// </summary>
    internal static class HafgufaLooks
    {
        // Her glowing spots: a soul light in three bones of her tail.
        internal static void Dress(GameObject go)
        {
            foreach (Transform bone in go.GetComponentsInChildren<Transform>(true))
                if (bone.name == "Tail3" || bone.name == "Tail6" || bone.name == "Tail9")
                {
                    GameObject beacon = new GameObject("IoV_HafgufaSoul");
                    // Parenting with worldPositionStays false puts the light at the bone's own
                    // origin, so it moves with that part of the tail.
                    beacon.transform.SetParent(bone, false);
                    Light light = beacon.AddComponent<Light>();
                    light.type = LightType.Point;
                    light.color = RanNet.SoulColour;
                    light.range = 4f;
                    light.intensity = 1.3f;
                    light.shadows = LightShadows.None;
                }
        }

        // Her own skin: each of her textures painted twice from itself, a two-tone colour and a
        // glow that lights only the pale scales.
        internal static void Colour(GameObject go)
        {
            // Not on a headless server: there is nothing to paint.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;

            foreach (LevelEffects level in go.GetComponentsInChildren<LevelEffects>(true))
                if (level.m_levelSetups != null)
                    foreach (LevelEffects.LevelSetup setup in level.m_levelSetups)
                    {
                        Plugin.Debug("Hafgufa: the game's level look (hue " + setup.m_hue + ", saturation " + setup.m_saturation +
                                     ", value " + setup.m_value + ", glow " + setup.m_setEmissiveColor + ") left out");
                        // Setting all three to zero and the emissive flag to false keeps the
                        // setups in their list but leaves them no tint or glow to apply.
                        setup.m_hue = setup.m_saturation = setup.m_value = 0f;
                        setup.m_setEmissiveColor = false;
                    }

            // Each texture is painted once, however many materials share it.
            Dictionary<Texture, Texture2D[]> painted = new Dictionary<Texture, Texture2D[]>();
            bool glowing = false;
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer) continue;
                Material[] materials = r.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    Material original = materials[i];
                    if (original == null || !original.HasProperty("_MainTex") || original.GetTexture("_MainTex") == null) continue;

                    Texture texture = original.GetTexture("_MainTex");
                    Texture2D[] paint;
                    // The cache is keyed by the source texture, so materials sharing one texture
                    // also share one painted pair; it lives only for this call, so calling Colour
                    // again paints afresh.
                    if (!painted.TryGetValue(texture, out paint)) painted[texture] = paint = Paint(texture);

                    // A new material copied from the original, so other objects still using the
                    // shared original keep their look.
                    Material skin = new Material(original);
                    skin.name = original.name + "_Hafgufa";
                    skin.SetTexture("_MainTex", paint[0]);
                    if (skin.HasProperty("_Glossiness"))
                        skin.SetFloat("_Glossiness", Mathf.Max(skin.GetFloat("_Glossiness"), 0.45f));

                    List<string> emissive = new List<string>();
                    for (int p = 0; p < skin.shader.GetPropertyCount(); p++)
                        if (skin.shader.GetPropertyName(p).IndexOf("Emission", System.StringComparison.OrdinalIgnoreCase) >= 0)
                            emissive.Add(skin.shader.GetPropertyName(p));

                    bool glows = skin.HasProperty("_EmissionMap") && skin.HasProperty("_EmissionColor");
                    if (glows)
                    {
                        skin.SetTexture("_EmissionMap", paint[1]);
                        skin.EnableKeyword("_EMISSION");
                        // Starts at 0.35, the same as HafgufaGlow.Low, the bottom of the pulse
                        // that then drives this colour.
                        skin.SetColor("_EmissionColor", Color.white * 0.35f);
                        glowing = true;
                    }

                    Plugin.Debug("Hafgufa's skin " + original.name + " (" + skin.shader.name + ", " + texture.width + "x" + texture.height +
                                 "): two tones" + (glows ? ", its pale scales glowing"
                                                         : ", no glow (its shader has " + (emissive.Count > 0 ? string.Join(", ", emissive.ToArray()) : "no emission") + ")"));
                    materials[i] = skin;
                }
                // Unity's sharedMaterials getter hands back a copy of the array, so the edited
                // array has to be assigned back for the new materials to take effect.
                r.sharedMaterials = materials;
            }

            // The glow pulses, where there is one.
            if (glowing) go.AddComponent<HafgufaGlow>();
        }

        // A texture painted in her tones, deep to pale by each pixel's own light, and a glow of
        // its palest scales in her soul's colour.
        private static Texture2D[] Paint(Texture source)
        {
            Texture2D colour = Recolor.Copy(source, new Rect(0f, 0f, source.width, source.height), true);
            Color[] pixels = colour.GetPixels();

            // The texture's own range of light, sampled: dark end and pale end.
            List<float> lights = new List<float>();
            // Every seventh pixel is enough to estimate the range: a 1024×1024 texture gives about
            // 150,000 samples instead of a million.
            for (int i = 0; i < pixels.Length; i += 7) lights.Add(Light(pixels[i]));
            lights.Sort();
            // The 30th and 92nd percentiles of the sorted light set the dark and pale ends, so a
            // few very dark or very bright pixels do not stretch the range.
            float low = lights[(int)(lights.Count * 0.3f)];
            float high = lights[(int)(lights.Count * 0.92f)];
            // A span of at least 0.05 keeps the division below from blowing up on flat textures.
            if (high - low < 0.05f) high = low + 0.05f;

            Color[] glow = new Color[pixels.Length];
            for (int i = 0; i < pixels.Length; i++)
            {
                float tone = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((Light(pixels[i]) - low) / (high - low)));
                // Tones below 0.6 run from Abyss to Deep and the rest from Deep to Pale: tone 0.3
                // lands halfway between Abyss and Deep, and tone 0.8 halfway between Deep and
                // Pale.
                Color painted = tone < 0.6f ? Color.Lerp(Abyss, Deep, tone / 0.6f) : Color.Lerp(Deep, Pale, (tone - 0.6f) / 0.4f);
                painted.a = pixels[i].a;
                pixels[i] = painted;

                // Only tones above 0.72 glow, and squaring makes the rise soft: tone 0.86 gives
                // bright 0.5 and a quarter of the soul colour, while anything at 0.72 or below
                // gives black.
                float bright = Mathf.Clamp01((tone - 0.72f) / 0.28f);
                Color lit = RanNet.SoulColour * (bright * bright);
                lit.a = 1f;
                glow[i] = lit;
            }

            colour.SetPixels(pixels);
            colour.name = source.name + "_Hafgufa";
            colour.wrapMode = source.wrapMode;
            colour.filterMode = source.filterMode;
            colour.anisoLevel = source.anisoLevel;
            // Builds the mipmaps and releases the readable CPU copy, so these pixels cannot be
            // read back afterwards.
            colour.Apply(true, true);

            Texture2D glowing = new Texture2D(colour.width, colour.height, TextureFormat.RGBA32, true);
            glowing.SetPixels(glow);
            // The _HafgufaGlow suffix is how HafgufaGlow recognises the materials to pulse; with
            // another name the pulse would find nothing.
            glowing.name = source.name + "_HafgufaGlow";
            glowing.wrapMode = source.wrapMode;
            glowing.filterMode = source.filterMode;
            glowing.Apply(true, true);

            Plugin.Debug("Hafgufa's skin painted: its scales' light " + low.ToString("F2") + " to " + high.ToString("F2"));
            return new Texture2D[] { colour, glowing };
        }

        private static float Light(Color c)
        {
            return c.r * 0.3f + c.g * 0.59f + c.b * 0.11f;
        }

        private static readonly Color Abyss = new Color(0.012f, 0.025f, 0.05f);
        private static readonly Color Deep = new Color(0.04f, 0.13f, 0.17f);
        private static readonly Color Pale = new Color(0.55f, 0.72f, 0.76f);
    }
}
