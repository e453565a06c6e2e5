using System.Collections;
using UnityEngine;

namespace IslandsOfValheim;

/// <summary>
/// Ormr, the frigate's ghost. At two thirds of his health he calls two shades up around him.
/// At a third the curse feeds him: from then on he heals by a share of the damage he deals.
/// <para>The host now and then turns him to mist and brings him back behind his target.
/// While he is in the mist, he is hidden on every machine.</para>
/// </summary>
internal class OrmrFight : BossFight
{
    /// <summary>Health fractions at which Ormr changes: shades are called at two thirds, the curse feeds him at a third.</summary>
    private static readonly float[] stages = { 2f / 3f, 1f / 3f };

    /// <summary>Whether Ormr is in the mist. Synced so every machine hides him alike.</summary>
    private const string HiddenKey = "IoV_OrmrHidden";

    /// <summary>The host vanish comes every this many seconds, and sooner once he is fed.</summary>
    private const float VanishEvery = 16f;

    /// <summary>
    /// Used in place of VanishEvery once the stage reaches FedStage; the next vanish is timed from
    /// when the last one started.
    /// </summary>
    private const float VanishEveryFed = 12f;

    /// <summary>The vanish only happens if his target is this close.</summary>
    private const float VanishReach = 15f;

    /// <summary>He is mist for this long, then appears behind the target.</summary>
    private const float VanishFor = 1.2f;

    /// <summary>How far behind the target he appears.</summary>
    private const float Behind = 2.5f;

    /// <summary>Fed, he keeps a share of everything he deals, up to a cap per hit.</summary>
    private const float DrainShare = 0.35f;
    /// <summary>
    /// Worked example: a 100 damage hit heals 35, a 200 hit heals 60 rather than 70.
    /// </summary>
    private const float DrainMax = 60f;

    /// <summary>The stage at which the shades are called.</summary>
    private const int ShadeStage = 1;

    /// <summary>The stage at which the curse feeds him.</summary>
    private const int FedStage = 2;

    /// <summary>How many shades he calls.</summary>
    private const int Shades = 2;

    /// <summary>The level the shades are spawned at.</summary>
    private const int ShadeLevel = 2;

    /// <summary>
    /// Taken with inactive children included, so parts switched off at Awake are still hidden and
    /// shown with the rest.
    /// </summary>
    private Renderer[] looks;
    private bool vanishing;
    private float nextVanish;
    /// <summary>
    /// Local mirror of the synced flag, so renderers are only touched when the flag changes.
    /// </summary>
    private bool shown = true;

    protected override string StageKey => "IoV_OrmrStage";

    protected override float[] Thresholds => stages;

    protected override string LineFor(int stage) => stage switch
    {
        ShadeStage => "$iov_ormr_stage_1",
        FedStage => "$iov_ormr_stage_2",
        _ => null
    };

    protected override void Awake()
    {
        base.Awake();
        looks = GetComponentsInChildren<Renderer>(true);
        // The first vanish can't come before ten seconds after he wakes, whatever the stage.
        nextVanish = Time.time + 10f;
    }

    protected override void Everywhere(int stage)
    {
        // The curse burns hotter once he is fed.
        Shine(stage >= FedStage, 1.3f, 3.5f);

        // Being in the mist is the same on every machine.
        bool hidden = nview.GetZDO().GetBool(HiddenKey, false);
        // Nothing to do when the local state already matches; hidden equals !shown exactly when
        // they agree.
        if (hidden == !shown) return;
        shown = !hidden;
        foreach (Renderer look in looks)
            if (look != null) look.enabled = shown;
        // The glow is not always among the child renderers, so it is switched on its own.
        if (glow != null) glow.enabled = shown;
    }

    protected override void Begin(int stage)
    {
        // Begin is taken to run once per stage reached; calling it again would raise another pair
        // of shades.
        if (stage == ShadeStage) StartCoroutine(CallShades());
        if (stage == FedStage)
        {
            BossKit.Effect("fx_summon_spirit_spawn", transform.position);
            Plugin.Debug("Ormr: the curse feeds him");
        }
    }

    protected override void Run(int stage)
    {
        // Outside a vanish he is never left hidden.
        if (!vanishing && nview.GetZDO().GetBool(HiddenKey, false)) nview.GetZDO().Set(HiddenKey, false);

        // Only one vanish at a time, and none before its time.
        if (vanishing || Time.time < nextVanish) return;
        Character target = Target(30f);
        // A target farther than VanishReach skips this frame without pushing nextVanish back, so
        // he tries again on the next Run.
        if (target == null || Vector3.Distance(target.transform.position, transform.position) > VanishReach) return;

        // The timer is set before the coroutine starts, so a vanish that ends early still waits
        // out the full interval.
        nextVanish = Time.time + (stage >= FedStage ? VanishEveryFed : VanishEvery);
        StartCoroutine(Vanish(target));
    }

    /// <summary>Host only: he turns to mist, then comes back behind the target.</summary>
    private IEnumerator Vanish(Character target)
    {
        // Set before the wait so Run neither starts a second vanish nor clears the hidden flag
        // meanwhile.
        vanishing = true;
        OrmrBossFight.Mist(transform.position, false);
        nview.GetZDO().Set(HiddenKey, true);

        yield return new WaitForSeconds(VanishFor);
        // After the wait he may have lost ownership or the target may be gone or dead; he is then
        // shown where he stood.
        if (!Owner || target == null || target.IsDead())
        {
            // Only the owner may write the ZDO, so the flag is cleared only when this machine
            // still owns him.
            if (nview != null && nview.IsValid() && nview.IsOwner()) nview.GetZDO().Set(HiddenKey, false);
            vanishing = false;
            yield break;
        }

        // Behind wherever they are by the time he gets back, else to either side.
        Vector3 behind = target.transform.position - target.transform.forward * Behind;
        // Tries behind first, then the target's right, then left; if no ground is found he stays
        // where he vanished but is still shown again.
        Vector3? spot = BossKit.Ground(behind) ?? BossKit.Ground(target.transform.position + target.transform.right * Behind)
            ?? BossKit.Ground(target.transform.position - target.transform.right * Behind);

        if (spot.HasValue)
        {
            Vector3 toward = target.transform.position - spot.Value;
            // Flattened so he faces the target without tilting when the spot is higher or lower.
            toward.y = 0;
            transform.position = spot.Value + Vector3.up * 0.1f;
            // Skipped when he lands almost on top of the target, where LookRotation has no usable
            // direction.
            if (toward.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(toward);
            var body = GetComponent<Rigidbody>();
            if (body != null)
            {
                // The body is moved too and its velocity zeroed, so physics does not pull him back
                // or carry the old momentum.
                body.position = transform.position;
                body.linearVelocity = Vector3.zero;
            }

            OrmrBossFight.Mist(spot.Value, true);
            Plugin.Debug($"Ormr comes out of the mist behind {target.m_name}");
        }

        // Reached whether or not a spot was found, so he never stays mist after a full vanish.
        nview.GetZDO().Set(HiddenKey, false);
        vanishing = false;
    }

    /// <summary>Calls his shades up around him, after a short spawn effect at each spot.</summary>
    private IEnumerator CallShades()
    {
        var spots = new Vector3[Shades];
        int made = 0;
        for (int i = 0; i < Shades; i++)
        {
            var ring = transform.position + Quaternion.Euler(0, Random.Range(0f, 360f), 0) * Vector3.forward * 4f;
            Vector3? spot = BossKit.Ground(ring);
            // Falls back to his own position when no ground is found at the ring point; each spot
            // is raised half a unit so the shade doesn't spawn in the ground.
            spots[made++] = (spot ?? transform.position) + Vector3.up * 0.5f;
            BossKit.Effect("fx_summon_spirit_spawn", spots[made - 1]);
        }

        yield return new WaitForSeconds(1.5f);

        var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("IoV_OrmrShade") : null;
        // Shades are only made if the prefab is registered and Ormr still exists after the wait.
        if (prefab == null || nview == null || !nview.IsValid()) yield break;
        for (int i = 0; i < made; i++)
        {
            var shade = Instantiate(prefab, spots[i], Quaternion.identity);
            var character = shade.GetComponent<Character>();
            if (character != null) character.SetLevel(ShadeLevel);
            var ai = shade.GetComponent<BaseAI>();
            if (ai != null) ai.Alert();
        }

        Plugin.Debug($"Ormr: {made} shades of his crew");
    }

    protected override string LastLight => "IoV_OrmrLastLight";

    internal override void Fallen()
    {
        base.Fallen();
        // The death effects come from the glow when there is one, otherwise from a unit above his
        // feet.
        Vector3 at = glow != null ? glow.transform.position : transform.position + Vector3.up;
        BossKit.Effect("vfx_wraith_death", at);
        BossKit.Effect("sfx_wraith_death", at);
        // Run on the plugin because this object is going away and its own coroutines would stop
        // with it.
        if (Plugin.Instance != null) Plugin.Instance.StartCoroutine(OrmrBossFight.Silence(transform.position));
    }

    /// <summary>Once fed, he heals by a share of the damage he deals to others, capped per hit.</summary>
    internal override void Dealing(Character target, HitData hit)
    {
        // Nothing is drained before the fed stage, or from hits on himself.
        if (Stage < FedStage || target == null || target == body) return;
        float hit_dmg = hit.GetTotalDamage();
        // Hits of zero or less total damage heal nothing.
        if (hit_dmg <= 0) return;
        body.Heal(Mathf.Min(hit_dmg * DrainShare, DrainMax), true);
    }
}
