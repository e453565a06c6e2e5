using HarmonyLib;
using UnityEngine;

namespace IslandsOfValheim;

/// <summary>A whirlpool out at sea: foam spiralling into the middle over a
/// dark churn and a deep well. It is built from four flat textured discs.
/// Drifting ones follow the water and pull the local ship in; once gilded,
/// the whirlpool turns gold, gets a point light and, unless it is a still
/// one, a light column that shows at night.</summary>
internal class Whirlpool : MonoBehaviour
{
    // still = anchored in place: no following the water, no pull, no splashes,
    // no light column.
    internal static Whirlpool Make(Vector3 at, float size = 1f, bool still = false)
    {
        var go = new GameObject("IoV_Whirlpool");
        go.transform.position = at;
        var whirlpool = go.AddComponent<Whirlpool>();
        whirlpool.still = still;

        // At size 1 the base radius is 10 m, so the churn disc spans 16 m and its quad is 32 m
        // across. The lifts (0.03 to 0.16 × size) stack the discs, and queues 3100 to 3103 draw
        // churn, heart, foam and inner in that order.
        var radius = Radius * size;

        // Four rings, each ONE colour on its own texture and its own
        // material.
        whirlpool.churn = Disc(go.transform, "IoV_WhirlpoolChurn", Churn(), radius * 1.6f, 0.03f * size, 3100);
        whirlpool.heart = Disc(go.transform, "IoV_WhirlpoolHeart", Core(), radius * 0.65f, 0.06f * size, 3101);
        whirlpool.foam = Disc(go.transform, "IoV_WhirlpoolFoam", Spiral(), radius * 1.5f, 0.12f * size, 3102);
        whirlpool.inner = Disc(go.transform, "IoV_WhirlpoolInner", Inner(), radius * 0.6f, 0.16f * size, 3103);

        return whirlpool;
    }

    private const float Radius = 10f;
    private const float PullReach = 28f;

    private Transform churn;
    private Transform heart;
    private Transform foam;
    private Transform inner;
    private float nextSplash;
    private bool still;
    private bool gilded;

    // -------- the look --------

    private static readonly Color FoamWhite = new(0.90f, 0.97f, 1f);
    private static readonly Color FoamGreen = new(0.55f, 0.78f, 0.78f);

    // For the gilded whirlpool: the core recoloured to gold.
    private static Texture2D goldCore;
    private static Texture2D GoldCore()
    {
        if (goldCore != null) return goldCore;
        // Baked once and shared by every whirlpool.
        goldCore = Bake(128, delegate(float u, float v, float r, float a)
        {
            // The bright core, gold instead of pale cyan.
            float e = Mathf.SmoothStep(1f, 0f, r);
            Color gc = Color.Lerp(new Color(0.85f, 0.62f, 0.25f), new Color(1f, 0.92f, 0.62f), e);
            return new Color(gc.r, gc.g, gc.b, e * 0.8f);
        });
        return goldCore;
    }
    private static Texture2D spiral;
    private static Texture2D innerTex;
    private static Texture2D core;
    private static Texture2D churnTex;

    private delegate Color Pixel(float u, float v, float r, float a);

    private static Transform Disc(Transform parent, string name, Texture2D texture, float radius, float lift, int queue)
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
        go.name = name;
        Object.Destroy(go.GetComponent<Collider>());
        go.transform.SetParent(parent, false);
        go.transform.localPosition = Vector3.up * lift;
        // Horizontal, and flat: it has to read as being ON the water.
        go.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
        go.transform.localScale = new Vector3(radius * 2f, radius * 2f, 1f);

        // The sprite shader needs no lighting and blends with its own alpha.
        Shader shader = null;
        foreach (var s in Resources.FindObjectsOfTypeAll<Shader>())
        {
            if (s != null && s.name == "Sprites/Default") { shader = s; break; }
        }
        var renderer = go.GetComponent<Renderer>();
        if (shader != null)
        {
            // One material PER layer, each with its own texture.
            var material = new Material(shader) { mainTexture = texture, renderQueue = queue };
            renderer.sharedMaterial = material;
        }
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;

        return go.transform;
    }

    private static Texture2D Bake(int size, Pixel pixel)
    {
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, true);
        var pixels = new Color[size * size];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // Pixel centres map to -1..1. With size 128, x = 0 gives u = -0.992; r is distance
                // in disc radii and a is the angle in radians.
                float u = ((x + 0.5f) / size) * 2f - 1f;
                float v = ((y + 0.5f) / size) * 2f - 1f;
                float r = Mathf.Sqrt(u * u + v * v);
                // Corners of the quad outside the unit circle are fully transparent.
                pixels[y * size + x] = r > 1f
                    ? new Color(1f, 1f, 1f, 0f)
                    : pixel(u, v, r, Mathf.Atan2(v, u));
            }
        }
        tex.SetPixels(pixels);
        tex.Apply(true, false);
        tex.wrapMode = TextureWrapMode.Clamp;
        return tex;
    }

    // Perlin, offset per texture: two rings must not grow the same ragged
    // cut, or the spiral looks doubled instead of thicker.
    private static float Noise(float u, float v, float scale, float seed)
    {
        return Mathf.PerlinNoise(u * scale + seed, v * scale + seed * 1.7f);
    }

    // The position along an arm, 0..1 — log(r) makes one arm of the spiral.
    private static float Arm(float a, float r, float wind, int arms, float shift)
    {
        // Holding the result constant traces a log spiral, and arms repeats it around the circle.
        // At r = 1, a = π, arms 5 and shift 0, this gives 2.5, which wraps to 0.5, the centre of
        // an arm. Max keeps log away from r = 0.
        return Mathf.Repeat((a + Mathf.Log(Mathf.Max(r, 0.001f)) * wind) * arms / (2f * Mathf.PI) + shift, 1f);
    }

    // The main foam spiral: wound arms with a fringe of spray, made ragged by
    // noise and faded towards the rim and the eye.
    private static Texture2D Spiral()
    {
        if (spiral != null) return spiral;

        spiral = Bake(512, delegate(float u, float v, float r, float a)
        {
            if (r < 0.02f) return new Color(1f, 1f, 1f, 0f);

            // COVERAGE: a coarse noise stretches and pinches the arms, a
            // finer one breaks up the fringe.
            float wob = Noise(u, v, 4f, 3.1f);
            float stretch = Noise(u, v, 11f, 7.3f);

            float w = Arm(a, r, 3.2f, 5, (wob - 0.5f) * 0.18f);

            // ARMS, and a finer fringe wound a little differently.
            float arm1 = Mathf.Clamp01(1f - Mathf.Abs(w - 0.5f) * (2.2f + wob * 1.6f));
            arm1 *= arm1;
            // Thirteen narrower arms, zero beyond 0.2 either side of centre; cubing sharpens them
            // further.
            float f2 = Mathf.Clamp01(1f - Mathf.Abs(Arm(a, r, 3.4f, 13, 0.3f) - 0.5f) * 5f);
            float fringe = f2 * f2 * f2 * stretch;

            // THE ENVELOPE: faded out at the rim and at the eye.
            float outer = Mathf.SmoothStep(1f, 0.72f, r) * Mathf.SmoothStep(0.05f, 0.25f, r);

            float alpha = Mathf.Clamp01((arm1 * (0.45f + 0.7f * wob) + fringe * 0.35f)) * outer * 0.75f;

            return new Color(
                Mathf.Lerp(FoamGreen.r, FoamWhite.r, arm1),
                Mathf.Lerp(FoamGreen.g, FoamWhite.g, arm1),
                Mathf.Lerp(FoamGreen.b, FoamWhite.b, arm1),
                alpha);
        });
        return spiral;
    }

    // A tight ribbon of foam at the very centre, drawn over the heart.
    private static Texture2D Inner()
    {
        if (innerTex != null) return innerTex;

        innerTex = Bake(256, delegate(float u, float v, float r, float a)
        {
            float nd = Noise(u, v, 6f, 5.9f);
            float z = Mathf.Clamp01(1f - Mathf.Abs(Arm(a, r, 4.6f, 3, 0.1f) - 0.5f) * (3.2f + nd * 2f));
            z *= z;
            float edge = Mathf.SmoothStep(1f, 0.6f, r) * Mathf.SmoothStep(0.06f, 0.30f, r);
            return new Color(FoamWhite.r, FoamWhite.g, FoamWhite.b, z * (0.5f + 0.5f * nd) * edge * 0.70f);
        });
        return innerTex;
    }

    // The deep well at the eye: dark in the middle, with a cool teal ring
    // near its edge.
    private static Texture2D Core()
    {
        if (core != null) return core;

        core = Bake(128, delegate(float u, float v, float r, float a)
        {
            // The dark centre, most opaque in the middle.
            float dark = Mathf.SmoothStep(1f, 0f, r) * 0.85f;
            // The cool ring near the edge.
            float band = Mathf.Clamp01(1f - Mathf.Abs(r - 0.78f) * 9f) * 0.25f;
            // band / 0.25 runs 0..1, and × 0.6 keeps the tint short of the full teal.
            Color tint = Color.Lerp(new Color(0.02f, 0.07f, 0.12f), new Color(0.20f, 0.42f, 0.44f), band / 0.25f * 0.6f);
            return new Color(tint.r, tint.g, tint.b, Mathf.Max(dark, band));
        });
        return core;
    }

    // Translucent dark-teal ground for the churn band.
    private static Texture2D Churn()
    {
        if (churnTex != null) return churnTex;

        churnTex = Bake(256, delegate(float u, float v, float r, float a)
        {
            float n = Noise(u, v, 5f, 1.3f);
            float c = Mathf.SmoothStep(0.3f, 0.6f, r) * Mathf.SmoothStep(1f, 0.7f - n * 0.15f, r);
            return new Color(0.06f, 0.22f, 0.24f, c * (0.18f + 0.14f * n));
        });
        return churnTex;
    }

    // Sets a disc's material colour and, if given, its texture.
    private static void Tint(Transform disc, Color colour, Texture2D texture = null)
    {
        // A missing disc or a disc left without a material (no sprite shader found) is ignored.
        var renderer = disc != null ? disc.GetComponent<Renderer>() : null;
        if (renderer == null || renderer.sharedMaterial == null) return;
        // Each disc has its own material from Disc, so this recolours only this disc.
        renderer.sharedMaterial.color = colour;
        if (texture != null) renderer.sharedMaterial.mainTexture = texture;
    }

    private void Update()
    {
        // THE GOLD ONE: follows whether the price has been paid, and then
        // turns more slowly.
        if (RanPrice.Gave != gilded) Gild(RanPrice.Gave);
        float pace = gilded ? 0.45f : 1f;

        // THE LIGHT COLUMN fades in at night and out by day.
        if (columnLook != null && column != null)
        {
            // Moves 1/6 per second, so a full fade takes 6 s.
            night = Mathf.MoveTowards(night, EnvMan.instance != null && EnvMan.IsNight() ? 1f : 0f, Time.deltaTime / 6f);
            columnLook.color = new Color(1f, 0.86f, 0.55f, 0.42f * night);
            column.SetActive(night > 0.01f);
        }

        // THE SPIRAL: each layer turns at its own speed.
        if (churn != null) churn.Rotate(Vector3.forward, 8f * pace * Time.deltaTime, Space.Self);
        if (foam != null) foam.Rotate(Vector3.forward, 24f * pace * Time.deltaTime, Space.Self);
        if (inner != null) inner.Rotate(Vector3.forward, 70f * pace * Time.deltaTime, Space.Self);
        if (heart != null) heart.Rotate(Vector3.forward, 30f * pace * Time.deltaTime, Space.Self);

        // The still ones stay where they were placed.
        if (still) return;

        var ocean = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : transform.position.y;
        var surface = Floating.GetLiquidLevel(transform.position, 1f, LiquidType.Water);
        // Readings more than 5 m from sea level are dropped: sea 30 and reading 22 gives 30.
        if (surface < ocean - 5f || surface > ocean + 5f) surface = ocean;
        transform.position = new Vector3(transform.position.x, surface - 0.05f, transform.position.z);

        // A splash at the rim now and then, only when the camera is near and
        // not while gilded.
        Camera camera = Utils.GetMainCamera();
        if (gilded || Time.time < nextSplash || camera == null
            || Vector3.Distance(camera.transform.position, transform.position) > 90f) return;

        nextSplash = Time.time + Random.Range(4.0f, 6.5f);
        float angle = Random.Range(0f, Mathf.PI * 2f);
        // 13 to 15 m from the centre, whatever the size.
        Vector3 offset = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * Radius * Random.Range(1.3f, 1.5f);
        BossKit.Effect("vfx_WaterImpact_Raft", transform.position + offset);
    }

    // Switches the whirlpool between its normal and its gold look.
    private void Gild(bool on)
    {
        gilded = on;
        // CORE: the texture itself is swapped to gold, since a tint only
        // multiplies.
        Tint(heart, Color.white, on ? GoldCore() : Core());
        // FOAM, INNER and CHURN are tinted.
        Tint(foam, on ? new Color(1.00f, 0.95f, 0.82f, 0.85f) : Color.white);
        Tint(inner, on ? new Color(1.00f, 0.93f, 0.75f, 0.70f) : Color.white);
        Tint(churn, on ? new Color(1f, 1f, 1f, 0.45f) : Color.white);

        // A warm point light hung a little above the middle; smaller reach
        // for a still whirlpool.
        if (on && shine == null)
        {
            var g = new GameObject("IoV_WhirlpoolGold");
            g.transform.SetParent(transform, false);
            g.transform.localPosition = Vector3.up * 1.5f;
            shine = g.AddComponent<Light>();
            shine.type = LightType.Point;
            shine.color = new Color(1f, 0.82f, 0.5f);
            // A still one lights only its own 10 m radius.
            shine.range = still ? Radius : 18f;
            shine.intensity = 1.6f;
            shine.shadows = LightShadows.None;
        }
        else if (!on && shine != null) { Destroy(shine.gameObject); shine = null; }

        // THE SIGNAL COLUMN: a tall soft light column over a gilded drifting
        // whirlpool.
        if (on && column == null && !still) { Column(); }
        else if (!on && column != null) { Destroy(column); column = null; }
    }
    private Light shine;

    // -------- the light column --------

    private GameObject column;
    private Material columnLook;
    private float night;

    // The signal column: crossed translucent quads with a soft beam texture,
    // so it reads as a light column rather than a solid tower.
    private void Column()
    {
        Shader sh = null;
        string[] shaderNames = { "Sprites/Default", "Legacy Shaders/Particles/Additive", "Unlit/Transparent" };
        foreach (var nm in shaderNames) { sh = Shader.Find(nm); if (sh != null) break; }
        // With no shader, column stays null and the next gilding tries again.
        if (sh == null) return;
        column = new GameObject("IoV_WhirlpoolColumn");
        column.transform.SetParent(transform, false);
        columnLook = new Material(sh);
        columnLook.mainTexture = LightBeam.Soft();
        columnLook.color = new Color(1f, 0.86f, 0.55f, 0f);
        columnLook.renderQueue = 3105;
        // Two wide quads (3.2 m) at 0° and 90°, two thin ones (1.44 m) at 45° and 135°. Each is 90
        // m tall and centred at 45 m, spanning the whirlpool up to 90 m.
        for (int i = 0; i < 4; i++)
        {
            var quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
            Object.Destroy(quad.GetComponent<Collider>());
            quad.transform.SetParent(column.transform, false);
            bool thin = i >= 2;
            quad.transform.localPosition = new Vector3(0f, 45f, 0f);
            quad.transform.localRotation = Quaternion.Euler(0f, (i % 2) * 90f + (thin ? 45f : 0f), 0f);
            quad.transform.localScale = new Vector3(thin ? 1.44f : 3.2f, 90f, 1f);
            var rend = quad.GetComponent<Renderer>();
            // All four share one material, so the single colour change in Update fades them
            // together.
            rend.sharedMaterial = columnLook;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.receiveShadows = false;
        }
    }

    private void OnDestroy()
    {
        // The quads go with the GameObject; this material is not owned by any of them.
        if (columnLook != null) Object.Destroy(columnLook);
    }

    // -------- the pull --------

    private void FixedUpdate()
    {
        if (still) return;
        var ship = Ship.GetLocalShip();
        if (ship == null) return;

        var offset = ship.transform.position - transform.position;
        offset.y = 0f;
        var distance = offset.magnitude;
        // Below 0.5 m nothing is done, which also keeps the division by distance below away from
        // zero.
        if (distance > PullReach || distance < 0.5f) return;

        var shipView = ship.GetComponent<ZNetView>();
        var body = ship.GetComponent<Rigidbody>();
        // Only the owner of the ship's network view changes its body.
        if (shipView == null || !shipView.IsValid() || !shipView.IsOwner() || body == null) return;

        // Linear: 1 at the centre, 0.5 at 14 m, 0 at 28 m.
        float strength = 1f - distance / PullReach;
        Vector3 towards = -offset / distance;            // in toward the middle
        Vector3 around = Vector3.Cross(Vector3.up, towards);

        // Drawn in and swept around, stronger closer to the middle.
        body.velocity += (towards * 0.5f + around * 0.8f) * strength * Time.fixedDeltaTime;

        // Turn her a little, up to a limit.
        Vector3 spin = body.angularVelocity;
        // Stops adding turn once the yaw rate reaches -0.25 rad/s; one step may pass that limit.
        if (spin.y > -0.25f)
            body.angularVelocity = new Vector3(spin.x, spin.y - 0.15f * strength * Time.fixedDeltaTime, spin.z);
    }
}
