// Stand-in for the game's humanoid character (not the real game code): a character with an inventory, equipment slots, hand items, blocking and item pickup.
using System.Collections.Generic;
using UnityEngine;

public partial class Humanoid : Character
{
    [System.NonSerialized]
    public Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_leftItem;
    public ItemDrop.ItemData m_chestItem;
    public ItemDrop.ItemData m_legItem;
    public ItemDrop.ItemData m_helmetItem;
    public ItemDrop.ItemData m_shoulderItem;
    public ItemDrop.ItemData m_utilityItem;
    public ItemDrop.ItemData m_trinketItem;
    public ItemDrop.ItemData m_ammoItem;
    public ItemDrop.ItemData m_hiddenRightItem;
    public ItemDrop.ItemData m_hiddenLeftItem;
    public VisEquipment m_visEquipment;
    [System.NonSerialized]
    public HashSet<StatusEffect> m_equipmentStatusEffects = new HashSet<StatusEffect>();
    public ItemDrop.ItemData.AnimationState m_animationState;
    public Attack m_previousAttack;
    public float m_lastAttackTime = -1000f;
    public bool m_blocking;
    public float m_blockTimer = 9999f;
    public float m_perfectBlockInterval = 0.25f;

    protected override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    public VisEquipment GetVisEquipment()
    {
        return m_visEquipment;
    }

    public ItemDrop.ItemData GetRightItem()
    {
        return m_rightItem;
    }

    public ItemDrop.ItemData GetAmmoItem()
    {
        return m_ammoItem;
    }

    public ItemDrop.ItemData GetCurrentBlocker()
    {
        if (m_leftItem != null)
        {
            return m_leftItem;
        }
        return m_rightItem;
    }

    public bool IsBlocking()
    {
        return m_blocking;
    }

    /// <summary>Picks up a dropped item into the inventory and removes it from the world.</summary>
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        if (IsDead())
        {
            return false;
        }
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null || !drop.CanPickup(autoPickupDelay))
        {
            return false;
        }
        if (m_inventory.ContainsItem(drop.m_itemData))
        {
            return false;
        }
        ItemDrop.ItemData item = drop.m_itemData;
        if (!m_inventory.CanAddItem(item))
        {
            return false;
        }
        if (!m_inventory.AddItem(item))
        {
            return false;
        }
        if (autoequip && IsHandItem(item) && m_rightItem == null && m_hiddenRightItem == null)
        {
            EquipItem(item);
        }
        if (drop.m_nview != null && drop.m_nview.IsValid())
        {
            drop.m_nview.Destroy();
        }
        else
        {
            Object.Destroy(go);
        }
        return true;
    }

    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (amount == 0 || item.m_shared.m_questItem)
        {
            return false;
        }
        if (amount > item.m_stack)
        {
            amount = item.m_stack;
        }
        if (IsItemEquiped(item) && amount == item.m_stack)
        {
            UnequipItem(item);
        }
        ItemDrop drop = ItemDrop.DropItem(item, amount, transform.position + transform.forward + Vector3.up, transform.rotation);
        drop.OnPlayerDrop();
        inventory.RemoveItem(item, amount);
        return true;
    }

    /// <summary>Items whose grid position lies outside the inventory are dropped to the ground.</summary>
    public void DropInvalidItems()
    {
        List<ItemDrop.ItemData> invalid = new List<ItemDrop.ItemData>();
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            if (item.m_gridPos.x < 0 || item.m_gridPos.y < 0 || item.m_gridPos.x >= m_inventory.GetWidth() || item.m_gridPos.y >= m_inventory.GetHeight())
            {
                invalid.Add(item);
            }
        }
        foreach (ItemDrop.ItemData item in invalid)
        {
            DropItem(m_inventory, item, item.m_stack);
        }
    }

    public virtual void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null)
        {
            inventory = m_inventory;
        }
        if (!inventory.ContainsItem(item))
        {
            return;
        }
        if (item.IsEquipable())
        {
            ToggleEquipped(item);
        }
        else
        {
            ConsumeItem(inventory, item);
        }
    }

    public virtual bool ToggleEquipped(ItemDrop.ItemData item)
    {
        if (!item.IsEquipable())
        {
            return false;
        }
        if (IsItemEquiped(item))
        {
            UnequipItem(item);
        }
        else
        {
            EquipItem(item);
        }
        return true;
    }

    /// <summary>
    /// This stub never consumes anything and always returns false, so UseItem has no effect on
    /// non-equipable items. The game's Humanoid eats food or drinks meads here and removes one from
    /// the stack.
    /// </summary>
    public virtual bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item)
    {
        return false;
    }

    /// <summary>Puts the item into its slot; a hand item cannot be taken up while swimming.</summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (IsItemEquiped(item))
        {
            return true;
        }
        if (!m_inventory.ContainsItem(item))
        {
            return false;
        }
        if (InAttack() || InDodge())
        {
            return false;
        }
        if (item.m_shared.m_useDurability && item.m_durability <= 0f)
        {
            return false;
        }
        bool handItem = IsHandItem(item);
        if (handItem && IsSwimming() && !IsOnGround())
        {
            return false;
        }
        if (handItem)
        {
            m_hiddenRightItem = null;
            m_hiddenLeftItem = null;
        }
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.Tool:
                if (m_rightItem != null)
                {
                    UnequipItem(m_rightItem, triggerEquipEffects);
                }
                if (m_leftItem != null && m_leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow)
                {
                    UnequipItem(m_leftItem, triggerEquipEffects);
                }
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                if (m_leftItem != null)
                {
                    UnequipItem(m_leftItem, triggerEquipEffects);
                }
                if (m_rightItem != null && m_rightItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon)
                {
                    UnequipItem(m_rightItem, triggerEquipEffects);
                }
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                UnequipItem(m_leftItem, triggerEquipEffects);
                UnequipItem(m_rightItem, triggerEquipEffects);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                UnequipItem(m_leftItem, triggerEquipEffects);
                UnequipItem(m_rightItem, triggerEquipEffects);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Chest:
                UnequipItem(m_chestItem, triggerEquipEffects);
                m_chestItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Legs:
                UnequipItem(m_legItem, triggerEquipEffects);
                m_legItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Helmet:
                UnequipItem(m_helmetItem, triggerEquipEffects);
                m_helmetItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shoulder:
                UnequipItem(m_shoulderItem, triggerEquipEffects);
                m_shoulderItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Utility:
                UnequipItem(m_utilityItem, triggerEquipEffects);
                m_utilityItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Trinket:
                UnequipItem(m_trinketItem, triggerEquipEffects);
                m_trinketItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Ammo:
            case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                UnequipItem(m_ammoItem, triggerEquipEffects);
                m_ammoItem = item;
                break;
        }
        item.m_equipped = IsItemEquiped(item);
        SetupEquipment();
        if (triggerEquipEffects)
        {
            TriggerEquipEffect(item);
        }
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null)
        {
            return;
        }
        if (m_hiddenLeftItem == item)
        {
            m_hiddenLeftItem = null;
        }
        if (m_hiddenRightItem == item)
        {
            m_hiddenRightItem = null;
        }
        if (m_rightItem == item)
        {
            m_rightItem = null;
        }
        else if (m_leftItem == item)
        {
            m_leftItem = null;
        }
        else if (m_chestItem == item)
        {
            m_chestItem = null;
        }
        else if (m_legItem == item)
        {
            m_legItem = null;
        }
        else if (m_helmetItem == item)
        {
            m_helmetItem = null;
        }
        else if (m_shoulderItem == item)
        {
            m_shoulderItem = null;
        }
        else if (m_utilityItem == item)
        {
            m_utilityItem = null;
        }
        else if (m_trinketItem == item)
        {
            m_trinketItem = null;
        }
        else if (m_ammoItem == item)
        {
            m_ammoItem = null;
        }
        item.m_equipped = false;
        SetupEquipment();
    }

    public void UnequipAllItems()
    {
        UnequipItem(m_rightItem, false);
        UnequipItem(m_leftItem, false);
        UnequipItem(m_chestItem, false);
        UnequipItem(m_legItem, false);
        UnequipItem(m_helmetItem, false);
        UnequipItem(m_shoulderItem, false);
        UnequipItem(m_utilityItem, false);
        UnequipItem(m_trinketItem, false);
        UnequipItem(m_ammoItem, false);
    }

    public bool IsItemEquiped(ItemDrop.ItemData item)
    {
        return item != null && (m_rightItem == item || m_leftItem == item || m_chestItem == item || m_legItem == item
            || m_helmetItem == item || m_shoulderItem == item || m_utilityItem == item || m_trinketItem == item
            || m_ammoItem == item);
    }

    /// <summary>Rebuilds what the body shows and which equipment effects run after a slot changed.</summary>
    public void SetupEquipment()
    {
        if (m_visEquipment != null)
        {
            m_visEquipment.SetRightItem(PrefabName(m_rightItem));
            m_visEquipment.SetLeftItem(PrefabName(m_leftItem));
            m_visEquipment.SetRightBackItem(PrefabName(m_hiddenRightItem));
            m_visEquipment.SetLeftBackItem(PrefabName(m_hiddenLeftItem));
        }
        SetupAnimationState();
        UpdateEquipmentStatusEffects();
    }

    public void SetupAnimationState()
    {
        if (m_leftItem != null)
        {
            SetAnimationState(m_leftItem.m_shared.m_animationState);
        }
        else if (m_rightItem != null)
        {
            SetAnimationState(m_rightItem.m_shared.m_animationState);
        }
        else
        {
            SetAnimationState(ItemDrop.ItemData.AnimationState.Unarmed);
        }
    }

    public void SetAnimationState(ItemDrop.ItemData.AnimationState state)
    {
        m_animationState = state;
        if (m_zanim != null)
        {
            m_zanim.SetInt("statei", (int)state);
        }
    }

    public void TriggerEquipEffect(ItemDrop.ItemData item)
    {
        if (item.m_shared.m_equipEffect != null)
        {
            item.m_shared.m_equipEffect.Create(transform.position, transform.rotation);
        }
    }

    public void HideHandItems()
    {
        if (m_leftItem == null && m_rightItem == null)
        {
            return;
        }
        ItemDrop.ItemData left = m_leftItem;
        ItemDrop.ItemData right = m_rightItem;
        UnequipItem(m_leftItem, true);
        UnequipItem(m_rightItem, true);
        m_hiddenLeftItem = left;
        m_hiddenRightItem = right;
        SetupEquipment();
    }

    public void ShowHandItems(bool onlyRightHand = false, bool animation = true)
    {
        ItemDrop.ItemData left = m_hiddenLeftItem;
        ItemDrop.ItemData right = m_hiddenRightItem;
        if (left == null && right == null)
        {
            return;
        }
        m_hiddenLeftItem = null;
        m_hiddenRightItem = null;
        if (left != null && !onlyRightHand)
        {
            EquipItem(left);
        }
        if (right != null)
        {
            EquipItem(right);
        }
        if (animation && m_zanim != null)
        {
            m_zanim.SetTrigger("equip_hip");
        }
    }

    /// <summary>Hand items are put away while swimming; worn items with durability wear down.</summary>
    public void UpdateEquipment(float dt)
    {
        if (IsPlayer() && IsSwimming() && !IsOnGround())
        {
            HideHandItems();
        }
        if (m_rightItem != null && m_rightItem.m_shared.m_useDurability)
        {
            DrainEquipedItemDurability(m_rightItem, dt);
        }
        if (m_leftItem != null && m_leftItem.m_shared.m_useDurability)
        {
            DrainEquipedItemDurability(m_leftItem, dt);
        }
        if (m_utilityItem != null && m_utilityItem.m_shared.m_useDurability)
        {
            DrainEquipedItemDurability(m_utilityItem, dt);
        }
    }

    public void DrainEquipedItemDurability(ItemDrop.ItemData item, float dt)
    {
        item.m_durability = Mathf.Max(0f, item.m_durability - item.m_shared.m_durabilityDrain * dt);
        if (item.m_durability <= 0f)
        {
            UnequipItem(item, false);
        }
    }

    /// <summary>The equipment effects of worn items (and of complete sets) run on the status effect manager; the rest are removed.</summary>
    public void UpdateEquipmentStatusEffects()
    {
        HashSet<StatusEffect> effects = new HashSet<StatusEffect>();
        foreach (ItemDrop.ItemData item in GetEquippedItems())
        {
            if (item.m_shared.m_equipStatusEffect != null)
            {
                effects.Add(item.m_shared.m_equipStatusEffect);
            }
            if (HaveSetEffect(item))
            {
                effects.Add(item.m_shared.m_setStatusEffect);
            }
        }
        foreach (StatusEffect effect in m_equipmentStatusEffects)
        {
            if (!effects.Contains(effect))
            {
                m_seman.RemoveStatusEffect(effect.NameHash(), false);
            }
        }
        foreach (StatusEffect effect in effects)
        {
            if (!m_equipmentStatusEffects.Contains(effect))
            {
                m_seman.AddStatusEffect(effect, false);
            }
        }
        m_equipmentStatusEffects.Clear();
        m_equipmentStatusEffects.UnionWith(effects);
    }

    public bool HaveSetEffect(ItemDrop.ItemData item)
    {
        return item != null && item.m_shared.m_setStatusEffect != null && item.m_shared.m_setName.Length > 0
            && GetSetCount(item.m_shared.m_setName) >= item.m_shared.m_setSize;
    }

    public int GetSetCount(string setName)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in GetEquippedItems())
        {
            if (item.m_shared.m_setName == setName)
            {
                count++;
            }
        }
        return count;
    }

    public float GetEquipmentWeight()
    {
        float weight = 0f;
        foreach (ItemDrop.ItemData item in GetEquippedItems())
        {
            weight += item.m_shared.m_weight;
        }
        return weight;
    }

    public List<ItemDrop.ItemData> GetEquippedItems()
    {
        List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
        foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem })
        {
            if (item != null)
            {
                items.Add(item);
            }
        }
        return items;
    }

    /// <summary>Swings the held weapon: its attack starts (continuing a chain when quick enough) and lands at once.</summary>
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        ItemDrop.ItemData weapon = m_rightItem != null ? m_rightItem : m_leftItem;
        if (weapon == null || InAttack() || IsDead())
        {
            return false;
        }
        Attack attack = (secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack).Clone();
        if (!attack.Start(this, weapon, m_previousAttack, Time.time - m_lastAttackTime))
        {
            return false;
        }
        m_previousAttack = attack;
        m_lastAttackTime = Time.time;
        // The hit lands right away in this stub. In the game, the attack trigger comes from an
        // animation event part-way through the swing.
        attack.OnAttackTrigger();
        return true;
    }

    /// <summary>A raised shield or weapon takes the hit; a block just after raising it is a perfect parry.</summary>
    public override bool BlockAttack(HitData hit, Character attacker)
    {
        ItemDrop.ItemData blocker = GetCurrentBlocker();
        if (blocker == null || !IsBlocking())
        {
            return false;
        }
        bool perfect = m_blockTimer < m_perfectBlockInterval;
        // Any successful block here zeroes every damage type, whatever the block power or stamina.
        // The game only reduces damage by the blocker's block power, drains stamina and can
        // stagger the defender.
        hit.m_damage.Modify(0f);
        if (perfect && blocker.m_shared.m_perfectBlockStatusEffect != null)
        {
            m_seman.AddStatusEffect(blocker.m_shared.m_perfectBlockStatusEffect, true);
        }
        RaiseSkill(Skills.SkillType.Blocking, perfect ? 2f : 1f);
        return true;
    }

    private static string PrefabName(ItemDrop.ItemData item)
    {
        return item != null && item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
    }

    private static bool IsHandItem(ItemDrop.ItemData item)
    {
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.Shield:
            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.Tool:
                return true;
            default:
                return false;
        }
    }
}
