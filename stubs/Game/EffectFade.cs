// Stand-in for the host game's EffectFade (global namespace): an effect object that fades in and out (plain holder).
using UnityEngine;

public class EffectFade : MonoBehaviour
{
    public float m_fadeDuration = 1f;
    public bool m_active = true;

    public void SetActive(bool active)
    {
        m_active = active;
    }
}
