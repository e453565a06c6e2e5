using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace IslandsOfValheim
{
    /// <summary>
    /// Rán's price. After the Brim Folk are seen home, Kólga calls at sea beside the player's
    /// ship, which is held while she speaks. Her whirlpool then opens, pinned on the map, and
    /// leads down to Ægir's hall. Hermóðr's talk, the two echoes on the shores, the page the
    /// player is given and the dev commands are here too.
    /// </summary>
    internal class RanPrice : MonoBehaviour
    {
        internal const string DayKey = "iovp3day";
        internal const string CalledKey = "iovp3called";
        internal const string GaveKey = "iovp3gave";
        internal const string KeptKey = "iovp3kept";
        private const string CallSeenBase = "iovp3call";
        private const string KolgaBase = "iovp3kolga";
        private const string MetBase = "iovp3met";
        private const string Echo1Base = "iovp3echo1";
        private const string Echo2Base = "iovp3echo2";
        private const string ToldBase = "iovp3told";
        internal const string ToldKey = "iovp3hermodtold";
        internal const string RoseBase = "iovp3brotherrose";
        internal const string MournerBase = "iovp3homem";
        internal const string BrotherBase = "iovp3homeb";
        internal const string LeftBase = "iovp3brotherleft";
        internal const string TableKey = "iovp3hometable";
        internal const string AfterBase = "iovp3after";
        private const float HermodLine = 6.5f, EchoLine = 5.8f, EchoFade = 4.5f;
        private static readonly MethodInfo addPin =
            AccessTools.Method(typeof(Minimap), "AddPin");
        internal static readonly Color KolgaColour = new Color(0.5f, 0.86f, 0.82f, 0.5f);
        private static readonly string[] KolgaCall =
            { "$iov_p3_kolga1", "$iov_p3_kolga2", "$iov_p3_kolga3" };
        private const float Rise = 2.6f, Hold = 6f, LineTime = 5.5f, Turn = 0.6f, Walk = 4f,
            Plunge = 2.6f, Leave = 7.5f, Pace = 1.3f;

        internal static bool devNow;
        internal static RanPrice Instance;

        private static string World => ZNet.instance ? ZNet.instance.GetWorldUID().ToString() : "";
        /// <summary>
        /// Per world: the tutorial keys persist with the character, so the call in a second
        /// world would be skipped otherwise.
        /// </summary>
        internal static string CallSeenKey => CallSeenBase + World;

        private float next;
        private bool calling;
        private const float FoamEvery = 1.4f, FoamPoints = 10f;
        private Whirlpool pool;
        private Minimap.PinData pin;

        private void Awake() => Instance = this;

        private void Update()
        {
            // Checked once a second, not every frame.
            if (Time.time < next) return;
            next = Time.time + 1f;
            var player = Player.m_localPlayer;
            var zones = ZoneSystem.instance;
            var env = EnvMan.instance;
            // While a call runs nothing else here is ticked.
            if (!player || !zones || !env || !ZNet.instance || calling || player.IsDead()) return;
            var ship = Ship.GetLocalShip();
            var open = OpenSea(ship);
            Kolga.Watch(player, ship, open && !calling);
            Pool(player);
            RanChoice.Tick(player);
            if (!devNow)
            {
                // Outside dev, the call needs the folk seen home and no call yet in this world.
                if (!Story.Key("iovvalhalladone") ||
                    player.HaveSeenTutorial(CallSeenKey)) return;
            }
            // From the day after the folk were seen home:
            if (!devNow && env.GetDay() <= HomeDay(zones, env)) return;
            if (!open) return; // out on the open sea when the time comes
            // The dev call is one-shot: the flag is cleared before the call starts.
            devNow = false;
            StartCoroutine(Call(player, ship));
        }

        private void Unpin()
        {
            if (pin != null && Minimap.instance)
                Minimap.instance.RemovePin(pin);
            pin = null;
        }

        /// <summary>
        /// The whirlpool once Kólga is done: the page shown a while after, the map pin at the
        /// pool, and the pool itself made while the player is near; all gone while she isn't done.
        /// </summary>
        private void Pool(Player player)
        {
            if (!Kolga.Done)
            {
                if (pool)
                {
                    Destroy(pool.gameObject);
                    pool = null;
                }
                Unpin();
                // Reset so the 14 s wait starts over the next time she is done.
                doneSeenAt = -1f;
                return;
            }
            if (!Seen(player, KolgaBase))
            {
                // The page comes 14 s after this session first sees Kólga done, and never over a
                // text viewer that is already open.
                if (doneSeenAt < 0f) doneSeenAt = Time.time;
                else if (Time.time - doneSeenAt > 14f && !TextViewerOpen())
                {
                    See(player, KolgaBase);
                    Page(player);
                }
            }
            if (!Kolga.PoolAt(out var at))
            {
                return;
            }
            // A pool moved by more than 1 m takes its pin and its whirlpool with it.
            if (pin != null && Utils.DistanceXZ(pin.m_pos, at) > 1f) Unpin();
            if (pin == null && Minimap.instance)
                pin = AddPin(at, Localization.instance.Localize("$iov_p3_pool"), Icons.Whirlpool);
            if (pool && Utils.DistanceXZ(pool.transform.position, at) > 1f)
            {
                Destroy(pool.gameObject);
                pool = null;
            }
            // The whirlpool and the way down exist only within 600 m of the player.
            var near = Utils.DistanceXZ(player.transform.position, at) < 600f;
            if (near) AegirWay.Watch(player, at); // the way down to Ægir's hall
            if (near && !pool) pool = Whirlpool.Make(at, 1f, false);
            else if (!near && pool)
            {
                Destroy(pool.gameObject);
                pool = null;
            }
        }

        /// <summary>
        /// Adds a map pin through the game's own AddPin (by reflection, its other parameters
        /// left at their defaults) and gives it the icon.
        /// </summary>
        private static Minimap.PinData AddPin(Vector3 at, string label, Sprite icon = null)
        {
            // The game's AddPin is reached by reflection. Each argument is first filled with its
            // default, a zeroed struct, or null. Then the first five are set by position, so this
            // relies on AddPin's parameter order: position, type, name, save, check.
            if (addPin == null || !Minimap.instance) return null;
            var ps = addPin.GetParameters();
            var args = new object[ps.Length];
            for (var i = 0; i < ps.Length; i++)
                args[i] = ps[i].HasDefaultValue ? ps[i].DefaultValue
                    : ps[i].ParameterType.IsValueType
                        ? Activator.CreateInstance(ps[i].ParameterType)
                        : null;
            // Position, type, name, not saved, not checked:
            if (ps.Length > 0) args[0] = at;
            if (ps.Length > 1) args[1] = Minimap.PinType.Icon3;
            if (ps.Length > 2) args[2] = label;
            if (ps.Length > 3) args[3] = false;
            if (ps.Length > 4) args[4] = false;
            try
            {
                var pin = addPin.Invoke(Minimap.instance, args) as Minimap.PinData;
                if (pin != null && icon) pin.m_icon = icon;
                return pin;
            }
            catch (Exception e)
            {
                // Invoke wraps what AddPin throws in a TargetInvocationException, so the inner
                // message is the useful one.
                Plugin.Log.LogWarning($"Rán's price: the whirlpool's pin: {(e.InnerException ?? e).Message}");
                return null;
            }
        }

        private static bool TextViewerOpen() =>
            TextViewer.instance && TextViewer.instance.IsVisible();

        /// <summary>
        /// The day the folk were seen home: the smallest day held in a DayKey global key, else
        /// today, stored now.
        /// </summary>
        private static int HomeDay(ZoneSystem zones, EnvMan env)
        {
            // The smallest day wins if several DayKey keys exist. A key of DayKey followed by 42
            // gives 42. Keys whose suffix isn't a number are skipped.
            var stored = int.MaxValue;
            foreach (var key in zones.GetGlobalKeys())
            {
                if (!key.StartsWith(DayKey)) continue;
                if (int.TryParse(key.Substring(DayKey.Length).Trim(), out var d))
                    stored = Mathf.Min(stored, d);
            }
            if (stored != int.MaxValue) return stored;
            var day = env.GetDay();
            // Stored as a global key, so the day persists with the world and the call waits for
            // the day after it, not for a later day each session.
            zones.SetGlobalKey(DayKey + day);
            Plugin.Log.LogInfo($"Rán's price: the Brim Folk seen home on day {day}; Kólga calls from the next day, at sea");
            return day;
        }

        /// <summary>
        /// The call comes on the open sea: the ship under way, in the ocean, deep water all
        /// around it and under it.
        /// </summary>
        private static bool OpenSea(Ship ship)
        {
            if (!ship || !WorldGenerator.instance) return false;
            var body = ship.GetComponent<Rigidbody>();
            // Under 2 m/s of horizontal speed the ship doesn't count as under way.
            if (!body || new Vector2(body.velocity.x, body.velocity.z).magnitude < 2f) return false;
            var at = ship.transform.position;
            var water = ZoneSystem.instance.m_waterLevel;
            // In the ocean, with no shallows within 60 m:
            if (WorldGenerator.instance.GetBiome(at) != Heightmap.Biome.Ocean) return false;
            // Eight points 45° apart on a 60 m circle. Each must have its floor at least
            // 10 m below the water, and the point under the ship at least 12 m below.
            for (var i = 0; i < 8; i++)
            {
                var a = i * Mathf.PI / 4f;
                var p = at + new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * 60f;
                if (SeaFloor(p.x, p.z) > water - 10f) return false;
            }
            return SeaFloor(at.x, at.z) < water - 12f;
        }

        private static int floorMask;

        /// <summary>
        /// The sea floor: the higher of the heightmap and what a ray down hits.
        /// </summary>
        internal static float SeaFloor(float x, float z)
        {
            var floor = WorldGenerator.instance.GetHeight(x, z);
            // The mask is built once, on first use; 0 marks it as not yet built.
            if (floorMask == 0)
                floorMask = LayerMask.GetMask("terrain", "static_solid");
            // The ray starts 400 m above the water and reaches 1000 m down, so rocks and static
            // pieces above the heightmap also raise the floor.
            if (Physics.Raycast(new Vector3(x, ZoneSystem.instance.m_waterLevel + 400f, z),
                Vector3.down, out var hit, 1000f, floorMask, QueryTriggerInteraction.Ignore))
                floor = Mathf.Max(floor, hit.point.y);
            return floor;
        }

        /// <summary>
        /// Kólga's look.
        /// </summary>
        internal static SpiritHuman.Look KolgaLook() => new SpiritHuman.Look
            {
                Model = 1,
                Hair = "Hair28",
                Chest = "ArmorDress1",
            };

        /// <summary>
        /// Places an fx prefab locally (from ZNetScene, else Jotunn's PrefabManager), with the
        /// network init kept off while it's made, and removes it after 8 seconds.
        /// </summary>
        internal static void LocalFx(string name, Vector3 at)
        {
            var prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
            if (!prefab) prefab = PrefabManager.Instance.GetPrefab(name);
            if (!prefab)
            {
                Plugin.Log.LogWarning($"Rán's price: no {name}");
                return;
            }
            // While this is set, no ZNetView on the fx registers with the network, so the fx stays
            // local. The finally clears it even if Instantiate throws.
            ZNetView.m_forceDisableInit = true;
            GameObject fx;
            try
            {
                fx = Instantiate(prefab, at, Quaternion.identity);
            }
            finally
            {
                ZNetView.m_forceDisableInit = false;
            }
            Destroy(fx, 8f);
        }

        private float doneSeenAt = -1f;

        /// <summary>
        /// The page: its text grows as things pass; written to the player's known texts and shown.
        /// </summary>
        private static void Page(Player player)
        {
            WritePage(player);
            if (TextViewer.instance) TextViewer.instance.ShowText(TextViewer.Style.Rune,
                "$iov_p3_page", PageText(player), false);
        }

        private static string PageText(Player player)
        {
            var t = "$iov_p3_page_text";
            if (Seen(player, MetBase)) t += "\n\n$iov_p3_page_hermod";
            if (Seen(player, Echo1Base)) t += "\n\n$iov_p3_page_echo1";
            if (Seen(player, Echo2Base)) t += "\n\n$iov_p3_page_echo2";
            if (Seen(player, KolgaBase)) t += "\n\n$iov_p3_page_kolga";
            if (Chosen) t += Gave ? "\n\n$iov_p3_page_gave" : "\n\n$iov_p3_page_kept";
            return t;
        }

        internal static void WritePage(Player player)
        {
            var text = PageText(player);
            // An entry already known is overwritten through m_knownTexts, because AddKnownText is
            // used only when the page isn't there yet. If the field isn't found, AddKnownText is
            // called each time.
            var shown = knownTexts != null ? knownTexts.GetValue(player) as Dictionary<string, string> : null;
            if (shown != null && shown.TryGetValue("$iov_p3_page", out var was))
            {
                // The entry is written only when the text has grown.
                if (was != text) shown["$iov_p3_page"] = text;
            }
            else player.AddKnownText("$iov_p3_page", text);
        }
        private static readonly FieldInfo knownTexts =
            AccessTools.Field(typeof(Player), "m_knownTexts");

        /// <summary>
        /// Seen keys per world (the tutorial keys persist with the character, as CallSeenKey says).
        /// </summary>
        internal static bool Seen(Player player, string key) =>
            player && player.HaveSeenTutorial(key + World);
        internal static void See(Player player, string key)
        {
            if (player) player.SetSeenTutorial(key + World);
        }
        internal static void Unsee(Player player, string key)
        {
            if (player) RemoveSeen(player, key + World);
        }

        internal static bool Called => Story.Key(CalledKey);

        // The choice made in this world this session, read along with the stored keys, and
        // dropped on undo.
        internal static void ChoseHere(bool gave)
        {
            // 1 means given and 2 means kept. The world is stored with the choice so it doesn't
            // carry into another world this session.
            choseHere = gave ? 1 : 2;
            choseIn = World;
        }
        internal static void ForgetChoice() => choseHere = 0;
        private static int Here => choseHere != 0 && choseIn == World ? choseHere : 0;
        internal static bool Gave => Story.Key(GaveKey) || Here == 1;
        /// <summary>
        /// If both stored keys are somehow set, Gave wins.
        /// </summary>
        internal static bool Kept => !Gave && (Story.Key(KeptKey) || Here == 2);
        internal static bool Chosen => Gave || Kept;

        /// <summary>
        /// The Brim ship held from Kólga's call until the Heart is given.
        /// </summary>
        internal static bool ShipHeld => Called && !Gave;
        private static int choseHere;
        private static string choseIn = "";
        private Ship heldShip;
        private float holdUntil;

        private void FixedUpdate()
        {
            if (!heldShip || Time.time > holdUntil) return;
            var nview = heldShip.GetComponent<ZNetView>();
            var body = heldShip.GetComponent<Rigidbody>();
            // Only the owner of the ship's ZNetView applies the damping, because only its physics
            // is the one that counts. Other clients see the ship stop through the sync.
            if (!nview || !nview.IsValid() || !nview.IsOwner() || !body) return;
            // The hold scales horizontal speed and spin each physics step by 1 - 5·dt. At dt =
            // 0.02 that is 0.9 a step, so about 10% is lost every step. Vertical speed is left
            // alone so the ship still rides the waves. Clamp01 keeps the factor at 0 if dt ever
            // exceeds 0.2.
            var f = Mathf.Clamp01(1f - 5f * Time.fixedDeltaTime);
            var v = body.velocity;
            body.velocity = new Vector3(v.x * f, v.y, v.z * f);
            body.angularVelocity *= f;
        }

        /// <summary>
        /// Hermóðr: his first talk, his lines while the echoes are still to come, his telling
        /// after the second echo, a line after the choice once, then his idle lines. The alt
        /// click opens his wares.
        /// </summary>
        internal static void HermodTalk(Player player, ValhallaSpeaker him, bool alt)
        {
            if (!player || !him) return;
            if (alt)
            {
                var wares = him.GetComponentInChildren<Trader>(true);
                if (wares && StoreGui.instance) StoreGui.instance.Show(wares);
                // The wares lines are taken in turn.
                him.Say(HermodWares[waresTurn++ % HermodWares.Length], 9f);
                return;
            }
            // A running sequence of his lines blocks a new talk until it ends.
            if (hermodSpeaking) return; // his lines are still running
            if (!Seen(player, MetBase)) { Plugin.Instance.StartCoroutine(HermodSays(player, him, HermodMeets, MetBase)); return; }
            if (!Seen(player, Echo1Base))
            {
                him.Say("$iov_p3_hermod4", 9f);
                return;
            }
            if (!Seen(player, Echo2Base)) { him.Say("$iov_p3_hermod_next", 9f); return; }
            if (!Seen(player, ToldBase)) { Plugin.Instance.StartCoroutine(HermodSays(player, him, HermodTells, ToldBase)); return; }
            var after = AfterChoice(player, "hermod");
            if (after != null) { him.Say(after, 9f); return; }
            // Idle lines; every third his last telling line while Kólga isn't done:
            him.Say(idleTurn % 3 == 2 && !Kolga.Done ? "$iov_p3_hermod_after3" : HermodIdle[idleTurn % HermodIdle.Length], 9f);
            idleTurn++;
        }
        private static int idleTurn;
        private static int waresTurn;
        private static bool hermodSpeaking;
        internal static bool echoing;

        internal static string SaevarTalk(Player player, bool inValhalla)
        {
            if (!player || inValhalla || !Called) return null;
            if (Chosen) return AfterChoice(player, "saevar");
            // Gone from the player: Sævar gives the Heart again:
            if (!Story.Has(player, "IoV_BrimHeart"))
            {
                Story.Give(player, "IoV_BrimHeart");
                Plugin.Log.LogInfo("Rán's price: Sævar gives the Heart of the Sea again");
                return "$iov_p3_heart";
            }
            WritePage(player);
            return "$iov_p3_saevar";
        }

        internal static string AfterChoice(Player player, string who)
        {
            // Each speaker's line after the choice is said once per world.
            if (!player || !Chosen || Seen(player, AfterBase + who)) return null;
            See(player, AfterBase + who);
            return "$iov_p3_" + who + (Gave ? "_gave" : "_kept");
        }

        /// <summary>
        /// The echoes come in order: the first needs Hermóðr met, the second needs the first seen,
        /// and neither comes once the choice is made.
        /// </summary>
        internal static bool EchoDue(Player player, int which) =>
            player && Called && !Chosen && Seen(player, MetBase) &&
            (which == 1 ? !Seen(player, Echo1Base) : Seen(player, Echo1Base) && !Seen(player, Echo2Base));

        /// <summary>
        /// 1 at t = 0, easing to 0 at t = EchoFade.
        /// </summary>
        private static float FadingOut(float t) =>
            1f - Mathf.SmoothStep(0f, 1f, t / EchoFade);

        /// <summary>
        /// A local ghost at a spot, facing level, faded out to start.
        /// </summary>
        private static SpiritHuman Ghost(SpiritHuman.Look look, Vector3 at, Vector3 facing,
            int pose = 0, string sit = "", string right = "", string left = "")
        {
            // The facing is flattened; a near-zero facing falls back to world forward.
            facing.y = 0f;
            var ghost = SpiritHuman.MakeLocal(look, pose, sit, 1, null, at: at,
                turn: Quaternion.LookRotation(facing.sqrMagnitude > 0.01f ? facing.normalized : Vector3.forward),
                rightHand: right, leftHand: left);
            if (ghost) ghost.Fade(0f);
            return ghost;
        }

        /// <summary>
        /// The ground beneath a point, or the point itself where none is found.
        /// </summary>
        private static Vector3 OnGround(Vector3 p)
        {
            // The search starts 3 m above the point so ground a little above it is found too.
            var y = BossKit.Ground(new Vector3(p.x, p.y + 3f, p.z));
            return y ?? p;
        }

        /// <summary>
        /// The highest ground no more than 0.6 m above near, from rays down from just above it;
        /// near itself where nothing is hit.
        /// </summary>
        private static readonly int lowMask =
            LayerMask.GetMask("Default", "static_solid", "terrain", "piece");
        private static Vector3 LowGround(Vector3 p, float near)
        {
            var floor = float.MinValue;
            // Rays go from near + 1.5 m down 4 m. Hits higher than near + 0.6 m are dropped so a
            // roof or overhang doesn't lift the ghost. For near = 30 the accepted hits lie from
            // 27.5 to 30.6.
            foreach (var hit in Physics.RaycastAll(new Vector3(p.x, near + 1.5f, p.z),
                Vector3.down, 4f, lowMask))
                if (hit.point.y <= near + 0.6f && hit.point.y > floor) floor = hit.point.y;
            return new Vector3(p.x, floor > float.MinValue ? floor : near, p.z);
        }

        private static void Keep(List<SpiritHuman> ghosts, float fade)
        {
            var cam = Utils.GetMainCamera();
            foreach (var g in ghosts)
            {
                if (!g) continue;
                g.Fade(fade);
                g.Detail(cam ? Vector3.Distance(cam.transform.position, g.transform.position) : 10f);
            }
        }

        /// <summary>
        /// A ghost's line, over its head.
        /// </summary>
        private static void Say(SpiritHuman who, string line, float seconds)
        {
            if (who && Chat.instance)
                Chat.instance.SetNpcText(who.gameObject, Vector3.up * 2.2f, 40f,
                    seconds, "", line, false);
        }

        private static readonly string[] HafdisEcho =
            { "$iov_p3_echo1_1", "$iov_p3_echo1_2", "$iov_p3_echo1_3", "$iov_p3_echo1_4" };
        private static readonly string[] OrmrEcho =
            { "$iov_p3_echo2_1", "$iov_p3_echo2_2", "$iov_p3_echo2_3" };

        private static readonly string[] HermodMeets =
            { "$iov_p3_hermod1", "$iov_p3_hermod2", "$iov_p3_hermod3", "$iov_p3_hermod4" };
        private static readonly string[] HermodTells =
            { "$iov_p3_hermod_after1", "$iov_p3_hermod_after2", "$iov_p3_hermod_after3" };
        private static readonly string[] HermodIdle =
            { "$iov_p3_hermod_idle1", "$iov_p3_hermod_idle2", "$iov_p3_hermod_idle3", "$iov_p3_hermod_idle4" };
        private static readonly string[] HermodWares =
            { "$iov_p3_hermod_wares1", "$iov_p3_hermod_wares2", "$iov_p3_hermod_wares3" };

        /// <summary>
        /// Hermóðr's lines one after another; once all are said, the step is marked seen (and
        /// the page shown after the first talk).
        /// </summary>
        private static IEnumerator HermodSays(Player player, ValhallaSpeaker him,
            string[] lines, string done)
        {
            hermodSpeaking = true;
            try
            {
                foreach (var line in lines)
                {
                    // If he or the player is gone, the step stays unseen, so the whole sequence
                    // plays again on the next talk.
                    if (!him || !player) yield break;
                    him.Say(line, 7f);
                    yield return new WaitForSeconds(HermodLine);
                }
                See(player, done);
                if (done == ToldBase) Story.Set(ToldKey);
                if (done == MetBase) Page(player);
                Plugin.Log.LogInfo($"Rán's price: Hermóðr has told {(done == MetBase ? "who he is" : "what the echoes mean (Kólga waits at sea)")}");
            }
            finally
            {
                // Cleared however the sequence ends, so his talk isn't blocked for good.
                hermodSpeaking = false;
            }
        }

        /// <summary>
        /// The echo on the dwarves' shore: Ormr's ghost wades in from the sea, says his lines,
        /// and wades back out, fading.
        /// </summary>
        internal static IEnumerator DvergrShore(Player player, Transform spot)
        {
            echoing = true;
            var ghosts = new List<SpiritHuman>();
            try
            {
                Plugin.Log.LogInfo("Rán's price: the echo on the dwarves' shore");
                var water = ZoneSystem.instance ? ZoneSystem.instance.m_waterLevel : spot.position.y;
                var from = spot.TransformPoint(new Vector3(0f, 0f, 6f));
                var to = OnGround(spot.TransformPoint(new Vector3(0f, 0f, -1.2f)));
                from.y = water - 1.6f; // starting under the water
                var ormr = Ghost(ValhallaPeople.CaptainLook("ormr"), from, -spot.forward);
                ghosts.Add(ormr);
                var splashed = false;
                const float wade = 5f;
                for (var t = 0f; t < wade; t += Time.deltaTime)
                {
                    var k = t / wade;
                    var p = Vector3.Lerp(from, to, k);
                    // Height follows SmoothStep of k × 1.3, so he is fully up at k ≈ 0.77 (about
                    // 3.8 s of the 5 s wade). Max with from.y keeps him from going lower than he
                    // started.
                    p.y = Mathf.Max(
                        Mathf.Lerp(from.y, to.y, Mathf.SmoothStep(0f, 1f, k * 1.3f)), from.y);
                    if (ormr)
                    {
                        ormr.transform.position = p;
                        ormr.walking = Pace;
                    }
                    if (!splashed && k > 0.25f) // a splash on the way in
                    {
                        splashed = true;
                        LocalFx("fx_land_water", new Vector3(p.x, water, p.z));
                    }
                    Keep(ghosts, Mathf.Clamp01(t / 2.5f));
                    yield return null;
                }
                if (ormr) ormr.walking = 0f;
                for (var i = 0; i < OrmrEcho.Length; i++)
                {
                    Say(ormr, OrmrEcho[i], 6.2f);
                    for (var t = 0f; t < EchoLine; t += Time.deltaTime)
                    {
                        // On the last line he turns toward world +Z, the way he then wades while
                        // fading.
                        if (i == OrmrEcho.Length - 1 && ormr)
                            ormr.transform.rotation = Quaternion.Slerp(ormr.transform.rotation,
                                Quaternion.LookRotation(Vector3.forward), Time.deltaTime * 1.5f);
                        Keep(ghosts, 1f);
                        yield return null;
                    }
                }
                for (var t = 0f; t < EchoFade; t += Time.deltaTime) // wading back while he fades
                {
                    if (ormr)
                    {
                        var b = Vector3.forward;
                        ormr.transform.rotation = Quaternion.Slerp(ormr.transform.rotation,
                            Quaternion.LookRotation(b), Time.deltaTime * 3f);
                        var w = OnGround(ormr.transform.position + b * (0.9f * Time.deltaTime));
                        // The ground found out there may be deep, so he is kept no lower than 0.3
                        // m under the water.
                        w.y = Mathf.Max(w.y, water - .3f); // not deeper than just under the water
                        ormr.transform.position = w;
                        ormr.walking = 0.9f;
                    }
                    Keep(ghosts, FadingOut(t));
                    yield return null;
                }
                // Only the local player's run marks the echo seen and shows the page.
                if (player && player == Player.m_localPlayer)
                {
                    See(player, Echo2Base);
                    Page(player);
                }
            }
            finally
            {
                // On the way out, after a break or a throw too, the ghosts are removed and the
                // echo flag cleared.
                foreach (var g in ghosts) if (g) Destroy(g.gameObject);
                echoing = false;
            }
        }

        /// <summary>
        /// The echo on Hafdís's shore: her ghost with spear and shield, the Brim Folk sitting by
        /// her, her lines under a light beam and circling ravens, then all fading.
        /// </summary>
        internal static IEnumerator HafdisShore(Player player, Transform spot)
        {
            echoing = true;
            var ghosts = new List<SpiritHuman>();
            try
            {
                Plugin.Log.LogInfo("Rán's price: the echo on Hafdís's shore");
                var face = spot.forward;
                var look = new SpiritHuman.Look
                {
                    Model = 1,
                    Hair = "Hair20",
                    HairColor = ValhallaDuel.HafdisHair,
                    GhostHairColour = true,
                    Chest = "ArmorCarapaceChest",
                    Legs = "ArmorCarapaceLegs",
                    Shoulder = "CapeFeather",
                };
                var facing = spot.right; // the way she faces
                var ground = spot.position.y;
                var place = LowGround(spot.TransformPoint(new Vector3(2.6f, 0f, -1.1f)), ground);
                var hafdis = Ghost(look, place, facing,
                    right: "SpearElderbark", left: "ShieldSerpentscale");
                ghosts.Add(hafdis);
                // The Brim Folk sitting by her, each on the highest ground under and beside it:
                var yard = new List<SpiritHuman>();
                var points = new[] { new Vector3(.6f, 0f, -3.4f), new Vector3(2.5f, 0f, -4.4f), new Vector3(4.9f, 0f, -3.6f) };
                for (var i = 0; i < points.Length; i++)
                {
                    // The folk face 70°, 180° and 290° from the spot's forward.
                    var dir = Quaternion.Euler(0f, 70f + i * 110f, 0f) * face;
                    var p = spot.TransformPoint(points[i]);
                    // The highest of three samples along the facing, raised 0.1 m, so a seated
                    // ghost doesn't sink into a slope.
                    var floor = Mathf.Max(LowGround(p, ground).y,
                        LowGround(p + dir * .9f, ground).y, LowGround(p - dir * .9f, ground).y);
                    yard.Add(Ghost(ValhallaPeople.BrimFolk(i * 2), new Vector3(p.x, floor + .1f, p.z),
                        dir, 1, "attach_bed"));
                }
                var voice = LowGround(place + facing * 2.95f, ground);
                for (var t = 0f; t < 3f; t += Time.deltaTime) // her first, her folk after
                {
                    Keep(ghosts, Mathf.SmoothStep(0f, 1f, t / 2.5f));
                    // Hafdís is fully in by 2.5 s. Her folk begin at 1.2 s and are fully in by 3
                    // s.
                    Keep(yard, Mathf.SmoothStep(0f, 1f, (t - 1.2f) / 1.8f));
                    yield return null;
                }
                // The folk join the list only after their own fade-in, so from here one fade
                // covers all.
                ghosts.AddRange(yard);
                // 3 × 5.8 = 17.4 s: the beam lasts 18.4 s and the ravens 17.9 s, about the time of
                // her lines after the first.
                var totalB = (HafdisEcho.Length - 1) * EchoLine;
                LightBeam.Over(voice, totalB + 1f, 1.6f, 2f, 3f, true);
                if (Plugin.Instance)
                    Plugin.Instance.StartCoroutine(OdinRavens.Circle(voice, totalB + 0.5f, 4,
                        2.4f, 4.2f, 7.6f));
                for (var i = 0; i < HafdisEcho.Length; i++)
                {
                    Say(hafdis, HafdisEcho[i], 6.2f);
                    for (var t = 0f; t < EchoLine; t += Time.deltaTime)
                    {
                        Keep(ghosts, 1f);
                        yield return null;
                    }
                }
                for (var t = 0f; t < EchoFade; t += Time.deltaTime) // fading out
                {
                    Keep(ghosts, FadingOut(t));
                    yield return null;
                }
                if (player && player == Player.m_localPlayer)
                {
                    See(player, Echo1Base);
                    Page(player);
                }
            }
            finally
            {
                foreach (var g in ghosts) if (g) Destroy(g.gameObject);
                echoing = false;
            }
        }

        /// <summary>
        /// Kólga's call: she rises beside the ship, says her lines, then turns, walks off and
        /// sinks; the ship is held while she rises and for a while after.
        /// </summary>
        private IEnumerator Call(Player player, Ship ship)
        {
            calling = true;
            // Set before anything else, so the ship counts as held from the first frame, even if
            // the call stops early.
            Story.Set(CalledKey);
            Plugin.Log.LogInfo("Rán's price: Kólga calls at sea (the Brim ship is held from now)");
            var water = ZoneSystem.instance.m_waterLevel;
            var bounds = ValhallaGifts.ShipBounds(ship);
            // Beside the ship, ahead of its bow:
            var local = new Vector3(bounds.extents.x + 4.5f,
                0f, bounds.center.z + bounds.extents.z + 2.5f);
            var place = ship.transform.TransformPoint(local);
            place.y = water - 2f; // under the water to start
            // She appears hidden, in her tint:
            SpiritHuman.NextTint = KolgaColour;
            var ghost = SpiritHuman.MakeLocal(KolgaLook(), 0, "", 1, null, at: place, turn: Quaternion.identity);
            SpiritHuman.NextTint = null;
            if (ghost) ghost.Fade(0f);
            // The surfacing foam where she is:
            BossKit.Effect("vfx_WaterImpact_Karve", new Vector3(place.x, water, place.z));
            // The ship held while she rises and a while after:
            heldShip = ship;
            // The ship is held for Rise + Hold = 8.6 s from the start.
            holdUntil = Time.time + Rise + Hold;
            var R = Mathf.Max(bounds.extents.z, bounds.extents.x) + 3f; // the ring round the ship
            var foam = 0.4f;
            var calls = 0;
            var steps = 0;
            var plunged = false;
            // span = 2.6 + 3 × 5.5 = 19.1 s. The loop runs on to 26.6 s with Leave.
            var span = Rise + KolgaCall.Length * LineTime; // her lines are said by then
            var steer = Vector3.forward;
            var face = Vector3.forward;
            for (var t = 0f; t < span + Leave; t += Time.deltaTime)
            {
                // She follows the ship while she speaks; after span her place is fixed and she
                // walks from there.
                if (ship && t <= span)
                {
                    place = ship.transform.TransformPoint(local);
                }
                var sinking = t > span; // she turns, walks off and goes down
                // g runs 0..4 s of walking, starting 0.6 s after span, and s is the same as 0..1.
                // fall then runs 0..1 over the 2.6 s plunge.
                var g = sinking ? Mathf.Clamp(t - span - Turn, 0f, Walk) : 0f;
                var s = g / Walk;
                var fall = sinking ? Mathf.Clamp01((t - span - Turn - Walk) / Plunge) : 0f;
                var pos = place + steer * (g * Pace);
                // She rises from 2 m under the water to 0.05 m above it over Rise. Sinking takes
                // her down 0.8 m while walking and another 1.6 m in the plunge.
                var height = water - 2f + 2.05f * Mathf.SmoothStep(0f, 1f, t / Rise) - (sinking ? s * 0.8f + fall * 1.6f : 0f);
                if (ghost)
                {
                    if (!sinking) // facing the player while she speaks
                        face = player ? player.transform.position - place : Vector3.forward;
                    face.y = 0f;
                    var look = sinking ? Vector3.Slerp(face.sqrMagnitude > .01f ? face.normalized : steer,
                        steer, Mathf.Clamp01((t - span) / Turn)) : face;
                    ghost.transform.SetPositionAndRotation(new Vector3(pos.x, height, pos.z),
                        Quaternion.LookRotation(look.sqrMagnitude > .01f ? look : Vector3.forward));
                    // The walk pose runs from Turn to 6.16 s after span, past the end of the walk
                    // at 4.6 s and into the plunge.
                    ghost.walking = sinking && t - span > Turn && t - span < 6.16f ? Pace : 0f;
                    // She fades in between 0.4 s and Rise. While walking she thins to 70%, then to
                    // nothing over the plunge.
                    ghost.Fade(sinking ? (1f - 0.30f * s) * (1f - Mathf.SmoothStep(0f, 1f, fall))
                        : Mathf.SmoothStep(0f, 1f, (t - 0.4f) / (Rise - 0.4f)));
                    var cam = Utils.GetMainCamera();
                    ghost.Detail(cam ? Vector3.Distance(cam.transform.position, ghost.transform.position) : 10f);
                }
                // A foam ring every 1.4 s from 0.4 s until 9.1 s. The ring started at or after 7.7
                // s is the last, and it is 2.5 m wider.
                if (ship && t >= foam && t < 9.1f)
                {
                    var last = t + FoamEvery >= 9.1f;
                    foam = t + FoamEvery;
                    var center = ship.transform.TransformPoint(bounds.center);
                    var ringR = last ? R + 2.5f : R; // the last ring wider
                    // A ring of foam round the ship, turning a little each time:
                    var phase = t * 20f;
                    for (var i = 0; i < FoamPoints; i++)
                    {
                        var a = (phase + i * 360f / FoamPoints) * Mathf.Deg2Rad;
                        BossKit.Effect("vfx_WaterImpact_Karve",
                            new Vector3(center.x + Mathf.Sin(a) * ringR, water,
                                center.z + Mathf.Cos(a) * ringR));
                    }
                }
                // Her three lines start at 2.6, 8.1 and 13.6 s.
                if (t >= Rise + calls * LineTime && calls < KolgaCall.Length)
                {
                    RanVoice.Say(player, KolgaCall[calls], 5.2f);
                    calls++;
                }
                // Worked out once, on the first frame past span: the way from the ship's centre
                // out through her place.
                if (sinking && t - Time.deltaTime <= span) // as she turns: away from the ship
                {
                    steer = ship ? place - ship.transform.TransformPoint(bounds.center) : Vector3.forward;
                    steer.y = 0f;
                    steer = steer.sqrMagnitude > .01f ? steer.normalized : Vector3.forward;
                }
                if (sinking && t - span > Turn && t - span < 6.16f
                    && t - span - Turn >= steps * 0.5f)
                {
                    steps++;
                    LocalFx("fx_footstep_water", new Vector3(pos.x, water, pos.z));
                }
                if (sinking && !plunged && t - span >= Turn + Walk)
                {
                    plunged = true;
                    LocalFx("fx_land_water", new Vector3(pos.x, water, pos.z));
                    BossKit.Effect("vfx_WaterImpact_Karve", new Vector3(pos.x, water, pos.z));
                }
                yield return null;
            }
            if (ghost) Destroy(ghost.gameObject);
            heldShip = null;
            if (player && player == Player.m_localPlayer)
            {
                // The call is marked seen only once it has played through.
                player.SetSeenTutorial(CallSeenKey);
                Page(player);
            }
            calling = false;
        }

        /// <summary>
        /// Dev commands for Rán's price.
        /// </summary>
        internal static void Dev(string what, Terminal context)
        {
            var zones = ZoneSystem.instance;
            var player = Player.m_localPlayer;
            if (!zones) return;
            switch (what)
            {
                case "call":
                    devNow = true;
                    // Cleared so Update's seen check lets the call through.
                    if (player) RemoveSeen(player, CallSeenKey);
                    context.AddString("Kólga calls the next moment you're under way on the open sea (deep water, moving).");
                    break;
                case "reset":
                    devNow = false;
                    // The list is copied because keys are removed while iterating.
                    foreach (var key in new List<string>(zones.GetGlobalKeys()))
                        if (key.StartsWith(DayKey)) zones.RemoveGlobalKey(key);
                    foreach (var key in new[] { CalledKey, GaveKey, KeptKey, ToldKey,
                        "iovp3kolgadone", TableKey })
                        zones.RemoveGlobalKey(key);
                    Kolga.ClearPool();
                    if (player) foreach (var key in new[] { CallSeenBase, MetBase, Echo1Base, Echo2Base,
                        ToldBase, KolgaBase, "iovp3hallscene", RoseBase, MournerBase, BrotherBase, LeftBase })
                        RemoveSeen(player, key + World);
                    context.AddString("Rán's price undone: no call yet, the Brim ship free, nothing chosen.");
                    break;
                case "hermod":
                    if (player) foreach (var key in new[] { MetBase, Echo1Base, Echo2Base, ToldBase })
                        RemoveSeen(player, key + World);
                    zones.RemoveGlobalKey(ToldKey);
                    context.AddString($"Hermóðr is still to be met (he's there once Kólga has called: {Called}).");
                    break;
                case "echo1":
                case "echo2":
                    if (!player) return;
                    if (!Called) Story.Set(CalledKey);
                    See(player, MetBase);
                    // echo1 clears the first echo. echo2 marks the first as seen so the second is
                    // the one due.
                    if (what == "echo2") See(player, Echo1Base); else RemoveSeen(player, Echo1Base + World);
                    RemoveSeen(player, Echo2Base + World);
                    context.AddString($"Echo {what.Substring(4)} plays when you come near its place carrying the Heart (iov_goto {(what == "echo1" ? "story6" : "story5")}).");
                    break;
                case "looks":
                    if (player && Instance) Instance.StartCoroutine(Instance.Looks(player, context));
                    break;
                case "kolga":
                    zones.RemoveGlobalKey("iovp3kolgadone");
                    Kolga.ClearPool();
                    if (player) RemoveSeen(player, KolgaBase + World);
                    // Kept set only when she can't come now, so she comes at the next chance at
                    // sea.
                    Kolga.devNow = true;
                    if (player && Ship.GetLocalShip() && Plugin.Instance)
                    {
                        Kolga.devNow = false;
                        Plugin.Instance.StartCoroutine(Kolga.Coming(player, Ship.GetLocalShip()));
                        context.AddString("Kólga comes, ahead of your ship.");
                        break;
                    }
                    context.AddString("Kólga comes the next moment you're under way on the open sea.");
                    break;
                case "pool":
                    if (!player) return;
                    Kolga.ClearPool();
                    Kolga.SetPool(player.transform.position + player.transform.forward * 15f);
                    Story.Set("iovp3kolgadone");
                    context.AddString("A whirlpool 15 m ahead of you (Kólga drawn back).");
                    break;
                case "hall":
                    if (!player || !Kolga.PoolAt(out var at)) { context.AddString("No whirlpool yet (iov_p3 pool)."); break; }
                    // On the server the hall must be placed first:
                    if (ZNet.instance && ZNet.instance.IsServer() && !IsletBuilder.FindAegirHall(at, out _))
                    { context.AddString("Ægir's hall isn't placed yet: try again in a few seconds."); break; }
                    AegirWay.Dive(player, at);
                    context.AddString("Down into Ægir's hall.");
                    break;
                case "unchoose":
                    foreach (var key in new[] { GaveKey, KeptKey, TableKey }) zones.RemoveGlobalKey(key);
                    choseHere = 0;
                    if (player && !Story.Has(player, "IoV_BrimHeart")) Story.Give(player, "IoV_BrimHeart");
                    if (player) foreach (var f in new[] { "hermod", "saevar", "bragi", "odin" })
                        RemoveSeen(player, AfterBase + f + World);
                    if (player) foreach (var key in new[] { RoseBase, MournerBase, BrotherBase, LeftBase })
                        RemoveSeen(player, key + World);
                    if (AegirScene.Instance) AegirScene.Instance.Again();
                    context.AddString("Rán's price: the choice undone (the Heart given back if you hadn't it).");
                    break;
                case "scene":
                    if (player) RemoveSeen(player, "iovp3hallscene" + World);
                    if (AegirScene.Instance) AegirScene.Instance.Again();
                    context.AddString("The scene in Ægir's hall plays when you next come in through its door (iov_p3 hall to go down).");
                    break;
                case "state":
                    context.AddString($"Rán's price: folk home {Story.Key("iovvalhalladone")}, called {Called} (you: {(player && player.HaveSeenTutorial(CallSeenKey))}), ship held {ShipHeld}, gave {Story.Key(GaveKey)}, kept {Story.Key(KeptKey)}, day now {(EnvMan.instance ? EnvMan.instance.GetDay() : -1)}");
                    break;
                default:
                    context.AddString("iov_p3 call | reset | state | hermod | echo1 | echo2 | kolga | pool | hall | scene | unchoose | looks");
                    break;
            }
        }

        internal static void RemoveSeen(Player player, string key)
        {
            // Seen keys are dropped straight from m_shownTutorials. The key must already carry its
            // world suffix.
            var seen = Traverse.Create(player).Field("m_shownTutorials").GetValue<HashSet<string>>();
            seen?.Remove(key);
        }

        /// <summary>
        /// Dev: the hair items logged by height, and the tallest six (and Hair20) in Kólga's
        /// look and tint before the player, numbered left to right, for two minutes.
        /// </summary>
        private IEnumerator Looks(Player player, Terminal context)
        {
            // Every hair item with its height:
            var order = new List<KeyValuePair<string, float>>();
            if (ObjectDB.instance)
                foreach (var item in ObjectDB.instance.m_items)
                {
                    if (!item || !item.name.StartsWith("Hair") || item.name == "HairNone") continue;
                    var h = 0f;
                    foreach (var r in item.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                        if (r.sharedMesh) h = Mathf.Max(h, r.sharedMesh.bounds.size.y);
                    foreach (var f in item.GetComponentsInChildren<MeshFilter>(true))
                        if (f.sharedMesh) h = Mathf.Max(h, f.sharedMesh.bounds.size.y);
                    order.Add(new KeyValuePair<string, float>(item.name, h));
                }
            order.Sort((a, b) => b.Value.CompareTo(a.Value));
            foreach (var pair in order)
                Plugin.Log.LogInfo($"Kólga's hair: {pair.Key} is {pair.Value:F2} m tall");
            // The six tallest without an underscore in the name, and Hair20:
            var names = new List<string>();
            foreach (var pair in order)
                if (names.Count < 6 && !pair.Key.Contains("_")) names.Add(pair.Key);
            if (!names.Contains("Hair20")) names.Add("Hair20");
            var facing = player.transform.forward; facing.y = 0f;
            facing = facing.sqrMagnitude > .01f ? facing.normalized : Vector3.forward;
            var right = Vector3.Cross(Vector3.up, facing);
            var ghosts = new List<SpiritHuman>();
            for (var i = 0; i < names.Count; i++)
            {
                // Spaced 2.2 m apart and centred on the player's line of sight: seven ghosts span
                // -6.6 to 6.6 m.
                var at = player.transform.position + facing * 6f + right * ((i - (names.Count - 1) * 0.5f) * 2.2f);
                var ground = BossKit.Ground(at + Vector3.up * 3f);
                at = ground ?? at;
                var look = KolgaLook();
                look.Hair = names[i];
                SpiritHuman.NextTint = KolgaColour;
                var kolga = SpiritHuman.MakeLocal(look, 0, "", 1, null, at: at,
                    turn: Quaternion.LookRotation(-facing));
                SpiritHuman.NextTint = null;
                if (kolga) ghosts.Add(kolga);
            }
            context.AddString($"Kólga's hairs, left to right: {string.Join(", ", names.ToArray())} (two minutes)");
            // Their numbers over their heads, every nine seconds:
            const float interval = 9f;
            // The first numbers come at 2 s, then every 9 s. Each shows for 10 s, so they never
            // blink off.
            var next = 2f;
            for (var t = 0f; t < 120f; t += Time.deltaTime)
            {
                var cam = Utils.GetMainCamera();
                var label = t >= next;
                if (label) next = t + interval;
                for (var i = 0; i < ghosts.Count; i++)
                {
                    if (!ghosts[i]) continue;
                    ghosts[i].Detail(cam ? Vector3.Distance(cam.transform.position, ghosts[i].transform.position) : 10f);
                    if (label && Chat.instance)
                        Chat.instance.SetNpcText(ghosts[i].gameObject, Vector3.up * 2.3f, 30f,
                            10f, "", (i + 1).ToString(), false); // numbered left to right
                }
                yield return null;
            }
            foreach (var g in ghosts) if (g) Destroy(g.gameObject);
        }
    }
}
