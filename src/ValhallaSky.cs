/*
 * Runs a floating rock area attached to this object. On start it scatters the game's own meadow
 * and plains grass over the rock and adds people and duel components. Each frame it turns cloud
 * layers and tests whether the local player is inside a cylinder around the object. Entering
 * forces this area's weather, hour, ambient sounds and music and swaps the far tree branch for a
 * lifted copy; leaving puts back every saved environment, music and fade value. While inside it
 * also shows a one-time discovery message, lights the path fires in order and sets back players
 * who fall. A static list of enabled instances lets two Harmony patches block building and rename
 * the minimap biome.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace IslandsOfValheim;

internal class ValhallaSky : MonoBehaviour
{
    /// <summary>
    /// Child transforms named in ValhallaClouds.Layers; Update turns them at alternating speeds.
    /// </summary>
    private readonly List<Transform> clouds = new List<Transform>();
    /// <summary>
    /// Whether the local player was inside on the last frame; only a change runs the enter or leave
    /// steps.
    /// </summary>
    private bool inside;
    /// <summary>
    /// True while previousDebugTime, previousTime and previousTransition hold the environment's
    /// values from before arrival, so later calls cannot overwrite them with the forced values.
    /// </summary>
    private bool heldTime;
    private bool previousDebugTime;
    private float previousTime;
    private float previousTransition;
    /// <summary>
    /// When the clock was taken over; Clock keeps the game's own transition duration for the first
    /// 15 s after this.
    /// </summary>
    private float arrived;
    private string lastPart;
    private string lastWeather;
    /// <summary>
    /// Apply(true) runs again once this time passes, once a second.
    /// </summary>
    private float nextCheck;
    private GameObject tree;
    /// <summary>
    /// Only renderers this object switched off, so leaving re-enables these and not ones that were
    /// already off.
    /// </summary>
    private readonly List<Renderer> hiddenTree = new List<Renderer>();

    // -1 = not on the rock
    private GameObject canopy;
    /// <summary>
    /// Set on the first frame counted on the rock; the copy is built once this is more than 2 s
    /// old.
    /// </summary>
    private float onRockSince = -1f;

    private ValhallaPeople people;
    /// <summary>
    /// Static, so the lookup is done once per process: null means not looked up yet, empty means
    /// nothing matched.
    /// </summary>
    private static string meadowAmbients;
    /// <summary>
    /// Set to the inside state of whichever instance changed last; read by the minimap patch.
    /// </summary>
    internal static bool Here;
    /// <summary>
    /// Time of the last enter or leave; Found waits 3 s after it and WayLamps waits 2 s.
    /// </summary>
    private float arrivedAt;
    private List<WayLamp> wayLamps;
    private bool wayDone;
    private float nextKindle;

    /// <summary>
    /// Enabled instances, kept by OnEnable and OnDisable and scanned by Covers.
    /// </summary>
    private static readonly List<ValhallaSky> all = new List<ValhallaSky>();

    /// <summary>
    /// The inside test is a horizontal distance under Reach and a height above the centre minus
    /// Below; falling more than FallLimit under the centre triggers Catch.
    /// </summary>
    private const float Reach = 600f;
    private const float Below = 300f;
    private const float FallLimit = 75f;
    /// <summary>
    /// The copied branch's lowest vertex within CanopyNear metres of the rock is set
    /// CanopyClearance metres above the rock centre.
    /// </summary>
    private const float CanopyClearance = 200f;
    private const float CanopyNear = 1000f;

    /// <summary>
    /// Stored as seen-tutorial flags on the player, so the discovery message and the lit path
    /// persist per character.
    /// </summary>
    internal const string FoundKey = "iovvalhallafound";
    internal const string WayLitKey = "iovvalhallawaylit";

    /// <summary>
    /// Layers that aren't found by name are skipped, so clouds may hold fewer entries than
    /// ValhallaClouds.Layers.
    /// </summary>
    private void Start()
    {
        foreach (string layer in ValhallaClouds.Layers)
        {
            Transform child = transform.Find(layer);
            if (child != null)
            {
                clouds.Add(child);
            }
        }

        // Grass runs once here, so the grass is only as complete as the clutter settings that
        // exist when this starts.
        Grass();

        people = gameObject.AddComponent<ValhallaPeople>();
        gameObject.AddComponent<ValhallaDuel>();

        // Counts only, for the debug log; nothing about the lights is changed.
        if (Plugin.DebugLog.Value)
        {
            Light[] lights = GetComponentsInChildren<Light>(true);
            int dimmed = 0, shadowed = 0;
            foreach (Light light in lights)
            {
                if (light.GetComponent<LightLod>() != null)
                {
                    dimmed++;
                }
                if (light.shadows != LightShadows.None)
                {
                    shadowed++;
                }
            }
            Plugin.Debug("Valhalla: " + lights.Length + " lights, " + dimmed + " dimmed with distance by the game, " +
                         shadowed + " casting shadows");
        }
    }

    /// <summary>
    /// For each fitting clutter kind it walks a grid of cells over local x and z from -96 to 96 and
    /// drops seeded random blades where Grows allows, building one instanced renderer per cell that
    /// holds at least one blade. It returns without building anything if the clutter system isn't
    /// ready yet.
    /// </summary>
    private void Grass()
    {
        ClutterSystem clutter = ClutterSystem.instance;
        if (clutter == null || clutter.m_clutter == null)
        {
            return;
        }

        // Cell size follows the game's grass patch size but is at least 4; with 4 the grid is 48
        // by 48 = 2304 cells.
        float cell = Mathf.Max(4f, clutter.m_grassPatchSize);
        int kinds = 0, made = 0;
        foreach (ClutterSystem.Clutter c in clutter.m_clutter)
        {
            // Only enabled, instanced kinds with a prefab that grow on uncleared ground are used.
            if (c == null || !c.m_enabled || !c.m_instanced || c.m_prefab == null || !c.m_onUncleared)
            {
                continue;
            }
            bool meadow = (c.m_biome & Heightmap.Biome.Meadows) != Heightmap.Biome.None;
            bool plains = (c.m_biome & Heightmap.Biome.Plains) != Heightmap.Biome.None;
            if (!meadow && !plains)
            {
                continue;
            }

            // A kind without an InstanceRenderer is skipped before counting, so kinds counts only
            // kinds that can actually be drawn here.
            if (c.m_prefab.GetComponent<InstanceRenderer>() == null)
            {
                continue;
            }
            kinds++;

            // Tries per cell: the kind's amount times the game's amount scale, that scale never
            // taken below 0.25, and at least 1; amount 80 with scale 0.5 gives 40 tries.
            int n = Mathf.Max(1, Mathf.RoundToInt(c.m_amount * Mathf.Max(0.25f, clutter.m_amountScale)));
            UnityEngine.Random.State keep = UnityEngine.Random.state;

            UnityEngine.Random.InitState(c.m_name.GetStableHashCode());

            for (float x = -96f; x < 96f; x += cell)
            {
                for (float z = -96f; z < 96f; z += cell)
                {
                    // The renderer object sits at the cell centre, while each instance is placed
                    // at its own world point.
                    Vector3 centre = transform.TransformPoint(new Vector3(x + cell * 0.5f, 0f, z + cell * 0.5f));
                    InstanceRenderer r = null;
                    for (int i = 0; i < n; i++)
                    {
                        // All four draws whether or not this one grows, so the next blade's place doesn't
                        // move with a miss here
                        float lx = UnityEngine.Random.Range(x, x + cell);
                        float lz = UnityEngine.Random.Range(z, z + cell);
                        float yaw = UnityEngine.Random.Range(0f, 360f);
                        float scale = UnityEngine.Random.Range(c.m_scaleMin, c.m_scaleMax);
                        if (!Grows(c, lx, lz, meadow, plains))
                        {
                            continue;
                        }
                        // Only a cell that holds something is built
                        if (r == null)
                        {
                            GameObject go = Instantiate(c.m_prefab, centre, Quaternion.identity, transform);
                            r = go.GetComponent<InstanceRenderer>();

                            // The draw distance is capped at the game's clutter distance minus
                            // half a cell; distance 80 and cell 10 give 75.
                            if (r.m_lodMaxDistance > clutter.m_distance - cell * 0.5f)
                            {
                                r.m_lodMaxDistance = clutter.m_distance - cell * 0.5f;
                            }
                        }
                        // The blade's height comes from IsletBuilder.SkyGround at the local point
                        // before the point is turned into world space.
                        r.AddInstance(
                            transform.TransformPoint(new Vector3(lx, IsletBuilder.SkyGround(lx, lz), lz)),
                            Quaternion.Euler(0f, yaw, 0f), scale);
                        made++;
                    }
                }
            }
            UnityEngine.Random.state = keep;
        }

        Plugin.Debug("Valhalla: " + made + " blades and flowers of " + kinds + " of the game's grass kinds on the rock");
    }

    /// <summary>
    /// Decides whether a kind may grow at a local rock point, testing in order: edge, paint and
    /// pads, golden or not, then fractal noise. Points within 1.5 m of the rock edge fail; at (30,
    /// 40) the distance is 50, so an edge of 51 there rejects it because 50 &gt; 49.5.
    /// </summary>
    private static bool Grows(ClutterSystem.Clutter c, float x, float z, bool meadow, bool plains)
    {
        float fromCentre = Mathf.Sqrt(x * x + z * z);
        if (fromCentre > IsletBuilder.RockEdgeAt(x, z) - 1.5f)
        {
            return false;
        }
        Vector2 soil = IsletBuilder.PaintAt(x, z);
        // Ground whose paint x is over 0.3 or paint y over 0.2, or where ValhallaPads is over 0.6,
        // stays bare.
        if (soil.x > 0.3f || soil.y > 0.2f || IsletBuilder.ValhallaPads(x, z) > 0.6f)
        {
            return false;
        }
        bool golden = IsletBuilder.GoldenAt(x, z) > 0.5f;
        // Golden ground takes only plains kinds and other ground only meadow kinds; a kind marked
        // for both biomes can grow on either.
        if (golden ? !plains : !meadow)
        {
            return false;
        }
        // Kinds with a fractal scale of 0 skip the noise test and grow wherever the earlier tests
        // pass.
        if (c.m_fractalScale > 0f)
        {
            float treshold = Utils.Fbm(new Vector3(x, 0f, z) * 0.01f * c.m_fractalScale +
                                       new Vector3(c.m_fractalOffset, 0f, 0f), 3, 1.6f, 0.7f);
            if (treshold < c.m_fractalTresholdMin || treshold > c.m_fractalTresholdMax)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Returns the parent of the first MeshFilter whose parent is named YggdrasilBranch, or null
    /// when none is found.
    /// </summary>
    private static GameObject FindTree()
    {
        foreach (MeshFilter filter in FindObjectsOfType<MeshFilter>())
        {
            if (filter != null && filter.transform.parent != null && filter.transform.parent.name == "YggdrasilBranch")
            {
                return filter.transform.parent.gameObject;
            }
        }
        return null;
    }

    /// <summary>
    /// On: finds the branch if it isn't known yet, switches off its enabled renderers while
    /// recording them, and shows the copy if one exists. Off: turns the recorded renderers back on
    /// and hides the copy. If the branch can't be found, nothing is hidden.
    /// </summary>
    private void Canopy(bool on)
    {
        if (on)
        {
            if (tree == null)
            {
                tree = FindTree();
            }
            if (tree == null)
            {
                return;
            }
            foreach (Renderer r in tree.GetComponentsInChildren<Renderer>(true))
            {
                if (r.enabled)
                {
                    r.enabled = false;
                    hiddenTree.Add(r);
                }
            }
            if (canopy != null)
            {
                canopy.SetActive(true);
            }
        }
        else
        {
            foreach (Renderer r in hiddenTree)
            {
                if (r != null)
                {
                    r.enabled = true;
                }
            }
            hiddenTree.Clear();
            if (canopy != null)
            {
                canopy.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Builds the copy at most once, and only after the branch has been found. The player must
    /// stand, not teleporting, within 120 m horizontally and no lower than 20 m under the centre
    /// for more than 2 s without a break; stepping off resets the timer.
    /// </summary>
    private void WatchForCanopy(Player player)
    {
        if (canopy != null || tree == null)
        {
            return;
        }
        Vector3 p = player.transform.position;
        bool onRock = !player.IsTeleporting() && Utils.DistanceXZ(p, transform.position) < 120f &&
                      p.y > transform.position.y - 20f;
        if (!onRock)
        {
            onRockSince = -1f;
            return;
        }
        if (onRockSince < 0f)
        {
            onRockSince = Time.time;
        }
        if (Time.time - onRockSince > 2f)
        {
            MakeCanopy();
        }
    }

    /// <summary>
    /// Copies the branch into a still copy over the rock. The copy keeps the branch's horizontal
    /// offset from the camera but measures it from the rock centre, so it keeps its place in the
    /// view. It keeps the branch's height and is then moved vertically by the clearance rule.
    /// </summary>
    private void MakeCanopy()
    {
        Camera camera = Utils.GetMainCamera();
        Vector3 eye = camera != null ? camera.transform.position : transform.position;
        Vector3 offset = tree.transform.position - eye;
        // The branch's renderers are off at this point because Canopy(true) hid them, so the
        // copy's renderers are all re-enabled below, with shadows off.
        canopy = Instantiate(tree);
        canopy.name = "IoV_WorldTreeCanopy";
        // FollowPlayer components are removed so the copy stays where it is put.
        foreach (FollowPlayer follow in canopy.GetComponentsInChildren<FollowPlayer>(true))
        {
            Destroy(follow);
        }
        foreach (Renderer r in canopy.GetComponentsInChildren<Renderer>(true))
        {
            r.enabled = true;
            r.shadowCastingMode = ShadowCastingMode.Off;
        }
        canopy.transform.localScale = tree.transform.lossyScale;
        canopy.transform.rotation = tree.transform.rotation;
        canopy.transform.position = new Vector3(transform.position.x + offset.x, tree.transform.position.y,
            transform.position.z + offset.z);

        float lowest = Lowest(canopy, transform.position, CanopyNear);
        if (!float.IsNaN(lowest))
        {
            // Moves the copy by centre + 200 − lowest: rock centre at 500 and lowest vertex at 650
            // give +50; a lowest vertex above 700 moves it down. With no readable vertex near, it
            // is left at the branch's height.
            canopy.transform.position += Vector3.up * (transform.position.y + CanopyClearance - lowest);
        }
        // Parented while keeping its world placement, so it moves with the rock from here on.
        canopy.transform.SetParent(transform, true);

        float overhead = Lowest(canopy, transform.position, 150f);
        Plugin.Debug("Valhalla: the World-tree's branch held over the rock" +
                     (float.IsNaN(lowest)
                         ? " (none of it near)"
                         : ", lifted " + (transform.position.y + CanopyClearance - lowest).ToString("F0") + " m") +
                     (float.IsNaN(overhead)
                         ? "; none of it right overhead"
                         : "; right overhead it's " + (overhead - transform.position.y).ToString("F0") + " m up"));
    }

    /// <summary>
    /// Lowest world height of any vertex within reach horizontally of at, over every readable mesh
    /// under thing; returns NaN when none qualifies. Meshes that aren't CPU-readable are skipped
    /// because their vertices can't be read.
    /// </summary>
    private static float Lowest(GameObject thing, Vector3 at, float reach)
    {
        float lowest = float.NaN;
        foreach (MeshFilter filter in thing.GetComponentsInChildren<MeshFilter>(true))
        {
            if (filter.sharedMesh == null || !filter.sharedMesh.isReadable)
            {
                continue;
            }
            Matrix4x4 toWorld = filter.transform.localToWorldMatrix;
            foreach (Vector3 vertex in filter.sharedMesh.vertices)
            {
                Vector3 w = toWorld.MultiplyPoint3x4(vertex);
                if (Utils.DistanceXZ(w, at) > reach)
                {
                    continue;
                }
                if (float.IsNaN(lowest) || w.y < lowest)
                {
                    lowest = w.y;
                }
            }
        }
        return lowest;
    }

    /// <summary>
    /// Builds report lines about the branch's position and its lowest point near a given spot,
    /// using the same Lowest search as the canopy copy.
    /// </summary>
    internal static List<string> MeasureTree(Vector3 at, float reach)
    {
        List<string> lines = new List<string>();
        GameObject branch = FindTree();
        if (branch == null)
        {
            lines.Add("the World-tree isn't in sight (hidden while at Valhalla)");
            return lines;
        }
        float lowest = Lowest(branch, at, reach);
        lines.Add("the World-tree's branch at " + branch.transform.position.ToString("F0") + ", its lowest within " +
                  reach + " m of " + at.ToString("F0") + ": " +
                  (float.IsNaN(lowest) ? "none" : lowest.ToString("F0") + " m (world height; the sea is at 30)"));
        return lines;
    }

    private void Update()
    {
        for (int i = 0; i < clouds.Count; i++)
        {
            // Even layers turn at +0.08 and odd layers at −0.12 degrees a second, each scaled by 1
            // + 0.4 × index; index 2 turns at 0.08 × 1.8 = 0.144. This runs even when there is no
            // local player.
            clouds[i].Rotate(0f, (i % 2 == 0 ? 0.08f : -0.12f) * (1f + i * 0.4f) * Time.deltaTime, 0f, Space.Self);
        }

        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return;
        }
        Vector3 p = player.transform.position;
        Vector3 home = transform.position;
        // Same cylinder test as Covers: within 600 m horizontally and no more than 300 m under the
        // centre.
        bool now = Utils.DistanceXZ(p, home) < Reach && p.y > home.y - Below;
        // Enter or leave steps run only on a change, and they set Here and arrivedAt before Apply
        // and Canopy use them.
        if (now != inside)
        {
            inside = now;
            Here = now;
            arrivedAt = Time.time;
            Apply(now);
            Canopy(now);
            if (people != null)
            {
                people.Show(now);
            }
            Plugin.Debug(now ? "Valhalla: here (its weather, dusk and branch)" : "Valhalla: left");
        }
        if (!inside)
        {
            return;
        }

        // These run every frame while inside; each one throttles or waits on its own timer.
        Clock();
        Music(transform.InverseTransformPoint(p));
        Found(player);
        WayLamps(player, transform.InverseTransformPoint(p));
        WatchForCanopy(player);

        // A fall more than 75 m under the centre is caught unless a teleport is already under way.
        if (p.y < home.y - FallLimit && !player.IsTeleporting())
        {
            Catch(player);
        }

        if (Time.time >= nextCheck)
        {
            nextCheck = Time.time + 1f;
            // Rerunning Apply retries Ambients until the audio and environment managers exist and
            // calls Clock again.
            Apply(true);
        }
    }

    /// <summary>
    /// On: saves the environment's debug clock and transition values the first time only, then
    /// forces this area's clock. Off: stops any duel, lights the remaining path fires, restores the
    /// music, clears the forced environment and restores the saved values if any were held.
    /// </summary>
    private void Apply(bool on)
    {
        EnvMan env = EnvMan.instance;
        if (env == null)
        {
            return;
        }
        if (on)
        {
            Ambients();
            if (!heldTime)
            {
                heldTime = true;
                previousDebugTime = env.m_debugTimeOfDay;
                previousTime = env.m_debugTime;
                previousTransition = env.m_transitionDuration;
                arrived = Time.time;
            }
            Clock();
            return;
        }

        if (ValhallaDuel.Current != null)
        {
            ValhallaDuel.Current.Stop();
        }
        LightAllWayLamps();
        MusicOff();
        env.SetForceEnvironment("");
        if (heldTime)
        {
            env.m_debugTimeOfDay = previousDebugTime;
            env.m_debugTime = previousTime;
            env.m_transitionDuration = previousTransition;
            heldTime = false;
        }
    }

    /// <summary>
    /// Does nothing unless Apply has saved the old values, so nothing is forced without a way to
    /// restore it. It takes the time, weather and part of day from ValhallaWeather and forces them
    /// through the environment manager's debug clock.
    /// </summary>
    private void Clock()
    {
        EnvMan env = EnvMan.instance;
        if (env == null || !heldTime)
        {
            return;
        }
        ValhallaWeather.Now(out float time, out string weather, out string part);
        // For the first 15 s the game's own transition duration stands; after that weather changes
        // blend over 60 s.
        if (Time.time > arrived + 15f)
        {
            env.m_transitionDuration = 60f;
        }
        env.SetForceEnvironment(weather);
        env.m_debugTimeOfDay = true;
        env.m_debugTime = time;
        // Logs only when the part of day or the weather changes, not every frame.
        if (part != lastPart || weather != lastWeather)
        {
            Plugin.Debug("Valhalla: " + part + " (" + time.ToString("F3") + "), " + weather);
            lastPart = part;
            lastWeather = weather;
        }
    }

    private void OnEnable()
    {
        if (!all.Contains(this))
        {
            all.Add(this);
        }
    }

    private void OnDisable()
    {
        all.Remove(this);
    }

    /// <summary>
    /// Whether any enabled instance's cylinder holds the point; used by the no-building patch.
    /// </summary>
    internal static bool Covers(Vector3 p)
    {
        foreach (ValhallaSky sky in all)
        {
            if (sky != null && Utils.DistanceXZ(p, sky.transform.position) < Reach &&
                p.y > sky.transform.position.y - Below)
            {
                return true;
            }
        }
        return false;
    }

    private void Found(Player player)
    {
        // Waits 3 s after arriving and until any teleport ends. The flag is set before the message
        // is shown, so it appears once per character.
        if (Time.time < arrivedAt + 3f || player.IsTeleporting() || player.HaveSeenTutorial(FoundKey))
        {
            return;
        }
        if (MessageHud.instance == null)
        {
            return;
        }
        player.SetSeenTutorial(FoundKey);
        MessageHud.instance.ShowBiomeFoundMsg("$iov_valhalla", true);
    }

    private const float WayAhead = 7f;
    private const float WayStep = 0.3f;
    private const float Fade = 6f;

    /// <summary>
    /// On first call each visit, collects path fires and darkens them unless this character already
    /// lit the way. Then, no sooner than every 0.3 s, it lights the first unlit fire once the
    /// player's local z is within 7 m before it, so fires light strictly in order, one per step.
    /// </summary>
    private void WayLamps(Player player, Vector3 local)
    {
        if (wayDone)
        {
            return;
        }
        if (wayLamps == null)
        {
            if (player.HaveSeenTutorial(WayLitKey))
            {
                wayDone = true;
                return;
            }
            wayLamps = new List<WayLamp>();
            foreach (Transform child in transform)
            {
                // Only children named as ground torches or floor braziers count.
                if (!child.name.StartsWith("piece_groundtorch") && !child.name.StartsWith("piece_brazierfloor01"))
                {
                    continue;
                }
                Vector3 at = child.localPosition;
                // The path is the band 2 to 4.5 m either side of the centre line, from the arrival
                // z up to z 0.
                if (Mathf.Abs(at.x) < 2f || Mathf.Abs(at.x) > 4.5f || at.z < IsletBuilder.ValhallaArrival.z || at.z > 0f)
                {
                    continue;
                }
                WayLamp lamp = new WayLamp { at = at };
                foreach (Component part in child.GetComponentsInChildren<Component>(true))
                {
                    if (part is Light || part is ParticleSystem || part is AudioSource)
                    {
                        // The child itself is left out, so darkening a fire hides only its lights,
                        // particles and sounds and not the piece.
                        if (part.transform != child && !lamp.flames.Contains(part.gameObject))
                        {
                            lamp.flames.Add(part.gameObject);
                        }
                    }
                }
                foreach (GameObject flame in lamp.flames)
                {
                    flame.SetActive(false);
                }
                wayLamps.Add(lamp);
            }
            // Sorted by z ascending, so the fire nearest the arrival end comes first.
            wayLamps.Sort((a, b) => a.at.z.CompareTo(b.at.z));
            Plugin.Debug("Valhalla: " + wayLamps.Count + " fires along the way, dark until walked by");
            if (wayLamps.Count == 0)
            {
                wayDone = true;
                return;
            }
        }

        if (Time.time < arrivedAt + 2f || player.IsTeleporting() || Time.time < nextKindle)
        {
            return;
        }

        bool allLit = true;
        foreach (WayLamp lamp in wayLamps)
        {
            if (lamp.lit)
            {
                continue;
            }
            allLit = false;
            // A fire at z −20 lights once the player's z reaches −27; until then the loop stops,
            // so later fires wait too.
            if (local.z < lamp.at.z - WayAhead)
            {
                break;
            }
            Kindle(lamp, true);
            nextKindle = Time.time + WayStep;
            break;
        }
        // Only reached as true when every fire is lit, since the loop stops at the first unlit
        // one; the flag then keeps them lit on later visits.
        if (allLit)
        {
            player.SetSeenTutorial(WayLitKey);
            wayDone = true;
            Plugin.Debug("Valhalla: the way's fires all lit");
        }
    }

    /// <summary>
    /// Marks the fire lit and turns its flame objects on, skipping any that were destroyed. With
    /// sound, it places the fuel sound 1.2 m above the fire, if that prefab exists.
    /// </summary>
    private void Kindle(WayLamp lamp, bool sound)
    {
        lamp.lit = true;
        foreach (GameObject flame in lamp.flames)
        {
            if (flame != null)
            {
                flame.SetActive(true);
            }
        }
        if (!sound)
        {
            return;
        }
        GameObject sfx = PrefabManager.Instance.GetPrefab("sfx_FireAddFuel");
        if (sfx != null)
        {
            Instantiate(sfx, transform.TransformPoint(lamp.at + Vector3.up * 1.2f), Quaternion.identity);
        }
    }

    /// <summary>
    /// Called on leaving: silently lights every fire still dark, then clears the list so the next
    /// visit rebuilds it and darkens them again unless the flag was stored.
    /// </summary>
    private void LightAllWayLamps()
    {
        if (wayLamps != null)
        {
            foreach (WayLamp lamp in wayLamps)
            {
                if (!lamp.lit)
                {
                    Kindle(lamp, false);
                }
            }
        }
        wayLamps = null;
        wayDone = false;
    }

    private float nextMusic;
    private string[] playlist;
    private string playing;
    private float playingUntil;
    private string lastTimeOfDay;
    private static readonly string[] DayMusic = { "meadows", "home", "blackforest" };
    private static readonly string[] DuskMusic = { "plains", "home" };
    private static readonly string[] NightMusic = { "deepnorth", "mistlands" };

    /// <summary>
    /// Place lists for the hall box, the feast circle and the lookout seat; they win over the
    /// time-of-day lists.
    /// </summary>
    private static readonly string[] HallMusic =
        { "credits", "location_deepnorth_timberhallvillage", "location_haldor" };

    private static readonly string[] FeastMusic =
        { "location_deepnorth_memorialsite", "location_ashlands_ruins" };
    /// <summary>
    /// Local x and z of the feast circle's centre.
    /// </summary>
    private static readonly Vector2 FeastAt = new Vector2(-42f, 8f);
    private static readonly string[] SeatMusic = { "plainstower", "location_dvergrtower", "deepnorth_morkhalla" };

    /// <summary>
    /// Picks music once a second: a place list if the player is in one, else a list by hour, with
    /// duel music over everything. A change of hour into dawn or dusk plays one "morning" or
    /// "evening" piece first. The chosen piece is then pushed into this area's environments.
    /// </summary>
    private void Music(Vector3 local)
    {
        if (Time.time < nextMusic)
        {
            return;
        }
        nextMusic = Time.time + 1f;
        MusicMan music = MusicMan.instance;
        if (music == null || EnvMan.instance == null)
        {
            return;
        }
        SlowFades(music, true);

        // Once a place list is playing its zone grows by 3 m, so standing on the border doesn't
        // flip the music; the hall box widens from |x| < 8.5 to |x| < 11.5.
        float margin = playlist == HallMusic || playlist == FeastMusic || playlist == SeatMusic ? 3f : 0f;
        string[] list = null;
        if (Mathf.Abs(local.x) < 8.5f + margin && local.z > 3.5f - margin && local.z < 40.5f + margin && local.y < 12f)
        {
            list = HallMusic;
        }
        else if (new Vector2(local.x - FeastAt.x, local.z - FeastAt.y).magnitude < 18f + margin)
        {
            list = FeastMusic;
        }
        else if (new Vector2(local.x, local.z - IsletBuilder.LookoutZ).magnitude < 15f + margin)
        {
            list = SeatMusic;
        }

        float time = EnvMan.instance.m_debugTime;
        // Hour bands: 0.25 to 0.3 dawn, 0.3 to 0.7 day, 0.7 to 0.9 dusk, anything else night. Dawn
        // falls back to DayMusic.
        string timeOfDay = time >= 0.3f && time < 0.7f ? "day"
            : time >= 0.7f && time < 0.9f ? "dusk"
            : time >= 0.25f && time < 0.3f ? "dawn"
            : "night";
        string turnPiece = null;
        // No turn piece on the first tick of a visit, because lastTimeOfDay is null then.
        if (lastTimeOfDay != null && timeOfDay != lastTimeOfDay)
        {
            if (timeOfDay == "dawn")
            {
                turnPiece = "morning";
            }
            if (timeOfDay == "dusk")
            {
                turnPiece = "evening";
            }
        }
        lastTimeOfDay = timeOfDay;

        if (list == null)
        {
            list = timeOfDay == "night" ? NightMusic : timeOfDay == "dusk" ? DuskMusic : DayMusic;
        }
        if (ValhallaDuel.Music != null)
        {
            list = ValhallaDuel.Music;
            turnPiece = null;
        }

        if (turnPiece != null && list != HallMusic && list != FeastMusic && list != SeatMusic)
        {
            Play(turnPiece, null);
        }
        else if (list != playlist && (playlist != null || playing == null || Time.time >= playingUntil))
        {
            Play(Next(list), list);
        }
        else if (Time.time >= playingUntil)
        {
            Play(Next(list), list);
        }
        WeatherMusic(playing);
    }

    /// <summary>
    /// Writes the piece into all four music slots of every environment ValhallaWeather claims, or
    /// empty when name is null. Environments whose day slot already matches are left as they are.
    /// </summary>
    private static void WeatherMusic(string name)
    {
        if (EnvMan.instance == null)
        {
            return;
        }
        foreach (EnvSetup env in EnvMan.instance.m_environments)
        {
            if (env != null && ValhallaWeather.Mine(env.m_name) && env.m_musicDay != name)
            {
                string piece = name ?? "";
                env.m_musicMorning = piece;
                env.m_musicDay = piece;
                env.m_musicEvening = piece;
                env.m_musicNight = piece;
            }
        }
    }

    /// <summary>
    /// Keyed by array reference, so each list keeps its own position.
    /// </summary>
    private readonly Dictionary<string[], int> turn = new Dictionary<string[], int>();

    /// <summary>
    /// Round robin: DayMusic gives index 0, 1, 2, then 0 again on the fourth call.
    /// </summary>
    private string Next(string[] list)
    {
        turn.TryGetValue(list, out int n);
        turn[list] = n + 1;
        return list[n % list.Length];
    }

    /// <summary>
    /// Nothing changes if the same piece from the same list is already set. The piece's time is its
    /// shortest clip minus the 6 s fade, at least 20 s, or 120 s when the piece or its clips aren't
    /// found; a 95 s clip gives 89 s and a 22 s clip gives 20 s.
    /// </summary>
    private void Play(string name, string[] list)
    {
        if (name == playing && list == playlist)
        {
            return;
        }
        playing = name;
        playlist = list;
        float length = 120f;
        MusicMan.NamedMusic piece = Piece(name);
        if (piece != null && piece.m_clips != null)
        {
            float shortest = float.MaxValue;
            foreach (AudioClip clip in piece.m_clips)
            {
                if (clip != null)
                {
                    shortest = Mathf.Min(shortest, clip.length);
                }
            }
            if (shortest < float.MaxValue)
            {
                length = shortest;
            }
        }
        playingUntil = Time.time + Mathf.Max(20f, length - Fade);
        Plugin.Debug("Valhalla: music " + name + " (" + length.ToString("F0") + " s)");
    }

    /// <summary>
    /// Returns the game's music entry with this exact name, or null.
    /// </summary>
    private static MusicMan.NamedMusic Piece(string name)
    {
        if (MusicMan.instance == null)
        {
            return null;
        }
        foreach (MusicMan.NamedMusic piece in MusicMan.instance.m_music)
        {
            if (piece != null && piece.m_name == name)
            {
                return piece;
            }
        }
        return null;
    }

    /// <summary>
    /// A negative value means nothing is saved; the two dictionaries hold each touched piece's own
    /// fade-in and loop values.
    /// </summary>
    private float savedFade = -1f;
    private readonly Dictionary<MusicMan.NamedMusic, float> savedFadeIn = new Dictionary<MusicMan.NamedMusic, float>();
    private readonly Dictionary<MusicMan.NamedMusic, bool> savedLoop = new Dictionary<MusicMan.NamedMusic, bool>();

    /// <summary>
    /// Music calls this every second, but values are saved only on the first call with nothing
    /// saved. It reads the music manager's private fade time through Traverse and raises it to at
    /// least 6 s. Every piece this component can choose gets at least a 6 s fade-in and looping.
    /// Off restores all of it and clears the record.
    /// </summary>
    private void SlowFades(MusicMan music, bool on)
    {
        Traverse fade = Traverse.Create(music).Field("m_musicFadeTime");
        if (on && savedFade < 0f)
        {
            savedFade = fade.GetValue<float>();
            fade.SetValue(Mathf.Max(savedFade, Fade));
            string[][] lists =
            {
                DayMusic, DuskMusic, NightMusic, HallMusic, FeastMusic, SeatMusic, new[] { "morning", "evening" },
                ValhallaDuel.BoutMusic, ValhallaDuel.ChampionMusic, ValhallaDuel.HafdisMusic
            };
            foreach (string[] list in lists)
            {
                foreach (string name in list)
                {
                    MusicMan.NamedMusic piece = Piece(name);
                    if (piece != null && !savedFadeIn.ContainsKey(piece))
                    {
                        savedFadeIn[piece] = piece.m_fadeInTime;
                        savedLoop[piece] = piece.m_loop;
                        piece.m_fadeInTime = Mathf.Max(piece.m_fadeInTime, Fade);
                        piece.m_loop = true;
                    }
                }
            }
            return;
        }
        if (!on && savedFade >= 0f)
        {
            fade.SetValue(savedFade);
            foreach (KeyValuePair<MusicMan.NamedMusic, float> kept in savedFadeIn)
            {
                if (kept.Key != null)
                {
                    kept.Key.m_fadeInTime = kept.Value;
                }
            }
            foreach (KeyValuePair<MusicMan.NamedMusic, bool> kept in savedLoop)
            {
                if (kept.Key != null)
                {
                    kept.Key.m_loop = kept.Value;
                }
            }
            savedFadeIn.Clear();
            savedLoop.Clear();
            savedFade = -1f;
        }
    }

    /// <summary>
    /// Restores fades, empties the environments' music slots and clears the play state, so the next
    /// visit starts fresh.
    /// </summary>
    private void MusicOff()
    {
        MusicMan music = MusicMan.instance;
        if (music != null)
        {
            SlowFades(music, false);
        }
        WeatherMusic(null);
        playing = null;
        playlist = null;
        lastTimeOfDay = null;
    }

    /// <summary>
    /// Finds the first ambient set flagged for Meadows or with "meadow" in its name, ignoring case,
    /// and gives it to every environment ValhallaWeather claims. An empty result still marks the
    /// lookup done.
    /// </summary>
    private static void Ambients()
    {
        if (meadowAmbients != null || AudioMan.instance == null || EnvMan.instance == null)
        {
            return;
        }
        meadowAmbients = "";
        List<string> names = new List<string>();
        foreach (AudioMan.BiomeAmbients ambients in AudioMan.instance.m_randomAmbients)
        {
            if (ambients == null)
            {
                continue;
            }
            names.Add(ambients.m_name + " (" + ambients.m_biome + ")");
            bool meadow = (ambients.m_biome & Heightmap.Biome.Meadows) != Heightmap.Biome.None ||
                          ambients.m_name.IndexOf("meadow", StringComparison.OrdinalIgnoreCase) >= 0;
            if (meadow && meadowAmbients == "")
            {
                meadowAmbients = ambients.m_name;
            }
        }
        foreach (EnvSetup env in EnvMan.instance.m_environments)
        {
            if (env != null && ValhallaWeather.Mine(env.m_name))
            {
                env.m_ambientList = meadowAmbients;
            }
        }
        Plugin.Debug("Valhalla: random sounds from " + (meadowAmbients == "" ? "nothing" : meadowAmbients) +
                     "; the game has " + string.Join(", ", names.ToArray()));
    }

    /// <summary>
    /// Moves the player to 3 m above the arrival point and sets the private m_maxAirAltitude to
    /// that height, so the altitude of the fall isn't kept.
    /// </summary>
    private void Catch(Player player)
    {
        Vector3 to = transform.TransformPoint(IsletBuilder.ValhallaArrival + new Vector3(0f, 3f, 0f));
        player.TeleportTo(to, player.transform.rotation, false);
        Traverse.Create(player).Field("m_maxAirAltitude").SetValue(to.y);
        Plugin.Debug("Valhalla: caught a fall, set back on the rock");
    }

    /// <summary>
    /// Only an instance with the player inside restores anything. Any exception is logged instead
    /// of leaving OnDestroy.
    /// </summary>
    private void OnDestroy()
    {
        if (!inside)
        {
            return;
        }
        Here = false;
        try
        {
            Apply(false);
            Canopy(false);
        }
        catch (Exception e)
        {
            Plugin.Debug("Valhalla: weather not put back on the way out (" + e.GetType().Name + ")");
        }
    }

    [HarmonyPatch(typeof(Location), "IsInsideNoBuildLocation")]
    private static class NoBuilding
    {
        /// <summary>
        /// Makes any point inside a rock's cylinder a no-build spot; a result that is already true
        /// is never changed.
        /// </summary>
        private static void Postfix(Vector3 point, ref bool __result)
        {
            if (!__result && Covers(point))
            {
                __result = true;
            }
        }
    }

    [HarmonyPatch(typeof(Minimap), "UpdateBiome")]
    private static class MinimapName
    {
        private static bool named;
        private static readonly FieldInfo shown = AccessTools.Field(typeof(Minimap), "m_biome");

        /// <summary>
        /// While Here is set, overwrites both biome labels with the localized name, or "Valhalla"
        /// without localization. On the first call after leaving, it resets the minimap's private
        /// m_biome field to its default value, which is null for a reference type.
        /// </summary>
        private static void Postfix(Minimap __instance)
        {
            if (Here)
            {
                string name = Localization.instance != null ? Localization.instance.Localize("$iov_valhalla") : "Valhalla";
                if (__instance.m_biomeNameSmall != null && __instance.m_biomeNameSmall.text != name)
                {
                    __instance.m_biomeNameSmall.text = name;
                }
                if (__instance.m_biomeNameLarge != null && __instance.m_biomeNameLarge.text != name)
                {
                    __instance.m_biomeNameLarge.text = name;
                }
                named = true;
                return;
            }
            if (named)
            {
                named = false;
                if (shown != null)
                {
                    shown.SetValue(__instance, shown.FieldType.IsValueType ? Activator.CreateInstance(shown.FieldType) : null);
                }
            }
        }
    }

    /// <summary>
    /// One path fire: its local position, whether it is lit, and the flame objects turned on to
    /// light it.
    /// </summary>
    private class WayLamp
    {
        internal Vector3 at;
        internal bool lit;
        internal List<GameObject> flames = new List<GameObject>();
    }
}
