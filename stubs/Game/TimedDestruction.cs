// Stand-in for the host game's TimedDestruction (global namespace): removes its object after m_timeout seconds once triggered.
using UnityEngine;

public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    public bool m_triggerOnAwake;

    [System.NonSerialized] public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_triggerOnAwake) Trigger();
    }

    public void Trigger()
    {
        Invoke(nameof(DestroyNow), m_timeout);
    }

    public void DestroyNow()
    {
        if (m_nview != null && m_nview.IsValid())
        {
            if (!m_nview.IsOwner()) return;
            if (ZNetScene.instance != null)
            {
                ZNetScene.instance.Destroy(gameObject);
                return;
            }
        }
        Object.Destroy(gameObject);
    }
}
