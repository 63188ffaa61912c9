/*
 * Opens a single persistent parchment window describing another player the local player is
 * hovering over. TryOpenForHover creates the host object on first use and sets the target. Update
 * clears the target when the local player is gone, more than 15 units away, presses Esc, or
 * presses the log key after opening. OnGUI rebuilds the text every frame from race, class,
 * subclass, multiclass, level, background, alignment and title lookups, so it tracks live changes.
 * FairyCompat builds a GUID-sorted report of loaded BepInEx plugins, with notes from a watch list,
 * and logs it at startup.
 */
using System.Text;
using UnityEngine;

// Inspect: a parchment window with the hovered player's race, class, multiclass, level, background, alignment and title.
namespace FairyRace
{
    public class FairyInspect : MonoBehaviour
    {
        /// <summary>
        /// One instance is reused for every inspection; only _target changes, and a null target
        /// means the window is closed.
        /// </summary>
        private static FairyInspect s_inst;
        private Player _target;
        /// <summary>
        /// Frame of opening, used so the log-key close only counts from two frames later.
        /// </summary>
        private int _openedFrame;

        public static bool IsOpen => s_inst != null && s_inst._target != null;

        public static bool TryOpenForHover()
        {
            Player local = Player.m_localPlayer;
            object hovered = local != null ? local.GetHoverCreature() : null;
            // Hovering nothing, a non-player or yourself returns false and leaves any open window
            // as it is.
            if (!(hovered is Player p) || p == null || p == local)
            {
                return false;
            }
            if (s_inst == null)
            {
                GameObject go = new GameObject("FairyInspect");
                // Survives scene loads, so the cached instance stays valid and is not created
                // twice.
                DontDestroyOnLoad(go);
                s_inst = go.AddComponent<FairyInspect>();
            }
            s_inst._target = p;
            s_inst._openedFrame = Time.frameCount;
            return true;
        }

        private void Update()
        {
            if (_target == null)
            {
                return;
            }
            Player local = Player.m_localPlayer;
            // The log key only closes the window once more than one frame has passed since
            // opening, so a press during the opening frame is not taken as a close.
            if (local == null || Vector3.Distance(local.transform.position, _target.transform.position) > 15f
                || FefEscGuard.Pressed() || (FairyProgression.LogKey != null
                && FefKeys.Down(FairyProgression.LogKey.Value.MainKey) && Time.frameCount > _openedFrame + 1))
            {
                // Closing only clears the target; the GameObject and component stay for the next
                // TryOpenForHover.
                _target = null;
            }
        }

        private static GUIStyle s_box;
        private static GUIStyle s_h;
        private static GUIStyle s_t;

        private void OnGUI()
        {
            // The skin is applied every GUI pass, even while the window is closed.
            FefImguiSkin.Use();
            if (_target == null)
            {
                return;
            }
            // Styles are built lazily here because GUI.skin can only be used inside OnGUI; they
            // are static and reused after the first build.
            if (s_box == null)
            {
                s_box = new GUIStyle(GUI.skin.box) { fontSize = 16, alignment = UnityEngine.TextAnchor.UpperLeft, wordWrap = true,
                    padding = new RectOffset(12, 12, 10, 10) };
                s_h = new GUIStyle(GUI.skin.label) { fontSize = 20, fontStyle = FontStyle.Bold };
                s_h.normal.textColor = new Color(0.910f, 0.690f, 0.290f);
                s_t = new GUIStyle(GUI.skin.label) { fontSize = 16, wordWrap = true };
            }
            Player p = _target;
            StringBuilder sb = new StringBuilder();
            string race = Race.Get(p);
            string cls = PlayerClass.Get(p);
            string mc = FairyMulticlass.Get(p);
            RaceDef rd = string.IsNullOrEmpty(race) ? null : RaceDefs.Get(race);
            // No race id shows as "Human"; a race id with no RaceDef shows as the raw id.
            string raceName = string.IsNullOrEmpty(race) ? "Human" : (rd != null ? Localization.instance.Localize(rd.DisplayNameToken) : race);
            sb.AppendLine("Race: " + raceName);
            SubclassDef sd = SubclassDefs.Get(Subclass.GetStored(p));
            // The subclass is shown only when it belongs to the current primary class, so a stored
            // subclass of another class is hidden.
            string sub = (sd != null && sd.ClassId == cls) ? " (" + sd.Name + ")" : "";
            sb.AppendLine("Class: " + (string.IsNullOrEmpty(cls) ? "none" : cls + sub)
                + (string.IsNullOrEmpty(mc) ? "" : " / " + mc));
            sb.AppendLine("Level: " + PlayerLevel.Level(p));
            string bg = FairyBackgrounds.Get(p);
            if (!string.IsNullOrEmpty(bg))
            {
                sb.AppendLine("Background: " + bg);
            }
            sb.AppendLine("Alignment: " + FefAlignment.Title(FefAlignment.Get(p)));
            string ti = FairyTitles.DisplayFor(p);
            if (!string.IsNullOrEmpty(ti))
            {
                sb.AppendLine("Title: " + ti);
            }
            // PushGui returns the current GUI matrix, which is restored after drawing so later
            // IMGUI drawing is not affected by it.
            float ox, s; UnityEngine.Matrix4x4 save = FefAccessibility.PushGui(out ox, out s);
            Rect r = new Rect(ox - 380f, s * 0.25f, 340f, 255f);
            FairyGuiScale.Backdrop(r);
            GUILayout.BeginArea(r, s_box);
            GUILayout.Label(FefLoc.L(p.GetPlayerName()), s_h);
            GUILayout.Label(FefLoc.L(sb.ToString()), s_t);
            GUILayout.Label(FefLoc.L("(Esc to close)"), s_t);
            GUILayout.EndArea();
            UnityEngine.GUI.matrix = save;
        }
    }

    // Report of the loaded plugins, with notes for mods known to interact with our systems.
    public static class FairyCompat
    {
        public class Known { public string Guid; public string Name; public string Note; }

        /// <summary>
        /// Entries match loaded plugins by exact GUID; an entry with an empty Note adds nothing to
        /// its plugin's line.
        /// </summary>
        public static readonly Known[] Watch = new Known[]
        {
            new Known { Guid = "randyknapp.mods.epicloot", Name = "Epic Loot", Note = "Magic item effects stack with ours." },
            new Known { Guid = "org.bepinex.plugins.valheim_plus", Name = "Valheim Plus", Note = "Its stamina/carry tweaks stack with race bonuses." },
            new Known { Guid = "Azumatt.AzuCraftyBoxes", Name = "AzuCraftyBoxes", Note = "Crafting from chests and from the Bag of Holding both work; counts may show both." },
            new Known { Guid = "aedenthorn.CraftFromContainers", Name = "Craft From Containers", Note = "Crafting from chests and from the Bag of Holding both work." },
            new Known { Guid = "org.bepinex.plugins.creaturelevelcontrol", Name = "Creature Level & Loot Control", Note = "Stronger creatures make bounties harder." },
            new Known { Guid = "shudnal.Seasons", Name = "Seasons", Note = "" },
            new Known { Guid = "Azumatt.AzuExtendedPlayerInventory", Name = "Extended Player Inventory", Note = "" },
            new Known { Guid = "Azumatt.AzuAntiCheat", Name = "AzuAntiCheat", Note = "Add Fifth Edition Fantasy to its allowed list on servers." },
            new Known { Guid = "com.odinplus.potionsplus", Name = "Potions Plus", Note = "" },
            new Known { Guid = "WackyMole.WackysDatabase", Name = "Wacky's Database", Note = "" },
            new Known { Guid = "Therzie.Warfare", Name = "Warfare", Note = "" },
            new Known { Guid = "Therzie.Monstrum", Name = "Monstrum", Note = "New creatures don't appear in bounties." },
            new Known { Guid = "org.bepinex.plugins.jewelcrafting", Name = "Jewelcrafting", Note = "" },
            new Known { Guid = "org.bepinex.plugins.backpacks", Name = "Backpacks", Note = "" },
            new Known { Guid = "com.jotunn.jotunn", Name = "Jotunn", Note = "Required." },
        };

        public static string Report()
        {
            StringBuilder sb = new StringBuilder();
            // BepInEx's table of loaded plugins, keyed by GUID.
            var all = BepInEx.Bootstrap.Chainloader.PluginInfos;
            sb.AppendLine("Loaded plugins (" + all.Count + "):");
            // Sorting by GUID keeps the report order the same from run to run.
            foreach (var kv in System.Linq.Enumerable.OrderBy(all, k => k.Key))
            {
                var md = kv.Value.Metadata;
                Known w = System.Linq.Enumerable.FirstOrDefault(Watch, k => k.Guid == kv.Key);
                sb.AppendLine("  " + md.Name + " " + md.Version + " [" + kv.Key + "]"
                    + ((w != null && !string.IsNullOrEmpty(w.Note)) ? " - " + w.Note : ""));
            }
            return sb.ToString();
        }

        public static void LogAtStartup()
        {
            // Any exception while building the report becomes a logged warning instead of
            // propagating into startup.
            try { Jotunn.Logger.LogInfo("FairyCompat: " + Report()); }
            catch (System.Exception ex) { Jotunn.Logger.LogWarning("FairyCompat: " + ex.Message); }
        }
    }
}
