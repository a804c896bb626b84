// Stand-in for the game's dropped item and its item data (not the real game code): a world object that holds one ItemData, saves it to its ZDO and hands it to whoever picks it up.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ItemDrop : MonoBehaviour, Hoverable
{
    public static List<ItemDrop> s_instances = new List<ItemDrop>();

    public ItemData m_itemData = new ItemData();
    public bool m_autoPickup = true;
    public ZNetView m_nview;
    public float m_spawnTime;

    protected void Awake()
    {
        s_instances.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_spawnTime = Time.time;
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
        if (prefab != null)
        {
            // Every copy of an item shares its prefab's shared data.
            m_itemData.m_dropPrefab = prefab;
            m_itemData.m_shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
        }
        if (m_nview != null && m_nview.IsValid())
        {
            Load();
        }
    }

    protected void OnDestroy()
    {
        s_instances.Remove(this);
    }

    public bool CanPickup(bool autoPickupDelay = true)
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return true;
        }
        if (autoPickupDelay && Time.time - m_spawnTime < 0.5f)
        {
            return false;
        }
        return m_nview.IsOwner();
    }

    public void RequestOwn()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner())
        {
            m_nview.ClaimOwnership();
        }
    }

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat)
        {
            return false;
        }
        Pickup(character);
        return true;
    }

    public void Pickup(Humanoid character)
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner())
        {
            RequestOwn();
        }
        character.Pickup(gameObject, true, false);
    }

    public string GetHoverText()
    {
        return m_itemData.m_shared.m_name + (m_itemData.m_stack > 1 ? " x" + m_itemData.m_stack : "");
    }

    public string GetHoverName()
    {
        return m_itemData.m_shared.m_name;
    }

    public void OnPlayerDrop()
    {
        // What a player just dropped is not picked up again at once.
        m_spawnTime = Time.time + 2f;
        Save();
    }

    public void Save()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
        {
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        zdo.Set("stack", m_itemData.m_stack);
        zdo.Set("quality", m_itemData.m_quality);
        zdo.Set("variant", m_itemData.m_variant);
        zdo.Set("durability", m_itemData.m_durability);
        zdo.Set("crafterID", m_itemData.m_crafterID);
        zdo.Set("crafterName", m_itemData.m_crafterName);
        zdo.Set("worldLevel", m_itemData.m_worldLevel);
        zdo.Set("pickedUp", m_itemData.m_pickedUp ? 1 : 0);
        zdo.Set("dataCount", m_itemData.m_customData.Count);
        int index = 0;
        foreach (KeyValuePair<string, string> pair in m_itemData.m_customData)
        {
            zdo.Set("data_key" + index, pair.Key);
            zdo.Set("data_value" + index, pair.Value);
            index++;
        }
    }

    public void Load()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        m_itemData.m_stack = zdo.GetInt("stack", m_itemData.m_stack);
        m_itemData.m_quality = zdo.GetInt("quality", m_itemData.m_quality);
        m_itemData.m_variant = zdo.GetInt("variant", m_itemData.m_variant);
        m_itemData.m_durability = zdo.GetFloat("durability", m_itemData.m_durability);
        m_itemData.m_crafterID = zdo.GetLong("crafterID", m_itemData.m_crafterID);
        m_itemData.m_crafterName = zdo.GetString("crafterName", m_itemData.m_crafterName);
        m_itemData.m_worldLevel = zdo.GetInt("worldLevel", m_itemData.m_worldLevel);
        m_itemData.m_pickedUp = zdo.GetInt("pickedUp", m_itemData.m_pickedUp ? 1 : 0) == 1;
        int count = zdo.GetInt("dataCount", -1);
        if (count < 0)
        {
            return;
        }
        m_itemData.m_customData.Clear();
        for (int i = 0; i < count; i++)
        {
            m_itemData.m_customData[zdo.GetString("data_key" + i, "")] = zdo.GetString("data_value" + i, "");
        }
    }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        ItemData dropped = item.Clone();
        dropped.m_equipped = false;
        if (amount > 0)
        {
            dropped.m_stack = amount;
        }
        GameObject go = Instantiate(item.m_dropPrefab, position, rotation);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        drop.m_itemData = dropped;
        dropped.m_dropPrefab = item.m_dropPrefab;
        drop.Save();
        OnCreateNew(drop, false);
        return drop;
    }

    public static void OnCreateNew(ItemDrop item, bool loaded)
    {
        item.m_spawnTime = Time.time;
    }

    /// <summary>The item itself: serializable, so each copy of a drop gets its own; m_shared is shared by every copy.</summary>
    [Serializable]
    public partial class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public float m_durability = 100f;
        public int m_worldLevel;
        public long m_crafterID;
        public string m_crafterName = "";
        public bool m_equipped;
        public bool m_pickedUp;
        public bool m_cheated;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public float GetWeight(int stackOverride = -1)
        {
            return m_shared.m_weight * (stackOverride >= 0 ? stackOverride : m_stack);
        }

        public float GetMaxDurability()
        {
            return GetMaxDurability(m_quality);
        }

        public float GetMaxDurability(int quality)
        {
            return m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;
        }

        /// <summary>
        /// The worldLevel argument is ignored in this stub, so armor grows only with quality. For
        /// example, base 10 with 2 per level gives 10 + 2 × (3 − 1) = 14 at quality 3 on any world
        /// level. The game's own item data also adds a world-level gear bonus.
        /// </summary>
        public float GetArmor(int quality, float worldLevel)
        {
            return m_shared.m_armor + Mathf.Max(0, quality - 1) * m_shared.m_armorPerLevel;
        }

        public float GetBlockPowerTooltip(int quality)
        {
            return m_shared.m_blockPower + Mathf.Max(0, quality - 1) * m_shared.m_blockPowerPerLevel;
        }

        public float GetDeflectionForce(int quality)
        {
            return m_shared.m_deflectionForce + Mathf.Max(0, quality - 1) * m_shared.m_deflectionForcePerLevel;
        }

        /// <summary>
        /// The worldLevel argument is ignored here as well, so only the per-level damages times
        /// (quality − 1) are added to the base. The game's own item data also scales damage by
        /// world level.
        /// </summary>
        public HitData.DamageTypes GetDamage(int quality, float worldLevel)
        {
            int levels = Mathf.Max(0, quality - 1);
            HitData.DamageTypes damages = m_shared.m_damages;
            HitData.DamageTypes perLevel = m_shared.m_damagesPerLevel;
            damages.m_damage += perLevel.m_damage * levels;
            damages.m_blunt += perLevel.m_blunt * levels;
            damages.m_slash += perLevel.m_slash * levels;
            damages.m_pierce += perLevel.m_pierce * levels;
            damages.m_chop += perLevel.m_chop * levels;
            damages.m_pickaxe += perLevel.m_pickaxe * levels;
            damages.m_fire += perLevel.m_fire * levels;
            damages.m_frost += perLevel.m_frost * levels;
            damages.m_lightning += perLevel.m_lightning * levels;
            damages.m_poison += perLevel.m_poison * levels;
            damages.m_spirit += perLevel.m_spirit * levels;
            return damages;
        }

        public bool IsSameType(ItemData other)
        {
            if (other == null || m_shared.m_name != other.m_shared.m_name || m_quality != other.m_quality
                || m_variant != other.m_variant || m_worldLevel != other.m_worldLevel || m_customData.Count != other.m_customData.Count)
            {
                return false;
            }
            foreach (KeyValuePair<string, string> pair in m_customData)
            {
                string value;
                if (!other.m_customData.TryGetValue(pair.Key, out value) || value != pair.Value)
                {
                    return false;
                }
            }
            return true;
        }

        public bool IsEquipable()
        {
            return m_shared.m_itemType != ItemType.Material && m_shared.m_itemType != ItemType.Consumable
                && m_shared.m_itemType != ItemType.Trophy && m_shared.m_itemType != ItemType.Misc
                && m_shared.m_itemType != ItemType.AmmoNonEquipable && m_shared.m_itemType != ItemType.Fish;
        }

        public string GetTooltip(int stackOverride = -1)
        {
            int stack = stackOverride >= 0 ? stackOverride : m_stack;
            string text = m_shared.m_name + "\nQuality: " + m_quality + "\nWeight: " + m_shared.m_weight * stack;
            if (m_shared.m_useDurability)
            {
                text += "\nDurability: " + Mathf.CeilToInt(m_durability) + "/" + Mathf.CeilToInt(GetMaxDurability());
            }
            return text;
        }

        public Sprite GetIcon()
        {
            return m_shared.m_icons.Length > 0 ? m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)] : null;
        }

        public void Save(ZPackage pkg)
        {
            pkg.Write(m_stack);
            pkg.Write(m_quality);
            pkg.Write(m_variant);
            pkg.Write(m_durability);
            pkg.Write(m_customData.Count);
            foreach (KeyValuePair<string, string> pair in m_customData)
            {
                pkg.Write(pair.Key);
                pkg.Write(pair.Value);
            }
        }

        public enum ItemType
        {
            Material,
            Consumable,
            OneHandedWeapon,
            Bow,
            Shield,
            Helmet,
            Chest,
            Ammo,
            Customization,
            Legs,
            Hands,
            Trophy,
            TwoHandedWeapon,
            Torch,
            Misc,
            Shoulder,
            Utility,
            Tool,
            Fish,
            TwoHandedWeaponLeft,
            AmmoNonEquipable,
            Trinket
        }

        public enum AnimationState
        {
            Unarmed,
            OneHanded,
            Knives,
            DualAxes
        }

        public partial class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public bool m_questItem;
            public bool m_isDrink;
            public float m_armor;
            public float m_armorPerLevel;
            public float m_blockPower;
            public float m_blockPowerPerLevel;
            public float m_deflectionForce;
            public float m_deflectionForcePerLevel;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public bool m_teleportable = true;
            public float m_durabilityDrain = 1f;
            public int m_setSize;
            public float m_foodBurnTime;
            public string m_ammoType = "";
            public string m_setName = "";
            public string m_dlc = "";
            public Skills.SkillType m_skillType;
            public AnimationState m_animationState;
            public float m_equipDuration = 1f;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_movementModifier;
            public float m_eitrRegenModifier;
            public float m_runStaminaModifier;
            public float m_dodgeStaminaModifier;
            public float m_blockStaminaModifier;
            public float m_attackStaminaModifier;
            public float m_timedBlockBonus = 1.5f;
            public float m_backstabBonus = 4f;
            public float m_attackForce = 30f;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public StatusEffect m_equipStatusEffect;
            public StatusEffect m_setStatusEffect;
            public StatusEffect m_perfectBlockStatusEffect;
            public EffectList m_equipEffect = new EffectList();
            public PieceTable m_buildPieces;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
        }
    }
}
