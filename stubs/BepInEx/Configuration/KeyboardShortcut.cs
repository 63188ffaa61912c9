// Stand-in for BepInEx, written for this plug-in: KeyboardShortcut.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    /// <summary>
    /// A main key and the modifier keys held with it. The .cfg file holds it as the key names
    /// joined by " + ", main key first ("F", "G + LeftShift"); an empty shortcut is "None".
    /// </summary>
    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();

        // Keys that, held down without being part of the shortcut, keep it from firing.
        private static readonly KeyCode[] s_modifierBlockKeys =
        {
            KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftAlt, KeyCode.RightAlt,
        };

        private readonly KeyCode[] m_allKeys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
            : this(new[] { mainKey }.Concat(modifiers ?? new KeyCode[0]).ToArray())
        {
            if (mainKey == KeyCode.None && modifiers != null && modifiers.Any())
                throw new ArgumentException($"Can't set {nameof(mainKey)} to KeyCode.None if there are any {nameof(modifiers)}");
        }

        private KeyboardShortcut(KeyCode[] keys)
        {
            // The modifiers are kept sorted and without repeats, so equal shortcuts compare equal.
            m_allKeys = keys.Length == 0 ? keys : new[] { keys[0] }.Concat(keys.Skip(1).Where(k => k != keys[0]).Distinct().OrderBy(k => k)).ToArray();
        }

        public KeyCode MainKey
        {
            get { return m_allKeys != null && m_allKeys.Length > 0 ? m_allKeys[0] : KeyCode.None; }
        }

        public IEnumerable<KeyCode> Modifiers
        {
            get { return m_allKeys?.Skip(1) ?? Enumerable.Empty<KeyCode>(); }
        }

        /// <summary>The main key went down this frame while exactly the modifiers are held.</summary>
        public bool IsDown()
        {
            return MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && ModifierKeyTest();
        }

        // Every modifier is held, and no other shift/control/alt key is.
        private bool ModifierKeyTest()
        {
            KeyCode[] keys = m_allKeys;
            KeyCode mainKey = MainKey;
            return Modifiers.All(Input.GetKey)
                && s_modifierBlockKeys.All(k => k == mainKey || keys.Contains(k) || !Input.GetKey(k));
        }

        public string Serialize()
        {
            if (MainKey == KeyCode.None) return KeyCode.None.ToString();
            return string.Join(" + ", m_allKeys.Select(k => k.ToString()));
        }

        /// <summary>Reads the text form; text that names no key gives Empty.</summary>
        public static KeyboardShortcut Deserialize(string str)
        {
            try
            {
                KeyCode[] parts = (str ?? "").Split(new[] { ' ', '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => (KeyCode)Enum.Parse(typeof(KeyCode), x, true)).ToArray();
                if (parts.Length == 0 || parts[0] == KeyCode.None) return Empty;
                return new KeyboardShortcut(parts);
            }
            catch (Exception e)
            {
                Logging.Logger.Log(Logging.LogLevel.Error, "Failed to read keybind from settings: " + e.Message);
                return Empty;
            }
        }

        public override string ToString()
        {
            if (MainKey == KeyCode.None) return "Not set";
            return string.Join(" + ", m_allKeys.Select(k => k.ToString()));
        }

        public bool Equals(KeyboardShortcut other)
        {
            return MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
        }

        public override bool Equals(object obj)
        {
            return obj is KeyboardShortcut other && Equals(other);
        }

        public override int GetHashCode()
        {
            if (MainKey == KeyCode.None) return 0;
            int hash = 17;
            foreach (KeyCode k in m_allKeys) hash = hash * 31 + (int)k;
            return hash;
        }

        public static bool operator ==(KeyboardShortcut a, KeyboardShortcut b) { return a.Equals(b); }

        public static bool operator !=(KeyboardShortcut a, KeyboardShortcut b) { return !a.Equals(b); }
    }
}
