using System.Collections;
using UnityEngine;

namespace IslandsOfValheim;

// A spot that starts its shore scene when one of Rán's prices is due and the player stands near it. Without the
// Brim heart it only gives a hint, at most once a minute.
internal class EchoSpot : MonoBehaviour
{
    private const float Near = 16f;

    public int which; // 1 Hafdís, 2 Dvergr
    private float next;
    /// <summary>
    /// Starting far in the past lets the first hint show at once.
    /// </summary>
    private float hintedAt = -100f;

    private void Update()
    {
        if (Time.time < next) return;
        // Checked twice a second, not every frame.
        next = Time.time + 0.5f;
        Player p = Player.m_localPlayer;
        if (p == null || p.IsDead() || RanPrice.echoing || Plugin.Instance == null) return;
        if (Vector3.Distance(p.transform.position, transform.position) > Near) return;
        if (!RanPrice.EchoDue(p, which)) return;

        if (!Story.Has(p, "IoV_BrimHeart"))
        {
            if (Time.time - hintedAt > 60f)
            {
                hintedAt = Time.time;
                p.Message(MessageHud.MessageType.Center, "$iov_p3_echo_heart");
            }
            return;
        }
        // This is set before the scene starts, so no spot starts a second scene while it runs.
        RanPrice.echoing = true;
        // Any value of which other than 1 plays the Dvergr shore.
        Plugin.Instance.StartCoroutine(which == 1
            ? RanPrice.HafdisShore(p, transform)
            : RanPrice.DvergrShore(p, transform));
    }
}

// The ship at the Brim islet's pier. Once Rán's price is given it sails a circle of deep water round its islet,
// with Brim Folk aboard and rafts at anchor closer in; if there is no deep water all round it stays at its pier.
// While the price is not given it stands at its pier without crew or rafts.
internal class BrimShip : MonoBehaviour
{
    // Metres per second along its circle, and degrees per second it may turn towards its heading.
    internal const float Speed = 5f;
    internal const float TurnSpeed = 30f;

    private const int RaftCount = 3;

    private float next;
    private bool measured;
    private Bounds b;

    internal static float devSince;
    internal static float devPhase = -1f;
    private bool firstSail = true;
    private bool routed, noRoute;
    private Vector3 pier, centre, bow;
    private Quaternion pierTurn;
    private float from, round, start, reRoute, nextRaftTry;
    private int guessed, reRoutes, raftTries;
    private bool firstMeasure;
    private float wantedSince = -1f;

    private Vector3[] raftSpots;
    private bool crewed, noRafts;
    private readonly System.Collections.Generic.List<SpiritHuman> crew = new();
    private readonly System.Collections.Generic.List<GameObject> rafts = new();
    private System.Collections.Generic.List<Renderer> stray;
    private bool strayHidden;

    private void Update()
    {
        Sails();
        if (Time.time < next) return;
        next = Time.time + Random.Range(3.5f, 6.5f);
        if (!RanPrice.ShipHeld || ZoneSystem.instance == null) return;
        Camera cam = Utils.GetMainCamera();
        // Splashes are only made within 70 m of the camera, and only while the ship is held at its
        // pier.
        if (cam == null || Vector3.Distance(cam.transform.position, transform.position) > 70f) return;
        if (!measured) { measured = true; b = Measure(); }

        float water = ZoneSystem.instance.m_waterLevel;
        bool alongX = b.size.x > b.size.z;
        Vector3 along = alongX ? Vector3.right : Vector3.forward;
        Vector3 across = alongX ? Vector3.forward : Vector3.right;
        float hl = alongX ? b.extents.x : b.extents.z;
        float hw = alongX ? b.extents.z : b.extents.x;
        // These points are in the hull's own space. One sits 0.8 m past the end of the longer
        // side. One or two more (the int Range excludes 2) sit within 70% of the half-length, 0.6
        // m off a random side.
        var spots = new System.Collections.Generic.List<Vector3> { b.center + along * (hl + 0.8f) };
        int extra = Random.Range(1, 3);
        for (int i = 0; i < extra; i++)
            spots.Add(b.center + along * Random.Range(-hl * 0.7f, hl * 0.7f)
                + across * (hw + 0.6f) * (Random.value < 0.5f ? -1f : 1f));
        foreach (Vector3 local in spots)
        {
            Vector3 w = transform.TransformPoint(local);
            BossKit.Effect("vfx_WaterImpact_Karve", new Vector3(w.x, water, w.z));
        }
    }

    // Once the price is given: a few seconds later its circle is found, and from then on the ship is placed on it by
    // world time, its bow along the circle, with crew and rafts. When the price is no longer given it is put back
    // at its pier.
    private void Sails()
    {
        if (!routed && !noRoute)
        {
            if (!RanPrice.Gave) return;
            if (wantedSince < 0f) wantedSince = Time.time;
            if (Time.time < wantedSince + 4f) return;
            Route();
        }
        if (!routed) return;
        if (!RanPrice.Gave)
        {
            if (transform.position != pier) transform.SetPositionAndRotation(pier, pierTurn);
            Crewless();
            Unmoored(false);
            return;
        }
        // A circle measured with unloaded points is measured again, at most three times and 20 s
        // apart.
        if (guessed > 0 && reRoutes < 3 && Time.time >= reRoute)
        {
            reRoutes++;
            reRoute = Time.time + 20f;
            Route();
            if (!routed) return;
        }
        // The angle comes from the shared world time, so every client puts the ship at the same
        // point on its circle.
        double ti = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
        // A non-negative devPhase replaces world time with a phase counted from devSince.
        if (devPhase >= 0f) ti = devPhase + Time.time - devSince;
        // The product is taken modulo 2π in double before the cast, so a large world time keeps
        // its precision. For example, with round 50 the ship turns 0.1 rad per second, one lap in
        // about 63 s.
        float a = start + (float)(ti * Speed / round % (2f * Mathf.PI));
        Vector3 dir = new(Mathf.Cos(a), 0f, Mathf.Sin(a));
        Vector3 pos = centre + dir * round;
        pos.y = pier.y + 0.12f * Mathf.Sin(Time.time * 0.9f);
        Vector3 tangent = new(-dir.z, 0f, dir.x);
        // This maps the hull's own bow axis onto the tangent, so a hull whose long side is x still
        // sails bow first.
        Quaternion goal = Quaternion.LookRotation(tangent) * Quaternion.Inverse(Quaternion.LookRotation(bow));
        // The first frame snaps to the heading; after that the ship turns at most 30° per second.
        // On a circle of 30 m the heading turns about 9.5° per second, well within that.
        transform.SetPositionAndRotation(pos,
            firstSail ? goal : Quaternion.RotateTowards(transform.rotation, goal, TurnSpeed * Time.deltaTime));
        firstSail = false;
        Unmoored(true);
        Crewed();
        Rafts(ti);
    }

    // The quest's only view into the dressing: the circle the ship is sailing, -1 while it is not under way.
    internal float Round => routed ? round : -1f;

    private void Route()
    {
        Location loc = GetComponentInParent<Location>();
        if (loc == null || WorldGenerator.instance == null || ZoneSystem.instance == null)
        {
            noRoute = true;
            return;
        }
        // The pier is captured only once, so later re-routes measure from the pier and not from a
        // point on the circle.
        if (!routed && !firstMeasure)
        {
            // Where it stood, and how it was turned, before it first sails.
            firstMeasure = true;
            pier = transform.position;
            pierTurn = transform.rotation;
        }
        centre = loc.transform.position;
        Vector3 c = pier - centre;
        c.y = 0f;
        from = c.magnitude;
        // A pier within a metre of the centre gives no bearing to sail from.
        if (from < 1f)
        {
            noRoute = true;
            return;
        }
        start = Mathf.Atan2(c.z, c.x);
        if (!measured) { measured = true; b = Measure(); }
        // In its own space the longer side of the hull is the bow's way.
        bow = b.size.z >= b.size.x ? Vector3.forward : Vector3.right;

        // Outward in steps of five metres until a whole circle, and a hull's width either side of it, is deep
        // water. Points whose ground is not loaded yet are counted, and such a circle is measured again later.
        float water = ZoneSystem.instance.m_waterLevel;
        // This is half the hull's shorter side plus 2.5 m of room.
        float clear = Mathf.Min(b.extents.x, b.extents.z) + 2.5f;
        int worst = 0;
        for (float R = from + 15f; R <= from + 110f; R += 5f)
        {
            // There is about one sample every 4 m of circumference, e.g. 79 samples at R = 50.
            // Each sample is tested at R − clear, R and R + clear against 3.5 m under water.
            int sides = Mathf.CeilToInt(2f * Mathf.PI * R / 4f);
            bool clearHere = true;
            int missed = 0;
            for (int k = 0; k < sides && clearHere; k++)
            {
                float ang = k * Mathf.PI * 2f / sides;
                Vector3 d = new(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                foreach (float off in new[] { -clear, 0f, clear })
                    if (clearHere) clearHere = Deep(centre + d * (R + off), water - 3.5f, ref missed);
            }
            if (!clearHere) { worst = Mathf.Max(worst, missed); continue; }
            // A re-route that lands on the same radius keeps its rafts.
            bool same = routed && Mathf.Approximately(round, R);
            round = R;
            guessed = missed;
            routed = true;
            noRoute = false;
            if (reRoutes == 0) reRoute = Time.time + 20f;
            if (same) return;
            // A circle it has moved to: the rafts and the people on them are laid out for the old one
            if (rafts.Count > 0)
            {
                foreach (var old in rafts) if (old != null) Destroy(old);
                rafts.Clear();
                raftSpots = null;
            }
            Plugin.Log.LogInfo("Rán's price: the Brim ship sails round its islet " + R.ToString("F0")
                + " m out, once every " + (2 * Mathf.PI * R / Speed / 60f).ToString("F1") + " min"
                + (missed > 0 ? " (" + missed + " points of its round not yet loaded: measured again later)" : ""));
            return;
        }
        // A re-route that finds no circle keeps the one already sailed.
        if (routed) return;
        noRoute = true;
        Plugin.Log.LogWarning("Rán's price: no deep water round the Brim islet for its ship; it stays at its pier");
    }

    // Whether the ground here lies below the given height; a point whose loaded ground is not known is counted.
    private static bool Deep(Vector3 p, float under, ref int missed)
    {
        float terrain = WorldGenerator.instance.GetHeight(p.x, p.z);
        // The higher of generated and loaded ground counts. The ray starts at 1000 m. Where it
        // hits nothing, only the generated height is used and the point is counted as missed.
        if (ZoneSystem.instance.GetGroundHeight(new Vector3(p.x, 1000f, p.z), out float loaded)) terrain = Mathf.Max(terrain, loaded);
        else missed++;
        return terrain < under;
    }

    // The rafts at anchor: made once, when their spots are known, each a bare copy of the Raft with one of the
    // Brim Folk standing on its deck with a fishing rod, looking away from the islet. Afterwards they bob and
    // roll in place.
    private void Rafts(double ti)
    {
        if (rafts.Count == 0 && !noRafts && Time.time >= nextRaftTry)
        {
            int fogged;
            Vector3[] spots = RaftSpots(out fogged);
            // While any sampled ground is unloaded, the spots are tried again every 3 s. After 20
            // tries they are used as they are.
            if (fogged > 0 && raftTries < 20) { raftTries++; nextRaftTry = Time.time + 3f; }
            else
            {
                raftSpots = spots;
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Raft") : null;
                // Without the Raft prefab no raft is ever tried again.
                if (prefab == null) { noRafts = true; Plugin.Log.LogWarning("Brim ship: no Raft"); }
                else
                {
                    for (int i = 0; i < RaftCount; i++)
                    {
                        // Rafts hang under the ship's parent, so they stay anchored while the ship
                        // moves.
                        GameObject raft = Bare(prefab, transform.parent);
                        if (raft == null) continue;
                        // Its water planes are not shown
                        foreach (Renderer plane in Stray(raft.transform, false, default))
                            plane.enabled = false;
                        Vector3 at = spots[i];
                        Vector3 away = at - centre;
                        away.y = 0f;
                        // Each raft lies 0.35 m under the water level, its forward along the
                        // circle and its side to the islet.
                        raft.transform.SetPositionAndRotation(new Vector3(at.x, Water - 0.35f, at.z),
                            Quaternion.LookRotation(Vector3.Cross(Vector3.up, away.normalized)));
                        // The raft's colliders must be at their new place before Deck casts its
                        // rays this frame.
                        Physics.SyncTransforms();
                        rafts.Add(raft);
                        float deck = Deck(raft.transform, Vector3.zero, 4f, 0.5f);
                        // Raft hands use BrimFolk 60 and up, and the ship's crew 50 and up, so
                        // they never share an index.
                        SpiritHuman helm = SpiritHuman.MakeLocal(ValhallaPeople.BrimFolk(60 + i), 0, "",
                            0, raft.transform,
                            raft.transform.TransformPoint(new Vector3(0f, deck, 0f)),
                            Quaternion.LookRotation(away.normalized), "FishingRod", "");
                        if (helm != null)
                            foreach (Collider col in helm.GetComponentsInChildren<Collider>())
                                Destroy(col);
                    }
                    Plugin.Debug("Brim ship: " + rafts.Count + " rafts at anchor round the islet");
                }
            }
        }

        if (raftSpots == null) return;
        for (int i = 0; i < rafts.Count; i++)
        {
            if (rafts[i] == null) continue;
            Vector3 p = rafts[i].transform.position;
            // Each raft bobs 8 cm, its phase offset by its index.
            p.y = Water - 0.35f + 0.08f * Mathf.Sin(Time.time * 1.1f + i);
            Vector3 away = raftSpots[i] - centre;
            away.y = 0f;
            // Pitch is 1.5° and roll 2°, at different rates so the motion does not repeat in step.
            Quaternion turn = Quaternion.LookRotation(Vector3.Cross(Vector3.up, away.normalized))
                * Quaternion.Euler(1.5f * Mathf.Sin(Time.time * 0.8f + i * 2f), 0f,
                    2f * Mathf.Sin(Time.time * 0.7f + i));
            rafts[i].transform.SetPositionAndRotation(p, turn);
        }
    }

    /// <summary>
    /// Without a zone system, the pier's height stands in for the water level.
    /// </summary>
    private float Water => ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : pier.y;

    // The parts of a dressed hull that have to be hidden while it is under way: whatever reads as water or a mask,
    // and, if asked, whatever reads as a rope that reaches below or outside the hull. Judged from the objects,
    // their materials and shaders.
    private static System.Collections.Generic.List<Renderer> Stray(Transform root, bool ropes, Bounds hull)
    {
        var found = new System.Collections.Generic.List<Renderer>();
        foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
        {
            if (r == null || r is ParticleSystemRenderer) continue;
            // The object name, material names and shader names are joined in lower case and
            // matched as substrings.
            string all = r.name.ToLowerInvariant();
            foreach (Material m in r.sharedMaterials)
                if (m != null) all += " " + m.name.ToLowerInvariant() + " " + (m.shader != null ? m.shader.name.ToLowerInvariant() : "");
            if (all.Contains("mask") || all.Contains("water")) { found.Add(r); continue; }
            if (ropes && (r is LineRenderer || all.Contains("rope")))
            {
                Bounds wb = r.bounds;
                bool below = false;
                for (int i = 0; i < 8 && !below; i++)
                {
                    // All eight corners of the world bounds are taken into the root's space. One
                    // corner out of range is enough.
                    Vector3 c = root.InverseTransformPoint(wb.center + Vector3.Scale(wb.extents,
                        new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f)));
                    // Out of range means below the hull's bottom plus 0.4 m, more than 0.8 m past
                    // its side in x, or more than 1 m past its end in z.
                    below = c.y < hull.min.y + 0.4f
                        || Mathf.Abs(c.x - hull.center.x) > hull.extents.x + 0.8f
                        || Mathf.Abs(c.z - hull.center.z) > hull.extents.z + 1f;
                }
                if (below) found.Add(r);
            }
        }
        return found;
    }

    // The deck height at a point of a placed thing: the top of whatever of its own colliders lies under it, in its
    // own space, or the given fallback where none is hit.
    private static float Deck(Transform thing, Vector3 local, float above, float otherwise)
    {
        Vector3 w = thing.TransformPoint(new Vector3(local.x, above, local.z));
        float top = float.MinValue;
        // All layers are hit and triggers are ignored. Only hits on the thing's own children
        // count, and the highest of them is kept.
        foreach (RaycastHit h in Physics.RaycastAll(w, -thing.up, above + 5f, ~0, QueryTriggerInteraction.Ignore))
            if (h.collider != null && h.collider.transform.IsChildOf(thing))
                top = Mathf.Max(top, thing.InverseTransformPoint(h.point).y);
        return top > float.MinValue ? top : otherwise;
    }

    // Four of the Brim Folk on deck: one aft and one forward facing the bow, one on each side facing outward,
    // with their colliders taken off.
    private void Crewed()
    {
        if (crewed) return;
        // This is set before the loop, so a person who fails to appear is not retried every frame.
        crewed = true;
        // For example, with a half-length of 8 the aft hand stands 4.96 m back and the forward one
        // 3.36 m ahead.
        float along = Mathf.Max(b.extents.x, b.extents.z);
        Vector3 fore = bow;
        Vector3 beam = Vector3.Cross(Vector3.up, bow);
        var spots = new[]
        {
            new System.Collections.Generic.KeyValuePair<Vector3, Vector3>(-fore * along * 0.62f, fore),
            new System.Collections.Generic.KeyValuePair<Vector3, Vector3>(fore * along * 0.42f, fore),
            new(fore * along * 0.12f + beam * 0.7f, beam),
            new(-fore * along * 0.20f - beam * 0.7f, -beam)
        };
        for (int i = 0; i < spots.Length; i++)
        {
            Vector3 local = spots[i].Key;
            // Each deck height is found from a metre above the hull's top, falling back to 0.6 m.
            local.y = Deck(transform, local, b.max.y + 1f, 0.6f);
            SpiritHuman h = SpiritHuman.MakeLocal(ValhallaPeople.BrimFolk(50 + i), 0, "",
                0, transform, transform.TransformPoint(local),
                transform.rotation * Quaternion.LookRotation(spots[i].Value), "", "");
            if (h == null) continue;
            foreach (Collider col in h.GetComponentsInChildren<Collider>()) Destroy(col);
            crew.Add(h);
        }
        Plugin.Debug("Brim ship: " + crew.Count + " of the Brim Folk aboard");
    }

    private void Crewless()
    {
        if (!crewed) return;
        crewed = false;
        foreach (var h in crew) if (h != null) Destroy(h.gameObject);
        crew.Clear();
        // Rafts are made only after Crewed in the same frame, so they are cleared here too and
        // remade on the next sailing.
        foreach (var raft in rafts) if (raft != null) Destroy(raft);
        rafts.Clear();
    }

    /// <summary>
    /// Rafts are parented outside the ship, so they would outlive it without this.
    /// </summary>
    private void OnDestroy() => Crewless();

    // Hides the hull's stray parts while it sails and shows them again at the pier; which parts is judged once.
    private void Unmoored(bool sailing)
    {
        if (sailing == strayHidden) return;
        // Stray needs b, and b is always measured by the time the ship has sailed.
        if (stray == null)
        {
            stray = Stray(transform, true, b);
            Plugin.Debug("Brim ship: " + stray.Count + " parts not shown under way ("
                + string.Join(", ", stray.ConvertAll(r => r.name).ToArray()) + ")");
        }
        foreach (Renderer r in stray) if (r != null) r.enabled = !sailing;
        strayHidden = sailing;
    }

    // The rafts' spots, spread evenly round the islet: on each bearing the first place out from the islet where the
    // water is deep enough four metres all round, a few metres further out, and never beyond fourteen metres inside
    // the ship's circle.
    private Vector3[] RaftSpots(out int fogged)
    {
        float water = Water;
        var spots = new Vector3[RaftCount];
        fogged = 0;
        for (int i = 0; i < RaftCount; i++)
        {
            // Rafts sit 60° past the pier's bearing and then every 120°.
            float ang = start + Mathf.PI / 3f + i * Mathf.PI * 2f / RaftCount;
            Vector3 d = new(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
            float r = round - 14f;
            // With round 50 and from 20, the search runs out from 10 m to 36 m in 2 m steps. Where
            // no spot is clear, the raft goes to 36 m.
            for (float R = Mathf.Max(10f, from * 0.5f); R <= round - 14f; R += 2f)
            {
                Vector3 p = centre + d * R;
                bool clear = true;
                foreach (Vector3 o in new[] { Vector3.zero, d * 4f, -d * 4f, Vector3.Cross(Vector3.up, d) * 4f, -Vector3.Cross(Vector3.up, d) * 4f })
                    if (clear) clear = Deep(p + o, water - 1.5f, ref fogged);
                if (clear) { r = Mathf.Min(R + 6f, round - 14f); break; }
            }
            spots[i] = centre + d * r;
        }
        return spots;
    }

    // One copy of a thing with nothing left that runs: no scripts, joints, bodies, trigger colliders or sounds.
    // Its solid colliders stay, on the default layer. Made under an inactive holder so no Awake runs before it is
    // stripped.
    private static GameObject Bare(GameObject prefab, Transform under)
    {
        var holder = new GameObject("IoV_Bare");
        // Children of an inactive holder are inactive in the hierarchy, so neither Awake nor
        // OnEnable runs on the copy.
        holder.SetActive(false); // so its Awake does not run
        var bare = Object.Instantiate(prefab, holder.transform);
        // Scripts that require others can only go after those: passes until a pass finds nothing, at most six.
        for (int pass = 0; pass < 6; pass++)
        {
            int removed = 0;
            var scripts = bare.GetComponentsInChildren<MonoBehaviour>(true);
            // Each pass walks backwards, so components listed after the ones they require go
            // first.
            for (int i = scripts.Length - 1; i >= 0; i--) { Object.DestroyImmediate(scripts[i]); removed++; }
            if (removed == 0) break;
        }
        foreach (Joint j in bare.GetComponentsInChildren<Joint>(true)) Object.DestroyImmediate(j);
        foreach (Rigidbody rb in bare.GetComponentsInChildren<Rigidbody>(true)) Object.DestroyImmediate(rb);
        foreach (Collider c in bare.GetComponentsInChildren<Collider>(true))
        {
            // Trigger colliders are removed; solid ones move to the default layer.
            if (!c.isTrigger) c.gameObject.layer = 0;
            else Object.DestroyImmediate(c);
        }
        foreach (AudioSource a in bare.GetComponentsInChildren<AudioSource>(true)) Object.DestroyImmediate(a);
        // Its own name, so nothing that looks a raft up by name takes it for a real one.
        bare.name = "IoV_BrimRaft";
        bare.transform.SetParent(under, true);
        Destroy(holder);
        // This is activated only once parented, so only the stripped parts wake.
        bare.SetActive(true);
        return bare;
    }

    // The broad middle of the hull, in its own space: a longship's thin ends taken off either end of it
    private Bounds Measure()
    {
        // This box is kept when the hull has no meshes.
        var o = new Bounds(Vector3.zero, new Vector3(4f, 2f, 16f));
        bool any = false;
        Matrix4x4 toLocal = transform.worldToLocalMatrix;
        // Inactive children are left out of the measure.
        foreach (MeshRenderer m in GetComponentsInChildren<MeshRenderer>())
        {
            var f = m.GetComponent<MeshFilter>();
            if (f == null || f.sharedMesh == null) continue;
            Bounds lb = f.sharedMesh.bounds;
            Matrix4x4 meshToLocal = toLocal * f.transform.localToWorldMatrix;
            for (int i = 0; i < 8; i++)
            {
                Vector3 w = meshToLocal.MultiplyPoint3x4(lb.center + Vector3.Scale(lb.extents,
                    new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f)));
                if (!any) { o = new Bounds(w, Vector3.zero); any = true; }
                else o.Encapsulate(w);
            }
        }
        // The beam is held to at most about a third of the half-length, and never under a metre.
        if (o.size.x > o.size.z) o.extents = new Vector3(o.extents.x, o.extents.y, Mathf.Min(o.extents.z, Mathf.Max(1f, o.extents.x * 0.35f)));
        else o.extents = new Vector3(Mathf.Min(o.extents.x, Mathf.Max(1f, o.extents.z * 0.35f)), o.extents.y, o.extents.z);
        Plugin.Debug("Brim ship: " + o.size.ToString("F1") + " in its own space");
        return o;
    }
}

// Rán's lines, shown as centre messages to the local player one after another, each for its own time. Other
// players get the message directly.
internal static class RanVoice
{
    private static bool speaking;
    private static readonly System.Collections.Generic.Queue<Line> waiting = new();
    private struct Line { internal string Text; internal float Seconds; }

    internal static void Say(Player player, string text, float seconds)
    {
        if (player == null) return;
        // Other players are not queued; they get the line at once.
        if (player != Player.m_localPlayer)
        {
            player.Message(MessageHud.MessageType.Center, text);
            return;
        }
        waiting.Enqueue(new Line { Text = text, Seconds = seconds });
        // StartCoroutine runs Speak up to its first wait before returning, so speaking is already
        // set and a second Say in the same frame only queues.
        if (!speaking && Plugin.Instance != null) Plugin.Instance.StartCoroutine(Speak());
    }

    // For what would only say again what was just said: not said at all while anything is being said.
    internal static void SayIfQuiet(Player player, string text, float seconds)
    {
        // This stays quiet both while a line is showing and while any are still queued.
        if (speaking || waiting.Count > 0) return;
        Say(player, text, seconds);
    }

    private static System.Collections.IEnumerator Speak()
    {
        speaking = true;
        while (waiting.Count > 0)
        {
            Line next = waiting.Dequeue();
            Player player = Player.m_localPlayer;
            if (player != null) Show(player, next.Text, next.Seconds);
            // A 0.3 s gap is left between lines.
            yield return new WaitForSeconds(next.Seconds + 0.3f);
        }
        speaking = false;
    }

    // Kept for its own time: a line longer than four and a half seconds has its queued crossfade taken off, and
    // is faded later instead.
    private static readonly System.Reflection.FieldInfo fades
        = HarmonyLib.AccessTools.Field(typeof(MessageHud), "_crossFadeTextBuffer");
    private static readonly System.Reflection.FieldInfo centreText
        = HarmonyLib.AccessTools.Field(typeof(MessageHud), "m_messageCenterText");

    private static void Show(Player player, string text, float seconds)
    {
        player.Message(MessageHud.MessageType.Center, text);
        // Lines of 4.5 s or less are left to the hud's own fade.
        if (seconds <= 4.5f || MessageHud.instance == null || fades == null) return;
        if (!(fades.GetValue(MessageHud.instance) is System.Collections.IList stack) || stack.Count == 0) return;
        // The last queued crossfade is the one Message has just added for this line.
        stack.RemoveAt(stack.Count - 1);
        // The label holds localized text, so the comparison in FadeLater needs the same.
        string shown = Localization.instance != null ? Localization.instance.Localize(text) : text;
        // The fade starts two seconds before the end and lasts two seconds. For example, an 8 s
        // line starts fading at 6 s and is gone at 8 s.
        Plugin.Instance.StartCoroutine(FadeLater(shown, seconds - 2f));
    }

    // Fades the centre text out, but only if it still shows the same line: a line said since is not cut off.
    private static System.Collections.IEnumerator FadeLater(string shown, float after)
    {
        yield return new WaitForSeconds(after);
        if (MessageHud.instance == null || centreText == null) yield break;
        if (!(centreText.GetValue(MessageHud.instance) is UnityEngine.Component label)) yield break;
        System.Reflection.PropertyInfo textOf = label.GetType().GetProperty("text");
        string now = textOf != null ? textOf.GetValue(label, null) as string : null;
        if (now != shown) yield break;
        System.Reflection.MethodInfo fade = label.GetType().GetMethod("CrossFadeAlpha",
            new[] { typeof(float), typeof(float), typeof(bool) });
        if (fade != null) fade.Invoke(label, new object[] { 0f, 2f, false });
    }
}
