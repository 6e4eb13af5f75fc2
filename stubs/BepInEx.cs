// Stand-in for BepInEx 5: the plugin attribute, the plugin base class, the config file and the log
// that SturdyFloors uses. The current directory stands for the game's folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string Description;
        internal abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        public T Value { get; set; }
        internal override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        private readonly string path;
        // Every key in the file or bound, in file order; keys not bound yet keep their text.
        private readonly Dictionary<(string, string), string> text;
        private readonly Dictionary<(string, string), ConfigEntryBase> entries = new Dictionary<(string, string), ConfigEntryBase>();

        public ConfigFile(string path)
        {
            this.path = Path.GetFullPath(path);
            text = Read();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Value = defaultValue, Description = description };
            if (text.TryGetValue((section, key), out string value))
            {
                try { entry.BoxedValue = Parse(value, entry); }
                catch (Exception) { }  // unreadable: the default stays
            }
            entries[(section, key)] = entry;
            Save();
            return entry;
        }

        // Throws on a value that can't be read, before any entry changes.
        public void Reload()
        {
            Dictionary<(string, string), string> file = Read();
            // Unlike BepInEx 5, which logs a warning for a value it cannot parse and still applies
            // the readable ones, this stub throws and applies none.
            var values = entries.Where(e => file.ContainsKey(e.Key)).ToDictionary(e => e.Value, e => Parse(file[e.Key], e.Value));
            foreach (var v in values) v.Key.BoxedValue = v.Value;
        }

        private static object Parse(string value, ConfigEntryBase entry) =>
            Convert.ChangeType(value, entry.BoxedValue.GetType(), CultureInfo.InvariantCulture);

        private Dictionary<(string, string), string> Read()
        {
            var values = new Dictionary<(string, string), string>();
            if (!File.Exists(path)) return values;
            string section = "";
            foreach (string line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && eq > 0) values[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
            return values;
        }

        private void Save()
        {
            // Values are written with ToString, so booleans appear as True and False. BepInEx 5
            // writes them in lower case and adds a setting-type line and a default-value line
            // under each description.
            foreach (var e in entries) text[e.Key] = e.Value.BoxedValue.ToString();
            var file = new StringBuilder();
            foreach (var section in text.Keys.GroupBy(k => k.Item1))
            {
                file.AppendLine($"[{section.Key}]").AppendLine();
                foreach (var key in section)
                {
                    if (entries.TryGetValue(key, out ConfigEntryBase entry)) file.AppendLine("## " + entry.Description);
                    file.AppendLine($"{key.Item2} = {text[key]}").AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, file.ToString());
        }
    }
}

namespace BepInEx.Logging
{
    // Writes one line to the console for each message.
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}
