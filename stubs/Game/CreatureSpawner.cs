// Stand-in for the host game's CreatureSpawner (global namespace): keeps one creature at its spot.
// When a player comes within trigger distance and none of its creatures lives, it spawns one (its
// level rolled), and again after the respawn time once that one has died.
using UnityEngine;

public class CreatureSpawner : MonoBehaviour
{
    public GameObject m_creaturePrefab;
    public int m_minLevel = 1;
    public int m_maxLevel = 1;
    public float m_levelupChance = 10f;
    public float m_respawnTimeMinuts = 20f;
    public float m_triggerDistance = 60f;
    public bool m_spawnAtDay = true;
    public bool m_spawnAtNight = true;
    public bool m_requireSpawnArea;
    public bool m_setPatrolSpawnPoint;
    public bool m_wakeUpAnimation;

    [System.NonSerialized] public ZNetView m_nview;
    [System.NonSerialized] public Character m_spawned;
    [System.NonSerialized] public float m_checkTimer;
    public const float CheckInterval = 2f;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void Update()
    {
        m_checkTimer -= Time.deltaTime;
        if (m_checkTimer > 0f)
        {
            return;
        }
        m_checkTimer = CheckInterval;
        UpdateSpawner();
    }

    public void UpdateSpawner()
    {
        if (m_creaturePrefab == null || (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()))
        {
            return;
        }
        if (m_spawned != null && !m_spawned.IsDead())
        {
            return;
        }
        double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
        if (m_spawned != null || HasSpawned())
        {
            // The last one died (or is gone): wait out the respawn time from its death.
            if (m_spawned != null)
            {
                SetTime("alive_time", 0L);
                SetTime("death_time", (long)now);
                m_spawned = null;
            }
            if (m_respawnTimeMinuts <= 0f || now - GetTime("death_time") < m_respawnTimeMinuts * 60f)
            {
                return;
            }
        }
        bool day = EnvMan.instance == null || EnvMan.IsDaylight();
        if ((day && !m_spawnAtDay) || (!day && !m_spawnAtNight))
        {
            return;
        }
        if (!Player.IsPlayerInRange(transform.position, m_triggerDistance))
        {
            return;
        }
        Spawn((long)now);
    }

    private bool HasSpawned()
    {
        return GetTime("death_time") > 0L || GetTime("alive_time") > 0L;
    }

    private long GetTime(string key)
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(key, 0L) : 0L;
    }

    private void SetTime(string key, long value)
    {
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(key, value);
        }
    }

    /// <summary>Makes the creature here, rolling each further level with m_levelupChance percent.</summary>
    public Character Spawn(long now)
    {
        GameObject go = Instantiate(m_creaturePrefab, transform.position, transform.rotation);
        Character character = go.GetComponent<Character>();
        SetTime("alive_time", now > 0L ? now : 1L);
        if (character == null)
        {
            return null;
        }
        int level = Mathf.Max(1, m_minLevel);
        while (level < m_maxLevel && Random.Range(0f, 100f) <= m_levelupChance)
        {
            level++;
        }
        if (level > 1)
        {
            character.SetLevel(level);
        }
        BaseAI ai = go.GetComponent<BaseAI>();
        if (ai != null && m_setPatrolSpawnPoint)
        {
            ai.SetPatrolPoint(transform.position);
        }
        m_spawned = character;
        return character;
    }
}
