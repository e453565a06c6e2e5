/*
 * Builds the sea around and above the hall and everything on its floor, all as children of the
 * shared `parent` transform: a seabed material with a painted mask, a murk cylinder, a lid and a
 * two-layer water surface, light shafts, particles, lights, and then bones, wrecks, rocks, kelp
 * and mushrooms. Most floor props go through Place, which asks FreeSpot for a spot and then calls
 * Seat to settle the object onto the lowest nearby ground. FreeSpot walks a golden-angle spiral
 * outward from the asked-for point and reserves each spot it accepts in the shared `taken` list as
 * (x, z, radius), so whatever is placed earlier claims room first. SeabedThings clears `taken` and
 * the drowned lists before filling them again, and it logs how far `built` rose while it ran.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace IslandsOfValheim
{
    internal static partial class IsletBuilder
    {
        // the floor under the sea's own shader, hidden where the path and the
        // pad are and raised in soft mounds elsewhere
        private static UnityEngine.Material SeabedMaterial(float span)
        {
            // The terrain material is read from the zone prefab's Heightmap. With no zone system,
            // no heightmap or no material on it, the plain underside material is returned and no
            // mask is painted.
            Heightmap hm = ZoneSystem.instance != null && ZoneSystem.instance.m_zonePrefab != null
                ? ZoneSystem.instance.m_zonePrefab.GetComponentInChildren<Heightmap>(true) : null;
            if (hm == null || hm.m_material == null) return UndersideMaterial();
            // A copy is made, so the mask texture and floats set below change only this seabed and
            // not the terrain material it comes from.
            Material m = new Material(hm.m_material);
            m.name = "IoV_Seabed";

            // The mask is 512 by 512 pixels and covers a square `span` wide, centred on the
            // origin.
            const int res = 512;
            Texture2D paint = new Texture2D(res, res, TextureFormat.RGBA32, false)
            {
                name = "IoV_SeabedPaint", wrapMode = TextureWrapMode.Clamp,
            };
            Color[] px = new Color[res * res];
            for (int y = 0; y < res; y++)
            for (int x = 0; x < res; x++)
            {
                // Pixel centres map evenly across the span; with span 200, pixel 0 lands at about
                // -99.8 and pixel 511 at about +99.8.
                float wx = ((x + 0.5f) / res - 0.5f) * span;
                float wz = ((y + 0.5f) / res - 0.5f) * span;
                // The cleared amount is the larger of the path term and the pad term, so either
                // one alone is enough to hide the floor at a pixel.
                float hidden = Mathf.Max(Soft(FromPath(wx, wz) - 1.6f), Soft(FromPad(wx, wz) + 0.5f));
                // Noise below 0.2 gives no mound, and the mound reaches full 0.6 at about
                // 0.87 (0.2 + 1/1.5).
                float mound = Mathf.Clamp01((SNoise(wx * 0.06f + 50f, wz * 0.06f + 50f) - 0.2f) * 1.5f)
                              * 0.6f;
                // Red carries the mound height and blue the cleared amount, with green left at
                // zero; the y * res + x index lays the array out row by row, as SetPixels expects.
                px[y * res + x] = new Color(mound, 0f, hidden, 1f);
            }
            paint.SetPixels(px);
            // Apply uploads the pixels to the GPU; without it the shader would never see the
            // painted values.
            paint.Apply();

            m.SetTexture("_ClearedMaskTex", paint);
            m.SetFloat("_LodHideDistance", 10000f);
            return m;
        }

        // the sea overhead, and the water itself above the hall - the bodies
        // are built meshes, not assets
        private static void SeaAbout()
        {
            const float r = 200f;
            const float low = -70f;
            // The murk and the lid reach 0.6 above SurfaceUp, above both water layers.
            float surface = SurfaceUp + 0.6f;
            // the murk beyond the room, and the lid over it
            UnityEngine.Material murk = SeaGlass.Murk(low, surface);
            Solid("IoV_SeaMurk", Cylinder(r, low, surface, 72), murk, Vector3.zero, Quaternion.identity);
            // With a single ring, the disc's centre ring collapses to one point, so the lid is a
            // fan of 72 wedges with no fade.
            Solid("IoV_SeaLid", Disc(r, 1, 72, false), SeaGlass.Lid(),
                  new Vector3(0f, surface, 0f), Quaternion.identity);
            // the surface, in two layers
            GameObject water = new GameObject("IoV_SeaSurface");
            water.transform.SetParent(parent, false);
            water.transform.localPosition = new Vector3(0f, SurfaceUp, 0f);
            // Each layer is made under `parent` by Solid and then reparented with
            // worldPositionStays false, which keeps its local offset, so the final heights come
            // out as SurfaceUp and SurfaceUp - 0.3.
            for (int i = 0; i < 2; i++)
            {
                Solid("IoV_Water" + i, Disc(r, 24, 72, true), SeaGlass.Surface(),
                      new Vector3(0f, -i * 0.3f, 0f), Quaternion.identity)
                    .transform.SetParent(water.transform, false);
            }
            SeaGlass wobble = water.AddComponent<SeaGlass>();
            wobble.tile = 14f;

            // the silver wheel above the throat, and a shaft from its middle
            // down to where the sand ends
            GameObject wheel = new GameObject("IoV_WhirlpoolOverhead");
            wheel.transform.SetParent(parent, false);
            // ExitAt is a 2D point whose y is used as the world z; the wheel sits 6 m past the
            // exit along z, 0.6 below the surface.
            wheel.transform.localPosition = new Vector3(ExitAt.x, SurfaceUp - 0.6f,
                                                        ExitAt.y + 6f);
            wheel.AddComponent<SeaOverhead>();
            // The shaft under the wheel is the widest at 9, with no lean and the strongest
            // strength, 0.22.
            SeaShaft(new Vector3(ExitAt.x, 0f, ExitAt.y + 6f), 9f, 0f, 0.22f);
            // shafts spread out around the arena
            for (int i = 0; i < 16; i++)
            {
                // 2.39996 rad is the golden angle, and the square-root distance spreads the shafts
                // evenly by area from 10 out to about 10 + 49 m.
                float a = i * 2.39996f + 0.7f;
                // For example, i = 0 gives 10 + 50 × √(0.5/16) ≈ 18.8 m, and i = 15 gives 10 + 50
                // × √(15.5/16) ≈ 59.2 m.
                float dist = 10f + 50f * Mathf.Sqrt((i + 0.5f) / 16f);
                Vector3 at = new Vector3(Mathf.Cos(a) * dist, 0f, Mathf.Sin(a) * dist);
                // Widths cycle 2.5, 3.7, 4.9, 6.1 by i % 4, the lean alternates sign with
                // magnitude 5, 8 or 11 by i % 3, and the strength steps 0.10, 0.13, 0.16.
                SeaShaft(at, 2.5f + (i % 4) * 1.2f,
                         (i % 2 == 0 ? 1f : -1f) * (5f + (i % 3) * 3f), 0.10f + (i % 3) * 0.03f);
            }
            // and a few marked ones at set spots
            Vector3[] across =
            {
                new Vector3(-24f, 0f, -8f), new Vector3(20f, 0f, -22f),
                new Vector3(34f, 0f, 12f), new Vector3(0f, 0f, 6f),
                new Vector3(-6f, 0f, 16f), new Vector3(-36f, 0f, 20f),
            };
            // Each of the six fixed shafts is passed to SeaGiven.Mark; widths cycle 6, 7.5, 9 and
            // leans ±4, ±6, ±8.
            for (int i = 0; i < across.Length; i++)
                SeaGiven.Mark(SeaShaft(across[i], 6f + (i % 3) * 1.5f,
                                       (i % 2 == 0 ? 1f : -1f) * (4f + (i % 3) * 2f), 0.16f));

            // Motes, the floor lights and the SeaMood component on `parent` come last, after every
            // mesh is in place.
            Motes();
            SeabedLight();
            parent.gameObject.AddComponent<SeaMood>();
        }

        /// <summary>
        /// Makes a child of `parent` at a local position and rotation that draws one mesh with one
        /// material and has shadows off; the object is returned so a caller can reparent it.
        /// </summary>
        private static GameObject Solid(string name, Mesh mesh, Material material,
                                        Vector3 at, Quaternion turn)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = at;
            go.transform.localRotation = turn;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = material;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            return go;
        }

        // rays from the surface down to the sand
        private static GameObject SeaShaft(Vector3 foot, float width, float lean, float strength)
        {
            // The shaft reaches from the surface down to 1 m above the seabed at its foot, and its
            // pivot sits at the midpoint, so a unit quad scaled to `span` spans exactly that
            // height before any lean is applied.
            float high = SurfaceUp;
            float floor = SeabedAt(foot.x, foot.z) + 1f;
            float span = high - floor;
            GameObject shaft = new GameObject("IoV_LightShaft");
            shaft.transform.SetParent(parent, false);
            shaft.transform.localPosition = new Vector3(foot.x, floor + span * 0.5f, foot.z);
            // A single `lean` value sets all three angles: 0.4 × lean of pitch, 7 × lean of yaw
            // and lean of roll; with lean 0 the shaft stands straight.
            shaft.transform.localRotation = Quaternion.Euler(lean * 0.4f, lean * 7f, lean);
            // Both cards share one material.
            Material mat = SeaGlass.Shaft(strength);
            for (int i = 0; i < 2; i++)
            {
                // Two quads crossed at 0 and 90 degrees keep the shaft visible from any side.
                // CreatePrimitive adds a collider, which is destroyed at once so nothing collides
                // with the light.
                GameObject card = GameObject.CreatePrimitive(PrimitiveType.Quad);
                UnityEngine.Object.DestroyImmediate(card.GetComponent<Collider>());
                card.transform.SetParent(shaft.transform, false);
                card.transform.localRotation = Quaternion.Euler(0f, i * 90f, 0f);
                card.transform.localScale = new Vector3(width, span, 1f);
                Renderer r = card.GetComponent<Renderer>();
                r.sharedMaterial = mat;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
            }
            return shaft;
        }

        /// <summary>
        /// Builds an open tube of segs + 1 vertex columns, with the first and last columns at the
        /// same angle so the seam can carry u = 0 and u = 1 separately. Even indices are bottom
        /// vertices and odd indices are top ones.
        /// </summary>
        private static Mesh Cylinder(float radius, float low, float high, int segs)
        {
            List<Vector3> verts = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<int> tris = new List<int>();
            for (int s = 0; s <= segs; s++)
            {
                float a = s * Mathf.PI * 2f / segs;
                verts.Add(new Vector3(Mathf.Cos(a) * radius, low, Mathf.Sin(a) * radius));
                uv.Add(new Vector2((float)s / segs, 0f));
                verts.Add(new Vector3(Mathf.Cos(a) * radius, high, Mathf.Sin(a) * radius));
                uv.Add(new Vector2((float)s / segs, 1f));
            }
            for (int s = 0; s < segs; s++)
            {
                // Column s owns vertices 2s (low) and 2s + 1 (high), and each quad joins them to
                // column s + 1 as two triangles.
                int i = s * 2;
                tris.Add(i);     tris.Add(i + 1); tris.Add(i + 2);
                tris.Add(i + 1); tris.Add(i + 3); tris.Add(i + 2);
            }
            Mesh mesh = new Mesh { name = "IoV_SeaMurk" };
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        // flat outward from the centre - the lid, and the water above the
        // hall; `fade` thins the rim by vertex alpha, which is what the
        // shader reads (UVs carry the disc's own coordinates)
        private static Mesh Disc(float radius, int rings, int segs, bool fade)
        {
            List<Vector3> verts = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<Color> colours = new List<Color>();
            List<int> tris = new List<int>();
            // Each ring has segs + 1 vertices, the last repeating the first angle, so each ring's
            // row has the same stride `per` for indexing.
            int per = segs + 1;
            for (int r = 0; r <= rings; r++)
            {
                // Ring 0 has radius zero, so all of its vertices sit at the centre.
                float rr = radius * r / rings;
                float t = (float)r / rings;
                // SmoothStep clamps its input, so rings out to t = 0.45 stay fully opaque, and the
                // alpha then falls to 0 at the rim. For example, t = 0.725 gives an input of 0.5
                // and an alpha of 0.5.
                float a = fade ? 1f - Mathf.SmoothStep(0f, 1f, (t - 0.45f) / 0.55f) : 1f;
                for (int s = 0; s < per; s++)
                {
                    float ang = s * Mathf.PI * 2f / segs;
                    verts.Add(new Vector3(Mathf.Cos(ang) * rr, 0f, Mathf.Sin(ang) * rr));
                    // The UVs are in mesh units, not 0 to 1; on a 200 m disc they run from -200 to
                    // 200.
                    uv.Add(new Vector2(Mathf.Cos(ang) * rr, Mathf.Sin(ang) * rr));
                    colours.Add(new Color(1f, 1f, 1f, a));
                }
            }
            for (int r = 0; r < rings; r++)
                for (int s = 0; s < segs; s++)
                {
                    // `a` is vertex s on ring r and `b` is the vertex at the same angle on the
                    // next ring out, so each step adds one quad between the rings.
                    int a = r * per + s, b = (r + 1) * per + s;
                    tris.Add(a); tris.Add(b); tris.Add(a + 1);
                    tris.Add(a + 1); tris.Add(b); tris.Add(b + 1);
                }
            Mesh mesh = new Mesh { name = "IoV_SeaDisc" };
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uv);
            mesh.SetColors(colours);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        // drifting motes, and bubbles rising
        private static void Motes()
        {
            // The additive legacy particle shader is preferred. Sprites/Default is the fallback
            // with `additive` false, and if neither is found, neither motes nor bubbles are made.
            Shader add = ValhallaClouds.Find("Legacy Shaders/Particles/Additive");
            bool additive = add != null;
            if (add == null) add = ValhallaClouds.Find("Sprites/Default");
            if (add == null) return;

            // The motes fill a 140 × 30 × 140 box centred 14 m up.
            ParticleSystem motes = Particles("IoV_SeaMotes", new Vector3(0f, 14f, 0f), add, additive,
                                             ValhallaClouds.Dot(), new Color(0.55f, 0.9f, 0.85f, 0.6f));
            ParticleSystem.MainModule main = motes.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(12f, 20f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.02f, 0.12f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.04f, 0.11f);
            main.maxParticles = 3000;
            ParticleSystem.EmissionModule em = motes.emission;
            // At 36 per second with lifetimes of 12 to 20 s, about 36 × 16 ≈ 576 motes are alive
            // on average, well under the cap of 3000.
            em.rateOverTime = new ParticleSystem.MinMaxCurve(36f);
            ParticleSystem.ShapeModule shape = motes.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(140f, 30f, 140f);
            ParticleSystem.VelocityOverLifetimeModule vol = motes.velocityOverLifetime;
            vol.enabled = true;
            vol.space = ParticleSystemSimulationSpace.Local;
            vol.x = new ParticleSystem.MinMaxCurve(0.05f, 0.25f);
            vol.y = new ParticleSystem.MinMaxCurve(-0.03f, 0.05f);
            vol.z = new ParticleSystem.MinMaxCurve(-0.08f, 0.08f);

            // bubbles at the throat, and a few more scattered over the floor
            SeaBubbles(new Vector3(ExitAt.x,
                                   SeabedAt(ExitAt.x, ExitAt.y), ExitAt.y),
                       9f, 1.2f, add, additive);
            // Eight bubble spots lie on a golden-angle spiral from 14 + 40 × 0.25 = 24 m out to
            // about 52.7 m. They skip the path and the pad by distance alone and reserve nothing
            // in `taken`.
            for (int i = 0; i < 8; i++)
            {
                float a = i * 2.39996f + 2.1f;
                float d = 14f + 40f * Mathf.Sqrt((i + 0.5f) / 8f);
                float x = Mathf.Cos(a) * d, z = Mathf.Sin(a) * d;
                if (FromPath(x, z) < 5f || FromPad(x, z) < 3f) continue;
                SeaBubbles(new Vector3(x, SeabedAt(x, z), z), 1.6f, 0.3f, add, additive);
            }
        }

        /// <summary>
        /// Bubbles rise at 2.2 to 3.6 m/s in world space for 8 to 13 s, which is about 18 to 47 m
        /// of climb.
        /// </summary>
        private static void SeaBubbles(Vector3 at, float rate, float spread,
                                       Shader shader, bool additive)
        {
            ParticleSystem system = Particles("IoV_Bubbles", at, shader, additive, SeaGlass.Bubble(),
                                              new Color(0.75f, 0.95f, 1f, 0.8f));
            ParticleSystem.MainModule main = system.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(8f, 13f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.2f, 0.5f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.22f);
            // The throat's rate of 9 over a lifetime of at most 13 s needs about 117 bubbles,
            // within the cap of 200.
            main.maxParticles = 200;
            ParticleSystem.EmissionModule em = system.emission;
            em.rateOverTime = new ParticleSystem.MinMaxCurve(rate);
            ParticleSystem.ShapeModule shape = system.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = spread;
            // The Circle shape is rotated -90 degrees about x so its emitting disc lies flat on
            // the floor.
            shape.rotation = new Vector3(-90f, 0f, 0f);
            ParticleSystem.VelocityOverLifetimeModule vol = system.velocityOverLifetime;
            vol.enabled = true;
            vol.space = ParticleSystemSimulationSpace.World;
            vol.x = new ParticleSystem.MinMaxCurve(-0.15f, 0.15f);
            vol.y = new ParticleSystem.MinMaxCurve(2.2f, 3.6f);
            vol.z = new ParticleSystem.MinMaxCurve(-0.15f, 0.15f);
        }

        private static ParticleSystem Particles(string name, Vector3 at, Shader shader,
                                                bool additive, Texture2D texture, Color colour)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = at;
            ParticleSystem system = go.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule main = system.main;
            // Looping with prewarm makes each system start as if it had already been running, so
            // it appears full at once.
            main.duration = 10f;
            main.loop = true;
            main.prewarm = true;
            main.startColor = colour;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.playOnAwake = true;
            main.cullingMode = ParticleSystemCullingMode.PauseAndCatchup;
            ParticleSystem.ColorOverLifetimeModule col = system.colorOverLifetime;
            col.enabled = true;
            Gradient fade = new Gradient();
            // The alpha fades in over the first 15% of a particle's life and out over the last
            // 20%, so particles never pop in or out.
            fade.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                         new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f),
                                 new GradientAlphaKey(1f, 0.8f), new GradientAlphaKey(0f, 1f) });
            col.color = fade;
            ParticleSystemRenderer pr = go.GetComponent<ParticleSystemRenderer>();
            Material mat = new Material(shader) { mainTexture = texture };
            // _TintColor is set only for the additive legacy shader; under the Sprites/Default
            // fallback the tint comes from startColor alone.
            if (additive) mat.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
            pr.sharedMaterial = mat;
            pr.renderMode = ParticleSystemRenderMode.Billboard;
            pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            pr.receiveShadows = false;
            return system;
        }

        // blue-green lights hung over the floor
        private static void SeabedLight()
        {
            // There are four lights, 18 m up: the pair on the z axis at ±20 gets 45 and 0.7, and
            // the pair on the x axis at ±30 gets 40 and 0.5.
            Color tint = new Color(0.35f, 0.8f, 0.8f);
            HallLight(new Vector3(0f, 18f, -20f), tint, 45f, 0.7f).name = "IoV_SeabedLight";
            HallLight(new Vector3(0f, 18f, 20f), tint, 45f, 0.7f).name = "IoV_SeabedLight";
            HallLight(new Vector3(-30f, 18f, 0f), tint, 40f, 0.5f).name = "IoV_SeabedLight";
            HallLight(new Vector3(30f, 18f, 0f), tint, 40f, 0.5f).name = "IoV_SeabedLight";
        }

        // everything on the sea floor: the way out, markers along the path,
        // bones, wrecks with drowned around them, rocks, kelp and mushrooms
        private static void SeabedThings()
        {
            // Snapshot of the running `built` count; the log line at the end reports the
            // difference, so it counts whatever the helpers below add.
            int count0 = built;

            // the way out - a throat in the floor at the end of the path, lit
            GameObject throat = new GameObject("IoV_SeaDoor");
            throat.transform.SetParent(parent, false);
            throat.transform.localPosition = new Vector3(ExitAt.x, SeabedAt(ExitAt.x, ExitAt.y), ExitAt.y);
            CapsuleCollider mouth = throat.AddComponent<CapsuleCollider>();
            mouth.radius = 1.4f;
            // A height of 5 with its centre 2.5 m up makes the trigger capsule span from the
            // seabed to 5 m above it.
            mouth.height = 1.8f + 3.2f;
            mouth.center = new Vector3(0f, 2.5f, 0f);
            throat.layer = UnityEngine.LayerMask.NameToLayer("piece_nonsolid");
            throat.AddComponent<AegirExit>();
            HallLight(throat.transform.localPosition + new Vector3(0f, 2f, 0f),
                      new Color(0.6f, 0.95f, 1f), 9f, 1.8f);

            // markers, down both sides of the path, each with a light over it
            for (float u = ExitAt.y + 8f; u < HallSite.y - 14f - 1f; u += 9f)
            {
                // The markers stand 2.9 m to each side of x = 0 and are skipped where InRing is
                // true.
                foreach (float side in new[] { -1f, 1f })
                {
                    float sx = side * 2.9f;
                    if (InRing(sx, u)) continue;
                    // The prop alternates by the parity of the truncated u. Since u steps by 9 the
                    // choice flips each step, and a negative odd u gives -1 from %, so it takes
                    // marker02.
                    GameObject marker = SkyProp((int)u % 2 == 0 ? "marker01" : "marker02",
                        new Vector3(sx, SeabedAt(sx, u) - 0.15f, u),
                        new Vector3(0f, side * 90f + u * 3f, 0f));
                    if (marker != null)
                    {
                        float mx = sx;
                        Bounds mb0 = SkyBounds(marker);
                        // The light hangs 0.4 m above the marker's bounding top, so its height
                        // follows each prop's size.
                        HallLight(new Vector3(mx, mb0.max.y + 0.4f, u), new Color(0.3f, 0.95f, 0.85f), 6f, 1.1f);
                    }
                }
            }

            // drowned, and the bones they walk among
            taken.Clear();
            // These shared lists are cleared before any of the calls below fill them, so a rebuild
            // keeps no stale entries. The markers above are placed by SkyProp without FreeSpot and
            // reserve no room.
            drowned.Clear();
            drownedActs.Clear();
            drownedTalk.Clear();
            drownedBeats.Clear();
            wrecksAt.Clear();
            // Order matters for `taken`: guards, daughters and bones reserve their spots before
            // the wrecks, rocks and kelp look for room.
            HallGuards();
            SeaDaughters();
            SeaBones("giant_ribs", 24f, 14f, 70f, "sit");
            SeaBones("giant_ribs", -38f, -24f, -20f, "despair");
            SeaBones("giant_skull", 40f, -14f, 160f, "kneel");

            // the wrecks, each with its crew lying by it
            if (SeaWreck("shipwreck_vikingship_front", -24f, -8f, 40f, out Vector3 ship)
                && SeaLaid("crypt_skeleton_laying", ship, 70f, out Vector3 man))
            {
                // `&&` short-circuits, so a crew body is tried only when its wreck was placed, and
                // the spill and drowned follow only if both succeed; `ship` and `man` are reused
                // by the later wrecks.
                SeaSpill(man, ship, 10);
                DrownedBy(man, ship);
            }
            if (SeaWreck("shipwreck_karve_bow", 20f, -22f, -60f, out ship)
                && SeaLaid("Pickable_ForestCryptRemains01", ship, 30f, out man))
            { SeaSpill(man, ship, 8); DrownedBy(man, ship); }
            if (SeaWreck("shipwreck_karve_stern", 34f, 12f, 200f, out ship)
                && SeaLaid("Pickable_ForestCryptRemains03", ship, 200f, out man))
            { SeaSpill(man, ship, 5); DrownedBy(man, ship); }
            RansNet();
            // A fixed seed gives the same scatter on every build. The one generator is shared by
            // the three Strewn calls, so changing one count shifts the draws of those after it.
            System.Random rng = new System.Random(4242);
            Strewn("shipwreck_karve_bottomboards", 2, rng);
            Strewn("bone_stack", 3, rng);
            Strewn("Pickable_ForestCryptRemains02", 2, rng);

            // cover - stones scattered over the floor, clear of the path
            for (int i = 0; i < 26f; i++)
            {
                float a = i * 2.39996f;
                // For example, i = 0 gives 12 + 46 × √(0.5/26) ≈ 18.4 m and i = 25 gives about
                // 57.6 m, with sizes cycling 2 to 6.8 by i % 5.
                float dist = 12f + 46f * Mathf.Sqrt((i + 0.5f) / 26f);
                SeaRock(Mathf.Cos(a) * dist, Mathf.Sin(a) * dist, 2f + i % 5 * 1.2f, i, true);
            }

            // a kelp forest all through it
            string[] weeds = { "YggaShoot1", "YggaShoot2", "YggaShoot3", "YggaShoot_small1" };
            for (int i = 0; i < 22f; i++)
            {
                float a = i * 2.39996f + 1.3f;
                float dist = 9f + 50f * Mathf.Sqrt((i + 0.5f) / 22f);
                GameObject clump = Copy(new[] { weeds[i % weeds.Length] },
                                        new Vector3(0f, i * 53f, 0f), 0f, true);
                if (clump == null) continue;
                clump.transform.localScale *= 0.45f + (i % 4) * 0.12f;
                // A reachPart of 0.33 counts only a third of the clump's widest horizontal extent
                // as its radius, so clumps can stand closer together; a clump with no room is
                // destroyed.
                if (!Place(clump, Mathf.Cos(a) * dist, Mathf.Sin(a) * dist, 0.03f, 1f, 0.33f))
                    UnityEngine.Object.DestroyImmediate(clump);
            }
            // and kelp beds between
            for (int i = 0; i < 26f; i++)
            {
                float a = i * 2.39996f + 2.6f;
                float dist = 10f + 46f * Mathf.Sqrt((i + 0.5f) / 26f);
                float x = Mathf.Cos(a) * dist, z = Mathf.Sin(a) * dist;
                // FreeSpot may move the bed off its spiral point, and it reserves a radius of only
                // 1.2 for it.
                if (!FreeSpot(ref x, ref z, 1.2f, 1f)) continue;
                KelpBed(x, z, 5 + i % 4, i);
            }
            // small life among the weed
            for (int i = 0; i < 16; i++)
            {
                float a = i * 2.39996f + 0.4f;
                float dist = 7f + 48f * Mathf.Sqrt((i + 0.5f) / 16f);
                float x = Mathf.Cos(a) * dist, z = Mathf.Sin(a) * dist;
                // The patch reserves radius 1.4, and its five mushrooms spiral from 0.4 to 0.4 + 4
                // × 0.25 = 1.4 m out, so they stay inside that reservation; they go in by SkyProp
                // and reserve nothing more.
                if (!FreeSpot(ref x, ref z, 1.4f, 0.5f)) continue;
                for (int k = 0; k < 5; k++)
                {
                    float px = x + Mathf.Cos(k * 2.4f) * (0.4f + k * 0.25f);
                    float pz = z + Mathf.Sin(k * 2.4f) * (0.4f + k * 0.25f);
                    SkyProp("Pickable_Mushroom_Magecap",
                        new Vector3(px, SeabedAt(px, pz) - 0.05f, pz), new Vector3(0f, k * 70f, 0f));
                }
            }

            // a ring of stones around the arena
            for (int i = 0; i < 40; i++)
            {
                float a = i * Mathf.PI * 2f / 40f + 0.05f * SNoise(i, 3f);
                // The ring stones sit 70, 77 or 84 m out, with sizes 10 to 19. This is past
                // FreeSpot's 62 m wall limit, so they use keepClear false and skip `taken`.
                float dist = 70f + i % 3 * 7f;
                SeaRock(Mathf.Cos(a) * dist, Mathf.Sin(a) * dist, 10f + i % 4 * 3f, i + 100, false);
            }

            // The drowned are settled only after every other floor piece has been placed.
            SeaDrownedHere();

            Plugin.Log.LogInfo("Ægir's hall: " + (built - count0) + " things on the sea floor");
        }

        private static bool FreeSpot(ref float x, ref float z, float r, float room,
                                     float reach = float.MaxValue)
        {
            // Up to 80 candidates lie on a golden-angle spiral around the asked-for point, and
            // candidate 0 is the point itself.
            for (int ring = 0; ring < 80; ring++)
            {
                float a = ring * 2.39996f;
                // The distance is (2 + 0.2r) × √ring. For r = 1.2, ring 1 is 2.24 m out and ring
                // 79 is about 19.9 m out.
                float d = ring == 0 ? 0f : 2f * Mathf.Sqrt(ring) + r * 0.2f * Mathf.Sqrt(ring);
                if (d > reach) break;
                float px = x + Mathf.Cos(a) * d, pz = z + Mathf.Sin(a) * d;
                // The path needs r + 4.5 m of clearance and the pad r + 2 m.
                if (FromPath(px, pz) < r + 4.5f || FromPad(px, pz) < r + 2f) continue;
                // For example, r = 1.2 rejects anything beyond 58.8 m from the centre.
                if (Mathf.Sqrt(px * px + pz * pz) > 62f - r - 2f) continue; // keep in the wall
                bool clear = true;
                foreach (Vector3 t in taken)
                {
                    Vector2 sep = new Vector2(px - t.x, pz - t.y);
                    // Each `taken` entry stores x in .x, z in .y and its radius in .z. A spot is
                    // clear only if its centre is at least the sum of both radii plus `room` from
                    // every entry.
                    if (sep.magnitude < r + t.z + room) { clear = false; break; }
                }
                if (!clear) continue;
                // On success the caller's x and z are moved to the spot, and the spot is reserved
                // as the last entry of `taken`.
                x = px; z = pz;
                taken.Add(new Vector3(px, pz, r));
                return true;
            }
            Plugin.Debug("Ægir's hall: no room for something " + r.ToString("F1")
                + " m across near " + x.ToString("F0") + ", " + z.ToString("F0"));
            // On failure x and z are left as they were and nothing is reserved.
            return false;
        }

        // settle onto the lowest ground under them
        private static void Seat(GameObject go, float x, float z, float sink)
        {
            // The ground is sampled on a 3 × 3 grid reaching 80% of the object's half-width and
            // half-depth, and the lowest sample is kept, so no corner hangs over a dip.
            Bounds b = SkyBounds(go);
            float half = b.extents.x * 0.8f, depth = b.extents.z * 0.8f;
            float lowest = SeabedAt(x, z);
            for (int i = -1; i <= 1; i++)
                for (int j = -1; j <= 1; j++)
                    lowest = Mathf.Min(lowest, SeabedAt(x + i * half, z + j * depth));
            // The target point is lowered by `sink` times the bounds height; for example, sink
            // 0.45 on a 4 m tall stone lowers it 1.8 m.
            Move(go, b, new Vector3(x, lowest - b.size.y * sink, z));
        }

        // a thing needs more clear ground around it than the thing itself is
        // wide, so nothing can land with another on top of it
        private static bool Place(GameObject go, float x, float z, float sink, float room,
                                  float reachPart = 1f)
        {
            if (go == null) return false;
            Bounds b = SkyBounds(go);
            // The radius is the larger horizontal extent times reachPart; extents of 3 and 2 with
            // reachPart 0.33 give r ≈ 0.99.
            float r = Mathf.Max(b.extents.x, b.extents.z) * reachPart;
            if (!FreeSpot(ref x, ref z, r, room)) return false;
            Seat(go, x, z, sink);
            return true;
        }

        // sea-stones, placed clear of the path or seated where they fall
        private static void SeaRock(float x, float z, float size, int i, bool keepClear)
        {
            // Stones with keepClear false skip `taken` entirely; for example, a size 10 stone is
            // dropped within 9 m of the path or 8 m of the pad.
            if (!keepClear)
            {
                // only the path and the pad have to stay walkable
                if (FromPath(x, z) < size * 0.6f + 3f || FromPad(x, z) < size * 0.5f + 3f) return;
            }
            // The stone's model cycles through SeaRocks by i, and its tilt comes from noise seeded
            // by i, so each index gets the same look on every build.
            GameObject go = Copy(new[] { SeaRocks[i % SeaRocks.Length] },
                new Vector3(SNoise(i, 1f) * 10f, i * 67f, SNoise(i, 2f) * 10f), size, true);
            if (go == null) return;
            if (keepClear)
            {
                // a stone that found no room, or landed by the path anyway,
                // is taken back out
                if (!Place(go, x, z, 0.45f, 1f, 1f))
                {
                    UnityEngine.Object.DestroyImmediate(go);
                    return;
                }
                Bounds b = SkyBounds(go);
                if (FromPath(b.center.x, b.center.z) < 9f)
                {
                    Plugin.Debug("Ægir's hall: a rock by the path left out, at "
                        + b.center.x.ToString("F0") + ", " + b.center.z.ToString("F0"));
                    // A successful Place has just added this stone as the last entry of `taken`,
                    // so removing that entry frees its room for later pieces.
                    taken.RemoveAt(taken.Count - 1);
                    UnityEngine.Object.DestroyImmediate(go);
                }
            }
            else Seat(go, x, z, 0.45f);
        }

        private static void SeaBones(string name, float x, float z, float yaw, string act)
        {
            // The prop is made at the origin and then moved by Place; room 2 keeps a wider margin
            // around the bones than the rocks or kelp get.
            GameObject go = SkyProp(name, Vector3.zero, new Vector3(0f, yaw, 0f));
            if (go == null) return;
            // a piece that won't fit is left out
            if (!Place(go, x, z, 0.08f, 2f))
            {
                UnityEngine.Object.DestroyImmediate(go);
                Plugin.Debug("Ægir's hall: " + name + " left out, no room");
                return;
            }
            Plugin.Debug("Ægir's hall: " + name + " " + SkyBounds(go).size.ToString("F1")
                         + " at " + SkyBounds(go).center.ToString("F0"));
            // The act string goes with the placed bounds to DrownedNear.
            DrownedNear(SkyBounds(go), act);
        }
    }
}
