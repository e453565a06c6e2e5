// Stand-in for the host game's Fireplace (global namespace): a fire with fuel; its objects show whether it burns.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Fireplace : MonoBehaviour
{
    public string m_name = "Fire";
    public float m_startFuel = 3f;
    public float m_maxFuel = 10f;
    public float m_secPerFuel = 3f;
    public bool m_infiniteFuel;
    public ItemDrop m_fuelItem;

    public GameObject m_enabledObject;
    public GameObject m_enabledObjectLow;
    public GameObject m_enabledObjectHigh;
    public GameObject m_halfObject;
    public GameObject m_emptyObject;
    public GameObject m_playerBaseObject;

    public EffectList m_fuelAddedEffects = new EffectList();
    [System.NonSerialized] public ZNetView m_nview;
    [System.NonSerialized] public float m_fuel;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_fuel = m_startFuel;
        UpdateState();
    }

    /// <summary>
    /// This stub burns the fuel down locally every frame, while the host game keeps the fuel level
    /// in the networked object.
    /// </summary>
    public void Update()
    {
        if (m_infiniteFuel || m_fuel <= 0f) return;
        m_fuel = Mathf.Max(0f, m_fuel - Time.deltaTime / Mathf.Max(0.001f, m_secPerFuel));
        UpdateState();
    }

    public bool IsBurning() => m_infiniteFuel || m_fuel > 0f;

    public void UpdateState()
    {
        bool burning = IsBurning();
        if (m_enabledObject != null) m_enabledObject.SetActive(burning);
        if (m_enabledObjectHigh != null) m_enabledObjectHigh.SetActive(burning && (m_infiniteFuel || m_fuel > m_maxFuel * 0.5f));
        if (m_enabledObjectLow != null) m_enabledObjectLow.SetActive(burning && !m_infiniteFuel && m_fuel <= m_maxFuel * 0.5f);
        if (m_halfObject != null) m_halfObject.SetActive(!m_infiniteFuel && m_fuel > 0f && m_fuel <= m_maxFuel * 0.5f);
        if (m_emptyObject != null) m_emptyObject.SetActive(!burning);
        if (m_playerBaseObject != null) m_playerBaseObject.SetActive(burning);
    }
}
