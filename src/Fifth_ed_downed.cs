using HarmonyLib;
using UnityEngine;

namespace FairyRace;

/// <summary>
/// A true 5e 0-HP state instead of being pinned at 1 HP forever:
///   * On a killing blow you go DOWN with 1 HP, under a persistent "DOWNED" status (pinned in the
///     colonist's HUD, fires the "is down" alert to nearby teammates). New damage while down is a
///     FAILED death save (hit in melee during a turn fight while down = two failures, a PHB critical)
///   * You make a death saving throw each DeathSaveInterval: d20 - 10 or higher is a success,
///     lower a failure, a natural 20 gets you up at a sliver of health, a natural 1 counts double
///   * Three successes = stable: you come to (after the fight, if you're in one)
///   * Three failures = dead (the real PlayerDeath)
///   * Healing before the third stands you back up healthy; a teammate's Stabilize (hold Use,
///     2.5m, Medicine vs DC 10) makes you stable immediately
/// The player locomotion is frozen while down: no attacking, casting, blocking or moving.
/// </summary>
public class FifthEdDowned : MonoBehaviour
{
    public bool Downed { get; private set; }
    public bool Stable { get; private set; }
    public int Successes { get; private set; }
    public int Failures { get; private set; }

    private Player _player;
    private float _nextSave;
    private bool _allowDeath;
    private float _downedHealth;   // the "1 HP" we sit on - healing above it stands you up
    private float _wakeAt;

    public static readonly int DownedHash = "SE_FairyDowned".GetStableHashCode();

    // NetSync'd state so every client can show everyone's down tag / alert nearby teammates.
    // 0 = up / 1 = downed / 2 = stable ; saves = successes + failures*4
    private const string ZState = "fef_dn";
    private const string ZSaves = "fef_dn_sv";
    // Down-event marker so remote clients can announce state transitions
    private const string ZEvent = "fef_dn_ev";
    private const string RpcStabilize = "fef_stabilize";

    /// <summary>DC for a Medicine check to stabilize someone (5e: 10).</summary>
    public const int StabilizeDC = 10;

    private ZNetView _nview;
    private float _nextPoseCheck;

    /// <summary>
    /// Debug: watch your own shared state instead of skipping it - makes a practice run behave
    /// like a second player seeing you (remote alerts, pins, RPCs that come back to your own
    /// screen).
    /// </summary>
    public static bool DebugSelfView = false;

    /// <summary>
    /// Cached Of(Player) single-slot - the HUD asks the same players repeatedly every frame
    /// (tags, prompts, remote state). Invalidated if it's gone (logout order).
    /// </summary>
    private static Player s_ofPlayer;
    private static FifthEdDowned s_ofDowned;
    /// <summary>Death saves rolled at turn start this session.</summary>
    public static int TurnSaves = 0;

    private void Awake()
    {
        _player = GetComponent<Player>();
        _nview = GetComponent<ZNetView>();
        if (_nview != null)
        {
            _nview.Register<string, int>(RpcStabilize, RPC_Stabilize);
        }
    }

    /// <summary>Is a colonist presently down?</summary>
    public static bool IsDowned(Player p) => p != null && Of(p)?.Downed == true;

    /// <summary>Component lookup through the single-slot cache.</summary>
    private static FifthEdDowned Of(Player p)
    {
        // The cached component is reused only while Unity still reports it alive. A destroyed
        // component compares equal to null, which forces a fresh GetComponent.
        if (p == s_ofPlayer && s_ofDowned != null) return s_ofDowned;
        FifthEdDowned d = p.GetComponent<FifthEdDowned>();
        if (d != null) { s_ofPlayer = p; s_ofDowned = d; }
        return d;
    }

    /// <summary>Failed death saves of a downed colonist, 0 when not down.</summary>
    public static int CurrentFailures(Player p) => p != null && p.GetComponent<FifthEdDowned>() is FifthEdDowned d && d.Downed ? d.Failures : 0;

    // Read the shared ZDO (any client) - 0 up / 1 downed / 2 stable, and the mirrored save tally.
    private static ZDO SharedZdo(Player p)
    {
        if (p == null) return null;
        ZNetView nv = p.m_nview;
        if (nv == null) nv = p.GetComponent<ZNetView>();
        return nv?.GetZDO();
    }
    public static int SharedState(Player p) => SharedZdo(p)?.GetInt(ZState, 0) ?? 0;
    public static void SharedSaves(Player p, out int successes, out int failures)
    {
        int v = SharedZdo(p)?.GetInt(ZSaves, 0) ?? 0;
        // This decodes the packing written by Publish. Without a ZDO the value is 0, which reads
        // as 0 successes and 0 failures.
        successes = v % 4;
        failures = v / 4;
    }
    private bool IsOwner => _nview != null && _nview.GetZDO() != null && _nview.IsOwner();
    private void Publish()
    {
        if (!IsOwner) return;
        ZDO z = _nview.GetZDO();
        // The shared state is derived on every publish, never tracked on its own: 0 when up, 2
        // when down and stable, 1 when down and not stable.
        z.Set(ZState, !Downed ? 0 : Stable ? 2 : 1);
        // Each count is clamped to 0..3 so the packing stays reversible. For example, 2 successes
        // and 1 failure publish 2 + 1*4 = 6, and SharedSaves reads back 6 % 4 = 2 and 6 / 4 = 1.
        z.Set(ZSaves, Mathf.Clamp(Successes, 0, 3) + Mathf.Clamp(Failures, 0, 3) * 4);
    }
    private void Emit(int evt)
    {
        // evt: 1 up / 2 stabilized / 3 death. Everyone produces one down on their own client, so
        // it's the owner who turns a down into an event the others announce once.
        if (!IsOwner) return;
        ZDO z = _nview.GetZDO();
        // The marker keeps a counter above the low two bits and the event code in them. For
        // example, an old value of 7 (counter 1, event 3) followed by Emit(1) gives (7/4 + 1)*4 +
        // 1 = 9 (counter 2, event 1). The value changes on every emit, even when the same event
        // repeats, so watchers always see it as new.
        z.Set(ZEvent, (z.GetInt(ZEvent, 0) / 4 + 1) * 4 + evt);
    }

    /// <returns>True if the killing blow was absorbed (you're down instead of dead)</returns>
    public bool TryGoDown()
    {
        // Die sets _allowDeath before it drops health to 0, so this returns false and that death
        // is not absorbed as another down. LateUpdate clears the flag again.
        if (_allowDeath || FifthEdCombat.DeathSaves == null || !FifthEdCombat.DeathSaves.Value || FifthEdCombat.SessionNoDeathSaves) return false;
        // Only the local player's own client decides a down, and god mode never goes down.
        if (_player != Player.m_localPlayer || _player.InGodMode()) return false;
        if (Downed)
        {
            // A hit taken while already down only pins health back to the floor. The death-save
            // penalty for it is applied through OnDamagedWhileDown.
            _player.SetHealth(_downedHealth);   // still down - absorb follow-up hits (already scored)
            return true;
        }
        Downed = true;
        Stable = false;
        Successes = 0;
        Failures = 0;
        _downedHealth = 1f;
        _player.SetHealth(_downedHealth);
        _nextSave = Time.time + FifthEdCombat.DeathSaveInterval.Value;
        _nextPoseCheck = 0f;
        // A duration of -1 keeps the effect until RemoveEffect runs on getting up or dying.
        FairyStatusEffects.Apply(_player, DownedHash, -1f);   // persistent until up/dead
        ApplyPose();
        Publish();
        _player.Message(MessageHud.MessageType.Center, FefLoc.L("You're down! Making death saving throws... healing or a teammate's Stabilize gets you up."));
        FairyJournal.Log(_player, "Fell unconscious");
        return true;
    }

    // The downed pose: an emote (default "rest"), held where it loops (rest, kneel, sit). Refreshed
    // periodically since Valheim can swap the pose out from under it.
    private void ApplyPose()
    {
        string pose = FifthEdCombat.DownedPose?.Value;
        if (string.IsNullOrEmpty(pose)) pose = "rest";
        try { _player.StartEmote(pose, pose != "sit" && pose != "rest" && pose != "kneel"); } catch { /* older emote name maps */ }
    }

    /// <summary>Damage taken while down = failed death save(s). attacker lets melee hits count as a critical (2).</summary>
    public void OnDamagedWhileDown(float amount) => OnDamagedWhileDown(amount, null);
    public void OnDamagedWhileDown(float amount, Character attacker)
    {
        if (!Downed) return;
        if (InTurnFight(_player))
        {
            // Fighting another round from the ground - close calls: a drawn stabilize is cancelled
            if (Stable) { Stable = false; Publish(); }
            // Inside a turn fight, a single hit of at least max health kills outright instead of
            // costing saves.
            if (amount >= _player.GetMaxHealth())
            {
                _player.Message(MessageHud.MessageType.Center, FefLoc.L("Massive damage - you die."));
                FefCombatLog.Local("save", _player.GetPlayerName() + " takes massive damage while down and dies");
                Die();
            }
            else
            {
                // A hit counts as melee when the attacker is within 2.5 m plus its own radius,
                // measured between transform positions.
                bool melee = attacker != null && Vector3.Distance(attacker.transform.position, _player.transform.position) <= 2.5f + attacker.GetRadius();
                Fail(melee ? 2 : 1, melee ? "Hit in melee while down (critical)" : "Hit while down");
            }
            return;
        }
        if (Stable)
        {
            Stable = false;
            // Losing stability restarts the save clock, so the next save comes a full interval
            // later.
            _nextSave = Time.time + FifthEdCombat.DeathSaveInterval.Value;
            Publish();
        }
        // Outside turn fights, a hit of at least a quarter of max health costs two failures. For
        // example, with 100 max health a 25-point hit costs 2 and a 24-point hit costs 1.
        Fail(amount >= _player.GetMaxHealth() * 0.25f ? 2 : 1, "Hit while down");
    }

    private void Fail(int n, string why)
    {
        Failures += n;
        Publish();
        _player.Message(MessageHud.MessageType.Center, FefLoc.L($"{why}: death save failed ({Successes} successes, {Failures} failures)"));
        // Failures can pass 3, for example 2 + a double failure = 4. Publish clamps the shared
        // copy to 3.
        if (Failures >= 3) Die();
    }

    private void Die()
    {
        // Order matters here. State is cleared and death permitted before health hits 0, so the
        // zero is not caught as a new down. Publish comes before Emit, so watchers see state 0
        // together with the death event.
        Downed = false;     // and not Stable, for real death
        Stable = false;
        _allowDeath = true;
        RemoveEffect();
        Publish();          // everyone stops showing this colonist down
        Emit(3);            // the others announce the fall
        _player.SetHealth(0f);
    }

    /// <summary>healthFraction &gt; 0 stands you up healed to at least that fraction of max, 0 stands you up at your current health.</summary>
    public void GetUp(float healthFraction, string msg)
    {
        if (!Downed) return;
        Downed = false;
        Stable = false;
        RemoveEffect();
        // A fraction of 0 keeps current health. For example, a natural 20 with 200 max health
        // stands you up at max(current, 20).
        float h = Mathf.Max(_player.GetHealth(), _player.GetMaxHealth() * healthFraction);
        _player.SetHealth(h);
        try { _player.StopEmote(); } catch { /* none running */ }
        Publish();
        Emit(1);
        _player.Message(MessageHud.MessageType.Center, FefLoc.L(msg));
    }

    private void RemoveEffect()
    {
        SEMan man = _player.GetSEMan();
        if (man != null && man.HaveStatusEffect(DownedHash)) man.RemoveStatusEffect(DownedHash, true);
    }

    // ------------------------------------------------------ saving throws

    /// <summary>Debug/test: roll and resolve a death save right now. Returns the d20 roll.</summary>
    public int RollSaveNow()
    {
        int roll = UnityEngine.Random.Range(1, 21);
        ApplySave(roll);
        return roll;
    }

    public void ApplySave(int roll)
    {
        if (!Downed || Stable) return;
        // Natural 20 and natural 1 are checked before the DC. The death-save threshold reuses
        // StabilizeDC, so a roll of exactly 10 is a success.
        if (roll == 20) { GetUp(0.10f, "Natural 20 on your death save - you're back up!"); return; }
        if (roll == 1) { Fail(2, "Natural 1"); return; }
        if (roll >= StabilizeDC)
        {
            Successes++;
            Publish();
            _player.Message(MessageHud.MessageType.Center, FefLoc.L($"Death save {roll}: success ({Successes} successes, {Failures} failures)"));
            if (Successes >= 3)
            {
                // Outside a turn fight, three successes stand you up at once. Inside one you stay
                // down as stable until OwnerUpdate wakes you.
                if (InTurnFight(_player))
                {
                    // Inside a turn fight: stay down as stable and come to after it ends.
                    Stable = true;
                    // A negative configured delay is treated as 0.
                    _wakeAt = Time.time + Mathf.Max(0f, FifthEdCombat.StableWakeSeconds.Value);
                    Publish();
                    Emit(2);
                    _player.Message(MessageHud.MessageType.Center, FefLoc.L("Three successes: you're stable. You'll come to after the fight - or when someone heals you."));
                }
                else
                {
                    GetUp(0.05f, "Stable: you come to with barely a scratch of health left.");
                }
            }
        }
        else
        {
            Fail(1, $"Death save {roll}");
        }
    }

    private void RPC_Stabilize(long sender, string helper, int total) => ReceiveStabilize(helper, total);

    /// <summary>DC 10 Medicine makes you stable immediately.</summary>
    public void ReceiveStabilize(string helper, int total)
    {
        // Only the downed player's own client resolves a stabilize. Attempts on someone already
        // stable, or no longer down, are ignored.
        if (!Downed || Stable || _player != Player.m_localPlayer) return;
        if (total >= StabilizeDC)
        {
            Stable = true;
            _wakeAt = Time.time + Mathf.Max(0f, FifthEdCombat.StableWakeSeconds.Value);
            Publish();
            Emit(2);
            _player.Message(MessageHud.MessageType.Center, FefLoc.L($"{helper} stabilized you (Medicine {total}). You'll come to in a moment."));
        }
        else
        {
            _player.Message(MessageHud.MessageType.Center, FefLoc.L($"{helper} tried to stabilize you (Medicine {total} vs DC {StabilizeDC}) - keep holding on!"));
        }
    }

    /// <summary>Debug: come around right now (skips the stable-wake delay).</summary>
    public void DebugWakeNow()
    {
        // This only runs the wake on the local player's client. Inside a turn fight, OwnerUpdate
        // still defers it by pushing _wakeAt forward.
        if (Stable) _wakeAt = 0f;
        Update();
    }

    /// <summary>Medicine check for stabilizing someone: d20 + WIS (+ proficiency for healer classes or the Healer feat).</summary>
    public static int MedicineCheck(Player helper, out int roll)
    {
        roll = UnityEngine.Random.Range(1, 21);
        int bonus = FifthEd.Mod(helper, Abil.WIS);
        string cls = PlayerClass.Get(helper);
        if (cls == "Cleric" || cls == "Druid" || cls == "Paladin")
            bonus += FifthEd.ProficiencyBonus(helper);
        // Healer feat: a stabilize check never falls below the DC
        try { if (FeatsExtra.Has(helper, FairyFeat.Healer)) return Mathf.Max(roll + bonus, StabilizeDC); }
        catch { }
        return roll + bonus;
    }

    public void RequestStabilizeBy(string helper, int total)
    {
        if (_nview == null || _nview.GetZDO() == null) return;
        // A local self-target is resolved directly. Otherwise, or under DebugSelfView, the attempt
        // goes out as an RPC for the owning client to handle.
        if (_player == Player.m_localPlayer && !DebugSelfView)
        {
            ReceiveStabilize(helper, total);
            return;
        }
        _nview.InvokeRPC(RpcStabilize, helper, total);
    }

    /// <summary>Are you mid action in an active round fight near p? (Freeroam doesn't count - you're wandering, time stands still.)</summary>
    public static bool InTurnFight(Player p)
        => p != null && FefCombat.Active && !FefCombat.FreeRoam && FefCombat.InFight(p.transform.position) && FefCombat.IAmCombatant;

    /// <summary>Turn-start death save: rolls, resolves and logs it to the combat log. Returns a short summary.</summary>
    public string TurnStartSave()
    {
        if (!Downed) return "";
        if (Stable) return "You're stable - your turn passes.";
        int roll = UnityEngine.Random.Range(1, 21);
        // The roll is logged after ApplySave so the counts reflect it. A natural 20 gets you up
        // without resetting the counts, so they stay as they were.
        TurnSaves++;
        ApplySave(roll);
        FefCombatLog.Local("save", _player.GetPlayerName() + " death save: " + roll
            + (roll == 20 ? " (natural 20!)" : roll == 1 ? " (natural 1)" : roll >= StabilizeDC ? " (success)" : " (failure)")
            + " - " + Successes + " successes, " + Failures + " failures");
        return "Death save " + roll;
    }

    /// <summary>Sends helper's stabilize attempt to this colonist's owner.</summary>
    public void RequestStabilize(Player helper, int total)
    {
        if (_nview == null || _nview.GetZDO() == null) return;
        if (_player == Player.m_localPlayer && !DebugSelfView)
        {
            ReceiveStabilize(helper.GetPlayerName(), total);
            return;
        }
        _nview.InvokeRPC(RpcStabilize, helper.GetPlayerName(), total);
    }

    private void Update()
    {
        if (_player == null) return;
        if (_player == Player.m_localPlayer)
        {
            OwnerUpdate();
            // Debug: also watch your own shared state as if you were another player watching you
            if (DebugSelfView) WatchRemote();
        }
        else
        {
            WatchRemote();
        }
    }

    private void OwnerUpdate()
    {
        if (!Downed) return;
        // If the player died some other way, the down state is dropped without running Die or
        // Emit.
        if (_player.IsDead()) { Downed = false; Stable = false; Publish(); return; }
        // healing above the 1 HP floor (pool/potion/teammate) stands you up healed
        float gained = _player.GetHealth() - _downedHealth;
        // The threshold is the larger of 5 and 5% of max health. For example, 200 max health needs
        // 10 gained and 60 max health needs 5.
        if (gained >= Mathf.Max(5f, _player.GetMaxHealth() * 0.05f))
        {
            GetUp(0f, "You're healed back onto your feet!");
            return;
        }
        // Smaller gains, such as regen ticks, are snapped back so health stays pinned at the
        // floor.
        if (gained > 0.01f) _player.SetHealth(_downedHealth);
        // keep the downed pose alive (it drops every so often on its own)
        if (Time.time >= _nextPoseCheck)
        {
            // The pose is rechecked at most once per second.
            _nextPoseCheck = Time.time + 1f;
            if (!_player.InEmote()) ApplyPose();
        }
        if (Stable)
        {
            // 5e: you don't come to inside your own round - you wake soon after the fight.
            if (InTurnFight(_player)) { _wakeAt += Time.deltaTime; return; }   // extend while we wait
            if (Time.time >= _wakeAt)
                GetUp(0f, "You come to with 1 health. Find healing!");
            return;
        }
        if (InTurnFight(_player))
        {
            // 5e: no death saves inside a round - you resume them right after the fight
            _nextSave = Time.time + FifthEdCombat.DeathSaveInterval.Value;
            return;
        }
        if (Time.time >= _nextSave)
        {
            _nextSave = Time.time + FifthEdCombat.DeathSaveInterval.Value;
            ApplySave(UnityEngine.Random.Range(1, 21));
        }
    }

    // A permitted death that didn't happen (still alive with health) stops being permitted.
    private void LateUpdate()
    {
        // _allowDeath lasts only while the death actually lands. If the player is still alive with
        // health after this frame, it is cleared.
        if (!_allowDeath || _player == null || _player.IsDead() || _player.GetHealth() <= 0f) return;
        _allowDeath = false;
    }

    // ------------------------------------------------------ remote alerts

    public static string DebugLastAlert = "";   // what the last remote alert said (test observability)
    private int _seenState = -1;
    private int _seenEvent = -1;
    private Minimap.PinData _pin;

    /// <summary>Debug/test observability: is there a map pin for this colonist's down?</summary>
    public bool HasPin => _pin != null;

    /// <summary>
    /// Announce remote state transitions locally: the event marker turns one down into one
    /// announcement, the pin and HUD tag follow the shared state. Pins exist for distance-free
    /// sharing (like other players), alerts only inside DownedAlertRange.
    /// </summary>
    private void WatchRemote()
    {
        ZDO z = _nview != null ? _nview.GetZDO() : null;
        Player me = Player.m_localPlayer;
        void Alert(string text)
        {
            DebugLastAlert = text;
            me.Message(MessageHud.MessageType.Center, FefLoc.L(text));
        }
        if (z == null || me == null) return;
        int state = z.GetInt(ZState, 0);
        int evt = z.GetInt(ZEvent, 0);
        // On the first observation, nothing is announced, so downs that already existed on join
        // stay silent.
        bool first = _seenState < 0;
        bool near = Vector3.Distance(me.transform.position, transform.position) <= FifthEdCombat.DownedAlertRange.Value;
        string who = _player.GetPlayerName();

        // The event is compared on its own, separate from state. A down followed by a quick get-up
        // still announces the get-up.
        if (!first && evt != _seenEvent && near)
        {
            switch (evt % 4)
            {
                case 1: Alert($"{who} is back on their feet."); break;
                case 2: Alert($"{who} is stable."); break;
                case 3: Alert($"{who} has died."); break;
            }
        }
        if (state != _seenState)
        {
            // Going from stable back to downed is not announced as a fresh down.
            if (state == 1 && _seenState != 2 && near && !first)
                Alert($"<color=#ff6a4d>{who} is down!</color> Heal them or hold Use to stabilize.");
            // A pin is created once per down and kept while the player is stable. It is removed
            // only when state returns to 0.
            if (state != 0 && _pin == null && Minimap.instance != null)
            {
                // A down seen on the first check is pinned only if the player is near. Later downs
                // are pinned at any distance.
                if (near || !first)   // existing down at login: only pin if they're near
                    _pin = Minimap.instance.AddPin(transform.position, Minimap.PinType.Death, $"{who} (down)", false, false);
            }
            if (state == 0 && _pin != null) RemovePin();
        }
        if (_pin != null) _pin.m_pos = transform.position;   // follow them while down
        _seenState = state;
        _seenEvent = evt;
    }

    private void RemovePin()
    {
        try { Minimap.instance?.RemovePin(_pin); } catch { /* map closed/changed */ }
        _pin = null;
    }

    private void OnDestroy()
    {
        if (_pin != null) RemovePin();
    }
}

/// <summary>
/// The down tag over colonists (visible to everyone) and the stabilize prompt on their
/// ally's screen when you're close. IMGUI, camera-space text.
/// </summary>
public class FifthEdDownedHud : MonoBehaviour
{
    private Player _player;
    private float _hold;
    private bool _needRelease;
    private float _lastHealth;
    private Player _target;

    private static GUIStyle s_tag;
    private static GUIStyle s_prompt;
    /// <summary>Distance within which the stabilize prompt shows.</summary>
    public const float StabilizeRange = 2.5f;

    private void Awake()
    {
        _player = GetComponent<Player>();
        useGUILayout = false;
    }

    private static bool UseHeld() => ZInput.GetButton("Use") || ZInput.GetButton("JoyUse");

    private void Update()
    {
        if (_player == null || _player != Player.m_localPlayer) return;
        _target = null;
        // A helper who is dead or downed gets no target, which also resets their hold.
        if (!_player.IsDead() && !FifthEdDowned.IsDowned(_player))
        {
            float best = StabilizeRange;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p == _player) continue;
                // Only state 1 qualifies, so players who are already stable get no prompt.
                if (FifthEdDowned.SharedState(p) != 1) continue;   // down, not stable, not up
                float d = Vector3.Distance(p.transform.position, _player.transform.position);
                // The nearest downed player within range wins, because best starts at
                // StabilizeRange and shrinks with each closer match.
                if (d <= best) { best = d; _target = p; }
            }
        }
        float health = _player.GetHealth();
        // _lastHealth is updated every frame before the early returns. A hit is therefore seen
        // only in the frame health drops by more than 0.01.
        bool hit = health < _lastHealth - 0.01f;
        _lastHealth = health;
        if (_target == null || !UseHeld())
        {
            _hold = 0f;
            // _needRelease clears only once Use is released, so holding through a result never
            // starts a second attempt.
            if (!UseHeld()) _needRelease = false;
            return;
        }
        if (_needRelease) return;   // one attempt per press (held through a failure)
        // 5e: Medicine is an action - a turn fight needs the round and an unspent action
        if (FifthEdDowned.InTurnFight(_player))
        {
            // In a turn fight, one press makes one immediate attempt, with no hold and no hit
            // interruption.
            _needRelease = true;
            if (!FefCombat.MyTurn)
            {
                _player.Message(MessageHud.MessageType.Center, FefLoc.L("Stabilizing takes your action - wait for your turn."));
                return;
            }
            if (FefTurnBudget.Local != null && !FefTurnBudget.CanPay(FefTurnBudget.Cost.Action, "stabilize")) return;
            FefTurnBudget.Pay(FefTurnBudget.Cost.Action, "Stabilize");
            int roll, total = FifthEdDowned.MedicineCheck(_player, out roll);
            bool ok = total >= FifthEdDowned.StabilizeDC;
            _player.Message(MessageHud.MessageType.Center, FefLoc.L($"Medicine check {total} (d20 {roll}) vs DC {FifthEdDowned.StabilizeDC}: " + (ok ? $"you stabilize {_target.GetPlayerName()}!" : "failed.")));
            FefCombatLog.Local("help", _player.GetPlayerName() + " uses their action to stabilize " + _target.GetPlayerName() + ": Medicine " + total);
            _target.GetComponent<FifthEdDowned>()?.RequestStabilize(_player, total);
            return;
        }
        if (hit)
        {
            _hold = 0f;
            _needRelease = true;
            _player.Message(MessageHud.MessageType.Center, FefLoc.L("Stabilize interrupted - you were hit."));
            return;
        }
        _hold += Time.deltaTime;
        // The hold time has a floor of 0.2 s. The progress bar in OnGUI uses the same floor, so
        // the two stay in step.
        if (_hold >= Mathf.Max(0.2f, FifthEdCombat.StabilizeSeconds.Value))
        {
            _hold = 0f;
            _needRelease = true;
            int roll, total = FifthEdDowned.MedicineCheck(_player, out roll);
            bool ok = total >= FifthEdDowned.StabilizeDC;
            _player.Message(MessageHud.MessageType.Center, FefLoc.L($"Medicine check {total} (d20 {roll}) vs DC {FifthEdDowned.StabilizeDC}: " + (ok ? $"you stabilize {_target.GetPlayerName()}!" : "failed - try again.")));
            _target.GetComponent<FifthEdDowned>()?.RequestStabilize(_player, total);
        }
    }

    private FifthEdDowned _mine;

    // Prompt text only rebuilt when the target, key or name changes.
    private Player _promptTarget;
    private string _promptKey, _promptName, _promptText;

    private void OnGUI()
    {
        if (_player == null || _player != Player.m_localPlayer) return;
        if (FifthEdCombat.DeathSaves == null || !FifthEdCombat.DeathSaves.Value) return;
        // Drawing happens only on Repaint; Layout and input events return early.
        if (Event.current.type != EventType.Repaint) return;   // skip layout+input passes (perf)
        if (_target == null && !AnyDownedTag()) return;

        Camera cam = Camera.main;
        if (cam == null) return;
        Matrix4x4 prev = FefImgui.Begin();
        if (s_tag == null)
        {
            s_tag = new GUIStyle(FefImgui.Header) { alignment = TextAnchor.MiddleCenter, wordWrap = false, fontSize = 22 };
            s_prompt = new GUIStyle(FefImgui.Body) { alignment = TextAnchor.MiddleCenter, wordWrap = false, fontSize = 22, fontStyle = FontStyle.Bold };
        }
        float s = FefImgui.Scale;
        // The alpha pulses between 0.3 and 1.0 with a period of 2π/5, about 1.26 s.
        float pulse = 0.65f + 0.35f * Mathf.Sin(Time.time * 5f);

        // Down/stable tags over every other colonist
        foreach (Player p in Player.GetAllPlayers())
        {
            if (p == null) continue;
            if (p == _player && !FifthEdDowned.DebugSelfView) continue;   // debug self-view keeps your tag up
            int state = FifthEdDowned.SharedState(p);
            if (state == 0) continue;
            Vector3 head = p.transform.position + Vector3.up * 1.2f;
            // Tags are skipped beyond 60 m from the camera.
            if (Vector3.Distance(head, cam.transform.position) > 60f) continue;
            Vector3 sp = cam.WorldToScreenPoint(head);
            // A negative z means the point is behind the camera.
            if (sp.z <= 0f) continue;
            // Screen y counts up from the bottom and GUI y counts down. Dividing by the scale
            // gives FefImgui's scaled coordinates.
            float x = sp.x / s, y = (Screen.height - sp.y) / s;
            FifthEdDowned.SharedSaves(p, out int succ, out int fails);
            DrawTag(x, y, state == 2 ? "STABLE" : "DOWNED", state == 2 ? new Color(1f, 0.85f, 0.35f) : new Color(1f, 0.30f, 0.2f, pulse),
                p.GetPlayerName(), succ, fails, state == 1);
        }

        // Your own
        FifthEdDowned d = _player.GetComponent<FifthEdDowned>();
        if (d != null && d.Downed)
        {
            DrawTag(FefImgui.W / 2f, FefImgui.H * 0.30f, d.Stable ? "STABLE" : "DOWNED",
                d.Stable ? new Color(1f, 0.85f, 0.35f) : new Color(1f, 0.30f, 0.2f, pulse),
                d.Stable ? "A teammate stabilized you" : "Death saving throws", d.Successes, d.Failures, !d.Stable);
        }

        // Stabilize prompt
        if (_target != null)
        {
            string key = FairyPad.GamepadActive() ? "A" : "E";
            float cx = FefImgui.W / 2f, py = FefImgui.H * 0.62f;
            string who = _target.GetPlayerName();
            // The prompt string is rebuilt only when the target, key or name changes, not every
            // frame.
            if (_promptTarget != _target || _promptKey != key || _promptName != who)
            {
                _promptTarget = _target; _promptKey = key; _promptName = who;
                _promptText = "Hold " + key + ": Stabilize " + who + " (Medicine, DC " + FifthEdDowned.StabilizeDC + ")";
            }
            FefImgui.Shadowed(new Rect(cx - 300, py, 600, 34), _promptText, s_prompt);
            if (_hold > 0f)
            {
                float frac = Mathf.Clamp01(_hold / Mathf.Max(0.2f, FifthEdCombat.StabilizeSeconds.Value));
                Rect bar = new Rect(cx - 150, py + 40f, 300, 14f);
                Color prevColor = GUI.color;
                GUI.color = new Color(0f, 0f, 0f, 0.7f);
                GUI.DrawTexture(bar, FefImgui.White);
                GUI.color = FefImgui.Orange;
                GUI.DrawTexture(new Rect(bar.x + 2, bar.y + 2, (bar.width - 4) * frac, bar.height - 4), FefImgui.White);
                GUI.color = prevColor;
            }
        }
        FefImgui.End(prev);
    }

    private bool AnyDownedTag()
    {
        foreach (Player p in Player.GetAllPlayers())
        {
            if (p == null) continue;
            if (p == _player && !FifthEdDowned.DebugSelfView) continue;
            if (FifthEdDowned.SharedState(p) != 0) return true;
        }
        if (_mine == null) _mine = _player.GetComponent<FifthEdDowned>();
        return _mine != null && _mine.Downed;
    }

    private static void DrawTag(float x, float y, string title, Color color, string sub, int successes, int failures, bool pips)
    {
        // s_tag is shared by every tag, so its text colour is restored after each title.
        Color prev = s_tag.normal.textColor;
        s_tag.normal.textColor = color;
        FefImgui.Shadowed(new Rect(x - 150f, y - 62f, 300f, 28f), title, s_tag);
        s_tag.normal.textColor = prev;
        FefImgui.Shadowed(new Rect(x - 200f, y - 36f, 400f, 24f), sub, FefImgui.Hint);
        if (!pips) return;
        Color p2 = GUI.color;
        // The pip row is 5*19 + 12 + 14 = 121 units wide, and xs centres it on x.
        const float total = 5 * 19f + 12f + 14f;   // five steps, the group gap, one pip
        float xs = x - total * 0.5f;
        for (int i = 0; i < 6; i++)   // 3 successes + 3 failures
        {
            bool bad = i >= 3;
            int idx = bad ? i - 3 : i;
            bool filled = bad ? idx < failures : idx < successes;
            // Failure pips sit after the success pips, shifted right by the 12-unit group gap.
            float xx = xs + i * 19f + (bad ? 12f : 0f);
            Rect pr = new Rect(xx, y - 8f, 14f, 14f);
            // colorblind cues: dark outline + S/F letters
            GUI.color = new Color(0f, 0f, 0f, 0.75f);
            GUI.DrawTexture(new Rect(pr.x - 2, pr.y - 2, pr.width + 4, pr.height + 4), FefImgui.White);
            Color fill = FefAccessibility.Swap(bad ? new Color(0.95f, 0.25f, 0.2f) : new Color(0.4f, 0.9f, 0.35f), !bad);
            GUI.color = filled ? fill : new Color(fill.r * 0.3f, fill.g * 0.3f, fill.b * 0.3f, 0.9f);
            GUI.DrawTexture(pr, FefImgui.White);
            if (FefAccessibility.Cues)
            {
                if (s_pipCue == null) s_pipCue = new GUIStyle(GUI.skin.label) { fontSize = 11, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, padding = new RectOffset(0, 0, 0, 0) };
                s_pipCue.normal.textColor = filled ? Color.black : new Color(1f, 1f, 1f, 0.6f);
                GUI.color = Color.white;
                GUI.Label(pr, bad ? "F" : "S", s_pipCue);
            }
        }
        GUI.color = p2;
    }
    private static GUIStyle s_pipCue;
}

[HarmonyPatch(typeof(Player), "UpdateFood")]
public static class Player_UpdateFood_Downed_Patch
{
    // No food regen while downed, nor while FefRoundHeal blocks healing.
    private static void Prefix(Player __instance)
    {
        // Resetting the timer on every call keeps food regen from ever ticking while the player is
        // down.
        if (FifthEdDowned.IsDowned(__instance)) { __instance.m_foodRegenTimer = 0f; return; }
        if ((FefV137.HealInFight == null || !FefV137.HealInFight.Value) && FefRoundHeal.Block(__instance)) __instance.m_foodRegenTimer = 0f;
    }
}

/// <summary>
/// While downed: no movement, attacks, blocks, jumps, crouch, run or dodge.
/// </summary>
[HarmonyPatch(typeof(Player), "SetControls")]
public static class Player_SetControls_Downed_Patch
{
    private static void Prefix(Player __instance,
        ref Vector3 movedir, ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold,
        ref bool block, ref bool blockHold, ref bool jump, ref bool crouch, ref bool run, ref bool autoRun, ref bool dodge)
    {
        if (!FifthEdDowned.IsDowned(__instance)) return;
        movedir = Vector3.zero;                                           // the 5e freeze
        attack = attackHold = secondaryAttack = secondaryAttackHold = false;
        block = blockHold = jump = crouch = run = autoRun = dodge = false; // clear every button
    }
}
