using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace IslandsOfValheim
{
    /// <summary>
    ///     Builds one islet by recipe around a tier dataset (IsletTier): a
    ///     heightfield ground mesh sloping from the crest to the seabed, with
    ///     a cove and a hill, dressed with stock prefabs placed on the ground.
    /// </summary>
    internal static partial class IsletBuilder
    {
        /// <summary>
        /// PerlinNoise gives about 0 to 1, so this returns about -1 to 1, shifted per seed.
        /// </summary>
        private static float Noise(float x, float z) =>
            Mathf.PerlinNoise(x + seed, z + seed * 0.7f) * 2f - 1f;

        /// <summary>Shore radius at an angle (radians): an ellipse, pulled in at the cove.</summary>
        private static float Shore(float angle)
        {
            float cos = Mathf.Cos(angle);
            float sin = Mathf.Sin(angle);
            // This is the radius, in the direction of angle, of an ellipse with half-axes stretchX
            // and stretchZ. With both at 1 it is 1.
            float ellipse = 1f / Mathf.Sqrt(cos * cos / (stretchX * stretchX) + sin * sin / (stretchZ * stretchZ));
            float cove = 1f;
            // A NaN coveDeg means no cove.
            if (!float.IsNaN(coveDeg))
            {
                // coveDeg is in degrees while angle is in radians. The tenth power makes a narrow
                // notch: straight at the cove the shore is pulled in 30%, and 30° off only about
                // 7% (0.866^10 ≈ 0.24).
                float toward = Mathf.Max(0f, Mathf.Cos(angle - coveDeg * Mathf.Deg2Rad));
                cove = 1f - 0.3f * Mathf.Pow(toward, 10f);
            }
            // The two noise terms change the radius by at most about ±24%.
            float r = shoreRadius * ellipse * cove
                      * (1f + 0.16f * Noise(cos * 1.3f + 5f, sin * 1.3f + 5f) + 0.08f * Noise(cos * 3f + 11f, sin * 3f + 11f));
            // The shore stays at least 3 beyond the crest, so the slope band never closes and
            // shore - plateau in NaturalHeight stays positive.
            return Mathf.Max(r, Plateau(angle) + 3f);
        }

        /// <summary>Crest radius at an angle (radians).</summary>
        private static float Plateau(float angle) =>
            plateauRadius * (1f + 0.12f * Noise(Mathf.Cos(angle) * 2f + 21f, Mathf.Sin(angle) * 2f + 21f));

        /// <summary>How strongly this angle (radians) faces the cliff side, 0 to 1.</summary>
        private static float Cliff(float angle)
        {
            float facing = Mathf.Max(0f, Mathf.Cos(angle - cliffDeg * Mathf.Deg2Rad));
            // Cubing makes the effect fall off fast: 1 straight at cliffDeg, 0.125 at 60° off, and
            // 0 from 90° on.
            return facing * facing * facing;
        }

        internal static float Height(float x, float z)
        {
            // An override replaces everything below, including the rise and the cuts.
            if (heightOverride != null) return heightOverride(x, z);
            var h = NaturalHeight(x, z);
            if (riseRadius > 0f) //   self-flattened disc of the placed building
            {
                float d = Vector2.Distance(new Vector2(x, z), riseAt);
                // Mathf.SmoothStep clamps, so w is 1 inside riseRadius and 0 from riseRadius +
                // riseFade on.
                float w = 1f - Mathf.SmoothStep(0f, 1f, (d - riseRadius) / riseFade);
                // The rise only lifts ground toward riseTo and never lowers it.
                if (w > 0f && riseTo > h) h = Mathf.Lerp(h, riseTo, w);
            }
            // Cuts go on after the rise; ignoreCuts reads the ground without them.
            return cuts.Count > 0 && !ignoreCuts ? ApplyCuts(x, z, h) : h;
        }

        private static float NaturalHeight(float x, float z)
        {
            float r = Mathf.Sqrt(x * x + z * z);
            float angle = Mathf.Atan2(z, x);
            float shore = Shore(angle);
            float plateau = Plateau(angle);
            float noise = Noise(x * 0.5f + 1f, z * 0.5f + 2f);
            // Inside the crest only a ±0.1 ripple remains.
            if (r <= plateau) return PlateauHeight + noise * 0.1f; // the flat knoll

            // broken ground on the slope instead of a straight ramp
            float moundShape = Noise(x * 0.09f + 3f, z * 0.09f + 7f)
                     + 0.5f * Noise(x * 0.2f + 13f, z * 0.2f + 17f)
                     + 0.25f * Noise(x * 0.45f + 31f, z * 0.45f + 37f);
            float small = Noise(x * 0.9f + 41f, z * 0.9f + 43f) * 0.18f;
            if (r <= shore)
            {
                float t = (r - plateau) / (shore - plateau);
                float cliff = Cliff(angle);
                // the shoulder is smooth; toward the cliff side the rim stays abrupt
                float eased = Mathf.Lerp(t, t * t * t, cliff);
                float slope = eased * eased * (3f - 2f * eased);
                // a shallow arc lifts the middle of the slope on the cliff side
                float spine = cliff * 2.4f * 4f * t * (1f - t);
                // The noise is at full strength from t = 0.25 on.
                float amp = Mathf.Clamp01(t * 4f); // calm near the crest
                // The hump and the mounds are scaled by sin(πt), which is 0 at both ends of the
                // slope. At t = 1 only the two small noise terms remain.
                return PlateauHeight * (1f - slope) + spine
                     + Hump(x, z, plateau, shore) * Mathf.Sin(Mathf.PI * t)
                     + (moundShape * 1.6f * Mathf.Sin(Mathf.PI * t) + noise * 0.35f + small) * amp;
            }
            float below = r - shore;
            // The first 7 m outside the shore sink 0.7 per metre while the mounds fade out,
            // reaching about -4.9. Beyond that the seabed drops 4 per metre down to Bottom, so 8 m
            // out gives -8.9.
            if (below <= 7f) return -below * 0.7f + moundShape * 0.8f * (1f - below / 7f) + small;
            return Mathf.Max(Bottom, -4.9f - (below - 7f) * 4f);
        }

        /// <summary>A rounded hill toward hillDeg, halfway between the crest and the shore.</summary>
        private static float Hump(float x, float z, float plateau, float shore)
        {
            // A NaN hillDeg means no hill.
            if (float.IsNaN(hillDeg)) return 0f;
            var peak = Polar(hillDeg, (plateau + shore) * 0.5f);
            float d2 = (x - peak.x) * (x - peak.x) + (z - peak.y) * (z - peak.y);
            // This is a bell curve of 3.2 at the peak. At 5 m from the peak it is about 1.15
            // (exp(-25/24.5) ≈ 0.36).
            return 3.2f * Mathf.Exp(-d2 / (7f * 3.5f));
        }

        /// <summary>Central-difference normal from height samples, written out inline.</summary>
        private static Vector3 Normal(float x, float z)
        {
            float nx = Height(x + 0.35f, z) - Height(x - 0.35f, z);
            float nz = Height(x, z + 0.35f) - Height(x, z - 0.35f);
            // The y term 0.7 is twice the 0.35 step, so this is the gradient normal (-dh/dx, 1,
            // -dh/dz) before normalizing. Changing the step means changing both.
            return new Vector3(-nx, 0.7f, -nz).normalized;
        }

        // ------------------------------------------------------ ground mesh
        /// <summary>
        ///     Radial heightfield mesh of the islet with a collider, colored in
        ///     the tier's biome color. Returns the material it was given.
        /// </summary>
        private static Material BuildGround()
        {
            // There is one ring per unit of radius, since rr is the ring index plus wobble: a
            // maxRadius of 30 gives 30 rings.
            int rings = Mathf.RoundToInt(maxRadius);
            // There is one column more than segments. The last column lands on the same spot as
            // the first (angle 2π plus the same wobble, since k wraps to 0) but gets u = 1, so the
            // texture does not run backwards across the seam.
            int cols = segments + 1;
            var verts = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            //   the centre ring, all vertices at the middle
            for (int s = 0; s < cols; s++)
            {
                // The centre is repeated once per column so each column keeps its own u. In the
                // first ring the first triangle of every quad is therefore degenerate, with two
                // corners on the same point.
                verts.Add(new Vector3(0f, Height(0f, 0f), 0f));
                normals.Add(Vector3.up);
                uvs.Add(new Vector2((float)s / segments, 0f));
            }
            for (int r = 1; r <= rings; r++)
            for (int s = 0; s < cols; s++)
            {
                int k = s % segments;
                // with terrain cuts the rings stay uniform, so cut edges are not bent
                float wobble = cuts.Count > 0 ? 0f : 0.3f;
                float a = (s + wobble * Noise(r * 1.7f + 0.5f, k * 1.3f + 0.5f)) * Mathf.PI * 2f / segments;
                float rr = (r + wobble * Noise(k * 2.1f + 7.5f, r * 0.9f + 3.5f)) * 1f;
                float x = Mathf.Cos(a) * rr;
                float z = Mathf.Sin(a) * rr;
                float y = Height(x, z);
                verts.Add(new Vector3(x, y, z));
                normals.Add(Normal(x, z));
                uvs.Add(new Vector2(x / (2f * maxRadius) + 0.5f, z / (2f * maxRadius) + 0.5f));
            }
            //   every vertex carries the biome's color
            var biomeColor = Heightmap.GetBiomeColor(tier.Biome);
            var colors = new List<Color32>(verts.Count);
            for (int i = 0; i < verts.Count; i++)
                colors.Add(biomeColor);
            for (int r = 0; r < rings; r++)
            {
                int a = r * cols, b = (r + 1) * cols;
                for (int s = 0; s < segments; s++)
                {
                    tris.Add(a + s);
                    tris.Add(a + s + 1);
                    tris.Add(b + s);
                    tris.Add(a + s + 1);
                    tris.Add(b + s + 1);
                    tris.Add(b + s);
                }
            }
            var mesh = new Mesh
            {
                name = "IoV_IsletGround"
            };
            mesh.SetVertices(verts);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.SetColors(colors);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            var ground = new GameObject("IoV_Ground")
            {
                layer = LayerMask.NameToLayer("static_solid")
            };
            ground.transform.SetParent(root.transform, false);
            ground.AddComponent<MeshFilter>().sharedMesh = mesh;
            var meshRenderer = ground.AddComponent<MeshRenderer>();
            ground.AddComponent<MeshCollider>().sharedMesh = mesh;
            Material rock = null;
            //   terrain style: a copy of the zone heightmap's material with a
            //   plain cleared mask; otherwise the first stock rock's material
            var zoneHeightmap = ZoneSystem.instance != null && ZoneSystem.instance.m_zonePrefab != null
                ? ZoneSystem.instance.m_zonePrefab.GetComponentInChildren<Heightmap>(true) : null;
            // The style check is an exact, case-sensitive match of "Terrain".
            if (zoneHeightmap != null && zoneHeightmap.m_material != null && Plugin.GroundStyle.Value == "Terrain")
            {
                // This is a copy, so the zone heightmap's shared material is not changed.
                rock = new Material(zoneHeightmap.m_material) { name = "IoV_IsletTerrain" };
                var clearing = new Texture2D(2, 2) { name = "IoV_IsletPaintMask", wrapMode = TextureWrapMode.Clamp };
                var cleared = new Color(0f, 0f, 0f,
                    tier.Biome == Heightmap.Biome.AshLands || tier.Biome == Heightmap.Biome.Mistlands ? 0f : 1f);
                clearing.SetPixels(new[] { cleared, cleared, cleared, cleared });
                clearing.Apply();
                rock.SetTexture("_ClearedMaskTex", clearing);
                rock.SetFloat("_LodHideDistance", 10000f);
                LogProperties(rock);
                meshRenderer.sharedMaterial = rock;
                Plugin.Debug("Ground uses the terrain material " + zoneHeightmap.m_material.name);
                // The early return leaves the terrain material with the disc-wide UVs set above;
                // only the rock fallback gets the rewrite below.
                return rock;
            }
            if (Plugin.GroundStyle.Value == "Terrain")
                Plugin.Log.LogWarning("Terrain material not found, the islet ground falls back to a rock material.");
            foreach (var name in bigRocks)
            {
                var prefab = PrefabManager.Instance.GetPrefab(name);
                if (prefab == null) continue;
                var renderer = prefab.GetComponentInChildren<MeshRenderer>(true);
                if (renderer == null || renderer.sharedMaterial == null) continue;
                rock = renderer.sharedMaterial;
                Plugin.Debug("Ground material taken from " + name);
                break;
            }
            // With no usable rock the renderer keeps no material and null is returned.
            if (rock != null) meshRenderer.sharedMaterial = rock;
            //   world-anchored UVs so the rock texture does not stretch per face
            for (int i = 0; i < verts.Count; i++)
            {
                float yy = Mathf.Clamp(verts[i].y, -6f, PlateauHeight + 3f);
                // Shifting by the normal times the height spreads the texture over steep faces
                // that a flat x-z projection would smear. For example, a vertex at height 2 with
                // normal x 0.5 moves 1 m in x, and dividing by 8 gives one repeat per 8 m.
                uvs[i] = new Vector2(verts[i].x + normals[i].x * yy, verts[i].z + normals[i].z * yy) / 8f;
            }
            // The mesh holds its own copy of the UVs, so the changed list has to be set again.
            mesh.SetUVs(0, uvs);
            return rock;
        }

        // -------------------------------------------------------- placement
        /// <summary>Lowest point around a footprint, so clutter keeps its toes.</summary>
        private static float GroundMin(float x, float z, float radius)
        {
            float lowest = Height(x, z);
            // The footprint is sampled at the centre and at eight points every 45° on the circle,
            // and the lowest wins.
            for (int i = 0; i < 8; i++)
            {
                float a = i * Mathf.PI / 4f;
                lowest = Mathf.Min(lowest, Height(x + Mathf.Cos(a) * radius, z + Mathf.Sin(a) * radius));
            }
            return lowest;
        }

        /// <summary>Point at an angle (degrees) and a radius around the island.</summary>
        private static Vector2 Polar(float degrees, float radius)
        {
            float a = degrees * Mathf.Deg2Rad;
            return new Vector2(Mathf.Cos(a) * radius, Mathf.Sin(a) * radius);
        }
        private static float ShoreAt(float degrees) =>
            shoreOverride != null ? shoreOverride(degrees) : Shore(degrees * Mathf.Deg2Rad);
        private static float PlateauAt(float degrees) => Plateau(degrees * Mathf.Deg2Rad);

        /// <summary>First candidate that exists. Misses are counted.</summary>
        private static GameObject Find(string[] candidates)
        {
            foreach (string candidate in candidates)
            {
                var prefab = PrefabManager.Instance.GetPrefab(candidate);
                if (prefab != null) return prefab;
            }
            // One miss is counted per call when no candidate exists, not one per candidate. The
            // first candidate found wins, so list order sets preference.
            missing++;
            Plugin.Debug("None of these prefabs exist: " + string.Join(", ", candidates));
            return null;
        }

        /// <summary>
        ///     Put the bottom of the placed copy on the lowest ground around its
        ///     footprint, sunk by a share of its height.
        /// </summary>
        private static GameObject OnGround(string[] candidates, Vector2 at, float rotY, float size, float sink) =>
            OnGround(candidates, at, rotY, size, sink, true);
        /// <summary>
        ///     strip is off for plants, which keep their scripts and are taken
        ///     through PlantOrSelf instead.
        /// </summary>
        private static GameObject OnGround(string[] candidates, Vector2 at, float rotY, float size, float sink, bool strip)
        {
            var go = Copy(candidates, new Vector3(0f, rotY, 0f), size, strip);
            if (go == null) return null;
            var bounds = LocalBounds(go);
            // Taking 0.4 of the larger footprint side samples just inside the half-width, so a 5 m
            // wide rock is checked 2 m out.
            float reach = 0.4f * Mathf.Max(bounds.size.x, bounds.size.z);
            // Sink is a share of the copy's height after scaling: a 3 m tall rock with sink 0.4
            // goes 1.2 m below the lowest sampled ground.
            float floor = GroundMin(at.x, at.y, reach) - sink * bounds.size.y;
            Move(go, bounds, new Vector3(at.x, floor, at.y), false);
            return go;
        }

        /// <summary>
        ///     One unscaled copy at a given position and rotation, measured by
        ///     its colliders; with alignTop its top is put at the position.
        /// </summary>
        private static GameObject At(string name, Vector3 pos, Vector3 euler = default, bool alignTop = false)
        {
            var go = Copy(new[] { name }, euler, 0f, false);
            if (go == null) return null;
            var bounds = SolidBounds(go); //   footprint under the rotation given
            if (!alignTop)
            {
                float floor = GroundMin(pos.x, pos.z, 0.35f * Mathf.Max(bounds.size.x, bounds.size.z));
                // Only a copy whose bottom would sit within -0.1 to +0.6 m of the ground is
                // pressed 0.3 m into it. A position clearly above or below is kept as given.
                if (pos.y > floor - 0.1f && pos.y < floor + 0.6f) pos.y = floor - 0.3f;
            }
            Move(go, bounds, pos, alignTop);
            return go;
        }

        /// <summary>
        ///     Instantiate under the current parent, optionally without scripts
        ///     and with particles turned off for items and quiet props, and
        ///     scale the footprint to the given size.
        /// </summary>
        private static GameObject Copy(string[] candidates, Vector3 euler, float size, bool strip)
        {
            var prefab = Find(candidates);
            if (prefab == null) return null;
            // Plants are not stripped, and the prefab is swapped for PlantOrSelf's pick by name.
            if (!strip) prefab = PlantOrSelf(prefab.name);
            var go = Object.Instantiate(prefab, parent, false);
            go.name = prefab.name;
            go.transform.localRotation = Quaternion.Euler(euler);
            // The copy stays at the local origin so the bounds measured next are offsets from it.
            go.transform.localPosition = Vector3.zero;
            if (strip)
            {
                //   items are set pieces, not atmosphere: their particles go off
                var isItem = go.GetComponent<ItemDrop>() != null;
                Strip(go);
                foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
                    if (isItem || quietProps)
                    {
                        Plugin.Debug("  " + go.name + ": particles " + ps.name + " turned off");
                        // A system on a child is switched off with its object. One on the copy's
                        // own root cannot be, as that would hide the copy, so its play-on-awake,
                        // emission and renderer are disabled instead.
                        if (ps.gameObject != go) ps.gameObject.SetActive(false);
                        else
                        {
                            var m = ps.main; m.playOnAwake = false;
                            var e = ps.emission; e.enabled = false;
                            var r = ps.GetComponent<ParticleSystemRenderer>();
                            if (r != null) r.enabled = false;
                        }
                    }
            }
            // A size of 0 or less keeps the prefab's own scale.
            if (size > 0f)
            {
                var bounds = LocalBounds(go);
                float span = Mathf.Max(bounds.size.x, bounds.size.z); // footprint stays = size
                // The scale is uniform, so the larger of width and depth equals size: a span of 2
                // and a size of 6 give scale 3. Spans under 1 cm are left unscaled rather than
                // blown up.
                if (span > 0.01f) go.transform.localScale = Vector3.one * (size / span);
            }
            built++;
            return go;
        }

        private static void Move(GameObject go, Bounds b, Vector3 pos, bool alignTop = false)
        {
            // Move replaces the local position, so the copy must have been measured at the local
            // origin, as Copy leaves it. With alignTop the top of the bounds goes to pos.y,
            // otherwise the bottom. In x and z the centre of the bounds goes to pos.
            float dy = alignTop ? pos.y - b.max.y : pos.y - b.min.y;
            go.transform.localPosition = new Vector3(pos.x - b.center.x, dy, pos.z - b.center.z);
            Plugin.Debug("  " + go.name + " size " + b.size.ToString("F1") + " at " + pos.ToString("F1"));
        }

        /// <summary>
        ///     Scripts off in up to four passes (LightLod stays, and ZSFX when
        ///     sounds are kept), rigid bodies off, then unreadable colliders
        ///     replaced.
        /// </summary>
        private static void Strip(GameObject go)
        {
            // Unity refuses to destroy a component that another component on the object requires,
            // so removal repeats and each pass clears the dependents that blocked the last. A pass
            // that removes nothing ends the loop; the kept LightLod and ZSFX are never counted.
            for (int pass = 0; pass < 4; pass++)
            {
                var scripts = go.GetComponentsInChildren<MonoBehaviour>(true);
                int removed = 0;
                for (int i = scripts.Length - 1; i >= 0; i--)
                    if (!(scripts[i] is LightLod) && !(keepSounds && scripts[i] is ZSFX))
                    {
                        Object.DestroyImmediate(scripts[i]);
                        removed++;
                    }
                if (removed == 0) break;
            }
            // Rigid bodies go only after the scripts, since a script that requires a Rigidbody
            // would block its removal.
            foreach (var body in go.GetComponentsInChildren<Rigidbody>(true))
                Object.DestroyImmediate(body);
            Readable(go);
        }

        /// <summary>
        ///     Mesh colliders whose mesh is not readable are replaced with box
        ///     colliders of the mesh bounds, keeping trigger, material and
        ///     enabled state. Pieces larger than 2 m in any direction keep
        ///     their mesh collider.
        /// </summary>
        internal static void Readable(GameObject go)
        {
            foreach (var col in go.GetComponentsInChildren<MeshCollider>(true))
            {
                if (col.sharedMesh == null || col.sharedMesh.isReadable) continue;
                var mb = col.sharedMesh.bounds;
                // Sizes include the lossy scale, and Abs covers a mirrored (negative) scale. In
                // Copy this runs before the footprint scale is set, so a piece counts by its
                // unscaled size.
                var lossy = Vector3.Scale(mb.size, col.transform.lossyScale);
                if (Mathf.Max(Mathf.Abs(lossy.x), Mathf.Abs(lossy.y), Mathf.Abs(lossy.z)) > 2f) continue;
                var host = col.gameObject;
                bool trigger = col.isTrigger, enabled = col.enabled;
                var material = col.sharedMaterial;
                Object.DestroyImmediate(col);
                var box = host.AddComponent<BoxCollider>();
                // The box takes the mesh bounds in the collider's own local space, so the host's
                // transform scales and rotates it like the mesh.
                box.center = mb.center;
                box.size = mb.size;
                box.isTrigger = trigger;
                box.sharedMaterial = material;
                box.enabled = enabled;
            }
        }

        private static Bounds LocalBounds(GameObject go)
        {
            bool any = false;
            var result = new Bounds();
            foreach (var filter in go.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh == null || !ActiveBelow(filter.transform, go.transform)) continue;
                var b = filter.sharedMesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    var local = b.center + Vector3.Scale(b.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    var p = root.transform.InverseTransformPoint(filter.transform.TransformPoint(local));
                    // The eight corners of each mesh's box go into root space, so rotated and
                    // scaled parts still give an axis-aligned box there. With no active mesh the
                    // result is an empty box at the origin.
                    if (!any) { result = new Bounds(p, Vector3.zero); any = true; }
                    else result.Encapsulate(p);
                }
            }
            return result;
        }

        /// <summary>
        ///     Bounds of the copy's solid box and mesh colliders instead of its
        ///     meshes; trigger areas are excluded. Without such colliders the
        ///     mesh bounds are used.
        /// </summary>
        private static Bounds SolidBounds(GameObject go)
        {
            bool any = false;
            var result = new Bounds();
            foreach (var col in go.GetComponentsInChildren<Collider>(true))
            {
                if (col.isTrigger || !ActiveBelow(col.transform, go.transform)) continue;
                Bounds colliderBounds;
                var box = col as BoxCollider;
                var mesh = col as MeshCollider;
                if (box != null) colliderBounds = new Bounds(box.center, box.size);
                else if (mesh != null && mesh.sharedMesh != null) colliderBounds = mesh.sharedMesh.bounds;
                else continue;
                for (int i = 0; i < 8; i++)
                {
                    var local = colliderBounds.center + Vector3.Scale(colliderBounds.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    var p = root.transform.InverseTransformPoint(col.transform.TransformPoint(local));
                    if (!any) { result = new Bounds(p, Vector3.zero); any = true; }
                    else result.Encapsulate(p);
                }
            }
            return any ? result : LocalBounds(go);
        }


        /// <summary>
        ///     True if the transform and everything up to (excluding) the given
        ///     ancestor are active. Measurements only see active meshes/colliders.
        /// </summary>
        private static bool ActiveBelow(Transform t, Transform top)
        {
            // Only activeSelf is checked, so the state of the top object and of anything above it
            // does not matter. A t that is top itself counts as active.
            for (; t != null && t != top; t = t.parent)
                if (!t.gameObject.activeSelf) return false;
            return true;
        }

        // ------------------------------------------------------- the recipe
        private static void PlaceRocks()
        {
            //   large rocks along the shore, at angles from the cliff side
            float[] fenceAt = { 159f, 209f, 249f, 304f, 354f, 29f, 84f, 124f };
            float[] fenceSize = { 7f, 4.5f, 6f, 5f, 9f, 7.5f, 6f, 4f };
            for (int i = 0; i < fenceAt.Length; i++)
            {
                // Fence angles are offsets from cliffDeg, while the slope rocks below use absolute
                // angles. Each angle array and its size array must have the same length.
                float a = cliffDeg + fenceAt[i];
                OnGround(tier.BigRocks, Polar(a, ShoreAt(a) - 2f), a * 3f, fenceSize[i], 0.4f);
            }

            //   rocks halfway down the slope
            float[] slopeAt = { 120f, 185f, 215f, 265f, 20f };
            float[] slopeSize = { 4f, 5f, 4.5f, 3.5f, 3f };
            for (int i = 0; i < slopeAt.Length; i++)
            {
                float a = slopeAt[i];
                float r = (PlateauAt(a) + ShoreAt(a)) * 0.5f;
                OnGround(tier.BigRocks, Polar(a, r), a * 2f, slopeSize[i], 0.5f);
            }

            //   small stones along the shoreline
            float[] small = { 40f, 75f, 170f, 250f, 310f, 345f };
            for (int i = 0; i < small.Length; i++)
            {
                // A for loop variable is shared by all iterations, so each lambda captures its own
                // copy.
                int index = i;
                Optional(0.6f, () => OnGround(tier.SmallRocks,
                    Polar(small[index], ShoreAt(small[index]) - 4f - index % 3), small[index],
                    1.2f + (index % 3) * 0.6f, 0.3f));
            }

            //   ice at the water's edge, for tiers that have it
            if (tier.ShoreIce == null) return;
            float[] ice = { 95f, 200f, 280f, 330f };
            for (int i = 0; i < ice.Length; i++)
            {
                int index = i;
                Optional(0.7f, () => OnGround(tier.ShoreIce,
                    Polar(cliffDeg + ice[index], ShoreAt(cliffDeg + ice[index]) - 0.5f),
                    ice[index] * 4f, 2f + (index % 2) * 1.2f, 0.35f));
            }
        }

        /// <summary>
        ///     A jetty at the given angle: two floor pieces reaching out from
        ///     the shore, with poles stacked down to the seabed under them.
        /// </summary>
        private static void PlaceDock(float deg)
        {
            float shoreR = ShoreAt(deg);
            var dir = Polar(deg, 1f);
            var across = new Vector2(-dir.y, dir.x);
            // Unity's yaw turns forward (+z) toward +x, so 90 - deg points a prefab's forward
            // along the jetty, outward. For example, deg 0 gives yaw 90, facing +x.
            float rot = 90f - deg;
            //   deck height: above the ground at the landward end, never below 0.9
            var rampEnd = dir * (shoreR - 2f);
            // The deck top sits 0.1 above the lowest ground at the landward end, but never below
            // 0.9.
            float deckTop = Mathf.Max(0.9f,
                GroundMin(rampEnd.x, rampEnd.y, 1f) + 0.1f);
            for (int side = 0; side < 2; side++)
            {
                var p = dir * (shoreR - 1f + side * 2f);
                // The two floor pieces are 2 m apart, centred 1 m inside and 1 m outside the
                // shore. alignTop puts their top at deck height.
                At(tier.JettyFloor, new Vector3(p.x, deckTop, p.y), new Vector3(0f, rot, 0f), true);
            }
            //   poles on both sides at three marks along the jetty, stacked
            //   every 2 m from the deck down to the seabed
            float[] at = { shoreR + 0.1f, shoreR + 1.9f, shoreR + 3.9f };
            for (int i = 0; i < at.Length; i++)
                for (int sign = -1; sign <= 1; sign += 2)
                {
                    var p = dir * at[i] + across * (0.9f * sign);
                    // At the outer mark the poles stand above the deck, by 0.85 on one side and
                    // 0.35 on the other.
                    float poleTop = i == 2 ? deckTop + 0.6f - sign * 0.25f : deckTop;
                    float seabed = GroundMin(p.x, p.y, 0.2f);
                    float depth = seabed - 0.3f; //   reach 30 cm into the seabed
                    // Poles are stacked 2 m apart down to 0.3 m into the seabed, with at least
                    // one. A deck at 0.9 and a seabed at -3 give a span of 4.2, so three poles
                    // with tops at -3.1, -1.1 and 0.9.
                    int poles = Mathf.Max(1, Mathf.CeilToInt((poleTop - depth) / 2f));
                    for (int pole = 0; pole < poles; pole++)
                    {
                        float y = poleTop - 2f * (poles - 1 - pole);
                        if (y < seabed - 0.25f) continue; //   no pole whose top is buried
                        At(tier.JettyPole, new Vector3(p.x, y, p.y), new Vector3(0f, rot, 0f), true);
                    }
                }
        }

        /// <summary>Three wreck pieces on the shore around the given angle.</summary>
        private static void PlaceWreck(float deg)
        {
            // tier.Wreck needs at least three entries, and a size of 0 keeps each piece unscaled.
            OnGround(new[] { tier.Wreck[0] }, Polar(deg - 8f, ShoreAt(deg - 8f) - 3f), deg + 88f, 0f, 0.25f);
            OnGround(new[] { tier.Wreck[1] }, Polar(deg + 8f, ShoreAt(deg + 8f) - 1.5f), deg + 128f, 0f, 0.3f);
            OnGround(new[] { tier.Wreck[2] }, Polar(deg, ShoreAt(deg) - 2.5f), deg + 108f, 0f, 0.2f);
        }

        private static void PlaceHoard()
        {
            Optional(0.125f, () => //   the hoard, now and then
            {
                //   halfway down the slope, between two rocks, with treasure
                //   props beside it
                float a = cliffDeg + 95f;
                float r = (PlateauAt(a) + ShoreAt(a)) * 0.5f;
                var at = Polar(a, r);
                // Two rocks flank the hoard 9° to either side, one slightly outward and one
                // inward.
                OnGround(tier.BigRocks, Polar(a - 9f, r + 0.5f), a * 2f, 4.5f, 0.45f);
                OnGround(tier.BigRocks, Polar(a + 9f, r - 0.5f), a * 3f, 3.5f, 0.45f);
                // Turning by 90 - a faces the hoard the same way as the jetty.
                PlaceNetworked(tier.HoardName, new Vector3(at.x, GroundMin(at.x, at.y, 0.6f), at.y), 90f - a);
                Prop(new[] { "treasure_pile" }, Polar(a + 3f, r + 1.3f), 0f, 0.1f);
                Prop(new[] { "treasure_stack" }, Polar(a - 3f, r - 1.2f), 40f, 0.05f);
            });

            Optional(0.3f, () => //   a runestone past the crest
            {
                var p = Polar(cliffDeg + 250f, PlateauAt(cliffDeg + 250f) + 1.5f);
                PlaceNetworked(new[] { tier.RuneStone }, p, cliffDeg, 0f);
            });
        }

        private static void PlacePlants()
        {
            //   shrubs just below the crest
            float[] angles = { 60f, 110f, 170f, 235f, 280f, 345f };
            for (int i = 0; i < angles.Length; i++)
            {
                int index = i;
                // Plants keep their scripts. Their radii alternate between 1.5 and 2.5 past the
                // crest.
                Optional(0.7f, () => OnGround(tier.Bushes,
                    Polar(angles[index], PlateauAt(angles[index]) + 1.5f + index % 2),
                    angles[index] * 5f, 0f, 0.15f, false));
            }
            //   a tree at the crest's edge
            Optional(0.8f, () => OnGround(tier.Trees, Polar(320f, PlateauAt(320f) + 0.5f), 45f, 0f, 0.05f, false));
            //   a tree a little further down
            Optional(0.6f, () => OnGround(tier.Trees, Polar(30f, PlateauAt(30f) + 2f), 160f, 0f, 0.05f, false));
            //   and a smaller tree
            Optional(0.7f, () => OnGround(tier.SmallTrees, Polar(140f, PlateauAt(140f) + 1f), 200f, 0f, 0.05f, false));
        }

        private static void PlacePickables()
        {
            //   berries below the crest
            Optional(0.8f, () =>
                PlaceNetworked(tier.Berries, Polar(80f, PlateauAt(80f) + 1f), 30f, 0f));
            Optional(0.8f, () =>
                PlaceNetworked(tier.Berries, Polar(255f, PlateauAt(255f) + 2f), 200f, 0f));
            Optional(0.6f, () =>
                PlaceNetworked(tier.Berries, Polar(170f, PlateauAt(170f) + 1.5f), 90f, 0f));
            //   and two mushroom patches
            Optional(0.7f, () =>
                PlaceNetworked(tier.Mushrooms, Polar(130f, PlateauAt(130f) + 0.5f), 0f, 0f));
            Optional(0.7f, () =>
                PlaceNetworked(tier.Mushrooms, Polar(300f, PlateauAt(300f) + 1.5f), 0f, 0f));
            //   flint and stones along the shore
            float[] shore = { 15f, 105f, 160f, 245f, 315f };
            for (int i = 0; i < shore.Length; i++)
            {
                int index = i;
                // Flint goes on even indexes and stone on odd ones.
                Optional(0.75f, () => PlaceNetworked(
                    new[] { index % 2 == 0 ? "Pickable_Flint" : "Pickable_Stone" },
                    Polar(shore[index], ShoreAt(shore[index]) - 3f), shore[index], 0f));
            }
            //   branches by the shore and below the crest
            Optional(0.7f, () =>
                PlaceNetworked(new[] { "Pickable_Branch" }, Polar(25f, ShoreAt(25f) - 4f), 80f, 0f));
            Optional(0.7f, () =>
                PlaceNetworked(new[] { "Pickable_Branch" }, Polar(185f, PlateauAt(185f) + 2f), 10f, 0f));
        }

        /// <summary>Three guard spawners on the courtyard floor, and the tier's chest.</summary>
        private static void CourtyardGuardsAndChest(float floor, Vector3 chest, float chestRotY)
        {
            float top = floor + 0.2f;
            var guards = tier.Guards;
            // Guards needs at least three entries here, and four for PlaceOutsideGuard.
            PlaceNetworked(IsletTier.SpawnerName(guards[0]), new Vector3(1.5f, top, 0.5f), 0f);
            PlaceNetworked(IsletTier.SpawnerName(guards[1]), new Vector3(-1f, top, -1.5f), 0f);
            PlaceNetworked(IsletTier.SpawnerName(guards[2]), new Vector3(0f, top, 1.5f), 0f);
            PlaceNetworked(tier.ChestName, chest, chestRotY);
        }

        /// <summary>The tier's fourth guard, out by the shore.</summary>
        private static void PlaceOutsideGuard()
        {
            float a = cliffDeg + 194f;
            PlaceNetworked(new[] { IsletTier.SpawnerName(tier.Guards[3]) },
                Polar(a, ShoreAt(a) - 6f), 0f, 0.3f);
        }
    }
}
