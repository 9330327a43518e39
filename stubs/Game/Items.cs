// Stand-in for the game's items and world objects: ItemDrop, Inventory, ObjectDB, Container and
// DropTable, Trader, Attack and Projectile, EffectList, Aoe, WearNTear, MineRock and Utils.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Shield, Trophy, Misc, Utility }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public Sprite[] m_icons = new Sprite[0];
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 50;
            public Attack m_attack = new Attack();
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public GameObject m_dropPrefab;
        public Vector2i m_gridPos;

        /// <summary>
        /// This stub always gives the first icon, or null when there is none; the game's ItemData
        /// picks the icon that matches the item's variant.
        /// </summary>
        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[0] : null;
    }

    public ItemData m_itemData = new ItemData();
}

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public class Inventory
{
    private readonly int _width, _height;
    private readonly List<ItemDrop.ItemData> _items = new List<ItemDrop.ItemData>();

    /// <summary>
    /// The name argument is ignored here, while the game's Inventory keeps it as the inventory's
    /// name.
    /// </summary>
    public Inventory(string name, int width, int height)
    {
        _width = width;
        _height = height;
    }

    /// <summary>
    /// This stub hands out a copy, so adding to or removing from the returned list leaves the
    /// inventory unchanged; the game's Inventory returns its own list.
    /// </summary>
    public List<ItemDrop.ItemData> GetAllItems() => _items.ToList();
    public ItemDrop.ItemData GetItemAt(int x, int y) => _items.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    /// <summary>Adds the amount to stacks of the same item first, then to free slots in order.</summary>
    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab.GetComponent<ItemDrop>();
        while (amount > 0)
        {
            ItemDrop.ItemData stack = _items.FirstOrDefault(i => i.m_dropPrefab == prefab && i.m_stack < i.m_shared.m_maxStackSize);
            if (stack == null)
            {
                int slot = Enumerable.Range(0, _width * _height).FirstOrDefault(s => GetItemAt(s % _width, s / _width) == null, -1);
                if (slot < 0) return false;
                stack = (ItemDrop.ItemData)Engine.CopyValue(drop.m_itemData);
                stack.m_stack = 0;
                stack.m_dropPrefab = prefab;
                stack.m_gridPos = new Vector2i(slot % _width, slot / _width);
                _items.Add(stack);
            }
            int add = Math.Min(amount, stack.m_shared.m_maxStackSize - stack.m_stack);
            stack.m_stack += add;
            amount -= add;
        }
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        item.m_stack -= amount;
        if (item.m_stack <= 0) _items.Remove(item);
        return true;
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i != null && i.name == name);
}

public class DropTable
{
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
        public bool m_dontScale;
    }

    public List<DropData> m_drops = new List<DropData>();
}

public class Container : MonoBehaviour
{
    public DropTable m_defaultItems = new DropTable();
    private readonly Inventory _inventory = new Inventory("Container", 4, 2);

    public Inventory GetInventory() => _inventory;

    /// <summary>A placed chest fills itself: two or three picks by weight, each with a stack from its range.</summary>
    private void Awake()
    {
        List<DropTable.DropData> drops = m_defaultItems.m_drops;
        int picks = UnityEngine.Random.Range(2, 4);
        for (int i = 0; i < picks && drops.Count > 0; i++)
        {
            float roll = UnityEngine.Random.value * drops.Sum(d => d.m_weight);
            DropTable.DropData pick = drops.FirstOrDefault(d => (roll -= d.m_weight) < 0f, drops[drops.Count - 1]);
            _inventory.AddItem(pick.m_item, UnityEngine.Random.Range(pick.m_stackMin, pick.m_stackMax + 1));
        }
    }
}

public class Trader : MonoBehaviour
{
    [Serializable]
    public class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price = 100;
    }

    public List<TradeItem> m_items = new List<TradeItem>();
}

[Serializable]
public class Attack
{
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;
    public EffectList m_startEffect = new EffectList();
}

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach;
        public bool m_follow;
        public bool m_inheritParentRotation;
        public bool m_inheritParentScale;
        public bool m_multiplyParentVisualScale;
        public bool m_randomRotation;
        public bool m_scale;
        public string m_childTransform = "";
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>Places each enabled effect; effects clear themselves after a few seconds.</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        var made = new List<GameObject>();
        foreach (EffectData e in m_effectPrefabs)
        {
            // Only m_enabled, m_prefab and m_attach are read here: the scale and variant arguments
            // and the other EffectData flags are ignored, and every instance is destroyed after
            // three seconds. The game's EffectList also matches each entry's variant against the
            // one asked for, and applies scaling and random rotation.
            if (e == null || !e.m_enabled || e.m_prefab == null) continue;
            GameObject go = UnityEngine.Object.Instantiate(e.m_prefab, basePos, baseRot);
            if (e.m_attach && baseParent != null) go.transform.SetParent(baseParent, true);
            UnityEngine.Object.Destroy(go, 3f);
            made.Add(go);
        }
        return made.ToArray();
    }
}

public interface IProjectile
{
    void Setup(Character owner, Vector3 velocity, float lifetime, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo);
}

public interface IDestructible
{
    void Damage(HitData hit);
}

public class Projectile : MonoBehaviour, IProjectile
{
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_hitWaterEffects = new EffectList();
    public GameObject m_spawnOnHit;
    public float m_ttl = 4f;
    private Character _owner;
    private Vector3 _vel;
    private HitData _hit;
    private float _age;

    /// <summary>A negative lifetime keeps the prefab's m_ttl.</summary>
    public void Setup(Character owner, Vector3 velocity, float lifetime, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        _owner = owner;
        _vel = velocity;
        _hit = hitData;
        if (lifetime > 0f) m_ttl = lifetime;
    }

    /// <summary>Flies along its velocity and hits the first collider on the way that is not its owner's.</summary>
    private void Update()
    {
        _age += Time.deltaTime;
        if (_age > m_ttl)
        {
            Destroy(gameObject);
            return;
        }
        Vector3 from = transform.position;
        // The projectile moves in a straight line at a constant velocity; unlike the game's
        // Projectile, no gravity is applied.
        Vector3 step = _vel * Time.deltaTime;
        RaycastHit best = default;
        foreach (Collider c in Physics.OverlapSphere(from + step * 0.5f, step.magnitude * 0.5f + 0.01f, ~0, QueryTriggerInteraction.Ignore))
        {
            if (_owner != null && c.GetComponentInParent<Character>() == _owner) continue;
            if (!Physics.Raycast(from, step, out RaycastHit h, step.magnitude, 1 << c.gameObject.layer, QueryTriggerInteraction.Ignore) || h.collider != c) continue;
            if (best.collider == null || h.distance < best.distance) best = h;
        }
        if (best.collider == null)
        {
            transform.position = from + step;
            return;
        }
        transform.position = best.point;
        if (_hit != null)
        {
            HitData hit = _hit.Clone();
            hit.m_point = best.point;
            hit.m_dir = _vel.normalized;
            Character ch = best.collider.GetComponentInParent<Character>();
            if (ch != null) ch.Damage(hit);
            else best.collider.GetComponentInParent<IDestructible>()?.Damage(hit);
        }
        m_hitEffects.Create(best.point, Quaternion.identity);
        if (m_spawnOnHit != null) Destroy(Instantiate(m_spawnOnHit, best.point, Quaternion.identity), 3f);
        Destroy(gameObject);
    }
}

/// <summary>
/// This is an empty component here. The game's Aoe deals damage to what is inside its area, but
/// this one does nothing.
/// </summary>
public class Aoe : MonoBehaviour { }

public class WearNTear : MonoBehaviour, IDestructible
{
    public float m_health = 1000f;

    public void Damage(HitData hit)
    {
        m_health -= hit.ObjectDamage();
        if (m_health <= 0f) ZNetScene.instance.Destroy(gameObject);
    }
}

public class MineRock : MonoBehaviour, IDestructible
{
    public float m_health = 100f;

    public void Damage(HitData hit)
    {
        m_health -= hit.m_damage.m_pickaxe;
        if (m_health <= 0f) ZNetScene.instance.Destroy(gameObject);
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (clone >= 0 ? name.Substring(0, clone) : name).Trim();
    }
}
