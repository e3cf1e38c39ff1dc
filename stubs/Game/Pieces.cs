// Stand-in for the host game's building pieces (Piece with its requirements, WearNTear, Container,
// CraftingStation) and the component types the mod only tests for presence (Ship, Vagon, Bed, ...).
using System;
using System.Collections.Generic;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, BuildingWorkbench, Furniture }

    [Serializable]
    public class Requirement { public ItemDrop m_resItem; public int m_amount = 1, m_amountPerLevel = 1; public bool m_recover = true; }

    public string m_name = "", m_description = "";
    public PieceCategory m_category;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    long m_creator;

    public long GetCreator() => m_creator;
    public void SetCreator(long uid) => m_creator = uid;
}

public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    float m_currentHealth;
    ZNetView m_nview;

    void Awake() { m_nview = GetComponent<ZNetView>(); m_currentHealth = m_health; }

    public float GetHealthPercentage() => m_health > 0f ? Mathf.Clamp01(m_currentHealth / m_health) : 0f;
    public bool Repair()
    {
        if (m_currentHealth >= m_health) return false;
        m_currentHealth = m_health;
        return true;
    }
    /// <summary>
    /// Subtracts the raw total at once, unlike the game, which first applies the piece's damage
    /// modifiers to the hit.
    /// </summary>
    public void Damage(HitData hit)
    {
        if (m_currentHealth <= 0f || hit == null) return;
        m_currentHealth -= hit.GetTotalDamage();
        if (m_currentHealth <= 0f) Destroy();
    }
    // Taken down by hand: the materials come back.
    public void Remove() => Destroy();

    void Destroy()
    {
        m_currentHealth = 0f;
        Piece piece = GetComponent<Piece>();
        if (piece != null)
            foreach (Piece.Requirement r in piece.m_resources)
            {
                if (r.m_resItem == null || !r.m_recover) continue;
                GameObject go = Instantiate(r.m_resItem.gameObject, transform.position + Vector3.up * 0.5f, Quaternion.identity);
                go.GetComponent<ItemDrop>().SetStack(r.m_amount);
            }
        if (m_nview != null) m_nview.Destroy(); else Destroy(gameObject);
    }
}

public class Container : MonoBehaviour
{
    public enum PrivacySetting { Private, Group, Public }
    public string m_name = "Container";
    public int m_width = 5, m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_inUse;
    Inventory m_inventory;
    ZNetView m_nview;
    Piece m_piece;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_inventory = new Inventory(m_name, m_width, m_height);
        m_inventory.m_onChanged = Save;
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;
    public void SetInUse(bool inUse) => m_inUse = inUse;
    // A private chest opens only for the player who built it.
    public bool CheckAccess(long playerID) => m_privacy != PrivacySetting.Private || (m_piece != null && m_piece.GetCreator() == playerID);

    // The contents go into the ZDO as "id:stack" pairs.
    public void Save()
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo == null) return;
        List<string> items = new List<string>();
        foreach (ItemDrop.ItemData i in m_inventory.GetAllItems()) items.Add((i.m_dropPrefab != null ? i.m_dropPrefab.name : i.m_shared.m_name) + ":" + i.m_stack);
        zdo.Set("items", string.Join(",", items.ToArray()));
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_inUse || InventoryGui.instance == null || (character is Player p && !CheckAccess(p.GetPlayerID()))) return false;
        InventoryGui.instance.Show(this);
        return true;
    }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public bool m_canRepair = true;

    // Using the station makes it the player's current one (crafting and repair happen there).
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !(user is Player p)) return false;
        p.SetCraftingStation(this);
        if (InventoryGui.instance != null) InventoryGui.instance.Show(null);
        return true;
    }
}

public class Ship : MonoBehaviour { }
public class Vagon : MonoBehaviour { }
public class TeleportWorld : MonoBehaviour { }
public class PrivateArea : MonoBehaviour { }
public class Bed : MonoBehaviour { }
public class Smelter : MonoBehaviour { }
public class Fermenter : MonoBehaviour { }
public class CookingStation : MonoBehaviour { }
public class Beehive : MonoBehaviour { }
public class ItemStand : MonoBehaviour { }
