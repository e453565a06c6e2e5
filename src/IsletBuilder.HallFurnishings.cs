using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace IslandsOfValheim
{
    // Ægir's hall on the islets, built from the game's own hearths, cauldrons, cooking
    // stations, item stands and ashwood pieces.
    internal static partial class IsletBuilder
    {
        // --- Ægir's hall -----------------------------------------------------

        // The hearth with its sea-fire, the mead cauldron and a second cauldron beside it,
        // each with its steam, then the cooking station with fish hung on its slots and a
        // green light above the fire.
        static void AegirKitchen(Vector3 at)
        {
            GameObject fire = SkyProp(First(new[] { "hearth", "fire_pit" }) ?? "fire_pit", at);
            AlongZ(fire, at);
            SeaFire(fire);

            // The cauldrons and the station stand on the hearth's solid top, or at at.y when there
            // is no hearth.
            float deck = fire != null ? SkySolid(fire).max.y : at.y;
            Plugin.Debug("Ægir's hall: the hearth " + (fire != null ? SkyBounds(fire).size.ToString("F2") : "none")
                + ", its top " + deck.ToString("F2"));
            // Moves 0.8 toward x = 0. For example, an at.x of -5 gives -4.2.
            float side = at.x + (at.x < 0f ? 0.8f : -0.8f);
            Vector3 spot = new Vector3(side, deck, at.z - 1.35f);

            // The mead cauldron where the game has one, else an ordinary cauldron.
            Vector3 second = new Vector3(side, deck, at.z + 1.3f);
            GameObject cauldron = SkyProp(First(new[] { "piece_MeadCauldron", "piece_cauldron" }) ?? "piece_cauldron",
                spot, Vector3.zero, false, Filled);
            if (cauldron != null)
            {
                float cauldronX = spot.x;
                // The steam starts 0.1 below the cauldron's top.
                Steam(new Vector3(cauldronX, SkyBounds(cauldron).max.y - 0.1f, spot.z), 0.7f);
            }

            // The other cauldron, turned a little, with its own steam.
            GameObject otherCauldron = SkyProp("piece_cauldron", second,
                new Vector3(0f, 30f, 0f), false, Filled);
            if (otherCauldron != null)
            {
                Steam(new Vector3(second.x, deck + 1.25f, second.z), 1f);
            }

            // The cooking station; its slots get the attach part of a cooked fish each.
            Transform[] attachSlots = null;
            Vector3 kitchen = new Vector3(at.x, deck, at.z);
            // `attachSlots` stays null unless this callback runs and finds a CookingStation. In
            // that case no fish are hung.
            GameObject station = SkyProp(First(new[] { "piece_cookingstation_iron", "piece_cookingstation" }) ?? "piece_cookingstation",
                kitchen, Vector3.zero, false, go =>
                {
                    CookingStation cooking = go.GetComponent<CookingStation>();
                    if (cooking != null)
                    {
                        attachSlots = cooking.m_slots;
                    }
                });
            AlongZ(station, kitchen);

            Living(fire);
            Living(cauldron);
            Living(otherCauldron);
            Living(station);

            if (station != null && attachSlots != null)
            {
                int hung = 0;
                for (int i = 0; i < attachSlots.Length; i++)
                {
                    if (attachSlots[i] == null)
                    {
                        continue;
                    }
                    // The slot positions are taken into the parent's frame, the frame `spot` and
                    // `second` are in, so the distance test compares like with like.
                    Vector3 local = parent.InverseTransformPoint(attachSlots[i].position);
                    // A slot within 0.75 of either cauldron, measured across x and z, gets no
                    // fish, so no fish hangs inside a cauldron.
                    if (new Vector2(local.x - spot.x, local.z - spot.z).magnitude < 0.75f
                        || new Vector2(local.x - second.x, local.z - second.z).magnitude < 0.75f)
                    {
                        continue;
                    }
                    // Both `i` and `hung` advance for every slot that gets a fish, so the fish
                    // index moves by two per hung slot. If slots 0, 1 and 2 are all hung, the
                    // indices are 0, 2 and 4, modulo the length of RackMeat.
                    GameObject prefab = PrefabManager.Instance.GetPrefab(RackMeat[(i + hung) % RackMeat.Length]);
                    Transform attachPart = prefab != null ? prefab.transform.Find("attach_cook") : null;
                    if (attachPart == null && prefab != null)
                    {
                        attachPart = prefab.transform.Find("attach");
                    }
                    if (attachPart == null)
                    {
                        continue;
                    }
                    GameObject meat = Object.Instantiate(attachPart.gameObject,
                        attachSlots[i], false);
                    meat.transform.localPosition = Vector3.zero;
                    meat.transform.localRotation = Quaternion.identity;
                    meat.SetActive(true);
                    Strip(meat);
                    // Child particle systems can be switched off, but deactivating the root would
                    // hide the fish itself, so the root's own system is silenced through its
                    // emission and its renderer instead.
                    foreach (ParticleSystem ps in meat.GetComponentsInChildren<ParticleSystem>(true))
                    {
                        if (ps.gameObject != meat)
                        {
                            ps.gameObject.SetActive(false);
                        }
                        else
                        {
                            // The root's own system is silenced at the particles and the renderer.
                            ParticleSystem.EmissionModule em = ps.emission;
                            em.enabled = false;
                            ParticleSystemRenderer pr = ps.GetComponent<ParticleSystemRenderer>();
                            if (pr != null)
                            {
                                pr.enabled = false;
                            }
                        }
                    }
                    hung++;
                }
                Plugin.Debug("Ægir's hall: the rack's " + attachSlots.Length
                    + " hooks, meat on " + hung);
            }

            // The hall's sea light above the fire.
            if (fire != null)
            {
                HallLight(new Vector3(at.x, deck + 1.6f, at.z),
                    new Color(0.45f, 1f, 0.75f), 5f, 1.1f);
                // This relies on HallLight adding its light as the parent's last child. The name
                // check makes sure HallLife goes only onto that light and never onto some other
                // last child.
                Transform lit = parent.GetChild(parent.childCount - 1);
                if (lit.name == "IoV_HallLight")
                {
                    lit.gameObject.AddComponent<HallLife>();
                }
            }
        }

        // The back wall: on each side a serpent trophy, a shield and two fish, with a light
        // in front of them.
        static void TrophyWall(float foot, float back)
        {
            foreach (float side in new float[] { -1f, 1f })
            {
                Mount(new[] { "TrophySerpent" }, new Vector3(side * 2.8f, foot + 7.2f, back), 0.55f);
                Mount(new[] { "ShieldSerpentscale", "ShieldBronzeBuckler" },
                    new Vector3(side * 4.85f, foot + 7.4f, back), 1.4f);
                Mount(side < 0f ? new[] { "Fish3", "Fish1" } : new[] { "Fish6", "Fish1" },
                    new Vector3(side * 2.8f, foot + 5.45f, back), 1.7f, FishLong);
                Mount(side < 0f ? new[] { "Fish8", "Fish1" } : new[] { "Fish10", "Fish9", "Fish1" },
                    new Vector3(side * 4.85f, foot + 5.45f, back), 1.7f, FishLong);
                HallLight(new Vector3(side * 2.8f, foot + 7f, back - 2.2f),
                    new Color(0.55f, 0.8f, 0.9f), 6f, 0.9f);
            }
        }

        // Hangs the "attach" part of the first of `names` that has one on an item stand whose
        // own mesh is removed, the stand turned to face the hall, scaled, and set flush
        // against the wall at `at`. With `tall` the stand is scaled to that height.
        static void Mount(string[] names, Vector3 at, float scale, float tall = 0f)
        {
            Transform source = null;
            string used = "";
            // `used` ends as the last name tried, even when none of them has an attach part.
            foreach (string name in names)
            {
                GameObject prefab = PrefabManager.Instance.GetPrefab(name);
                source = prefab != null ? prefab.transform.Find("attach") : null;
                used = name;
                if (source != null)
                {
                    break;
                }
            }
            if (source == null)
            {
                Plugin.Debug("Ægir's hall: nothing to hang of " + string.Join(", ", names));
                return;
            }

            Transform attach = null;
            GameObject stand = SkyProp("itemstand", at, Vector3.zero, false, go =>
            {
                ItemStand itemStand = go.GetComponent<ItemStand>();
                if (itemStand != null)
                {
                    attach = itemStand.m_attachOther;
                }
            });
            if (stand == null)
            {
                return;
            }
            stand.transform.localScale *= scale;
            // A stand that is deeper in z than it is wide is turned 90 degrees so its face lies
            // across x, along the wall.
            if (SkyBounds(stand).size.z > SkyBounds(stand).size.x)
            {
                stand.transform.localRotation = Quaternion.Euler(0f, 90f, 0f) * stand.transform.localRotation;
            }
            Put(stand, at, false);
            // If the attach point lies at greater z than the stand's centre, the item would face
            // the wall. Turning it 180 degrees and placing it again brings the item to the hall
            // side.
            if (attach != null && parent.InverseTransformPoint(attach.position).z > SkyBounds(stand).center.z)
            {
                stand.transform.localRotation = Quaternion.Euler(0f, 180f, 0f) * stand.transform.localRotation;
                Put(stand, at, false);
            }
            // The stand's own meshes are destroyed before the trophy is added beneath it, so only
            // the stand's parts go and every later measurement of the stand covers the trophy.
            foreach (MeshFilter mf in stand.GetComponentsInChildren<MeshFilter>(true))
            {
                Renderer rd = mf.GetComponent<Renderer>();
                if (rd != null)
                {
                    Object.DestroyImmediate(rd);
                }
                Object.DestroyImmediate(mf);
            }

            // Without an attach point, the trophy hangs from the stand's root, 0.15 forward in z.
            Transform holder = attach != null ? attach : stand.transform;
            GameObject trophy = Object.Instantiate(source.gameObject, holder, false);
            trophy.transform.localPosition = attach != null ? source.localPosition : new Vector3(0f, 0f, 0.15f);
            trophy.transform.localRotation = source.localRotation;
            trophy.transform.localScale = source.localScale;
            Strip(trophy);
            foreach (ParticleSystem ps in trophy.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (ps.gameObject != trophy)
                {
                    ps.gameObject.SetActive(false);
                }
            }
            trophy.name = "IoV_HallTrophy:" + used;

            // With `tall`, the stand is scaled so its measured height becomes `tall`. For example,
            // a measured height of 0.5 and a `tall` of 0.9 give a factor of 1.8. Heights of 0.01
            // or less are not divided by.
            if (tall > 0f)
            {
                Bounds measured = SkyBounds(stand);
                if (measured.size.y > 0.01f)
                {
                    stand.transform.localScale *= tall / measured.size.y;
                }
                List<string> meshes = new List<string>();
                foreach (MeshFilter mf in trophy.GetComponentsInChildren<MeshFilter>(true))
                {
                    Renderer rd = mf.GetComponent<Renderer>();
                    meshes.Add(mf.name
                        + (mf.sharedMesh != null ? " " + mf.sharedMesh.bounds.size.ToString("F2") : "")
                        + (mf.gameObject.activeInHierarchy ? "" : " off")
                        + (rd != null && rd.enabled ? "" : " undrawn"));
                }
                Plugin.Debug("Ægir's hall: " + used + " measured " + measured.size.ToString("F2")
                    + " (" + string.Join("; ", meshes.ToArray()) + "), made " + SkyBounds(stand).size.ToString("F2"));
            }

            Bounds hungAt = SkyBounds(stand);
            if (hungAt.size.sqrMagnitude > 0.0001f)
            {
                // Centres the stand on `at` in x and y and brings its back face (max z) onto at.z,
                // flush with the wall plane. A stand that measures as nothing is left where Put
                // set it.
                stand.transform.localPosition += new Vector3(at.x - hungAt.center.x, at.y - hungAt.center.y, at.z - hungAt.max.z);
            }
            else
            {
                Plugin.Debug("Ægir's hall: " + used + " not measured, left as hung");
            }
            built++;
            Plugin.Debug("Ægir's hall: " + used + " hung at " + SkyBounds(stand).center.ToString("F1"));
        }

        // The hearth's fire made a sea-fire: every particle system not under a smoke object
        // gets green start colours and, where it fades over its life, a white gradient that
        // fades in and out; the fire's lights are tinted green too.
        static void SeaFire(GameObject fire)
        {
            if (fire == null)
            {
                return;
            }
            int coloured = 0;
            List<string> systemNames = new List<string>();
            foreach (ParticleSystem ps in fire.GetComponentsInChildren<ParticleSystem>(true))
            {
                systemNames.Add(ps.name);
                bool smoke = false;
                // The walk runs from the system up to and including the fire's root, so a "smok"
                // in any of those names counts. A fire root whose own name holds it leaves every
                // system uncoloured.
                for (Transform t = ps.transform; t != null && t != fire.transform.parent; t = t.parent)
                {
                    if (t.name.ToLowerInvariant().Contains("smok"))
                    {
                        smoke = true;
                    }
                }
                if (!smoke)
                {
                    ParticleSystem.MainModule main = ps.main;
                    // Flares get one faint colour with alpha 0.22. Every other system gets a
                    // random pick between two greens.
                    if (ps.name.ToLowerInvariant().Contains("flare"))
                    {
                        main.startColor = new Color(0.2f, 0.85f, 0.65f, 0.22f);
                    }
                    else
                    {
                        main.startColor = new ParticleSystem.MinMaxGradient(
                            new Color(0.3f, 1.00f, 0.78f, 1f), new Color(0.55f, 0.95f, 1f, 1f));
                    }
                    ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
                    // Only a colour-over-lifetime that is already on is replaced. Its white keys
                    // multiply the start colour unchanged. 0.6 serves here as a key time, so
                    // it is read as a fraction of the particle's life.
                    if (col.enabled)
                    {
                        // The colour holds through the particle's life; only its alpha fades in and out.
                        Gradient hold = new Gradient();
                        hold.SetKeys(new GradientColorKey[]
                        {
                            new GradientColorKey(Color.white, 0.00f),
                            new GradientColorKey(Color.white, 1.00f)
                        }, new GradientAlphaKey[]
                        {
                            new GradientAlphaKey(0f, 0f),
                            new GradientAlphaKey(1f, 0.12f),
                            new GradientAlphaKey(0.7f, 0.6f),
                            new GradientAlphaKey(0f, 1f)
                        });
                        col.color = hold;
                    }
                    coloured++;
                }
            }
            foreach (Light li in fire.GetComponentsInChildren<Light>(true))
            {
                li.color = new Color(0.35f, 1f, 0.8f);
            }
            Plugin.Debug("Ægir's hall: the sea-fire under the cauldron, " + coloured
                + " of its particle systems made green (" + string.Join(", ", systemNames.ToArray()) + ")");
        }

        // A rolled spot kept clear of the back wall: within the dais it goes onto the dais,
        // else it is kept off the dais's front edge and the middle aisle and set on the floor.
        static Vector3 OnDaisOrFloor(Vector3 spot, float floor, float top, float front, float back)
        {
            // A spot is never allowed closer than 0.2 to the back wall.
            spot.z = Mathf.Min(spot.z, back - 0.2f);
            float side = spot.x < 0f ? -1f : 1f;
            if (Mathf.Abs(spot.x) <= 3f && spot.z >= front)
            {
                // On the dais, a spot keeps 0.25 in from the dais side at |x| = 3 and 0.25 behind
                // its front. For example, (2.9, front + 0.1) becomes (2.75, front + 0.25).
                spot.x = side * Mathf.Min(Mathf.Abs(spot.x), 2.75f);
                spot.z = Mathf.Max(spot.z, front + 0.25f);
                spot.y = top;
            }
            else
            {
                // A spot in the 3 to 3.25 band beside the dais moves out to 3.25. A spot just
                // before the dais front is pulled back to 0.25 in front of it.
                if (Mathf.Abs(spot.x) > 3f && Mathf.Abs(spot.x) < 3.25f && spot.z > front - 0.25f)
                {
                    spot.x = side * 3.25f;
                }
                else if (Mathf.Abs(spot.x) <= 3f && spot.z > front - 0.25f)
                {
                    spot.z = front - 0.25f;
                }
                // The middle aisle, |x| < 1.6, stays clear for 1.35 in front of the dais. This
                // check runs after the 0.25 pull, so it overrides it.
                if (Mathf.Abs(spot.x) < 1.6f && spot.z > front - 1.35f)
                {
                    spot.z = front - 1.35f;
                }
                spot.y = floor;
            }
            return spot;
        }

        // The hall's doorway: two ashwood door leaves, each scaled to the opening, given the
        // piece door's name and effects and paired with the other; an ashwood pole at each
        // jamb, ash walls beside the opening, and ash beams across it up to the eaves.
        static void HallDoors(float foot, float pathEnd, Vector3 inside)
        {
            GameObject hingeStock = PrefabManager.Instance.GetPrefab("ashwood_door");
            // The stock door is read only for its name and effects. Without it, the title falls
            // back to "$piece_door" and no effects are set.
            Door stockDoor = hingeStock != null ? hingeStock.GetComponent<Door>() : null;
            Piece stockPiece = hingeStock != null ? hingeStock.GetComponent<Piece>() : null;
            // Two leaves, one each side of the middle.
            HallDoor[] leaves = new HallDoor[2];
            for (int hinge = 0; hinge < 2; hinge++)
            {
                float side = hinge == 0 ? -1f : 1f;
                GameObject leaf = SkyPivot("ashwood_door",
                    new Vector3(side * LeafWide, foot, pathEnd),
                    Quaternion.identity,
                    g =>
                    {
                        Vector3 lt = g.transform.localScale;
                        // A first rough fit before measuring. The negative x scale mirrors the
                        // left leaf (hinge 0) against the right one.
                        g.transform.localScale = new Vector3(
                            lt.x * LeafWide / 2.01f * (side < 0f ? -1f : 1f),
                            lt.y * 3.3f / 3.01f,
                            lt.z);
                    });
                if (leaf == null)
                {
                    continue;
                }
                // The frame has to be hidden before the leaf is measured, because KeptBounds
                // counts only enabled renderers and the scaling below must fit the leaf alone.
                LeafOnly(leaf, hinge == 0);
                Soaked(leaf, Ash);
                Bounds had = KeptBounds(leaf);
                // Rescales the kept leaf to 1.73 wide and 4.21 tall. A leaf measured 2.0 wide is
                // multiplied by 0.865. The measured sizes are positive, so the mirror sign in x is
                // kept.
                if (had.size.x > 0.1f && had.size.y > 0.1f)
                {
                    Vector3 scale = leaf.transform.localScale;
                    leaf.transform.localScale = new Vector3(
                        scale.x * 1.73f / had.size.x,
                        scale.y * 4.21f / had.size.y,
                        scale.z);
                    had = KeptBounds(leaf);
                    // KeptBounds gives parent-frame coordinates, so adding -edge puts the leaf's
                    // inner edge on x = 0. Each leaf reaches 0.015 past the middle, so the pair
                    // overlaps instead of leaving a gap, and its bottom is set on `foot`.
                    float edge = side > 0f ? had.min.x + 0.015f : had.max.x - 0.015f;
                    leaf.transform.localPosition += new Vector3(-edge, foot - had.min.y, 0f);
                    if (hinge == 0)
                    {
                        Plugin.Debug("Ægir's hall: a door leaf " + KeptBounds(leaf).size.ToString("F2")
                            + " from " + KeptBounds(leaf).min.ToString("F2"));
                    }
                }
                // The piece door's name, effects and animator on the leaf.
                HallDoor door = leaf.AddComponent<HallDoor>();
                door.title = stockPiece != null ? stockPiece.m_name : "$piece_door";
                if (stockDoor != null)
                {
                    door.openFx = stockDoor.m_openEffects;
                    door.closeFx = stockDoor.m_closeEffects;
                }
                door.animator = leaf.GetComponentInChildren<Animator>(true);
                leaves[hinge] = door;

                GameObject post = SkyProp("ashwood_pole_2m",
                    new Vector3(side * 1.82f, foot, pathEnd), Vector3.zero, false, null);
                if (post != null)
                {
                    Bounds postBounds = SkyBounds(post);
                    post.transform.localScale = Vector3.Scale(post.transform.localScale,
                        new Vector3(1.25f,
                                    3.5f / Mathf.Max(0.1f, postBounds.size.y),
                                    1.25f));
                    Put(post, new Vector3(side * 1.82f, foot, pathEnd), false);
                    Soaked(post, Ash);
                }
                // The wall beside the opening, two courses high.
                float span = 1.6500001f;
                float half = 3.4f;
                for (int course = 0; course < 2; course++)
                {
                    AshWall("ashwood_wall_2x2", side * (span + half) * 0.5f,
                        foot + course * 2.04f, pathEnd, false, inside, 0f, half - span);
                }
            }
            // The leaves are paired only when both were built. A lone leaf keeps `other` unset.
            if (leaves[0] != null && leaves[1] != null)
            {
                leaves[0].other = leaves[1];
                leaves[1].other = leaves[0];
            }
            // The arch: ash beams stacked across the opening from above the doors to the eaves.
            float rafter = foot + 3.3f;
            while (rafter < foot + AisleHigh - 0.02f)
            {
                Vector3 where = new Vector3(0f, rafter, pathEnd);
                GameObject prop = SkyProp("ashwood_beam_2m", where, Vector3.zero, false, null);
                if (prop == null)
                {
                    break;
                }
                Bounds measured = SkyBounds(prop);
                prop.transform.localScale = Vector3.Scale(prop.transform.localScale,
                    new Vector3(4.2000003f / Mathf.Max(0.1f, measured.size.x), 1.05f, 1.2f));
                Put(prop, where, false);
                Soaked(prop, Ash);
                // The step is the beam's height measured before the 1.05 stretch in y. Each beam
                // therefore stands 5% taller than the step and overlaps the one above it. The 0.2
                // floor keeps the loop advancing when a beam measures flat.
                rafter += Mathf.Max(0.2f, measured.size.y);
            }
        }

        // Keeps only the leaf of a door prefab: the first child named "door" (not its
        // destruction) that draws something is the leaf, and every renderer and collider
        // outside it is switched off. Without such a child, parts named "frame" are.
        // Logged, so a prefab that is not that shape leaves the tell.
        static void LeafOnly(GameObject door, bool say)
        {
            Transform leaf = null;
            foreach (Transform t in door.GetComponentsInChildren<Transform>(true))
            {
                // The first match in GetComponentsInChildren order wins. The root is skipped, and
                // the match needs a renderer somewhere beneath it.
                if (t != door.transform && t.name.ToLowerInvariant().Contains("door")
                    && !t.name.ToLowerInvariant().Contains("destruction")
                    && t.GetComponentInChildren<Renderer>(true) != null)
                {
                    leaf = t;
                    break;
                }
            }
            int hidden = 0;
            foreach (Renderer r in door.GetComponentsInChildren<Renderer>(true))
            {
                bool frame = leaf != null ? !r.transform.IsChildOf(leaf) : r.name.ToLowerInvariant().Contains("frame");
                if (say)
                {
                    Plugin.Debug("Ægir's hall: the door's " + Path(r.transform, door.transform)
                        + (frame ? " (frame: left out)" : " (kept)"));
                }
                if (frame)
                {
                    r.enabled = false;
                    hidden++;
                }
            }
            // Colliders follow the same rule as the renderers, so the hidden frame does not block.
            foreach (Collider col in door.GetComponentsInChildren<Collider>(true))
            {
                if (leaf != null ? !col.transform.IsChildOf(leaf) : col.name.ToLowerInvariant().Contains("frame"))
                {
                    col.enabled = false;
                }
            }
            if (say)
            {
                Plugin.Debug("Ægir's hall: the door leaf " + (leaf != null ? leaf.name : "(none found)")
                    + ", " + hidden + " of its frame's parts left out");
            }
        }

        // The union of the drawn meshes' bounds under this object, every corner pushed through
        // its own transform into the parent's frame, so only what is still drawn is measured.
        static Bounds KeptBounds(GameObject go)
        {
            bool any = false;
            Bounds b = new Bounds();
            foreach (MeshFilter m in go.GetComponentsInChildren<MeshFilter>(true))
            {
                Renderer rd = m.GetComponent<Renderer>();
                // Renderers that are disabled and objects whose own active flag is off are left
                // out. With nothing drawn, the result is a zero-size Bounds at the origin, which
                // callers filter out by size.
                if (m.sharedMesh == null || rd == null || !rd.enabled || !m.gameObject.activeSelf)
                {
                    continue;
                }
                Bounds mb = m.sharedMesh.bounds;
                // The bits of i choose the minimum or maximum on each axis, which gives the eight
                // corners of the mesh box.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = mb.center + Vector3.Scale(mb.extents, new Vector3(
                        (i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                    Vector3 p = parent.InverseTransformPoint(m.transform.TransformPoint(corner));
                    if (!any)
                    {
                        b = new Bounds(p, Vector3.zero);
                        any = true;
                    }
                    else
                    {
                        b.Encapsulate(p);
                    }
                }
            }
            return b;
        }

        static string Path(Transform t, Transform top)
        {
            string s = "";
            for (; t != null && t != top; t = t.parent)
            {
                s = s.Length == 0 ? t.name : t.name + "/" + s;
            }
            return s;
        }

        // Turns a part whose front faces away from `inside` round by 180 degrees and puts it
        // back at `at`. Returns whether it turned.
        static bool FaceInside(GameObject go, Vector3 at, Vector3 inside)
        {
            // Forward is taken in the parent's frame. A part exactly side-on to `inside` gives a
            // dot of 0 and counts as facing inside.
            if (go == null || Vector3.Dot(go.transform.localRotation * Vector3.forward, inside) >= 0f)
            {
                return false;
            }
            go.transform.localRotation = Quaternion.Euler(0f, 180f, 0f) * go.transform.localRotation;
            Put(go, at, false);
            return true;
        }

        // Courses of shingles laid along the eaves from `start` to `end`, stepping outward and
        // up from the eave over `run`. The shingle's own snap points give its step, rise and
        // width; the pieces are scaled so a whole number of courses fills the run, and tinted grey.
        static void LeanTo(string shingle, float side, float outer, float eave, float run,
            float start, float end)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(shingle);
            if (prefab == null)
            {
                return;
            }
            List<Vector3> snaps = SnapPoints(prefab);
            if (snaps.Count < 4)
            {
                Plugin.Log.LogWarning("Ægir's hall: " + shingle + " has no snap points to lay by");
                return;
            }
            Vector3 lean = Downhill(prefab);
            // The snap points' own downhill wins where the prefab's disagrees with it.
            Vector3 snapLean = SnapDownhill(snaps);
            // A dot below 0.7 means the two directions are more than about 45 degrees apart.
            if (snapLean != Vector3.zero && (lean == Vector3.zero || Vector3.Dot(lean, snapLean) < 0.7f))
            {
                lean = snapLean;
            }
            float yaw = lean != Vector3.zero ? YawFor(lean, side < 0f ? Vector3.left : Vector3.right)
                                             : (side < 0f ? 90f : -90f);
            Quaternion fit = Quaternion.Euler(0f, yaw, 0f);
            // Measured off the snap points in the laid rotation: the outward step and rise
            // between courses and the width of one shingle.
            Edges(snaps, fit, out Vector3 centre, out Vector3 upper, out float tile);
            Vector3 lowToHigh = upper - centre;
            float step = Mathf.Abs(lowToHigh.x);
            float rise = lowToHigh.y;
            // If any measure is under 0.2, the snap points give nothing to lay by, and no shingle
            // is placed.
            if (step < 0.2f || rise < 0.2f || tile < 0.2f)
            {
                return;
            }
            // A whole number of courses over the run, the shingles scaled to fit.
            int courses = Mathf.Max(1, Mathf.RoundToInt(run / step));
            float grow = run / (courses * step);
            step *= grow;
            rise *= grow;
            tile *= grow;
            // The shingles of a course centred on the stretch, one shingle's overhang past its ends.
            Vector3 snapMiddle = Mid(snaps, true) * grow;
            // Example: if end - start + 1.8 is 9 and the tile is 2, there are 5 shingles, and
            // the first sits 4 before the middle of the stretch.
            int lines = Mathf.CeilToInt((end - start + 1.8f) / tile);
            float first = (start + end) * 0.5f - (lines - 1) * tile * 0.5f;
            for (int course = 0; course < courses; course++)
            {
                for (int line = 0; line < lines; line++)
                {
                    float along = first + line * tile;
                    // Each course sits `step` nearer x = 0 and `rise` higher than the one below
                    // it.
                    Vector3 spot = new Vector3(side * outer, eave, along)
                                      + new Vector3(-side * step, rise, 0f) * course;
                    // The pivot is offset by the scaled snap midpoint, turned by `fit`, so the
                    // shingle's snap middle lands on `spot`.
                    GameObject part = SkyPivot(shingle, spot - fit * snapMiddle, fit,
                        g => g.transform.localScale *= grow);
                    if (part == null)
                    {
                        continue;
                    }
                    // Shingles are re-centred on `along` by their measured bounds, since a pivot
                    // need not be the centre.
                    part.transform.localPosition += new Vector3(0f, 0f, along - SkyBounds(part).center.z);
                    Soaked(part, Grey);
                }
            }
        }

        // A gable wall at `z`: with no lean, courses of roof-wall halves at both edges narrowing
        // to the top, with ash walls between them; with a lean, two halves stepping to one side
        // over an ash wall on the flat below.
        static void StaveGable(float z, float foot, float half, float centre, int lean)
        {
            GameObject wall = PrefabManager.Instance.GetPrefab("ashwood_wall_roof_45");
            int wallTall = wall != null ? TallSide(wall) : 1;
            // Walls at z up to 26.1 face +z; walls beyond it face -z.
            Vector3 inside = new Vector3(0f, 0f, z <= 26.1f ? 1f : -1f);
            if (lean == 0)
            {
                // Each course is Bay narrower and Bay higher, and the loop ends once `bound` drops
                // below 1.12. For example, a half of 6 and a Bay of 2 give bounds of 6, 4 and 2,
                // so three courses. A Bay of 0 or less never ends the loop.
                for (int course = 0; ; course++)
                {
                    float bound = half - Bay * course;
                    float courseY = foot + Bay * course;
                    if (bound < 1.12f)
                    {
                        break;
                    }
                    foreach (float side in new float[] { -1f, 1f })
                    {
                        // The halves sit 1.12 in from each edge, and each one's slope is turned
                        // toward the middle.
                        Half(wall, wallTall, centre + side * (bound - 1.12f), courseY,
                            z, -(int)side, inside);
                    }
                    for (float x = -bound + 3.3600001f; x < bound - Bay; x += Bay)
                    {
                        AshWall("ashwood_wall_2x2", centre + x, courseY - 0.08f,
                            z, false, inside, 2.4f, 0f);
                    }
                }
                return;
            }
            // The leaning gable: two halves a course apart, over an ash wall on the flat below.
            for (int course = 0; course < 2; course++)
            {
                float courseY = foot + Bay * course;
                float offset = centre + lean * (half * 0.5f - Bay * (course + 0.5f));
                Half(wall, wallTall, offset, courseY, z, -lean, inside);
                if (course == 0)
                {
                    AshWall("ashwood_wall_2x2", centre - lean * Bay * 0.5f, courseY - 0.08f,
                        z, false, inside, 2.4f, 0f);
                }
            }
        }

        // One roof-wall half at `x` on the plane z, lowered 0.4, laid along x, scaled to its
        // set size and mirrored where its slope must face `toward`.
        static void Half(GameObject prefab, int tall, float x, float y, float z, int toward, Vector3 inside)
        {
            if (prefab == null)
            {
                return;
            }
            Vector3 at = new Vector3(x, y - 0.4f, z);
            GameObject part = SkyProp("ashwood_wall_roof_45", at, Vector3.zero, false, null);
            if (part == null)
            {
                return;
            }
            AlongX(part, at);
            Bounds laid = SkyBounds(part);
            // Stretches the laid half to 2.7328 by 2.9328. Sizes under 0.1 count as 0.1.
            part.transform.localScale = Vector3.Scale(part.transform.localScale,
                new Vector3(2.7328f / Mathf.Max(0.1f, laid.size.x),
                            2.9328f / Mathf.Max(0.1f, laid.size.y), 1f));
            Put(part, at, false);
            // A turn by FaceInside reverses the slope's direction, so the sign from `tall` is
            // flipped with it. The piece is mirrored in x only when that result differs from
            // `toward`.
            int front = FaceInside(part, at, inside) ? -tall : tall;
            if (front != toward)
            {
                part.transform.localScale = new Vector3(-part.transform.localScale.x,
                    part.transform.localScale.y, part.transform.localScale.z);
                Put(part, at, false);
            }
            Soaked(part, Ash);
        }
    }
}
