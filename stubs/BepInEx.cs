// Stand-in for BepInEx: the plug-in attribute and base class, its logger and its config file,
// and the tables that the chain loader (stubs/Host here) fills before a plug-in starts.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx {
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute {
        public readonly string GUID, Name;
        /// <summary>
        /// The version argument is dropped here, while BepInEx parses it and keeps it as the
        /// plug-in's Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
    }

    public class PluginInfo {
        public string Location;
    }

    public static class Chainloader {
        // Keyed by GUID.
        public static readonly Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>();
    }

    public static class Paths {
        public static string ConfigPath = "";
    }

    public class BaseUnityPlugin : UnityEngine.MonoBehaviour {
        protected ManualLogSource Logger { get; private set; }
        protected ConfigFile Config { get; private set; }
        public PluginInfo Info { get; private set; }

        protected BaseUnityPlugin() {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = Chainloader.PluginInfos[meta.GUID];
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Logging {
    public class ManualLogSource {
        public readonly string SourceName;
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        /// <summary>
        /// Writes straight to the console here, while BepInEx hands the message to its registered
        /// log listeners.
        /// </summary>
        public void LogInfo(object data) { Console.WriteLine("[Info   :" + SourceName + "] " + data); }
    }
}

namespace BepInEx.Configuration {
    public class ConfigEntry<T> {
        /// <summary>
        /// A plain field here, while in BepInEx setting Value raises SettingChanged.
        /// </summary>
        public T Value;
    }

    public class ConfigFile {
        // "Section.Key" -> value as written.
        readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public ConfigFile(string path) {
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path)) {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                var parts = line.Split(new char[] { '=' }, 2);
                if (parts.Length == 2 && !line.StartsWith("#")) values[section + "." + parts[0].Trim()] = parts[1].Trim();
            }
        }

        // The description would be written into the file beside the key; here the file is only read.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) {
            string text;
            return new ConfigEntry<T> { Value = values.TryGetValue(section + "." + key, out text)
                ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) : defaultValue };
        }
    }
}
