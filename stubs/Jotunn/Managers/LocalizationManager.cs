// Stand-in for Jotunn, written for this plug-in: LocalizationManager.
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    /// <summary>
    /// One CustomLocalization per mod. Its words for the game's selected language (English where
    /// that language lacks one) go into the game's Localization when they are added and again each
    /// time the language changes.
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

        internal void Apply(CustomLocalization localization, IEnumerable<string> keys)
        {
            Localization game = Localization.instance;
            if (game == null) return;
            string language = game.GetSelectedLanguage();
            foreach (string key in keys)
            {
                string word = key.TrimStart('$');
                string text = localization.TryTranslate(language, word);
                if (text != null) game.AddWord(word, text);
            }
        }

        /// <summary>Puts every mod's words for the now selected language into the game's Localization.</summary>
        internal void ApplyAll()
        {
            foreach (CustomLocalization localization in m_localizations.Values)
            {
                var keys = new HashSet<string>();
                foreach (Dictionary<string, string> words in localization.Map.Values) keys.UnionWith(words.Keys);
                Apply(localization, keys);
            }
        }
    }
}
