// Stand-in for the game, written for this plug-in: Game.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>The running game. Its Awake makes the world's singletons that are not there yet (zones, environment,
/// world generator, console, chat, messages, HUD, map, inventory, menus, camera, clutter, pathfinding); the host then calls SpawnPlayer.</summary>
public class Game : MonoBehaviour
{
    public static Game instance;
    public static bool isModded = true;
    public static int m_worldLevel;
    public static float m_durabilityRate = 1f;
    public static float m_localDamgeTakenRate = 1f;
    public static float m_playerDamageRate = 1f;

    private static bool s_paused;

    private PlayerProfile m_playerProfile;
    private bool m_shuttingDown;

    public void Awake()
    {
        instance = this;
        if (m_playerProfile == null)
        {
            m_playerProfile = new PlayerProfile("player", FileHelpers.FileSource.Local);
            m_playerProfile.SetName("Player");
        }
        if (ZNet.World != null && WorldGenerator.instance == null)
        {
            new WorldGenerator(ZNet.World);
        }
        AddSingleton<ZoneSystem>(ZoneSystem.instance);
        AddSingleton<EnvMan>(EnvMan.instance);
        AddSingleton<Console>(Console.instance);
        AddSingleton<Chat>(Chat.instance);
        AddSingleton<MessageHud>(MessageHud.instance);
        AddSingleton<Hud>(Hud.instance);
        AddSingleton<Minimap>(Minimap.instance);
        AddSingleton<InventoryGui>(InventoryGui.instance);
        AddSingleton<StoreGui>(StoreGui.instance);
        AddSingleton<Menu>(Menu.instance);
        AddSingleton<TextInput>(TextInput.instance);
        AddSingleton<EnemyHud>(EnemyHud.instance);
        AddSingleton<DamageText>(DamageText.instance);
        AddSingleton<ZInput>(ZInput.instance);
        AddSingleton<AudioMan>(AudioMan.instance);
        AddSingleton<MusicMan>(MusicMan.instance);
        AddSingleton<GameCamera>(GameCamera.instance);
        AddSingleton<RandEventSystem>(RandEventSystem.instance);
        AddSingleton<DLCMan>(DLCMan.instance);
        AddSingleton<ClutterSystem>(ClutterSystem.instance);
        AddSingleton<Pathfinding>(Pathfinding.instance);
    }

    private void AddSingleton<T>(T existing) where T : Component
    {
        if (existing == null)
        {
            var go = new GameObject(typeof(T).Name);
            go.transform.SetParent(transform);
            go.AddComponent<T>();
        }
    }

    public void Start()
    {
    }

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public void OnApplicationQuit()
    {
        m_shuttingDown = true;
    }

    /// <summary>Host path: makes the local player at a point from the game's "Player" prefab, makes it
    /// Player.m_localPlayer and calls its OnSpawned.</summary>
    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        GameObject go = Instantiate(ZNetScene.instance.GetPrefab("Player"), spawnPoint, Quaternion.identity);
        Player player = go.GetComponent<Player>();
        Player.m_localPlayer = player;
        m_playerProfile.SetHomePoint(spawnPoint);
        player.SetPlayerID(ZNet.GetUID(), m_playerProfile.GetName());
        m_playerProfile.LoadPlayerData(player);
        player.OnSpawned(false);
        return player;
    }

    public PlayerProfile GetPlayerProfile()
    {
        return m_playerProfile;
    }

    public void SavePlayerProfile(bool setLogoutPoint, bool waitForSave = false)
    {
        if (setLogoutPoint && Player.m_localPlayer != null)
        {
            m_playerProfile.SetHomePoint(Player.m_localPlayer.transform.position);
        }
        m_playerProfile.Save();
    }

    public void Logout(bool save = true, bool changeToStartScene = true)
    {
        // changeToStartScene is ignored and no scene changes here, unlike the game, whose logout
        // leaves the world for the start scene.
        if (m_shuttingDown)
        {
            return;
        }
        m_shuttingDown = true;
        if (save)
        {
            SavePlayerProfile(true);
        }
    }

    /// <summary>After the delay the local player is saved, taken away and spawned again; after a death at full health.</summary>
    public void RequestRespawn(float delay, bool afterDeath = false)
    {
        StartCoroutine(Respawn(delay, afterDeath));
    }

    private IEnumerator Respawn(float delay, bool afterDeath)
    {
        yield return new WaitForSeconds(delay);
        Player player = Player.m_localPlayer;
        Vector3 point = m_playerProfile.HaveCustomSpawnPoint() ? m_playerProfile.GetCustomSpawnPoint() : m_playerProfile.GetHomePoint();
        if (player != null && ZNetScene.instance != null)
        {
            SavePlayerProfile(false);
            ZNetScene.instance.Destroy(player.gameObject);
        }
        player = SpawnPlayer(point);
        if (afterDeath)
        {
            player.SetHealth(player.GetMaxHealth());
        }
    }

    public float GetDifficultyDamageScaleEnemy(Vector3 position)
    {
        // Fixed at 1 in this stub; the game raises enemy damage with the number of players near
        // the position.
        return 1f;
    }

    public static bool IsPaused()
    {
        // Nothing in this stub sets s_paused, so this is always false, unlike the game, which can
        // pause.
        return s_paused;
    }

    public static void Unpause()
    {
        s_paused = false;
    }
}
