/*
 * Unity components for an undersea hall. KelpSway and RansNetSway bend their mesh's vertices each
 * frame from per-vertex numbers stored in UV channel 1. They also tint their renderer toward the
 * fog colour by camera distance. SeaMood eases particle, light-shaft and light colours toward
 * targets picked by the AegirHallWeather key, and shows or hides SeaGiven-marked children to
 * follow RanPrice.Gave. DaughterRunes draws a rune atlas from stroke segments, raycasts its own
 * colliders to lay glyph quads on a stone's face, and pulses a point light with them. WaveDaughter
 * and RansNetHover supply hover text.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace IslandsOfValheim;

internal class KelpSway : MonoBehaviour
{
    /// <summary>
    /// The per-instance mesh that filter.mesh returns in Start; this component releases it in
    /// OnDestroy.
    /// </summary>
    private Mesh mesh;
    /// <summary>
    /// rest keeps the original positions and now is a buffer of equal length, reused each frame
    /// instead of allocated.
    /// </summary>
    private Vector3[] rest, now;
    /// <summary>
    /// Per-vertex (across, along) values read from UV channel 1; if the count differs from the
    /// vertex count, Update does nothing.
    /// </summary>
    private Vector2[] sway;
    private MaterialPropertyBlock look;
    private Renderer drawn;

    private void Start()
    {
        MeshFilter filter = GetComponent<MeshFilter>();
        if (!filter)
        {
            return;
        }
        mesh = filter.mesh;
        rest = mesh.vertices;
        now = new Vector3[rest.Length];
        List<Vector2> uv = new List<Vector2>();
        // A mesh without UV1 yields an empty list, so the length check in Update stops all
        // animation and tinting.
        mesh.GetUVs(1, uv);
        sway = uv.ToArray();
        // Widened by 3 on x and z so displaced vertices stay inside the bounds used for culling;
        // for example across 5 gives reach 0.875 and an x offset of up to 1.4.
        mesh.bounds = new Bounds(mesh.bounds.center, mesh.bounds.size + new Vector3(3f, 0f, 3f));
    }

    private void Update()
    {
        if (!mesh || sway == null || sway.Length != rest.Length)
        {
            return;
        }
        Camera camera = Utils.GetMainCamera();
        if (!camera)
        {
            return;
        }
        float distance = Vector3.Distance(camera.transform.position, transform.position);
        // Created on the first frame that passes the guards, and the renderer is looked up at the
        // same time.
        if (look == null)
        {
            look = new MaterialPropertyBlock();
            drawn = GetComponent<Renderer>();
        }
        // Falls back to a density of 0.022 when fog is off or its density is not positive.
        float fog = RenderSettings.fog && (double)RenderSettings.fogDensity > 0 ? RenderSettings.fogDensity : 0.022f;
        // Exponential fog factor; at density 0.022 and distance 50 it is 1 - e^-1.1, about 0.67.
        float amount = 1f - Mathf.Exp(-fog * distance);
        // Each fog channel is divided by a fixed value, so multiplying over by those same values
        // gives back FogColour.
        Color over = new Color(SeaGlass.FogColour.r / 0.13f, SeaGlass.FogColour.g / 0.2f, SeaGlass.FogColour.b / 0.09f, 1f);
        if (drawn)
        {
            look.SetColor("_Color", Color.Lerp(Color.white, over, amount));
            drawn.SetPropertyBlock(look);
        }
        // Beyond 70 units the tint still updates, but the vertices stay in their last pose.
        if (distance > 70f)
        {
            return;
        }
        float time = Time.time;
        for (int i = 0; i < rest.Length; i++)
        {
            float across = sway[i].x, along = sway[i].y;
            // Reach grows with the square of across; across 2 gives 0.14, so x swings from -0.056
            // to 0.224, biased one way, while z swings by 0.084 either side.
            float reach = across * across * 0.035f;
            now[i] = rest[i] + new Vector3(Mathf.Sin(time * 0.8f + along + across * 0.25f) * reach + reach * 0.6f, 0f,
                Mathf.Cos(time * 0.6f + along * 1.3f + across * 0.2f) * reach * 0.6f);
        }
        // The whole array is assigned back each frame.
        mesh.vertices = now;
    }

    private void OnDestroy()
    {
        if (mesh)
        {
            Destroy(mesh);
        }
    }
}

internal class SeaMood : MonoBehaviour
{
    private ParticleSystem motes;
    /// <summary>
    /// Current values that Update eases toward per-weather targets; baseSize stays -1 when no mote
    /// system is found.
    /// </summary>
    private float rate = 36f, size = 1f, shafts = 1f, baseSize = -1f, gold;
    /// <summary>
    /// Time of the next RanPrice.Gave check; the check runs at most once a second.
    /// </summary>
    private float nextGiven;
    private bool givenOn;
    private Color colour = new Color(0.55f, 0.9f, 0.85f, 0.6f);
    /// <summary>
    /// warmed and cold are parallel lists: cold[i] is the starting colour of warmed[i].
    /// </summary>
    private readonly List<Light> warmed = new List<Light>();
    private readonly List<Color> cold = new List<Color>();
    private readonly List<SeaGiven> given = new List<SeaGiven>();
    internal const string Warmed = "IoV_SeabedLight";

    private void Start()
    {
        // Searches inactive children too, and takes the first system with that name.
        foreach (ParticleSystem p in GetComponentsInChildren<ParticleSystem>(true))
        {
            if (p.name == "IoV_SeaMotes")
            {
                motes = p;
                break;
            }
        }
        if (motes)
        {
            baseSize = motes.main.startSizeMultiplier;
        }
        foreach (Light light in GetComponentsInChildren<Light>(true))
        {
            if (light.name == Warmed)
            {
                warmed.Add(light);
                cold.Add(light.color);
            }
        }
        given.AddRange(GetComponentsInChildren<SeaGiven>(true));
        // Applies the current RanPrice.Gave state once at start, so later checks only act on
        // changes.
        Given(RanPrice.Gave);
    }

    /// <summary>
    /// Records the state, then calls SetActive only on marked objects whose own active flag
    /// differs.
    /// </summary>
    private void Given(bool on)
    {
        givenOn = on;
        foreach (SeaGiven held in given)
        {
            if (held != null && held.gameObject.activeSelf != on)
            {
                held.gameObject.SetActive(on);
            }
        }
    }

    private void Update()
    {
        if (!AegirHallHere.Here)
        {
            return;
        }
        if (Time.time >= nextGiven)
        {
            nextGiven = Time.time + 1f;
            if (RanPrice.Gave != givenOn)
            {
                Given(RanPrice.Gave);
            }
        }
        string key = AegirHallWeather.Now();
        // These defaults apply to any key not matched below, including null.
        float wantRate = 36f, wantSize = 1f, wantShafts = 1f, wantGold = 0f;
        Color wanted = new Color(0.55f, 0.9f, 0.85f, 0.6f);
        if (key == "IoV_AegirHall_Murk")
        {
            wantRate = 170f; wantSize = 1.7f; wantShafts = 0.3f; wanted = new Color(0.55f, 0.55f, 0.42f, 0.75f);
        }
        else if (key == "IoV_AegirHall_Clear")
        {
            wantRate = 12f; wantSize = 0.8f; wantShafts = 1.7f; wanted = new Color(0.7f, 0.95f, 1f, 0.4f);
        }
        else if (key == "IoV_AegirHall_Glow")
        {
            wantRate = 95f; wantSize = 1.6f; wantShafts = 0.12f; wanted = new Color(0.3f, 0.95f, 1f, 1f);
        }
        else if (key == "IoV_AegirHall_Lit")
        {
            wantRate = 14f; wantSize = 0.8f; wantShafts = 2.2f; wantGold = 1f;
            wanted = new Color(1f, 0.9f, 0.6f, 0.45f);
        }
        // With deltaTime / 6 each frame closes that share of the gap, so about 63% of a change
        // lands in 6 seconds at any steady frame rate; at 60 fps t is about 0.0028. Clamping stops
        // overshoot on frames longer than 6 seconds.
        float t = Mathf.Clamp01(Time.deltaTime / 6f);
        rate = Mathf.Lerp(rate, wantRate, t);
        size = Mathf.Lerp(size, wantSize, t);
        shafts = Mathf.Lerp(shafts, wantShafts, t);
        gold = Mathf.Lerp(gold, wantGold, t);
        colour = Color.Lerp(colour, wanted, t);
        SeaGlass.ShaftsAt(shafts, Color.Lerp(SeaGlass.ShaftColour, SeaGlass.ShaftGold, gold));
        for (int i = 0; i < warmed.Count; i++)
        {
            if (warmed[i])
            {
                // gold 0 restores each light's starting colour and gold 1 gives the full warm
                // colour.
                warmed[i].color = Color.Lerp(cold[i], new Color(1f, 0.82f, 0.5f), gold);
            }
        }
        if (!motes)
        {
            return;
        }
        var emission = motes.emission;
        emission.rateOverTime = rate;
        var main = motes.main;
        main.startColor = colour;
        // Only scales when Start read a positive base multiplier from a found system.
        if (baseSize > 0f)
        {
            main.startSizeMultiplier = baseSize * size;
        }
    }

    private void OnDestroy()
    {
        // Sets the shaft strength back to 1 with a null colour when this object goes away.
        SeaGlass.ShaftsAt(1f, null);
    }
}

internal class SeaGiven : MonoBehaviour
{
    /// <summary>
    /// Adds the marker and hides the object; a SeaMood among its parents collects it at Start and
    /// shows it while RanPrice.Gave is true.
    /// </summary>
    internal static void Mark(GameObject go)
    {
        if (!go)
        {
            return;
        }
        go.AddComponent<SeaGiven>();
        go.SetActive(false);
    }
}

internal class SeaOverhead : MonoBehaviour
{
    private void Start()
    {
        Whirlpool storm = Whirlpool.Make(transform.position, 0.9f, true);
        // The true flag keeps the whirlpool's world position while making it a child.
        storm.transform.SetParent(transform, true);
    }
}

internal class WaveDaughter : MonoBehaviour, Hoverable
{
    /// <summary>
    /// Index into the name and line tables; out-of-range values clamp to the first or last entry.
    /// </summary>
    public int which;

    private static readonly string[] What =
    {
        "$iov_p3_daughter1", "$iov_p3_daughter2", "$iov_p3_daughter3",
        "$iov_p3_daughter4", "$iov_p3_daughter5", "$iov_p3_daughter6",
        "$iov_p3_daughter7", "$iov_p3_daughter8", "$iov_p3_daughter9"
    };

    public string GetHoverName()
    {
        return IsletBuilder.DaughterNames[Mathf.Clamp(which, 0, IsletBuilder.DaughterNames.Length - 1)];
    }

    public string GetHoverText()
    {
        // Name, then the daughter's own localized line in tinted italics, then a shared localized
        // line.
        return GetHoverName() + "\n<color=#9FE8DC><i>"
            + Localization.instance.Localize(What[Mathf.Clamp(which, 0, What.Length - 1)]) + "</i></color>\n"
            + Localization.instance.Localize("$iov_p3_daughters");
    }

    public float GetHoverOffset()
    {
        return 0f;
    }
}

internal class DaughterRunes : MonoBehaviour
{
    private GameObject made;
    /// <summary>
    /// Each character's index picks its Strokes entry and its atlas cell; characters of Spelt not
    /// found here are skipped in Start.
    /// </summary>
    private const string Runes = "himnklautfbþr";
    /// <summary>
    /// atlas and material are static, built once and shared by every instance.
    /// </summary>
    private static Texture2D atlas;
    private static Material material;
    private MeshRenderer drawn;
    private MaterialPropertyBlock block;
    private Light glow;
    private Color colour;
    public int which;
    public float angle;
    public Vector3 inward;

    private static readonly string[] Spelt =
    {
        "himinklaua", "tufa", "bluþukhata",
        "hifrink", "uþr", "hrun",
        "bulkia", "trufn", "kulka"
    };

    // One stroke list per rune, as segment end points (x0, y0, x1, y1) in a 1 by 2 cell.
    private static readonly float[][] Strokes =
    {
        new[] { 0.5f, 0f, 0.5f, 2f, 0.15f, 1.45f, 0.85f, 0.75f, 0.15f, 0.75f, 0.85f, 1.45f },
        new[] { 0.5f, 0f, 0.5f, 2f },
        new[] { 0.5f, 0f, 0.5f, 2f, 0.5f, 1.35f, 0.12f, 1.85f, 0.5f, 1.35f, 0.88f, 1.85f },
        new[] { 0.5f, 0f, 0.5f, 2f, 0.2f, 1.25f, 0.8f, 0.8f },
        new[] { 0.5f, 0f, 0.5f, 2f, 0.5f, 1.1f, 0.88f, 1.65f },
        new[] { 0.5f, 0f, 0.5f, 2f, 0.5f, 2f, 0.88f, 1.5f },
        new[] { 0.5f, 0f, 0.5f, 2f, 0.2f, 0.8f, 0.8f, 1.25f },
        new[] { 0.25f, 0f, 0.25f, 2f, 0.25f, 2f, 0.8f, 1.3f, 0.8f, 1.3f, 0.8f, 0f },
        new[] { 0.5f, 0f, 0.5f, 2f, 0.5f, 2f, 0.12f, 1.5f, 0.5f, 2f, 0.88f, 1.5f },
        new[] { 0.3f, 0f, 0.3f, 2f, 0.3f, 1.1f, 0.85f, 1.55f, 0.3f, 1.55f, 0.85f, 2f },
        new[] { 0.3f, 0f, 0.3f, 2f, 0.3f, 2f, 0.8f, 1.5f, 0.8f, 1.5f, 0.3f, 1f, 0.3f, 1f, 0.8f, 0.5f, 0.8f, 0.5f, 0.3f, 0f },
        new[] { 0.3f, 0f, 0.3f, 2f, 0.3f, 1.45f, 0.8f, 1f, 0.8f, 1f, 0.3f, 0.55f },
        new[] { 0.3f, 0f, 0.3f, 2f, 0.3f, 2f, 0.8f, 1.5f, 0.8f, 1.5f, 0.3f, 1f, 0.3f, 1f, 0.85f, 0f }
    };

    /// <summary>
    /// Pixel size of one glyph cell; the atlas is one row of cells, 13 × 40 = 520 wide by 72 high.
    /// </summary>
    private const int CellW = 40, CellH = 72;

    /// <summary>
    /// Builds the atlas on the first call and returns the cached one after that.
    /// </summary>
    private static Texture2D Atlas()
    {
        if (atlas)
        {
            return atlas;
        }
        atlas = new Texture2D(CellW * Runes.Length, CellH, TextureFormat.RGBA32, false)
        {
            wrapMode = TextureWrapMode.Clamp
        };
        Color[] pixels = new Color[atlas.width * atlas.height];
        for (int shape = 0; shape < Runes.Length; shape++)
        {
            float[] strokes = Strokes[shape];
            for (int y = 0; y < CellH; y++)
            {
                for (int x = 0; x < CellW; x++)
                {
                    // Maps a pixel centre into stroke units with a 6-pixel margin, 28 pixels per x
                    // unit and 30 per y unit; x = 20 gives (20.5 - 6) / 28, about 0.52.
                    Vector2 ink = new Vector2((x + 0.5f - 6f) / 28f, (y + 0.5f - 6f) / 30f);
                    float nearest = float.MaxValue;
                    // Every four floats form one segment; a trailing partial group is ignored.
                    for (int i = 0; i + 3 < strokes.Length; i += 4)
                    {
                        Vector2 a = new Vector2(strokes[i], strokes[i + 1]), b = new Vector2(strokes[i + 2], strokes[i + 3]), ab = b - a;
                        // Projection of the pixel onto the segment, clamped to its ends; the Max
                        // keeps a zero-length segment from dividing by zero.
                        float t = Mathf.Clamp01(Vector2.Dot(ink - a, ab) / Mathf.Max(1e-5f, ab.sqrMagnitude));
                        Vector2 near = a + ab * t - ink;
                        nearest = Mathf.Min(nearest, new Vector2(near.x * 28f, near.y * 30f).magnitude);
                    }
                    // Solid within 2.2 pixels of a stroke, then a squared falloff capped at 0.55
                    // that reaches zero at 6.7 pixels; at 4.45 pixels alpha is 0.5² × 0.55, about
                    // 0.14.
                    float alpha = nearest < 2.2f ? 1f : Mathf.Pow(Mathf.Max(0f, 1f - (nearest - 2.2f) / 4.5f), 2f) * 0.55f;
                    pixels[y * atlas.width + shape * CellW + x] = new Color(1f, 1f, 1f, alpha);
                }
            }
        }
        atlas.SetPixels(pixels);
        atlas.Apply();
        return atlas;
    }

    private Mesh mesh;

    private void Start()
    {
        // Daughter 8 gets a bluer colour, a brighter pulse and a wider light range.
        bool howler = which == 8;
        colour = howler ? new Color(0.55f, 0.82f, 1f, 1f) : new Color(0.3f, 1f, 0.82f, 1f);
        Renderer[] renderers = GetComponentsInChildren<Renderer>();
        Bounds bounds = default;
        bool any = false;
        // Bounds cover all child renderers except particle systems.
        foreach (Renderer renderer in renderers)
        {
            if (renderer is ParticleSystemRenderer)
            {
                continue;
            }
            if (!any)
            {
                bounds = renderer.bounds;
                any = true;
            }
            else
            {
                bounds.Encapsulate(renderer.bounds);
            }
        }
        // Without visible bounds or a parent, neither runes nor light are made.
        if (!any || !transform.parent)
        {
            return;
        }
        Transform parent = transform.parent;
        // inward is read as a direction in the parent's space and flattened to horizontal; a
        // near-vertical or zero vector falls back to world forward.
        Vector3 outward = parent.TransformDirection(inward);
        outward.y = 0f;
        outward = outward.sqrMagnitude > 1e-4f ? outward.normalized : Vector3.forward;
        Collider[] targets = GetComponentsInChildren<Collider>();
        // Pushes current transforms to physics so the collider raycasts below see the stone where
        // it now stands.
        Physics.SyncTransforms();
        string want = Spelt[Mathf.Clamp(which, 0, Spelt.Length - 1)];
        float topY = bounds.max.y - bounds.size.y * 0.16f;
        float bottomY = bounds.min.y + bounds.size.y * 0.24f;
        // Runes span from 16% below the top to 24% above the bottom, capped at 0.36 per rune; a
        // 4-unit-tall stone spells ten runes at 2.4 / 10 = 0.24 each.
        float pace = Mathf.Min(0.36f, (topY - bottomY) / want.Length);

        List<Vector3> verts = new List<Vector3>();
        List<Vector2> uvs = new List<Vector2>();
        List<int> tris = new List<int>();
        for (int i = 0; i < want.Length; i++)
        {
            int shape = Runes.IndexOf(want[i]);
            if (shape < 0)
            {
                continue;
            }
            float y = topY - pace * (i + 0.5f);
            // Starts outside the bounds on the outward side and casts back toward the centre.
            Ray ray = new Ray(
                new Vector3(bounds.center.x, y, bounds.center.z) + outward * (bounds.extents.magnitude + 1f), -outward);
            RaycastHit hit = default;
            float best = float.MaxValue;
            foreach (Collider collider in targets)
            {
                // Keeps the nearest non-trigger hit within 30 units among this stone's own
                // colliders.
                if (!collider || collider.isTrigger ||
                    !collider.Raycast(ray, out RaycastHit candidate, 30f) || candidate.distance >= best)
                {
                    continue;
                }
                best = candidate.distance;
                hit = candidate;
            }
            // A rune whose ray hits nothing is skipped, leaving a gap in the word.
            if (best == float.MaxValue)
            {
                continue;
            }
            // Blends the surface normal with outward so each quad tilts partly toward the open
            // side.
            Vector3 normal = (hit.normal * 0.5f + outward).normalized;
            // up lies along world up projected onto the face, and across is horizontal. height
            // (0.5 * pace each way) therefore runs vertically and width (0.3 * pace) horizontally,
            // close to the 40 by 72 cell shape.
            Vector3 up = Vector3.ProjectOnPlane(Vector3.up, normal).normalized;
            Vector3 across = Vector3.Cross(up, normal);
            // Lifted 0.04 off the surface so the quad does not z-fight with the stone.
            Vector3 wall = hit.point + normal * 0.04f;
            float width = pace * 0.3f, height = pace * 0.5f;
            int first = verts.Count;
            // Stored in the parent's space because the mesh object is parented with an identity
            // local transform.
            verts.Add(parent.InverseTransformPoint(wall - across * width - up * height));
            verts.Add(parent.InverseTransformPoint(wall + across * width - up * height));
            verts.Add(parent.InverseTransformPoint(wall - across * width + up * height));
            verts.Add(parent.InverseTransformPoint(wall + across * width + up * height));
            // The atlas is a texture strip.
            float cu = shape / (float)Runes.Length, cv = (shape + 1f) / Runes.Length;
            uvs.Add(new Vector2(cu, 0f)); uvs.Add(new Vector2(cv, 0f));
            uvs.Add(new Vector2(cu, 1f)); uvs.Add(new Vector2(cv, 1f));
            tris.AddRange(new[] { first, first + 2, first + 1, first + 1, first + 2, first + 3 });
            // The second triangle pair has the opposite winding, so the quad shows from both
            // sides.
            tris.AddRange(new[] { first, first + 1, first + 2, first + 1, first + 3, first + 2 });
        }
        // Made even when no rune lands, because the light hangs from it.
        made = new GameObject("IoV_DaughterRunes");
        made.transform.SetParent(parent, false);
        // A shader is only looked up while the shared material does not yet exist, with
        // Sprites/Default as a fallback.
        Shader shader = material ? null : ValhallaClouds.Find("Legacy Shaders/Particles/Additive");
        if (!material && !shader)
        {
            shader = ValhallaClouds.Find("Sprites/Default");
        }
        if (verts.Count == 0 || (!material && !shader))
        {
            Plugin.Debug($"Ægir's hall: {IsletBuilder.DaughterNames[which]}'s stone took no runes");
        }
        else
        {
            if (!material)
            {
                material = new Material(shader)
                {
                    mainTexture = Atlas(),
                    renderQueue = 2710
                };
            }
            mesh = new Mesh { name = "IoV_Runes" };
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            made.AddComponent<MeshFilter>().sharedMesh = mesh;
            drawn = made.AddComponent<MeshRenderer>();
            drawn.sharedMaterial = material;
            drawn.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            drawn.receiveShadows = false;
            block = new MaterialPropertyBlock();
        }

        GameObject lit = new GameObject("IoV_DaughterLight");
        lit.transform.SetParent(made.transform, false);
        // Placed at 20% of the height and pushed out past the larger horizontal extent plus 0.9.
        lit.transform.position = new Vector3(bounds.center.x, bounds.min.y + bounds.size.y * 0.2f, bounds.center.z) +
                                 outward * (Mathf.Max(bounds.extents.x, bounds.extents.z) + 0.9f);
        glow = lit.AddComponent<Light>();
        glow.type = LightType.Point;
        glow.color = colour;
        glow.range = howler ? 8f : 5.5f;
        glow.shadows = LightShadows.None;
    }

    private void Update()
    {
        if (!glow)
        {
            return;
        }
        double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
        // pulse runs from 0.1 to 1; the angle shifts each stone's phase, and the modulo keeps the
        // large double time small before the float cast. ZNet time is used when an instance
        // exists, otherwise Time.time.
        float pulse = 0.55f + 0.45f * Mathf.Sin((float)(now * 0.9 % (2.0 * Math.PI)) - angle * Mathf.Deg2Rad);
        bool howler = which == 8;
        // The howler's intensity ranges from 0.55 to 1.9, the others' from 0.55 to 1.
        glow.intensity = (howler ? 1.9f : 1f) * (0.5f + 0.5f * pulse);
        if (drawn)
        {
            // Both _TintColor and _Color are set, so either shader picks up the pulse.
            block.SetColor("_TintColor", new Color(colour.r * 0.5f, colour.g * 0.5f, colour.b * 0.5f, 0.35f + 0.55f * pulse));
            block.SetColor("_Color", new Color(colour.r, colour.g, colour.b, 0.4f + 0.6f * pulse));
            drawn.SetPropertyBlock(block);
        }
    }

    private void OnDestroy()
    {
        // made holds the rune quads and the light, so destroying it removes both.
        if (made)
        {
            Destroy(made);
        }
        if (mesh)
        {
            Destroy(mesh);
        }
    }
}

internal class RansNetHover : MonoBehaviour, Hoverable
{
    public string GetHoverName()
    {
        return Localization.instance.Localize("$iov_p3_net");
    }

    public string GetHoverText()
    {
        // The whole string, tokens and markup alike, goes through Localize in one call.
        return Localization.instance.Localize("$iov_p3_net\n<color=#9FE8DC><i>$iov_p3_net_desc</i></color>");
    }

    public float GetHoverOffset()
    {
        return 0f;
    }
}

/// <summary>
/// Works like KelpSway, except UV1 x is a hold weight and vertices with a weight of 0.01 or less
/// stay still.
/// </summary>
internal class RansNetSway : MonoBehaviour
{
    private Mesh mesh;
    private Vector3[] rest, now;
    private Vector2[] sway;
    private MaterialPropertyBlock look;
    private Renderer drawn;

    private void Start()
    {
        MeshFilter filter = GetComponent<MeshFilter>();
        if (!filter)
        {
            return;
        }
        mesh = filter.mesh;
        rest = mesh.vertices;
        now = new Vector3[rest.Length];
        List<Vector2> uv = new List<Vector2>();
        mesh.GetUVs(1, uv);
        sway = uv.ToArray();
        // Widened by 1 on every axis; the largest offset is 0.12 × hold.
        mesh.bounds = new Bounds(mesh.bounds.center, mesh.bounds.size + new Vector3(1f, 1f, 1f));
    }

    private void Update()
    {
        if (!mesh || sway == null || sway.Length != rest.Length)
        {
            return;
        }
        Camera camera = Utils.GetMainCamera();
        if (!camera)
        {
            return;
        }
        if (look == null)
        {
            look = new MaterialPropertyBlock();
            drawn = GetComponent<Renderer>();
        }
        // Measured to the renderer's bounds centre when there is a renderer, otherwise to the
        // object's position.
        float distance = Vector3.Distance(camera.transform.position, drawn ? drawn.bounds.center : transform.position);
        float fog = RenderSettings.fog && (double)RenderSettings.fogDensity > 0 ? RenderSettings.fogDensity : 0.022f;
        float amount = 1f - Mathf.Exp(-fog * distance);
        Color tint = IsletBuilder.NetStrand;
        // Dividing by the NetStrand channels means over multiplied by NetStrand gives back
        // FogColour; a zero channel in NetStrand would make that channel infinite.
        Color over = new Color(SeaGlass.FogColour.r / tint.r, SeaGlass.FogColour.g / tint.g, SeaGlass.FogColour.b / tint.b, 1f);
        if (drawn)
        {
            look.SetColor("_Color", Color.Lerp(Color.white, over, amount));
            drawn.SetPropertyBlock(look);
        }
        if (distance > 70f)
        {
            return;
        }
        float time = Time.time;
        for (int i = 0; i < rest.Length; i++)
        {
            float hold = sway[i].x, seed = sway[i].y;
            // Weights at or below 0.01 pin the vertex to its rest position.
            if (hold <= 0.01f)
            {
                now[i] = rest[i];
                continue;
            }
            now[i] = rest[i] + new Vector3(
                Mathf.Sin(time * 0.7f + seed) * 0.12f * hold,
                Mathf.Cos(time * 0.45f + seed * 1.3f) * 0.06f * hold,
                Mathf.Sin(time * 0.5f + seed * 0.7f) * 0.08f * hold);
        }
        mesh.vertices = now;
    }

    private void OnDestroy()
    {
        if (mesh)
        {
            Destroy(mesh);
        }
    }
}
