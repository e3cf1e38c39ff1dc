// Stand-in for the BepInEx loader's plug-in surface (BepInPlugin, BaseUnityPlugin, Paths):
// only what the mod and stubs/Host use. Not the loader itself.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            if (meta == null) throw new InvalidOperationException("BepInPlugin attribute missing on " + GetType().FullName);
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true, meta);
        }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    /// <summary>Folders of the loader; the start chooses the root.</summary>
    public static class Paths
    {
        /// <summary>
        /// In this stub the root defaults to a BepInEx folder under the temp directory until
        /// SetRoot is called, unlike the real loader, which sets it from the game's install.
        /// </summary>
        public static string BepInExRootPath { get; private set; } = Path.Combine(Path.GetTempPath(), "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static void SetRoot(string bepInExRoot)
        {
            BepInExRootPath = Path.GetFullPath(bepInExRoot);
            Directory.CreateDirectory(ConfigPath);
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Unlike BepInEx's own LogLevel, this stub has no Fatal level (1), so nothing can be logged at
    /// Fatal; All stays 63.
    /// </summary>
    public enum LogLevel { None = 0, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public static class Logger
    {
        /// <summary>(level, source, text) of every line logged; the start collects the mod's log from here.</summary>
        public static event Action<string, string, string> MessageLogged;
        public static ManualLogSource CreateLogSource(string name) => new ManualLogSource(name);
        internal static void Raise(LogLevel level, string source, string text)
        {
            Console.WriteLine("[" + level + ": " + source + "] " + text);
            MessageLogged?.Invoke(level.ToString(), source, text);
        }
    }

    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public void Log(LogLevel level, object data) => Logger.Raise(level, SourceName, Convert.ToString(data));
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}
