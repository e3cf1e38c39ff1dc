// Stand-in of the loader's and the engine's part of a game start: builds the stand-in world, loads the mod as
// BepInEx does and runs frames on command. Used in-process by the console start (Program) and by the tests.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.StandIn;
using Object = UnityEngine.Object;

namespace StandIn.Host
{
    using Console = System.Console; // the game has a Console of its own

    public sealed class HostRunner : IDisposable
    {
        public const float Dt = 1f / 30f;
        public readonly List<string> Log = new List<string>();
        public object Plugin { get; private set; }
        public string Mode { get; private set; }
        public string DataDir { get; private set; }
        // Networked starts pace Wait in wall time so that the peer process gets to answer meanwhile.
        public bool RealTime;
        GameObject manager;
        Action<string> oldSink;
        FieldInfo toastField;
        string lastToast = "";

        public static HostRunner Start(string mode = "single", string dataDir = null, int port = 0, string playerName = "Tester", bool lateLoad = false)
        {
            HostRunner r = new HostRunner { Mode = mode, RealTime = mode != "single" && mode != "menu" };
            r.DataDir = Path.GetFullPath(dataDir ?? Path.Combine(Path.GetTempPath(), "weltavik-" + Guid.NewGuid().ToString("N").Substring(0, 8)));
            Engine.ResetScene();
            Engine.PersistentDataPath = Directory.CreateDirectory(Path.Combine(r.DataDir, "persistent")).FullName;
            Paths.SetRoot(Path.Combine(r.DataDir, "BepInEx"));
            r.oldSink = Engine.LogSink;
            Engine.LogSink = r.OnEngineLog;
            BepInEx.Logging.Logger.MessageLogged += r.OnMessage;
            try { r.Begin(port, playerName, lateLoad); } catch { r.Dispose(); throw; }
            return r;
        }

        void Begin(int port, string playerName, bool lateLoad)
        {
            StandInWorld.Build(Mode);
            if (Mode == "guest") ZNet.StandInConnect(port, playerName);
            else
            {
                // StandInConnect names a guest; a single player or a host takes the name here the same way.
                if (Game.instance != null) Game.instance.GetPlayerProfile().m_playerName = playerName;
                if (Player.m_localPlayer != null) Player.m_localPlayer.m_playerName = playerName;
                if (Mode == "host" || Mode == "dedicated") ZNet.StandInListen(port);
            }
            // The update feed points at this machine (nothing listens there) unless a run serves a manifest itself.
            Configure("Updates", "ManifestUrls", "http://127.0.0.1:9/?id={id}");
            if (!lateLoad) LoadPlugin();
        }

        /// <summary>What the loader does: the BaseUnityPlugin carrying [BepInPlugin] goes on a new object (Awake), then a frame.</summary>
        public object LoadPlugin()
        {
            System.Type type = PluginType();
            manager = new GameObject("BepInEx_Manager");
            Plugin = manager.AddComponent(type);
            toastField = type.GetField("confirmationToast", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            Frames(1);
            return Plugin;
        }

        static System.Type PluginType()
        {
            Assembly mod = Assembly.Load("WeltaVik");
            System.Type[] types;
            try { types = mod.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            return types.FirstOrDefault(t => !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.IsDefined(typeof(BepInPlugin), false))
                ?? throw new InvalidOperationException("no BaseUnityPlugin with [BepInPlugin] in " + mod.FullName);
        }

        /// <summary>Sets a setting of the mod; before LoadPlugin (lateLoad) it goes into the config file that Awake binds.</summary>
        public void Configure(string section, string key, string value)
        {
            ConfigDefinition def = new ConfigDefinition(section, key);
            if (Plugin != null) { ((BaseUnityPlugin)Plugin).Config[def].SetSerializedValue(value); return; }
            string guid = ((BepInPlugin)Attribute.GetCustomAttribute(PluginType(), typeof(BepInPlugin))).GUID;
            new ConfigFile(Path.Combine(Paths.ConfigPath, guid + ".cfg"), false).Bind(def, "").Value = value;
        }

        /// <summary>What the loader does at shutdown: the plug-in's object is destroyed (OnDestroy); the world goes on.</summary>
        public void Unload()
        {
            if (manager != null) { Object.Destroy(manager); Frames(1); manager = null; }
        }

        public void Dispose()
        {
            Unload();
            StandInWorld.Teardown();
            Engine.ResetScene();
            BepInEx.Logging.Logger.MessageLogged -= OnMessage;
            Engine.LogSink = oldSink;
        }

        void OnMessage(string level, string source, string text) { Add(level + ": " + text); }
        void OnEngineLog(string text) { Add(text); oldSink?.Invoke(text); }
        void Add(string line) { lock (Log) Log.Add(line); }
        public bool LogHas(string text) { lock (Log) return Log.Any(l => l.Contains(text)); }

        public void Frames(int n)
        {
            for (int i = 0; i < n; i++)
            {
                Engine.Step(Dt);
                // Toasts are drawn, not logged; the log gets each new one so a run shows it.
                string toast = Plugin != null && toastField != null ? toastField.GetValue(Plugin) as string ?? "" : "";
                if (toast != lastToast && toast.Length > 0) { Add("toast: " + toast); Console.WriteLine("toast: " + toast); }
                lastToast = toast;
            }
        }

        public void Wait(float seconds)
        {
            int n = Math.Max(1, (int)Math.Ceiling(seconds / Dt));
            DateTime start = DateTime.UtcNow;
            for (int i = 0; i < n; i++)
            {
                Frames(1);
                if (!RealTime) continue;
                TimeSpan ahead = start.AddSeconds((i + 1) * Dt) - DateTime.UtcNow;
                if (ahead > TimeSpan.Zero) Thread.Sleep(ahead);
            }
        }

        // Key names as KeyCode spells them (F1, Escape, LeftShift, Mouse0, digits as Alpha1); "LeftShift+Mouse0" holds the modifiers first.
        static KeyCode[] Keys(string combo) { return combo.Split('+').Select(k => Key(k.Trim())).ToArray(); }
        static KeyCode Key(string k)
        {
            if (k.Length == 1 && char.IsDigit(k[0])) k = "Alpha" + k;
            KeyCode code;
            if (k.Length == 0 || char.IsDigit(k[0]) || !Enum.TryParse(k, true, out code)) throw new ArgumentException("unknown key \"" + k + "\"");
            return code;
        }
        public void Hold(string combo) { foreach (KeyCode k in Keys(combo)) Engine.KeyDown(k); Frames(1); }
        public void Release(string combo) { foreach (KeyCode k in Keys(combo).Reverse()) Engine.KeyUp(k); Frames(1); }
        public void Press(string combo) { Hold(combo); Release(combo); }

        public void Click(string text, int nth = 1) { Act(Engine.Click(text, nth), "control \"" + text + "\"" + (nth > 1 ? " #" + nth : "")); }
        public void SetSlider(string label, float value) { Act(Engine.SetSlider(label, value), "slider \"" + label + "\""); }
        public void Type(string label, string text) { Act(Engine.TypeText(label, text), "text field \"" + label + "\""); }
        void Act(bool seen, string what)
        {
            if (!seen) throw new InvalidOperationException("no " + what + " in the last frame:\n" + Engine.DumpGui());
            Frames(1);
        }

        /// <summary>The mouse wheel turned by N notches for one frame.</summary>
        public void Wheel(float notches) { Engine.Scroll(notches); Frames(1); }

        /// <summary>The mouse moved by dx, dy pixels (screen, y up) over some frames, with the "Mouse X"/"Mouse Y" axes (0.1 a pixel) while it moves.</summary>
        public void Drag(float dx, float dy, int frames = 5)
        {
            for (int i = 0; i < frames; i++)
            {
                Engine.SetAxis("Mouse X", dx / frames * 0.1f); Engine.SetAxis("Mouse Y", dy / frames * 0.1f);
                Engine.MousePosition += new Vector3(dx / frames, dy / frames, 0f);
                Frames(1);
            }
            Engine.SetAxis("Mouse X", 0f); Engine.SetAxis("Mouse Y", 0f);
        }

        /// <summary>
        /// The game's use key: with the inventory window open it closes it; else the nearest station or container of
        /// that prefab name within reach is used (a container opens in the inventory window, in use).
        /// </summary>
        public void Use(string name)
        {
            Player player = Player.m_localPlayer ?? throw new InvalidOperationException("no local player in a " + Mode + " world");
            if (InventoryGui.IsVisible()) { InventoryGui.instance.Hide(); Frames(1); return; }
            Vector3 at = player.transform.position;
            GameObject target = Object.FindObjectsOfType<ZNetView>().Select(v => v.gameObject)
                .Where(g => Utils.GetPrefabName(g) == name && Vector3.Distance(g.transform.position, at) <= UseReach)
                .OrderBy(g => Vector3.Distance(g.transform.position, at)).FirstOrDefault()
                ?? throw new InvalidOperationException("no " + name + " within " + UseReach + " m");
            Container box = target.GetComponent<Container>();
            CraftingStation station = target.GetComponent<CraftingStation>();
            bool used = box != null ? box.Interact(player, false, false) : station != null && station.Interact(player, false, false);
            if (!used) throw new InvalidOperationException(name + " can't be used now");
            Frames(1);
        }
        const float UseReach = 5f;

        /// <summary>The inventory window's "Take all" on the open container.</summary>
        public void Take()
        {
            if (InventoryGui.instance == null || InventoryGui.instance.m_currentContainer == null) throw new InvalidOperationException("no container is open");
            InventoryGui.instance.OnTakeAll();
            Frames(1);
        }

        public void AimAt(Vector3 point)
        {
            Camera cam = Camera.main ?? throw new InvalidOperationException("no main camera");
            cam.transform.rotation = Quaternion.LookRotation(point - cam.transform.position);
            Frames(1);
        }

        public void MovePlayer(Vector3 position)
        {
            Player player = Player.m_localPlayer ?? throw new InvalidOperationException("no local player in a " + Mode + " world");
            player.transform.position = position;
            Frames(1);
        }

        public string Gui() { return Engine.DumpGui(); }

        /// <summary>Root objects by name with position and the non-default plain fields (public or not) of their game components.</summary>
        public string WorldDump()
        {
            Assembly game = typeof(ZNet).Assembly;
            StringBuilder sb = new StringBuilder();
            foreach (GameObject g in Object.FindObjectsOfType<GameObject>().Where(g => g.transform.parent == null).OrderBy(g => g.name, StringComparer.Ordinal))
            {
                Vector3 p = g.transform.position;
                sb.Append(g.name).Append(" @ ").Append(string.Join(" ", new[] { p.x, p.y, p.z }.Select(F)));
                foreach (Component c in g.GetComponents<Component>())
                    if (c != null && c.GetType().Assembly == game) sb.Append("  ").Append(c.GetType().Name).Append(State(c, game));
                sb.AppendLine();
            }
            return sb.ToString();
        }

        static string F(float v) { return v.ToString("0.##", CultureInfo.InvariantCulture); }

        static string State(object c, Assembly game)
        {
            List<string> parts = new List<string>();
            for (System.Type ty = c.GetType(); ty != null && ty.Assembly == game; ty = ty.BaseType)
                foreach (FieldInfo f in ty.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).Where(f => !f.Name.Contains("<")))
                {
                    string s = Plain(f.GetValue(c), game);
                    if (s != null) parts.Add(f.Name + "=" + s);
                }
            return parts.Count > 0 ? "{" + string.Join(" ", parts) + "}" : "";
        }

        // Numbers, flags, names; an inventory as its item count, an item as its stack.
        static string Plain(object v, Assembly game)
        {
            if (v is float x) return x != 0f ? F(x) : null;
            if (v is bool b) return b ? "true" : null;
            if (v is string s) return s.Length > 0 ? s : null;
            if (v is int || v is long || v is Enum) return Convert.ToInt64(v) != 0 ? v.ToString() : null;
            if (v == null || v is Component || v.GetType().Assembly != game) return null;
            MethodInfo count = v.GetType().GetMethod("NrOfItems", System.Type.EmptyTypes);
            FieldInfo stack = v.GetType().GetField("m_stack");
            return count != null ? count.Invoke(v, null) + " items" : stack != null ? "stack " + stack.GetValue(v) : null;
        }
    }
}
