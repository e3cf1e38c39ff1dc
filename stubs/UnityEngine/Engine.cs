// Stand-in for the Unity engine: the control surface the start (stubs/Host) and the tests drive, and the frame
// loop that calls MonoBehaviour messages and coroutines in Unity's order.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine.StandIn
{
    /// <summary>
    /// Drives a simulated frame: Step advances Time and input, then sends Start once per behaviour,
    /// then Update, resumes ordinary coroutines, sends LateUpdate, runs the GUI passes for
    /// behaviours that have OnGUI, resumes end-of-frame coroutines and finally flushes queued
    /// destroys. Messages are found by reflection and cached per type and name, and an exception a
    /// message throws is logged so the frame goes on. Each coroutine keeps a stack of enumerators,
    /// so a yielded IEnumerator runs nested inside its parent. The static lists are shared by every
    /// caller, and ResetScene clears them between tests.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Object> destroyQueue = new List<Object>();
        internal static readonly List<Routine> routines = new List<Routine>();

        public static Action<string> LogSink = Console.WriteLine;
        public static readonly List<string> Errors = new List<string>();
        public static readonly List<string> OpenedUrls = new List<string>();
        public static readonly List<string> PlayedSounds = new List<string>();
        public static string PersistentDataPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "standin-persistent");
        public static Vector3 MousePosition { get => InputState.mouse; set => InputState.Move(value); }
        public static IReadOnlyList<GuiControl> Controls => Gui.last;

        // Exceptions from callbacks: stderr and Errors, so a frame goes on and a test can see them.
        public static void Log(string text) { Errors.Add(text); Console.Error.WriteLine(text); }
        internal static void Message(string text) => LogSink?.Invoke(text);

        public static void Step(float dt = 1f / 30f)
        {
            Time.Advance(dt);
            InputState.BeginFrame();
            var live = Behaviours();
            foreach (var mb in live) if (!mb.started && Live(mb)) { mb.started = true; Send(mb, "Start"); }
            foreach (var mb in live) if (Live(mb)) Send(mb, "Update");
            StepRoutines(false);
            foreach (var mb in live) if (Live(mb)) Send(mb, "LateUpdate");
            Gui.Frame(Behaviours().Where(m => Method(m.GetType(), "OnGUI") != null).ToList());
            StepRoutines(true);
            FlushDestroyed();
            InputState.EndFrame();
        }
        public static void Run(float seconds, float dt = 1f / 30f) { for (float t = 0; t < seconds - 1e-6f; t += dt) Step(dt); }
        public static void ResetScene()
        {
            foreach (var g in objects.Where(g => g.transform.parentT == null).ToList()) if (g != null) DestroyNow(g);
            objects.Clear(); destroyQueue.Clear(); routines.Clear();
            InputState.Reset(); Gui.Reset(); Cursor.visible = true; Cursor.lockState = CursorLockMode.None;
            Errors.Clear(); OpenedUrls.Clear(); PlayedSounds.Clear(); Random.InitState(12345);
        }
        public static void KeyDown(KeyCode key) => InputState.Down(key);
        public static void KeyUp(KeyCode key) => InputState.Up(key);
        public static void Press(KeyCode key) { InputState.Down(key); InputState.releaseAfter.Add(key); }
        public static void Scroll(float delta) => InputState.pendingScroll += delta;
        public static void SetAxis(string name, float value) => InputState.axes[name] = value;
        // Focus change as the player window would report it.
        public static string DumpGui() => Gui.Dump();
        public static bool Click(string text, int nth = 1) => Gui.Queue(new GuiAction { kind = GuiActionKind.Click, key = text, nth = nth });
        public static bool SetSlider(string label, float value) => Gui.Queue(new GuiAction { kind = GuiActionKind.Slider, key = label, value = value });
        public static bool TypeText(string label, string text) => Gui.Queue(new GuiAction { kind = GuiActionKind.Text, key = label, text = text });

        static bool Live(MonoBehaviour mb) => !mb.destroyed && mb.enabled && mb.go != null && mb.go.activeInHierarchy;
        static List<MonoBehaviour> Behaviours()
        {
            var l = new List<MonoBehaviour>();
            foreach (var g in objects.ToArray()) if (!g.destroyed && g.activeInHierarchy) foreach (var c in g.components.ToArray()) if (c is MonoBehaviour m && Live(m)) l.Add(m);
            return l;
        }
        internal static IEnumerable<Object> Find(Type type)
        {
            foreach (var g in objects.ToArray())
            {
                if (g.destroyed || !g.activeInHierarchy) continue;
                if (type.IsInstanceOfType(g)) yield return g;
                if (typeof(Component).IsAssignableFrom(type) || type == typeof(Object) || type.IsInterface)
                    foreach (var c in g.components.ToArray()) if (!c.destroyed && type.IsInstanceOfType(c)) yield return c;
            }
        }

        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        // The most derived method of that name; a parameterless one is preferred, as Unity's messages take none or one.
        internal static MethodInfo Method(Type type, string name)
        {
            if (methods.TryGetValue((type, name), out var m)) return m;
            for (var t = type; t != null && m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).Where(x => x.Name == name && x.GetParameters().Length <= 1 && !x.IsGenericMethodDefinition).OrderBy(x => x.GetParameters().Length).FirstOrDefault();
            return methods[(type, name)] = m;
        }
        internal static object Send(Object target, string message, params object[] args)
        {
            var m = Method(target.GetType(), message);
            if (m == null) return null;
            try { return m.Invoke(target, m.GetParameters().Length == 0 ? null : args.Length == 1 ? args : new object[] { null }); }
            catch (TargetInvocationException e) { Log("Exception in " + target.GetType().FullName + "." + message + ": " + e.InnerException); }
            catch (Exception e) { Log("Exception in " + target.GetType().FullName + "." + message + ": " + e); }
            return null;
        }

        internal static void Added(Component c)
        {
            // Like the editor, a new collider takes the size of the mesh already on the object.
            if (c is Collider col && c.go.GetComponent<MeshFilter>()?.sharedMesh is Mesh mesh) col.FitTo(mesh.bounds);
            if (c is MonoBehaviour mb && c.go.activeInHierarchy) { mb.awoken = true; Send(mb, "Awake"); if (mb.enabled && !mb.destroyed) Send(mb, "OnEnable"); }
        }
        internal static void ActiveChanged(GameObject g, bool nowActive)
        {
            foreach (var c in g.components.ToArray())
            {
                if (!(c is MonoBehaviour mb) || mb.destroyed) continue;
                if (nowActive) { if (!mb.awoken) { mb.awoken = true; Send(mb, "Awake"); } if (mb.enabled && g.activeInHierarchy) Send(mb, "OnEnable"); }
                else { if (mb.awoken && mb.enabled) Send(mb, "OnDisable"); StopRoutines(mb, r => true); }
            }
        }
        internal static void DestroyNow(Object o)
        {
            if (o.destroyed) return;
            if (o is GameObject g)
            {
                foreach (var ch in g.transform.children.ToArray()) DestroyNow(ch.go);
                for (int i = g.components.Count - 1; i > 0; i--) DestroyComponent(g.components[i]);
                g.transform.parentT?.children.Remove(g.transform); g.transform.parentT = null;
                g.transform.destroyed = true; g.destroyed = true; objects.RemoveAll(x => ReferenceEquals(x, g));
            }
            else if (o is Transform) Log("Can't destroy Transform component of '" + o.name + "'. Destroy the GameObject instead.");
            else if (o is Component c) { DestroyComponent(c); c.go?.components.RemoveAll(x => ReferenceEquals(x, c)); }
            else o.destroyed = true;
        }
        static void DestroyComponent(Component c)
        {
            if (c.destroyed) return;
            if (c is MonoBehaviour mb)
            {
                if (mb.awoken && mb.enabled && mb.go.activeInHierarchy) Send(mb, "OnDisable");
                if (mb.awoken) Send(mb, "OnDestroy");
                StopRoutines(mb, r => true);
            }
            c.destroyed = true;
        }
        static void FlushDestroyed()
        {
            while (destroyQueue.Count > 0) { var l = destroyQueue.ToArray(); destroyQueue.Clear(); foreach (var o in l) DestroyNow(o); }
        }

        // Coroutines: a stack of enumerators per routine; a nested IEnumerator (also a CustomYieldInstruction) runs inside its parent.
        internal sealed class Routine { public MonoBehaviour owner; public Stack<IEnumerator> stack = new Stack<IEnumerator>(); public Coroutine handle = new Coroutine(); public object wait; public float until; }
        internal static Coroutine StartRoutine(MonoBehaviour owner, IEnumerator e)
        {
            var r = new Routine { owner = owner }; r.stack.Push(e);
            // Unity logs an error when a coroutine is started on an inactive object; here a
            // finished handle is returned and nothing is logged.
            if (e == null || !owner.go.activeInHierarchy) { r.handle.done = true; return r.handle; }
            routines.Add(r); Advance(r);
            return r.handle;
        }
        internal static void StopRoutines(MonoBehaviour owner, Func<Routine, bool> which)
        {
            foreach (var r in routines.Where(r => ReferenceEquals(r.owner, owner) && which(r)).ToList()) { r.handle.done = true; routines.Remove(r); }
        }
        static bool Ready(Routine r, bool endOfFrame)
        {
            switch (r.wait)
            {
                case null: return !endOfFrame;
                case WaitForEndOfFrame _: return endOfFrame;
                case WaitForSeconds _: return !endOfFrame && Time.time >= r.until;
                case Coroutine c: return !endOfFrame && c.done;
                // Any other yielded value resumes on the next frame here, so a WaitForFixedUpdate
                // waits one frame rather than for Unity's fixed update.
                default: return !endOfFrame;
            }
        }
        static void StepRoutines(bool endOfFrame)
        {
            foreach (var r in routines.ToList()) if (routines.Contains(r) && !r.owner.destroyed && Ready(r, endOfFrame)) Advance(r);
            routines.RemoveAll(r => r.owner.destroyed || r.handle.done);
        }
        static void Advance(Routine r)
        {
            r.wait = null;
            while (r.stack.Count > 0)
            {
                var top = r.stack.Peek(); bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Log("Exception in coroutine " + r.owner.GetType().FullName + "." + top.GetType().Name + ": " + e); r.stack.Clear(); break; }
                if (!more) { r.stack.Pop(); continue; }
                var cur = top.Current;
                if (cur is IEnumerator nested) { r.stack.Push(nested); continue; }
                r.wait = cur;
                if (cur is WaitForSeconds w) r.until = Time.time + w.seconds;
                return;
            }
            r.handle.done = true; routines.Remove(r);
        }
    }
}

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float realtimeSinceStartup => unscaledTime;
        public static float deltaTime { get; private set; } = 1f / 30f;
        public static float unscaledDeltaTime { get; private set; } = 1f / 30f;
        public static int frameCount { get; private set; }
        // No time scale is modelled, so game time and unscaled time run together.
        internal static void Advance(float dt) { unscaledDeltaTime = deltaTime = dt; unscaledTime += dt; time += dt; frameCount++; }
    }

    public static class Screen
    {
        /// <summary>
        /// The screen is fixed at 1920 by 1080 here, while Unity reports the current window size.
        /// </summary>
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
    }

    public enum CursorLockMode { None, Locked }
    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public static class Application
    {
        public static string persistentDataPath => StandIn.Engine.PersistentDataPath;
        public static string unityVersion => "2022.3.17f1";
        public static void OpenURL(string url) { StandIn.Engine.OpenedUrls.Add(url); StandIn.Engine.Message("Application.OpenURL: " + url); }
    }

    public static class Debug
    {
        public static void Log(object message) => StandIn.Engine.Message(message?.ToString());
        public static void LogWarning(object message) => StandIn.Engine.Message("[Warning] " + message);
        public static void LogError(object message) => StandIn.Engine.Message("[Error] " + message);
    }
}

namespace UnityEngine.SceneManagement
{
    // The namespace the mod's files name; none of its members is called.
    public static class SceneManager { }
}
