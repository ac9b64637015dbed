// Stand-in for BepInEx 6 (IL2CPP): the plug-in attribute, the base plug-in class, the log source and
// the config path. The host program in Host/ plays BepInEx's loader.
using System;
using System.IO;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.Name = Name; }

        public string Name { get; }
    }

    public static class Paths
    {
        public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data)
        {
            lock (Console.Out) Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Log = new Logging.ManualLogSource(meta?.Name ?? GetType().Name);
        }

        public Logging.ManualLogSource Log { get; }

        public abstract void Load();

        // A new object holding one T, as BepInEx's own manager object does.
        public T AddComponent<T>() where T : Component => new GameObject(typeof(T).FullName).AddComponent<T>();
    }
}
