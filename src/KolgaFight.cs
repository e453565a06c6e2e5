/*
 * Runs a sea boss fight whose attacks land on the ship her target stands on. Run picks the ship
 * nearest the target and, on timers, writes an attack point and a counter or a deadline into the
 * shared ZDO. Every client's Everywhere compares those values with the last ones it saw, then
 * plays the effects and hurts only its own local player. The hold is a network-time deadline that
 * FixedUpdate reads each physics step to slow the locally owned ship. Reaching stage 2 sets the
 * Going flag, which stops the attacks and starts a timed sinking that leaves a pool and a story
 * flag.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace IslandsOfValheim
{
    // The third price: release Fenrir from Skoll, and Skoll sends his wife to drown you.
    // She is not fought on land. Her sea is the fight, and she does it to YOUR ship, not run after you.
    // Her three attacks: a cold wave over the ship, the sea holding the ship where it was, and her own
    // blow at a player on the ship, with warning.
    internal class KolgaFight : BossFight
    {
        /// <summary>
        /// ZDO keys shared by all clients: the counters and the deadline change to announce an
        /// attack, and the "At" keys hold where it lands.
        /// </summary>
        private const string WaveKey = "IoV_KolgaWave";
        private const string WaveAtKey = "IoV_KolgaWaveAt";
        private const string HoldKey = "IoV_KolgaHold";
        private const string HoldAtKey = "IoV_KolgaHoldAt";
        private const string GoingKey = "IoV_KolgaGoing";

        private const float WaveEvery = 15f;
        private const float RingEvery = 25f;
        private const float HoldFor = 6f;
        private const float OnShip = 14f;

        private const string StrikeKey = "IoV_KolgaStrike";
        private const string StrikeAtKey = "IoV_KolgaStrikeAt";
        private const float StrikeEvery = 15f;
        private const float StrikeEveryFierce = 12f;
        private const float StrikeWarn = 1.6f;
        private const float StrikeReach = 3f;
        private const float StrikeFrom = 35f;
        private const float StrikeShareBare = 0.15f;
        private const float StrikeShareArmoured = 0.1f;   // she takes the ARMOUR off you
        private const float ArmourFull = 150f;            // and in full by here
        private const float StrikePush = 30f;

        private const float WaveShare = 0.03f;

        /// <summary>
        /// Local timers in Time.time seconds for when Run may start each attack next.
        /// </summary>
        private float nextWave;
        private float nextRing;
        private float nextStrike;
        private bool introduced;
        /// <summary>
        /// Last values read from the ZDO. They start below any real value so the first read only
        /// adopts the current value and replays nothing.
        /// </summary>
        private int seenWave = -1;
        private int seenStrike = -1;
        private long seenHold = -1;
        private bool saidGoing;
        private bool sinking;
        private bool playingOurs;

        private int saidStage;

        protected override string StageKey => "IoV_KolgaStage";
        protected override float[] Thresholds => stages;
        protected override float StageGap => 3f;

        // What she takes is a share of your max health, raised against your armour so that, after
        // the armour is applied, roughly that share lands.
        private void HurtMe(Vector3 from, float reach, float share, float push, int effect)
        {
            Player me = Player.m_localPlayer;
            if (me == null || me.IsDead() || body == null) return;
            if (Vector3.Distance(me.transform.position, from) > reach) return;
            float armour = me.GetBodyArmor();
            float wanted = me.GetMaxHealth() * share;
            // Inverts an armour step that takes damage minus armour when armour is below half the
            // damage, and damage squared over four times armour otherwise. With 100 max health and
            // share 0.15, wanted is 15: armour 10 gives 25, which lands as 15; armour 60 gives
            // sqrt(3600) = 60, which lands as 60²/240 = 15. Both branches give 2×armour where
            // wanted equals armour.
            float damage = armour <= 0f
                ? wanted
                : wanted >= armour
                    ? wanted + armour
                    : Mathf.Sqrt(4f * armour * wanted);
            HitData hit = new HitData();
            hit.m_damage.m_blunt = damage;
            hit.m_pushForce = push;
            // A hit with no push, which is the wave, cannot be dodged; the strike can.
            hit.m_dodgeable = push > 0f;
            hit.m_point = me.transform.position;
            Vector3 d = me.transform.position - from;   // it runs outward, over you
            d.y = 0f;
            // Falls back to the direction from the boss when the player stands almost exactly on
            // the origin, where the flat vector would be near zero.
            hit.m_dir = d.sqrMagnitude > 0.01f ? d.normalized : (me.transform.position - transform.position).normalized;
            if (effect != 0) hit.m_statusEffectHash = effect;
            hit.SetAttacker(body);
            me.Damage(hit);
        }

        /// <summary>
        /// Bare players lose 15% of max health and fully armoured ones 10%: armour 0 gives 0.15,
        /// armour 75 gives 0.125, and 150 or more stays at 0.1.
        /// </summary>
        internal static float ShareFor(float armour) =>
            UnityEngine.Mathf.Lerp(StrikeShareBare, StrikeShareArmoured, UnityEngine.Mathf.Clamp01(armour / ArmourFull));

        /// <summary>
        /// Fights register while enabled. The ship list is a shared cache, and shipsAt starts far
        /// enough back that the first lookup fills it.
        /// </summary>
        private static readonly List<KolgaFight> loaded = new List<KolgaFight>();
        private static readonly List<Ship> ships = new List<Ship>();
        private static float shipsAt = -10f;

        /// <summary>
        /// Returns the first loaded fight within range on the flat plane, not the nearest one.
        /// </summary>
        internal static KolgaFight Near(Vector3 p, float range)
        {
            foreach (KolgaFight f in loaded)
                if (f != null && Utils.DistanceXZ(f.transform.position, p) < range)
                    return f;
            return null;
        }
        internal bool Going => nview != null && nview.IsValid() && nview.GetZDO().GetBool(GoingKey);
        void OnEnable() => loaded.Add(this);
        void OnDisable() => loaded.Remove(this);

        protected override void OnDestroy()
        {
            base.OnDestroy();
            // Releases the music only if this fight asked for it, so another fight's request is
            // left alone.
            if (playingOurs) RanMusic.Want(null);
        }

        protected override void Awake()
        {
            base.Awake();
            // The first attacks come 6 s (strike), 10 s (wave) and 18 s (hold) after spawn, not
            // all at once.
            nextWave = Time.time + 10f;
            nextRing = Time.time + 18f;
            nextStrike = Time.time + 6f;
            Kolga.IconCold();
        }

        protected override void Everywhere(int stage)
        {
            Shine(stage >= 1, 2.5f, 8f);
            Player me = Player.m_localPlayer;
            bool near = me != null && Vector3.Distance(me.transform.position, transform.position) < 150f;
            // The opening lines play once per client, when the player first comes within 150, and
            // only if the fight has not yet moved past stage 0 or started to go.
            if (!introduced && near)
            {
                introduced = true;
                saidStage = stage;
                if (stage == 0 && !Going)
                {
                    RanVoice.Say(me, "$iov_p3_kolga_f1", 5f);
                    RanVoice.Say(me, "$iov_p3_kolga_f2", 4.5f);
                }
            }
            // saidStage keeps the stage-1 line from repeating. A player who arrives already at
            // stage 1 has saidStage set by the intro, so they skip the line.
            if (near && stage > saidStage)
            {
                saidStage = stage;
                if (stage == 1) RanVoice.Say(me, "$iov_p3_kolga_f3", 4.5f);
            }
            if (Going && !saidGoing)
            {
                saidGoing = true;
                if (near)
                {
                    RanVoice.Say(me, "$iov_p3_kolga_f4", 4.5f);
                    RanVoice.Say(me, "$iov_p3_kolga_f5", 6f);
                }
            }
            // Music plays only while near and before she goes; leaving range or the Going flag
            // hands it back once.
            if (near && !Going)
            {
                RanMusic.Want(stage >= 1 ? RanMusic.KolgaFierce : RanMusic.KolgaCold);
                playingOurs = true;
            }
            else if (playingOurs)
            {
                RanMusic.Want(null);
                playingOurs = false;
            }

            if (nview == null || !nview.IsValid()) return;
            ZDO zdo = nview.GetZDO();

            int wave = zdo.GetInt(WaveKey, 0);
            // A changed counter means Run started a new wave. Each client then damages its own
            // player if within OnShip of the ship nearest the wave point, or of the point itself
            // when no ship is within 30.
            if (seenWave < 0)
            {
                seenWave = wave;
            }
            else if (wave != seenWave)
            {
                seenWave = wave;
                Vector3 at = zdo.GetVec3(WaveAtKey, transform.position);
                Ship ship = NearestShip(at, 30f);
                if (!Going)
                    HurtMe(ship != null ? ship.transform.position : at, OnShip, WaveShare, 0f, "IoV_SE_ColdWave".GetStableHashCode());
                float level = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : at.y;
                for (int i = 0; i < 4; i++)
                {
                    // Four splashes 4 m out at 90° steps, turned 0.4 rad from the axes.
                    float angle = i * Mathf.PI * 0.5f + 0.4f;
                    BossKit.Effect("vfx_WaterImpact_VikingShip",
                        new Vector3(at.x + Mathf.Cos(angle) * 4f, level, at.z + Mathf.Sin(angle) * 4f));
                }
            }

            long hold = zdo.GetLong(HoldKey, 0L);
            if (seenHold < 0L)
            {
                seenHold = hold;
            }
            else if (hold != seenHold)
            {
                seenHold = hold;
                // A changed hold value of zero plays no ring.
                if (hold > 0L) StartCoroutine(Ring(zdo.GetVec3(HoldAtKey, transform.position)));
            }

            int strike = zdo.GetInt(StrikeKey, 0);
            // The strike check comes last in the method, so its first-read return skips nothing
            // else.
            if (seenStrike < 0)
            {
                seenStrike = strike;
                return;
            }
            if (strike != seenStrike)
            {
                seenStrike = strike;
                if (!Going) StartCoroutine(Strike(zdo.GetVec3(StrikeAtKey, transform.position)));
            }
        }

        // While the sea holds, the owner of a ship near the hold point feels it slow to a stop.
        private void FixedUpdate()
        {
            if (nview == null || !nview.IsValid() || ZNet.instance == null) return;
            long until = nview.GetZDO().GetLong(HoldKey, 0L);
            // The hold value is an absolute network-time tick deadline, so every client ends the
            // hold at the same moment whatever its local clock.
            if (until <= 0L || ZNet.instance.GetTime().Ticks > until) return;
            Ship ship = Ship.GetLocalShip();
            if (ship == null || Vector3.Distance(ship.transform.position, nview.GetZDO().GetVec3(HoldAtKey, transform.position)) > 40f) return;
            ZNetView shipView = ship.GetComponent<ZNetView>();
            Rigidbody rigid = ship.GetComponent<Rigidbody>();
            if (shipView == null || !shipView.IsValid() || !shipView.IsOwner() || rigid == null) return;
            float keep = Mathf.Clamp01(1f - 5f * Time.fixedDeltaTime);
            Vector3 v = rigid.velocity;
            rigid.velocity = new Vector3(v.x * keep, v.y, v.z * keep);
        }

        private static Ship NearestShip(Vector3 p, float range)
        {
            // Rescans the scene at most every 2 s. Destroyed ships left in the cache show as null
            // and are skipped.
            if (Time.time - shipsAt > 2f)
            {
                shipsAt = Time.time;
                ships.Clear();
                ships.AddRange(FindObjectsByType<Ship>(FindObjectsSortMode.None));
            }
            Ship best = null;
            float near = range;
            foreach (Ship ship in ships)
            {
                if (ship == null) continue;
                float d = Vector3.Distance(ship.transform.position, p);
                // Only ships strictly inside range count, and each closer one lowers the bar.
                if (d >= near) continue;
                near = d;
                best = ship;
            }
            return best;
        }

        protected override void Run(int stage)
        {
            // No new attacks once she is going or at stage 2 or beyond. Each needs a target with a
            // ship within 12 m of it, so a target on land is never attacked this way.
            if (Going || stage >= 2) return;
            Character target = Target(80f);
            if (target == null) return;
            Ship ship = NearestShip(target.transform.position, 12f);
            if (ship == null) return;
            ZDO zdo = nview.GetZDO();
            if (Time.time >= nextWave)
            {
                nextWave = Time.time + WaveEvery;
                zdo.Set(WaveAtKey, ship.transform.position);
                // Raising the counter, not a flag, lets two waves with the same point still show
                // as new to every client.
                zdo.Set(WaveKey, zdo.GetInt(WaveKey, 0) + 1);
                Plugin.Debug("Kólga: a cold wave over the ship");
            }
            if (Time.time >= nextRing && ZNet.instance != null)
            {
                nextRing = Time.time + RingEvery;
                zdo.Set(HoldAtKey, ship.transform.position);
                zdo.Set(HoldKey, ZNet.instance.GetTime().Ticks + System.TimeSpan.FromSeconds(HoldFor).Ticks);
                Plugin.Debug("Kólga: the sea holds the ship");
            }
            // The strike needs her within 35 of the ship. If the target is not a player or is more
            // than 14 from the ship, it goes to the closest player within 14; with none it is
            // skipped, but the timer still resets.
            if (Time.time >= nextStrike && Vector3.Distance(transform.position, ship.transform.position) < StrikeFrom)
            {
                nextStrike = Time.time + (stage >= 1 ? StrikeEveryFierce : StrikeEvery);
                Player victim = target as Player;
                if (victim == null || Vector3.Distance(victim.transform.position, ship.transform.position) > OnShip)
                    victim = Player.GetClosestPlayer(ship.transform.position, OnShip);
                if (victim != null)
                {
                    zdo.Set(StrikeAtKey, victim.transform.position);
                    zdo.Set(StrikeKey, zdo.GetInt(StrikeKey, 0) + 1);
                }
            }
        }

        protected override void Begin(int stage)
        {
            if (stage >= 2) DrawBack();
        }

        internal void DrawBack()
        {
            // The sinking flag makes this run once, and only the owner writes Going and starts the
            // sinking.
            if (nview == null || !nview.IsValid() || !nview.IsOwner() || sinking) return;
            sinking = true;
            nview.GetZDO().Set(GoingKey, true);
            BaseAI ai = GetComponent<BaseAI>();
            if (ai != null) ai.enabled = false;
            Plugin.Log.LogInfo("Rán's price: Kólga draws back");
            StartCoroutine(Sinking());
        }

        /// <summary>
        /// Leaves the same pool and story flag as Sinking, at water level under where she fell.
        /// </summary>
        internal override void Fallen()
        {
            float level = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : transform.position.y;
            Kolga.SetPool(new Vector3(transform.position.x, level, transform.position.z));
            Story.Set("iovp3kolgadone");
        }

        private IEnumerator Strike(Vector3 at)
        {
            Vector3 spot = at;
            Ship ship = KolgaFight.NearestShip(spot, 15f);
            // The point is stored in the ship's own space, so the warning and the blow follow a
            // moving ship. Without a ship it stays fixed in the world.
            Vector3 local = ship != null ? ship.transform.InverseTransformPoint(spot) : spot;
            Vector3 Now() => ship != null ? ship.transform.TransformPoint(local) : spot;
            BossKit.Effect("vfx_prespawn", Now());
            BossKit.Effect("fx_frostcloud", Now());
            BossKit.Effect("sfx_dverger_ice_aoe_start", Now());
            yield return new WaitForSeconds(0.8f);  // read the warning and get clear
            BossKit.Effect("vfx_prespawn", Now());
            // Only the owner fires the animation trigger, since the synced animation carries it to
            // the others.
            if (Owner && !Going && !string.IsNullOrEmpty(Kolga.BiteMotion))
            {
                ZSyncAnimation anim = GetComponent<ZSyncAnimation>();
                if (anim != null) anim.SetTrigger(Kolga.BiteMotion);
            }
            yield return new WaitForSeconds(0.8f);
            // The blow comes 1.6 s after the warning and hits only the local player within 3 m,
            // with armour-scaled share and push.
            if (!Going)
            {
                Vector3 blow = Now();
                BossKit.Effect("vfx_WaterImpact_VikingShip", blow);
                BossKit.Effect("fx_fenring_icenova", blow);
                BossKit.Effect("vfx_ice_destroyed", blow);
                Player p = Player.m_localPlayer;
                if (p != null) HurtMe(blow, 3f, ShareFor(p.GetBodyArmor()), StrikePush, 0);
                Plugin.Debug("Kólga: her blow on the deck");
            }
        }

        private IEnumerator Ring(Vector3 around)
        {
            float level = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : around.y;
            // Plays at t = 0, 2.2 and 4.4, so three bursts over the 6 s hold. Each uses the ship's
            // current position and eight splashes 12 m out, turned a further 44° each time.
            for (float t = 0f; t < HoldFor; t += 2.2f)
            {
                Ship ship = NearestShip(around, 30f);
                Vector3 hull = ship != null ? ship.transform.position : around;
                float reach = 12f;
                float spin = t * 20f;
                for (int i = 0; i < 8; i++)
                {
                    float angle = (spin + i * 45f) * Mathf.Deg2Rad;
                    BossKit.Effect("vfx_WaterImpact_Karve",
                        new Vector3(hull.x + Mathf.Sin(angle) * reach, level, hull.z + Mathf.Cos(angle) * reach));
                }
                yield return new WaitForSeconds(2.2f);
            }
        }

        /// <summary>
        /// Run and Begin treat stage 2 as the end of the fight.
        /// </summary>
        private static readonly float[] stages = { 0.5f, 0.25f };

        private IEnumerator Sinking()
        {
            // After 9 s her body goes kinematic so physics does not fight the scripted sink of 3
            // m/s for about 4 s, some 12 m. Three splashes mark 5 m behind, at and ahead of her
            // along her facing.
            yield return new WaitForSeconds(9f);
            Rigidbody body = GetComponent<Rigidbody>();
            if (body != null) body.isKinematic = true;
            float level = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : transform.position.y;
            Vector3 at = new Vector3(transform.position.x, level, transform.position.z);
            for (int i = 0; i < 3; i++)
                BossKit.Effect("vfx_WaterImpact_VikingShip", at + transform.forward * (i * 5f - 5f));
            for (float t = 0f; t < 4f; t += Time.deltaTime)
            {
                transform.position += Vector3.down * 3f * Time.deltaTime;
                yield return null;
            }
            Kolga.SetPool(at);
            Story.Set("iovp3kolgadone");
            // Every client sets the pool and the story flag, but only the owner destroys the
            // networked object.
            if (nview != null && nview.IsValid() && nview.IsOwner() && ZNetScene.instance != null)
                ZNetScene.instance.Destroy(gameObject);
        }
    }
}
