/*
 * Speakers of several kinds share one class, and the integer `who` decides what `Interact` says
 * and which unprompted behaviour `Update` runs. Story keys, tutorial flags and duel state choose
 * the line, and `Say` puts it above the speaker's head through the game chat. Every enabled
 * speaker registers itself in a static list, which the high-seat guards and `Shout` search. A
 * runestone shows its text in the rune viewer, and `WorldSize` takes the world radius from another
 * plugin's config or falls back to the vanilla value.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace IslandsOfValheim
{
    /// A character in Valhalla who speaks when the player uses them, and
    /// for some kinds also greets, warns or calls out on their own.
    internal class ValhallaSpeaker: MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// story key set on the first talk with Saevar; until then Bragi greets, the ring master
        /// only asks the player to wait and never calls over.
        /// </summary>
        internal const string WelcomedKey = "iovvalhallawelcomed";

        /// <summary>
        /// kinds stored in `who`; any value not listed here is named as a guard but talks down
        /// Saevar's path in Interact.
        /// </summary>
        internal const int Bragi = 0;
        internal const int Saevar = 1;
        internal const int Odin = 2;
        internal const int Guard = 3;
        internal const int HighSeatGuard = 4;
        internal const int RingMaster = 5;
        internal const int Captain = 6;
        internal const int Hafdis = 7;
        internal const int BrimSoul = 8;
        internal const int BrimElder = 9;
        internal const int SaevarHarbour = 10;
        internal const int SaevarVillage = 11;
        /// <summary>
        /// tutorial flag kept on the player, set at the first meeting with Hafdis after her islet
        /// reaches stage 2.
        /// </summary>
        internal const string HafdisMetKey = "iovt5met";

        /// <summary>
        /// passed to TaleCaptains for the name and the talk; only read when `who` is Captain.
        /// </summary>
        internal string captain = "";
        internal int who;
        /// <summary>
        /// set once Bragi has greeted, by his own greeting or by being talked to, so Update stops
        /// looking for the player.
        /// </summary>
        private bool greeted;
        /// <summary>
        /// shared half-second throttle for Update, Watch and CallOver; a speaker only ever runs one
        /// of the three.
        /// </summary>
        private float nextGreetLook;
        /// this speaker's own lines, if it has any.
        internal string[] lines;
        /// their own walk through the lines, looping.
        private int ownTurn;

        /// shared by every Saevar, so the lines go on in turn wherever he is met.
        private static int saevarTurn;
        /// <summary>
        /// the two Saevar kinds share the trader name with Saevar; Guard, HighSeatGuard and any
        /// unlisted kind fall through to the guard name.
        /// </summary>
        private string Name =>
            who==Captain ? TaleCaptains.Of(captain).Name :
            who==Hafdis ? "$iov_hafdis" :
            who==BrimSoul ? "$iov_brimsoul" :
            who==BrimElder ? "$iov_brimelder" :
            who==SaevarHarbour || who==SaevarVillage ? "$iov_trader_name" :
            who==Bragi ? "$iov_bragi" :
            who==Saevar ? "$iov_trader_name" :
            who==Odin ? "$iov_odin" :
            who==RingMaster ? "$iov_ringmaster" :
            "$iov_guard";

        /// <summary>
        /// read from the story on each use, so a key set elsewhere counts at once.
        /// </summary>
        private static bool Welcomed => Story.Key(WelcomedKey);

        /// Valhalla's place in the story is the islands' -- one fact,
        /// asked of the story rather than copied.
        private static bool TaleDone => Story.Key("iovvalhalladone");

        /// <summary>
        /// the prompt follows what Interact allows: Odin shows only his name until the tale is
        /// done, and the ring master drops his duel prompt while a duel is on.
        /// </summary>
        public string GetHoverText()
        {
            if (who==Odin && !TaleDone)
                return Localization.instance.Localize(Name);

            if (who==RingMaster)
                return Localization.instance.Localize(Name +
                    (ValhallaDuel.Active ? "" : "\n[<color=yellow><b>$KEY_Use</b></color>] $iov_duel_challenge"));

            return Localization.instance.Localize(Name +
                "\n[<color=yellow><b>$KEY_Use</b></color>] $raven_interact");
        }

        public string GetHoverName() => Localization.instance.Localize(Name);
        public float GetHoverOffset() => 0;
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        /// <summary>
        /// only a press by the local player counts; returning false leaves the press unhandled,
        /// true means a line was said or something began.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            Player player = user as Player;
            if (hold || player==null || player!=Player.m_localPlayer)
                return false;

            if (who==Odin && !TaleDone)
                return false;

            if (who==Odin)
            {
                // the first talk is his word, the next gives the blessing
                // once, and after that he only talks
                if (!player.HaveSeenTutorial(OdinSpokeKey))
                {
                    player.SetSeenTutorial(OdinSpokeKey);
                    Say("$iov_odin_done");
                    return true;
                }

                if (!OdinBlessing.Has(player))
                {
                    OdinBlessing.Give(player, this);
                    return true;
                }

                // about three talks in ten repeat his first word, the rest pick one of OdinTalk at
                // random.
                Say(UnityEngine.Random.value < 0.3f ? "$iov_odin_done"
                    : OdinTalk[UnityEngine.Random.Range(0, OdinTalk.Length)], 9f);
                return true;
            }

            if (who==Captain)
            {
                string mine;
                // `mine` is filled by TaleCaptains; when set, Free gets the spoken text only if it
                // names this very captain, else an empty string.
                string text = TaleCaptains.Talk(player, captain, out mine);
                Say(text);
                if (mine!=null)
                    TaleCaptains.Free(mine, mine==captain ? text : "");
                return true;
            }

            if (who==RingMaster)
            {
                // no talk at all while a duel runs or when no duel ring exists to start one.
                if (ValhallaDuel.Active || ValhallaDuel.Current==null)
                    return false;

                if (!Welcomed)
                {
                    Say("$iov_ringmaster_wait");
                    return true;
                }

                // the opening line changes once the duel has been won, and the duel begins
                // straight after the line.
                Say(Story.Key("iovvalhalladuelwon") ? "$iov_ringmaster_again" : "$iov_ringmaster_start");
                ValhallaDuel.Current.Begin(1);
                return true;
            }

            if (who==Hafdis)
            {
                if (ValhallaDuel.Active || ValhallaDuel.Current==null)
                    return false;
                // below stage 2 she only says she is alone and no duel starts.
                if (SpiritsIslet.Stage<2)
                {
                    Say("$iov_t5_alone");
                    return true;
                }
                // the first meeting only hands over the page and introduces her; from the second
                // talk on the page is known again and the duel starts, with her sent away through
                // ValhallaPeople when that exists.
                if (!player.HaveSeenTutorial(HafdisMetKey))
                {
                    player.SetSeenTutorial(HafdisMetKey);
                    Story.Tell(player, "$iov_t5_page", "$iov_t5_page_text");
                    Say("$iov_t5_meet");
                    return true;
                }

                player.AddKnownText("$iov_t5_page", "$iov_t5_page_text");
                Say("$iov_t5_challenge");
                ValhallaDuel.Current.BeginHafdis();
                if (ValhallaPeople.Current!=null)
                    ValhallaPeople.Current.HafdisAway(true, 5f);
                return true;
            }

            if (who==BrimSoul)
            {
                // one line after another down her list, looping -- one
                // pressed E is one line said
                if (lines!=null && lines.Length>0)
                    Say(lines[ownTurn++ % lines.Length]);
                else
                    Say(SoulTalk[UnityEngine.Random.Range(0, SoulTalk.Length)]);
                return true;
            }

            if (who==BrimElder)
            {
                // a line picked at random from her list
                Say(ElderTalk[UnityEngine.Random.Range(0, ElderTalk.Length)]);
                return true;
            }

            if (who==SaevarHarbour || who==SaevarVillage)
            {
                // `saevarTurn` is static and shared by both lists, so after two harbour talks the
                // counter is 2 and a village talk then says VillageTalk[2], the home line.
                string[] line = who==SaevarHarbour ? HarbourTalk : VillageTalk;
                Say(line[saevarTurn++ % line.Length]);
                return true;
            }

            if (who==Guard || who==HighSeatGuard)
            {
                Say(GuardTalk[UnityEngine.Random.Range(0, GuardTalk.Length)]);
                return true;
            }

            if (who==Bragi)
            {
                // before the welcome he only greets; after it, once the duel is won, about half
                // his talks praise the win and the rest pick from BragiTalk.
                bool done = Story.Key("iovvalhalladuelwon");
                Say(!Welcomed ? "$iov_bragi_greet"
                    : done && UnityEngine.Random.value<0.5f ? "$iov_bragi_won"
                    : BragiTalk[UnityEngine.Random.Range(0, BragiTalk.Length)]);
                greeted = true;
                return true;
            }

            // the first time you hear Saevar, it is the telling of what
            // happened -- after that, the house and the ring

            if (!Welcomed)
            {
                Say("$iov_valsaevar_welcome");
                Story.Tell(player, "$iov_lore_scattered", "$iov_lore_scattered_text");
                Story.Set(WelcomedKey);
                Plugin.Debug("Valhalla: welcomed; the einherjar wait at the ring");
                return true;
            }

            // later talks make sure the lore page is known, then speak of the ring until the duel
            // is won, of the win until every captain is freed, and after that take RanNet's line.
            player.AddKnownText("$iov_lore_scattered", "$iov_lore_scattered_text");
            Say(Story.Key("iovvalhalladuelwon") ? (TaleCaptains.AllFreed
                    ? RanNet.SaevarLine(player)
                    : "$iov_valsaevar_won")
                : "$iov_valsaevar_ring");
            return true;
        }

        private void Update()
        {
            if (who==HighSeatGuard)
            {
                Watch();
                return;
            }

            if (who==RingMaster)
            {
                CallOver();
                return;
            }

            // Bragi alone greets unprompted, once, checking twice a second for a player within 8
            // units while nobody has yet been welcomed.
            if (who!=Bragi || greeted || Time.time<nextGreetLook)
                return;
            nextGreetLook = Time.time + 0.5f;

            Player player = Player.m_localPlayer;
            if (player==null || Welcomed) return;

            if (Vector3.Distance(player.transform.position, transform.position)>8f) return;

            greeted = true;
            Say("$iov_bragi_greet");
        }

        private void Watch()
        {
            // checked every half second; `warnedAt` is static, so one warning quiets every
            // high-seat guard for 25 seconds.
            if (Time.time<nextGreetLook) return;
            nextGreetLook = Time.time + 0.5f;

            Player player = Player.m_localPlayer;
            // a `highSeat` of zero means its place is not known, and no warning is given.
            if (player==null || Time.time-warnedAt<25f || highSeat==Vector3.zero) return;

            if (Vector3.Distance(player.transform.position, highSeat)>5.5f)
                return;
            // with two guards up, only the one nearest the player speaks
            ValhallaSpeaker near = null;
            float nearest = float.MaxValue;
            // each high-seat guard runs this same search, and only the one that finds itself
            // nearest the player goes on to speak.
            foreach (ValhallaSpeaker g in all)
            {
                if (g==null || g.who!=HighSeatGuard) continue;
                float distance = Vector3.Distance(g.transform.position, player.transform.position);
                if (distance<nearest) { nearest = distance; near = g; }
            }
            if (near!=this) return;

            warnedAt = Time.time;
            Say("$iov_guard_odin");
        }

        /// <summary>
        /// starts far in the past so the first warning can come at once.
        /// </summary>
        private static float warnedAt = -100f;
        /// where the high seat stands; zero until it is known.
        internal static Vector3 highSeat;

        /// the ring master's call: now and again, while no duel is on and
        /// none has been won, he calls to a player standing near
        private void CallOver()
        {
            if (Time.time<nextGreetLook) return;
            nextGreetLook = Time.time + 0.5f;

            Player player = Player.m_localPlayer;
            // he calls only after the welcome, while no duel is on and none has been won, at most
            // once per 45 seconds, to a player within 18 units.
            if (player==null || !Welcomed || ValhallaDuel.Active || Story.Key("iovvalhalladuelwon")
                || Time.time-calledAt<45f)
                return;
            if (Vector3.Distance(player.transform.position, transform.position)>18f)
                return;

            calledAt = Time.time;
            Say("$iov_ringmaster_call");
        }

        /// <summary>
        /// per ring master, starting far in the past so the first call is not held back.
        /// </summary>
        private float calledAt = -100f;

        /// a line spoken by the first speaker of the given kind
        internal static void Shout(int one, string line)
        {
            // the first match in registration order speaks; when no speaker of that kind is
            // enabled, the line is dropped.
            foreach (ValhallaSpeaker who in all)
                if (who!=null && who.who==one)
                {
                    who.Say(line);
                    return;
                }
        }

        /// <summary>
        /// filled by OnEnable and emptied by OnDisable, so only enabled speakers are searched; the
        /// Contains check keeps a speaker from being listed twice.
        /// </summary>
        private static readonly List<ValhallaSpeaker> all = new();

        private void OnEnable() { if (!all.Contains(this)) all.Add(this); }
        private void OnDisable() { all.Remove(this); }

        private static readonly string[] SoulTalk = {
            "$iov_brimsoul_talk1", "$iov_brimsoul_talk2", "$iov_brimsoul_talk3",
            "$iov_brimsoul_talk4", "$iov_brimsoul_talk5" };

        private static readonly string[] ElderTalk = {
            "$iov_brimelder_talk1", "$iov_brimelder_talk2", "$iov_brimelder_talk3",
            "$iov_brimelder_home" };

        private static readonly string[] HarbourTalk = {
            "$iov_saevar_harbour1", "$iov_saevar_harbour2" };

        private static readonly string[] VillageTalk = {
            "$iov_saevar_village1", "$iov_saevar_village2", "$iov_saevar_home" };

        private static readonly string[] GuardTalk = {
            "$iov_guard_talk1", "$iov_guard_talk2" };

        private static readonly string[] BragiTalk = {
            "$iov_bragi_talk1", "$iov_bragi_talk2", "$iov_bragi_talk3" };

        private static readonly string[] OdinTalk = {
            "$iov_odin_talk1", "$iov_odin_talk2", "$iov_odin_talk3" };

        /// Shown as speech text above the speaker's head.
        internal void Say(string line, float seconds = 9f)
        {
            // without a chat instance the line is dropped without notice.
            if (Chat.instance==null)
                return;
            Chat.instance.SetNpcText(
                gameObject, Vector3.up*height,
                35f, seconds, "", line, false);
        }

        /// <summary>
        /// how far above the speaker's position the text is shown.
        /// </summary>
        internal float height = 2.2f;
        internal const string OdinSpokeKey = "iovodinspoke";
    }

    /// A runestone whose text the player can read.
    internal class ValhallaRune: MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// read only on use; null or empty makes the stone refuse to open.
        /// </summary>
        public string text;

        public string GetHoverText() => Localization.instance.Localize(
            "$iov_runestone\n[<color=yellow><b>$KEY_Use</b></color>] $piece_rune_read");
        public string GetHoverName() => Localization.instance.Localize("$iov_runestone");
        public float GetHoverOffset() => 0;
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // refuses holds, users other than the local player, and the case where no text viewer
            // exists.
            if (hold || user != Player.m_localPlayer || TextViewer.instance==null
                || string.IsNullOrEmpty(text))
                return false;
            TextViewer.instance.ShowText(TextViewer.Style.Rune,
                "$iov_runestone", text, true);
            return true;
        }
    }

    /// The radius of the world, read from the world size mod's settings
    /// when it is installed, otherwise the vanilla radius.
    internal static class WorldSize
    {
        private const float VanillaRadius = 10000f;
        private const string ExpandWorldSize = "expand_world_size";

        /// How much wider or tighter this world is than a vanilla one.
        internal static float Scale => Radius/VanillaRadius;

        /// <summary>
        /// recomputed on every read: the plugin is looked up by its id, then the "World radius"
        /// entry of its "1. General" section is parsed in invariant culture; a missing plugin,
        /// missing entry, unparsable or non-positive value gives 10000, while 20000 gives a Scale
        /// of 2.
        /// </summary>
        internal static float Radius
        {
            get
            {
                BepInEx.PluginInfo info;
                if (!Chainloader.PluginInfos.TryGetValue(ExpandWorldSize, out info)
                    || info.Instance==null)
                    return VanillaRadius;
                ConfigDefinition definition = new ConfigDefinition("1. General", "World radius");
                if (!info.Instance.Config.ContainsKey(definition))
                    return VanillaRadius;
                ConfigEntryBase entry = info.Instance.Config[definition];
                float radius;
                if (entry.BoxedValue!=null
                    && float.TryParse(entry.BoxedValue.ToString(), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out radius)
                    && radius>0f)
                    return radius;
                return VanillaRadius;
            }
        }
    }
}
