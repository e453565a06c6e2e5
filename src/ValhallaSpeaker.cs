/*
 * A component for speaking figures in Valhalla, whose integer `who` picks a role, and nearly every
 * method branches on it. GetHoverText and Interact give each role its own prompt and lines, often
 * gated by story keys, tutorial flags and the state of the duel. Update polls every half second so
 * that Bragi, the high-seat guards and the ring-master speak when the local player comes near. The
 * static `all` registry, kept by OnEnable and OnDisable, lets one figure find others for captain
 * banter, the guards' nearest-speaker choice and Shout. Every line goes through Say, which puts
 * chat text above the figure at `height`.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace IslandsOfValheim;

/// <summary>A speaking figure in Valhalla.  Bragi greets a newcomer once and can sing the saga;
/// the others talk, and some take an alternate use.</summary>
internal class ValhallaSpeaker : MonoBehaviour, Hoverable, Interactable
{
    /// <summary>
    /// Holds enabled speakers only. Banters, Watch and Shout search it, and each loop skips null
    /// entries so destroyed figures are ignored.
    /// </summary>
    private static readonly List<ValhallaSpeaker> all = new List<ValhallaSpeaker>();

    internal const string WelcomedKey = "iovvalhallawelcomed";
    /// <summary>
    /// These are the values of `who`. Name tests 7, 8 and 9 as bare numbers, which are Hafdis,
    /// BrimSoul and BrimElder.
    /// </summary>
    internal const int Bragi = 0, Saevar = 1, Odin = 2, Guard = 3, HighSeatGuard = 4,
        RingMaster = 5, Captain = 6, Hafdis = 7, BrimSoul = 8, BrimElder = 9,
        SaevarHarbour = 10, SaevarVillage = 11, Cook = 12, Valkyrie = 13,
        Eitri = 14, Brokkr = 15, Hermod = 16, Drowned = 17, Aegir = 18;
    /// <summary>
    /// This counter is static and shared by both Saevar roles, so talking to one moves the other on
    /// too. For example, at 2 the harbour says HarbourTalk[2], and the village then says
    /// VillageTalk[3].
    /// </summary>
    private static int saevarTurn;

    internal const string HafdisMetKey = "iovt5met";
    internal const string OdinSpokeKey = "iovodinspoke";
    /// <summary>
    /// Drowned, Aegir and BrimSoul speak these in turn through ownTurn. If it is null or empty,
    /// Drowned and Aegir say nothing and BrimSoul falls back to SoulTalk.
    /// </summary>
    internal string[] lines;
    private static readonly string[] EitriTalk =
    {
        "$iov_eitri_talk1", "$iov_eitri_talk2", "$iov_eitri_talk3",
    };
    private static readonly string[] BrokkrTalk =
    {
        "$iov_brokkr_talk1", "$iov_brokkr_talk2", "$iov_brokkr_talk3",
    };
    /// <summary>
    /// The hover prompt needs only altCan to be true for the local player. Interact also needs
    /// altDo and an alt use, and then runs altDo before any role branch.
    /// </summary>
    internal System.Func<Player, bool> altCan;
    internal System.Action<Player> altDo;
    private static readonly string[] ValkyrieTalk =
    {
        "$iov_valkyrie_talk1", "$iov_valkyrie_talk2", "$iov_valkyrie_talk3",
    };
    private static readonly string[] CookTalk =
    {
        "$iov_cook_talk1", "$iov_cook_talk2", "$iov_cook_talk3",
    };
    /// <summary>
    /// Invoked only for BrimSoul, on each accepted chat that gets past the earlier branches, before
    /// any aside is tried.
    /// </summary>
    internal System.Action<Player> talked;
    private static readonly string[] SoulTalk =
    {
        "$iov_brimsoul_talk1", "$iov_brimsoul_talk2", "$iov_brimsoul_talk3",
        "$iov_brimsoul_talk4", "$iov_brimsoul_talk5",
    };
    private static readonly string[] ElderTalk =
    {
        "$iov_brimelder_talk1", "$iov_brimelder_talk2", "$iov_brimelder_talk3",
        "$iov_brimelder_home", "$iov_brimelder_talk4", "$iov_brimelder_talk5",
        "$iov_brimelder_talk6",
    };
    /// <summary>
    /// Spoken in array order through saevarTurn, not in the order of the key suffixes.
    /// </summary>
    private static readonly string[] HarbourTalk =
    {
        "$iov_saevar_harbour1", "$iov_saevar_harbour3", "$iov_saevar_harbour2",
        "$iov_saevar_harbour4", "$iov_saevar_harbour5",
    };
    private static readonly string[] VillageTalk =
    {
        "$iov_saevar_village1", "$iov_saevar_village3", "$iov_saevar_village2",
        "$iov_saevar_home", "$iov_saevar_village4",
    };
    private static readonly string[] NightTalk = { "$iov_ctx_night1", "$iov_ctx_night2" };
    private static readonly string[] StormTalk = { "$iov_ctx_storm1", "$iov_ctx_storm2" };
    private static readonly string[] RareTalk = { "$iov_rare1", "$iov_rare2", "$iov_rare3" };

    /// <summary>
    /// For Drowned and Aegir, a non-empty title replaces the default name.
    /// </summary>
    internal string title = "";
    /// <summary>
    /// A per-figure counter. For example, with three lines it gives indices 0, 1, 2, 0 and so on.
    /// </summary>
    private int ownTurn;

    /// <summary>A one-off remark from the place around them, or null: the night, the morning,
    /// a storm, the player being wet or hurt, or rarely a story said only now and then.</summary>
    private static string Aside(Player player)
    {
        // About 2% of calls get a rare story line. Of the rest, about 30% go on to build a pool,
        // so roughly 29% of calls reach it, and an empty pool still returns null.
        if (Random.value < 0.02f)
        {
            return RareTalk[Random.Range(0, RareTalk.Length)];
        }
        if (Random.value >= 0.3f)
        {
            return null;
        }
        // Each matching condition adds entries, so night and storm, with two entries each, are
        // picked more often than a single wet or hurt remark. Night and morning exclude each
        // other, and morning means daylight with a day fraction below 0.36.
        List<string> pool = new List<string>();
        EnvMan env = EnvMan.instance;
        if (env != null && EnvMan.IsNight())
        {
            pool.AddRange(NightTalk);
        }
        else if (env != null && EnvMan.IsDaylight() && env.GetDayFraction() < 0.36f)
        {
            pool.Add("$iov_ctx_morning");
        }
        if (env != null && EnvMan.IsWet())
        {
            pool.AddRange(StormTalk);
        }
        if (player.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet))
        {
            pool.Add("$iov_ctx_wet");
        }
        if (player.GetHealthPercentage() < 0.3f)
        {
            pool.Add("$iov_ctx_hurt");
        }
        return pool.Count > 0 ? pool[Random.Range(0, pool.Count)] : null;
    }
    private static readonly string[] GuardTalk =
    {
        "$iov_guard_talk1", "$iov_guard_talk2", "$iov_guard_talk3", "$iov_guard_talk4",
        "$iov_guard_talk5",
    };
    /// <summary>
    /// Matched against TaleCaptains and against the ids in Banter and CaptainSpeaker.
    /// </summary>
    internal string captain = "";                 // the captain's id, for a warrior
    private static readonly string[] RingAgain =
    {
        "$iov_ringmaster_again", "$iov_ringmaster_again2", "$iov_ringmaster_again3",
    };
    /// <summary>
    /// Each row holds the opener's id, the opener's line, the partner's id and the partner's reply.
    /// Banters reads indices 0 to 3.
    /// </summary>
    private static readonly string[][] Banter =
    {
        new[] { "ormr", "$iov_banter1_a", "grimr", "$iov_banter1_b" },
        new[] { "grimr", "$iov_banter2_a", "ormr", "$iov_banter2_b" },
        new[] { "ketill", "$iov_banter3_a", "sigrun", "$iov_banter3_b" },
        new[] { "sigrun", "$iov_banter4_a", "ketill", "$iov_banter4_b" },
    };

    internal int who;
    internal string altLabel = "";
    /// <summary>
    /// The vertical offset of the chat text above this figure, used by Say.
    /// </summary>
    internal float height = 2.2f;
    /// <summary>
    /// Makes Bragi's greeting play once per figure. Interact sets it too, so a player who has
    /// already talked is not greeted by the proximity check.
    /// </summary>
    private bool greeted;
    /// <summary>
    /// Throttles proximity polling in Update, Watch and CallOver to twice a second.
    /// </summary>
    private float nextGreetLook;
    /// <summary>
    /// Static, so every high-seat guard shares one 25-second cooldown between warnings.
    /// </summary>
    private static float warnedAt = -100f;
    /// <summary>
    /// Per ring-master, a 45-second cooldown between call-overs.
    /// </summary>
    private float calledAt = -100f;
    private static readonly string[] BragiTalk =
    {
        "$iov_bragi_talk1", "$iov_bragi_talk2", "$iov_bragi_talk3", "$iov_bragi_talk4",
        "$iov_bragi_talk5", "$iov_bragi_talk6",
    };
    private static readonly string[] OdinTalk =
    {
        "$iov_odin_talk1", "$iov_odin_talk2", "$iov_odin_talk3", "$iov_odin_talk4",
        "$iov_odin_talk5", "$iov_odin_talk6",
    };
    /// <summary>
    /// Watch does nothing while this is still Vector3.zero.
    /// </summary>
    internal static Vector3 highSeat;

    /// <summary>
    /// Set only in this file's default branch of Interact. It unlocks Bragi's saga prompt, the
    /// ring-master's challenge and his call-over.
    /// </summary>
    private static bool Welcomed => Story.Key(WelcomedKey);

    /// <summary>
    /// A Drowned figure shows its title when one is set, otherwise the brother's name; one of
    /// Ægir's drowned likewise, otherwise the drowned's name.
    /// </summary>
    private string Name =>
        who == Captain ? TaleCaptains.Of(captain).Name :
        who == 7 ? "$iov_hafdis" :
        who == 8 ? "$iov_brimsoul" :
        who == 9 ? "$iov_brimelder" :
        who == Cook ? "$iov_cook" :
        who == Valkyrie ? "$iov_valkyrie" :
        who == Eitri ? "$iov_eitri" :
        who == Brokkr ? "$iov_brokkr" :
        who == Hermod ? "$iov_hermod" :
        who == Drowned ? (string.IsNullOrEmpty(title) ? "$iov_p3_brother" : title) :
        who == Aegir ? (string.IsNullOrEmpty(title) ? "$iov_p3_drowned" : title) :
        who == SaevarHarbour || who == SaevarVillage ? "$iov_trader_name" :
        who == Bragi ? "$iov_bragi" :
        who == Saevar ? "$iov_trader_name" :
        who == Odin ? "$iov_odin" :
        who == RingMaster ? "$iov_ringmaster" : "$iov_guard";

    /// <summary>Whether the Valhalla tale has run its course.</summary>
    private static bool TaleDone => Story.Key("iovvalhalladone");

    public string GetHoverText()
    {
        if (who == Odin && !TaleDone)
        {
            return Localization.instance.Localize(Name);
        }

        // The checks run in this order, so for Bragi, Cook, Eitri and Hermod their fixed ask
        // labels win over any altLabel. A gamepad shows a different alt key name.
        return who == Bragi && Welcomed || who == Cook || who == Eitri || who == Hermod
            ? Localization.instance.Localize(Name + "\n[<color=yellow><b>$KEY_Use</b></color>] $raven_interact\n" +
                "[<color=yellow><b>" + (ZInput.IsGamepadActive() ? "$KEY_AltKeys" : "$KEY_AltPlace") +
                " + $KEY_Use</b></color>] " +
                (who == Cook ? "$iov_cook_ask" : who == Eitri ? "$iov_smith_ask" :
                 who == Hermod ? "$iov_hermod_ask" : "$iov_saga_ask"))
            : who == RingMaster
            ? Localization.instance.Localize(Name + (ValhallaDuel.Active ? "" :
                "\n[<color=yellow><b>$KEY_Use</b></color>] $iov_duel_challenge"))
            : altCan != null && altCan(Player.m_localPlayer)
            ? Localization.instance.Localize(Name + "\n[<color=yellow><b>$KEY_Use</b></color>] $raven_interact\n" +
                "[<color=yellow><b>" + (ZInput.IsGamepadActive() ? "$KEY_AltKeys" : "$KEY_AltPlace") +
                " + $KEY_Use</b></color>] " + altLabel)
            : Localization.instance.Localize(Name + "\n[<color=yellow><b>$KEY_Use</b></color>] $raven_interact");
    }

    public string GetHoverName() => Localization.instance.Localize(Name);

    public float GetHoverOffset() => 0f;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Only a non-held use by the local player gets through, and Odin refuses everyone until
        // the tale is done.
        if (!(user is Player player) || hold || player != Player.m_localPlayer ||
            (who == Odin && !TaleDone))
        {
            return false;   // Odin sits mute until the tale is done
        }
        // The alternate action comes before every role branch below, Eitri, Cook and Bragi
        // included, whenever its check passes.
        if (alt && altCan != null && altDo != null && altCan(player))
        {
            altDo(player);
            return true;
        }

        if (who == Odin)
        {
            // Each visit moves at most one step: a first line that sets the flag, then the
            // blessing if it is missing, then one after-choice line if the price was kept, and
            // after that a random line, 30% of them the done line.
            if (!player.HaveSeenTutorial(OdinSpokeKey))
            {
                player.SetSeenTutorial(OdinSpokeKey);
                Say("$iov_odin_done");
            }
            else if (!OdinBlessing.Has(player))
            {
                OdinBlessing.Give(player, this);
            }
            else if (RanPrice.Kept && !RanPrice.Seen(player, "iovp3afterodin"))
            {
                Say(RanPrice.AfterChoice(player, "odin"));
            }
            else
            {
                Say(Random.value < 0.3f ? "$iov_odin_done"
                    : OdinTalk[Random.Range(0, OdinTalk.Length)]);
            }
            return true;
        }

        if (who == Eitri)
        {
            // Alt-use asks for his work; a plain chat is only talk
            if (alt)
            {
                DwarfWork.Give(player, this);
            }
            else
            {
                Say(EitriTalk[Random.Range(0, EitriTalk.Length)]);
            }
            return true;
        }

        if (who == Brokkr)
        {
            Say(BrokkrTalk[Random.Range(0, BrokkrTalk.Length)]);
            return true;
        }

        if (who == Hermod)
        {
            RanPrice.HermodTalk(player, this, alt);
            return true;
        }

        if (who == Drowned || who == Aegir)
        {
            // His lines run in turn, as do those of Ægir's drowned
            if (lines != null && lines.Length > 0)
            {
                // The figure's own lines, cycled in turn.
                Say(lines[ownTurn++ % lines.Length]);
            }
            return true;
        }

        if (who == Valkyrie)
        {
            // Once the tale is done she may also speak of Hafdis
            int choices = ValkyrieTalk.Length + (TaleDone ? 1 : 0);
            // With three talk lines and the tale done, the range is 0 to 3, and a pick of 3 gives
            // the Hafdis line, so about one chat in four.
            int pick = Random.Range(0, choices);
            Say(pick < ValkyrieTalk.Length ? ValkyrieTalk[pick] : "$iov_valkyrie_hafdis");
            return true;
        }

        if (who == Cook)
        {
            // Alt-use gives the next dish; a plain chat is only talk
            if (alt)
            {
                ValhallaFeast.Serve(player, this);
            }
            else
            {
                Say(CookTalk[Random.Range(0, CookTalk.Length)]);
            }
            return true;
        }

        // Declared once for the captain, aside and Saevar branches below.
        string line, named, aside;
        string[] turns;
        if (who == Captain)
        {
            // A freed captain sometimes trades lines with another freed captain instead
            if (TaleCaptains.Freed(captain) && Random.value < 0.35f && Banters())
            {
                return true;
            }
            // Talk also reports a captain it named. That captain is freed, and this line is passed
            // along only when the named captain is this figure.
            line = TaleCaptains.Talk(player, captain, out named);
            Say(line);
            if (named != null)
            {
                TaleCaptains.Free(named, named == captain ? line : "");
            }
            return true;
        }

        if (who == RingMaster)
        {
            // Returns false, which refuses the use, while a duel is running or no duel object
            // exists.
            if (ValhallaDuel.Active || ValhallaDuel.Current == null)
            {
                return false;
            }

            if (!Welcomed)
            {
                Say("$iov_ringmaster_wait");
                return true;
            }

            if (ValhallaDuel.RingTaken())
            {
                Say("$iov_ringmaster_busy");
                return true;
            }

            // After the first win he greets the challenge with another line
            Say(Story.Key("iovvalhalladuelwon") ? RingAgain[Random.Range(0, RingAgain.Length)]
                : "$iov_ringmaster_start");
            // Starts the duel only after the welcome and ring checks above have passed.
            ValhallaDuel.Current.Begin(1);
            return true;
        }

        if (who == Hafdis)
        {
            if (ValhallaDuel.Active || ValhallaDuel.Current == null)
            {
                return false;
            }

            // Until the spirits islet reaches stage 2, Hafdis only speaks of being alone.
            if (SpiritsIslet.Stage < 2)
            {
                Say("$iov_t5_alone");
                return true;
            }

            // The first meeting records the flag and tells the page, and it does not offer a duel.
            if (!player.HaveSeenTutorial(HafdisMetKey))
            {
                player.SetSeenTutorial(HafdisMetKey);
                Story.Tell(player, "$iov_t5_page", "$iov_t5_page_text");
                Say("$iov_t5_meet");
                return true;
            }

            // The page stays known to the player after the first meeting
            player.AddKnownText("$iov_t5_page", "$iov_t5_page_text");

            if (ValhallaDuel.RingTaken())
            {
                Say("$iov_ringmaster_busy");
            }
            else
            {
                Say("$iov_t5_challenge");
                // Starts her duel and marks her as away in the people controller, if one exists.
                ValhallaDuel.Current.BeginHafdis();
                if (ValhallaPeople.Current != null)
                {
                    ValhallaPeople.Current.HafdisAway(true);
                }
            }
            return true;
        }

        if (who == SaevarHarbour || who == SaevarVillage)
        {
            // A non-null line from RanPrice takes the turn, and null falls through to asides and
            // the usual lines.
            string afterTalk = RanPrice.SaevarTalk(player, false);
            if (afterTalk != null)
            {
                Say(afterTalk);
                return true;
            }
        }

        // Some may first remark on the place around them
        if (who == BrimSoul && talked != null)
        {
            talked(player);
        }
        // Only these four roles may interrupt with an aside, which replaces their usual line for
        // that use.
        if (who == BrimSoul || who == BrimElder || who == SaevarHarbour || who == SaevarVillage)
        {
            aside = Aside(player);
            if (aside != null)
            {
                Say(aside);
                return true;
            }
        }

        // The soul runs through his own lines in turn, if he has any
        if (who == BrimSoul)
        {
            if (lines != null && lines.Length > 0)
            {
                Say(lines[ownTurn++ % lines.Length]);
            }
            else
            {
                Say(SoulTalk[Random.Range(0, SoulTalk.Length)]);
            }
            return true;
        }

        if (who == BrimElder)
        {
            Say(ElderTalk[Random.Range(0, ElderTalk.Length)]);
            return true;
        }

        // The harbour merchant and the village keeper run through their own lines in turn
        if (who == SaevarHarbour || who == SaevarVillage)
        {
            turns = who == SaevarHarbour ? HarbourTalk : VillageTalk;
            // Reads the shared static counter, so harbour and village interleave one sequence.
            Say(turns[saevarTurn++ % turns.Length]);
            return true;
        }

        if (who == Guard || who == HighSeatGuard)
        {
            Say(GuardTalk[Random.Range(0, GuardTalk.Length)]);
            return true;
        }

        if (who == Bragi)
        {
            if (BragiSaga.Singing)
            {
                return true;    // he's mid-verse: one song, not two
            }

            // An alt use before the welcome falls through to the greeting below.
            if (alt && Welcomed)
            {
                BragiSaga.Sing(this, player);
                greeted = true;
                return true;
            }

            // Once the choice has been made Bragi may speak of it
            string deed = Welcomed ? RanPrice.AfterChoice(player, "bragi") : null;
            // With no pending after-choice line, a welcomed Bragi speaks of a made choice 25% of
            // the time.
            if (deed == null && Welcomed && RanPrice.Chosen && Random.value < 0.25f)
            {
                deed = RanPrice.Gave ? "$iov_p3_bragi_gave" : "$iov_p3_bragi_kept";
            }
            if (deed != null)
            {
                Say(deed);
                greeted = true;
                return true;
            }

            bool won = Story.Key("iovvalhalladuelwon");
            // Greeting does not set the welcome key. Once welcomed, a won duel gives its line half
            // the time, and otherwise a random talk line.
            Say(!Welcomed ? "$iov_bragi_greet"
                : won && Random.value < 0.5f ? "$iov_bragi_won"
                : BragiTalk[Random.Range(0, BragiTalk.Length)]);
            greeted = true;
            return true;
        }

        // Only roles that no branch above handled reach this, Saevar among them, and it is the
        // only place in this file that sets the welcome key.
        if (!Welcomed)
        {
            // The newcomer is welcomed and pointed to the ring
            Say("$iov_valsaevar_welcome");
            Story.Tell(player, "$iov_lore_scattered", "$iov_lore_scattered_text");
            Story.Set(WelcomedKey);
            Plugin.Debug("Valhalla: welcomed; the einherjar wait at the ring");
        }
        else
        {
            player.AddKnownText("$iov_lore_scattered", "$iov_lore_scattered_text");
            // Before the duel is won, the ring; after it, the scattered captains
            Say(!Story.Key("iovvalhalladuelwon") ? "$iov_valsaevar_ring"
                : TaleCaptains.AllFreed ? RanNet.SaevarLine(player) : "$iov_valsaevar_won");
        }
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    /// <summary>Captain banter between two freed captains; false if no pair can speak.</summary>
    private bool Banters()
    {
        // A linked pair both of whose captains are at peace shares the same turn: one picked at
        // random speaks, and the partner answers from their own body a few seconds later.
        List<string[]> pool = new List<string[]>();
        foreach (string[] link in Banter)
        {
            // Keeps links that involve this captain and whose two captains are both freed.
            if ((link[0] == captain || link[2] == captain) &&
                TaleCaptains.Freed(link[0]) && TaleCaptains.Freed(link[2]))
            {
                pool.Add(link);
            }
        }
        if (pool.Count == 0)
        {
            return false;
        }

        string[] pick = pool[Random.Range(0, pool.Count)];
        ValhallaSpeaker speaker = CaptainSpeaker(pick[0]);
        ValhallaSpeaker other = CaptainSpeaker(pick[2]);
        // When either body is missing from the registry, the caller falls back to the captain's
        // usual talk.
        if (speaker == null || other == null)
        {
            return false;
        }

        // The link's first id opens, and that may be the partner rather than this figure. The
        // reply comes 3.5 seconds later and lasts 7 seconds against the opener's 6.
        speaker.Say(pick[1], 6f);
        // Started on the replying figure, so Unity stops it if that object is disabled or
        // destroyed.
        other.StartCoroutine(SayLater(other, pick[3], 3.5f));
        return true;
    }

    private static ValhallaSpeaker CaptainSpeaker(string id)
    {
        foreach (ValhallaSpeaker s in all)
        {
            if (s != null && s.who == Captain && s.captain == id)
            {
                return s;
            }
        }
        return null;
    }

    private static System.Collections.IEnumerator SayLater(ValhallaSpeaker who, string line, float delay)
    {
        yield return new WaitForSeconds(delay);
        // The figure may have been destroyed during the wait.
        if (who != null)
        {
            who.Say(line, 7f);
        }
    }

    private void Update()
    {
        // High-seat guards and the ring-master use their own polling and skip Bragi's greeting.
        if (who == HighSeatGuard)
        {
            Watch();
            return;
        }

        if (who == RingMaster)
        {
            CallOver();
            return;
        }

        // Bragi alone polls every half second until he has greeted, and he greets only before the
        // welcome, within 8 metres.
        if (who != Bragi || greeted || Time.time < nextGreetLook)
        {
            return;
        }

        nextGreetLook = Time.time + 0.5f;
        Player local = Player.m_localPlayer;
        if (local == null || Welcomed)
        {
            return;
        }

        if (Vector3.Distance(local.transform.position, transform.position) > 8f)
        {
            return;
        }

        greeted = true;
        Say("$iov_bragi_greet");
    }

    /// <summary>The high seat guards warn a player who comes near the high seat.</summary>
    private void Watch()
    {
        if (Time.time < nextGreetLook)
        {
            return;
        }

        nextGreetLook = Time.time + 0.5f;
        Player local = Player.m_localPlayer;
        // Waits for the shared cooldown and needs a high-seat position to have been set.
        if (local == null || Time.time - warnedAt < 25f || highSeat == Vector3.zero)
        {
            return;
        }

        // Triggers within 5.5 metres of the high seat itself, not of the guard.
        if (Vector3.Distance(local.transform.position, highSeat) > 5.5f)
        {
            return;
        }

        // Only the closer of the two guards speaks, so the two lines don't overlap
        ValhallaSpeaker near = null;
        float nd = float.MaxValue;
        foreach (ValhallaSpeaker s in all)
        {
            if (s == null || s.who != HighSeatGuard)
            {
                continue;
            }

            // Each guard runs this same search, and only the one nearest the player passes the
            // check below and sets the shared cooldown.
            float d = Vector3.Distance(s.transform.position, local.transform.position);
            if (d < nd)
            {
                nd = d;
                near = s;
            }
        }

        if (near != this)
        {
            return;
        }

        warnedAt = Time.time;
        Say("$iov_guard_odin");
    }

    /// <summary>Until the duel has been won, the ring-master calls a welcomed player over when
    /// they come near, and not again for a while.</summary>
    private void CallOver()
    {
        if (Time.time < nextGreetLook)
        {
            return;
        }
        nextGreetLook = Time.time + 0.5f;
        Player local = Player.m_localPlayer;
        // Silent before the welcome, during a duel, after the first win, and within 45 seconds of
        // the last call.
        if (local == null || !Welcomed || ValhallaDuel.Active || Story.Key("iovvalhalladuelwon") ||
            Time.time - calledAt < 45f)
        {
            return;
        }
        // Calls from further away than the guards do, up to 18 metres.
        if (Vector3.Distance(local.transform.position, transform.position) > 18f)
        {
            return;
        }
        calledAt = Time.time;
        Say("$iov_ringmaster_call");
    }

    /// <summary>Put a line over one speaker's head, wherever that figure happens to stand.</summary>
    internal static void Shout(int one, string line)
    {
        // Only the first enabled figure with that role speaks, and nothing happens if none is
        // registered.
        foreach (ValhallaSpeaker s in all)
        {
            if (s != null && s.who == one)
            {
                s.Say(line);
                return;
            }
        }
    }

    private void OnEnable()
    {
        // Guards against a duplicate entry, since OnEnable runs each time the component is
        // re-enabled.
        if (!all.Contains(this))
        {
            all.Add(this);
        }
    }

    private void OnDisable() => all.Remove(this);

    internal void Say(string line, float seconds = 9f)
    {
        // Speech is dropped when there is no chat instance. By default a line stays up for 9
        // seconds, and banter passes its own times.
        if (Chat.instance == null)
        {
            return;
        }

        Chat.instance.SetNpcText(gameObject, Vector3.up * height, 35f, seconds, "", line, false);
    }
}
