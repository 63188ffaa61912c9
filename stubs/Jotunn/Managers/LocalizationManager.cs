// Stand-in for Jotunn, written for this plug-in: LocalizationManager.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using BepInEx;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    /// <summary>
    /// One CustomLocalization per mod. Its words for the game's selected language (English where
    /// that language lacks one) go into the game's Localization when they are added and again each
    /// time the language changes. The translation files under the plugins folder
    /// (&lt;folder&gt;/Translations/&lt;Language&gt;/*.json, "key": "text" pairs) are read at the first
    /// use and on each language change; their words go before the mods' own.
    /// </summary>
    public class LocalizationManager
    {
        private static LocalizationManager s_instance;
        public static LocalizationManager Instance => s_instance ?? (s_instance = new LocalizationManager());

        private readonly Dictionary<Assembly, CustomLocalization> m_localizations = new Dictionary<Assembly, CustomLocalization>();

        /// <summary>The calling mod's localization.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public CustomLocalization GetLocalization()
        {
            Assembly caller = Assembly.GetCallingAssembly();
            if (!m_localizations.TryGetValue(caller, out CustomLocalization localization))
                m_localizations[caller] = localization = new CustomLocalization();
            return localization;
        }

        private Dictionary<string, Dictionary<string, string>> m_files;

        /// <summary>The words of the translation files by language, read once.</summary>
        private Dictionary<string, Dictionary<string, string>> Files()
        {
            if (m_files != null) return m_files;
            m_files = new Dictionary<string, Dictionary<string, string>>();
            if (Paths.PluginPath == null || !Directory.Exists(Paths.PluginPath)) return m_files;
            foreach (string folder in Directory.GetDirectories(Paths.PluginPath, "Translations", SearchOption.AllDirectories))
                foreach (string file in Directory.GetFiles(folder, "*.json", SearchOption.AllDirectories))
                {
                    string language = Path.GetFileName(Path.GetDirectoryName(file));
                    if (!m_files.TryGetValue(language, out Dictionary<string, string> words))
                        m_files[language] = words = new Dictionary<string, string>();
                    try
                    {
                        foreach (KeyValuePair<string, string> kv in JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)))
                            words[kv.Key.TrimStart('$')] = kv.Value;
                    }
                    catch (Exception e)
                    {
                        Logger.LogWarning("Translation file " + file + " not read: " + e.Message);
                    }
                }
            return m_files;
        }

        internal void Apply(CustomLocalization localization, IEnumerable<string> keys)
        {
            Localization game = Localization.instance;
            if (game == null) return;
            string language = game.GetSelectedLanguage();
            Files().TryGetValue(language, out Dictionary<string, string> files);
            foreach (string key in keys)
            {
                string word = key.TrimStart('$');
                string text = files != null && files.TryGetValue(word, out string fromFile) ? fromFile : localization.TryTranslate(language, word);
                if (text != null) game.AddWord(word, text);
            }
        }

        /// <summary>Reads the translation files again and puts their words and every mod's for the now selected
        /// language into the game's Localization.</summary>
        internal void ApplyAll()
        {
            m_files = null;
            if (Localization.instance != null && Files().TryGetValue(Localization.instance.GetSelectedLanguage(), out Dictionary<string, string> files))
                foreach (KeyValuePair<string, string> kv in files) Localization.instance.AddWord(kv.Key, kv.Value);
            foreach (CustomLocalization localization in m_localizations.Values)
            {
                var keys = new HashSet<string>();
                foreach (Dictionary<string, string> words in localization.Map.Values) keys.UnionWith(words.Keys);
                Apply(localization, keys);
            }
        }
    }
}
