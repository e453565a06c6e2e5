// Stand-in for the host game's Tameable (global namespace): a creature that can be tamed and
// petted; a tamed one is on the players' side.
using UnityEngine;

public class Tameable : MonoBehaviour
{
    public EffectList m_petEffect = new EffectList();
    public EffectList m_tamedEffect = new EffectList();
    [System.NonSerialized] public ZNetView m_nview;
    public bool m_tamed;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public bool IsTamed()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetBool("tamed", m_tamed) : m_tamed;
    }

}
