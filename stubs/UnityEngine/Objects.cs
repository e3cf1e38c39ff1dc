// Stand-in for the Unity engine: the object model (Object, GameObject, Component, Transform, Behaviour,
// MonoBehaviour) kept in memory; messages and the frame loop are driven by UnityEngine.StandIn.Engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.StandIn;

namespace UnityEngine
{
    /// <summary>
    /// Keeps every object in memory in plain lists: a GameObject owns its components with its
    /// Transform always first, Destroy only marks and queues an object for the Engine class, and
    /// Instantiate deep-copies a whole hierarchy through Cloner. Cloner copies fields by reflection
    /// and remaps references to the copies before the Engine class sends any messages. Scene
    /// searches, callbacks and coroutines are all handed to the Engine class.
    /// </summary>
    [Flags] public enum HideFlags { None = 0, DontSave = 52, HideAndDontSave = 61 }
    public enum Space { World = 0, Self = 1 }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }

    public class Object
    {
        static int nextId;
        [NonSerialized] internal bool destroyed, destroyPending;
        [NonSerialized] int id = ++nextId;
        [NonSerialized] string objName;
        [NonSerialized] HideFlags flags;
        internal virtual string NameValue { get => objName ?? ""; set => objName = value; }
        public string name { get => NameValue; set => NameValue = value; }
        public HideFlags hideFlags { get => flags; set => flags = value; }
        public int GetInstanceID() => id;
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override bool Equals(object o) => o is Object u ? this == u : o == null && destroyed;
        public override int GetHashCode() => id;
        static bool Dead(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : !Dead(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);

        // Done at the end of the frame, as in Unity.
        public static void Destroy(Object obj)
        {
            if (Dead(obj) || obj.destroyPending) return;
            obj.destroyPending = true; Engine.destroyQueue.Add(obj);
        }
        public static void DestroyImmediate(Object obj) { if (!Dead(obj)) Engine.DestroyNow(obj); }

        // Assets are copied memberwise; scene objects go through the hierarchy copy.
        internal virtual Object CloneAsset() { var c = (Object)MemberwiseClone(); c.id = ++nextId; c.destroyPending = false; return c; }
        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Clone(original, null, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, position, rotation);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, null, null);

        // Objects on active GameObjects only, in creation order.
        public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T));
        public static T[] FindObjectsOfType<T>() where T : Object => Engine.Find(typeof(T)).Cast<T>().ToArray();
        public static Object FindObjectOfType(Type type) => Engine.Find(type).FirstOrDefault();
        public static Object[] FindObjectsOfType(Type type) => Engine.Find(type).ToArray();
    }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> components = new List<Component>();
        [NonSerialized] internal bool active = true;
        [NonSerialized] Transform tr;
        public int layer;
        /// <summary>
        /// Any string is accepted here, whereas Unity throws when a tag that is not defined in the
        /// project is assigned.
        /// </summary>
        public string tag = "Untagged";
        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, true) { }
        public GameObject(string name, params Type[] components) : this(name, true) { foreach (var t in components) AddComponent(t); }
        internal GameObject(string name, bool register)
        {
            this.name = name;
            tr = new Transform(); tr.go = this; components.Add(tr);
            Engine.objects.Add(this);
        }
        public Transform transform => tr;
        public bool activeSelf => active;
        public bool activeInHierarchy { get { for (var t = tr; t != null; t = t.parentT) if (!t.go.active) return false; return !destroyed; } }
        public bool CompareTag(string t) => tag == t;
        public void SetActive(bool value)
        {
            if (active == value) return;
            var before = tr.SelfAndDescendants().Select(t => (t.go, t.go.activeInHierarchy)).ToList();
            active = value;
            foreach (var (g, was) in before) if (g.activeInHierarchy != was) Engine.ActiveChanged(g, !was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform)) return null;
            if (typeof(RectTransform).IsAssignableFrom(type)) { if (!(tr is RectTransform)) ReplaceTransform(new RectTransform()); return tr; }
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = this; components.Add(c);
            Engine.Added(c);
            return c;
        }
        void ReplaceTransform(Transform n)
        {
            var o = tr; n.go = this; n.localPosition = o.localPosition; n.localRotation = o.localRotation; n.localScale = o.localScale;
            n.children.AddRange(o.children); foreach (var c in n.children) c.parentT = n;
            n.parentT = o.parentT; if (o.parentT != null) o.parentT.children[o.parentT.children.IndexOf(o)] = n;
            components[0] = n; tr = n; o.destroyed = true;
        }
        internal void AddCloned(Component c) { c.go = this; if (c is Transform t) { components[0] = t; tr = t; } else components.Add(c); }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) { foreach (var c in components) if (!c.destroyed && type.IsInstanceOfType(c)) return c; return null; }
        public T[] GetComponents<T>() => Comps(typeof(T), false, true, false).Cast<T>().ToArray();
        public Component[] GetComponents(Type type) => Comps(type, false, true, false).ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => Comps(type, true, includeInactive, false).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Comps(typeof(T), true, includeInactive, false).Cast<T>().ToArray();
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => Comps(type, true, includeInactive, false).ToArray();
        public T GetComponentInParent<T>(bool includeInactive = false) => (T)(object)GetComponentInParent(typeof(T), includeInactive);
        public Component GetComponentInParent(Type type, bool includeInactive = false) => Comps(type, false, includeInactive, true).FirstOrDefault();
        // Self first, then descendants depth-first (or ancestors upward); inactive objects skipped unless asked.
        IEnumerable<Component> Comps(Type type, bool children, bool includeInactive, bool parents)
        {
            IEnumerable<Transform> set = children ? tr.SelfAndDescendants() : parents ? tr.SelfAndAncestors() : new[] { tr };
            foreach (var t in set)
            {
                if (!includeInactive && (children || parents) && !t.go.activeInHierarchy) continue;
                foreach (var c in t.go.components.ToArray()) if (!c.destroyed && type.IsInstanceOfType(c)) yield return c;
            }
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            var mesh = Mesh.Primitive(type);
            g.AddComponent<MeshFilter>().sharedMesh = mesh;
            g.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            switch (type)
            {
                case PrimitiveType.Sphere: g.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: g.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cylinder: g.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cube: g.AddComponent<BoxCollider>(); break;
                default: g.AddComponent<MeshCollider>().sharedMesh = mesh; break;
            }
            return g;
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject go;
        internal override string NameValue { get => go != null ? go.name : base.NameValue; set { if (go != null) go.name = value; else base.NameValue = value; } }
        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public string tag { get => go.tag; set => go.tag = value; }
        public bool CompareTag(string t) => go.tag == t;
        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type type) => go.GetComponent(type);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => go.GetComponentInChildren(type, includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => go.GetComponentsInChildren(type, includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => go.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInParent(Type type, bool includeInactive = false) => go.GetComponentInParent(type, includeInactive);
    }

    public class Behaviour : Component
    {
        [NonSerialized] bool on = true;
        public bool enabled
        {
            get => on;
            set { if (on == value) return; on = value; if (go != null && go.activeInHierarchy && this is MonoBehaviour m && m.awoken) Engine.Send(this, value ? "OnEnable" : "OnDisable"); }
        }
        internal bool isActiveAndEnabled => on && go != null && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool awoken, started;
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartRoutine(this, routine);
    }

    public class YieldInstruction { }
    public sealed class Coroutine : YieldInstruction { internal bool done; }
    public sealed class WaitForSeconds : YieldInstruction { internal float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float until;
        public WaitForSecondsRealtime(float time) { until = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting => Time.realtimeSinceStartup < until;
    }

    // Deep copy of a scene hierarchy for Instantiate: serialisable fields are copied, references into the
    // copied hierarchy are remapped to the copies, Awake/OnEnable run on the copy once it is complete.
    static class Cloner
    {
        internal static Object Clone(Object original, Transform parent, Vector3? pos, Quaternion? rot)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            if (src == null) { var a = original.CloneAsset(); a.name = original.name + "(Clone)"; return a; }
            var map = new Dictionary<Object, Object>();
            var root = Copy(src, map);
            foreach (var kv in map) if (kv.Key is Component c && !(c is Transform)) CopyFields(c, (Component)kv.Value, map, 0);
            root.name = src.name + "(Clone)";
            Transform t = root.transform, st = src.transform;
            if (parent != null) t.SetParent(parent, false);
            if (pos.HasValue) { t.position = pos.Value; t.rotation = rot.Value; }
            else if (parent == null) { t.localPosition = st.position; t.localRotation = st.rotation; t.localScale = st.localScale; }
            foreach (var x in t.SelfAndDescendants()) if (x.go.activeInHierarchy) Engine.ActiveChanged(x.go, true);
            return map[original];
        }
        static GameObject Copy(GameObject src, Dictionary<Object, Object> map)
        {
            var g = new GameObject(src.name, true) { layer = src.layer, tag = src.tag, hideFlags = src.hideFlags };
            g.active = src.active;
            map[src] = g;
            foreach (var c in src.components)
            {
                if (c.destroyed) continue;
                Component n;
                if (c is Transform st) { n = c is RectTransform ? new RectTransform() : g.transform; var nt = (Transform)n; nt.localPosition = st.localPosition; nt.localRotation = st.localRotation; nt.localScale = st.localScale; }
                else n = (Component)Activator.CreateInstance(c.GetType(), true);
                if (c is Behaviour b) ((Behaviour)n).enabled = b.enabled;
                g.AddCloned(n); map[c] = n;
            }
            foreach (var ch in src.transform.children.ToArray())
            {
                if (ch.go.destroyed) continue;
                var cg = Copy(ch.go, map); cg.transform.parentT = g.transform; g.transform.children.Add(cg.transform);
            }
            return g;
        }
        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
        static FieldInfo[] Fields(Type type)
        {
            if (fieldCache.TryGetValue(type, out var f)) return f;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (var fi in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (fi.IsNotSerialized || fi.IsInitOnly) continue;
                    // Unity's rule: public or [SerializeField]; the engine's own types keep all their state.
                    if (fi.IsPublic || fi.IsDefined(typeof(SerializeField), false) || t.Assembly == typeof(Object).Assembly) list.Add(fi);
                }
            return fieldCache[type] = list.ToArray();
        }
        static void CopyFields(object from, object to, Dictionary<Object, Object> map, int depth)
        {
            foreach (var f in Fields(from.GetType()))
            {
                var v = f.GetValue(from);
                if (CopyValue(v, f.FieldType, map, depth, out var nv)) f.SetValue(to, nv);
            }
        }
        // False when Unity would not serialise the value (the copy keeps its own initial value).
        static bool CopyValue(object v, Type declared, Dictionary<Object, Object> map, int depth, out object result)
        {
            result = v;
            // A null field stays null in the copy, whereas Unity's serializer gives a null field
            // of a custom [Serializable] class a new default instance on Instantiate.
            if (v == null) return !typeof(Delegate).IsAssignableFrom(declared);
            if (v is Object o) { if (map.TryGetValue(o, out var m)) result = m; return true; }
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || t.IsValueType) return true;
            // Deep copying stops past depth 7 here, while Unity's serializer only stops at its
            // depth limit of 10, so nested data is cut off sooner than in Unity.
            if (depth > 7 || v is Delegate) return false;
            if (v is Array arr)
            {
                var na = Array.CreateInstance(t.GetElementType(), arr.Length);
                for (int i = 0; i < arr.Length; i++) { CopyValue(arr.GetValue(i), t.GetElementType(), map, depth + 1, out var e); na.SetValue(e, i); }
                result = na; return true;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var nl = (IList)Activator.CreateInstance(t); var et = t.GetGenericArguments()[0];
                foreach (var e in (IList)v) { CopyValue(e, et, map, depth + 1, out var ne); nl.Add(ne); }
                result = nl; return true;
            }
            if (t.IsDefined(typeof(SerializableAttribute), false) && !(v is IDictionary))
            {
                object n; try { n = Activator.CreateInstance(t, true); } catch { return false; }
                CopyFields(v, n, map, depth + 1); result = n; return true;
            }
            return false;
        }
    }
}
