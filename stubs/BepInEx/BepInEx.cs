/*
 * Stand-in for the BepInEx mod loader: a plug-in's attribute, its base class with Logger and Config,
 * the cfg file and a console log. Only the members that the plug-ins here call.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }

        // As the loader does: named after the plug-in, its config in BepInEx/config/<GUID>.cfg.
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }

    public class ConfigFile
    {
        private readonly string m_path;

        public ConfigFile(string path) { m_path = path; }

        /// <summary>
        /// The value of `Key = Value` under [Section] in the file when it has one, else the default.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Value = defaultValue };
            if (!File.Exists(m_path)) return entry;
            string current = null;
            foreach (var raw in File.ReadAllLines(m_path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) { current = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (current != section || eq < 0 || line.Substring(0, eq).Trim() != key) continue;
                entry.Value = (T)Convert.ChangeType(line.Substring(eq + 1).Trim(), typeof(T), CultureInfo.InvariantCulture);
            }
            return entry;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string m_name;

        public ManualLogSource(string name) { m_name = name; }

        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }

        private void Write(string level, object data)
        {
            Console.WriteLine("[" + level.PadRight(7) + ":" + m_name + "] " + data);
        }
    }
}
