/*
 * Harmony patches and two MonoBehaviours hook realm features into the game. One patch prefixes a
 * remembered line to an NPC's greeting, one tracks health across damage to catch deaths and apply
 * brawl rules, and one flags a realm chest as opened. FefRealmPlusRunner is a persistent
 * singleton: its Update resets realm state when the world changes and drives the realm, cleanup,
 * sub-quest and brawl ticks each frame, and its OnGUI draws the realm map. FefCampaignWindow is a
 * toggled IMGUI window that shows the campaign's chapters, or the known places when no campaign
 * runs, with travel buttons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// §50 - a realm NPC who remembers you: the remembered line is put in front of the greeting.
    /// </summary>
    [HarmonyPatch(typeof(FefRealmNpc), "Greeting")]
    public static class FefRealmPlus_Greeting_Patch
    {
        private static void Postfix(FefRealmNpc __instance, ref string __result)
        {
            try
            {
                // The NPC's realm instance is found from its position; outside any instance the
                // greeting is left unchanged.
                FefRealmBuild.Instance mi = FefRealm.InstanceAt(__instance.transform.position);
                if (mi == null)
                {
                    return;
                }
                string line = FefRealmPlus.RememberLine(mi.Key);
                if (line.Length > 0)
                {
                    // The trimmed line is wrapped in quotes and put before the original greeting,
                    // and the combined text goes through FefLoc.L.
                    __result = FefLoc.L("\"" + line.Trim() + "\" " + __result);
                }
            }
            catch
            {
            }
        }
    }

    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    public static class FefRealmPlus_Kill_Patch
    {
        /// <summary>
        /// High priority makes this prefix run before normal-priority prefixes, so health is read
        /// and brawl softening applied before other patches see the hit.
        /// </summary>
        [HarmonyPriority(Priority.High)]
        private static void Prefix(Character __instance, HitData hit, out float __state)
        {
            // Health before the hit is carried to the postfix through __state. A null character
            // records 0, which the postfix treats as nothing to report.
            __state = __instance != null ? __instance.GetHealth() : 0;
            try
            {
                if (FefBrawl.Active)
                {
                    FefBrawl.Soften(__instance, hit);
                }
            }
            catch
            {
            }
        }
        private static void Postfix(Character __instance, float __state)
        {
            try
            {
                // Only a change from positive health to zero or below counts, so further damage to
                // a character that is already dead is not reported again.
                if (__instance == null || __state <= 0 || __instance.GetHealth() > 0)
                {
                    return;
                }
                ZNetView nv = __instance.m_nview;
                // Only the peer that owns the character's network object reports the kill, so each
                // death is reported by one peer.
                if (nv == null || !nv.IsValid() || !nv.IsOwner())
                {
                    return;
                }
                if (FefBrawl.IsBrawler(__instance))
                {
                    return;
                }  // fisticuffs, not deaths
                // Reached only for real deaths; brawlers going down return above.
                FefRealmPlus.OnKilled(__instance);
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning("realm+ kill: " + ex.Message);
            }
        }
    }

    [HarmonyPatch(typeof(Container), nameof(Container.Interact))]
    public static class FefRealmPlus_Chest_Patch
    {
        private static void Postfix(Container __instance, Humanoid character, bool __result)
        {
            try
            {
                // Only a successful open by this client's own player counts.
                if (!__result || character != Player.m_localPlayer)
                {
                    return;
                }
                ZNetView nv = __instance.GetComponent<ZNetView>();
                ZDO z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
                // A chest in a realm carries its realm key in the fef_realm ZDO string. Other
                // chests give an empty key and are ignored.
                string key = z != null ? z.GetString("fef_realm", "") : "";
                // Checking Has first avoids sending a set line every time an already flagged chest
                // is opened.
                if (key.Length > 0 && !FefRealmPlus.Has(key, "chest"))
                {
                    FefRealmPlus.Send("set|" + key + "|chest|1");
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>§50 - drives the runtime, the quests and the world map.</summary>
    public class FefRealmPlusRunner : MonoBehaviour
    {
        /// <summary>
        /// One runner per process. s_world remembers which ZNet instance the realm state belongs
        /// to.
        /// </summary>
        private static FefRealmPlusRunner s_inst;
        private static ZNet s_world;

        /// <summary>
        /// Can be called repeatedly. The runner object is made once and kept across scene loads,
        /// and the banner RPC is registered whenever routed RPC exists; the ArgumentException from
        /// a repeat registration is ignored.
        /// </summary>
        public static void Ensure()
        {
            if (s_inst == null)
            {
                GameObject go = new GameObject("FEF_RealmPlus");
                DontDestroyOnLoad(go);
                s_inst = go.AddComponent<FefRealmPlusRunner>();
            }
            if (ZRoutedRpc.instance != null)
            {
                try
                {
                    // The sender id is dropped; only the line is handled.
                    ZRoutedRpc.instance.Register(RpcBanner, new Action<long, string>((s, l) => OnBanner(l)));
                }
                catch (ArgumentException)
                {
                }
            }
        }
        public const string RpcBanner = "FEF_RealmPlusBanner";

        /// <summary>§51 - a campaign banner from a peer; reuses the legendary banner (§96).</summary>
        public static void OnBanner(string line)
        {
            string[] f = (line ?? "").Split('|');
            // Fields 1 and 2 go to the banner and the first field is not read. Lines with fewer
            // than three fields are ignored.
            if (f.Length >= 3)
            {
                FefLegendaryHud.Banner(f[1], f[2]);
            }
        }

        private void Update()
        {
            try
            {
                // The reference comparison catches both joining a world and leaving one, when the
                // instance goes null, and realm state is reset in either case before anything
                // ticks.
                if (ZNet.instance != s_world)
                {
                    s_world = ZNet.instance;
                    FefRealmPlus.ResetForWorld();
                }
                if (ZNet.instance == null)
                {
                    return;
                }
                if (FefRealmPlus.WorldMapKey != null && FefKeys.Pressed(FefRealmPlus.WorldMapKey.Value))
                {
                    if (FefWorldMap.Visible) FefWorldMap.Close(); else FefWorldMap.Open(FefWorldMap.Mode.View);
                }
                // Ticks run in this order every frame: server load and the server ticks first,
                // then the client tick, quest pins and the brawl. An exception in one skips the
                // rest of that frame's ticks.
                FefRealmPlus.ServerLoad();
                FefRealmPlus.ServerTick();
                FefRealmCleanup.ServerTick();
                FefSubQuests.ServerTick();
                FefRealmPlus.ClientTick();
                FefSubQuests.ClientPins(false);
                FefBrawl.Tick();
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning("realm+: " + ex.Message);
            }
        }
        private void Awake()
        {
            // With useGUILayout off, Unity skips the layout pass for this component's OnGUI, so
            // the map drawing it calls cannot use GUILayout.
            useGUILayout = false;
        }
        private void OnGUI()
        {
            try
            {
                FefRealmMap.Draw();
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning("realm map: " + ex.Message);
            }
        }
    }

    /// <summary>§50 - the campaign picture: the story so far, where you are, where the next chapter is.</summary>
    public class FefCampaignWindow : MonoBehaviour
    {
        /// <summary>
        /// Tells other code whether the campaign window is open; it changes only through Toggle.
        /// </summary>
        public static bool Visible;
        private static FefCampaignWindow s_inst;
        /// <summary>
        /// Window position and size, kept between frames so a dragged window stays where it was
        /// put.
        /// </summary>
        private Rect m_rect = new Rect(80, 100, 620, 560);
        private Vector2 m_scroll;

        /// <summary>
        /// Creates the persistent window object on first use, then flips visibility and blocks or
        /// releases game input to match. A failure in BlockInput is ignored.
        /// </summary>
        public static void Toggle()
        {
            if (s_inst == null)
            {
                GameObject go = new GameObject("FEF_CampaignMap");
                DontDestroyOnLoad(go);
                s_inst = go.AddComponent<FefCampaignWindow>();
            }
            Visible = !Visible;
            try
            {
                GUIManager.BlockInput(Visible);
            }
            catch
            {
            }
        }
        private void Update()
        {
            // The window closes itself when the local player is gone or Escape is pressed. It goes
            // through Toggle so that input blocking is released.
            if (Visible && (Player.m_localPlayer == null || Input.GetKeyDown(KeyCode.Escape)))
            {
                Toggle();
            }
        }
        private void OnGUI()
        {
            if (!Visible)
            {
                return;
            }
            FefImgui.Ensure();
            // The matrix returned by FefImgui.Begin is handed back to End, so the drawing state
            // from before this window is restored.
            Matrix4x4 prev = FefImgui.Begin();
            // A fixed window id; GUI.Window returns the rect as moved by dragging.
            m_rect = GUI.Window(0x46454350, m_rect, Draw, "", FefImgui.Panel);
            FefImgui.End(prev);
        }
        private void Draw(int id)
        {
            RCampaign c = FefRealmPlus.Campaign;
            GUILayout.Label(FefLoc.L(c != null ? c.Name : "Campaign"), FefImgui.Title);
            if (c == null)
            {
                GUILayout.Label(FefLoc.L("No campaign is running (the DM starts one with fef campaign build <seed>). The places on this world:"), FefImgui.Small);
                m_scroll = GUILayout.BeginScrollView(m_scroll, GUILayout.Height(400));
                // Without a campaign, only places that FefWorldMap.Known accepts are listed; the
                // rest are only counted below.
                List<RealmRecord> places = FefRealm.Records.Where(FefWorldMap.Known).ToList();
                if (places.Count == 0)
                {
                    GUILayout.Label(FefLoc.L("None found yet."), FefImgui.Body);
                }
                foreach (RealmRecord r in places)
                {
                    // A place gets the you-are-here marker when the realm instance at the player's
                    // position has the same key, and it shows as done when flagged cleared.
                    DrawNode(r.Name + "  (level " + r.Level + ")" + (Player.m_localPlayer != null && FefRealm.InstanceAt(Player.m_localPlayer.transform.position)?.Key == r.Key ? "  <- you are here" : ""), FefWorldMap.Status(r), r.Key, true, FefRealmPlus.Has(r.Key, "cleared"));
                }
                int hidden = FefRealm.Records.Count - places.Count;
                if (hidden > 0)
                {
                    GUILayout.Label(FefLoc.L(hidden + " more place(s) you haven't found yet."), FefImgui.Small);
                }
                GUILayout.EndScrollView();
            }
            else
            {
                GUILayout.Label(FefLoc.L("The enemy: " + c.Villain), FefImgui.Header);
                try
                {
                    // Doom text is optional; any error from it is swallowed so the chapter list
                    // still draws.
                    if (FefDoom.Level > 0)
                    {
                        GUILayout.Label(FefLoc.L(FefDoom.Text()), FefImgui.Small);
                    }
                }
                catch
                {
                }
                m_scroll = GUILayout.BeginScrollView(m_scroll, GUILayout.Height(400));
                DrawNode("Hub: " + FefRealmPlus.RealmName(c.Hub), "Where the story starts. Rest, trade and take jobs here.", c.Hub, true, false);
                for (int i = 0; i < c.Chapters.Count; i++)
                {
                    RChapter ch = c.Chapters[i];
                    GUILayout.Label("      |", FefImgui.Small);
                    // A chapter is open once won or when its index is at or before c.Current. With
                    // Current at 2, chapters 0 to 2 show their goals; later ones read "Not yet
                    // discovered." and get no travel button.
                    bool open = ch.Done || i <= c.Current;
                    DrawNode(ch.Title + Tags(ch, i, c), open ? ch.Goal : "Not yet discovered.", ch.Realm, open, ch.Done);
                    if (open && ch.Subs != null)
                    {
                        foreach (RSubQuest q in ch.Subs)
                        {
                            GUILayout.Label(FefLoc.L("        " + FefSubQuests.Box(q)), FefImgui.Small);
                        }
                    }
                }
                GUILayout.EndScrollView();
            }
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(FefLoc.L("World map"), FefImgui.Button))
            {
                // The campaign window closes first, releasing input, before the world map opens.
                Toggle();
                FefWorldMap.Open(FefWorldMap.Mode.View);
            }
            // A missing config entry counts as enabled.
            if (FefJoinFriend.Enabled == null || FefJoinFriend.Enabled.Value)
            {
                if (GUILayout.Button(FefLoc.L("Join a friend"), FefImgui.Button))
                {
                    Toggle();
                    FefJoinFriend.Open();
                }
            }
            if (GUILayout.Button(FefLoc.L("Close"), FefImgui.Button))
            {
                Toggle();
            }
            GUILayout.EndHorizontal();
            // Only the top 30 pixels of the window act as the drag handle; the large width just
            // spans the whole title strip.
            GUI.DragWindow(new Rect(0, 0, 10000, 30));
        }

        public static string Tags(RChapter ch, int i, RCampaign c)
        {
            // The first tag is exclusive: passed by beats won, and won beats now. The saved, fell
            // and you-are-here tags are added after it.
            string t = FefRealmPlus.Has(ch.Realm, "skipped") ? "  (passed by)" : ch.Done ? "  (won)" : i == c.Current ? "  (now)" : "";
            if (FefRealmPlus.Has(ch.Realm, "saved"))
            {
                t += "  (saved)";
            }
            if (FefRealmPlus.Has(ch.Realm, "fell"))
            {
                t += "  (fell)";
            }
            Player p = Player.m_localPlayer;
            if (p != null)
            {
                FefRealmBuild.Instance here = FefRealm.InstanceAt(p.transform.position);
                if (here != null && here.Key == ch.Realm)
                {
                    t += "  <- you are here";
                }
            }
            return t;
        }
        private void DrawNode(string title, string text, string realm, bool open, bool done)
        {
            GUILayout.BeginVertical(FefImgui.Inset);
            GUILayout.BeginHorizontal();
            // A copy of the header style is tinted for each node (Good when done, Orange when
            // open, Dim otherwise), so the shared style is left unchanged.
            GUIStyle h = new GUIStyle(FefImgui.Header);
            h.normal.textColor = done ? FefImgui.Good : open ? FefImgui.Orange : FefImgui.Dim;
            GUILayout.Label(FefLoc.L(title), h);
            GUILayout.FlexibleSpace();
            // The travel button appears only for open, discovered realms, and a cost of zero or
            // less is shown as free. The text returned by Go becomes FefRealmPlus.LastMessage.
            if (open && FefRealmPlus.Discovered(realm) && GUILayout.Button(FefLoc.L(FefRealmTravel.Cost(realm, false) <= 0 ? "Travel (free)" : "Travel (" + FefRealmTravel.Cost(realm, false) + ")"), FefImgui.Button))
            {
                FefRealmPlus.LastMessage = FefRealmTravel.Go(realm, false);
            }
            GUILayout.EndHorizontal();
            GUILayout.Label(FefLoc.L(text), FefImgui.Small);
            GUILayout.EndVertical();
        }
    }
}
