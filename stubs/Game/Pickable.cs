// Stand-in for the host game's Pickable (global namespace): something picked by hand (berries, a pole); it gives its item and may grow back.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Pickable : MonoBehaviour, Hoverable, Interactable
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public DropTable m_extraDrops = new DropTable();
    public string m_overrideName = "";
    public float m_respawnTimeMinutes;
    public float m_spawnOffset = 0.5f;
    public EffectList m_pickEffector = new EffectList();
    public bool m_useInteractAnimation;
    public float m_aggravateRange;
    public bool m_defaultPicked;
    public bool m_defaultEnabled = true;
    public bool m_dontScale;
    public GameObject m_hideWhenPicked;

    [System.NonSerialized] public bool m_picked;
    [System.NonSerialized] public float m_pickedTime;
    [System.NonSerialized] public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        SetPicked(m_defaultPicked);
    }

    public void Update()
    {
        // Grows back once its respawn time has passed.
        if (m_picked && m_respawnTimeMinutes > 0f && Time.time - m_pickedTime >= m_respawnTimeMinutes * 60f) SetPicked(false);
    }

    // Picks it: its items fall at the spot, the effect plays and it shows as picked.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        // The pick happens locally in this stub, while the game's version asks the object's owner
        // over the network to pick it.
        if (repeat || m_picked || !m_defaultEnabled) return false;
        Vector3 at = transform.position + Vector3.up * m_spawnOffset;
        if (m_itemPrefab != null)
            for (int i = 0; i < m_amount; i++) Object.Instantiate(m_itemPrefab, at, Quaternion.identity);
        foreach (GameObject extra in m_extraDrops.GetDropList()) Object.Instantiate(extra, at, Quaternion.identity);
        m_pickEffector.Create(transform.position, Quaternion.identity);
        SetPicked(true);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public void SetPicked(bool picked)
    {
        m_picked = picked;
        if (picked) m_pickedTime = Time.time;
        if (m_hideWhenPicked != null) m_hideWhenPicked.SetActive(!picked);
    }

    public string GetHoverName()
    {
        if (!string.IsNullOrEmpty(m_overrideName)) return Localization.instance.Localize(m_overrideName);
        ItemDrop drop = m_itemPrefab != null ? m_itemPrefab.GetComponent<ItemDrop>() : null;
        return drop != null ? Localization.instance.Localize(drop.m_itemData.m_shared.m_name) : name;
    }

    public string GetHoverText() => m_picked ? "" : GetHoverName() + Localization.instance.Localize("\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup");
}
