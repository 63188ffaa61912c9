// Stand-in for the game, written for this plug-in: ZInput.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Named buttons read from the engine's keyboard and mouse; a button reset this frame reads as up.
/// Gamepad buttons and sticks read as idle.</summary>
public class ZInput : MonoBehaviour
{
    public static ZInput instance;

    /// <summary>
    /// Each button has one fixed key in this stub, unlike the game, where the player can rebind
    /// buttons.
    /// </summary>
    private static readonly Dictionary<string, KeyCode> s_buttons = new Dictionary<string, KeyCode>
    {
        { "Attack", KeyCode.Mouse0 },
        { "SecondaryAttack", KeyCode.Mouse2 },
        { "Block", KeyCode.Mouse1 },
        { "Use", KeyCode.E },
        { "Hide", KeyCode.R },
        { "GPower", KeyCode.F },
        { "Jump", KeyCode.Space },
        { "Crouch", KeyCode.LeftControl },
        { "Run", KeyCode.LeftShift },
        { "AltPlace", KeyCode.LeftShift },
        { "Remove", KeyCode.Mouse2 },
        { "BuildMenu", KeyCode.Mouse1 },
        { "Inventory", KeyCode.Tab },
        { "Map", KeyCode.M },
        { "MapZoomIn", KeyCode.KeypadPlus },
        { "MapZoomOut", KeyCode.KeypadMinus },
        { "Forward", KeyCode.W },
        { "Backward", KeyCode.S },
        { "Left", KeyCode.A },
        { "Right", KeyCode.D },
        { "Hotbar1", KeyCode.Alpha1 },
        { "Hotbar2", KeyCode.Alpha2 },
        { "Hotbar3", KeyCode.Alpha3 },
        { "Hotbar4", KeyCode.Alpha4 },
        { "Hotbar5", KeyCode.Alpha5 },
        { "Hotbar6", KeyCode.Alpha6 },
        { "Hotbar7", KeyCode.Alpha7 },
        { "Hotbar8", KeyCode.Alpha8 },
    };

    private static readonly HashSet<string> s_reset = new HashSet<string>();
    private static int s_resetFrame = -1;

    private void Awake()
    {
        instance = this;
    }

    private static bool Key(string name, out KeyCode key)
    {
        if (s_resetFrame != Time.frameCount)
        {
            s_reset.Clear();
            s_resetFrame = Time.frameCount;
        }
        key = KeyCode.None;
        return !s_reset.Contains(name) && s_buttons.TryGetValue(name, out key);
    }

    public static bool GetButton(string name)
    {
        return Key(name, out KeyCode key) && Input.GetKey(key);
    }

    public static bool GetButtonDown(string name)
    {
        return Key(name, out KeyCode key) && Input.GetKeyDown(key);
    }

    public static bool GetButtonUp(string name)
    {
        return Key(name, out KeyCode key) && Input.GetKeyUp(key);
    }

    public static void ResetButtonStatus(string name)
    {
        Key(name, out KeyCode _);
        s_reset.Add(name);
    }

    public static float GetMouseScrollWheel()
    {
        return Input.mouseScrollDelta.y;
    }

    public static Vector2 GetJoyLeftStick()
    {
        return Vector2.zero;
    }

    public static float GetJoyRightStickX()
    {
        return 0f;
    }

    public static float GetJoyRightStickY()
    {
        return 0f;
    }

    public static bool IsGamepadActive()
    {
        return false;
    }

    public static bool IsTouchActive()
    {
        return false;
    }
}
