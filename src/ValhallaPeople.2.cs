/*
 * Builds and runs a client-side crowd of people and beasts as children of this object, and moves
 * them every frame. Show starts Make, which places everyone over several frames through Stand,
 * Seat, Walk and Beast. Each of these records what it spawns in made, and also in everyone,
 * actors, walkers or voices as needed. Update then drives level of detail, timed performances,
 * strolls, sounds and routes from those lists, and Clear tears all of it down. Objects placed
 * through Tale are also kept in byTheTale, which TaleEnds destroys and rebuilds in the after
 * arrangement. Other code calls Witnesses, Ceremony, CaptainsArrive, FreeCaptain, HafdisAway and
 * RingCleared to move people at set moments.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace IslandsOfValheim
{
    /// <summary>
    /// The half-visible people of Valhalla.
    ///
    /// Every pose here is one of the game's own: a sitting animation is the exact
    /// attach animation its chair would use, playing where the chair actually is
    /// (seats are measured off the prefab, never guessed); the duellists swing at
    /// each other with sound and sparks. Ghost players have no AI, so they are
    /// posed and driven from here.
    ///
    /// One component on this host object holds the whole hall's people; Update walks
    /// them. All of it is client-side and never saved.
    /// </summary>
    internal class ValhallaPeople : MonoBehaviour
    {
        /// <summary>
        /// Name of the world's global key that After reads to decide whether the hall is built in
        /// its after state.
        /// </summary>
        internal const string DoneKey = "iovvalhalladone";
        /// <summary>
        /// Every object this component spawned; Clear destroys them all. Update does nothing while
        /// this list is empty, so an empty list also means the hall is not built.
        /// </summary>
        private readonly List<GameObject> made = new List<GameObject>();
        /// <summary>
        /// Route-driven people and beasts that Update advances; each entry keeps its own clock.
        /// </summary>
        private readonly List<Walker> walkers = new List<Walker>();
        /// <summary>
        /// Objects placed through Tale, the arrangement that TaleEnds destroys and replaces; each
        /// of them is also in made.
        /// </summary>
        private readonly List<GameObject> byTheTale = new List<GameObject>();
        /// <summary>
        /// Captains standing to watch the bout, in the order Witnesses made them; Farewell gives
        /// entry i the line WitnessLines[i].
        /// </summary>
        private readonly List<SpiritHuman> witnesses = new List<SpiritHuman>();
        /// <summary>
        /// The seated captain for each id; FreeCaptain replaces the entry when a ghost turns to
        /// flesh.
        /// </summary>
        private readonly Dictionary<string, SpiritHuman> captains = new Dictionary<string, SpiritHuman>();
        /// <summary>
        /// Each captain's bench and offset along it, filled by CaptainsAtTable; SoulsAtTheFeast
        /// seats no Brim Folk on these benches.
        /// </summary>
        private readonly Dictionary<string, KeyValuePair<Transform, float>> captainSeats
            = new Dictionary<string, KeyValuePair<Transform, float>>();
        /// <summary>
        /// Ids whose ghost-to-flesh change is running, so a second FreeCaptain for the same id is
        /// ignored until that change ends.
        /// </summary>
        private readonly HashSet<string> becoming = new HashSet<string>();
        private readonly List<Voice> voices = new List<Voice>();
        /// <summary>
        /// Scheduled performances run by Perform; watchers are kept here as well, so Cheer can find
        /// them.
        /// </summary>
        private readonly List<Actor> actors = new List<Actor>();
        /// <summary>
        /// Every person placed, used by the distance-based detail pass in Details.
        /// </summary>
        private readonly List<SpiritHuman> everyone = new List<SpiritHuman>();
        /// <summary>
        /// Where each duellist stood in host-local space and how it was turned, recorded the first
        /// time RingCleared moves it so that a later call can send it back. Index 0 is the duellist
        /// at 126 degrees, index 1 the one at 342.
        /// </summary>
        private readonly Vector3[] ringHome = new Vector3[2];
        private readonly Quaternion[] ringTurn = new Quaternion[2];
        private readonly bool[] ringHomeKnown = new bool[2];
        /// <summary>
        /// Pending straight-line walks, advanced by Strolls and removed on arrival.
        /// </summary>
        private readonly List<Move> moves = new List<Move>();
        /// <summary>
        /// Right-hand item for the next Walk call only: Walk reads it and then resets it to empty,
        /// so it has to be set just before that call.
        /// </summary>
        private string walkerHolds = "";

        /// <summary>
        /// Local z of the far doorway; the two door guards stand 0.6 beyond it.
        /// </summary>
        private const float HallEnd = 40f;
        /// <summary>
        /// Passed as the ghost argument, 0 makes a solid walker, which Walk then gives a kinematic
        /// Rigidbody.
        /// </summary>
        private const int Solid = 0;
        private const string GuardWeapon = "AtgeirBlackmetal";
        /// <summary>
        /// The witness row lies at 180 degrees from the ring centre, 8.6 out, with witnesses 1.15
        /// apart. Example: five witnesses stand at x 31.4, with z running from 8.3 down to 3.7.
        /// </summary>
        private const float WitnessAngle = 180f;
        private const float WitnessRow = 8.6f;
        private const float WitnessApart = 1.15f;
        /// <summary>
        /// Actor kinds read by Perform. Watcher has no case there; Cheer and RingCleared are the
        /// only code that reads it.
        /// </summary>
        private const int Feaster = 0;
        private const int Trainer = 1;
        private const int Duel = 2;
        private const int Watcher = 3;
        /// <summary>
        /// Speed in metres per second for Strolls; CaptainsAtTable also uses this value as its z
        /// tolerance.
        /// </summary>
        private const float StrollSpeed = 1.5f;

        internal static int devCrowd;
        /// <summary>
        /// Layer mask for Ground's raycasts, built on first use and shared by all instances.
        /// </summary>
        private static int mask;

        /// <summary>
        /// A beast's sound: every is the base interval in seconds, next is the Time.time of the
        /// next try.
        /// </summary>
        private class Voice { internal Transform who; internal EffectList sound; internal float every, next;
            internal string name; }
        /// <summary>
        /// One performance. who, together with partner for a duel, does the acting, and kind picks
        /// the routine. offset shifts the shared clock so that actors of the same kind are out of
        /// step. last holds the latest tick index acted on.
        /// </summary>
        private class Actor
        {
            internal SpiritHuman who, partner;
            internal int kind;
            internal float offset;
            /// <summary>
            /// long.MinValue means no tick has been seen yet, so a Feaster's first tick only
            /// records its index and does not eat.
            /// </summary>
            internal long last = long.MinValue;
        }
        /// <summary>
        /// A straight walk to a host-local spot, ending in a given world rotation; back marks a
        /// duellist returning into the ring.
        /// </summary>
        private class Move
        {
            internal SpiritHuman who;
            internal Vector3 to;
            internal Quaternion end;
            internal bool back;
        }
        /// <summary>
        /// A looped route. points are host-local x,z, and lengths[i] is the distance from point i
        /// to the next, with the last wrapping to the first. cycle is the seconds of one full lap
        /// including rests, and clock is the seconds run so far. Either who or beast is set; body,
        /// when present, is the kinematic Rigidbody the walker is moved through.
        /// </summary>
        private class Walker
        {
            internal SpiritHuman who;
            internal Vector2[] points;
            internal float[] lengths;
            internal float speed, rest, cycle;
            internal double clock;
            internal Rigidbody body;
            internal Quaternion facing;
            internal Transform beast;
            internal Animator legs;
        }

        /// <summary>
        /// Centres in host-local x,z of the duelling ring, the yard and the feast's benches.
        /// </summary>
        private static readonly Vector2 Ring = new Vector2(40f, 6f);
        private static readonly Vector2 Yard = new Vector2(40f, -18.5f);
        private static readonly Vector2 Feast = new Vector2(-42f, 8f);
        /// <summary>
        /// Armour sets are picked with (i*7+3) mod 11. Because 7 and 11 share no factor, eleven
        /// consecutive indices use every set once. Example: i=0 gives set 3 and i=1 gives set 10.
        /// An empty fourth entry means no cape.
        /// </summary>
        private static readonly string[][] Gear = new[]
        {
            new[] { "HelmetIron", "ArmorIronChest", "ArmorIronLegs", "CapeWolf" },
            new[] { "HelmetBronze", "ArmorBronzeChest", "ArmorBronzeLegs", "CapeDeerHide" },
            new[] { "HelmetPadded", "ArmorPaddedCuirass", "ArmorPaddedGreaves", "CapeLox" },
            new[] { "HelmetDrake", "ArmorWolfChest", "ArmorWolfLegs", "CapeWolf" },
            new[] { "HelmetBerserker", "ArmorBerserkerChest", "ArmorBerserkerLegs", "" },
            new[] { "HelmetCarapace", "ArmorCarapaceChest", "ArmorCarapaceLegs", "CapeFeather" },
            new[] { "HelmetFlametal", "ArmorFlametalChest", "ArmorFlametalLegs", "CapeAsh" },
            new[] { "HelmetFenring", "ArmorFenringChest", "ArmorFenringLegs", "" },
            new[] { "HelmetRoot", "ArmorRootChest", "ArmorRootLegs", "" },
            new[] { "HelmetTrollLeather", "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs", "CapeTrollHide" },
            new[] { "HelmetLeather", "ArmorLeatherChest", "ArmorLeatherLegs", "CapeLinen" },
        };
        /// <summary>
        /// Read by modulo in Warrior, Guard and BrimFolk, so any index stays in range.
        /// </summary>
        private static readonly string[] MenHair =
        {
            "Hair1", "Hair2", "Hair3", "Hair5", "Hair6", "Hair7", "Hair9", "Hair10",
        };
        private static readonly string[] WomenHair = { "Hair12", "Hair14", "Hair16", "Hair18", "Hair20" };
        private static readonly string[] Beards =
        {
            "Beard1", "Beard2", "Beard3", "Beard5", "Beard6", "Beard7", "Beard9", "Beard10",
        };
        /// <summary>
        /// Hair colours as RGB components from 0 to 1.
        /// </summary>
        private static readonly Vector3[] HairColours =
        {
            new Vector3(0.85f, 0.7f, 0.45f), new Vector3(0.65f, 0.3f, 0.15f),
            new Vector3(0.4f, 0.27f, 0.17f), new Vector3(0.12f, 0.1f, 0.09f),
            new Vector3(0.6f, 0.45f, 0.3f), new Vector3(0.62f, 0.6f, 0.58f),
        };
        private static readonly string[] GuardGear =
            { "HelmetFlametal", "ArmorFlametalChest", "ArmorFlametalLegs", "CapeAsh" };
        /// <summary>
        /// Witness ids in standing order; the empty entry becomes Saevar. WitnessLines is indexed
        /// the same way.
        /// </summary>
        private static readonly string[] WitnessOrder = { "ketill", "sigrun", "ormr", "grimr", "" };
        private static readonly string[] WitnessLines =
        {
            "$iov_t5_ketill", "$iov_t5_sigrun", "$iov_t5_ormr", "$iov_t5_grimr", "$iov_t5_saevar",
        };
        /// <summary>
        /// Weapons and shields, paired by index.
        /// </summary>
        private static readonly string[] Watching =
            { "AxeIron", "SwordIron", "MaceBronze", "AxeBronze", "SwordSilver", "MaceIron" };
        private static readonly string[] WatchingShields =
            { "ShieldWood", "ShieldBanded", "ShieldBronzeBuckler", "ShieldSilver", "ShieldWood", "ShieldBlackmetal" };

        /// <summary>
        /// The most recent instance becomes Current; OnDestroy clears Current only if it still
        /// points to this one.
        /// </summary>
        private void Awake()
        {
            Current = this;
        }

        internal static ValhallaPeople Current;
        /// <summary>
        /// Whether the hall should be shown; Show compares against this so that repeated calls
        /// change nothing.
        /// </summary>
        private bool here;
        private Coroutine making;
        /// <summary>
        /// Hafdís standing at the rock's edge; it stays null when her duel is already won, and then
        /// HafdisAway does nothing.
        /// </summary>
        private SpiritHuman edgeHafdis;
        /// <summary>
        /// The character being sent off by Farewell, kept so that Clear can remove her if the
        /// farewell is cut short.
        /// </summary>
        private Character farewellOf;
        /// <summary>
        /// Inactive parent for new beast copies, created on first use.
        /// </summary>
        private GameObject beastHolder;

        /// <summary>
        /// Does nothing when already in the requested state. Turning on starts Make, which builds
        /// over several frames; turning off calls Clear at once.
        /// </summary>
        internal void Show(bool on)
        {
            if (on == here) return;
            here = on;
            if (on)
            {
                making = StartCoroutine(Make());
                return;
            }
            Clear();
        }

        /// <summary>
        /// Rebuilds only if the hall is shown. Clear empties everything, and here is reset so that
        /// Show(true) gets past its same-state check.
        /// </summary>
        internal void Remake()
        {
            bool was = here;
            Clear();
            here = false;
            if (was) Show(true);
        }

        /// <summary>
        /// StopAllCoroutines halts Make, Farewell, Becoming and Going part-way through, so every
        /// list they fill is emptied here as well. Hafdís, if she is being sent off, is destroyed
        /// only by her network owner, as Farewell itself does.
        /// </summary>
        private void Clear()
        {
            StopAllCoroutines();
            making = null;
            if (farewellOf != null && farewellOf.GetComponent<ZNetView>() != null
                && farewellOf.GetComponent<ZNetView>().IsOwner() && ZNetScene.instance != null)
                ZNetScene.instance.Destroy(farewellOf.gameObject);
            farewellOf = null;
            witnesses.Clear();
            byTheTale.Clear();
            // Destroying everything in made also covers byTheTale, the witnesses and the captains;
            // those lists are then only emptied.
            foreach (GameObject g in made)
                if (g != null) Destroy(g);
            made.Clear();
            walkers.Clear();
            actors.Clear();
            everyone.Clear();
            moves.Clear();
            voices.Clear();
            captains.Clear();
            captainSeats.Clear();
            edgeHafdis = null;
            ringPair = null;
            ringCleared = false;
            // Forgets the duellists' homes, so the first RingCleared after a rebuild records fresh
            // ones.
            ringHomeKnown[0] = ringHomeKnown[1] = false;
        }

        private void OnDestroy()
        {
            Clear();
            if (Current == this) Current = null;
        }

        /// <summary>
        /// Forced full hall (1 the hall done, 0 its feast not yet).
        /// -1, the default, means what the world flags say.
        /// </summary>
        internal static int devAfter = -1;

        /// <summary>
        /// devAfter forces the state when it is 0 or 1. Otherwise the global key decides, and with
        /// no ZoneSystem the hall is built in its before state.
        /// </summary>
        private bool After()
        {
            if (devAfter >= 0) return devAfter == 1;
            return ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(DoneKey);
        }

        /// <summary>
        /// Builds in batches with a yield between them, which spreads the work over several frames;
        /// Clear can stop it between any two batches.
        /// </summary>
        private IEnumerator Make()
        {
            bool after = After();
            // The hall's thrones and the guards on their posts, as the tale stands.
            Thrones(after);
            SeatsGuard(after);

            // The Brim Folk at their feast, and Hafdís at the rock's edge.
            SoulsAtTheFeast();
            HafdisAtTheEdge();
            yield return null;

            // The two duellists stand 5.9 from the ring centre, at 126 and 342 degrees. Each faces
            // the point 4.4 out along its own angle, which lies toward the centre, so both face
            // inward. Their looks use Warrior's formulas with pair as the index: pair 0 gets gear
            // set 3 and pair 1 set 10, and both are men. Once both exist they form one Duel actor,
            // kept as ringPair for RingCleared.
            SpiritHuman first = null;
            int pair = 0;
            foreach (float a in new[] { 126f, 342f })
            {
                string[] g = Gear[(pair * 7 + 3) % Gear.Length];
                bool woman = pair % 4 == 2;
                SpiritHuman.Look l = new SpiritHuman.Look
                {
                    Model = woman ? 1 : 0,
                    Hair = woman ? WomenHair[pair % WomenHair.Length] : MenHair[pair * 3 % MenHair.Length],
                    Beard = woman ? "" : Beards[(pair * 5 + 1) % Beards.Length],
                    HairColor = HairColours[(pair * 5 + 2) % HairColours.Length],
                    SkinColor = Vector3.one * (0.86f + 0.14f * Pick(pair, 3)),
                    Helmet = g[0], Chest = g[1], Legs = g[2], Shoulder = g[3],
                };
                Vector3 at = new Vector3(Ring.x + Mathf.Cos(a * Mathf.Deg2Rad) * 5.9f,
                    0f, Ring.y + Mathf.Sin(a * Mathf.Deg2Rad) * 5.9f);
                Vector3 shield = new Vector3(Ring.x + Mathf.Cos(a * Mathf.Deg2Rad) * 4.4f, 0f,
                    Ring.y + Mathf.Sin(a * Mathf.Deg2Rad) * 4.4f);
                SpiritHuman s = Stand(l, at, new Vector3(shield.x - at.x, 0f, shield.z - at.z),
                    4f, "AtgeirBlackmetal", "");
                Speaks(s, 5, 2.3f);
                if (pair == 0) first = s;
                else if (first != null && s != null)
                {
                    ringPair = new Actor { who = first, partner = s, kind = Duel };
                    actors.Add(ringPair);
                }
                pair++;
            }
            Plugin.Debug("Valhalla: two ghosts and their playground");
            yield return null;

            // The ring master, once only.
            {
                // The ring master stands 5.6 from the ring centre along z, holding a chitin sword.
                Vector3 at = new Vector3(Ring.x, 0f, Ring.y);
                SpiritHuman rm = Stand(RingMaster(), at + new Vector3(0f, 0f, 5.6f),
                    new Vector3(at.x - Ring.x, 0f, at.z - Ring.y), 4f, "SwordChitin", "");
                Speaks(rm, 6, 2.4f);
            }
            // A guard 7.9 on the -x side of the ring centre, facing +x toward the ring.
            Speaks(Stand(Guard(1), new Vector3(Ring.x - 7.9f, 0f, Ring.y),
                new Vector3(1f, 0f, 0f), 4f, GuardWeapon, ""),
                4, 2.3f);
            // A solid guard walking a closed four-point loop around the ring at 0.28 m/s.
            // walkerHolds is empty at this point, so this guard carries nothing.
            Speaks(Walk(Guard(9), Solid, 0.28f, 0f, true,
                new Vector2(Ring.x + 10f, Ring.y - 1.5f), new Vector2(Ring.x + 1.5f, Ring.y - 10f),
                new Vector2(Ring.x - 9.2f, Ring.y + 0.8f), new Vector2(Ring.x + 3.5f, Ring.y + 9.6f)),
                4, 2.3f);
            yield return null;
            Plugin.Debug("Valhalla: the ring, its master and the horse patrol");

            // The players' own hall, a post in each doorway.
            Speaks(Stand(Guard(3), new Vector3(0f, 0f, 4.8f), new Vector3(0f, 0f, -1f), 4f, ""), 4, 2.3f);
            Speaks(Stand(Guard(34), new Vector3(-4.1f, 0f, HallEnd + 0.6f), Vector3.back, 4f, "", ""), 3, 2.3f);
            Speaks(Stand(Guard(40), new Vector3(4.1f, 0f, HallEnd + 0.6f), Vector3.back, 4f, "", ""), 3, 2.3f);

            // The brotherhood at the yard's edge, watching the ring.
            for (int i = 0; i < 4; i++)
            {
                Vector2 post = Yard + new Vector2(i < 2 ? -17.5f : 17.5f, i % 2 == 0 ? -11.8f : -25.4f);
                Vector3 where = new Vector3(post.x, 0f, post.y);
                Vector3 peer = new Vector3(Ring.x - post.x, 0f, Ring.y - post.y).normalized;
                SpiritHuman yard = Stand(Guard(37 + i), where, peer, 4f, "KnifeFlint", "");
                Speaks(yard, 4, 2.4f);
                Act(yard, Watcher, 4f + i * 9.1f);
            }
            Plugin.Debug("T5: the brotherhood at the yard's edge");

            // A lox lying by each table cloth, and the hall's wolves.
            foreach (Transform cloth in Children("iov_table_cloth"))
                Tale(Beast("Lox", cloth.localPosition + new Vector3(2.4f, 0f, -1.5f), new Vector3(1f, 0f, 0.3f),
                    6, 1f, Color.white, "lying"));
            Wolves(after);
        }

        /// <summary>
        /// Records a thing as part of the changing arrangement. A null passes through unrecorded,
        /// so a failed spawn can be wrapped without a check.
        /// </summary>
        private T Tale<T>(T thing) where T : Component
        {
            if (thing != null) byTheTale.Add(thing.gameObject);
            return thing;
        }

        private GameObject Tale(GameObject thing)
        {
            if (thing != null) byTheTale.Add(thing);
            return thing;
        }

        /// <summary>
        /// The throne within 9 of the hall's centre line in x, which tells it apart from any other
        /// thrones.
        /// </summary>
        private Transform HallThrone
        {
            get { return Find("piece_throne01", t => Mathf.Abs(t.localPosition.x) < 9f); }
        }

        /// <summary>
        /// Before the tale's end Bragi sits the hall's throne and Odin the black marble
        /// one; after it Odin takes the hall's throne and Bragi stands before him.
        /// </summary>
        private void Thrones(bool after)
        {
            // Either stays null when no matching piece is a direct child; Seat then returns null
            // and no one sits there.
            Transform hall = HallThrone;
            Transform marble = Find("piece_blackmarble_throne", t => true);
            if (after)
            {
                Speaks(Tale(Seat(Odin(), hall, 0f, "", 0)), 2, 1.7f);
                Speaks(Tale(Stand(Bragi(), new Vector3(-2f, 0f, 33.8f), Vector3.back, 3f, "", "")), 0, 2.2f);
                return;
            }
            Speaks(Tale(Seat(Bragi(), hall, 0f, "", 0)), 0, 1.7f);
            Speaks(Tale(Seat(Odin(), marble, 0f, "", 0)), 2, 1.7f);
        }

        /// <summary>
        /// Before the tale's end, four guards and a patrol around the lookout; after
        /// it, two guards before the hall's throne.
        /// </summary>
        private void SeatsGuard(bool after)
        {
            // Guard numbers start at 20, which gives these guards looks different from the other
            // guards.
            float lookout = IsletBuilder.LookoutZ;
            int n = 20;
            if (!after)
            {
                // Four corner guards, 8.2 out in x and z from the lookout, each facing outward
                // along its own offset.
                foreach (float x in new[] { -8.2f, 8.2f })
                    foreach (float z in new[] { -8.2f, 8.2f })
                        Speaks(Tale(Stand(Guard(n++), new Vector3(x, 0f, lookout + z), new Vector3(x, 0f, z),
                            4f, GuardWeapon, "")), 4, 2.3f);
                // Set just before Walk, which is the only reader, so this patrol alone holds the
                // guard weapon.
                walkerHolds = GuardWeapon;
                // A solid circular patrol: 20 points on a radius of 10.5 around the lookout,
                // starting at 0.3 radians, walked at 1 m/s without rests.
                Speaks(Tale(Walk(Guard(n++), Solid, 1f, 0f, true,
                    Circle(new Vector2(0f, lookout), 10.5f, 20, 0.3f))), 4, 2.3f);
                return;
            }
            // After the tale's end, Guard(20) and Guard(21) flank the throne at z 34.6.
            foreach (float x in new[] { -4.1f, 4.1f })
                Speaks(Tale(Stand(Guard(n++), new Vector3(x, 0f, 34.6f), Vector3.back, 4f, GuardWeapon, "")), 3, 2.3f);
        }

        /// <summary>Two sleeping wolves: by the lookout before the tale's end, at the throne's feet after it.</summary>
        private void Wolves(bool after)
        {
            float lookout = IsletBuilder.LookoutZ;
            Transform throne = HallThrone;
            // side is -1 or 1. After the tale's end the wolves lie 1.45 either side of the throne
            // and 0.2 in front of it. Before it, or when no throne is found, they lie 2.7 either
            // side of the lookout and 3.25 beyond it, each turned toward the centre line.
            foreach (float side in new[] { -1f, 1f })
            {
                if (after && throne != null)
                    Tale(Beast("Wolf", new Vector3(throne.localPosition.x + side * 1.45f, 0f, throne.localPosition.z - 0.2f),
                        Vector3.back, 4f, 1f, new Color(1f, 0.9f, 0.68f), "sleeping"));
                else
                    Tale(Beast("Wolf", new Vector3(side * 2.7f, 0f, lookout + 3.25f), new Vector3(-side, 0f, 0f),
                        6f, 1f, new Color(1f, 0.9f, 0.68f), "sleeping"));
            }
        }

        /// <summary>
        /// Every thing put up with <see cref="Tale"/>, taken down again when the
        /// tale's end comes, and the hall set up anew for the after: Odin on his
        /// throne, his guards and his wolves.
        /// </summary>
        internal void TaleEnds()
        {
            // Each tale object is taken out of every list that drives it before it is destroyed,
            // so Update and Perform never reach a dead entry. Actors are matched on who only.
            foreach (GameObject go in byTheTale)
            {
                if (go == null) continue;
                var spirit = go.GetComponent<SpiritHuman>();
                if (spirit != null)
                {
                    everyone.Remove(spirit);
                    walkers.RemoveAll(w => w.who == spirit);
                    actors.RemoveAll(a => a.who == spirit);
                }
                else walkers.RemoveAll(w => w.beast == go.transform);
                voices.RemoveAll(v => v.who == go.transform);
                made.Remove(go);
                Destroy(go);
            }
            byTheTale.Clear();
            // The after arrangement is built through Tale again, so these objects become the new
            // byTheTale.
            Thrones(true);
            SeatsGuard(true);
            Wolves(true);
            Transform ht = HallThrone;
            if (ht != null)
                LightBeam.Over(ht.position, 5f, 1.8f, 1.2f, 2.6f, true);
            Plugin.Debug("Valhalla: the tale's end: Odin to his hall");
        }

        /// <summary>
        /// A fighting soul: gear sets that differ so they read as individuals rather
        /// than a uniform, with hair, hair colours and beards from the vanilla set.
        /// </summary>
        private static SpiritHuman.Look Warrior(int i, bool helmet)
        {
            // Example: i=2 gives gear set 6 and, since 2 mod 4 is 2, a woman with no beard. Skin
            // is a grey from 0.86 to 1, chosen by Pick.
            string[] g = Gear[(i * 7 + 3) % Gear.Length];
            bool woman = i % 4 == 2;
            return new SpiritHuman.Look
            {
                Model = woman ? 1 : 0,
                Hair = woman ? WomenHair[i % WomenHair.Length] : MenHair[i * 3 % MenHair.Length],
                Beard = woman ? "" : Beards[(i * 5 + 1) % Beards.Length],
                HairColor = HairColours[(i * 5 + 2) % HairColours.Length],
                SkinColor = Vector3.one * (0.86f + 0.14f * Pick(i, 3)),
                Helmet = helmet ? g[0] : "", Chest = g[1], Legs = g[2], Shoulder = g[3],
            };
        }

        /// <summary>A guard in full flametal.</summary>
        private static SpiritHuman.Look Guard(int i)
        {
            // Hair, beard and colour use different multipliers on the index, so neighbouring guard
            // numbers look different; Model keeps its default.
            return new SpiritHuman.Look
            {
                Hair = MenHair[(i * 5 + 1) % MenHair.Length],
                Beard = Beards[(i * 3 + 2) % Beards.Length],
                HairColor = HairColours[(i * 7 + 3) % HairColours.Length],
                SkinColor = Vector3.one * (0.86f + 0.14f * Pick(i, 41)),
                Helmet = GuardGear[0], Chest = GuardGear[1], Legs = GuardGear[2], Shoulder = GuardGear[3],
            };
        }

        private static SpiritHuman.Look Odin()
        {
            return new SpiritHuman.Look
            {
                Hair = "Hair8", Beard = "Beard11", HairColor = new Vector3(0.72f, 0.72f, 0.74f),
                Helmet = "HelmetOdin", Chest = "ArmorMageChest", Legs = "ArmorMageLegs", Shoulder = "CapeOdin",
            };
        }

        private static SpiritHuman.Look Bragi()
        {
            return new SpiritHuman.Look
            {
                Hair = "Hair4", Beard = "Beard12", HairColor = new Vector3(0.86f, 0.8f, 0.68f),
                Chest = "ArmorTunic3", Legs = "ArmorLeatherLegs", Shoulder = "CapeLinen",
            };
        }

        /// <summary>
        /// The felled captain in the seafarer's kit: hat, vest, trousers and cape.
        /// </summary>
        internal static SpiritHuman.Look Saevar()
        {
            return new SpiritHuman.Look
            {
                Hair = "Hair3", Beard = "Beard5", HairColor = new Vector3(0.45f, 0.33f, 0.22f),
                Helmet = "IoV_CaptainHat", Chest = "IoV_SeafarerVest",
                Legs = "IoV_DeckhandTrousers", Shoulder = "IoV_SeafarerCape",
            };
        }

        /// <summary>
        /// A Brim Folk seat-filler in the seafarer's vest and trousers, with their
        /// own hair and faces.
        /// </summary>
        internal static SpiritHuman.Look BrimFolk(int i)
        {
            bool woman = i % 2 == 1;
            return new SpiritHuman.Look
            {
                Model = woman ? 1 : 0,
                Hair = woman ? WomenHair[(i + 1) % WomenHair.Length] : MenHair[(i + 2) % MenHair.Length],
                Beard = woman ? "" : Beards[i % Beards.Length],
                HairColor = HairColours[(i + 1) % HairColours.Length],
                Chest = "IoV_SeafarerVest", Legs = "IoV_DeckhandTrousers",
            };
        }

        /// <summary>
        /// A ghost seated on a piece, sitting slightly off the exact attach point
        /// along the piece's own length (nonzero only to fill a bench's ends).
        /// </summary>
        private SpiritHuman Seat(SpiritHuman.Look look, Transform piece, float along,
            string right = "", int ghost = 0)
        {
            if (piece == null) return null;
            GameObject prefab = PrefabManager.Instance.GetPrefab(Clean(piece.name));
            // Not every prefab that looks like a seat has a Chair component.
            Chair chair = prefab != null ? prefab.GetComponentInChildren<Chair>(true) : null;
            if (chair == null || chair.m_attachPoint == null)
            {
                Plugin.Debug("Valhalla: " + piece.name + " has no seat");
                return null;
            }
            // sit is the attach point in the prefab root's space and turn is its rotation relative
            // to that root. piece.TransformPoint then gives the world position on this piece, and
            // piece.rotation*turn gives the world facing.
            Vector3 sit = prefab.transform.InverseTransformPoint(chair.m_attachPoint.position);
            Quaternion turn = Quaternion.Inverse(prefab.transform.rotation) * chair.m_attachPoint.rotation;
            Vector3 local = piece.TransformPoint(sit);
            // along shifts the sitter along whichever world axis, x or z, the bench's bounds are
            // longer in. Example: for a bench wider in x, an along of 0.55 moves the sitter 0.55
            // along world x.
            if (along != 0)
            {
                Bounds size = Size(piece);
                Vector3 length = size.size.x >= size.size.z ? Vector3.right : Vector3.forward;
                local += length * along;
            }
            // The chair's own attach animation is passed, so the sitter takes the same pose the
            // game would give.
            return Add(SpiritHuman.MakeLocal(look, 1, chair.m_attachAnimation, ghost,
                transform, local, piece.rotation * turn, right));
        }

        /// <summary>
        /// Fills the feast's benches with Brim Folk, two to a bench, leaving the
        /// captains' seats free and a few places empty; returns how many sat down.
        /// </summary>
        private int SoulsAtTheFeast()
        {
            // No one is seated until RanNet.Done is true.
            if (!RanNet.Done) return 0;
            HashSet<Transform> taken = new HashSet<Transform>();
            // Benches reserved for captains are left entirely to them.
            foreach (KeyValuePair<Transform, float> used in captainSeats.Values)
                taken.Add(used.Key);
            int filled = 0;
            int h = 0;
            foreach (Transform bench in Children("piece_bench01"))
            {
                Vector3 at = bench.localPosition;
                // Only benches within 9 in x and 10 in z of the feast centre count; h numbers
                // those benches from 1.
                if (Mathf.Abs(at.x - Feast.x) > 9f || Mathf.Abs(at.z - Feast.y) > 10f) continue;
                h++;
                foreach (float along in new[] { -0.55f, 0.55f })
                {
                    if (taken.Contains(bench)) continue;
                    // Pick gives a fixed value for each place, so about 28 percent of places
                    // (values over 0.72) stay empty, and the same ones on every build. Example:
                    // the right-hand place on bench h=3 uses index 7.
                    if (Pick(h * 2 + (along > 0 ? 1 : 0), 59) > 0.72f) continue;
                    // Every third seated soul, starting with the second, holds a tankard. Feast
                    // offsets step by 4.3 seconds so the souls don't eat together.
                    SpiritHuman who = Seat(BrimFolk(filled), bench, along,
                        filled % 3 == 1 ? "Tankard" : "", 1);
                    Act(who, Feaster, filled * 4.3f + 2f);
                    filled++;
                }
            }
            Plugin.Debug("Valhalla: " + filled + " freed souls at the Brim Folk's feast");
            return filled;
        }

        /// <summary>
        /// Hafdís at the rock's edge, armed and waiting, until her duel is won.
        /// </summary>
        private void HafdisAtTheEdge()
        {
            // After the duel is won she is not placed at all, and edgeHafdis stays null.
            if (Story.Key("iovt5duelwon")) return;
            Vector2 far = IsletBuilder.HafdisEdge;
            Vector3 at = new Vector3(far.x, 0f, far.y);
            SpiritHuman.Look l = new SpiritHuman.Look
            {
                Model = 1, Hair = "Hair20", HairColor = ValhallaDuel.HafdisHair,
                Chest = "ArmorCarapaceChest", Legs = "ArmorCarapaceLegs", Shoulder = "CapeFeather",
            };
            // Her facing is her own position vector, so she looks away from the host's origin.
            edgeHafdis = Stand(l, at, new Vector3(far.x, 0f, far.y), 4f, "SpearElderbark", "ShieldSerpentscale");
            Speaks(edgeHafdis, 7, 2.2f);
            Plugin.Debug("Valhalla: Hafdís at the rock's edge, at " + far.ToString("F1"));
        }

        /// <summary>Hafdís leaving the rock's edge, or coming back to it.</summary>
        internal void HafdisAway(bool away, float after = 0f)
        {
            if (edgeHafdis == null) return;
            StartCoroutine(Going(edgeHafdis.gameObject, away, after));
        }

        /// <summary>
        /// Does nothing when the object is gone or already in the requested state, that is away and
        /// inactive, or back and active. Otherwise a beam plays and, one second later, the object
        /// is hidden or shown. It is never destroyed here, so Clear still owns it.
        /// </summary>
        private static IEnumerator Going(GameObject go, bool away, float after)
        {
            if (after > 0) yield return new WaitForSeconds(after);
            if (go == null || away == !go.activeSelf) yield break;
            LightBeam.Over(go.transform.position, 3f, 1.8f, 0.9f, 2f, true);
            yield return new WaitForSeconds(1f);
            if (go != null) go.SetActive(!away);
        }

        /// <summary>
        /// The captains come to watch Hafdís's bout, in a row facing the ring; sent
        /// away again when it is over.
        /// </summary>
        internal void Witnesses(bool come)
        {
            // Sending the witnesses away hides each one through Going and forgets them at once;
            // the hidden objects stay in made until Clear.
            if (!come)
            {
                foreach (SpiritHuman w in witnesses)
                    if (w != null) StartCoroutine(Going(w.gameObject, true, 0f));
                witnesses.Clear();
                return;
            }
            // Runs only when no witnesses exist and the hall is built.
            if (witnesses.Count > 0 || made.Count == 0) return;
            float ang = WitnessAngle * Mathf.Deg2Rad;
            Vector2 front = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang));
            Vector2 side = new Vector2(-front.y, front.x);
            for (int i = 0; i < WitnessOrder.Length; i++)
            {
                // Five places centred on the row, offset by (i-2)*1.15 along side. With front at
                // (-1,0), side is (0,-1), so i=0 stands at z 8.3 and i=4 at z 3.7, all at x 31.4,
                // each facing the ring centre.
                Vector2 at = Ring + front * WitnessRow + side * ((i - (WitnessOrder.Length - 1) * 0.5f) * WitnessApart);
                Vector3 w = new Vector3(at.x, 0f, at.y);
                string id = WitnessOrder[i];
                SpiritHuman x = Stand(id.Length > 0 ? CaptainLook(id) : Saevar(), w,
                    new Vector3(Ring.x - w.x, 0f, Ring.y - w.z), 4f);
                if (x == null) continue;
                // Captains speak with voice 6 and Saevar with voice 1; the captain's id is handed
                // to its speaker.
                Speaks(x, id.Length > 0 ? 6 : 1, 2.2f);
                var vs = x.GetComponent<ValhallaSpeaker>();
                if (vs != null) vs.captain = id;
                LightBeam.Over(x.transform.position, 3.2f, 1.6f, 0.6f, 2.2f, true);
                witnesses.Add(x);
            }
            Plugin.Debug("T5: " + witnesses.Count + " come to watch Hafdís's bout");
        }

        internal void Ceremony(Character her)
        {
            farewellOf = her;
            StartCoroutine(Farewell(her));
        }

        /// <summary>
        /// Hafdís's farewell: the captains gather in a fan before her, each speaks a
        /// line, she says hers and is gone; then Odin rises and the hall turns to
        /// its after.
        /// </summary>
        private System.Collections.IEnumerator Farewell(Character her)
        {
            // From here to TaleEnds the farewell takes about 48.8 s with five witnesses: 3 + 2 + 5
            // + 24 + 6 + 1.3 + 3 + 2.5 + 2.
            yield return new WaitForSeconds(3f);
            if (her == null) yield break;
            // All positions are in host-local x,z, so the fan is laid out on the host's ground
            // plane.
            Vector3 spotW = transform.InverseTransformPoint(her.transform.position);
            Vector2 mine = new Vector2(spotW.x, spotW.z);
            Vector2 gather = Vector2.zero;
            List<SpiritHuman> row = new List<SpiritHuman>();
            foreach (SpiritHuman w in witnesses)
            {
                if (w == null) continue;
                row.Add(w);
                Vector3 wat = transform.InverseTransformPoint(w.transform.position);
                gather += new Vector2(wat.x, wat.z);
            }
            if (row.Count > 0)
            {
                // A fan back from Hafdís's place, the captains sorted by their angle
                // around her so none crosses another on the way.
                Vector2 toward = (gather / row.Count - mine).normalized;
                if (toward == Vector2.zero) toward = Vector2.left;
                Func<Vector2, float> round = p => Vector2.SignedAngle(toward, p - mine);
                row.Sort((a, b) =>
                {
                    Vector3 pa = transform.InverseTransformPoint(a.transform.position);
                    Vector3 pb = transform.InverseTransformPoint(b.transform.position);
                    return round(new Vector2(pa.x, pa.z)).CompareTo(round(new Vector2(pb.x, pb.z)));
                });
                // The fan spans 120 degrees. With five captains each step is 30, so they stand at
                // -60, -30, 0, 30 and 60 degrees around toward, 2.8 from her. A lone captain
                // stands straight along toward.
                float each = row.Count > 1 ? 120f / (row.Count - 1) : 0f;
                int n = 0;
                while (n < row.Count)
                {
                    float a = (row.Count > 1 ? -60f + n * each : 0f) * Mathf.Deg2Rad;
                    Vector2 dir = new Vector2(toward.x * Mathf.Cos(a) - toward.y * Mathf.Sin(a),
                        toward.x * Mathf.Sin(a) + toward.y * Mathf.Cos(a));
                    Vector3 at = new Vector3(mine.x + dir.x * 2.8f, 0f, mine.y + dir.y * 2.8f);
                    // Strolls walks each captain to its spot and turns it to face her; the starts
                    // are 0.4 s apart, so they leave one at a time.
                    moves.Add(new Move { who = row[n], to = at,
                        end = transform.rotation * Quaternion.LookRotation(new Vector3(-dir.x, 0f, -dir.y)) });
                    yield return new WaitForSeconds(0.4f);
                    n++;
                }
            }
            // A breath for the captains to reach the row before the hall answers.
            yield return new WaitForSeconds(5f);
            // Each captain's line, one at a time.
            for (int i = 0; i < witnesses.Count && i < WitnessLines.Length; i++)
            {
                ValhallaSpeaker v = witnesses[i] != null ? witnesses[i].GetComponent<ValhallaSpeaker>() : null;
                if (v == null) continue;
                v.Say(WitnessLines[i], 4.6f);
                yield return new WaitForSeconds(4.8f);
            }
            if (her != null && Chat.instance != null)
                Chat.instance.SetNpcText(her.gameObject, Vector3.up * 2.2f, 30f, 7f, "",
                    "$iov_t5_farewell", false);
            yield return new WaitForSeconds(6f);
            if (her != null && ZNetScene.instance != null)
            {
                LightBeam.Over(her.transform.position, 5f, 1.8f, 1.2f, 2.6f, true);
                BossKit.Effect("vfx_odin_despawn", her.transform.position);
            }
            yield return new WaitForSeconds(1.3f);
            // Only the network owner destroys her; farewellOf is then cleared so that Clear does
            // not try again.
            if (her != null && her.GetComponent<ZNetView>() != null && her.GetComponent<ZNetView>().IsOwner())
                ZNetScene.instance.Destroy(her.gameObject);
            farewellOf = null;
            yield return new WaitForSeconds(3f);
            Witnesses(false);
            yield return new WaitForSeconds(2.5f);
            if (MessageHud.instance != null)
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                    "$iov_t5_odin_rises");
            BossKit.Effect("vfx_odin_despawn", ValhallaSpeaker.highSeat);
            yield return new WaitForSeconds(2f);
            if (ValhallaDuel.Current != null) ValhallaDuel.Current.Stop();
            Plugin.Debug("T5: Hafdís's farewell done; Odin to the hall");
            // TaleEnds rebuilds the hall in its after state; HafdisSpear then plants the spear if
            // the duel-won key is set.
            TaleEnds();
            HafdisSpear();
        }

        /// <summary>
        /// Once her duel is won, Hafdís's spear stands planted point up by the ring,
        /// with a solid shaft and a faint glow at its head.
        /// </summary>
        private void HafdisSpear()
        {
            // Only the spear prefab's attach child, its visible part, is copied.
            if (!Story.Key("iovt5duelwon")) return;
            GameObject sp = PrefabManager.Instance.GetPrefab("SpearElderbark");
            Transform attach = sp != null ? sp.transform.Find("attach") : null;
            if (attach == null) return;
            GameObject clone = Instantiate(attach.gameObject, transform, false);
            clone.name = "IoV_HafdisSpear";
            clone.SetActive(true);
            // Nothing of the carried weapon may stay alive on the planted one.
            foreach (MonoBehaviour m in clone.GetComponentsInChildren<MonoBehaviour>(true))
                DestroyImmediate(m);
            foreach (Collider c in clone.GetComponentsInChildren<Collider>(true)) DestroyImmediate(c);
            foreach (Rigidbody rbx in clone.GetComponentsInChildren<Rigidbody>(true))
                DestroyImmediate(rbx);
            // Parented to the host, the clone takes the attach child's world scale as its own
            // local scale.
            clone.transform.localScale = attach.lossyScale;
            Vector3 at = new Vector3(Ring.x, 0f, Ring.y + 10.7f);
            clone.transform.localPosition = at;
            clone.transform.localRotation = Quaternion.identity;
            // The longest bounds axis is the shaft; the end farther from the pivot
            // is taken as the point and turned upward.
            Bounds mine = OwnBounds(clone);
            Vector3 ext = mine.size;
            Vector3 axis = ext.x >= ext.y && ext.x >= ext.z ? Vector3.right
                : ext.y >= ext.z ? Vector3.up : Vector3.forward;
            // hi and lo are the signed positions of the bounds' two ends along that axis, measured
            // from the clone's pivot.
            float hi = Vector3.Dot(mine.max, axis), lo = Vector3.Dot(mine.min, axis);
            Vector3 up = Mathf.Abs(hi) >= Mathf.Abs(lo) ? -axis : axis;
            clone.transform.localRotation = Quaternion.FromToRotation(up, Vector3.up);
            // After the turn, the clone's world bounds are measured. The centre of its lowest face
            // is then moved onto the ground found from 4 above, and 0.35 lower still, so the
            // spear's base sits in the ground.
            Bounds world = WorldBounds(clone);
            float ground = Ground(at.x, at.z, 4f);
            Vector3 drop = transform.InverseTransformPoint(new Vector3(world.center.x, world.min.y, world.center.z));
            clone.transform.localPosition += new Vector3(at.x - drop.x, ground - 0.35f - drop.y, at.z - drop.z);
            Bounds shaft = WorldBounds(clone);
            // A separate upright capsule on the static_solid layer gives the shaft a solid body:
            // direction 1 is the y axis, the height is the spear's world height and the radius is
            // 0.12.
            GameObject coll = new GameObject("IoV_HafdisSpearShaft");
            coll.transform.SetParent(transform, false);
            coll.transform.position = shaft.center;
            coll.transform.rotation = Quaternion.identity;
            coll.layer = LayerMask.NameToLayer("static_solid");
            var capsule = coll.AddComponent<CapsuleCollider>();
            capsule.direction = 1;
            capsule.radius = 0.12f;
            capsule.height = shaft.size.y;
            made.Add(coll);
            GameObject glow = new GameObject("IoV_HafdisSpearGlow");
            glow.transform.SetParent(transform, false);
            // The glow sits at the ground height plus the spear's height, less 0.3, which is about
            // at its top.
            glow.transform.localPosition = new Vector3(at.x, ground + world.size.y - 0.3f, at.z);
            Light light = glow.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = HafdisBoss.Glow;
            light.range = 3f;
            light.intensity = 0.9f;
            light.shadows = LightShadows.None;
            // The clone, the shaft and the glow go into made only, not byTheTale, so Clear removes
            // them and TaleEnds leaves them.
            made.Add(clone);
            made.Add(glow);
            Plugin.Debug("Valhalla: Hafdís's spear planted, " + world.size.y.ToString("F2") + " m high (its point along its own " + up + ")");
        }

        /// <summary>The spear's own parts' bounds in its own local space.</summary>
        private static Bounds OwnBounds(GameObject go)
        {
            // Each mesh's eight bounding corners (bit 0 picks x, bit 1 y and bit 2 z) are
            // converted into the clone's local space, so child transforms are taken into account.
            // The first corner seeds the bounds; with no mesh, a zero bounds at the origin is
            // returned.
            var b = new Bounds();
            bool any = false;
            foreach (MeshFilter mf in go.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null) continue;
                Bounds mb = mf.sharedMesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    var p = mb.center + Vector3.Scale(mb.extents, new Vector3(
                        (i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Vector3 l = go.transform.InverseTransformPoint(mf.transform.TransformPoint(p));
                    if (!any) { b = new Bounds(l, Vector3.zero); any = true; }
                    else b.Encapsulate(l);
                }
            }
            return b;
        }

        private static Bounds WorldBounds(GameObject go)
        {
            // Starts as a zero box at the object's position and is replaced by the first
            // renderer's bounds; only active renderers count.
            var b = new Bounds(go.transform.position, Vector3.zero);
            bool any = false;
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>())
                if (!any) { b = r.bounds; any = true; }
                else b.Encapsulate(r.bounds);
            return b;
        }

        /// <summary>
        /// Ketill, Sigrun, Ormr and Grímr seated on the two benches nearest the
        /// feast's end, two to a bench, once the captains' part of the tale has begun.
        /// </summary>
        private void CaptainsAtTable()
        {
            // Does nothing until the captains' part of the tale has begun.
            if (!TaleCaptains.Begun) return;
            List<Transform> both = new List<Transform>();
            foreach (Transform bench in Children("piece_bench01"))
            {
                Vector3 at = bench.localPosition;
                if (Mathf.Abs(at.x - Feast.x) < 3.5f && Mathf.Abs(at.z - (Feast.y - 6f)) < StrollSpeed)
                    both.Add(bench);
            }
            both.Sort((a, b) => a.localPosition.x.CompareTo(b.localPosition.x));
            if (both.Count < 2)
            {
                Plugin.Debug("Valhalla: no benches for the captains (" + both.Count + ")");
                return;
            }
            captainSeats["ketill"] = new KeyValuePair<Transform, float>(both[0], -0.55f);
            captainSeats["sigrun"] = new KeyValuePair<Transform, float>(both[0], 0.55f);
            captainSeats["ormr"] = new KeyValuePair<Transform, float>(both[1], -0.55f);
            captainSeats["grimr"] = new KeyValuePair<Transform, float>(both[1], 0.55f);
            // Captain returns without seating anyone for an id that is not in captainSeats.
            foreach (string id in TaleCaptains.All) Captain(id);
        }

        /// <summary>The captains take their seats, each arriving in a beam of light.</summary>
        internal void CaptainsArrive()
        {
            // Runs only while no captains exist, and only once the hall is built.
            if (captains.Count > 0 || made.Count == 0) return;
            CaptainsAtTable();
            foreach (SpiritHuman c in captains.Values)
                if (c != null) LightBeam.Over(c.transform.position, 3.4f, 1.6f, 0.4f, 2.4f, true);
        }

        private void Captain(string id)
        {
            KeyValuePair<Transform, float> at;
            if (!captainSeats.TryGetValue(id, out at)) return;
            // A freed captain sits as one of the living; one not yet freed is a
            // ghost, given a collider on the character layer so it can be reached.
            bool freed = TaleCaptains.Freed(id);
            // The ghost argument is 1 for a captain not yet freed and 0 for a freed one.
            SpiritHuman who = Seat(CaptainLook(id), at.Key, at.Value, "", freed ? 0 : 1);
            if (who == null) return;
            if (!freed)
            {
                // The capsule covers the seated body so the ghost can be found by character-layer
                // tests.
                var port = who.gameObject.AddComponent<CapsuleCollider>();
                port.center = new Vector3(0f, 0.45f, 0.1f);
                port.height = 1.3f;
                port.radius = 0.33f;
                who.gameObject.layer = LayerMask.NameToLayer("character");
            }
            Speaks(who, 6, 1.7f);
            var vs = who.GetComponent<ValhallaSpeaker>();
            if (vs != null) vs.captain = id;
            // Overwrites any earlier entry for the id.
            captains[id] = who;
        }

        /// <summary>
        /// A captain's ghost becomes flesh in its own seat, then says its line.
        /// Once only per captain at a time.
        /// </summary>
        internal void FreeCaptain(string id, string line = "")
        {
            SpiritHuman ghost;
            if (!captains.TryGetValue(id, out ghost) || ghost == null || becoming.Contains(id)) return;
            StartCoroutine(Becoming(id, ghost, line));
        }

        private IEnumerator Becoming(string id, SpiritHuman ghost, string line)
        {
            // The id is added first so repeated calls are refused; every exit path removes it
            // again.
            becoming.Add(id);
            yield return new WaitForSeconds(0.9f);
            if (ghost == null) { becoming.Remove(id); yield break; }
            Vector3 at = ghost.transform.position;
            LightBeam.Over(at, 5.2f, 1.6f, 1.5f, 2.6f, true);
            var mats = new List<Material>();
            var base0 = new List<Color>();
            // Each matching material's starting colour is kept at the same index in base0 as the
            // material in mats.
            foreach (Renderer r in ghost.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                if (r is ParticleSystemRenderer) continue;
                // Only the ghost's transparent sprite materials are faded.
                foreach (Material mt in r.sharedMaterials)
                    if (mt != null && mt.HasProperty("_Color") && mt.renderQueue >= 3000
                        && mt.shader != null && mt.shader.name == "Sprites/Default")
                    { mats.Add(mt); base0.Add(mt.color); }
            }
            Color veil = new Color(1f, 0.96f, 0.86f, 0.93f);
            // Over 2.3 s the colours ease from their starting values toward a warm, nearly opaque
            // veil. Example: at 1.15 s SmoothStep gives 0.5, halfway. The loop ends early if the
            // ghost is destroyed.
            for (float t = 0; t < 2.3f; t += Time.deltaTime)
            {
                if (ghost == null) break;
                float k = Mathf.SmoothStep(0f, 1f, t / 2.3f);
                for (int i = 0; i < mats.Count; i++)
                    if (mats[i] != null) mats[i].color = Color.Lerp(base0[i], veil, k);
                yield return null;
            }
            BossKit.Effect("fx_summon_spirit_spawn", at + Vector3.up * 0.6f);
            // The ghost is removed from every list that holds it, then replaced by a fresh Captain
            // call, which seats either a ghost or a solid captain according to TaleCaptains.Freed
            // at that moment.
            if (ghost != null)
            {
                made.Remove(ghost.gameObject);
                everyone.Remove(ghost);
                Destroy(ghost.gameObject);
            }
            captains.Remove(id);
            Captain(id);
            becoming.Remove(id);
            // The line is spoken only if the new captain was actually seated.
            if (line.Length > 0 && captains.TryGetValue(id, out SpiritHuman alive) && alive != null)
            {
                var v = alive.GetComponent<ValhallaSpeaker>();
                if (v != null) v.Say(line, 9f);
            }
        }

        /// <summary>Each captain's own gear and face.</summary>
        private static SpiritHuman.Look CaptainLook(string id)
        {
            return id switch
            {
                "ketill" => new SpiritHuman.Look
                {
                    Hair = "Hair2", Beard = "Beard9", HairColor = new Vector3(0.35f, 0.24f, 0.15f),
                    Chest = "IoV_SeafarerVest", Legs = "IoV_DeckhandTrousers", Shoulder = "IoV_SeafarerCape",
                },
                "sigrun" => new SpiritHuman.Look
                {
                    Model = 1, Hair = "Hair16", HairColor = new Vector3(0.85f, 0.7f, 0.45f),
                    Chest = "IoV_SeafarerVest", Legs = "IoV_DeckhandTrousers", Shoulder = "CapeLinen",
                },
                "ormr" => new SpiritHuman.Look
                {
                    Hair = "Hair6", Beard = "Beard12", HairColor = new Vector3(0.55f, 0.53f, 0.5f),
                    Helmet = "IoV_CaptainHat",
                    Chest = "IoV_SeafarerVest", Legs = "IoV_DeckhandTrousers", Shoulder = "CapeWolf",
                },
                _ => new SpiritHuman.Look
                {
                    Hair = "Hair1", Beard = "Beard2", HairColor = new Vector3(0.3f, 0.22f, 0.15f),
                    Chest = "ArmorWolfChest", Legs = "ArmorWolfLegs", Shoulder = "CapeWolf",
                },
            };
        }

        /// <summary>Stood at a local spot, facing a direction, on the ground's height.</summary>
        private SpiritHuman Stand(SpiritHuman.Look look, Vector3 local, Vector3 facing,
            float from, string right = "", string left = "")
        {
            // The height comes from Ground, cast down from `from` above the spot. facing is
            // flattened onto the ground plane, and a near-zero facing falls back to local forward.
            // The rotation is the host's rotation turned by that local facing, and the position is
            // passed in world space.
            local.y = Ground(local.x, local.z, from);
            facing.y = 0;
            Quaternion toward = transform.rotation * Quaternion.LookRotation(facing.sqrMagnitude > 0.001f ? facing.normalized : Vector3.forward);
            return Add(SpiritHuman.MakeLocal(look, 0, "", 0, transform,
                transform.TransformPoint(local), toward, right, left));
        }

        private static bool Has(EffectList e)
        {
            return e != null && e.m_effectPrefabs != null && e.m_effectPrefabs.Length > 0;
        }

        /// <summary>Plays the beasts' idle voices now and then, when the player is near enough to hear.</summary>
        private void Voices()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            foreach (Voice v in voices)
            {
                // next is moved on before the distance check, so a beast out of earshot skips its
                // turn rather than calling the moment the player comes near. Example: an every of
                // 20 puts the next try 14 to 32 seconds later.
                if (v.who == null || Time.time < v.next) continue;
                v.next = Time.time + v.every * UnityEngine.Random.Range(0.7f, 1.6f);
                // Plays only within 35 m of the local player.
                if (Vector3.Distance(player.transform.position, v.who.position) > 35f) continue;
                v.sound.Create(v.who.position + Vector3.up, v.who.rotation, null, 1f, -1, ZDOID.None);
                Plugin.Debug("Valhalla: " + v.name + " calls");
            }
        }

        /// <summary>
        /// A beast walking a route: position and facing carried along, and its
        /// Animator's forward_speed driven so the legs move at the walking pace.
        /// </summary>
        private void BeastWalk(GameObject beast, float speed, float rest, params Vector2[] route)
        {
            // The route is always out-and-back. The beast's Animator moves its legs through Pace,
            // and a kinematic Rigidbody lets Update move the beast with MovePosition.
            if (beast == null) return;
            Walker w = Route(speed, rest, false, route);
            if (w == null) return;
            w.beast = beast.transform;
            w.legs = beast.GetComponentInChildren<Animator>(true);
            w.body = beast.AddComponent<Rigidbody>();
            w.body.isKinematic = true;
            walkers.Add(w);
        }

        /// <summary>
        /// A beast copied from its prefab and stripped of everything that would make
        /// it act, tinted, and left in the animator switch named by pose.
        /// </summary>
        private GameObject Beast(string prefabName, Vector3 local, Vector3 facing, float from,
            float scale, Color tint, string pose)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(prefabName);
            if (prefab == null) { Plugin.Debug("Valhalla: no " + prefabName + " for a beast"); return null; }
            if (beastHolder == null)
            {
                // An inactive holder, so a fresh copy wakes none of its components
                // before it is stripped.
                beastHolder = new GameObject("IoV_BeastHolder");
                beastHolder.SetActive(false);
                beastHolder.transform.SetParent(transform, false);
            }
            // Created under the inactive holder, the copy is not active, so none of its components
            // has run by the time they are stripped.
            GameObject b = Instantiate(prefab, beastHolder.transform, false);
            b.name = prefabName + "_local";

            // The beast's idle sound, played from here at a slower interval.
            BaseAI ai = b.GetComponent<BaseAI>();
            // The idle sound is read before the strip, because BaseAI is destroyed below. Its
            // interval is at least doubled and never under 12 seconds.
            if (Has(ai != null ? ai.m_idleSound : null))
                voices.Add(new Voice { who = b.transform, sound = ai.m_idleSound,
                    every = Mathf.Max(12f, ai.m_idleSoundInterval * 2f),
                    next = Time.time + UnityEngine.Random.Range(3f, 12f), name = prefabName });
            // The names of the copy's own audio sources are gathered for the debug line only.
            List<string> own = new List<string>();
            foreach (AudioSource s in b.GetComponentsInChildren<AudioSource>(true))
                own.Add(s.name + (s.clip != null ? " (" + s.clip.name + ")" : ""));
            // Several passes, since some components cannot go before those that need them.
            for (int pass = 0; pass < 6; pass++)
            {
                // Components are destroyed from last to first, keeping only ZSFX and
                // AnimationEffect. A component another one requires may survive a pass, so up to
                // six passes run, stopping early once a pass finds nothing left to destroy.
                bool any = false;
                MonoBehaviour[] parts = b.GetComponentsInChildren<MonoBehaviour>(true);
                for (int i = parts.Length - 1; i >= 0; i--)
                    if (!(parts[i] is ZSFX) && !(parts[i] is AnimationEffect))
                    { DestroyImmediate(parts[i]); any = true; }
                if (!any) break;
            }
            // Rigidbodies are removed entirely.
            foreach (Rigidbody rbx in b.GetComponentsInChildren<Rigidbody>(true)) DestroyImmediate(rbx);
            foreach (Collider c in b.GetComponentsInChildren<Collider>(true))
                // Solid colliders are kept; only the triggers go.
                if (c.isTrigger) DestroyImmediate(c);
            Plugin.Debug("Valhalla: " + prefabName + "'s own sounds: " + (own.Count > 0 ? string.Join(", ", own.ToArray()) : "none"));

            local.y = Ground(local.x, local.z, from);
            // Moving the stripped copy under the active host is what brings it to life.
            b.transform.SetParent(transform, false);
            b.transform.localPosition = local;
            b.transform.localRotation = Quaternion.LookRotation(facing.sqrMagnitude > 0.001f ? facing.normalized : Vector3.forward);
            // scale multiplies the prefab's own local scale.
            b.transform.localScale = prefab.transform.localScale * scale;
            // A non-white tint is applied through a property block on each renderer, which leaves
            // the shared materials unchanged; emission is 12 percent of the tint. Particle
            // renderers are skipped.
            if (tint != Color.white)
            {
                var mpb = new MaterialPropertyBlock();
                foreach (Renderer r in b.GetComponentsInChildren<Renderer>(true))
                {
                    if (r is ParticleSystemRenderer) continue;
                    r.GetPropertyBlock(mpb);
                    mpb.SetColor("_Color", tint);
                    mpb.SetColor("_EmissionColor", tint * 0.12f);
                    r.SetPropertyBlock(mpb);
                }
            }
            Animator anim = b.GetComponentInChildren<Animator>(true);
            if (anim != null)
            {
                // The animator stops updating bone transforms while the beast is off screen.
                anim.cullingMode = AnimatorCullingMode.CullUpdateTransforms;
                var switches = new List<string>();
                foreach (AnimatorControllerParameter p in anim.parameters)
                {
                    // Every bool parameter is listed for the debug line, and the one named pose,
                    // if any, is switched on. An empty pose leaves the animator idle.
                    if (p.type == AnimatorControllerParameterType.Bool) switches.Add(p.name);
                    if (p.name == pose && pose.Length > 0 && p.type == AnimatorControllerParameterType.Bool)
                        anim.SetBool(pose, true);
                }
                Plugin.Debug("Valhalla: " + prefabName + " placed ("
                    + (pose.Length > 0 ? pose + (switches.Contains(pose) ? "" : " not found") : "idle")
                    + "; its animator's switches: " + string.Join(", ", switches.ToArray()) + ")");
            }
            made.Add(b);
            return b;
        }

        /// <summary>
        /// Adds a speaker carrying a voice number and a label height. A null person is ignored, so
        /// failed spawns can be passed straight in.
        /// </summary>
        private static void Speaks(SpiritHuman person, int who, float height)
        {
            if (person == null) return;
            var vs = person.gameObject.AddComponent<ValhallaSpeaker>();
            vs.who = who;
            vs.height = height;
        }

        /// <summary>
        /// Registers a person in made and everyone; a null passes through unregistered.
        /// </summary>
        private SpiritHuman Add(SpiritHuman person)
        {
            if (person != null)
            {
                made.Add(person.gameObject);
                everyone.Add(person);
            }
            return person;
        }

        /// <summary>
        /// The ring master in berserker gear and the wolf cape.
        /// </summary>
        private static SpiritHuman.Look RingMaster()
        {
            return new SpiritHuman.Look
            {
                Hair = "Hair6", Beard = "Beard10", HairColor = new Vector3(0.62f, 0.6f, 0.58f),
                SkinColor = Vector3.one * 0.9f,
                Helmet = "HelmetBerserker", Chest = "ArmorBerserkerChest",
                Legs = "ArmorBerserkerLegs", Shoulder = "CapeWolf",
            };
        }

        /// <summary>
        /// The duelling pair: they step out of the ring while another duel uses it,
        /// and back to where they were when it ends.
        /// </summary>
        private Actor ringPair;
        /// <summary>
        /// The last requested state; a repeat call with the same state is ignored.
        /// </summary>
        private bool ringCleared;

        /// <summary>
        /// The pair become watchers while they are away, so Perform stops their duel and Cheer may
        /// let them clang. Each duellist's home is recorded on the first call and reused after
        /// that.
        /// </summary>
        internal void RingCleared(bool clear)
        {
            if (ringPair == null) return;
            if (clear == ringCleared) return;
            ringCleared = clear;
            SpiritHuman[] two = new[] { ringPair.who, ringPair.partner };
            float[] angle = new[] { 126f, 342f };
            ringPair.kind = Watcher;
            int left = 0;
            for (int i = 0; i < 2; i++)
            {
                if (two[i] == null) continue;
                // Blocking is dropped so neither walks off holding its guard, and any earlier walk
                // by that duellist is replaced.
                two[i].blocking = false;
                moves.RemoveAll(o => o.who == two[i]);
                if (!ringHomeKnown[i])
                {
                    ringHome[i] = transform.InverseTransformPoint(two[i].transform.position);
                    ringTurn[i] = two[i].transform.rotation;
                    ringHomeKnown[i] = true;
                }
                Vector3 to;
                Quaternion end;
                // Clearing sends each duellist 12.6 from the centre along its own angle, facing
                // the ring. Example: the one at 342 degrees goes to about (52.0, 2.1).
                if (clear)
                {
                    float a = angle[i] * Mathf.Deg2Rad;
                    to = new Vector3(Ring.x + Mathf.Cos(a) * 12.6f, 0f, Ring.y + Mathf.Sin(a) * 12.6f);
                    end = transform.rotation * Quaternion.LookRotation(new Vector3(Ring.x - to.x, 0f, Ring.y - to.z).normalized);
                }
                else
                {
                    to = ringHome[i];
                    end = ringTurn[i];
                }
                left++;
                moves.Add(new Move { who = two[i], to = to, end = end, back = !clear });
            }
            // With no duellist left to walk back, the duel resumes at once; otherwise Strolls
            // resumes it when the last return walk arrives.
            if (!clear && left == 0) ringPair.kind = Duel;
        }

        /// <summary>Walks the pair's vacating (or returning) the way the patrol walks.</summary>
        private void Strolls(float dt)
        {
            // The list is walked backwards so that RemoveAt doesn't skip entries. Each frame a
            // walker steps at most 1.5*dt toward its spot, for example 0.025 m at 60 frames per
            // second, on ground found from 4 above, and turns toward its way. Within 0.05 of the
            // spot it stops, takes its end rotation and is dropped.
            for (int i = moves.Count - 1; i >= 0; i--)
            {
                Move m = moves[i];
                if (m.who == null) { moves.RemoveAt(i); continue; }
                Vector3 at = transform.InverseTransformPoint(m.who.transform.position);
                Vector3 d = m.to - at;
                d.y = 0;
                float dist = d.magnitude;
                if (dist < 0.05f)
                {
                    m.who.walking = 0f;
                    m.who.transform.rotation = m.end;
                    moves.RemoveAt(i);
                    // When the last return walk finishes, the pair's duel resumes.
                    if (m.back && ringPair != null && !moves.Exists(o => o.back)) ringPair.kind = Duel;
                }
                else
                {
                    Vector3 next = at + d / dist * Mathf.Min(dist, StrollSpeed * dt);
                    next.y = Ground(next.x, next.z, 4f);
                    m.who.transform.position = transform.TransformPoint(next);
                    m.who.transform.rotation = Quaternion.Slerp(m.who.transform.rotation,
                        transform.rotation * Quaternion.LookRotation(d / dist), dt * 6f);
                    m.who.walking = StrollSpeed;
                }
            }
        }

        /// <summary>
        /// The ring cheers: onlookers near the ring clang their weapons, each with
        /// an even chance.
        /// </summary>
        internal void Cheer()
        {
            // Only Watcher actors within 16 m of the ring centre on the ground plane take part,
            // each person with a 50 percent chance. Clang gets a delay of 0.05 to 0.7 s and a
            // count of 1 to 3, because the integer Range leaves out its upper bound.
            Vector3 centre = transform.TransformPoint(new Vector3(Ring.x, 0f, Ring.y));
            foreach (Actor a in actors)
            {
                if (a.kind != Watcher || a.who == null) continue;
                if (UnityEngine.Random.value < 0.5f && Utils.DistanceXZ(a.who.transform.position, centre) < 16f)
                    a.who.Clang(UnityEngine.Random.Range(0.05f, 0.7f), UnityEngine.Random.Range(1, 4));
                if (a.partner != null && UnityEngine.Random.value < 0.5f && Utils.DistanceXZ(a.partner.transform.position, centre) < 16f)
                    a.partner.Clang(UnityEngine.Random.Range(0.05f, 0.7f), UnityEngine.Random.Range(1, 4));
            }
        }

        private void Act(SpiritHuman who, int kind, float offset)
        {
            // A null person is ignored.
            if (who != null) actors.Add(new Actor { who = who, kind = kind, offset = offset });
        }

        /// <summary>
        /// One clock for all the performances: networked time where it is running
        /// (so a second client sees the same round), local time where it is not.
        /// </summary>
        private void Perform(double now)
        {
            // Each actor reads the shared time shifted by its offset, and acts only when its tick
            // index changes, which is held in last. The frame rate therefore doesn't change how
            // often anyone acts.
            foreach (Actor a in actors)
            {
                if (a.who == null) continue;
                double t = now + a.offset;
                switch (a.kind)
                {
                    case Feaster:
                        // A tick every 15 s: the feaster eats on each new tick except the first
                        // one seen, and burps when the tick index mod 23 is 11, so once every 23
                        // ticks.
                        long feast = (long)(t / 15d);
                        if (feast == a.last) break;
                        if (a.last != long.MinValue)
                        {
                            a.who.Eat();
                            if (feast % 23 == 11) a.who.Burp();
                        }
                        a.last = feast;
                        break;
                    case Trainer:
                        // A stroke every 0.9 s in a cycle of six: forms 0, 1 and 2 are struck,
                        // then three strokes pass idle.
                        long stroke = (long)(t / 0.9d);
                        if (stroke == a.last) break;
                        int form = (int)(stroke % 6);
                        if (form < 3) a.who.Strike(form);
                        a.last = stroke;
                        break;
                    case Duel:
                        // One holds their guard while the other swings, sides
                        // changing every few seconds.
                        long side = (long)(t / 3.5d);
                        bool holder = side % 2 == 0;
                        SpiritHuman strikes = holder ? a.who : a.partner;
                        SpiritHuman guards = holder ? a.partner : a.who;
                        if (guards == null || strikes == null) break;
                        guards.blocking = true;
                        strikes.blocking = false;
                        // Strikes fall on whole seconds, and step counts them from the start of
                        // the current side. Example: side 2 runs from 7 to 10.5 s; rounds 7, 8 and
                        // 9 give strikes 0, 1 and 2, round 10 is quiet, and the guarding duellist
                        // keeps blocking throughout.
                        long round = (long)(t / 1d);
                        if (round == a.last) break;
                        int step = (int)(round - side * 3.5);
                        if (step >= 0 && step < 3) strikes.Strike(step, guards);
                        a.last = round;
                        break;
                }
            }
        }

        /// <summary>
        /// Level of detail for every soul by its distance from the camera, refreshed
        /// four times a second.
        /// </summary>
        private float nextDetail;

        private void Details()
        {
            // Runs four times a second, and not at all while there is no main camera.
            if (Time.time < nextDetail) return;
            nextDetail = Time.time + 0.25f;
            Camera cam = Utils.GetMainCamera();
            if (cam == null) return;
            Vector3 at = cam.transform.position;
            foreach (SpiritHuman p in everyone)
                if (p != null) p.Detail(Vector3.Distance(at, p.transform.position));
        }

        /// <summary>
        /// People take the speed as walking; beasts get it in their Animator's forward_speed.
        /// </summary>
        private static void Pace(Walker w, float speed)
        {
            if (w.who != null) w.who.walking = speed;
            else if (w.legs != null) w.legs.SetFloat("forward_speed", speed);
        }

        /// <summary>An out-and-back route is the loop to the far end and back over the same points.</summary>
        private Walker Route(float speed, float rest, bool loop, Vector2[] route)
        {
            // Fewer than two points give no walker. Example: A,B,C,D out-and-back becomes
            // A,B,C,D,C,B, and lengths wrap from the final B back to A. Rests then fall on index 0
            // (A) and on points.Length/2, index 3 (D), the two ends.
            if (route.Length < 2) return null;
            List<Vector2> path = new List<Vector2>(route);
            if (!loop)
                for (int i = route.Length - 2; i > 0; i--) path.Add(route[i]);
            Walker w = new Walker { points = path.ToArray(), speed = speed, rest = rest };
            w.lengths = new float[w.points.Length];
            for (int i = 0; i < w.points.Length; i++)
            {
                w.lengths[i] = Vector2.Distance(w.points[i], w.points[(i + 1) % w.points.Length]);
                // cycle is the lap time in seconds. Example: a loop of four 10 m sides at 1 m/s
                // takes 40 s.
                w.cycle += w.lengths[i] / speed + (loop ? 0f : RestAt(w, i));
            }
            // An out-and-back rests only where the route folds back on itself (the two ends).
            if (loop) w.rest = 0f;
            // Clocks start from network time when it is running, and each new walker starts 37 s
            // further on, so walkers made together are out of step.
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
            w.clock = now + walkers.Count * 37d;
            Vector3 at;
            Vector2 heading;
            Where(w, out at, out heading);
            w.facing = heading != Vector2.zero ? Quaternion.LookRotation(new Vector3(heading.x, 0f, heading.y)) : Quaternion.identity;
            return w;
        }

        /// <summary>Builds a ghost at its proper height and starts it walking the route.</summary>
        private SpiritHuman Walk(SpiritHuman.Look look, int ghost, float speed, float rest, bool loop, params Vector2[] route)
        {
            Walker w = Route(speed, rest, loop, route);
            if (w == null) return null;
            Vector3 at;
            Vector2 heading;
            Where(w, out at, out heading);
            w.facing = heading != Vector2.zero ? Quaternion.LookRotation(new Vector3(heading.x, 0f, heading.y)) : Quaternion.identity;
            // The person is made at the route's position for its clock and holds walkerHolds,
            // which is then reset.
            w.who = SpiritHuman.MakeLocal(look, 0, "", ghost, transform, transform.TransformPoint(at),
                transform.rotation * w.facing, walkerHolds);
            walkerHolds = "";
            if (w.who == null) return null;
            w.who.keepMoving = true;
            everyone.Add(w.who);
            if (ghost == 0)
            {
                // A solid walker is moved through a kinematic body.
                w.body = w.who.gameObject.AddComponent<Rigidbody>();
                w.body.isKinematic = true;
            }
            made.Add(w.who.gameObject);
            walkers.Add(w);
            return w.who;
        }

        private static float RestAt(Walker w, int i)
        {
            // Only the first point and the middle point rest; on an out-and-back route these are
            // its two ends.
            return i == 0 || i == w.points.Length / 2 ? w.rest : 0f;
        }

        private void Where(Walker w, out Vector3 at, out Vector2 heading)
        {
            // The lap time is walked through point by point. A rest at a point returns that point
            // with no heading; otherwise the segment's travel time is used to interpolate along
            // it. Example: the 40 s square at a clock of 25 is on segment 2, 5 m along. If
            // rounding leaves time past the last segment, the first point is used.
            float t = (float)(w.clock % w.cycle);
            for (int i = 0; i < w.points.Length; i++)
            {
                float pause = w.rest > 0 ? RestAt(w, i) : 0f;
                Vector2 from = w.points[i];
                Vector2 to = w.points[(i + 1) % w.points.Length];
                if (t < pause) { at = Lift(from); heading = Vector2.zero; return; }
                t -= pause;
                float span = w.lengths[i] / w.speed;
                if (t < span)
                {
                    Vector2 p = Vector2.Lerp(from, to, t / span);
                    at = Lift(p);
                    heading = (to - from).normalized;
                    return;
                }
                t -= span;
            }
            at = Lift(w.points[0]);
            heading = Vector2.zero;
        }

        /// <summary>A route point set on the ground found under it.</summary>
        private Vector3 Lift(Vector2 p)
        {
            // The ground is searched for from one unit above SkyGround at that spot.
            return new Vector3(p.x, Ground(p.x, p.y, IsletBuilder.SkyGround(p.x, p.y) + 1f), p.y);
        }

        /// <summary>
        /// Drives everything here: detail, performances, strolls, voices and the
        /// walkers. A solid walker waits while the player stands in its way.
        /// </summary>
        private void Update()
        {
            // Nothing runs before the hall is built.
            if (made.Count == 0) return;
            Details();
            Perform(ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time);
            Strolls(Time.deltaTime);
            Voices();
            if (walkers.Count == 0) return;
            Player player = Player.m_localPlayer;
            // With no local player, the spot is placed far away so no walker waits.
            Vector3 playerSpot = player != null ? transform.InverseTransformPoint(player.transform.position)
                : new Vector3(9999f, 0f, 0f);
            float dt = Time.deltaTime;
            foreach (Walker w in walkers)
            {
                if (w.who == null && w.beast == null) continue;
                Vector3 at;
                Vector2 heading;
                Where(w, out at, out heading);
                bool nearWalker = false;
                // Only walkers that have a body and are moving wait. The probe is a point ahead of
                // them, 0.8 for a person and 2.6 for a beast, with a radius of 0.9 or 1.8; the
                // player must also be within 2.5 in height.
                if (w.body != null && heading != Vector2.zero)
                {
                    float reach = w.beast != null ? 2.6f : 0.8f;
                    float width = w.beast != null ? 1.8f : 0.9f;
                    Vector3 ahead = at + new Vector3(heading.x, 0f, heading.y) * reach;
                    nearWalker = new Vector2(playerSpot.x - ahead.x, playerSpot.z - ahead.z).sqrMagnitude < width * width
                        && Mathf.Abs(playerSpot.y - at.y) < 2.5f;
                }
                if (nearWalker)
                {
                    // The clock is not advanced while waiting, so the walker holds still and its
                    // whole schedule shifts later by the length of the wait.
                    Pace(w, 0f);
                    continue;
                }
                // From here on the clock runs on local frame time.
                w.clock += dt;
                Where(w, out at, out heading);
                if (heading != Vector2.zero)
                    w.facing = Quaternion.Slerp(w.facing,
                        Quaternion.LookRotation(new Vector3(heading.x, 0f, heading.y)), dt * (w.beast != null ? StrollSpeed : 4f));
                Pace(w, heading != Vector2.zero ? w.speed : 0f);
                Vector3 world = transform.TransformPoint(at);
                Quaternion turn = transform.rotation * w.facing;
                // Kinematic bodies are moved with MovePosition and MoveRotation; walkers without a
                // body are placed directly.
                if (w.body != null)
                {
                    w.body.MovePosition(world);
                    w.body.MoveRotation(turn);
                }
                else
                    w.who.transform.SetPositionAndRotation(world, turn);
            }
        }

        /// <summary>
        /// Casts along the host's down axis from `from` above the spot for a length of from+30,
        /// ignoring triggers, and returns the hit height in host-local space; with no hit,
        /// SkyGround gives the height. Example: a from of 4 searches from 4 above down to 30 below.
        /// </summary>
        private float Ground(float x, float z, float from)
        {
            if (mask == 0)
                mask = LayerMask.GetMask("Default", "static_solid", "piece", "terrain");
            Vector3 above = transform.TransformPoint(new Vector3(x, from, z));
            if (Physics.Raycast(above, -transform.up, out RaycastHit hit, from + 30f, mask, QueryTriggerInteraction.Ignore))
                return transform.InverseTransformPoint(hit.point).y;
            return IsletBuilder.SkyGround(x, z);
        }

        /// <summary>
        /// Eight points around c on a rectangle with half-sizes hx and hz, each corner cut back by
        /// cut, in order from the +x side round through +z, -x and -z.
        /// </summary>
        private static Vector2[] Around(Vector2 c, float hx, float hz, float cut)
        {
            return new[]
            {
                c + new Vector2(hx, hz - cut), c + new Vector2(hx - cut, hz),
                c + new Vector2(-hx + cut, hz), c + new Vector2(-hx, hz - cut),
                c + new Vector2(-hx, -hz + cut), c + new Vector2(-hx + cut, -hz),
                c + new Vector2(hx - cut, -hz), c + new Vector2(hx, -hz + cut),
            };
        }

        /// <summary>
        /// steps points spaced evenly around the circle, starting at angle start in radians.
        /// Example: 20 steps are 18 degrees apart.
        /// </summary>
        private static Vector2[] Circle(Vector2 centre, float radius, int steps, float start)
        {
            var p = new Vector2[steps];
            for (int i = 0; i < steps; i++)
            {
                float a = start + i * Mathf.PI * 2f / steps;
                p[i] = centre + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * radius;
            }
            return p;
        }

        /// <summary>
        /// Only the host's direct children, compared by cleaned name.
        /// </summary>
        private IEnumerable<Transform> Children(string name)
        {
            foreach (Transform t in transform)
                if (Clean(t.name) == name) yield return t;
        }

        private Transform Find(string name, Func<Transform, bool> where)
        {
            foreach (Transform t in Children(name))
                if (where(t)) return t;
            return null;
        }

        /// <summary>
        /// Cuts at the first '(' and trims. Example: 'piece_bench01 (3)' and 'piece_bench01(Clone)'
        /// both give 'piece_bench01'.
        /// </summary>
        private static string Clean(string name)
        {
            int paren = name.IndexOf('(');
            return (paren >= 0 ? name.Substring(0, paren) : name).Trim();
        }

        /// <summary>
        /// World-space bounds of all active renderers, grown from a zero box at the pivot, so the
        /// pivot is always inside.
        /// </summary>
        private static Bounds Size(Transform t)
        {
            var b = new Bounds(t.position, Vector3.zero);
            foreach (Renderer r in t.GetComponentsInChildren<Renderer>()) b.Encapsulate(r.bounds);
            return b;
        }

        /// <summary>Deterministic per-soul variation, so the feast looks the same on every client and after a remake.</summary>
        private static float Pick(int i, int salt)
        {
            // unchecked lets the products wrap. The index and salt are mixed into 32 bits, then
            // shifted and multiplied twice to spread the bits. The low ten bits give one of 1024
            // steps from 0 to 1, and the same input always gives the same output.
            unchecked
            {
                uint h = (uint)(i * 2654435761L + salt * 40503L);
                h ^= h >> 15;
                h *= 2246822519u;
                h ^= h >> 13;
                return (h & 1023) / 1023f;
            }
        }
    }
}
