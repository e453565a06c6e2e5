using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace IslandsOfValheim
{
    /// <summary>
    /// The drowned people around Ægir's hall: made when the local player comes near and cleared when he leaves.
    /// Each one stands, acts, walks a circle, searches the route or patrols as its spot says; all but the guards
    /// wear the pale ghost tint, and their detail follows the camera's distance.
    /// </summary>
    internal class SeaDrowned : MonoBehaviour
    {
        /// <summary>
        /// These values are matched against the whole part of each spot's w in Update and Make,
        /// where they are written as bare numbers.
        /// </summary>
        internal const int Standing = 0;
        internal const int Brother = 1;
        internal const int Walking = 2;
        internal const int Acting = 3;
        internal const int Searching = 4;
        internal const int ByBones = 5;
        internal const int Guard = 6;
        internal const int Patrol = 7;
        internal const int Queue = 3501;
        private const float BeatSpeed = 0.6f;
        private const float BeatRest = 5f;
        private const float SearchSpeed = 0.7f;
        private const float SearchRest = 9f;

        private readonly List<One> made = new List<One>();
        private float nextCheck, nextDetail;
        /// <summary>Where each one stands (x, z, heading in degrees) and what it does (w).</summary>
        public Vector4[] spots;
        /// <summary>The emote each one holds (default none).</summary>
        public string[] acts;
        /// <summary>The route the searchers walk; a corner whose y is above 0.5 is a rest.</summary>
        public Vector3[] route;
        /// <summary>Each patroller's turning point (x, y) with a phase offset in whole cycles (z).</summary>
        public Vector3[] beats;
        /// <summary>The pale ghost tint laid on every drowned one but the guards.</summary>
        internal static readonly Color Tint = new Color(0.62f, 0.86f, 0.9f, 0.42f);
        /// <summary>Which set of lines each one speaks, a key into Talks.</summary>
        public string[] talks;
        private static readonly string[] BrotherTalk = { "$iov_p3_brother1", "$iov_p3_brother2", "$iov_p3_brother3" };
        private static readonly Dictionary<string, string[]> Talks = new Dictionary<string, string[]>
        {
            ["gold"] = new[] { "$iov_p3_gold1", "$iov_p3_gold2" },
            ["bones"] = new[] { "$iov_p3_bones1", "$iov_p3_bones2" },
            ["kolga"] = new[] { "$iov_p3_kneel1", "$iov_p3_kneel2" },
            ["bloody"] = new[] { "$iov_p3_bloody1", "$iov_p3_bloody2" },
            ["island"] = new[] { "$iov_p3_island1", "$iov_p3_island2" },
            ["wait"] = new[] { "$iov_p3_wait1", "$iov_p3_wait2" }
        };
        /// <summary>The guards' gear — each row is chest, legs, helmet, cape, spear, shield by name; the first row for guards at the hall.</summary>
        private static readonly string[][] GuardGear =
        {
            new[] { "ArmorIronChest", "ArmorIronLegs", "HelmetDrake", "CapeWolf", "SpearWolfFang", "ShieldIronTower" },
            new[] { "ArmorBronzeChest", "ArmorBronzeLegs", "HelmetBronze", "CapeTrollHide", "SpearBronze", "ShieldBronzeBuckler" }
        };

        /// <summary>A guard's look and weapons, each item falling back to a plainer one where it does not exist.</summary>
        private static SpiritHuman.Look GuardDressed(int i, bool atHall, out string spear, out string shield)
        {
            // The call site passes spot.y above 15 as atHall, so the iron row goes to guards
            // beyond that line.
            string[] gear = GuardGear[atHall ? 0 : 1];
            spear = First(gear[4], "SpearBronze");
            shield = First(gear[5], "ShieldWood");
            return new SpiritHuman.Look
            {
                Model = 0,
                Hair = MenHair[(i * 3 + 1) % MenHair.Length],
                Beard = Beards[(i * 7 + 2) % 8],
                HairColor = HairColours[(i * 5 + 1) % HairColours.Length],
                Chest = First(gear[0], "ArmorBronzeChest"), Legs = First(gear[1], "ArmorBronzeLegs"),
                Helmet = First(gear[2], "HelmetBronze"), Shoulder = First(gear[3], ""),
                GhostHairColour = true, GhostHairPale = 0.62f, GhostHairAlpha = 0.46f
            };
        }

        /// <summary>An item if it exists, else the named one — absent items show nothing rather than logging a missing prefab.</summary>
        private static string First(string name, string otherwise)
        {
            // An empty name skips the lookup and returns the fallback.
            return name.Length > 0 && Jotunn.Managers.PrefabManager.Instance.GetPrefab(name) != null
                ? name : otherwise;
        }
        /// <summary>Where a guard stands: the deck or floor found below a point 2.5 m over the seabed, else the seabed itself.</summary>
        private float Footing(float x, float z)
        {
            float seabed = IsletBuilder.SeabedAt(x, z);
            // Starting 2.5 m up with a 3.5 m cast reaches 1 m below the seabed; Max keeps such low
            // hits from sinking the guard under it.
            Vector3 above = transform.TransformPoint(new Vector3(x, seabed + 2.5f, z));
            int layer = LayerMask.GetMask("Default", "static_solid", "piece", "terrain");
            if (Physics.Raycast(above, -transform.up, out RaycastHit hit, 3.5f, layer,
                    QueryTriggerInteraction.Ignore))
                return Mathf.Max(seabed, transform.InverseTransformPoint(hit.point).y);
            return seabed;
        }

        /// <summary>
        /// A patroller's walk between its own spot and its beat point: a rest, the walk out, a rest facing back, the walk home,
        /// at 0.6 m/s with five-second rests, phased by the beat's z in whole cycles.
        /// </summary>
        private Vector3 OnBeat(One o, double now, out Vector3 face, out bool moving)
        {
            Vector3 seat = new Vector3(o.spot.x, 0f, o.spot.y);
            Vector3 stand = new Vector3(beats[o.index].x, 0f, beats[o.index].y);
            // The 0.1 s floor keeps the cycle above zero and the Lerp divisions finite when the
            // beat point lies on the spot. For example, 6 m apart gives a 10 s walk and a 30 s
            // cycle.
            float walk = Mathf.Max(0.1f, Vector3.Distance(seat, stand) / 0.6f);
            float cycle = 2f * (walk + 5f);
            // With that 30 s cycle, a z of 0.5 shifts this patroller 15 s, so it is half a round
            // behind one with z 0.
            float t = (float)((now + beats[o.index].z * cycle) % cycle);
            // This is zero when the two points coincide; the caller then keeps the facing it had.
            Vector3 outward = (stand - seat).normalized;
            Vector3 back = -outward;
            moving = false;
            Vector3 pos;
            if (t < 5f) { pos = seat; face = outward; }
            else if (t < 5f + walk) { pos = Vector3.Lerp(seat, stand, (t - 5f) / walk); face = outward; moving = true; }
            else if (t < 10f + walk) { pos = stand; face = back; }
            else { pos = Vector3.Lerp(stand, seat, (t - 10f - walk) / walk); face = back; moving = true; }
            // The height is the footing found at make time, not the seabed under the walked point.
            pos.y = o.lift;
            return pos;
        }

        /// <summary>
        /// The look of the i-th drowned one: every third a woman without beard or helmet, the outfit picked from Gear,
        /// with the ghost pale laid over the hair colour.
        /// </summary>
        internal static SpiritHuman.Look Dressed(int i)
        {
            // i = 2, 5, 8 … are women.
            bool valkyrie = i % 3 == 2;
            // 5 and 7 share no factor, so seven consecutive indices wear all seven outfits: i = 0,
            // 1, 2 get rows 1, 6, 4.
            string[] outfit = Gear[(i * 5 + 1) % Gear.Length];
            return new SpiritHuman.Look
            {
                Model = valkyrie ? 1 : 0,
                Hair = valkyrie ? WomenHair[i % WomenHair.Length] : MenHair[i * 3 % MenHair.Length],
                Beard = valkyrie ? "" : Beards[i * 7 % Beards.Length],
                HairColor = HairColours[(i * 5 + 2) % HairColours.Length],
                Chest = outfit[0], Legs = outfit[1], Helmet = valkyrie ? "" : outfit[2], Shoulder = outfit[3],
                GhostHairColour = true, GhostHairPale = 0.62f, GhostHairAlpha = 0.46f
            };
        }

        private void Update()
        {
            if (Time.time >= nextCheck)
            {
                // The nearness and brother checks run at most once a second.
                nextCheck = Time.time + 1f;
                Player player = Player.m_localPlayer;
                bool near = player != null && AegirHallHere.Here &&
                            Vector3.Distance(player.transform.position, transform.position) < 250f;
                // Clear leaves witness set, so once seen before the price, the brother stays until
                // his leave is played.
                if (near && !RanPrice.Gave)
                    witness = true;
                if (near && !tried)
                {
                    tried = true;
                    // Records the brother's state at make time, for the rebuild check below.
                    madeHome = BrotherHome(player);
                    Make();
                }
                else if (!near && tried)
                {
                    Clear();
                }
                else if (tried && !leaving && madeHome != BrotherHome(player))
                {
                    // The brother's state changed: clear, so the hall is made again on the next check.
                    Clear();
                }

                if (tried && !leaving && player != null && RanPrice.Gave && !RanPrice.Seen(player, "iovp3brotherleft") &&
                    AegirScene.Instance != null)
                {
                    bool inside = AegirScene.Instance.InsideHall(player);
                    // Starts only on the step from inside the hall to out front; once he has left,
                    // the Seen check above keeps it from starting again.
                    if (wasInside && !inside && AegirScene.Instance.OutFront(player))
                        StartCoroutine(GoesHome(player));
                    wasInside = inside;
                }
            }
            if (made.Count == 0)
                return;
            // The network clock puts the walkers, searchers and patrollers in the same place for
            // every player; without it each falls back to its own clock.
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
            float t = Time.time;
            foreach (One o in made)
            {
                // The brother leaving is moved by GoesHome alone.
                if (o.who == null || o == goingHome) continue;
                int kind = (int)o.spot.w;
                float x = o.spot.x, z = o.spot.y;
                Vector3 pose; Quaternion aim;
                if (kind == 2)
                {
                    // Circling at a radius by the shared clock, so every walker is in the same place for everyone:
                    // once about every two and a half minutes, always facing the way they go.
                    const float radius = 13.3f;
                    // spot.z, in degrees, sets where on the circle each walker starts.
                    float a = (float)((now * 0.55 / radius) % (Math.PI * 2.0)) + o.spot.z * Mathf.Deg2Rad;
                    x += Mathf.Sin(a) * radius;
                    z += Mathf.Cos(a) * radius;
                    pose = new Vector3(x, IsletBuilder.SeabedAt(x, z), z);
                    aim = Quaternion.Euler(0f, a * Mathf.Rad2Deg + 90f, 0f);
                    // Matches the 0.55 m/s the circle is walked at.
                    o.who.walking = 0.55f;
                }
                else if (kind == 4)
                {
                    // The searchers walk the route.
                    pose = Along(now, out Vector3 ahead);
                    // ahead is zero while resting at a corner, so the last heading is kept.
                    if (ahead != Vector3.zero)
                        o.facing = Quaternion.Slerp(o.facing, Quaternion.LookRotation(ahead), Time.deltaTime * 3f);
                    aim = o.facing;
                    o.who.walking = ahead != Vector3.zero ? 0.7f : 0f;
                }
                else if (kind == 7 && beats != null && o.index < beats.Length)
                {
                    // A patroller walks out to its beat point and back.
                    pose = OnBeat(o, now, out Vector3 ahead, out bool moving);
                    if (ahead != Vector3.zero)
                        o.facing = Quaternion.Slerp(o.facing, Quaternion.LookRotation(ahead), Time.deltaTime * 2.5f);
                    aim = o.facing;
                    o.who.walking = moving ? 0.6f : 0f;
                }
                else if (kind == 6 || kind == 7)
                {
                    // The guards stand at their post.
                    pose = new Vector3(x, o.lift, z);
                    aim = Quaternion.Euler(0f, o.spot.z, 0f);
                }
                else if (kind == 3 || kind == 1 || kind == 5)
                {
                    // Set 2 cm above the seabed.
                    pose = new Vector3(x, IsletBuilder.SeabedAt(x, z) + 0.02f, z);
                    // One sitting by the bones is turned round.
                    aim = Quaternion.Euler(0f, o.spot.z + (kind == 5 && o.act == "sit" ? 180f : 0f), 0f);
                }
                else
                {
                    // Everyone else floats 0.06–0.30 m over the seabed, bobbing every 12.6 s (2π /
                    // 0.5) and swaying ±6°; the index offsets keep them out of step.
                    pose = new Vector3(x, IsletBuilder.SeabedAt(x, z) + 0.18f + Mathf.Sin(t * 0.5f + o.index * 1.7f) * 0.12f, z);
                    aim = Quaternion.Euler(0f, o.spot.z + Mathf.Sin(t * 0.21f + o.index) * 6f, 0f);
                }
                // Poses are local to the hall and turned into world space here.
                o.who.transform.SetPositionAndRotation(transform.TransformPoint(pose), transform.rotation * aim);
            }

            if (Time.time < nextDetail)
                return;
            // Detail is refreshed four times a second rather than every frame.
            nextDetail = Time.time + 0.25f;
            Camera cam = Utils.GetMainCamera();
            if (cam == null)
                return;
            foreach (One o in made)
                if (o.who != null)
                    o.who.Detail(Vector3.Distance(cam.transform.position, o.who.transform.position));
        }

        /// <summary>Where the searchers are now, and which way they are walking — 0.7 m/s, nine seconds at each resting corner.</summary>
        private Vector3 Along(double now, out Vector3 heading)
        {
            heading = Vector3.zero;
            // Without at least two corners there is no route, and the searchers stand at the
            // hall's origin.
            if (route == null || route.Length < 2)
                return Vector3.zero;
            int m = route.Length;
            float circuit = 0f;
            // The sum includes the closing leg from the last corner back to the first. A square of
            // 7 m sides with one rest corner takes 4 × 10 + 9 = 49 s.
            for (int i = 0; i < m; i++)
                circuit += Leg(i).magnitude / 0.7f + (route[i].y > 0.5f ? 9f : 0f);
            float t = (float)(now % circuit);
            for (int i = 0; i < m; i++)
            {
                Vector3 from = Flat(route[i]);
                Vector3 d = Leg(i);
                // The rest comes on reaching a corner, before its leg is walked.
                if (route[i].y > 0.5f)
                {
                    if (t < 9f) return Ground(from);
                    t -= 9f;
                }
                float took = d.magnitude / 0.7f;
                if (t < took) { heading = d.normalized; return Ground(from + d * (t / took)); }
                t -= took;
            }
            // Reached only when rounding leaves t at the very end of the circuit.
            return Ground(Flat(route[0]));
        }

        /// <summary>The point without its height.</summary>
        private static Vector3 Flat(Vector3 p)
        {
            return new Vector3(p.x, 0f, p.z);
        }
        /// <summary>Leg i: from corner i to the next, measured flat.</summary>
        private Vector3 Leg(int i)
        {
            return Flat(route[(i + 1) % route.Length]) - Flat(route[i]);
        }

        /// <summary>
        /// Moves one by the bones along its facing up to the nearest giant's part within 9 m, tried at 0.5, 0.9 and 1.4 m
        /// over the seabed; it stops 1.5 m short (0.45 m when sitting), and stays where it is when nothing is found.
        /// </summary>
        private void UpToBones(One o)
        {
            Vector3 outward = Quaternion.Euler(0f, o.spot.z, 0f) * Vector3.forward;
            float hit = 9f;
            int layer = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");
            // Three heights catch bones lying low as well as higher parts.
            foreach (float height in new[] { 0.5f, 0.9f, 1.4f })
            {
                Vector3 from = transform.TransformPoint(new Vector3(o.spot.x,
                    IsletBuilder.SeabedAt(o.spot.x, o.spot.y) + height, o.spot.y));
                // RaycastAll returns hits in no set order, so the nearest is kept by Min.
                foreach (RaycastHit h in Physics.RaycastAll(from, transform.rotation * outward, 9f, layer,
                             QueryTriggerInteraction.Ignore))
                    if (OfBones(h.collider.transform))
                        hit = Mathf.Min(hit, h.distance);
            }
            if (hit >= 9f)
            {
                Plugin.Debug("Ægir's hall: the one by the bones found nothing before it, left where it is");
                return;
            }
            // If the bones are closer than this, the difference is negative and the one steps
            // back.
            float stand = o.act == "sit" ? 0.45f : 1.5f;
            // spot.y holds the z coordinate.
            o.spot.x += outward.x * (hit - stand);
            o.spot.y += outward.z * (hit - stand);
            Plugin.Debug("Ægir's hall: the one by the bones (" + o.act + ") moved " + (hit - stand).ToString("F1") + " m up to them");
        }

        private static bool OfBones(Transform t)
        {
            // A collider counts when it or any parent is named giant_…
            for (; t != null; t = t.parent)
                if (t.name.StartsWith("giant_"))
                    return true;
            return false;
        }
        /// <summary>Pinned to the seabed.</summary>
        private static Vector3 Ground(Vector3 p)
        {
            p.y = IsletBuilder.SeabedAt(p.x, p.z);
            return p;
        }
        /// <summary>
        /// Whether the brother counts as gone home: the price was given, and he has left or nobody witnessed him before it.
        /// </summary>
        private bool BrotherHome(Player player)
        {
            return RanPrice.Gave && player != null && (RanPrice.Seen(player, "iovp3brotherleft") || !witness);
        }

        private void Make()
        {
            if (spots == null)
                return;
            // Guards are counted so the others are dressed by consecutive indices, and the woman
            // and outfit pattern runs on past guards.
            int guards = 0;
            for (int i = 0; i < spots.Length; i++)
            {
                Vector4 spot = spots[i];
                int kind = (int)spot.w;
                // A brother who has gone home is not made.
                if (kind == 1 && BrotherHome(Player.m_localPlayer)) continue;
                bool guard = kind == 6 || kind == 7;
                string spear = "", shield = "";
                SpiritHuman.Look look = kind == 1 ? ValhallaPeople.BrimFolk(40)
                    : (guard ? GuardDressed(i, spot.y > 15f, out spear, out shield) : Dressed(i - guards));
                if (guard)
                    guards++;
                float lift = guard ? Footing(spot.x, spot.y) : IsletBuilder.SeabedAt(spot.x, spot.y);
                // Ghost tint on all but the guards; NextTint is read while the body is built.
                SpiritHuman.NextTint = guard ? (Color?)null : Tint;
                SpiritHuman who = SpiritHuman.MakeLocal(look, 0, "", guard ? 0 : 1, transform,
                    transform.TransformPoint(new Vector3(spot.x, lift, spot.y)),
                    transform.rotation * Quaternion.Euler(0f, spot.z, 0f), spear, shield);
                SpiritHuman.NextTint = null;
                if (who == null)
                    continue;
                if (kind != 0)
                    who.keepMoving = true;
                // A null emote is stored as empty.
                if (acts != null && i < acts.Length) who.emote = acts[i] ?? "";
                string line = talks != null && i < talks.Length ? talks[i] : "";
                // The brother always speaks his own lines, whatever his talks entry says.
                if (kind == 1) Speaks(who, BrotherTalk, "$iov_p3_brother", 0.65f);
                else if (!string.IsNullOrEmpty(line) && Talks.TryGetValue(line, out string[] lines))
                    Speaks(who, lines, "$iov_p3_drowned",
                        acts != null && i < acts.Length && acts[i] == "sit" ? 0.5f
                        : acts != null && i < acts.Length && acts[i] == "bow" ? 0.85f : 0.65f);
                One o = new One { who = who, spot = spot, index = i, act = acts != null && i < acts.Length ? acts[i] ?? "" : "",
                    facing = Quaternion.Euler(0f, spot.z, 0f), lift = lift };
                // Moves only the spot; Update then places the body there.
                if (kind == 5) UpToBones(o);
                made.Add(o);
            }
        }
        /// <summary>Gives one a collider to be talked to and a speaker with its lines.</summary>
        private static void Speaks(SpiritHuman who, string[] lines, string name, float middle)
        {
            var c = who.gameObject.AddComponent<CapsuleCollider>();
            // With a middle of 0.65 the capsule stands 1.3 m tall, set 0.15 m forward; the speaker
            // sits 0.3 m above its top.
            c.center = new Vector3(0f, middle, 0.15f);
            c.height = middle * 2f;
            c.radius = 0.35f;
            who.gameObject.layer = LayerMask.NameToLayer("character");
            var s = who.gameObject.AddComponent<ValhallaSpeaker>();
            s.who = ValhallaSpeaker.Aegir;
            s.lines = lines;
            s.title = name;
            s.height = middle * 2f + 0.3f;
        }

        private void Clear()
        {
            // This stops a leave in progress too; the half-faded brother is destroyed with the
            // rest.
            StopAllCoroutines();
            leaving = wasInside = false;
            goingHome = null;
            foreach (One o in made)
                if (o.who != null)
                    Destroy(o.who.gameObject);
            made.Clear();
            // Lets the next near check make the hall again.
            tried = false;
        }

        private bool madeHome, wasInside, leaving;
        private One goingHome;
        /// <summary>Whether the player was near before the price was given.</summary>
        private bool witness;
        private bool tried;
        private void OnDisable()
        {
            Clear();
        }

        /// <summary>Outfits for the drowned — chest, legs, helmet, shoulder, a bare slot empty.</summary>
        private static readonly string[][] Gear =
        {
            new[] { "IoV_SeafarerVest", "IoV_DeckhandTrousers", "", "" },
            new[] { "ArmorRagsChest", "ArmorRagsLegs", "", "" },
            new[] { "ArmorLeatherChest", "ArmorLeatherLegs", "HelmetLeather", "" },
            new[] { "ArmorBronzeChest", "ArmorBronzeLegs", "HelmetBronze", "" },
            new[] { "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs", "", "CapeTrollHide" },
            new[] { "IoV_SeafarerVest", "ArmorRagsLegs", "IoV_CaptainHat", "CapeDeerHide" },
            new[] { "ArmorRagsChest", "ArmorLeatherLegs", "", "CapeLinen" }
        };
        private static readonly string[] MenHair = { "Hair1", "Hair2", "Hair3", "Hair5", "Hair6", "Hair7", "Hair9", "Hair10" };
        private static readonly string[] WomenHair = { "Hair12", "Hair14", "Hair16", "Hair18", "Hair20" };
        private static readonly string[] Beards = { "Beard1", "Beard2", "Beard3", "Beard5", "Beard6", "Beard7", "Beard9", "Beard10", "", "" };
        /// <summary>Natural browns, blonds and greys for the hair.</summary>
        private static readonly Vector3[] HairColours =
        {
            new Vector3(0.85f, 0.7f, 0.45f), new Vector3(0.65f, 0.3f, 0.15f), new Vector3(0.4f, 0.27f, 0.17f),
            new Vector3(0.12f, 0.1f, 0.09f), new Vector3(0.62f, 0.6f, 0.58f), new Vector3(0.8f, 0.8f, 0.78f)
        };

        private class One
        {
            internal SpiritHuman who;
            internal Vector4 spot;
            internal int index;
            internal float lift;
            /// <summary>The emote held, such as "sit" or "bow".</summary>
            internal string act = "";
            /// <summary>The heading last walked in — held while resting, so the turn is not lost.</summary>
            internal Quaternion facing = Quaternion.identity;
        }

        /// <summary>
        /// The brother's journey home once the player steps out of the hall to the front: a beam and a line over him,
        /// then he rises and fades away.
        /// </summary>
        private IEnumerator GoesHome(Player player)
        {
            leaving = true;
            // Marked first, so the leave is never played twice, even if it is cut short.
            RanPrice.See(player, "iovp3brotherleft");
            madeHome = true;
            var o = made.Find(m => m.who != null && (int)m.spot.w == 1);
            // When no brother was made, nothing plays.
            if (o == null)
            {
                leaving = false;
                yield break;
            }
            goingHome = o;
            SpiritHuman who = o.who;
            // Colliders go off so he cannot be talked to while leaving.
            foreach (Collider c in who.GetComponentsInChildren<Collider>())
                c.enabled = false;
            Vector3 at = who.transform.position;
            LightBeam.Over(at, 6f, 0.55f, 0.9f, 1.4f, true);
            ValhallaSpeaker speaks = who.GetComponent<ValhallaSpeaker>();
            if (speaks != null)
                speaks.Say("$iov_brimsoul_brother_home", 6f);
            Plugin.Debug("Ægir's hall: the brother goes home");
            yield return new WaitForSeconds(2.5f);
            // He rises 1.2 m over 3.5 s, eased at both ends, fading as he goes; it stops if he is
            // destroyed on the way.
            for (float t = 0f; t < 3.5f && who != null; t += Time.deltaTime)
            {
                float k = Mathf.SmoothStep(0f, 1f, t / 3.5f);
                who.transform.position = at + Vector3.up * (1.2f * k);
                who.Fade(1f - k);
                yield return null;
            }
            if (who != null)
                Destroy(who.gameObject);
            made.Remove(o);
            goingHome = null;
            leaving = false;
        }
    }
}
