/*
 * Places and dresses single props on the islet. It picks a wear stage for building pieces, puts
 * out fireplaces, turns long models to lie along Z, and sets two rune stones and a carved wolf toy
 * with ambush points for their components. It also puts down a stone portal wired to ValhallaGate.
 * Every object is parented under the shared parent transform, and finished placements raise the
 * shared built counter. The bounds helpers measure meshes in a given transform's space so that
 * models can be scaled and set with their foot on a holder's origin.
 */
using System;
using UnityEngine;

namespace IslandsOfValheim
{
    internal static partial class IsletBuilder
    {
        /// <summary>
        /// Shows one of the piece's new, worn and broken models. Wear 2 prefers broken, then worn,
        /// then new. Wear 1 prefers worn, then new. Any other value, including 0 or a negative one,
        /// picks new. An object without WearNTear, or with no model to pick, is left as it is.
        /// </summary>
        private static void Wear(GameObject go, int wear)
        {
            WearNTear nt = go.GetComponent<WearNTear>();
            if (nt == null) return;
            GameObject pick = wear == 2 ? (nt.m_broken ?? nt.m_worn ?? nt.m_new)
                            : wear == 1 ? (nt.m_worn ?? nt.m_new)
                            : nt.m_new;
            if (pick == null) return;
            // Every other stage is hidden before the pick is switched on. A stage that is the same
            // object as the pick is skipped, so it is not turned off.
            GameObject[] all = { nt.m_new, nt.m_worn, nt.m_broken };
            foreach (GameObject g in all)
            {
                if (g != null && g != pick) g.SetActive(false);
            }
            pick.SetActive(true);
        }

        // puts out every fire on the object, leaving only its empty look
        private static void Cold(GameObject go)
        {
            // Inactive children are included, so hearths under disabled objects are also put out.
            Fireplace[] fires = go.GetComponentsInChildren<Fireplace>(true);
            foreach (Fireplace fp in fires)
            {
                foreach (GameObject lit in new[] { fp.m_enabledObject, fp.m_enabledObjectLow, fp.m_enabledObjectHigh, fp.m_halfObject })
                {
                    // A lit object that is also the empty object is skipped, so the empty look is
                    // not hidden here.
                    if (lit != null && lit != fp.m_emptyObject) lit.SetActive(false);
                }
                if (fp.m_emptyObject != null) fp.m_emptyObject.SetActive(true);
            }
        }

        private static void SpAlongZ(GameObject go, Vector3 at)
        {
            // only a model that is longer along X than along Z is turned and placed again
            if (go == null) return;
            Bounds b = LocalBounds(go);
            if (b.size.x <= b.size.z) return;
            // After the quarter turn about Y, the position is reset and the model is placed again
            // from fresh bounds, because the old bounds no longer fit the turned model. For
            // example, a footprint of 4 by 1 becomes 1 by 4.
            go.transform.localRotation = Quaternion.Euler(0, 90, 0) * go.transform.localRotation;
            go.transform.localPosition = Vector3.zero;
            Move(go, LocalBounds(go), at, false);
        }

        /// <summary>
        /// Sets a rune stone on a holder so that its HrafnStone component has a pivot. The stone is
        /// measured upright, and only afterwards is the holder tipped back.
        /// </summary>
        private static void HrafnsStone()
        {
            Vector2 spot;
            Quaternion turn;
            float unused;
            RidgeSpot(2.5f, out spot, out turn, out unused);
            // The offset is given in the ridge's own frame, so it stays 0.6 along local -X and 1.7
            // along local -Z however the ridge is turned.
            Vector3 off = turn * new Vector3(-0.6f, 0f, -1.7f);
            Vector2 at = new Vector2(spot.x + off.x, spot.y + off.z);

            GameObject stone = Copy(new[] { "RuneStone_Swamps", "RuneStone_Meadows" }, Vector3.zero, 0f, true);
            if (stone == null) { Plugin.Debug("T2: no rune stone for Hrafn"); return; }

            GameObject holder = new GameObject("IoV_HrafnStone");
            holder.transform.SetParent(parent, false);
            // The stone faces opposite to the ridge's turn, and this yaw is also handed to the
            // component.
            float yaw = turn.eulerAngles.y + 180f;
            holder.transform.localPosition = new Vector3(at.x, GroundMin(at.x, at.y, 0.6f), at.y);
            holder.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);

            stone.transform.SetParent(holder.transform, false);
            stone.transform.localPosition = Vector3.zero;
            stone.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            // These bounds are in the stone's own space, so the foot point is rotated by the
            // stone's local turn before it is negated into a position.
            Bounds mb = OwnMeshBounds(stone.transform);
            // the stone's foot, centred, sits on the holder's origin
            stone.transform.localPosition = -(stone.transform.localRotation * new Vector3(mb.center.x, mb.min.y, mb.center.z));

            HrafnStone hs = holder.AddComponent<HrafnStone>();
            hs.yaw = yaw;
            // Lift is half the thinner horizontal side. For a stone 1.2 wide and 0.4 thick it is
            // 0.2, about the depth of its back below the pivot once it is tipped.
            hs.lift = Mathf.Min(mb.size.x, mb.size.z) * 0.5f;
            Vector2 ambush = Polar(cliffDeg, (PlateauAt(cliffDeg) - 0.8f) * 0.42f);
            // The ambush point is in the parent's space, with its height read from GroundMin.
            hs.ambushAt = new Vector3(ambush.x, GroundMin(ambush.x, ambush.y, 0.5f), ambush.y);

            // laid down nearly flat, face up
            holder.transform.localPosition += Vector3.up * hs.lift;
            holder.transform.localRotation = Quaternion.Euler(-86f, yaw, 0f);
            // The counter rises only here, so the early return for a missing rune stone leaves
            // built unchanged.
            built++;
        }

        /// <summary>
        /// Sets a second rune stone 85 degrees back from cliffDeg and 0.6 short of PlateauAt at
        /// that angle. It carries an OrmrsStone ambush point and has two seeker eggs near it.
        /// </summary>
        private static void OrmrsLastStone()
        {
            float deg = cliffDeg - 85f;
            Vector2 at = Polar(deg, PlateauAt(deg) - 0.6f);
            GameObject stone = Copy(new[] { "RuneStone_Mistlands", "RuneStone_Meadows" }, new Vector3(0f, 90f - deg, 0f), 0f, true);
            if (stone == null) { Plugin.Debug("T2: no rune stone for Ormr"); return; }

            Bounds b = LocalBounds(stone);
            // The stone is sunk 0.2 below the GroundMin height at its spot.
            Move(stone, b, new Vector3(at.x, GroundMin(at.x, at.y, 0.6f) - 0.2f, at.y), false);
            stone.name = "IoV_OrmrLastStone";
            OrmrsStone os = stone.AddComponent<OrmrsStone>();
            Vector2 ambush = Polar(deg, PlateauAt(deg) * 0.45f);
            os.ambushAt = new Vector3(ambush.x, GroundMin(ambush.x, ambush.y, 0.5f), ambush.y);

            // two eggs beside it; a missing one is not worth a warning
            quietProps = true;
            // The eggs differ in angle (+7 and -6), in distance in from the edge (1.4 and 1.8) and
            // in yaw (deg times 3 and 5), so they sit apart and usually face different ways.
            Prop(new[] { "SeekerEgg" }, Polar(deg + 7f, PlateauAt(deg + 7f) - 1.4f), deg * 3f, 0.15f);
            Prop(new[] { "SeekerEgg" }, Polar(deg - 6f, PlateauAt(deg - 6f) - 1.8f), deg * 5f, 0.2f);
            quietProps = false;
            Plugin.Debug("T2: Ormr's last stone at " + at.ToString("F1"));
        }

        // a wolf turned into a small wooden toy: no animation, no colliders of its own, no effects, wood materials
        private static void GrimrsToy(Vector2 at, float yaw, float floor, Vector3 ambushAt)
        {
            GameObject wolf = Copy(new[] { "Wolf_cub", "Wolf" }, Vector3.zero, 0f, true);
            if (wolf == null) { Plugin.Debug("T2: no wolf for Grímr's toy"); return; }

            // Animators and colliders are removed at once rather than at frame end, so none remain
            // when the toy is measured and given its single box.
            foreach (Animator an in wolf.GetComponentsInChildren<Animator>(true))
                UnityEngine.Object.DestroyImmediate(an);
            foreach (Collider col in wolf.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.DestroyImmediate(col);
            foreach (ParticleSystem ps in wolf.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Particle objects below the root are switched off, not destroyed. A particle
                // system on the root itself is left as it is.
                if (ps.gameObject != wolf) ps.gameObject.SetActive(false);
            }

            Texture grain = WoodGrain();
            int tinted = 0;
            foreach (Renderer r in wolf.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer) continue;
                Material[] mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null) continue;
                    // Each material is copied, so the shared original assets stay unchanged.
                    Material m = new Material(mats[i]);
                    m.name = mats[i].name + " (carved)";
                    Plugin.Debug("T2: Grímr's toy material " + mats[i].name + " (" + mats[i].shader.name + "), main texture "
                                 + (mats[i].mainTexture != null ? mats[i].mainTexture.name : "none"));
                    if (grain != null && m.HasProperty("_MainTex")) m.SetTexture("_MainTex", grain);
                    // The normal map is cleared so that the original surface relief does not show
                    // through the grain.
                    if (m.HasProperty("_BumpMap")) m.SetTexture("_BumpMap", null);
                    if (m.HasProperty("_Color"))
                    {
                        // Without a grain texture the flat WoodBrown colour is used instead of
                        // WoodTint. The tinted count includes only materials that have a _Color
                        // property.
                        m.SetColor("_Color", grain != null ? WoodTint : WoodBrown);
                        tinted++;
                    }
                    if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black);
                    mats[i] = m;
                }
                // The edited array has to be assigned back, because sharedMaterials hands out a
                // copy.
                r.sharedMaterials = mats;
            }

            GameObject toy = new GameObject("IoV_GrimrToy");
            toy.transform.SetParent(parent, false);
            toy.layer = LayerMask.NameToLayer("item");
            wolf.transform.SetParent(toy.transform, false);
            wolf.transform.localPosition = Vector3.zero;
            wolf.transform.localRotation = Quaternion.identity;

            // scaled so its longer flat side is 0.6 across, then stood on the holder's origin
            Bounds b = DrawnBounds(toy.transform);
            // The 0.01 floor prevents a division by zero when the model has no drawn mesh. For
            // example, a footprint of 1.6 by 0.5 is scaled by 0.6 / 1.6.
            float scale = 0.6f / Mathf.Max(0.01f, Mathf.Max(b.size.x, b.size.z));
            wolf.transform.localScale *= scale;
            // Measured again after scaling, so the foot placement and the box use the scaled size.
            b = DrawnBounds(toy.transform);
            wolf.transform.localPosition = -new Vector3(b.center.x, b.min.y, b.center.z);

            // The box stands half its height above the origin and is padded by 0.12 across and 0.1
            // up. For example, a toy 0.6 by 0.35 by 0.2 gets a box 0.72 by 0.45 by 0.32.
            BoxCollider box = toy.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, b.size.y * 0.5f, 0f);
            box.size = new Vector3(b.size.x + 0.12f, b.size.y + 0.1f, b.size.z + 0.12f);
            toy.transform.localPosition = new Vector3(at.x, floor + 0.01f, at.y);
            toy.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);

            GrimrsWolf gw = toy.AddComponent<GrimrsWolf>();
            gw.ambushAt = ambushAt;
            built++;
            Plugin.Debug("T2: Grímr's toy (" + wolf.name + ", " + tinted + " materials tinted wood) at " + at.ToString("F1")
                         + ", " + b.size.ToString("F2") + " m");
        }

        // a light-and-dark banded grain, made once and kept
        private static Texture WoodGrain()
        {
            // Later calls return the cached texture without building it again.
            if (woodGrain != null) return woodGrain;
            woodGrain = new Texture2D(128, 128, TextureFormat.RGB24, true);
            woodGrain.name = "IoV_WoodGrain";
            woodGrain.wrapMode = TextureWrapMode.Repeat;
            Color light = new Color(0.86f, 0.64f, 0.4f);
            Color dark = new Color(0.56f, 0.36f, 0.19f);
            Color[] px = new Color[128 * 128];
            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    // The stripes change along y with a period of about 11 pixels. Noise,
                    // stretched more along x, shifts each stripe by up to 4 periods, which bends
                    // the bands.
                    float warp = Mathf.PerlinNoise(x * 0.03f, y * 0.08f) * 4f;
                    float ring = Mathf.Repeat(y * 0.09f + warp, 1f);
                    // Band is 0 in the middle of a stripe and 1 at its edges, with smoothed steps
                    // between.
                    float band = Mathf.SmoothStep(0f, 1f, Mathf.Abs(ring - 0.5f) * 2f);
                    float fleck = (Mathf.PerlinNoise(x * 0.5f, y * 0.04f) - 0.5f) * 0.12f;
                    // Before the fleck, the mix runs from 0.15 to 1 of the way from dark to light,
                    // and the fleck adds at most 0.06 either way. For example, ring 0.5 gives band
                    // 0 and a mix of 0.15.
                    px[y * 128 + x] = Color.Lerp(dark, light, Mathf.Clamp01(band * 0.85f + 0.15f + fleck));
                }
            }
            woodGrain.SetPixels(px);
            // Apply(true) also rebuilds the mipmaps the texture was created with.
            woodGrain.Apply(true);
            Plugin.Debug("T2: wood grain made");
            return woodGrain;
        }

        // bounds of every drawn mesh under t, skinned ones included, in t's own space
        private static Bounds DrawnBounds(Transform t)
        {
            // If no mesh is found, the default bounds are returned: zero size at the origin. The
            // toy's scaling guards against that with its 0.01 floor.
            bool any = false;
            Bounds all = default(Bounds);
            foreach (Renderer r in t.GetComponentsInChildren<Renderer>(true))
            {
                Mesh mesh = null;
                SkinnedMeshRenderer skin = r as SkinnedMeshRenderer;
                // For a skinned mesh the stored mesh bounds are used, not the bounds of its
                // current animated pose.
                if (skin != null) mesh = skin.sharedMesh;
                else if (r is MeshRenderer)
                {
                    MeshFilter mf = r.GetComponent<MeshFilter>();
                    if (mf != null) mesh = mf.sharedMesh;
                }
                if (mesh == null) continue;
                Bounds mb = mesh.bounds;
                // The bits of k choose the minus or plus extent on each axis, giving the 8
                // corners. Each corner goes through the renderer's transform into t's space, so
                // any rotation and scale in between are counted.
                for (int k = 0; k < 8; k++)
                {
                    Vector3 corner = mb.center + Vector3.Scale(mb.extents, new Vector3((k & 1) == 0 ? -1 : 1, (k & 2) == 0 ? -1 : 1, (k & 4) == 0 ? -1 : 1));
                    Vector3 p = t.InverseTransformPoint(r.transform.TransformPoint(corner));
                    if (!any) { all = new Bounds(p, Vector3.zero); any = true; }
                    else all.Encapsulate(p);
                }
            }
            return all;
        }

        // bounds of every mesh filter under t, in t's own space
        private static Bounds OwnMeshBounds(Transform t)
        {
            // Unlike DrawnBounds, this reads every MeshFilter whether or not a renderer draws it,
            // and it skips skinned meshes.
            bool any = false;
            Bounds all = default(Bounds);
            foreach (MeshFilter mf in t.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null) continue;
                Bounds mb = mf.sharedMesh.bounds;
                for (int k = 0; k < 8; k++)
                {
                    Vector3 corner = mb.center + Vector3.Scale(mb.extents, new Vector3((k & 1) == 0 ? -1 : 1, (k & 2) == 0 ? -1 : 1, (k & 4) == 0 ? -1 : 1));
                    Vector3 p = t.InverseTransformPoint(mf.transform.TransformPoint(corner));
                    if (!any) { all = new Bounds(p, Vector3.zero); any = true; }
                    else all.Encapsulate(p);
                }
            }
            return all;
        }

        private static GameObject Gate(Vector3 at, float yaw, bool valhallaSide)
        {
            // the game's own stone portal, put down here; where it leads is handled by ValhallaGate
            GameObject prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab("portal_stone");
            // A missing prefab raises the missing count and returns null, so callers have to
            // handle a null gate.
            if (prefab == null) { missing++; Plugin.Log.LogWarning("Gate: no portal_stone"); return null; }

            GameObject stone = UnityEngine.Object.Instantiate(prefab, parent, false);
            // Setting the name back drops the "(Clone)" suffix that Instantiate adds.
            stone.name = prefab.name;
            stone.transform.localPosition = at;
            stone.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);

            TeleportWorld tw = stone.GetComponent<TeleportWorld>();
            TeleportWorldTrigger trigger = stone.GetComponentInChildren<TeleportWorldTrigger>(true);
            // taken before Strip, which removes the portal's own components
            GameObject glow = tw != null && tw.m_target_found != null ? tw.m_target_found.gameObject : null;
            MeshRenderer stoneMesh = tw != null ? tw.m_model : null;
            // Without a TeleportWorld the colours fall back to black for unconnected and white for
            // connected.
            Color darkColor = tw != null ? tw.m_colorUnconnected : Color.black;
            Color litColor = tw != null ? tw.m_colorTargetfound : Color.white;
            GameObject way = trigger != null ? trigger.gameObject : null;

            Strip(stone);

            // the portal's sounds become fully 3D and fade out linearly between 3 and 18 m
            foreach (AudioSource src in stone.GetComponentsInChildren<AudioSource>(true))
            {
                // Each source's old settings are logged before they are overwritten.
                Plugin.Debug("Gate: sound " + src.name + " (" + (src.clip != null ? src.clip.name : "no clip")
                             + ") was blend " + src.spatialBlend.ToString("F1") + ", "
                             + src.rolloffMode + " " + src.minDistance.ToString("F0") + "-" + src.maxDistance.ToString("F0") + " m");
                src.spatialBlend = 1f;
                src.rolloffMode = AudioRolloffMode.Linear;
                src.minDistance = 3; src.maxDistance = 18;
                // Doppler and spread are zeroed, so the pitch does not shift with movement and the
                // sound comes from a single point.
                src.dopplerLevel = 0f; src.spread = 0f;
            }

            ValhallaGate gate = stone.AddComponent<ValhallaGate>();
            gate.valhallaSide = valhallaSide;
            gate.glow = glow;
            gate.model = stoneMesh;
            gate.dark = darkColor;
            gate.lit = litColor;
            // The trigger child gets a ValhallaGateTrigger that points back to this gate. Without
            // a trigger the stone is still counted and returned.
            if (way != null) way.AddComponent<ValhallaGateTrigger>().gate = gate;
            else Plugin.Log.LogWarning("Gate: the stone portal has no way through");

            built++;
            Plugin.Debug("Gate: a stone portal (" + (valhallaSide ? "Valhalla's" : "the harbour's") + ") at " + at.ToString("F1")
                         + ", facing " + yaw.ToString("F0")
                         + (glow != null ? ", its glow " + glow.name : ", no glow")
                         + (way != null ? ", its way through " + way.name : ""));
            return stone;
        }
    }
}
