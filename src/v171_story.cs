/*
 * Wires the story layer together. It registers console commands that hand off to other story
 * classes, and a routed RPC whose server side applies rebuild contributions. It also runs a
 * per-player tick: the rival fight runs on every call and the other story ticks at most every half
 * second. On arrival at the campaign hub a bard's song plays. FefStoryNpc builds NPC bodies by
 * reflecting into the realm builder. FefLegacyMarks places memorial stones, banners and cairns for
 * past tales when a realm's details are built, and again whenever the past-tale count or campaign
 * seed changes; FefLegacyStone makes each mark hoverable and readable.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// 1.7.1 story layer: commands for the campaign's geography, the undercroft, rebuilding, the mystery and
    /// companion arcs; the server-side rebuild RPC; the periodic story ticks; and the bard's song at the hub.
    /// </summary>
    public static class FefV171Story
    {
        /// <summary>
        /// Routed RPC name; Send and RegisterRpcs both use it, so the two sides must agree.
        /// </summary>
        public const string Rpc = "FEF_Story171";
        public static void Init(ConfigFile cfg)
        {
            FefCampaignGeo.Init(cfg);
        }

        /// <summary>
        /// Most recent bard line; stays empty until OnArrive sings.
        /// </summary>
        public static string LastSong = "";

        /// <summary>
        /// Each handler prints the text returned by the class it names, for the local player.
        /// </summary>
        public static void Commands()
        {
            FefAdmin.Add("campaign geography", "Where the campaign's places lie from here: direction and distance on the campaign's map.").Local =
                a => FefAdmin.Out(FefCampaignGeo.Text(Player.m_localPlayer));
            FefAdmin.Add("undercroft", "The undercroft below the crypt, barrow, tomb or mine you're in: rooms, traps, the guardian, the hoard.").Local =
                a => FefAdmin.Out(FefUndercroftDungeon.Text(Player.m_localPlayer));
            FefAdmin.Add("rebuild", "What can be rebuilt in the place you're in, and how far each project has got.").Local =
                a => FefAdmin.Out(FefRebuild2.Text(Player.m_localPlayer));
            // The arguments are joined with spaces so suspect names of several words still match.
            FefAdmin.With(FefAdmin.Add("mystery question", "Question one of the traitor suspects to their face (Insight, once each): fef mystery question <name>."),
                FefArg.Text, "name", false).Local = a => FefAdmin.Out(FefMystery.Question(Player.m_localPlayer, string.Join(" ", a)));
            FefAdmin.With(FefAdmin.Add("companion choose", "Answer a companion at the place their story leads to: fef companion choose <name> 1|2."),
                FefArg.Text, "name", true, FefArg.Text, "1|2", true).Local =
                a => FefAdmin.Out(FefCompanionArc.Choose(Player.m_localPlayer, a));
        }

        /// <summary>
        /// Does nothing without a routed-RPC instance; an ArgumentException from Register is
        /// swallowed, and failures while handling a line are logged rather than thrown.
        /// </summary>
        public static void RegisterRpcs()
        {
            if (ZRoutedRpc.instance == null) return;
            try { ZRoutedRpc.instance.Register<string>(Rpc, (sender, line) => {
                try { On(line); } catch (Exception e) { Jotunn.Logger.LogWarning("fef story 1.7.1: " + e.Message); }
            }); } catch (ArgumentException) { }
        }
        /// <summary>
        /// The server, or a game without routed RPC, handles the line directly; a client routes it
        /// to the server peer.
        /// </summary>
        public static void Send(string line)
        {
            if (ZRoutedRpc.instance == null || FefRealmPlus.IsServer) { On(line); return; }
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), Rpc, line);
        }
        private static void On(string line)
        {
            // Non-server peers ignore lines, and server state is loaded before any change is
            // applied.
            if (!FefRealmPlus.IsServer) return;
            FefRealmPlus.ServerLoad();
            var f = (line ?? "").Split('|');
            // A missing field reads as "" instead of throwing; for example "rb|k|3" gives A(4) =
            // "".
            Func<int, string> A = i => f.Length > i ? f[i] : "";
            // "rb" is the only opcode handled; any other line is dropped.
            if (f[0] == "rb") FefRebuild2.ServerAdd(A(1), FefRep.I(A(2)), FefRep.I(A(3)), FefRep.I(A(4)), FefRep.I(A(5)), A(6));
        }

        /// <summary>
        /// Earliest time the slower story ticks may run again.
        /// </summary>
        private static float s_next;
        public static void Tick(Player p)
        {
            // The rival fight is ticked on every call so its end is caught without delay; each
            // tick has its own try so one failure doesn't stop the rest.
            try { FefRivalFight.Tick(); } catch (Exception e) { Jotunn.Logger.LogWarning("fef rival fight: " + e.Message); }
            if (Time.time < s_next) return;
            s_next = Time.time + 0.5f;
            try { FefRebuild2.Tick(); } catch (Exception e) { Jotunn.Logger.LogWarning("fef rebuild: " + e.Message); }
            try { FefRivalCamp.Tick(); } catch (Exception e) { Jotunn.Logger.LogWarning("fef rival camp: " + e.Message); }
            try { FefMysteryShow.Tick(); } catch (Exception e) { Jotunn.Logger.LogWarning("fef mystery: " + e.Message); }
            try { FefLegacyMarks.Tick(); } catch (Exception e) { Jotunn.Logger.LogWarning("fef legacy: " + e.Message); }
        }

        /// <summary>
        /// Every arrival claims the mystery. The song plays only at the hub, only when other legacy
        /// records exist, and only once per campaign for this player.
        /// </summary>
        public static void OnArrive(FefRealmBuild.Instance inst, Player p)
        {
            var c = FefRealmPlus.Campaign;
            if (c == null || inst == null || p == null) return;
            FefMystery.Claim(c);
            if (c.Hub != inst.Key) return;                 // the songs are for the place the tales collect
            var others = FefLegacy.Others();
            if (others.Count == 0) return;
            // The marker key comes from the absolute stable hash of the seed, with a null seed
            // treated as empty, so each campaign gets its own flag.
            string marker = "fef_legacy_song_" + Mathf.Abs((c.Seed ?? "").GetStableHashCode()).ToString(CultureInfo.InvariantCulture);
            if (CD.Get(p, marker, "") == "1") return;      // once per campaign
            CD.Set(p, marker, "1");
            // Sings of the last record in Others, whose first field is the name.
            var re = others.Last();
            LastSong = "A bard by the fire sings of " + re[0] + ": " + FefLegacy.Inscription(re);
            p.Message(MessageHud.MessageType.Center, FefLoc.L("The bards still sing of " + re[0] + "."));
            FairyJournal.Log(p, LastSong); FefDiceLog.Add(LastSong);
        }
    }
    /// <summary>
    /// Registers the story RPC whenever FefRealmPlus registers its own.
    /// </summary>
    [HarmonyPatch(typeof(FefRealmPlus), "RegisterRpcs")]
    public static class FefV171Story_Rpc_Patch { [HarmonyPostfix] static void Postfix() { try { FefV171Story.RegisterRpcs(); } catch (Exception e) { Jotunn.Logger.LogWarning("fef story 1.7.1 rpc: " + e.Message); } } }

    /// <summary>A story NPC body, built through the realm builder's own NPC placement and setup.</summary>
    public static class FefStoryNpc
    {
        /// <summary>
        /// These three are looked up by name in the builder and are null if absent; Spawn requires
        /// only the setup method.
        /// </summary>
        private static readonly MethodInfo s_folk = AccessTools.Method(typeof(FefRealmBuild), "Folk");
        private static readonly MethodInfo s_pick = AccessTools.Method(typeof(FefRealmBuild), "PickNpcModel");
        private static readonly MethodInfo s_setup = AccessTools.Method(typeof(FefRealmBuild), "SetupNpc");
        /// <summary>Build a story NPC body at the given spot. Null if the realm refuses.</summary>
        public static GameObject Spawn(FefRealmBuild.Instance inst, RNpc n, int index, Vector3 pos, Quaternion rot, Transform parent)
        {
            if (s_setup == null || inst?.Realm == null) return null;
            GameObject o = null;
            // Folk is tried first, and a reflection failure is logged from its inner exception;
            // the model-placement fallback below runs when no object comes back.
            try { o = s_folk?.Invoke(null, new object[] { n, inst.Realm, index, pos, rot, parent, false }) as GameObject; }
            catch (Exception e) { Jotunn.Logger.LogWarning("fef story npc: " + (e.InnerException ?? e).Message); }
            if (o == null)
            {
                // The fallback picks a model template and places it at 0.95 scale.
                var tpl = s_pick?.Invoke(null, new object[] { n, index }) as RealmTpl;
                if (tpl == null) return null;
                o = FefRealmBuild.PlacePivot(tpl, pos, rot, Vector3.one * 0.95f, parent);
            }
            // Setup runs on either path; an exception here isn't caught and reaches the caller.
            s_setup.Invoke(null, new object[] { o, pos, n, inst.Realm, index, false });
            return o;
        }
    }

    /// <summary>Marks left where a past tale happened: a memorial stone at the hub, a banner still flying for a rival spared, a victory cairn otherwise.</summary>
    public static class FefLegacyMarks
    {
        /// <summary>
        /// Count of memorial stones placed; it grows on every rebuild and is never reset here.
        /// </summary>
        public static int Stones;
        public static int Lairs;
        /// <summary>
        /// At the hub it keeps the last three of Others, then adds past records whose hub key and
        /// name match. Contains compares array references, so only the same record object is
        /// skipped.
        /// </summary>
        public static List<string[]> StonesFor(string key)
        {
            var c = FefRealmPlus.Campaign;
            var keep = new List<string[]>();
            if (c != null && c.Hub == key)
            {
                var ms = FefLegacy.Others();
                keep.AddRange(ms.Skip(Math.Max(0, ms.Count - 3)));          // the last three
            }
            foreach (var r in FefLegacy.Past())
                if (FefLegacy.HubKey(r) == key && FefLegacy.Same(key, FefLegacy.HubName(r)) && !keep.Contains(r)) keep.Add(r);
            return keep;
        }
        public static void Place(FefRealmBuild.Instance inst, Transform parent)
        {
            var mine = StonesFor(inst.Key);
            // Lair marks are past records whose lair key and name both match this realm.
            var lairsPast = FefLegacy.Past().Where(f => FefLegacy.LairKey(f) == inst.Key && FefLegacy.Same(inst.Key, FefLegacy.LairName(f))).ToList();
            if (mine.Count == 0 && lairsPast.Count == 0) return;
            // The fixed name lets Tick find and replace the whole group.
            var root = new GameObject("legacy_marks").transform;
            root.SetParent(parent, false);
            var e = inst.Realm.Layout.Entry;
            var mat = FefRealmBuild.MainMaterial(FefRealmBuild.Tpl("stone_wall_2x1", "stone_wall_1x1", "stone_floor_2x2"));
            // k is shared by every Spot call, so each mark carries the spiral on: k=0 tries angle
            // -0.9 rad at 6 m, k=1 -1.45 rad at 6.35 m, up to 40 tries.
            int k = 0;
            Vector3 Spot()
            {
                while (k < 40)
                {
                    float ang = -0.9f - (k * 0.55f), r = 6f + k * 0.35f; k++;
                    float x = (float)e[0] + Mathf.Cos(ang) * r, z = (float)e[1] + Mathf.Sin(ang) * r;
                    if (FefRealmBuild.Clear(inst, x, z, 1.5f, null)) return inst.World(x, z);
                }
                // After 40 failed tries every later mark lands on this one fixed spot.
                return inst.World(e[0] - 5, e[1] - 3);
            }
            GameObject Slab(Transform t, Vector3 local, Vector3 size)
            {
                var b = GameObject.CreatePrimitive(PrimitiveType.Cube);
                b.transform.SetParent(t, false); b.transform.localPosition = local; b.transform.localScale = size;
                if (mat != null) b.GetComponent<Renderer>().sharedMaterial = mat;
                return b;
            }
            foreach (var rec in mine)
            {
                Vector3 spot = Spot();
                var o = new GameObject("legacy_stone"); o.transform.SetParent(root, false); o.transform.position = spot;
                // Faces the stone toward the realm entry; the tiny forward term keeps LookRotation
                // off a zero vector when the spot sits on the entry.
                o.transform.rotation = Quaternion.LookRotation(new Vector3(inst.Entry.x - spot.x, 0f, inst.Entry.z - spot.z).normalized + Vector3.forward * 0.001f);
                Slab(o.transform, new Vector3(0f, 0.2f, 0f), new Vector3(1.8f, 0.4f, 0.9f));      // base
                Slab(o.transform, new Vector3(0f, 1.5f, 0f), new Vector3(1.1f, 2.3f, 0.35f));     // stone
                o.AddComponent<FefLegacyStone>().Record = rec; Stones++;
            }
            foreach (var rec in lairsPast)
            {
                Vector3 spot = Spot();
                // A "spared" third field picks a banner, anything else a cairn; the object name
                // also drives FefLegacyStone.Lair.
                var o = new GameObject(rec[2] == "spared" ? "legacy_banner" : "legacy_cairn"); o.transform.SetParent(root, false); o.transform.position = spot;
                if (rec[2] == "spared")
                {
                    var pole = FefRealmBuild.Tpl("wood_pole_log", "wood_pole"); var flag = FefRealmBuild.Tpl("piece_banner05", "piece_banner03", "piece_banner01");
                    // Scales the pole to about 3.2 m using the template's bounds height, with a
                    // 0.5 floor on the divisor.
                    if (pole != null) FefRealmBuild.PlaceBase(pole, spot, Quaternion.identity, new Vector3(0.8f, 3.2f / Mathf.Max(0.5f, pole.B.size.y), 0.8f), o.transform);
                    if (flag != null) FefRealmBuild.PlaceBase(flag, spot + Vector3.up * 1.9f + Vector3.forward * 0.3f, Quaternion.identity, Vector3.one, o.transform);
                }
                else
                {
                    // Four stacked slabs 0.55 m apart with widths 2.2, 1.75, 1.3 and 0.85, each
                    // turned 23° more than the one below.
                    for (int s = 0; s < 4; s++) Slab(o.transform, new Vector3(0f, 0.3f + s * 0.55f, 0f), new Vector3(2.2f - s * 0.45f, 0.6f, 2.2f - s * 0.45f)).transform.localRotation = Quaternion.Euler(0f, s * 23f, 0f);
                    var fire = new GameObject("legacy_fire"); fire.transform.SetParent(o.transform, false); fire.transform.localPosition = new Vector3(0f, 2.8f, 0f);
                    var lt = fire.AddComponent<Light>(); lt.type = LightType.Point; lt.color = new Color(1f, 0.75f, 0.4f); lt.range = 10f; lt.intensity = 1.4f; lt.shadows = LightShadows.None;
                }
                // Lair marks get their own trigger box for hover and use; stones rely on the
                // colliders Unity's cube primitives carry.
                var trig = o.AddComponent<BoxCollider>(); trig.size = new Vector3(1.6f, 3f, 1.6f); trig.center = new Vector3(0f, 1.5f, 0f);
                o.AddComponent<FefLegacyStone>().Record = rec; Lairs++;
            }
        }
        /// <summary>
        /// The signature is the past-tale count plus the seed, so a change that keeps the count the
        /// same is not noticed.
        /// </summary>
        public static void Tick()
        {
            string sig = FefLegacy.Past().Count + "|" + FefRealmPlus.Campaign?.Seed;
            if (sig == s_sig) return;
            bool first = s_sig == null;
            s_sig = sig;
            // The first call only records the signature, because the build patch below already
            // placed the marks.
            if (first) return;                               // build-time finds them
            foreach (var inst in FefRealm.Instances.Values)
            {
                if (inst.Details == null) continue;
                var old = inst.Details.transform.Find("legacy_marks");
                // Unity destroys the old group at the end of the frame, so old and new marks exist
                // together until then.
                if (old != null) UnityEngine.Object.Destroy(old.gameObject);
                try { Place(inst, inst.Details.transform); } catch (Exception e) { Jotunn.Logger.LogWarning("fef legacy marks: " + e.Message); }
            }
        }
        private static string s_sig;
    }

    public class FefLegacyStone : MonoBehaviour, Hoverable, Interactable
    {
        public string[] Record;
        /// <summary>
        /// Any mark not named legacy_stone, whether banner or cairn, counts as a lair mark.
        /// </summary>
        private bool Lair => name != "legacy_stone";
        public string GetHoverText() => Record != null ? FefLoc.L(FefRealmNpc.Loc((Lair ? (Record[2] == "spared" ? Record[1] + "'s banner, still flying" : "A victory cairn") : "A memorial stone") + "\n<color=#c0c0c0>" + Record[0] + "</color>\n[<color=yellow><b>$KEY_Use</b></color>] Read")) : "";
        public string GetHoverName() => FefLoc.L(Lair ? "Cairn" : "Memorial");
        public float GetHoverOffset() => 2f;
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Held use, a missing record and other players are refused, so only the local player
            // reads a mark.
            if (hold || Record == null || !(user is Player p) || p != Player.m_localPlayer) return false;
            string line = Lair && Record[2] == "spared" ? Record[1] + " was spared here, and the banner was never taken down. " + FefLegacy.Inscription(Record)
                : FefLegacy.Inscription(Record);
            p.Message(MessageHud.MessageType.Center, FefLoc.L(line));
            FefDiceLog.Add(line);
            return true;
        }
    }
    [HarmonyPatch(typeof(FefRealmBuild), "BuildDetails")]
    public static class FefLegacyMarks_Build_Patch
    {
        /// <summary>
        /// Same first-build check as the rival camp patch, so the marks are placed once per details
        /// build.
        /// </summary>
        [HarmonyPrefix] static void Prefix(FefRealmBuild.Instance inst, out bool __state) { __state = inst != null && inst.Details == null; }
        [HarmonyPostfix] static void Postfix(FefRealmBuild.Instance inst, bool __state)
        {
            if (!__state || inst == null || inst.Details == null) return;
            try { FefLegacyMarks.Place(inst, inst.Details.transform); } catch (Exception e) { Jotunn.Logger.LogWarning("Realm Forge: legacy marks: " + e.Message); }
        }
    }
}
