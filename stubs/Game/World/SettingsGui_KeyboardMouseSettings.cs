// Stand-in for the game, written for this plug-in: KeyboardMouseSettings.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Valheim.SettingsGui
{
    /// <summary>The key bindings page: one row per bindable button.</summary>
    public class KeyboardMouseSettings : MonoBehaviour
    {
        public List<KeySetting> m_keys = new List<KeySetting>();

        private void Awake()
        {
            Initialize();
        }

        public void Initialize()
        {
            foreach (string key in new[] { "Use", "Jump", "Crouch", "Run" })
            {
                var row = new GameObject(key, typeof(RectTransform));
                row.transform.SetParent(transform);
                m_keys.Add(new KeySetting { m_keyTransform = row.GetComponent<RectTransform>() });
            }
        }

        public class KeySetting
        {
            public RectTransform m_keyTransform;
        }
    }
}
