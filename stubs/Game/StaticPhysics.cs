// Stand-in for the host game's StaticPhysics: a placed object settles onto the ground (or, with m_checkSolids, onto solid objects) shortly after it appears.
using System.Runtime.CompilerServices;
using UnityEngine;

public class StaticPhysics : MonoBehaviour
{
    public bool m_pushUp = true;
    public bool m_fall = true;
    public bool m_checkSolids;

    [System.NonSerialized] public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void Start()
    {
        Invoke(nameof(CheckFall), 0.5f);
    }

    // Never inlined, so a Harmony patch on it holds at every call.

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckFall()
    {
        if (!m_fall || ZoneSystem.instance == null) return;
        if (m_nview != null && (!m_nview.IsValid() || !m_nview.IsOwner())) return;
        Vector3 position = transform.position;
        float ground = ZoneSystem.instance.GetGroundHeight(position);
        if (m_checkSolids)
        {
            // Solid objects under it count too (its own colliders do not).
            int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
            foreach (RaycastHit hit in Physics.RaycastAll(position + Vector3.up * 0.5f, Vector3.down, 1000f, mask, QueryTriggerInteraction.Ignore))
                if (hit.collider != null && !hit.collider.transform.IsChildOf(transform)) ground = Mathf.Max(ground, hit.point.y);
        }
        if (position.y > ground + 0.05f || (m_pushUp && position.y < ground - 0.05f))
        {
            position.y = ground;
            transform.position = position;
            if (m_nview != null) m_nview.GetZDO().SetPosition(position);
        }
    }
}
