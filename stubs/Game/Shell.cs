// Stand-in for the host game's world services and shell (EnvMan, RandEventSystem, Minimap,
// GameCamera, Hud, InventoryGui, Game, PlayerProfile, Console, Localization, FejdStartup,
// CinematicsManager, Menu): each keeps the state the mod reads and changes, and does the plain work.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public class EnvSetup { public string m_name = ""; }

public class EnvMan : MonoBehaviour
{
    public static EnvMan s_instance;
    public static EnvMan instance => s_instance;
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public long m_dayLengthSec = 1800;
    public bool m_debugTimeOfDay;
    public float m_debugTime = 0.5f;   // shown fraction of the day, used while m_debugTimeOfDay
    public string m_debugEnv = "";     // forced environment; "" = the normal cycle
    float m_smoothDayFraction;
    EnvSetup m_currentEnv;
    // Normal weather: one of these per 666 s of world time.
    static readonly string[] s_cycle = { "Misty", "LightRain", "Rain", "ThunderStorm", "Clear" };

    void Awake()
    {
        s_instance = this;
        foreach (string n in new[] { "Clear", "Misty", "LightRain", "Rain", "ThunderStorm", "DeepForest Mist", "Snow", "SnowStorm", "Caves", "Crypt" })
            m_environments.Add(new EnvSetup { m_name = n });
        Update();
    }
    void OnDestroy() { if (s_instance == this) s_instance = null; }

    double Now => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;

    void Update()
    {
        double t = Now;
        m_smoothDayFraction = m_debugTimeOfDay ? m_debugTime : Rescale((float)(t % m_dayLengthSec / m_dayLengthSec));
        string name = string.IsNullOrEmpty(m_debugEnv) ? s_cycle[(long)(t / 666.0) % s_cycle.Length] : m_debugEnv;
        m_currentEnv = m_environments.Find(e => e.m_name == name) ?? m_currentEnv;
    }

    // Shown time from the raw fraction of the day: raw 0.15 is 06:00 and raw 0.85 is 18:00, so daylight is longer.
    static float Rescale(float raw) =>
        raw < 0.15f ? raw / 0.15f * 0.25f : raw <= 0.85f ? 0.25f + (raw - 0.15f) / 0.7f * 0.5f : 0.75f + (raw - 0.85f) / 0.15f * 0.25f;

    public float GetDayFraction() => m_smoothDayFraction;
    public int GetDay() => GetDay(Now);
    public int GetDay(double time) => (int)(time / m_dayLengthSec);
    public EnvSetup GetCurrentEnvironment() => m_currentEnv;
}

public class RandomEvent
{
    public string m_name = "";
    public bool m_enabled = true;
    public float m_duration = 90f;
    public Vector3 m_pos;
    public float m_time;
    public RandomEvent Clone() => (RandomEvent)MemberwiseClone();
}

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem s_instance;
    public static RandEventSystem instance => s_instance;
    public List<RandomEvent> m_events = new List<RandomEvent>();
    RandomEvent m_randomEvent;

    void Awake()
    {
        s_instance = this;
        foreach (string n in new[] { "army_eikthyr", "army_theelder", "foresttrolls", "skeletons", "wolves", "blobs", "surtlings" })
            m_events.Add(new RandomEvent { m_name = n });
    }
    void OnDestroy() { if (s_instance == this) s_instance = null; }

    void Update()
    {
        if (m_randomEvent == null) return;
        m_randomEvent.m_time += Time.deltaTime;
        if (m_randomEvent.m_time >= m_randomEvent.m_duration) ResetRandomEvent();
    }

    public void SetRandomEvent(RandomEvent ev, Vector3 pos)
    {
        m_randomEvent = ev?.Clone();
        if (m_randomEvent == null) return;
        m_randomEvent.m_pos = pos; m_randomEvent.m_time = 0f;
        Debug.Log("RandEventSystem: " + ev.m_name + " started at " + pos);
    }
    public void ResetRandomEvent()
    {
        if (m_randomEvent != null) Debug.Log("RandEventSystem: " + m_randomEvent.m_name + " ended");
        m_randomEvent = null;
    }
    public RandomEvent GetCurrentRandomEvent() => m_randomEvent;
}

public class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Bed, None, Boss, Player, RandomEvent }
    public class PinData { public string m_name = ""; public PinType m_type; public Vector3 m_pos; public bool m_save; public bool m_checked; public long m_ownerID; }
    public static Minimap m_instance;
    public static Minimap instance => m_instance;
    public GameObject m_smallRoot;
    public int m_textureSize = 128;
    public float m_pixelSize = 8f;      // metres per explored cell; the map is centred on the world origin
    public float m_exploreRadius = 100f;
    public bool[] m_explored, m_exploredOthers;
    // One pixel per cell: white fog until the cell is explored, then clear.
    public Texture2D m_fogTexture;
    public List<PinData> m_pins = new List<PinData>();

    void Awake()
    {
        m_instance = this;
        m_explored = new bool[m_textureSize * m_textureSize];
        m_exploredOthers = new bool[m_textureSize * m_textureSize];
        m_fogTexture = new Texture2D(m_textureSize, m_textureSize);
        Reset();
        // The small map sits in the top-right corner of the screen, 200 px square.
        m_smallRoot = new GameObject("small");
        m_smallRoot.transform.SetParent(transform);
        var rt = m_smallRoot.AddComponent<RectTransform>();
        rt.sizeDelta = new Vector2(200f, 200f);
        rt.position = new Vector3(Screen.width - 120f, Screen.height - 120f, 0f);
    }
    void OnDestroy() { if (m_instance == this) m_instance = null; }

    void Update() { if (Player.m_localPlayer != null) Explore(Player.m_localPlayer.transform.position, m_exploreRadius); }

    void Cell(Vector3 p, out int x, out int y) { x = Mathf.FloorToInt(p.x / m_pixelSize + m_textureSize * 0.5f); y = Mathf.FloorToInt(p.z / m_pixelSize + m_textureSize * 0.5f); }

    public void Explore(Vector3 p, float radius)
    {
        Cell(p, out int cx, out int cy);
        int r = Mathf.CeilToInt(radius / m_pixelSize);
        for (int y = Mathf.Max(0, cy - r); y <= Mathf.Min(m_textureSize - 1, cy + r); y++)
            for (int x = Mathf.Max(0, cx - r); x <= Mathf.Min(m_textureSize - 1, cx + r); x++)
                if ((x - cx) * (x - cx) + (y - cy) * (y - cy) <= r * r) Mark(x, y);
        m_fogTexture.Apply();
    }
    void Mark(int x, int y)
    {
        if (m_explored[y * m_textureSize + x]) return;
        m_explored[y * m_textureSize + x] = true;
        m_fogTexture.SetPixel(x, y, new Color(0f, 0f, 0f, 0f));
    }
    public void ExploreAll()
    {
        for (int y = 0; y < m_textureSize; y++) for (int x = 0; x < m_textureSize; x++) Mark(x, y);
        m_fogTexture.Apply();
    }
    public void Reset()
    {
        Array.Clear(m_explored, 0, m_explored.Length);
        var fog = new Color32[m_explored.Length];
        for (int i = 0; i < fog.Length; i++) fog[i] = new Color32(255, 255, 255, 255);
        m_fogTexture.SetPixels32(fog);
        m_fogTexture.Apply();
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked, m_ownerID = ownerID };
        m_pins.Add(pin);
        return pin;
    }
    public void RemovePin(PinData pin) => m_pins.Remove(pin);
}

// Follows the local player at a fixed offset (the start aims it by rotating it), or flies free on W/A/S/D/E/Q.
public class GameCamera : MonoBehaviour
{
    public static GameCamera m_instance;
    public static GameCamera instance => m_instance;
    public Camera m_camera;
    public bool m_freeFly;
    public float m_freeFlySpeed = 20f;
    public Vector3 m_offset = new Vector3(1f, 2.2f, -4f);
    Player m_followed;
    Vector3 m_lastPos;

    void Awake() { m_instance = this; m_camera = GetComponent<Camera>(); transform.rotation = Quaternion.Euler(20f, 0f, 0f); }
    void OnDestroy() { if (m_instance == this) m_instance = null; }

    void LateUpdate()
    {
        UpdateMouseCapture();
        if (m_freeFly) { UpdateFreeFly(Time.unscaledDeltaTime); return; }
        Player p = Player.m_localPlayer;
        if (p == null) { m_followed = null; return; }
        if (p != m_followed) transform.position = p.transform.position + m_offset;
        else transform.position += p.transform.position - m_lastPos;
        m_followed = p; m_lastPos = p.transform.position;
    }

    void UpdateFreeFly(float dt)
    {
        Vector3 move = Vector3.zero;
        if (Input.GetKey(KeyCode.W)) move += transform.forward;
        if (Input.GetKey(KeyCode.S)) move -= transform.forward;
        if (Input.GetKey(KeyCode.D)) move += transform.right;
        if (Input.GetKey(KeyCode.A)) move -= transform.right;
        if (Input.GetKey(KeyCode.E)) move += Vector3.up;
        if (Input.GetKey(KeyCode.Q)) move -= Vector3.up;
        transform.position += move.normalized * m_freeFlySpeed * dt;
    }

    // The game holds the cursor while none of its own windows is open.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateMouseCapture()
    {
        bool free = InventoryGui.IsVisible() || Menu.IsVisible();
        Cursor.lockState = free ? CursorLockMode.None : CursorLockMode.Locked;
        Cursor.visible = free;
    }

    public void ToggleFreeFly() { m_freeFly = !m_freeFly; m_followed = null; }
}

public class Hud : MonoBehaviour
{
    public static Hud m_instance;
    public static Hud instance => m_instance;
    public GameObject m_rootObject;
    void Awake() { m_instance = this; m_rootObject = new GameObject("hudroot"); m_rootObject.transform.SetParent(transform); }
    void OnDestroy() { if (m_instance == this) m_instance = null; }
}

// The inventory window: shown at a chest or crafting station; repairs at the station the local player uses.
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui m_instance;
    public static InventoryGui instance => m_instance;
    public Container m_currentContainer;
    bool m_visible;

    void Awake() => m_instance = this;
    void OnDestroy() { if (m_instance == this) m_instance = null; }

    public static bool IsVisible() => m_instance != null && m_instance.m_visible;
    // The open container is in use until the window closes (Escape, or using it again).
    public void Show(Container container) { m_visible = true; m_currentContainer = container; if (container != null) container.SetInUse(true); }
    public void Hide() { if (m_currentContainer != null) m_currentContainer.SetInUse(false); m_visible = false; m_currentContainer = null; }
    void LateUpdate() { if (m_visible && Input.GetKeyDown(KeyCode.Escape)) Hide(); }

    // "Take all": the open container's items go into the local player's inventory as far as they fit.
    public void OnTakeAll()
    {
        Player player = Player.m_localPlayer;
        if (m_currentContainer == null || player == null) return;
        Inventory from = m_currentContainer.GetInventory();
        foreach (ItemDrop.ItemData item in from.GetAllItems().ToArray()) player.GetInventory().MoveItemToThis(from, item);
    }

    public bool HaveRepairableItems() => Repairable() != null;
    public void RepairOneItem()
    {
        ItemDrop.ItemData item = Repairable();
        if (item != null) item.m_durability = item.GetMaxDurability();
    }

    // A worn item whose recipe's repair (or crafting) station is the one in use.
    static ItemDrop.ItemData Repairable()
    {
        Player player = Player.m_localPlayer;
        CraftingStation station = player != null ? player.GetCurrentCraftingStation() : null;
        if (station == null || !station.m_canRepair) return null;
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
        {
            if (!item.m_shared.m_canBeReparied || !item.m_shared.m_useDurability || item.m_durability >= item.GetMaxDurability()) continue;
            Recipe recipe = ObjectDB.instance != null ? ObjectDB.instance.GetRecipe(item) : null;
            CraftingStation need = recipe == null ? null : recipe.m_repairStation != null ? recipe.m_repairStation : recipe.m_craftingStation;
            if (need != null && need.m_name == station.m_name) return item;
        }
        return null;
    }
}

public class PlayerProfile
{
    public string m_playerName = "Viking";
    // Set by the console opt-in: achievements stay allowed although dev commands were used.
    public bool m_cheatBypass;
    public string GetName() => m_playerName;
}

public class Game : MonoBehaviour
{
    public static Game m_instance;
    public static Game instance => m_instance;
    public PlayerProfile m_playerProfile = new PlayerProfile();
    void Awake() => m_instance = this;
    void OnDestroy() { if (m_instance == this) m_instance = null; }
    public PlayerProfile GetPlayerProfile() => m_playerProfile;
}

public class Console : MonoBehaviour
{
    public static Console m_instance;
    public static Console instance => m_instance;
    public List<string> m_output = new List<string>();
    void Awake() => m_instance = this;
    void OnDestroy() { if (m_instance == this) m_instance = null; }

    /// <summary>
    /// Only kick, ban, unban and the achievements opt-in are known here; every other command is
    /// reported as unknown and gives false, and skipAllowedCheck is never read, unlike the game's
    /// console, which runs many more commands.
    /// </summary>
    public bool TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        string[] part = (text ?? "").Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
        string verb = part.Length > 0 ? part[0].ToLowerInvariant() : "", arg = part.Length > 1 ? part[1].Trim() : "";
        ZNet net = ZNet.instance;
        PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        if ((verb == "kick" || verb == "ban" || verb == "unban") && net != null && arg.Length > 0)
        {
            if (verb == "kick") net.Kick(arg); else if (verb == "ban") net.Ban(arg); else net.Unban(arg);
            Print(verb + " " + arg);
            return true;
        }
        if (verb == "yesiuseddevcommandsbutiwantmyachievementsanyway" && profile != null)
        {
            profile.m_cheatBypass = arg != "0";
            Print("Achievements with dev commands: " + (profile.m_cheatBypass ? "allowed" : "blocked"));
            return true;
        }
        if (!silentFail) Print("Unknown command: " + text);
        return false;
    }
    void Print(string line) { m_output.Add(line); Debug.Log("Console: " + line); }
}

public class Localization
{
    // The tokens of the stand-in world's prefabs: token (without '$'), English, Russian.
    static readonly string[] s_words =
    {
        "item_wood", "Wood", "Дерево", "item_stone", "Stone", "Камень", "item_resin", "Resin", "Смола",
        "item_coins", "Coins", "Монеты", "item_amber", "Amber", "Янтарь", "item_ruby", "Ruby", "Рубин",
        "item_raspberries", "Raspberries", "Малина", "item_carrot", "Carrot", "Морковь", "item_carrotseeds", "Carrot seeds", "Семена моркови",
        "item_meat_raw", "Raw meat", "Сырое мясо", "item_leatherscraps", "Leather scraps", "Обрывки кожи",
        "item_axe_stone", "Stone axe", "Каменный топор", "item_club", "Club", "Дубина", "item_torch", "Torch", "Факел",
        "item_chest_leather", "Leather tunic", "Кожаная туника", "piece_workbench", "Workbench", "Верстак",
        "piece_woodfloor", "Wood floor", "Деревянный пол", "piece_woodwall", "Wood wall", "Деревянная стена",
        "piece_chest_wood", "Chest", "Сундук", "tool_cart", "Cart", "Телега", "enemy_boar", "Boar", "Кабан",
        "enemy_deer", "Deer", "Олень", "enemy_greyling", "Greyling", "Грейлинг", "enemy_skeleton", "Skeleton", "Скелет",
        "piece_sapling_beech", "Beech sapling", "Саженец бука", "piece_sapling_fir", "Fir sapling", "Саженец ели",
        "piece_sapling_carrot", "Carrot seedling", "Росток моркови", "se_shield", "Staff shield", "Щит посоха",
        "se_rested", "Rested", "Отдых", "se_wet", "Wet", "Мокрый",
    };
    /// <summary>
    /// Only English and Russian exist here, each holding just the tokens listed above, while the
    /// game ships many more languages; SetLanguage with any other name changes nothing.
    /// </summary>
    static readonly Dictionary<string, Dictionary<string, string>> s_tables = new Dictionary<string, Dictionary<string, string>>
    {
        ["English"] = Table(1), ["Russian"] = Table(2),
    };
    static Dictionary<string, string> Table(int column)
    {
        var t = new Dictionary<string, string>();
        for (int i = 0; i < s_words.Length; i += 3) t[s_words[i]] = s_words[i + column];
        return t;
    }
    public static Localization m_instance = new Localization();
    public static Localization instance => m_instance;
    public Dictionary<string, string> m_translations = new Dictionary<string, string>();
    string m_language = "English";

    Localization() => SetupLanguage(m_language);
    public string GetSelectedLanguage() => m_language;
    public void SetLanguage(string language) { if (SetupLanguage(language)) m_language = language; }
    // Loads that language's table into m_translations; the selected language stays as it is.
    public bool SetupLanguage(string language)
    {
        if (!s_tables.TryGetValue(language, out var table)) return false;
        m_translations = new Dictionary<string, string>(table);
        return true;
    }
    // Replaces every $token it knows; unknown tokens stay as written.
    public string Localize(string text) =>
        text == null ? "" : Regex.Replace(text, @"\$(\w+)", m => m_translations.TryGetValue(m.Groups[1].Value, out var t) ? t : m.Value);
}

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup m_instance;
    public static FejdStartup instance => m_instance;
    public GameObject m_mainMenu, m_menuList, m_startGamePanel, m_serverListPanel, m_selectCharacterPanel;

    // The main menu with its button list showing; the other screens start hidden.
    void Awake()
    {
        m_instance = this;
        m_mainMenu = Child("MainMenu", transform, true);
        m_menuList = Child("MenuList", m_mainMenu.transform, true);
        m_startGamePanel = Child("StartGame", transform, false);
        m_serverListPanel = Child("ServerList", transform, false);
        m_selectCharacterPanel = Child("SelectCharacter", transform, false);
    }
    void OnDestroy() { if (m_instance == this) m_instance = null; }
    static GameObject Child(string name, Transform parent, bool active)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent);
        go.SetActive(active);
        return go;
    }
}

// Plays a film (the intro) for m_duration seconds.
public class CinematicsManager : MonoBehaviour
{
    public static CinematicsManager s_instance;
    public bool m_isPlaying;
    public string m_current = "";
    public float m_duration = 5f;
    float m_end;
    void Awake() => s_instance = this;
    void OnDestroy() { if (s_instance == this) s_instance = null; }
    void Update() { if (m_isPlaying && Time.unscaledTime >= m_end) Stop(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Play(string name) { m_current = name; m_isPlaying = true; m_end = Time.unscaledTime + m_duration; return true; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Stop() { m_isPlaying = false; m_current = ""; }
}

// The pause menu: Escape opens it and closes it again (not the Escape that closes the inventory window).
public class Menu : MonoBehaviour
{
    public static Menu m_instance;
    public static Menu instance => m_instance;
    bool m_visible;
    void Awake() => m_instance = this;
    void OnDestroy() { if (m_instance == this) m_instance = null; }
    public static bool IsVisible() => m_instance != null && m_instance.m_visible;
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update() { if (Input.GetKeyDown(KeyCode.Escape) && !InventoryGui.IsVisible()) m_visible = !m_visible; }
}
