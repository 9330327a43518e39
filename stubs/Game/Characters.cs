// Stand-in for the game's characters: Character (health, damage, death and drops), Player (eitr,
// food, messages, custom data, inventory, hotbar), status effects and SEMan, HitData, BaseAI and
// MonsterAI, CharacterDrop.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Jotunn.Managers;
using UnityEngine;

public static class Skills
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed, Pickaxes, WoodCutting, All = 999 }
}

[Serializable]
public class HitData
{
    public enum DamageType { Blunt, Slash, Pierce, Chop, Pickaxe, Fire, Frost, Lightning, Poison, Spirit }
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak }

    [Serializable]
    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public float m_pushForce;
    public float m_staggerMultiplier = 1f;
    public bool m_blockable = true;
    public bool m_dodgeable = true;
    public Skills.SkillType m_skill;
    public short m_toolTier;
    private Character _attacker;

    public void SetAttacker(Character attacker) => _attacker = attacker;

    internal HitData Clone() => (HitData)MemberwiseClone();

    /// <summary>The damage a character takes: every type but chop and pickaxe, each scaled by its modifier.</summary>
    internal float CharacterDamage(Func<DamageType, float> scale)
    {
        DamageTypes d = m_damage;
        return d.m_damage + d.m_blunt * scale(DamageType.Blunt) + d.m_slash * scale(DamageType.Slash) + d.m_pierce * scale(DamageType.Pierce)
            + d.m_fire * scale(DamageType.Fire) + d.m_frost * scale(DamageType.Frost) + d.m_lightning * scale(DamageType.Lightning)
            + d.m_poison * scale(DamageType.Poison) + d.m_spirit * scale(DamageType.Spirit);
    }

    internal float ObjectDamage() => m_damage.m_damage + m_damage.m_blunt + m_damage.m_slash + m_damage.m_pierce + m_damage.m_chop
        + m_damage.m_pickaxe + m_damage.m_fire + m_damage.m_frost + m_damage.m_lightning;
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    protected float m_time;
    protected Character m_character;

    internal void Attach(Character character) => m_character = character;
    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
    public bool IsDone() => m_ttl > 0f && m_time >= m_ttl;
    public float GetRemaningTime() => m_ttl - m_time;
}

public class SE_Stats : StatusEffect
{
    public Skills.SkillType m_modifyAttackSkill;
    public float m_damageModifier = 1f;
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();
    public float m_speedModifier;
    public float m_maxMaxFallSpeed;
    public float m_fallDamageModifier;
}

public class SEMan
{
    private readonly Character _character;
    private readonly List<StatusEffect> _effects = new List<StatusEffect>();

    public SEMan(Character character) => _character = character;

    /// <summary>Adds a copy of the effect; with resetTime an effect of the same name is replaced and its timer restarts.</summary>
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false)
    {
        StatusEffect existing = _effects.FirstOrDefault(e => e.name == statusEffect.name);
        if (existing != null)
        {
            if (!resetTime) return existing;
            _effects.Remove(existing);
        }
        StatusEffect copy = UnityEngine.Object.Instantiate(statusEffect);
        copy.name = statusEffect.name;
        copy.Attach(_character);
        _effects.Add(copy);
        return copy;
    }

    public bool HaveStatusEffect(string name) => _effects.Any(e => e.name == name);
    public List<StatusEffect> GetStatusEffects() => _effects.ToList();

    internal void Update(float dt)
    {
        foreach (StatusEffect se in _effects.ToList())
        {
            se.UpdateStatusEffect(dt);
            if (se.IsDone()) _effects.Remove(se);
        }
    }

    internal float DamageScale(HitData.DamageType type)
    {
        float scale = 1f;
        foreach (HitData.DamageModPair mod in _effects.OfType<SE_Stats>().SelectMany(s => s.m_mods).Where(m => m.m_type == type))
        {
            // Matching modifiers multiply here, so two Resistant effects give 0.25; the game
            // applies only the strongest modifier per type.
            scale *= mod.m_modifier switch
            {
                HitData.DamageModifier.Resistant => 0.5f,
                HitData.DamageModifier.VeryResistant => 0.25f,
                HitData.DamageModifier.Weak => 1.5f,
                HitData.DamageModifier.VeryWeak => 2f,
                HitData.DamageModifier.Immune => 0f,
                _ => 1f,
            };
        }
        return scale;
    }
}

public class Character : MonoBehaviour
{
    public enum Faction { Players, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public float m_health = 50f;
    public float m_height = 1.8f;
    private float _hp = -1f;
    private bool _tamed;
    private SEMan _seman;

    /// <summary>
    /// Returns a filtered copy here, whereas the game returns its live list.
    /// </summary>
    public static List<Character> GetAllCharacters() => s_characters.Where(c => c != null).ToList();

    protected virtual void Awake()
    {
        _seman = new SEMan(this);
        _hp = m_health;
        s_characters.Add(this);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    protected virtual void Update() => _seman.Update(Time.deltaTime);

    public SEMan GetSEMan() => _seman;
    public float GetHealth() => _hp;
    public virtual float GetMaxHealth() => m_health;
    public bool IsDead() => _hp <= 0f;
    public float GetHeight() => m_height;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up * (m_height / 2f);
    public void SetTamed(bool tamed) => _tamed = tamed;
    public bool IsTamed() => _tamed;

    public void Heal(float hp, bool showText = true) => _hp = Mathf.Min(GetMaxHealth(), _hp + hp);

    public void Damage(HitData hit)
    {
        if (IsDead()) return;
        // Only this sum is applied here: blocking, dodging, push force, stagger and the
        // character's own damage modifiers are ignored, unlike the game.
        _hp -= hit.CharacterDamage(_seman.DamageScale);
        if (IsDead()) OnDeath();
    }

    protected virtual void OnDeath()
    {
        CharacterDrop drop = GetComponent<CharacterDrop>();
        if (drop != null)
        {
            foreach (KeyValuePair<GameObject, int> item in drop.GenerateDropList())
            {
                for (int i = 0; i < item.Value; i++) Instantiate(item.Key, transform.position + Vector3.up * 0.5f, Quaternion.identity);
            }
        }
        ZNetScene.instance.Destroy(gameObject);
    }
}

public class Player : Character
{
    public static Player m_localPlayer;

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public Transform m_eye;
    public Rigidbody m_body;
    public float m_maxAirAltitude;
    private float _eitr;
    private Inventory _inventory = new Inventory("Inventory", 8, 4);

    protected override void Awake()
    {
        m_faction = Faction.Players;
        base.Awake();
        _eitr = GetMaxEitr();
    }

    protected override void Update()
    {
        base.Update();
        if (IsDead()) return;
        _eitr = Mathf.Min(GetMaxEitr(), _eitr + Time.deltaTime);
        for (int i = 0; i < 8; i++)
        {
            if (!Input.GetKeyDown(KeyCode.Alpha1 + i) || GUIManager.InputBlocked || Console.IsVisible()) continue;
            ItemDrop.ItemData item = _inventory.GetItemAt(i, 0);
            if (item != null) UseItem(_inventory, item, false);
        }
    }

    /// <summary>
    /// A dead player stays as it is here, with no tombstone or respawn as in the game, and Update
    /// stops regaining eitr.
    /// </summary>
    protected override void OnDeath() { }

    /// <summary>Health, stamina and eitr from the food eaten; with no food these are all 0.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        // This stub tracks no food, so all three are always 0, which makes GetMaxEitr 0 and keeps
        // eitr at 0 unless SetEitr is used; the game sums the food eaten.
        hp = 0f;
        stamina = 0f;
        eitr = 0f;
    }

    public float GetMaxEitr()
    {
        GetTotalFoodValue(out _, out _, out float eitr);
        return eitr;
    }

    public float GetEitr() => _eitr;
    internal void SetEitr(float eitr) => _eitr = eitr;
    public bool HaveEitr(float amount) => _eitr >= amount;
    public void UseEitr(float amount) => _eitr = Mathf.Max(0f, _eitr - amount);

    public Inventory GetInventory() => _inventory;

    /// <summary>Using an item from the hotbar: the game's own items do nothing here.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        Message(MessageHud.MessageType.Center, "$msg_cantuse " + item.m_shared.m_name);
    }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        MessageHud.instance.ShowMessage(type, msg);
    }

    /// <summary>
    /// These are fixed false in this stub, while the game reports the player's actual state.
    /// </summary>
    public bool IsAttached() => false;
    public bool IsTeleporting() => false;
    public bool InDodge() => false;
}

public class BaseAI : MonoBehaviour
{
    /// <summary>Players and tamed creatures stand on one side, every other creature on the other.</summary>
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        bool aPlayers = a.m_faction == Character.Faction.Players || a.IsTamed();
        bool bPlayers = b.m_faction == Character.Faction.Players || b.IsTamed();
        return aPlayers != bPlayers;
    }
}

public class MonsterAI : BaseAI
{
    public float m_moveSpeed = 4f;
    private GameObject _follow;
    private bool _despawnInDay = true;
    private bool _eventCreature;

    public void SetFollowTarget(GameObject go) => _follow = go;
    public void SetDespawnInDay(bool despawn) => _despawnInDay = despawn;
    public void SetEventCreature(bool eventCreature) => _eventCreature = eventCreature;

    /// <summary>
    /// This stub only walks toward the follow target until within 3 units; unlike the game's
    /// MonsterAI, it never attacks or picks targets.
    /// </summary>
    private void Update()
    {
        if (_follow == null) return;
        Vector3 to = _follow.transform.position - transform.position;
        to.y = 0f;
        if (to.magnitude > 3f) transform.position += to.normalized * Mathf.Min(m_moveSpeed * Time.deltaTime, to.magnitude - 3f);
    }
}

public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
    }

    public List<Drop> m_drops = new List<Drop>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var list = new List<KeyValuePair<GameObject, int>>();
        foreach (Drop d in m_drops)
        {
            if (UnityEngine.Random.value < d.m_chance) list.Add(new KeyValuePair<GameObject, int>(d.m_prefab, UnityEngine.Random.Range(d.m_amountMin, d.m_amountMax + 1)));
        }
        return list;
    }
}
