using System.Collections;
using UnityEngine;

namespace IslandsOfValheim;


/// <summary>
/// The Hafdís. The host works out the aim and the timings; the feathers and
/// the pull are then played on every machine, aimed at the player by ID.
///
/// The pull is stored on the boss's ZDO (who and how many), and each Player
/// reads the state off the boss and pulls itself.
/// </summary>
class HafdisFight : BossFight
{
    const string PullsKey = "IoV_HafdisPulls", PullWhoKey = "IoV_HafdisPullWho";

    const float RainEvery = 14, RainEveryStorm = 9, RainReach = 25f, RainWarning = 1.4f;
    const float RainHeight = 8f, RainSpread = 1.6f, RainLead = 0.8f;
    const int Feathers = 5,
              FeathersStorm = 8;
    const float FeatherPierce = 100f;

    const float PullEvery = 16, PullEveryStorm = 10, PullReach = 18f, PullWarning = 1.2f,
                PullSpeed = 1.6f, PullMax = 15f, PullStormFactor = 1.25f;

    const int PullStage = 1;
    const int StormStage = 2;

    // How close the target must stand for the claws to reach.
    const float ClawReach = 3f;

    Story.Keeper keeper;

    float nextRain, nextPull;
    bool busy;
    bool clawing;

    // The pull count last seen on the ZDO, so each pull is felt once.
    int seenPulls = -1;

    protected override string StageKey => "IoV_HafdisStage";

    static readonly float[] stages = { 2f / 3, 1f / 3 };
    protected override float[] Thresholds => stages;

    static readonly int wet = "Wet".GetStableHashCode();

    protected override string LineFor(int stage) => stage switch
    {
        1 => "$iov_hafdis_stage_1",
        2 => "$iov_hafdis_stage_2",
        _ => null,
    };

    protected override void Awake()
    {
        base.Awake();

        keeper = Story.KeeperOf(body);

        nextRain = Time.time + 6f;
        nextPull = Time.time + 8f;
    }

    bool Fighting => keeper != null && body.m_faction == keeper.Faction;

    protected override void Everywhere(int stage)
    {
        Shine(stage >= 2, 1.6f, 5f);
        Storm(stage >= 2 && !body.IsDead() && LocalPlayerWithin(60f));

        Pulled();
    }

    protected override void Run(int stage)
    {
        if (!Fighting || busy)
            return;

        var target = Target(RainReach);
        if (target == null)
            return;

        float distance = Vector3.Distance(target.transform.position, transform.position);

        // The pull only reaches a player.
        if (stage >= PullStage && Time.time >= nextPull && distance < PullReach && distance > 3f
            && target is Player)
        {
            // The next pull is timed from the start of this one, not its end, so the 1.7 s wind-up
            // counts against the gap.
            nextPull = Time.time + (stage >= StormStage ? PullEveryStorm : PullEvery);
            StartCoroutine(Pull((Player)target));
        }
        else if (Time.time >= nextRain && distance < RainReach)
        {
            nextRain = Time.time + (stage >= StormStage ? RainEveryStorm : RainEvery);

            // Where the target will be a little later.
            Vector3 where = target.transform.position + target.GetVelocity() * RainLead;
            where.y = target.transform.position.y;

            StartCoroutine(Rain(where, stage >= StormStage ? FeathersStorm : Feathers));
        }
    }

    protected override string LastLight => "IoV_HafdisLastLight";

    internal override void Fallen()
    {
        base.Fallen();

        Vector3 where = BossKit.Ground(transform.position) ?? transform.position;
        BossKit.Effect("IoV_HafdisBeam", where);
        BossKit.Effect("vfx_odin_despawn", where);
    }

    // -----------------------------------------------------------------------
    // The edges
    // -----------------------------------------------------------------------

    // Read when her attack begins: whether the weapon is her claws.
    internal override void AttackStarted()
    {
        var human = body as Humanoid;
        var weapon = human != null ? human.GetCurrentWeapon() : null;
        string which = weapon != null && weapon.m_dropPrefab != null ? weapon.m_dropPrefab.name : "";
        Plugin.Debug($"Hafdís attacks: {which}");
        clawing = which.IndexOf("claw", System.StringComparison.OrdinalIgnoreCase) >= 0;
    }

    // The claws land only on a target close by and not above her.
    internal override void AttackLanded()
    {
        // The claws are spawned only on the owner, so each attack lands once.
        if (!clawing || !Owner) return;
        var target = Target(RainReach);
        if (target == null) return;

        Vector3 offset = target.transform.position - transform.position;
        offset.y = 0f;
        // Only the flat distance counts against ClawReach, and a target standing more than 1 m
        // above her is never reached.
        if (offset.magnitude > ClawReach ||
            target.transform.position.y > transform.position.y + 1f) return;

        BossKit.Spawn("IoV_HafdisClaws", target.transform.position + Vector3.up * 0.5f, body);
        Plugin.Debug($"Hafdís's claws reach {target.m_name}");
    }

    // Her own feathers and claws hurt her in full; everything else at half.
    internal override float HurtScale(HitData hit)
    {
        bool clawed = Mathf.Approximately(hit.m_damage.m_pierce, FeatherPierce) ||
                      Mathf.Approximately(hit.m_damage.m_slash, 110f);
        return clawed ? 1f : 0.5f;
    }

    internal override void Dealing(Character target, HitData hit)
    {
        if (Mathf.Approximately(hit.m_damage.m_pierce, FeatherPierce))
            Plugin.Debug($"Hafdís's feather hits {target.m_name}");
    }

    // -----------------------------------------------------------------------

    // A wind-up: show it happening, then do it.
    System.Collections.IEnumerator Pull(Player target)
    {
        busy = true;

        BossKit.Effect("sfx_fallenvalkyrie_attack_spin_charge", transform.position);
        BossKit.Effect("fx_float_hitwater", target.transform.position);

        yield return new WaitForSeconds(PullWarning);

        // Ownership can move, or the target die, during the warning; busy must still be cleared,
        // or Run never starts another move.
        if (!Owner || target == null || target.IsDead())
        {
            busy = false;
            yield break;
        }

        var zdo = nview.GetZDO();
        // The player is written before the count is raised, because a changed count is what every
        // machine reacts to, reading the player at that moment.
        zdo.Set(PullWhoKey, target.GetPlayerID());
        zdo.Set(PullsKey, zdo.GetInt(PullsKey, 0) + 1);

        yield return new WaitForSeconds(0.5f);

        Spin(target);

        busy = false;

        Plugin.Debug($"Hafdís pulls {target.GetPlayerName()}");
    }

    // The pull, felt by the player it was aimed at, wherever they stand.
    void Pulled()
    {
        var zdo = nview.GetZDO();

        int pulls = zdo.GetInt(PullsKey, 0);

        // On first sight the current count is taken as seen, so a machine that loads the boss
        // later does not replay an old pull.
        if (seenPulls < 0)
        {
            seenPulls = pulls;
            return;
        }

        if (pulls == seenPulls)
            return;

        // Recorded before the target check, so a machine that was not pulled does not react to the
        // same pull later.
        seenPulls = pulls;

        var me = Player.m_localPlayer;
        if (me == null || me.IsDead() || zdo.GetLong(PullWhoKey) != me.GetPlayerID())
            return;

        // Towards her, but not all of the way.
        Vector3 offset = transform.position - me.transform.position;
        offset.y = 0f;
        float distance = offset.magnitude;
        if (distance < 2.5f) return;

        // At 10 m this gives (10 - 1.5) * 1.6 = 13.6, or 17 in the storm stage; from about 10.9 m
        // on it is capped at 15, or 18.75 in the storm stage.
        float push = Mathf.Min((distance - 1.5f) * PullSpeed, PullMax) *
                     (Stage >= StormStage ? PullStormFactor : 1f);

        BossKit.Effect("vfx_WaterImpact_Raft", me.transform.position);
        BossKit.Effect("sfx_land_water", me.transform.position);

        // The direction is normalised by the flat distance, and the added 4 up lifts the player
        // off the ground so the shove carries.
        me.ForceJump(offset / distance * push + Vector3.up * 4f, false);

        me.GetSEMan().AddStatusEffect(wet, true, 0, 0f, 0);
        StartCoroutine(Drip(me));
    }

    System.Collections.IEnumerator Drip(Player player)
    {
        var drip = BossKit.LocalEffect("vfx_Wet", player.transform);
        yield return new WaitForSeconds(1.5f);
        if (drip != null) Object.Destroy(drip);
    }

    // Equips her spin weapon and attacks with it. Every machine plays this.
    void Spin(Character target)
    {
        var human = body as Humanoid;
        if (human == null) return;

        foreach (var item in human.GetInventory().GetAllItems())
        {
            string prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
            if (prefab.IndexOf("spin", System.StringComparison.OrdinalIgnoreCase) < 0) continue;

            human.EquipItem(item, false);
            human.StartAttack(target, false);
            return;
        }
    }

    // A mark on the ground, then the feathers fall onto it.
    System.Collections.IEnumerator Rain(Vector3 where, int count)
    {
        busy = true;

        Vector3 ground = BossKit.Ground(where) ?? where;

        BossKit.Effect("IoV_HafdisMark", ground + Vector3.up * 0.4f);
        BossKit.Effect("vfx_prespawn", ground);
        BossKit.Effect("sfx_fallenvalkyrie_attack_spit_charge", transform.position);

        yield return new WaitForSeconds(RainWarning);

        // Cleared once the mark's warning ends, so Run may choose the next move while the feathers
        // still fall.
        busy = false;

        var projectile = ZNetScene.instance != null
            ? ZNetScene.instance.GetPrefab("fallenvalkyrie_feather_projectile") : null;
        // Only the owner spawns the feathers; every machine shows the mark and the warning sound.
        if (!Owner || projectile == null)
            yield break;
        for (int i = 0; i < count; i++)
        {
            // Around the point, a little, so they are not all the same feather.
            Vector2 spot = Random.insideUnitCircle * RainSpread;
            // Each feather starts 8 m above the ground, within 1.6 m of the mark.
            Vector3 from = ground + new Vector3(spot.x, RainHeight, spot.y);

            // Mostly straight down, and just enough sideways that they are
            // not one line.
            Vector3 dir = new Vector3(Random.Range(-0.5f, 0.5f), -28f,
                                       Random.Range(-0.5f, 0.5f));

            var shot = Object.Instantiate(projectile, from, Quaternion.LookRotation(dir));

            var it = shot.GetComponent<IProjectile>();
            if (it != null)
            {
                var hit = new HitData();
                hit.m_damage.m_pierce = FeatherPierce;
                hit.m_pushForce = 10f;
                hit.m_statusEffectHash = wet;
                hit.SetAttacker(body);

                it.Setup(body, dir, -1f, hit, null, null);
            }

            // 0.12 s apart, so eight feathers take about a second.
            yield return new WaitForSeconds(0.12f);
        }

        Plugin.Debug($"Hafdís: feather rain ({count})");
    }
}
