// Stand-in for the host game's Ragdoll (global namespace): the body left when a creature dies,
// removed again after a while.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Ragdoll : MonoBehaviour
{
    public float m_ttl = 8f;
    public int m_level = 1;
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        if (m_ttl > 0f)
        {
            Invoke(nameof(Remove), m_ttl);
        }
    }

    public void Remove()
    {
        if (m_nview != null && ZNetScene.instance != null)
        {
            ZNetScene.instance.Destroy(gameObject);
        }
        else
        {
            Destroy(gameObject);
        }
    }
}
