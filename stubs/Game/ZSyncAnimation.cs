// Stand-in for the host game's ZSyncAnimation: passes animator triggers and values on to the object's Animator.
using UnityEngine;

public class ZSyncAnimation : MonoBehaviour
{
    public Animator m_animator;

    public void Awake() => m_animator = GetComponentInChildren<Animator>();

    public void SetTrigger(string name)
    {
        if (m_animator != null) m_animator.SetTrigger(name);
    }
}
