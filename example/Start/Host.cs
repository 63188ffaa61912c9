// The loader's and the game's part, shared by the start program and the tests.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using FairyRace;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Start
{
    /// <summary>Loads the plug-in the way BepInEx does, wakes the game stand-in and plays the player's part: typed lines, keys, clicks, eyes, feet and friends.</summary>
    public static class Host
    {
        /// <summary>Frames run after each typed line, so Update loops, coroutines and OnGUI get their turn.</summary>
        public const int FramesPerLine = 10;

        /// <summary>The game's local player (a new one after a respawn).</summary>
        public static Player LocalPlayer => Player.m_localPlayer;

        /// <summary>
        /// Points the data folders at root, loads Jotunn and then FairyRacePlugin onto the loader's
        /// GameObject (their Awake runs there), then wakes the game as entering a world does.
        /// </summary>
        public static void Boot(string root)
        {
            root = Path.GetFullPath(root);
            Directory.CreateDirectory(root);
            Application.SetHostFolder(Path.Combine(root, "unity"));
            Utils.SaveDataRoot = Path.Combine(root, "saves");
            Chainloader.Initialize(root);
            Chainloader.LoadPlugin(typeof(Jotunn.Main));
            Chainloader.LoadPlugin(typeof(FairyRacePlugin));
            EngineLoop.RunFrame();

            new GameObject("_ZNet").AddComponent<ZNet>();
            new GameObject("_ObjectDB").AddComponent<ObjectDB>();
            new GameObject("_ZNetScene").AddComponent<ZNetScene>();
            new GameObject("_Game").AddComponent<Game>();
            RunFrames(2);
            Game.instance.SpawnPlayer(new Vector3(0f, ZoneSystem.s_groundHeight, 0f));
            RunFrames(FramesPerLine);
        }

        public static void RunFrames(int n)
        {
            for (int i = 0; i < n && !EngineLoop.QuitRequested; i++)
            {
                EngineLoop.RunFrame();
            }
        }

        /// <summary>
        /// Types one line as the player: "/..." or "@..." into the game's chat, "!..." is the player's own
        /// hands and eyes (see Act), anything else into the game's console; then runs some frames and
        /// returns what the console, the chat and the message HUD printed, then the host's own lines.
        /// </summary>
        public static List<string> Type(string line)
        {
            var own = new List<string>();
            try
            {
                if (line.StartsWith("!"))
                {
                    Act(line.Substring(1).Trim(), own);
                }
                else if (line.StartsWith("/") || line.StartsWith("@"))
                {
                    Chat.instance.m_input.text = line;
                    Chat.instance.InputText();
                    Chat.instance.m_input.text = "";
                }
                else
                {
                    global::Console.instance.TryRunCommand(line);
                }
            }
            catch (Exception e)
            {
                // As the engine does with an exception in a frame: it is logged and the game goes on.
                Debug.LogException(e);
            }
            RunFrames(FramesPerLine);
            List<string> lines = Drain();
            lines.AddRange(own);
            return lines;
        }

        /// <summary>What the console, the chat and the message HUD printed since the last call.</summary>
        public static List<string> Drain()
        {
            var lines = new List<string>(global::Console.instance.DrainOutput());
            if (Chat.instance != null)
            {
                lines.AddRange(Chat.instance.DrainOutput());
            }
            if (MessageHud.instance != null)
            {
                lines.AddRange(MessageHud.instance.DrainMessages());
            }
            return lines;
        }

        /// <summary>
        /// The player's own lines: key F [seconds], click label [#n] (an inventory slot: click slot n), type field = value, screen,
        /// wait seconds, goto x z, goto name, player name.
        /// </summary>
        private static void Act(string line, List<string> own)
        {
            string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string rest = w.Length > 1 ? line.Substring(line.IndexOf(' ') + 1).Trim() : "";
            switch (w.Length > 0 ? w[0].ToLowerInvariant() : "")
            {
                case "key":
                    // Keys held together are joined by "+" (LeftShift+G); a digit is the key above the letters.
                    var keys = new List<KeyCode>();
                    foreach (string k in (w.Length > 1 ? w[1] : "").Split('+'))
                    {
                        string name = k.Length == 1 && char.IsDigit(k[0]) ? "Alpha" + k : k;
                        if (!Enum.TryParse(name, true, out KeyCode key) || !Enum.IsDefined(key))
                        {
                            own.Add("! no key " + k);
                            return;
                        }
                        keys.Add(key);
                    }
                    keys.ForEach(k => Input.SetKey(k, true));
                    RunFrames(Math.Max(1, Frames(w.Length > 2 ? w[2] : "0")));
                    keys.ForEach(k => Input.SetKey(k, false));
                    return;
                case "click":
                    Match m = Regex.Match(rest, @"^(.*?)(?:\s+#(\d+))?$");
                    if (!Click(m.Groups[1].Value, m.Groups[2].Success ? int.Parse(m.Groups[2].Value) - 1 : 0))
                    {
                        own.Add("! no button \"" + m.Groups[1].Value + "\" on screen");
                    }
                    return;
                case "type":
                    int eq = rest.IndexOf('=');
                    if (eq < 0)
                    {
                        own.Add("! type field = value");
                        return;
                    }
                    TypeInto(rest.Substring(0, eq).Trim(), rest.Substring(eq + 1).Trim());
                    return;
                case "screen":
                    own.AddRange(Screen());
                    return;
                case "wait":
                    RunFrames(Frames(rest));
                    return;
                case "goto":
                    if (w.Length == 3 && float.TryParse(w[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                        && float.TryParse(w[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
                    {
                        own.Add("! at " + Goto(x, z));
                        return;
                    }
                    own.Add(rest.Length > 0 ? GotoThing(rest) : "! goto x z, or goto name");
                    return;
                case "look":
                    if (w.Length < 3)
                    {
                        own.Add("! look right up (degrees)");
                        return;
                    }
                    // As the mouse turns the view: right and up, in degrees.
                    Player.m_localPlayer.SetMouseLook(new Vector2(Number(w[1]), Number(w[2])));
                    RunFrames(1);
                    return;
                case "player":
                    own.Add("! " + AddPlayer(rest.Length > 0 ? rest : "Bob").GetPlayerName() + " is online beside you");
                    return;
                default:
                    own.Add("! unknown: key F [seconds], click label [#n] (an inventory slot: click slot n), type field = value, screen, wait seconds, goto x z, goto name, look right up, player name");
                    return;
            }
        }

        private static float Number(string s)
        {
            return float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        /// <summary>Frames of 1/60 s in this many seconds of game time.</summary>
        private static int Frames(string seconds)
        {
            return (int)Math.Ceiling(Number(seconds) * 60f);
        }

        private static string Plain(string text)
        {
            return Regex.Replace(text ?? "", "<[^>]+>", "").Trim();
        }

        /// <summary>The active uGUI graphics under active canvases, in hierarchy order.</summary>
        private static IEnumerable<Graphic> Graphics()
        {
            return UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None)
                .Where(c => c.isActiveAndEnabled && c.rootCanvas == c)
                .SelectMany(c => c.GetComponentsInChildren<Graphic>())
                .Where(g => g.isActiveAndEnabled);
        }

        /// <summary>The active uGUI and TMP texts under active canvases, in hierarchy order.</summary>
        private static IEnumerable<Graphic> Texts()
        {
            return Graphics().Where(g => (g is Text || g is TMP_Text) && Plain(Label(g)).Length > 0);
        }

        private static string Label(Graphic g)
        {
            return g is Text t ? t.text : ((TMP_Text)g).text;
        }

        /// <summary>
        /// Clicks the n-th uGUI text with this label, or graphic with this name (an inventory slot: slot n), as the
        /// pointer does (the nearest click handler at or above it gets the click), else the n-th IMGUI button or toggle with it.
        /// </summary>
        private static bool Click(string label, int n)
        {
            foreach (Graphic g in Texts().Where(g => Plain(Label(g)) == label).Concat(Graphics().Where(g => g.name == label)))
            {
                for (Transform t = g.transform; t != null; t = t.parent)
                {
                    var handlers = t.GetComponents<IPointerClickHandler>();
                    if (handlers.Length == 0)
                    {
                        continue;
                    }
                    if (n-- > 0)
                    {
                        break;
                    }
                    foreach (IPointerClickHandler h in handlers)
                    {
                        h.OnPointerClick(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left });
                    }
                    return true;
                }
            }
            bool drawn = GUI.HostClick(label, n);
            RunFrames(1);
            return drawn;
        }

        /// <summary>Types into a uGUI input field found by its name, placeholder or text, else into an IMGUI field.</summary>
        private static void TypeInto(string field, string value)
        {
            TMP_InputField input = UnityEngine.Object.FindObjectsByType<TMP_InputField>(FindObjectsSortMode.None).FirstOrDefault(f => f.isActiveAndEnabled
                && (f.name == field || f.text == field || f.placeholder != null && Plain(Label(f.placeholder)) == field));
            if (input != null)
            {
                input.text = value;
                return;
            }
            GUI.HostType(field, value);
            RunFrames(1);
        }

        /// <summary>What is on screen: where the player is, each IMGUI window and the IMGUI controls outside windows, then the uGUI texts.</summary>
        private static List<string> Screen()
        {
            var lines = new List<string>();
            Player p = Player.m_localPlayer;
            if (p != null)
            {
                lines.Add("[you] at " + p.transform.position + (p.IsSwimming() ? ", swimming" : p.IsOnGround() ? ", on the ground" : ", off the ground"));
            }
            string at = null;
            foreach (GUI.Drawn d in GUI.LastFrame.Where(d => d.Kind == "Window" || !string.IsNullOrEmpty(d.Text)))
            {
                string where = d.WindowId == -1 ? "[screen]" : ("[window " + Plain(d.Window)).Trim() + "]";
                if (where != at)
                {
                    lines.Add(at = where);
                }
                if (d.Kind != "Window")
                {
                    lines.Add((d.Kind == "Button" || d.Kind == "Toggle" ? "(" + d.Kind + ") " : "") + Plain(d.Text));
                }
            }
            lines.Add("[ui]");
            lines.AddRange(Texts().Select(g => Plain(Label(g))));
            if (global::Console.IsVisible())
            {
                lines.Add("[console] " + global::Console.instance.m_input.text);
            }
            if (p != null)
            {
                lines.Add("[around]");
                lines.AddRange(Hoverables().Select(b => (text: Hover(b), d: Vector3.Distance(b.transform.position, p.transform.position)))
                    .Where(t => t.d <= 30f && t.text.Length > 0).OrderBy(t => t.d).Select(t => t.text + " - " + t.d.ToString("0.0", CultureInfo.InvariantCulture) + " m"));
            }
            return lines;
        }

        /// <summary>The things in the world the player can hover: each active Hoverable but the player's own.</summary>
        private static IEnumerable<MonoBehaviour> Hoverables()
        {
            return UnityEngine.Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None)
                .Where(b => b is Hoverable && b.isActiveAndEnabled && b.gameObject != Player.m_localPlayer.gameObject);
        }

        /// <summary>A hoverable thing's hover text on one line, else its name.</summary>
        private static string Hover(MonoBehaviour b)
        {
            string text = Plain(((Hoverable)b).GetHoverText());
            return (text.Length > 0 ? text : Plain(((Hoverable)b).GetHoverName())).Replace("\n", " / ");
        }

        /// <summary>
        /// Walks to the nearest hoverable thing whose name or hover text holds the word, coming at it the way the player
        /// faces: stops on the ground (as goto x z) two metres short of it, with it straight ahead.
        /// </summary>
        private static string GotoThing(string word)
        {
            Player p = Player.m_localPlayer;
            MonoBehaviour thing = Hoverables()
                .Where(b => (b.name + "\n" + Plain(((Hoverable)b).GetHoverName()) + "\n" + Hover(b)).Contains(word, StringComparison.OrdinalIgnoreCase))
                .OrderBy(b => Vector3.Distance(b.transform.position, p.transform.position)).FirstOrDefault();
            if (thing == null)
            {
                return "! nothing called \"" + word + "\" in the world";
            }
            // taken before the walk: a thing reached may be gone after it (a chase's quarry is caught)
            Vector3 there = thing.transform.position;
            string name = Plain(((Hoverable)thing).GetHoverName());
            Vector3 stand = there - Vector3.ProjectOnPlane(p.GetLookDir(), Vector3.up).normalized * 2f;
            Vector3 at = Goto(stand.x, stand.z);
            return "! at " + at + ", " + Vector3.Distance(at, there).ToString("0.0", CultureInfo.InvariantCulture) + " m from " + name;
        }

        /// <summary>Moves the local player to (x, z) on the ground, as walking there would leave it.</summary>
        private static Vector3 Goto(float x, float z)
        {
            Player p = Player.m_localPlayer;
            Vector3 to = new Vector3(x, 0f, z);
            to.y = Mathf.Max(ZoneSystem.instance.GetGroundHeight(to), ZoneSystem.instance.m_waterLevel - p.m_swimDepth);
            foreach (RaycastHit hit in Physics.RaycastAll(new Vector3(x, p.transform.position.y + 1f, z), Vector3.down, float.PositiveInfinity, -1, QueryTriggerInteraction.Ignore))
            {
                if (hit.collider.attachedRigidbody == null && hit.collider.gameObject.layer != LayerMask.NameToLayer("terrain"))
                {
                    to.y = Mathf.Max(to.y, hit.point.y); // a solid box under the spot (a realm's floor over the sea): on its top, as the physics stops a body
                }
            }
            if (p.transform.position.y > to.y + 100f)
            {
                to.y = p.transform.position.y + 0.5f; // in a realm high above the land: walk on its own ground
            }
            p.transform.position = to;
            Rigidbody body = p.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.position = to;
                body.linearVelocity = Vector3.zero;
            }
            RunFrames(1);
            return p.transform.position;
        }

        /// <summary>Another player's character online beside the local one: a peer in ZNet's list and its Player.</summary>
        private static Player AddPlayer(string name)
        {
            long uid = Math.Abs((long)Guid.NewGuid().GetHashCode()) + 1L;
            Vector3 at = Player.m_localPlayer.transform.position + Player.m_localPlayer.transform.right * 2f;
            GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), at, Quaternion.identity);
            Player player = go.GetComponent<Player>();
            ZNetView view = go.GetComponent<ZNetView>();
            // the character's id is its own peer's, as a character made on that peer's machine
            ZDO zdo = view.GetZDO();
            ZDOMan.instance.m_objectsByID.Remove(zdo.m_uid);
            zdo.m_uid = new ZDOID(uid, zdo.m_uid.ID);
            ZDOMan.instance.m_objectsByID[zdo.m_uid] = zdo;
            zdo.SetOwner(uid);
            player.SetPlayerID(uid, name);
            ZNet.instance.AddPeer(uid, name, view.GetZDO().m_uid, at);
            RunFrames(1);
            return player;
        }
    }
}
