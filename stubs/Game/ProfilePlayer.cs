// Stand-in for the game's player profile (not the real game code): name, id and lifetime statistics.
using System.Collections.Generic;

/// <summary>Lifetime statistics a profile counts.</summary>
public enum PlayerStatType
{
    Deaths,
    EnemyKills,
    PlayerKills,
    PlayerHits,
    BossKills,
    CraftsOrUpgrades,
    Builds,
    Jumps,
    Sleep,
    FoodEaten,
    Tree,
    Logs,
    Mines,
    BeesHarvested,
    SapHarvested,
    CreatureTamed,
    PortalsUsed,
    ArrowsShot,
    UseGuardianPower
}

/// <summary>A character's profile: its name, player id and statistics (one stats entry per profile).</summary>
public partial class PlayerProfile
{
    public class PlayerStats
    {
        public Dictionary<PlayerStatType, float> m_stats = new Dictionary<PlayerStatType, float>();
    }

    private static bool m_bypassCheatChecks;

    /// <summary>When set, achievements are granted even after cheats were used.</summary>
    public static bool s_bypassCheatChecks
    {
        get { return m_bypassCheatChecks; }
        set { m_bypassCheatChecks = value; }
    }

    public string m_playerName = "Stranger";
    public long m_playerID;
    public byte[] m_playerData;
    public PlayerStats[] m_playerStats = { new PlayerStats() };

    public long GetPlayerID()
    {
        return m_playerID;
    }

    public string GetName()
    {
        return m_playerName;
    }

    /// <summary>Gives the spawned player this profile's id and name, and its saved data if there is any.</summary>
    public void LoadPlayerData(Player player)
    {
        player.SetPlayerID(m_playerID, m_playerName);
        if (m_playerData != null)
        {
            player.Load(new ZPackage(m_playerData));
        }
    }

    public void IncrementStat(PlayerStatType stat, float amount = 1f)
    {
        float value;
        m_playerStats[0].m_stats.TryGetValue(stat, out value);
        m_playerStats[0].m_stats[stat] = value + amount;
    }
}
