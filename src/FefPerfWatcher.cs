/*
 * Watches a request file in the BepInEx root while a local player exists, and turns each of its
 * lines into a debugging action. FefPerfWatcher.Update polls the file and overwrites it with a
 * "done" stamp before acting, so a request runs once. It then dispatches line by line: console
 * access, commands, deep-profiling targets, a UI dump, items, a hireling, inventory state, test
 * placements or a timed profile. Grid and ring lines go to FefPerfScenario.Run, which places
 * pieces ahead of the player and keeps a running total in Placed. FefPerfCommand starts the same
 * profiling run through FefPerf.Start from the console.
 */
using BepInEx;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace FairyRace
{
    /// <summary>
    /// Checks a request file in the BepInEx folder every two seconds while a character is loaded, marks it
    /// done and runs each request line in it: console access, console commands, deep profiling targets, a
    /// UI probe, items, a hireling, inventory state, placement scenarios and a profiling run.
    /// </summary>
    public class FefPerfWatcher : MonoBehaviour
    {
        /// <summary>
        /// Real-time deadline for the next poll; unscaled time keeps polling going when the game's
        /// time scale is changed.
        /// </summary>
        private float _next;
        /// <summary>
        /// Built on the first poll in Update and reused afterwards; static, so every watcher
        /// instance shares one path.
        /// </summary>
        private static string s_requestPath;

        /// <summary>
        /// Logs an indented outline of chosen InventoryGui subtrees, with each node's rect size,
        /// sprite details and TextMeshPro font. With no InventoryGui it logs one line and stops.
        /// </summary>
        private static void UiProbe()
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null)
            {
                Jotunn.Logger.LogInfo("[FEF ui] no InventoryGui");
                return;
            }
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // Depth-first walk, two spaces of indent per level, that stops past max and on a null
            // transform, so callers can pass missing buttons. With max 2 it prints the root, its
            // children and its grandchildren.
            void Walk(Transform t, int depth, int max)
            {
                if (t == null || depth > max) { return; }
                Image img = t.GetComponent<Image>();
                RectTransform rt = t as RectTransform;
                sb.Append(new string(' ', depth * 2)).Append(t.name);
                if (rt != null)
                {
                    sb.Append(" [").Append(rt.rect.width.ToString("0")).Append("x").Append(rt.rect.height.ToString("0")).Append("]");
                }
                if (img != null && img.sprite != null)
                {
                    sb.Append(" img=").Append(img.sprite.name)
                        .Append(" tex=").Append(img.sprite.texture != null ? img.sprite.texture.name : "-")
                        .Append(" border=").Append(img.sprite.border)
                        .Append(" type=").Append(img.type)
                        .Append(" col=").Append(img.color);
                }
                // The text component is found by type name and its font read by reflection; if no
                // font property or value turns up, "-" is printed.
                Component text = t.GetComponent("TMPro.TextMeshProUGUI") ?? t.GetComponent("TextMeshProUGUI");
                if (text != null)
                {
                    UnityEngine.Object font = text.GetType().GetProperty("font")?.GetValue(text, null) as UnityEngine.Object;
                    sb.Append(" font=").Append(font != null ? font.name : "-");
                }
                sb.AppendLine();
                for (int i = 0; i < t.childCount; i++)
                {
                    Walk(t.GetChild(i), depth + 1, max);
                }
            }
            sb.AppendLine("== m_player");
            Walk(gui.m_player, 0, 2);
            sb.AppendLine("== m_crafting");
            Walk(gui.m_crafting, 0, 2);
            sb.AppendLine("== m_container");
            Walk(gui.m_container, 0, 2);
            sb.AppendLine("== craft button");
            Walk(gui.m_craftButton != null ? gui.m_craftButton.transform : null, 0, 2);
            sb.AppendLine("== take all");
            Walk(gui.m_takeAllButton != null ? gui.m_takeAllButton.transform : null, 0, 2);
            sb.AppendLine("== tab craft");
            Walk(gui.m_tabCraft != null ? gui.m_tabCraft.transform : null, 0, 2);
            sb.AppendLine("== grid element");
            // The grid element prefab is walked one level deeper (max 3) than the other subtrees.
            Walk(gui.m_playerGrid != null && gui.m_playerGrid.m_elementPrefab != null ? gui.m_playerGrid.m_elementPrefab.transform : null, 0, 3);
            Jotunn.Logger.LogInfo("[FEF ui]\n" + sb);
        }

        /// <summary>
        /// Splits on spaces and commas, drops empty pieces and adds only names not already listed,
        /// so "a, b a" adds a and b once each.
        /// </summary>
        private static void DeepAdd(string list)
        {
            foreach (string name in list.Split(new[] { ' ', ',' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                if (!FefPerf.DeepTargets.Contains(name)) { FefPerf.DeepTargets.Add(name); }
            }
        }

        private void Update()
        {
            // Polls at most once per two real seconds.
            if (Time.unscaledTime < _next) { return; }
            _next = Time.unscaledTime + 2f;
            // The deadline is already pushed forward, so with no player the next check still waits
            // two seconds.
            if (Player.m_localPlayer == null) { return; }
            string path = s_requestPath ?? (s_requestPath = Path.Combine(Paths.BepInExRootPath, "fef-perf-request.txt"));
            try
            {
                if (!File.Exists(path)) { return; }
                string[] lines = File.ReadAllLines(path);
                // Only the first line decides: an empty file, a blank first line or a first line
                // starting with "done" means nothing to run.
                if (lines.Length == 0 || lines[0].Trim().Length == 0 || lines[0].StartsWith("done")) { return; }
                // Written before any line runs, so a request that throws part way is not repeated
                // on the next poll; lines after the throwing one are skipped, and the catch below
                // logs the message.
                File.WriteAllText(path, "done " + System.DateTime.Now.ToString("HH:mm:ss"));
                foreach (string raw in lines)
                {
                    string line = raw.Trim();
                    if (line.Length == 0) { continue; }
                    Jotunn.Logger.LogInfo("[FEF perf] request: " + line);
                    if (line == "console")
                    {
                        Console.SetConsoleEnabled(true);
                    }
                    else if (line.StartsWith("cmd "))
                    {
                        // Everything after "cmd " goes to the console as one command; with no
                        // console instance the line is skipped.
                        Console.instance?.TryRunCommand(line.Substring(4).Trim(), false, true);
                    }
                    else if (line.StartsWith("deep "))
                    {
                        DeepAdd(line.Substring(5));
                    }
                    else if (line == "uiprobe")
                    {
                        UiProbe();
                    }
                    else if (line.StartsWith("give "))
                    {
                        // "give Wood 50" gives 50 Wood; without a third token the count stays 1,
                        // and an unparsable one becomes 0 because TryParse zeroes its output.
                        string[] parts = line.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
                        int count = 1;
                        if (parts.Length > 2) { int.TryParse(parts[2], out count); }
                        ItemDrop.ItemData item = Player.m_localPlayer.GetInventory().AddItem(parts[1], count, 1, 0, 0L, "", false, false);
                        Jotunn.Logger.LogInfo("[FEF perf] give " + parts[1] + " x" + count + ": " + (item != null ? "ok" : "failed"));
                    }
                    else if (line == "hire")
                    {
                        Player player = Player.m_localPlayer;
                        if (player != null)
                        {
                            // The spot 3 m ahead is passed as both position arguments.
                            Vector3 pos = player.transform.position + player.transform.forward * 3f;
                            Jotunn.Logger.LogInfo("[FEF perf] hire: " + FefHire.Hire(player, FefHire.RandomSpec(), pos, pos, true));
                        }
                    }
                    else if (line == "invstate")
                    {
                        Jotunn.Logger.LogInfo("[FEF inv] " + FefInventoryUi.Describe() + " || " + FefWornStash.Describe(Player.m_localPlayer));
                    }
                    else if (line.StartsWith("grid ") || line.StartsWith("ring "))
                    {
                        // Run parses the whole line itself, including its "grid"/"ring" keyword.
                        Jotunn.Logger.LogInfo("[FEF perf] " + FefPerfScenario.Run(line));
                    }
                    else if (line.StartsWith("perf"))
                    {
                        string[] parts = line.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
                        // Seconds default to 30 and are parsed with the invariant culture, so
                        // "1.5" works in any locale; an unparsable value becomes 0. The third
                        // token, if any, is the label.
                        float seconds = 30f;
                        if (parts.Length > 1)
                        {
                            float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out seconds);
                        }
                        Jotunn.Logger.LogInfo("[FEF perf] " + FefPerf.Start(seconds, parts.Length > 2 ? parts[2] : null));
                    }
                }
            }
            catch (System.Exception e)
            {
                Jotunn.Logger.LogWarning("[FEF perf] request file: " + e.Message);
            }
        }
    }

    /// <summary>
    /// Places pieces in front of the player for load tests: a grid of n x n pieces, or a hollow square ring
    /// of walls stacked in layers.
    /// </summary>
    public static class FefPerfScenario
    {
        /// <summary>
        /// Running total over every run; Run reports only the difference from the value it saw on
        /// entry.
        /// </summary>
        public static int Placed;

        public static string Run(string line)
        {
            Player player = Player.m_localPlayer;
            if (player == null || ZNetScene.instance == null) { return "no player"; }
            string[] parts = line.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            CultureInfo inv = CultureInfo.InvariantCulture;
            // Four tokens are required, so grid needs its spacing and ring its layer count.
            if (parts.Length < 4) { return "usage: grid <prefab> <n> <spacing> [height] | ring <prefab> <perSide> <layers>"; }
            GameObject prefab = ZNetScene.instance.GetPrefab(parts[1]);
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece == null) { return "no piece prefab " + parts[1]; }

            // Forward is flattened and renormalised so pieces sit level even when the player looks
            // up or down. Right is the horizontal perpendicular, origin is 6 m ahead, and every
            // grid piece faces forward.
            Vector3 forward = player.transform.forward;
            forward.y = 0f;
            forward.Normalize();
            Vector3 right = Vector3.Cross(Vector3.up, forward);
            Vector3 origin = player.transform.position + forward * 6f;
            Quaternion rot = Quaternion.LookRotation(forward);
            int before = Placed;

            if (parts[0] == "grid")
            {
                // A malformed number makes Parse throw out of Run; from the request file, Update's
                // catch logs it.
                int n = int.Parse(parts[2]);
                float spacing = float.Parse(parts[3], inv);
                float height = parts.Length > 4 ? float.Parse(parts[4], inv) : 0f;
                for (int i = 0; i < n; i++)
                {
                    for (int j = 0; j < n; j++)
                    {
                        // Columns are centred on the player's line of sight and rows run away from
                        // the player: n 3 and spacing 2 give side offsets -2, 0, 2 and forward
                        // offsets 0, 2, 4.
                        Vector3 pos = origin + right * ((i - (n - 1) / 2f) * spacing) + forward * (j * spacing);
                        // Each grid spot is dropped to the ground and then lifted by the optional
                        // height.
                        pos = Ground(pos) + Vector3.up * height;
                        player.PlacePiece(piece, pos, rot, false, false);
                        Placed++;
                    }
                }
            }
            else
            {
                int perSide = int.Parse(parts[2]);
                int layers = int.Parse(parts[3]);
                // perSide doubles as the half side length, so a side is 2 x perSide long with one
                // piece per 2 m. The centre is pushed forward by it, putting the near side at
                // origin.
                float half = perSide;
                Vector3 center = origin + forward * half;
                float groundY = Ground(center).y;
                for (int layer = 0; layer < layers; layer++)
                {
                    for (int k = 0; k < perSide; k++)
                    {
                        // Centres of consecutive 2 m segments: perSide 3 gives half 3 and offsets
                        // -2, 0, 2 along the span -3 to 3.
                        float offset = -half + 1f + k * 2f;
                        // The front and back sides face forward and the left and right sides face
                        // right, so each layer places 4 x perSide pieces.
                        foreach ((Vector3 at, Vector3 facing) in new[]
                        {
                            (center + forward * half + right * offset, forward),
                            (center - forward * half + right * offset, forward),
                            (center + right * half + forward * offset, right),
                            (center - right * half + forward * offset, right)
                        })
                        {
                            Vector3 pos = at;
                            // Every layer uses the one ground height taken at the centre, 2 m
                            // higher per layer, so the ring stays flat on uneven ground.
                            pos.y = groundY + layer * 2f;
                            player.PlacePiece(piece, pos, Quaternion.LookRotation(facing), false, false);
                            Placed++;
                        }
                    }
                }
            }
            return "placed " + (Placed - before) + " x " + parts[1];
        }

        private static Vector3 Ground(Vector3 v)
        {
            // The ground height is used only when the zone system exists and reports one;
            // otherwise the point is returned unchanged.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(v, out float h)) { v.y = h; }
            return v;
        }
    }

    public class FefPerfCommand : Jotunn.Entities.ConsoleCommand
    {
        public override string Name => "fefperf";

        public override string Help => "Profile the mod: fefperf <seconds> [label]. Times every mod callback and patch, writes BepInEx\\fef-perf-<label>.txt.";

        public override void Run(string[] args)
        {
            float seconds = 30f;
            // An unparsable first argument falls back to 30 seconds here, whereas the request-file
            // path leaves 0.
            if (args.Length != 0 && !float.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out seconds))
            {
                seconds = 30f;
            }
            string label = args.Length > 1 ? args[1] : null;
            Console.instance?.Print(FefLoc.L(FefPerf.Start(seconds, label)));
        }
    }
}
