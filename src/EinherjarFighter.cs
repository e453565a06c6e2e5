/*
 * Turns clones of the player prefab into fighting creatures and drives them frame by frame.
 * Register builds five prefabs through Make, which copies the Player's Humanoid fields onto a
 * fresh Humanoid, strips the other behaviours, and adds a MonsterAI and this component. Each live
 * instance joins one of two static registries in Awake. Update then picks a single behaviour per
 * frame from its flags: sparring against another battle fighter, the champion's heavy slam,
 * waiting, the feather cast, or the yielded kneel and departure. Bout, slot, gear and looks travel
 * on the object's ZDO, and two Harmony prefixes hide health bars and turn lethal damage into a
 * yield.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace IslandsOfValheim
{
    /// <summary>One of the Einherjar of Valhöll, there to take You apart.
    ///
    /// They are the player's own body: the vanilla player object, cloned,
    /// made a creature, and set to fight.
    /// </summary>
    internal class EinherjarFighter : MonoBehaviour
    {
        internal const string PrefabName = "IoV_Einherjar";

        /// <summary>Guarding for a moment, now and then, so that a blow is not again a certainty.</summary>
        private const float GuardChance = 0.55f;
        /// <summary>
        /// Seconds a chosen guard lasts, and the distance within which a foe's swing can prompt
        /// one; Spar reads both.
        /// </summary>
        private const float GuardHold = 0.9f;
        private const float GuardReach = 3.6f;

        /// <summary>How often Hafdís casts again.</summary>
        private const float EchoEvery = 14f;
        /// <summary>Seconds between her mark and the feather falling, to sidestep.</summary>
        private const float EchoWarning = 1.6f;
        /// <summary>
        /// Pierce damage of each falling feather in Echo; unlike the other echo settings this is an
        /// instance field rather than a constant.
        /// </summary>
        internal float echoPierce = 30f;

        /// <summary>How long before the feathers fall the mark stops following the player.</summary>
        private const float EchoHold = 0.45f;

        /// <summary>
        /// Height above the mark at which each feather starts.
        /// </summary>
        private const float EchoHeight = 8f;

        /// <summary>
        /// Radius of the circle around the mark that the feathers' start points are scattered in.
        /// </summary>
        private const float EchoSpread = 0.6f;
        /// <summary>
        /// Number of feathers in one cast.
        /// </summary>
        private const int EchoFeathers = 4;

        internal const string ChampionPrefab = "IoV_EinherjarChampion";

        internal const string HafdisPrefab = "IoV_HafdisDuelist";

        internal const string AllyPrefab = "IoV_StarkadrAlly";

        internal const string BattlePrefab = "IoV_EinherjarBattle";

        /// <summary>Starkaðr's one heavy blow.</summary>
        private float nextSlam = -1f;
        /// <summary>
        /// Seconds from the start of the wind-up to the swing, and the horizontal radius around
        /// slamCentre within which the shock hurts the player.
        /// </summary>
        private const float SlamWindUp = 1.4f;
        private const float SlamReach = 5f;
        /// <summary>
        /// Blunt damage of the slam. While it is zero or less, Update never runs Champion for this
        /// fighter.
        /// </summary>
        internal float slamDamage;
        /// <summary>
        /// Time the wind-up ends and time the shock lands; -1 means that phase is not running.
        /// </summary>
        private float slamAt = -1f;
        private float shockAt = -1f;
        private Light slamGlow;
        private Vector3 slamCentre;
        /// <summary>
        /// Hair and beard item names to show. Looks does nothing at all while modelWanted is
        /// negative.
        /// </summary>
        internal string hairWanted = "";

        internal string beardWanted = "";

        /// <summary>
        /// ZDO keys that carry duel and battle data to other peers. Numbers stored under the slot,
        /// bout and model keys are shifted up by one, so a missing key's default of 0 reads back as
        /// -1.
        /// </summary>
        private const string DuelForKey = "IoV_DuelFor";
        private const string SlotKey = "IoV_BattleSlot";
        private const string BoutKey = "IoV_Bout";
        private const string OverKey = "IoV_BoutOver";
        private const string GearKey = "IoV_BattleGear";
        private const string HairKey = "IoV_BattleHair";
        private const string BeardKey = "IoV_BattleBeard";
        private const string ModelKey = "IoV_BattleModel";

        /// <summary>
        /// Spar's modes: moving sideways at a distance, walking in to strike, follow-up swings, and
        /// stepping back.
        /// </summary>
        private const int Circling = 0;
        private const int Closing = 1;
        private const int Striking = 2;
        private const int Backing = 3;

        /// <summary>
        /// Spar keeps about 2.7 m from its foe while circling or backing, and closing stops to
        /// attack at 1.85 m or nearer.
        /// </summary>
        private const float HoldAt = 2.7f;
        private const float StrikeAt = 1.85f;

        /// <summary>
        /// Delay between the slam swing starting and the shock landing.
        /// </summary>
        private const float SlamLands = 0.6f;

        /// <summary>
        /// Stable hash of the Wet status effect name; every feather hit carries it.
        /// </summary>
        private static readonly int wet = StringExtensionMethods.GetStableHashCode("Wet");

        /// <summary>
        /// Live fighters that are neither battle nor ally, added in Awake and removed in OnDestroy.
        /// </summary>
        internal static readonly HashSet<EinherjarFighter> Duelling = new HashSet<EinherjarFighter>();
        /// <summary>
        /// Battle fighters keyed by their Character. Spar searches this for a foe and reads it to
        /// find the foe's own fighter.
        /// </summary>
        internal static readonly Dictionary<Character, EinherjarFighter> Battle = new Dictionary<Character, EinherjarFighter>();
        /// <summary>
        /// Reflection handles for Character's m_blocking flag and for object.MemberwiseClone, used
        /// by Raise and Quicker.
        /// </summary>
        private static readonly FieldInfo raised = AccessTools.Field(typeof(Character), "m_blocking");
        private static readonly MethodInfo copyOf = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Public, so a value set on a prefab in Register is serialized into each instance Unity
        /// makes from it, and Awake can read it.
        /// </summary>
        public bool ally;
        /// <summary>
        /// Set once by Yield and never cleared here; it stops every fighting branch in Update.
        /// </summary>
        internal bool yielded;
        private float yieldedAt;
        private Character body;
        private MonsterAI ai;
        public bool battle;
        internal bool gone;
        /// <summary>
        /// Foes treats a fighter as out of play until Time.time reaches this.
        /// </summary>
        internal float returningUntil;
        private ZNetView keptBy;
        /// <summary>
        /// Point Spar pulls the fighter back toward when it drifts more than 3.5 m away; a zero
        /// vector turns the pull off.
        /// </summary>
        internal Vector3 centre;
        private int mode;
        private float modeUntil;
        private float sideUntil;
        private int swingsLeft;
        private bool foeSwinging;
        private Character foe;
        private float soonLeast;
        private float soonMost;
        /// <summary>
        /// These flags choose Update's branch: waiting holds still facing the player, hafdis runs
        /// the feather cast, and ceremony keeps a yielded fighter from leaving.
        /// </summary>
        internal bool waiting;
        internal bool hafdis;
        internal bool ceremony;
        private bool echoed;
        private Light echoGlow;
        private bool goingHome;
        private SlamRing ring;
        /// <summary>
        /// kneelPending and kneelAt schedule the kneel after a yield; kneelState and lastState are
        /// the animator states KneelWatch compares.
        /// </summary>
        private bool kneelPending;
        private float kneelAt;
        private int kneelState;
        private int lastState;
        /// <summary>
        /// Cached slot and bout; -1 means they have not yet been read from the ZDO.
        /// </summary>
        private int slot = -1;
        private long bout = -1L;
        /// <summary>
        /// Stays negative until Spar's first run, which uses it to trigger one-time setup.
        /// </summary>
        private float nextStrikeAt = -1f;
        private float side = 1f;
        private float guardUntil = -1f;
        internal int modelWanted = -1;
        private float nextEcho = -1f;
        private float kneltAt = -1f;

        /// <summary>
        /// Builds all five prefabs, then tunes two of them. The battle clone gets 18 m senses, no
        /// hunting of players and the battle flag. The ally joins the Players faction with
        /// all-round 30 m sight. Make returns early when there is no Player prefab, so each
        /// GetPrefab result here is checked for null.
        /// </summary>
        internal static void Register()
        {
            Make(PrefabName, false, "$iov_einherjar");
            Make(ChampionPrefab, true, "$iov_starkadr");
            Make(HafdisPrefab, true, "$iov_hafdis");
            Make(AllyPrefab, false, "$iov_starkadr");
            Make(BattlePrefab, false, "$iov_einherjar");

            GameObject battlePrefab = PrefabManager.Instance.GetPrefab(BattlePrefab);
            if (battlePrefab != null)
            {
                MonsterAI mind = battlePrefab.GetComponent<MonsterAI>();
                mind.m_enableHuntPlayer = false;
                mind.m_viewRange = mind.m_hearRange = mind.m_alertRange = 18f;
                mind.m_maxChaseDistance = 18f;
                mind.m_randomMoveRange = 2.5f;
                mind.m_randomMoveInterval = 4f;
                battlePrefab.GetComponent<EinherjarFighter>().battle = true;

                Humanoid someone = battlePrefab.GetComponent<Humanoid>();
                // This only reports in the log whether any death effect spawns a Ragdoll; nothing
                // else reads the result.
                bool falls = false;
                if (someone.m_deathEffects != null && someone.m_deathEffects.m_effectPrefabs != null)
                {
                    foreach (EffectList.EffectData effect in someone.m_deathEffects.m_effectPrefabs)
                    {
                        if (effect != null && effect.m_prefab != null && effect.m_prefab.GetComponent<Ragdoll>() != null)
                            falls = true;
                    }
                }
                Plugin.Log.LogInfo("Duel: " + BattlePrefab + (falls ? ", its body falls when it dies" : ": NO falling body in its death effects"));
            }

            GameObject allyPrefab = PrefabManager.Instance.GetPrefab(AllyPrefab);
            if (allyPrefab != null)
            {
                allyPrefab.GetComponent<Humanoid>().m_faction = Character.Faction.Players;
                MonsterAI mind = allyPrefab.GetComponent<MonsterAI>();
                mind.m_enableHuntPlayer = false;
                mind.m_viewAngle = 360f;
                mind.m_viewRange = 30f;
                mind.m_alertRange = 30f;
                mind.m_maxChaseDistance = 30f;
                mind.m_avoidWater = false;
                mind.m_minAttackInterval = 1.2f;
                allyPrefab.GetComponent<EinherjarFighter>().ally = true;
            }
        }

        /// <summary>A creature made from the player's body: his fields copied onto a plain humanoid, and everything else stripped away.</summary>
        private static void Make(string name, bool champion, string display)
        {
            // Every clone starts from the game's Player prefab. Without it nothing is built and a
            // warning is logged.
            GameObject player = PrefabManager.Instance.GetPrefab("Player");
            if (player == null)
            {
                Plugin.Log.LogWarning("Duel: no Player prefab");
                return;
            }

            // The clone still carries a Player component, which the removal passes below destroy,
            // so a fresh Humanoid is added first to take over its data.
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(name, player);
            Player source = prefab.GetComponent<Player>();
            Humanoid someone = prefab.AddComponent<Humanoid>();
            // Walks Humanoid and each base type up to, but not including, MonoBehaviour. At each
            // level it copies every instance field declared there from the Player. Const and
            // readonly fields are skipped because they cannot be set. Player derives from
            // Humanoid, so each field read on the Player exists on it.
            for (Type type = typeof(Humanoid); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!field.IsLiteral && !field.IsInitOnly)
                        field.SetValue(someone, field.GetValue(source));
                }
            }

            // Everything but the body and what shows and syncs it goes, in passes until nothing more is removed.
            for (int pass = 0; pass < 6; pass++)
            {
                bool removed = false;
                // Components are gathered afresh on each pass and destroyed from last to first.
                // The loop ends after a pass that destroys nothing, or after six passes.
                MonoBehaviour[] behaviours = prefab.GetComponentsInChildren<MonoBehaviour>(true);
                for (int i = behaviours.Length - 1; i >= 0; i--)
                {
                    MonoBehaviour behaviour = behaviours[i];
                    // Kept: the new Humanoid, the network view and its transform and animation
                    // sync, equipment visuals, footsteps, animation events and light level of
                    // detail. The Player component and everything else go.
                    if (behaviour == someone || behaviour is ZNetView || behaviour is ZSyncTransform || behaviour is ZSyncAnimation
                        || behaviour is VisEquipment || behaviour is FootStep || behaviour is CharacterAnimEvent || behaviour is LightLod)
                        continue;
                    UnityEngine.Object.DestroyImmediate(behaviour);
                    removed = true;
                }
                if (!removed) break;
            }

            someone.m_name = display;
            // Every clone gets the Boss faction and 200 health, and the boss flag only when
            // champion is true. The empty item lists keep the Player's starting gear off; Dress
            // can later fill m_defaultItems per instance.
            someone.m_faction = Character.Faction.Boss;
            someone.m_boss = champion;
            someone.m_health = 200f;
            someone.m_defaultItems = new GameObject[0];
            someone.m_randomWeapon = new GameObject[0];
            someone.m_randomArmor = new GameObject[0];
            someone.m_randomShield = new GameObject[0];

            // A fresh MonsterAI that sees and hears 60 m all round, hunts players and never flees.
            // It attacks at most every 1.2 s for a champion or 1.8 s otherwise. Empty effect lists
            // and messages replace whatever defaults it carries.
            MonsterAI mind = prefab.AddComponent<MonsterAI>();
            mind.m_viewRange = 60f;
            mind.m_viewAngle = 360f;
            mind.m_hearRange = 60f;
            mind.m_alertRange = 40f;
            mind.m_pathAgentType = Pathfinding.AgentType.Humanoid;
            mind.m_moveMinAngle = 10f;
            mind.m_smoothMovement = true;
            mind.m_jumpInterval = 0f;
            mind.m_randomMoveRange = 3f;
            mind.m_randomMoveInterval = 5f;
            mind.m_avoidFire = false;
            mind.m_afraidOfFire = false;
            mind.m_avoidWater = true;
            mind.m_enableHuntPlayer = true;
            mind.m_attackPlayerObjects = false;
            mind.m_circulateWhileCharging = false;
            mind.m_minAttackInterval = champion ? 1.2f : 1.8f;
            mind.m_circleTargetInterval = 0f;
            mind.m_circleTargetDuration = 0f;
            mind.m_circleTargetDistance = 0f;
            mind.m_maxChaseDistance = 40f;
            mind.m_fleeIfLowHealth = 0f;
            mind.m_fleeIfHurtWhenTargetCantBeReached = false;
            mind.m_fleeIfNotAlerted = false;
            mind.m_fleeInLava = false;
            mind.m_fleeUnreachableSinceAttacking = 9999f;
            mind.m_fleeUnreachableSinceHurt = 9999f;
            mind.m_fleeTimeSinceHurt = 0f;
            mind.m_alertedEffects = new EffectList();
            mind.m_idleSound = new EffectList();
            mind.m_wakeupEffects = new EffectList();
            mind.m_sleepEffects = new EffectList();
            mind.m_consumeItems = new List<ItemDrop>();
            mind.m_spawnMessage = mind.m_deathMessage = mind.m_alertedMessage = "";

            ZNetView nview = prefab.GetComponent<ZNetView>();
            // Non-persistent, so these creatures are not kept in the world save.
            nview.m_persistent = false;

            VisEquipment looks = prefab.GetComponent<VisEquipment>();
            // Clones use non-player equipment visuals. The Hafdis prefab is the exception: it
            // keeps player visuals with random model choice turned off.
            if (looks != null) looks.m_isPlayer = false;
            if (looks != null && name == HafdisPrefab)
            {
                looks.m_randomModelIndex = false;
                looks.m_isPlayer = true;
            }

            prefab.AddComponent<EinherjarFighter>();
            PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, false));
            Plugin.Log.LogInfo("Duel: " + name + " made from the player's body");
        }

        /// <summary>
        /// battle and ally are already set here when the instance came from a prefab Register
        /// marked. An ally lands in neither registry.
        /// </summary>
        private void Awake()
        {
            body = GetComponent<Character>();
            ai = GetComponent<MonsterAI>();
            if (battle && body != null) Battle[body] = this;
            if (!battle && !ally && body != null) Duelling.Add(this);
        }

        /// <summary>
        /// Removes the instance from whichever registry holds it; removing an absent entry does
        /// nothing.
        /// </summary>
        private void OnDestroy()
        {
            if (body != null) Battle.Remove(body);
            Duelling.Remove(this);
        }

        /// <summary>
        /// Player ID this duel belongs to, or 0 when none is stored or the view is not valid.
        /// </summary>
        internal long DuelFor => Kept == null ? 0L : Kept.GetLong(DuelForKey, 0L);

        internal Character Body => body;

        /// <summary>
        /// Stores the player's ID under the duel key; does nothing without a valid view or a
        /// player.
        /// </summary>
        internal void For(Player player)
        {
            if (Kept != null && player != null) Kept.Set(DuelForKey, player.GetPlayerID());
        }

        /// <summary>
        /// Looks up the ZNetView once and returns its ZDO, or null while the view is missing or
        /// invalid. Every ZDO read and write in this class goes through it.
        /// </summary>
        private ZDO Kept
        {
            get
            {
                if (keptBy == null) keptBy = GetComponent<ZNetView>();
                if (keptBy == null || !keptBy.IsValid()) return null;
                return keptBy.GetZDO();
            }
        }

        /// <summary>
        /// After the first non-negative value the slot stays cached; a stored 3 gives slot 2. A
        /// missing key gives -1 and is read again on the next access.
        /// </summary>
        internal int Slot
        {
            get
            {
                if (slot < 0 && Kept != null) slot = Kept.GetInt(SlotKey, 0) - 1;
                return slot;
            }
        }

        /// <summary>
        /// Same caching as Slot; a stored 6 gives bout 5.
        /// </summary>
        internal long Bout
        {
            get
            {
                if (bout < 0L && Kept != null) bout = Kept.GetLong(BoutKey, 0L) - 1L;
                return bout;
            }
        }

        /// <summary>
        /// Network time at which the bout ended, written by Yield for battle fighters; -1 when
        /// unset.
        /// </summary>
        internal double OverAt => Kept == null ? -1d : Kept.GetFloat(OverKey, -1f);

        /// <summary>
        /// Two fighters are foes only when they differ, neither is gone, yielded or still
        /// returning, both are in the same known bout, and both hold known but different slots.
        /// </summary>
        internal bool Foes(EinherjarFighter other)
        {
            return other != this && !gone && !other.gone && !yielded && !other.yielded
                && Time.time >= returningUntil && Time.time >= other.returningUntil
                && Bout >= 0L && Bout == other.Bout && Slot >= 0 && other.Slot >= 0 && Slot != other.Slot;
        }

        /// <summary>
        /// Caches the values locally first, so Slot, Bout and Looks work even without a ZDO. It
        /// then stores them on the ZDO with the one-up shift; Place(0, 5, ...) writes slot 1, bout
        /// 6 and model plus one.
        /// </summary>
        internal void Place(int index, long round, string gear, string hair, string beard, int model)
        {
            slot = index;
            bout = round;
            modelWanted = model;
            hairWanted = hair;
            beardWanted = beard;
            ZDO zdo = Kept;
            if (zdo == null) return;
            zdo.Set(SlotKey, index + 1);
            zdo.Set(BoutKey, round + 1L);
            zdo.Set(GearKey, gear);
            zdo.Set(HairKey, hair);
            zdo.Set(BeardKey, beard);
            zdo.Set(ModelKey, model + 1);
        }

        /// <summary>
        /// Rebuilds the humanoid's starting items from the comma-separated gear string on the ZDO,
        /// dropping empty names and names ObjectDB does not know; "A,,B" with only A known gives
        /// one item. It then reads hair, beard and model back and writes hair and beard into the
        /// humanoid's private fields. Nothing changes when the ZDO, ObjectDB or the gear string is
        /// missing.
        /// </summary>
        internal void Dress(Humanoid me)
        {
            ZDO zdo = Kept;
            if (zdo == null || ObjectDB.instance == null) return;
            string gear = zdo.GetString(GearKey, "");
            if (gear.Length == 0) return;

            List<GameObject> items = new List<GameObject>();
            foreach (string itemName in gear.Split(new[] { ',' }, StringSplitOptions.None))
            {
                GameObject item = itemName.Length > 0 ? ObjectDB.instance.GetItemPrefab(itemName) : null;
                if (item != null) items.Add(item);
            }
            me.m_defaultItems = items.ToArray();
            hairWanted = zdo.GetString(HairKey, "");
            beardWanted = zdo.GetString(BeardKey, "");
            modelWanted = zdo.GetInt(ModelKey, 0) - 1;
            Traverse.Create(me).Field("m_hairItem").SetValue(hairWanted);
            Traverse.Create(me).Field("m_beardItem").SetValue(beardWanted);
        }

        /// <summary>
        /// Update re-applies Hidden every frame after this, and Foes and Spar skip gone fighters.
        /// </summary>
        internal void Vanish()
        {
            gone = true;
            Hidden(true);
        }

        /// <summary>
        /// forceRenderingOff hides the renderers without disabling any objects. Only the owner
        /// switches the AI, and showing again re-enables it.
        /// </summary>
        private void Hidden(bool on)
        {
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
            {
                if (renderer != null) renderer.forceRenderingOff = on;
            }
            ZNetView nview = GetComponent<ZNetView>();
            if (ai != null && nview != null && nview.IsOwner()) ai.enabled = !on;
            if (body != null && on) body.SetMoveDir(Vector3.zero);
        }

        /// <summary>
        /// Writes Character's private m_blocking directly, only when it differs, to raise or lower
        /// the guard.
        /// </summary>
        private void Raise(bool up)
        {
            if (raised != null && (bool)raised.GetValue(body) != up) raised.SetValue(body, up);
        }

        /// <summary>
        /// True while walking in, striking or mid-attack. Spar will not start closing while its foe
        /// is Busy.
        /// </summary>
        internal bool Busy => mode == Closing || mode == Striking || (body != null && body.InAttack());

        /// <summary>A battle fighter's bout against another of the Einherjar: circling, closing, striking and backing off.</summary>
        private void Spar()
        {
            // Only the owner drives the bout. The MonsterAI is switched off, and movement and
            // facing are set by hand on every frame.
            ZNetView nview = GetComponent<ZNetView>();
            if (nview == null || !nview.IsOwner() || body == null) return;
            if (ai != null && ai.enabled) ai.enabled = false;

            Humanoid someone = body as Humanoid;
            // First run: schedules the opening strike 0.8 to 2.6 s out and, if the right hand is
            // empty, equips the first weapon in the inventory.
            if (nextStrikeAt < 0f)
            {
                nextStrikeAt = Time.time + UnityEngine.Random.Range(0.8f, 2.6f);
                if (someone != null && Traverse.Create(someone).Field("m_rightItem").GetValue() == null)
                {
                    foreach (ItemDrop.ItemData item in someone.GetInventory().GetAllItems())
                    {
                        if (item != null && item.IsWeapon())
                        {
                            someone.EquipItem(item, false);
                            break;
                        }
                    }
                }
            }

            // When there is no foe or the foe is dead, picks the last live battle fighter in the
            // same bout with a different slot, in dictionary order. If none is found it stands
            // with the guard down.
            if (foe == null || foe.IsDead())
            {
                foe = null;
                foreach (KeyValuePair<Character, EinherjarFighter> other in Battle)
                {
                    if (other.Value != null && other.Value != this && !other.Value.gone && other.Value.Bout == Bout && other.Value.Slot != Slot)
                        foe = other.Key;
                }
            }
            if (foe == null)
            {
                body.SetMoveDir(Vector3.zero);
                Raise(false);
                return;
            }

            EinherjarFighter them = Battle.ContainsKey(foe) ? Battle[foe] : null;
            Vector3 to = foe.transform.position - base.transform.position;
            to.y = 0f;
            float distance = to.magnitude;
            Vector3 toward = distance > 0.01f ? to / distance : base.transform.forward;
            body.SetLookDir(toward, 0f);
            body.SetWalk(true);

            // A yielded foe is not attacked: within HoldAt and not mid-swing, this fighter steps
            // back at 0.7 speed; otherwise it stands.
            if (them != null && them.yielded)
            {
                Raise(false);
                body.SetMoveDir(distance < HoldAt && !body.InAttack() ? -toward * 0.7f : Vector3.zero);
                return;
            }

            // A guard is decided once per foe swing, on the frame that swing starts within 3.6 m.
            // Fifty-five percent of the time it guards for 0.9 s; otherwise any current guard is
            // cancelled.
            bool swinging = foe.InAttack();
            if (swinging && !foeSwinging && distance < GuardReach)
                guardUntil = UnityEngine.Random.value < GuardChance ? Time.time + GuardHold : -1f;
            foeSwinging = swinging;

            // While attacking or staggered, it stands still with the guard lowered and skips the
            // mode logic for this frame.
            if (body.InAttack() || body.IsStaggering())
            {
                body.SetMoveDir(Vector3.zero);
                Raise(false);
                return;
            }

            bool guarding = Time.time < guardUntil;
            Raise(guarding);

            // Each follow-up swing needs swings left, no guard, the foe within 2.45 m and
            // StartAttack to succeed. The first failure ends the run in Backing for 0.6 to 1.1 s.
            if (mode == Striking)
            {
                if (swingsLeft > 0 && !guarding && distance < 2.45f && someone != null && someone.StartAttack(foe, false))
                {
                    swingsLeft--;
                    body.SetMoveDir(Vector3.zero);
                    return;
                }
                mode = Backing;
                modeUntil = Time.time + UnityEngine.Random.Range(0.6f, 1.1f);
            }

            Vector3 move = Vector3.zero;
            switch (mode)
            {
                case Circling:
                    if (Time.time > sideUntil)
                    {
                        side = UnityEngine.Random.value < 0.5f ? -1f : 1f;
                        sideUntil = Time.time + UnityEngine.Random.Range(1.5f, 3.5f);
                    }
                    // Radial speed is (distance - 2.7) * 1.2 clamped to [-1, 1]: at 4 m it is
                    // 1.56, clamped to 1 inward; at 2.2 m it is -0.6 outward. A sideways part of
                    // 0.55 is added in the chosen side's direction, and the side is re-picked
                    // every 1.5 to 3.5 s.
                    move = toward * Mathf.Clamp((distance - HoldAt) * 1.2f, -1f, 1f) + Vector3.Cross(Vector3.up, toward) * side * 0.55f;
                    Vector3 home = centre - base.transform.position;
                    home.y = 0f;
                    if (centre != Vector3.zero && home.magnitude > 3.5f) move += home.normalized * 0.5f;
                    // Closing starts once the strike timer is due, this fighter is not guarding
                    // and the foe is not Busy. It then has 2.5 s to reach striking range.
                    if (Time.time >= nextStrikeAt && !guarding && (them == null || !them.Busy))
                    {
                        mode = Closing;
                        modeUntil = Time.time + 2.5f;
                    }
                    break;
                case Closing:
                    // In range, the first blow starts Striking with 0 to 2 follow-ups, since the
                    // integer Random.Range excludes its upper bound. If StartAttack refuses, the
                    // fighter backs off for 0.8 s.
                    if (distance <= StrikeAt)
                    {
                        body.SetMoveDir(Vector3.zero);
                        if (someone != null && someone.StartAttack(foe, false))
                        {
                            mode = Striking;
                            swingsLeft = UnityEngine.Random.Range(0, 3);
                            return;
                        }
                        mode = Backing;
                        modeUntil = Time.time + 0.8f;
                        return;
                    }
                    move = toward;
                    body.SetWalk(false);
                    // It runs in with walking off until the time runs out or a guard comes up,
                    // then circles again with the next try 0.8 to 1.6 s away.
                    if (Time.time > modeUntil || guarding)
                    {
                        mode = Circling;
                        nextStrikeAt = Time.time + UnityEngine.Random.Range(0.8f, 1.6f);
                    }
                    break;
                case Backing:
                    // Steps back only while inside HoldAt, and returns to circling once out of it
                    // or after the time set, with the next try 1.4 to 3.2 s away.
                    if (distance < HoldAt) move = -toward * 0.8f;
                    if (Time.time > modeUntil || distance >= HoldAt)
                    {
                        mode = Circling;
                        nextStrikeAt = Time.time + UnityEngine.Random.Range(1.4f, 3.2f);
                    }
                    break;
            }
            // The summed move is clamped to unit length: radial 1 plus sideways 0.55 has length
            // about 1.14 and is normalized.
            body.SetMoveDir(move.sqrMagnitude > 1f ? move.normalized : move);
        }

        /// <summary>
        /// Clears the wakeup flag, then applies the looks at once and again half a second later.
        /// Battle fighters use CullUpdateTransforms, which cuts animator transform work while they
        /// are not visible.
        /// </summary>
        private void Start()
        {
            Animator animator = GetComponentInChildren<Animator>();
            if (animator != null) animator.SetBool("wakeup", false);
            Looks();
            Invoke("Looks", 0.5f);
            if (battle && animator != null) animator.cullingMode = AnimatorCullingMode.CullUpdateTransforms;
        }

        /// <summary>
        /// Owner only. An empty hair or beard name becomes item hash 0.
        /// </summary>
        private void Looks()
        {
            VisEquipment looks = GetComponent<VisEquipment>();
            ZNetView nview = GetComponent<ZNetView>();
            if (looks == null || modelWanted < 0 || nview == null || !nview.IsOwner()) return;
            looks.SetModel(modelWanted);
            looks.SetHairItem(hairWanted.Length > 0 ? StringExtensionMethods.GetStableHashCode(hairWanted) : 0);
            looks.SetBeardItem(beardWanted.Length > 0 ? StringExtensionMethods.GetStableHashCode(beardWanted) : 0);
        }

        /// <summary>
        /// Sets the AI's interval at once, then 0.8 s later runs the full Quicker with the same
        /// bounds through QuickerNow, which reads the stored pair.
        /// </summary>
        internal void QuickerSoon(float least, float most)
        {
            soonLeast = least;
            soonMost = most;
            if (ai != null) ai.m_minAttackInterval = least;
            Invoke("QuickerNow", 0.8f);
        }

        private void QuickerNow()
        {
            Quicker(soonLeast, soonMost);
        }

        /// <summary>
        /// Holds the fighter still with the AI off and turns it toward the local player. Each frame
        /// it slerps a fraction of 3 × deltaTime of the remaining turn.
        /// </summary>
        private void Wait()
        {
            if (ai != null) ai.enabled = false;
            body.SetMoveDir(Vector3.zero);
            Player player = Player.m_localPlayer;
            if (player == null) return;
            Vector3 face = player.transform.position - base.transform.position;
            face.y = 0f;
            if (face.sqrMagnitude > 0.01f)
                base.transform.rotation = Quaternion.Slerp(base.transform.rotation, Quaternion.LookRotation(face), Time.deltaTime * 3f);
        }

        /// <summary>
        /// Ends waiting and wakes the AI. The first feather cast can come 4 s later, Hafdis speeds
        /// up to 0.4/0.7, and the boss flag is set after the existing bar entry is cleared.
        /// </summary>
        internal void Fight()
        {
            waiting = false;
            if (ai != null) ai.enabled = true;
            nextEcho = Time.time + 4f;
            if (hafdis) Quicker(0.4f, 0.7f);
            body.m_boss = true;
            ClearBar();
        }

        /// <summary>
        /// Reaches into EnemyHud's private m_huds dictionary; if it holds this body, destroys that
        /// bar's GUI object and removes the entry. Returns quietly when the hud or the entry is
        /// missing.
        /// </summary>
        private void ClearBar()
        {
            EnemyHud hud = EnemyHud.instance;
            IDictionary huds = hud != null ? Traverse.Create(hud).Field("m_huds").GetValue() as IDictionary : null;
            if (huds == null || !huds.Contains(body)) return;
            GameObject gui = Traverse.Create(huds[body]).Field("m_gui").GetValue<GameObject>();
            if (gui != null) UnityEngine.Object.Destroy(gui);
            huds.Remove(body);
        }

        /// <summary>
        /// Runs once per fighter. It cancels any slam wind-up or shock with their visuals, blinds
        /// and stops the AI, drops the boss flag for Hafdis, stamps the bout's end for a battle
        /// fighter this peer owns, and removes the health bar. With kneel, the kneel itself is left
        /// for Update to play.
        /// </summary>
        internal void Yield(bool kneel)
        {
            if (yielded) return;
            yielded = true;
            yieldedAt = Time.time;
            Plugin.Debug($"Duel: {body.m_name} yields{(kneel ? ", kneeling" : "")} (mid-blow: {body.InAttack()}, winding up a slam: {slamAt > 0f || shockAt > 0f})");

            if (slamGlow != null) UnityEngine.Object.Destroy(slamGlow.gameObject);
            if (ring != null) UnityEngine.Object.Destroy(ring.gameObject);
            slamAt = shockAt = -1f;

            if (ai != null)
            {
                ai.m_viewRange = ai.m_hearRange = ai.m_alertRange = 0f;
                ai.m_enableHuntPlayer = false;
                ai.m_randomMoveRange = 0f;
                Traverse.Create(ai).Field("m_targetCreature").SetValue(null);
                Traverse.Create(ai).Method("SetAlerted", new[] { typeof(bool) }).GetValue(false);
                ai.enabled = false;
            }
            if (echoGlow != null) UnityEngine.Object.Destroy(echoGlow.gameObject);
            if (hafdis) body.m_boss = false;

            ZNetView nview = GetComponent<ZNetView>();
            if (battle && nview != null && nview.IsValid() && nview.IsOwner() && ZNet.instance != null)
                nview.GetZDO().Set(OverKey, (float)ZNet.instance.GetTimeSeconds());

            ClearBar();

            if (!kneel) return;

            Unset("emote_challenge");
            Humanoid someone = body as Humanoid;
            ItemDrop.ItemData weapon = someone != null ? someone.GetCurrentWeapon() : null;
            bool twoHanded = weapon != null
                && (weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                    || weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft);
            bool putAway = false;
            // Hafdis, or any two-handed wielder, first puts away the weapon if it is in the
            // inventory and not a shield; the kneel then waits 0.45 s.
            if (weapon != null && (hafdis || twoHanded)
                && weapon.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield && someone.GetInventory().ContainsItem(weapon))
            {
                someone.UnequipItem(weapon, false);
                putAway = true;
            }
            kneelPending = true;
            kneelAt = Time.time + (putAway ? 0.45f : 0f);
            // No speech for battle fighters; otherwise the line depends on whether this is Hafdis,
            // the ally or a plain duelist.
            if (Chat.instance != null && !battle)
                Chat.instance.SetNpcText(base.gameObject, Vector3.up * 2.2f, 20f, hafdis ? 7f : 4f, "",
                    hafdis ? "$iov_t5_yield" : ally ? "$iov_oath_fallen" : "$iov_duel_yield", false);
        }

        /// <summary>A mark under the player, following him a while, then feathers falling where it stands.</summary>
        private IEnumerator Echo(Player player, ZNetView nview)
        {
            // A glow on the caster lasts for the length of the warning.
            GameObject glow = new GameObject("IoV_HafdisEcho");
            glow.transform.SetParent(base.transform, false);
            glow.transform.localPosition = new Vector3(0f, 1.5f, -0.5f);
            this.echoGlow = glow.AddComponent<Light>();
            this.echoGlow.type = LightType.Point;
            this.echoGlow.color = HafdisBoss.Glow;
            this.echoGlow.range = 6f;
            this.echoGlow.intensity = 3f;
            this.echoGlow.shadows = LightShadows.None;
            BossKit.Effect("sfx_fallenvalkyrie_attack_spit_charge", base.transform.position);
            GameObject mark = new GameObject("IoV_HafdisEchoMark");
            Light light = mark.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = HafdisBoss.Glow;
            light.range = 3.5f;
            light.intensity = 4f;
            light.shadows = LightShadows.None;
            Vector3 target = player.transform.position;
            float t = 0f;

            // The warning loop runs once per frame. The mark follows the ground under the player
            // for the first 1.15 s (1.6 - 0.45), then stays fixed for the last 0.45 s, and its
            // light rises from 2 to 6. A missing player or a yield ends the wait early.
            while (t < EchoWarning)
            {
                if (player == null || yielded) break;
                if (t < EchoWarning - EchoHold)
                {
                    Vector3 underFoot = player.transform.position;
                    // When Ground gives no point, the player's own position is used.
                    target = BossKit.Ground(underFoot) ?? underFoot;
                }
                mark.transform.position = target + Vector3.up * 0.4f;
                light.intensity = 2f + 4f * t / EchoWarning;
                yield return null;
                t += Time.deltaTime;
            }

            BossKit.Effect("vfx_prespawn", target);
            UnityEngine.Object.Destroy(mark);
            if (echoGlow != null) UnityEngine.Object.Destroy(echoGlow.gameObject);

            GameObject feather = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab("fallenvalkyrie_feather_projectile") : null;
            // The visuals run on every peer, but only the owner spawns feathers, and only when not
            // yielded and when the feather prefab exists.
            if (yielded || nview == null || !nview.IsValid() || !nview.IsOwner() || feather == null) yield break;

            // Four feathers, 0.14 s apart. Each starts 8 m above a random point within 0.6 m of
            // the mark and is aimed almost straight down. Each hit deals echoPierce pierce damage
            // with push 10 and applies Wet, with this body as the attacker.
            for (int i = 0; i < EchoFeathers; i++)
            {
                Vector2 spot = UnityEngine.Random.insideUnitCircle * EchoSpread;
                Vector3 from = target + new Vector3(spot.x, EchoHeight, spot.y);
                Vector3 dir = new Vector3(UnityEngine.Random.Range(-0.5f, 0.5f), -28f, UnityEngine.Random.Range(-0.5f, 0.5f));
                GameObject shot = UnityEngine.Object.Instantiate(feather, from, Quaternion.LookRotation(dir));
                if (shot.GetComponent<IProjectile>() is IProjectile projectile)
                {
                    HitData hit = new HitData();
                    hit.m_damage.m_pierce = echoPierce;
                    hit.m_pushForce = 10f;
                    hit.m_statusEffectHash = wet;
                    hit.SetAttacker(body);
                    projectile.Setup(body, dir, -1f, hit, null, null);
                }
                yield return new WaitForSeconds(0.14f);
            }
            Plugin.Debug($"T5: Hafdís's feathers ({EchoFeathers}, {echoPierce:F0} pierce)");
        }

        /// <summary>Hafdís's one beat: cast where the player is now, then again a little later.</summary>
        private void Hafdis()
        {
            Player player = Player.m_localPlayer;
            ZNetView nview = GetComponent<ZNetView>();
            if (player == null || nview == null || !nview.IsOwner()) return;

            // Below 20% health she yields, kneeling. Casting needs health at or below half, the
            // cooldown elapsed and the player within 25 m; with 200 max health she yields under 40
            // and casts at 100 or less.
            if (body.GetHealth() < body.GetMaxHealth() * 0.2f) { Yield(kneel: true); return; }

            if (body.GetHealth() > body.GetMaxHealth() * 0.5f || Time.time < nextEcho) return;
            if (Vector3.Distance(player.transform.position, base.transform.position) > 25f) return;

            // The cooldown is set before the cast, so casts come at most every 14 s; the chat line
            // is spoken only the first time.
            nextEcho = Time.time + EchoEvery;
            if (!echoed && Chat.instance != null)
                Chat.instance.SetNpcText(base.gameObject, Vector3.up * 2.2f, 30f, 4f, "", "$iov_t5_echo", false);
            echoed = true;
            StartCoroutine(Echo(player, nview));
        }

        /// <summary>Shortens the time between his blows, on his mind and on every weapon he carries.</summary>
        internal void Quicker(float least = 0.4f, float most = 0.7f)
        {
            if (ai != null) ai.m_minAttackInterval = least;

            Humanoid someone = body as Humanoid;
            if (someone == null || copyOf == null) return;

            ItemDrop.ItemData.SharedData shared;
            foreach (ItemDrop.ItemData item in someone.GetInventory().GetAllItems())
            {
                if (item == null || !item.IsWeapon()) continue;
                // Each weapon's shared data is copied with MemberwiseClone and the copy is given
                // to this item. Changing the interval therefore leaves the original SharedData
                // object untouched, and other items may also reference it.
                shared = (ItemDrop.ItemData.SharedData)copyOf.Invoke(item.m_shared, null);
                Plugin.Debug($"Duel: {body.m_name}'s {shared.m_name}: {shared.m_aiAttackInterval:F1} s between blows, now {Mathf.Min(shared.m_aiAttackInterval, most):F1}");
                // Min only ever shortens: an interval of 2.0 with most 0.7 becomes 0.7, and 0.5
                // stays 0.5.
                shared.m_aiAttackInterval = Mathf.Min(shared.m_aiAttackInterval, most);
                item.m_shared = shared;
            }
        }

        /// <summary>Starkaðr swings one heavy fall of the blade, as the player does, and the ring of broken ground comes after.</summary>
        private void Champion()
        {
            Player player = Player.m_localPlayer;
            ZNetView nview = GetComponent<ZNetView>();
            if (player == null || nview == null || !nview.IsOwner()) return;
            // The first slam comes no sooner than 9 s after the first call.
            if (nextSlam < 0f) nextSlam = Time.time + 9f;

            // The shock, which lands a moment after the swing.
            if (shockAt > 0f)
            {
                body.SetMoveDir(Vector3.zero);
                if (Time.time >= shockAt) Slam(player);
                return;
            }

            // During the wind-up he stands still and the glow rises linearly from 0.5 to 7 over
            // 1.4 s; 0.7 s in, the intensity is 3.75.
            if (slamAt > 0f)
            {
                body.SetMoveDir(Vector3.zero);
                if (slamGlow != null) slamGlow.intensity = Mathf.Lerp(0.5f, 7f, 1f - (slamAt - Time.time) / SlamWindUp);
                if (Time.time >= slamAt)
                {
                    slamAt = -1f;
                    Trigger("emote_stop");
                    Humanoid someone = body as Humanoid;
                    // Tries the secondary attack, then the primary. Either way, the shock lands
                    // 0.6 s later.
                    bool struck = someone != null && (someone.StartAttack(player, true) || someone.StartAttack(player, false));
                    if (!struck)
                    {
                        // No attack of his own: the sledge swing instead.
                        Trigger("swing_sledge");
                    }
                    shockAt = Time.time + SlamLands;
                }
                return;
            }

            // A wind-up starts only when the timer is due and the player is within 7 m.
            if (Time.time < nextSlam || Vector3.Distance(player.transform.position, base.transform.position) > 7f) return;

            slamAt = Time.time + SlamWindUp;
            if (ai != null) ai.enabled = false;   // he stands still while winding up
            Vector3 face = player.transform.position - base.transform.position;
            face.y = 0f;
            if (face.sqrMagnitude > 0.01f) base.transform.rotation = Quaternion.LookRotation(face);

            // The shock centre is fixed here, 1.2 m in front of him after turning to face the
            // player, so a player who moves during the wind-up can leave it.
            slamCentre = base.transform.position + base.transform.forward * 1.2f;
            ring = SlamRing.Make(slamCentre, SlamReach, 2f);
            Emote("emote_challenge");
            GameObject glow = new GameObject("IoV_SlamGlow");
            glow.transform.SetParent(base.transform, false);
            glow.transform.localPosition = new Vector3(0f, 1.8f, 0.4f);
            slamGlow = glow.AddComponent<Light>();
            slamGlow.type = LightType.Point;
            slamGlow.color = new Color(1f, 0.8f, 0.4f);
            slamGlow.range = 7f;
            slamGlow.intensity = 0.5f;
            slamGlow.shadows = LightShadows.None;
            if (Chat.instance != null)
                Chat.instance.SetNpcText(base.gameObject, Vector3.up * 2.4f, 30f, 2.5f, "", "$iov_starkadr_slam", false);
            EffectList begins = SledgeEffects(start: true);
            if (begins != null) begins.Create(base.transform.position + Vector3.up, base.transform.rotation, null, 1f, -1, default(ZDOID));
        }

        /// <summary>The strike: the heavy blow itself, and the shock of it falling.</summary>
        private void Slam(Player player)
        {
            slamAt = shockAt = -1f;
            // The next slam comes 13 to 18 s from now; the AI is woken unless he has yielded.
            nextSlam = Time.time + UnityEngine.Random.Range(13f, 18f);
            if (slamGlow != null) UnityEngine.Object.Destroy(slamGlow.gameObject);
            if (ai != null && !yielded) ai.enabled = true;
            Vector3 at = slamCentre;

            EffectList hits = SledgeEffects(start: false);
            if (hits != null) hits.Create(at, Quaternion.identity, null, 1f, -1, default(ZDOID));
            if (ring != null) ring.Burst();
            ring = null;
            if (GameCamera.instance != null) GameCamera.instance.AddShake(at, 20f, 2.5f, false);

            // Only horizontal distance counts: a player up to 5 m from the centre is hit, whatever
            // the height.
            Vector3 to = player.transform.position - at;
            to.y = 0f;
            if (to.magnitude > SlamReach) return;

            HitData hit = new HitData();
            hit.m_damage.m_blunt = slamDamage > 0f ? slamDamage : 60f;
            hit.m_point = player.transform.position + Vector3.up;
            hit.m_dir = to.sqrMagnitude > 0.01f ? to.normalized : base.transform.forward;
            hit.m_pushForce = 120f;
            hit.m_staggerMultiplier = 2f;
            hit.SetAttacker(body);
            player.Damage(hit);
        }

        /// <summary>The effects of whichever sledge is found first: iron, stagbreaker, or demolisher.</summary>
        private static EffectList SledgeEffects(bool start)
        {
            foreach (string name in new[] { "SledgeIron", "SledgeStagbreaker", "SledgeDemolisher" })
            {
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
                Attack attack = prefab == null ? null : prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack;
                if (attack == null) continue;
                // For the start, the sledge's start effect. For the hit, its terrain-hit effect
                // when that has any, otherwise its trigger effect. The first sledge whose chosen
                // list has effects wins; null when none does.
                EffectList hits = start ? attack.m_startEffect
                    : (attack.m_hitTerrainEffect != null && attack.m_hitTerrainEffect.HasEffects())
                        ? attack.m_hitTerrainEffect : attack.m_triggerEffect;
                if (hits != null && hits.HasEffects()) return hits;
            }
            return null;
        }

        /// <summary>An animator trigger by name, if he has it.</summary>
        private void Trigger(string name)
        {
            Animator animator = GetComponentInChildren<Animator>();
            if (animator == null) return;
            foreach (AnimatorControllerParameter parameter in animator.parameters)
            {
                if (parameter.name == name && parameter.type == AnimatorControllerParameterType.Trigger)
                {
                    animator.SetTrigger(name);
                    break;
                }
            }
        }

        /// <summary>
        /// Exactly one branch runs per frame, in this order: gone, battle sparring, champion slam,
        /// waiting, Hafdis. Past these, only yielded fighters continue.
        /// </summary>
        private void Update()
        {
            if (gone)
            {
                Hidden(true);
                return;
            }
            if (battle && !yielded && body != null) { Spar(); return; }
            if (!yielded && body != null && slamDamage > 0f) { Champion(); return; }
            if (!yielded && body != null && waiting) { Wait(); return; }
            if (!yielded && body != null && hafdis) { Hafdis(); return; }
            if (!yielded || body == null) return;

            body.SetMoveDir(Vector3.zero);
            // He kneels once the put-away delay is over and he is not mid-attack, or 1.5 s after
            // yielding regardless. emote_stop is cleared first, and the rigidbody is stopped and
            // frozen so he stays in place.
            if (kneelPending && Time.time >= kneelAt && (!body.InAttack() || Time.time > yieldedAt + 1.5f))
            {
                kneelPending = false;
                Animator animator = GetComponentInChildren<Animator>();
                if (animator != null) animator.ResetTrigger("emote_stop");
                Emote("emote_kneel");
                Rigidbody rigidbody = GetComponent<Rigidbody>();
                if (rigidbody != null)
                {
                    rigidbody.velocity = Vector3.zero;
                    rigidbody.constraints = RigidbodyConstraints.FreezeAll;
                }
                kneltAt = Time.time;
            }
            KneelWatch();

            // Battle and ceremony fighters stay kneeling. Others get a light beam after 3.5 s (9 s
            // for Hafdis), and the owner destroys them one second later.
            if (battle || ceremony) return;

            float stay = hafdis ? 9f : 3.5f;
            if (!goingHome && Time.time > yieldedAt + stay)
            {
                goingHome = true;
                LightBeam.Over(base.transform.position, 3f, 1.8f, 0.9f, 2f, true);
            }
            ZNetView nview = GetComponent<ZNetView>();
            if (Time.time > yieldedAt + stay + 1f && nview != null && nview.IsOwner())
                ZNetScene.instance.Destroy(base.gameObject);
        }

        /// <summary>Logs when a kneeling fighter leaves the kneeling pose.</summary>
        private void KneelWatch()
        {
            if (kneltAt < 0f) return;
            Animator animator = GetComponentInChildren<Animator>();
            if (animator == null) return;
            int state = animator.GetCurrentAnimatorStateInfo(0).fullPathHash;
            // For the first 1.2 s after kneeling, the current state is taken as the kneel
            // baseline. After that, a line is logged on each change to any state other than the
            // baseline.
            if (Time.time - kneltAt < 1.2f)
            {
                kneelState = lastState = state;
                return;
            }
            if (state == lastState) return;
            lastState = state;
            if (state == kneelState) return;

            MonsterAI mind = GetComponent<MonsterAI>();
            Player player = Player.m_localPlayer;
            string playerAt = player != null
                ? Vector3.Distance(player.transform.position, base.transform.position).ToString("F1") + " m off, moving " + player.GetVelocity().magnitude.ToString("F1")
                : "?";
            Plugin.Debug($"Duel: {body.m_name}, kneeling, changed pose (state {state} from {kneelState}; walking {animator.GetFloat("forward_speed"):F2}, on the ground {animator.GetBool("onGround")}, in an attack {body.InAttack()}, mind {(mind != null && mind.enabled ? "awake" : "still")}, {(Time.time - kneltAt):F1} s after kneeling; the player {playerAt})");
        }

        /// <summary>
        /// Clears a bool parameter only if the controller has one with that name.
        /// </summary>
        private void Unset(string name)
        {
            Animator animator = GetComponentInChildren<Animator>();
            if (animator == null) return;
            foreach (AnimatorControllerParameter parameter in animator.parameters)
            {
                if (parameter.name == name && parameter.type == AnimatorControllerParameterType.Bool)
                {
                    animator.SetBool(name, false);
                    break;
                }
            }
        }

        /// <summary>
        /// Acts on the first parameter with that name: a trigger is fired, a bool is set true, and
        /// any other type is left as it is.
        /// </summary>
        private void Emote(string name)
        {
            Animator animator = GetComponentInChildren<Animator>();
            if (animator == null) return;
            foreach (AnimatorControllerParameter parameter in animator.parameters)
            {
                if (parameter.name != name) continue;
                if (parameter.type == AnimatorControllerParameterType.Trigger) animator.SetTrigger(name);
                else if (parameter.type == AnimatorControllerParameterType.Bool) animator.SetBool(name, true);
                break;
            }
        }

        /// <summary>
        /// Prefix on EnemyHud.TestShow. Returning false skips the original and reports false, so
        /// battle fighters never get a bar and other fighters lose theirs once yielded. Every other
        /// character goes to the original.
        /// </summary>
        [HarmonyPatch(typeof(EnemyHud), "TestShow")]
        private static class NoBarOnceYielded
        {
            private static bool Prefix(Character __0, ref bool __result)
            {
                EinherjarFighter fighter = __0 != null ? __0.GetComponent<EinherjarFighter>() : null;
                if (fighter != null && fighter.battle)
                {
                    __result = false;
                    return false;
                }
                if (fighter == null || !fighter.yielded) return true;
                __result = false;
                return false;
            }
        }

        /// <summary>
        /// Prefix on Character.CheckDeath that acts only when health is at or below zero and the
        /// character is not yet dead. A fighter is set to 1 health and yields, kneeling, instead of
        /// dying. The local player in an active duel is set to a quarter of max health and loses
        /// the duel. Otherwise the original runs.
        /// </summary>
        [HarmonyPatch(typeof(Character), "CheckDeath")]
        private static class NoDeathInTheRing
        {
            private static bool Prefix(Character __instance)
            {
                if (__instance.IsDead() || __instance.GetHealth() > 0f) return true;
                EinherjarFighter fighter = __instance.GetComponent<EinherjarFighter>();
                if (fighter != null)
                {
                    __instance.SetHealth(1f);
                    fighter.Yield(true);
                    return false;
                }
                if (__instance == Player.m_localPlayer && ValhallaDuel.Active)
                {
                    __instance.SetHealth(__instance.GetMaxHealth() * 0.25f);
                    ValhallaDuel.Current.Lose("$iov_duel_lost");
                    return false;
                }
                return true;
            }
        }
    }
}
