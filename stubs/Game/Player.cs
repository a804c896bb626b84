// Stand-in for the game's player character (not the real game code): the local player, its foods, stamina, skills, saved data, equip queue, auto pickup, death and per-frame update.
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

public partial class Player : Humanoid
{
    public static Player m_localPlayer;
    public static List<Player> s_players = new List<Player>();
    public static FieldInfo[] s_equipmentModifierSourceFields =
    {
        typeof(ItemDrop.ItemData.SharedData).GetField("m_movementModifier"),
        typeof(ItemDrop.ItemData.SharedData).GetField("m_eitrRegenModifier"),
        typeof(ItemDrop.ItemData.SharedData).GetField("m_runStaminaModifier"),
        typeof(ItemDrop.ItemData.SharedData).GetField("m_dodgeStaminaModifier"),
        typeof(ItemDrop.ItemData.SharedData).GetField("m_blockStaminaModifier"),
        typeof(ItemDrop.ItemData.SharedData).GetField("m_attackStaminaModifier")
    };

    public long m_playerID;
    public string m_playerName = "";
    public bool m_isLoading;
    public Skills m_skills;
    [System.NonSerialized]
    public List<Food> m_foods = new List<Food>();
    public int m_maxFoods = 3;
    public float m_baseHP = 25f;
    public float m_baseStamina = 50f;
    public float m_stamina = 50f;
    public float m_maxStamina = 50f;
    public float m_staminaRegen = 6f;
    public float m_maxCarryWeight = 300f;
    public float m_respawnDelay = 10f;
    public float[] m_equipmentModifierValues = new float[s_equipmentModifierSourceFields.Length];
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    [System.NonSerialized]
    public HashSet<string> m_uniques = new HashSet<string>();
    public GameObject m_tombstone;
    public float m_autoPickupRange = 2f;
    public float m_autoPickupSpeed = 15f;
    public int m_autoPickupMask = -1;
    public Collider[] m_colliders = new Collider[128];
    [System.NonSerialized]
    public List<EquipQueueData> m_equipQueue = new List<EquipQueueData>();
    public GameObject m_hovering;
    public float m_maxInteractDistance = 5f;
    public int m_interactMask = -1;
    public bool m_teleporting;
    public Vector3 m_teleportTargetPos;
    public Quaternion m_teleportTargetRot;
    public float m_teleportTimer;
    public bool m_sleeping;
    public bool m_attached;
    public bool m_sitting;
    public bool m_attachedToShip;
    public bool m_riding;
    public Ship m_controlledShip;
    public List<SeasonalItemGroup> m_seasonalItemGroups = new List<SeasonalItemGroup>();

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_skills = GetComponent<Skills>();
        if (m_skills == null)
        {
            m_skills = gameObject.AddComponent<Skills>();
        }
        m_inventory.m_onChanged = OnInventoryChanged;
        m_maxHealth = m_baseHP;
        m_health = m_baseHP;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this)
        {
            m_localPlayer = null;
        }
    }

    public static List<Player> GetAllPlayers()
    {
        return s_players;
    }

    public static void GetPlayersInRange(Vector3 point, float range, List<Player> players)
    {
        foreach (Player player in s_players)
        {
            if (Vector3.Distance(player.transform.position, point) < range)
            {
                players.Add(player);
            }
        }
    }

    public void SetLocalPlayer()
    {
        m_localPlayer = this;
    }

    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name;
    }

    public long GetPlayerID()
    {
        return m_playerID;
    }

    public string GetPlayerName()
    {
        return m_playerName;
    }

    public override bool IsPlayer()
    {
        return true;
    }

    public override string GetHoverName()
    {
        return m_playerName;
    }

    public override Skills GetSkills()
    {
        return m_skills;
    }

    public override void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        m_skills.RaiseSkill(skill, value);
    }

    public float GetSkillFactor(Skills.SkillType skill)
    {
        return m_skills.GetSkillFactor(skill);
    }

    public float GetRandomSkillFactor(Skills.SkillType skill)
    {
        float factor = GetSkillFactor(skill);
        return Mathf.Lerp(factor * 0.6f, factor, Random.value);
    }

    public override bool IsTeleporting()
    {
        return m_teleporting;
    }

    /// <summary>Items whose shared data forbids portals keep the player from teleporting.</summary>
    public bool IsTeleportable()
    {
        // The world's teleport-all setting is not checked here. In the game, that global key lets
        // any inventory through a portal.
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            if (!item.m_shared.m_teleportable)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>The player is moved once the short teleport delay has passed; until then IsTeleporting is true.</summary>
    public void TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        // distantTeleport is ignored, and the player always moves 2 seconds later. The game also
        // keeps the player waiting until the target area has loaded.
        if (m_teleporting)
        {
            return;
        }
        m_teleporting = true;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        m_teleportTimer = 0f;
    }

    public void UpdateTeleport(float dt)
    {
        if (!m_teleporting)
        {
            return;
        }
        m_teleportTimer += dt;
        if (m_teleportTimer < 2f)
        {
            return;
        }
        transform.position = m_teleportTargetPos;
        transform.rotation = m_teleportTargetRot;
        m_teleporting = false;
    }

    public bool IsSleeping()
    {
        return m_sleeping;
    }

    public void SetSleeping(bool sleep)
    {
        m_sleeping = sleep;
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_inBed, sleep);
        }
    }

    public bool IsAttached()
    {
        return m_attached;
    }

    public bool IsSitting()
    {
        return m_attached && m_sitting;
    }

    public bool IsAttachedToShip()
    {
        return m_attached && m_attachedToShip;
    }

    public bool IsRiding()
    {
        return m_riding;
    }

    /// <summary>Sheltered means under a roof with at least 80 percent cover around.</summary>
    public bool InShelter()
    {
        float cover;
        bool underRoof;
        Cover.GetCoverForPoint(GetCenterPoint(), out cover, out underRoof, 0.5f);
        return cover >= 0.8f && underRoof;
    }

    public Ship GetControlledShip()
    {
        return m_controlledShip;
    }

    public GameObject GetHoverObject()
    {
        return m_hovering;
    }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance != null)
        {
            MessageHud.instance.ShowMessage(type, msg, amount, icon);
        }
    }

    // ---- unique keys and custom data ----

    public bool HaveUniqueKey(string name)
    {
        return m_uniques.Contains(name);
    }

    public void AddUniqueKey(string name)
    {
        m_uniques.Add(name);
    }

    public bool TryGetUniqueKeyValue(string key, out string value)
    {
        return m_customData.TryGetValue(key, out value);
    }

    public void AddUniqueKeyValue(string key, string value)
    {
        m_customData[key] = value;
    }

    // ---- stamina, carry weight, equipment modifiers ----

    public float GetMaxStamina()
    {
        return m_maxStamina;
    }

    public void AddStamina(float v)
    {
        m_stamina = Mathf.Clamp(m_stamina + v, 0f, m_maxStamina);
    }

    public void UseStamina(float stamina)
    {
        m_stamina = Mathf.Max(0f, m_stamina - stamina);
    }

    public bool HaveStamina(float amount = 0f)
    {
        return m_stamina > amount;
    }

    public float GetMaxCarryWeight()
    {
        return m_maxCarryWeight;
    }

    public void UpdateModifiers()
    {
        for (int i = 0; i < m_equipmentModifierValues.Length; i++)
        {
            float sum = 0f;
            foreach (ItemDrop.ItemData item in GetEquippedItems())
            {
                sum += (float)s_equipmentModifierSourceFields[i].GetValue(item.m_shared);
            }
            m_equipmentModifierValues[i] = sum;
        }
    }

    public float GetEquipmentEitrRegenModifier()
    {
        float sum = 0f;
        foreach (ItemDrop.ItemData item in GetEquippedItems())
        {
            sum += item.m_shared.m_eitrRegenModifier;
        }
        return sum;
    }

    public override HitData.DamageModifiers GetDamageModifiers()
    {
        HitData.DamageModifiers mods = base.GetDamageModifiers();
        ApplyArmorDamageMods(ref mods);
        return mods;
    }

    public void ApplyArmorDamageMods(ref HitData.DamageModifiers mods)
    {
        foreach (ItemDrop.ItemData item in new[] { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem })
        {
            if (item != null)
            {
                mods.Apply(item.m_shared.m_damageModifiers);
            }
        }
    }

    // ---- food ----

    public bool CanEat(ItemDrop.ItemData item)
    {
        // A food already being eaten is always refused here. The game lets the same food be eaten
        // again once its remaining time falls below half its burn time, and then refreshes it.
        foreach (Food food in m_foods)
        {
            if (food.m_item.m_shared.m_name == item.m_shared.m_name)
            {
                return false;
            }
        }
        return m_foods.Count < m_maxFoods;
    }

    public bool EatFood(ItemDrop.ItemData item)
    {
        if (!CanEat(item))
        {
            return false;
        }
        Food food = new Food();
        food.m_name = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;
        food.m_item = item;
        food.m_time = item.m_shared.m_foodBurnTime;
        food.m_health = item.m_shared.m_food;
        food.m_stamina = item.m_shared.m_foodStamina;
        food.m_eitr = item.m_shared.m_foodEitr;
        m_foods.Add(food);
        return true;
    }

    /// <summary>
    /// Only items with food health or stamina are consumed here; an item that gives only eitr is
    /// refused too. The game also consumes items that apply a status effect, such as meads.
    /// </summary>
    public override bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item)
    {
        if (item.m_shared.m_food <= 0f && item.m_shared.m_foodStamina <= 0f)
        {
            return false;
        }
        if (!EatFood(item))
        {
            return false;
        }
        inventory.RemoveItem(item, 1);
        return true;
    }

    /// <summary>Foods run down; what they still give sets the maximum health and stamina, and stamina regenerates.</summary>
    public void UpdateStats(float dt)
    {
        if (IsDead())
        {
            return;
        }
        float foodHealth = 0f;
        float foodStamina = 0f;
        for (int i = m_foods.Count - 1; i >= 0; i--)
        {
            Food food = m_foods[i];
            food.m_time -= dt;
            if (food.m_time <= 0f)
            {
                m_foods.RemoveAt(i);
                continue;
            }
            // Each food counts with its full health and stamina until it expires here. The game
            // lowers what a food gives as its time runs down.
            foodHealth += food.m_health;
            foodStamina += food.m_stamina;
        }
        SetMaxHealth(m_baseHP + foodHealth);
        m_maxStamina = m_baseStamina + foodStamina;
        AddStamina(m_staminaRegen * dt);
    }

    // ---- equipping ----

    /// <summary>Equipping or unequipping takes the item's equip duration; a zero duration acts at once.</summary>
    public override bool ToggleEquipped(ItemDrop.ItemData item)
    {
        if (!item.IsEquipable())
        {
            return false;
        }
        if (item.m_shared.m_equipDuration <= 0f)
        {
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
        foreach (EquipQueueData queued in m_equipQueue)
        {
            if (queued.m_item == item)
            {
                m_equipQueue.Remove(queued);
                return true;
            }
        }
        EquipQueueData data = new EquipQueueData();
        data.m_item = item;
        data.m_equip = !IsItemEquiped(item);
        data.m_duration = item.m_shared.m_equipDuration;
        m_equipQueue.Add(data);
        return true;
    }

    public void RemoveEquipAction(ItemDrop.ItemData item)
    {
        m_equipQueue.RemoveAll(queued => queued.m_item == item);
    }

    public void UpdateEquipQueue(float dt)
    {
        if (m_equipQueue.Count == 0)
        {
            return;
        }
        EquipQueueData data = m_equipQueue[0];
        data.m_time += dt;
        if (data.m_time < data.m_duration)
        {
            return;
        }
        m_equipQueue.RemoveAt(0);
        if (data.m_equip)
        {
            EquipItem(data.m_item);
        }
        else
        {
            UnequipItem(data.m_item);
        }
    }

    public void UseHotbarItem(int index)
    {
        ItemDrop.ItemData item = m_inventory.GetItemAt(index - 1, 0);
        if (item != null)
        {
            UseItem(null, item, false);
        }
    }

    public void SetInventorySize(int height)
    {
        m_inventory.SetHeight(height);
    }

    public void OnInventoryChanged()
    {
        if (m_isLoading)
        {
            return;
        }
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            AddKnownItem(item);
        }
        UpdateKnownRecipesList();
    }

    // ---- pickup ----

    /// <summary>Drops within range are pulled towards the player's centre each frame and picked up on arrival.</summary>
    public void AutoPickup(float dt)
    {
        Vector3 center = transform.position + Vector3.up;
        int count = Physics.OverlapSphereNonAlloc(center, m_autoPickupRange, m_colliders, m_autoPickupMask);
        int index = 0;
        Collider collider = null;
        ItemDrop drop = null;
        float distance = 0f;
        Vector3 dropPosition = Vector3.zero;
        Vector3 direction = Vector3.zero;
        Vector3 step = Vector3.zero;
        for (index = 0; index < count; index++)
        {
            collider = m_colliders[index];
            drop = collider.GetComponentInParent<ItemDrop>();
            if (drop == null || !drop.m_autoPickup || drop.gameObject == gameObject)
            {
                continue;
            }
            if (!drop.CanPickup())
            {
                drop.RequestOwn();
                continue;
            }
            if (!m_inventory.CanAddItem(drop.m_itemData))
            {
                continue;
            }
            dropPosition = drop.transform.position;
            distance = Vector3.Distance(dropPosition, center);
            if (distance > m_autoPickupRange)
            {
                continue;
            }
            if (distance < 0.3f)
            {
                Pickup(drop.gameObject, true, true);
                continue;
            }
            direction = (center - dropPosition).normalized;
            step = direction * m_autoPickupSpeed * dt;
            drop.transform.position = dropPosition + step;
        }
    }

    // ---- input and frame ----

    public bool TakeInput()
    {
        return !Console.IsVisible() && !TextInput.IsVisible() && !Menu.IsVisible() && !InventoryGui.IsVisible();
    }

    /// <summary>
    /// jump, crouch, autoRun and dodge are ignored here, and attackHold, secondaryAttackHold and
    /// block do nothing. In the game they start a jump, toggle crouching, keep the player running
    /// and perform a dodge.
    /// </summary>
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        m_moveDir = movedir;
        m_walk = !run;
        if (attack)
        {
            StartAttack(null, false);
        }
        else if (secondaryAttack)
        {
            StartAttack(null, true);
        }
        if (m_blocking != blockHold)
        {
            m_blockTimer = 0f;
        }
        m_blocking = blockHold;
    }

    /// <summary>
    /// Only the horizontal part turns the body here. The game also tilts the view by the vertical
    /// part within a clamped pitch range.
    /// </summary>
    public void SetMouseLook(Vector2 mouseLook)
    {
        transform.rotation = transform.rotation * Quaternion.Euler(0f, mouseLook.x, 0f);
    }

    /// <summary>The owner's player reads input, places pieces, runs its equipment, stats, effects and pickup.</summary>
    public void Update()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner())
        {
            return;
        }
        if (IsDead())
        {
            return;
        }
        float dt = Time.deltaTime;
        UpdateTeleport(dt);
        PieceTable buildPieces = m_rightItem != null ? m_rightItem.m_shared.m_buildPieces : null;
        if (buildPieces != m_buildPieces)
        {
            SetPlaceMode(buildPieces);
        }
        bool takeInput = TakeInput();
        m_blockTimer += dt;
        UpdatePlacement(takeInput, dt);
        UpdateHover();
        UpdateEquipQueue(dt);
        UpdateEquipment(dt);
        UpdateModifiers();
        UpdateStats(dt);
        m_seman.Update(dt);
        AutoPickup(dt);
    }

    public void UpdateHover()
    {
        m_hovering = null;
        RaycastHit hit;
        if (m_eye != null && Physics.Raycast(m_eye.position, m_eye.forward, out hit, m_maxInteractDistance, m_interactMask) && hit.collider != null)
        {
            m_hovering = hit.collider.gameObject;
        }
    }

    // ---- death and saving ----

    /// <summary>Foods are lost, the inventory goes to a tombstone unless the world keeps it, and respawn is scheduled.</summary>
    public override void OnDeath()
    {
        m_foods.Clear();
        bool keepInventory = ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.KeepInventory);
        if (!keepInventory)
        {
            CreateTombStone();
        }
        m_dead = true;
        if (this == m_localPlayer && Game.instance != null)
        {
            if (Game.instance.GetPlayerProfile() != null)
            {
                Game.instance.GetPlayerProfile().IncrementStat(PlayerStatType.Deaths);
            }
            Game.instance.Invoke("_RequestRespawn", m_respawnDelay);
        }
    }

    public void CreateTombStone()
    {
        if (m_inventory.NrOfItems() == 0 || m_tombstone == null)
        {
            return;
        }
        UnequipAllItems();
        GameObject grave = Object.Instantiate(m_tombstone, GetCenterPoint(), transform.rotation);
        Container container = grave.GetComponent<Container>();
        container.GetInventory().MoveAll(m_inventory);
        TombStone tombStone = grave.GetComponent<TombStone>();
        tombStone.Setup(GetPlayerName(), GetPlayerID());
    }

    /// <summary>
    /// spawnValkyrie is ignored here. In the game it starts the arrival flight of a new character.
    /// </summary>
    public void OnSpawned(bool spawnValkyrie)
    {
        m_dead = false;
        m_teleporting = false;
    }

    /// <summary>
    /// No format version is written first, unlike the game's player data, whose Load reads its
    /// fields by that version. Data saved by the game therefore does not line up with Load here.
    /// </summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(GetMaxHealth());
        pkg.Write(GetHealth());
        m_inventory.Save(pkg);
        WriteStrings(pkg, m_knownRecipes);
        WriteStrings(pkg, m_knownMaterial);
        WriteStrings(pkg, m_uniques);
        pkg.Write(m_customData.Count);
        foreach (KeyValuePair<string, string> pair in m_customData)
        {
            pkg.Write(pair.Key);
            pkg.Write(pair.Value);
        }
        pkg.Write(m_foods.Count);
        foreach (Food food in m_foods)
        {
            pkg.Write(food.m_name);
            pkg.Write(food.m_time);
        }
        m_skills.Save(pkg);
    }

    /// <summary>Reads what Save wrote; items lying outside the grid are dropped and equipped items are worn again.</summary>
    public void Load(ZPackage pkg)
    {
        m_isLoading = true;
        UnequipAllItems();
        SetMaxHealth(pkg.ReadSingle());
        SetHealth(pkg.ReadSingle());
        m_inventory.Load(pkg);
        ReadStrings(pkg, m_knownRecipes);
        ReadStrings(pkg, m_knownMaterial);
        ReadStrings(pkg, m_uniques);
        m_customData.Clear();
        int customCount = pkg.ReadInt();
        for (int i = 0; i < customCount; i++)
        {
            string key = pkg.ReadString();
            m_customData[key] = pkg.ReadString();
        }
        m_foods.Clear();
        int foodCount = pkg.ReadInt();
        for (int i = 0; i < foodCount; i++)
        {
            string name = pkg.ReadString();
            float time = pkg.ReadSingle();
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            if (prefab != null)
            {
                Food food = new Food();
                food.m_name = name;
                food.m_item = prefab.GetComponent<ItemDrop>().m_itemData;
                food.m_time = time;
                food.m_health = food.m_item.m_shared.m_food;
                food.m_stamina = food.m_item.m_shared.m_foodStamina;
                food.m_eitr = food.m_item.m_shared.m_foodEitr;
                m_foods.Add(food);
            }
        }
        m_skills.Load(pkg);
        DropInvalidItems();
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(m_inventory.GetAllItems()))
        {
            if (item.m_equipped)
            {
                EquipItem(item, false);
            }
        }
        m_isLoading = false;
        UpdateKnownRecipesList();
    }

    private static void WriteStrings(ZPackage pkg, ICollection<string> values)
    {
        pkg.Write(values.Count);
        foreach (string value in values)
        {
            pkg.Write(value);
        }
    }

    private static void ReadStrings(ZPackage pkg, ICollection<string> values)
    {
        values.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            values.Add(pkg.ReadString());
        }
    }

    public enum RequirementMode
    {
        CanBuild,
        IsKnown,
        CanAlmostBuild
    }

    public class Food
    {
        public string m_name = "";
        public ItemDrop.ItemData m_item;
        public float m_time;
        public float m_health;
        public float m_stamina;
        public float m_eitr;
    }

    public class EquipQueueData
    {
        public ItemDrop.ItemData m_item;
        public bool m_equip;
        public float m_duration;
        public float m_time;
    }
}
