/*
 * Holds companion job settings and shared job logic: config binding, item and recipe lookup for
 * fetch lists, the chest-assignment flow, the guard alarm RPC, claims on downed allies, and
 * day/night and job naming helpers. Chest assignment runs across static fields: BeginAssign sets
 * Assigning, AssignUntil and AssigningFetch; TickAssign cancels on timeout, Esc or a lost view;
 * TryAssign consumes the next container click and clears them. Init must run before the
 * ConfigEntry fields are read, and RegisterRpcs must run for OnAlarm to receive routed alarms.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    public static partial class FefJobs
    {
        /// <summary>
        /// These fields stay null until Init binds them.
        /// </summary>
        public static ConfigEntry<bool> Enabled, HelpDowned, GearWear;
        public static ConfigEntry<float> RepairAt;

        /// <summary>
        /// Serves both as the cap on parsed counts and as the open upper bound in DefaultRule.
        /// </summary>
        public const int NoLimit = 9999;

        public static void Init(ConfigFile cfg)
        {
            Enabled = cfg.Bind("3 Companions", "Jobs", true, FairyRacePlugin.AdminOnly("Companions can be given work: farming around a chest, or maintaining a base (fires, kilns, smelters, cooking, crops)."));
            HelpDowned = cfg.Bind("3 Companions", "HelpDownedAllies", true, FairyRacePlugin.AdminOnly("Companions go to a downed player or companion nearby and help them back up."));
            RepairAt = cfg.Bind("3 Companions", "RepairBelow", 0.4f, FairyRacePlugin.AdminOnly("Companions walk to a crafting station that can repair their gear (a workbench, a forge...) when any of it drops below this much durability (0.4 = 40%). 0 turns it off."));
            GearWear = cfg.Bind("3 Companions", "GearWears", true, FairyRacePlugin.AdminOnly("Companions' weapons and armor wear down like yours (weapons as they swing, armor as they're hit)."));
        }

        // prefab name without the "(Clone)" suffix
        public static string PrefabName(GameObject go)
        {
            if (go == null) return "";
            string n = go.name;
            // "Chest(Clone)" becomes "Chest". Any '(' cuts the name, not just "(Clone)". A name
            // that starts with '(' is kept whole because cut must be > 0.
            int cut = n.IndexOf('(');
            return (cut > 0 ? n.Substring(0, cut) : n).Trim();
        }

        // ------------------------------------------------ our own jobs

        // the hired one currently being assigned a chest
        public static FefHireling Assigning;
        /// <summary>
        /// This is a Time.time deadline; BeginAssign sets it 60 s ahead.
        /// </summary>
        public static float AssignUntil;
        public static bool AssigningFetch;
        /// <summary>
        /// Counts calls to Wake.
        /// </summary>
        public static int Woken;

        // ------------------------------------------------- fetch-and-craft recipes

        private static Dictionary<string, Recipe> s_recipes;

        /// <summary>
        /// Lookup order is the exact prefab name, then the prefab name ignoring case, then the
        /// localized display name ignoring case. The first match in ObjectDB item order wins, and
        /// the result is always a prefab name.
        /// </summary>
        public static string FindItem(string text)
        {
            text = (text ?? "").Trim();
            if (text.Length == 0 || ObjectDB.instance == null) return null;
            GameObject pf = ObjectDB.instance.GetItemPrefab(text);
            if (pf != null && pf.GetComponent<ItemDrop>() != null) return pf.name;
            string low = text.ToLowerInvariant();
            foreach (GameObject go in ObjectDB.instance.m_items)
            {
                if (go == null) continue;
                var it = go.GetComponent<ItemDrop>(); if (it == null) continue;
                if (go.name.ToLowerInvariant() == low) return go.name;
                string nm = Localization.instance != null ? Localization.instance.Localize(it.m_itemData.m_shared.m_name) : it.m_itemData.m_shared.m_name;
                if (nm != null && nm.ToLowerInvariant() == low) return go.name;
            }
            return null;
        }

        // "iron nails 50", "wood x40" -> item prefab and count
        public static string ParseLine(string text, out int count)
        {
            // "wood x40" reads the trailing digits 40, steps back over the 'x' and looks up
            // "wood". "iron nails 50" looks up "iron nails". Text with no trailing digits keeps
            // count 1. Text made only of digits leaves an empty name, so it returns null.
            count = 1;
            text = (text ?? "").Trim();
            if (text.Length == 0) return null;
            int end = text.Length;
            int i = text.Length - 1;
            while (i >= 0 && char.IsDigit(text[i])) i--;
            if (i < text.Length - 1)
            {
                // If parsing fails, for example on too many digits, count becomes 0, and the clamp
                // below turns it into 1.
                int.TryParse(text.Substring(i + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out count);
                end = i + 1;
                if (i >= 0 && (text[i] == 'x' || text[i] == 'X' || text[i] == '*')) end = i;
            }
            // Counts are kept between 1 and NoLimit, so "wood 0" still asks for 1.
            count = Mathf.Clamp(count, 1, NoLimit);
            return FindItem(text.Substring(0, end).Trim());
        }

        public static Recipe RecipeFor(string prefab)
        {
            if (prefab == null || ObjectDB.instance == null) return null;
            // The cache is also rebuilt when it is empty, so a cache built before ObjectDB held
            // recipes gets another try. The first usable recipe per item wins.
            if (s_recipes == null || s_recipes.Count == 0)
            {
                s_recipes = new Dictionary<string, Recipe>();
                foreach (Recipe r in ObjectDB.instance.m_recipes)
                {
                    if (r == null || !r.m_enabled || r.m_item == null || r.m_requireOnlyOneIngredient
                        || r.m_resources == null || r.m_resources.Length == 0 || s_recipes.ContainsKey(r.m_item.name)) continue;
                    s_recipes[r.m_item.name] = r;
                }
            }
            return s_recipes.TryGetValue(prefab, out Recipe found) ? found : null;
        }

        public static void TickAssign()
        {
            var who = Assigning;
            if (who == null) return;
            // Cancels on timeout, on Esc, or when the companion's view is gone.
            if (Time.time > AssignUntil || Input.GetKeyDown(KeyCode.Escape) || who.View == null)
            { Assigning = null; AssigningFetch = false; Player.m_localPlayer?.Message(MessageHud.MessageType.Center, FefLoc.L("Chest not changed")); }
        }

        // start: the next container clicked gets tagged for this companion
        public static void BeginAssign(FefHireling h, bool fetchTarget = false)
        {
            // The player has 60 s to pick a chest.
            Assigning = h; AssignUntil = Time.time + 60f; AssigningFetch = fetchTarget;
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                FefLoc.L(fetchTarget ? "Look at a chest and press E: " + h.Name + " keeps the fetch list topped up in it (Esc cancels)"
                    : "Look at a chest and press E to make it " + h.Name + "'s chest (Esc cancels)"));
        }

        // called from the Container.Interact prefix; true = the click was consumed into an assignment
        public static bool TryAssign(Container c, Player p)
        {
            var h = Assigning;
            if (h == null || p == null || p != Player.m_localPlayer) return false;
            // Assignment state is cleared before the checks, so the next click by the local player
            // ends the assignment even when it then fails.
            Assigning = null;
            bool toFetch = AssigningFetch;
            AssigningFetch = false;
            // Returning false lets the normal container interaction go ahead.
            if (Time.time > AssignUntil || h.View == null || !h.View.IsValid()) return false;
            if (c == null || c.m_nview == null || !c.m_nview.IsValid() || c.GetComponent<Piece>() == null)
            { p.Message(MessageHud.MessageType.Center, FefLoc.L("That can't be a companion's chest.")); return true; }
            // Edits a copy and stores it through SaveJob, then restarts the worker so it picks up
            // the new chest.
            var jc = h.Job.Copy();
            var id = c.m_nview.GetZDO().m_uid;
            if (toFetch)
            {
                // The chest is remembered by the two parts of its ZDO id plus its position.
                jc.HasFetchChest = true; jc.FetchUser = id.UserID; jc.FetchId = id.ID;
                jc.FetchPos = c.transform.position; jc.FetchToChest = true;
                h.SaveJob(jc); h.Worker?.Restart();
                p.Message(MessageHud.MessageType.Center, FefLoc.L(h.Name + " will keep this chest stocked with the fetch list"));
                FefHirelingWindow.Open(h, true);
                return true;
            }
            jc.HasChest = true; jc.ChestUser = id.UserID; jc.ChestId = id.ID; jc.ChestPos = c.transform.position;
            // A companion still on Follow with no night job switches to Farm when given a chest.
            if (jc.Job == HireJob.Follow && !jc.HasNight) jc.Job = HireJob.Farm;
            h.SaveJob(jc);
            // Failure to name the chest is ignored; the assignment still stands.
            try { FefChestTags.SetName(c, FefHire.ChestNameFor(h.Name)); } catch { }
            h.Worker?.Restart();
            var nowJob = jc.Current(IsNight());
            // The message shows the job for the current time of day; if that is Follow, it shows
            // the configured job instead.
            p.Message(MessageHud.MessageType.Center, FefLoc.L(h.Name + " will work from this chest (" + JobWord(nowJob == HireJob.Follow ? jc.Job : nowJob)
                + ", " + Mathf.RoundToInt(jc.Range) + " m around it)"));
            FefHirelingWindow.Open(h, true);
            return true;
        }

        // ------------------------------------------------------------- the work

        // guard alarm
        public const string RpcAlarm = "fef_guard_alarm";
        public const float AlarmRadius = 80f;

        public static void RegisterRpcs()
        {
            if (ZRoutedRpc.instance == null) return;
            // An ArgumentException from Register is swallowed, so a repeated call doesn't throw
            // that.
            try { ZRoutedRpc.instance.Register<string, Vector3, long>(RpcAlarm, OnAlarm); }
            catch (ArgumentException) { }
        }

        public static void SendAlarm(string text, Vector3 at, long hirer)
        {
            // Without routed RPCs, the alarm is handled locally with sender 0.
            if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcAlarm, text, at, hirer);
            else OnAlarm(0L, text, at, hirer);
        }

        private static void OnAlarm(long sender, string text, Vector3 at, long hirer)
        {
            var me = Player.m_localPlayer;
            if (me == null) return;
            // The hirer sees the alarm anywhere. Others see it only when they are within 80 m
            // horizontally and asleep or in bed, and those players are also woken.
            bool forMe = me.GetPlayerID() == hirer;
            bool near = Utils.DistanceXZ(me.transform.position, at) < AlarmRadius;
            bool bedR = me.IsSleeping() || me.InBed();
            if (!forMe && !(near && bedR)) return;
            // A failure to wake is logged, and the message is still shown.
            if (near && bedR) { try { Wake(me); } catch (Exception e) { Jotunn.Logger.LogWarning("Guard alarm: " + e.Message); } }
            me.Message(MessageHud.MessageType.Center, FefLoc.L(text));
            me.Message(MessageHud.MessageType.TopLeft, FefLoc.L(text));
        }

        public static void Wake(Player p)
        {
            if (p == null) return;
            if (p.IsSleeping()) p.SetSleeping(false);
            // Leaves the bed or any other attachment point.
            if (p.InBed() || p.IsAttached()) p.AttachStop();
            Woken++;
        }

        // ------------------------------------------------------------- one at a time

        // who is already helping whom back up
        private static readonly Dictionary<Character, (FefHireling who, float until)> s_helping = new Dictionary<Character, (FefHireling, float)>();

        public static bool Claim(Character target, FefHireling who)
        {
            if (target == null) return false;
            // A claim lasts 3 s. Another companion can take the target once the claim expires or
            // its holder is gone, and the same companion renews its own claim.
            if (s_helping.TryGetValue(target, out var cur) && cur.who != null && cur.who != who && Time.time < cur.until) return false;
            s_helping[target] = (who, Time.time + 3f);
            return true;
        }

        public static bool IsDownedAlly(Character c, FefHireling self)
        {
            if (c == null || c.IsDead()) return false;
            var pl = c as Player;
            // A player counts as downed when FifthEdDowned's shared state is non-zero. A companion
            // counts when it is Downed, is not a brawler and is not the asker.
            if (pl != null) return FifthEdDowned.SharedState(pl) != 0;
            var h = c.GetComponent<FefHireling>();
            return h != null && h != self && h.Downed && !h.IsBrawler;
        }

        public static Vector2Int DefaultRule(string prefab, Kind station)
        {
            // Coal gets (20, 60) at any station. Other prefabs take the station's pair, and
            // stations other than Cook, Ferment and Kiln get (0, NoLimit).
            if (prefab == "Coal") return new Vector2Int(20, 60);
            switch (station)
            {
                case Kind.Cook: return new Vector2Int(10, 30);
                case Kind.Ferment: return new Vector2Int(4, 12);
                case Kind.Kiln: return new Vector2Int(20, 60);
                default: return new Vector2Int(0, NoLimit);
            }
        }
        
        public static bool IsNight()
        {
            EnvMan em = EnvMan.instance;
            // Without EnvMan it counts as day.
            if (em == null) return false;
            float t = em.GetDayFraction();          // 0.5 = twelve
            // A fraction of 0.8 is night and 0.5 is day. Exactly 0.25 and 0.75 count as day.
            return t < 0.25f || t > 0.75f;          // ~ before six in the morning, after six at night
        }

        public static string JobName(HireJob j)
        {
            // Any job not listed here, including Follow, shows as "Follow me".
            switch (j)
            {
                case HireJob.Farm: return "Farm";
                case HireJob.Base: return "Maintain base";
                case HireJob.Guard: return "Guard";
                case HireJob.Fetch: return "Fetch and craft";
                case HireJob.Earthwork: return "Earthwork";
                default: return "Follow me";
            }
        }

        public static string JobWord(HireJob j)
        {
            // Gives the short word used inside chat and HUD sentences; jobs not listed here read
            // "following".
            switch (j)
            {
                case HireJob.Farm: return "farming";
                case HireJob.Base: return "base";
                case HireJob.Guard: return "guarding";
                case HireJob.Fetch: return "fetching";
                case HireJob.Earthwork: return "earthwork";
                default: return "following";
            }
        }

    }
}
