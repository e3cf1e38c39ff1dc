using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace WeltaVik
{
    /// <summary>
    /// The mod's only way into the host game: types and members are reached by name, so one mod build keeps
    /// working across game patches that move or rename members (callers chain alternatives with ??).
    /// Every lookup answers null for an absent type, member or target instead of throwing; only Call throws
    /// MissingMethodException, because several callers fall back to another API on exactly that.
    /// </summary>
    internal static class GameBridge
    {
        internal const BindingFlags Flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        const string GameAssembly = "assembly_valheim";
        static readonly Dictionary<string, Type> types = new Dictionary<string, Type>();

        /// <summary>The game's own assembly is searched first, so "Console" is the game's and not System.Console.</summary>
        internal static Type Type(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            lock (types)
            {
                if (types.TryGetValue(name, out Type cached) && cached != null) return cached;
                Assembly[] all = AppDomain.CurrentDomain.GetAssemblies();
                Type found = null;
                foreach (Assembly a in all.Where(a => a.GetName().Name == GameAssembly).Concat(all.Where(a => a.GetName().Name != GameAssembly)))
                {
                    try { found = a.GetType(name, false); } catch (Exception) { }
                    if (found != null) break;
                }
                // A miss is not cached: the game's assembly may load after the mod first asks.
                if (found != null) types[name] = found;
                return found;
            }
        }

        // Lookups repeat every frame (about a hundred call sites), so members and method candidates are
        // kept per type; an absent member is kept too, since a loaded type never gains one.
        static readonly Dictionary<(Type, string, bool), MemberInfo> members = new Dictionary<(Type, string, bool), MemberInfo>();
        static readonly Dictionary<(Type, string, bool), MethodInfo[]> methods = new Dictionary<(Type, string, bool), MethodInfo[]>();

        static MemberInfo Member(Type t, string name, bool statics)
        {
            lock (members)
            {
                if (members.TryGetValue((t, name, statics), out MemberInfo cached)) return cached;
                BindingFlags f = (statics ? BindingFlags.Static : BindingFlags.Instance | BindingFlags.Static) | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                MemberInfo found = null;
                for (Type k = t; k != null && found == null; k = k.BaseType)
                    found = (MemberInfo)k.GetField(name, f) ?? k.GetProperties(f).FirstOrDefault(p => p.Name == name && p.GetIndexParameters().Length == 0);
                return members[(t, name, statics)] = found;
            }
        }

        static MethodInfo[] Methods(Type t, string name, bool statics)
        {
            lock (methods)
            {
                if (methods.TryGetValue((t, name, statics), out MethodInfo[] cached)) return cached;
                BindingFlags f = (statics ? BindingFlags.Static : BindingFlags.Instance | BindingFlags.Static) | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy;
                return methods[(t, name, statics)] = t.GetMethods(f).Where(m => m.Name == name && !m.IsGenericMethodDefinition).ToArray();
            }
        }

        /// <summary>Field or property; a Type target reads statics. Arrays and lists come back live.</summary>
        internal static object Get(object target, string member)
        {
            if (target == null || string.IsNullOrEmpty(member)) return null;
            if (target is UnityEngine.Object uo && uo == null) return null;
            Type statics = target as Type;
            MemberInfo m = Member(statics ?? target.GetType(), member, statics != null);
            object instance = statics != null ? null : target;
            try
            {
                if (m is FieldInfo fi) return fi.GetValue(fi.IsStatic ? null : instance);
                if (m is PropertyInfo pi && pi.CanRead) return pi.GetValue(pi.GetGetMethod(true).IsStatic ? null : instance, null);
            }
            catch (TargetInvocationException) { }
            return null;
        }

        internal static bool Set(object target, string member, object value)
        {
            if (target == null || string.IsNullOrEmpty(member)) return false;
            Type statics = target as Type;
            MemberInfo m = Member(statics ?? target.GetType(), member, statics != null);
            object instance = statics != null ? null : target;
            try
            {
                if (m is FieldInfo fi) { fi.SetValue(fi.IsStatic ? null : instance, Convert(value, fi.FieldType)); return true; }
                if (m is PropertyInfo pi && pi.CanWrite) { pi.SetValue(pi.GetSetMethod(true).IsStatic ? null : instance, Convert(value, pi.PropertyType), null); return true; }
            }
            catch (Exception e) when (e is ArgumentException || e is TargetInvocationException || e is InvalidCastException) { }
            return false;
        }

        /// <summary>
        /// Calls the overload that fits the arguments' runtime types (null fits any reference type, numbers widen
        /// as C# allows, a params tail is packed). A Type target calls statics. Null for void and a null target.
        /// </summary>
        internal static object Call(object target, string method, params object[] args)
        {
            if (target == null) return null;
            args = args ?? new object[0];
            Type statics = target as Type;
            Type t = statics ?? target.GetType();
            MethodInfo best = null; object[] bestArgs = null; int bestScore = int.MaxValue;
            foreach (MethodInfo mi in Methods(t, method, statics != null))
            {
                object[] packed = Fit(mi.GetParameters(), args, out int score);
                if (packed != null && score < bestScore) { best = mi; bestArgs = packed; bestScore = score; }
            }
            if (best == null) throw new MissingMethodException(t.Name, method);
            try { return best.Invoke(best.IsStatic ? null : target, bestArgs); }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        // Lower score = closer fit: exact types beat widening, widening beats a packed params tail.
        static object[] Fit(ParameterInfo[] ps, object[] args, out int score)
        {
            score = 0;
            bool hasParams = ps.Length > 0 && ps[ps.Length - 1].IsDefined(typeof(ParamArrayAttribute), false);
            int fixedCount = hasParams ? ps.Length - 1 : ps.Length;
            if (args.Length < fixedCount && !ps.Skip(args.Length).Take(fixedCount - args.Length).All(p => p.IsOptional)) return null;
            if (!hasParams && args.Length > ps.Length) return null;
            object[] result = new object[ps.Length];
            for (int i = 0; i < fixedCount; i++)
            {
                if (i >= args.Length) { result[i] = ps[i].DefaultValue; score += 1; continue; }
                if (!Fits(args[i], ps[i].ParameterType, ref score)) return null;
                result[i] = Convert(args[i], ps[i].ParameterType);
            }
            if (hasParams)
            {
                Type arrayType = ps[ps.Length - 1].ParameterType, element = arrayType.GetElementType();
                int rest = args.Length - fixedCount;
                if (rest == 1 && (args[fixedCount] == null || arrayType.IsInstanceOfType(args[fixedCount])))
                    result[ps.Length - 1] = args[fixedCount];
                else
                {
                    Array tail = Array.CreateInstance(element, Math.Max(0, rest));
                    for (int i = 0; i < rest; i++)
                    {
                        if (!Fits(args[fixedCount + i], element, ref score)) return null;
                        tail.SetValue(Convert(args[fixedCount + i], element), i);
                    }
                    result[ps.Length - 1] = tail;
                    score += 10;
                }
            }
            return result;
        }

        static readonly Type[] widening = { typeof(sbyte), typeof(byte), typeof(short), typeof(ushort), typeof(int), typeof(uint), typeof(long), typeof(ulong), typeof(float), typeof(double) };

        static bool Fits(object value, Type p, ref int score)
        {
            if (p.IsByRef) p = p.GetElementType();
            if (value == null) { score += 1; return !p.IsValueType || Nullable.GetUnderlyingType(p) != null; }
            Type v = value.GetType();
            if (v == p) return true;
            if (p.IsAssignableFrom(v)) { score += 2; return true; }
            int from = Array.IndexOf(widening, v), to = Array.IndexOf(widening, p);
            // C#'s implicit numeric conversions: never narrowing, never signed to unsigned.
            if (from >= 0 && to > from && !(IsSigned(v) && !IsSigned(p) && p != typeof(float) && p != typeof(double))) { score += 3 + to - from; return true; }
            return false;
        }

        static bool IsSigned(Type t) => t == typeof(sbyte) || t == typeof(short) || t == typeof(int) || t == typeof(long) || t == typeof(float) || t == typeof(double);

        static object Convert(object value, Type p)
        {
            if (value == null || p.IsInstanceOfType(value)) return value;
            if (p.IsByRef) p = p.GetElementType();
            if (value is IConvertible && (p.IsPrimitive || p.IsEnum)) return p.IsEnum ? Enum.ToObject(p, value) : System.Convert.ChangeType(value, p, System.Globalization.CultureInfo.InvariantCulture);
            return value;
        }

        internal static object Player() => Get(Type("Player"), "m_localPlayer");

        /// <summary>True in a single-player world, on a listen-server host and on a dedicated server.</summary>
        internal static bool IsWorldOwner()
        {
            object net = Get(Type("ZNet"), "instance") ?? Get(Type("ZNet"), "m_instance");
            if (net == null) return false;
            try { return Call(net, "IsServer") is bool b && b; } catch (MissingMethodException) { return false; }
        }

        /// <summary>The prefab id: the instance name less "(Clone)".</summary>
        internal static string Label(GameObject go)
        {
            if (go == null) return "";
            string n = go.name ?? "";
            int clone = n.IndexOf("(Clone)", StringComparison.Ordinal);
            return (clone >= 0 ? n.Substring(0, clone) : n).Trim();
        }

        internal static object Inventory()
        {
            object player = Player();
            if (player == null) return null;
            try { return Call(player, "GetInventory"); } catch (MissingMethodException) { return Get(player, "m_inventory"); }
        }

        internal static IEnumerable Items()
        {
            object inv = Inventory();
            if (inv == null) return null;
            try { return Call(inv, "GetAllItems") as IEnumerable; } catch (MissingMethodException) { return Get(inv, "m_inventory") as IEnumerable; }
        }

        internal static object ObjectDB() => Get(Type("ObjectDB"), "instance") ?? Get(Type("ObjectDB"), "m_instance");

        /// <summary>An item's display name in the mod's language, not the game's.</summary>
        internal static string LocalItemName(GameObject prefab)
        {
            bool ru = Plugin.Instance != null && Plugin.Instance.RU;
            return PrefabLocalization.Display(prefab, ru);
        }

        // The game's own cheat switches, so the game's UI and saves see the same state.
        internal static bool GodMode(bool on)
        {
            object p = Player();
            if (p == null) return false;
            try { Call(p, "SetGodMode", on); return true; } catch (MissingMethodException) { return Set(p, "m_godMode", on); }
        }

        internal static bool Flight(bool on)
        {
            object p = Player();
            if (p == null) return false;
            try { if (Call(p, "InDebugFlyMode") is bool now && now != on) Call(p, "ToggleDebugFly"); return true; }
            catch (MissingMethodException) { return Set(p, "m_debugFly", on); }
        }

        internal static bool NoPlacementCost(bool on)
        {
            object p = Player();
            if (p == null) return false;
            try { if (Call(p, "NoCostCheat") is bool now && now != on) Call(p, "ToggleNoPlacementCost"); return true; }
            catch (MissingMethodException) { return Set(p, "m_noPlacementCost", on); }
        }
    }
}
