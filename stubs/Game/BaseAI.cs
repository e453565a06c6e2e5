// Stand-in for the host game's BaseAI (global namespace): a creature's mind: tuning fields, who
// counts as an enemy, being alerted and aggravated, and a patrol point.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    public enum AggravatedReason
    {
        Damage,
        Building,
        Theif,
    }

    public static List<BaseAI> s_instances = new List<BaseAI>();

    public float m_viewRange = 50f;
    public float m_viewAngle = 90f;
    public float m_hearRange = 9999f;
    public float m_randomMoveInterval = 5f;
    public float m_randomMoveRange = 4f;
    public float m_moveMinAngle = 10f;
    public float m_jumpInterval;
    public float m_flyAltitudeMin = 3f;
    public float m_flyAltitudeMax = 10f;
    public float m_idleSoundInterval = 5f;
    public bool m_avoidWater = true;
    public bool m_avoidFire;
    public bool m_afraidOfFire;
    public bool m_aggravatable;
    public bool m_smoothMovement = true;
    public Pathfinding.AgentType m_pathAgentType = Pathfinding.AgentType.Humanoid;
    public string m_spawnMessage = "";
    public string m_deathMessage = "";
    public string m_alertedMessage = "";
    public EffectList m_idleSound = new EffectList();
    public EffectList m_alertedEffects = new EffectList();

    [System.NonSerialized] public Character m_character;
    [System.NonSerialized] public ZNetView m_nview;
    [System.NonSerialized] public bool m_alerted;
    [System.NonSerialized] public bool m_aggravated;
    public bool m_huntPlayer;
    public Vector3 m_patrolPoint;
    public bool m_patrol;

    public virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        s_instances.Add(this);
    }

    public virtual void OnDestroy()
    {
        s_instances.Remove(this);
    }

    /// <summary>Whether a would attack b: different sides are enemies; players and what they
    /// spawned or tamed are one side.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b)
        {
            return false;
        }
        // Sides alone decide here, so a Dverger is always an enemy of a player. In the game,
        // Dverger turn on players only when aggravated.
        Character.Faction fa = SideOf(a);
        Character.Faction fb = SideOf(b);
        return fa != fb;
    }

    private static Character.Faction SideOf(Character c)
    {
        if (c.m_faction == Character.Faction.PlayerSpawned)
        {
            return Character.Faction.Players;
        }
        Tameable tame = c.GetComponent<Tameable>();
        return tame != null && tame.IsTamed() ? Character.Faction.Players : c.m_faction;
    }

    public static void AggravateAllInArea(Vector3 point, float radius, AggravatedReason reason)
    {
        foreach (BaseAI ai in s_instances.ToArray())
        {
            if (ai != null && ai.m_aggravatable && Vector3.Distance(point, ai.transform.position) < radius)
            {
                ai.SetAggravated(true, reason);
                ai.Alert();
            }
        }
    }

    public void SetAggravated(bool aggro, AggravatedReason reason)
    {
        m_aggravated = aggro;
    }

    public bool IsAggravated()
    {
        return m_aggravated;
    }

    public void Alert()
    {
        SetAlerted(true);
    }

    public void SetAlerted(bool alert)
    {
        if (alert && !m_alerted)
        {
            m_alertedEffects.Create(transform.position, Quaternion.identity);
        }
        m_alerted = alert;
    }

    public bool IsAlerted()
    {
        return m_alerted;
    }

    public void SetHuntPlayer(bool hunt)
    {
        m_huntPlayer = hunt;
    }

    public void SetPatrolPoint(Vector3 point)
    {
        m_patrol = true;
        m_patrolPoint = point;
    }

    public void LookTowards(Vector3 dir)
    {
        if (m_character != null)
        {
            m_character.SetLookDir(dir);
        }
    }

    public virtual Character GetTargetCreature()
    {
        return null;
    }

    /// <summary>Hurt: alerted, and the attacker becomes the target; a player's blow aggravates the aggravatable.</summary>
    public virtual void OnDamaged(float damage, Character attacker)
    {
        Alert();
        if (m_aggravatable && attacker != null && attacker.IsPlayer())
        {
            SetAggravated(true, AggravatedReason.Damage);
        }
    }
}
