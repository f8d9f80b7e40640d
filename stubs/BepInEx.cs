// Stand-in for BepInEx 5, the mod loader that hosts the plug-in: only what the plug-in calls.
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
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version argument is discarded here; the real BepInPlugin keeps it as its Version
        /// property.
        /// </summary>
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // Both come from the plug-in's own attribute, as with the real loader.
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }
    }

    namespace Bootstrap
    {
        public static class Chainloader
        {
            // Filled by the host: the loaded plug-ins by GUID.
            public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        }
    }

    namespace Configuration
    {
        public class ConfigFile
        {
            // "Section.Key" to the text the file gives for it.
            private readonly Dictionary<string, string> values = new Dictionary<string, string>();

            public ConfigFile(string path)
            {
                if (!File.Exists(path))
                {
                    return;
                }
                string section = "";
                foreach (string raw in File.ReadAllLines(path))
                {
                    string line = raw.Trim();
                    int equals = line.IndexOf('=');
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2).Trim();
                    }
                    else if (equals > 0 && !line.StartsWith("#"))
                    {
                        values[section + "." + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                    }
                }
            }

            /// <summary>
            /// This stub only reads the file and never creates or writes it, while the real
            /// ConfigFile by default saves newly bound entries with their defaults.
            /// </summary>
            public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            {
                var entry = new ConfigEntry<T> { Value = defaultValue };
                if (values.TryGetValue(section + "." + key, out string text))
                {
                    entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                return entry;
            }
        }

        public class ConfigEntry<T>
        {
            public T Value { get; set; }
        }
    }

    namespace Logging
    {
        public class ManualLogSource
        {
            private readonly string sourceName;

            public ManualLogSource(string sourceName)
            {
                this.sourceName = sourceName;
            }

            public void LogInfo(object data) => Log("Info", data);
            public void LogWarning(object data) => Log("Warning", data);
            public void LogError(object data) => Log("Error", data);

            /// <summary>
            /// Writes straight to the console; the real ManualLogSource passes entries to BepInEx's
            /// log listeners.
            /// </summary>
            private void Log(string level, object data) => Console.WriteLine("[" + level + ": " + sourceName + "] " + data);
        }
    }
}
