namespace FairyRace;

using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

/// <summary>
/// Tracks which Fairy Race feats the local player has chosen (persisted via the character
/// m_customData under key "fairyrace.feats") and implements their feat actions and effects.
/// Attach to the player GameObject via Harmony after Player.Awake.
/// </summary>
public class FairyFeatState : MonoBehaviour
{
    /// <summary>
    /// Values index s_hotbarIds and feed the HUD signature, so renaming one changes its hotbar id
    /// "F:&lt;name&gt;", and changing a number changes the signature.
    /// </summary>
    public enum FeatAction
    {
        PowerAttack,
        FeyBlink,
        TelekineticShove,
        TelepathicMessage,
    }

    private Player _player;

    // selected feats
    public readonly HashSet<FairyFeat> Active = new HashSet<FairyFeat>();

    /// <summary>
    /// Runtime only; never saved, so Power Attack starts off after every load.
    /// </summary>
    private bool _powerAttackOn;

    // Fey-Touched: one free use per long rest, after that each use costs Eitr
    private bool _feyTouchedSpentThisRest;
    public const float FeyTouchedEitr = 15f;
    private const float FeyTouchedRange = 8f;

    // cooldowns for action feats
    private float _telekineticReadyAt;
    private float _telepathicReadyAt;
    private const float TelekineticCooldown = 6f;
    private const float TelepathicCooldown = 3f;

    // Observant: pins the nearest creatures on the minimap, rescanning every ObservantRefresh seconds
    // and following each tracked creature every ObservantFollow seconds in between.
    private float _observantNextScan;
    private float _observantNextFollow;
    private const float ObservantRange = 40f;
    private const int ObservantCount = 5;
    private const float ObservantRefresh = 15f;
    private const float ObservantFollow = 1f;
    private readonly List<KeyValuePair<Character, Minimap.PinData>> _observantPins = new List<KeyValuePair<Character, Minimap.PinData>>();

    // Resilient stamina bonus SE tracking
    private bool _resilientSeApplied;
    /// <summary>
    /// Status effect looked up by stable hash; it must be registered under this exact name or the
    /// add below finds nothing.
    /// </summary>
    private static readonly int ResilientHash = StringExtensionMethods.GetStableHashCode("SE_FairyResilient");

    public bool PowerAttackActive => _powerAttackOn;

    private void Awake()
    {
        _player = GetComponent<Player>();
    }

    #region API

    public bool Has(FairyFeat f)
    {
        EnsureLoaded();
        // Has checks prerequisites live, so a feat whose prereq is lost (class change, training
        // feat dropped) stays owned but gives no effect.
        return Active.Contains(f) && FeatPrereqs.Meets(_player, f);
    }

    /// <summary>True when the feat is held, regardless of its prerequisites.
    /// <see cref="Has"/> keeps class-prereq gating.</summary>
    public bool Owns(FairyFeat f)
    {
        EnsureLoaded();
        return Active.Contains(f);
    }

    public void SetActive(FairyFeat f, bool on)
    {
        EnsureLoaded();
        if (on) Active.Add(f);
        else Active.Remove(f);
        Save();
    }

    #endregion

    #region persistence

    private bool _loaded;
    public const string SaveKey = "fairyrace.feats";

    /// <summary>True only for the client that owns this Player object.</summary>
    private bool IsOwnerLocal()
    {
        // Every client attaches this component to every Player, so reads and writes must stay
        // limited to the owner.
        return _player != null
            && _player.m_nview != null
            && _player.m_nview.IsValid()
            && _player.m_nview.IsOwner();
    }

    public void EnsureLoaded()
    {
        // _loaded is set only after the owner and local-player checks pass, so early calls before
        // the network view is ready try again on later frames.
        if (_loaded) return;
        // only read on the owning client
        if (!IsOwnerLocal() || _player.m_customData == null) return;
        // only the current local player loads
        if (Player.m_localPlayer != _player) return;
        _loaded = true;
        // A missing or empty key leaves _loaded true with an empty set, so a fresh character does
        // not re-read every frame.
        var raw = _player.m_customData.TryGetValue(SaveKey, out var v) ? v : null;
        if (string.IsNullOrEmpty(raw)) return;
        // Each entry goes through MapFeat before parsing; names that do not parse or are undefined
        // enum values are dropped. Example: "7" parses as a number, so IsDefined rejects it unless
        // 7 is a real value.
        foreach (var part in raw.Split(','))
            if (System.Enum.TryParse(FairySrdMigration.MapFeat(part.Trim()), out FairyFeat f) && System.Enum.IsDefined(typeof(FairyFeat), f))
                Active.Add(f);
    }

    /// <summary>Drops the cached feat list and re-reads it from customData.</summary>
    public void ReloadFromSave()
    {
        // Clear before resetting the flag, or EnsureLoaded would add the saved feats on top of the
        // stale ones.
        Active.Clear();
        _loaded = false;
        EnsureLoaded();
    }

    private void Save()
    {
        // only the owning client writes its customData
        if (!IsOwnerLocal()) return;
        if (_player.m_customData == null) _player.m_customData = new Dictionary<string, string>();
        // An empty set removes the key, which EnsureLoaded treats the same as no feats.
        if (Active.Count == 0) _player.m_customData.Remove(SaveKey);
        else _player.m_customData[SaveKey] = string.Join(",", Active.Select(a => a.ToString()));
    }

    #endregion

    #region gameplay hooks

    /// <summary>Number of feat picks spent: every held feat.</summary>
    public int PicksSpent
    {
        get
        {
            EnsureLoaded();
            return Active.Count;
        }
    }

    /// <summary>Take a feat (prereqs + free pick). False with a reason token otherwise.</summary>
    public bool TryTakeFeat(FairyFeat feat, out string failReasonToken)
    {
        failReasonToken = null;
        if (Owns(feat)) { failReasonToken = "$fairy_feat_already_known"; return false; }
        // class and ability prereqs are rechecked live
        if (!FeatPrereqs.Meets(_player, feat, out string whyNot))
        { failReasonToken = "Can't take that feat: it " + whyNot + "."; return false; }
        // Counts every owned feat, including ones whose prereqs are no longer met.
        if (PicksSpent >= PlayerLevel.FeatPicksAvailable(_player)) { failReasonToken = "$fairy_feat_no_picks"; return false; }
        // Prereqs are checked only when a feat is taken; later prereq loss is handled by Has, not
        // by removing the feat.
        Active.Add(feat); Save(); return true;
    }

    /// <summary>Called on a short or long rest: restores the free Fey-Touched use.</summary>
    public void OnLongRest()
    {
        _feyTouchedSpentThisRest = false;
        // War Chief: +15 max health for 10 minutes after a rest, read beside Fiendish Vigor's
        if (Has(FairyFeat.WarChief)) FefBuffs.Add(_player, "WarChief", 600f);
    }

    void Update()
    {
        EnsureLoaded();

        // Non-local players keep the component but never run input, pins or the status effect.
        if (_player == null || _player != Player.m_localPlayer) return;

        // feat actions precede observant in the loop; no feat key fires while a search field has focus
        List<FeatAction> actions = ActiveFeatActions();
        // Slot i is position i in ActiveFeatActions, so taking or losing a feat moves later
        // actions to other keys. Slots beyond the configured key count are unreachable.
        for (int i = 0; i < actions.Count && i < FairyRacePlugin.FeatAbilityKeys.Length && !FairyBagOfHolding.SearchFocused; i++)
        {
            ConfigEntry<KeyboardShortcut> key = FairyRacePlugin.FeatAbilityKeys[i];
            // controller buttons ride the same slot mapping
            if (i < FairyPad.FeatAbility.Length && FairyPad.Down(FairyPad.FeatAbility[i]))
                DoFeatAction(actions[i]);
            // with the hotbar on, its binding replaces the legacy key
            else if (FefHotbar.On)
            {
                // The hotbar binds by action id, not by slot, so its binding survives reordering.
                if (FefHotbar.Pressed(HotbarId(actions[i]))) DoFeatAction(actions[i]);
            }
            else if (key != null && key.Value.MainKey != KeyCode.None && FefKeys.Down(key.Value.MainKey))
                DoFeatAction(actions[i]);
        }

        // observant (feat has no key)
        if (Has(FairyFeat.Observant))
        {
            if (Time.time >= _observantNextScan)
            {
                // Both timers are set together so the first follow comes one second after the
                // scan, not on the next frame.
                _observantNextScan = Time.time + ObservantRefresh;
                _observantNextFollow = Time.time + ObservantFollow;
                PollObservant();    // full scan + pin (re-)creation
            }
            else if (Time.time >= _observantNextFollow)
            {
                // between scans just follow each creature
                _observantNextFollow = Time.time + ObservantFollow;
                FollowObservantPins();
            }
        }
        else
        {
            if (_observantPins.Count > 0) ClearObservantPins();
            // Zero makes the next frame with the feat scan at once.
            _observantNextScan = 0f;    // re-arm if feat acquired later
        }

        // resilient stamina bonus SE management
        bool hasResilient = Has(FairyFeat.Resilient);
        // Only changes are sent to SEMan, not an add every frame; the flag is updated only when
        // SEMan exists, so a missing SEMan retries next frame.
        if (hasResilient != _resilientSeApplied)
        {
            var sem = _player.GetSEMan();
            if (sem != null)
            {
                if (hasResilient)
                    sem.AddStatusEffect(ResilientHash, true, 0, 0f, -1);
                else
                    sem.RemoveStatusEffect(ResilientHash, false);

                _resilientSeApplied = hasResilient;
            }
        }
    }

    private static readonly string[] s_hotbarIds = BuildHotbarIds();

    /// <summary>
    /// Built from the enum's largest value so explicit or gapped numbers still index safely; unused
    /// indices stay null and HotbarId falls back.
    /// </summary>
    private static string[] BuildHotbarIds()
    {
        var acts = (FeatAction[])System.Enum.GetValues(typeof(FeatAction));
        int max = 0;
        foreach (var a in acts) max = System.Math.Max(max, (int)a);
        var ids = new string[max + 1];
        foreach (var a in acts) ids[(int)a] = "F:" + a;
        return ids;
    }

    private static string HotbarId(FeatAction a)
    {
        int i = (int)a;
        return i >= 0 && i < s_hotbarIds.Length && s_hotbarIds[i] != null ? s_hotbarIds[i] : "F:" + a;
    }

    // ------------------------------------------------------------------ //
    // Feat action ordering (shared by keybinds and hotbar)
    // ------------------------------------------------------------------ //

    /// <summary>The ordered list of actions the player's chosen feats provide.</summary>
    public List<FeatAction> ActiveFeatActions()
    {
        // Returns a shared buffer that the next call overwrites; callers must not keep the list
        // across frames.
        _actionsBuffer.Clear();

        // Power Attack toggle
        if (Has(FairyFeat.HeavySwing) || Has(FairyFeat.Deadeye))
            _actionsBuffer.Add(FeatAction.PowerAttack);

        // Action feats
        if (Has(FairyFeat.FeyBlessed)) _actionsBuffer.Add(FeatAction.FeyBlink);
        if (Has(FairyFeat.UnseenHand)) _actionsBuffer.Add(FeatAction.TelekineticShove);
        if (Has(FairyFeat.MindSpeaker)) _actionsBuffer.Add(FeatAction.TelepathicMessage);

        return _actionsBuffer;
    }

    public string FeatActionLabel(FeatAction a, bool withState = true)
    {
        switch (a)
        {
            case FeatAction.PowerAttack: return "Power Attack" + (withState ? (_powerAttackOn ? " (on)" : " (off)") : "");
            case FeatAction.FeyBlink: return "Season Step (blink)";
            case FeatAction.TelekineticShove: return "Unseen Shove";
            case FeatAction.TelepathicMessage: return "Mind Message";
            default: return a.ToString();
        }
    }

    /// <summary>Label of the local player's feat action in the given slot, without its state.</summary>
    public static string SlotDescription(int slot)
    {
        FairyFeatState f = Player.m_localPlayer != null ? Player.m_localPlayer.GetComponent<FairyFeatState>() : null;
        if (f == null) return "empty";
        var actions = f.ActiveFeatActions();
        // Negative slots are not guarded and would throw on indexing.
        if (slot >= actions.Count) return "empty";
        return f.FeatActionLabel(actions[slot], withState: false);
    }

    // ------------------------------------------------------------------ //
    // Feat actions
    // ------------------------------------------------------------------ //

    internal void DoFeatAction(FeatAction a)
    {
        // Begin may refuse the action (stamina gate); End runs in finally so a throwing action
        // still closes the bracket.
        if (!FefAbilityStamina.Begin(_player, "Feat:" + a, false)) return;
        try { DoFeatActionInner(a); }
        finally { FefAbilityStamina.End(); }
    }

    private void DoFeatActionInner(FeatAction a)
    {
        switch (a)
        {
            case FeatAction.PowerAttack:
                // Toggling costs nothing itself and never calls MarkFired, unlike the cast
                // actions.
                _powerAttackOn = !_powerAttackOn;
                _player.Message(MessageHud.MessageType.Center, FefLoc.L(_powerAttackOn ? "$fairy_power_attack_on" : "$fairy_power_attack_off"));
                return;
            case FeatAction.FeyBlink:
                // Wild Shape blocks the blink cast
                if (!FairyTraits.WildShapeBlocksCasting(_player))
                    CastFeyTouchedBlink();
                return;
            // Each cast calls MarkFired only when it really fires, so misses and cooldown presses
            // are not charged.
            case FeatAction.TelekineticShove: CastTelekineticShove(); break;
            case FeatAction.TelepathicMessage: CastTelepathicMessage(); break;
        }
    }

    private bool TrySpendFeyTouched()
    {
        // The free use is taken first; Eitr is checked only after it is spent. Example: first
        // blink after a rest is free, the second costs 15 Eitr.
        if (!_feyTouchedSpentThisRest) { _feyTouchedSpentThisRest = true; FefAbilityStamina.MarkFired(); return true; }
        if (_player.HaveEitr(FeyTouchedEitr))
        {
            _player.UseEitr(FeyTouchedEitr);
            FefAbilityStamina.MarkFired();
            return true;
        }
        _player.Message(MessageHud.MessageType.Center, FefLoc.L("$fairy_no_eitr"));
        return false;
    }

    /// <summary>Blink up to 8 m along the look direction, stopping short of the first obstacle.</summary>
    private void CastFeyTouchedBlink()
    {
        if (!TrySpendFeyTouched()) return;

        Vector3 eye = _player.GetEyePoint();
        Vector3 look = _player.GetLookDir();
        float dist = 8f;
        // Stops 0.5 m before the hit, but never less than 0.5 m ahead. Example: wall at 3 m gives
        // 2.5 m; wall at 0.7 m still gives 0.5 m.
        if (Physics.Raycast(eye, look, out RaycastHit hit, 8f))
            dist = Mathf.Max(0.5f, hit.distance - 0.5f);

        // Measured from the eye point, so the body lands at eye height along the look ray.
        Vector3 dest = eye + look * dist;
        // Move the Rigidbody as well as the transform — otherwise the physics body snaps back on the next
        // FixedUpdate.
        Rigidbody body = CharacterBodyField?.GetValue(_player) as Rigidbody;
        if (body != null)
        {
            body.position = dest;
            body.rotation = _player.transform.rotation;
        }
        _player.transform.SetPositionAndRotation(dest, _player.transform.rotation);
        // Clearing velocity stops the earlier motion carrying the player past the destination.
        _player.SetVelocity(Vector3.zero);
        _player.Message(MessageHud.MessageType.Center, FefLoc.L("$fairy_feytouched_blink"));
    }

    /// <summary>Telekinetic Shove cast: the character within 10 m best aligned with the look direction
    /// is pushed away (no damage).</summary>
    private void CastTelekineticShove()
    {
        if (Time.time < _telekineticReadyAt) return;

        Vector3 eye = _player.GetEyePoint();
        Vector3 look = _player.GetLookDir();
        var seen = new HashSet<Character>();
        Character best = null;
        // Only targets within about 32 degrees of the look direction qualify (cos 32° ≈ 0.85); the
        // closest to centre wins, not the nearest.
        float bestDot = 0.85f;

        foreach (Collider col in Physics.OverlapSphere(eye, 10f))
        {
            Character ch = col.GetComponentInParent<Character>();
            if (ch == null || ch == _player) continue;
            // A character with several colliders is scored once.
            if (!seen.Add(ch)) continue;

            Vector3 dir = (ch.GetCenterPoint() - eye).normalized;
            float dot = Vector3.Dot(look, dir);
            if (dot > bestDot) { bestDot = dot; best = ch; }
        }

        if (best == null) { _player.Message(MessageHud.MessageType.Center, FefLoc.L("$fairy_telekinetic_miss")); return; }

        // The cooldown starts only on a hit, so a miss can be retried at once.
        _telekineticReadyAt = Time.time + 6f;
        FefAbilityStamina.MarkFired();

        Rigidbody rb = best.GetComponent<Rigidbody>();
        if (rb != null)
        {
            // Push is horizontal from player to target plus lift: 8 outward, 2 up. Targets without
            // a Rigidbody are still counted as hit.
            Vector3 push = (best.transform.position - _player.transform.position).normalized * 8f + Vector3.up * 2f;
            FefForcedMove.Push(rb, push);
        }
        _player.Message(MessageHud.MessageType.Center, FefLoc.L("$fairy_telekinetic_shove"));
    }

    /// <summary>Telepathic Message cast: whisper to the nearest player within <b>30 m</b>.</summary>
    private void CastTelepathicMessage()
    {
        if (Time.time < _telepathicReadyAt) return;

        Player target = null;
        // Starting best at 30 sets the range; a player exactly 30 m away is not chosen.
        float best = 30f;   // hard cap
        foreach (Player p in Player.GetAllPlayers())
        {
            if (p == _player) continue;
            float d = Vector3.Distance(p.transform.position, _player.transform.position);
            if (d < best) { best = d; target = p; }
        }

        if (target == null) { _player.Message(MessageHud.MessageType.Center, FefLoc.L("$fairy_telepathic_alone")); return; }

        _telepathicReadyAt = Time.time + 3f;
        target.Message(MessageHud.MessageType.Center, $"(telepathic) {_player.GetPlayerName()} reaches into your mind.");
        _player.Message(MessageHud.MessageType.Center, FefLoc.L("$fairy_telepathic_sent"));
    }

    #endregion

    #region Observant feat (creature tracking)

    private void PollObservant()
    {
        ClearObservantPins();
        if (Minimap.instance == null || _player == null) return;

        var playerPos = _player.transform.position;
        float rangeSqr = ObservantRange * ObservantRange;

        s_observantCandidates.Clear();
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c == _player) continue;
            // Only hostile or neutral live creatures are pinned; players and tames are skipped.
            if (c.IsPlayer() || c.IsDead() || c.IsTamed()) continue;

            // Squared distances avoid a sqrt and sort the same. Example: 40 m range is compared as
            // 1600.
            float d = (c.transform.position - playerPos).sqrMagnitude;
            if (d > rangeSqr) continue;

            s_observantCandidates.Add(new KeyValuePair<float, Character>(d, c));
        }

        s_observantCandidates.Sort((a, b) => a.Key.CompareTo(b.Key));
        int count = Mathf.Min(ObservantCount, s_observantCandidates.Count);
        for (int i = 0; i < count; i++)
        {
            var c = s_observantCandidates[i].Value;
            // The pin gets its creature's position at scan time; FollowObservantPins moves it
            // between scans.
            var pin = Minimap.instance.AddPin(c.transform.position, Minimap.PinType.Icon3, c.GetHoverName(), false, false, 0L, default(Splatform.PlatformUserID));
            if (pin != null) _observantPins.Add(new KeyValuePair<Character, Minimap.PinData>(c, pin));
        }
        s_observantCandidates.Clear();
    }

    /// <summary>Cheap per-second update: move each tracked pin to its creature's current position,
    /// dropping pins for dead/despawned ones.</summary>
    private void FollowObservantPins()
    {
        if (Minimap.instance == null) { _observantPins.Clear(); return; }
        // Reverse loop so RemoveAt does not skip the next entry.
        for (int i = _observantPins.Count - 1; i >= 0; i--)
        {
            var c = _observantPins[i].Key;
            var pin = _observantPins[i].Value;
            // The null check also catches destroyed Unity objects through its overloaded equality.
            if (c == null || c.IsDead())
            {
                Minimap.instance.RemovePin(pin);
                _observantPins.RemoveAt(i);
            }
            else
                pin.m_pos = c.transform.position;
        }
        // Pin positions were changed in place, so the minimap is told to redraw.
        Minimap.instance.m_pinUpdateRequired = true;
    }

    private void ClearObservantPins()
    {
        if (Minimap.instance != null)
            foreach (var kv in _observantPins) Minimap.instance.RemovePin(kv.Value);
        _observantPins.Clear();
    }

    void OnDestroy()
    {
        ClearObservantPins();
    }

    public int ObservantPinCount => _observantPins.Count;

    public void ForceObservantScan()
    {
        // Reset so Update's next regular scan is scheduled from this one.
        _observantNextScan = 0f;
        PollObservant();
    }

    #endregion

    #region Reflection

    private static readonly System.Reflection.FieldInfo CharacterBodyField =
        typeof(Character).GetField("m_body", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
    #endregion

    // reused candidate buffer + corner HUD styles
    private static readonly List<KeyValuePair<float, Character>> s_observantCandidates =
        new List<KeyValuePair<float, Character>>();
    /// <summary>
    /// Styles are made lazily in OnGUI because GUI.skin can only be used there.
    /// </summary>
    private static GUIStyle s_featHudBox, s_featHudLine;
    private readonly List<FeatAction> _actionsBuffer = new List<FeatAction>();
    private string[] _hudLines; private int _hudSig; private float _hudLinesUntil;
    // HUD labels are cached and rebuilt at most once a second or when the action signature changes


    private void OnGUI()
    {
        if (_player == null || _player != Player.m_localPlayer) return;
        if (Hud.instance == null || !Hud.instance.m_rootObject.activeSelf) return;
        if (FefHotbar.On) return;   // the hotbar replaces the corner panel
        var actions = ActiveFeatActions();
        if (actions.Count == 0) return;

        if (s_featHudBox == null) { s_featHudBox = new GUIStyle(GUI.skin.box); s_featHudLine = new GUIStyle(GUI.skin.label) { fontSize = 13 }; }
        // Same cap as the input loop, so the panel never lists an action that has no key.
        int slots = System.Math.Min(actions.Count, FairyRacePlugin.FeatAbilityKeys.Length);
        float h = 26f + slots * 20f;
        GUILayout.BeginArea(new Rect(20f, Screen.height - h - 20f, 230f, h));
        GUILayout.BeginVertical(s_featHudBox);
        GUILayout.Label(FefLoc.L("<b>Feats</b>"), s_featHudLine);
        // the ON state is part of the content signature; the strings themselves only rebuild ~1/s
        int sig = _powerAttackOn ? 1 : 0;
        // Each action adds value+1 so that value 0 still changes the signature.
        for (int i = 0; i < slots; i++) sig = sig * 31 + (int)actions[i] + 1;
        // Rebuilds happen only on Repaint, so Layout and Repaint within a frame draw the same
        // strings; a slot-count change rebuilds at once to avoid indexing past the array.
        if (_hudLines == null || _hudLines.Length != slots
            || (Event.current.type == EventType.Repaint && (sig != _hudSig || Time.unscaledTime >= _hudLinesUntil)))
        {
            _hudSig = sig; _hudLinesUntil = Time.unscaledTime + 1f;
            if (_hudLines == null || _hudLines.Length != slots) _hudLines = new string[slots];
            for (int i = 0; i < slots; i++)
                _hudLines[i] = FefLoc.L("[" + FairyKeybinds.Describe(FairyRacePlugin.FeatAbilityKeys[i]) + "] " + FeatActionLabel(actions[i]));
        }
        for (int i = 0; i < slots; i++) GUILayout.Label(_hudLines[i], s_featHudLine);
        GUILayout.EndVertical();
        GUILayout.EndArea();
    }
}

/// <summary>Attaches the feat state to every Player.</summary>
[HarmonyPatch(typeof(Player), "Awake")]
public static class Player_Awake_Feats
{
    private static void Postfix(Player __instance)
    {
        // Guards against adding twice if Awake runs again on the same object.
        if (__instance.GetComponent<FairyFeatState>() == null)
            __instance.gameObject.AddComponent<FairyFeatState>();
    }
}

/// <summary>Player.Load postfix: re-reads the feat list after the save is loaded, so a list cached
/// before the load is not reused.</summary>
[HarmonyPatch(typeof(Player), "Load")]
public static class Player_Load_Feats_Patch
{
    private static void Postfix(Player __instance)
    {
        // A list cached before Load would be stale or empty, because EnsureLoaded locks after its
        // first successful read.
        __instance.GetComponent<FairyFeatState>()?.ReloadFromSave();
    }
}

/// <summary>Combat: Savage Attacker (+10% dmg), Skewerer pierce +10%, Power Attack (+50% weapon
/// dmg), Grappler (+25% on staggered), Alert (+50% against unalerted), Bone-Breaker forced push,
/// Shieldwall Guard stagger, Mead-Hall Brawler (+25% unarmed), Cleaver slow on slashing hits,
/// Battering Rush (+25% and a push while running), Venomcrafter and Element-Bound (resistance ignored),
/// Ironclad (−3 flat phys when heavy armor), Durable (−2 flat), Barrow-Delver (−30% unattributed),
/// Shield Bearer (−20% when blocking), Witch Hunter (−30% from spells), Seasoned Rider (mount −30%).</summary>
[HarmonyPatch(typeof(Character), nameof(Character.Damage), new System.Type[] { typeof(HitData) })]
public static class Character_Damage_FairyFeats_Patch
{
    private static void Prefix(Character __instance, ref HitData hit)
    {
        // Prefix runs before the game's resistances, so these changes feed into later armour and
        // resistance math.
        Player attackerPlayer = hit.GetAttacker() as Player;
        if (attackerPlayer != null)
            ApplyAttackerFeats(attackerPlayer, __instance, ref hit);

        Player victimPlayer = __instance as Player;
        if (victimPlayer != null)
            ApplyVictimFeats(victimPlayer, ref hit);

        // Seasoned Rider: the mount the local player rides takes 30% less
        if (__instance == FefMounted.MountOf(Player.m_localPlayer) && Player.m_localPlayer.GetComponent<FairyFeatState>()?.Has(FairyFeat.SeasonedRider) == true)
            ScaleAll(ref hit.m_damage, 0.7f);
    }

    private static void ApplyAttackerFeats(Player attacker, Character target, ref HitData hit)
    {
        FairyFeatState feats = attacker.GetComponent<FairyFeatState>();
        if (feats == null) return;

        // Venomcrafter: poison ignores resistance. Element-Bound: a spell's configured element does.
        bool bound = feats.Has(FairyFeat.ElementBound) && FairyCombat.CurrentSpell.HasValue;
        FairyResistType element = FairyRacePlugin.ElementBoundType.Value;
        if (feats.Has(FairyFeat.Venomcrafter) || (bound && element == FairyResistType.Poison))
            IgnoreResistance(ref hit.m_damage.m_poison, target, HitData.DamageType.Poison);
        if (bound && element == FairyResistType.Fire) IgnoreResistance(ref hit.m_damage.m_fire, target, HitData.DamageType.Fire);
        if (bound && element == FairyResistType.Frost) IgnoreResistance(ref hit.m_damage.m_frost, target, HitData.DamageType.Frost);
        if (bound && element == FairyResistType.Lightning) IgnoreResistance(ref hit.m_damage.m_lightning, target, HitData.DamageType.Lightning);

        if (feats.Has(FairyFeat.SavageAttacker))
            ScaleAll(ref hit.m_damage, 1.10f);

        if (feats.Has(FairyFeat.Skewerer) && hit.m_damage.m_pierce > 0f)
            hit.m_damage.m_pierce *= 1.10f;

        if (feats.PowerAttackActive)
        {
            // Only the bow and crossbow skills count as ranged; other projectiles take the Heavy
            // Swing branch.
            bool ranged = hit.m_skill == Skills.SkillType.Bows || hit.m_skill == Skills.SkillType.Crossbows;
            // Deadeye powers ranged hits, Heavy Swing everything else
            if (ranged && feats.Has(FairyFeat.Deadeye)) ScaleAll(ref hit.m_damage, 1.50f);
            else if (!ranged && feats.Has(FairyFeat.HeavySwing)) ScaleAll(ref hit.m_damage, 1.50f);
        }

        // Multipliers stack multiplicatively. Example: Savage, Power and Alert give 1.10 × 1.50 ×
        // 1.50 = 2.475 times.
        if (feats.Has(FairyFeat.Grappler) && target.IsStaggering())
            ScaleAll(ref hit.m_damage, 1.25f);

        if (feats.Has(FairyFeat.Alert))
        {
            BaseAI ai = target.GetComponent<BaseAI>();
            if (ai != null && !ai.IsAlerted())
                ScaleAll(ref hit.m_damage, 1.50f);
        }

        if (feats.Has(FairyFeat.Bonebreaker) && hit.m_damage.m_blunt > 0f)
        {
            Rigidbody rb = target.GetComponent<Rigidbody>();
            if (rb != null)
            {
                Vector3 push = (target.transform.position - attacker.transform.position).normalized * 6f + Vector3.up * 2f;
                FefForcedMove.Push(rb, push);
            }
        }

        if (feats.Has(FairyFeat.ShieldwallGuard))
            target.Stagger(hit.m_dir);

        if (feats.Has(FairyFeat.MeadHallBrawler) && hit.m_skill == Skills.SkillType.Unarmed)
            ScaleAll(ref hit.m_damage, 1.25f);

        if (feats.Has(FairyFeat.Cleaver) && hit.m_damage.m_slash > 0f)
            target.GetSEMan()?.AddStatusEffect("SE_FairyFrostSlow".GetStableHashCode(), true);

        if (feats.Has(FairyFeat.BatteringRush) && attacker.IsRunning())
        {
            ScaleAll(ref hit.m_damage, 1.25f);
            Rigidbody rb = target.GetComponent<Rigidbody>();
            if (rb != null)
                FefForcedMove.Push(rb, (target.transform.position - attacker.transform.position).normalized * 6f + Vector3.up * 2f);
        }
    }

    private static void ApplyVictimFeats(Player victim, ref HitData hit)
    {
        FairyFeatState feats = victim.GetComponent<FairyFeatState>();
        if (feats == null) return;

        // Ironclad
        if (feats.Has(FairyFeat.Ironclad) && ArmourWeight.WearingHeavyArmour(victim))
            ReduceFlatPhysical(ref hit.m_damage, 3f);

        if (feats.Has(FairyFeat.Durable))
            ReduceFlatPhysical(ref hit.m_damage, 2f);

        // Barrow-Delver: damage without an attacker
        if (feats.Has(FairyFeat.BarrowDelver) && hit.GetAttacker() == null)
            ScaleAll(ref hit.m_damage, 0.70f);

        // Shield Bearer
        if (feats.Has(FairyFeat.ShieldBearer) && victim.IsBlocking())
            ScaleAll(ref hit.m_damage, 0.8f);

        // Witch Hunter: a spell's hit (a magic skill's, or a spellcaster's) does 30% less
        if (feats.Has(FairyFeat.WitchHunter) && (hit.m_skill == Skills.SkillType.ElementalMagic || hit.m_skill == Skills.SkillType.BloodMagic || FefReactions.IsSpellcaster(hit.GetAttacker())))
            ScaleAll(ref hit.m_damage, 0.7f);
    }

    private static void ScaleAll(ref HitData.DamageTypes dmg, float mult)
    {
        // Every listed field is scaled, including the tool types chop and pickaxe.
        dmg.m_damage *= mult;
        dmg.m_blunt *= mult;
        dmg.m_slash *= mult;
        dmg.m_pierce *= mult;
        dmg.m_chop *= mult;
        dmg.m_pickaxe *= mult;
        dmg.m_fire *= mult;
        dmg.m_frost *= mult;
        dmg.m_lightning *= mult;
        dmg.m_poison *= mult;
        dmg.m_spirit *= mult;
    }

    private static void ReduceFlatPhysical(ref HitData.DamageTypes dmg, float flat)
    {
        // Applied per type and floored at 0. Example: 2 slash and 5 blunt minus 3 gives 0 slash
        // and 2 blunt.
        dmg.m_blunt = Mathf.Max(0f, dmg.m_blunt - flat);
        dmg.m_slash = Mathf.Max(0f, dmg.m_slash - flat);
        dmg.m_pierce = Mathf.Max(0f, dmg.m_pierce - flat);
    }

    private static void IgnoreResistance(ref float dmg, Character target, HitData.DamageType type)
    {
        // Raised by the inverse of the target's resistant factor, so the game's resistance later
        // leaves it in full. Immune stays immune; weakness is left as it is.
        switch (target.GetDamageModifiers().GetModifier(type))
        {
            case HitData.DamageModifier.SlightlyResistant: dmg /= 0.75f; break;
            case HitData.DamageModifier.Resistant:         dmg /= 0.5f;  break;
            case HitData.DamageModifier.VeryResistant:     dmg /= 0.25f; break;
        }
    }
}

/// <summary>Tough: +30 to the food-based health total.</summary>
[HarmonyPatch(typeof(Player), nameof(Player.GetTotalFoodValue))]
public static class Character_MaxHealth_Feats_Patch
{
    private static void Postfix(Player __instance, ref float hp)
    {
        if (__instance == null) return;
        Player player = __instance;

        FairyFeatState feats = player.GetComponent<FairyFeatState>();
        // The bonus is added on every call, so anything reading the total food value sees the
        // extra 30.
        if (feats != null && feats.Has(FairyFeat.Tough))
            hp += 30f;
    }
}
