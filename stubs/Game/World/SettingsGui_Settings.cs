// Stand-in for the game, written for this plug-in: Settings.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Valheim.SettingsGui
{
    /// <summary>The settings window; it holds the key bindings page.</summary>
    public class Settings : MonoBehaviour
    {
        public static Settings instance;

        private void Awake()
        {
            instance = this;
            gameObject.AddComponent<Canvas>();
            var keys = new GameObject("KeyboardMouse", typeof(RectTransform));
            keys.transform.SetParent(transform);
            keys.AddComponent<KeyboardMouseSettings>();
        }

        private void OnDestroy()
        {
            if (instance == this)
            {
                instance = null;
            }
        }

        public void OnOk()
        {
            Destroy(gameObject);
        }

        public void OnBack()
        {
            Destroy(gameObject);
        }
    }
}
