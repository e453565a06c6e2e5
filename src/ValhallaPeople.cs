/*
 * Builds and animates Valhalla's local figures as children of this transform, and runs the
 * networked bouts in the ring. Show(true) starts Make, which spawns the figures a group per frame
 * and records each in made; Clear stops every coroutine, destroys what made holds and empties the
 * shared lists. Once anything is made, Update drives the figures each frame from one world clock
 * (Now): camera detail, actor loops, the bout stage machine, valkyrie rounds, the smithy, strolls,
 * beast voices and route walkers. Story calls from outside (TaleEnds, Witnesses, Ceremony,
 * FreeCaptain, CaptainsArrive) swap groups in place and keep those lists in step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace IslandsOfValheim
{
    /// <summary>
    /// Valhalla's people: Odin and Bragi on the thrones (Hermod beside them once called),
    /// guards around the lookout, the freed souls at the Brim Folk's feast, the captains at
    /// their bench, Eitri and Brokkr at the forge with Gullinbursti, valkyries serving the
    /// tables and flying over the hall, wolves asleep, and bouts of Einherjar in the ring.
    ///
    /// The figures are local, not networked (SpiritHuman); the bout fighters are, and only
    /// one player near the ring makes and ends them. Everything made lives under this object
    /// and goes with Clear.
    /// </summary>
    internal partial class ValhallaPeople : MonoBehaviour
    {
        /// <summary>
        /// Length in world seconds of one bout round; Battles takes round = floor(now / 100) and
        /// phase = the remainder.
        /// </summary>
        const double BoutEvery = 100d;
        /// <summary>
        /// Phase in seconds at which the runner spawns the networked fighters for the current bout.
        /// </summary>
        const double InAt = 8d;
        /// <summary>
        /// Phase after which Run forces the weaker fighter to yield if neither has yet.
        /// </summary>
        const double ForceAt = 84d;
        /// <summary>
        /// Seconds after a fighter's OverAt before Battles ends the bout as yielded.
        /// </summary>
        const double KneelFor = 5d;
        /// <summary>
        /// Speed in metres per second of a watcher walking to or from the ring in Walking.
        /// </summary>
        const float RingWalk = 1.6f;
        /// <summary>
        /// Set as both max and current health on each spawned bout fighter.
        /// </summary>
        const float BoutHealth = 250f;
        const float RingReach = 8.5f;
        /// <summary>
        /// World global key that After reads to decide whether the tale is over.
        /// </summary>
        internal const string DoneKey = "iovvalhalladone";
        /// <summary>
        /// Local z of the hall's far end; the two doorway guards stand 0.6 m beyond it.
        /// </summary>
        const float HallEnd = 40f;
        /// <summary>
        /// Ghost value meaning solid: Walk gives a walker made with it a kinematic Rigidbody, and
        /// only walkers with a body stop for the player.
        /// </summary>
        const int Solid = 0;
        const string GuardWeapon = "AtgeirBlackmetal";

        // What each actor does: eats, trains alone, spars with a partner, or watches the ring.
        const int Feaster = 0;
        /// <summary>
        /// Perform strikes three beats out of six for this kind.
        /// </summary>
        const int Trainer = 1;
        /// <summary>
        /// Perform alternates striker and blocker between who and partner every 3.5 s for this
        /// kind.
        /// </summary>
        const int Duel = 2;
        /// <summary>
        /// Perform has no case for watchers; they only act through Cheer after a yielded bout.
        /// </summary>
        const int Watcher = 3;

        /// <summary>
        /// Metres per second for the scripted moves in Strolls.
        /// </summary>
        const float StrollSpeed = 1.5f;
        /// <summary>
        /// Seconds in one serving round of each inner valkyrie; the outer one uses OuterRound.
        /// </summary>
        const double ServeRound = 60d;
        /// <summary>
        /// Longer round for the outer valkyrie, whose route also crosses the far end of the hall.
        /// </summary>
        const double OuterRound = 85d;
        /// <summary>
        /// Walking speed Build uses to time routes and ValkyriesMove uses to place the servers; the
        /// two must agree or the servers jump.
        /// </summary>
        const float ServeWalk = 1.3f;
        /// <summary>
        /// Seconds a valkyrie stands by each chosen drinker; ValkyriesMove makes the drinker eat
        /// halfway through it.
        /// </summary>
        const float ServePause = 2.6f;

        /// <summary>
        /// Ring centre as local (x, z) in this transform's space, not a world position; RingWorld
        /// lifts it to the ground.
        /// </summary>
        static readonly Vector2 Ring = new Vector2(40f, 6f);
        /// <summary>
        /// Centre of the sparring yard, local (x, z).
        /// </summary>
        static readonly Vector2 Yard = new Vector2(40f, -18.5f);
        /// <summary>
        /// Centre of the Brim Folk's feast, local (x, z); the souls' and captains' benches are
        /// found around it.
        /// </summary>
        static readonly Vector2 Feast = new Vector2(-42f, 8f);

        // What each warrior wears; hair, beards and hair colours cycle so few look alike.
        static readonly string[][] Gear = new string[][]
        {
            new string[] {"HelmetIron", "ArmorIronChest", "ArmorIronLegs", "CapeWolf"},
            new string[] {"HelmetBronze", "ArmorBronzeChest", "ArmorBronzeLegs", "CapeDeerHide"},
            new string[] {"HelmetPadded", "ArmorPaddedCuirass", "ArmorPaddedGreaves", "CapeLox"},
            new string[] {"HelmetDrake", "ArmorWolfChest", "ArmorWolfLegs", "CapeWolf"},
            new string[] {"HelmetBerserker", "ArmorBerserkerChest", "ArmorBerserkerLegs", ""},
            new string[] {"HelmetCarapace", "ArmorCarapaceChest", "ArmorCarapaceLegs", "CapeFeather"},
            new string[] {"HelmetFlametal", "ArmorFlametalChest", "ArmorFlametalLegs", "CapeAsh"},
            new string[] {"HelmetFenring", "ArmorFenringChest", "ArmorFenringLegs", ""},
            new string[] {"HelmetRoot", "ArmorRootChest", "ArmorRootLegs", ""},
            new string[] {"HelmetTrollLeather", "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs", "CapeTrollHide"},
            new string[] {"HelmetLeather", "ArmorLeatherChest", "ArmorLeatherLegs", "CapeLinen"}
        };
        /// <summary>
        /// Indexed by Warrior, Guard and BrimFolk with different multipliers, so the same index
        /// gives different hair in each group.
        /// </summary>
        static readonly string[] MenHair = new[] {"Hair1", "Hair2", "Hair3", "Hair5", "Hair6", "Hair7", "Hair9", "Hair10"};
        /// <summary>
        /// Women's hair for Warrior and BrimFolk; indexed modulo its five entries.
        /// </summary>
        static readonly string[] WomenHair = new[] {"Hair12", "Hair14", "Hair16", "Hair18", "Hair20"};
        /// <summary>
        /// Beards for men; women get an empty beard instead.
        /// </summary>
        static readonly string[] Beards = new[] {"Beard1", "Beard2", "Beard3", "Beard5", "Beard6", "Beard7", "Beard9", "Beard10"};
        /// <summary>
        /// RGB hair colours shared by warriors, guards and the Brim Folk.
        /// </summary>
        static readonly Vector3[] HairColours = new[]
        {
            new Vector3(0.85f, 0.70f, 0.45f), new Vector3(0.65f, 0.30f, 0.15f),
            new Vector3(0.40f, 0.27f, 0.17f), new Vector3(0.12f, 0.10f, 0.09f),
            new Vector3(0.60f, 0.45f, 0.30f), new Vector3(0.62f, 0.60f, 0.58f)
        };

        /// <summary>
        /// Every Guard look wears this same set; only faces and hair vary.
        /// </summary>
        static readonly string[] GuardGear = {"HelmetFlametal", "ArmorFlametalChest", "ArmorFlametalLegs", "CapeAsh"};

        // Those who come to watch Hafdís's bout stand in a row on one side of the ring.
        const float WitnessAngle = 180f;
        /// <summary>
        /// Distance in metres from the ring centre to the witnesses' row.
        /// </summary>
        const float WitnessRow = 8.6f;
        /// <summary>
        /// Spacing in metres between witnesses along the row, which is centred on the ring's axis.
        /// </summary>
        const float WitnessApart = 1.15f;
        /// <summary>
        /// Witnesses spawns in this order, and the ids other than "" also pick CaptainLook and set
        /// the speaker's captain.
        /// </summary>
        static readonly string[] WitnessOrder = {"ketill", "sigrun", "ormr", "grimr", ""};   // "" is Saevar
        /// <summary>
        /// Farewell pairs these lines with the witnesses list by index, one line per witness in
        /// turn.
        /// </summary>
        static readonly string[] WitnessLines =
        {
            "$iov_t5_ketill", "$iov_t5_sigrun", "$iov_t5_ormr", "$iov_t5_grimr", "$iov_t5_saevar"
        };
        /// <summary>
        /// Right-hand weapons for the six ring watchers, matched to watchFrom in Make by index; a
        /// watcher's entry also goes into its bout fighter's gear.
        /// </summary>
        static readonly string[] Watching = {"AxeIron", "SwordIron", "MaceBronze", "AxeBronze", "SwordSilver", "MaceIron"};
        /// <summary>
        /// Shields for the same six watchers, paired with Watching by index.
        /// </summary>
        static readonly string[] WatchingShields =
        {
            "ShieldWood", "ShieldBanded", "ShieldBronzeBuckler",
            "ShieldSilver", "ShieldWood", "ShieldBlackmetal"
        };

        // The smiths are dwarves, so they stand smaller than the rest.
        static readonly Vector3 Squat = Vector3.one * 0.84f;

        // The middle of the hall: the flying valkyries circle it.
        static readonly Vector2 HallMiddle = new Vector2(0f, 22f);

        /// <summary>
        /// Cycled by index in Valkyrie, together with a three-colour hair list there.
        /// </summary>
        static readonly string[] ValkyrieHair = {"Hair11", "Hair13", "Hair6"};

        /// <summary>
        /// Set in Awake; OnDestroy clears it only if it still points at this instance.
        /// </summary>
        internal static ValhallaPeople Current;
        internal static int devCrowd;
        /// <summary>
        /// Layer mask for Ground's raycasts, built on first use and shared by all instances.
        /// </summary>
        static int mask;
        /// <summary>
        /// Sound prefab for Eitri's anvil, looked up once in Smiths and kept across remakes.
        /// </summary>
        static GameObject clang;

        /// <summary>
        /// Set by RingCleared; Battles itself does not read it.
        /// </summary>
        bool ringCleared;
        /// <summary>
        /// Bout stage: 0 waiting for a round, 1 a bout running, 2 the pair walking back to their
        /// seats.
        /// </summary>
        int stage;
        /// <summary>
        /// Whether a non-bout fight is near the ring, refreshed every half second in Battles.
        /// </summary>
        bool ringBusy;
        /// <summary>
        /// Time.time of the next runner check and RingBusy refresh, half a second apart.
        /// </summary>
        float nextBoutTick;
        /// <summary>
        /// Time.time of the next cloth pass in BattleDetail.
        /// </summary>
        float nextBattleDetail;
        /// <summary>
        /// Whether the people are shown; Show compares it so repeated calls do nothing.
        /// </summary>
        bool here;
        /// <summary>
        /// Handle to the running Make; null once Make finishes, which lets Update remake the hall.
        /// </summary>
        Coroutine making;
        /// <summary>
        /// RanPrice.Gave as it stood when the souls were seated; Update remakes everything when it
        /// differs.
        /// </summary>
        bool soulsGave;
        /// <summary>
        /// Time.time before which Update won't check the gift again, so a remake is tried at most
        /// every two seconds.
        /// </summary>
        float nextGaveLook;
        /// <summary>
        /// The figure made by HafdisAtTheEdge; HafdisAway fades it in and out.
        /// </summary>
        SpiritHuman edgeHafdis;
        /// <summary>
        /// The character whose farewell runs; Clear destroys it if this client owns it, so the
        /// ceremony can't leave it behind.
        /// </summary>
        Character farewellOf;
        /// <summary>
        /// Inactive parent that beasts are instantiated under before their scripts are stripped.
        /// </summary>
        GameObject beastHolder;
        /// <summary>
        /// Time.time of the next Details pass.
        /// </summary>
        float nextDetail;
        /// <summary>
        /// The smiths; Smithing animates Eitri, and both are cleared with Clear.
        /// </summary>
        SpiritHuman eitri;
        SpiritHuman brokkr;
        // The two who spar in the yard, one actor striking and blocking by turns.
        Actor ringPair;

        /// <summary>
        /// Ring seats in watcher order; each seat's index equals its position here and is the Slot
        /// its fighter carries.
        /// </summary>
        readonly List<RingSeat> seats = new List<RingSeat>();
        /// <summary>
        /// The two seats of the current or last bout, picked by PairOf.
        /// </summary>
        readonly RingSeat[] pair = new RingSeat[2];
        /// <summary>
        /// Round number of the current bout, -1 when none has started since ClearBouts.
        /// </summary>
        long bout = -1L;
        /// <summary>
        /// Last round whose bout is finished or skipped; stage 0 won't start another in the same
        /// round.
        /// </summary>
        long boutDone = long.MinValue;
        /// <summary>
        /// Round the runner has already spawned fighters for, so Run spawns at most once per bout.
        /// </summary>
        long spawnedFor = -1L;
        /// <summary>
        /// Every object made here; Clear destroys them all and Update does nothing while it is
        /// empty.
        /// </summary>
        readonly List<GameObject> made = new List<GameObject>();
        /// <summary>
        /// Figures and beasts on timed routes, moved in Update by their own clocks.
        /// </summary>
        readonly List<Walker> walkers = new List<Walker>();
        /// <summary>
        /// Objects that belong to the tale before its end; TaleEnds destroys them and builds the
        /// after-state. They are also in made.
        /// </summary>
        readonly List<GameObject> byTheTale = new List<GameObject>();
        /// <summary>
        /// Witnesses in spawn order; Farewell gathers them and gives line i to witness i.
        /// </summary>
        readonly List<SpiritHuman> witnesses = new List<SpiritHuman>();
        /// <summary>
        /// Seated captains by id, ghost or living.
        /// </summary>
        readonly Dictionary<string, SpiritHuman> captains = new Dictionary<string, SpiritHuman>();
        /// <summary>
        /// Each captain's bench and sideways offset, kept so Becoming can seat the living captain
        /// in the same place and the souls avoid those benches.
        /// </summary>
        readonly Dictionary<string, KeyValuePair<Transform, float>> captainSeats = new Dictionary<string, KeyValuePair<Transform, float>>();
        /// <summary>
        /// Captain ids in the middle of Becoming, so FreeCaptain can't start a second one.
        /// </summary>
        readonly HashSet<string> becoming = new HashSet<string>();
        /// <summary>
        /// Idle sounds of beasts, played by Voices near the player.
        /// </summary>
        readonly List<Voice> voices = new List<Voice>();
        /// <summary>
        /// Timed loops that Perform drives: feasters, the yard pair and watchers.
        /// </summary>
        readonly List<Actor> actors = new List<Actor>();
        /// <summary>
        /// Every human figure, for the camera-distance Detail pass.
        /// </summary>
        readonly List<SpiritHuman> everyone = new List<SpiritHuman>();
        /// <summary>
        /// One-off walks to a point, driven by Strolls and dropped on arrival.
        /// </summary>
        readonly List<Move> moves = new List<Move>();
        /// <summary>
        /// Weapon the next Walk puts in its figure's hand; Walk resets it to "" after one use.
        /// </summary>
        string walkerHolds = "";
        /// <summary>
        /// Lights in the forge's fire, with their base intensities at the same indexes in
        /// forgeFireWas; Smithing scales them from those bases.
        /// </summary>
        readonly List<Light> forgeFire = new List<Light>();
        readonly List<float> forgeFireWas = new List<float>();
        /// <summary>
        /// Last hammer beat Smithing acted on, so each beat strikes once.
        /// </summary>
        long smithBeat = long.MinValue;
        float flareAt = -1f;
        /// <summary>
        /// Time.time when the anvil clang plays, 0.38 s after a strike; -1 when none is due.
        /// </summary>
        float clangAt = -1f;
        /// <summary>
        /// The serving valkyries with their current round routes.
        /// </summary>
        readonly List<Server> servers = new List<Server>();
        /// <summary>
        /// The two valkyries circling above the hall.
        /// </summary>
        readonly List<Flier> fliers = new List<Flier>();
        /// <summary>
        /// Feasters in the hall as local (x, z) and figure, gathered once in Valkyries for Build to
        /// choose from.
        /// </summary>
        readonly List<KeyValuePair<Vector2, SpiritHuman>> drinkers = new List<KeyValuePair<Vector2, SpiritHuman>>();

        /// <summary>
        /// World position of the ring centre at the island's sky-ground height, before any raycast.
        /// </summary>
        static Vector3 RingWorld(Transform t)
        {
            // Ring.y is the local z, so it goes into the third component.
            return t.TransformPoint(new Vector3(Ring.x, IsletBuilder.SkyGround(Ring.x, Ring.y), Ring.y));
        }

        /// <summary>
        /// Adds a watcher as a bout seat. Its ring spot lies 1.6 m from the centre toward the
        /// watcher: inward points from the seat to the centre, and the spot steps back from the
        /// centre along it. The seat's rotation is saved to turn the figure back after a bout.
        /// </summary>
        void BoutSeat(SpiritHuman who, SpiritHuman.Look look, string right, string left, Vector2 at)
        {
            // Skipped watchers leave no seat, so indexes stay equal to list positions.
            if (who == null) return;

            Vector2 inward = (Ring - at).normalized;
            seats.Add(new RingSeat
            {
                index = seats.Count, who = who, look = look, right = right, left = left, at = at,
                spot = Ring - inward * 1.6f, seatTurn = who.transform.rotation
            });
        }

        /// <summary>
        /// Resets the bout machine to idle with no bout run; Clear calls it before the seats are
        /// rebuilt.
        /// </summary>
        void ClearBouts()
        {
            seats.Clear();
            pair[0] = pair[1] = null;
            ringCleared = false;
            bout = -1L;
            boutDone = long.MinValue;
            stage = 0;
            spawnedFor = -1L;
        }

        /// <summary>
        /// Called from outside; when the ring is called for during a running bout, ends it at once.
        /// </summary>
        internal void RingCleared(bool clear)
        {
            ringCleared = clear;
            if (clear && stage == 1) EndBout("the ring is called for");
        }

        // Of the players near the ring, the one with the lowest id makes and unmakes fighters.
        bool BattleRunner()
        {
            Player me = Player.m_localPlayer;
            if (me == null || ZNetScene.instance == null) return false;

            Vector3 ring = RingWorld(transform);
            if (Vector3.Distance(me.transform.position, ring) > 120f) return false;

            long mine = me.GetZDOID().UserID;
            foreach (Player other in Player.GetAllPlayers())
            {
                if (other == null || other == me || Vector3.Distance(other.transform.position, ring) > 120f) continue;
                if (other.GetZDOID().UserID < mine) return false;
            }

            return true;
        }

        /// <summary>
        /// Finds the live fighter for a seat in a given round; fighters marked gone or from other
        /// rounds don't count.
        /// </summary>
        EinherjarFighter FighterOf(int seat, long round)
        {
            foreach (EinherjarFighter fighter in EinherjarFighter.Battle.Values)
            {
                if (fighter != null && !fighter.gone && fighter.Slot == seat && fighter.Bout == round) return fighter;
            }

            return null;
        }

        /// <summary>
        /// The bout stage machine, run every frame on every client. Each client tracks stages from
        /// the world clock on its own, while only the runner spawns, forces yields and destroys
        /// fighters. Example: now = 12345 gives round 123 and phase 45.
        /// </summary>
        void Battles(double now)
        {
            // A bout needs two seats.
            if (seats.Count < 2) return;

            BattleDetail();
            long round = (long)(now / BoutEvery);
            double phase = now - round * BoutEvery;
            // The runner check and the ring scan cost a pass over players or characters, so they
            // run twice a second.
            if (Time.time >= nextBoutTick)
            {
                nextBoutTick = Time.time + 0.5f;
                ringBusy = RingBusy();
                if (BattleRunner()) Run(round, phase);
            }

            // A duel in the ring or another fight near it keeps bouts from starting and ends a
            // running one.
            bool called = ValhallaDuel.Active || ringBusy;
            switch (stage)
            {
                case 0:
                    if (called || round == boutDone) return;
                    // In the first three seconds of a round the pair walks in from their seats.
                    if (phase < 3d)
                    {
                        StartBout(round, false);
                        return;
                    }
                    // A client arriving later in the round joins a bout only if its fighters
                    // already exist, and puts the watchers straight into place.
                    if (FighterOf(PairOf(round, 0).index, round) != null || FighterOf(PairOf(round, 1).index, round) != null)
                    {
                        StartBout(round, true);
                        return;
                    }
                    // Too late and no fighters: the round is marked done so this check doesn't
                    // repeat every frame.
                    boutDone = round;
                    return;
                case 1:
                    if (called)
                    {
                        EndBout("the ring is called for");
                        return;
                    }
                    bool fighting = false;
                    double over = -1d;
                    // The watcher figures stay hidden while their networked fighters exist, so
                    // each seat is seen once.
                    foreach (RingSeat s in pair)
                    {
                        EinherjarFighter fighter = FighterOf(s.index, bout);
                        if (fighter == null) continue;
                        fighting = true;
                        if (s.who != null) s.who.Unseen = true;
                        over = Math.Max(over, fighter.OverAt);
                    }
                    if (round != bout)
                    {
                        EndBout("its while is up");
                        return;
                    }
                    // OverAt is the latest yield time seen; the bout ends five seconds later.
                    if (over > 0d && now >= over + KneelFor)
                    {
                        EndBout("one has yielded");
                        return;
                    }
                    if (phase >= 91d)
                    {
                        EndBout("its while is up");
                        return;
                    }
                    // If by phase 23 no fighters exist here, this client never spawned them and it
                    // isn't the runner, the bout is given up.
                    if (!fighting && phase >= 23d && spawnedFor != bout && !BattleRunner())
                    {
                        EndBout("no fighters came");
                        return;
                    }
                    break;
                case 2:
                    // Stage 2 lasts until both seats report there, so the next round can't start
                    // while either is still walking back.
                    if (pair[0] != null && pair[1] != null && pair[0].there && pair[1].there)
                    {
                        stage = 0;
                        boutDone = bout;
                    }
                    break;
            }
        }

        /// <summary>
        /// The pair for a round: seat round mod count and the seat two places further on. With six
        /// seats, round 123 gives seats 3 and 5, round 124 seats 4 and 0.
        /// </summary>
        static RingSeat Of(List<RingSeat> list, long round, int which)
        {
            int first = (int)(round % list.Count);
            return list[which == 0 ? first : (first + 2) % list.Count];
        }

        RingSeat PairOf(long round, int which)
        {
            return Of(seats, round, which);
        }

        /// <summary>
        /// Begins a bout: records the round, picks the pair and turns each toward the other's spot.
        /// A fresh start walks them in; joining places them at once and marks them arrived.
        /// </summary>
        void StartBout(long round, bool joining = false)
        {
            bout = round;
            stage = 1;
            pair[0] = PairOf(round, 0);
            pair[1] = PairOf(round, 1);
            for (int i = 0; i < 2; i++)
            {
                RingSeat s = pair[i];
                RingSeat other = pair[1 - i];
                Vector2 toward = other.spot - s.spot;
                // The facing is worked out in local space, then turned into world space by the
                // transform's rotation.
                Quaternion turn = transform.rotation * Quaternion.LookRotation(new Vector3(toward.x, 0f, toward.y));
                if (joining)
                {
                    Place(s, s.spot, turn);
                    s.there = true;
                }
                else
                {
                    Go(s, s.spot, turn);
                }
            }

            Plugin.Debug("Valhalla: a bout in the ring, " + pair[0].index + " and " + pair[1].index + (joining ? " (going on)" : ""));
        }

        /// <summary>
        /// Moves to stage 2 and sends both figures back to their seats. If a fighter exists, the
        /// figure reappears where the fighter stood before walking home, so nothing seems to jump.
        /// </summary>
        void EndBout(string why)
        {
            stage = 2;
            foreach (RingSeat s in pair)
            {
                if (s == null) continue;

                EinherjarFighter fighter = FighterOf(s.index, bout);
                if (s.who == null)
                {
                    s.there = true;
                    continue;
                }
                if (fighter != null)
                {
                    Vector3 at = transform.InverseTransformPoint(fighter.transform.position);
                    fighter.Vanish();
                    s.who.Unseen = false;
                    Place(s, new Vector2(at.x, at.z), fighter.transform.rotation);
                }
                else
                {
                    s.who.Unseen = false;
                }
                Go(s, s.at, s.seatTurn);
            }

            // Watchers cheer only when the bout ends by a yield.
            if (why == "one has yielded") Cheer();
            Plugin.Debug("Valhalla: the bout's over (" + why + ")");
        }

        /// <summary>
        /// Puts a seat's figure at a local spot at once, stopping any walk it was on.
        /// </summary>
        void Place(RingSeat s, Vector2 at, Quaternion turn)
        {
            if (s.who == null) return;

            if (s.walk != null) StopCoroutine(s.walk);
            s.walk = null;
            s.who.walking = 0f;
            s.who.transform.SetPositionAndRotation(transform.TransformPoint(Lift(at)), turn);
        }

        /// <summary>
        /// Starts a walk to a local spot, ending with the given rotation; there stays false until
        /// Walking finishes.
        /// </summary>
        void Go(RingSeat s, Vector2 to, Quaternion end)
        {
            if (s.who == null)
            {
                s.there = true;
                return;
            }

            if (s.walk != null) StopCoroutine(s.walk);
            s.there = false;
            s.walk = StartCoroutine(Walking(s, to, end));
        }

        /// <summary>
        /// Moves a figure toward a local point each frame at RingWalk metres per second, turning up
        /// to 360 degrees a second. keepMoving is held true during the walk and cleared at the end.
        /// </summary>
        IEnumerator Walking(RingSeat s, Vector2 to, Quaternion end)
        {
            SpiritHuman man = s.who;
            man.keepMoving = true;
            while (man != null)
            {
                Vector3 local = transform.InverseTransformPoint(man.transform.position);
                Vector2 d = to - new Vector2(local.x, local.z);
                float left = d.magnitude;
                // Within 5 cm counts as arrived.
                if (left < 0.05f) break;

                // The step is capped at the distance left, so the figure doesn't overshoot.
                Vector2 step = new Vector2(local.x, local.z) + d / left * Mathf.Min(left, RingWalk * Time.deltaTime);
                Quaternion heading = transform.rotation * Quaternion.LookRotation(new Vector3(d.x, 0f, d.y));
                man.walking = RingWalk;
                man.transform.SetPositionAndRotation(transform.TransformPoint(Lift(step)),
                    Quaternion.RotateTowards(man.transform.rotation, heading, 360f * Time.deltaTime));
                yield return null;
            }

            // A destroyed figure still marks the seat arrived, so stage 2 can finish.
            if (man == null)
            {
                s.there = true;
                yield break;
            }

            man.walking = 0f;
            man.keepMoving = false;
            man.transform.rotation = end;
            s.there = true;
            s.walk = null;
        }

        // Someone else's fight at the ring (not one of the bouts) keeps the bouts away.
        bool RingBusy()
        {
            Vector3 ring = RingWorld(transform);
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead()) continue;

                EinherjarFighter fighter = c.GetComponent<EinherjarFighter>();
                if (fighter != null && !fighter.battle && Utils.DistanceXZ(c.transform.position, ring) < 16f) return true;
            }

            return false;
        }

        /// <summary>
        /// Runner-only upkeep. Destroys every fighter that isn't from the running bout, spawns the
        /// pair once the phase reaches InAt, and forces a yield at ForceAt.
        /// </summary>
        void Run(long round, double phase)
        {
            List<EinherjarFighter> mine = new List<EinherjarFighter>();
            // Works from a copy of the fighters, so the collection being walked isn't the live one
            // while objects are destroyed.
            foreach (EinherjarFighter fighter in new List<EinherjarFighter>(EinherjarFighter.Battle.Values))
            {
                if (fighter == null) continue;

                if (stage != 1 || fighter.gone || fighter.Bout != bout) Unmake(fighter.gameObject);
                else mine.Add(fighter);
            }

            if (stage != 1) return;

            // Spawns at most once per bout. If fighters already exist, another runner made them,
            // and the bout is only marked spawned.
            if (spawnedFor != bout && round == bout && phase >= InAt)
            {
                spawnedFor = bout;
                if (mine.Count == 0)
                {
                    foreach (RingSeat s in pair) Fighter(s);
                }
                return;
            }

            if (mine.Count != 2) return;

            bool yielded = mine[0].yielded || mine[1].yielded;
            // The fighter with less health yields; on equal health, or if either has no Character,
            // mine[0] does. Example: 120 against 90 health makes mine[1] yield.
            if (!yielded && round == bout && phase >= ForceAt)
            {
                Character first = mine[0].GetComponent<Character>();
                Character second = mine[1].GetComponent<Character>();
                EinherjarFighter loser = first != null && second != null && first.GetHealth() > second.GetHealth() ? mine[1] : mine[0];
                loser.Yield(true);
                Plugin.Debug("Valhalla: the bout's gone on long, " + loser.Slot + " yields");
            }
        }

        /// <summary>
        /// Spawns the networked bout fighter for a seat, 0.3 m above its ring spot and facing the
        /// other seat. It gets the seat's look, the bout health and the ring centre.
        /// </summary>
        void Fighter(RingSeat s)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("IoV_EinherjarBattle") : null;
            if (prefab == null)
            {
                Plugin.Log.LogWarning("Valhalla: no IoV_EinherjarBattle");
                return;
            }

            Vector3 at = transform.TransformPoint(Lift(s.spot));
            RingSeat other = pair[0] == s ? pair[1] : pair[0];
            Vector2 toward = other.spot - s.spot;
            GameObject go = Instantiate(prefab, at + Vector3.up * 0.3f, transform.rotation * Quaternion.LookRotation(new Vector3(toward.x, 0f, toward.y)));
            Character body = go.GetComponent<Character>();
            body.SetMaxHealth(BoutHealth);
            body.SetHealth(BoutHealth);

            EinherjarFighter fighter = go.GetComponent<EinherjarFighter>();
            if (fighter != null)
            {
                // Gear goes as one comma-joined string in this order: right hand, left hand,
                // helmet, chest, legs, shoulder.
                string gear = string.Join(",", new[] {s.right, s.left, s.look.Helmet, s.look.Chest, s.look.Legs, s.look.Shoulder});
                fighter.Place(s.index, bout, gear, s.look.Hair ?? "", s.look.Beard ?? "", s.look.Model);
                fighter.centre = RingWorld(transform);
            }

            VisEquipment vis = go.GetComponent<VisEquipment>();
            if (vis != null)
            {
                vis.SetModel(s.look.Model);
                vis.SetHairColor(s.look.HairColor);
                vis.SetSkinColor(s.look.SkinColor);
            }

            MonsterAI ai = go.GetComponent<MonsterAI>();
            if (ai != null)
            {
                // SetPatrolPoint is called through Harmony's Traverse, so the AI keeps to the ring
                // centre.
                Traverse.Create(ai).Method("SetPatrolPoint", new[] {typeof(Vector3)}, null).GetValue(new object[] {RingWorld(transform)});
            }

            Plugin.Debug("Valhalla: in the ring, " + s.index + " (" + s.right + ", " + s.left + ")");
        }

        /// <summary>
        /// Destroys a networked object, taking ownership first if another peer holds it.
        /// </summary>
        void Unmake(GameObject go)
        {
            ZNetView view = go != null ? go.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid() || ZNetScene.instance == null) return;

            if (!view.IsOwner()) view.ClaimOwnership();
            ZNetScene.instance.Destroy(go);
        }

        // The fighters' cloth only moves when someone is close enough to see it.
        void BattleDetail()
        {
            if (Time.time < nextBattleDetail || EinherjarFighter.Battle.Count == 0) return;

            nextBattleDetail = Time.time + 1f;
            Camera cam = Utils.GetMainCamera();
            if (cam == null) return;

            foreach (EinherjarFighter fighter in EinherjarFighter.Battle.Values)
            {
                if (fighter == null) continue;

                bool near = Vector3.Distance(cam.transform.position, fighter.transform.position) < 30f;
                foreach (Cloth cloth in fighter.GetComponentsInChildren<Cloth>(true))
                {
                    if (cloth != null && cloth.enabled != near) cloth.enabled = near;
                }
            }
        }

        /// <summary>
        /// Whether the souls were seated as given when last made.
        /// </summary>
        internal bool SoulsGave
        {
            get { return soulsGave; }
        }

        void Awake() { Current = this; }

        /// <summary>
        /// Shows or hides the people; a repeated call with the same value does nothing.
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
        /// Rebuilds from scratch. here is reset after Clear so Show(true) passes its own guard, and
        /// nothing is rebuilt if the people weren't shown.
        /// </summary>
        internal void Remake()
        {
            bool wasHere = here;
            Clear();
            here = false;
            if (wasHere) Show(true);
        }

        /// <summary>
        /// Undoes everything made here. Stopping all coroutines also ends Make, ring walks,
        /// Becoming and Farewell part way, so every list they fill is emptied here too.
        /// </summary>
        void Clear()
        {
            StopAllCoroutines();
            making = null;
            if (farewellOf != null && farewellOf.GetComponent<ZNetView>() != null && farewellOf.GetComponent<ZNetView>().IsOwner() && ZNetScene.instance != null)
            {
                ZNetScene.instance.Destroy(farewellOf.gameObject);
            }
            farewellOf = null;
            witnesses.Clear();
            byTheTale.Clear();
            // Objects already destroyed elsewhere are null here and are skipped.
            foreach (GameObject go in made)
            {
                if (go != null) Destroy(go);
            }
            made.Clear();
            walkers.Clear();
            actors.Clear();
            everyone.Clear();
            moves.Clear();
            voices.Clear();
            captains.Clear();
            captainSeats.Clear();
            becoming.Clear();
            edgeHafdis = null;
            ClearBouts();
            servers.Clear();
            fliers.Clear();
            drinkers.Clear();
            eitri = brokkr = null;
            forgeFire.Clear();
            forgeFireWas.Clear();
        }

        /// <summary>
        /// Clears first, so figures, lists and a running farewell don't outlive this component.
        /// </summary>
        void OnDestroy() { Clear(); if (Current == this) { Current = null; } }

        /// <summary>
        /// 0 or 1 forces the before or after state of the tale.
        /// </summary>
        internal static int devAfter = -1;   // a dev switch; -1 follows the world's key

        // Whether Valhalla's tale is done in this world.
        bool After()
        {
            if (devAfter >= 0) return devAfter == 1;

            return ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(DoneKey);
        }

        /// <summary>
        /// Sets the people up a group at a time, a frame apart, so arriving doesn't stall. The
        /// captains take their benches before the souls, who leave those benches empty, and the
        /// hall's einherjar sit down before the valkyries look for drinkers among them. making is
        /// cleared at the end, so Update may rebuild the hall when the gift at the feast changes.
        /// </summary>
        IEnumerator Make()
        {
            // Read once, so every group in this pass is built for the same state of the tale.
            bool after = After();
            // The hall's thrones and the guards on their posts, as the tale stands.
            Thrones(after);
            SeatsGuard(after);
            // Sævar meets the newcomer a few steps inside the gate.
            Speaks(Stand(Saevar(), new Vector3(2f, 0f, IsletBuilder.ValhallaGateZ + 8f), Vector3.back, 4f), ValhallaSpeaker.Saevar, 2.2f);

            // The captains once the duel is won, the Brim Folk at their feast, and Hafdís at the
            // rock's edge, or her spear beyond the ring once her bout is won.
            CaptainsAtTable();
            SoulsAtTheFeast();
            HafdisAtTheEdge();
            HafdisSpear();
            yield return null;

            // The einherjar at the hall's benches, without helmets, every third with a tankard.
            // About 28% of places stay empty, the same places for every player.
            int feasters = 0;
            int bench = 0;
            foreach (Transform t in Children("piece_bench01"))
            {
                Vector3 p = t.localPosition;
                if (p.z < 8f || p.z > 34f || Mathf.Abs(p.x) > 7f) continue;

                bench++;
                foreach (float along in new[] {-0.55f, 0.55f})
                {
                    // Each bench has two places, numbered bench*2 and bench*2+1, and Pick with
                    // salt 67 leaves a place empty above 0.72. Benches come in child order, so
                    // every player gets the same gaps.
                    if (Pick(bench * 2 + (along > 0f ? 1 : 0), 67) > 0.72f) continue;

                    // Every third feaster, counting from the second, holds a tankard; the count
                    // also picks the look, so no two neighbours match.
                    SpiritHuman einherji = Seat(Warrior(feasters, false), t, along, feasters % 3 == 1 ? "Tankard" : "", Solid);
                    // Offsets of 3.7 s per feaster keep their bites out of step.
                    Act(einherji, Feaster, feasters * 3.7f + 1f);
                    feasters++;
                }
            }
            Plugin.Debug("Valhalla: " + feasters + " einherjar at the hall's tables");
            // Runs after the feasters are seated, because it collects them as drinkers.
            Valkyries();
            yield return null;

            // The ring master on his own rock beside the ring, facing it.
            Vector2 plinth = IsletBuilder.RingMasterAt;
            // The ring master faces the ring centre from his plinth.
            Speaks(Stand(RingMaster(), new Vector3(plinth.x, 0f, plinth.y), new Vector3(Ring.x - plinth.x, 0f, Ring.y - plinth.y),
                4f, "SwordChitin", ""), 5, 2.4f);

            // Six einherjar watch the ring from just outside its columns, in the gaps between
            // them, armed and helmed. Each is a seat for the bouts: two at a time walk in and
            // fight, the others cheer. From 12.2 m out the walk in takes under the 8 s before the
            // fighters come.
            float[] watchFrom = {54f, 126f, 162f, 198f, 270f, 342f};
            for (int i = 0; i < watchFrom.Length; i++)
            {
                float a = watchFrom[i] * Mathf.Deg2Rad;
                Vector2 at = Ring + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * 12.2f;
                // Looks 30 to 35, so the watchers don't repeat the hall's feasters.
                SpiritHuman.Look look = Warrior(30 + i, true);
                SpiritHuman watcher = Stand(look, new Vector3(at.x, 0f, at.y), new Vector3(Ring.x - at.x, 0f, Ring.y - at.y), 4f,
                    Watching[i], WatchingShields[i]);
                Speaks(watcher, 3, 2.3f);
                Act(watcher, Watcher, i * 5.3f);
                BoutSeat(watcher, look, Watching[i], WatchingShields[i], at);
            }

            // A guard to the ring's west, facing east across it.
            Speaks(Stand(Guard(1), new Vector3(Ring.x - 7.9f, 0f, Ring.y),
                new Vector3(1f, 0f, 0f), 4f, GuardWeapon, ""),
                4, 2.3f);
            // A solid walker looping slowly around four points about ten metres from the ring
            // centre; it gets no weapon, since walkerHolds is empty here.
            Speaks(Walk(Guard(9), Solid, 0.28f, 0f, true,
                new Vector2(Ring.x + 10f, Ring.y - 1.5f), new Vector2(Ring.x + 1.5f, Ring.y - 10f),
                new Vector2(Ring.x - 9.2f, Ring.y + 0.8f), new Vector2(Ring.x + 3.5f, Ring.y + 9.6f)),
                4, 2.3f);
            Plugin.Debug("Valhalla: the ring, its master, " + seats.Count + " watchers for the bouts and the horse patrol");
            yield return null;

            // Two einherjar spar in the yard by its dummies, taking turns to strike and to block,
            // since the ring itself is kept for the bouts and the duels.
            SpiritHuman first = null;
            // Two figures face each other across the yard's centre, and one Duel actor drives
            // both.
            for (int n = 0; n < 2; n++)
            {
                Vector3 at = new Vector3(Yard.x + (n == 0 ? -1.4f : 1.4f), 0f, Yard.y + 1.7f);
                SpiritHuman s = Stand(Warrior(n, true), at, new Vector3(Yard.x - at.x, 0f, 0f), 4f, "AtgeirBlackmetal", "");
                Speaks(s, 3, 2.3f);
                if (n == 0) first = s;
                else if (first != null && s != null)
                {
                    ringPair = new Actor {who = first, partner = s, kind = Duel};
                    actors.Add(ringPair);
                }
            }
            Plugin.Debug("Valhalla: two einherjar sparring in the yard");

            // Eitri and Brokkr at their forge with Gullinbursti, and the cook at Eldhrímnir in the
            // kitchen, facing the cauldron.
            Smiths();
            Vector2 kitchen = IsletBuilder.Kitchen;
            Speaks(Stand(Cook(), new Vector3(kitchen.x + 1.8f, 0f, kitchen.y + 0.9f), new Vector3(-1.8f, 0f, -0.9f), 3f, "", ""), 12, 2.2f);
            yield return null;

            // The players' own hall, a post in each doorway.
            Speaks(Stand(Guard(3), new Vector3(0f, 0f, 4.8f), new Vector3(0f, 0f, -1f), 4f, ""), 4, 2.3f);
            Speaks(Stand(Guard(34), new Vector3(-4.1f, 0f, HallEnd + 0.6f), Vector3.back, 4f, "", ""), 3, 2.3f);
            Speaks(Stand(Guard(40), new Vector3(4.1f, 0f, HallEnd + 0.6f), Vector3.back, 4f, "", ""), 3, 2.3f);

            // The brotherhood at the yard's edge, watching the ring.
            for (int i = 0; i < 4; i++)
            {
                // The first two posts are on the west side and the last two on the east,
                // alternating between two depths.
                Vector2 post = Yard + new Vector2(i < 2 ? -17.5f : 17.5f, i % 2 == 0 ? -11.8f : -25.4f);
                Vector3 where = new Vector3(post.x, 0f, post.y);
                // Each faces the ring centre from its post.
                Vector3 peer = new Vector3(Ring.x - post.x, 0f, Ring.y - post.y).normalized;
                SpiritHuman watcher = Stand(Guard(37 + i), where, peer, 4f, "KnifeFlint", "");
                Speaks(watcher, 4, 2.4f);
                Act(watcher, Watcher, 4f + i * 9.1f);
            }
            Plugin.Debug("T5: the brotherhood at the yard's edge");

            // A lox lying by each table cloth, and the hall's wolves.
            foreach (Transform cloth in Children("iov_table_cloth"))
                Tale(Beast("Lox", cloth.localPosition + new Vector3(2.4f, 0f, -1.5f), new Vector3(1f, 0f, 0.3f),
                    6, 1f, Color.white, "lying"));
            Wolves(after);
            // Cleared last, so Update won't remake while a pass is half built.
            making = null;
        }

        // The people that go when the tale ends—kept aside as they're made, cleared by TaleEnds.
        T Tale<T>(T thing) where T : Component
        {
            if (thing != null) byTheTale.Add(thing.gameObject);

            return thing;
        }

        GameObject Tale(GameObject thing)
        {
            if (thing != null) byTheTale.Add(thing);

            return thing;
        }

        /// <summary>
        /// The first hall throne within 9 m of the middle line; null if none.
        /// </summary>
        Transform HallThrone
        {
            get { return Find("piece_throne01", t => Mathf.Abs(t.localPosition.x) < 9f); }
        }

        /// <summary>
        /// Before the tale ends, Bragi sits in the hall throne and Odin on the black marble throne.
        /// After it, Odin takes the hall throne and Bragi stands beside it, with Hermod once he has
        /// been called. All of them are tale objects, so TaleEnds can swap one set for the other.
        /// </summary>
        void Thrones(bool after)
        {
            Transform hall = HallThrone;
            Transform marble = Find("piece_blackmarble_throne", t => true);
            if (after)
            {
                Speaks(Tale(Seat(Odin(), hall, 0f, "", 0)), 2, 1.7f);
                Speaks(Tale(Stand(Bragi(), new Vector3(-2f, 0f, 33.8f), Vector3.back, 3f, "", "")), 0, 2.2f);
                if (RanPrice.Called)
                {
                    SpiritHuman hermod = Stand(HermodLook(), new Vector3(2f, 0f, 33.8f), Vector3.back, 3f, "", "");
                    Speaks(Tale(hermod), 16, 2.2f);
                    // Hermod is told where his figure stands.
                    if (hermod != null) Hermod.Store(hermod.transform);
                }
            }
            else
            {
                Speaks(Tale(Seat(Bragi(), hall, 0f, "", 0)), 0, 1.7f);
                Speaks(Tale(Seat(Odin(), marble, 0f, "", 0)), 2, 1.7f);
            }
        }

        /// <summary>
        /// Before the tale ends, four guards stand at the corners 8.2 m from the lookout, facing
        /// out from it, and a fifth walks a 20-point circle of radius 10.5 around it holding
        /// GuardWeapon. After it, two guards flank the high seat. Looks count up from 20.
        /// </summary>
        void SeatsGuard(bool after)
        {
            float lookout = IsletBuilder.LookoutZ;
            int look = 20;
            if (!after)
            {
                foreach (float x in new[] {-8.2f, 8.2f})
                {
                    foreach (float z in new[] {-8.2f, 8.2f})
                    {
                        Speaks(Tale(Stand(Guard(look++), new Vector3(x, 0f, lookout + z), new Vector3(x, 0f, z), 4f, GuardWeapon, "")), 4, 2.3f);
                    }
                }
                // Handed to the walker Walk makes next, which then resets it.
                walkerHolds = GuardWeapon;
                Speaks(Tale(Walk(Guard(look++), 0, 1f, 0f, true, Circle(new Vector2(0f, lookout), 10.5f, 20, 0.3f))), 4, 2.3f);
                return;
            }

            foreach (float x in new[] {-4.1f, 4.1f})
            {
                Speaks(Tale(Stand(Guard(look++), new Vector3(x, 0f, 34.6f), Vector3.back, 4f, GuardWeapon, "")), 3, 2.3f);
            }
        }

        /// <summary>
        /// Two sleeping wolves: beside the hall throne after the tale, by the lookout before it, or
        /// there too if the throne is missing.
        /// </summary>
        void Wolves(bool after)
        {
            float lookout = IsletBuilder.LookoutZ;
            Transform throne = HallThrone;
            foreach (float side in new[] {-1f, 1f})
            {
                if (after && throne != null)
                {
                    Tale(Beast("Wolf", new Vector3(throne.localPosition.x + side * 1.45f, 0f, throne.localPosition.z - 0.2f), Vector3.back, 4f, 1f, new Color(1f, 0.9f, 0.68f), "sleeping"));
                }
                else
                {
                    Tale(Beast("Wolf", new Vector3(side * 2.7f, 0f, lookout + 3.25f), new Vector3(-side, 0f, 0f), 6f, 1f, new Color(1f, 0.9f, 0.68f), "sleeping"));
                }
            }
        }

        /// <summary>
        /// Ends the tale in place. It takes each tale object out of every list that tracks it
        /// before destroying it, so later passes don't touch stale entries. Then it builds the
        /// thrones, guards and wolves for after, which become the new tale objects.
        /// </summary>
        internal void TaleEnds()
        {
            foreach (GameObject go in byTheTale)
            {
                if (go == null) continue;

                SpiritHuman person = go.GetComponent<SpiritHuman>();
                if (person != null)
                {
                    everyone.Remove(person);
                    walkers.RemoveAll(w => w.who == person);
                    actors.RemoveAll(a => a.who == person);
                }
                else
                {
                    // Beasts are matched in walkers by their transform rather than by figure.
                    walkers.RemoveAll(w => w.beast == go.transform);
                }
                voices.RemoveAll(v => v.who == go.transform);
                made.Remove(go);
                Destroy(go);
            }
            byTheTale.Clear();

            Thrones(true);
            SeatsGuard(true);
            Wolves(true);
            Transform throne = HallThrone;
            if (throne != null) LightBeam.Over(throne.position, 5f, 1.8f, 1.2f, 2.6f, true);
            Plugin.Debug("Valhalla: the tale's end: Odin to his hall");
        }

        /// <summary>
        /// A warrior's look from an index, with no randomness: gear is set (i*7+3) mod 11, and
        /// every index with i mod 4 == 2 is a woman. Example: i = 2 gives the Flametal set, a woman
        /// with Hair16 and the first hair colour.
        /// </summary>
        static SpiritHuman.Look Warrior(int i, bool helmet)
        {
            string[] gear = Gear[(i * 7 + 3) % Gear.Length];
            bool woman = i % 4 == 2;
            return new SpiritHuman.Look
            {
                Model = woman ? 1 : 0,
                Hair = woman ? WomenHair[i % WomenHair.Length] : MenHair[i * 3 % MenHair.Length],
                Beard = woman ? "" : Beards[(i * 5 + 1) % Beards.Length],
                HairColor = HairColours[(i * 5 + 2) % HairColours.Length],
                SkinColor = Vector3.one * (0.86f + 0.14f * Pick(i, 3)),
                Helmet = helmet ? gear[0] : "",
                Chest = gear[1],
                Legs = gear[2],
                Shoulder = gear[3]
            };
        }

        /// <summary>
        /// A guard's look: the shared guard gear, with hair, beard, colour and skin varied by
        /// index.
        /// </summary>
        static SpiritHuman.Look Guard(int i)
        {
            return new SpiritHuman.Look
            {
                Hair = MenHair[(i * 5 + 1) % MenHair.Length],
                Beard = Beards[(i * 3 + 2) % Beards.Length],
                HairColor = HairColours[(i * 7 + 3) % HairColours.Length],
                SkinColor = Vector3.one * (0.86f + 0.14f * Pick(i, 41)),
                Helmet = GuardGear[0],
                Chest = GuardGear[1],
                Legs = GuardGear[2],
                Shoulder = GuardGear[3]
            };
        }

        static SpiritHuman.Look Odin()
        {
            return new SpiritHuman.Look
            {
                Hair = "Hair8", Beard = "Beard11", HairColor = new Vector3(0.72f, 0.72f, 0.74f),
                Helmet = "HelmetOdin", Chest = "ArmorMageChest", Legs = "ArmorMageLegs", Shoulder = "CapeOdin"
            };
        }

        static SpiritHuman.Look Cook()
        {
            return new SpiritHuman.Look
            {
                Hair = "Hair5", Beard = "Beard7", HairColor = new Vector3(0.55f, 0.3f, 0.16f), SkinColor = Vector3.one * 0.95f,
                Chest = "ArmorRagsChest", Legs = "ArmorRagsLegs"
            };
        }

        static SpiritHuman.Look HermodLook()
        {
            return new SpiritHuman.Look
            {
                Hair = "Hair7", Beard = "Beard3", HairColor = new Vector3(0.62f, 0.48f, 0.3f),
                Chest = "ArmorTunic5", Legs = "ArmorTrollLeatherLegs", Shoulder = "CapeFeather"
            };
        }

        static SpiritHuman.Look Bragi()
        {
            return new SpiritHuman.Look
            {
                Hair = "Hair4", Beard = "Beard12", HairColor = new Vector3(0.86f, 0.8f, 0.68f),
                Chest = "ArmorTunic3", Legs = "ArmorLeatherLegs", Shoulder = "CapeLinen"
            };
        }

        internal static SpiritHuman.Look Saevar()
        {
            return new SpiritHuman.Look
            {
                Hair = "Hair3", Beard = "Beard5", HairColor = new Vector3(0.45f, 0.33f, 0.22f),
                Helmet = "IoV_CaptainHat", Chest = "IoV_SeafarerVest", Legs = "IoV_DeckhandTrousers", Shoulder = "IoV_SeafarerCape"
            };
        }

        /// <summary>
        /// Odd indexes are women and even ones men, all in seafarer clothes.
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
                Chest = "IoV_SeafarerVest",
                Legs = "IoV_DeckhandTrousers"
            };
        }

        // Seats a person on a piece by its prefab's chair; along moves them sideways on a bench.
        SpiritHuman Seat(SpiritHuman.Look look, Transform piece, float along, string right = "", int ghost = 0)
        {
            if (piece == null) return null;

            // The piece's name without the clone suffix is looked up as a prefab.
            GameObject prefab = PrefabManager.Instance.GetPrefab(Clean(piece.name));
            Chair chair = prefab != null ? prefab.GetComponentInChildren<Chair>(true) : null;
            if (chair == null || chair.m_attachPoint == null)
            {
                Plugin.Debug("Valhalla: " + piece.name + " has no seat");
                return null;
            }

            Vector3 point = prefab.transform.InverseTransformPoint(chair.m_attachPoint.position);
            Quaternion turn = Quaternion.Inverse(prefab.transform.rotation) * chair.m_attachPoint.rotation;
            Vector3 at = piece.TransformPoint(point);
            if (along != 0f)
            {
                Bounds bounds = Size(piece);
                // The offset runs along world x or z, whichever the piece's world bounds are
                // longer in.
                Vector3 axis = bounds.size.x >= bounds.size.z ? Vector3.right : Vector3.forward;
                at += axis * along;
            }

            return Add(SpiritHuman.MakeLocal(look, 1, chair.m_attachAnimation, ghost, transform, at, piece.rotation * turn, right, ""));
        }

        /// <summary>
        /// Seats the freed souls at the feast benches and returns how many were placed. It needs
        /// RanNet.Done. Souls are solid when the gift was given and ghosts when not, and the gift
        /// state is stored for Update's remake check.
        /// </summary>
        int SoulsAtTheFeast()
        {
            soulsGave = RanPrice.Gave;
            if (!RanNet.Done) return 0;

            int ghost = soulsGave ? 0 : 1;
            HashSet<Transform> taken = new HashSet<Transform>();
            foreach (KeyValuePair<Transform, float> seat in captainSeats.Values) taken.Add(seat.Key);

            int souls = 0;
            int bench = 0;
            foreach (Transform t in Children("piece_bench01"))
            {
                Vector3 p = t.localPosition;
                // Benches within 9 m in x and 10 m in z of the feast centre.
                if (Mathf.Abs(p.x - Feast.x) > 9f || Mathf.Abs(p.z - Feast.y) > 10f) continue;

                bench++;
                foreach (float along in new[] {-0.55f, 0.55f})
                {
                    if (taken.Contains(t)) continue;
                    // Salt 59 gives a different pattern of empty places from the hall's.
                    if (Pick(bench * 2 + (along > 0f ? 1 : 0), 59) > 0.72f) continue;

                    SpiritHuman soul = Seat(BrimFolk(souls), t, along, souls % 3 == 1 ? "Tankard" : "", ghost);
                    Act(soul, Feaster, souls * 4.3f + 2f);
                    souls++;
                }
            }

            Plugin.Debug("Valhalla: " + souls + " freed souls at the Brim Folk's feast");
            return souls;
        }

        /// <summary>
        /// Hafdís waits at the rock's edge until her duel is won, facing away from this transform's
        /// local origin.
        /// </summary>
        void HafdisAtTheEdge()
        {
            if (Story.Key("iovt5duelwon")) return;

            Vector2 edge = IsletBuilder.HafdisEdge;
            Vector3 at = new Vector3(edge.x, 0f, edge.y);
            SpiritHuman.Look look = new SpiritHuman.Look
            {
                Model = 1, Hair = "Hair20", HairColor = ValhallaDuel.HafdisHair,
                Chest = "ArmorCarapaceChest", Legs = "ArmorCarapaceLegs", Shoulder = "CapeFeather"
            };
            edgeHafdis = Stand(look, at, new Vector3(edge.x, 0f, edge.y), 4f, "SpearElderbark", "ShieldSerpentscale");
            Speaks(edgeHafdis, 7, 2.2f);
            Plugin.Debug("Valhalla: Hafdís at the rock's edge, at " + edge.ToString("F1"));
        }

        /// <summary>
        /// Fades the edge figure in or out, optionally after a delay; nothing happens if she wasn't
        /// made.
        /// </summary>
        internal void HafdisAway(bool away, float after = 0f)
        {
            if (edgeHafdis == null) return;

            StartCoroutine(Going(edgeHafdis.gameObject, away, after));
        }

        /// <summary>
        /// Shows a light beam, then a second later sets the object active or not. An object already
        /// in the requested state is left alone.
        /// </summary>
        static IEnumerator Going(GameObject go, bool away, float after)
        {
            if (after > 0f) yield return new WaitForSeconds(after);

            if (go == null || away == !go.activeSelf) yield break;

            LightBeam.Over(go.transform.position, 3f, 1.8f, 0.9f, 2f, true);
            yield return new WaitForSeconds(1f);
            if (go != null) go.SetActive(!away);
        }

        /// <summary>
        /// Summons the five witnesses in a row beside the ring, or sends them away. Summoning does
        /// nothing if they are already here or the hall isn't built. At 180 degrees the row runs
        /// along local z at x = Ring.x − 8.6, about 31.4, from z 8.3 to 3.7, facing the ring.
        /// </summary>
        internal void Witnesses(bool come)
        {
            if (!come)
            {
                foreach (SpiritHuman w in witnesses)
                {
                    if (w != null) StartCoroutine(Going(w.gameObject, true, 0f));
                }
                witnesses.Clear();
                return;
            }

            if (witnesses.Count > 0 || made.Count == 0) return;

            float angle = WitnessAngle * Mathf.Deg2Rad;
            Vector2 outward = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
            Vector2 along = new Vector2(-outward.y, outward.x);
            for (int i = 0; i < WitnessOrder.Length; i++)
            {
                Vector2 spot = Ring + outward * WitnessRow + along * (i - (WitnessOrder.Length - 1) * 0.5f) * WitnessApart;
                Vector3 at = new Vector3(spot.x, 0f, spot.y);
                string id = WitnessOrder[i];
                // An empty id is Sævar; the other ids take their captain's look.
                SpiritHuman w = Stand(id.Length > 0 ? CaptainLook(id) : Saevar(), at, new Vector3(Ring.x - at.x, 0f, Ring.y - at.z), 4f, "", "");
                if (w == null) continue;

                // Speaker id 6 for captains, 1 for Sævar.
                Speaks(w, id.Length > 0 ? 6 : 1, 2.2f);
                ValhallaSpeaker speaker = w.GetComponent<ValhallaSpeaker>();
                if (speaker != null) speaker.captain = id;
                LightBeam.Over(w.transform.position, 3.2f, 1.6f, 0.6f, 2.2f, true);
                witnesses.Add(w);
            }

            Plugin.Debug("T5: " + witnesses.Count + " come to watch Hafdís's bout");
        }

        /// <summary>
        /// Starts Hafdís's farewell and keeps her so Clear can remove her if it is cut short.
        /// </summary>
        internal void Ceremony(Character her)
        {
            farewellOf = her;
            StartCoroutine(Farewell(her));
        }

        // Hafdís's spear, planted point down beyond the ring once her bout is won.
        void HafdisSpear()
        {
            if (!Story.Key("iovt5duelwon")) return;

            GameObject prefab = PrefabManager.Instance.GetPrefab("SpearElderbark");
            Transform model = prefab != null ? prefab.transform.Find("attach") : null;
            if (model == null) return;

            GameObject spear = Instantiate(model.gameObject, transform, false);
            spear.name = "IoV_HafdisSpear";
            spear.SetActive(true);
            foreach (MonoBehaviour script in spear.GetComponentsInChildren<MonoBehaviour>(true)) DestroyImmediate(script);
            foreach (Collider collider in spear.GetComponentsInChildren<Collider>(true)) DestroyImmediate(collider);
            foreach (Rigidbody body in spear.GetComponentsInChildren<Rigidbody>(true)) DestroyImmediate(body);
            // lossyScale keeps the copy at the model's world size.
            spear.transform.localScale = model.lossyScale;

            Vector3 spot = new Vector3(Ring.x, 0f, Ring.y + 10.7f);
            spear.transform.localPosition = spot;
            spear.transform.localRotation = Quaternion.identity;

            Bounds own = OwnBounds(spear);
            Vector3 size = own.size;
            // The long axis is the largest local bounds extent.
            Vector3 axis = size.x >= size.y && size.x >= size.z ? Vector3.right : size.y >= size.z ? Vector3.up : Vector3.forward;
            float far = Vector3.Dot(own.max, axis);
            float near = Vector3.Dot(own.min, axis);
            // The end farther from the pivot goes down. Example: bounds from -0.3 to 2.0 along x
            // make -x point up, so the 2.0 m end goes into the ground.
            Vector3 point = Mathf.Abs(far) >= Mathf.Abs(near) ? -axis : axis;
            spear.transform.localRotation = Quaternion.FromToRotation(point, Vector3.up);

            // World bounds after the turn: their lowest point is moved onto the ground.
            Bounds world = WorldBounds(spear);
            float ground = Ground(spot.x, spot.z, 4f);
            Vector3 foot = transform.InverseTransformPoint(new Vector3(world.center.x, world.min.y, world.center.z));
            spear.transform.localPosition += new Vector3(spot.x - foot.x, ground - 0.35f - foot.y, spot.z - foot.z);

            Bounds planted = WorldBounds(spear);
            // The collider lives on its own unrotated object, so the capsule stays upright
            // whatever the spear's local axes are.
            GameObject shaft = new GameObject("IoV_HafdisSpearShaft");
            shaft.transform.SetParent(transform, false);
            shaft.transform.position = planted.center;
            shaft.transform.rotation = Quaternion.identity;
            shaft.layer = LayerMask.NameToLayer("static_solid");
            CapsuleCollider capsule = shaft.AddComponent<CapsuleCollider>();
            capsule.direction = 1;
            capsule.radius = 0.12f;
            capsule.height = planted.size.y;
            made.Add(shaft);

            GameObject glow = new GameObject("IoV_HafdisSpearGlow");
            glow.transform.SetParent(transform, false);
            // The light sits 0.3 m below the spear's top, taken from the pre-shift bounds height
            // above the ground.
            glow.transform.localPosition = new Vector3(spot.x, ground + world.size.y - 0.3f, spot.z);
            Light light = glow.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = HafdisBoss.Glow;
            light.range = 3f;
            light.intensity = 0.9f;
            light.shadows = LightShadows.None;
            made.Add(spear);
            made.Add(glow);

            Plugin.Debug("Valhalla: Hafdís's spear planted, " + world.size.y.ToString("F2") + " m high (its point along its own " + point + ")");
        }

        // The bounds of a thing's meshes in its own space.
        static Bounds OwnBounds(GameObject go)
        {
            Bounds bounds = default(Bounds);
            bool any = false;
            foreach (MeshFilter filter in go.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh == null) continue;

                Bounds meshBounds = filter.sharedMesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = meshBounds.center + Vector3.Scale(meshBounds.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Vector3 p = go.transform.InverseTransformPoint(filter.transform.TransformPoint(corner));
                    if (!any)
                    {
                        bounds = new Bounds(p, Vector3.zero);
                        any = true;
                    }
                    else
                    {
                        bounds.Encapsulate(p);
                    }
                }
            }

            return bounds;
        }

        /// <summary>
        /// The union of all renderers' world bounds; with none, a zero box at the object's
        /// position.
        /// </summary>
        static Bounds WorldBounds(GameObject go)
        {
            Bounds bounds = new Bounds(go.transform.position, Vector3.zero);
            bool any = false;
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>())
            {
                if (!any)
                {
                    bounds = r.bounds;
                    any = true;
                }
                else
                {
                    bounds.Encapsulate(r.bounds);
                }
            }

            return bounds;
        }

        /// <summary>
        /// Seats the four captains once their tale has begun. Two benches are needed 6 m south of
        /// the feast centre, within 3.5 m in x. Sorted by x, ketill and sigrun take the ends of the
        /// westmost and ormr and grimr the next; with fewer than two benches no seats are recorded.
        /// </summary>
        void CaptainsAtTable()
        {
            if (!TaleCaptains.Begun) return;

            List<Transform> benches = new List<Transform>();
            foreach (Transform t in Children("piece_bench01"))
            {
                Vector3 p = t.localPosition;
                if (Mathf.Abs(p.x - Feast.x) < 3.5f && Mathf.Abs(p.z - (Feast.y - 6f)) < 1.5f) benches.Add(t);
            }
            benches.Sort((a, b) => a.localPosition.x.CompareTo(b.localPosition.x));
            if (benches.Count < 2)
            {
                Plugin.Debug("Valhalla: no benches for the captains (" + benches.Count + ")");
                return;
            }

            captainSeats["ketill"] = new KeyValuePair<Transform, float>(benches[0], -0.55f);
            captainSeats["sigrun"] = new KeyValuePair<Transform, float>(benches[0], 0.55f);
            captainSeats["ormr"] = new KeyValuePair<Transform, float>(benches[1], -0.55f);
            captainSeats["grimr"] = new KeyValuePair<Transform, float>(benches[1], 0.55f);
            // Captain skips any id that has no seat here.
            foreach (string id in TaleCaptains.All) Captain(id);
        }

        /// <summary>
        /// Brings the captains in with light beams while the hall stands; does nothing if any are
        /// already seated or nothing is built.
        /// </summary>
        internal void CaptainsArrive()
        {
            if (captains.Count > 0 || made.Count == 0) return;

            CaptainsAtTable();
            foreach (SpiritHuman captain in captains.Values)
            {
                if (captain != null) LightBeam.Over(captain.transform.position, 3.4f, 1.6f, 0.4f, 2.4f, true);
            }
        }

        /// <summary>
        /// Seats one captain: a ghost until freed, then solid. An unfreed ghost gets a capsule on
        /// the character layer, so it can still be reached.
        /// </summary>
        void Captain(string id)
        {
            KeyValuePair<Transform, float> seat;
            if (!captainSeats.TryGetValue(id, out seat)) return;

            bool freed = TaleCaptains.Freed(id);
            SpiritHuman captain = Seat(CaptainLook(id), seat.Key, seat.Value, "", freed ? 0 : 1);
            if (captain == null) return;

            if (!freed)
            {
                CapsuleCollider body = captain.gameObject.AddComponent<CapsuleCollider>();
                body.center = new Vector3(0f, 0.45f, 0.1f);
                body.height = 1.3f;
                body.radius = 0.33f;
                captain.gameObject.layer = LayerMask.NameToLayer("character");
            }
            // Captains speak as id 6, and each speaker carries its captain's id.
            Speaks(captain, 6, 1.7f);
            ValhallaSpeaker speaker = captain.GetComponent<ValhallaSpeaker>();
            if (speaker != null) speaker.captain = id;
            captains[id] = captain;
        }

        /// <summary>
        /// Starts turning a seated captain's ghost into a living one, once per id at a time.
        /// </summary>
        internal void FreeCaptain(string id, string line = "")
        {
            SpiritHuman ghost;
            if (!captains.TryGetValue(id, out ghost) || ghost == null || becoming.Contains(id)) return;

            StartCoroutine(Becoming(id, ghost, line));
        }

        /// <summary>
        /// Any id other than the three named ones, grimr among them, falls through to the
        /// wolf-armoured look.
        /// </summary>
        internal static SpiritHuman.Look CaptainLook(string id)
        {
            switch (id)
            {
                case "ketill":
                    return new SpiritHuman.Look
                    {
                        Hair = "Hair2", Beard = "Beard9", HairColor = new Vector3(0.35f, 0.24f, 0.15f),
                        Chest = "IoV_SeafarerVest", Legs = "IoV_DeckhandTrousers", Shoulder = "IoV_SeafarerCape"
                    };
                case "sigrun":
                    return new SpiritHuman.Look
                    {
                        Model = 1, Hair = "Hair16", HairColor = new Vector3(0.85f, 0.7f, 0.45f),
                        Chest = "IoV_SeafarerVest", Legs = "IoV_DeckhandTrousers", Shoulder = "CapeLinen"
                    };
                case "ormr":
                    return new SpiritHuman.Look
                    {
                        Hair = "Hair6", Beard = "Beard12", HairColor = new Vector3(0.55f, 0.53f, 0.5f),
                        Helmet = "IoV_CaptainHat", Chest = "IoV_SeafarerVest", Legs = "IoV_DeckhandTrousers", Shoulder = "CapeWolf"
                    };
            }

            return new SpiritHuman.Look
            {
                Hair = "Hair1", Beard = "Beard2", HairColor = new Vector3(0.3f, 0.22f, 0.15f),
                Chest = "ArmorWolfChest", Legs = "ArmorWolfLegs", Shoulder = "CapeWolf"
            };
        }

        /// <summary>
        /// Stands a figure at a local point, grounded by a raycast from `from` metres up, facing a
        /// flattened local direction; a near-zero direction means local forward.
        /// </summary>
        SpiritHuman Stand(SpiritHuman.Look look, Vector3 local, Vector3 facing, float from, string right = "", string left = "")
        {
            local.y = Ground(local.x, local.z, from);
            facing.y = 0f;
            Quaternion turn = transform.rotation * Quaternion.LookRotation(facing.sqrMagnitude > 0.001f ? facing.normalized : Vector3.forward);
            return Add(SpiritHuman.MakeLocal(look, 0, "", 0, transform, transform.TransformPoint(local), turn, right, left));
        }

        /// <summary>
        /// True only for an effect list that has at least one prefab.
        /// </summary>
        static bool Has(EffectList e)
        {
            return e != null && e.m_effectPrefabs != null && e.m_effectPrefabs.Length > 0;
        }

        /// <summary>
        /// Plays each beast's idle sound when its time comes and the local player is within 35 m.
        /// The next time is set before the distance check, so a far beast keeps its rhythm without
        /// calling.
        /// </summary>
        void Voices()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;

            foreach (Voice v in voices)
            {
                if (v.who == null || Time.time < v.next) continue;

                v.next = Time.time + v.every * UnityEngine.Random.Range(0.7f, 1.6f);
                if (Vector3.Distance(player.transform.position, v.who.position) > 35f) continue;

                v.sound.Create(v.who.position + Vector3.up, v.who.rotation, null, 1f, -1, default(ZDOID));
                Plugin.Debug("Valhalla: " + v.name + " calls");
            }
        }

        /// <summary>
        /// Puts a beast on a back-and-forth route, moved by a kinematic body and animated through
        /// its Animator's speed.
        /// </summary>
        void BeastWalk(GameObject beast, float speed, float rest, params Vector2[] route)
        {
            if (beast == null) return;

            Walker w = Route(speed, rest, false, route);
            if (w == null) return;

            w.beast = beast.transform;
            w.legs = beast.GetComponentInChildren<Animator>(true);
            w.body = beast.AddComponent<Rigidbody>();
            w.body.isKinematic = true;
            walkers.Add(w);
        }

        // A creature as a figure: its scripts, bodies and triggers stripped, its idle sound kept
        // as a voice, tinted and posed by an animator switch.
        GameObject Beast(string prefabName, Vector3 local, Vector3 facing, float from, float scale, Color tint, string pose)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(prefabName);
            if (prefab == null)
            {
                Plugin.Debug("Valhalla: no " + prefabName + " for a beast");
                return null;
            }

            if (beastHolder == null)
            {
                beastHolder = new GameObject("IoV_BeastHolder");
                beastHolder.SetActive(false);
                beastHolder.transform.SetParent(transform, false);
            }

            GameObject beast = Instantiate(prefab, beastHolder.transform, false);
            beast.name = prefabName + "_local";
            BaseAI ai = beast.GetComponent<BaseAI>();
            // The idle sound becomes a Voice with an interval of at least 12 s, first heard 3 to
            // 12 s from now.
            if (Has(ai != null ? ai.m_idleSound : null))
            {
                voices.Add(new Voice
                {
                    who = beast.transform, sound = ai.m_idleSound, every = Mathf.Max(12f, ai.m_idleSoundInterval * 2f),
                    next = Time.time + UnityEngine.Random.Range(3f, 12f), name = prefabName
                });
            }

            List<string> sounds = new List<string>();
            foreach (AudioSource source in beast.GetComponentsInChildren<AudioSource>(true))
            {
                sounds.Add(source.name + (source.clip != null ? " (" + source.clip.name + ")" : ""));
            }

            // Up to six passes, walking each list backwards and stopping early once a pass finds
            // nothing to remove.
            for (int pass = 0; pass < 6; pass++)
            {
                bool removed = false;
                MonoBehaviour[] scripts = beast.GetComponentsInChildren<MonoBehaviour>(true);
                for (int i = scripts.Length - 1; i >= 0; i--)
                {
                    if (scripts[i] is ZSFX || scripts[i] is AnimationEffect) continue;

                    DestroyImmediate(scripts[i]);
                    removed = true;
                }
                if (!removed) break;
            }
            foreach (Rigidbody body in beast.GetComponentsInChildren<Rigidbody>(true)) DestroyImmediate(body);
            foreach (Collider collider in beast.GetComponentsInChildren<Collider>(true))
            {
                if (collider.isTrigger) DestroyImmediate(collider);
            }
            Plugin.Debug("Valhalla: " + prefabName + "'s own sounds: " + (sounds.Count > 0 ? string.Join(", ", sounds.ToArray()) : "none"));

            local.y = Ground(local.x, local.z, from);
            beast.transform.SetParent(transform, false);
            beast.transform.localPosition = local;
            beast.transform.localRotation = Quaternion.LookRotation(facing.sqrMagnitude > 0.001f ? facing.normalized : Vector3.forward);
            beast.transform.localScale = prefab.transform.localScale * scale;

            // White means untinted. Otherwise colour and a 12% emission go on each non-particle
            // renderer through a property block.
            if (tint != Color.white)
            {
                MaterialPropertyBlock block = new MaterialPropertyBlock();
                foreach (Renderer r in beast.GetComponentsInChildren<Renderer>(true))
                {
                    if (r is ParticleSystemRenderer) continue;

                    r.GetPropertyBlock(block);
                    block.SetColor("_Color", tint);
                    block.SetColor("_EmissionColor", tint * 0.12f);
                    r.SetPropertyBlock(block);
                }
            }

            Animator animator = beast.GetComponentInChildren<Animator>(true);
            if (animator != null)
            {
                // With CullUpdateTransforms, the animator skips moving bones while the beast is
                // off screen.
                animator.cullingMode = AnimatorCullingMode.CullUpdateTransforms;
                List<string> switches = new List<string>();
                foreach (AnimatorControllerParameter p in animator.parameters)
                {
                    if (p.type == AnimatorControllerParameterType.Bool) switches.Add(p.name);
                    // The pose is set only if the animator has a bool parameter of that exact
                    // name.
                    if (p.name == pose && pose.Length > 0 && p.type == AnimatorControllerParameterType.Bool) animator.SetBool(pose, true);
                }
                Plugin.Debug("Valhalla: " + prefabName + " placed (" + (pose.Length > 0 ? pose + (switches.Contains(pose) ? "" : " not found") : "idle")
                    + "; its animator's switches: " + string.Join(", ", switches.ToArray()) + ")");
            }

            made.Add(beast);
            return beast;
        }

        /// <summary>
        /// Gives a figure a ValhallaSpeaker with a speaker id and a text height; null figures are
        /// ignored.
        /// </summary>
        static void Speaks(SpiritHuman person, int who, float height)
        {
            if (person == null) return;

            ValhallaSpeaker speaker = person.gameObject.AddComponent<ValhallaSpeaker>();
            speaker.who = who;
            speaker.height = height;
        }

        /// <summary>
        /// Records a new figure so Clear destroys it and Details reaches it.
        /// </summary>
        SpiritHuman Add(SpiritHuman person)
        {
            if (person != null)
            {
                made.Add(person.gameObject);
                everyone.Add(person);
            }

            return person;
        }

        static SpiritHuman.Look RingMaster()
        {
            return new SpiritHuman.Look
            {
                Hair = "Hair6", Beard = "Beard10", HairColor = new Vector3(0.62f, 0.6f, 0.58f), SkinColor = Vector3.one * 0.9f,
                Helmet = "HelmetBerserker", Chest = "ArmorBerserkerChest", Legs = "ArmorBerserkerLegs", Shoulder = "CapeWolf"
            };
        }

        /// <summary>
        /// Moves each one-off walk toward its point at StrollSpeed, on the ground, easing its turn.
        /// On arrival within 5 cm it sets the end rotation and drops the move. The list is walked
        /// backwards so removing entries is safe.
        /// </summary>
        void Strolls(float dt)
        {
            for (int i = moves.Count - 1; i >= 0; i--)
            {
                Move m = moves[i];
                if (m.who == null)
                {
                    moves.RemoveAt(i);
                    continue;
                }

                Vector3 at = transform.InverseTransformPoint(m.who.transform.position);
                Vector3 d = m.to - at;
                d.y = 0f;
                float left = d.magnitude;
                if (left < 0.05f)
                {
                    m.who.walking = 0f;
                    m.who.transform.rotation = m.end;
                    moves.RemoveAt(i);
                    continue;
                }

                Vector3 step = at + d / left * Mathf.Min(left, StrollSpeed * dt);
                step.y = Ground(step.x, step.z, 4f);
                m.who.transform.position = transform.TransformPoint(step);
                m.who.transform.rotation = Quaternion.Slerp(m.who.transform.rotation, transform.rotation * Quaternion.LookRotation(d / left), dt * 6f);
                m.who.walking = StrollSpeed;
            }
        }

        /// <summary>
        /// Each watcher at the ring that isn't hidden or walking clangs with a one-in-two chance,
        /// after 0.05 to 0.7 s, one to three times; a partner does the same on its own roll. Both
        /// must stand within 16 m of the ring.
        /// </summary>
        internal void Cheer()
        {
            Vector3 ring = transform.TransformPoint(new Vector3(Ring.x, 0f, Ring.y));
            foreach (Actor a in actors)
            {
                if (a.kind != Watcher || a.who == null || a.who.Unseen || a.who.keepMoving) continue;

                if (UnityEngine.Random.value < 0.5f && Utils.DistanceXZ(a.who.transform.position, ring) < 16f)
                {
                    a.who.Clang(UnityEngine.Random.Range(0.05f, 0.7f), UnityEngine.Random.Range(1, 4));
                }
                if (a.partner != null && UnityEngine.Random.value < 0.5f && Utils.DistanceXZ(a.partner.transform.position, ring) < 16f)
                {
                    a.partner.Clang(UnityEngine.Random.Range(0.05f, 0.7f), UnityEngine.Random.Range(1, 4));
                }
            }
        }

        /// <summary>
        /// Adds a timed loop for a figure; the offset shifts it along the world clock.
        /// </summary>
        void Act(SpiritHuman who, int kind, float offset)
        {
            if (who != null) actors.Add(new Actor {who = who, kind = kind, offset = offset});
        }

        // Every actor keeps the world clock, so all players see the same bite and the same blow.
        void Perform(double now)
        {
            foreach (Actor a in actors)
            {
                if (a.who == null) continue;

                double t = now + a.offset;
                switch (a.kind)
                {
                    case Feaster:
                    {
                        long bite = (long)(t / 15d);
                        // A feaster bites every 15 s. The first count only records itself, so
                        // nobody eats on spawn, and one bite in 23 brings a burp.
                        if (bite == a.last) continue;

                        if (a.last != long.MinValue)
                        {
                            a.who.Eat();
                            if (bite % 23L == 11L) a.who.Burp();
                        }
                        a.last = bite;
                        continue;
                    }
                    case Trainer:
                    {
                        // A trainer's beat lasts 0.9 s; swings 0 to 2 strike, then three beats
                        // rest.
                        long beat = (long)(t / 0.9);
                        if (beat == a.last) continue;

                        int swing = (int)(beat % 6L);
                        if (swing < 3) a.who.Strike(swing, null);
                        a.last = beat;
                        continue;
                    }
                    case Duel:
                    {
                        long turn = (long)(t / 3.5);
                        bool first = turn % 2L == 0L;
                        SpiritHuman striker = first ? a.who : a.partner;
                        SpiritHuman blocker = first ? a.partner : a.who;
                        if (blocker == null || striker == null) continue;

                        blocker.blocking = true;
                        striker.blocking = false;
                        long beat = (long)t;
                        if (beat != a.last)
                        {
                            // Within a 3.5 s turn, whole seconds give swing = beat − turn × 3.5,
                            // truncated. Example: t = 7.2 gives turn 2 and beat 7, so swing 0
                            // strikes; t = 11.0 gives turn 3, and 11 − 10.5 truncates to swing 0.
                            int swing = (int)(beat - turn * 3.5);
                            if (swing >= 0 && swing < 3) striker.Strike(swing, blocker);
                            a.last = beat;
                        }
                        continue;
                    }
                }
            }
        }

        /// <summary>
        /// Four times a second, passes each figure its distance from the camera.
        /// </summary>
        void Details()
        {
            if (Time.time < nextDetail) return;

            nextDetail = Time.time + 0.25f;
            Camera cam = Utils.GetMainCamera();
            if (cam == null) return;

            Vector3 eye = cam.transform.position;
            foreach (SpiritHuman person in everyone)
            {
                if (person != null) person.Detail(Vector3.Distance(eye, person.transform.position));
            }
        }

        /// <summary>
        /// Sets a walker's pace: a figure through its walking speed, a beast through its animator's
        /// forward_speed.
        /// </summary>
        static void Pace(Walker w, float speed)
        {
            if (w.who != null)
            {
                w.who.walking = speed;
                return;
            }

            if (w.legs != null) w.legs.SetFloat("forward_speed", speed);
        }

        /// <summary>
        /// Builds a timed route. A non-looping route walks back the way it came: A, B, C becomes A,
        /// B, C, B. A looping route has no rests. cycle is the seconds for one full pass, and the
        /// clock starts at world time plus 37 s per earlier walker, so walkers on one route don't
        /// move in step.
        /// </summary>
        Walker Route(float speed, float rest, bool loop, Vector2[] route)
        {
            // A route needs at least two points; fewer gives null.
            if (route.Length < 2) return null;

            List<Vector2> points = new List<Vector2>(route);
            if (!loop)
            {
                for (int i = route.Length - 2; i > 0; i--) points.Add(route[i]);
            }

            Walker w = new Walker {points = points.ToArray(), speed = speed, rest = rest};
            w.lengths = new float[w.points.Length];
            for (int i = 0; i < w.points.Length; i++)
            {
                w.lengths[i] = Vector2.Distance(w.points[i], w.points[(i + 1) % w.points.Length]);
                w.cycle += w.lengths[i] / speed + (loop ? 0f : RestAt(w, i));
            }
            if (loop) w.rest = 0f;

            w.clock = Now() + walkers.Count * 37d;
            Vector3 at;
            Vector2 heading;
            Where(w, out at, out heading);
            w.facing = heading != Vector2.zero ? Quaternion.LookRotation(new Vector3(heading.x, 0f, heading.y)) : Quaternion.identity;
            return w;
        }

        /// <summary>
        /// Makes a walking figure on a route. Made with Solid, it gets a kinematic body, so it
        /// moves by MovePosition and stops for the player in Update.
        /// </summary>
        SpiritHuman Walk(SpiritHuman.Look look, int ghost, float speed, float rest, bool loop, params Vector2[] route)
        {
            Walker w = Route(speed, rest, loop, route);
            if (w == null) return null;

            Vector3 at;
            Vector2 heading;
            Where(w, out at, out heading);
            w.facing = heading != Vector2.zero ? Quaternion.LookRotation(new Vector3(heading.x, 0f, heading.y)) : Quaternion.identity;
            w.who = SpiritHuman.MakeLocal(look, 0, "", ghost, transform, transform.TransformPoint(at), transform.rotation * w.facing, walkerHolds, "");
            walkerHolds = "";
            if (w.who == null) return null;

            w.who.keepMoving = true;
            everyone.Add(w.who);
            if (ghost == Solid)
            {
                w.body = w.who.gameObject.AddComponent<Rigidbody>();
                w.body.isKinematic = true;
            }
            made.Add(w.who.gameObject);
            walkers.Add(w);
            return w.who;
        }

        /// <summary>
        /// A back-and-forth route rests only at its first point and at its far end, index Length /
        /// 2.
        /// </summary>
        static float RestAt(Walker w, int i)
        {
            if (i != 0 && i != w.points.Length / 2) return 0f;

            return w.rest;
        }

        /// <summary>
        /// Position and heading at the walker's clock, modulo the cycle. Example: points A(0,0) and
        /// B(3,0), speed 1, rest 2: cycle is 10, and at clock 4 the walker has rested 2 s at A and
        /// is 2/3 of the way to B. Heading is zero while resting.
        /// </summary>
        void Where(Walker w, out Vector3 at, out Vector2 heading)
        {
            float t = (float)(w.clock % w.cycle);
            for (int i = 0; i < w.points.Length; i++)
            {
                float pause = w.rest > 0f ? RestAt(w, i) : 0f;
                Vector2 from = w.points[i];
                Vector2 to = w.points[(i + 1) % w.points.Length];
                if (t < pause)
                {
                    at = Lift(from);
                    heading = Vector2.zero;
                    return;
                }
                t -= pause;

                float leg = w.lengths[i] / w.speed;
                if (t < leg)
                {
                    at = Lift(Vector2.Lerp(from, to, t / leg));
                    heading = (to - from).normalized;
                    return;
                }
                t -= leg;
            }

            // Reached only if rounding leaves t past the last leg.
            at = Lift(w.points[0]);
            heading = Vector2.zero;
        }

        /// <summary>
        /// A local ground point under (x, z), raycast from 1 m above the island's sky-ground
        /// height.
        /// </summary>
        Vector3 Lift(Vector2 p)
        {
            return new Vector3(p.x, Ground(p.x, p.y, IsletBuilder.SkyGround(p.x, p.y) + 1f), p.y);
        }

        /// <summary>
        /// Runs the hall's animation each frame once something is made. A change in the gift
        /// rebuilds everything instead, checked at most every two seconds and never while Make is
        /// still running.
        /// </summary>
        void Update()
        {
            if (made.Count == 0) return;

            if (making == null && soulsGave != RanPrice.Gave && Time.time >= nextGaveLook)
            {
                nextGaveLook = Time.time + 2f;
                Remake();
                return;
            }

            Details();
            Perform(Now());
            Battles(Now());
            ValkyriesMove(Now());
            Smithing(Now());
            Strolls(Time.deltaTime);
            Voices();
            if (walkers.Count == 0) return;

            Player player = Player.m_localPlayer;
            // Without a local player, a far-away point stands in, so nothing is blocked.
            Vector3 me = player != null ? transform.InverseTransformPoint(player.transform.position) : new Vector3(9999f, 0f, 0f);
            float dt = Time.deltaTime;
            foreach (Walker w in walkers)
            {
                if (w.who == null && w.beast == null) continue;

                Vector3 at;
                Vector2 heading;
                Where(w, out at, out heading);

                // A solid walker waits while the player stands in its way.
                bool blocked = false;
                // The check uses the position before the clock advances: a point 0.8 m ahead for
                // figures and 2.6 m for beasts, and the player within 0.9 or 1.8 m of it and
                // within 2.5 m in height.
                if (w.body != null && heading != Vector2.zero)
                {
                    float ahead = w.beast != null ? 2.6f : 0.8f;
                    float reach = w.beast != null ? 1.8f : 0.9f;
                    Vector3 front = at + new Vector3(heading.x, 0f, heading.y) * ahead;
                    blocked = new Vector2(me.x - front.x, me.z - front.z).sqrMagnitude < reach * reach && Mathf.Abs(me.y - at.y) < 2.5f;
                }
                // A blocked walker's clock stops, so it resumes from where it stood instead of
                // jumping ahead.
                if (blocked)
                {
                    Pace(w, 0f);
                    continue;
                }

                w.clock += dt;
                Where(w, out at, out heading);
                if (heading != Vector2.zero)
                {
                    // Beasts turn more slowly than people.
                    w.facing = Quaternion.Slerp(w.facing, Quaternion.LookRotation(new Vector3(heading.x, 0f, heading.y)), dt * (w.beast != null ? 1.5f : 4f));
                }
                Pace(w, heading != Vector2.zero ? w.speed : 0f);

                Vector3 world = transform.TransformPoint(at);
                Quaternion turn = transform.rotation * w.facing;
                if (w.body != null)
                {
                    w.body.MovePosition(world);
                    w.body.MoveRotation(turn);
                }
                else
                {
                    w.who.transform.SetPositionAndRotation(world, turn);
                }
            }
        }

        /// <summary>
        /// The local height of the first hit below (x, z), casting along this transform's down axis
        /// from `from` metres up for `from` + 30 m; with no hit, the island's sky-ground height.
        /// </summary>
        float Ground(float x, float z, float from)
        {
            if (mask == 0) mask = LayerMask.GetMask("Default", "static_solid", "piece", "terrain");

            Vector3 start = transform.TransformPoint(new Vector3(x, from, z));
            RaycastHit hit;
            if (Physics.Raycast(start, -transform.up, out hit, from + 30f, mask, QueryTriggerInteraction.Ignore))
            {
                return transform.InverseTransformPoint(hit.point).y;
            }

            return IsletBuilder.SkyGround(x, z);
        }

        /// <summary>
        /// Eight points of an axis-aligned rectangle about c, half-sizes hx and hz, with each
        /// corner cut back by `cut`, in order around its edge.
        /// </summary>
        static Vector2[] Around(Vector2 c, float hx, float hz, float cut)
        {
            return new[]
            {
                c + new Vector2(hx, hz - cut), c + new Vector2(hx - cut, hz),
                c + new Vector2(-hx + cut, hz), c + new Vector2(-hx, hz - cut),
                c + new Vector2(-hx, -hz + cut), c + new Vector2(-hx + cut, -hz),
                c + new Vector2(hx - cut, -hz), c + new Vector2(hx, -hz + cut)
            };
        }

        /// <summary>
        /// Evenly spaced points on a circle, starting at `start` radians.
        /// </summary>
        static Vector2[] Circle(Vector2 centre, float radius, int steps, float start)
        {
            Vector2[] points = new Vector2[steps];
            for (int i = 0; i < steps; i++)
            {
                float angle = start + i * Mathf.PI * 2f / steps;
                points[i] = centre + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
            }

            return points;
        }

        /// <summary>
        /// The first direct child with this name that matches; null if none does.
        /// </summary>
        Transform Find(string name, Func<Transform, bool> match)
        {
            foreach (Transform t in Children(name))
            {
                if (match(t)) return t;
            }

            return null;
        }

        /// <summary>
        /// Drops anything from the first bracket on and trims: "piece_bench01(Clone)" gives
        /// "piece_bench01".
        /// </summary>
        static string Clean(string name)
        {
            int bracket = name.IndexOf('(');
            return (bracket >= 0 ? name.Substring(0, bracket) : name).Trim();
        }

        /// <summary>
        /// World bounds of a piece's renderers, grown from a zero box at its position.
        /// </summary>
        static Bounds Size(Transform t)
        {
            Bounds bounds = new Bounds(t.position, Vector3.zero);
            foreach (Renderer r in t.GetComponentsInChildren<Renderer>()) bounds.Encapsulate(r.bounds);

            return bounds;
        }

        // A steady pseudo-random 0..1 for a number, so every player sees the same crowd.
        static float Pick(int i, int salt)
        {
            // A fixed integer hash: the same (i, salt) gives the same value on every machine. The
            // low ten bits over 1023 give 0 to 1 inclusive.
            uint h = (uint)(i * 2654435761L + salt * 40503L);
            h ^= h >> 15;
            h *= 2246822519u;
            h ^= h >> 13;
            return (h & 1023u) / 1023f;
        }

        /// <summary>
        /// Places Eitri west of the forge_ext4 piece facing east and Brokkr east of forge_ext1
        /// facing west, 0.45 m clear of each, clamped to within 4.5 m of the smithy centre. Both
        /// are scaled down. It records the first forge's lights, finds a clang sound, and sets the
        /// gilded boar beside them.
        /// </summary>
        void Smiths()
        {
            Vector2 smithy = IsletBuilder.Smithy;
            Vector2 anvil = smithy + IsletBuilder.SmithAnvil;
            Vector2 bellows = smithy + IsletBuilder.SmithBellows;
            Vector2 eitriAt = new Vector2(anvil.x - 1f, anvil.y);
            Vector2 brokkrAt = new Vector2(bellows.x + 1f, bellows.y);
            Vector3 lo, hi;
            // Without these pieces, the spots beside the anvil and bellows offsets stand.
            if (Box("forge_ext4", out lo, out hi)) eitriAt = new Vector2(lo.x - 0.45f, (lo.z + hi.z) * 0.5f);
            if (Box("forge_ext1", out lo, out hi)) brokkrAt = new Vector2(hi.x + 0.45f, (lo.z + hi.z) * 0.5f);
            brokkrAt = OnFloor(brokkrAt, smithy);
            eitriAt = OnFloor(eitriAt, smithy);

            eitri = Stand(new SpiritHuman.Look
            {
                Hair = "Hair5", Beard = "Beard10", HairColor = new Vector3(0.55f, 0.28f, 0.14f), SkinColor = Vector3.one * 0.9f,
                Chest = "ArmorLeatherChest", Legs = "ArmorLeatherLegs"
            }, new Vector3(eitriAt.x, 0f, eitriAt.y), Vector3.right, 4f, SmithHammer(), "");
            brokkr = Stand(new SpiritHuman.Look
            {
                Hair = "Hair17", Beard = "Beard12", Chest = "ArmorRagsChest", Legs = "ArmorLeatherLegs"
            }, new Vector3(brokkrAt.x, 0f, brokkrAt.y), Vector3.left, 4f, "", "");

            foreach (SpiritHuman smith in new[] {eitri, brokkr})
            {
                if (smith == null) continue;

                smith.transform.localScale = Vector3.Scale(smith.transform.localScale, Squat);
                Vector3 feet = transform.InverseTransformPoint(smith.transform.position);
                Plugin.Debug("Valhalla: " + (smith == eitri ? "Eitri" : "Brokkr") + "'s feet at " + feet.ToString("F2")
                    + ", the ground there " + IsletBuilder.SkyGround(feet.x, feet.z).ToString("F2"));
            }
            Speaks(eitri, 14, 1.8f);
            Speaks(brokkr, 15, 1.8f);

            forgeFire.Clear();
            forgeFireWas.Clear();
            foreach (Transform forge in Children("forge"))
            {
                foreach (Light light in forge.GetComponentsInChildren<Light>(true))
                {
                    forgeFire.Add(light);
                    forgeFireWas.Add(light.intensity);
                }
                // Only the first forge found supplies the lights.
                break;
            }

            if (clang == null)
            {
                // The first of these sound prefabs that exists is used.
                foreach (string name in new[] {"sfx_build_hammer_metal", "sfx_metal_blocked", "sfx_HammerHit"})
                {
                    if ((clang = PrefabManager.Instance.GetPrefab(name)) != null)
                    {
                        Plugin.Debug("Valhalla: Eitri's anvil rings with " + name);
                        break;
                    }
                }
            }

            Vector2 boarAt = smithy + IsletBuilder.GullinburstiAt;
            GameObject boar = Beast("Boar", new Vector3(boarAt.x, 0f, boarAt.y), Vector3.left, 4f, 0.8f, new Color(1f, 0.76f, 0.22f), "");
            if (boar != null)
            {
                // The boar's token goes on a ValhallaWork component.
                boar.AddComponent<ValhallaWork>().token = "iov_gullinbursti";
                Gilded(boar);
                GameObject glow = new GameObject("IoV_GullinburstiGlow");
                glow.transform.SetParent(boar.transform, false);
                glow.transform.localPosition = Vector3.up * 0.8f;
                Light light = glow.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = new Color(1f, 0.78f, 0.35f);
                light.range = 3f;
                light.intensity = 1.1f;
                light.shadows = LightShadows.None;
                // Cast freezes its animation shortly after, so it stands like a statue.
                StartCoroutine(Cast(boar));
            }

            Plugin.Debug("Valhalla: Eitri and Brokkr at their forge (" + forgeFire.Count + " lights in its fire)" + (boar != null ? ", Gullinbursti by it" : ""));
        }

        /// <summary>
        /// Turns every non-particle material gold. The property block is cleared first, so a tint
        /// set by Beast can't override the new colour. Reading r.materials gives this renderer its
        /// own copies, so the prefab's materials are left alone.
        /// </summary>
        static void Gilded(GameObject go)
        {
            Color gold = new Color(1f, 0.74f, 0.25f);
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer) continue;

                r.SetPropertyBlock(null);
                Material[] materials = r.materials;
                for (int i = 0; i < materials.Length; i++)
                {
                    if (materials[i] == null) continue;

                    if (materials[i].HasProperty("_MainTex")) materials[i].SetTexture("_MainTex", Texture2D.whiteTexture);
                    if (materials[i].HasProperty("_Color")) materials[i].SetColor("_Color", gold);
                    if (materials[i].HasProperty("_Metallic")) materials[i].SetFloat("_Metallic", 0.8f);
                    if (materials[i].HasProperty("_Glossiness")) materials[i].SetFloat("_Glossiness", 0.7f);
                    if (materials[i].HasProperty("_EmissionColor"))
                    {
                        materials[i].EnableKeyword("_EMISSION");
                        materials[i].SetColor("_EmissionColor", gold * 0.15f);
                    }
                }
                r.materials = materials;
            }
        }

        /// <summary>
        /// Eitri strikes on a 0.95 s beat, three swings then three rests, with the clang 0.38 s
        /// after each strike if the player is within 30 m. The forge lights flare every 5 s: up to
        /// 1.9 times their base over 0.5 s, back down by 2.5 s, then steady. Example: 1.5 s into a
        /// flare gives glow 0.5 and 1.45 times the base.
        /// </summary>
        void Smithing(double now)
        {
            if (eitri != null)
            {
                long beat = (long)(now / 0.95);
                if (beat != smithBeat)
                {
                    smithBeat = beat;
                    int swing = (int)(beat % 6L);
                    if (swing < 3)
                    {
                        eitri.Strike(swing, null);
                        clangAt = Time.time + 0.38f;
                    }
                }
                if (clangAt > 0f && Time.time >= clangAt)
                {
                    clangAt = -1f;
                    if (clang != null && Near(eitri.transform.position, 30f))
                    {
                        Instantiate(clang, eitri.transform.position + eitri.transform.forward * 0.8f + Vector3.up * 0.9f, Quaternion.identity);
                    }
                }
            }

            if (forgeFire.Count == 0) return;

            long flare = (long)(now / 5d);
            float t = (float)(now - flare * 5d);
            float glow = t < 0.5f ? t / 0.5f : t < 2.5f ? 1f - (t - 0.5f) / 2f : 0f;
            for (int i = 0; i < forgeFire.Count; i++)
            {
                if (forgeFire[i] != null) forgeFire[i].intensity = forgeFireWas[i] * (1f + 0.9f * glow);
            }
        }

        /// <summary>
        /// The first of these items whose attack has an animation, so Strike has a swing to play;
        /// MaceIron otherwise.
        /// </summary>
        static string SmithHammer()
        {
            foreach (string name in new[] {"Hammer", "MaceIron"})
            {
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
                ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                Attack attack = item != null ? item.m_itemData.m_shared.m_attack : null;
                if (attack != null && !string.IsNullOrEmpty(attack.m_attackAnimation)) return name;
            }

            return "MaceIron";
        }

        /// <summary>
        /// Clamps a point into the 9 m square around a centre.
        /// </summary>
        static Vector2 OnFloor(Vector2 at, Vector2 centre)
        {
            float half = 4.5f;
            return new Vector2(Mathf.Clamp(at.x, centre.x - half, centre.x + half), Mathf.Clamp(at.y, centre.y - half, centre.y + half));
        }

        // The local box around the first piece of a name, from its renderers.
        bool Box(string name, out Vector3 lo, out Vector3 hi)
        {
            lo = hi = Vector3.zero;
            foreach (Transform piece in Children(name))
            {
                bool any = false;
                foreach (Renderer r in piece.GetComponentsInChildren<Renderer>())
                {
                    if (r is ParticleSystemRenderer) continue;

                    Bounds b = r.bounds;
                    for (int i = 0; i < 8; i++)
                    {
                        Vector3 corner = transform.InverseTransformPoint(b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
                        if (!any)
                        {
                            lo = hi = corner;
                            any = true;
                        }
                        else
                        {
                            lo = Vector3.Min(lo, corner);
                            hi = Vector3.Max(hi, corner);
                        }
                    }
                }
                Plugin.Debug("Valhalla: " + name + " from " + lo.ToString("F2") + " to " + hi.ToString("F2"));
                return any;
            }

            return false;
        }

        bool Near(Vector3 at, float within)
        {
            Player player = Player.m_localPlayer;
            return player != null && Vector3.Distance(player.transform.position, at) < within;
        }

        /// <summary>
        /// Each index cycles three hair styles and three hair colours together.
        /// </summary>
        static SpiritHuman.Look Valkyrie(int i)
        {
            Vector3[] hair = {new Vector3(0.88f, 0.76f, 0.5f), new Vector3(0.93f, 0.88f, 0.72f), new Vector3(0.75f, 0.55f, 0.3f)};
            return new SpiritHuman.Look
            {
                Model = 1, Hair = ValkyrieHair[i % ValkyrieHair.Length], HairColor = hair[i % hair.Length], SkinColor = Vector3.one * 0.97f,
                Chest = "ArmorBronzeChest", Legs = "ArmorBronzeLegs", Shoulder = "CapeLinen"
            };
        }

        // Three valkyries serving the feasters at the hall's tables, one at a time to each, and
        // two more flying circles high above the hall.
        void Valkyries()
        {
            drinkers.Clear();
            foreach (Actor a in actors)
            {
                if (a.kind != Feaster || a.who == null) continue;

                Vector3 p = transform.InverseTransformPoint(a.who.transform.position);
                if (p.z < 8f || p.z > 34f || Mathf.Abs(p.x) > 7f) continue;

                drinkers.Add(new KeyValuePair<Vector2, SpiritHuman>(new Vector2(p.x, p.z), a.who));
            }

            servers.Clear();
            for (int i = 0; i < 3; i++)
            {
                Server s = new Server {index = i, side = i == 0 ? -1 : 1, outer = i == 2, offset = i * 20f, round = i == 2 ? OuterRound : ServeRound};
                Build(s, Round(s, Now()));
                Vector2 start = s.points[0];
                s.who = Stand(Valkyrie(i), new Vector3(start.x, 0f, start.y), new Vector3(s.faces[0].x, 0f, s.faces[0].y), 4f, "Tankard", "");
                if (s.who == null) continue;

                s.who.keepMoving = true;
                Speaks(s.who, 13, 2.2f);
                servers.Add(s);
            }

            fliers.Clear();
            float ground = IsletBuilder.SkyGround(HallMiddle.x, HallMiddle.y);
            for (int i = 0; i < 2; i++)
            {
                GameObject flier = Beast("Valkyrie", new Vector3(HallMiddle.x, 0f, HallMiddle.y), Vector3.forward, 4f, 1f, Color.white, "");
                if (flier == null) break;

                // The flying valkyries' own sounds are stopped and turned off.
                foreach (AudioSource source in flier.GetComponentsInChildren<AudioSource>(true))
                {
                    source.Stop();
                    source.enabled = false;
                }
                fliers.Add(new Flier {body = flier.transform, radius = i == 0 ? 34f : 46f, height = ground + (i == 0 ? 26f : 32f), speed = 7f, phase = i * 2.4f});
            }

            Plugin.Debug("Valhalla: " + servers.Count + " valkyries serving (" + drinkers.Count + " at the tables), " + fliers.Count + " in the sky");
        }

        /// <summary>
        /// The network's shared time when connected, so every client keeps the same clock; local
        /// time otherwise.
        /// </summary>
        static double Now()
        {
            if (ZNet.instance == null) return Time.time;

            return ZNet.instance.GetTimeSeconds();
        }

        /// <summary>
        /// The ale tap for a side, at x = ±5.95, z = 6.
        /// </summary>
        static Vector2 Tap(int side)
        {
            return new Vector2(side * 5.95f, 6f);
        }

        /// <summary>
        /// Which round a server is in, counted with its offset. Example: now 1000, offset 20, round
        /// 60 gives 17.
        /// </summary>
        static long Round(Server s, double now)
        {
            return (long)Math.Floor((now + s.offset) / s.round);
        }

        // A serving round: from the tap, down the lane, a pause by each of up to three drinkers,
        // and back; drinkers are dropped until the walk fits the round.
        void Build(Server s, long round)
        {
            s.builtFor = round;
            s.points.Clear();
            s.pauses.Clear();
            s.faces.Clear();
            s.serves.Clear();

            // The outer server switches sides on even and odd rounds; the inner two keep theirs.
            int side = s.outer ? (round % 2L == 0L ? -1 : 1) : s.side;
            float lane = side * (s.outer ? 7f : 2f);
            Vector2 door = s.outer ? new Vector2(side * 5.05f, 6.6f) : new Vector2(side * 5.05f, 5.5f);
            Vector2 aisle = new Vector2(lane, s.outer ? 10f : 8f);
            // Inner servers serve drinkers within 0.7 m of |x| = 3, the outer one those near |x| =
            // 5.8, on their own side.
            List<KeyValuePair<Vector2, SpiritHuman>> near = drinkers.FindAll(d =>
                Mathf.Sign(d.Key.x) == side && Mathf.Abs(Mathf.Abs(d.Key.x) - (s.outer ? 5.8f : 3f)) < 0.7f);
            System.Random pick = new System.Random((int)(round * 7919L + s.index * 104729));
            List<KeyValuePair<Vector2, SpiritHuman>> chosen = new List<KeyValuePair<Vector2, SpiritHuman>>();
            while (chosen.Count < 3 && near.Count > 0)
            {
                int i = pick.Next(near.Count);
                chosen.Add(near[i]);
                near.RemoveAt(i);
            }
            // Sorted by z, so the walk down the lane stops in order.
            chosen.Sort((a, b) => a.Key.y.CompareTo(b.Key.y));

            while (true)
            {
                s.points.Clear();
                s.pauses.Clear();
                s.faces.Clear();
                s.serves.Clear();
                Add(s, door, 0f, Tap(side) - door, null);
                Add(s, aisle, 0f, Vector2.zero, null);
                foreach (KeyValuePair<Vector2, SpiritHuman> d in chosen)
                {
                    Add(s, new Vector2(lane, d.Key.y), ServePause, new Vector2(Mathf.Sign(d.Key.x - lane), 0f), d.Value);
                }
                // The outer route runs to z 33, crosses, comes back down the other side and ends
                // at the other door facing its tap; the inner route returns the way it came.
                if (s.outer)
                {
                    Add(s, new Vector2(lane, 33f), 0f, Vector2.zero, null);
                    Add(s, new Vector2(-lane, 33f), 0f, Vector2.zero, null);
                    Add(s, new Vector2(-lane, aisle.y), 0f, Vector2.zero, null);
                    Add(s, new Vector2(-door.x, door.y), 0f, Tap(-side) - new Vector2(-door.x, door.y), null);
                }
                else
                {
                    Add(s, aisle, 0f, Vector2.zero, null);
                    Add(s, door, 0f, Tap(side) - door, null);
                }

                float takes = 0f;
                for (int n = 0; n < s.points.Count; n++)
                {
                    takes += s.pauses[n];
                    if (n + 1 < s.points.Count) takes += Vector2.Distance(s.points[n], s.points[n + 1]) / ServeWalk;
                }

                float spare = (float)s.round - takes;
                // With no drinkers, the route is kept even if it runs over, and the door wait
                // becomes zero.
                if (spare >= 2f || chosen.Count == 0)
                {
                    s.pauses[0] = Mathf.Max(0f, spare);
                    return;
                }
                chosen.RemoveAt(chosen.Count - 1);
            }
        }

        /// <summary>
        /// Adds a stop to the four parallel lists, which must stay the same length.
        /// </summary>
        static void Add(Server s, Vector2 at, float pause, Vector2 face, SpiritHuman serve)
        {
            s.points.Add(at);
            s.pauses.Add(pause);
            s.faces.Add(face);
            s.serves.Add(serve);
        }

        /// <summary>
        /// Places each server from where its time falls in the round: standing at a stop, or
        /// between two stops. A drinker eats once, past the middle of its stop. The served key
        /// round*16+i is unique because a route has at most nine points.
        /// </summary>
        void ValkyriesMove(double now)
        {
            float dt = Time.deltaTime;
            foreach (Server s in servers)
            {
                if (s.who == null) continue;

                long round = Round(s, now);
                if (round != s.builtFor) Build(s, round);

                float t = (float)(now + s.offset - round * s.round);
                Vector2 at = s.points[0];
                Vector2 going = Vector2.zero;
                Vector2 face = s.faces[0];
                for (int i = 0; i < s.points.Count; i++)
                {
                    at = s.points[i];
                    face = s.faces[i];
                    if (t < s.pauses[i])
                    {
                        if (s.serves[i] != null && t > s.pauses[i] * 0.5f && s.served != round * 16L + i)
                        {
                            s.served = round * 16L + i;
                            s.serves[i].Eat();
                        }
                        break;
                    }
                    t -= s.pauses[i];
                    if (i + 1 >= s.points.Count) break;

                    float walk = Vector2.Distance(s.points[i], s.points[i + 1]) / ServeWalk;
                    if (t < walk)
                    {
                        at = Vector2.Lerp(s.points[i], s.points[i + 1], walk > 0f ? t / walk : 1f);
                        going = (s.points[i + 1] - s.points[i]).normalized;
                        break;
                    }
                    t -= walk;
                }

                Vector2 look = going != Vector2.zero ? going : face;
                // A standing server with no face direction keeps its current rotation.
                Quaternion turn = look != Vector2.zero ? transform.rotation * Quaternion.LookRotation(new Vector3(look.x, 0f, look.y)) : s.who.transform.rotation;
                s.who.walking = going != Vector2.zero ? ServeWalk : 0f;
                s.who.transform.SetPositionAndRotation(transform.TransformPoint(Lift(at)), Quaternion.RotateTowards(s.who.transform.rotation, turn, 300f * dt));
            }

            foreach (Flier f in fliers)
            {
                if (f.body == null) continue;

                // Angular speed is speed/radius: 7/34 is about 0.21 rad/s, one lap in about 30 s.
                // Height bobs 1.5 m.
                float angle = (float)(now * f.speed / f.radius % (Mathf.PI * 2f)) + f.phase;
                Vector3 at = new Vector3(HallMiddle.x + Mathf.Cos(angle) * f.radius,
                    f.height + Mathf.Sin((float)(now * 0.3) + f.phase) * 1.5f,
                    HallMiddle.y + Mathf.Sin(angle) * f.radius);
                Vector3 ahead = new Vector3(-Mathf.Sin(angle), 0f, Mathf.Cos(angle));
                f.body.localPosition = at;
                // Faces along the circle's tangent with a 12 degree bank.
                f.body.localRotation = Quaternion.LookRotation(ahead) * Quaternion.Euler(0f, 0f, 12f);
            }
        }

        // Hafdís's farewell: the witnesses gather round her, each says a line, she speaks her
        // last and goes, and Odin rises to his hall.
        IEnumerator Farewell(Character her)
        {
            yield return new WaitForSeconds(3f);
            if (her == null) yield break;

            Vector3 herAt = transform.InverseTransformPoint(her.transform.position);
            Vector2 centre = new Vector2(herAt.x, herAt.z);
            Vector2 sum = Vector2.zero;
            List<SpiritHuman> gathering = new List<SpiritHuman>();
            foreach (SpiritHuman w in witnesses)
            {
                if (w == null) continue;

                gathering.Add(w);
                Vector3 p = transform.InverseTransformPoint(w.transform.position);
                sum += new Vector2(p.x, p.z);
            }

            if (gathering.Count > 0)
            {
                Vector2 toward = (sum / gathering.Count - centre).normalized;
                if (toward == Vector2.zero) toward = Vector2.left;
                // Each witness's signed angle from the direction the group stands in, seen from
                // her.
                Func<Vector2, float> angleOf = p => Vector2.SignedAngle(toward, p - centre);
                gathering.Sort((a, b) =>
                {
                    Vector3 pa = transform.InverseTransformPoint(a.transform.position);
                    Vector3 pb = transform.InverseTransformPoint(b.transform.position);
                    return angleOf(new Vector2(pa.x, pa.z)).CompareTo(angleOf(new Vector2(pb.x, pb.z)));
                });

                // Places are spread over 120 degrees, 2.8 m from her, facing her: five witnesses
                // stand at −60, −30, 0, 30 and 60 degrees. Each takes the place matching its
                // sorted angle, and they set off 0.4 s apart.
                float step = gathering.Count > 1 ? 120f / (gathering.Count - 1) : 0f;
                for (int i = 0; i < gathering.Count; i++)
                {
                    float angle = (gathering.Count > 1 ? -60f + i * step : 0f) * Mathf.Deg2Rad;
                    Vector2 dir = new Vector2(toward.x * Mathf.Cos(angle) - toward.y * Mathf.Sin(angle), toward.x * Mathf.Sin(angle) + toward.y * Mathf.Cos(angle));
                    Vector3 to = new Vector3(centre.x + dir.x * 2.8f, 0f, centre.y + dir.y * 2.8f);
                    moves.Add(new Move
                    {
                        who = gathering[i], to = to,
                        end = transform.rotation * Quaternion.LookRotation(new Vector3(-dir.x, 0f, -dir.y)), back = false
                    });
                    yield return new WaitForSeconds(0.4f);
                }
            }

            yield return new WaitForSeconds(5f);
            // Witness i speaks line i, 4.8 s apart.
            for (int i = 0; i < witnesses.Count && i < WitnessLines.Length; i++)
            {
                ValhallaSpeaker speaker = witnesses[i] != null ? witnesses[i].GetComponent<ValhallaSpeaker>() : null;
                if (speaker == null) continue;

                speaker.Say(WitnessLines[i], 4.6f);
                yield return new WaitForSeconds(4.8f);
            }

            if (her != null && Chat.instance != null)
            {
                Chat.instance.SetNpcText(her.gameObject, Vector3.up * 2.2f, 30f, 7f, "", "$iov_t5_farewell", false);
            }
            yield return new WaitForSeconds(6f);

            if (her != null)
            {
                LightBeam.Over(her.transform.position, 5f, 1.8f, 1.2f, 2.6f, true);
                BossKit.Effect("vfx_odin_despawn", her.transform.position);
            }
            yield return new WaitForSeconds(1.3f);

            // Only the owning peer destroys her networked body.
            if (her != null && her.GetComponent<ZNetView>() != null && her.GetComponent<ZNetView>().IsOwner())
            {
                ZNetScene.instance.Destroy(her.gameObject);
            }
            farewellOf = null;
            yield return new WaitForSeconds(3f);

            Witnesses(false);
            yield return new WaitForSeconds(2.5f);

            if (MessageHud.instance != null)
            {
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "$iov_t5_odin_rises", 0, null, false, true);
            }
            BossKit.Effect("vfx_odin_despawn", ValhallaSpeaker.highSeat);
            yield return new WaitForSeconds(2f);

            if (ValhallaDuel.Current != null) ValhallaDuel.Current.Stop();
            Plugin.Debug("T5: Hafdís's farewell done; Odin to the hall");
            // Builds the after-state, then plants the spear if the duel key is set.
            TaleEnds();
            HafdisSpear();
        }

        // A freed captain's ghost warms to flesh, then is seated again as a living one.
        IEnumerator Becoming(string id, SpiritHuman ghost, string line)
        {
            becoming.Add(id);
            yield return new WaitForSeconds(0.9f);
            if (ghost == null)
            {
                becoming.Remove(id);
                yield break;
            }

            // Kept before the fade, so the summon effect still has a place if the ghost is
            // destroyed.
            Vector3 at = ghost.transform.position;
            LightBeam.Over(at, 5.2f, 1.6f, 1.5f, 2.6f, true);
            List<Material> materials = new List<Material>();
            List<Color> was = new List<Color>();
            foreach (Renderer r in ghost.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || r is ParticleSystemRenderer) continue;

                foreach (Material m in r.sharedMaterials)
                {
                    if (m != null && m.HasProperty("_Color") && m.renderQueue >= 3000 && m.shader != null && m.shader.name == "Sprites/Default")
                    {
                        materials.Add(m);
                        was.Add(m.color);
                    }
                }
            }

            Color flesh = new Color(1f, 0.96f, 0.86f, 0.93f);
            for (float t = 0f; t < 2.3f; t += Time.deltaTime)
            {
                if (ghost == null) break;

                float k = Mathf.SmoothStep(0f, 1f, t / 2.3f);
                for (int i = 0; i < materials.Count; i++)
                {
                    if (materials[i] != null) materials[i].color = Color.Lerp(was[i], flesh, k);
                }
                yield return null;
            }

            BossKit.Effect("fx_summon_spirit_spawn", at + Vector3.up * 0.6f);
            if (ghost != null)
            {
                made.Remove(ghost.gameObject);
                everyone.Remove(ghost);
                Destroy(ghost.gameObject);
            }
            // Removed first, so Captain registers the new figure under the id.
            captains.Remove(id);
            Captain(id);
            becoming.Remove(id);

            SpiritHuman living;
            if (line.Length > 0 && captains.TryGetValue(id, out living) && living != null)
            {
                ValhallaSpeaker speaker = living.GetComponent<ValhallaSpeaker>();
                if (speaker != null) speaker.Say(line, 9f);
            }
        }

        /// <summary>
        /// Direct children only whose cleaned name matches; grandchildren are not searched.
        /// </summary>
        IEnumerable<Transform> Children(string name)
        {
            foreach (Transform child in transform)
            {
                if (Clean(child.name) == name) yield return child;
            }
        }

        // Gullinbursti stands still as a statue once its pose has settled.
        static IEnumerator Cast(GameObject beast)
        {
            // Waits 0.6 s so the pose set by Beast can settle before its animators stop.
            yield return new WaitForSeconds(0.6f);
            if (beast == null) yield break;

            foreach (Animator animator in beast.GetComponentsInChildren<Animator>(true)) animator.speed = 0f;
        }

        /// <summary>
        /// A watcher who fights in the bouts. at is its seat and spot its place in the ring, both
        /// local (x, z); there is false while it walks.
        /// </summary>
        class RingSeat
        {
            internal int index;
            internal SpiritHuman who;
            internal SpiritHuman.Look look;
            internal string right;
            internal string left;
            internal Vector2 at;
            internal Vector2 spot;
            internal Quaternion seatTurn;
            internal Coroutine walk;
            internal bool there;
        }

        /// <summary>
        /// An idle sound of a beast and the Time.time it is next due.
        /// </summary>
        class Voice
        {
            internal Transform who;
            internal EffectList sound;
            internal float every;
            internal float next;
            internal string name;
        }

        /// <summary>
        /// A timed loop; last holds the last period counted, long.MinValue before the first.
        /// </summary>
        class Actor
        {
            internal SpiritHuman who;
            internal SpiritHuman partner;
            internal int kind;
            internal float offset;
            internal long last = long.MinValue;
        }

        /// <summary>
        /// A one-off walk to a local point, ending with the given world rotation.
        /// </summary>
        class Move
        {
            internal SpiritHuman who;
            internal Vector3 to;
            internal Quaternion end;
            internal bool back;
        }

        /// <summary>
        /// A figure or beast on a timed route. clock counts seconds along the route and stops while
        /// the walker is blocked; body is set only for solid walkers and beasts.
        /// </summary>
        class Walker
        {
            internal SpiritHuman who;
            internal Vector2[] points;
            internal float[] lengths;
            internal float speed;
            internal float rest;
            internal float cycle;
            internal double clock;
            internal Rigidbody body;
            internal Quaternion facing;
            internal Transform beast;
            internal Animator legs;
        }

        /// <summary>
        /// A serving valkyrie. The four lists hold one round's stops in step, and builtFor is the
        /// round they were built for.
        /// </summary>
        class Server
        {
            internal int index;
            internal SpiritHuman who;
            internal int side;
            internal bool outer;
            internal float offset;
            internal double round = 60d;
            internal long builtFor = long.MinValue;
            internal long served = -1L;
            internal readonly List<Vector2> points = new List<Vector2>();
            internal readonly List<float> pauses = new List<float>();
            internal readonly List<Vector2> faces = new List<Vector2>();
            internal readonly List<SpiritHuman> serves = new List<SpiritHuman>();
        }

        /// <summary>
        /// A valkyrie circling the hall: radius and height in local metres, speed in metres per
        /// second along the circle.
        /// </summary>
        class Flier
        {
            internal Transform body;
            internal float radius;
            internal float height;
            internal float speed;
            internal float phase;
        }
    }
}
