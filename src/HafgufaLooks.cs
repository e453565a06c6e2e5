using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace IslandsOfValheim;

static class HafgufaLooks
{
    // ---- the repaint of a finished character -------------------------
    //
    // A boss that looks like one of the creatures already in the game: the
    // same body, the same animations, its own skin. Only the textures are
    // repainted here, at load: each texture's own light, darkest to palest,
    // stretched over the palette's tones.

    internal const string GlowSuffix = "_IoVGlow";

    /// <summary>The ZDO key a ragdoll carries the name of the creature it
    /// fell as under, so that it can be dressed when seen later.</summary>
    const string FellKey = "IoV_FellAs";

    /// <summary>The tones a creature's skin is repainted in.</summary>
    internal class Palette
    {
        internal string who;
        internal Color dark, mid, pale, glow;
        internal float gloss;
        internal bool keepOwnGlow;

        /// <summary>The low end of the light range that is stretched over,
        /// as a fraction of the skin's sorted light values.</summary>
        internal float low = 0.3f;

        /// <summary>The top end of the light range, as a fraction of the
        /// skin's sorted light values.</summary>
        internal float high = 0.92f;

        /// <summary>Whether the light is smoothed through a curve before
        /// being coloured.</summary>
        internal bool smooth = true;

        // Whether the palest parts of the skin are given a glow map of their
        // own; a material that already has one keeps it by keepOwnGlow.
        internal bool glowParts = true;

        /// <summary>Whether the skin's own light is kept through the
        /// palette's hue.</summary>
        internal bool keepLight = false;

        /// <summary>How much of the palette's colour is kept against the
        /// plain tone, when the light is kept.</summary>
        internal float saturation = 1f;

        /// <summary>The scale on the kept light.</summary>
        internal float brightness = 1f;
    }

    [HarmonyPatch(typeof(Character), "OnRagdollCreated")]
    static class FallCharacter
    {
        static void Postfix(Character __instance, Ragdoll ragdoll) => Fell(__instance, ragdoll);
    }

    [HarmonyPatch(typeof(Humanoid), "OnRagdollCreated")]
    static class FallHumanoid
    {
        // Humanoid overrides OnRagdollCreated, so the fall is patched in both.
        static void Postfix(Humanoid __instance, Ragdoll ragdoll) => Fell(__instance, ragdoll);
    }

    // Dresses the ragdoll of a repainted creature in its copies, and marks
    // it with the creature's name for whoever sees it later.
    static void Fell(Character body, Ragdoll ragdoll)
    {
        // fallsAs is empty until a creature is repainted, so every other fall leaves here at once.
        if (body == null || ragdoll == null || fallsAs.Count == 0) return;
        string creature = Utils.GetPrefabName(body.gameObject);
        if (!fallsAs.Contains(creature)) return;

        var nview = ragdoll.GetComponent<ZNetView>();
        // The name is written on the machine that makes the ragdoll; FallSeen reads it on the
        // others.
        if (nview != null && nview.IsValid()) nview.GetZDO().Set(FellKey, creature);

        Dress(ragdoll, creature);
    }

    [HarmonyPatch(typeof(Ragdoll), "Start")]
    static class FallSeen
    {
        // The repaint's own copies, onto a ragdoll whose fall was seen
        // elsewhere: the creature's name comes from its ZDO.
        static void Postfix(Ragdoll __instance)
        {
            if (copiesOf.Count == 0) return;
            var zv = __instance.GetComponent<ZNetView>();
            // A ragdoll with no name under FellKey reads as empty and is left as it is.
            string creature = zv != null && zv.IsValid() ? zv.GetZDO().GetString(FellKey) : "";
            if (creature.Length > 0) Dress(__instance, creature);
        }
    }

    static void Dress(Ragdoll ragdoll, string name)
    {
        Dictionary<string, Material> copies;
        if (!copiesOf.TryGetValue(name, out copies) || copies.Count == 0) return;

        int painted = 0, renderers = 0;
        foreach (var r in ragdoll.GetComponentsInChildren<Renderer>(true))
        {
            if (r is ParticleSystemRenderer) continue;
            renderers++;
            var mats = r.sharedMaterials;
            bool swapped = false;
            for (int i = 0; i < mats.Length; i++)
            {
                if (mats[i] == null) continue;
                Material copy;
                // An instanced material's name ends in " (Instance)"; it is cut so the name
                // matches the source names copies is keyed by.
                if (copies.TryGetValue(mats[i].name.Replace(" (Instance)", ""), out copy))
                {
                    mats[i] = copy;
                    swapped = true;
                }
            }
            if (swapped)
            {
                // sharedMaterials hands back a copy of the array, so the change counts only once
                // it is assigned back.
                r.sharedMaterials = mats;
                painted++;
            }
        }
        // The pulse is added at most once per ragdoll, and only for creatures that came out
        // glowing.
        if (glowing.Contains(name) && ragdoll.GetComponent<HafgufaGlow>() == null)
            ragdoll.gameObject.AddComponent<HafgufaGlow>();
        Plugin.Debug(name + " fell: " + painted + " of its ragdoll's " + renderers
                     + " parts in its own colours");
    }

    // The creatures that were repainted, by prefab name.
    static readonly HashSet<string> fallsAs = new();

    // Per repainted creature, its source material's name -> the copy, for
    // its ragdoll.
    static readonly Dictionary<string, Dictionary<string, Material>> copiesOf = new();

    // The creatures some of whose parts came out glowing, for the ragdoll's
    // own pulse (HafgufaGlow).
    static readonly HashSet<string> glowing = new();

    // A soft point light at three of the tail's joints.
    internal static void Dress(GameObject go)
    {
        foreach (var bone in go.GetComponentsInChildren<Transform>(true))
        {
            if (bone.name != "Tail3" && bone.name != "Tail6" && bone.name != "Tail9") continue;

            var soul = new GameObject("IoV_HafgufaSoul");
            soul.transform.SetParent(bone, false);
            var lamp = soul.AddComponent<UnityEngine.Light>();
            lamp.type = LightType.Point;
            lamp.color = RanNet.SoulColour;
            lamp.range = 4f;
            lamp.intensity = 1.3f;
            lamp.shadows = LightShadows.None;
        }
    }

    // The hafgufa's skin, in the deep sea's tones.
    internal static void Colour(GameObject go) =>
        Repaint(go, new Palette
        {
            who = "Hafgufa",
            dark = Abyss,
            mid = Deep,
            pale = Pale,
            glow = RanNet.SoulColour,
            gloss = 0.45f,
        });

    /// <summary>
    /// Paints a bundled creature's own textures in a palette: each texture
    /// is given a copy whose darkest is the palette's darkest and whose
    /// palest is its palest, and each material a copy that uses it.
    /// </summary>
    internal static void Repaint(GameObject go, Palette palette)
    {
        // The creature is recorded even without a graphics device, so a headless machine still
        // marks its ragdolls with FellKey.
        fallsAs.Add(go.name);

        // Without a graphics device (a dedicated server) there is nothing to paint.
        if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;

        // The game's level tints would be laid over the repaint, so they are
        // left out.
        foreach (var profile in go.GetComponentsInChildren<LevelEffects>(true))
            if (profile.m_levelSetups != null)
                foreach (var option in profile.m_levelSetups)
                {
                    Plugin.Debug(palette.who + ": the game's level look (hue " + option.m_hue
                                 + ", saturation " + option.m_saturation + ", value " + option.m_value
                                 + ", glow " + option.m_setEmissiveColor + ") left out");
                    // Zeroed only after the old values are logged.
                    option.m_hue = 0; option.m_saturation = 0; option.m_value = 0;
                    option.m_setEmissiveColor = false;
                }

        // Each source texture is painted once, however many materials share it; the pair is the
        // skin and its glow map, which may be null.
        var painted = new Dictionary<Texture, Texture2D[]>();
        // Its first copy of each of the creature's materials, for a
        // fallen ragdoll.
        var copies = new Dictionary<string, Material>();
        bool glow = false;
        foreach (var renderer in go.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer is ParticleSystemRenderer) continue;
            var mats = renderer.sharedMaterials;
            for (int i = 0; i < mats.Length; i++)
            {
                var mat = mats[i];
                if (mat == null || !mat.HasProperty("_MainTex") || mat.GetTexture("_MainTex") == null) continue;

                var tex = mat.GetTexture("_MainTex");
                Texture2D[] pair;
                if (!painted.TryGetValue(tex, out pair))
                    painted[tex] = pair = Paint(tex, palette);

                // Its own material; the bundle's originals are left as they are.
                var copy = new Material(mat);
                copy.name = mat.name + "_" + palette.who;
                copy.SetTexture("_MainTex", pair[0]);
                if (copy.HasProperty("_Glossiness"))
                    copy.SetFloat("_Glossiness", Mathf.Max(copy.GetFloat("_Glossiness"), palette.gloss));

                // The shader's emission inputs, for the log.
                var glowings = new List<string>();
                for (int g = 0; g < copy.shader.GetPropertyCount(); g++)
                    if (copy.shader.GetPropertyName(g).IndexOf("Emission", System.StringComparison.OrdinalIgnoreCase) >= 0)
                        glowings.Add(copy.shader.GetPropertyName(g));

                bool emits = palette.glowParts && copy.HasProperty("_EmissionMap") && copy.HasProperty("_EmissionColor");

                // A material with a glow map of its own keeps it, if asked to.
                bool ownGlow = emits && palette.keepOwnGlow && mat.GetTexture("_EmissionMap") != null;

                if (emits && !ownGlow)
                {
                    copy.SetTexture("_EmissionMap", pair[1]);
                    copy.EnableKeyword("_EMISSION");
                    // 0.35 is HafgufaGlow.Low, the bottom of the pulse.
                    copy.SetColor("_EmissionColor", Color.white * 0.35f);
                    glow = true;
                }

                Plugin.Debug(palette.who + "'s skin " + mat.name + " (" + mat.shader.name
                    + ", " + tex.width + "x" + tex.height + "): two tones" + (ownGlow ? ", its own glow kept"
                                                      : emits ? ", its palest parts glowing"
                                                      : ", no glow (its shader has "
                                                        + (glowings.Count > 0 ? string.Join(", ", glowings.ToArray()) : "no emission") + ")"));

                mats[i] = copy;
                // A material used by several renderers gets several copies; the ragdoll is dressed
                // in the first.
                if (!copies.ContainsKey(mat.name)) copies[mat.name] = copy;
            }
            // As with the ragdoll, the edited array takes effect only when assigned back.
            renderer.sharedMaterials = mats;
        }
        if (glow && go.GetComponent<HafgufaGlow>() == null)
            go.AddComponent<HafgufaGlow>();

        // Remembered, so that the creature's ragdoll is dressed in them too.
        copiesOf[go.name] = copies;
        if (glow) glowing.Add(go.name);
    }

    // -----------------------------------------------------------------

    static readonly Color Abyss = new(0.012f, 0.025f, 0.05f);
    static readonly Color Deep = new(0.04f, 0.13f, 0.17f);
    static readonly Color Pale = new(0.55f, 0.72f, 0.76f);

    /// <summary>
    /// One texture repainted against a palette: the light stretched to its
    /// range and coloured from dark through mid to pale, and, where the
    /// palette asks for it, a glow map of the palest parts.
    /// </summary>
    static Texture2D[] Paint(Texture source, Palette p)
    {
        // A readable copy of the texture, to work on in memory.
        var copy = Recolor.Copy(source, new Rect(0, 0, source.width, source.height), true);

        var pixels = copy.GetPixels();

        var lights = new List<float>();
        // Only every seventh pixel is sampled for the range: a 1024x1024 texture gives 149,797
        // values to sort instead of 1,048,576.
        for (int i = 0; i < pixels.Length; i += 7) lights.Add(Light(pixels[i]));
        lights.Sort();

        int last = lights.Count - 1;
        // With low 0.3, the darkest is the value 30% of the way up the sorted samples; Min keeps a
        // fraction of 1 in bounds.
        float darkest = lights[Mathf.Min(last, (int)(lights.Count * p.low))];
        float palest = lights[Mathf.Min(last, (int)(lights.Count * p.high))];
        // A span of at least 0.05 keeps the division below finite on a nearly flat texture.
        if (palest - darkest < 0.05f) palest = darkest + 0.05f;

        Color[] glow = p.glowParts ? new Color[pixels.Length] : null;

        for (int i = 0; i < pixels.Length; i++)
        {
            float light = Light(pixels[i]);

            // With darkest 0.2 and palest 0.7, a light of 0.45 is drawn at 0.5; anything outside
            // the range is clamped to 0 or 1.
            float drawn = Mathf.Clamp01((light - darkest) / (palest - darkest));
            float through = p.smooth ? Mathf.SmoothStep(0f, 1f, drawn) : drawn;

            // The lower 60% runs dark to mid and the upper 40% mid to pale: at 0.5 the colour is
            // five sixths of the way from dark to mid.
            Color colour = through < 0.6f
                ? Color.Lerp(p.dark, p.mid, through / 0.6f)
                : Color.Lerp(p.mid, p.pale, (through - 0.6f) / 0.4f);

            if (p.keepLight)
            {
                float palette_light = Light(colour);
                // The colour is scaled so its light matches the source's; the guard skips black,
                // which has no light to scale.
                if (palette_light > 0.0001f) colour *= light * p.brightness / palette_light;
                float tone = light * p.brightness;
                colour = Color.Lerp(new Color(tone, tone, tone), colour, p.saturation);
                // The scaling can push a channel past 1, so each is capped.
                colour.r = Mathf.Min(1f, colour.r);
                colour.g = Mathf.Min(1f, colour.g);
                colour.b = Mathf.Min(1f, colour.b);
            }
            // The source's alpha is kept, so cut-out and transparent parts stay as they were.
            colour.a = pixels[i].a;
            pixels[i] = colour;

            if (glow != null)
            {
                // Only the palest parts glow, rising by a curve.
                float g = Mathf.Clamp01((through - 0.72f) / 0.28f);
                Color lit = p.glow * (g * g);
                lit.a = 1f;
                glow[i] = lit;
            }
        }
        copy.SetPixels(pixels);
        copy.name = source.name + "_" + p.who;
        copy.wrapMode = source.wrapMode;
        copy.filterMode = source.filterMode;
        copy.anisoLevel = source.anisoLevel;
        // With mipmaps, and made unreadable.
        copy.Apply(true, true);

        Plugin.Debug(p.who + "'s skin painted: its light " + darkest.ToString("F2")
                     + " to " + palest.ToString("F2") + " (drawn " + source.filterMode + ")");

        if (glow == null) return new[] { copy, null };

        // The glow map gets mipmaps like the skin, but keeps the default anisotropic level.
        var lumi = new Texture2D(copy.width, copy.height, TextureFormat.RGBA32, true);
        lumi.SetPixels(glow);
        lumi.name = source.name + GlowSuffix;
        lumi.wrapMode = source.wrapMode;
        lumi.filterMode = source.filterMode;
        lumi.Apply(true, true);

        return new[] { copy, lumi };
    }

    /// <summary>
    /// The weights sum to 1, so white has a light of 1 and black 0.
    /// </summary>
    static float Light(Color c) => c.r * 0.3f + c.g * 0.59f + c.b * 0.11f;
}


/// <summary>
/// A pulse of light across a repainted creature's glowing parts
/// (HafgufaLooks): the emission of every material whose glow map is one of
/// the repaint's swings between Low and High, one cycle every Period
/// seconds. The materials are looked up again every two seconds.
/// </summary>
class HafgufaGlow : MonoBehaviour
{
    internal const float Low = 0.35f, High = 0.95f;
    internal const float Period = 5f;

    readonly System.Collections.Generic.List<Material> lit = new();
    float refresh;

    void Update()
    {
        refresh -= Time.deltaTime;
        if (refresh <= 0f)
        {
            // refresh starts at 0, so the first Update already looks the materials up; the later
            // looks catch materials swapped in afterwards.
            refresh = 2f;
            lit.Clear();

            // Without the true, renderers on inactive objects are not looked at.
            foreach (var r in GetComponentsInChildren<Renderer>())
            {
                if (r is ParticleSystemRenderer) continue;
                foreach (var mat in r.sharedMaterials)
                    if (mat != null && mat.HasProperty("_EmissionMap")
                        && mat.GetTexture("_EmissionMap") != null
                        && mat.GetTexture("_EmissionMap").name.EndsWith(HafgufaLooks.GlowSuffix))
                        lit.Add(mat);
            }
        }

        // The sine maps to 0 to 1, so the glow is 0.65 at the start of each 5 s cycle, 0.95 at
        // 1.25 s and 0.35 at 3.75 s.
        float glowAmount = Mathf.Lerp(Low, High, 0.5f + 0.5f * Mathf.Sin(Time.time * Mathf.PI * 2f / Period));
        foreach (var m in lit)
            if (m != null) m.SetColor("_EmissionColor", Color.white * glowAmount);
    }
}
