// Stand-in for the host game's EnemyHud (global namespace): the health bars over creatures near
// the local player, one per character that TestShow lets through.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnemyHud : MonoBehaviour
{
    public class HudData
    {
        public Character m_character;
        public GameObject m_gui;
    }

    public static EnemyHud instance;

    public float m_maxShowDistance = 10f;
    public float m_bossShowDistance = 100f;
    public Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    public void Awake()
    {
        instance = this;
    }

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public void LateUpdate()
    {
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c.IsPlayer() || m_huds.ContainsKey(c))
            {
                continue;
            }
            if (TestShow(c, true))
            {
                ShowHud(c);
            }
        }
        foreach (Character c in new List<Character>(m_huds.Keys))
        {
            if (c == null || !TestShow(c, false))
            {
                HudData hud = m_huds[c];
                if (hud.m_gui != null)
                {
                    Destroy(hud.m_gui);
                }
                m_huds.Remove(c);
            }
        }
    }

    /// <summary>
    /// This stub makes only an empty named child object with no health bar in it, while the host
    /// game instantiates its HUD prefab.
    /// </summary>
    public void ShowHud(Character c)
    {
        GameObject gui = new GameObject("EnemyHud " + c.m_name);
        gui.transform.SetParent(transform, false);
        m_huds[c] = new HudData { m_character = c, m_gui = gui };
    }

    /// <summary>Whether a character gets a bar: alive, and near the local player (bosses from farther).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TestShow(Character c, bool isVisible)
    {
        Player player = Player.m_localPlayer;
        if (player == null || c == null || c == player || c.IsDead())
        {
            return false;
        }
        float distance = Vector3.Distance(player.transform.position, c.transform.position);
        return distance <= (c.IsBoss() ? m_bossShowDistance : m_maxShowDistance);
    }
}
