/*
 * Runs the local player's ring duel: either three rounds against spawned Einherjar or a single
 * bout against Hafdís. Begin or BeginHafdis sets the round and a start time. Update then polls
 * every frame: it queues spawns through Later, which shows a light beam and runs the spawn a
 * second later, and Fighter builds each opponent from the per-tier tables. Update also watches the
 * player's distance and health, counts yields and advances rounds, and after a win or loss waits
 * until endAt before Stop tears everything down. The Harmony patches in DuelRules read
 * EinherjarFighter.Duelling to cancel enemy checks and damage between a duel fighter and any
 * player it was not raised for.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace IslandsOfValheim
{
    /// <summary>
    /// Static members read the instance held in Current, and Awake overwrites that field, so the
    /// instance awakened most recently is the one they see.
    /// </summary>
    internal class ValhallaDuel : MonoBehaviour
    {
        /// <summary>
        /// Story key that Win sets once round three is won.
        /// </summary>
        internal const string WonKey = "iovvalhalladuelwon";

        /// <summary>
        /// Story key set when Hafdís yields. Stop checks it to decide whether to send her away and
        /// dismiss the witnesses.
        /// </summary>
        internal const string HafdisWonKey = "iovt5duelwon";
        internal static ValhallaDuel Current;
        /// <summary>
        /// Radius in metres, measured flat on XZ. The player may stand up to 2.5 m beyond it before
        /// the flee timer starts, and the Hafdís fight starts within 2 m of it. RingTaken counts
        /// other players within 11 m.
        /// </summary>
        private const float RingRadius = 10f;
        /// <summary>
        /// Time at which Update calls Stop after a win or loss. It is negative while the bout is
        /// live, and any positive value also makes Lose ignore further calls.
        /// </summary>
        private float endAt = -1f;
        /// <summary>
        /// Time the player first stepped outside the ring, or negative while inside. Being outside
        /// for more than 2 s loses the duel.
        /// </summary>
        private float outsideSince = -1f;
        /// <summary>
        /// Summed health of the fighters at the last Update, used to trigger cheers when it drops.
        /// Next and BeginHafdis reset it to -1, so the first reading of a round cannot cheer.
        /// </summary>
        private float lastHealth = -1f;
        /// <summary>
        /// Opponents spawned for the current bout. While it is empty, Update spawns again once
        /// boutAt has passed.
        /// </summary>
        private readonly List<Character> fighters = new List<Character>();
        /// <summary>
        /// Instance IDs of fighters seen yielded. A yielded fighter that is later destroyed is then
        /// not mistaken for one that vanished mid-fight.
        /// </summary>
        private readonly HashSet<int> gaveIn = new HashSet<int>();
        /// <summary>
        /// Spawn callbacks queued by Later. They all run together once pendingAt passes.
        /// </summary>
        private readonly List<Action> pending = new List<Action>();
        /// <summary>
        /// Time the last queued spawns ran; for 2.5 s after it, fighters turn to face the player.
        /// Starting far in the past means no turning happens before the first arrival.
        /// </summary>
        private float cameAt = -100f;
        private bool hafdisBout;
        /// <summary>
        /// Current round, 1 to 3. A value of 0 means no duel is running, which is what Active
        /// tests.
        /// </summary>
        private int round;
        /// <summary>
        /// Earliest time the next spawn may start.
        /// </summary>
        private float boutAt;
        /// <summary>
        /// Earliest time the crowd may cheer again, keeping cheers at least 1.2 s apart.
        /// </summary>
        private float nextCheer;
        /// <summary>
        /// Each Later call pushes this to one second ahead, so when two spawns are queued together
        /// both wait on the later deadline.
        /// </summary>
        private float pendingAt;
        internal static bool Active
        {
            get { return Current != null && Current.round > 0; }
        }

        /// <summary>
        /// Reads false on an idle ring even if the flag was left set.
        /// </summary>
        internal static bool HafdisBout
        {
            get { return Active && Current.hafdisBout; }
        }

        internal static readonly string[] BoutMusic = { "boss_eikthyr" };
        internal static readonly string[] ChampionMusic = { "boss_frozenking" };
        internal static readonly string[] HafdisMusic = { "boss_moder", "boss_bonemass" };

        /// <summary>
        /// Returns null while idle or while Hafdís waits for the player to walk in. Rounds 1 and 2
        /// get the bout track, round 3 the champion track, and the Hafdís bout its own pair.
        /// </summary>
        internal static string[] Music
        {
            get
            {
                if (!Active || Current.waitingForYou)
                {
                    return null;
                }
                if (!Current.hafdisBout)
                {
                    return Current.round < 3 ? BoutMusic : ChampionMusic;
                }
                return HafdisMusic;
            }
        }

        /// <summary>
        /// Set only for the Hafdís bout. She spawns and stands idle, and the fight begins when the
        /// player comes within 12 m of the centre.
        /// </summary>
        private bool waitingForYou;
        /// <summary>
        /// Whether the ringmaster's call has already been shouted in this Hafdís bout. It fires
        /// once, when the player first comes within 32 m after she has spawned.
        /// </summary>
        private bool calledIn;

        /// <summary>
        /// Hair colour given to Hafdís after she spawns, replacing the one Fighter sets for model
        /// 1.
        /// </summary>
        internal static readonly Vector3 HafdisHair = new Vector3(1f, 0.9f, 0.62f);

        /// <summary>
        /// Ring centre in the ring object's local space, x then z. The height comes from
        /// IsletBuilder.SkyGround at that spot.
        /// </summary>
        private static readonly Vector2 Ring = new Vector2(40f, 6f);

        /// <summary>
        /// One row of helmet, chest and legs per tier, indexed by the tier clamped to 0..7. Fighter
        /// reads entries 0, 1 and 2 in that order.
        /// </summary>
        internal static readonly string[][] Armour =
        {
            new[] { "HelmetLeather", "ArmorLeatherChest", "ArmorLeatherLegs" },
            new[] { "HelmetTrollLeather", "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs" },
            new[] { "HelmetBronze", "ArmorBronzeChest", "ArmorBronzeLegs" },
            new[] { "HelmetIron", "ArmorIronChest", "ArmorIronLegs" },
            new[] { "HelmetDrake", "ArmorWolfChest", "ArmorWolfLegs" },
            new[] { "HelmetPadded", "ArmorPaddedCuirass", "ArmorPaddedGreaves" },
            new[] { "HelmetCarapace", "ArmorCarapaceChest", "ArmorCarapaceLegs" },
            new[] { "HelmetFlametal", "ArmorFlametalChest", "ArmorFlametalLegs" }
        };

        /// <summary>
        /// Cape per tier, indexed directly by Tier(), whose result is 0 to 7.
        /// </summary>
        private static readonly string[] Capes = { "CapeDeerHide", "CapeDeerHide", "CapeTrollHide", "CapeTrollHide", "CapeWolf", "CapeLox", "CapeFeather", "CapeAsh" };

        /// <summary>
        /// Each row lists candidates best first. Pick returns the first one ObjectDB knows, so
        /// later entries act as fallbacks.
        /// </summary>
        private static readonly string[][] Swords =
        {
            new[] { "SwordBronze" },
            new[] { "SwordBronze" },
            new[] { "SwordBronze" },
            new[] { "SwordIron" },
            new[] { "SwordSilver" },
            new[] { "SwordBlackmetal" },
            new[] { "SwordMistwalker", "SwordBlackmetal" },
            new[] { "SwordNiedhogg", "SwordMistwalker", "SwordBlackmetal" }
        };

        private static readonly string[][] Shields =
        {
            new[] { "ShieldWood" },
            new[] { "ShieldBronzeBuckler", "ShieldWood" },
            new[] { "ShieldBronzeBuckler" },
            new[] { "ShieldBanded" },
            new[] { "ShieldSilver" },
            new[] { "ShieldBlackmetal" },
            new[] { "ShieldCarapace", "ShieldBlackmetal" },
            new[] { "ShieldFlametal", "ShieldCarapace", "ShieldBlackmetal" }
        };

        private static readonly string[][] Axes =
        {
            new[] { "AxeFlint" },
            new[] { "AxeBronze" },
            new[] { "AxeBronze" },
            new[] { "AxeIron" },
            new[] { "AxeIron" },
            new[] { "AxeBlackMetal", "AxeIron" },
            new[] { "AxeJotunBane", "AxeBlackMetal" },
            new[] { "AxeBerzerkr", "AxeJotunBane", "AxeBlackMetal" }
        };

        private static readonly string[][] Polearms =
        {
            new[] { "AtgeirBronze" },
            new[] { "AtgeirBronze" },
            new[] { "AtgeirBronze" },
            new[] { "AtgeirIron" },
            new[] { "AtgeirIron" },
            new[] { "AtgeirBlackmetal" },
            new[] { "AtgeirHimminAfl", "AtgeirBlackmetal" },
            new[] { "AtgeirHimminAfl", "AtgeirBlackmetal" }
        };

        /// <summary>
        /// Two-handed weapons for the round-three champion.
        /// </summary>
        internal static readonly string[][] Great =
        {
            new[] { "Battleaxe" },
            new[] { "Battleaxe" },
            new[] { "Battleaxe" },
            new[] { "Battleaxe" },
            new[] { "BattleaxeCrystal", "Battleaxe" },
            new[] { "BattleaxeCrystal", "Battleaxe" },
            new[] { "THSwordKrom", "BattleaxeCrystal" },
            new[] { "THSwordSlayer", "THSwordKrom", "BattleaxeCrystal" }
        };

        /// <summary>
        /// Base health per tier, scaled per bout: round one uses it as is, each round-two fighter
        /// gets 0.7 times, the champion 2.5 times and Hafdís 2.2 times. At tier 3 that gives 400,
        /// 280 each, 1000 and 880.
        /// </summary>
        internal static readonly float[] Health = { 120f, 180f, 260f, 400f, 600f, 850f, 1200f, 1700f };

        /// <summary>
        /// Hafdís's right-hand weapon per tier; RoundShields supplies her left hand.
        /// </summary>
        private static readonly string[][] Spears =
        {
            new[] { "SpearFlint" },
            new[] { "SpearBronze", "SpearFlint" },
            new[] { "SpearBronze" },
            new[] { "SpearElderbark", "SpearBronze" },
            new[] { "SpearWolfFang", "SpearElderbark" },
            new[] { "SpearWolfFang" },
            new[] { "SpearCarapace", "SpearWolfFang" },
            new[] { "SpearSplitner", "SpearCarapace", "SpearWolfFang" }
        };

        private static readonly string[][] RoundShields =
        {
            new[] { "ShieldWood" },
            new[] { "ShieldBronzeBuckler", "ShieldWood" },
            new[] { "ShieldBronzeBuckler" },
            new[] { "ShieldBanded" },
            new[] { "ShieldSerpentscale", "ShieldSilver" },
            new[] { "ShieldSerpentscale" },
            new[] { "ShieldSerpentscale" },
            new[] { "ShieldSerpentscale", "ShieldFlametal" }
        };

        /// <summary>
        /// Starts the Hafdís bout as round 1 with waitingForYou set, so Update spawns her after 6 s
        /// and holds the fight until the player walks in. The call is ignored while a duel is
        /// running.
        /// </summary>
        internal void BeginHafdis()
        {
            if (Active)
            {
                return;
            }
            if (ValhallaPeople.Current != null)
            {
                // Passes true as a bout opens; Stop passes false when it ends.
                ValhallaPeople.Current.RingCleared(true);
            }
            hafdisBout = true;
            waitingForYou = true;
            calledIn = false;
            round = 1;
            boutAt = Time.time + 6f;
            lastHealth = -1f;
            Message("$iov_t5_wait");
            Plugin.Debug("T5: Hafdís waits in the ring");
        }

        void Awake()
        {
            Current = this;
        }

        void OnDestroy()
        {
            // Stop runs first, so owned fighters are destroyed and ValhallaPeople is told the ring
            // is free. Current is cleared only if no newer instance has replaced it.
            Stop();
            if (Current == this)
            {
                Current = null;
            }
        }

        /// <summary>
        /// Returns true when someone else is using the ring: either a living duel fighter bound to
        /// another player within 30 m of the centre, or another living player within 11 m. Returns
        /// false without a local player or a ring.
        /// </summary>
        internal static bool RingTaken()
        {
            Player me = Player.m_localPlayer;
            if (me == null || Current == null)
            {
                return false;
            }
            Vector3 at = Current.RingCentre;
            long mine = me.GetPlayerID();
            foreach (EinherjarFighter fighter in EinherjarFighter.Duelling)
            {
                if (fighter == null || fighter.Body == null || fighter.Body.IsDead())
                {
                    continue;
                }
                long duel = fighter.DuelFor;
                // A DuelFor of 0 means the fighter is bound to no player, so it does not count.
                if (duel != 0 && duel != mine && Utils.DistanceXZ(fighter.transform.position, at) < 30f)
                {
                    return true;
                }
            }
            foreach (Player other in Player.GetAllPlayers())
            {
                if (other != null && other != me && !other.IsDead() && Utils.DistanceXZ(other.transform.position, at) < RingRadius + 1f)
                {
                    return true;
                }
            }
            return false;
        }

        private Vector3 RingCentre
        {
            get { return transform.TransformPoint(new Vector3(Ring.x, IsletBuilder.SkyGround(Ring.x, Ring.y), Ring.y)); }
        }

        /// <summary>
        /// Starts the three-round duel at round from, clamped to 1..3, so Begin(5) starts at round
        /// 3. The call is ignored while a duel is running.
        /// </summary>
        internal void Begin(int from = 1)
        {
            if (Active)
            {
                return;
            }
            if (ValhallaPeople.Current != null)
            {
                ValhallaPeople.Current.RingCleared(true);
            }
            Next(Mathf.Clamp(from, 1, 3));
            Plugin.Debug("Duel: begun, at the tier of " + Tier() + " bosses beaten");
        }

        /// <summary>
        /// Sets the round and the time its spawn may start (5 s for round 1, 6 s otherwise), then
        /// shows the round's message. Resetting lastHealth stops the new fighters' full health
        /// being compared with the previous round's.
        /// </summary>
        private void Next(int r)
        {
            round = r;
            boutAt = Time.time + (r == 1 ? 5f : 6f);
            lastHealth = -1f;
            Message(r == 1 ? "$iov_duel_round1" : (r == 2 ? "$iov_duel_round2" : "$iov_duel_round3"));
        }

        /// <summary>
        /// Called after round 3 is won. endAt gives 5 s before Update calls Stop, which removes the
        /// fighters.
        /// </summary>
        private void Win()
        {
            Message("$iov_duel_won");
            ValhallaSpeaker.Shout(5, "$iov_ringmaster_won");
            Story.Set(WonKey);
            if (ValhallaPeople.Current != null)
            {
                ValhallaPeople.Current.CaptainsArrive();
            }
            endAt = Time.time + 5f;
            Plugin.Debug("Duel: won");
        }

        /// <summary>
        /// Ends the bout with the message why and makes every fighter still present yield. Calls
        /// while idle or after an outcome is already set do nothing.
        /// </summary>
        internal void Lose(string why)
        {
            if (!Active || endAt > 0f)
            {
                return;
            }
            Message(why);
            foreach (Character fighter in fighters)
            {
                if (fighter == null)
                {
                    continue;
                }
                EinherjarFighter shade = fighter.GetComponent<EinherjarFighter>();
                if (shade != null)
                {
                    shade.Yield(false);
                }
            }
            endAt = Time.time + 4f;
            Plugin.Debug("Duel: lost (" + why + ")");
        }

        /// <summary>
        /// Returns the ring to idle. It is called when the wait after an outcome ends, when the
        /// local player is gone or dead, and from OnDestroy.
        /// </summary>
        internal void Stop()
        {
            // The body is the owner's to delete.
            foreach (Character fighter in fighters)
            {
                if (fighter != null && fighter.GetComponent<ZNetView>() != null && fighter.GetComponent<ZNetView>().IsOwner() && ZNetScene.instance != null)
                {
                    ZNetScene.instance.Destroy(fighter.gameObject);
                }
            }
            fighters.Clear();
            gaveIn.Clear();
            pending.Clear();
            // The round is still set at this point, so ValhallaPeople is told only when a duel was
            // actually running.
            if (round > 0 && ValhallaPeople.Current != null)
            {
                ValhallaPeople.Current.RingCleared(false);
            }
            // After a loss or an abandoned Hafdís bout, she is sent away and the witnesses
            // dismissed. Once her win key is set this step is skipped.
            if (hafdisBout && ValhallaPeople.Current != null && !Story.Key(HafdisWonKey))
            {
                ValhallaPeople.Current.HafdisAway(false, 0f);
                ValhallaPeople.Current.Witnesses(false);
            }
            hafdisBout = waitingForYou = false;
            round = 0;
            endAt = -1f;
            outsideSince = -1f;
        }

        /// <summary>
        /// Sets both story keys. When ValhallaPeople and her EinherjarFighter are present, the
        /// ceremony runs and the duel stays open for up to 300 s; otherwise Stop follows in 11 s.
        /// </summary>
        private void HafdisWon(Character her)
        {
            Message("$iov_t5_won");
            Story.Set(HafdisWonKey);
            Story.Set("iovvalhalladone");
            EinherjarFighter shade = her != null ? her.GetComponent<EinherjarFighter>() : null;
            if (ValhallaPeople.Current != null && shade != null)
            {
                shade.ceremony = true;
                endAt = Time.time + 300f;
                ValhallaPeople.Current.Ceremony(her);
            }
            else
            {
                endAt = Time.time + 11f;
            }
            Plugin.Debug("T5: Hafdís yielded");
        }

        private static void Message(string text)
        {
            if (MessageHud.instance != null)
            {
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text, 0, null, false, true);
            }
        }

        /// <summary>
        /// Drives the duel each frame while Active, in this order: stop if the player is gone or
        /// dead, wait out endAt, handle the Hafdís waiting phase, check for fleeing and low health,
        /// run queued spawns, spawn when due, then read the fighters to decide whether the round
        /// goes on, restarts or is over.
        /// </summary>
        void Update()
        {
            if (!Active)
            {
                return;
            }
            Player me = Player.m_localPlayer;
            if (me == null || me.IsDead())
            {
                Stop();
                return;
            }
            // Once an outcome is set, nothing else runs until the wait ends.
            if (endAt > 0f)
            {
                if (Time.time >= endAt)
                {
                    Stop();
                }
                return;
            }
            Vector3 centre = RingCentre;
            // Waiting phase of the Hafdís bout. She is spawned and idle, and no flee or health
            // checks apply yet.
            if (waitingForYou)
            {
                if (pending.Count > 0)
                {
                    if (Time.time >= pendingAt)
                    {
                        foreach (Action step in pending)
                        {
                            step();
                        }
                        pending.Clear();
                    }
                    return;
                }
                // Her spawn is queued when no fighter exists and the 6 s delay set by BeginHafdis
                // has passed.
                if (fighters.Count == 0 && Time.time >= boutAt)
                {
                    Spawn(me, centre);
                    return;
                }
                float walked = Utils.DistanceXZ(me.transform.position, centre);
                if (!calledIn && fighters.Count > 0 && walked < 32f)
                {
                    calledIn = true;
                    ValhallaSpeaker.Shout(5, "$iov_t5_ringmaster");
                }
                // The fight starts only when she has spawned and the player is within 12 m of the
                // centre.
                if (walked > RingRadius + 2f || fighters.Count == 0)
                {
                    return;
                }
                waitingForYou = false;
                foreach (Character fighter in fighters)
                {
                    // Every fighter is released from waiting and pointed at the player.
                    EinherjarFighter shade = fighter != null ? fighter.GetComponent<EinherjarFighter>() : null;
                    if (shade != null)
                    {
                        shade.Fight();
                    }
                    // Looking at the player IS targeting them: the native AI fights what it sees.
                    EyesOn(fighter, me);
                }
                if (ValhallaPeople.Current != null)
                {
                    ValhallaPeople.Current.Witnesses(true);
                }
                Message("$iov_t5_bout");
                Plugin.Debug("T5: Hafdís's bout begins");
                return;
            }
            // The player may stand up to 12.5 m from the centre. Beyond that the timer starts, and
            // the loss comes on the first frame more than 2 s later.
            bool standing = Utils.DistanceXZ(me.transform.position, centre) <= RingRadius + 2.5f;
            if (standing)
            {
                outsideSince = -1f;
            }
            else if (outsideSince < 0f)
            {
                outsideSince = Time.time;
            }
            else if (Time.time - outsideSince > 2f)
            {
                Lose("$iov_duel_fled");
                return;
            }
            // Dropping under 10% of max health loses the duel, for example under 15 with 150 max.
            if (me.GetHealth() < me.GetMaxHealth() * 0.1f)
            {
                Lose("$iov_duel_lost");
                return;
            }
            if (pending.Count > 0)
            {
                if (Time.time >= pendingAt)
                {
                    foreach (Action step in pending)
                    {
                        step();
                    }
                    pending.Clear();
                    // Marks the arrival, so the facing window below starts from now.
                    cameAt = Time.time;
                }
                return;
            }
            if (fighters.Count == 0)
            {
                if (Time.time >= boutAt)
                {
                    Spawn(me, centre);
                }
                return;
            }
            bool dropped = false;
            // Target reminders go out at most every 0.5 s rather than every frame.
            bool remind = Time.time >= nextRemind;
            if (remind)
            {
                nextRemind = Time.time + 0.5f;
            }
            float health = 0f;
            bool fighting = false;
            foreach (Character fighter in fighters)
            {
                // Unity's == reports destroyed objects as null. A true null reference, or a
                // destroyed fighter never recorded as yielded, counts as a fighter that left
                // unfinished.
                if (fighter == null)
                {
                    if (ReferenceEquals(fighter, null) || !gaveIn.Contains(fighter.GetInstanceID()))
                    {
                        dropped = true;
                    }
                    continue;
                }
                health += fighter.GetHealth();
                EinherjarFighter shade = fighter.GetComponent<EinherjarFighter>();
                // The ID is recorded while the fighter still exists, so it can be matched after
                // the fighter is destroyed.
                if (shade != null && shade.yielded)
                {
                    gaveIn.Add(fighter.GetInstanceID());
                }
                if (shade != null && !shade.yielded)
                {
                    fighting = true;
                    if (remind)
                    {
                        EyesOn(fighter, me);
                    }
                    // For a few seconds after they come in they face the player.
                    if (Time.time - cameAt < 2.5f && !fighter.InAttack())
                    {
                        // The turn is flattened to XZ and skipped when the two overlap, since a
                        // zero vector cannot be normalised. Attacking fighters are left alone so
                        // their swing is not turned.
                        Vector3 toward = me.transform.position - fighter.transform.position;
                        toward.y = 0;
                        if (toward.sqrMagnitude > 0.01f)
                        {
                            fighter.SetLookDir(toward.normalized);
                        }
                    }
                }
            }
            // A drop of more than 0.5 in summed health since the last frame counts as a hit: 400
            // to 385 cheers, 400 to 399.8 does not.
            if (lastHealth >= 0f && health < lastHealth - 0.5f && Time.time >= nextCheer && ValhallaPeople.Current != null)
            {
                ValhallaPeople.Current.Cheer();
                nextCheer = Time.time + 1.2f;
            }
            lastHealth = health;
            // Any fighter not yet yielded keeps the round going.
            if (fighting)
            {
                return;
            }
            // A fighter is gone without having yielded, so the same round respawns 3 s later.
            if (dropped)
            {
                fighters.Clear();
                gaveIn.Clear();
                boutAt = Time.time + 3f;
                Plugin.Log.LogWarning("Duel: a fighter was gone before it yielded; bout " + round + " begins again");
                return;
            }
            // Every fighter has yielded. fighters[0] is the first one spawned, which in the Hafdís
            // bout is her.
            Character champion = fighters.Count > 0 ? fighters[0] : null;
            fighters.Clear();
            gaveIn.Clear();
            if (hafdisBout)
            {
                HafdisWon(champion);
                return;
            }
            if (round >= 3)
            {
                Win();
                return;
            }
            // Between rounds the player regains 35% of max health, for example 35 of 100, before
            // the next round is set.
            me.Heal(me.GetMaxHealth() * 0.35f);
            Next(round + 1);
        }

        // The tier is how far the player has come, one step per boss beaten.
        internal static int Tier()
        {
            if (ZoneSystem.instance == null)
            {
                return 0;
            }
            // beaten takes the index plus one of the last key found, not a count: with only
            // defeated_bonemass set the result is 3. The result runs from 0 to 7, matching the
            // eight-row tables.
            string[] vanilla = { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader" };
            int beaten = 0;
            for (int i = 0; i < vanilla.Length; i++)
            {
                if (ZoneSystem.instance.GetGlobalKey(vanilla[i]))
                {
                    beaten = i + 1;
                }
            }
            return beaten;
        }

        /// <summary>
        /// Points a fighter's MonsterAI at the player by writing its private target fields through
        /// Harmony's Traverse and calling SetAlerted(true). Does nothing when the fighter has no
        /// MonsterAI or the player is null.
        /// </summary>
        private static void EyesOn(Character fighter, Player player)
        {
            MonsterAI ai = fighter != null ? fighter.GetComponent<MonsterAI>() : null;
            if (ai == null || player == null)
            {
                return;
            }
            Traverse re = Traverse.Create(ai);
            re.Field("m_targetCreature").SetValue(player);
            re.Field("m_lastKnownTargetPos").SetValue(player.transform.position);
            re.Method("SetAlerted", new[] { typeof(bool) }).GetValue(new object[] { true });
        }

        /// <summary>
        /// Queues this round's opponents 7.5 m from the centre along the ring's forward direction,
        /// or on the opposite side if the player is within 2.5 m of that spot. Round 1 brings one
        /// fighter, round 2 two fighters 2.2 m either side of that point, round 3 one champion, and
        /// the Hafdís bout her alone. Each appears through Later, a second after its light beam.
        /// </summary>
        private void Spawn(Player player, Vector3 centre)
        {
            int tier = Tier();
            Vector3 toward = transform.TransformDirection(Vector3.forward);
            toward.y = 0f;
            toward.Normalize();
            if (Utils.DistanceXZ(player.transform.position, centre + toward * 7.5f) < 2.5f)
            {
                toward = -toward;
            }
            if (hafdisBout)
            {
                Vector3 where = centre + toward * 7.5f;
                Later(where, delegate
                {
                    Character her = Fighter("IoV_HafdisDuelist", where, player, tier, Health[tier] * 2.2f, model: 1,
                        right: Pick(Spears, tier), left: Pick(RoundShields, tier), hair: "Hair20", beard: "", cape: "CapeFeather", armour: new[] { "", "ArmorCarapaceChest", "ArmorCarapaceLegs" });
                    EinherjarFighter hafdis = her != null ? her.GetComponent<EinherjarFighter>() : null;
                    if (hafdis != null)
                    {
                        hafdis.hafdis = true;
                        hafdis.echoPierce = 25f + 12f * tier;
                        // She takes the waiting state at the moment she appears, and Update calls
                        // Fight on her when the player walks in.
                        hafdis.waiting = waitingForYou;
                    }
                    if (her != null && waitingForYou)
                    {
                        // While she waits, she is not flagged as a boss.
                        her.m_boss = false;
                    }
                    VisEquipment look = her != null ? her.GetComponent<VisEquipment>() : null;
                    if (look != null)
                    {
                        look.SetHairColor(HafdisHair);
                    }
                });
            }
            else if (round == 1)
            {
                Vector3 whereA = centre + toward * 7.5f;
                Later(whereA, delegate
                {
                    Character a = Fighter(PrefabName(false), whereA, player, tier, Health[tier], model: 0,
                        right: Pick(Swords, tier), left: Pick(Shields, tier), hair: "Hair5", beard: "Beard3", cape: Capes[tier]);
                    EinherjarFighter shade = a != null ? a.GetComponent<EinherjarFighter>() : null;
                    if (shade != null)
                    {
                        shade.QuickerSoon(1f, 1.2f);
                    }
                });
            }
            else
            {
                Vector3 side = Vector3.Cross(Vector3.up, toward);
                if (round == 2)
                {
                    Vector3 one = centre + toward * 7.5f + side * 2.2f;
                    Vector3 other = centre + toward * 7.5f - side * 2.2f;
                    Later(one, delegate { Fighter(PrefabName(false), one, player, tier, Health[tier] * 0.7f, 0,
                        Pick(Axes, tier), Pick(Shields, tier), "Hair9", "Beard7", Capes[tier]); });
                    Later(other, delegate { Fighter(PrefabName(false), other, player, tier, Health[tier] * 0.7f, 1,
                        Pick(Polearms, tier), "", "Hair14", "", Capes[tier]); });
                }
                else
                {
                    Vector3 where = centre + toward * 7.5f;
                    Later(where, delegate
                    {
                        // The champion's armour is at least tier 6 regardless of progress, while
                        // its weapon and health follow the real tier.
                        Character giant = Fighter(PrefabName(true), where, player, Math.Max(tier, 6), Health[tier] * 2.5f, model: 0,
                            right: Pick(Great, tier), left: "", hair: "Hair8", beard: "Beard10", cape: "CapeWolf");
                        EinherjarFighter shade = giant != null ? giant.GetComponent<EinherjarFighter>() : null;
                        if (shade != null)
                        {
                            shade.slamDamage = 25f + 18f * tier;
                        }
                    });
                }
            }
            // The count is logged before the queued spawns have run.
            Plugin.Debug("Duel: bout " + round + ", " + pending.Count + " coming into the ring (tier " + tier + ")");
        }

        /// <summary>
        /// Shows a light beam at the spot and queues make. Each call resets pendingAt to one second
        /// from now.
        /// </summary>
        private void Later(Vector3 at, Action make)
        {
            LightBeam.Over(at, 3.4f, 1.8f, 0.9f, 2.2f, true);
            pending.Add(make);
            pendingAt = Time.time + 1f;
        }

        /// <summary>
        /// Earliest time of the next targeting reminder in Update.
        /// </summary>
        private float nextRemind;
        private static string PrefabName(bool champion)
        {
            return champion ? "IoV_EinherjarChampion" : "IoV_Einherjar";
        }

        /// <summary>
        /// Clamps tier into the table and returns the first candidate ObjectDB has a prefab for, or
        /// an empty string when none matches or ObjectDB is not loaded. For example, Swords at tier
        /// 7 tries SwordNiedhogg, then SwordMistwalker, then SwordBlackmetal.
        /// </summary>
        internal static string Pick(string[][] table, int tier)
        {
            foreach (string candidate in table[Mathf.Clamp(tier, 0, table.Length - 1)])
            {
                if (ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(candidate) != null)
                {
                    return candidate;
                }
            }
            return "";
        }

        /// <summary>
        /// Spawns one opponent by briefly dressing the prefab itself. The prefab's Humanoid gets
        /// the chosen items as m_defaultItems plus the hair and beard names, the prefab is
        /// instantiated so the copy starts with them, and the default items are emptied again. Logs
        /// and returns null if the prefab or its Humanoid is missing.
        /// </summary>
        private Character Fighter(string prefabName, Vector3 at, Player player, int armourTier, float health,
            int model, string right, string left, string hair, string beard, string cape, string[] armour = null)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
            Humanoid template = prefab != null ? prefab.GetComponent<Humanoid>() : null;
            if (template == null)
            {
                Plugin.Log.LogWarning("Duel: no " + prefabName);
                return null;
            }
            List<GameObject> gear = new List<GameObject>();
            if (armour == null)
            {
                // Without an explicit armour set, the tier row is used. Hafdís passes her own set
                // with an empty helmet slot.
                armour = Armour[Mathf.Clamp(armourTier, 0, Armour.Length - 1)];
            }
            string[] outfit = { right, left, armour[0], armour[1], armour[2], cape };
            foreach (string name in outfit)
            {
                // Empty names and names ObjectDB does not know are dropped, so a fighter may spawn
                // with fewer items.
                GameObject item = string.IsNullOrEmpty(name) || ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(name);
                if (item != null)
                {
                    gear.Add(item);
                }
            }
            template.m_defaultItems = gear.ToArray();
            Traverse.Create(template).Field("m_hairItem").SetValue(hair ?? "");
            Traverse.Create(template).Field("m_beardItem").SetValue(beard ?? "");
            // What they look at on the way in is the player.
            Vector3 face = player.transform.position - at;
            face.y = 0;
            // The copy is raised 0.3 m above the ground point. When the player stands on the spot,
            // the zero direction is replaced by world forward.
            GameObject instance = UnityEngine.Object.Instantiate(prefab, at + Vector3.up * 0.3f, Quaternion.LookRotation(face.sqrMagnitude > 0.01f ? face : Vector3.forward));
            // Emptied again once the copy exists, so the prefab does not keep this fighter's gear.
            template.m_defaultItems = new GameObject[0];
            Character clone = instance.GetComponent<Character>();
            clone.SetMaxHealth(health);
            clone.SetHealth(health);
            EinherjarFighter fighter = instance.GetComponent<EinherjarFighter>();
            if (fighter != null)
            {
                fighter.modelWanted = model;
                fighter.hairWanted = hair ?? "";
                fighter.beardWanted = beard ?? "";
                fighter.For(player);
            }
            VisEquipment look = instance.GetComponent<VisEquipment>();
            if (look != null)
            {
                look.SetModel(model);
                // Model 1 gets a lighter hair colour than model 0. Hafdís's own colour is applied
                // afterwards in Spawn.
                look.SetHairColor(model == 1 ? new Vector3(0.85f, 0.7f, 0.45f) : new Vector3(0.4f, 0.27f, 0.17f));
                look.SetSkinColor(Vector3.one * 0.95f);
            }
            EyesOn(clone, player);
            // Added only after a successful spawn, so a missing prefab leaves fighters empty and
            // Update queues the spawn again once boutAt has passed.
            fighters.Add(clone);
            Plugin.Debug("Duel: " + prefabName + " with " + right + (left != "" ? " and " + left : "") + ", " + health.ToString("F0") + " health");
            return clone;
        }
    }

    /// <summary>
    /// Harmony patches that stop a duel fighter and any player other than its own from fighting
    /// each other. They act only while EinherjarFighter.Duelling lists at least one fighter.
    /// </summary>
    static class DuelRules
    {
        /// <summary>
        /// True only when a is a non-player fighter listed in EinherjarFighter.Duelling, b is a
        /// Player, and a's DuelFor is non-zero and differs from b's player ID.
        /// </summary>
        private static bool Stranger(Character a, Character b)
        {
            Player duelled = b as Player;
            if (duelled == null || a == null || a is Player)
            {
                return false;
            }
            EinherjarFighter shade = a.GetComponent<EinherjarFighter>();
            if (shade == null || !EinherjarFighter.Duelling.Contains(shade))
            {
                return false;
            }
            long mine = shade.DuelFor;
            return mine != 0 && mine != duelled.GetPlayerID();
        }

        /// <summary>
        /// Harmony passes IsEnemy's two arguments as __0 and __1. They are checked both ways, so
        /// neither side treats the other as an enemy.
        /// </summary>
        [HarmonyPatch(typeof(BaseAI), "IsEnemy", new[] { typeof(Character), typeof(Character) })]
        static class Foes
        {
            // Returning true runs the original IsEnemy; setting __result to false and returning
            // false skips it.
            static bool Prefix(Character __0, Character __1, ref bool __result)
            {
                if (EinherjarFighter.Duelling.Count == 0)
                {
                    return true;
                }
                if (!Stranger(__0, __1) && !Stranger(__1, __0))
                {
                    return true;
                }
                __result = false;
                return false;
            }
        }

        /// <summary>
        /// Drops a hit before Character.RPC_Damage applies it when attacker and target are a duel
        /// fighter and a player not its own, in either direction. A hit with no attacker passes,
        /// since Stranger returns false for null.
        /// </summary>
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        static class Blows
        {
            static bool Prefix(Character __instance, HitData hit)
            {
                if (EinherjarFighter.Duelling.Count == 0 || hit == null)
                {
                    return true;
                }
                Character attacker = hit.GetAttacker();
                return !Stranger(attacker, __instance) && !Stranger(__instance, attacker);
            }
        }
    }
}
