// Stand-in for Jotunn, written for this plug-in: the postfixes through which the managers follow the game.
using Jotunn.Managers;

namespace Jotunn
{
    /// <summary>
    /// Once the game's ObjectDB and ZNetScene are both awake: OnVanillaPrefabsAvailable and
    /// OnVanillaCreaturesAvailable are raised (the first time only), then the mods' prefabs and
    /// creatures land in each new ZNetScene and the items and pieces in each new ObjectDB.
    /// </summary>
    internal static class GameHooks
    {
        private static bool s_vanillaRaised;
        private static ZNetScene s_scene;
        private static ObjectDB s_db;

        public static void ObjectDBAwake()
        {
            Refresh();
        }

        public static void ZNetSceneAwake()
        {
            Refresh();
        }

        private static void Refresh()
        {
            ObjectDB db = ObjectDB.instance;
            ZNetScene scene = ZNetScene.instance;
            if (db == null || scene == null) return;
            if (!s_vanillaRaised)
            {
                s_vanillaRaised = true;
                PrefabManager.InvokeOnVanillaPrefabsAvailable();
                CreatureManager.InvokeOnVanillaCreaturesAvailable();
            }
            if (scene != s_scene)
            {
                s_scene = scene;
                PrefabManager.Instance.RegisterAll(scene);
                CreatureManager.Instance.RegisterAll();
            }
            if (db != s_db)
            {
                s_db = db;
                ItemManager.Instance.RegisterAll(db);
                PieceManager.Instance.RegisterAll(db);
            }
        }

        public static void ZoneSystemAwake(ZoneSystem __instance)
        {
            ZoneManager.Instance.OnZoneSystemAwake(__instance);
        }

        public static void SpawnSystemAwake(SpawnSystem __instance)
        {
            SpawnSystemList list = CreatureManager.Instance.SpawnList;
            if (!__instance.m_spawnLists.Contains(list)) __instance.m_spawnLists.Add(list);
        }

        public static void SkillsAwake(Skills __instance)
        {
            SkillManager.Instance.AddSkillDefs(__instance);
        }

        public static void SetLanguage()
        {
            LocalizationManager.Instance.ApplyAll();
        }

        public static void TakeInput(ref bool __result)
        {
            if (GUIManager.InputBlocked) __result = false;
        }
    }
}
