using UnityEngine;

namespace IslandsOfValheim
{
    /// <summary>
    /// Hafdís: a rain of feathers falls where her target is heading. From two-thirds of her
    /// health she also pulls a nearby player toward her and follows with her spin attack.
    /// From a third the storm sets in: rains and pulls come more often, with more feathers
    /// and a stronger pull. When she falls, a beam rises from the ground where she fell.
    /// </summary>
    internal class HafdisFight : BossFight
    {
        // The pull, shared through the ZDO: a counter every client watches, and whom it takes.
        private const string PullsKey = "IoV_HafdisPulls";
        private const string PullWhoKey = "IoV_HafdisPullWho";

        // The feathers: a rain where the target is heading, more often in the storm.
        private const float RainEvery = 14f;
        private const float RainEveryStorm = 9f;            // and more often near the end
        private const float RainReach = 25f;                // how far away she picks a target
        private const float RainWarning = 1.4f;             // how long the mark shows before they fall
        private const float RainHeight = 8f;                // the feathers start this high
        private const float RainSpread = 1.6f;              // across the mark
        private const float RainLead = 0.8f;                // and ahead of where the target is running
        private const int Feathers = 5;                     // feathers per rain
        private const int FeathersStorm = 8;                // and more near the end
        private const float FeatherPierce = 100f;           // the feather's pierce damage, also how her feathers are known

        // The pull: a player close to her is drawn in.
        private const float PullEvery = 16f;
        private const float PullEveryStorm = 10f;
        private const float PullReach = 18f;                // it needs a player close to her
        private const float PullWarning = 1.2f;             // the warning before the pull
        private const float PullSpeed = 1.6f;               // force per metre of distance
        private const float PullMax = 15f;                  // the most force a pull gets
        private const float PullStormFactor = 1.25f;        // in the storm the pull goes a quarter further

        // The stages: below two-thirds of her health she pulls, below a third the storm.
        private const int PullStage = 1;
        private const int StormStage = 2;

        // How near the target must be for her claws to strike.
        private const float ClawReach = 3f;

        private Story.Keeper keeper;
        private float nextRain;
        private float nextPull;
        private bool busy;
        private bool clawing;                               // the swing that's landing now is one of her claws'

        protected override string StageKey { get { return "IoV_HafdisStage"; } }
        protected override float[] Thresholds { get { return stages; } }

        /// <summary>
        /// Stage 0 has no line; only the two thresholds below full health announce themselves.
        /// </summary>
        protected override string LineFor(int stage)
        {
            if (stage == 1) return "$iov_hafdis_stage_1";
            if (stage == 2) return "$iov_hafdis_stage_2";
            return null;
        }

        protected override void Awake()
        {
            base.Awake();
            // The keeper's faction decides whether she is fighting; with no keeper she never
            // attacks.
            keeper = Story.KeeperOf(body);
            nextRain = Time.time + 6f;
            nextPull = Time.time + 8f;
        }

        private bool Fighting { get { return keeper != null && body.m_faction == keeper.Faction; } }

        protected override void Everywhere(int stage)
        {
            Shine(stage >= 2, 1.6f, 5f);
            Storm(stage >= 2 && !body.IsDead() && LocalPlayerWithin(60f));
            Pulled();
        }

        protected override void Run(int stage)
        {
            // Only one rain or pull at a time: busy holds from the warning until that attack lets
            // go.
            if (!Fighting || busy) return;

            Character target = Target(RainReach);
            if (target == null) return;

            float mark = Vector3.Distance(target.transform.position, transform.position);

            // The pull first, when a player is close enough.
            if (stage >= 1 && Time.time >= nextPull && mark < PullReach && mark > 3f
                && target is Player player)
            {
                nextPull = Time.time + (stage >= 2 ? PullEveryStorm : PullEvery);
                StartCoroutine(Pull(player));
                return;
            }

            if (Time.time >= nextRain && mark < RainReach)
            {
                nextRain = Time.time + (stage >= 2 ? RainEveryStorm : RainEvery);
                // The mark leads the target by 0.8 s of its velocity, kept at its feet' height:
                // running at 5 m/s puts it 4 m ahead.
                Vector3 mine = target.transform.position + target.GetVelocity() * RainLead;
                mine.y = target.transform.position.y;
                StartCoroutine(Rain(mine, stage >= 2 ? FeathersStorm : Feathers));
            }
        }

        protected override string LastLight { get { return "IoV_HafdisLastLight"; } }

        // On death: the beam on the ground below where she fell.
        internal override void Fallen()
        {
            base.Fallen();
            Vector3 at = BossKit.Ground(transform.position) ?? transform.position;
            BossKit.Effect("IoV_HafdisBeam", at);
            BossKit.Effect("vfx_odin_despawn", at);
        }

        internal override void AttackStarted()
        {
            // Her claws are known by the weapon's prefab name.
            Humanoid humanoid = body as Humanoid;
            ItemDrop.ItemData weapon = humanoid != null ? humanoid.GetCurrentWeapon() : null;
            string drop = weapon != null && weapon.m_dropPrefab != null ? weapon.m_dropPrefab.name : "";
            Plugin.Debug("Hafdís attacks: " + drop);
            clawing = drop.IndexOf("claw", System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        internal override void AttackLanded()
        {
            // Only the owner spawns the strike, and only for a swing AttackStarted marked as a
            // claw.
            if (!clawing || !Owner) return;

            // A claw swing at a target close by also spawns her claws' strike on it.
            Character target = Target(RainReach);
            if (target == null) return;

            Vector3 offset = target.transform.position - transform.position;
            offset.y = 0f;
            // Measured flat, within 3 m; a target more than 1 m above her is out of reach.
            if (offset.magnitude > ClawReach || target.transform.position.y > transform.position.y + 1f) return;

            BossKit.Spawn("IoV_HafdisClaws", target.transform.position + Vector3.up * 0.5f, body);
            Plugin.Debug("Hafdís's claws reach " + target.m_name);
        }

        internal override float HurtScale(HitData hit)
        {
            // Hits matched by exact damage value: the feathers' pierce, or a slash of 110, take
            // full effect.
            bool spirit = Mathf.Approximately(hit.m_damage.m_pierce, FeatherPierce)
                          || Mathf.Approximately(hit.m_damage.m_slash, 110f);
            return spirit ? 1f : 0.5f;                                          // full from these, half from all else
        }

        internal override void Dealing(Character target, HitData hit)
        {
            if (Mathf.Approximately(hit.m_damage.m_pierce, FeatherPierce)) Plugin.Debug("Hafdís's feather hits " + target.m_name);
        }

        private System.Collections.IEnumerator Rain(Vector3 where, int count)
        {
            busy = true;
            Vector3 mark = BossKit.Ground(where) ?? where;
            BossKit.Effect("IoV_HafdisMark", mark + Vector3.up * 0.4f); // the mark shows where they will fall
            BossKit.Effect("vfx_prespawn", mark);
            BossKit.Effect("sfx_fallenvalkyrie_attack_spit_charge", transform.position);
            yield return new WaitForSeconds(RainWarning);

            // Busy clears before the feathers fall, so a pull may start while the last feathers
            // are still coming down.
            busy = false;

            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("fallenvalkyrie_feather_projectile") : null;
            // Only the owner spawns the feathers; other clients see just the mark and sound, so
            // they aren't spawned twice.
            if (!Owner || prefab == null) yield break;

            for (int i = 0; i < count; i++)
            {
                Vector2 spread = Random.insideUnitCircle * RainSpread;
                Vector3 above = mark + new Vector3(spread.x, RainHeight, spread.y);
                // Almost straight down at 28, with a slight wobble so the feathers don't fall in
                // parallel.
                Vector3 down = new Vector3(Random.Range(-0.5f, 0.5f), -28f, Random.Range(-0.5f, 0.5f));

                GameObject projectile = Object.Instantiate(prefab, above, Quaternion.LookRotation(down));
                IProjectile shot = projectile.GetComponent<IProjectile>();
                if (shot != null)
                {
                    HitData hit = new HitData();
                    // This exact pierce value is how HurtScale and Dealing tell her feathers from
                    // other hits, so the two must stay equal.
                    hit.m_damage.m_pierce = FeatherPierce;
                    hit.m_pushForce = 10f;
                    hit.m_statusEffectHash = wet;
                    hit.SetAttacker(body);
                    shot.Setup(body, down, -1f, hit, null, null);
                }
                yield return new WaitForSeconds(0.12f);
            }

            Plugin.Debug("Hafdís: feather rain (" + count + ")");
        }

        // Warns, tells every client whom she pulls, then follows with her spin attack.
        private System.Collections.IEnumerator Pull(Player target)
        {
            busy = true;
            BossKit.Effect("sfx_fallenvalkyrie_attack_spin_charge", transform.position);
            BossKit.Effect("fx_float_hitwater", target.transform.position);
            yield return new WaitForSeconds(PullWarning);

            // The target may have died or left, or ownership moved during the warning; busy must
            // still be cleared.
            if (!Owner || target == null || target.IsDead()) { busy = false; yield break; }

            // Tell everyone who she's pulling, and that a pull has begun.
            ZDO mine = nview.GetZDO();
            // The player is written before the counter is raised, so a client seeing the new count
            // reads the right player.
            mine.Set(PullWhoKey, target.GetPlayerID());
            mine.Set(PullsKey, mine.GetInt(PullsKey, 0) + 1);

            // The spin follows half a second later, so it meets the player arriving from the pull.
            yield return new WaitForSeconds(0.5f);

            Spin(target);
            busy = false;
            Plugin.Debug("Hafdís pulls " + target.GetPlayerName());
        }

        // Every client watches the pull counter; only the player pulled is moved.
        private void Pulled()
        {
            ZDO mine = nview.GetZDO();
            int pulls = mine.GetInt(PullsKey, 0);
            // The first look only takes the count, so a client arriving mid-fight isn't pulled by
            // an old pull.
            if (seenPulls < 0) { seenPulls = pulls; return; }
            if (pulls == seenPulls) return;

            seenPulls = pulls;

            Player local = Player.m_localPlayer;
            // Every client runs this, but only the named local player is moved; everyone else just
            // records the count.
            if (local == null || local.IsDead() || mine.GetLong(PullWhoKey, 0L) != local.GetPlayerID()) return;

            Vector3 away = transform.position - local.transform.position;
            away.y = 0f;
            float distance = away.magnitude;
            if (distance < 2.5f) return;                        // already close; nothing to cover

            // Force grows 1.6 per metre beyond 1.5 m, capped at 15: at 10 m it's 13.6, and in the
            // storm 17.
            float force = Mathf.Min((distance - 1.5f) * PullSpeed, PullMax) * (Stage >= 2 ? PullStormFactor : 1f);
            BossKit.Effect("vfx_WaterImpact_Raft", local.transform.position);
            BossKit.Effect("sfx_land_water", local.transform.position);
            local.ForceJump(away / distance * force + Vector3.up * 4f, false);
            local.GetSEMan().AddStatusEffect(wet, true, 0, 0f, 0);
            StartCoroutine(Drip(local));                        // soaked, for a breath or two
        }

        // A local wet effect on the player for a moment.
        private System.Collections.IEnumerator Drip(Player player)
        {
            GameObject drip = BossKit.LocalEffect("vfx_Wet", player.transform);
            yield return new WaitForSeconds(1.5f);
            if (drip != null) Object.Destroy(drip);
        }

        // Equips her spinning weapon and attacks the target with it.
        private void Spin(Character target)
        {
            Humanoid humanoid = body as Humanoid;
            if (humanoid == null) return;
            foreach (ItemDrop.ItemData weapon in humanoid.GetInventory().GetAllItems())
            {
                string drop = weapon.m_dropPrefab != null ? weapon.m_dropPrefab.name : "";
                // The first inventory item whose prefab name holds "spin"; with none, no spin
                // follows.
                if (drop.IndexOf("spin", System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    humanoid.EquipItem(weapon, false);
                    humanoid.StartAttack(target, false);
                    return;
                }
            }
        }

        private int seenPulls = -1;

        private static readonly int wet = StringExtensionMethods.GetStableHashCode("Wet");
        /// <summary>
        /// Fractions of full health, highest first: crossing 0.667 gives stage 1 (the pull),
        /// crossing 0.333 gives stage 2 (the storm).
        /// </summary>
        private static readonly float[] stages = new float[] { 0.6666667f, 0.33333334f };
    }
}
