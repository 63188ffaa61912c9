using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

// Small runtime glue for the hire system.
//
// FefHire_* is the Harmony layer. Each patch looks up a FefHireling and
// changes how a generic game system treats it.

namespace FairyRace;

[HarmonyPatch(typeof(Character), nameof(Character.CheckDeath))]
public static class FefHire_Death_Patch
{
    private static bool Prefix(Character __instance)
    {
        // Only a living character at zero health or below gets past this. Everything else keeps
        // the game's own death check.
        if (__instance.IsDead() || __instance.GetHealth() > 0f) return true;
        var h = __instance.GetComponent<FefHireling>();
        if (h == null) return true;

        // Already down: hold at 1 HP instead of dying.
        if (h.Downed) { __instance.SetHealth(1f); return false; }
        // GoDown returning false means the hireling cannot go down, so the original CheckDeath
        // runs and it dies normally.
        return !h.GoDown();   // go down instead of dying, if it can
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.Damage))]
public static class FefHire_Damage_Patch
{
    /// <summary>
    /// High priority lets this decide before lower-priority Damage prefixes see the hit. A downed
    /// hireling's hit is dropped before they can act on it.
    /// </summary>
    [HarmonyPriority(Priority.High)]
    private static bool Prefix(Character __instance, HitData hit)
    {
        var h = __instance.GetComponent<FefHireling>();
        if (h == null) return true;

        // A downed hireling takes no damage. A hostile, non-player attacker in
        // a turn-based fight is reported to it instead.
        if (h.Downed)
        {
            // Errors while reporting the attacker are swallowed, so a downed hireling still takes
            // no damage.
            try
            {
                var downAttacker = hit?.GetAttacker();
                if (downAttacker != null && !FefCombat.IsFriendly(downAttacker) && !(downAttacker is Player)
                    && FefRoundHeal.InTbFight(__instance))
                    h.DamagedWhileDown(downAttacker);
            }
            catch { }
            return false;
        }

        var attacker = hit?.GetAttacker();
        var attackerH = attacker != null ? attacker.GetComponent<FefHireling>() : null;

        // Brawlers fight the whole party, so a brawler on either side of the
        // hit decides it: it may damage a hireling, and a hireling may damage
        // back, whoever threw first.
        if (h.IsBrawler || (attackerH != null && attackerH.IsBrawler))
        {
            // Hurt runs before the original Damage applies the hit, so it sees the health from
            // before the hit.
            h.Hurt();
            return true;   // ordinary fight
        }

        // Ordinary hireling: protect the children.
        if (attacker is Player attackerPlayer && !attackerPlayer.IsPVPEnabled()) return false;
        // Hireling-on-hireling hits are dropped only when neither side is a brawler, because the
        // brawler case returned above.
        if (attackerH != null) return false;   // another hired companion
        h.Hurt();
        return true;
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.Heal))]
public static class FefHire_Heal_Patch
{
    private static void Postfix(Character __instance, float hp)
    {
        __instance.GetComponent<FefHireling>()?.OnHealed(hp);
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.GetHoverText))]
public static class FefHire_Hover_Patch
{
    private static void Postfix(Character __instance, ref string __result)
    {
        var h = __instance.GetComponent<FefHireling>();
        if (h != null)
            __result = FefLoc.L(Localization.instance.Localize(h.HoverText()));
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.GetHoverName))]
public static class FefHire_HoverName_Patch
{
    private static void Postfix(Character __instance, ref string __result)
    {
        var h = __instance.GetComponent<FefHireling>();
        if (h != null) __result = FefLoc.L(h.Name);
    }
}

// Wages are charged from the local player's own Update.
[HarmonyPatch(typeof(Player), nameof(Player.Update))]
public static class FefHire_Wage_Patch
{
    private static void Postfix(Player __instance)
    {
        // Every Player runs Update, so without this check wages would be charged once per loaded
        // player each frame.
        if (__instance != Player.m_localPlayer) return;
        try { FefHire.WageTick(__instance); }
        catch (System.Exception e) { Jotunn.Logger.LogWarning("Companions: wages: " + e.Message); }
    }
}

// Pack reload — WITHOUT reloading the companion's inventory needlessly.
//
// Container.Load() rebuilds the whole pack whenever the container's ZDO
// revision has moved. A hash of the stored bytes is the real test: if the
// hash is the same, skip the reload entirely and just advance the revision.
// If it differs (a real change), load as normal.
[HarmonyPatch(typeof(Container), nameof(Container.Load))]
public static class FefHire_PackLoad_Patch
{
    public static int Hash(byte[] b)
    {
        if (b == null) return 0;
        unchecked
        {
            int h = (int)2166136261;
            // FNV-1a over the stored bytes, then the length is XORed in. A null array hashes to 0,
            // so a pack with no stored items and a hireling whose PackHash is still 0 count as
            // unchanged.
            foreach (var x in b) h = (h ^ x) * 16777619;
            return h ^ b.Length;
        }
    }

    private static bool Prefix(Container __instance, ref bool __result)
    {
        var h = __instance.GetComponent<FefHireling>();
        if (h == null || __instance.m_nview == null || !__instance.m_nview.IsValid()) return true;

        var zdo = __instance.m_nview.GetZDO();
        int now = Hash(zdo.GetByteArray(ZDOVars.s_items, null));
        // Equal hashes skip the rebuild. Two different packs that collide would also skip it,
        // leaving the old contents in memory until the next real change.
        if (now == h.PackHash)
        {
            // Nothing changed in the stored pack, so there is nothing to
            // load. Catch the revision up so this does not look like a change
            // next frame, and report "no change".
            __instance.m_lastRevision = zdo.DataRevision;
            // Container.Load returns whether it reloaded. Reporting false here tells callers that
            // nothing in the pack moved.
            __result = false;
            return false;
        }
        // Genuinely changed: let the reload run.
        h.PackHash = now;
        h.Reloads++;           // diagnostic: counts REAL loads
        return true;
    }
}

// Keep our hash current when WE do the saving, so a write we made ourselves is
// not mistaken for an outside change.
[HarmonyPatch(typeof(Container), nameof(Container.Save))]
public static class FefHire_PackSave_Patch
{
    private static void Postfix(Container __instance)
    {
        var h = __instance.GetComponent<FefHireling>();
        if (h != null && __instance.m_nview != null && __instance.m_nview.IsValid())
            h.PackHash = FefHire_PackLoad_Patch.Hash(__instance.m_nview.GetZDO().GetByteArray(ZDOVars.s_items, null));
    }
}

// The hire rides the Party window.
//
// There is no second window for companions. Each loaded companion owned by the
// local player, or hired by a member of the local player's party, is added to
// the party's card list, up to the window's shown cap.
[HarmonyPatch(typeof(FefPartyWindow), nameof(FefPartyWindow.Cards))]
public static class FefHire_PartyCards_Patch
{
    private static void Postfix(Player me, List<FefPartyWindow.Card> __result)
    {
        if (me == null || __result == null) return;
        try
        {
            string party = FefParty.PartyOf(me);
            // With no MaxShown config entry the cap is 8. Cards already in the list, such as party
            // members, use up seats first.
            int cap = FefPartyWindow.MaxShown != null ? FefPartyWindow.MaxShown.Value : 8;
            // Nearest first, and only as many as there are seats left.
            var loaded = FefHire.Loaded()
                .OrderBy(x => Vector3.Distance(x.transform.position, me.transform.position));
            foreach (var h in loaded)
            {
                if (__result.Count >= cap) break;
                var hirer = h.Hirer;
                // The companion is shown if the local player owns it, or if its hirer is in the
                // same party. With no party, only owned companions are shown.
                if (h.OwnerId != me.GetPlayerID()
                    && (hirer == null || party == null || FefParty.PartyOf(hirer) != party)) continue;
                __result.Add(new FefPartyWindow.Card
                {
                    Name = h.Name,
                    LevelClass = "Lv " + h.Level + " " + FefHire.ClassName(h.Class) + " (" + (hirer != null ? hirer.GetPlayerName() : h.OwnerName) + ")",
                    Hp = h.Hum.GetHealth(), HpMax = Mathf.Max(1f, h.Hum.GetMaxHealth()),
                    Downed = h.Downed ? 1 : 0, Ac = h.AC,
                    Dist = Vector3.Distance(h.transform.position, me.transform.position),
                    Who = h.Hum, Key = FefPartyPortraits.KeyOf(h.Hum), NoStamina = true
                });
            }
        }
        catch { }
    }
}

// A party may not outgrow the cap. The count includes every companion the
// party commands, so the invite that would go past the cap is declined.
[HarmonyPatch(typeof(FefParty), nameof(FefParty.Invite))]
public static class FefHire_PartyInvite_Patch
{
    private static bool Prefix(Player me, ref string __result)
    {
        // A MaxParty of zero or less turns the limit off.
        if (me == null || FefHire.MaxParty <= 0) return true;
        int count = FefHire.PartySize(me);
        // Example: MaxParty 6 and a PartySize of 5 lets the invite through, since 5+1=6. A
        // PartySize of 6 declines it.
        if (count + 1 <= FefHire.MaxParty) return true;
        __result = FefLoc.L("your party is full (" + count + " of " + FefHire.MaxParty + ", counting companions).");
        return false;
    }
}

// An acceptor brings their own companions with them. A party that cannot fit
// the acceptor and their companions declines the accept.
[HarmonyPatch(typeof(FefParty), nameof(FefParty.Accept))]
public static class FefHire_PartyAccept_Patch
{
    private static readonly System.Reflection.FieldInfo s_pending =
        HarmonyLib.AccessTools.Field(typeof(FefParty), "s_pendingId");

    private static bool Prefix(Player me, ref string __result)
    {
        if (me == null || FefHire.MaxParty <= 0) return true;
        // The pending party id is read by reflection. If the field is absent or null, the accept
        // goes ahead unchecked.
        string partyId = s_pending?.GetValue(null) as string;
        if (partyId == null) return true;
        // count members that are in the SAME party as the pending invite, with their companions.
        int count = 0;
        foreach (var p in Player.GetAllPlayers())
            if (p != null && p != me && FefParty.PartyOf(p) == partyId) count += 1 + FefHire.CompanionsOf(p);
        // The count is at least 1, so a party with no other loaded members still counts one seat
        // for its inviter.
        count = Mathf.Max(1, count);
        int mine = 1 + FefHire.CompanionsOf(me);
        // Example: two members with one companion each give count 4. An acceptor with two
        // companions adds mine 3, so 7 is declined when MaxParty is 6.
        if (count + mine <= FefHire.MaxParty) return true;
        __result = FefLoc.L("that party is full (" + count + " + you and your companions = " + (count + mine) + ", most allowed " + FefHire.MaxParty + ").");
        return false;
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
public static class FefHire_ReviveLock_Patch
{
    // While the local player is helping a companion up, they stand still.
    private static void Prefix(Player __instance,
        ref Vector3 movedir,
        ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold,
        ref bool block, ref bool blockHold, ref bool jump, ref bool crouch,
        ref bool run, ref bool autoRun, ref bool dodge)
    {
        if (__instance != Player.m_localPlayer) return;
        if (FefHireling.LocalRevive == null) return;

        // Crouch is left alone, so the player can still crouch while helping someone up.
        movedir = Vector3.zero;
        attack = attackHold = secondaryAttack = secondaryAttackHold = false;
        block = blockHold = jump = run = autoRun = dodge = false;
    }
}

// A downed hireling is nobody's enemy: BaseAI.IsEnemy reports false whenever
// either side is in the downed set.
[HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), new[] { typeof(Character), typeof(Character) })]
public static class FefHire_DownedNotEnemy_Patch
{
    private static void Postfix(Character a, Character b, ref bool __result)
    {
        // The quick exits skip the set lookups on the common paths where the pair is not enemies
        // or nobody is downed.
        if (!__result || FefHire.DownedSet.Count == 0) return;
        if ((b != null && FefHire.DownedSet.Contains(b)) ||
            (a != null && FefHire.DownedSet.Contains(a)))
            __result = false;
    }
}

// Drives the minimap pins for companions, and ONE tiny overlay: a progress bar
// visible only while the local player is helping a downed companion up.
public class FefHireRunner : MonoBehaviour
{
    private static FefHireRunner s_inst;
    private static readonly Dictionary<ZDOID, Minimap.PinData> s_pins = new Dictionary<ZDOID, Minimap.PinData>();
    private static Minimap s_map;   // the map the pins below belong to
    private float m_tick;

    public static void Ensure()
    {
        if (s_inst != null) return;
        var go = new GameObject("FEF_HireRunner");
        Object.DontDestroyOnLoad(go);
        s_inst = go.AddComponent<FefHireRunner>();
    }

    public static int PinCount => s_pins.Count;

    public static bool HasPin(ZDOID id) => s_pins.ContainsKey(id);
    public static Minimap.PinData PinOf(ZDOID id)
        => s_pins.TryGetValue(id, out var p) ? p : null;
    public static Color PinColorOf(ZDOID id)
        => s_pins.TryGetValue(id, out var p) && FefMapPins.TintOf(p, out var c) ? c : Color.white;

    private void Update()
    {
        FefJobs.TickAssign();

        var map = Minimap.instance;
        var me = Player.m_localPlayer;
        // When the Minimap instance changes, the old pins belonged to the previous map and cannot
        // be removed from the new one, so they are dropped without RemovePin.
        if (map != s_map) { s_pins.Clear(); s_map = map; }   // new map: old pins are gone
        if (map == null) return;
        // With no local player, every pin is removed. It comes back on the next scan once a player
        // exists.
        if (me == null) { Clear(); return; }

        // Pins are cheap to repaint and the scan is not, so this runs on a beat
        // rather than every frame.
        m_tick -= Time.deltaTime;
        if (m_tick > 0f) return;
        // The scan runs at most every 0.5 s. The first call scans at once because m_tick starts at
        // 0.
        m_tick = 0.5f;

        // Only YOUR companions and those of your party.
        var live = new Dictionary<ZDOID, System.ValueTuple<string, Vector3>>();
        var own = new HashSet<ZDOID>();
        string party = FefParty.PartyOf(me);
        foreach (var h in FefHire.Loaded())
        {
            // A hireling with no ZDO id, or one that is waiting, gets no pin even if it belongs to
            // you.
            if (h.Id == ZDOID.None || h.Waiting) continue;
            var hirer = h.Hirer;
            bool mine = h.OwnerId == me.GetPlayerID();
            if (!mine && (hirer == null || party == null || FefParty.PartyOf(hirer) != party)) continue;
            live[h.Id] = new System.ValueTuple<string, Vector3>(h.Name, h.transform.position);
            if (mine) own.Add(h.Id);
        }

        // Companions on your roster that are not loaded nearby still get a pin
        // from their ZDO, unless they are waiting.
        if (ZDOMan.instance != null)
            foreach (var e in FefHire.Roster(me))
            {
                // Loaded companions already in live keep their live position. The roster only
                // fills in companions that are not loaded.
                if (!FefFreeze.TryId(e.Id, out var liveId) || live.ContainsKey(liveId)) continue;
                var z = ZDOMan.instance.GetZDO(liveId);
                if (z == null || z.GetBool(FefHire.ZWaiting)) continue;
                live[liveId] = new System.ValueTuple<string, Vector3>(e.Name, z.GetPosition());
                // Roster entries come from your own roster, so their pins always get the own
                // colour.
                own.Add(liveId);          // yours by construction
            }
        bool moved = false;

        foreach (var k in s_pins.Keys.ToList())
            if (!live.ContainsKey(k))
            {
                // The tint is taken off before the pin is removed, so no tint entry is left behind
                // for a dead pin.
                FefMapPins.Untint(s_pins[k]);
                map.RemovePin(s_pins[k]);
                s_pins.Remove(k);
                moved = true;
            }

        foreach (var kv in live)
        {
            // A null entry left in the dictionary is replaced with a fresh pin rather than reused.
            if (!s_pins.TryGetValue(kv.Key, out var pin) || pin == null)
            {
                pin = map.AddPin(kv.Value.Item2, Minimap.PinType.Player, kv.Value.Item1, false, false, 0L, default);
                s_pins[kv.Key] = pin;
                moved = true;
            }
            // 0.04 is 0.2 squared. Moves under 0.2 m leave the pin where it is and do not force a
            // map refresh.
            if ((pin.m_pos - kv.Value.Item2).sqrMagnitude > 0.04f) { pin.m_pos = kv.Value.Item2; moved = true; }
            if (pin.m_name != kv.Value.Item1) { pin.m_name = kv.Value.Item1; moved = true; }
            // Own colour for yours, ally colour for your party's. Constantly
            // repainted, so a pin can never keep the wrong colour.
            Color want = own.Contains(kv.Key) ? FefMapPins.OwnCompanion : FefMapPins.AllyCompanion;
            if (!FefMapPins.TintOf(pin, out var got) || got != want) FefMapPins.Tint(pin, want);
        }
        // The minimap redraw is only requested when a pin was added, removed, moved or renamed.
        // Colour changes alone do not request it.
        if (moved) map.m_pinUpdateRequired = true;
    }

    public static void Clear()
    {
        foreach (var p in s_pins.Values)
        {
            FefMapPins.Untint(p);
            if (Minimap.instance != null) Minimap.instance.RemovePin(p);
        }
        s_pins.Clear();
    }

    private static GUIStyle s_style;

    // Never useGUILayout: this runs under every other mod too.
    private void Awake() { useGUILayout = false; }

    // Repaint-only on purpose — there is nothing to click here.
    private void OnGUI()
    {
        // Drawing only on Repaint means layout and input events skip this method, so it never
        // takes input from other GUIs.
        if (Event.current.type != EventType.Repaint) return;
        var h = FefHireling.LocalRevive;
        if (h == null || Player.m_localPlayer == null) return;

        FefImgui.Ensure();
        // Begin returns the previous GUI matrix, and End restores it. Without this, other mods'
        // OnGUI would draw under this scale.
        Matrix4x4 save = FefImgui.Begin();

        const float w = 320f;
        float x = FefImgui.W / 2f - w / 2f, y = FefImgui.H / 2f + 70f;   // just below the centre of the screen
        GUI.color = new Color(0f, 0f, 0f, 0.6f);
        GUI.DrawTexture(new Rect(x - 2f, y - 2f, w + 4f, 18f), FefImgui.White);
        GUI.color = FefAccessibility.Swap(new Color(0.45f, 0.9f, 0.45f, 0.95f), true);
        // The bar's width scales with ReviveProgress, so a value from 0 to 1 fills 0 to 320 px.
        GUI.DrawTexture(new Rect(x, y, w * h.ReviveProgress, 14f), FefImgui.White);
        GUI.color = Color.white;

        s_style ??= new GUIStyle(GUI.skin.label) { fontSize = 16, alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
        s_style.normal.textColor = FefImgui.Beige;
        FefImgui.Shadowed(new Rect(x - 40f, y + 18f, w + 80f, 24f), "Helping " + h.Name + " up...", s_style);

        FefImgui.End(save);
    }
}
