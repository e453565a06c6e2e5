/*
 * Builds story pieces on the islet under the shared `parent` transform: a toppled rune stone, a
 * second rune stone with two seeker eggs, a carved wooden wolf toy and a stone portal gate. Each
 * piece is copied from a game prefab, stripped of parts it no longer needs and seated on the
 * ground, then handed to a behaviour component that holds its ambush point or gate state. Placed
 * pieces add to the shared `built` counter. A missing portal prefab adds to `missing`. The two
 * bounds helpers measure meshes in a transform's own local space so pieces can be lowered until
 * their base touches the ground, and the wood texture is cached in `woodGrain` after its first
 * build.
 */
using Jotunn.Managers;
using UnityEngine;

namespace IslandsOfValheim
{
    internal static partial class IsletBuilder
    {
        // Puts a hearth out: every lit state hidden, the empty one shown.
        private static void Cold(GameObject go)
        {
            // Passing true includes inactive children, so hearths that are currently hidden are
            // put out as well.
            foreach (var fire in go.GetComponentsInChildren<Fireplace>(true))
            {
                var lit = new[] { fire.m_enabledObject, fire.m_enabledObjectLow, fire.m_enabledObjectHigh, fire.m_halfObject };
                foreach (var o in lit)
                    if (o != null && o != fire.m_emptyObject) o.SetActive(false);
                if (fire.m_emptyObject != null) fire.m_emptyObject.SetActive(true);
            }
        }

        // A prop longer across X than along Z is turned a quarter and set down again at `at`.
        private static void SpAlongZ(GameObject go, Vector3 at)
        {
            if (go == null) return;
            var b = LocalBounds(go);
            // Only a prop wider across X turns: a 3 × 1 footprint is rotated, while 1 × 3 or a
            // square footprint stays as it is.
            if (b.size.x <= b.size.z) return;
            // Multiplying on the left adds the quarter turn about the parent's up axis on top of
            // whatever rotation the prop already had.
            go.transform.localRotation = Quaternion.Euler(0f, 90f, 0f) * go.transform.localRotation;
            // The position is zeroed and the bounds are measured again, because the turn swapped
            // the X and Z extents that Move works from.
            go.transform.localPosition = Vector3.zero;
            Move(go, LocalBounds(go), at, false);
        }

        // ---- Hrafn's stone: the rune stone toppled on the ridge.
        private static void HrafnsStone()
        {
            Vector2 spot; Quaternion rot; float floor;
            RidgeSpot(LargeScale, out spot, out rot, out floor);
            // The offset is given in the ridge's frame, and rot carries it along the ridge; with
            // an identity rot the stone lands at spot + (-0.6, -1.7).
            var off = rot * new Vector3(-0.6f, 0f, -1.7f);
            var at = new Vector2(spot.x + off.x, spot.y + off.z);

            var stone = Copy(new[] { "RuneStone_Swamps", "RuneStone_Meadows" }, Vector3.zero, 0f, true);
            // With no copy the stone is skipped and `built` is not counted.
            if (stone == null) { Plugin.Debug("T2: no rune stone for Hrafn"); return; }

            // The pivot carries the placement and the tilt, so the stone's own transform only has
            // to centre its mesh on the pivot.
            var pivot = new GameObject("IoV_HrafnStone");
            pivot.transform.SetParent(parent, false);
            float yaw = rot.eulerAngles.y + 180f;
            pivot.transform.localPosition = new Vector3(at.x, GroundMin(at.x, at.y, FloorRise), at.y);
            pivot.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);

            stone.transform.SetParent(pivot.transform, false);
            stone.transform.localPosition = Vector3.zero;
            stone.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            var mb = OwnMeshBounds(stone.transform);
            // Puts the mesh's bottom-centre on the pivot origin; with mesh centre (0.3, 1, 0.1)
            // and min.y 0, the 180° turn maps (0.3, 0, 0.1) to (-0.3, 0, -0.1), and negating that
            // gives localPosition (0.3, 0, 0.1).
            stone.transform.localPosition = -(stone.transform.localRotation * new Vector3(mb.center.x, mb.min.y, mb.center.z));

            var hs = pivot.AddComponent<HrafnStone>();
            hs.yaw = yaw;
            // Once tipped nearly flat, the smaller horizontal extent becomes the stone's height,
            // so half of it raises its middle off the ground; 0.6 × 1.4 m gives 0.3.
            hs.lift = Mathf.Min(mb.size.x, mb.size.z) * 0.5f;
            // The ambush point lies on the cliff bearing at 0.42 of the plateau value less 0.8; a
            // plateau of 20 gives 8.064.
            var amb = Polar(cliffDeg, (PlateauAt(cliffDeg) - 0.8f) * 0.42f);
            hs.ambushAt = new Vector3(amb.x, GroundMin(amb.x, amb.y, 0.5f), amb.y);

            // Toppled: laid nearly flat, raised by half its thickness.
            pivot.transform.localPosition += Vector3.up * hs.lift;
            // A pitch of -86° lays the stone almost flat while keeping the same yaw, so it falls
            // along its facing.
            pivot.transform.localRotation = Quaternion.Euler(-86f, yaw, 0f);
            built++;
        }

        /// <summary>
        /// Sets a second rune stone 85° back from the cliff bearing, pulled in by FloorRise from
        /// the plateau value, then gives it an ambush point and places two eggs beside it.
        /// </summary>
        private static void OrmrsLastStone()
        {
            float deg = cliffDeg - 85f;
            var plate = PlateauAt(deg);
            var at = Polar(deg, plate - FloorRise);

            // The yaw 90 − deg turns the stone with its bearing; deg 10 gives 80°.
            var stone = Copy(new[] { "RuneStone_Mistlands", "RuneStone_Meadows" }, new Vector3(0, 90f - deg, 0), 0f, true);
            if (stone == null) { Plugin.Debug("T2: no rune stone for Ormr"); return; }
            var sb = LocalBounds(stone);
            // Rest the stone's lowest point on the ground, sunk 0.2 m so its
            // slab meets the floor.
            Move(stone, sb, new Vector3(at.x, GroundMin(at.x, at.y, FloorRise) - 0.2f, at.y), false);
            stone.name = "IoV_OrmrLastStone";
            var os = stone.AddComponent<OrmrsStone>();
            // This ambush point is nearer the centre than the stone, at 0.45 of the plateau value
            // on the same bearing.
            var amb = Polar(deg, plate * 0.45f);
            os.ambushAt = new Vector3(amb.x, GroundMin(amb.x, amb.y, 0.5f), amb.y);

            // ....and two eggs at its foot, seekers in them.
            quietProps = true;
            // The two eggs sit 7° and 6° either side of the stone and 1.4 m and 1.8 m in from the
            // plateau value, and their yaws deg × 3 and deg × 5 differ, so they do not overlap.
            Prop(new[] { "SeekerEgg" }, Polar(deg + 7f, PlateauAt(deg + 7f) - 1.4f), deg * 3f, 0.15f);
            Prop(new[] { "SeekerEgg" }, Polar(deg - 6f, PlateauAt(deg - 6f) - 1.8f), deg * 5f, 0.2f);
            quietProps = false;
            Plugin.Debug("T2: Ormr's last stone at " + at.ToString("F1"));
        }

        // ---- Grimr's toy: a small wolf worked in wood, lying where the boy left it.
        private static void GrimrsToy(Vector2 at, float yaw, float floor, Vector3 ambushAt)
        {
            var wolf = Copy(new[] { "Wolf_cub", "Wolf" }, Vector3.zero, 0f, true);
            if (wolf == null) { Plugin.Debug("T2: no wolf for Grímr's toy"); return; }

            // DestroyImmediate removes the parts at once, before the bounds below are measured;
            // the animator is gone so the toy cannot move, and the colliders are gone so the
            // single box added later is the only one.
            foreach (var anim in wolf.GetComponentsInChildren<Animator>(true)) Object.DestroyImmediate(anim);
            foreach (var col in wolf.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(col);
            // Particle systems on the root are kept active, since switching off the root would
            // hide the whole wolf.
            foreach (var ps in wolf.GetComponentsInChildren<ParticleSystem>(true))
                if (ps.gameObject != wolf) ps.gameObject.SetActive(false);

            // Every material becomes carved wood.
            var grain = WoodGrain();
            int tinted = 0;
            foreach (var r in wolf.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer) continue;
                // The sharedMaterials getter returns a new array, so the edited array has to be
                // assigned back after the loop.
                var mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null) continue;
                    // Each material is copied, so the wolf material shared with real wolves is
                    // left unchanged.
                    var carved = new Material(mats[i]);
                    carved.name = mats[i].name + " (carved)";
                    Plugin.Debug($"T2: Grímr's toy material {mats[i].name} ({mats[i].shader.name}), main texture {(mats[i].mainTexture != null ? mats[i].mainTexture.name : "none")}");
                    if (grain != null && carved.HasProperty("_MainTex")) carved.SetTexture("_MainTex", grain);
                    if (carved.HasProperty("_BumpMap")) carved.SetTexture("_BumpMap", null);
                    if (carved.HasProperty("_Color"))
                    {
                        // `tinted` counts only materials that have a colour property, which the
                        // closing log reports.
                        carved.SetColor("_Color", grain != null ? WoodTint : WoodBrown);
                        tinted++;
                    }
                    if (carved.HasProperty("_EmissionColor")) carved.SetColor("_EmissionColor", Color.black);
                    mats[i] = carved;
                }
                r.sharedMaterials = mats;
            }

            var toy = new GameObject("IoV_GrimrToy");
            toy.transform.SetParent(parent, false);
            toy.layer = LayerMask.NameToLayer("item");
            wolf.transform.SetParent(toy.transform, false);
            wolf.transform.localPosition = Vector3.zero;
            wolf.transform.localRotation = Quaternion.identity;

            // Shrink it to toy size and stand it on its own origin.
            var db = DrawnBounds(toy.transform);
            // Scales the longest horizontal extent to FloorRise: with a 1.6 m wolf and FloorRise
            // 0.4 the scale is 0.25; the 0.01 floor guards against dividing by zero.
            float scale = FloorRise / Mathf.Max(0.01f, Mathf.Max(db.size.x, db.size.z));
            wolf.transform.localScale *= scale;
            // The bounds are measured again at the new scale before the wolf's bottom-centre is
            // moved onto the toy's origin.
            db = DrawnBounds(toy.transform);
            wolf.transform.localPosition = -new Vector3(db.center.x, db.min.y, db.center.z);

            var box = toy.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, db.size.y * 0.5f, 0f);
            // The box rises from the toy's base and is padded 0.12 m across and 0.1 m in height,
            // so it is a little easier to hit than the mesh.
            box.size = new Vector3(db.size.x + 0.12f, db.size.y + 0.1f, db.size.z + 0.12f);
            toy.transform.localPosition = new Vector3(at.x, floor + 0.01f, at.y);
            toy.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);

            var gw = toy.AddComponent<GrimrsWolf>();
            gw.ambushAt = ambushAt;
            built++;
            Plugin.Debug($"T2: Grímr's toy ({wolf.name}, {tinted} materials tinted wood) at {at.ToString("F1")}, {db.size.ToString("F2")} m");
        }

        // A small tiling wood-grain texture, made once.
        private static Texture WoodGrain()
        {
            // Cached in a static field, so every caller after the first gets the same texture.
            if (woodGrain != null) return woodGrain;
            woodGrain = new Texture2D(128, 128, TextureFormat.RGB24, true);
            woodGrain.name = "IoV_WoodGrain";
            woodGrain.wrapMode = TextureWrapMode.Repeat;
            var light = new Color(0.86f, 0.64f, 0.4f);
            var dark = new Color(0.56f, 0.36f, 0.19f);
            var px = new Color[128 * 128];
            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    float warp = Mathf.PerlinNoise(x * 0.03f, y * 0.08f) * 4f;
                    // Rings run along Y at 0.09 per pixel and low-frequency noise shifts them by
                    // up to four rings, so they curve.
                    float ring = Mathf.Repeat(y * 0.09f + warp, 1f);
                    // `band` is 0 at the middle of a ring and 1 at its edge; at ring 0.5 the mix
                    // value is 0.15 plus fleck, which is close to the dark colour.
                    float band = Mathf.SmoothStep(0f, 1f, Mathf.Abs(ring - 0.5f) * 2f);
                    // Fleck adds at most ±0.06 of streaks that stretch along Y.
                    float fleck = (Mathf.PerlinNoise(x * 0.5f, y * 0.04f) - 0.5f) * 0.12f;
                    // The pixels are stored row by row, y × 128 + x, which is the order SetPixels
                    // reads them in.
                    px[y * 128 + x] = Color.Lerp(dark, light, Mathf.Clamp01(band * 0.85f + 0.15f + fleck));
                }
            }
            woodGrain.SetPixels(px);
            // Passing true rebuilds the mipmaps requested when the texture was created.
            woodGrain.Apply(true);
            Plugin.Debug("T2: wood grain made");
            return woodGrain;
        }

        // Bounds of every drawn mesh (skinned or plain) under t, in t's local space.
        private static Bounds DrawnBounds(Transform t)
        {
            // The first corner seeds the bounds, so the origin is not included; with no mesh found
            // the default empty bounds at the origin is returned.
            bool any = false;
            var b = default(Bounds);
            foreach (var r in t.GetComponentsInChildren<Renderer>(true))
            {
                Mesh mesh = null;
                var skinned = r as SkinnedMeshRenderer;
                if (skinned != null) mesh = skinned.sharedMesh;
                else if (r is MeshRenderer)
                {
                    var mf = r.GetComponent<MeshFilter>();
                    if (mf != null) mesh = mf.sharedMesh;
                }
                if (mesh == null) continue;
                var mb = mesh.bounds;
                // All eight corners, picked by the bits of i, are taken to world space and then
                // into t's space, so child rotations and scales count; the result is axis-aligned
                // in t and can be looser than the mesh.
                for (int i = 0; i < 8; i++)
                {
                    var corner = mb.center + Vector3.Scale(mb.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    var p = t.InverseTransformPoint(r.transform.TransformPoint(corner));
                    if (!any) { b = new Bounds(p, Vector3.zero); any = true; }
                    else b.Encapsulate(p);
                }
            }
            return b;
        }

        // Bounds of every MeshFilter's mesh under t, in t's local space.
        private static Bounds OwnMeshBounds(Transform t)
        {
            bool any = false;
            var b = default(Bounds);
            // Only MeshFilters are counted, so skinned meshes, which DrawnBounds includes, are
            // left out here.
            foreach (var mf in t.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null) continue;
                var mb = mf.sharedMesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    var corner = mb.center + Vector3.Scale(mb.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    var p = t.InverseTransformPoint(mf.transform.TransformPoint(corner));
                    if (!any) { b = new Bounds(p, Vector3.zero); any = true; }
                    else b.Encapsulate(p);
                }
            }
            return b;
        }

        // ---------------- A Valhalla gate -------------------------------------
        //
        // A stone portal, stripped of its own workings and driven by ValhallaGate.
        private static GameObject Gate(Vector3 at, float yaw, bool valhallaSide)
        {
            var prefab = PrefabManager.Instance.GetPrefab("portal_stone");
            if (prefab == null)
            {
                missing++;
                Plugin.Log.LogWarning("Gate: no portal_stone");
                return null;
            }
            // With worldPositionStays false, `at` and `yaw` are taken in parent's local space.
            var go = Object.Instantiate(prefab, parent, false);
            go.name = prefab.name;
            go.transform.localPosition = at;
            go.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);

            // Read what we need before Strip takes the portal's own parts away.
            var tw = go.GetComponent<TeleportWorld>();
            var trigger = go.GetComponentInChildren<TeleportWorldTrigger>(true);
            // Each read is guarded, so a portal without TeleportWorld still builds with no glow,
            // no model and black and white colours.
            var glow = tw != null && tw.m_target_found != null ? tw.m_target_found.gameObject : null;
            var model = tw != null ? tw.m_model : null;
            var dark = tw != null ? tw.m_colorUnconnected : Color.black;
            var lit = tw != null ? tw.m_colorTargetfound : Color.white;
            var way = trigger != null ? trigger.gameObject : null;
            Strip(go);

            // Its hum heard only close by.
            foreach (var src in go.GetComponentsInChildren<AudioSource>(true))
            {
                Plugin.Debug($"Gate: sound {src.name} ({(src.clip != null ? src.clip.name : "no clip")}) was blend {src.spatialBlend.ToString("F1")}, {src.rolloffMode} {src.minDistance.ToString("F0")}-{src.maxDistance.ToString("F0")} m");
                src.spatialBlend = 1f;
                // Linear rolloff plays at full volume within 3 m and goes silent at 18 m; with
                // Doppler and spread at 0 the pitch never shifts and the sound keeps its
                // direction.
                src.rolloffMode = AudioRolloffMode.Linear;
                src.minDistance = 3f;
                src.maxDistance = 18f;
                src.dopplerLevel = 0f;
                src.spread = 0f;
            }

            var gate = go.AddComponent<ValhallaGate>();
            gate.valhallaSide = valhallaSide;
            gate.glow = glow;
            gate.model = model;
            gate.dark = dark;
            gate.lit = lit;
            // Without a trigger object the gate is still counted and returned, but has no
            // ValhallaGateTrigger.
            if (way != null) way.AddComponent<ValhallaGateTrigger>().gate = gate;
            else Plugin.Log.LogWarning("Gate: the stone portal has no way through");
            built++;
            Plugin.Debug("Gate: a stone portal (" + (valhallaSide ? "Valhalla's" : "the harbour's") + ") at " + at.ToString("F1")
                         + ", facing " + yaw.ToString("F0")
                         + (glow != null ? ", its glow " + glow.name : ", no glow")
                         + (way != null ? ", its way through " + way.name : ""));
            // The return is null only when the prefab is missing.
            return go;
        }
    }
}
