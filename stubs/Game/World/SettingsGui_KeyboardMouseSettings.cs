// Stand-in for the game, written for this plug-in: KeyboardMouseSettings.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Valheim.SettingsGui
{
    /// <summary>The key bindings page: one row per bindable button, its name and a button to bind it.</summary>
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
                row.AddComponent<TextMeshProUGUI>().text = key;
                var bind = new GameObject("Button", typeof(RectTransform));
                bind.transform.SetParent(row.transform);
                bind.AddComponent<Button>();
                var label = new GameObject("Text", typeof(RectTransform));
                label.transform.SetParent(bind.transform);
                label.AddComponent<TextMeshProUGUI>();
                m_keys.Add(new KeySetting { m_keyTransform = row.GetComponent<RectTransform>() });
            }
        }

        public class KeySetting
        {
            public RectTransform m_keyTransform;
        }
    }
}
