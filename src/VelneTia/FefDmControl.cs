using HarmonyLib;
using System;
using System.Linq;
using UnityEngine;

namespace FairyRace;

/// <summary>
/// The DM drives a monster or an NPC himself during a fight.
///
/// The DM moves it as far as it can still move, by pointing where it goes, and
/// points its attack at a target. What it uses, how and where are worked out by the
/// same code that plays it.
/// </summary>
public static class FefDmControl
{
    static Vector3? s_moveTo;
    static Character s_attack;    // who it is attacking
    static bool s_swingAsked;
    /// <summary>
    /// Time of the last ownership claim, so a claim is sent at most every half second while it has
    /// not gone through.
    /// </summary>
    static float s_claimAt;

    public static void Reset()
    {
        s_moveTo = null;
        s_attack = null;
        s_swingAsked = false;
    }

    /// <summary>Is the creature whose turn it is the one this player has been given?</summary>
    public static bool Mine
    {
        get
        {
            var c = FefCombat.Current;
            var me = Player.m_localPlayer;
            if (c == null || c.IsPlayer || me == null || string.IsNullOrEmpty(FefCombat.Control)) return false;
            int cut = FefCombat.Control.LastIndexOf(':');
            // Control holds "<creature key>:<player name>"; the last colon splits them, so a key
            // with a colon in it still works.
            if (cut < 0 || FefCombat.Control.Substring(0, cut) != c.Key) return false;
            // Underscores in the stored name stand for spaces and are compared case-insensitively.
            return FefCombat.Control.Substring(cut + 1).Replace('_', ' ')
                .Equals(me.GetPlayerName(), StringComparison.OrdinalIgnoreCase);
        }
    }

    public static bool Controlled =>
        FefCombat.Current != null && !FefCombat.Current.IsPlayer
        && !string.IsNullOrEmpty(FefCombat.Control) && FefCombat.Control.StartsWith(FefCombat.Current.Key + ":");

    /// <summary>Run on every client a frame: does something only on the client of the
    /// player who controls the creature whose turn it is.</summary>
    public static void Tick()
    {
        if (!Mine)
        {
            // Orders are dropped as soon as this client no longer controls the current creature,
            // so old orders never carry into a later turn.
            if (s_moveTo.HasValue || s_attack != null) Reset();
            return;
        }

        // The first two characters of the key are skipped before it is read as an id.
        if (!FefFreeze.TryId(FefCombat.Current.Key.Substring(2), out var id)) return;

        var go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
        var c = go != null ? go.GetComponent<Character>() : null;
        if (c == null) return; // not built here yet

        // take it: ownership decides who runs the AI, who moves it and who deals its damage
        if (c.m_nview != null && c.m_nview.IsValid() && !c.m_nview.IsOwner() && Time.time - s_claimAt > 0.5f)
        {
            s_claimAt = Time.time;
            c.m_nview.ClaimOwnership();
        }

        // Ownership is claimed above even while typing in chat or console; only the key reading is
        // held back.
        if (FefHotbar.InputBlocked() || Console.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus())) return;

        // attack a target: look at what the crosshair is on
        if (Pressed(FefCombatPlus.DmAttackKey))
        {
            var target = CrosshairCharacter(c, 60f);
            if (target != null)
            {
                s_attack = target;
                // Clearing the move order lets Drive walk up to the target and then swing, using
                // the movement left this turn.
                s_moveTo = null; // it can do both this round, within what it has left
                s_swingAsked = true;
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                    FefLoc.L(FefCombatPlus.Nm(c) + " goes for " + FefCombatPlus.Nm(target)));
            }
        }
        // move it as far as it can still go, towards where the crosshair is
        else if (Pressed(FefCombatPlus.DmMoveKey))
        {
            var p = CrosshairPoint(80f);
            if (p.HasValue)
            {
                s_moveTo = p;
                s_attack = null;
                FefVisuals.Ring(p.Value, 0.6f, new Color(1f, 0.8f, 0.3f), 0.8f, false);
            }
        }

        // end its turn
        if (Pressed(FefCombat.EndTurnKey))
        {
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                FefLoc.L(FefCombatPlus.Nm(c) + "'s turn ends."));
            FefCombat.EndControlledTurn(c);
        }
    }

    static bool Pressed(BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> k)
    {
        if (k == null) return false;
        var kb = k.Value;
        if (kb.MainKey == KeyCode.None || !FefKeys.Down(kb.MainKey)) return false;
        // Despite its name, this flag means the shortcut has any modifier at all.
        bool ctrl = kb.Modifiers.Any();
        bool pressedShift = FefKeys.Held(KeyCode.LeftShift) || FefKeys.Held(KeyCode.RightShift);
        // When shift is held and the shortcut has no modifier, an unmodified key on the attack key
        // is ignored.
        if (!ctrl && pressedShift && FefCombatPlus.DmAttackKey.Value.MainKey == kb.MainKey) return false;
        return kb.Modifiers.All(m => FefKeys.Held(m));
    }

    static Vector3? CrosshairPoint(float range)
    {
        var cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
        if (cam == null) return null;
        int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        if (Physics.Raycast(cam.position, cam.forward, out var hit, range, mask, QueryTriggerInteraction.Ignore))
            return hit.point;
        return null;
    }

    static Character CrosshairCharacter(Character self, float range)
    {
        var cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
        if (cam == null) return null;
        Character best = null;
        float bestScore = float.MaxValue;
        foreach (var o in Character.GetAllCharacters())
        {
            if (o == null || o == self || o.IsDead()) continue;
            Vector3 to = o.GetCenterPoint() - cam.position;
            float d = to.magnitude;
            if (d > range || d < 0.5f) continue;
            float angle = Vector3.Angle(cam.forward, to);
            // The cone is the angle the target's width covers from the camera, never less than 3
            // degrees, so far or small targets can still be picked.
            float cone = Mathf.Max(3f, Mathf.Rad2Deg * Mathf.Atan2(Mathf.Max(0.6f, o.GetRadius() * 1.2f), d));
            if (angle > cone) continue;
            // Angle counts most; distance adds at most 0.25, so it only settles near ties.
            float score = angle / cone + d / range * 0.25f; // closest to the crosshair, nearest when tied
            if (score < bestScore) { bestScore = score; best = o; }
        }
        return best;
    }

    /// <summary>Run the monster's AI with the DM's orders instead of its own choice.</summary>
    public static bool Drive(MonsterAI ai, Character c, FefBudget b, float dt)
    {
        var hum = c as Humanoid;
        // Only a humanoid can be steered; returning true still counts the turn as handled.
        if (hum == null) return true; // nothing else has the DM's hands

        ai.m_targetStatic = null;
        // Returning mid-swing keeps a new order from cutting an attack short.
        if (c.InAttack()) return true;

        // attack the target it was pointed at
        if (s_attack != null)
        {
            if (s_attack.IsDead()) { s_attack = null; ai.StopMoving(); return true; }
            ai.m_targetCreature = s_attack;
            // let every weapon it carries be picked again, then ask for the best one now
            foreach (var it in hum.GetInventory().GetAllItems())
                if (it != null && it.IsWeapon()) it.m_lastAttackTime = -1000f;
            try { hum.EquipBestWeapon(s_attack, null, null, null); } catch { }
            var wep = hum.GetCurrentWeapon();
            if (wep == null) { ai.StopMoving(); return true; }

            // Distance is to the target's edge, not its centre, to match the weapon's attack
            // range.
            float dist = Vector3.Distance(c.transform.position, s_attack.transform.position) - s_attack.GetRadius();
            if (dist < wep.m_shared.m_aiAttackRange && dist >= wep.m_shared.m_aiAttackRangeMin)
            {
                ai.StopMoving();
                ai.LookAt(s_attack.GetCenterPoint());
                if (s_swingAsked && b.Attacks > 0
                    && ai.IsLookingAt(s_attack.transform.position, Mathf.Max(12f, wep.m_shared.m_aiAttackMaxAngle),
                        wep.m_shared.m_aiInvertAngleCheck))
                {
                    // The swing request is only used up when DoAttack starts an attack; a failed
                    // try is retried next frame.
                    if (ai.DoAttack(s_attack, false)) { s_swingAsked = false; FefCombat.CreatureSwingsThisTurn++; }
                }
                else if (b.Attacks <= 0 && s_swingAsked)
                {
                    s_swingAsked = false;
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center, FefLoc.L("No attacks left this turn."));
                }
                return true;
            }
            // With no movement left it stays put even if still out of reach.
            if (b.LeftFt > 0.05f) FefCombat.Go(ai, dt, s_attack.transform.position, 0f);
            else ai.StopMoving();
            return true;
        }

        // move it: as far as it can still go this turn towards the crosshair
        if (s_moveTo.HasValue)
        {
            // The order ends when the point is within 0.6 m or the movement for the turn runs out.
            if (b.LeftFt <= 0.05f || FefCombat.Go(ai, dt, s_moveTo.Value, 0.6f)) { s_moveTo = null; ai.StopMoving(); }
            return true;
        }

        ai.StopMoving();
        return true;
    }

    public static string HudLine(Character c, FefBudget b)
    {
        if (c == null) return "";
        return "You control " + FefCombatPlus.Nm(c) + ":  [" + FefCombatPlus.DmMoveKey.Value + "] move to crosshair   [" + FefCombatPlus.DmAttackKey.Value + "] attack target"
            + "   [" + FefCombat.EndTurnKey.Value + "] end its turn" + (b != null ? "     move " + Mathf.FloorToInt(b.LeftFt) + " ft, attacks " + b.Attacks : "");
    }
}
