// Stand-in for the game's projectile (not the real game code): flies along its velocity, damages what it hits and leaves its spawn item (a thrown weapon) where it lands.
using UnityEngine;

public partial class Projectile : MonoBehaviour
{
    public ZNetView m_nview;
    public Character m_owner;
    public Vector3 m_vel;
    public HitData m_originalHitData;
    public ItemDrop.ItemData m_weapon;
    public ItemDrop.ItemData m_ammo;
    public ItemDrop.ItemData m_spawnItem;
    public bool m_respawnItemOnHit;
    public bool m_didHit;
    public float m_ttl = 4f;

    protected void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    protected void Update()
    {
        if (m_didHit)
        {
            return;
        }
        // The projectile moves in a straight line with no gravity and no collision test, so OnHit
        // must be called from outside; Valheim's projectile applies gravity and finds its own
        // hits.
        transform.position += m_vel * Time.deltaTime;
        m_ttl -= Time.deltaTime;
        if (m_ttl <= 0f)
        {
            Object.Destroy(gameObject);
        }
    }

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_originalHitData = hitData;
        m_weapon = item;
        m_ammo = ammo;
        if (hitData != null)
        {
            hitData.m_attackerCharacter = owner;
        }
        if (item != null && m_respawnItemOnHit)
        {
            m_spawnItem = item.Clone();
        }
    }

    public void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        if (m_didHit)
        {
            return;
        }
        m_didHit = true;
        if (!water && collider != null && m_originalHitData != null)
        {
            Character character = collider.GetComponentInParent<Character>();
            if (character != null && character != m_owner)
            {
                character.Damage(m_originalHitData);
            }
        }
        if (m_spawnItem != null)
        {
            ItemDrop.DropItem(m_spawnItem, 0, hitPoint, transform.rotation);
        }
        Object.Destroy(gameObject);
    }
}
