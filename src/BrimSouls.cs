/*
 * Spawns a crowd of spirit figures at the SoulSpot children of this object's parent when the local
 * player comes near and the story allows it, and removes them when the player leaves or the story
 * choice changes. Check runs every two seconds and calls Make or Clear, and Make builds one figure
 * per wanted spot according to its kind. Update then moves the walkers along their paths, times
 * the eating and striking, and sets each figure's detail by camera distance. Once both the mourner
 * and his brother have been spoken to after the price was given, GoingHome walks the pair to the
 * table and rebuilds the crowd so the table places are used instead.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace IslandsOfValheim
{
    // The folk of the hall at home. SpiritHuman does each of them; this does the crowd, loaded near the player and cleared away
    // from them. The mourner and his brother walk home to the hall's table once both have been spoken to.
    internal class BrimSouls : MonoBehaviour
    {
        /// <summary>
        /// Tutorial flag on the player that marks the arrival messages as shown; Make sets it the
        /// first time the village crowd appears.
        /// </summary>
        internal const string ArrivedKey = "iovsoulshome";
        /// <summary>
        /// Spawning within 90 and clearing only past 110 leaves a gap, so a player standing around
        /// 100 away does not make the crowd appear and vanish on every check.
        /// </summary>
        const float Near = 90f, Far = 110f;
        // mourner heads back to the table beside the brother
        public const string LeaveLine = "$iov_brimsoul_mourner_leave";

        // kind of a spot: 0 a seat, 1 a seat at the feast table (eats), 2 a spot on the ground, 3 a hearth (strikes), 4 a walker.
        // home: 1 the mourner, 2 his brother, 3 and 4 their places at the hall's table.
        public bool village;
        /// <summary>
        /// True between Make and Clear; Check reads it to decide which of the two to call.
        /// </summary>
        bool here;

        // What each talking soul is to its ValhallaSpeaker: Sævar in the village or at the harbour,
        // the elder who mourns, and the other Brim souls.
        static class V
        {
            internal const int Village = ValhallaSpeaker.SaevarVillage, Saevar = ValhallaSpeaker.SaevarHarbour,
                Mourner = ValhallaSpeaker.BrimElder, BrimNe = ValhallaSpeaker.BrimSoul;
        }

        /// <summary>
        /// 1 when the price was given, 2 when it was kept but not given, 0 otherwise; Make stores
        /// it in madeFor so Check can tell when it changes.
        /// </summary>
        static int Choice => !RanPrice.Gave ? (RanPrice.Kept ? 2 : 0) : 1;

        List<GameObject> made = new List<GameObject>();
        List<SpiritHuman> everyone = new List<SpiritHuman>();
        /// <summary>
        /// last starts at long.MinValue, so the first time bucket a figure sees is only recorded
        /// and does not count as a change for eating.
        /// </summary>
        class Doing { internal SpiritHuman who; internal int kind; internal float every, offset; internal long last = long.MinValue; }
        List<Doing> doings = new List<Doing>();
        /// <summary>
        /// One path-following figure: lengths[i] is the ground distance from point i to the next
        /// (the last wraps to the first), cycle is the seconds for one full round including rests,
        /// and clock is the running time used to find the place on that round.
        /// </summary>
        class Walker
        {
            internal SpiritHuman who;
            internal Vector3[] points;
            internal float[] lengths;
            internal float speed, rest, cycle;
            internal bool loop;
            internal double clock;
            internal Quaternion facing;
        }
        List<Walker> walkers = new List<Walker>();

        // -1 as the story holds, 0 off, 1 on.
        internal static int devHome = -1;
        /// <summary>
        /// Follows the story key unless devHome forces it off (0) or on (1).
        /// </summary>
        static bool Home
        {
            get
            {
                if (devHome < 0) return Story.Key("iovvalhalladone");
                return devHome == 1;
            }
        }

        /// <summary>
        /// The random first delay spreads the checks of several instances apart; after that it
        /// repeats every two seconds.
        /// </summary>
        void OnEnable() { InvokeRepeating(nameof(Check), UnityEngine.Random.Range(0.3f, 1.2f), 2f); }
        void OnDisable() { CancelInvoke(nameof(Check)); Clear(); }

        void Check()
        {
            Player player = Player.m_localPlayer;
            bool should = player != null && Home && (!village || SpiritsIslet.Stage >= 2);
            float dist = player != null ? Utils.DistanceXZ(player.transform.position, transform.position) : float.MaxValue;
            if (!here && should && dist < Near) Make(player);
            if (here && (!should || dist > Far)) Clear();
            // A change of choice or table state rebuilds the crowd on the next check. This is
            // skipped while the pair walks home, because GoingHome sets the table key itself and
            // rebuilds when the walk ends.
            if (here && !goingHome && (Choice != madeFor || AtTable != madeAtTable)) Clear();
        }

        int madeFor;
        bool madeAtTable;
        SpiritHuman mourner, brother, rising;
        SoulSpot mournerSpot, brotherSpot;
        bool goingHome;
        float nextDetail;

        /// <summary>
        /// The ghost value handed to each figure: 0 only in the village after the price was given,
        /// otherwise 1.
        /// </summary>
        int Ghost => !village || !RanPrice.Gave ? 1 : 0;

        static bool AtTable => RanPrice.Gave && Story.Key("iovp3hometable");

        void Make(Player player)
        {
            here = true;
            madeFor = Choice;
            madeAtTable = AtTable;
            mourner = brother = rising = null;
            // Searches every SoulSpot under the parent, inactive ones included; the mourner's and
            // brother's spots are kept for the walk home.
            foreach (SoulSpot spot in transform.parent.GetComponentsInChildren<SoulSpot>(true))
            {
                if (!Wanted(spot)) continue;
                SpiritHuman made = Make(spot);
                if (made == null) continue;
                this.made.Add(made.gameObject);
                everyone.Add(made);
                if (spot.home == 1) { mourner = made; mournerSpot = spot; }
                if (spot.home == 2)
                {
                    brother = made; brotherSpot = spot;
                    // Until this player has seen the brother rise, he is built hidden and Rising
                    // reveals him when the player comes close.
                    if (!RanPrice.Seen(player, "iovp3brotherrose")) { rising = made; made.Unseen = true; }
                }
            }
            Plugin.Debug((village ? "Brim village: " : "Harbour: ") + this.made.Count + " of the Brim Folk at home (" + walkers.Count + " walking)");
            // Later village builds only add the gifts page again. The first build also sets the
            // flag and shows the arrival messages.
            if (village && this.made.Count > 0 && player.HaveSeenTutorial(ArrivedKey))
                player.AddKnownText("$iov_brimgifts_page", "$iov_brimgifts_page_text");
            if (village && this.made.Count > 0 && !player.HaveSeenTutorial(ArrivedKey))
            {
                player.SetSeenTutorial(ArrivedKey);
                player.Message(MessageHud.MessageType.Center, "$iov_souls_home");
                player.Message(MessageHud.MessageType.TopLeft, "$iov_hearth_given");
                player.Message(MessageHud.MessageType.TopLeft, "$iov_friend_given");
                player.AddKnownText("$iov_brimgifts_page", "$iov_brimgifts_page_text");
            }
        }

        void Clear()
        {
            Clear(true);
        }
        /// <summary>
        /// GoingHome passes false, because StopAllCoroutines would also stop the coroutine that is
        /// calling; it resets goingHome itself.
        /// </summary>
        void Clear(bool stop)
        {
            if (stop)
            {
                StopAllCoroutines();
                goingHome = false;
            }
            mourner = brother = rising = null;
            // Objects already destroyed elsewhere show up as null here and are skipped.
            foreach (GameObject go in made) { if (go != null) Destroy(go); }
            made.Clear();
            everyone.Clear();
            doings.Clear();
            walkers.Clear();
            here = false;
        }

        SpiritHuman Make(SoulSpot spot)
        {
            // who 2 takes Sævar's look and who 1 the elder's; any other value takes a Brim look
            // chosen by the spot's index. A non-empty chest on the spot replaces the look's chest.
            SpiritHuman.Look look = spot.who == 2 ? ValhallaPeople.Saevar() : spot.who == 1 ? Elder() : ValhallaPeople.BrimFolk(spot.index);
            if (spot.chest.Length > 0) look.Chest = spot.chest;
            int ghost = Ghost;
            SpiritHuman who = null;
            // Seated kinds sit on the spot's parent at `along`, ground kinds stand at the spot's
            // world pose, and walkers go through Walk. Any other kind produces no figure and the
            // spot is skipped.
            switch (spot.kind)
            {
                case 0:
                case 1:
                    who = SpiritHuman.SitOn(look, spot.transform.parent, spot.along, ghost, transform, spot.holds);
                    break;
                case 2:
                case 3:
                    who = SpiritHuman.MakeLocal(look, 0, "", ghost, transform, spot.transform.position, spot.transform.rotation, spot.holds, "");
                    break;
                case 4: who = Walk(look, spot); break;
            }
            if (who == null) return null;

            // Eaters are staggered by index: index 2 gets an offset of 2*4.3+2 = 10.6 s. Strikers
            // get a beat of at least 0.8 s.
            if (spot.kind == 1) doings.Add(new Doing { who = who, kind = 1, offset = spot.index * 4.3f + 2f });
            if (spot.kind == 3) doings.Add(new Doing { who = who, kind = 3, every = Mathf.Max(0.8f, spot.every), offset = spot.index * 1.7f });

            if (spot.talks)
            {
                bool sat = spot.kind == 0 || spot.kind == 1;
                // The capsule on the character layer gives the figure a body to aim at and talk
                // to. It is shorter and lower for a seated figure.
                CapsuleCollider hit = who.gameObject.AddComponent<CapsuleCollider>();
                hit.center = sat ? new Vector3(0f, 0.45f, 0.1f) : new Vector3(0f, 0.95f, 0f);
                hit.height = sat ? 1.3f : 1.9f;
                hit.radius = 0.33f;
                who.gameObject.layer = LayerMask.NameToLayer("character");
                ValhallaSpeaker spk = who.gameObject.AddComponent<ValhallaSpeaker>();
                spk.who = spot.who == 2 ? (village ? V.Village : V.Saevar) : spot.who == 1 ? V.Mourner : V.BrimNe;
                spk.height = sat ? 1.7f : 2.2f;
                if (spot.lines != null && spot.lines.Length > 0) spk.lines = Said(spot);
                if (spot.home == 1 || spot.home == 2)
                {
                    // which is copied into a local so the callback keeps this spot's value.
                    int which = spot.home;
                    spk.talked = p => Talked(p, which);
                }
            }
            return who;
        }

        // the mourner and his brother stand apart until they go home; their places at the table only once they have.
        static bool Wanted(SoulSpot spot)
        {
            // Spots marked onlyGiven appear only after the price was given; every spot that is not
            // a home spot passes the other tests.
            if (spot.onlyGiven && !RanPrice.Gave) return false;
            if (spot.home == 3 || spot.home == 4) return AtTable;
            return (spot.home != 1 && spot.home != 2) || !AtTable;
        }

        // a given or kept line goes first, in place of the one it replaces.
        static string[] Said(SoulSpot spot)
        {
            // Example: lines [a,b,c] with replaces 1 and a given line g give [g,a,c]. When there
            // is no special line, the spot's own array is returned unchanged.
            string special = RanPrice.Gave ? spot.gave : RanPrice.Kept ? spot.kept : "";
            if (string.IsNullOrEmpty(special)) return spot.lines;
            List<string> blend = new List<string> { special };
            for (int i = 0; i < spot.lines.Length; i++)
                if (i != spot.replaces) blend.Add(spot.lines[i]);
            return blend.ToArray();
        }

        static SpiritHuman.Look Elder() => new SpiritHuman.Look
        {
            Hair = "Hair6", Beard = "Beard10", HairColor = new Vector3(0.74f, 0.73f, 0.72f),
            Chest = "IoV_SeafarerVest", Legs = "IoV_DeckhandTrousers", Shoulder = "CapeLinen",
        };

        private SpiritHuman Walk(SpiritHuman.Look look, SoulSpot spot)
        {
            // Route points are in this object's local frame, and a walker needs at least two of
            // them.
            if (spot.route == null || spot.route.Length < 2) return null;
            List<Vector3> points = new List<Vector3>(spot.route);
            if (!spot.loop)
                for (int i = spot.route.Length - 2; i > 0; i--) points.Add(spot.route[i]); // far end back to the start
            // For that route RestAt rests at index 0 (A) and index 6/2 = 3 (D), the two ends. A
            // looping route never rests, and speed is kept at 0.3 or more.
            Walker w = new Walker { points = points.ToArray(), speed = Mathf.Max(0.3f, spot.speed), rest = spot.loop ? 0f : spot.rest, loop = spot.loop };
            w.lengths = new float[w.points.Length];
            for (int i = 0; i < w.points.Length; i++)
            {
                Vector3 a = w.points[i], b = w.points[(i + 1) % w.points.Length];
                w.lengths[i] = Vector2.Distance(new Vector2(a.x, a.z), new Vector2(b.x, b.z));
                w.cycle += w.lengths[i] / w.speed + RestAt(w, i);
            }
            // A route whose points all share one ground position has no length and no rest, so no
            // walker is made.
            if (w.cycle <= 0f) return null;
            // The clock starts from network time when there is one, and index*37 s puts walkers on
            // the same route at different places.
            w.clock = Now() + spot.index * 37.0;
            Where(w, out Vector3 at, out Vector3 heading);
            w.facing = heading != Vector3.zero ? Quaternion.LookRotation(heading) : Quaternion.identity;
            w.who = SpiritHuman.MakeLocal(look, 0, "", Ghost, transform, transform.TransformPoint(at), transform.rotation * w.facing, spot.holds, "");
            if (w.who == null) return null;
            w.who.keepMoving = true;
            walkers.Add(w);
            return w.who;
        }

        static double Now() => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;

        // a walker that goes back and forth rests at both ends.
        static float RestAt(Walker w, int point) => !w.loop && (point == 0 || point == w.points.Length / 2) ? w.rest : 0f;

        /// <summary>
        /// Finds the place from clock modulo cycle by taking off each point's rest and then each
        /// leg's time. Example: [A,B] 4 apart at speed 2 with rest 1 has a cycle of 6; at t=0.5 the
        /// walker rests at A, and at t=2 it is halfway from A to B. The heading is zero while
        /// resting.
        /// </summary>
        void Where(Walker w, out Vector3 at, out Vector3 heading)
        {
            float t = (float)(w.clock % w.cycle);
            for (int i = 0; i < w.points.Length; i++)
            {
                Vector3 a = w.points[i], b = w.points[(i + 1) % w.points.Length];
                float rest = RestAt(w, i);
                if (t < rest) { at = Ground(a); heading = Vector3.zero; return; }
                t -= rest;
                float leg = w.lengths[i] / w.speed;
                if (t < leg) { at = Ground(Vector3.Lerp(a, b, t / leg)); heading = new Vector3(b.x - a.x, 0f, b.z - a.z).normalized; return; }
                t -= leg;
            }
            // Reached only when rounding leaves t just past the last leg.
            at = Ground(w.points[0]); heading = Vector3.zero;
        }

        Vector3 Ground(Vector3 point)
        {
            // The terrain mask is worked out once and cached in the static field; 0 means it has
            // not been set yet.
            if (terrain == 0) terrain = LayerMask.GetMask("terrain");
            // Casts down from 6 above the point, for up to 20, against terrain only. If nothing is
            // hit, the point keeps its own height.
            if (Physics.Raycast(transform.TransformPoint(point + Vector3.up * 6f), -transform.up, out RaycastHit hit, 20f, terrain, QueryTriggerInteraction.Ignore))
                point.y = transform.InverseTransformPoint(hit.point).y;
            return point;
        }

        static int terrain;

        void Update()
        {
            // Nothing is built, so there is nothing to move or time.
            if (made.Count == 0) return;
            Rising();
            double now = Now();
            Perform(now);
            float dt = Time.deltaTime;
            foreach (Walker w in walkers)
            {
                if (w.who == null) continue;
                // Each walker's clock moves on by frame time rather than being read again from
                // Now.
                w.clock += dt;
                Where(w, out Vector3 at, out Vector3 heading);
                // The facing turns toward the heading at a rate of four per second and holds still
                // while resting. walking is the speed while moving and 0 at rest.
                if (heading != Vector3.zero) w.facing = Quaternion.Slerp(w.facing, Quaternion.LookRotation(heading), dt * 4f);
                w.who.walking = heading != Vector3.zero ? w.speed : 0f;
                w.who.transform.SetPositionAndRotation(transform.TransformPoint(at), transform.rotation * w.facing);
            }

            // Detail is refreshed only every quarter second, from the camera's distance to each
            // figure.
            if (Time.time < nextDetail) return;
            nextDetail = Time.time + 0.25f;
            Camera cam = Utils.GetMainCamera();
            if (cam == null) return;
            Vector3 viewpoint = cam.transform.position;
            foreach (SpiritHuman h in everyone)
                if (h != null) h.Detail(Vector3.Distance(viewpoint, h.transform.position));
        }

        /// <summary>
        /// Eating figures eat each time a new 15 s bucket begins; the meal ending in bucket 11, 34,
        /// 57 and so on (bucket % 23 == 11) also burps. Strikers count beats of `every` seconds in
        /// sixes: strokes 0 to 3 on the first four beats and rest on the last two. With every =
        /// 0.8, that is four strokes over 3.2 s and then 1.6 s still. The very first beat strikes,
        /// since no check against long.MinValue is made there.
        /// </summary>
        void Perform(double now)
        {
            foreach (Doing d in doings)
            {
                if (d.who == null) continue;
                double t = now + d.offset;
                if (d.kind == 1)
                {
                    long bucket = (long)(t / 15.0);
                    if (bucket != d.last)
                    {
                        if (d.last != long.MinValue) { d.who.Eat(); if (bucket % 23 == 11) d.who.Burp(); }
                        d.last = bucket;
                    }
                }
                else
                {
                    long beat = (long)(t / d.every);
                    if (beat != d.last)
                    {
                        int stroke = (int)(beat % 6);            // six beats: four strokes, then resting
                        if (stroke < 4) d.who.Strike(stroke, null);
                        d.last = beat;
                    }
                }
            }
        }

        // once both the mourner and his brother have been spoken to, the two walk home to the hall's table.
        void Talked(Player player, int which)
        {
            // Records which of the two was spoken to. The walk starts only when both are marked
            // and the mourner's route has at least two points to lead the way.
            if (player == null || !RanPrice.Gave || AtTable || goingHome) return;
            RanPrice.See(player, which == 1 ? "iovp3homem" : "iovp3homeb");
            if (!RanPrice.Seen(player, "iovp3homem") || !RanPrice.Seen(player, "iovp3homeb")) return;
            if (mourner == null || brother == null || mournerSpot == null || mournerSpot.route == null || mournerSpot.route.Length < 2) return;
            StartCoroutine(GoingHome());
        }

        IEnumerator GoingHome()
        {
            // The table key and madeAtTable are set before the first wait, so Check sees nothing
            // changed while the pair walks.
            goingHome = true;
            Story.Set("iovp3hometable");
            madeAtTable = true;
            SpiritHuman who = mourner, who2 = brother;
            yield return new WaitForSeconds(3.5f);
            // If either figure is gone after the pause, the walk is dropped.
            if (who == null || who2 == null) { goingHome = false; yield break; }
            var speaker = who.GetComponent<ValhallaSpeaker>();
            if (speaker != null) speaker.Say(LeaveLine, 7f);
            foreach (SpiritHuman h in new[] { who, who2 })
                foreach (Collider c in h.GetComponents<Collider>()) c.enabled = false;   // nothing standing in the way of their walking
            yield return new WaitForSeconds(2.5f);
            // If no way can be built, the crowd is rebuilt at once for the state now set.
            if (!WayHome(who, who2, out List<Vector3> mWay, out List<Vector3> bWay, out int indoors))
            { goingHome = false; Clear(false); Player p = Player.m_localPlayer; if (p != null) Make(p); yield break; }
            float mLen = Length(mWay), bLen = Length(bWay);
            Quaternion mFace = who.transform.rotation, bFace = who2.transform.rotation;
            for (float t = 0f; who != null && who2 != null; t += Time.deltaTime)
            {
                bool mStep = Step(who, mWay, indoors, t * 1.05f, ref mFace);
                // Both walk at 1.05 per second along their way, and the brother starts 1.6 s after
                // the mourner.
                bool bStep = Step(who2, bWay, indoors, Mathf.Max(0f, t - 1.6f) * 1.05f, ref bFace);   // the follower a little behind
                who.walking = mStep ? 1.05f : 0f;
                who2.walking = bStep ? 1.05f : 0f;
                // The loop ends when both have reached their ends, or at a time limit: ways of 21
                // and 19 stop it after 21/1.05 + 1.6 + 10 = 31.6 s.
                if ((!mStep && !bStep) || t > Mathf.Max(mLen, bLen) / 1.05f + 1.6f + 10f) break;
                yield return null;
            }
            yield return new WaitForSeconds(0.6f);
            goingHome = false;
            // Rebuilding with the table key set brings up the table places in place of the walking
            // pair.
            Clear(false);
            Player again = Player.m_localPlayer;
            if (again != null) Make(again);
        }

        // both ways start where the two stand, follow the mourner's route to its end and out past it, then round to each one's
        // place at the table; all in this object's local frame.
        bool WayHome(SpiritHuman m, SpiritHuman b, out List<Vector3> mWay, out List<Vector3> bWay, out int indoors)
        {
            // If several spots share home 3 or 4, the last one found is used.
            mWay = bWay = null; indoors = 0;
            SoulSpot seatM = null, seatB = null;
            foreach (SoulSpot s in transform.parent.GetComponentsInChildren<SoulSpot>(true))
            { if (s.home == 3) seatM = s; if (s.home == 4) seatB = s; }
            if (seatM == null || seatB == null) { Plugin.Log.LogWarning("Brim village: no kept places at the hall's table"); return false; }
            Vector3 tsM = transform.InverseTransformPoint(seatM.transform.position);
            Vector3 tsB = transform.InverseTransformPoint(seatB.transform.position);
            float ctr = (tsM.x + tsB.x) * 0.5f;
            // The gate sits 1.5 past the last point of the mourner's route, along local z.
            Vector3 gate = mournerSpot.route[mournerSpot.route.Length - 1] + new Vector3(0f, 0f, 1.5f);   // gate
            mWay = new List<Vector3> { transform.InverseTransformPoint(m.transform.position) };
            bWay = new List<Vector3> { transform.InverseTransformPoint(b.transform.position) };
            foreach (Vector3 p in mournerSpot.route) { mWay.Add(p);                     bWay.Add(p); }
            // indoors counts the start point plus the route, so in Step every leg ending at a
            // route point is kept on the terrain.
            indoors = mWay.Count;
            foreach ((List<Vector3> way, Vector3 side) in new[] { (mWay, tsM), (bWay, tsB) })
            {
                // Each one ends beside its seat: pushed 0.75 outward from the midpoint between the
                // two seats and 0.55 short of it in z. With seats at x -1 and 1, the mourner stops
                // at x -1.75 and the brother at x 1.75.
                Vector3 leave = side; float x = leave.x + Mathf.Sign(leave.x - ctr) * 0.75f, z = leave.z - 0.55f;
                way.Add(Floor(gate));
                way.Add(Floor(new Vector3(x, gate.y, gate.z + 0.6f)));
                way.Add(Floor(new Vector3(x, gate.y, z)));
            }
            return true;
        }

        /// <summary>
        /// Counts ground distance only, the same way Step measures each leg, so the time limit in
        /// GoingHome matches the walk.
        /// </summary>
        static float Length(List<Vector3> way)
        {
            float total = 0f;
            for (int i = 1; i < way.Count; i++) total += Vector2.Distance(new Vector2(way[i - 1].x, way[i - 1].z), new Vector2(way[i].x, way[i].z));
            return total;
        }

        // one step further along the way; the first `indoors` points are kept on the terrain.
        bool Step(SpiritHuman who, List<Vector3> way, int indoors, float along, ref Quaternion face)
        {
            // along is the distance walked. Full legs are taken off until the one containing it is
            // found, and false is returned once the way is used up.
            for (int i = 1; i < way.Count; i++)
            {
                Vector3 a = way[i - 1], b = way[i];
                float leg = Vector2.Distance(new Vector2(a.x, a.z), new Vector2(b.x, b.z));
                if (along > leg) { along -= leg; continue; }
                Vector3 point = Vector3.Lerp(a, b, leg > 0.001f ? along / leg : 1f);
                if (i < indoors) point = Ground(point);
                Vector3 dir = new Vector3(b.x - a.x, 0f, b.z - a.z);
                // face is a world rotation that eases toward the leg's direction at a rate of five
                // per second.
                if (dir.sqrMagnitude > 0.0001f) face = Quaternion.Slerp(face, transform.rotation * Quaternion.LookRotation(dir.normalized), Time.deltaTime * 5f);
                who.transform.SetPositionAndRotation(transform.TransformPoint(point), face);
                return true;
            }
            return false;
        }

        // the ground under a point, in the local frame.
        Vector3 Floor(Vector3 p)
        {
            // Unlike Ground, this ray also hits built pieces and static solids, so the last points
            // can stand on a floor. It starts 1.8 above the point and reaches 4 down.
            int solid = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
            if (Physics.Raycast(transform.TransformPoint(new Vector3(p.x, p.y + 1.8f, p.z)), -transform.up, out RaycastHit hit, 4f, solid, QueryTriggerInteraction.Ignore))
                p.y = transform.InverseTransformPoint(hit.point).y;
            return p;
        }

        // the brother shows himself once, with a splash and a flash of light, when the local player first comes near.
        void Rising()
        {
            if (rising == null) return;
            Player p = Player.m_localPlayer;
            // The reveal needs the player within 26 on the ground plane, and marking it seen means
            // it runs only once for this player.
            if (p == null || Utils.DistanceXZ(p.transform.position, rising.transform.position) > 26f) return;
            Vector3 where = rising.transform.position;
            RanPrice.See(p, "iovp3brotherrose");
            RanPrice.LocalFx("fx_WaterImpact_Big", where);
            RanPrice.LocalFx("vfx_WaterImpact_VikingShip", where + Vector3.up * 0.3f);
            RanPrice.LocalFx("vfx_ghost_spawn", where + Vector3.up * 1f);
            // The flare is placed 2.3 in front of the brother and 1.2 up.
            StartCoroutine(Flare(where + rising.transform.forward * 2.3f + Vector3.up * 1.2f));
            rising.Unseen = false;
            rising = null;
        }

        IEnumerator Flare(Vector3 at)
        {
            GameObject go = new GameObject("IoV_MemorialFlare");
            go.transform.position = at;
            // The light object removes itself after 2.7 s, just after the 2.6 s fade ends.
            Destroy(go, 2.7f);
            Light light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(0.45f, 0.75f, 1f);
            light.range = 14f;
            light.shadows = LightShadows.None;
            for (float t = 0f; t < 2.6f; t += Time.deltaTime)
            {
                // Intensity rises from 0 to 7 over 0.3 s and then falls back toward 0 by 2.6 s: at
                // t=1.45 it is 7*(1-0.5) = 3.5.
                light.intensity = t < 0.3f ? 7f * (t / 0.3f) : 7f * (1f - (t - 0.3f) / 2.3f);
                yield return null;
            }
        }
    }
}
