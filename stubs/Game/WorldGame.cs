// Stand-in for the game's session object (not the real game code): profile, player spawning, sleep.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The running game: holds the player profile, spawns the local player at a spawn point when a
/// (re)spawn is requested, lets the server skip the night once everybody is in bed and gets every
/// player up after.
/// </summary>
public partial class Game : MonoBehaviour
{
    public static Game instance;

    public static bool m_noMap;
    public static int m_worldLevel;
    public static float m_carryWeightRate = 1f;
    public static float m_durabilityRate = 1f;

    public GameObject m_playerPrefab;
    public PlayerProfile m_playerProfile;
    public Vector3 m_spawnPoint;
    public bool m_firstSpawn = true;
    public bool m_queuedIntro;
    public bool m_requestRespawn;
    public bool m_sleeping;

    private void Awake()
    {
        instance = this;
    }

    public void Start()
    {
        UpdateNoMap();
        m_requestRespawn = true;
    }

    private void Update()
    {
        if (m_requestRespawn)
        {
            Vector3 point;
            bool usedLogoutPoint;
            if (FindSpawnPoint(out point, out usedLogoutPoint, Time.deltaTime))
            {
                m_requestRespawn = false;
                SpawnPlayer(point);
            }
        }
        UpdateSleeping();
    }

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    /// <summary>The map is off when the world's "nomap" key is set.</summary>
    public void UpdateNoMap()
    {
        m_noMap = ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoMap);
    }

    public PlayerProfile GetPlayerProfile()
    {
        return m_playerProfile;
    }

    public void RequestRespawn(float delay, bool afterDeath = false)
    {
        CancelInvoke("_RequestRespawn");
        Invoke("_RequestRespawn", delay);
    }

    public void _RequestRespawn()
    {
        m_requestRespawn = true;
    }

    public bool FindSpawnPoint(out Vector3 point, out bool usedLogoutPoint, float dt)
    {
        point = m_spawnPoint;
        usedLogoutPoint = false;
        return ZNetScene.instance == null || ZNetScene.instance.IsAreaReady(point);
    }

    /// <summary>Replaces the dead local player by a new one from the player prefab.</summary>
    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        if (m_playerPrefab == null)
        {
            return null;
        }
        if (Player.m_localPlayer != null)
        {
            Object.Destroy(Player.m_localPlayer.gameObject);
        }
        GameObject go = Object.Instantiate(m_playerPrefab, spawnPoint, Quaternion.identity);
        Player player = go.GetComponent<Player>();
        player.SetLocalPlayer();
        if (m_playerProfile != null)
        {
            m_playerProfile.LoadPlayerData(player);
        }
        player.OnSpawned(m_queuedIntro);
        m_queuedIntro = false;
        m_firstSpawn = false;
        return player;
    }

    /// <summary>True when every player in the world lies in bed.</summary>
    public bool EverybodyIsTryingToSleep()
    {
        if (ZNet.instance == null)
        {
            return false;
        }
        List<ZDO> characters = ZNet.instance.GetAllCharacterZDOS();
        if (characters.Count == 0)
        {
            return false;
        }
        foreach (ZDO zdo in characters)
        {
            if (!zdo.GetBool(ZDOVars.s_inBed, false))
            {
                return false;
            }
        }
        return true;
    }

    private void UpdateSleeping()
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || EnvMan.instance == null)
        {
            return;
        }
        if (m_sleeping)
        {
            m_sleeping = false;
            SleepStop();
        }
        else if (EverybodyIsTryingToSleep())
        {
            m_sleeping = true;
            EnvMan.instance.SkipToMorning();
        }
    }

    /// <summary>The night is over: every player in bed gets up.</summary>
    public void SleepStop()
    {
        foreach (Player player in Player.GetAllPlayers())
        {
            if (player != null && player.IsSleeping())
            {
                player.SetSleeping(false);
            }
        }
    }
}
