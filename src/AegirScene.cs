using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace IslandsOfValheim;

    /// <summary>
    /// The scene inside Ægir's hall. It plays once Kólga is done, and once for each player.
    ///
    /// Ægir, Rán and Kólga stand in the hall. Ægir and Kólga speak, Rán tells her part, Hafdís runs in
    /// through the doors and Hugin comes to circle above the hook. Once Rán has chosen over her hook, Hafdís
    /// and Hugin are called home.
    ///
    /// When the hook is given, the Heart of the Sea rises from Rán to hang above the throne, the lights along
    /// the hall come up and the drowned sit at the feast.
    /// </summary>
    internal class AegirScene : MonoBehaviour
    {
        internal const string SeenBase = "iovp3hallscene";
        /// <summary>
        /// Line is the seconds each spoken line is given.
        /// </summary>
        private const float Line = 6.5f;
        private const float AegirSize = 1.35f;
        private const float RanSize = 1.12f;
        private const float AegirYaw = 180f;
        private const float RanYaw = 188f;
        private const float KolgaYaw = 140f;
        private const float CircleR = 1.1f;
        private const float CircleSpeed = 0.9f;
        private const float HeartSize = 5.5f;
        public float wallZ;

        // Where things stand in the hall, along its length.
        private SpiritHuman aegir, ran, kolga, hafdis;
        public float plinth = 0.85f, hookZ = 40.16f, hookLow = 2.7f, potZ = 31f, potX = -3.4f, seatZ = 44.81f;
        private GameObject hugin;
        private readonly List<HallDoor> openedForHer = new List<HallDoor>();
        private bool made, playing, ranToHafdis, perched;
        private bool seated, ending, ranToYou;
        private float circlingSince;
        private float nextCheck;

        private Vector2 AegirAt => new Vector2(potX, potZ + 1.7f);
        private Vector2 RanAt => new Vector2(1.6f, hookZ + 0.45f);
        private Vector2 KolgaAt => new Vector2(-3.6f, hookZ - 2.3f);
        private Vector2 HafdisAt => new Vector2(0.3f, hookZ - 4.6f);
        /// <summary>
        /// The third stop is at x 0.9. The run starts at z 24.3, in front of the doors and outside
        /// what Inside counts as the hall. A new array is built on every read.
        /// </summary>
        private Vector2[] HafdisRun => new Vector2[]
        {
            new Vector2(0f, 24.3f), new Vector2(0f, 27.9f), new Vector2(0.9f, 30.5f), HafdisAt
        };

        /// <summary>Where Hugin circles, above the hook.</summary>
        private Vector3 Perch => new Vector3(0f, plinth + hookLow + 1.55f, hookZ - 0.06f);

        private readonly List<SpiritHuman> feast = new List<SpiritHuman>();
        /// <summary>
        /// One entry per guest, at the same index as in feast.
        /// </summary>
        private readonly List<long> bites = new List<long>();

        /// <summary>Where she is now, whether she ran in just now or was met here.</summary>
        internal SpiritHuman HafdisNow => hafdis;
        private long hafdisBecame;
        private float nextDetail;

        // The scene of the hall that is loaded now.
        internal static AegirScene Instance;
        private int madeFor;

        /// <summary>Whether the hall is woken: the feast at its tables and its lights.</summary>
        private bool lively;
        internal bool Busy => playing || ending;
        private GameObject heart;
        private Light heartGlow;
        /// <summary>
        /// With wallZ not above zero, the wall is taken to lie behind the seat: 44.81 + 1.1 - 0.04
        /// = 45.87. The heart hangs 6.6 above the plinth, its back at that line.
        /// </summary>
        private Vector3 HeartSpot =>
            new Vector3(0f, plinth + 6.6f, (wallZ > 0f ? wallZ : seatZ + 1.1f - 0.04f) - heartBack);
        private Quaternion heartTurn = Quaternion.identity;
        /// <summary>
        /// The depth used until HangHeart measures it.
        /// </summary>
        private float heartBack = 0.15f;
        private bool heartRising;
        private GameObject liftShine;
        private SpiritHuman liftShade;
        private readonly List<Light> gold = new List<Light>();
        private readonly List<float> goldFull = new List<float>();

        private static readonly string[] RanTells = new[] { "$iov_p3_hall_ran1", "$iov_p3_hall_ran2", "$iov_p3_hall_ran3", "$iov_p3_hall_ran4" };
        private static readonly string[] AegirTalk = new[] { "$iov_p3_hall_aegir_talk1", "$iov_p3_hall_aegir_talk2", "$iov_p3_hall_aegir_talk3" };
        private static readonly string[] KolgaTalk = new[] { "$iov_p3_hall_kolga_talk1", "$iov_p3_hall_kolga_talk2", "$iov_p3_hall_kolga_talk3" };
        private static readonly string[] HafdisTalk = new[] { "$iov_p3_hall_hafdis_talk1", "$iov_p3_hall_hafdis_talk2", "$iov_p3_hall_hafdis_talk3" };

        private void OnEnable()
        {
            Instance = this;
        }

        /// <summary>
        /// Clears Instance only while it still points here, so a hall that came up in the meantime
        /// is not lost.
        /// </summary>
        private void OnDisable()
        {
            Clear();
            if (Instance == this) Instance = null;
        }

        // The scene is due once Kólga is done.
        private static bool Due => Kolga.Done;
        /// <summary>0 while Rán has not chosen, 1 once she gave the hook, 2 once she kept it.</summary>
        private static int Choice => !RanPrice.Gave ? (RanPrice.Kept ? 2 : 0) : 1;
        private void Update()
        {
            Player player = Player.m_localPlayer;
            if (Time.time >= nextCheck)
            {
                nextCheck = Time.time + 1f;
                bool near = player != null && AegirHallHere.Here && Due;
                if (near && !made) Make(player);
                else if (!near && made) Clear();
                // Giving and Keeping set madeFor themselves, and ending is checked here, so the
                // choice being made does not tear their own scene down mid-way.
                if (made && !ending && player != null && Choice != madeFor)
                {
                    // The choice changed while the hall stood: the people are made again for what is due now.
                    Clear();
                    Make(player);
                }
                // Play sets playing before its first yield, so this check, which runs every
                // second, cannot start a second copy. The scene is marked seen only at its very
                // end, so a scene cut short by Clear starts over from the beginning next time.
                if (made && !playing && !ending && player != null && !RanPrice.Chosen
                    && !player.IsTeleporting() && !player.IsDead() && !RanPrice.Seen(player, SeenBase)
                    && Inside(player))
                    StartCoroutine(Play(player));
            }
            if (!made) return;
            if (playing || ending) KeepBubble();
            HeartFloats();

            // They keep their places, and turn to face whoever they are talking to.
            if (ran != null)
            {
                // A point one unit ahead along her starting yaw, so with no one to face she turns
                // back to where she first looked.
                Vector3 home = ran.transform.localPosition + Quaternion.Euler(0f, RanYaw, 0f) * Vector3.forward;
                Vector3 you = player != null ? transform.InverseTransformPoint(player.transform.position) : home;
                // Facing the player comes first, then Hafdís, then her own way.
                Face(ran, ranToYou ? you : ranToHafdis && hafdis != null ? hafdis.transform.localPosition : home, 2f);
            }
            // Not while she is running, when Play steers her.
            if (hafdis != null && hafdis.walking <= 0f) Face(hafdis, ran != null ? ran.transform.localPosition : Ahead(hafdis), 3f);
            if (hugin != null && perched)
            {
                // The angle is in radians: at 0.9 a turn takes about 7 seconds. He also bobs 0.15
                // up and down.
                float a = (Time.time - circlingSince) * CircleSpeed;
                Vector3 at = Perch + new Vector3(Mathf.Cos(a) * CircleR, 0.15f * Mathf.Sin(a * 1.7f), Mathf.Sin(a) * CircleR);
                Vector3 stepped = at - hugin.transform.localPosition;
                hugin.transform.localPosition = at;
                // The step is checked first so LookRotation is never given a zero vector.
                if (stepped.sqrMagnitude > 1e-6f) hugin.transform.localRotation = Quaternion.LookRotation(stepped.normalized);
            }

            // The feast goes on: each guest takes a bite every so often.
            double t = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
            for (int b = 0; b < feast.Count; b++)
            {
                if (feast[b] == null) continue;
                // Each eats at its own time, so that they never lift their heads together.
                long bite = (long)((t + b * 4.3 + 2.0) / 15.0);
                if (bite != bites[b])
                {
                    // long.MinValue marks a guest not yet counted, so the first frame only records
                    // its count and no one eats the moment the feast appears.
                    if (bites[b] != long.MinValue)
                    {
                        feast[b].Eat();
                        // Roughly one bite in 23 ends in a burp.
                        if (bite % 23L == 11L) feast[b].Burp();
                    }
                    bites[b] = bite;
                }
            }

            // How much of a person there is to draw depends on how close they are.
            if (Time.time < nextDetail) return;
            // Detail is refreshed four times a second.
            nextDetail = Time.time + 0.25f;
            Camera eye = Utils.GetMainCamera();
            if (eye == null) return;
            Vector3 from = eye.transform.position;
            foreach (SpiritHuman them in new[] { aegir, ran, kolga, hafdis })
                if (them != null) them.Detail(Vector3.Distance(from, them.transform.position));
            foreach (SpiritHuman guest in feast)
                if (guest != null) guest.Detail(Vector3.Distance(from, guest.transform.position));
        }

        /// <summary>Whether he is in the hall.</summary>
        internal bool InsideHall(Player player) => player != null && Inside(player);

        /// <summary>Whether he is in front of the hall, outside its doors.</summary>
        internal bool OutFront(Player player)
        {
            if (player == null) return false;
            Vector3 at = transform.InverseTransformPoint(player.transform.position);
            // Runs from z 10 up to 26.6, where Inside begins, so the two never overlap.
            return Mathf.Abs(at.x) < 10f && at.z <= 26.6f && at.z > 10f
                && at.y > plinth - 3f && at.y < plinth + 6f;
        }

        // Whether they are inside the hall, between its walls and up to just past the hook.
        private const float WallLine = 9.8f;

        private bool Inside(Player player)
        {
            Vector3 at = transform.InverseTransformPoint(player.transform.position);
            if (Mathf.Abs(at.x) >= WallLine || at.z <= 26.6f || at.z >= hookZ + 6f) return false;

            // Below, this reaches only 1 under the plinth, where OutFront reaches 3.
            return at.y > plinth - 1f && at.y < plinth + 6f;
        }

        private void Make(Player player)
        {
            made = true;
            madeFor = Choice;
            bool earlier = RanPrice.Seen(player, SeenBase);
            bool chosen = RanPrice.Chosen;
            SpiritHuman.Look aegirLook = new SpiritHuman.Look
            {
                Model = 0, Hair = "Hair6", Beard = "Beard10",
                HairColor = new Vector3(0.82f, 0.84f, 0.84f),
                Chest = Own("ArmorTrollLeatherChest", "ArmorLeatherChest"),
                Legs = Own("ArmorTrollLeatherLegs", "ArmorLeatherLegs"),
                Shoulder = Own("CapeLox", "CapeTrollHide")
            };
            HallThrone throne = transform.parent != null ? transform.parent.GetComponentInChildren<HallThrone>(true) : null;
            seated = throne != null;
            // When SitOn cannot seat him, he stands 4.2 in front of the seat, or at AegirAt when
            // there is no throne.
            aegir = seated
                ? SpiritHuman.SitOn(aegirLook, throne.transform, 0f, 0, transform)
                : null;
            if (aegir == null)
            {
                seated = false;
                aegir = Person(aegirLook, throne != null ? new Vector2(0f, seatZ - 4.2f) : AegirAt, AegirYaw);
            }
            if (aegir != null) aegir.transform.localScale = Vector3.one * AegirSize;

            ran = Person(new SpiritHuman.Look
            {
                Model = 1, Hair = "Hair28", HairColor = new Vector3(0.16f, 0.36f, 0.34f),
                SkinColor = new Vector3(0.82f, 0.93f, 0.95f),
                Chest = Own("ArmorDress2", "ArmorDress1"),
                Shoulder = Own("CapeLinen", "")
            }, RanAt, RanYaw);
            if (ran != null) ran.transform.localScale = Vector3.one * RanSize;

            SpiritHuman.Look kolgaLook = RanPrice.KolgaLook();
            kolgaLook.HairColor = new Vector3(0.84f, 0.92f, 0.95f);
            kolgaLook.SkinColor = new Vector3(0.86f, 0.95f, 1f);
            kolga = Person(kolgaLook, KolgaAt, KolgaYaw);
            // Seen before and not yet chosen: Hafdís and Hugin are already in place, with no
            // run-in. Once chosen they have been called home and are left out.
            if (earlier && !chosen) { Hafdis(HafdisAt); Hugin(Perch, false); }
            if (earlier || chosen) Speakers();
            // Only when given: hung and lit at full strength at once, with no rising.
            if (RanPrice.Gave) { HangHeart(); Lit(1f); }
            // When not given this takes away any feast and puts the hall's life to sleep.
            Lively(RanPrice.Gave, false);
            Plugin.Debug("Ægir's hall: the people in it (" + feast.Count + " at the feast"
                + (earlier ? ", Hafdís and Hugin" : "") + ") at " + Time.time.ToString("F1"));
        }

        /// <summary>
        /// Falls back to the second name when the first is not a prefab Jotunn knows.
        /// </summary>
        private static string Own(string name, string otherwise)
            => PrefabManager.Instance.GetPrefab(name) != null ? name : otherwise;

        private SpiritHuman Person(SpiritHuman.Look look, Vector2 at, float yaw, int ghost = 0,
            Color? tint = null, string right = "", string left = "")
        {
            // NextTint is read as the person is made, and cleared at once so the next one made is
            // not tinted.
            SpiritHuman.NextTint = tint;
            SpiritHuman made = SpiritHuman.MakeLocal(look, 0, "", ghost, transform,
                transform.TransformPoint(Floor(at)), transform.rotation * Quaternion.Euler(0f, yaw, 0f), right, left);
            SpiritHuman.NextTint = null;
            return made;
        }

        /// <summary>The floor where it stands, or the plinth where nothing is found under it.</summary>
        private Vector3 Floor(Vector2 at)
        {
            // The ray starts 1.2 above the plinth and looks 3 down, so floors from 1.2 above to
            // 1.8 below it are found; triggers are passed through.
            Vector3 start = transform.TransformPoint(new Vector3(at.x, plinth + 1.2f, at.y));
            RaycastHit hit;
            float y = plinth;
            if (Physics.Raycast(start, -transform.up, out hit, 3f,
                    LayerMask.GetMask("Default", "static_solid", "piece", "terrain"),
                    QueryTriggerInteraction.Ignore))
                y = transform.InverseTransformPoint(hit.point).y;
            return new Vector3(at.x, y, at.y);
        }

        private void Hafdis(Vector2 at)
            => hafdis = Person(HafdisLook(), at, 0f, 0, null, "SpearElderbark", "ShieldSerpentscale");

        /// <summary>What she is dressed in.</summary>
        private static SpiritHuman.Look HafdisLook() => new SpiritHuman.Look
        {
            Model = 1, Hair = "Hair20", HairColor = ValhallaDuel.HafdisHair,
            Chest = "ArmorCarapaceChest", Legs = "ArmorCarapaceLegs", Shoulder = "CapeFeather"
        };

        private void Hugin(Vector3 at, bool flying)
        {
            hugin = OdinRavens.Make(transform.TransformPoint(at));
            if (hugin == null) return;
            hugin.transform.SetParent(transform, true);
            // Flapping whether he arrives flying or is made perched.
            Wings(hugin, true);
            perched = !flying;
            circlingSince = Time.time;
        }

        private static void Wings(GameObject bird, bool flying)
        {
            Animator anim = bird != null ? bird.GetComponentInChildren<Animator>(true) : null;
            if (anim == null) return;
            foreach (var p in anim.parameters)
            {
                if (p.type != AnimatorControllerParameterType.Bool) continue;
                // Any bool parameter with fly or flap in its name, in any case, is set.
                string n = p.name.ToLowerInvariant();
                if (n.Contains("fly") || n.Contains("flap")) anim.SetBool(p.name, flying);
            }
        }

        /// <summary>Gives each of them something to say when spoken to.</summary>
        private void Speakers()
        {
            // Caption heights grow with size: 1.7 × 1.35 ≈ 2.3 seated, 2.2 × 1.35 ≈ 3.0 standing.
            // Rán's 2.464 is 2.2 × 1.12.
            Speaks(aegir, "Ægir", AegirLines(), (seated ? 1.7f : 2.2f) * AegirSize);
            Speaks(ran, "Rán", RanLines(), 2.464f);
            // The word that gives the hook is Ran's, since it is her hook.
            ValhallaSpeaker her = ran != null ? ran.GetComponent<ValhallaSpeaker>() : null;
            if (her != null) { her.altCan = RanChoice.CanChoose; her.altDo = RanChoice.Give; her.altLabel = "$iov_p3_hook"; }
            Speaks(kolga, "Kólga", KolgaLines(), 2.2f);
            Speaks(hafdis, "$iov_hafdis", HafdisTalk, 2.2f);
        }

        /// <summary>What Ægir says, by what Rán chose.</summary>
        private static string[] AegirLines()
        {
            if (RanPrice.Gave) return new[] { "$iov_p3_aegir_gave", "$iov_p3_hall_aegir_talk1", "$iov_p3_hall_aegir_talk2" };
            if (RanPrice.Kept) return new[] { "$iov_p3_aegir_kept", "$iov_p3_hall_aegir_talk1", "$iov_p3_hall_aegir_talk2", "$iov_p3_hall_aegir_talk3" };
            return AegirTalk;
        }

        private static string[] KolgaLines()
        {
            if (RanPrice.Gave) return new[] { "$iov_p3_kolga_gave", "$iov_p3_hall_kolga_talk2", "$iov_p3_hall_kolga_talk3" };
            if (RanPrice.Kept) return new[] { "$iov_p3_kolga_kept", "$iov_p3_hall_kolga_talk1", "$iov_p3_hall_kolga_talk2", "$iov_p3_hall_kolga_talk3" };
            return KolgaTalk;
        }

        private static string[] RanLines()
        {
            if (RanPrice.Gave) return new[] { "$iov_p3_hall_ran_give" };
            if (RanPrice.Kept) return new[] { "$iov_p3_hall_ran_keep" };
            return new[] { "$iov_p3_hall_ran2", "$iov_p3_hall_ran3", "$iov_p3_hall_ran4" };
        }

        /// <summary>Gives those who already speak the lines that fit what was chosen.</summary>
        private void Relines()
        {
            // Hafdís is left out: her lines do not change with the choice.
            KeyValuePair<SpiritHuman, string[]>[] speakers =
            {
                new KeyValuePair<SpiritHuman, string[]>(aegir, AegirLines()),
                new KeyValuePair<SpiritHuman, string[]>(ran, RanLines()),
                new KeyValuePair<SpiritHuman, string[]>(kolga, KolgaLines()),
            };
            foreach (var item in speakers)
            {
                ValhallaSpeaker bubble = item.Key != null ? item.Key.GetComponent<ValhallaSpeaker>() : null;
                if (bubble != null) bubble.lines = item.Value;
            }
        }

        private static void Speaks(SpiritHuman who, string name, string[] lines, float height)
        {
            // A person who already speaks is left as they are; Relines is what changes their
            // lines.
            if (who == null || who.GetComponent<ValhallaSpeaker>() != null) return;
            ValhallaSpeaker says = who.gameObject.AddComponent<ValhallaSpeaker>();
            says.who = 17;     // Drowned: its own title, its lines in turn
            says.lines = lines;
            says.title = name;
            says.height = height;
        }

        /// <summary>The hall woken or put back to sleep: the feast is seated or taken away, and the hall's
        /// own life is switched to match.</summary>
        private void Lively(bool on, bool fading)
        {
            lively = on;
            // Seated only when empty, so waking twice does not seat the feast twice.
            if (on && feast.Count == 0)
            {
                Feast();
                if (fading) foreach (SpiritHuman guest in feast) if (guest != null) guest.Fade(0f);
            }
            else if (!on)
            {
                foreach (SpiritHuman guest in feast)
                    if (guest != null) Destroy(guest.gameObject);
                feast.Clear();
                bites.Clear();
            }
            HallLife.Set(transform.parent, on);
        }

        /// <summary>Seats the drowned on the hall's benches, in order along the hall, leaving some seats
        /// empty.</summary>
        private void Feast()
        {
            var seats = new List<FeastBench>(transform.parent != null
                ? transform.parent.GetComponentsInChildren<FeastBench>(true) : new FeastBench[0]);
            // Sorted by x, then z, so each index, and with it the guest's dress, tankard and the
            // empty seats, comes out the same each time the hall is made.
            seats.Sort((a, b) =>
            {
                Vector3 left = a.transform.localPosition, right = b.transform.localPosition;
                int by = left.x.CompareTo(right.x);
                return by != 0 ? by : left.z.CompareTo(right.z);
            });

            for (int i = 0; i < seats.Count; i++)
            {
                // Every fifth seat, counting from index 3, is left empty: of ten seats, 3 and 8
                // stay free and eight guests sit.
                if (i % 5 == 3) continue;
                SpiritHuman.NextTint = SeaDrowned.Tint;
                // Guests at indexes 1, 4, 7 and so on hold a tankard.
                SpiritHuman guest = SpiritHuman.SitOn(SeaDrowned.Dressed(i + 60), seats[i].transform, 0f, 1, transform,
                    i % 3 == 1 ? "Tankard" : "");
                SpiritHuman.NextTint = null;
                if (guest == null) continue;
                feast.Add(guest);
                // feast and bites grow together, and only for guests actually made.
                bites.Add(long.MinValue);
            }
        }

        private void Clear()
        {
            // Coroutines are stopped first so none goes on moving what is destroyed below; this
            // also stops ShutLater, for which ShutBehind below stands in.
            StopAllCoroutines();
            playing = false;
            ranToHafdis = false;
            foreach (SpiritHuman who in new[] { aegir, ran, kolga, hafdis })
                if (who != null) Destroy(who.gameObject);
            foreach (SpiritHuman guest in feast)
                if (guest != null) Destroy(guest.gameObject);
            if (hugin != null) Destroy(hugin);
            if (liftShine != null) Destroy(liftShine);
            if (liftShade != null) Destroy(liftShade.gameObject);
            liftShine = null;
            liftShade = null;
            aegir = ran = kolga = hafdis = null;
            hugin = null;
            perched = seated = ending = heartRising = ranToYou = false;
            if (heart != null) Destroy(heart);
            heart = null;
            foreach (Light torch in gold) if (torch != null) Destroy(torch.gameObject);
            gold.Clear();
            goldFull.Clear();
            ShutBehind();
            feast.Clear();
            bites.Clear();
            made = false;
        }

        /// <summary>Shuts the doors that were opened for Hafdís.</summary>
        private void ShutBehind()
        {
            bool first = true;
            foreach (HallDoor door in openedForHer)
                if (door != null && door.IsOpen) { door.Swing(false, first, 1); first = false; }
            openedForHer.Clear();
        }

        private IEnumerator ShutLater(float after)
        {
            yield return new WaitForSeconds(after);
            ShutBehind();
        }

        /// <summary>Clears the scene and has it made again at the next check.</summary>
        internal void Again() { Clear(); nextCheck = 0f; }

        // The Heart of the Sea, hung above the throne: a copy of the item with everything but its looks
        // taken off, turned so that most of it is above its middle, with a light of its own.
        private void HangHeart()
        {
            if (heart != null) return;
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("IoV_BrimHeart") : null;
            if (prefab == null)
            {
                Plugin.Log.LogWarning("Ægir's hall: no Heart of the Sea to hang");
                return;
            }
            // Keeps the copy's ZNetView from starting, so the hung heart stays local; finally puts
            // the flag back even if Instantiate throws.
            ZNetView.m_forceDisableInit = true;
            try { heart = Instantiate(prefab, transform, false); }
            finally { ZNetView.m_forceDisableInit = false; }
            heart.name = "IoV_HungHeart";
            // MonoBehaviours are removed last-first over up to six passes, since one that another
            // depends on can only go once that one is gone; a pass that finds none ends it.
            for (int pass = 0; pass < 6; pass++)
            {
                bool any = false;
                var behaviours = heart.GetComponentsInChildren<MonoBehaviour>(true);
                for (int d = behaviours.Length - 1; d >= 0; d--) { DestroyImmediate(behaviours[d]); any = true; }
                if (!any) break;
            }
            // Without rigidbodies and colliders the copy neither falls nor gets in anyone's way.
            foreach (var r in heart.GetComponentsInChildren<Rigidbody>(true)) DestroyImmediate(r);
            foreach (var c in heart.GetComponentsInChildren<Collider>(true)) DestroyImmediate(c);
            // Child particle objects are switched off; the root cannot be, since that would hide
            // the heart, so its emission and renderer are turned off instead.
            foreach (ParticleSystem p in heart.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (p.gameObject != heart) p.gameObject.SetActive(false);
                else
                {
                    ParticleSystem.EmissionModule emission = p.emission;
                    emission.enabled = false;
                    p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    ParticleSystemRenderer own = p.GetComponent<ParticleSystemRenderer>();
                    if (own != null) own.enabled = false;
                }
            }
            heart.transform.localScale = prefab.transform.localScale * HeartSize;
            Quaternion onEnd = Quaternion.Euler(90f, 0f, 0f);

            Quaternion bestTurn = onEnd;
            float best = float.MinValue;
            // 24 turns, 15 degrees apart, about the forward axis, each standing on end.
            for (int yaw = 0; yaw < 360; yaw += 15)
            {
                Quaternion turned = Quaternion.AngleAxis(yaw, Vector3.forward) * onEnd;
                heart.transform.localRotation = turned;
                // With nothing drawn there is nothing to compare, and the heart keeps standing on
                // end.
                if (!Drawn(heart, out Bounds bounds, out Vector3 middle)) break;
                // The tallest turn wins, and of those the one with most of itself above its middle.
                float score = bounds.size.y * 10f + (bounds.center.y - middle.y);
                // Height counts ten times over the offset: a turn 1.20 tall with its bounds 0.05
                // above its middle scores 12.05 and beats one 1.19 tall at 0.10, which scores
                // 12.0.
                if (score > best) { best = score; bestTurn = turned; }
            }
            heartTurn = bestTurn;
            heart.transform.localRotation = bestTurn;
            heart.transform.localPosition = Vector3.zero;
            // How far its back stands behind its middle, measured after the turn is settled, so that it hangs
            // with its back at the wall.
            {
                // Takes the eight corners of each mesh's bounds into hall space and keeps the one
                // furthest along z, toward the wall. With the wall at z 46 and a back 0.4 behind
                // the middle, the middle hangs at 45.6.
                float back = float.MinValue;
                foreach (MeshFilter mf in heart.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (mf.sharedMesh == null) continue;
                    Bounds box = mf.sharedMesh.bounds;
                    for (int corner = 0; corner < 8; corner++)
                    {
                        Vector3 point = box.center + Vector3.Scale(box.extents, new Vector3(
                            (corner & 1) == 0 ? -1f : 1f, (corner & 2) == 0 ? -1f : 1f, (corner & 4) == 0 ? -1f : 1f));
                        back = Mathf.Max(back, transform.InverseTransformPoint(mf.transform.TransformPoint(point)).z);
                    }
                }
                // With no mesh to measure, the default 0.15 stays.
                heartBack = back > float.MinValue
                    ? back - transform.InverseTransformPoint(heart.transform.position).z
                    : 0.15f;
                Plugin.Debug("Ægir's hall: the Heart's back " + heartBack.ToString("F2") + " behind its middle");
            }
            heart.transform.localPosition = HeartSpot;
            Light glow = new GameObject("IoV_HeartLight").AddComponent<Light>();
            glow.transform.SetParent(heart.transform, false);
            glow.type = LightType.Point;
            glow.color = new Color(1f, 0.82f, 0.45f);
            glow.range = 9f;
            glow.intensity = 2.6f;
            glow.shadows = LightShadows.None;
            heartGlow = glow;
        }

        /// <summary>It is put back each frame while it is hanging, so that nothing moves it.</summary>
        private void HeartFloats()
        {
            // While it rises, Giving moves it, and this must not pull it back.
            if (heart == null || heartRising) return;
            heart.transform.localPosition = HeartSpot;
            heart.transform.localRotation = heartTurn;
            // Brightness swings between 2.1 and 3.1, about once every 5.7 seconds.
            if (heartGlow != null) heartGlow.intensity = 2.6f + 0.5f * Mathf.Sin(Time.time * 1.1f);
        }

        /// <summary>The bounds of everything drawn under this, particles left out, and its middle — the
        /// average of the vertices where they can be read, else the middle of the bounds.</summary>
        private static bool Drawn(GameObject go, out Bounds bounds, out Vector3 middle)
        {
            bounds = new Bounds();
            middle = Vector3.zero;
            bool any = false;
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer || !r.enabled) continue;
                if (!any) { bounds = r.bounds; any = true; }
                else bounds.Encapsulate(r.bounds);
            }
            int vertexCount = 0;
            foreach (MeshFilter mf in go.GetComponentsInChildren<MeshFilter>(true))
            {
                // Meshes that cannot be read on the CPU are skipped; skinned meshes count in their
                // shared, unposed shape.
                if (mf.sharedMesh == null || !mf.sharedMesh.isReadable) continue;
                foreach (Vector3 point in mf.sharedMesh.vertices)
                { middle += mf.transform.TransformPoint(point); vertexCount++; }
            }
            foreach (SkinnedMeshRenderer smr in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (smr.sharedMesh == null || !smr.sharedMesh.isReadable) continue;
                foreach (Vector3 point in smr.sharedMesh.vertices)
                { middle += smr.transform.TransformPoint(point); vertexCount++; }
            }
            // With no readable vertices the middle is the bounds' centre, and the turn is then
            // chosen by height alone.
            middle = vertexCount > 0 ? middle / vertexCount : bounds.center;
            return any;
        }

        /// <summary>The lights along the hall, brought up to the given share of their full strength: one
        /// over the hook, and along the hall one high in the middle and one low by each wall.</summary>
        private void Lit(float k)
        {
            // Made only once: one over the hook and four rows of three, thirteen in all, the rows
            // at z 28, 33.2, 38.4 and 43.6.
            if (gold.Count == 0)
            {
                Gold(new Vector3(0f, plinth + 5f, hookZ), 26f, 2.4f);
                for (int row = 0; row < 4; row++)
                {
                    float z = 28f + row * 5.2f;
                    Gold(new Vector3(0f, plinth + 6.5f, z), 16f, 1.4f);
                    foreach (float side in new[] { -1f, 1f })
                        Gold(new Vector3(side * 7.8f, plinth + 3f, z), 9f, 1f);
                }
            }
            // goldFull holds each light's full strength at the same index as gold.
            for (int i = 0; i < gold.Count; i++)
                if (gold[i] != null) gold[i].intensity = goldFull[i] * k;
        }

        private void Gold(Vector3 at, float range, float intensity)
        {
            Light torch = new GameObject("IoV_HallGold").AddComponent<Light>();
            torch.transform.SetParent(transform, false);
            torch.transform.localPosition = at;
            torch.type = LightType.Point;
            torch.color = new Color(1f, 0.8f, 0.45f);
            torch.range = range;
            // Starts dark; Lit sets the strength.
            torch.intensity = 0f;
            torch.shadows = LightShadows.None;
            gold.Add(torch);
            goldFull.Add(intensity);
        }

        /// <summary>Takes him up out of the hall to the surface.</summary>
        private void Up(Player player)
        {
            if (player == null || player != Player.m_localPlayer) return;
            Vector3 pool;
            if (!Kolga.PoolAt(out pool))
                // With no pool known, straight up above the hall to the water's surface.
                pool = new Vector3(transform.position.x, ZoneSystem.instance != null
                    ? ZoneSystem.instance.m_waterLevel : 30f, transform.position.z);
            AegirWay.Surface(player, pool);
        }

        private IEnumerator Giving(Player player)
        {
            // Keeps the once-a-second check from clearing the hall or starting Play while this
            // plays out.
            ending = true;
            madeFor = Choice;           // what is said now, and what the who-is-here check uses
            ranToYou = true;
            HangHeart();
            // The guests are seated faded out and come in as the lights come up.
            Lively(true, true);
            if (heart != null && ran != null)
            {
                heartRising = true;
                // Starts 0.672 above Rán's feet (0.12 × 5.6) and 0.6 in front of her.
                Vector3 fromHere = ran.transform.localPosition + Vector3.up * 0.12f * 5.6f + ran.transform.localRotation * Vector3.forward * 0.6f;
                Vector3 keptScale = heart.transform.localScale;
                // 0.3272727 is 1.8 / 5.5, so the heart starts at 1.8 times the item's own scale
                // and grows to HeartSize.
                Vector3 speck = keptScale * 0.3272727f;
                heart.transform.localPosition = fromHere;
                heart.transform.localScale = speck;
                RanPrice.LocalFx("fx_guardstone_activate", heart.transform.position);
                yield return new WaitForSeconds(0.8f);
                // Over 3.5 seconds the heart moves from Rán to its place, grows, and spins one
                // full turn that ends exactly at heartTurn, while the lights and the feast come up
                // with it.
                for (float t = 0f; t < 3.5f; t += Time.deltaTime)
                {
                    float k = Mathf.SmoothStep(0f, 1f, t / 3.5f);
                    if (heart == null) break;
                    heart.transform.localPosition = Vector3.Lerp(fromHere, HeartSpot, k);
                    heart.transform.localScale = Vector3.Lerp(speck, keptScale, k);
                    heart.transform.localRotation = Quaternion.Euler(0f, (1f - k) * 360f, 0f) * heartTurn;
                    Lit(k);
                    foreach (SpiritHuman guest in feast) if (guest != null) guest.Fade(k);
                    yield return null;
                }
                // The loop's last k is below 1, so the size is set to its end value here.
                if (heart != null) heart.transform.localScale = keptScale;
                // Hands the heart back to HeartFloats, which holds it from now on.
                heartRising = false;
            }
            else
            {
                for (float t = 0f; t < 3f; t += Time.deltaTime)
                {
                    float k = Mathf.SmoothStep(0f, 1f, t / 3f);
                    Lit(k);
                    foreach (SpiritHuman guest in feast) if (guest != null) guest.Fade(k);
                    yield return null;
                }
            }
            // The last k in either loop is below 1, so lights and guests are brought to full here.
            Lit(1f);
            foreach (SpiritHuman guest in feast) if (guest != null) guest.Fade(1f);
            ranToYou = false;
            Relines();      // what is said now
            Say(ran, "$iov_p3_hall_ran_give", 2.664f);
            yield return new WaitForSeconds(Line);
            yield return StartCoroutine(CalledHome());
            // Opens every shut door, not only those opened for Hafdís.
            OpenDoors();
            ending = false;
        }

        /// <summary>Opens every door of the hall that is shut.</summary>
        private void OpenDoors()
        {
            bool first = true;
            if (transform.parent != null)
                foreach (HallDoor door in transform.parent.GetComponentsInChildren<HallDoor>(true))
                    if (!door.IsOpen) { door.Swing(true, first, -1); first = false; }
        }

        internal void Gave(Player player)
        {
            StartCoroutine(Giving(player));
        }

        /// <summary>Rán keeps her hook: she says so, and Hafdís and Hugin are called home.</summary>
        internal void Kept(Player player)
        {
            StartCoroutine(Keeping(player));
        }

        private IEnumerator Keeping(Player player)
        {
            ending = true;
            madeFor = Choice;           // what is said now, and what the who-is-here check uses
            Relines();
            ranToYou = true;
            yield return new WaitForSeconds(0.8f);
            Say(ran, "$iov_p3_hall_ran_keep", 2.664f);
            // 6.8 is Line plus 0.3.
            yield return new WaitForSeconds(6.8f);
            ranToYou = false;
            yield return StartCoroutine(CalledHome());
            OpenDoors();
            ending = false;
        }

        /// <summary>Plays the first of the named effects whose prefab exists, where it is told to.</summary>
        private static void FirstFx(Vector3 at, params string[] names)
        {
            // Checks both prefab lists and plays only the first name found; with none found,
            // nothing plays.
            foreach (string name in names)
                if ((ZNetScene.instance != null && ZNetScene.instance.GetPrefab(name) != null)
                    || PrefabManager.Instance.GetPrefab(name) != null)
                {
                    RanPrice.LocalFx(name, at);
                    break;
                }
        }

        private void ShutTheDoor()
        {
            bool first = true;
            if (transform.parent != null)
                foreach (HallDoor door in transform.parent.GetComponentsInChildren<HallDoor>(true))
                    if (door.IsOpen) { door.Swing(false, first, 1); first = false; }
        }

        /// <summary>A point straight ahead of a person, or forward where there is no one.</summary>
        private Vector3 Ahead(Component who)
        {
            return who != null ? who.transform.localPosition + who.transform.localRotation * Vector3.forward : Vector3.forward;
        }

        private void Face(Component who, Vector3 target, float speed)
        {
            if (who == null) return;
            Vector3 way = target - who.transform.localPosition;
            way.y = 0f;
            // Too close to turn toward, and this keeps LookRotation off a zero vector.
            if (way.sqrMagnitude < 0.01f) return;
            who.transform.localRotation = Quaternion.Slerp(who.transform.localRotation, Quaternion.LookRotation(way.normalized), Time.deltaTime * speed);
        }

        /// <summary>
        /// Private field read by reflection; null if Chat has no such field.
        /// </summary>
        private static readonly System.Reflection.FieldInfo npcTexts = AccessTools.Field(typeof(Chat), "m_npcTexts");

        /// <summary>Whether the chat still shows a caption above this person; when the chat's list cannot
        /// be read, it is taken that it does.</summary>
        private static bool HasBubble(Component who)
        {
            IList texts = npcTexts != null && Chat.instance != null ? npcTexts.GetValue(Chat.instance) as IList : null;
            // When the list cannot be read, this says there is a caption, so KeepBubble puts
            // nothing back rather than showing it again on every check.
            if (texts == null) return true;
            foreach (object it in texts)
                if (Traverse.Create(it).Field("m_go").GetValue() as GameObject == who.gameObject) return true;
            return false;
        }

        // Whoever is speaking just now, what, how high over the head, and until when.
        private static Component saying;
        private static string said;
        private static float sayHeight;
        private static float sayUntil;
        private float nextBubbleCheck;

        /// <summary>Puts the caption back above whoever is speaking, in case it came down before its
        /// time.</summary>
        private void KeepBubble()
        {
            // Stops 0.3 seconds before the line's end so a caption is not put back just as it is
            // due to go, and checks at most every 0.4 seconds.
            if (saying == null || Time.time >= sayUntil - 0.3f || Time.time < nextBubbleCheck || Chat.instance == null) return;
            nextBubbleCheck = Time.time + 0.4f;
            if (!HasBubble(saying))
                Chat.instance.SetNpcText(saying.gameObject, Vector3.up * sayHeight, 40f,
                    sayUntil - Time.time, "", said, false);
        }

        // Shows a line above whoever says it, and remembers it so that it can be put back.
        private static void Say(Component who, string line, float height)
        {
            saying = who;
            said = line;
            sayHeight = height;
            // 6.5 + 0.4 = 6.9, the same time the caption is shown for below; keep the two equal.
            sayUntil = Time.time + Line + 0.4f;
            if (who != null && Chat.instance != null)
                Chat.instance.SetNpcText(who.gameObject, Vector3.up * height, 40f, 6.9f, "", line, false);
            Plugin.Debug("Ægir's hall: at " + Time.time.ToString("F1") + " " + line
                + (who == null ? " (no one to say it)" : Chat.instance == null ? " (no chat)" : " over " + who.name + " at " + who.transform.position.ToString("F1")));
        }

        private IEnumerator HuginComes()
        {
            Vector3 from = new Vector3(0.6f, plinth + 8.5f, 29.5f);
            // The landing point is where the circle in Update stands at angle zero (x of CircleR,
            // no bob), and circlingSince is reset on landing, so the circling starts from exactly
            // here with no jump.
            Vector3 to = Perch + new Vector3(CircleR, 0f, 0f);
            Vector3 world = transform.TransformPoint(from);
            // The raven appears with feathers and a caw.
            RanPrice.LocalFx("fx_raven_despawn", world);
            RanPrice.LocalFx("vfx_raven_feathers", world);
            RanPrice.LocalFx("sfx_raven_kaw", world);
            // Made flying, so Update leaves him alone until he lands and is perched.
            Hugin(from, true);
            for (float t = 0f; t < 3.2f && hugin != null; t += Time.deltaTime)
            {
                float k = Mathf.SmoothStep(0f, 1f, t / 3.2f);
                // The path bows 1.6 sideways and 0.8 up, most at halfway and none at either end,
                // so he starts and lands exactly on from and to.
                Vector3 at = Vector3.Lerp(from, to, k) + new Vector3(Mathf.Sin(k * Mathf.PI) * 1.6f, Mathf.Sin(k * Mathf.PI) * 0.8f, 0f);
                Vector3 stepped = at - hugin.transform.localPosition;
                hugin.transform.localPosition = at;
                if (stepped.sqrMagnitude > 1e-6f) hugin.transform.localRotation = Quaternion.Slerp(hugin.transform.localRotation, Quaternion.LookRotation(stepped.normalized), Time.deltaTime * 6f);
                yield return null;
            }
            if (hugin != null)
            {
                hugin.transform.localPosition = to;
                perched = true;
                circlingSince = Time.time;
                RanPrice.LocalFx("sfx_raven_kaw", transform.TransformPoint(to));
                yield return new WaitForSeconds(0.8f);
            }
        }

        private IEnumerator CalledHome()
        {
            Plugin.Debug("Ægir's hall: Hafdís and Hugin called home (Hafdís "
                + (hafdis != null ? "at " + hafdis.transform.position.ToString("F1") : "not here") + ") at " + Time.time.ToString("F1"));
            if (hafdis != null)
                yield return StartCoroutine(Lifted(hafdis));
            foreach (Component who in new Component[] { hugin != null ? hugin.transform : null })
            {
                if (who == null) continue;
                Vector3 above = who.transform.position + Vector3.up * 1.0f;
                // The raven goes with feathers and a caw.
                RanPrice.LocalFx("fx_raven_despawn", above);
                RanPrice.LocalFx("vfx_raven_feathers", above);
                RanPrice.LocalFx("sfx_raven_kaw", above);
                Destroy(who.gameObject);
                yield return new WaitForSeconds(0.6f);
            }
            hafdis = null;
            hugin = null;
            perched = false;
        }

        /// <summary>A light comes up where she stands and lifts her, and then a pale shade of her rises
        /// and fades away.</summary>
        private IEnumerator Lifted(SpiritHuman her)
        {
            Transform place = her.transform;
            Vector3 at = place.localPosition;
            // Kept in liftShine so Clear can remove the light if the scene is cleared mid-lift.
            GameObject spot = liftShine = new GameObject("IoV_HafdisCalled");
            spot.transform.SetParent(place, false);
            spot.transform.localPosition = new Vector3(0f, 1.2f, 0f);
            Light shine = spot.AddComponent<Light>();
            shine.type = LightType.Point;
            shine.color = new Color(1f, 0.82f, 0.45f);
            shine.range = 7f;
            shine.intensity = 0f;
            shine.shadows = LightShadows.None;
            // Colliders off so she rises through anything above her.
            foreach (Collider c in her.GetComponentsInChildren<Collider>()) c.enabled = false;
            LightBeam.Over(place.position, 1.5f * 2.5f, 0.9f, 0.9f, 1.3f, true);
            RanPrice.LocalFx("sfx_valkyrie_flapwing", place.position + Vector3.up * 1.5f);
            for (float t = 0f; t < 0.9f && her != null; t += Time.deltaTime)
            {
                shine.intensity = 3f * t / 0.9f;
                yield return null;
            }
            // The light takes her up.
            for (float t = 0f; t < 2.2f && her != null; t += Time.deltaTime)
            {
                float k = Mathf.SmoothStep(0f, 1f, t / 2.2f);
                place.localPosition = at + Vector3.up * (3.2f * k);
                shine.intensity = 3f + 2f * k;
                yield return null;
            }
            if (her == null) yield break;
            // Moved onto the hall, keeping its place, before she is destroyed, so the light
            // outlives her.
            spot.transform.SetParent(transform, true);
            Vector3 top = place.position;
            // She is swapped for a pale, see-through shade of herself, with a flash where she was.
            SpiritHuman.NextTint = new Color(1f, 0.85f, 0.5f, 0.5f);
            SpiritHuman shade = SpiritHuman.MakeLocal(HafdisLook(), 0, "", 1, transform, top, place.rotation,
                "SpearElderbark", "ShieldSerpentscale");
            SpiritHuman.NextTint = null;
            // Kept so Clear can remove the shade too.
            liftShade = shade;
            if (shade != null)
                foreach (Collider c in shade.GetComponentsInChildren<Collider>()) c.enabled = false;
            Destroy(her.gameObject);
            RanPrice.LocalFx("vfx_odin_despawn", top + Vector3.up * 1.0f);
            FirstFx(top + Vector3.up * 1.2f, "sfx_odin_despawn", "sfx_offering", "fx_guardstone_activate");
            // Over 1.3 seconds the shade rises 0.8 and fades while the light goes from 5 to 0.
            for (float t = 0f; t < 1.3f; t += Time.deltaTime)
            {
                float k = t / 1.3f;
                if (shine != null) shine.intensity = 5f * (1f - k);
                if (shade != null)
                {
                    shade.transform.position = top + Vector3.up * (0.8f * Mathf.SmoothStep(0f, 1f, k));
                    shade.Fade(1f - Mathf.SmoothStep(0f, 1f, k));
                }
                yield return null;
            }
            if (shade != null) Destroy(shade.gameObject);
            if (spot != null) Destroy(spot);
        }

        /// <summary>The scene as told: Ægir and Kólga speak, Rán waits for him to come near and tells her
        /// part, Hafdís runs in through the doors, and Hugin comes to circle above the hook.</summary>
        private IEnumerator Play(Player player)
        {
            playing = true;
            Plugin.Log.LogInfo("Rán's price: the scene in Ægir's hall begins");
            yield return new WaitForSeconds(1.2f);

            // Shuts the doors behind him as the scene begins.
            ShutTheDoor();
            Say(aegir, "$iov_p3_hall_aegir", (seated ? 1.7f : 2.2f) * AegirSize + 0.3f);
            yield return new WaitForSeconds(Line);
            Say(aegir, "$iov_p3_hall_aegir2", (seated ? 1.7f : 2.2f) * AegirSize + 0.3f);
            yield return new WaitForSeconds(Line);
            Say(kolga, "$iov_p3_hall_kolga_call", 2.4f);
            yield return new WaitForSeconds(Line);
            Say(ran, "$iov_p3_hall_ran_come", 2.664f);
            yield return new WaitForSeconds(Line);

            // She waits until he has come near her.
            while (player != null && ran != null)
            {
                Vector3 stood = transform.InverseTransformPoint(player.transform.position);
                Vector3 spot = ran.transform.localPosition;
                Vector2 between = new Vector2(stood.x - spot.x, stood.z - spot.z);
                if (between.magnitude < 6.5f) break;
                yield return new WaitForSeconds(0.25f);
            }
            yield return new WaitForSeconds(0.6f);

            foreach (string tell in RanTells)
            {
                Say(ran, tell, 2.664f);
                yield return new WaitForSeconds(Line);
            }

            // Hafdís runs in from outside; the doors open for her.
            Hafdis(HafdisRun[0]);
            // Her own collider is off while she runs and on again once she stands, so she is not
            // stopped on the way.
            Collider herCollider = hafdis != null ? hafdis.GetComponent<Collider>() : null;
            if (herCollider != null) herCollider.enabled = false;
            Say(hafdis, "$iov_p3_hall_hafdis", 2.4f);
            bool first = true;
            if (transform.parent != null)
                foreach (HallDoor door in transform.parent.GetComponentsInChildren<HallDoor>(true))
                    if (!door.IsOpen) { door.Swing(true, first, 1); first = false; openedForHer.Add(door); }
            // Waits for the doors only when some were opened.
            if (openedForHer.Count > 0) yield return new WaitForSeconds(0.7f);
            float walked = 0f;
            Vector2[] stops = HafdisRun;
            // She runs 3.4 a second; each leg takes its length over 3.4. The legs are 3.6, about
            // 2.75 and about 5.1, so the run lasts about 3.4 seconds.
            for (int step = 0; step + 1 < stops.Length && hafdis != null; step++)
            {
                Vector3 from = Floor(stops[step]), to = Floor(stops[step + 1]);
                float gap = Vector2.Distance(stops[step], stops[step + 1]);
                for (float u = 0f; u < gap / 3.4f; u += Time.deltaTime)
                {
                    if (hafdis == null) break;
                    float k = u * 3.4f / Mathf.Max(0.01f, gap);
                    hafdis.transform.localPosition = Vector3.Lerp(from, to, k);
                    Vector3 turn = to - from;
                    turn.y = 0f;
                    if (turn.sqrMagnitude > 0.01f)
                        hafdis.transform.localRotation = Quaternion.Slerp(hafdis.transform.localRotation, Quaternion.LookRotation(turn.normalized), Time.deltaTime * 8f);
                    // A walking value above zero keeps Update from turning her toward Rán mid-run.
                    hafdis.walking = 3.4f;
                    walked += Time.deltaTime;
                    yield return null;
                }
            }
            // Each leg ends just short of its stop, so she is put on her spot here.
            if (hafdis != null) { hafdis.walking = 0f; hafdis.transform.localPosition = Floor(HafdisAt); }
            if (herCollider != null) herCollider.enabled = true;
            // The doors shut behind her a little later.
            StartCoroutine(ShutLater(1.2f));
            // The rest of a line's time after the run, never under 1.5 seconds: after a run of
            // about 3.4 seconds, about 3.1.
            yield return new WaitForSeconds(Mathf.Max(1.5f, Line - walked));

            ranToHafdis = true;
            Say(ran, "$iov_p3_hall_ran5", 2.664f);
            yield return new WaitForSeconds(Line);
            ranToHafdis = false;

            yield return StartCoroutine(HuginComes());
            Say(hugin != null ? hugin.transform : null, "$iov_p3_hall_hugin", 0.8f);
            yield return new WaitForSeconds(7f);

            // Marked seen only here, and only for the local player.
            if (player != null && player == Player.m_localPlayer) RanPrice.See(player, SeenBase);
            // Only now can they be spoken to; until the scene is seen, Make gives them nothing to
            // say.
            Speakers();
            Plugin.Log.LogInfo("Rán's price: the scene in Ægir's hall told");
            playing = false;

        }
    }
