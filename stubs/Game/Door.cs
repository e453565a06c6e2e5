// Stand-in for the host game's Door (global namespace): a door that opens and closes when used.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Door : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "door";
    public ItemDrop m_keyItem;
    public bool m_canNotBeClosed;
    public EffectList m_openEffects = new EffectList();
    public EffectList m_closeEffects = new EffectList();

    [System.NonSerialized] public ZNetView m_nview;
    // 0 closed, 1 or -1 open (to either side).
    [System.NonSerialized] public int m_state;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    /// <summary>
    /// This stub only flips the local m_state and plays the effects, and it never reads m_keyItem,
    /// the user or m_nview. In the host game the door state lives in the networked object, and a
    /// locked door needs its key.
    /// </summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        if (m_state != 0 && m_canNotBeClosed) return false;
        m_state = m_state == 0 ? 1 : 0;
        (m_state == 0 ? m_closeEffects : m_openEffects).Create(transform.position, transform.rotation);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] " + (m_state == 0 ? "$piece_door_open" : "$piece_door_close"));

    public string GetHoverName() => Localization.instance.Localize(m_name);
}
