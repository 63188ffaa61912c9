// Stand-in for BepInEx, written for this plug-in: ConfigFile.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>
    /// The settings of one .cfg file. Opening reads the file: a value in it becomes the value of the
    /// entry bound under the same section and key (until then it is kept as an orphaned entry).
    /// Save writes every entry and every orphaned entry back.
    /// </summary>
    public class ConfigFile
    {
        private readonly BepInPlugin m_ownerMetadata;
        private readonly object m_ioLock = new object();
        private bool m_disableSaving;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        protected Dictionary<ConfigDefinition, ConfigEntryBase> Entries { get; } = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        /// <summary>Values read from the file that no code has bound (yet).</summary>
        private Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public event EventHandler ConfigReloaded;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null)
        {
        }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            m_ownerMetadata = ownerMetadata;
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ICollection<ConfigDefinition> Keys
        {
            get { lock (m_ioLock) return Entries.Keys.ToList(); }
        }

        public ConfigEntryBase this[ConfigDefinition key]
        {
            get { lock (m_ioLock) return Entries[key]; }
        }

        public bool ContainsKey(ConfigDefinition key)
        {
            lock (m_ioLock) return Entries.ContainsKey(key);
        }

        /// <summary>The bound entry of that section and key when it holds a T.</summary>
        public bool TryGetEntry<T>(ConfigDefinition configDefinition, out ConfigEntry<T> entry)
        {
            lock (m_ioLock)
            {
                entry = Entries.TryGetValue(configDefinition, out ConfigEntryBase found) ? found as ConfigEntry<T> : null;
                return entry != null;
            }
        }

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException($"Type {typeof(T)} is not supported by the config system. Supported types: {string.Join(", ", TomlTypeConverter.GetSupportedTypes().Select(x => x.Name))}");
            lock (m_ioLock)
            {
                if (Entries.TryGetValue(configDefinition, out ConfigEntryBase existing))
                    return (ConfigEntry<T>)existing;
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                Entries[configDefinition] = entry;
                // A value the file already holds for this setting wins over the default.
                if (OrphanedEntries.TryGetValue(configDefinition, out string homelessValue))
                {
                    m_disableSaving = true;
                    try { entry.SetSerializedValue(homelessValue); }
                    finally { m_disableSaving = false; }
                    OrphanedEntries.Remove(configDefinition);
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description, null));
        }

        /// <summary>Reads the file again: bound entries take its values, the rest become orphaned entries.</summary>
        public void Reload()
        {
            lock (m_ioLock)
            {
                OrphanedEntries.Clear();
                string currentSection = string.Empty;
                m_disableSaving = true;
                try
                {
                    foreach (string rawLine in File.ReadAllLines(ConfigFilePath))
                    {
                        string line = rawLine.Trim();
                        if (line.Length == 0 || line.StartsWith("#")) continue;
                        if (line.StartsWith("[") && line.EndsWith("]"))
                        {
                            currentSection = line.Substring(1, line.Length - 2).Trim();
                            continue;
                        }
                        int eq = line.IndexOf('=');
                        if (eq <= 0) continue;
                        string key = line.Substring(0, eq).Trim();
                        string value = line.Substring(eq + 1).Trim();
                        ConfigDefinition definition;
                        try { definition = new ConfigDefinition(currentSection, key); }
                        catch (ArgumentException) { continue; }
                        if (Entries.TryGetValue(definition, out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                        else OrphanedEntries[definition] = value;
                    }
                }
                finally
                {
                    m_disableSaving = false;
                }
            }
            // Handlers run in one plain invoke here, so one that throws stops the rest and reaches
            // the caller of Reload; BepInEx calls each handler on its own and logs what it throws.
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Writes every entry, with its description, and every orphaned entry to the file.</summary>
        public void Save()
        {
            lock (m_ioLock)
            {
                string directory = Path.GetDirectoryName(ConfigFilePath);
                if (directory != null) Directory.CreateDirectory(directory);
                using (var writer = new StreamWriter(ConfigFilePath, false, new UTF8Encoding(true)))
                {
                    if (m_ownerMetadata != null)
                    {
                        writer.WriteLine($"## Settings file was created by plugin {m_ownerMetadata.Name} v{m_ownerMetadata.Version}");
                        writer.WriteLine($"## Plugin GUID: {m_ownerMetadata.GUID}");
                        writer.WriteLine();
                    }
                    var all = Entries.Select(x => new { Key = x.Key, Entry = x.Value, Value = x.Value.GetSerializedValue() })
                        .Concat(OrphanedEntries.Select(x => new { Key = x.Key, Entry = (ConfigEntryBase)null, Value = x.Value }));
                    foreach (var section in all.GroupBy(x => x.Key.Section).OrderBy(x => x.Key, StringComparer.Ordinal))
                    {
                        writer.WriteLine("[" + section.Key + "]");
                        foreach (var setting in section)
                        {
                            writer.WriteLine();
                            setting.Entry?.WriteDescription(writer);
                            writer.WriteLine(setting.Key.Key + " = " + setting.Value);
                        }
                        writer.WriteLine();
                    }
                }
            }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntryBase)
        {
            if (changedEntryBase == null) throw new ArgumentNullException(nameof(changedEntryBase));
            if (SaveOnConfigSet && !m_disableSaving) Save();
            // Handlers run in one plain invoke here, so one that throws stops the rest and reaches
            // the code that set the value; BepInEx calls each handler on its own and logs what it
            // throws.
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changedEntryBase));
        }
    }
}
