// Stand-in for the host game's growing things (Pickable, Plant, TreeBase): a pickable drops its
// item and regrows after its respawn time (or goes, for a crop); a plant turns into one of its grown
// prefabs after its grow time; times run on the network clock, so a time skip ripens them too.
using UnityEngine;

public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    // 0: a crop, gone once picked.
    public float m_respawnTimeMinutes;
    public bool m_picked;
    double m_pickedTime;
    ZNetView m_nview;

    void Awake() => m_nview = GetComponent<ZNetView>();

    void Update()
    {
        if (m_picked && m_respawnTimeMinutes > 0f && Plant.Now() - m_pickedTime >= m_respawnTimeMinutes * 60f) m_picked = false;
    }

    public bool CanBePicked() => !m_picked;

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (m_picked || repeat || (m_nview != null && !m_nview.IsOwner())) return false;
        m_picked = true;
        m_pickedTime = Plant.Now();
        if (m_itemPrefab != null)
        {
            GameObject go = Instantiate(m_itemPrefab, transform.position + Vector3.up * 0.3f, Quaternion.identity);
            ItemDrop drop = go.GetComponent<ItemDrop>();
            if (drop != null) drop.SetStack(m_amount);
        }
        if (m_respawnTimeMinutes <= 0f) { if (m_nview != null) m_nview.Destroy(); else Destroy(gameObject); }
        return true;
    }
}

public class Plant : MonoBehaviour
{
    public string m_name = "Plant";
    // Seconds of network time from planting to grown.
    public float m_growTime = 60f;
    public float m_growRadius = 0.5f;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    double m_plantTime;
    bool m_grown;
    ZNetView m_nview;

    internal static double Now() => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;

    void Awake() { m_nview = GetComponent<ZNetView>(); m_plantTime = Now(); }

    public double TimeSincePlanted() => Now() - m_plantTime;

    void Update() { if ((m_nview == null || m_nview.IsOwner()) && TimeSincePlanted() >= m_growTime) Grow(); }

    public void Grow()
    {
        if (m_grown || m_grownPrefabs.Length == 0) return;
        m_grown = true;
        GameObject grown = m_grownPrefabs[Random.Range(0, m_grownPrefabs.Length)];
        if (grown != null) Instantiate(grown, transform.position, transform.rotation);
        if (m_nview != null) m_nview.Destroy(); else Destroy(gameObject);
    }
}

public class TreeBase : MonoBehaviour
{
    public float m_health = 30f;
    public GameObject m_dropItem;
    public int m_dropAmount = 5;
    ZNetView m_nview;

    void Awake() => m_nview = GetComponent<ZNetView>();

    // Felled by chop damage; it leaves its wood on the ground.
    public void Damage(HitData hit)
    {
        if (m_health <= 0f || hit == null) return;
        m_health -= hit.m_damage.m_chop;
        if (m_health > 0f) return;
        if (m_dropItem != null) Instantiate(m_dropItem, transform.position + Vector3.up, Quaternion.identity).GetComponent<ItemDrop>().SetStack(m_dropAmount);
        if (m_nview != null) m_nview.Destroy(); else Destroy(gameObject);
    }
}
