// Stand-in for Jotunn, written for this plug-in: Main.
using System;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;

namespace Jotunn
{
    /// <summary>
    /// Jotunn's plug-in component. Its Awake hooks the game's wake-ups (Harmony postfixes on
    /// ObjectDB.Awake, ZNetScene.Awake, ZoneSystem.Awake, SpawnSystem.Awake, Skills.Awake,
    /// Localization.SetLanguage and Player.TakeInput) through which the managers raise their
    /// events and put the mods' content into the game; its Update answers render requests.
    /// </summary>
    [BepInPlugin(ModGuid, ModName, Version)]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string ModName = "Jotunn";
        public const string Version = "2.0.0";

        private static Harmony s_harmony;

        private void Awake()
        {
            if (s_harmony == null)
            {
                s_harmony = new Harmony(ModGuid);
                Postfix(typeof(ObjectDB), "Awake", nameof(GameHooks.ObjectDBAwake));
                Postfix(typeof(ZNetScene), "Awake", nameof(GameHooks.ZNetSceneAwake));
                Postfix(typeof(ZoneSystem), "Awake", nameof(GameHooks.ZoneSystemAwake));
                Postfix(typeof(SpawnSystem), "Awake", nameof(GameHooks.SpawnSystemAwake));
                Postfix(typeof(Skills), "Awake", nameof(GameHooks.SkillsAwake));
                Postfix(typeof(Localization), "SetLanguage", nameof(GameHooks.SetLanguage));
                Postfix(typeof(Player), "TakeInput", nameof(GameHooks.TakeInput));
            }
            GUIManager.Instance.Init();
        }

        private void Update()
        {
            RenderManager.Instance.Update();
        }

        private static void Postfix(Type type, string method, string hook)
        {
            try
            {
                var original = AccessTools.Method(type, method);
                if (original == null)
                {
                    Jotunn.Logger.LogWarning("Could not hook " + type.Name + "." + method + ": the game has no such method");
                    return;
                }
                s_harmony.Patch(original, postfix: new HarmonyMethod(typeof(GameHooks), hook));
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogError("Could not hook " + type.Name + "." + method + ": " + e.Message);
            }
        }
    }
}
