// Stand-in for Jotunn, written for this plug-in: CustomLocalization.
using System.Collections.Generic;
using Jotunn.Managers;

namespace Jotunn.Entities
{
    /// <summary>
    /// A mod's translations by language (keys without the leading '$'). The ones for the game's
    /// selected language (English where that language lacks a key) are what the game's
    /// Localization translates.
    /// </summary>
    public class CustomLocalization
    {
        internal readonly Dictionary<string, Dictionary<string, string>> Map = new Dictionary<string, Dictionary<string, string>>();

        public void AddTranslation(string language, Dictionary<string, string> tokens)
        {
            if (string.IsNullOrEmpty(language) || tokens == null) return;
            if (!Map.TryGetValue(language, out Dictionary<string, string> words))
                Map[language] = words = new Dictionary<string, string>();
            foreach (KeyValuePair<string, string> kv in tokens)
                words[kv.Key.TrimStart('$')] = kv.Value;
            LocalizationManager.Instance.Apply(this, tokens.Keys);
        }

        /// <summary>The text of key for language, falling back to English; null when there is none.</summary>
        internal string TryTranslate(string language, string key)
        {
            if (Map.TryGetValue(language, out Dictionary<string, string> words) && words.TryGetValue(key, out string text)) return text;
            if (Map.TryGetValue("English", out words) && words.TryGetValue(key, out text)) return text;
            return null;
        }
    }
}
