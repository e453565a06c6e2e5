using UnityEngine;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;

namespace IslandsOfValheim;

// A beam of light over the place it stands, for a set time.
internal class BeamHere : MonoBehaviour
{
    internal float seconds = 6f, width = 0.8f, fade = 1.5f;

    private void Start()
    {
        // The beam starts once, on spawn, at the object's position then.
        LightBeam.Over(transform.position, seconds, width, 0.3f, fade, true);
    }
}

// The parts every boss fight shares, so each boss says only what makes it his: where
// the change sits, what crosses it, and what his body does at each stage.
internal abstract class BossFight : MonoBehaviour
{
    protected Character body;
    protected ZNetView nview;
    protected Light glow;
    protected float walkSpeed, runSpeed;
    /// <summary>
    /// -1 marks that no stage has been seen yet on this machine.
    /// </summary>
    private int seenStage = -1;
    private float nextStageAllowed;

    /// <summary>
    /// The stage lives in the network record under this key, so every machine reads the same stage.
    /// </summary>
    protected abstract string StageKey { get; }
    protected virtual float StageGap { get { return 10f; } }
    /// <summary>
    /// Stage n advances when health falls to or under entry n, so there are as many stages past the
    /// first as entries, and they must fall in order.
    /// </summary>
    protected abstract float[] Thresholds { get; }
    protected virtual string LineFor(int stage) { return null; }

    protected virtual void Awake()
    {
        body = GetComponent<Character>();
        nview = GetComponent<ZNetView>();
        Transform child = BossKit.Bone(transform, BossKit.GlowChild);
        glow = child != null ? child.GetComponent<Light>() : null;
        if (body != null)
        {
            walkSpeed = body.m_speed;
            runSpeed = body.m_runSpeed;
        }
    }

    protected int Stage
    {
        // Stage 0 until the network record is ready.
        get { return (nview != null && nview.IsValid()) ? nview.GetZDO().GetInt(StageKey) : 0; }
    }

    private void Update()
    {
        if (body == null || nview == null || !nview.IsValid())
        {
            return;
        }
        int stage = Stage;
        if (seenStage < 0)
        {
            // A player arriving mid-fight hears no line for the stage already reached.
            seenStage = stage; // the stage you arrive at has no line behind it
        }
        else if (stage != seenStage)
        {
            seenStage = stage;
            string line = LineFor(stage);
            if (line != null)
            {
                Say(line);
            }
        }
        Everywhere(stage);
        if (!nview.IsOwner() || body.IsDead())
        {
            return;
        }
        float[] thresholds = Thresholds;
        // At most one stage per StageGap seconds: a single huge blow cannot skip stages, and the
        // next one follows after the gap.
        if (stage < thresholds.Length && body.GetHealthPercentage() <= thresholds[stage]
            && Time.time >= nextStageAllowed)
        {
            stage++;
            nextStageAllowed = Time.time + StageGap;
            // Stored before Begin, so the new stage is already visible to every machine while it
            // begins.
            nview.GetZDO().Set(StageKey, stage);
            Plugin.Debug(name + ": stage " + stage + " at "
                + Mathf.RoundToInt(body.GetHealthPercentage() * 100f) + "% health");
            Begin(stage);
        }
        Run(stage);
    }

    // Runs on every machine; Begin and Run only where the boss is owned and alive.
    protected virtual void Everywhere(int stage) { }
    protected virtual void Begin(int stage) { }
    protected virtual void Run(int stage) { }
    internal virtual void AttackStarted() { }
    internal virtual void AttackLanded() { }
    // Called as the boss's hit reaches a target, after HurtScale has scaled it.
    internal virtual void Dealing(Character target, HitData hit) { }
    internal virtual float HurtScale(HitData hit) { return 1f; }

    // A prefab spawned where the boss's glow was as he falls.
    protected virtual string LastLight { get { return null; } }

    internal virtual void Fallen()
    {
        if (LastLight == null)
        {
            return;
        }
        // Nothing is spawned if the name is unknown; the glow's place is used when there is one,
        // else a metre above the root.
        GameObject template = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(LastLight) : null;
        if (template != null)
        {
            Instantiate(template, glow != null ? glow.transform.position : transform.position + Vector3.up,
                Quaternion.identity);
        }
    }

    // Only the body that owns its own fight runs it.
    protected bool Owner
    {
        get
        {
            return nview != null && nview.IsValid() && nview.IsOwner()
                && body != null && !body.IsDead();
        }
    }

    // Whether the boss is alerted or has a target.
    protected bool Engaged()
    {
        // Needs body: call only when the component sits on a character.
        BaseAI ai = body.GetBaseAI();
        return ai != null && (ai.IsAlerted() || ai.GetTargetCreature() != null);
    }

    // Who he has his eye on, or, failing that in a fight he has joined, the closest
    // player within range.
    protected Character Target(float range)
    {
        BaseAI ai = body.GetBaseAI();
        Character t = ai != null ? ai.GetTargetCreature() : null;
        if (t != null && !t.IsDead())
        {
            return t;
        }
        if (!Engaged())
        {
            return null;
        }
        return Player.GetClosestPlayer(transform.position, range);
    }

    protected bool LocalPlayerWithin(float range)
    {
        Player player = Player.m_localPlayer;
        // Strictly closer than the range counts.
        return player != null && Vector3.Distance(player.transform.position, transform.position) < range;
    }

    protected void Say(string line)
    {
        // Lines are shown only to a local player within 40 m.
        if (Chat.instance == null || !LocalPlayerWithin(40f))
        {
            return;
        }
        Chat.instance.SetNpcText(gameObject, Vector3.up * (body.GetHeight() + 0.6f),
            40f, 7f, "", line, false);
    }

    protected void Pace(float factor)
    {
        // Always scaled from the speeds read at Awake, so repeated calls never compound.
        body.m_speed = walkSpeed * factor;
        body.m_runSpeed = runSpeed * factor;
    }

    // A storm brought with a boss, and taken away when he goes.
    // It only comes down on this machine if the boss kit put it up.
    private bool forcedStorm;
    protected void Storm(bool want)
    {
        EnvMan env = EnvMan.instance;
        Player player = Player.m_localPlayer;
        // Asking for the state already set does nothing, so this may be called every frame.
        if (env == null || want == forcedStorm)
        {
            return;
        }
        // A player carrying the piece keeps the weather he has: no storm is forced on
        // him, and none is lifted from him.
        if (want && player != null && Story.CarriesPiece(player))
        {
            return;
        }
        // Marked down even when not lifted here, so a later call will not try again.
        forcedStorm = want;
        if (!want && player != null && Story.CarriesPiece(player))
        {
            return;
        }
        // An empty name clears the forced weather.
        env.SetForceEnvironment(want ? "ThunderStorm" : "");
        Plugin.Debug(name + "'s storm " + (want ? "comes" : "goes"));
    }

    protected virtual void OnDestroy()
    {
        // A boss that is removed in any way takes his storm with him.
        Storm(false);
    }

    // Calm, the glow pulses slowly and softly; fierce, it pulses fast, brighter and wider.
    protected void Shine(bool fierce, float baseIntensity, float baseRange)
    {
        if (glow == null)
        {
            return;
        }
        // Pulse runs 0 to 1: three times faster when fierce than calm.
        float pulse = Mathf.Sin(Time.time * (fierce ? 6f : 2f)) * 0.5f + 0.5f;
        // Calm, intensity runs 0.8 to 1.2 of the base; fierce, 1.8 to 2.8.
        glow.intensity = fierce ? baseIntensity * 1.8f + pulse * baseIntensity
            : baseIntensity * 0.8f + pulse * baseIntensity * 0.4f;
        glow.range = fierce ? baseRange * 1.6f : baseRange;
    }

}
