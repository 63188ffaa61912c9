/*
 * Keeps the world objects for the current tale's relics in step with the tale state, on the
 * client, once per second. ClientTick collects the relics whose item state is 1 and whose realm
 * instance has built details, destroys cached relics that are no longer wanted, and builds the
 * missing ones with MakeRelic. The same tick posts a hint line when the local player enters the
 * tale's realm. FefTaleRelic spins each relic's orb and marks the item taken when the local player
 * uses it. Two Harmony postfixes add the dialogue marker to NPC hover text and swap in
 * tale-specific barks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace FairyRace;

/// <summary>In-world pieces of the current tale, client display.</summary>
public static class FefTaleWorld
{
    /// <summary>
    /// Relic objects keyed by relic id. A value can turn Unity-null if the object is destroyed
    /// elsewhere, which is why ClientTick checks each entry.
    /// </summary>
    private static readonly Dictionary<string, GameObject> s_relics = new();
    /// <summary>
    /// Time.time at which the next ClientTick pass may run.
    /// </summary>
    private static float s_next;
    /// <summary>
    /// Realm key the local player stood in on the last tick, or null outside any realm instance.
    /// The entry hint fires only when this changes.
    /// </summary>
    private static string? s_lastRealm;
    /// <summary>
    /// Count of relics built; it is only ever incremented here.
    /// </summary>
    public static int Placed;
    /// <summary>
    /// World position of the most recently built relic.
    /// </summary>
    public static Vector3 LastRelicPos;

    /// <summary>The relic in this world, if one exists.</summary>
    public static GameObject? RelicObject(string id)
        => s_relics.TryGetValue(id, out var g) && g != null ? g : null;

    /// <summary>
    /// Throttled to one pass per second: a call at 10.3 s sets s_next to 11.3 s, so calls before
    /// then return at once.
    /// </summary>
    internal static void ClientTick()
    {
        if (Time.time < s_next) return;
        s_next = Time.time + 1f;
        var c = FefRealmPlus.Campaign;
        var want = new Dictionary<string, FefTale.Spine>();
        // Only relics in item state 1 are wanted. Once Take sets state 2, the relic drops out of
        // this set and is destroyed on the next pass.
        if (c != null && FefTale.On)
            foreach (var sp in FefTale.Pieces(c))
                if (FefTale.ItemState(sp.RelicId) == 1)
                {
                    // MakeRelic finds the realm again and parents the relic to its Details, so a
                    // relic is wanted only when both exist.
                    var inst = FefRealm.Find(sp.RelicRealm);
                    if (inst != null && inst.Details != null)
                        want[sp.RelicId] = sp;
                }

        // drop relics no longer wanted (e.g. a new tale began)
        foreach (var id in s_relics.Keys.ToList())
            if (!want.ContainsKey(id) || s_relics[id] == null)
            {
                // Destroyed Unity objects compare equal to null, so such entries are only removed
                // from the map, not destroyed again.
                if (s_relics[id] != null) UnityEngine.Object.Destroy(s_relics[id]);
                s_relics.Remove(id);
            }

        // Each build is wrapped on its own, so one bad relic does not block the others. A failure
        // stores no entry, so the build is retried on the next pass.
        foreach (var kv in want)
            if (!s_relics.ContainsKey(kv.Key))
                try
                {
                    // MakeRelic returns a new object or throws, so the null check is only a guard.
                    var go = MakeRelic(kv.Value);
                    if (go != null) { s_relics[kv.Key] = go; Placed++; }
                }
                catch (Exception e) { Jotunn.Logger.LogWarning("fef tale relic: " + e.Message); }

        // realm-entry hint, once per entry
        var pl = Player.m_localPlayer;
        // Hint logic: it fires at most once per entry into a realm.
        if (pl == null || c == null) return;
        var key = FefRealm.InstanceAt(pl.transform.position)?.Key;
        // Leaving all realms sets the key to null, so walking out and back into the same realm
        // shows the hint again.
        if (key == s_lastRealm) return;
        // The key is recorded before the tale checks, so a realm that gets no hint is not
        // re-checked until the player changes realm.
        s_lastRealm = key;
        var tale = FefTale.Current;
        if (key == null || tale == null || tale.Realm != key || !FefTale.On) return;
        // Lair tales ignore the stage. Otherwise, for example, stage 1 with no errand realm and no
        // witness gives "Ask around.", and any stage above 2 gives an empty string, which posts
        // nothing.
        int st = FefTale.Stage(key);
        string h = tale.Lair
            ? c.Villain + " is here somewhere. They may want to talk before it starts."
            : st switch
            {
                0 => "Look for " + tale.LeadName + " the " + tale.LeadRole + " - the one marked [!]. They need help.",
                1 when tale.ErrandRealm == null => tale.WitnessName == null
                    ? "Ask around."
                    : tale.WitnessName + " saw something. Talk to them.",
                1 => "The way in lies with " + tale.ErrandNpc + " back in "
                        + FefRealmPlus.RealmName(tale.ErrandRealm) + (tale.WitnessName != null
                            ? " - or press " + tale.WitnessName + " here." : "."),
                2 => "You know where they are: the " + tale.Building + ".",
                _ => ""
            };
        if (h.Length > 0) FefDmTalk.AddLine("hint", "", FefRealmPlus.RealmName(key) + ": " + h);
    }

    /// <summary>
    /// Places the relic next to the layout building whose key label's place word matches
    /// RelicBuilding. If there is no such building, it is placed at an offset from the realm entry.
    /// </summary>
    private static GameObject MakeRelic(FefTale.Spine sp)
    {
        var r = FefRealm.Find(sp.RelicRealm)!;
        var realm = r.Realm;
        var key = realm.Keys?.FirstOrDefault(k => k != null && FefTale.PlaceWord(k.Label) == sp.RelicBuilding);
        var bc = key != null ? realm.Layout.Structs.FirstOrDefault(s => s.Key == key.No) : null;
        double wx, wz;
        if (bc != null)
        {
            // just outside the building, on the side away from the realm's centre
            var away = new Vector2((float)-bc.X, (float)-bc.Z);
            // The layout origin is treated as the realm's centre. A building sitting on it gives a
            // near-zero vector, so the side falls back to Vector2.up.
            if (away.sqrMagnitude < 0.01f) away = Vector2.up;
            away.Normalize();
            // Half the larger footprint side plus 2 m. For example, a building at (10, 0) sized 8
            // by 6 gives away = (-1, 0) and d = 6, so the relic goes to (4, 0).
            var d = (float)Math.Max(bc.W, bc.D) * 0.5f + 2f;
            wx = bc.X + away.x * d;
            wz = bc.Z + away.y * d;
        }
        else
        {
            // Fallback: 6 m along both axes from the layout entry point.
            wx = realm.Layout.Entry[0] + 6;
            wz = realm.Layout.Entry[1] + 6;
        }

        // a relic in sheer open space is unreachable - snap it onto a free stone tile
        if (FefRealmBuild.ClearSpot(r, wx, wz, 1.2f, out var sx, out var sz)) { wx = sx; wz = sz; }
        // Layout x/z is converted to a world position through the realm instance; the final
        // position is set after parenting.
        var wp = r.World(wx, wz, 0);
        var go = new GameObject("tale_relic_" + sp.RelicId);
        go.transform.SetParent(r.Details.transform, true);
        go.transform.position = wp;
        // Stone material from the first matching template. If it is null, the primitives keep
        // their default material.
        var mat = FefRealmBuild.MainMaterial(FefRealmBuild.Tpl("stone_wall_1x1", "stone_wall_2x1", "stone_floor_2x2"));
        // Builds one primitive part. Its own collider is removed so that only the single
        // BoxCollider added below takes hover and interaction.
        GameObject Part(PrimitiveType t, Vector3 local, Vector3 size, Transform parent)
        {
            var o = GameObject.CreatePrimitive(t);
            o.transform.SetParent(parent, false);
            o.transform.localPosition = local;
            o.transform.localScale = size;
            var cl = o.GetComponent<Collider>();
            if (cl != null) UnityEngine.Object.Destroy(cl);
            if (mat != null) o.GetComponent<Renderer>().sharedMaterial = mat;
            return o;
        }
        // Plinth: a base slab, a column and a cap, stacked up to about 1.16 m.
        Part(PrimitiveType.Cube, new Vector3(0, 0.15f, 0), new Vector3(1.1f, 0.3f, 1.1f), go.transform);
        Part(PrimitiveType.Cube, new Vector3(0, 0.65f, 0), new Vector3(0.6f, 0.8f, 0.6f), go.transform);
        Part(PrimitiveType.Cube, new Vector3(0, 1.1f, 0), new Vector3(0.8f, 0.12f, 0.8f), go.transform);
        var th = FefTale.Theme;
        // The orb and light sit on a separate child, so FefTaleRelic.Update can spin and bob them
        // without moving the plinth. The 1.45 m height matches the bob baseline in Update.
        var piece = new GameObject("piece");
        piece.transform.SetParent(go.transform, false);
        piece.transform.localPosition = new Vector3(0, 1.45f, 0);
        var orb = Part(PrimitiveType.Sphere, Vector3.zero, new Vector3(0.32f, 0.32f, 0.32f), piece.transform);
        // A tint failure is swallowed, leaving the orb in the plinth material. Emission is twice
        // the theme glow.
        try
        {
            var pb = new MaterialPropertyBlock();
            pb.SetColor("_Color", th.Glow);
            pb.SetColor("_EmissionColor", th.Glow * 2f);
            orb.GetComponent<Renderer>().SetPropertyBlock(pb);
        }
        catch { }
        var light = piece.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = th.Glow;
        light.range = 7f;
        light.intensity = 2.2f;
        light.shadows = LightShadows.None;
        // A 1.2 x 1.9 x 1.2 box centred at 0.95 m reaches from the ground to 1.9 m and covers the
        // orb at 1.45 m.
        var col = go.AddComponent<BoxCollider>();
        col.size = new Vector3(1.2f, 1.9f, 1.2f);
        col.center = new Vector3(0, 0.95f, 0);
        var relic = go.AddComponent<FefTaleRelic>();
        relic.Id = sp.RelicId;
        relic.Piece = sp.Piece;
        relic.Spin = piece.transform;
        LastRelicPos = wp;
        return go;
    }
}

/// <summary>A story piece lying in the world: pick it up any time.</summary>
public class FefTaleRelic : MonoBehaviour, Hoverable, Interactable
{
    public string Id;
    public string Piece;
    public Transform? Spin;
    /// <summary>
    /// Set on the first successful Interact, so repeated presses before deactivation cannot take
    /// the relic twice.
    /// </summary>
    private bool m_taken;

    private void Update()
    {
        if (Spin != null)
        {
            // Turns 40 degrees per second and bobs 0.06 m above and below 1.45 m.
            Spin.localRotation = Quaternion.Euler(0f, Time.time * 40f, 0f);
            Spin.localPosition = new Vector3(0, 1.45f + Mathf.Sin(Time.time * 1.7f) * 0.06f, 0);
        }
    }

    public string GetHoverText() => FefLoc.L(FefRealmNpc.Loc(FefTale.Cap(Piece) + "\n<color=#c0c0c0>A piece of " + FefTale.Theme.Mac + "</color>\n[<color=yellow><b>$KEY_Use</b></color>] Take it"));
    public string GetHoverName() => FefLoc.L(FefTale.Cap(Piece));
    public float GetHoverOffset() => 1.6f;
    /// <summary>
    /// Using an item on a relic does nothing.
    /// </summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Only a tap by the local player counts; holds, other humanoids and an already-taken relic
        // are refused.
        if (hold || m_taken || !(user is Player p) || p != Player.m_localPlayer) return false;
        m_taken = true;
        Take(p);
        return true;
    }

    public void Take(Player p)
    {
        // Item state 2 takes the relic out of ClientTick's wanted set, so the next pass destroys
        // this object.
        FefTale.SetItem(Id, 2, p.GetPlayerName());
        // Clients also record the taken state in the "_tale" memory under "item:" plus the id.
        if (!FefTale.IsServer)
        {
            // tell the server it's taken
            FefRealmPlus.Mem("_tale")["item:" + Id] = "2";
        }
        var msg = "You take up " + Piece + ". It hums faintly, like something listening.";
        p.Message(MessageHud.MessageType.Center, FefLoc.L(msg));
        FefDiceLog.Add(p.GetPlayerName() + " takes up " + Piece + ".");
        FefDmTalk.AddLine("beat", "", msg);
        // Hidden at once, without waiting for the next ClientTick pass to destroy it.
        gameObject.SetActive(false);
    }
}

/// <summary>NPC talk for the current tale (client-driven text).</summary>
[HarmonyLib.HarmonyPatch(typeof(FefRealmNpc), nameof(FefRealmNpc.GetHoverText))]
public static class FefTale_NpcHover_Patch
{
    private static void Postfix(FefRealmNpc __instance, ref string __result)
    {
        try
        {
            // Appended only when the marker is non-empty; any exception leaves the original hover
            // text untouched.
            var m = FefDialogue.Marker(__instance);
            if (m.Length > 0) __result += m;
        }
        catch { }
    }
}

/// <summary>
/// Replaces NPC barks in the tale's realm while the tale is on; errors keep the game's bark.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(FefRealmNpc), nameof(FefRealmNpc.Bark))]
public static class FefTale_NpcBark_Patch
{
    private static void Postfix(FefRealmNpc __instance, ref string __result)
    {
        try
        {
            if (!FefTale.On || __instance?.Npc == null) return;
            var tale = FefTale.Current;
            var inst = FefRealm.InstanceAt(__instance.transform.position);
            if (tale == null || inst == null || tale.Realm != inst.Key) return;
            int st = FefTale.Stage(inst.Key);
            // Each branch rolls its own chance: the lead at stage 0 calls for help 70% of the
            // time, the witness at stage 1 mutters 40% of the time, and any NPC before stage 2
            // gossips 15% of the time. A lead whose 70% roll fails still gets the 15% gossip roll.
            if (tale.LeadName == __instance.Npc.Name && st == 0 && UnityEngine.Random.value < 0.7f)
                __result = new[] { "You there! Please - we need help!", "Travellers! Over here, please!", "Are you the ones they sent? Please, a word!" }[UnityEngine.Random.Range(0, 3)];
            else if (tale.WitnessName == __instance.Npc.Name && st == 1 && UnityEngine.Random.value < 0.4f)
                __result = new[] { "(glancing over their shoulder)", "I didn't see anything. Nothing.", "(muttering) They'll come back. They always come back." }[UnityEngine.Random.Range(0, 3)];
            else if (st < 2 && UnityEngine.Random.value < 0.15f)
                __result = FefTale.Fill(FefTale.Pick(FefTale.Theme.Gossip, __instance.Npc.Name + UnityEngine.Time.frameCount), null, inst.Key);
        }
        catch { }
    }
}
