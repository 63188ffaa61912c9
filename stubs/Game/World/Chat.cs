// Stand-in for the game, written for this plug-in: Chat.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>The chat: a typed line goes through InputText; "/emote" starts that emote, "/word" runs a command,
/// anything else is sent with SendText and comes back to every chat as "name: text".</summary>
public class Chat : Terminal
{
    public static Chat instance;

    /// <summary>The emotes src/ starts; the first four are held (IsSitting for "sit") until another emote or StopEmote.</summary>
    private static readonly string[] s_emotes = { "sit", "rest", "kneel", "dance", "wave", "cheer", "point", "bow", "flex", "shrug", "laugh", "despair", "cower", "roar", "comehere", "thumbsup" };

    private const string ChatMessageRpc = "ChatMessage";
    private bool m_registered;

    protected override void Awake()
    {
        base.Awake();
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public bool HasFocus()
    {
        return false;
    }

    public void InputText()
    {
        string text = m_input.text;
        if (string.IsNullOrEmpty(text))
        {
            return;
        }
        int emote = Array.IndexOf(s_emotes, text.Substring(1).Trim().ToLowerInvariant());
        if (text[0] == '/' && emote >= 0 && Player.m_localPlayer != null)
        {
            Player.m_localPlayer.StartEmote(s_emotes[emote], emote >= 4);
            return;
        }
        if (text[0] == '/')
        {
            TryRunCommand(text.Substring(1));
            return;
        }
        SendText(Talker.Type.Normal, text);
    }

    public void SendText(Talker.Type type, string text)
    {
        if (ZRoutedRpc.instance == null)
        {
            return;
        }
        if (!m_registered)
        {
            ZRoutedRpc.instance.Register<Vector3, int, string>(ChatMessageRpc, RPC_ChatMessage);
            m_registered = true;
        }
        Vector3 position = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
        string name = Game.instance != null && Game.instance.GetPlayerProfile() != null ? Game.instance.GetPlayerProfile().GetName() : "";
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, ChatMessageRpc, position, (int)type, name + "\n" + text);
    }

    private void RPC_ChatMessage(long sender, Vector3 position, int type, string nameAndText)
    {
        int cut = nameAndText.IndexOf('\n');
        string name = nameAndText.Substring(0, cut);
        string text = nameAndText.Substring(cut + 1);
        AddString(((Talker.Type)type == Talker.Type.Shout ? name + " (shout): " : name + ": ") + text);
    }

    /// <summary>A ping on the map at a point, seen by everybody.</summary>
    public void SendPing(Vector3 position)
    {
        string name = Game.instance != null && Game.instance.GetPlayerProfile() != null ? Game.instance.GetPlayerProfile().GetName() : "";
        if (Minimap.instance != null)
        {
            Minimap.instance.AddPin(position, Minimap.PinType.Ping, name, false, false);
        }
        AddString(name + ": ping at " + position);
    }

    /// <summary>An NPC's floating line; it is kept with the chat's output.</summary>
    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large)
    {
        if (string.IsNullOrEmpty(text))
        {
            return; // nothing said, no bubble
        }
        string who = talker != null ? Utils.GetPrefabName(talker) : "";
        AddString(who + ": " + (string.IsNullOrEmpty(topic) ? "" : topic + " - ") + text);
    }
}
