// Stand-in for the host game's creatures (Character, HitData, BaseAI/MonsterAI/AnimalAI, Tameable,
// CharacterDrop): health, level, faction, taming and death are kept in fields; a monster walks to
// the nearest enemy and hits it, so fights (arena series) end on their own.
using System;
using System.Collections.Generic;
using UnityEngine;

public class HitData
{
    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_fire, m_frost, m_poison, m_spirit;
        // Chop only fells trees; it does not hurt creatures, as in the game.
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_poison + m_spirit;
    }
    public DamageTypes m_damage;
    public Vector3 m_point;
    public Character m_attacker;
    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public void ApplyModifier(float m)
    {
        DamageTypes d = m_damage;
        d.m_damage *= m; d.m_blunt *= m; d.m_slash *= m; d.m_pierce *= m; d.m_chop *= m; d.m_fire *= m; d.m_frost *= m; d.m_poison *= m; d.m_spirit *= m;
        m_damage = d;
    }
}

public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Boss, Dverger }
    static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    public float m_health = 10f;
    public float m_speed = 4f, m_walkSpeed = 1.6f, m_runSpeed = 7f, m_swimSpeed = 2f, m_flySlowSpeed = 5f, m_flyFastSpeed = 12f;
    protected ZNetView m_nview;
    protected SEMan m_seman;
    float m_currentHealth;
    int m_level = 1;
    bool m_tamed, m_dead;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_seman = new SEMan(this);
        m_currentHealth = GetMaxHealth();
        s_characters.Add(this);
    }
    protected virtual void OnDestroy() => s_characters.Remove(this);
    protected virtual void Update()
    {
        m_seman.Update(Time.deltaTime);
        if (!m_dead && m_currentHealth <= 0f) OnDeath();
    }

    public static List<Character> GetAllCharacters() => s_characters;
    public virtual bool IsPlayer() => false;
    public virtual string GetHoverName() => Localization.instance.Localize(m_name);
    public SEMan GetSEMan() => m_seman;
    public int GetLevel() => m_level;
    // Stars raise the max health; the share of health left stays the same.
    public void SetLevel(int level)
    {
        float share = GetHealthPercentage();
        m_level = Mathf.Max(1, level);
        m_currentHealth = share * GetMaxHealth();
    }
    public float GetMaxHealth() => m_health * m_level;
    public float GetHealth() => m_currentHealth;
    public void SetHealth(float health) => m_currentHealth = Mathf.Clamp(health, 0f, GetMaxHealth());
    public float GetHealthPercentage() => GetMaxHealth() > 0f ? m_currentHealth / GetMaxHealth() : 0f;
    public bool IsDead() => m_dead;
    public bool IsTamed() => m_tamed;
    public void SetTamed(bool tamed) => m_tamed = tamed;

    /// <summary>
    /// The full damage total comes off health with no resistances or weaknesses, unlike the game,
    /// where each creature's damage modifiers scale every damage type first.
    /// </summary>
    public virtual void Damage(HitData hit)
    {
        if (m_dead || hit == null) return;
        m_seman.OnDamaged(hit);
        m_currentHealth -= hit.GetTotalDamage();
        if (m_currentHealth <= 0f) OnDeath();
    }

    // A creature drops its loot and leaves the world; a player stays where it fell.
    protected virtual void OnDeath()
    {
        m_dead = true;
        m_currentHealth = 0f;
        CharacterDrop drop = GetComponent<CharacterDrop>();
        if (drop != null) drop.OnDeath();
        if (IsPlayer()) return;
        if (m_nview != null) m_nview.Destroy(); else Destroy(gameObject);
    }
}

public class BaseAI : MonoBehaviour
{
    public float m_viewRange = 20f;
    protected Character m_character;
    protected ZNetView m_nview;

    protected virtual void Awake() { m_character = GetComponent<Character>(); m_nview = GetComponent<ZNetView>(); }

    // Tamed creatures side with the players; plant-eating animals are nobody's enemy.
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        Character.Faction fa = a.IsTamed() ? Character.Faction.Players : a.m_faction, fb = b.IsTamed() ? Character.Faction.Players : b.m_faction;
        return fa != fb && fa != Character.Faction.AnimalsVeg && fb != Character.Faction.AnimalsVeg;
    }
}

public class MonsterAI : BaseAI
{
    public float m_attackRange = 2f, m_attackDamage = 5f, m_attackInterval = 1f;
    GameObject m_follow;
    float m_nextAttack;

    public GameObject GetFollowTarget() => m_follow;
    public void SetFollowTarget(GameObject go) => m_follow = go;

    /// <summary>
    /// The monster moves in a straight line toward its goal at run speed, with no pathfinding or
    /// collision, unlike the game's MonsterAI.
    /// </summary>
    void Update()
    {
        if (m_character == null || m_character.IsDead() || (m_nview != null && !m_nview.IsOwner())) return;
        Vector3 here = transform.position;
        Character target = null;
        float best = m_viewRange;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c.IsDead() || !IsEnemy(m_character, c)) continue;
            float d = Vector3.Distance(here, c.transform.position);
            if (d < best) { best = d; target = c; }
        }
        if (target == null && m_follow == null) return;
        Vector3 goal = target != null ? target.transform.position : m_follow.transform.position;
        Vector3 step = goal - here; step.y = 0f;
        float stop = target != null ? m_attackRange : 3f;
        if (step.magnitude > stop)
            transform.position = here + step.normalized * Mathf.Min(step.magnitude - stop, m_character.m_runSpeed * Time.deltaTime);
        else if (target != null && Time.time >= m_nextAttack)
        {
            m_nextAttack = Time.time + m_attackInterval;
            HitData hit = new HitData { m_point = goal, m_attacker = m_character };
            hit.m_damage.m_blunt = m_attackDamage;
            target.Damage(hit);
        }
    }
}

public class AnimalAI : BaseAI { }

public class Tameable : MonoBehaviour
{
    Character m_character;
    ZNetView m_nview;

    void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null) m_nview.Register("RPC_UnSummon", RPC_UnSummon);
    }

    // Only the owner of the creature may tame it.
    public void Tame()
    {
        if (m_character == null || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_character.IsTamed()) return;
        m_character.SetTamed(true);
    }
    public bool IsTamed() => m_character != null && m_character.IsTamed();

    void RPC_UnSummon(long sender) { if (m_nview.IsOwner()) m_nview.Destroy(); }
}

public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop { public GameObject m_prefab; public int m_amountMin = 1, m_amountMax = 1; public float m_chance = 1f; }
    public List<Drop> m_drops = new List<Drop>();

    public void OnDeath()
    {
        foreach (Drop d in m_drops)
        {
            if (d.m_prefab == null || UnityEngine.Random.value > d.m_chance) continue;
            int n = UnityEngine.Random.Range(d.m_amountMin, d.m_amountMax + 1);
            if (n < 1) continue;
            GameObject go = Instantiate(d.m_prefab, transform.position + Vector3.up * 0.5f, Quaternion.identity);
            ItemDrop item = go.GetComponent<ItemDrop>();
            if (item != null) item.SetStack(n);
        }
    }
}
