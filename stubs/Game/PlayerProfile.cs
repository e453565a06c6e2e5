// Stand-in for the host game's PlayerProfile (global namespace): the saved profile of the player,
// here only its name, id and statistics.
using System.Collections.Generic;

public enum PlayerStatType
{
    Deaths,
    Jumps,
    Builds,
    Tree,
    Mines,
    EnemyKills,
    CreatureTamed,
    FoodEaten,
    DistanceSail,
    DeathByEnemyHit,
    DeathByPlayerHit,
    DeathByFall,
    DeathByDrowning,
    DeathByBurning,
    DeathByFreezing,
    DeathByPoisoned,
    DeathBySmoke,
    DeathByWater,
    DeathByTree,
    DeathByImpact,
    DeathBySelf,
}

/// <summary>Which difficulty a statistic is read for; the stand-in keeps one set of statistics.</summary>
public enum DifficultyRequirement
{
    None,
}

public class PlayerProfile
{
    public string m_playerName = "";
    public long m_playerID;
    public Dictionary<PlayerStatType, float> m_playerStats = new Dictionary<PlayerStatType, float>();

    public PlayerProfile(string name = "", long id = 0)
    {
        m_playerName = name;
        m_playerID = id;
    }

    public string GetName()
    {
        return m_playerName;
    }

    public long GetPlayerID()
    {
        return m_playerID;
    }

    public void IncrementStat(PlayerStatType stat, float amount = 1f)
    {
        m_playerStats.TryGetValue(stat, out float value);
        m_playerStats[stat] = value + amount;
    }

    public float GetStat(PlayerStatType stat)
    {
        return m_playerStats.TryGetValue(stat, out float value) ? value : 0f;
    }

    public float GetStat(PlayerStatType stat, DifficultyRequirement requirement)
    {
        return GetStat(stat);
    }
}
