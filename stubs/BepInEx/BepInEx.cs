/*
 * Stand-in for the BepInEx mod loader, a host program that is not rebuilt here. It holds only the
 * members the plugin calls: the plugin attribute, the game's folder, a plugin's config file (read,
 * never written) and its log source.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID; this.Name = Name; this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths
    {
        // The game runs in its own folder.
        public static string GameRootPath { get { return Directory.GetCurrentDirectory(); } }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile(Path.Combine(Paths.GameRootPath, "BepInEx", "config", info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        internal ConfigEntry(T value) { Value = value; }

        public T Value { get; }
    }

    public sealed class ConfigFile
    {
        readonly Dictionary<string, string> values = new Dictionary<string, string>();

        // Reads `[Section]` and `Key = value` lines; lines starting with # are comments.
        public ConfigFile(string path)
        {
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (eq > 0) values[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string text;
            if (!values.TryGetValue(section + "\n" + key, out text)) return new ConfigEntry<T>(defaultValue);
            return new ConfigEntry<T>((T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture));
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        readonly string sourceName;

        public ManualLogSource(string sourceName) { this.sourceName = sourceName; }

        public void LogInfo(object data) { Console.WriteLine("[Info   : " + sourceName + "] " + data); }
    }
}
