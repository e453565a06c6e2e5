/*
 * Watches one sea graveyard in Valheim and, once a second, turns what it finds into sky, music,
 * voice lines and spawns. Tick does the work: it reads Done, finds the living Hafgufa and the
 * knots within Search of the water-level middle, and uses the fight stage it reads to pick weather
 * and music. Only the stand's ZDO owner raises a beast through Rise and Rising, calls back an
 * earlier one, or sends drowned souls. Weather moves the forced environment one level every
 * StepEvery seconds and later puts back EnvMan's transition duration. A static list of loaded
 * stands backs Current, Near and ClearAll, and ClearAll resets every stand.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace IslandsOfValheim
{
    /// <summary>
    ///     THE GRAVEYARD'S WARD (TIER 3).
    ///     Raises the Hafgufa over the graveyard once the captains are free and a player comes close, keeps it
    ///     leashed to the graveyard, calls up drowned souls while it is in its second stage, and drives the
    ///     graveyard's weather, music and soul lights until the net is torn.
    /// </summary>
    internal class GraveyardStand : MonoBehaviour
    {
        /// <summary>
        /// Horizontal radius in metres for finding the beast, the knots and the drowned around
        /// Middle.
        /// </summary>
        private const float Search = 220f;
        /// <summary>
        /// Radius of the ring of three buoys placed by Rising when no knot is near.
        /// </summary>
        private const float KnotRadius = 26f;
        /// <summary>
        /// ZDO flag for this graveyard; Done reads it and copies the world key into it.
        /// </summary>
        private const string DoneHere = "IoV_T3Done";
        /// <summary>
        /// ZDO slot for the id of the Hafgufa that Rising spawned, so CallBack can look it up by id
        /// instead of scanning characters.
        /// </summary>
        private const string BeastHere = "IoV_T3Beast";
        /// <summary>
        /// Horizontal distance from Middle past which KeepNear puts the beast back, 40 m out.
        /// </summary>
        private const float Leash = 110f;
        /// <summary>
        /// Seconds between weather steps, and the wait before BlendBack restores the transition
        /// duration.
        /// </summary>
        private const float StepEvery = 10f;
        /// <summary>
        /// Smallest EnvMan transition duration used while this stand forces a sky, so changes fade
        /// in.
        /// </summary>
        private const float Blend = 9f;

        /// <summary>
        /// Read only in Awake: the first stand to wake as ZDO owner clears its flags and lowers
        /// this. A stand that wakes as a non-owner leaves it raised for a later owner.
        /// </summary>
        internal static bool resetPending;

        private ZNetView nview;
        private GameObject souls;
        /// <summary>
        /// True while Rising or Freed runs; it blocks a second Rise and stops Tick from hiding the
        /// souls in the middle of Freed.
        /// </summary>
        private bool rising;
        /// <summary>
        /// Last seen value of Done; only the change from false to true starts Freed.
        /// </summary>
        private bool wasDone;
        /// <summary>
        /// Set once the beast has been seen with knots around it, so the knots-broken line plays
        /// once when their count drops to zero.
        /// </summary>
        private bool sawKnots;
        /// <summary>
        /// True while this stand forces a sky other than level 0; OnDestroy and WeatherNow(0) use
        /// it to know there is something to undo.
        /// </summary>
        private bool mist;
        private float nextWaiting;
        private float nextDrowned;
        private int soulsCome;
        /// <summary>
        /// Current index into Skies; skyWanted is the target and nextSky the earliest time of the
        /// next step.
        /// </summary>
        private int sky;
        private int skyWanted;
        private float nextSky;
        /// <summary>
        /// Fight stage from the previous Tick, or -1 with no fight. Tick uses it to catch the step
        /// from 0 to 1, and FixedUpdate reads it.
        /// </summary>
        private int lastStage = -1;
        /// <summary>
        /// EnvMan transition duration from before this stand forced a sky, or -1 when none is held.
        /// </summary>
        private float savedTransition = -1f;

        private static readonly List<GraveyardStand> loaded = new List<GraveyardStand>();
        /// <summary>
        /// The index is the sky level: 1 is the fog while the beast is out, and the last entry is
        /// the storm of the second stage.
        /// </summary>
        private static readonly string[] Skies = new string[] { "", "Misty", "LightRain", "Rain", "ThunderStorm" };

        internal static GraveyardStand Current
        {
            // Returns the first loaded stand within 180 m of the local player, or null when there
            // is no local player or no stand in range.
            get
            {
                Player local = Player.m_localPlayer;
                foreach (GraveyardStand stand in loaded)
                {
                    if (stand != null && local != null && Utils.DistanceXZ(stand.transform.position, local.transform.position) < 180f)
                    {
                        return stand;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// True if any loaded stand lies within range of point, measured on the ground plane only.
        /// </summary>
        internal static bool Near(Vector3 point, float range)
        {
            foreach (GraveyardStand stand in loaded)
            {
                if (stand != null && Utils.DistanceXZ(stand.transform.position, point) < range)
                {
                    return true;
                }
            }
            return false;
        }

        private void Awake()
        {
            nview = GetComponent<ZNetView>();
            // Without a view or ZDO the stand is never registered and never ticks.
            if (nview == null || nview.GetZDO() == null)
            {
                return;
            }

            loaded.Add(this);
            if (resetPending && nview.IsOwner())
            {
                resetPending = false;
                nview.GetZDO().Set(DoneHere, false);
                nview.GetZDO().Set(BeastHere, ZDOID.None);
            }

            // Seeding from the world key means a net that is already torn does not replay Freed
            // when the stand loads.
            wasDone = RanNet.Done;
            MakeSouls();
            // First Tick after 5 s, then one every second.
            InvokeRepeating(nameof(Tick), 5f, 1f);
        }

        private void OnDestroy()
        {
            loaded.Remove(this);
            RanMusic.Want(null);
            // Clear a forced sky at once. The transition duration is restored by a coroutine on
            // Plugin.Instance, because coroutines on this object stop once it is destroyed.
            if (mist)
            {
                WeatherNow(0);
                // WeatherNow(0) keeps savedTransition and raises the duration to at least Blend,
                // so the clear fades; the saved value comes back StepEvery seconds later.
                float restore = savedTransition;
                if (restore >= 0f && Plugin.Instance != null)
                {
                    Plugin.Instance.StartCoroutine(BlendBack(restore));
                }
            }
        }

        private static IEnumerator BlendBack(float transition)
        {
            yield return new WaitForSeconds(StepEvery);
            if (EnvMan.instance != null)
            {
                EnvMan.instance.m_transitionDuration = transition;
            }
        }

        // ---------------------------------------------------------------------
        private Vector3 Middle => new Vector3(transform.position.x,
            ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : transform.position.y, transform.position.z);

        // THE WORLD'S KEY OR THE GRAVEYARD'S OWN FLAG. Promotes on read.
        private bool Done
        {
            get
            {
                bool own = nview != null && nview.IsValid() && nview.GetZDO().GetBool(DoneHere, false);
                // When the world key is set, the owner writes it into the ZDO flag. Non-owners
                // only return true.
                if (RanNet.Done)
                {
                    if (!own && nview != null && nview.IsValid() && nview.IsOwner())
                    {
                        nview.GetZDO().Set(DoneHere, true);
                    }
                    return true;
                }
                // The other direction: the ZDO flag is set but the world key is not. It warns,
                // calls Story.Set with the key name, and still reports done.
                if (own)
                {
                    Plugin.Log.LogWarning("T3: the world's key was gone, but the graveyard knows the net is torn; set again");
                    Story.Set("iovt3done");
                }
                return own;
            }
        }

        // ---------------------------------------------------------------------
        private void Tick()
        {
            if (ZNetScene.instance == null || nview == null || !nview.IsValid())
            {
                return;
            }

            Player local = Player.m_localPlayer;
            bool done = Done;
            Character beast = Find();
            HafgufaFight fight = beast != null ? beast.GetComponent<HafgufaFight>() : null;
            int knots = RanKnot.CountNear(Middle, Search);
            // The same 180 m as Current decides whether this client hears voice lines, music and
            // sky changes.
            bool near = local != null && Utils.DistanceXZ(local.transform.position, Middle) < 180f;

            if (done && !wasDone)
            {
                wasDone = true;
                // Freed plays only for a player nearby; a player far away finds the souls already
                // hidden.
                if (near)
                {
                    StartCoroutine(Freed());
                }
            }

            if (souls != null)
            {
                // While Freed runs, rising keeps the souls lit until its beams have finished.
                if (done && !rising)
                {
                    souls.SetActive(false);
                }
            }

            // THE SKY FOLLOWS THE FIGHT - fog while the beast is out, the worst
            // of it once the fight reaches its second stage.
            Weather(!near || done ? 0 : fight != null && fight.CurrentStage >= 1 ? Skies.Length - 1 : 1);

            // Example: the beast is out with three knots, so sawKnots is set. When a later tick
            // sees zero knots, the broken line plays once and the flag drops.
            if (beast != null && knots > 0)
            {
                sawKnots = true;
            }
            else if (beast != null && knots == 0 && sawKnots)
            {
                sawKnots = false;
                if (near)
                {
                    RanVoice.Say(local, "$iov_ran_knotsbroken", 5f);
                }
            }

            int stage = fight != null ? fight.CurrentStage : -1;
            // Needs lastStage to be exactly 0, so a fight first seen already at stage 1 (from -1)
            // stays silent. A stage of 1 or more implies fight, and so beast, is not null.
            if (stage >= 1 && lastStage == 0 && near && !done && beast.GetHealth() > 0f)
            {
                RanVoice.Say(local, "$iov_ran_net", 4f);
                RanVoice.Say(local, "$iov_ran_hull", 5f);
            }
            lastStage = stage;

            if (near)
            {
                RanMusic.Want(done || beast == null ? null : stage >= 1 ? RanMusic.Storm : RanMusic.Beast);
            }
            else
            {
                RanMusic.Want(null);
            }

            // Once done, no leashing, raising or drowned spawns happen; only the sky and music
            // wind down above.
            if (done)
            {
                return;
            }

            // Runs on every client, but KeepNear moves the beast only where this client owns its
            // view.
            KeepNear(beast);

            // Before the captains are free, the only action is a waiting line for a player within
            // 75 m, at most every 90 s.
            if (!RanNet.Begun)
            {
                if (near && Utils.DistanceXZ(local.transform.position, Middle) < 75f && Time.time >= nextWaiting)
                {
                    nextWaiting = Time.time + 90f;
                    RanVoice.Say(local, "$iov_t3_waiting", 5f);
                }
                return;
            }

            // Everything below spawns or moves things, so only the stand's owner does it, which
            // avoids duplicates across clients.
            if (!nview.IsOwner())
            {
                return;
            }

            // With no living beast in range and a player within 75 m, the stored beast is tried
            // first. CallBack returns true whenever that ZDO still exists, moved or not, and only
            // otherwise does Rise spawn a new one.
            if (beast == null)
            {
                if (!rising)
                {
                    foreach (Player p in Player.GetAllPlayers())
                    {
                        if (p != null && Utils.DistanceXZ(p.transform.position, Middle) < 75f)
                        {
                            if (CallBack())
                            {
                                break;
                            }
                            Rise(false);
                            break;
                        }
                    }
                }
                return;
            }

            // Every 25 s in stage two the pack is topped up to three around the player closest to
            // the beast within 120 m. Example: with 0 alive, min(2, 3) = 2 spawn; with 2 alive, 1
            // spawns; with 3, none.
            if (stage >= 1 && Time.time >= nextDrowned)
            {
                nextDrowned = Time.time + 25f;
                Player target = Player.GetClosestPlayer(beast.transform.position, 120f);
                int have = CountDrowned(Middle, Search);
                if (target != null && have < 3)
                {
                    StartCoroutine(DrownedRise(target.transform.position, Mathf.Min(2, 3 - have)));
                }
            }
        }

        // ---------------------------------------------------------------------
        // A BEAST THAT STRAYED PAST THE LEASH IS PUT BACK over the graveyard.
        private void KeepNear(Character beast)
        {
            if (beast == null || beast.IsDead())
            {
                return;
            }

            // Only the owner of the beast's view moves it, so a teleport is not fought over by
            // other clients.
            ZNetView view = beast.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                return;
            }

            Vector3 middle = Middle;
            Vector3 pos = beast.transform.position;
            Vector3 off = new Vector3(pos.x - middle.x, 0f, pos.z - middle.z);
            // Example: a beast 130 m out goes to 40 m on the same bearing and 6 m below the water.
            if (off.magnitude < Leash)
            {
                return;
            }

            Vector3 at = middle + off.normalized * 40f;
            at.y = middle.y - 6f;
            beast.transform.position = at;

            // The rigidbody position is set as well so physics does not carry the old spot back,
            // and velocity is zeroed so it does not keep swimming off.
            Rigidbody body = beast.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.position = at;
                body.velocity = Vector3.zero;
            }
            Plugin.Debug($"T3: Hafgufa strayed {Mathf.RoundToInt(off.magnitude)} m; back to the graveyard");
        }

        // THE LEASH CALL - the Hafgufa this stand raised before, brought back
        // over the graveyard if it is far off. Returns false if there is
        // nothing to call.
        private bool CallBack()
        {
            // The id written by Rising; ZDOID.None after a reset or before any rise.
            ZDOID beastId = nview.GetZDO().GetZDOID(BeastHere);
            if (beastId == ZDOID.None || ZDOMan.instance == null)
            {
                return false;
            }

            ZDO zdo = ZDOMan.instance.GetZDO(beastId);
            if (zdo == null)
            {
                return false;
            }

            Vector3 home = Middle + new Vector3(UnityEngine.Random.Range(-1f, 1f), 0f, UnityEngine.Random.Range(-1f, 1f)).normalized * 40f;
            home.y = Middle.y - 6f;
            // Only a beast more than 60 m away is moved: this client takes its ZDO and sets its
            // position to a random point 40 m from the middle, 6 m under the water.
            if (Utils.DistanceXZ(zdo.GetPosition(), Middle) > 60f)
            {
                zdo.SetOwner(ZDOMan.GetSessionID());
                zdo.SetPosition(home);
                Plugin.Debug("T3: the Hafgufa that rose before is called back");
            }
            return true;
        }

        private Character Find()
        {
            // Returns the first living IoV_Hafgufa within Search of Middle, or null.
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c != null && !c.IsDead() && Utils.GetPrefabName(c.gameObject) == "IoV_Hafgufa" &&
                    Utils.DistanceXZ(c.transform.position, Middle) < Search)
                {
                    return c;
                }
            }
            return null;
        }

        private static int CountDrowned(Vector3 at, float range)
        {
            int n = 0;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c != null && !c.IsDead() && Utils.GetPrefabName(c.gameObject) == "IoV_DrownedSoul" &&
                    Utils.DistanceXZ(c.transform.position, at) < range)
                {
                    n++;
                }
            }
            return n;
        }

        // ---------------------------------------------------------------------
        internal void Rise(bool force)
        {
            if (rising || nview == null || !nview.IsValid())
            {
                return;
            }
            if (!force && (Done || !RanNet.Begun))
            {
                return;
            }
            if (!nview.IsOwner())
            {
                // Ownership is claimed so that Rising may write BeastHere into this stand's ZDO.
                nview.ClaimOwnership();
            }
            StartCoroutine(Rising());
        }

        private IEnumerator Rising()
        {
            // Set before the first yield so ticks during the buoys and the wait cannot start
            // another rise. soulsCome restarts the drowned levels for this fight.
            rising = true;
            soulsCome = 0;
            Vector3 middle = Middle;
            Player near = Player.GetClosestPlayer(middle, 180f);
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p != null && Utils.DistanceXZ(p.transform.position, middle) < 180f)
                {
                    RanVoice.Say(p, "$iov_ran_rise", 5f);
                }
            }

            // NO KNOTS LEFT AROUND IT - three buoys come up in a ring first.
            if (RanKnot.CountNear(middle, Search) == 0)
            {
                GameObject buoy = ZNetScene.instance.GetPrefab("IoV_RanBuoy");
                float orbit = UnityEngine.Random.Range(0f, 360f);
                // Example: orbit 30° places buoys at 30°, 150° and 270°, 26 m out and 0.5 m under
                // the water, 0.8 s apart.
                for (int n = 0; n < 3 && buoy != null; n++)
                {
                    float direction = (orbit + n * 120f) * Mathf.Deg2Rad;
                    Vector3 at = middle + new Vector3(Mathf.Cos(direction), 0f, Mathf.Sin(direction)) * KnotRadius;
                    at.y = middle.y - 0.5f;
                    BossKit.Effect("vfx_WaterImpact_Karve", at);
                    Instantiate(buoy, at, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                    yield return new WaitForSeconds(0.8f);
                }
            }
            yield return new WaitForSeconds(3f);

            GameObject prefab = ZNetScene.instance.GetPrefab("IoV_Hafgufa");
            // Checked again after the waits, because a beast may have appeared in the meantime.
            if (prefab != null && Find() == null)
            {
                Vector3 at = middle;
                // Spawns between the closest player and the middle, min(30, distance + 10) m from
                // the player. Example: a player 50 m out gets it 30 m toward the middle; a player
                // 5 m out gets it 15 m along, 10 m past the middle. A player on the middle falls
                // back to forward at 10 m.
                if (near != null)
                {
                    Vector3 toward = middle - near.transform.position;
                    toward.y = 0f;
                    at = near.transform.position + (toward.sqrMagnitude > 0.01f ? toward.normalized : Vector3.forward) * Mathf.Min(30f, toward.magnitude + 10f);
                }
                at.y = middle.y - 3f;
                BossKit.Effect("vfx_spawn_large", at + Vector3.up * 3f);

                Vector3 facing = (near != null ? near.transform.position : middle) - at;
                facing.y = 0f;
                GameObject go = Instantiate(prefab, at, Quaternion.LookRotation(facing.sqrMagnitude > 0.01f ? facing : Vector3.forward));
                Character c = go.GetComponent<Character>();
                if (c != null)
                {
                    c.SetLevel(2);
                }

                BaseAI ai = go.GetComponent<BaseAI>();
                if (ai != null)
                {
                    ai.Alert();
                }
                MonsterAI monster = go.GetComponent<MonsterAI>();
                if (monster != null && near != null)
                {
                    RanNet.Field(monster, "m_targetCreature", near);
                }

                ZNetView beastView = go.GetComponent<ZNetView>();
                if (beastView != null && beastView.GetZDO() != null && nview.IsValid())
                {
                    // Stored so a later Tick can call this beast back through CallBack instead of
                    // raising another.
                    nview.GetZDO().Set(BeastHere, beastView.GetZDO().m_uid);
                }
                Plugin.Debug($"T3: Hafgufa rises (the world's key: {RanNet.Done}, the captains free: {RanNet.Begun})");
            }
            // Cleared even when no beast spawned; sawKnots is set so losing the new buoys triggers
            // the broken line.
            rising = false;
            sawKnots = true;
        }

        private IEnumerator DrownedRise(Vector3 around, int count)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab("IoV_DrownedSoul");
            if (prefab == null)
            {
                yield break;
            }

            float water = Middle.y;
            for (int i = 0; i < count; i++)
            {
                float orbit = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                // Each soul comes up 10–16 m from the target, at water level, after a beam and a
                // splash and 1.4 s of warning.
                Vector3 at = around + new Vector3(Mathf.Cos(orbit), 0f, Mathf.Sin(orbit)) * UnityEngine.Random.Range(10f, 16f);
                at.y = water;

                GameObject beam = ZNetScene.instance.GetPrefab("IoV_SoulBeam");
                if (beam != null)
                {
                    Instantiate(beam, at, Quaternion.identity);
                }
                BossKit.Effect("vfx_WaterImpact_Karve", at);
                yield return new WaitForSeconds(1.4f);

                BossKit.Effect("vfx_ghost_spawn", at + Vector3.up);
                GameObject go = Instantiate(prefab, at + Vector3.up * 1.2f, Quaternion.identity);
                Character c = go.GetComponent<Character>();
                if (c != null)
                {
                    // soulsCome is reset only by Rising, so in one fight the first soul is level
                    // 3, the second level 2 and every later one level 1, across all waves.
                    c.SetLevel(soulsCome == 0 ? 3 : soulsCome == 1 ? 2 : 1);
                }
                soulsCome++;
                yield return new WaitForSeconds(1.5f);

                // Alerted 1.5 s after spawning, once the soul is in place.
                BaseAI ai = go.GetComponent<BaseAI>();
                if (ai != null)
                {
                    ai.Alert();
                }
            }
            Plugin.Debug("T3: the drowned rise");
        }

        // ---------------------------------------------------------------------
        // THE GRAVEYARD WAKES UP. No firework - beams of light, then the souls
        // go out.
        private IEnumerator Freed()
        {
            // Seven beams fall 8–50 m from the middle, 1.1 s apart, then 4 s pass before the souls
            // go out, about 11.7 s in all.
            rising = true;
            Player local = Player.m_localPlayer;
            RanVoice.Say(local, "$iov_ran_torn", 5f);
            RanVoice.Say(local, "$iov_ran_free", 8f);

            Vector3 middle = Middle;
            for (int i = 0; i < 7; i++)
            {
                float direction = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                Vector3 at = middle + new Vector3(Mathf.Cos(direction), 0f, Mathf.Sin(direction)) * UnityEngine.Random.Range(8f, 50f);
                LightBeam.Over(at, 5f, 0.55f, 1.5f, 2.5f, true);
                yield return new WaitForSeconds(1.1f);
            }

            yield return new WaitForSeconds(4f);
            if (souls != null)
            {
                souls.SetActive(false);
            }
            rising = false;
        }

        private void MakeSouls()
        {
            // A local child object; nothing here is networked, so each client builds its own.
            souls = new GameObject("IoV_GraveyardSouls");
            souls.transform.SetParent(transform, false);
            souls.transform.position = Middle;

            // Seeded by the stand's position, so every client places the same lights.
            System.Random r = new System.Random(Mathf.RoundToInt(transform.position.x * 7f + transform.position.z * 13f));
            // Nine point lights, each 6–54 m from the middle at a seeded angle, 1.2 m under the
            // root.
            for (int i = 0; i < 9; i++)
            {
                double a = r.NextDouble() * Math.PI * 2.0;
                double d = 6.0 + r.NextDouble() * 48.0;

                GameObject soul = new GameObject("IoV_Soul");
                soul.transform.SetParent(souls.transform, false);
                soul.transform.localPosition = new Vector3((float)(Math.Cos(a) * d), -1.2f, (float)(Math.Sin(a) * d));

                Light light = soul.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = RanNet.SoulColour;
                light.range = 9f;
                light.intensity = 1.6f;
                light.shadows = LightShadows.None;
            }

            Wisps(souls.transform);

            // Hidden from the start where the world key is already set.
            souls.SetActive(!RanNet.Done);
        }

        private static void Wisps(Transform at)
        {
            // The additive particle shader is preferred; Sprites/Default is the fallback; with
            // neither there are no wisps.
            Shader shader = ValhallaClouds.Find("Legacy Shaders/Particles/Additive");
            bool additive = shader != null;
            if (shader == null)
            {
                shader = ValhallaClouds.Find("Sprites/Default");
            }
            if (shader == null)
            {
                return;
            }

            GameObject wisps = new GameObject("IoV_SoulWisps");
            wisps.transform.SetParent(at, false);
            wisps.transform.localPosition = new Vector3(0f, 0.3f, 0f);

            ParticleSystem ps = wisps.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule main = ps.main;
            main.duration = 10f;
            main.loop = true;
            main.prewarm = true;
            // At 16 per second with lifetimes of 6–10 s, about 96–160 wisps are alive, under the
            // cap of 200.
            main.startLifetime = new ParticleSystem.MinMaxCurve(6f, 10f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.1f, 0.3f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.25f, 0.6f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.6f, 0.95f, 1f, 0.8f), new Color(0.85f, 1f, 1f, 0.6f));
            main.maxParticles = 200;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.playOnAwake = true;

            ParticleSystem.EmissionModule emission = ps.emission;
            emission.rateOverTime = 16f;

            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 55f;
            // Turning the circle 90° about x lays the 55 m emitter disc flat over the water.
            shape.rotation = new Vector3(90f, 0f, 0f);

            ParticleSystem.VelocityOverLifetimeModule velocity = ps.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.World;
            velocity.x = new ParticleSystem.MinMaxCurve(-0.1f, 0.1f);
            // Drift in world space, so the wisps rise 0.4–0.9 m/s whatever the stand's rotation.
            velocity.y = new ParticleSystem.MinMaxCurve(0.4f, 0.9f);
            velocity.z = new ParticleSystem.MinMaxCurve(-0.1f, 0.1f);

            ParticleSystem.ColorOverLifetimeModule colours = ps.colorOverLifetime;
            colours.enabled = true;
            Gradient gradient = new Gradient();
            // Alpha fades in over the first fifth of a wisp's life and out at its end.
            gradient.SetKeys(
                new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new GradientAlphaKey[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(0.8f, 0.7f), new GradientAlphaKey(0f, 1f) });
            colours.color = gradient;

            ParticleSystemRenderer renderer = wisps.GetComponent<ParticleSystemRenderer>();
            Material material = new Material(shader);
            material.mainTexture = ValhallaClouds.Dot();
            if (additive)
            {
                // _TintColor is set only for the additive shader, which is the one that takes it.
                material.SetColor("_TintColor", new Color(0.3f, 0.5f, 0.55f, 0.5f));
            }
            renderer.sharedMaterial = material;
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }

        // ONE STEP OF THE SKY AT A TIME, up or down towards what is wanted.
        private void Weather(int wanted)
        {
            skyWanted = wanted;
            EnvMan env = EnvMan.instance;
            if (env == null)
            {
                return;
            }

            // Example: from 0 toward 4, levels 1, 2, 3 and 4 follow 10 s apart. From 4 back to 0,
            // levels 3 and 2 follow, and the fog step is then skipped straight to 0.
            if (sky != skyWanted && Time.time >= nextSky)
            {
                sky += skyWanted > sky ? 1 : -1;
                // on the way back down, the fog step is skipped
                if (skyWanted == 0 && sky == 1)
                {
                    sky = 0;
                }
                WeatherNow(sky);
                nextSky = Time.time + StepEvery;
                return;
            }

            // StepEvery seconds after the target is reached, the saved duration is put back and
            // the slot emptied. This also happens while a storm stays forced.
            if (sky == skyWanted && savedTransition >= 0f && Time.time >= nextSky)
            {
                env.m_transitionDuration = savedTransition;
                savedTransition = -1f;
            }
        }

        private void WeatherNow(int level)
        {
            EnvMan env = EnvMan.instance;
            if (env == null)
            {
                return;
            }

            // sky records the level even when nothing is forced, so Weather counts from the right
            // place.
            sky = level;
            // Level 0 with nothing forced leaves the world's weather untouched.
            if (level == 0 && !mist)
            {
                return;
            }

            // Saved only once, so the value held is the world's own and not this stand's Blend.
            if (savedTransition < 0f)
            {
                savedTransition = env.m_transitionDuration;
            }
            // Example: a saved duration of 2 becomes 9 while forced; a saved duration of 15 stays
            // 15.
            env.m_transitionDuration = Mathf.Max(savedTransition, Blend);
            env.SetForceEnvironment(Skies[level]);
            mist = level != 0;
            Plugin.Debug($"T3: the graveyard's weather: {(level == 0 ? "the world's own" : Skies[level])}");
        }

        // THE SHIP DRAGS - near the graveyard, while the fight is in its second stage.
        private void FixedUpdate()
        {
            // lastStage comes from Tick, so the drag follows the fight on this client's last tick.
            if (lastStage < 1 || RanNet.Done)
            {
                return;
            }
            Ship ship = Ship.GetLocalShip();
            if (ship == null || Utils.DistanceXZ(ship.transform.position, Middle) > 180f)
            {
                return;
            }
            ZNetView shipView = ship.GetComponent<ZNetView>();
            Rigidbody body = ship.GetComponent<Rigidbody>();
            // Only the client that owns the ship's view changes its velocity.
            if (shipView == null || !shipView.IsValid() || !shipView.IsOwner() || body == null)
            {
                return;
            }
            Vector3 v = body.velocity;
            // Horizontal speed only. With a fixed step of 0.02 s the factor is 0.982 per step,
            // about 0.40 per second; vertical speed is left alone.
            float damp = Mathf.Clamp01(1f - 0.9f * Time.fixedDeltaTime);
            body.velocity = new Vector3(v.x * damp, v.y, v.z * damp);
        }

        // ===========================================================
        // BACK TO THE START: the beast, the drowned and the knots go, and
        // every loaded stand forgets it was done.
        // ===========================================================
        internal static void ClearAll()
        {
            // Every loaded Hafgufa and drowned soul is removed, however far from a stand.
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null)
                {
                    continue;
                }
                string prefab = Utils.GetPrefabName(c.gameObject);
                if (prefab == "IoV_Hafgufa" || prefab == "IoV_DrownedSoul")
                {
                    Despawn(c.gameObject);
                }
            }

            foreach (GraveyardStand stand in loaded)
            {
                if (stand == null)
                {
                    continue;
                }
                // EVERY KNOT AROUND IT, WHOEVER BUILT THEM
                foreach (RanKnot knot in RanKnot.Near(stand.Middle, Search))
                {
                    Despawn(knot.gameObject);
                }

                // With wasDone cleared, Freed can play again when the net is next torn.
                stand.wasDone = false;
                stand.lastStage = -1;
                if (stand.nview != null && stand.nview.IsValid())
                {
                    // Ownership is taken so this client may write the cleared flags into the ZDO.
                    stand.nview.ClaimOwnership();
                    stand.nview.GetZDO().Set(DoneHere, false);
                    stand.nview.GetZDO().Set(BeastHere, ZDOID.None);
                }
                if (stand.souls != null)
                {
                    stand.souls.SetActive(true);
                }
            }
        }

        private static void Despawn(GameObject go)
        {
            ZNetView view = go.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
            {
                return;
            }
            // Ownership is claimed before ZNetScene.Destroy so this client is the one removing the
            // networked object.
            view.ClaimOwnership();
            ZNetScene.instance.Destroy(go);
        }
    }
}
