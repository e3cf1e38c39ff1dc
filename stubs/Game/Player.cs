// Stand-in for the host game's player (Humanoid, Player) and status effects (SEMan, StatusEffect,
// SE_Shield): inventory and equipment, the cheat switches (god mode, debug fly, no placement cost),
// speeds, foods, teleport and a crafting station in use, all kept in fields.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Humanoid : Character
{
    public int m_inventoryWidth = 8, m_inventoryHeight = 4;
    protected Inventory m_inventory;
    public ItemDrop.ItemData m_rightItem, m_leftItem, m_helmetItem, m_chestItem, m_legItem, m_shoulderItem, m_utilityItem;

    protected override void Awake() { base.Awake(); m_inventory = new Inventory("Inventory", m_inventoryWidth, m_inventoryHeight); }
    public Inventory GetInventory() => m_inventory;

    // One item per slot; the slot comes from the item type.
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !m_inventory.ContainsItem(item) || (item.m_shared.m_useDurability && item.m_durability <= 0f)) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon: case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            // A two-handed weapon goes into the right slot only and leaves the left hand as it is,
            // unlike the game's Humanoid, which also takes the left-hand item off when a
            // two-handed weapon is equipped.
            case ItemDrop.ItemData.ItemType.Torch: case ItemDrop.ItemData.ItemType.Tool: Put(ref m_rightItem, item); break;
            case ItemDrop.ItemData.ItemType.Shield: case ItemDrop.ItemData.ItemType.Bow: Put(ref m_leftItem, item); break;
            case ItemDrop.ItemData.ItemType.Helmet: Put(ref m_helmetItem, item); break;
            case ItemDrop.ItemData.ItemType.Chest: Put(ref m_chestItem, item); break;
            case ItemDrop.ItemData.ItemType.Legs: Put(ref m_legItem, item); break;
            case ItemDrop.ItemData.ItemType.Shoulder: Put(ref m_shoulderItem, item); break;
            case ItemDrop.ItemData.ItemType.Utility: Put(ref m_utilityItem, item); break;
            default: return false;
        }
        return true;
    }
    static void Put(ref ItemDrop.ItemData slot, ItemDrop.ItemData item)
    {
        if (slot != null) slot.m_equipped = false;
        slot = item;
        item.m_equipped = true;
    }

}

public class Player : Humanoid
{
    [Serializable]
    public class Food { public string m_name = ""; public ItemDrop.ItemData m_item; public float m_time, m_health, m_stamina; }

    public static Player m_localPlayer;
    public static readonly List<Player> m_players = new List<Player>();
    public string m_playerName = "";
    public long m_playerID;
    bool m_godMode, m_debugFly, m_noPlacementCost;
    List<Food> m_foods = new List<Food>();
    CraftingStation m_currentStation;
    bool m_teleporting;
    float m_teleportTimer;
    Vector3 m_teleportTargetPos;
    Quaternion m_teleportTargetRot;

    protected override void Awake() { base.Awake(); m_players.Add(this); }
    protected override void OnDestroy() { base.OnDestroy(); m_players.Remove(this); if (m_localPlayer == this) m_localPlayer = null; }

    public void SetLocalPlayer() => m_localPlayer = this;
    public override bool IsPlayer() => true;
    public override string GetHoverName() => m_playerName;
    public string GetPlayerName() => m_playerName;
    public long GetPlayerID() => m_playerID;

    public void SetGodMode(bool on) => m_godMode = on;
    public bool InGodMode() => m_godMode;
    public void ToggleDebugFly() => m_debugFly = !m_debugFly;
    public bool InDebugFlyMode() => m_debugFly;
    public void ToggleNoPlacementCost() => m_noPlacementCost = !m_noPlacementCost;
    public bool NoCostCheat() => m_noPlacementCost;

    public List<Food> GetFoods() => m_foods;
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public void SetCraftingStation(CraftingStation station) => m_currentStation = station;

    public override void Damage(HitData hit) { if (!m_godMode) base.Damage(hit); }

    // The move happens a moment later, once the destination is "loaded"; a second request waits.
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (m_teleporting || IsDead()) return false;
        m_teleporting = true;
        m_teleportTimer = 0f;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        return true;
    }

    // Not inlined, so a Harmony patch on it holds inside Update too.
    [MethodImpl(MethodImplOptions.NoInlining)]
    bool TakeInput() => !InventoryGui.IsVisible() && !IsDead() && !m_teleporting;

    protected override void Update()
    {
        base.Update();
        float dt = Time.deltaTime;
        for (int i = m_foods.Count - 1; i >= 0; i--) if ((m_foods[i].m_time -= dt) <= 0f) m_foods.RemoveAt(i);
        if (m_teleporting && (m_teleportTimer += dt) >= 1f)
        {
            transform.position = m_teleportTargetPos;
            transform.rotation = m_teleportTargetRot;
            m_teleporting = false;
        }
        if (this == m_localPlayer && TakeInput()) Move(dt);
    }

    // Axes move on the ground (Shift runs); in debug fly Space/Ctrl climb and sink.
    void Move(float dt)
    {
        Vector3 dir = new Vector3(Input.GetAxis("Horizontal"), 0f, Input.GetAxis("Vertical"));
        if (m_debugFly) dir.y = (Input.GetKey(KeyCode.Space) ? 1f : 0f) - (Input.GetKey(KeyCode.LeftControl) ? 1f : 0f);
        if (dir.sqrMagnitude < 0.0001f) return;
        bool run = Input.GetKey(KeyCode.LeftShift);
        float speed = m_debugFly ? (run ? m_flyFastSpeed : m_flySlowSpeed) : run ? m_runSpeed : m_speed;
        Vector3 pos = transform.position + transform.rotation * dir.normalized * speed * dt;
        if (!m_debugFly && ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(pos, out float ground)) pos.y = ground;
        transform.position = pos;
    }
}

public class SEMan
{
    public List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    readonly Character m_character;

    public SEMan(Character character) { m_character = character; }
    public List<StatusEffect> GetStatusEffects() => m_statusEffects;
    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(s => s.NameHash() == nameHash);

    public StatusEffect AddStatusEffect(StatusEffect se, bool resetTime = false)
    {
        if (se == null) return null;
        StatusEffect have = GetStatusEffect(se.NameHash());
        if (have != null) { if (resetTime) have.ResetTime(); return have; }
        se.Setup(m_character);
        m_statusEffects.Add(se);
        return se;
    }
    public bool RemoveStatusEffect(int nameHash, bool quiet = false) => RemoveStatusEffect(GetStatusEffect(nameHash), quiet);
    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false) => se != null && m_statusEffects.Remove(se);

    public void Update(float dt)
    {
        for (int i = m_statusEffects.Count - 1; i >= 0; i--)
        {
            StatusEffect se = m_statusEffects[i];
            se.m_time += dt;
            if (se.m_ttl > 0f && se.m_time >= se.m_ttl) m_statusEffects.RemoveAt(i);
        }
    }
    public void OnDamaged(HitData hit) { foreach (StatusEffect se in m_statusEffects.ToArray()) se.OnDamaged(hit); }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public float m_ttl;
    public float m_time;
    protected Character m_character;

    public int NameHash() => name.GetStableHashCode();
    public virtual void Setup(Character character) { m_character = character; m_time = 0f; }
    public virtual void OnDamaged(HitData hit) { }
    public void ResetTime() => m_time = 0f;
}

// Takes the hits until it has absorbed its share, then breaks.
public class SE_Shield : StatusEffect
{
    public float m_absorbDamage = 50f;
    float m_damage;

    public override void OnDamaged(HitData hit)
    {
        m_damage += hit.GetTotalDamage();
        hit.ApplyModifier(0f);
        if (m_damage >= m_absorbDamage && m_character != null) m_character.GetSEMan().RemoveStatusEffect(this);
    }
}

// What the player visibly holds: a copy of the equipped item's "attach" model in each hand.
public class VisEquipment : MonoBehaviour
{
    GameObject m_rightItemInstance, m_leftItemInstance;
    ItemDrop.ItemData m_right, m_left;
    Humanoid m_humanoid;

    void Awake() => m_humanoid = GetComponent<Humanoid>();

    void LateUpdate()
    {
        if (m_humanoid == null) return;
        Attach(ref m_right, ref m_rightItemInstance, m_humanoid.m_rightItem);
        Attach(ref m_left, ref m_leftItemInstance, m_humanoid.m_leftItem);
    }

    void Attach(ref ItemDrop.ItemData shown, ref GameObject instance, ItemDrop.ItemData item)
    {
        if (shown == item) return;
        shown = item;
        if (instance != null) Destroy(instance);
        Transform model = item != null && item.m_dropPrefab != null ? item.m_dropPrefab.transform.Find("attach") : null;
        instance = model == null ? null : Instantiate(model.gameObject, transform);
    }
}
