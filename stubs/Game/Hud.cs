// Stand-in for the host game's Hud (global namespace): the status effect rows of the local player.
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class Hud : MonoBehaviour
{
    public static Hud instance;

    // One row per shown status effect, each with its name text.
    public List<RectTransform> m_statusEffects = new List<RectTransform>();

    public List<StatusEffect> m_tempStatusEffects = new List<StatusEffect>();

    public void Awake()
    {
        instance = this;
        // The game's GUI carries the popup stack along with the HUD.
        if (UnifiedPopup.instance == null) gameObject.AddComponent<UnifiedPopup>();
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        m_tempStatusEffects.Clear();
        player.GetSEMan().GetHUDStatusEffects(m_tempStatusEffects);
        UpdateStatusEffects(m_tempStatusEffects);
    }

    // Makes as many rows as effects and writes each effect's name into its row.
    public void UpdateStatusEffects(List<StatusEffect> statusEffects)
    {
        while (m_statusEffects.Count > statusEffects.Count)
        {
            RectTransform last = m_statusEffects[m_statusEffects.Count - 1];
            m_statusEffects.RemoveAt(m_statusEffects.Count - 1);
            if (last != null) Destroy(last.gameObject);
        }
        while (m_statusEffects.Count < statusEffects.Count)
        {
            var row = new GameObject("StatusEffect");
            RectTransform rect = row.AddComponent<RectTransform>();
            row.transform.SetParent(transform, false);
            var name = new GameObject("Name");
            name.AddComponent<RectTransform>();
            name.transform.SetParent(row.transform, false);
            name.AddComponent<TextMeshProUGUI>();
            m_statusEffects.Add(rect);
        }
        for (int i = 0; i < statusEffects.Count; i++)
        {
            TMP_Text text = m_statusEffects[i].GetComponentInChildren<TMP_Text>();
            if (text != null) text.text = Localization.instance.Localize(statusEffects[i].m_name);
        }
    }
}
