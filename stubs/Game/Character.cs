// Stand-in for the host game's Character (global namespace): a living creature or player with
// health kept in its ZDO, status effects, damage (Damage -> RPC_Damage -> ApplyDamage ->
// CheckDeath -> OnDeath, as the host calls them) and simple movement.
// Methods the mod patches are marked NoInlining (here and in the other game stand-ins) so that a
// Harmony patch always runs, whoever calls them.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction
    {
        Players,
        AnimalsVeg,
        ForestMonsters,
        Undead,
        SeaMonsters,
        Boss,
        Dverger,
        PlayerSpawned,
    }

    public static List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public string m_bossEvent = "";
    public float m_health = 10f;
    public float m_speed = 2f;
    public float m_walkSpeed = 1.6f;
    public float m_runSpeed = 4f;
    public float m_swimSpeed = 2f;
    public float m_staggerDamageFactor;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_deathEffects = new EffectList();

    [System.NonSerialized] public ZNetView m_nview;
    [System.NonSerialized] public SEMan m_seman;
    [System.NonSerialized] public BaseAI m_baseAI;
    public bool m_blocking;
    [System.NonSerialized] public bool m_dead;
    public int m_level = 1;
    [System.NonSerialized] public float m_localHealth = -1f;
    [System.NonSerialized] public float m_localMaxHealth = -1f;
    public Vector3 m_moveDir;
    public Vector3 m_lookDir = Vector3.forward;
    public Vector3 m_currentVel;
    public bool m_walk;
    public bool m_swimming;
    public bool m_inWater;
    public bool m_onGround = true;
    public bool m_teleporting;
    public float m_staggerTimer;
    public float m_height = 1.8f;
    public Vector3 m_pushForce;
    public float m_maxAirAltitude = -10000f;

    public virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_baseAI = GetComponent<BaseAI>();
        m_seman = new SEMan(this, m_nview);
        if (m_nview != null && m_nview.IsValid())
        {
            m_level = m_nview.GetZDO().GetInt("level", m_level);
        }
        s_characters.Add(this);
    }

    /// <summary>Components added after this one are found here.</summary>
    public virtual void Start()
    {
        if (m_nview == null)
        {
            m_nview = GetComponent<ZNetView>();
            m_seman.m_nview = m_nview;
        }
        if (m_baseAI == null)
        {
            m_baseAI = GetComponent<BaseAI>();
        }
    }

    public virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    public virtual void Update()
    {
        if (IsDead())
        {
            return;
        }
        // Health set to nothing on the owner's machine (not only by a blow) ends the creature.
        if ((m_nview == null || !m_nview.IsValid() || m_nview.IsOwner()) && GetHealth() <= 0f)
        {
            CheckDeath();
            return;
        }
        float dt = Time.deltaTime;
        m_seman.Update(dt);
        if (m_staggerTimer > 0f)
        {
            m_staggerTimer -= dt;
        }
        UpdateMotion(dt);
    }

    /// <summary>Moves along the wished direction at walking, running or swimming speed.</summary>
    public void UpdateMotion(float dt)
    {
        // The transform is moved directly from speed and push, with no collision, gravity or
        // ground check. The game's Character moves through its Rigidbody instead.
        float speed = m_swimming ? m_swimSpeed : m_walk ? m_walkSpeed : m_speed;
        speed *= Mathf.Max(0f, 1f + m_seman.GetSpeedModifier(m_swimming));
        Vector3 dir = m_moveDir;
        dir.y = 0f;
        m_currentVel = (IsStaggering() ? Vector3.zero : dir * speed) + m_pushForce;
        if (m_currentVel != Vector3.zero)
        {
            transform.position += m_currentVel * dt;
        }
        // A push fades out over about a second.
        m_pushForce = Vector3.Lerp(m_pushForce, Vector3.zero, Mathf.Clamp01(dt * 4f));
        if (AlwaysRotateCamera() || dir == Vector3.zero)
        {
            SetLookDir(m_lookDir);
        }
        else
        {
            SetLookDir(dir);
        }
    }

    public static List<Character> GetAllCharacters()
    {
        return s_characters;
    }

    public virtual bool IsPlayer()
    {
        return false;
    }

    public bool IsBoss()
    {
        return m_boss;
    }

    public ZDOID GetZDOID()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    }

    public SEMan GetSEMan()
    {
        return m_seman;
    }

    public BaseAI GetBaseAI()
    {
        return m_baseAI;
    }

    // ---- health

    public float GetHealth()
    {
        if (m_nview != null && m_nview.IsValid())
        {
            return m_nview.GetZDO().GetFloat(ZDOVars.s_health, GetMaxHealth());
        }
        return m_localHealth < 0f ? GetMaxHealth() : m_localHealth;
    }

    public void SetHealth(float health)
    {
        health = Mathf.Min(health, GetMaxHealth());
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_health, health);
        }
        else
        {
            m_localHealth = health;
        }
    }

    public float GetMaxHealth()
    {
        if (m_nview != null && m_nview.IsValid())
        {
            return m_nview.GetZDO().GetFloat("max_health", m_health * m_level);
        }
        return m_localMaxHealth < 0f ? m_health * m_level : m_localMaxHealth;
    }

    public void SetMaxHealth(float health)
    {
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set("max_health", health);
        }
        else
        {
            m_localMaxHealth = health;
        }
        if (GetHealth() > health)
        {
            SetHealth(health);
        }
    }

    public float GetHealthPercentage()
    {
        float max = GetMaxHealth();
        return max > 0f ? GetHealth() / max : 0f;
    }

    public void Heal(float hp, bool showText = true)
    {
        // showText is ignored here; in the game it decides whether the healed amount is shown as
        // floating text.
        if (hp <= 0f || IsDead())
        {
            return;
        }
        SetHealth(Mathf.Min(GetHealth() + hp, GetMaxHealth()));
    }

    public bool IsDead()
    {
        return m_dead;
    }

    // ---- level

    public int GetLevel()
    {
        return m_level;
    }

    /// <summary>Each level adds the base health once more; a full creature stays full.</summary>
    public void SetLevel(int level)
    {
        if (level < 1)
        {
            return;
        }
        bool full = GetHealth() >= GetMaxHealth();
        m_level = level;
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set("level", level);
        }
        SetMaxHealth(m_health * level);
        if (full)
        {
            SetHealth(GetMaxHealth());
        }
        LevelEffects effects = GetComponentInChildren<LevelEffects>();
        if (effects != null)
        {
            effects.SetupLevelVisualization(level);
        }
    }

    // ---- damage and death

    /// <summary>A blow arriving: handed to RPC_Damage on this machine, as the owner would get it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (hit == null || IsDead())
        {
            return;
        }
        RPC_Damage(ZDOMan.GetSessionID(), hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (hit == null || IsDead() || m_teleporting)
        {
            return;
        }
        Character attacker = hit.GetAttacker();
        // Only body armour and status effects change the blow here. Resistances and weaknesses,
        // blocking, dodging and backstab bonuses, which the game's damage handling weighs, are not
        // applied.
        hit.m_damage.ApplyArmor(GetBodyArmor());
        m_seman.OnDamaged(hit, attacker);
        float damage = hit.GetTotalDamage();
        if (m_staggerDamageFactor > 0f && damage * hit.m_staggerMultiplier >= GetMaxHealth() * m_staggerDamageFactor)
        {
            m_staggerTimer = 0.5f;
        }
        ApplyDamage(hit, true, true);
        if (IsDead())
        {
            return;
        }
        if (hit.m_statusEffectHash != 0)
        {
            m_seman.AddStatusEffect(hit.m_statusEffectHash, true, 0, 0f, 0);
        }
        ApplyPushback(hit.m_dir, hit.m_pushForce);
        if (m_baseAI != null)
        {
            m_baseAI.OnDamaged(damage, attacker);
        }
    }

    public virtual float GetBodyArmor()
    {
        return 0f;
    }

    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects)
    {
        if (IsDead())
        {
            return;
        }
        float damage = hit.GetTotalDamage();
        if (damage <= 0f)
        {
            return;
        }
        SetHealth(GetHealth() - damage);
        m_lastHit = hit;
        if (triggerEffects && m_hitEffects != null)
        {
            m_hitEffects.Create(hit.m_point, Quaternion.identity, transform);
        }
        CheckDeath();
    }

    [System.NonSerialized] public HitData m_lastHit;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckDeath()
    {
        if (IsDead())
        {
            return;
        }
        if (GetHealth() <= 0f)
        {
            OnDeath();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnDeath()
    {
        m_dead = true;
        m_moveDir = Vector3.zero;
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set("dead", true);
        }
        if (m_deathEffects != null)
        {
            GameObject[] made = m_deathEffects.Create(transform.position, transform.rotation, transform);
            if (made != null)
            {
                foreach (GameObject go in made)
                {
                    Ragdoll ragdoll = go != null ? go.GetComponent<Ragdoll>() : null;
                    if (ragdoll != null)
                    {
                        OnRagdollCreated(ragdoll);
                    }
                }
            }
        }
        CharacterDrop drop = GetComponent<CharacterDrop>();
        if (drop != null)
        {
            drop.OnDeath();
        }
        Character killer = m_lastHit != null ? m_lastHit.GetAttacker() : null;
        if (!IsPlayer() && killer != null && killer == Player.m_localPlayer && Game.instance != null)
        {
            PlayerProfile profile = Game.instance.GetPlayerProfile();
            if (profile != null)
            {
                profile.IncrementStat(PlayerStatType.EnemyKills);
            }
        }
        if (!IsPlayer())
        {
            if (ZNetScene.instance != null && m_nview != null)
            {
                ZNetScene.instance.Destroy(gameObject);
            }
            else
            {
                Destroy(gameObject);
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnRagdollCreated(Ragdoll ragdoll)
    {
        ragdoll.m_level = m_level;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyPushback(Vector3 dir, float pushForce)
    {
        if (pushForce <= 0f || dir == Vector3.zero)
        {
            return;
        }
        // A push of 30 moves the body about a metre.
        m_pushForce = dir.normalized * (pushForce * 0.13f);
    }

    public bool IsStaggering()
    {
        return m_staggerTimer > 0f;
    }

    // ---- movement and state

    public void SetMoveDir(Vector3 dir)
    {
        m_moveDir = dir;
    }

    public void SetLookDir(Vector3 dir, float transitionTime = 0f)
    {
        if (dir.sqrMagnitude <= 0.0001f)
        {
            return;
        }
        m_lookDir = dir.normalized;
        Vector3 flat = new Vector3(m_lookDir.x, 0f, m_lookDir.z);
        if (flat.sqrMagnitude > 0.0001f)
        {
            transform.rotation = Quaternion.LookRotation(flat);
        }
    }

    public void SetWalk(bool walk)
    {
        m_walk = walk;
    }

    public Vector3 GetVelocity()
    {
        return m_currentVel;
    }

    public float GetHeight()
    {
        return m_height;
    }

    public virtual bool InAttack()
    {
        return false;
    }

    public bool IsTeleporting()
    {
        return m_teleporting;
    }

    public bool IsSwimming()
    {
        return m_swimming;
    }

    public bool InWater()
    {
        return m_inWater || m_swimming;
    }

    public virtual bool IsAttached()
    {
        return false;
    }

    /// <summary>Whether the body keeps facing its aim rather than where it walks.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AlwaysRotateCamera()
    {
        return m_blocking || InAttack();
    }

    /// <summary>Shown only for the local player (see Player.Message).</summary>
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool priority = false)
    {
    }
}
