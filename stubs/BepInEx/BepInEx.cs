// Stand-in for BepInEx: a small working replacement for its plug-in loader, config and log.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; } // full path of the DLL
        internal Type type;
        public override string ToString() { return Metadata.Name + " " + Metadata.Version; }

        internal static PluginInfo For(Type type, string location) { return new PluginInfo { Metadata = type.GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException(type + " has no [BepInPlugin]"), Location = location, type = type }; }
    }

    public static class Paths
    {
        static string configPath;
        public static string ConfigPath { get { return configPath ?? Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config"); } set { configPath = value; } }
    }

    // Logger, Config and Info are set up in the constructor, so they are ready in Awake.
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
        public PluginInfo Info { get; }

        protected BaseUnityPlugin()
        {
            Type type = GetType();
            Info = Chainloader.pending?.type == type ? Chainloader.pending : PluginInfo.For(type, type.Assembly.Location);
            Logger = BepInEx.Logging.Logger.CreateLogSource(Info.Metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.Metadata.GUID + ".cfg"), false);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        static readonly ManualLogSource log = new("BepInEx");
        [ThreadStatic] internal static PluginInfo pending;
        static GameObject manager;
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();

        // Loads the DLL (or the loaded assembly of that name) and creates its plug-ins.
        public static List<BaseUnityPlugin> LoadPlugins(string dllPath)
        {
            string full = Path.GetFullPath(dllPath), name = AssemblyName.GetAssemblyName(full).Name;
            Assembly asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name) ?? Assembly.LoadFrom(full);
            List<PluginInfo> waiting = asm.GetTypes().Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && !t.IsAbstract && t.IsDefined(typeof(BepInPlugin))).Select(t => PluginInfo.For(t, full)).ToList(), ready;
            List<BaseUnityPlugin> loaded = new();
            // In passes, so a plug-in may depend on one from the same DLL.
            while ((ready = waiting.Where(i => Missing(i) == "").ToList()).Count > 0) foreach (PluginInfo info in ready) { waiting.Remove(info); loaded.Add(Load(info)); }
            foreach (PluginInfo info in waiting) Load(info);
            return loaded.FindAll(p => p != null);
        }

        // One plug-in type of an already-loaded assembly; null when it cannot load.
        public static BaseUnityPlugin LoadPlugin(Type type) { return Load(PluginInfo.For(type, type.Assembly.Location)); }

        static string Missing(PluginInfo info) // hard dependencies not loaded yet
        {
            return string.Join(", ", info.type.GetCustomAttributes<BepInDependency>().Where(d => d.Flags != BepInDependency.DependencyFlags.SoftDependency && !PluginInfos.ContainsKey(d.DependencyGUID)).Select(d => d.DependencyGUID));
        }

        static BaseUnityPlugin Load(PluginInfo info)
        {
            string guid = info.Metadata.GUID;
            if (Missing(info) != "") { log.LogError("Could not load [" + info + "] because it has missing dependencies: " + Missing(info)); return null; }
            if (PluginInfos.ContainsKey(guid)) { log.LogWarning("Skipping [" + info + "], already loaded"); return null; }
            log.LogInfo("Loading [" + info + "]");
            if (manager == null) { manager = new GameObject("BepInEx_Manager"); GameObject.DontDestroyOnLoad(manager); }
            PluginInfos[guid] = info;
            pending = info;
            try { return (BaseUnityPlugin)manager.AddComponent(info.type); }
            catch (Exception e) { PluginInfos.Remove(guid); log.LogError("Error loading [" + info + "]: " + (e.InnerException ?? e)); return null; }
            finally { pending = null; }
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description ?? ""; AcceptableValues = acceptableValues; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public T[] AcceptableValues { get; }
        public AcceptableValueList(params T[] acceptableValues) { AcceptableValues = acceptableValues; }
        public override bool IsValid(object value) { return value is T v && AcceptableValues.Contains(v); }
        public override string ToDescriptionString() { return "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(a => ConfigFile.ToText(a))) + "\n"; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; protected set; }
        public ConfigDescription Description { get; protected set; }
        internal abstract string Text();
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile file;
        T value;
        public T DefaultValue { get; }
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
        {
            this.file = file;
            Definition = definition;
            Description = description ?? new ConfigDescription("");
            value = DefaultValue = defaultValue;
        }
        // A value outside the acceptable list becomes the default; setting saves the file.
        public T Value { get { return value; } set { Load(value); file.Save(); } }
        /// <summary>
        /// A rejected value falls back to DefaultValue here, whereas BepInEx clamps it through
        /// AcceptableValues, which for AcceptableValueList gives the list's first value. Setting
        /// Value also raises no SettingChanged event, unlike BepInEx.
        /// </summary>
        internal void Load(T v) { value = Description.AcceptableValues?.IsValid(v) != false ? v : DefaultValue; }

        internal override string Text()
        {
            string d = Description.Description, text = d.Length > 0 ? "## " + d.Replace("\n", "\n## ") + "\n" : "";
            text += "# Setting type: " + typeof(T).Name + "\n# Default value: " + ConfigFile.ToText(DefaultValue) + "\n" + Description.AcceptableValues?.ToDescriptionString();
            return text + Definition.Key + " = " + ConfigFile.ToText(value) + "\n\n";
        }
    }

    public class ConfigFile
    {
        readonly List<ConfigEntryBase> entries = new();
        Dictionary<string, string> fromFile;
        public string ConfigFilePath { get; }

        public ConfigFile(string path, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(path);
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) { return Bind(section, key, defaultValue, new ConfigDescription(description)); }

        // Reads the file on the first call; every call writes the whole file back.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            ConfigEntryBase old = entries.FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key);
            if (old != null) return (ConfigEntry<T>)old;
            fromFile ??= Read();
            ConfigEntry<T> entry = new(this, new ConfigDefinition(section, key), defaultValue, description);
            if (fromFile.TryGetValue(section + "\n" + key, out string text) && TryParse(text, typeof(T), out object parsed)) entry.Load((T)parsed);
            entries.Add(entry);
            Save();
            return entry;
        }

        Dictionary<string, string> Read()
        {
            Dictionary<string, string> values = new();
            string section = "";
            foreach (string line in File.Exists(ConfigFilePath) ? File.ReadAllLines(ConfigFilePath).Select(l => l.Trim()) : new string[0])
            {
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (eq > 0 && !line.StartsWith("#")) values[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return values;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, string.Concat(entries.GroupBy(e => e.Definition.Section).Select(g => "[" + g.Key + "]\n\n" + string.Concat(g.Select(e => e.Text())))));
        }

        internal static string ToText(object v) { return v is bool b ? (b ? "true" : "false") : v is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : v?.ToString() ?? ""; }

        static bool TryParse(string text, Type type, out object value)
        {
            try { value = type.IsEnum ? Enum.Parse(type, text, true) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture); return true; }
            catch (Exception) { value = null; return false; }
        }
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    // Writes `[Level: Source] message` lines to Console.Out, looked up on each call.
    public class ManualLogSource
    {
        static readonly object gate = new();
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        /// <summary>
        /// Writes straight to the console, whereas BepInEx passes each entry to its registered log
        /// listeners; here no listener or level filter applies.
        /// </summary>
        public void Log(LogLevel level, object data) { lock (gate) Console.Out.WriteLine("[" + level + ": " + SourceName + "] " + data); }
        public void LogError(object data) { Log(LogLevel.Error, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogInfo(object data) { Log(LogLevel.Info, data); }
    }

    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) { return new ManualLogSource(sourceName); }
    }
}
