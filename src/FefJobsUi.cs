/*
 * Draws the Jobs page of a companion's window with Unity's immediate-mode GUI, so Draw runs again
 * on every GUI pass. Draw edits a copy of the companion's job config; the section helpers change
 * that copy and raise a shared changed flag through ref parameters. Only at the end is the copy
 * saved, and the worker is restarted when a job choice or a loaded preset changed. Picking,
 * building or opening a chest is only recorded during layout and started after the scroll view
 * closes, and then Draw returns true. The static fields keep scroll position, typed text and
 * messages between passes, and every companion shares them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Jotunn.Managers;

namespace FairyRace
{
    /// <summary>
    /// The Jobs tab: what the companion is put to when it is off your team. Day job, night shift
    /// and the chest it works around, the chores, the stock levels, fetch lists and presets.
    /// </summary>
    public static class FefJobsUi
    {
        /// <summary>
        /// Kept between passes because the whole page is rebuilt on each GUI call; without it the
        /// scroll view would jump back to the top.
        /// </summary>
        private static Vector2 s_scroll;
        /// <summary>
        /// Width of one of the two columns; Draw resets it from the window width before any helper
        /// reads it, so 250 only stands until the first Draw.
        /// </summary>
        private static float s_col = 250f;
        /// <summary>
        /// Typed fetch-line text and the last Add message; both persist across passes until Add
        /// succeeds or prints a new message.
        /// </summary>
        private static string s_fetchText = "";
        private static string s_fetchMsg = "";
        /// <summary>
        /// Preset name being typed and the last save, load or delete message, kept the same way as
        /// the fetch text.
        /// </summary>
        private static string s_presetName = "";
        private static string s_presetMsg = "";
        /// <summary>
        /// Name of the preset whose Delete was clicked once and now waits for a second click; null
        /// when none is armed.
        /// </summary>
        private static string s_confirmDelete;
        /// <summary>
        /// Button order for the day picker, Follow first; Pick lays these out three to a row.
        /// </summary>
        private static readonly HireJob[] s_dayOrder = { HireJob.Follow, HireJob.Farm, HireJob.Base,
            HireJob.Guard, HireJob.Fetch, HireJob.Earthwork };
        /// <summary>
        /// Night order puts Guard first and Follow last; Pick adds "No night shift" ahead of all of
        /// them.
        /// </summary>
        private static readonly HireJob[] s_nightOrder = { HireJob.Guard, HireJob.Base, HireJob.Farm,
            HireJob.Fetch, HireJob.Earthwork, HireJob.Follow };

        /// <summary>
        /// Cached wrapped copies of the shared button styles, built on first use.
        /// </summary>
        private static GUIStyle s_tog;
        private static GUIStyle s_bigTog;

        private static GUIStyle TogStyle
        {
            get
            {
                // The copy is made only once the shared style exists; until then the unwrapped
                // shared style is returned. Copying turns on word wrap for long toggle labels
                // without touching the shared style.
                if (s_tog == null && FefImgui.Button != null) s_tog = new GUIStyle(FefImgui.Button) { wordWrap = true };
                return s_tog ?? FefImgui.Button;
            }
        }
        private static GUIStyle BigTog
        {
            get
            {
                // Same lazy copy for the big style, which marks the selected option in pickers.
                if (s_bigTog == null && FefImgui.BigButton != null) s_bigTog = new GUIStyle(FefImgui.BigButton) { wordWrap = true };
                return s_bigTog ?? FefImgui.BigButton;
            }
        }

        /// <summary>Two toggles side by side (the right one is optional, for last rows).</summary>
        private static void Pair(ref bool a, string la, ref bool b, string lb, ref bool changed)
        {
            GUILayout.BeginHorizontal();
            // With no right label the left toggle spans both columns plus the 4 px gap, e.g. 250 *
            // 2 + 4 = 504 when the column is 250.
            bool na = GUILayout.Toggle(a, FefLoc.L(la), TogStyle, GUILayout.Width(lb == null ? s_col * 2f + 4f : s_col), GUILayout.MinHeight(32f));
            // The flag is only ever set to true, so one flag gathers edits from every toggle drawn
            // in a pass.
            if (na != a) { a = na; changed = true; }
            if (lb != null)
            {
                bool nb = GUILayout.Toggle(b, FefLoc.L(lb), TogStyle, GUILayout.Width(s_col), GUILayout.MinHeight(32f));
                if (nb != b) { b = nb; changed = true; }
            }
            GUILayout.EndHorizontal();
        }
        /// <summary>
        /// The dummy fills the unused right slot; the null label keeps it from being drawn, so it
        /// is never changed.
        /// </summary>
        private static void One(ref bool a, string label, ref bool changed) { bool dummy = false; Pair(ref a, label, ref dummy, null, ref changed); }

        /// <summary>A picker over every job (day, or day plus "no night shift").</summary>
        private static int Pick(int current, bool night)
        {
            // Keys are job values cast to int, plus -1 for no night shift, so the result can go
            // straight into Job or NightJob.
            List<KeyValuePair<int, string>> opts = new List<KeyValuePair<int, string>>();
            if (night) opts.Add(new KeyValuePair<int, string>(-1, "No night shift"));
            foreach (HireJob j in night ? s_nightOrder : s_dayOrder)
                opts.Add(new KeyValuePair<int, string>((int)j, FefJobs.JobName(j)));
            int val = current;
            // Three buttons share the two columns minus gaps, e.g. (250 * 2 - 8) / 3 = 164 px
            // each.
            float third = Mathf.Floor((s_col * 2f - 8f) / 3f);
            for (int i = 0; i < opts.Count; i += 3)
            {
                GUILayout.BeginHorizontal();
                for (int k = i; k < Mathf.Min(opts.Count, i + 3); k++)
                {
                    // A toggle returns its new state; clicking the selected one returns false and
                    // is ignored, so the row acts like radio buttons and cannot be left empty.
                    // Without a click the current value is returned.
                    bool on = current == opts[k].Key;
                    if (GUILayout.Toggle(on, FefLoc.L(opts[k].Value), on ? BigTog : TogStyle, GUILayout.Width(third), GUILayout.MinHeight(36f)) && !on) val = opts[k].Key;
                }
                GUILayout.EndHorizontal();
            }
            return val;
        }

        /// <summary>
        /// Plain English text; callers run it through FefLoc.L. Follow and any other value fall to
        /// the default line.
        /// </summary>
        private static string Describe(HireJob j)
        {
            switch (j)
            {
                case HireJob.Farm: return "Gathers everything it can around its chest, empties its pack into the chest, and waits there when the area is clear or the chest is full.";
                case HireJob.Base: return "Looks after the base around its chest: fires, kilns, smelters, cooking, fermenters, honey, sap and crops, and puts things away.";
                case HireJob.Guard: return "Walks rounds around its chest and fights anything hostile that comes close. When the base is attacked it warns you and wakes anyone asleep nearby.";
                case HireJob.Fetch: return "Keeps a list of items topped up in your pack or in a chest, taken from the chests around its chest. It can craft what's missing.";
                case HireJob.Earthwork: return "Carries out the plans you draw with the Groundwright's Rod within its range: digs, raises, levels and slopes the ground, paints it, and clears debris into its chest. It needs the right tools (a pickaxe, a hoe, a cultivator, an axe) and stone where the ground goes up - taken from its chest first, then its pack.";
                default: return "Travels and fights with you.";
            }
        }

        /// <summary>Page 3: the job. Returns true if a chest is to be picked, built or opened (the window gives way).</summary>
        public static bool Draw(FefHireling h, Rect rect)
        {
            // With no worker there is nothing to drive, so nothing is drawn and no action is
            // requested.
            FefCompanionWorker worker = h.Worker;
            if (worker == null) return false;
            // A null setting counts as on; only an explicit false hides the page.
            if (FefJobs.Enabled != null && !FefJobs.Enabled.Value)
            {
                GUILayout.Label(FefLoc.L("Companion jobs are turned off on this server ([3 Companions] Jobs)."), FefImgui.Body);
                return false;
            }

            // Every edit goes to this copy, and h.Job is replaced only through SaveJob at the end,
            // and only when something changed.
            JobConfig cfg = h.Job.Copy();
            bool changed = false;
            // reassign marks edits to the job itself (day, night or preset), which also restart
            // the worker; plain option edits only save.
            bool reassign = false;
            int want = 0;           // 1 = choose chest, 2 = choose fetch chest
            bool rebuild = false;
            bool openHis = false;
            // Column width follows the window, e.g. a 610 px rect gives (610 - 110) / 2 = 250,
            // never below 150; full is then 504.
            s_col = Mathf.Max(150f, Mathf.Floor((rect.width - 110f) / 2f));
            float full = s_col * 2f + 4f;

            // Scroll height is the window height less 215, at least 160, e.g. 600 gives 385.
            s_scroll = GUILayout.BeginScrollView(s_scroll, false, false, GUILayout.Height(Mathf.Max(160f, rect.height - 215f)));

            // ---- The day job ----
            GUILayout.Label(FefLoc.L(cfg.HasNight ? "Day job" : "Job"), FefImgui.Header);
            // Pick returns the current value unless another button was clicked, so this only fires
            // on a real choice.
            int pick = Pick((int)cfg.Job, false);
            if (pick != (int)cfg.Job) { cfg.Job = (HireJob)pick; changed = reassign = true; }
            GUILayout.Label(FefLoc.L(Describe(cfg.Job)), FefImgui.Small, GUILayout.Width(full));

            // ---- Night shift ----
            GUILayout.Space(6f);
            GUILayout.Label(FefLoc.L("Night shift"), FefImgui.Header);
            GUILayout.Label(FefLoc.L("Give it a different job from dusk to dawn. It swaps by itself as the light changes."),
                FefImgui.Small, GUILayout.Width(full));
            // NightJob is an int, so -1 can stand for no night shift.
            int nightPick = Pick(cfg.NightJob, true);
            if (nightPick != cfg.NightJob) { cfg.NightJob = nightPick; changed = reassign = true; }
            if (cfg.HasNight)
                GUILayout.Label(FefLoc.L("At night: " + Describe((HireJob)cfg.NightJob)), FefImgui.Small, GUILayout.Width(full));

            // The shift is read once here, so the status line and chore sections agree for this
            // pass.
            bool night = FefJobs.IsNight();
            HireJob current = cfg.Current(night);
            // True if either shift is anything but Follow; only then are the chest, range, status
            // and reports parts drawn.
            bool working = cfg.Job != HireJob.Follow || (cfg.HasNight && cfg.NightJob != (int)HireJob.Follow);

            # region Base of operations
            if (working)
            {
                GUILayout.Space(6f);
                GUILayout.Label(FefLoc.L("Chest and range"), FefImgui.Header);
                Player player = Player.m_localPlayer;
                // The chest counts as their own only if the companion has a chest, the config has
                // one, and the chest recorded on its ZDO is the configured one.
                bool own = FefCompanionChest.HasChest(h) && cfg.HasChest
                    && FefCompanionChest.CurrentChest(h.View.GetZDO()) == cfg.Chest;
                // Distance is whole metres from the local player to the saved chest position;
                // without a player or chest only a full stop is added.
                string dist = player != null && cfg.HasChest
                    ? ", " + Mathf.RoundToInt(Vector3.Distance(player.transform.position, cfg.ChestPos)) + " m from you." : ".";
                GUILayout.Label(FefLoc.L(!cfg.HasChest ? "No chest yet - build them one (or pick a chest)."
                    : (own ? "Their own chest" + dist : "A chest you picked" + dist + " Build them their own to keep their haul with them.")),
                    FefImgui.Body, GUILayout.Width(full));
                GUILayout.BeginHorizontal();
                // Three equal buttons across the full width, e.g. (504 - 8) / 3 = 165 px.
                float wb = Mathf.Floor((full - 8f) / 3f);
                if (GUILayout.Button(FefLoc.L(FefCompanionChest.HasChest(h) ? "Rebuild their chest" : "Build their chest"), TogStyle, GUILayout.Width(wb), GUILayout.MinHeight(36f)))
                    rebuild = true;
                // GUI.enabled is global, so it is set back to true at once; otherwise every later
                // control on the page would be greyed out too.
                GUI.enabled = FefCompanionChest.HasChest(h);
                if (GUILayout.Button(FefLoc.L("Open their chest"), TogStyle, GUILayout.Width(wb), GUILayout.MinHeight(36f)))
                    openHis = true;
                GUI.enabled = true;
                if (GUILayout.Button(FefLoc.L(cfg.HasChest ? "Pick another chest" : "Pick a chest"), TogStyle, GUILayout.Width(wb), GUILayout.MinHeight(36f)))
                    want = 1;
                GUILayout.EndHorizontal();
                if (FefCompanionChest.Prefab != null)
                    GUILayout.Label(FefLoc.L("Their chest costs " + FefCompanionChest.CostText() + ". Building it again moves it; what's inside is kept with them and never lost."), FefImgui.Small, GUILayout.Width(full));
                GUILayout.Label(FefLoc.L("How far from the chest it works (a guard walks its rounds this far out)."),
                    FefImgui.Small, GUILayout.Width(full));
                GUILayout.BeginHorizontal();
                // Range runs from 5 to 60 m; the label shows the slider's value rounded.
                float rg = GUILayout.HorizontalSlider(cfg.Range, 5f, 60f, FefImgui.SliderTrack, FefImgui.SliderThumb, GUILayout.Width(full - 84f));
                GUILayout.Label(FefLoc.L(Mathf.RoundToInt(rg).ToString() + " m"), FefImgui.Value, GUILayout.Width(70f), GUILayout.Height(26f));
                GUILayout.EndHorizontal();
                // A write needs more than half a metre of movement and stores the rounded value,
                // so float noise never marks a change: from 20, a slider at 20.3 saves nothing,
                // 20.6 saves 21.
                if (Mathf.Abs(rg - cfg.Range) > 0.5f) { cfg.Range = Mathf.Round(rg); changed = true; }

                // Status
                GUILayout.Space(4f);
                // Only with a night shift does the line name the shift and its job.
                string label = cfg.HasNight ? "Now (" + (night ? "night" : "day") + ", " + FefJobs.JobWord(current) + "): " : "Now: ";
                // Order: an off shift on Follow wins, then the worker's own status, then a
                // fallback based on whether a chest is set.
                string stat = current == HireJob.Follow ? "off shift - with you"
                    : (!string.IsNullOrEmpty(worker.Status) ? worker.Status : cfg.HasChest ? "getting started" : "waiting for a chest");
                GUILayout.Label(FefLoc.L(label + stat), FefImgui.Body, GUILayout.Width(full));
                // The button only appears while the worker is waiting, and Restart runs at once
                // rather than with the end-of-pass save.
                if (worker.Waiting && GUILayout.Button(FefLoc.L("Start again"), TogStyle, GUILayout.Width(206f), GUILayout.MinHeight(34f)))
                    worker.Restart();
            }
            #endregion

            # region This shift's chores
            // Each chore section appears when the config reports it uses that job; the fetch
            // section's chest button is turned into a fetch-chest request.
            if (cfg.Uses(HireJob.Farm)) DrawFarm(cfg, worker, ref changed, full);
            if (cfg.Uses(HireJob.Base)) DrawBase(cfg, worker, ref changed, full);
            if (cfg.Uses(HireJob.Guard)) DrawGuard(cfg, h, ref changed, full);
            if (cfg.Uses(HireJob.Fetch) && DrawFetch(cfg, worker, ref changed, full)) want = 2;
            // Earthwork gets no changed flag, so nothing it does sets changed here.
            if (cfg.Uses(HireJob.Earthwork)) FefEarthwork.DrawSection(h, cfg, full);

            if (working)
            {
                GUILayout.Space(6f);
                GUILayout.Label(FefLoc.L("Reports"), FefImgui.Header);
                // These two bools are edited in place on the copy through ref.
                One(ref cfg.Reports, "Tell me how the work is going", ref changed);
                One(ref cfg.FollowWhenDone, "Follow me when done", ref changed);
                GUILayout.Label(FefLoc.L("Once a farm area is clear (without \"Keep going\") or the earthwork is finished, it comes back to you. With a night shift, only that shift ends."),
                    FefImgui.Small, GUILayout.Width(full));
                GUILayout.Label(FefLoc.L("A short line when the chest is full, the area is clear, it needs better tools, or a shift starts."),
                    FefImgui.Small, GUILayout.Width(full));
                GUILayout.Label(FefLoc.L("Pick Follow me (or press Take them back) to have it travel with you again. It still helps downed allies up while working."),
                    FefImgui.Small, GUILayout.Width(full));
            }
            #endregion

            // ---- Presets ----
            JobConfig loaded = DrawPresets(cfg, full);
            // A loaded preset replaces the whole copy, so edits made earlier in this pass are
            // dropped; it counts as a job change and restarts the worker.
            if (loaded != null) { cfg = loaded; changed = reassign = true; }

            // The scroll view is closed before any action below, so the early returns never leave
            // the layout open.
            GUILayout.EndScrollView();

            if (changed)
            {
                // A custom job replaces simple hold-and-report (day and night).
                if (cfg.Job != HireJob.Follow || (cfg.HasNight && cfg.NightJob != (int)HireJob.Follow))
                {
                    HireSettings s = h.Settings;
                    if (s.Stay) { s.Stay = false; h.SaveSettings(s); }
                }
                // Saved before any chest action starts, so the action sees the new orders.
                h.SaveJob(cfg);
                if (reassign) worker.Restart();
            }
            // Only one action per pass: picking a chest beats rebuilding, which beats opening.
            if (want != 0)
            {
                // true asks for the fetch target chest, false for the base chest.
                FefJobs.BeginAssign(h, want == 2);
                return true;
            }
            if (rebuild)
            {
                // The window is closed first so placement or the chest's own window can take over;
                // returning true tells the caller it gave way.
                FefHirelingWindow.Close();
                FefCompanionChest.BeginPlace(h);
                return true;
            }
            if (openHis)
            {
                FefHirelingWindow.Close();
                FefCompanionChest.Open(h, Player.m_localPlayer);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Six gather toggles in pairs plus "Keep going"; the tools line comes from the worker.
        /// </summary>
        private static void DrawFarm(JobConfig cfg, FefCompanionWorker w, ref bool changed, float full)
        {
            GUILayout.Space(6f);
            GUILayout.Label(FefLoc.L("Farm: what to gather"), FefImgui.Header);
            GUILayout.Label(FefLoc.L(w.ToolsText()), FefImgui.Small, GUILayout.Width(full));
            Pair(ref cfg.Trees, "Trees and logs", ref cfg.Rocks, "Rocks and ore", ref changed);
            Pair(ref cfg.Pickables, "Pickables", ref cfg.Bushes, "Clear bushes", ref changed);
            Pair(ref cfg.Hunt, "Hunt animals", ref cfg.Ground, "Loose items", ref changed);
            One(ref cfg.KeepGoing, "Keep going as things regrow", ref changed);
            GUILayout.Label(FefLoc.L("Without it, it waits by the chest for orders once the area is clear. Berry bushes are picked, never cut down. Anything its best axe or pickaxe can't break is skipped."),
                FefImgui.Small, GUILayout.Width(full));
        }

        private static void DrawBase(JobConfig cfg, FefCompanionWorker w, ref bool changed, float full)
        {
            GUILayout.Space(6f);
            GUILayout.Label(FefLoc.L("Maintain base: chores"), FefImgui.Header);
            GUILayout.Label(FefLoc.L("Every chest in range is the base's storage."), FefImgui.Small, GUILayout.Width(full));
            // Eight chore toggles, two per row, all edited in place on the copy.
            Pair(ref cfg.Fires, "Fires and torches", ref cfg.Kilns, "Kilns (plain wood only)", ref changed);
            Pair(ref cfg.Smelters, "Smelters and furnaces", ref cfg.Cooking, "Cooking", ref changed);
            Pair(ref cfg.Collect, "Mead, honey and sap", ref cfg.Crops, "Harvest and replant crops", ref changed);
            Pair(ref cfg.Repair, "Repair gear", ref cfg.Sort, "Sort chests (one kind per chest)", ref changed);

            GUILayout.Space(6f);
            GUILayout.Label(FefLoc.L("Stock levels"), FefImgui.Header);
            GUILayout.Label(FefLoc.L("For each raw ingredient: how much of it the base's chests always keep (it is never cooked, smelted, burnt or fermented below that), and how much of what it makes is enough."),
                FefImgui.Small, GUILayout.Width(full));
            // Conversions are asked for only with a chest set; otherwise the list is empty and the
            // page asks for a chest.
            List<(string raw, string made, FefJobs.Kind kind)> rows = cfg.HasChest ? w.Conversions() : new List<(string, string, FefJobs.Kind)>();
            if (rows.Count == 0)
                GUILayout.Label(FefLoc.L(cfg.HasChest ? "No kilns, smelters, cooking stations or fermenters in range yet." : "Pick a chest first."),
                    FefImgui.Small, GUILayout.Width(full));
            foreach (var r in rows)
            {
                GUILayout.Space(2f);
                GUILayout.BeginHorizontal();
                GUILayout.Label(FefLoc.L(FefJobs.NiceName(r.raw) + "  →  " + FefJobs.NiceName(r.made)), FefImgui.Body, GUILayout.Width(full - 214f));
                GUILayout.Label(FefLoc.L("have " + w.Stored(r.raw) + " raw, " + w.Stored(r.made) + " made"), FefImgui.Small, GUILayout.Width(206f));
                GUILayout.EndHorizontal();

                GUILayout.BeginHorizontal();
                // keep is the stored value; nk only differs if a button was clicked this pass.
                int keep = cfg.RawKeep(r.raw), nk = keep;
                GUILayout.Label(FefLoc.L("keep raw"), FefImgui.Small, GUILayout.Width(78f));
                // Steps are 5 below 50 and 10 from 50, with a floor of 0 and no ceiling: 45 +
                // gives 50, 50 - gives 40, 40 + gives 45.
                int step = keep >= 50 ? 10 : 5;
                if (GUILayout.Button("-", FefImgui.Button, GUILayout.Width(36f))) nk = Mathf.Max(0, keep - step);
                GUILayout.Label(FefLoc.L(keep.ToString()), FefImgui.Value, GUILayout.Width(50f));
                if (GUILayout.Button("+", FefImgui.Button, GUILayout.Width(36f))) nk = keep + step;
                if (nk != keep) { cfg.SetRawKeep(r.raw, nk); changed = true; }

                GUILayout.Space(18f);
                // A made item with no stored rule shows the default for its kind, and that default
                // is only stored once "make up to" is edited. x is the low mark, y the high one.
                Vector2Int rule; if (!cfg.Stock.TryGetValue(r.made, out rule)) rule = FefJobs.DefaultRule(r.made, r.kind);
                int low = rule.x, high = rule.y;
                GUILayout.Label(FefLoc.L("make up to"), FefImgui.Small, GUILayout.Width(92f));
                // 9999 means no limit and shows as "all". Minus from all drops to 100; otherwise
                // it steps by 5 and stops at 5.
                if (GUILayout.Button("-", FefImgui.Button, GUILayout.Width(36f))) high = high >= 9999 ? 100 : Mathf.Max(5, high - 5);
                GUILayout.Label(FefLoc.L(high >= 9999 ? "all" : high.ToString()), FefImgui.Value, GUILayout.Width(50f));
                // Plus steps by 5, and any step past 995 jumps to all: 990 gives 995, 995 gives
                // 9999, and all stays all.
                if (GUILayout.Button("+", FefImgui.Button, GUILayout.Width(36f))) high = high >= 9999 ? high : (high + 5 > 995 ? 9999 : high + 5);
                GUILayout.EndHorizontal();
                if (high != rule.y)
                {
                    // Only the high mark can be edited; low is derived as about two thirds of it,
                    // at least 1, and 0 for all. E.g. high 30 gives 20, high 5 gives 3.
                    low = high >= 9999 ? 0 : Mathf.Max(1, Mathf.RoundToInt(high * 0.67f));
                    // Min keeps low from going above high in the stored pair.
                    cfg.Stock[r.made] = new Vector2Int(Mathf.Min(low, high), high);
                    changed = true;
                }
            }
            // Shown only when plain wood is one of the listed conversions.
            if (rows.Any(r => r.raw == "Wood"))
                GUILayout.Label(FefLoc.L("Plain wood's \"keep raw\" is also what the fires and torches can always count on."), FefImgui.Small, GUILayout.Width(full));
        }

        private static void DrawGuard(JobConfig cfg, FefHireling h, ref bool changed, float full)
        {
            GUILayout.Space(6f);
            GUILayout.Label(FefLoc.L("Guard"), FefImgui.Header);
            GUILayout.Label(FefLoc.L("It walks rounds on a circle around the chest (the range above) and fights anything hostile inside it, then goes back to its rounds. When the base is attacked it warns you, and gets anyone asleep in a bed nearby up."),
                FefImgui.Small, GUILayout.Width(full));
            One(ref cfg.GuardDay, "Guard by day too", ref changed);
            GUILayout.Label(FefLoc.L(cfg.GuardDay ? "On guard day and night." : "On guard from dusk to dawn. By day it waits by the chest (it still defends itself)."),
                FefImgui.Small, GUILayout.Width(full));
            // Read straight from the companion's settings, so it reflects another tab's choice
            // without an edit here.
            if (h.Settings.Aggro == HireAggro.Passive)
                GUILayout.Label(FefLoc.L("Its fighting is set to Passive (Orders and gear tab): it will raise the alarm but not fight."), FefImgui.Small, GUILayout.Width(full));
        }

        /// <summary>Returns true if "Choose chest" was clicked.</summary>
        private static bool DrawFetch(JobConfig cfg, FefCompanionWorker w, ref bool changed, float full)
        {
            bool choose = false;
            GUILayout.Space(6f);
            GUILayout.Label(FefLoc.L("Fetch and craft"), FefImgui.Header);
            GUILayout.Label(FefLoc.L("List what you want kept topped up. It takes the items from the chests in range and brings them to you (handed over, or dropped at your feet when your pack is full) or puts them in a chest you pick. It sets off when you're down to about three quarters."),
                FefImgui.Small, GUILayout.Width(full));

            GUILayout.BeginHorizontal();
            GUILayout.Label(FefLoc.L("Bring to"), FefImgui.Body, GUILayout.Width(110f));
            // The two toggles act as radio buttons: each writes only when clicked while off, so
            // clicking the active one does nothing.
            if (GUILayout.Toggle(!cfg.FetchToChest, FefLoc.L("You"), TogStyle, GUILayout.Width(130f), GUILayout.MinHeight(32f)) && cfg.FetchToChest) { cfg.FetchToChest = false; changed = true; }
            if (GUILayout.Toggle(cfg.FetchToChest, FefLoc.L("A chest"), TogStyle, GUILayout.Width(130f), GUILayout.MinHeight(32f)) && !cfg.FetchToChest) { cfg.FetchToChest = true; changed = true; }
            GUILayout.EndHorizontal();
            if (cfg.FetchToChest)
            {
                GUILayout.BeginHorizontal();
                // With no fetch chest set the row asks for one; the button sets choose, and Draw
                // then turns it into a fetch-chest request.
                GUILayout.Label(FefLoc.L(cfg.HasFetchChest ? "Filling " + w.FetchTargetText() + "." : "No chest to fill yet - pick one."),
                    FefImgui.Body, GUILayout.Width(full - 214f));
                if (GUILayout.Button(FefLoc.L(cfg.HasFetchChest ? "Pick another chest" : "Pick the chest"), TogStyle, GUILayout.Width(206f), GUILayout.MinHeight(36f)))
                    choose = true;
                GUILayout.EndHorizontal();
            }

            One(ref cfg.Craft, "Craft what's missing", ref changed);
            GUILayout.Label(FefLoc.L("Only things you know how to make, at a crafting station in range (or by hand), with materials from the chests in range."),
                FefImgui.Small, GUILayout.Width(full));

            GUILayout.Space(4f);
            if (cfg.Fetch.Count == 0)
                GUILayout.Label(FefLoc.L("Nothing on the list yet. Type an item and a number below, e.g. Wood x20."), FefImgui.Small, GUILayout.Width(full));
            int removeAt = -1;
            for (int i = 0; i < cfg.Fetch.Count; i++)
            {
                JobFetchLine line = cfg.Fetch[i];
                GUILayout.BeginHorizontal();
                GUILayout.Label(FefLoc.L(FefJobs.NiceName(line.Prefab)), FefImgui.Body, GUILayout.Width(full - 254f));
                GUILayout.Label(FefLoc.L("x" + line.Count), FefImgui.Value, GUILayout.Width(60f));
                // Steps are 1 up to 20 and 5 above, kept within 1 to 9999: 20 + gives 21, 22 -
                // gives 17.
                int step = line.Count > 20 ? 5 : 1;
                // At a limit the button does nothing and changed stays false.
                if (GUILayout.Button("-", FefImgui.Button, GUILayout.Width(36f)) && line.Count > 1) { line.Count = Mathf.Max(1, line.Count - step); changed = true; }
                if (GUILayout.Button("+", FefImgui.Button, GUILayout.Width(36f)) && line.Count < 9999) { line.Count = Mathf.Min(9999, line.Count + step); changed = true; }
                // Removal waits until after the loop so indices stay valid while the rows are
                // drawn.
                if (GUILayout.Button(FefLoc.L("Remove"), FefImgui.Button, GUILayout.Width(100f))) removeAt = i;
                GUILayout.EndHorizontal();
            }
            if (removeAt >= 0) { cfg.Fetch.RemoveAt(removeAt); changed = true; }

            GUILayout.BeginHorizontal();
            s_fetchText = FefImgui.TextField(s_fetchText ?? "", full - 112f, "Item and number, e.g. Wood x20", 60);
            if (GUILayout.Button(FefLoc.L("Add"), FefImgui.Button, GUILayout.Width(100f), GUILayout.Height(30f)))
            {
                // ParseLine returns null for an unknown item; on success amount holds the count.
                string raw = (s_fetchText ?? "").Trim();
                int amount;
                string prefab = FefJobs.ParseLine(raw, out amount);
                if (prefab == null) s_fetchMsg = raw.Length == 0 ? "Type an item first, e.g. Wood x20."
                    : "I don't know an item called \"" + raw + "\". Use its name (Fine wood) or prefab name (FineWood).";
                else if (cfg.Fetch.Count >= 12 && !cfg.Fetch.Any(l => l.Prefab == prefab)) s_fetchMsg = "The list is full (12 lines).";
                else
                {
                    JobFetchLine ex = cfg.Fetch.FirstOrDefault(l => l.Prefab == prefab);
                    // A repeated item replaces its count rather than adding to it: Wood x20, then
                    // Wood x5, leaves x5.
                    if (ex != null) ex.Count = amount;
                    else cfg.Fetch.Add(new JobFetchLine { Prefab = prefab, Count = amount });
                    s_fetchMsg = "On the list: " + FefJobs.NiceName(prefab) + " x" + amount;
                    // The text is cleared only on success, so a failed entry stays for correcting.
                    s_fetchText = "";
                    changed = true;
                }
            }
            GUILayout.EndHorizontal();
            // The message persists across passes and companions until the next Add.
            if (!string.IsNullOrEmpty(s_fetchMsg)) GUILayout.Label(FefLoc.L(s_fetchMsg), FefImgui.Small, GUILayout.Width(full));
            return choose;
        }

        /// <summary>Save / load a preset (work orders without the chest). Returns a loaded job or null.</summary>
        private static JobConfig DrawPresets(JobConfig cfg, float full)
        {
            // Presets are stored against the player, so without a local player the section is
            // skipped and nothing loads.
            Player player = Player.m_localPlayer;
            if (player == null) return null;
            JobConfig loaded = null;
            GUILayout.Space(8f);
            GUILayout.Label(FefLoc.L("Presets"), FefImgui.Header);
            GUILayout.Label(FefLoc.L("Save these work orders under a name and load them onto any of your companions later (the chest comes with them)."),
                FefImgui.Small, GUILayout.Width(full));
            GUILayout.BeginHorizontal();
            s_presetName = FefImgui.TextField(s_presetName ?? "", full - 112f, "Preset name, e.g. Mine copper", 40);
            if (GUILayout.Button(FefLoc.L("Save"), FefImgui.Button, GUILayout.Width(100f), GUILayout.Height(30f)))
            {
                // Clean gives an empty name for blank input. If Save returns false, no message is
                // set and the typed name stays.
                string name = FefJobPresets.Clean(s_presetName);
                if (name.Length == 0) s_presetMsg = "Type a name for the preset first.";
                else if (FefJobPresets.Save(player, name, cfg)) { s_presetMsg = "Saved \"" + name + "\"."; s_presetName = ""; }
            }
            GUILayout.EndHorizontal();
            var all = FefJobPresets.All(player);
            if (all.Count == 0) GUILayout.Label(FefLoc.L("No presets yet."), FefImgui.Small, GUILayout.Width(full));
            foreach (var snap in all)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(FefLoc.L(snap.Key), FefImgui.Body, GUILayout.Width(full - 214f));
                if (GUILayout.Button(FefLoc.L("Load"), FefImgui.Button, GUILayout.Width(100f)))
                {
                    // Unpack restores a config from the stored value; the current copy is not
                    // touched until Draw takes the result.
                    JobConfig lj = JobConfig.Unpack(snap.Value);
                    // A preset with no chest takes on the current chest's user, id and position,
                    // so loading does not leave the companion without a base; a preset with its
                    // own chest keeps it.
                    if (!lj.HasChest && cfg.HasChest)
                    {
                        lj.HasChest = true;
                        lj.ChestUser = cfg.ChestUser;
                        lj.ChestId = cfg.ChestId;
                        lj.ChestPos = cfg.ChestPos;
                    }
                    // Loading cancels any armed delete; Draw marks the load as a change and
                    // restarts the worker.
                    loaded = lj;
                    s_presetMsg = "Loaded \"" + snap.Key + "\".";
                    s_confirmDelete = null;
                }
                // Delete needs two clicks: the first arms this preset and shows "Sure?", the
                // second deletes it. Arming another preset moves the arm to it.
                bool asking = s_confirmDelete == snap.Key;
                if (GUILayout.Button(FefLoc.L(asking ? "Sure?" : "Delete"), asking ? FefImgui.BigButton : FefImgui.Button, GUILayout.Width(100f)))
                {
                    if (asking) { FefJobPresets.Delete(player, snap.Key); s_presetMsg = "Deleted \"" + snap.Key + "\"."; s_confirmDelete = null; }
                    else s_confirmDelete = snap.Key;
                }
                GUILayout.EndHorizontal();
            }
            if (!string.IsNullOrEmpty(s_presetMsg)) GUILayout.Label(FefLoc.L(s_presetMsg), FefImgui.Small, GUILayout.Width(full));
            return loaded;
        }
    }
}
