// Stand-in for the host game's Projectile (global namespace): a shot that flies by its velocity under
// gravity and hands its hit to the first character it reaches, or stops on the ground or water.
using UnityEngine;

public class Projectile : MonoBehaviour, IProjectile
{
    public float m_gravity = 9.81f;
    public float m_rayRadius = 0.5f;
    public float m_ttl = 4f;

    [System.NonSerialized] public Character m_owner;
    [System.NonSerialized] public HitData m_hitData;
    [System.NonSerialized] public Vector3 m_vel;
    [System.NonSerialized] public float m_age;
    [System.NonSerialized] public bool m_didHit;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_hitData = hitData;
    }

    public void Update()
    {
        if (m_didHit)
        {
            return;
        }
        float dt = Time.deltaTime;
        m_age += dt;
        if (m_age >= m_ttl)
        {
            Destroy(gameObject);
            return;
        }
        m_vel += Vector3.down * (m_gravity * dt);
        Vector3 from = transform.position;
        Vector3 to = from + m_vel * dt;
        // Steps no longer than the hit radius, so a fast shot does not pass through a body.
        int steps = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(from, to) / m_rayRadius));
        Vector3 last = from;
        for (int i = 1; i <= steps; i++)
        {
            Vector3 p = Vector3.Lerp(from, to, (float)i / steps);
            transform.position = p;
            Character target = Reached(p);
            if (target != null)
            {
                Hit(target, p);
                return;
            }
            if (Landed(last, p))
            {
                Hit(null, p);
                return;
            }
            last = p;
        }
        if (m_vel.sqrMagnitude > 0.0001f)
        {
            transform.rotation = Quaternion.LookRotation(m_vel);
        }
    }

    /// <summary>The first living character other than the owner whose body lies within the radius of p.</summary>
    public Character Reached(Vector3 p)
    {
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c == m_owner || c.IsDead())
            {
                continue;
            }
            Vector3 feet = c.transform.position;
            Vector3 nearest = new Vector3(feet.x, Mathf.Clamp(p.y, feet.y, feet.y + c.GetHeight()), feet.z);
            if (Vector3.Distance(p, nearest) <= m_rayRadius)
            {
                return c;
            }
        }
        return null;
    }

    /// <summary>Whether the way from a to b meets a solid object, or b is at or under the ground or the water.</summary>
    public bool Landed(Vector3 a, Vector3 b)
    {
        Vector3 step = b - a;
        int solid = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
        if (step.sqrMagnitude > 0f)
        {
            foreach (RaycastHit hit in Physics.RaycastAll(a, step, step.magnitude, solid, QueryTriggerInteraction.Ignore))
            {
                // Characters are met by their bodies (Reached), not as ground.
                if (hit.collider.GetComponentInParent<Character>() == null)
                {
                    return true;
                }
            }
        }
        ZoneSystem zones = ZoneSystem.instance;
        return zones != null && (b.y <= zones.GetGroundHeight(b) || b.y <= zones.m_waterLevel);
    }

    /// <summary>Hands the hit to the target (if any), once, and goes.</summary>
    public void Hit(Character target, Vector3 point)
    {
        m_didHit = true;
        if (target != null && m_hitData != null)
        {
            m_hitData.m_point = point;
            if (m_hitData.m_dir == Vector3.zero)
            {
                m_hitData.m_dir = m_vel.normalized;
            }
            target.Damage(m_hitData);
        }
        Destroy(gameObject);
    }
}
