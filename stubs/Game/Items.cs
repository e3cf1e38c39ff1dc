// Stand-in for the host game's items (ItemDrop with ItemData/SharedData, Inventory, ObjectDB,
// Recipe): an inventory is a list of stacks within its slot count; ObjectDB holds the item prefabs
// and recipes by name.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Legs, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1, m_maxQuality = 1;
            public bool m_useDurability, m_canBeReparied = true;
            public float m_maxDurability = 100f, m_durabilityPerLevel = 50f;
            public float m_food;
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public bool m_equipped;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        // The shared data stays shared, as in the game.
        public ItemData Clone() => (ItemData)MemberwiseClone();
        public float GetMaxDurability() => m_shared.m_maxDurability + Mathf.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;
    }

    public ItemData m_itemData = new ItemData();
    // Time.time when this drop came into the world.
    public float m_spawnTime;

    // A copy's m_dropPrefab would point at the copy itself; it must name the prefab, as in the game.
    void Awake()
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
        if (prefab != null) m_itemData.m_dropPrefab = prefab;
        m_itemData.m_equipped = false;
        m_spawnTime = Time.time;
    }

    public void SetStack(int stack) => m_itemData.m_stack = Mathf.Clamp(stack, 1, m_itemData.m_shared.m_maxStackSize);
}

/// <summary>
/// Stacks here carry no grid cell, unlike the game's inventory, which places each item at a
/// position in its width by height grid; this stub only keeps the number of stacks within width
/// times height.
/// </summary>
public class Inventory
{
    public string m_name;
    public int m_width, m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, int w, int h) { m_name = name; m_width = w; m_height = h; }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    // By the shared name ($token) as the game counts, or by the prefab id.
    public int CountItems(string name)
    {
        int n = 0;
        foreach (ItemDrop.ItemData i in m_inventory) if (Named(i, name)) n += i.m_stack;
        return n;
    }
    static bool Named(ItemDrop.ItemData i, string name) => i.m_shared.m_name == name || (i.m_dropPrefab != null && i.m_dropPrefab.name == name);
    static bool Stacks(ItemDrop.ItemData a, ItemDrop.ItemData b) => a != b && a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality;

    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
        if (drop == null || amount < 1) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        item.m_equipped = false;
        return AddItem(item) ? item : null;
    }

    // All or nothing: tops up matching stacks first, then fills empty slots.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || item.m_stack < 1) return false;
        int max = Mathf.Max(1, item.m_shared.m_maxStackSize), room = GetEmptySlots() * max, left = item.m_stack;
        foreach (ItemDrop.ItemData i in m_inventory) if (Stacks(i, item)) room += Mathf.Max(0, max - i.m_stack);
        if (left > room) return false;
        foreach (ItemDrop.ItemData i in m_inventory)
        {
            if (left == 0 || !Stacks(i, item)) continue;
            int n = Mathf.Min(left, Mathf.Max(0, max - i.m_stack));
            i.m_stack += n; left -= n;
        }
        for (bool first = true; left > 0; first = false)
        {
            ItemDrop.ItemData s = first ? item : item.Clone();
            s.m_stack = Mathf.Min(left, max);
            left -= s.m_stack;
            m_inventory.Add(s);
        }
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        item.m_equipped = false;
        Changed();
        return true;
    }
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) { m_inventory.Remove(item); item.m_equipped = false; }
        Changed();
        return true;
    }
    public void RemoveItem(string name, int amount)
    {
        for (int i = m_inventory.Count - 1; i >= 0 && amount > 0; i--)
        {
            ItemDrop.ItemData it = m_inventory[i];
            if (!Named(it, name)) continue;
            int n = Mathf.Min(amount, it.m_stack);
            it.m_stack -= n; amount -= n;
            if (it.m_stack <= 0) m_inventory.RemoveAt(i);
        }
        Changed();
    }

    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (fromInventory == null || item == null || !fromInventory.ContainsItem(item) || !AddItem(item)) return false;
        fromInventory.RemoveItem(item);
        return true;
    }

    public void Changed(bool save = true, bool notify = true) { if (m_onChanged != null) m_onChanged(); }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB m_instance;
    public static ObjectDB instance => m_instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    void Awake() => m_instance = this;
    void OnDestroy() { if (m_instance == this) m_instance = null; }

    public GameObject GetItemPrefab(string name) => m_items.Find(i => i != null && i.name == name);
    public GameObject GetItemPrefab(int hash) => m_items.Find(i => i != null && i.name.GetStableHashCode() == hash);
    public Recipe GetRecipe(ItemDrop.ItemData item) =>
        item == null ? null : m_recipes.Find(r => r != null && r.m_item != null && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation, m_repairStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}
