// Stand-in for the game's taming, breeding and growing up of creatures (not the real game code).
using System;
using UnityEngine;

/// <summary>
/// Taming: a fed wild creature counts its taming time down (s_tameTimeLeft) and becomes tame at
/// zero. Fed means the last feeding (s_tameLastFeeding, ZNet ticks) is less than m_fedDuration ago.
/// A tame follows or stays when a player commands it.
/// </summary>
public partial class Tameable : MonoBehaviour, Hoverable
{
    public ZNetView m_nview;
    public Character m_character;
    public MonsterAI m_monsterAI;
    public float m_fedDuration = 30f;
    public float m_tamingTime = 1800f;
    public float m_tamingSpeedMultiplierRange = 60f;
    public float m_tamingBoostMultiplier = 2f;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_monsterAI = GetComponent<MonsterAI>();
    }

    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || IsTamed() || IsHungry()
            || (m_monsterAI != null && m_monsterAI.IsAlerted()))
        {
            return;
        }
        float timeLeft = GetRemainingTime() - Time.deltaTime;
        m_nview.GetZDO().Set(ZDOVars.s_tameTimeLeft, timeLeft);
        if (timeLeft <= 0f)
        {
            m_character.SetTamed(true);
        }
    }

    public bool IsTamed()
    {
        return m_character != null && m_character.IsTamed();
    }

    public bool IsHungry()
    {
        if (m_nview == null || !m_nview.IsValid() || ZNet.instance == null)
        {
            return false;
        }
        long lastFeeding = m_nview.GetZDO().GetLong(ZDOVars.s_tameLastFeeding, 0L);
        return (ZNet.instance.GetTime() - new DateTime(lastFeeding)).TotalSeconds > m_fedDuration;
    }

    /// <summary>Taming seconds still to go.</summary>
    public float GetRemainingTime()
    {
        return m_nview.GetZDO().GetFloat(ZDOVars.s_tameTimeLeft, m_tamingTime);
    }

    /// <summary>Toggles between following the user and staying.</summary>
    public void Command(Humanoid user, bool message = true)
    {
        if (m_monsterAI == null)
        {
            return;
        }
        bool follow = m_monsterAI.GetFollowTarget() != user.gameObject;
        m_monsterAI.SetFollowTarget(follow ? user.gameObject : null);
        Player player = user as Player;
        if (message && player != null)
        {
            player.Message(MessageHud.MessageType.Center, GetHoverName() + (follow ? " follows" : " stays"));
        }
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !IsTamed())
        {
            return false;
        }
        Command(user, true);
        return true;
    }

    public string GetHoverText()
    {
        if (!IsTamed())
        {
            return GetHoverName() + (IsHungry() ? " (Hungry)" : " (Taming)");
        }
        return GetHoverName() + " (Tame)\n[<color=yellow><b>$KEY_Use</b></color>] Follow/Stay";
    }

    public string GetHoverName()
    {
        return m_character != null ? m_character.GetHoverName() : gameObject.name;
    }
}

/// <summary>
/// Breeding of tame creatures: on each m_updateInterval a ready creature with room and a partner
/// nearby may gain a love point; at m_requiredLovePoints it becomes pregnant (s_pregnant holds the
/// ZNet ticks), and after m_pregnancyDuration the offspring is born with the parent's level.
/// </summary>
public partial class Procreation : MonoBehaviour
{
    public ZNetView m_nview;
    public Character m_character;
    public BaseAI m_baseAI;
    public Tameable m_tameable;
    public float m_updateInterval = 10f;
    public float m_totalCheckRange = 10f;
    public int m_maxCreatures = 4;
    public float m_partnerCheckRange = 3f;
    public float m_pregnancyChance = 0.5f;
    public float m_pregnancyDuration = 10f;
    public int m_requiredLovePoints = 4;
    public int m_minOffspringLevel;
    public GameObject m_offspring;
    public GameObject m_seperatePartner;
    public GameObject m_noPartnerOffspring;
    public GameObject m_myPrefab;
    public GameObject m_offspringPrefab;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_baseAI = GetComponent<BaseAI>();
        m_tameable = GetComponent<Tameable>();
        InvokeRepeating("Procreate", m_updateInterval, m_updateInterval);
    }

    public void Procreate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || !m_character.IsTamed() || ZNet.instance == null)
        {
            return;
        }
        if (m_offspringPrefab == null)
        {
            m_offspringPrefab = m_offspring;
        }
        ZDO zdo = m_nview.GetZDO();
        if (IsPregnant())
        {
            if ((ZNet.instance.GetTime() - new DateTime(zdo.GetLong(ZDOVars.s_pregnant, 0L))).TotalSeconds < m_pregnancyDuration)
            {
                return;
            }
            zdo.Set(ZDOVars.s_pregnant, 0L);
            GameObject child = Instantiate(m_noPartnerOffspring != null ? m_noPartnerOffspring : m_offspringPrefab, transform.position + transform.forward, Quaternion.identity);
            Character childCharacter = child.GetComponent<Character>();
            if (childCharacter != null)
            {
                childCharacter.SetTamed(true);
                childCharacter.SetLevel(Mathf.Max(m_minOffspringLevel, m_character.GetLevel()));
            }
            else
            {
                ItemDrop egg = child.GetComponent<ItemDrop>();
                if (egg != null)
                {
                    egg.m_itemData.m_quality = Mathf.Max(1, m_character.GetLevel());
                }
            }
            return;
        }
        if (!ReadyForProcreation())
        {
            return;
        }
        Vector3 center = transform.position;
        int nearby = SpawnSystem.GetNrOfInstances(m_myPrefab, center, m_totalCheckRange)
            + SpawnSystem.GetNrOfInstances(m_offspringPrefab, center, m_totalCheckRange);
        if (nearby >= m_maxCreatures)
        {
            return;
        }
        if (m_noPartnerOffspring == null)
        {
            int partners = SpawnSystem.GetNrOfInstances(m_seperatePartner != null ? m_seperatePartner : m_myPrefab, center, m_partnerCheckRange, false, true);
            if (partners < (m_seperatePartner != null ? 1 : 2))
            {
                return;
            }
        }
        if (UnityEngine.Random.value > m_pregnancyChance)
        {
            return;
        }
        int lovePoints = zdo.GetInt(ZDOVars.s_lovePoints, 0) + 1;
        if (lovePoints >= m_requiredLovePoints)
        {
            zdo.Set(ZDOVars.s_lovePoints, 0);
            MakePregnant();
        }
        else
        {
            zdo.Set(ZDOVars.s_lovePoints, lovePoints);
        }
    }

    public void MakePregnant()
    {
        m_nview.GetZDO().Set(ZDOVars.s_pregnant, ZNet.instance.GetTime().Ticks);
    }

    public bool IsPregnant()
    {
        return m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetLong(ZDOVars.s_pregnant, 0L) > 0L;
    }

    /// <summary>Tame, not pregnant, fed and calm.</summary>
    public bool ReadyForProcreation()
    {
        return m_character != null && m_character.IsTamed() && !IsPregnant()
            && (m_tameable == null || !m_tameable.IsHungry())
            && (m_baseAI == null || !m_baseAI.IsAlerted());
    }
}

/// <summary>A young creature that is replaced by its adult form m_growTime seconds after it spawned (s_spawnTime).</summary>
public partial class Growup : MonoBehaviour
{
    public ZNetView m_nview;
    public float m_growTime = 60f;
    public GameObject m_grownPrefab;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner() && ZNet.instance != null
            && m_nview.GetZDO().GetLong(ZDOVars.s_spawnTime, 0L) == 0L)
        {
            m_nview.GetZDO().Set(ZDOVars.s_spawnTime, ZNet.instance.GetTime().Ticks);
        }
    }

    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || ZNet.instance == null || m_grownPrefab == null)
        {
            return;
        }
        DateTime spawned = new DateTime(m_nview.GetZDO().GetLong(ZDOVars.s_spawnTime, 0L));
        if ((ZNet.instance.GetTime() - spawned).TotalSeconds < m_growTime)
        {
            return;
        }
        GameObject adult = Instantiate(m_grownPrefab, transform.position, transform.rotation);
        Character young = GetComponent<Character>();
        Character grown = adult.GetComponent<Character>();
        if (young != null && grown != null)
        {
            grown.SetTamed(young.IsTamed());
            grown.SetLevel(young.GetLevel());
        }
        m_nview.Destroy();
    }
}

/// <summary>Counting of creatures around a point (the game's spawner asks before it spawns).</summary>
public partial class SpawnSystem
{
    /// <summary>
    /// Creatures of the prefab within maxRange. procreationOnly leaves out those that are not
    /// ready to breed; eventCreaturesOnly counts raid creatures, which this world does not spawn.
    /// </summary>
    public static int GetNrOfInstances(GameObject prefab, Vector3 center, float maxRange, bool eventCreaturesOnly = false, bool procreationOnly = false)
    {
        // Asking only for event creatures gives zero here without counting, while Valheim counts
        // just the creatures a random event spawned.
        if (prefab == null || eventCreaturesOnly)
        {
            return 0;
        }
        string prefabName = Utils.GetPrefabName(prefab);
        int count = 0;
        foreach (Character character in Character.GetAllCharacters())
        {
            if (character == null || Utils.GetPrefabName(character.gameObject) != prefabName
                || Vector3.Distance(center, character.transform.position) > maxRange)
            {
                continue;
            }
            if (procreationOnly)
            {
                Procreation procreation = character.GetComponent<Procreation>();
                if (procreation != null && !procreation.ReadyForProcreation())
                {
                    continue;
                }
            }
            count++;
        }
        return count;
    }
}
