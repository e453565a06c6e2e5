/*
 * Lets a player pay items at the altar for the village's next stage and plays the build on every
 * client near the village. The payment stays pending on the payer's client until the ZDO owner
 * accepts the stage over RPC and stores the stage and an end time in milliseconds. Each client
 * polls that end time and, while it runs, spawns local spirit figures that fade in, strike on a
 * beat with sawdust and hammer sound, and leave in light beams. When the time passes, the owner
 * clears the ZDO keys and sets a story flag. SpiritStages then shows the matching group, steers
 * the village music and keeps the altar in place, while SpiritDoor and VillageMusic follow the
 * stage too.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace IslandsOfValheim {
    // The altar of the spirits' village. Paying for a stage has the owner start the work:
    // spirit figures fade in at the work spots, hammer for a while with sawdust and sound,
    // fade out in light beams, and the stage then stands.
    internal class SpiritAltar : MonoBehaviour, Hoverable, Interactable {
        /// <summary>
        /// Registry of enabled altars, kept by OnEnable and OnDisable and walked by
        /// SpiritStages.KeepAltar.
        /// </summary>
        internal static readonly List<SpiritAltar> All = new List<SpiritAltar>();
        /// <summary>
        /// The stage this client has asked to pay for, or -1 when no payment is pending; static, so
        /// shared by all altars on this client.
        /// </summary>
        static int paidStage = -1;
        /// <summary>
        /// Starts far enough in the past that the five-second repeat guard in Interact cannot block
        /// the first press.
        /// </summary>
        static float paidAt = -100f;

        /// <summary>
        /// Starts true, so the first Furnish that sees stage 2 or more hides the altar.
        /// </summary>
        bool shown = true;
        /// <summary>
        /// Local-only figures; workAt and workFeet get one entry per figure in the same order.
        /// </summary>
        readonly List<SpiritHuman> workers = new List<SpiritHuman>();
        readonly List<Vector3> workAt = new List<Vector3>();
        /// <summary>
        /// The last beat index that struck; -1 lets beat 0 play.
        /// </summary>
        long lastBeat = -1;
        readonly List<Vector3> workFeet = new List<Vector3>();

        ZNetView view;
        /// <summary>
        /// The stage whose figures are up, read by WorkDone to show that stage and its message.
        /// </summary>
        int workingFor;
        /// <summary>
        /// Start of the work on the Now clock, in seconds.
        /// </summary>
        double workStart;
        float nextWorkLook;
        bool leaveLit;
        const string WorkRpc = "IoV_T4Work", WorkTakenRpc = "IoV_T4WorkTaken";
        const string WorkStage = "IoV_T4WorkStage", WorkUntil = "IoV_T4WorkUntil";
        /// <summary>
        /// Arrival 2 s + labour 8 s + leaving 2 s add up to WorkTime 12 s; the leaving beams light
        /// 0.6 s before the fade-out starts.
        /// </summary>
        const float Come = 2.0f, Labour = 8.0f, Leave = 2.0f, WorkTime = 12.0f, Beat = 0.8f, LeaveLight = 0.6f;

        void Awake() {
            view = GetComponent<ZNetView>();
            // Furnish runs every 3 seconds, first after 3 seconds.
            InvokeRepeating(nameof(Furnish), 3f, 3f);
            if (view != null && view.GetZDO() != null) {
                view.Register<int>(WorkRpc, RPC_Work);
                view.Register<int>(WorkTakenRpc, RPC_WorkTaken);
            }
        }

        /// <summary>
        /// Network time when ZNet exists, otherwise Unity time, both in seconds.
        /// </summary>
        static double Now => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;

        /// <summary>
        /// The stage under way, or 0 when none is set or its end time has passed; e.g. Now 100 s
        /// against WorkUntil 112000 ms gives 100000 &lt; 112000, so the stage is returned.
        /// </summary>
        int Working {
            get {
                if (view == null || !view.IsValid()) return 0;
                long until = view.GetZDO().GetLong(WorkUntil, 0L);
                return until > 0 && Now * 1000 < until ? view.GetZDO().GetInt(WorkStage, 0) : 0;
            }
        }
        /// <summary>
        /// True from acceptance until Finished clears WorkUntil, even after the end time has
        /// passed, so new work waits for the owner's clear.
        /// </summary>
        bool Busy => view != null && view.IsValid() && view.GetZDO().GetLong(WorkUntil, 0L) > 0;

        // Anyone may ask. The host decides -- works one stage at a time.
        void RPC_Work(long sender, int stage) {
            if (!view.IsOwner()) return;
            // Only the stage right after the stored one, and at most 2, is taken on; with Stage 0
            // only 1 passes.
            if (Busy || stage != SpiritsIslet.Stage + 1 || stage > 2) {
                Plugin.Debug("Brim village: work for stage " + stage + " refused (busy or not the next stage)");
                return;
            }
            view.GetZDO().Set(WorkStage, stage);
            // End time in milliseconds, 12 seconds from now.
            view.GetZDO().Set(WorkUntil, (long)((Now + WorkTime) * 1000));
            // The acceptance goes back only to the client that asked.
            view.InvokeRPC(sender, WorkTakenRpc, stage);
            Plugin.Debug("Brim village: the spirits at work for stage " + stage);
        }

        // The payment counts only once the host has taken the work on.
        void RPC_WorkTaken(long sender, int stage) {
            Player me = Player.m_localPlayer;
            // Only a reply matching this client's pending stage charges; Cost is indexed by the
            // pre-build stage, as in Interact.
            if (me == null || stage - 1 != paidStage) return;
            Inventory inv = me.GetInventory();
            foreach (string[] item in SpiritsIslet.Cost(stage - 1)) {
                string name = SpiritsIslet.ItemName(item[0]);
                if (name != null) inv.RemoveItem(name, int.Parse(item[1]));
            }
            // Cleared so a repeated reply cannot take the items twice.
            paidStage = -1;
        }

        /// <summary>
        /// Called on the owner; returns until the stored end time has passed.
        /// </summary>
        void Finished() {
            long until = view.GetZDO().GetLong(WorkUntil, 0L);
            if (until <= 0 || Now * 1000 < until) return;
            int stage = view.GetZDO().GetInt(WorkStage, 0);
            // WorkUntil is cleared before Furnish runs, so the Finished call inside Furnish
            // returns at once.
            view.GetZDO().Set(WorkUntil, 0L);
            view.GetZDO().Set(WorkStage, 0);
            if (stage == 1) Story.Set("iovt4stage1");
            else if (stage == 2) Story.Set("iovt4stage2");
            Furnish();
        }

        void Update() {
            // The work state is looked at every quarter second, not each frame.
            if (Time.time >= nextWorkLook) {
                nextWorkLook = Time.time + 0.25f;
                if (view != null && view.IsValid() && view.IsOwner()) Finished();
                int doing = Working;
                Player me = Player.m_localPlayer;
                bool near = me != null && Utils.DistanceXZ(me.transform.position, transform.position) < 110f;
                // Figures appear only while work runs and the player is within 110 m; WorkDone
                // gets done = true only when the work ended with the player near, otherwise it
                // just removes them.
                if (doing > 0 && near && workers.Count == 0) Workers(doing);
                else if ((doing == 0 || !near) && workers.Count > 0) WorkDone(doing == 0 && near);
            }
            if (workers.Count == 0) return;
            float t = (float)(Now - workStart);
            // Fade in over the first 2 s, full through labour, fade out over the last 2 s; e.g. t
            // = 1 gives 0.5 and t = 11 gives 1 - (11 - 2 - 8) / 2 = 0.5.
            float f = t < Come ? t / Come
                    : t > Labour + Come ? 1f - (t - Come - Labour) / Leave
                    : 1f;
            f = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(f));
            foreach (SpiritHuman p in workers) if (p != null) p.Fade(f);
            // Fires once per showing, at t ≥ 9.4, lasting until 0.4 s after the end; at t = 9.4
            // that is 12 - 9.4 + 0.4 = 3 s.
            if (!leaveLit && t >= Labour + Come - LeaveLight) { leaveLit = true; Beams(Mathf.Max(0.5f, WorkTime - t + 0.4f)); }
            // Strikes only in the labour window, t from 2 to 10.
            if (t < Come || t > Labour + Come) return;
            // Beat index from labour start; t = 4.5 gives 2.5 / 0.8, so beat 3.
            long beat = (long)((t - Come) / Beat);
            if (beat == lastBeat) return;
            lastBeat = beat;
            // Every fifth beat is skipped, so one 0.8 s gap every 4 s.
            if (beat % 5 == 4) return; // a handful of seconds of quiet
            foreach (SpiritHuman p in workers) if (p != null) p.Strike((int)beat);
            // Sawdust shows at every spot, but only the spot nearest the camera, if within 40 m,
            // plays the hammer sound, once per beat.
            foreach (Vector3 spot in workAt) RanPrice.LocalFx("vfx_SawDust", spot);
            Camera cam = Utils.GetMainCamera();
            int nearest = -1; float bestD = float.MaxValue;
            for (int i = 0; i < workAt.Count; i++) {
                // Without a camera the index stands in as distance, so spot 0 wins at 0.
                float d = cam != null ? Vector3.Distance(cam.transform.position, workAt[i]) : i;
                if (d < bestD) { bestD = d; nearest = i; }
            }
            if (nearest >= 0 && bestD < 40f) BossKit.Effect("sfx_build_hammer_wood", workAt[nearest]);
        }

        void Beams(float seconds) {
            // One beam over each figure's feet.
            foreach (Vector3 feet in workFeet) LightBeam.Over(feet, seconds, 0.55f, Mathf.Min(0.9f, seconds * 0.4f), 1f, true);
        }

        // The spirits for the stage being built, at the work spots of the nearest village.
        void Workers(int stage) {
            // The village is the nearest SpiritStages; its parent is the root whose local space
            // the work spots use.
            SpiritStages here = null; float bestD = float.MaxValue;
            foreach (SpiritStages s in FindObjectsByType<SpiritStages>(FindObjectsSortMode.None)) {
                float d = Vector3.Distance(s.transform.position, transform.position);
                if (d < bestD) { bestD = d; here = s; }
            }
            Transform root = here != null ? here.transform.parent : null;
            // With no village found no figures are made, so Update tries again on its next look.
            if (root == null) return;
            workingFor = stage;
            // Derived from the shared end time so a client arriving mid-work joins at the right
            // moment; WorkUntil 112000 gives start 100 s.
            workStart = (view.GetZDO().GetLong(WorkUntil, 0L) / 1000.0) - WorkTime;
            lastBeat = -1;
            float t = (float)(Now - workStart);
            // If the leaving beams are already due, they are lit here rather than again in Update.
            leaveLit = t >= Labour + Come - LeaveLight;
            workFeet.Clear();
            int ground = LayerMask.GetMask("terrain");
            for (int i = 0; i < IsletBuilder.WorkSpots.Count; i++) {
                // x and y place the spot on the ground plane, z and w give the facing, both in
                // root space.
                Vector4 spot = IsletBuilder.WorkSpots[i];
                Vector3 feet = root.TransformPoint(new Vector3(spot.x, 0f, spot.y));
                // Drops a ray from 30 m above through 60 m onto terrain; on a miss the root's
                // height stays.
                if (Physics.Raycast(feet + Vector3.up * 30f, Vector3.down, out RaycastHit hit, 60f, ground, QueryTriggerInteraction.Ignore))
                    feet.y = hit.point.y;
                Vector3 toward = root.TransformDirection(new Vector3(spot.z, 0f, spot.w));
                SpiritHuman man = SpiritHuman.MakeLocal(
                    ValhallaPeople.BrimFolk(70 + i), 0, "", 1, null,
                    feet, Quaternion.LookRotation(toward), "Hammer", "");
                // A figure that fails to spawn adds no feet or work spot, keeping the lists in
                // step.
                if (man == null) continue;
                man.Fade(0f);
                workers.Add(man);
                workFeet.Add(feet);
                // Strike point 0.9 m ahead of the figure and 1.1 m up.
                workAt.Add(feet + toward * 0.9f + Vector3.up * 1.1f);
            }
            // Arrival beams only when joining in the first 2.3 s, lasting to 1.2 s past arrival;
            // joining at t = 0.5 gives 2.7 s.
            if (t < Come + 0.3f) Beams(Mathf.Max(0.5f, Come - t + 1.2f));
            else if (leaveLit) Beams(Mathf.Max(0.5f, WorkTime - t + 0.4f));
            Plugin.Debug("Brim village: " + workers.Count + " spirits at work");
        }

        void WorkDone(bool done) {
            foreach (SpiritHuman p in workers) if (p != null) Destroy(p.gameObject);
            workers.Clear();
            workAt.Clear();
            workFeet.Clear();
            if (done) {
                // Lets the stage groups show the new stage before the stored stage catches up;
                // Refresh applies it at once.
                SpiritStages.Ahead = workingFor;
                foreach (SpiritStages s in FindObjectsByType<SpiritStages>(FindObjectsSortMode.None)) s.Refresh();
                Player me = Player.m_localPlayer;
                if (me != null) me.Message(MessageHud.MessageType.Center,
                    workingFor == 1 ? "$iov_t4_stage1" : "$iov_t4_stage2");
            }
            workingFor = 0;
        }

        void OnDestroy() {
            // Figures are local objects and go with the altar.
            foreach (SpiritHuman p in workers) if (p != null) Destroy(p.gameObject);
        }
        void OnEnable() { All.Add(this); }
        void OnDisable() { All.Remove(this); }

        void Furnish() {
            // The altar shows until stage 2 is reached.
            bool show = SpiritsIslet.Stage < 2;
            if (show != shown) {
                shown = show;
                foreach (Renderer r in GetComponentsInChildren<Renderer>(true)) r.enabled = show;
                foreach (Light l in GetComponentsInChildren<Light>(true)) l.enabled = show;
            }
            // The rest changes shared state and runs only on the owner.
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            Finished();
            SpiritsIslet.TurnBeds();
            // ZDO flags make the doors and meadow build once per altar object; the meadow also
            // waits until there are pickables to place.
            if (!view.GetZDO().GetBool("IoV_T4Doors", false)) {
                view.GetZDO().Set("IoV_T4Doors", true);
                SpiritsIslet.BuildDoors(transform);
            }
            if (!view.GetZDO().GetBool("IoV_T4Meadow", false) && IsletBuilder.MeadowPickables.Count > 0) {
                view.GetZDO().Set("IoV_T4Meadow", true);
                SpiritsIslet.BuildMeadow(transform);
            }
            // The home is built once, after stage 2, guarded by the home-built mark on the view.
            if (SpiritsIslet.Stage < 2 || SpiritsIslet.IsHomeBuilt(view)) return;
            SpiritsIslet.HomeBuilt(view, true);
            SpiritsIslet.BuildHome(transform);
        }

        public string GetHoverName() => Localization.instance.Localize("$iov_t4_altar");
        public float GetHoverOffset() => 0f;

        public string GetHoverText() {
            string t = "$iov_t4_altar";
            int stage = SpiritsIslet.Stage;
            // Silent until RanNet.Done, done text from stage 2, only the name while busy,
            // otherwise the cost list.
            if (!RanNet.Done) {
                t += "\n$iov_t4_altar_silent";
            } else if (stage >= 2) {
                t += "\n$iov_t4_altar_done";
            } else if (!Busy) {
                t += "\n[<color=yellow><b>$KEY_Use</b></color>] $iov_t4_altar_give\n"
                   + (stage == 0 ? "$iov_t4_altar_clear" : "$iov_t4_altar_build");
                Inventory inv = Player.m_localPlayer != null ? Player.m_localPlayer.GetInventory() : null;
                foreach (string[] item in SpiritsIslet.Cost(stage)) {
                    string name = SpiritsIslet.ItemName(item[0]);
                    if (name == null) continue;
                    int need = int.Parse(item[1]), have = inv?.CountItems(name) ?? 0;
                    // Short items are red and counts are capped at need: have 3 of 5 shows 3/5 in
                    // red, have 7 of 5 shows 5/5.
                    t += "\n" + (have >= need ? "" : "<color=#ff9a8a>") + Mathf.Min(have, need) + "/" + need + " " + name
                       + (have >= need ? "" : "</color>");
                }
            }
            return Localization.instance.Localize(t);
        }

        public bool Interact(Humanoid user, bool hold, bool alt) {
            // Holding does nothing, nor does anything before RanNet.Done.
            if (hold || !RanNet.Done) return false;
            int stage = SpiritsIslet.Stage;
            if (stage >= 2) return false;
            // While busy the press is taken but nothing is sent.
            if (Busy) return true;
            if (stage == paidStage && Time.time - paidAt < 5f) return true; // dedupe skidding E
            Inventory inv = user.GetInventory();
            // The first short item shows the message and stops; nothing is taken here, as
            // RPC_WorkTaken removes the items after acceptance.
            foreach (string[] item in SpiritsIslet.Cost(stage)) {
                string name = SpiritsIslet.ItemName(item[0]);
                if (name == null || inv.CountItems(name) >= int.Parse(item[1])) continue;
                user.Message(MessageHud.MessageType.Center,
                    "$iov_t4_short");
                return true;
            }
            paidStage = stage;
            paidAt = Time.time;
            // Asks for the next stage; RPC_Work acts only on the owner.
            view.InvokeRPC(WorkRpc, stage + 1);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }

    // Shows the village's group for the stage built -- or the one just worked on while
    // the build catches up -- plays the village's music while the player is near, and
    // keeps the altar where the plan has it.
    internal class SpiritStages : MonoBehaviour {
        /// <summary>
        /// A stage shown ahead of the stored one; reset once the stored stage reaches it.
        /// </summary>
        internal static int Ahead;
        internal static string GroupName(int stage) => "IoV_SpiritStage" + stage;

        /// <summary>
        /// Groups for stages 0 to 2, siblings named by GroupName.
        /// </summary>
        readonly Transform[] groups = new Transform[3];
        /// <summary>
        /// -1 so the first Check always sets the groups.
        /// </summary>
        int shown = -1;
        // Whether the local player was within reach of the village at the last check.
        bool near;

        void Start() {
            // Looked up once; a missing group stays null and is skipped.
            for (int i = 0; i < 3; i++) groups[i] = transform.parent.Find(GroupName(i));
            InvokeRepeating(nameof(Check), 0.1f, 2f);
        }

        void OnDisable() {
            // Gives the music back if disabled while the player was near.
            if (near) { near = false; VillageMusic.Want(-1); }
        }

        internal void Refresh() { Check(); }

        void Check() {
            KeepAltar();
            // E.g. Stage 1 with Ahead 2 shows 2; once Stage is 2, Ahead drops to 0.
            if (Ahead <= SpiritsIslet.Stage) Ahead = 0;
            int stage = Mathf.Max(SpiritsIslet.Stage, Ahead);
            Player me = Player.m_localPlayer;
            bool here = me != null && Utils.DistanceXZ(me.transform.position, transform.parent.position) < VillageMusic.Reach;
            // Music follows the shown stage within Reach; leaving sends -1 just once.
            if (here) VillageMusic.Want(stage);
            else if (near) VillageMusic.Want(-1);
            near = here;
            if (stage == shown) return;
            shown = stage;
            // Only the matching group is active; a stage past 2 hides all three.
            for (int i = 0; i < 3; i++)
                if (groups[i] != null) groups[i].gameObject.SetActive(i == stage);
        }

        // The altar stands where the plan has it whatever anyone has done to it.
        void KeepAltar() {
            Transform root = transform.parent;
            Vector3 at = root.TransformPoint(IsletBuilder.SpiritAltarAt);
            // Walks a copy of All; each owner's altar within 80 m of the village root that has
            // drifted 0.3 m or more is put back at the plan point with the root's rotation, on
            // both the transform and the ZDO.
            foreach (SpiritAltar a in new List<SpiritAltar>(SpiritAltar.All)) {
                if (a == null || Utils.DistanceXZ(a.transform.position, root.position) > 80f) continue;
                ZNetView v = a.GetComponent<ZNetView>();
                if (v == null || !v.IsValid() || !v.IsOwner()) continue;
                if (Vector3.Distance(a.transform.position, at) < 0.3f) continue;
                a.transform.SetPositionAndRotation(at, root.rotation);
                v.GetZDO().SetPosition(at);
                v.GetZDO().SetRotation(root.rotation);
                Plugin.Debug("Brim village: the altar moved to where the plan has it, " + at.ToString("F1"));
            }
        }
    }

    // The village's doors, seen and solid only once the first stage is built.
    internal class SpiritDoor : MonoBehaviour {
        /// <summary>
        /// Null at first, so the first Check always applies.
        /// </summary>
        bool? shown;

        void Start() { InvokeRepeating(nameof(Check), 0.2f, 2f); }

        void Check() {
            // Renderers and colliders turn on together from stage 1.
            bool show = SpiritsIslet.Stage > 0;
            if (shown == show) return;
            shown = show;
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true)) r.enabled = show;
            foreach (Collider c in GetComponentsInChildren<Collider>(true)) c.enabled = show;
        }
    }

    // While the player is within Reach of the village, its music follows the stage built;
    // walking away gives the music back to the game.
    static class VillageMusic {
        internal const float Reach = 65f;
        /// <summary>
        /// Name handed to the game by the patch; null leaves the game's own music.
        /// </summary>
        static string playing;
        /// <summary>
        /// The entry set looping by First and the loop value to put back.
        /// </summary>
        static MusicMan.NamedMusic looped;
        static bool loopedBefore;

        internal static void Want(int stage) {
            // Repeated calls with the same stage do nothing; any loop set earlier is undone before
            // choosing anew.
            if (stage == wanted) return;
            wanted = stage;
            Unloop();
            // A stage out of range, such as -1, gives null.
            playing = stage >= 0 && stage < ByStage.Length ? First(ByStage[stage]) : null;
            Plugin.Debug("Brim village: music " + (playing ?? "the game's own"));
        }

        // The first name in the list the game has clips for; music that would not loop is
        // set looping until the village lets it go.
        static string First(string[] list) {
            MusicMan mm = MusicMan.instance;
            if (mm == null || mm.m_music == null) return list[0]; // no game music in the headless build
            // The first listed name with clips wins; none gives null and the game's music.
            foreach (string name in list)
                foreach (MusicMan.NamedMusic m in mm.m_music)
                    if (m != null && m.m_name == name && m.m_clips != null && m.m_clips.Length > 0) {
                        if (!m.m_loop) { looped = m; loopedBefore = m.m_loop; m.m_loop = true; }
                        return name;
                    }
            return null;
        }

        static void Unloop() {
            if (looped != null) looped.m_loop = loopedBefore;
            looped = null;
        }

        // The music wanted for each stage, first choice first.
        static readonly string[][] ByStage = {
            new[] { "location_deepnorth_memorialsite", "location_ashlands_ruins", "evening" },
            new[] { "location_deepnorth_timberhallvillage", "home", "morning" },
            new[] { "credits", "home", "meadows" },
        };

        /// <summary>
        /// -1 means no village music wanted.
        /// </summary>
        static int wanted = -1;

        // The village's music plays only when no event has music of its own.
        [HarmonyLib.HarmonyPatch(typeof(RandEventSystem), "GetMusicOverride")]
        static class OverridePatch {
            /// <summary>
            /// Only when the game has no override of its own does the village music take over.
            /// </summary>
            static void Postfix(ref string __result) {
                if (string.IsNullOrEmpty(__result) && playing != null)
                    __result = playing;
            }
        }
    }
}
