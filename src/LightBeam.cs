/*
 * Spawns a temporary vertical beam of light at a world point. The beam is a root object with four
 * crossed quads that share one material, plus a point light near the foot. The static Over
 * overloads build that object and its component. Update then fades the material's alpha and the
 * light's intensity up, holds them, and fades them down over the beam's life, all through Apply.
 * The root destroys itself half a second after the life ends, and OnDestroy frees the material
 * that Over cloned.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace IslandsOfValheim;

internal class LightBeam : MonoBehaviour
{
    /// <summary>
    /// Quads are this tall and centred at half of it, so the beam rises from the foot point.
    /// </summary>
    private const float Height = 80f;

    private float born;
    private float life;
    /// <summary>
    /// Both fade defaults are overwritten in Over, clamped to half the life.
    /// </summary>
    private float fadeIn = 4f;
    private float fadeOut = 4f;
    /// <summary>
    /// The alpha here is the peak value, scaled by the fade factor in Apply; the soft variant
    /// replaces it.
    /// </summary>
    private Color color = new Color(1f, 0.93f, 0.72f, 0.38f);
    private float glowStrength = 3f;
    private Material material;
    private Light glow;

    /// <summary>
    /// Built lazily by Soft and shared by every soft beam; it is not destroyed with any beam.
    /// </summary>
    private static Texture2D softTexture;

    /// <summary>
    /// Defaults are a width of 1.6 and a 4 second fade both ways, with no soft texture.
    /// </summary>
    internal static void Over(Vector3 foot, float seconds) => Over(foot, seconds, 1.6f, 4f);

    internal static void Over(Vector3 foot, float seconds, float width, float fade) => Over(foot, seconds, width, fade, fade, false);

    /// <summary>
    /// Builds a white 32x128 alpha mask. Across the width, sin^2.5 is zero at both edges and peaks
    /// at the centre. Along the height, alpha ramps up over the first 4% and then falls as
    /// (1-v)^1.6; for example, at row 64, v is about 0.504, so the along factor is about 0.326.
    /// </summary>
    internal static Texture2D Soft()
    {
        if (softTexture != null) return softTexture;

        softTexture = new Texture2D(32, 128, TextureFormat.RGBA32, false);
        softTexture.wrapMode = TextureWrapMode.Clamp;
        Color[] pixels = new Color[32 * 128];
        for (int y = 0; y < 128; y++)
        {
            float v = (y + 0.5f) / 128f;
            float along = Mathf.Clamp01(v / 0.04f) * Mathf.Pow(1f - v, 1.6f);
            for (int x = 0; x < 32; x++)
            {
                float u = (x + 0.5f) / 32f;
                float across = Mathf.Pow(Mathf.Sin(u * Mathf.PI), 2.5f);
                pixels[y * 32 + x] = new Color(1f, 1f, 1f, across * along);
            }
        }
        softTexture.SetPixels(pixels);
        // Uploads the pixels with no mipmaps and keeps the texture readable.
        softTexture.Apply(false, false);
        return softTexture;
    }

    internal static void Over(Vector3 foot, float seconds, float width, float fadeIn, float fade, bool soft)
    {
        Shader shader = null;
        // The first of these shaders found wins, so their order sets the preference.
        foreach (string name in new[] { "Sprites/Default", "Legacy Shaders/Particles/Additive", "Particles/Standard Unlit", "Unlit/Transparent" })
        {
            shader = Shader.Find(name);
            if (shader != null) break;
        }
        // No beam object is created at all when none is found.
        if (shader == null)
        {
            Plugin.Debug("Light beam: no see-through shader found");
            return;
        }

        GameObject root = new GameObject("IoV_LightBeam");
        root.transform.position = foot;
        LightBeam beam = root.AddComponent<LightBeam>();
        beam.born = Time.time;
        beam.life = seconds;
        // Clamping to half the life keeps the fades from overlapping: with 6 seconds and a 4
        // second fade, each fade becomes 3, so the fade-out starts as the fade-in ends.
        beam.fadeIn = Mathf.Min(fadeIn, seconds * 0.5f);
        beam.fadeOut = Mathf.Min(fade, seconds * 0.5f);
        beam.material = new Material(shader);
        if (soft)
        {
            beam.material.mainTexture = Soft();
            beam.color = new Color(1f, 0.93f, 0.75f, 0.55f);
            beam.glowStrength = 1.8f;
        }

        // Quads 0 and 1 are full width at 0° and 90°. Quads 2 and 3 are 45% width at 45° and 135°,
        // so the beam has body from any horizontal view.
        for (int i = 0; i < 4; i++)
        {
            GameObject quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
            Destroy(quad.GetComponent<Collider>());
            quad.transform.SetParent(root.transform, false);
            bool diagonal = i >= 2;
            quad.transform.localPosition = new Vector3(0f, Height / 2f, 0f);
            quad.transform.localRotation = Quaternion.Euler(0f, i % 2 * 90f + (diagonal ? 45f : 0f), 0f);
            quad.transform.localScale = new Vector3(diagonal ? width * 0.45f : width, Height, 1f);
            Renderer renderer = quad.GetComponent<Renderer>();
            // Every quad shares one material, so a single colour write in Apply fades them all.
            renderer.sharedMaterial = beam.material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }

        GameObject light = new GameObject("IoV_LightBeamGlow");
        light.transform.SetParent(root.transform, false);
        light.transform.localPosition = Vector3.up * 2f;
        beam.glow = light.AddComponent<Light>();
        beam.glow.type = LightType.Point;
        beam.glow.color = new Color(1f, 0.9f, 0.7f);
        beam.glow.range = 14f;

        // Starts fully invisible rather than waiting for the first Update.
        beam.Apply(0f);
        // The half-second margin lets the fade-out reach zero before the root goes.
        Destroy(root, seconds + 0.5f);
        Plugin.Debug("Light beam with " + shader.name);
    }

    private void Update()
    {
        float age = Time.time - born;
        // With a life of 10 and 4 second fades: age 2 gives 0.5, age 5 gives 1, and age 8 gives
        // (10-8)/4 = 0.5.
        float strength = age < fadeIn ? age / fadeIn
            : age > life - fadeOut ? Mathf.Clamp01((life - age) / fadeOut)
            : 1f;
        Apply(strength);
    }

    private void Apply(float k)
    {
        // Only alpha is scaled; the RGB values stay at the configured colour.
        if (material != null) material.color = new Color(color.r, color.g, color.b, color.a * k);
        if (glow != null) glow.intensity = glowStrength * k;
    }

    private void OnDestroy()
    {
        if (material != null) Destroy(material);
    }
}
