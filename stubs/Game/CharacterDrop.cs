// Stand-in for the game's loot table and corpse (not the real game code): a dying character rolls its drops, and the ragdoll it leaves spawns them when it goes away.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class CharacterDrop : MonoBehaviour
{
    public List<Drop> m_drops = new List<Drop>();

    /// <summary>Rolls every drop against its chance and amount range.</summary>
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        List<KeyValuePair<GameObject, int>> result = new List<KeyValuePair<GameObject, int>>();
        foreach (Drop drop in m_drops)
        {
            if (drop.m_prefab == null || UnityEngine.Random.value > drop.m_chance)
            {
                continue;
            }
            int amount = UnityEngine.Random.Range(drop.m_amountMin, drop.m_amountMax + 1);
            if (amount > 0)
            {
                result.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
            }
        }
        return result;
    }

    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea)
    {
        foreach (KeyValuePair<GameObject, int> drop in drops)
        {
            for (int i = 0; i < drop.Value; i++)
            {
                Vector3 offset = new Vector3(UnityEngine.Random.Range(-dropArea, dropArea), UnityEngine.Random.Range(0f, dropArea), UnityEngine.Random.Range(-dropArea, dropArea));
                UnityEngine.Object.Instantiate(drop.Key, centerPos + offset, Quaternion.identity);
            }
        }
    }

    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
    }
}

public partial class Ragdoll : MonoBehaviour
{
    public ZNetView m_nview;
    public bool m_dropItems = true;
    public GameObject m_lootSpawnJoint;
    public float m_ttl = 8f;
    public Vector3 m_velocity;

    protected void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    /// <summary>The owner stores the rolled loot on the corpse's ZDO and removes the corpse after its time to live.</summary>
    public void Setup(Vector3 velocity, CharacterDrop characterDrop)
    {
        // This stub only stores the velocity, while Valheim's Ragdoll also sets it on its bodies.
        m_velocity = velocity;
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
        {
            return;
        }
        if (m_dropItems && characterDrop != null)
        {
            SaveLootList(characterDrop);
        }
        Invoke("DestroyNow", m_ttl);
    }

    private void SaveLootList(CharacterDrop characterDrop)
    {
        List<KeyValuePair<GameObject, int>> drops = characterDrop.GenerateDropList();
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_drops, drops.Count);
        for (int i = 0; i < drops.Count; i++)
        {
            zdo.Set("drop_prefab" + i, drops[i].Key.name);
            zdo.Set("drop_amount" + i, drops[i].Value);
        }
    }

    private void DestroyNow()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
        {
            return;
        }
        Vector3 center = m_lootSpawnJoint != null ? m_lootSpawnJoint.transform.position : GetAverageBodyPosition();
        SpawnLoot(center);
        m_nview.Destroy();
    }

    private void SpawnLoot(Vector3 center)
    {
        ZDO zdo = m_nview.GetZDO();
        int count = zdo.GetInt(ZDOVars.s_drops, 0);
        if (count <= 0)
        {
            return;
        }
        zdo.Set(ZDOVars.s_drops, 0);
        List<KeyValuePair<GameObject, int>> drops = new List<KeyValuePair<GameObject, int>>();
        for (int i = 0; i < count; i++)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetString("drop_prefab" + i, ""));
            int amount = zdo.GetInt("drop_amount" + i, 0);
            if (prefab != null && amount > 0)
            {
                drops.Add(new KeyValuePair<GameObject, int>(prefab, amount));
            }
        }
        CharacterDrop.DropItems(drops, center, 0.75f);
    }

    public Vector3 GetAverageBodyPosition()
    {
        // This stub uses a fixed point half a unit above the root, while Valheim averages the
        // positions of the ragdoll's rigidbodies.
        return transform.position + Vector3.up * 0.5f;
    }
}
