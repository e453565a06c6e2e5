// Stand-in for the host game's SE_Rested (global namespace): lasts longer the more comfortable
// the place the player rests in.
using System.Runtime.CompilerServices;

public class SE_Rested : StatusEffect
{
    public float m_baseTTL = 300f;
    public float m_TTLPerComfortLevel = 60f;

    public override void Setup(Character character)
    {
        base.Setup(character);
        UpdateTTL();
    }

    public override void ResetTime()
    {
        UpdateTTL();
    }

    /// <summary>Sets the length from the player's comfort; a longer rest than what is left restarts the timer.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTTL()
    {
        Player player = m_character as Player;
        int comfort = player != null ? player.GetComfortLevel() : 1;
        float ttl = m_baseTTL + (comfort - 1) * m_TTLPerComfortLevel;
        if (ttl > m_ttl - m_time)
        {
            m_ttl = ttl;
            m_time = 0f;
        }
    }
}
