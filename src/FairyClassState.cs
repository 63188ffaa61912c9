/*
 * A per-player component that turns the two class keys into class abilities. Each frame, Update
 * runs only for the local player. It reads the keyboard, hotbar or gamepad and passes the result
 * through TriggerClassKeys, which brackets the call with FefAbilityStamina, into a switch on the
 * class name that calls the ability methods below. Most costs go through TrySpendClassAbility,
 * which draws on a named resource pool, an at-will cooldown, a level-1 spell slot, or one free use
 * per long rest followed by Eitr; OnLongRest clears those per-rest flags. The Druid Wild Shape
 * picker is an IMGUI window: it is opened by the class key or by OpenShapePicker, drawn in OnGUI
 * while input is blocked, and paid for in PickShape.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    public partial class FairyClassState : MonoBehaviour
    {
        /// <summary>
        /// Null when the picker was opened by the class key, so PickShape pays from the WildShape
        /// pool and the turn budget. OpenShapePicker sets it so the caller's callback does the
        /// paying instead. CloseWildShapePicker clears it.
        /// </summary>
        Func<Player, string, bool> _pickerPay;
        /// <summary>
        /// These styles are static, so every instance shares them. They are built once, on the
        /// first OnGUI call that draws the picker.
        /// </summary>
        static bool s_wildShapeStylesReady;
        static GUIStyle s_wildShapeWindowStyle;
        static GUIStyle s_wildShapeBodyStyle;
        static GUIStyle s_wildShapeButtonStyle;
        static GUIStyle s_wildShapeCaptionStyle;
        Player _player;
        /// <summary>
        /// Set only by ToggleRage. TriggerClassKeys reads it to tell FefAbilityStamina that a
        /// primary press will end rage rather than start it.
        /// </summary>
        public bool RageActive { get; private set; }
        /// <summary>
        /// At-will cooldowns are keyed by the Eitr cost passed with the "atwill" resource, so
        /// abilities that pass the same number share one cooldown. Otherworldly Leap passes 15, so
        /// its entry is under key 15.
        /// </summary>
        readonly Dictionary<float, float> _atWillReadyAt = new Dictionary<float, float>();
        public bool RecklessOn { get; private set; }
        public bool DivineSmiteOn { get; private set; }
        public void SetDivineSmiteForTest(bool on) => DivineSmiteOn = on;
        public bool StunningStrikeOn { get; private set; }
        /// <summary>
        /// Set to 30 by ActivateArcaneWard and lowered by ConsumeWard, never below 0. While it is
        /// above 0 the ward cannot be raised again.
        /// </summary>
        public float WardPoints { get; private set; }
        /// <summary>
        /// Keeps EnsureClassWardApplied from adding the status effect more than once for this
        /// component.
        /// </summary>
        bool _wardSeApplied;

        // === BARBARIAN ===
        void ToggleRage()
        {
            // Turning rage off is free and skips every gate; only turning it on spends anything.
            if (RageActive) { RageActive = false; _player.Message(MessageHud.MessageType.Center, FefLoc.L("$fairy_class_rage_off")); return; }
            // Because a resource name is passed, the cost comes from the Rage pool, and the
            // per-rest flag and the 25 Eitr are not consulted.
            if (!TrySpendClassAbility(ref _rageSpentThisRest, 25f, "Rage")) return;
            RageActive = true;
            _player.Message(MessageHud.MessageType.Center, FefLoc.L("$fairy_class_rage_on"));
            FefClassAnims.Roar(_player);

        }
        void ToggleReckless()
        {
            // The Barbarian level-2 gate is checked only when switching the toggle on, so it can
            // always be switched off.
            if (!RecklessOn && FefPhbGates.Refuse(_player, "Barbarian", "Reckless Attack", 2)) return;
            RecklessOn = !RecklessOn; _player.Message(MessageHud.MessageType.Center, FefLoc.L(RecklessOn ? "$fairy_class_reckless_on" : "$fairy_class_reckless_off"));
        }

        // === BARD ===
        void CastBardicInspiration()
        {
            // The target is looked up before anything is spent, so pressing the key with nobody in
            // range costs nothing.
            var target = FindNearestAlly(15f);
            if (target == null) { _player.Message(MessageHud.MessageType.Center, FefLoc.L("$fairy_class_bardic_no_target")); return; }
            if (!TrySpendClassAbility(ref _bardicSpent, 20f, "BardicInspiration")) return;
            // The die size comes from the player's Bard level.
            int die = FefBardicDie.DieFor(FefPhbGates.Lvl(_player, "Bard"));
            // A Skald of level 3 or higher gives the die as a combat die.
            FefBardicDie.Give(target, die, combat: FefSubclassLadder.At(_player, "Skald", 3));
            _player.Message(MessageHud.MessageType.Center, FefLoc.F("Bardic Inspiration: {0} gets a d{1}.", target.GetPlayerName(), die));
        }

        // === CLERIC ===
        void CastHealPulse()
        {
            // A player with no Channel Divinity pool (maximum 0) pays with a level-1 spell slot
            // instead.
            string cdRes = FifthEd.ResourceMax(_player, "ChannelDivinity") > 0 ? "ChannelDivinity" : "slot1";
            if (!TrySpendClassAbility(ref _healPulseSpent, 25f, cdRes)) return;
            _player.Heal(20f, true);
            // Every other player whose transform is within 10 m gets the same 20 HP; the caster
            // was healed on the line above.
            foreach (var p in Player.GetAllPlayers())
            {
                if (p == _player) continue;
                if (Vector3.Distance(p.transform.position, _player.transform.position) > 10f) continue;
                p.Heal(20f, true);
            }
            _player.Message(MessageHud.MessageType.Center, FefLoc.L("$fairy_class_heal_pulse"));
        }

        // === DRUID ===
        void ToggleWildShapePicker()
        {
            // The checks run in order. An active shape is left first, then an open picker is
            // closed, and only then is the Druid level-2 gate checked before opening.
            var wsv = _player.GetComponent<WildShapeVisual>();
            if (wsv != null && wsv.Active) { wsv.Exit(); _player.Message(MessageHud.MessageType.Center, FefLoc.L("$fairy_class_wildshape_exit")); return; }
            if (_wildShapePickerOpen) { CloseWildShapePicker(); return; }
            if (FefPhbGates.Refuse(_player, "Druid", "Wild Shape", 2)) return;
            // Opening from the key clears any callback, so a pick here pays from the WildShape
            // pool.
            _pickerPay = null;
            _wildShapePickerOpen = true;
            GUIManager.BlockInput(true);
        }

        /// <summary>The combat Wild Shape entry-point: open THIS picker, paying `pay` on a pick.</summary>
        public void OpenShapePicker(Func<Player, string, bool> pay)
        {
            // An already open picker keeps its current callback instead of having it replaced.
            if (_wildShapePickerOpen) return;
            _pickerPay = pay;
            _wildShapePickerOpen = true;
            GUIManager.BlockInput(true);
        }

        void CloseWildShapePicker()
        {
            // This guard keeps BlockInput(false) matched to the BlockInput(true) that opened the
            // picker.
            if (!_wildShapePickerOpen) return;
            _wildShapePickerOpen = false;
            _pickerPay = null;
            GUIManager.BlockInput(false);
        }
        
        static void EnsureWildShapeStyles()
        {
            // Built lazily because Unity allows GUI.skin to be read only from inside OnGUI.
            if (s_wildShapeStylesReady) return;
            s_wildShapeStylesReady = true;
            s_wildShapeWindowStyle = new GUIStyle(GUI.skin.window) { fontSize = 22 };
            s_wildShapeBodyStyle = new GUIStyle(GUI.skin.label) { fontSize = 18, wordWrap = true };
            s_wildShapeButtonStyle = new GUIStyle(GUI.skin.button);
            s_wildShapeCaptionStyle = new GUIStyle(GUI.skin.label) { fontSize = 14, alignment = TextAnchor.LowerCenter, normal = { textColor = Color.white } };
        }

        void OnGUI()
        {
            // The shared skin is applied on every GUI pass, even when the picker is closed.
            FefImguiSkin.Use();
            // Only the local player's component draws the picker.
            if (!_wildShapePickerOpen || _player != Player.m_localPlayer) return;
            EnsureWildShapeStyles();
            // The picker lays out seven buttons per row; 15 species gives ceil(15/7) = 3 rows.
            int rows = Mathf.CeilToInt(FairyClassAbilities.WildShapePickerSpecies.Length / 7f);
            float sw, sh;
            // PushGui returns the previous GUI matrix along with the virtual screen size; that
            // matrix is restored after the window is drawn.
            Matrix4x4 gui = FefAccessibility.PushGui(out sw, out sh);
            float w = 640f;
            // The height is 220 plus 84 per row, capped at the screen height minus 60. Three rows
            // give 472.
            float h = Mathf.Min(sh - 60f, 220f + rows * 84f);
            var r = new Rect((sw - w) / 2f, (sh - h) / 2f, w, h);
            FairyGuiScale.Backdrop(r);
            // Using the instance id as the window id keeps it distinct from other components'
            // windows.
            GUILayout.Window(GetInstanceID(), r, DrawWildShapePicker, FefLoc.L(Localization.instance.Localize("$fairy_class_wildshape_picker_title")), s_wildShapeWindowStyle);
            GUI.matrix = gui;
        }

        /// <summary>Pays the resolved cost (the PHB Wild Shape pool by default) and turns into `key`, or refuses when out of it.</summary>
        public bool PickShape(string key)
        {
            var wsv = _player.GetComponent<WildShapeVisual>();
            // The turn-budget cost applies only on the class-key path. With a pay callback the
            // cost is None and the callback handles payment.
            FefTurnBudget.Cost a = _pickerPay == null ? FefCombatWildShape.ShiftCost(_player) : FefTurnBudget.Cost.None;
            // The turn budget is checked before anything is spent, so a refusal here costs
            // nothing.
            if (!FefTurnBudget.CanPay(a, "Wild Shape")) return false;
            bool ok = _pickerPay != null
                ? _pickerPay(_player, key)
                : FifthEd.TrySpendResource(_player, "WildShape", key == "airelemental" ? 2 : 1);
            if (ok)
            {
                // If the WildShapeVisual component is missing, the cost is still paid but no
                // visual shift happens.
                wsv?.Enter(key);
                // The turn budget is charged only after a successful shift, and only when a local
                // budget exists.
                if (a != FefTurnBudget.Cost.None && FefTurnBudget.Local != null) FefTurnBudget.Pay(a, "Wild Shape");
                _player.Message(MessageHud.MessageType.Center, FefLoc.L("$fairy_class_wildshape_enter"));
            }
            return ok;
        }

        void DrawWildShapePicker(int id)
        {
            GUILayout.Label(FefLoc.L(Localization.instance.Localize("$fairy_class_wildshape_picker_body")), s_wildShapeBodyStyle);
            GUILayout.Label(FefLoc.L("Greyed-out animals unlock once you've seen one up close (within 30 m)."), s_wildShapeCaptionStyle);
            GUILayout.Space(12f);
            var wsv = _player.GetComponent<WildShapeVisual>();
            var species = FairyClassAbilities.WildShapePickerSpecies;
            for (int i = 0; i < species.Length; i++)
            {
                // Opening a row at every seventh index and closing it at the sixth position in the
                // row, or at the last species, keeps the horizontal groups balanced.
                if (i % 7 == 0) GUILayout.BeginHorizontal();
                string key = species[i];
                string label = FefWildShapeForms.DisplayName(key);
                Sprite icon = FairyClassAbilities.GetWildShapeIcon(key);
                bool everSeen = WildShapeUnlocks.IsUnlocked(_player, key);
                string lockReason = FefWildShapeForms.LockReason(_player, key);
                // A form can be chosen only after it has been seen and when FefWildShapeForms
                // gives no lock reason.
                bool choosable = everSeen && lockReason == null;
                // GUI.enabled greys out just the button and is reset right after, so the overlays
                // and Cancel draw normally.
                GUI.enabled = choosable;
                if (GUILayout.Button(GUIContent.none, s_wildShapeButtonStyle, GUILayout.Width(76f), GUILayout.Height(76f)))
                {
                    // The picker closes after a click whether or not PickShape succeeded.
                    PickShape(key);
                    CloseWildShapePicker();
                }
                GUI.enabled = true;
                // The button's laid-out rectangle is taken here so the icon and captions can be
                // drawn over it.
                Rect btn = GUILayoutUtility.GetLastRect();
                if (choosable)
                    DrawWildShapeButtonContent(btn, icon, label);
                else
                {
                    Color prev = GUI.color;
                    // A dark grey tint dims the icon of a form that cannot be chosen, and the
                    // previous colour is restored afterwards.
                    GUI.color = new Color(0.35f, 0.35f, 0.35f, 1f);
                    DrawWildShapeButtonContent(btn, icon, "");
                    GUI.color = prev;
                    // The bottom caption shows the lock reason for seen forms and "Not seen"
                    // otherwise. The name is shown at the top only for seen forms.
                    GUI.Label(new Rect(btn.x, btn.yMax - 22f, btn.width, 20f), FefLoc.L(everSeen ? lockReason : "Not seen"), s_wildShapeCaptionStyle);
                    if (everSeen) GUI.Label(new Rect(btn.x, btn.y + 2f, btn.width, 20f), FefLoc.L(label), s_wildShapeCaptionStyle);
                }
                if (i % 7 == 6 || i == species.Length - 1) GUILayout.EndHorizontal();
            }
            GUILayout.Space(16f);
            if (GUILayout.Button(FefLoc.L(Localization.instance.Localize("$fairy_class_wildshape_picker_cancel")), GUILayout.Height(36f)))
                CloseWildShapePicker();
            // Called last, so the buttons above get their clicks before the window can take the
            // drag.
            GUI.DragWindow();
        }
        
        static void DrawWildShapeButtonContent(Rect buttonRect, Sprite icon, string label)
        {
            if (icon != null && icon.texture != null)
            {
                var tex = icon.texture;
                // Converts the sprite's pixel rectangle inside its texture into normalized UVs;
                // for example, an x of 64 in a 256-wide texture becomes 0.25.
                var uv = new Rect(
                    icon.textureRect.x / tex.width,
                    icon.textureRect.y / tex.height,
                    icon.textureRect.width / tex.width,
                    icon.textureRect.height / tex.height
                );
                // The icon is inset 8 px on each side and 6 px at the top, leaving 24 px at the
                // bottom for the caption.
                GUI.DrawTextureWithTexCoords(new Rect(buttonRect.x + 8f, buttonRect.y + 6f, buttonRect.width - 16f, buttonRect.height - 30f), tex, uv);
                GUI.Label(new Rect(buttonRect.x, buttonRect.yMax - 22f, buttonRect.width, 20f), FefLoc.L(label), s_wildShapeCaptionStyle);
            }
            else
            {
                // With no usable icon, the label fills the whole button instead.
                GUI.Label(buttonRect, FefLoc.L(label), s_wildShapeCaptionStyle);
            }
        }

        // === FIGHTER ===
        void CastSecondWind()
        {
            // The cost is paid from the named SecondWind pool.
            if (!TrySpendClassAbility(ref _secondWindSpent, 15f, "SecondWind")) return;
            _player.Heal(35f, true);
            _player.Message(MessageHud.MessageType.Center, FefLoc.L("$fairy_class_second_wind"));
        }

        // === MONK ===
        void ToggleStunningStrike()
        {
            // The Monk level-5 gate is checked only when switching Stunning Strike on.
            if (!StunningStrikeOn && FefPhbGates.Refuse(_player, "Monk", "Stunning Strike", 5)) return;
            StunningStrikeOn = !StunningStrikeOn;
            _player.Message(MessageHud.MessageType.Center, FefLoc.L(StunningStrikeOn ? "$fairy_class_stunning_on" : "$fairy_class_stunning_off"));
        }
        /// <summary>Monk Open Hand, Wholeness of Body: heals 6 x monk level HP, once per long rest.</summary>
        public bool CastWholenessOfBody()
        {
            // Requires the Open Hand subclass at Monk level 6; RefuseSub returning true means the
            // cast is refused.
            if (FefPhbKit.RefuseSub(_player, "Monk", "OpenHand", "Way of the Open Hand", "Wholeness of Body", 6)) return false;
            // This use has no resource pool; the flag is the only limit, and OnLongRest clears it.
            if (_handOfHealingSpent) { _player.Message(MessageHud.MessageType.Center, FefLoc.L("Wholeness of Body is spent. A long rest restores it.")); return false; }
            _handOfHealingSpent = true;
            _player.Heal(WholenessOfBodyHeal(_player), true);
            _player.Message(MessageHud.MessageType.Center, FefLoc.L("Wholeness of Body."));
            return true;
        }

        /// <summary>
        /// 3 × level × 2 is 6 HP per Monk level, so a level-5 monk heals 30.
        /// </summary>
        public static float WholenessOfBodyHeal(Player p) => 3f * FefPhbGates.Lvl(p, "Monk") * 2f;

        // === PALADIN ===
        void CastLayOnHands()
        {
            // Heals the ally in front (or self): 1 pool point per 2 HP restored (rounded up), clamped to the pool and to the ally's missing HP.
            var target = FindAllyInFrontOrSelf(6f);
            // Missing HP is read from the chosen target, which may be the caster.
            float missing = target.GetMaxHealth() - target.GetHealth();
            int left = FifthEd.ResourceLeft(_player, "LayOnHands");
            // With an empty pool, the spend call is made only so that it prints the pool-empty
            // message.
            if (left <= 0) { FifthEd.TrySpendResource(_player, "LayOnHands"); return; } // prints the pool-empty message
            if (missing < 1f) { _player.Message(MessageHud.MessageType.Center, FefLoc.L("Already at full health.")); return; }
            // For example, 25 missing HP gives ceil(25/2) = 13 points, cut to 5 if only 5 are
            // left, for a heal of 10. Above 40 missing HP the spend stops at 20 points.
            int spend = Mathf.Clamp(Mathf.CeilToInt(Mathf.Min(missing, 40f) / 2f), 1, left);
            FifthEd.TrySpendResource(_player, "LayOnHands", spend);
            target.Heal(spend * 2f, true);
            FefClassAnims.Kneel(_player, target);
            _player.Message(MessageHud.MessageType.Center, FefLoc.L("Lay on Hands (" + FifthEd.ResourceLeft(_player, "LayOnHands") + " points left)"));
        }
        void ToggleDivineSmite()
        {
            // No gate and no cost; it only flips the flag.
            DivineSmiteOn = !DivineSmiteOn;
            _player.Message(MessageHud.MessageType.Center, FefLoc.L(DivineSmiteOn ? "$fairy_class_smite_on" : "$fairy_class_smite_off"));
        }

        // === WARLOCK ===
        int EldritchBlastBeamCount()
        {
            // Beam count follows one of two tables, depending on the level cap. With a cap of at
            // least 17, levels 1–4 give 1 beam, 5–10 give 2, 11–16 give 3, and 17 or more give 4.
            // Otherwise the steps are at levels 4, 8 and 12.
            int level = PlayerLevel.Level(_player);
            if (PlayerLevel.MaxLevel >= 17)
            {
                if (level < 11) return level < 5 ? 1 : 2;
                if (level < 17) return 3;
                return 4;
            }

            if (level >= 12) return 4;
            if (level >= 8) return 3;
            if (level >= 4) return 2;
            return 1;
        }
        void CastEldritchBlast()
        {
            // Beams start 3 m ahead of the eye point, along the look direction.
            var origin = _player.GetEyePoint() + _player.GetLookDir() * 3f;
            var dir = _player.GetLookDir();
            // Eldritch Spear: the beams fly 2.5 times as long
            float speed = 30f, lifetime = FefClassFeatures.HasInvocation(_player, "EldritchSpear") ? 0.8f * 2.5f : 0.8f;
            var color = new Color(0.6f, 0.2f, 0.85f);
            int beams = EldritchBlastBeamCount();
            for (int i = 0; i < beams; i++)
            {
                // Beam i turns by the i-th angle around the player's up axis: 0, −7, 7 and −14
                // degrees, one entry for each of the up to four beams.
                var aim = Quaternion.AngleAxis(EldritchBlastBeamAngles[i], _player.transform.up) * dir;
                FairySpellProjectile.Spawn(origin, aim, speed, lifetime, 0.3f, 0.25f, color,
                    // Agonizing Blast: each beam adds the CHA modifier twice
                    new HitData.DamageTypes { m_blunt = 18f * LevelScale() + (FefClassFeatures.HasInvocation(_player, "AgonizingBlast") ? FifthEd.Mod(_player, Abil.CHA) * 2f : 0f) }, _player,
                    target => PushRigidbody(target, _player.transform.position, 25f, 7f),
                    200f, 3f, "eldritchblast");
            }
            _player.Message(MessageHud.MessageType.Center, FefLoc.L("$fairy_class_eldritch_blast"));
        }
        void CastOtherworldlyLeap()
        {
            // Paying with "atwill" puts the leap on a 6 s cooldown under key 15.
            if (!TrySpendClassAbility(ref _leapSpent, 15f, "atwill")) return;
            TeleportForward(8f, "$fairy_class_leap");
        }
        void ActivateArcaneWard()
        {
            // The ward is refused while points remain, so it cannot be stacked or refreshed early.
            if (WardPoints > 0f) { _player.Message(MessageHud.MessageType.Center, FefLoc.L("$fairy_class_ward_active")); return; }
            if (!TrySpendClassAbility(ref _wardSpent, 15f, "ArcaneWard")) return;
            WardPoints = 30f;
            _player.Message(MessageHud.MessageType.Center, FefLoc.L("$fairy_class_ward_on"));
        }

        // === WIZARD ===
        void CastGraviturgyShove()
        {
            var origin = _player.GetEyePoint();
            var dir = _player.GetLookDir();
            var hit = new HashSet<Character>();
            Character best = null;
            // Only targets within about 32 degrees of the look direction (dot product above 0.85)
            // qualify; the closest to the aim line wins.
            float bestDot = 0.85f;
            foreach (var c in Physics.OverlapSphere(origin, 10f))
            {
                var ch = c.GetComponentInParent<Character>();
                // The set skips characters already counted through another of their colliders.
                if (ch == null || ch == _player || !hit.Add(ch)) continue;
                var to = (ch.GetCenterPoint() - origin).normalized;
                float dot = Vector3.Dot(dir, to);
                if (dot > bestDot) { bestDot = dot; best = ch; }
            }
            // With no target nothing happens, although the caller has already started the 6 s
            // cooldown.
            if (best == null) return;
            PushRigidbody(best, _player.transform.position, 8f, 2f);
        }
        void CastEldritchCannon()
        {
            // Siegesmith level 9 and up: cannon shots deal +25% damage.
            float siem = FefSubclassLadder.At(_player, "Siegesmith", 9) ? 1.25f : 1f;
            var dmg = new HitData.DamageTypes { m_pierce = 22f * LevelScale() * siem, m_blunt = 10f * LevelScale() * siem };
            int shots = FefSubclassLadder.CannonShots(_player);
            for (int s = 0; s < shots; s++)
            {
                // A single shot flies straight. With more shots, shot 0 turns −4 degrees and every
                // later shot +4 degrees around world up.
                Vector3 aim = shots == 1 ? _player.GetLookDir()
                    : Quaternion.AngleAxis(s == 0 ? -4f : 4f, Vector3.up) * _player.GetLookDir();
                FairySpellProjectile.Spawn(_player.GetEyePoint() + aim * 2.5f, aim,
                    20f, 1.4f, 0.6f, 0.6f, new Color(0.85f, 0.85f, 0.95f), dmg, _player,
                    target => { PushRigidbody(target, _player.transform.position, 15f, 4f); FefSubclassLadder.CannonBurst(_player, target, dmg); },
                    150f, 2.5f, null);
            }
            // Runs once per trigger, after all shots have been spawned.
            FefSubclassLadder.OnCannonFired(_player);
            _player.Message(MessageHud.MessageType.Center, FefLoc.L("$fairy_class_eldritch_cannon"));
        }
        internal void TeleportForward(float range, string messageToken)
        {
            var origin = _player.GetEyePoint();
            var dir = _player.GetLookDir();
            float maxDist = range;
            // A hit stops the teleport 0.5 m short of the surface, but never closer than 0.5 m to
            // the eye.
            if (Physics.Raycast(origin, dir, out var hit, range))
                maxDist = Mathf.Max(0.5f, hit.distance - 0.5f);
            var target = origin + dir * maxDist;
            // The private Character.m_body field is read through reflection. When it is found, the
            // rigidbody is moved along with the transform; otherwise only the transform moves.
            var body = CharacterBodyField != null ? CharacterBodyField.GetValue(_player) as Rigidbody : null;
            if (body != null)
            {
                body.position = target;
                body.rotation = _player.transform.rotation;
            }
            _player.transform.SetPositionAndRotation(target, _player.transform.rotation);
            // Zeroing velocity keeps earlier momentum from carrying on after the jump.
            _player.SetVelocity(Vector3.zero);
            _player.Message(MessageHud.MessageType.Center, FefLoc.L(messageToken));
        }

        void Awake() => _player = GetComponent<Player>();

        /// <summary>
        /// Falls back to GetComponent when this is read before Awake has run.
        /// </summary>
        internal Player OwnerPlayer => _player != null ? _player : _player = GetComponent<Player>();

        /// <summary>
        /// FefAbilityStamina is told only about uses that actually went through.
        /// </summary>
        bool TrySpendClassAbility(ref bool spentThisRest, float eitrCost, string resource = null, int amount = 1)
        {
            bool fired = TrySpendClassAbilityInner(ref spentThisRest, eitrCost, resource, amount);
            if (fired) FefAbilityStamina.MarkFired();
            return fired;
        }

        bool TrySpendClassAbilityInner(ref bool spentThisRest, float eitrCost, string resource, int amount)
        {
            // Named resources are spent from their own pools and never touch Eitr.
            if (resource != null)
            {
                // FefAbilityCd is told which resource is in use before any check, even if the
                // spend then fails.
                FefAbilityCd.UsesResource(resource);
                // "atwill" abilities run on a fixed cooldown, keyed by their Eitr cost.
                if (resource == "atwill")
                {
                    // If there is no entry yet, the ready time is 0, so the first use is always
                    // allowed.
                    _atWillReadyAt.TryGetValue(eitrCost, out float atReady);
                    if (Time.time < atReady) { _player.Message(MessageHud.MessageType.Center, FefLoc.L($"On cooldown - {atReady - Time.time:0.0}s left")); return false; }
                    _atWillReadyAt[eitrCost] = Time.time + AtWillCooldown;
                    FefAbilityCd.Started(AtWillCooldown);
                    return true;
                }
                // "slot1" spends a spell slot of level 1 or higher.
                if (resource == "slot1")
                {
                    // The spell level actually used is discarded.
                    if (FifthEd.TrySpendSlot(_player, 1, out _)) return true;
                    _player.Message(MessageHud.MessageType.Center, FefLoc.L(FifthEd.NoSlotMessage(_player, 1)));
                    return false;
                }
                return FifthEd.TrySpendResource(_player, resource, amount);
            }
            // With no named resource, the first use after a long rest is free, and later uses cost
            // Eitr.
            if (!spentThisRest) { spentThisRest = true; return true; }
            if (_player.HaveEitr(eitrCost)) { _player.UseEitr(eitrCost); return true; }
            _player.Message(MessageHud.MessageType.Center, FefLoc.L("$fairy_no_eitr"));
            return false;
        }

        /// <summary>
        /// Shared by the Warlock, Wizard and Runesmith keys through their own ready-time fields.
        /// The cooldown restarts only on success. The message is shown only while a class-key slot
        /// is set.
        /// </summary>
        static bool OnCooldownReady(ref float readyAt, float cooldown)
        {
            if (Time.time < readyAt)
            {
                if (FefAbilityCd.Slot != null) Player.m_localPlayer?.Message(MessageHud.MessageType.Center, FefLoc.L($"On cooldown - {readyAt - Time.time:0.0}s left"));
                return false;
            }
            readyAt = Time.time + cooldown;
            FefAbilityCd.Started(cooldown);
            return true;
        }

        /// <summary>
        /// Picks the other player within range who is most directly ahead, within about 53 degrees
        /// (dot product above 0.6), or else the caster. Distance is measured from the transforms,
        /// but direction from the eye point.
        /// </summary>
        Player FindAllyInFrontOrSelf(float range)
        {
            var origin = _player.GetEyePoint();
            var dir = _player.GetLookDir();
            Player best = null;
            float bestDot = 0.6f;
            foreach (var p in Player.GetAllPlayers())
            {
                if (p == _player) continue;
                if (Vector3.Distance(p.transform.position, _player.transform.position) > range) continue;
                var to = (p.transform.position - origin).normalized;
                float dot = Vector3.Dot(dir, to);
                if (dot > bestDot) { bestDot = dot; best = p; }
            }
            return best ?? _player;
        }

        /// <summary>
        /// Returns the other player at the smallest distance strictly below range, or null if there
        /// is none.
        /// </summary>
        Player FindNearestAlly(float range)
        {
            Player best = null;
            float bestSqr = range;
            foreach (var p in Player.GetAllPlayers())
            {
                if (p == _player) continue;
                float d = Vector3.Distance(p.transform.position, _player.transform.position);
                if (d < bestSqr) { bestSqr = d; best = p; }
            }
            return best;
        }

        static readonly float[] EldritchBlastBeamAngles = { 0f, -7f, 7f, -14f };
        /// <summary>
        /// Null when the field cannot be found; TeleportForward checks for that.
        /// </summary>
        static readonly FieldInfo CharacterBodyField = typeof(Character).GetField("m_body", BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// The push points from fromPos toward the target, or the reverse when pull is set, with
        /// upForce added straight up. Targets without a Rigidbody are skipped.
        /// </summary>
        static void PushRigidbody(Character target, Vector3 fromPos, float horizontalForce, float upForce, bool pull = false)
        {
            var rb = target.GetComponent<Rigidbody>();
            if (rb == null) return;
            var dir = (target.transform.position - fromPos).normalized;
            if (pull) dir = -dir;
            var force = dir * horizontalForce + Vector3.up * upForce;
            FefForcedMove.Push(rb, force);
        }

        float LevelScale()
        {
            int level = PlayerLevel.Level(_player);
            // Level 1 gives 1.0 and level 11 gives 1.6.
            return 1f + (level - 1) * 0.06f; // +6 % per level over 1
        }

        /// <summary>
        /// The stable hash of the effect name serves as its status-effect id.
        /// </summary>
        static readonly int ClassWardHash = StringExtensionMethods.GetStableHashCode("SE_ClassWard");
        void EnsureClassWardApplied()
        {
            if (_wardSeApplied) return;
            var se = _player.GetSEMan();
            // Until SEMan exists, this returns without setting the flag, so Update tries again
            // next frame.
            if (se == null) return;
            se.AddStatusEffect(ClassWardHash, true);
            _wardSeApplied = true;
        }

        bool _rageSpentThisRest;
        bool _secondWindSpent;
        bool _handOfHealingSpent;
        bool _healPulseSpent;
        bool _bardicSpent;
        bool _leapSpent;
        bool _wardSpent;
        bool _wildShapePickerOpen;

        float _eldritchBlastReadyAt;
        float _cannonReadyAt;
        float _graviturgyReadyAt;

        /// <summary>
        /// Clears only the per-rest flags; cooldowns, at-will timers and ward points are left as
        /// they are.
        /// </summary>
        public void OnLongRest()
        {
            _rageSpentThisRest = false;
            _secondWindSpent = false;
            _handOfHealingSpent = false;
            _healPulseSpent = false;
            _bardicSpent = false;
            _leapSpent = false;
            _wardSpent = false;
        }

        const float ArcaneMarkCooldown = 8f;
        const float AtWillCooldown = 6f;
        const float RageEitr = 25f;
        const float LayOnHandsHeal = 40f;
        const float SecondWindEitr = 15f;
        const float SecondWindHeal = 35f;
        const float HealPulseEitr = 25f;
        const float HealPulseAmount = 20f;
        const float HealPulseRadius = 10f;
        const float BardicEitr = 20f;
        const float BardicHeal = 25f;
        const float BardicRange = 15f;
        const float LeapEitr = 15f;
        const float LeapRange = 8f;
        const float WardEitr = 15f;
        const float WardPointsGranted = 30f;

        float _uncannyDodgeReadyAt;
        const float UncannyDodgeCooldown = 8f;
        public bool TryConsumeUncannyDodge()
        {
            // A successful call starts the next 8 s wait, and calls during that wait return false.
            if (Time.time < _uncannyDodgeReadyAt) return false;
            _uncannyDodgeReadyAt = Time.time + 8f; // 8 s internal cooldown
            return true;
        }

        /// <summary>
        /// Ward points are floored at zero, so absorbing more than remains does not go negative.
        /// </summary>
        public void ConsumeWard(float amount) => WardPoints = Mathf.Max(0f, WardPoints - amount);

        // === PALADIN: Devotion Aura (passive, 4 s tick) ===
        float _auraNextTick;
        const float AuraInterval = 4f;
        const float AuraRadius = 10f;
        const float AuraHealAmount = 6f;
        void TickPaladinAura()
        {
            // In a turn-based fight the aura heals once per round.
            if (FefRoundHeal.InTbFight(_player))
            {
                // Returning here limits the aura to one heal per round in a turn-based fight.
                if (!FefRoundHeal.OncePerRound(_player, "aura")) return;
                // Resetting to 0 lets the time check below pass on the round's heal.
                _auraNextTick = 0f; // the round beat rebases the tick clock too
            }
            if (Time.time < _auraNextTick) return;
            _auraNextTick = Time.time + AuraInterval;
            _player.Heal(AuraHealAmount, true);
            // Other players get the heal inside a radius supplied by FefClassFeatures20; the
            // paladin always heals 6.
            float radius = FefClassFeatures20.PaladinAuraRadius(_player);
            foreach (var p in Player.GetAllPlayers())
            {
                if (p == _player) continue;
                if (Vector3.Distance(p.transform.position, _player.transform.position) > radius) continue;
                p.Heal(AuraHealAmount, true);
            }
        }

        float CurrentRaceBaseScale()
        {
            // Fairies always use 0.7. Other races use their definition's multiplier, or 1 when
            // there is none.
            if (Race.IsFairy(_player)) return 0.7f;
            return RaceDefs.Get(Race.Get(_player))?.ScaleMultiplier ?? 1f;
        }

        void Update()
        {
            // Keys, the ward effect and the picker are handled only on the local player's
            // component.
            if (_player == null || _player != Player.m_localPlayer) return;
            EnsureClassWardApplied();
            string myClass = PlayerClass.Get(_player);
            if (_wildShapePickerOpen)
            {
                // The picker closes on death, or when the class is no longer Druid unless it was
                // opened with a pay callback.
                if ((myClass != "Druid" && _pickerPay == null) || _player.IsDead()) CloseWildShapePicker();
            }
            // Without a class, no keys are read.
            if (myClass == null) return;
            // While typing in the bag's search box the class keys are ignored.
            bool typing = FairyBagOfHolding.SearchFocused;
            bool pad = !typing && FairyPad.Down(FairyPad.ClassPrimary);
            bool padSec = !typing && FairyPad.Down(FairyPad.ClassSecondary);
            bool hot = FefHotbar.On;
            // In hotbar mode the "C1" slot replaces the configured key. The gamepad flag already
            // excludes typing.
            bool wantsPrimary = !typing && (hot ? FefHotbar.Pressed("C1") : FefKeys.Down(FairyRacePlugin.ClassPrimaryKey.Value.MainKey)) || pad;
            bool wantsSecondary = !typing && (hot ? FefHotbar.Pressed("C2") : FefKeys.Down(FairyRacePlugin.ClassSecondaryKey.Value.MainKey)) || padSec;
            TriggerClassKeys(myClass, wantsPrimary, wantsSecondary);
        }

        public void TriggerClassKeys(string cls, bool primary, bool secondary)
        {
            // The slot name stays set while the ability runs, so cooldown helpers know which key
            // fired; the finally block clears it.
            FefAbilityCd.Slot = primary ? "C1" : secondary ? "C2" : null;
            bool spenter = primary || secondary;
            bool endingRage = primary && cls == "Barbarian" && RageActive;
            // When FefAbilityStamina refuses a press, a Paladin's aura still ticks, so the aura is
            // not lost to a refused key.
            if (spenter && !FefAbilityStamina.Begin(_player, "Class:" + cls + ":" + (primary ? "C1" : "C2"), endingRage)) { FefAbilityCd.Slot = null; if (cls == "Paladin") TickPaladinAura(); return; }
            // The finally block makes End always follow a successful Begin, even if an ability
            // throws.
            try { TriggerClassKeysInner(cls, primary, secondary); }
            finally { FefAbilityCd.Slot = null; if (spenter) FefAbilityStamina.End(); }
        }

        void TriggerClassKeysInner(string cls, bool primary, bool secondary)
        {
            // This switch runs every frame, with or without a key press; class names not listed
            // here do nothing.
            switch (cls)
            {
                case "Barbarian":
                    if (primary) ToggleRage();
                    if (secondary) ToggleReckless();
                    break;
                case "Bard":
                    if (primary) { CastBardicInspiration(); }
                    break;
                case "Cleric":
                    if (primary) { CastHealPulse(); }
                    break;
                case "Druid":
                    if (primary) ToggleWildShapePicker();
                    // In a combat beast shape the secondary key heals. Otherwise it casts
                    // Goodberry unless Wild Shape blocks casting.
                    if (secondary && FefCombatWildShape.Beast(_player) && FefCombatWildShape.Shaped(_player)) FefCombatWildShape.Heal(_player);
                    else if (secondary && !FairyTraits.WildShapeBlocksCasting(_player)) FefClassKeySpell.Cast(_player, FairyAbility.Goodberry);
                    break;
                case "Fighter":
                    if (primary) CastSecondWind();
                    if (secondary) FefPhbKit.FighterSecondary(_player);
                    break;
                case "Monk":
                    if (primary) ToggleStunningStrike();
                    if (secondary) FefPhbKit.MonkSecondary(_player);
                    break;
                case "Paladin":
                    if (primary) CastLayOnHands();
                    if (secondary) ToggleDivineSmite();
                    // Runs on every call, so the aura ticks with no key pressed.
                    TickPaladinAura();
                    break;
                case "Ranger":
                    if (primary) FefClassKeySpell.Cast(_player, FairyAbility.HuntersMark);
                    if (secondary && FefBeastWarden.Is(_player)) FefBeastWarden.OnKey(_player);
                    break;
                case "Rogue":
                    // Both keys go to the same handler, which is told which one was pressed.
                    if (primary || secondary) FefPhbKit.Rogue(_player, primary);
                    break;
                case "Sorcerer":
                    if (primary) FefClassKeySpell.Cast(_player, FairyAbility.FireBolt);
                    break;
                case "Warlock":
                    // An unprepared or unusable Eldritch Blast shows the reason and clears the
                    // slot without starting a cooldown.
                    if (primary && !FefSpellPrep.Usable(_player, FairyAbility.EldritchBlast))
                    { FefAbilityCd.Slot = null; _player.Message(MessageHud.MessageType.Center, FefClassKeySpell.Why(_player, FairyAbility.EldritchBlast)); }
                    else if (primary && OnCooldownReady(ref _eldritchBlastReadyAt, GetComponent<FairyTraits>()?.CantripCooldownFor(FairyAbility.EldritchBlast, 8f) ?? 8f))
                        CastEldritchBlast();
                    // The leap also needs FefPhbKit's permission before it pays its at-will cost.
                    if (secondary && FefPhbKit.LeapAllowed(_player)) CastOtherworldlyLeap();
                    break;
                case "Wizard":
                    // Requires the Abjuration subclass at Wizard level 2.
                    if (primary && !FefPhbKit.RefuseSub(_player, cls, "Abjuration", "School of Warding", "Warding Shield", 2))
                        ActivateArcaneWard();
                    if (secondary && OnCooldownReady(ref _graviturgyReadyAt, 6f))
                        CastGraviturgyShove();
                    break;
                case "Runesmith":
                    // The Siegesmith level-3 gate is checked before the cooldown, so a refused
                    // press does not start the 8 s timer.
                    if (primary && !FefPhbKit.RefuseSub(_player, cls, "Siegesmith", "Siegesmith", "Eldritch Cannon", 3) && OnCooldownReady(ref _cannonReadyAt, 8f))
                        CastEldritchCannon();
                    if (secondary && FefForgeDefender.Is(_player)) FefForgeDefender.OnKey(_player);
                    break;
            }
        }
    }
}
