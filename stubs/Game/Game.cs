// Stand-in for the host game's Game: the running world session and the player's profile; Start runs when the world starts.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;

    public PlayerProfile m_playerProfile;

    public void Awake()
    {
        instance = this;
        if (m_playerProfile == null) m_playerProfile = new PlayerProfile();
    }

    // Never inlined, so a Harmony patch on it holds at every call.

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;
}
