// Stand-in for the host game's Ship (global namespace): a boat players stand on. Its hull health
// lives in its WearNTear; in the Ashlands the hot water damages it.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Ship : MonoBehaviour
{
    public static List<Ship> s_currentShips = new List<Ship>();

    public GameObject m_sailObject;
    public float m_boardRadius = 5f;
    public float m_ashlandsDamage = 5f;
    public float m_ashlandsDamageInterval = 1f;

    [System.NonSerialized] public ZNetView m_nview;
    public WearNTear m_wearNTear;
    public Rigidbody m_body;
    public List<Player> m_players = new List<Player>();
    [System.NonSerialized] public float m_ashTimer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_wearNTear = GetComponent<WearNTear>();
        m_body = GetComponent<Rigidbody>();
        s_currentShips.Add(this);
    }

    public void OnDestroy()
    {
        s_currentShips.Remove(this);
    }

    /// <summary>The ship the local player is on, or null.</summary>
    public static Ship GetLocalShip()
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return null;
        }
        foreach (Ship ship in s_currentShips)
        {
            if (ship != null && ship.IsPlayerInBoat(player))
            {
                return ship;
            }
        }
        return null;
    }

    public bool IsPlayerInBoat(Player player)
    {
        return m_players.Contains(player) || player.GetControlledShip() == this;
    }

    public void Update()
    {
        // Who is aboard comes from a radius and height check each frame; the game's ship collects
        // players with a trigger collider on the deck.
        m_players.Clear();
        foreach (Player player in Player.GetAllPlayers())
        {
            Vector3 d = player.transform.position - transform.position;
            if (new Vector2(d.x, d.z).magnitude <= m_boardRadius && Mathf.Abs(d.y) < 3f)
            {
                m_players.Add(player);
            }
        }
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner())
        {
            return;
        }
        m_ashTimer += Time.deltaTime;
        if (m_ashTimer >= m_ashlandsDamageInterval)
        {
            m_ashTimer = 0f;
            if (WorldGenerator.instance != null && WorldGenerator.instance.GetBiome(transform.position) == Heightmap.Biome.AshLands)
            {
                TakeAshlandsDamage();
            }
        }
    }

    /// <summary>The Ashlands' water burns the hull.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TakeAshlandsDamage()
    {
        if (m_wearNTear == null)
        {
            return;
        }
        HitData hit = new HitData();
        hit.m_damage.m_fire = m_ashlandsDamage;
        hit.m_point = transform.position;
        m_wearNTear.ApplyDamage(m_ashlandsDamage, hit);
    }
}
