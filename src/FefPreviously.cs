/*
 * Shows a timed recap card of the running campaign after the local player spawns. A Harmony
 * postfix on Player.OnSpawned stamps the spawn time on one persistent component. Its Update waits
 * 9 to 60 seconds for a quiet moment and then calls Show once. Show builds the text and sets a
 * 16-second deadline that OnGUI draws against. A second postfix forwards completed chapters to the
 * story module.
 */
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    /// <summary>Recap on world entry of story, prophecy, choices and objectives.</summary>
    public class FefPreviously : MonoBehaviour
    {
        /// <summary>
        /// -1 means no spawn has been seen yet, so Update stays idle until OnSpawned sets it.
        /// </summary>
        private float m_spawnedAt = -1f;
        private static FefPreviously s_inst;
        /// <summary>
        /// Time.time until which OnGUI draws the card; setting it to 0 hides the card at once.
        /// </summary>
        private static float s_until;
        private static string s_title = "", s_body = "";
        public static string LastText = "";
        private static GUIStyle s_h, s_t;
        /// <summary>
        /// Set once the card has been shown or skipped for this spawn; OnSpawned clears it so each
        /// spawn gets one chance.
        /// </summary>
        private bool m_shown;

        /// <summary>
        /// Creates the single host object on first use and keeps it across scene loads, so the
        /// timer and flags survive them.
        /// </summary>
        public static void Ensure()
        {
            if (s_inst == null)
            {
                var go = new GameObject("FEF_Previously");
                Object.DontDestroyOnLoad(go);
                s_inst = go.AddComponent<FefPreviously>();
            }
        }

        public static void OnSpawned()
        {
            Ensure();
            s_inst.m_spawnedAt = Time.time;
            s_inst.m_shown = false;
        }

        /// <summary>
        /// Returns null with an empty title when there is no campaign or it has no chapters.
        /// Otherwise it builds one line each for progress, the next prophecy line if any, recent
        /// choices, and the current chapter or completion.
        /// </summary>
        public static string Build(out string title)
        {
            RCampaign c = FefRealmPlus.Campaign;
            title = "";
            if (c == null || c.Chapters == null || c.Chapters.Count == 0) return null;
            title = "Previously on " + c.Name + "...";
            var sb = new StringBuilder();
            var won = c.Chapters.Where(x => x.Done).ToList();
            if (won.Count == 0)
                sb.AppendLine("The story has only begun. " +
                              (string.IsNullOrEmpty(c.Villain) ? "" : "Rumours speak of " + c.Villain + "."));
            else
            {
                var last = won.Last();
                sb.AppendLine("Chapters won: " + won.Count + " of " + c.Chapters.Count + ". Last: " +
                              last.Title + " at " + FefRealmPlus.RealmName(last.Realm) + ".");
            }
            var prophecy = FefProphecy.NextLine(c);
            if (prophecy != null) sb.AppendLine("The prophecy: \"" + prophecy + "\"");
            var choices = FefStory.Choices();
            if (choices.Count > 0)
                sb.AppendLine("Choices: " + string.Join("; ", choices.Skip(System.Math.Max(0, choices.Count - 3))));
            // A Current at or beyond the chapter count is reported as the campaign being complete.
            if (c.Current < c.Chapters.Count)
            {
                var ch = c.Chapters[c.Current];
                sb.AppendLine("Now: " + ch.Title + " - " + ch.Goal + " (" + FefRealmPlus.RealmName(ch.Realm) + ")");
            }
            else sb.AppendLine("The campaign is complete." +
                               (string.IsNullOrEmpty(c.Villain) ? "" : " " + c.Villain + " is defeated."));
            return sb.ToString().TrimEnd();
        }

        /// <summary>Pops the recap card.</summary>
        public static string Show(bool force)
        {
            // Each call rebuilds the text and restarts the 16-second window. It returns the card
            // text, or a notice when no campaign is running.
            string text = Build(out string title);
            if (text == null) return "No campaign is running.";
            s_title = title; s_body = text; s_until = Time.time + 16f;
            LastText = title + "\n" + text;
            return LastText;
        }

        private void Update()
        {
            Player p = Player.m_localPlayer;
            if (p == null || m_shown || m_spawnedAt < 0f) return;
            // A disabled recap setting marks this spawn as handled, so it is not retried.
            if (FefStory.PreviouslyCard != null && !FefStory.PreviouslyCard.Value)
            {
                m_shown = true;
                return;
            }
            float age = Time.time - m_spawnedAt;
            if (age < 9f) return;
            // After a minute without a quiet moment, the recap is dropped for this spawn.
            if (age > 60f) { m_shown = true; return; }
            if (p.IsDead() || InventoryGui.IsVisible() || Menu.IsVisible() ||
                (Minimap.instance != null && Minimap.instance.m_mode == Minimap.MapMode.Large)) return;
            // With no campaign loaded yet, the card keeps waiting until the 60-second cutoff.
            if (FefRealmPlus.Campaign == null) return;
            m_shown = true;
            // During self-tests the recap is used up but not displayed.
            if (!FairySelfTest.Running) Show(false);
        }

        /// <summary>
        /// With GUILayout off, OnGUI skips the layout pass and runs only for the events handled
        /// below.
        /// </summary>
        private void Awake() { useGUILayout = false; }

        private void OnGUI()
        {
            if (Time.time > s_until || string.IsNullOrEmpty(s_body) || Player.m_localPlayer == null) return;
            // Escape zeroes the deadline, which ends the card immediately.
            if (Input.GetKeyDown(KeyCode.Escape)) { s_until = 0f; return; }
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            FefImgui.Ensure();
            var prev = FefImgui.Begin();
            if (s_h == null)
            {
                s_h = new GUIStyle(GUI.skin.label) { fontSize = 22, alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
                s_t = new GUIStyle(GUI.skin.label) { fontSize = 15, alignment = TextAnchor.UpperCenter, wordWrap = true };
            }
            // Alpha fades out over the last 1.5 seconds. At 0.75 s left it is 0.5, and before that
            // it stays at 1.
            float a = Mathf.Clamp01((s_until - Time.time) / 1.5f);
            float W = FefImgui.W;
            float w = Mathf.Min(760f, W - 40f);
            // Height is 70 for the title and margins plus the wrapped body at the inner width, so
            // a long recap grows the card downward from y 150.
            float h = 70f + s_t.CalcHeight(new GUIContent(s_body), w - 40f);
            var r = new Rect(W / 2f - w / 2f, 150f, w, h);
            GUI.color = new Color(0.08f, 0.06f, 0.04f, 0.86f * a);
            GUI.DrawTexture(r, FefImgui.White);
            // Orange bars, each 2 pixels high, edge the top and bottom of the dark panel.
            GUI.color = new Color(1f, 0.63f, 0.24f, 0.9f * a);
            GUI.DrawTexture(new Rect(r.x, r.y, r.width, 2f), FefImgui.White);
            GUI.DrawTexture(new Rect(r.x, r.yMax - 2f, r.width, 2f), FefImgui.White);
            GUI.color = new Color(1f, 1f, 1f, a);
            s_h.normal.textColor = FefImgui.Orange;
            s_t.normal.textColor = FefImgui.Beige;
            GUI.Label(new Rect(r.x, r.y + 8f, r.width, 34f), FefLoc.L(s_title), s_h);
            GUI.Label(new Rect(r.x + 20f, r.y + 48f, r.width - 40f, h - 50f), FefLoc.L(s_body), s_t);
            // Resets the color so that later GUI drawing is not tinted or faded.
            GUI.color = Color.white;
            FefImgui.End(prev);
        }
    }

    [HarmonyPatch(typeof(Player), "OnSpawned")]
    public static class FefPreviously_Spawn_Patch
    {
        static void Postfix(Player __instance)
        {
            // Only the local player's spawn starts the recap timer.
            if (__instance == Player.m_localPlayer) FefPreviously.OnSpawned();
        }
    }

    [HarmonyPatch(typeof(FefRealmPlus), "CompleteChapter")]
    public static class FefStory_Chapter_Patch
    {
        static void Postfix(int i)
        {
            // Story errors are logged as warnings and swallowed, so they do not propagate out of
            // CompleteChapter.
            try { FefStory.OnChapterDone(i); } catch (System.Exception e) { Jotunn.Logger.LogWarning("fef story: " + e.Message); }
        }
    }
}
