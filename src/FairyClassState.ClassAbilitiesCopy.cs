/*
 * Runs the local player's class abilities. Each frame, Update reads the two class keys (toolbar
 * slots C1/C2, the configured keys, or the gamepad) and hands them to TriggerClassKeys. That
 * method wraps any press in the stamina gate and the cooldown-badge slot, then
 * TriggerClassKeysInner dispatches on the class name to a cast or toggle method. Casts pay either
 * through TrySpendClassAbility (a named resource, a free first use per long rest, then Eitr) or
 * through OnCooldownReady timers, and toggles flip the public flags other code reads. A Druid Wild
 * Shape picker is an IMGUI window: opening it sets _wildShapePickerOpen and blocks input, OnGUI
 * draws it, PickShape pays and enters a form, and CloseWildShapePicker releases input.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Attached per player, but Update and OnGUI return early unless the owner is
    /// Player.m_localPlayer, so only the local player's instance reads input or draws the picker.
    /// </summary>
    public class FairyClassState : MonoBehaviour
    {
        private Player _player;
        /// <summary>
        /// At-will cooldowns are keyed by the ability's eitrCost, not by the ability. Blink Strike
        /// and Otherworldly Leap both pass 15, so casting either one starts the 6 s wait for both.
        /// </summary>
        private readonly Dictionary<float, float> _atWillReadyAt = new Dictionary<float, float>();

        private void Awake()
        {
            _player = GetComponent<Player>();
        }

        internal Player OwnerPlayer
        {
            // Falls back to fetching the component when the cached field is still null, for
            // example when this is read before Awake has run.
            get { return _player != null ? _player : (_player = GetComponent<Player>()); }
        }

        // Every class cast spends one of:
        //   1. A named resource: "atwill" runs on a short per-cost cooldown, "slot1" spends a
        //      level-1 spell slot, anything else goes through FifthEd.TrySpendResource.
        //   2. Without a resource, the first cast after a long rest is free (`spentThisRest`).
        //   3. After that, `eitrCost` is paid from current Eitr.
        // The stamina gate is told only when the cast actually went off.
        private bool TrySpendClassAbility(ref bool spentThisRest, float eitrCost, string resource = null, int amount = 1)
        {
            if (!TrySpendClassAbilityInner(ref spentThisRest, eitrCost, resource, amount))
            {
                return false;
            }
            FefAbilityStamina.MarkFired();
            return true;
        }

        /// <summary>
        /// Returns true once the cast is paid for. With a named resource, spentThisRest is neither
        /// read nor written, so the free use and the Eitr fallback apply only to calls with
        /// resource == null. amount matters only for the generic TrySpendResource path.
        /// </summary>
        private bool TrySpendClassAbilityInner(ref bool spentThisRest, float eitrCost, string resource, int amount)
        {
            if (resource != null)
            {
                // Runs before any branch, so it happens even when the resource is then refused.
                FefAbilityCd.UsesResource(resource);
                if (resource == "atwill")
                {
                    float readyAt;
                    // A cost never used before has no entry and counts as ready (0). Example: cast
                    // at time 100 stores 106, and a press at 103.5 shows "On cooldown - 2.5s
                    // left".
                    float readyIn = _atWillReadyAt.TryGetValue(eitrCost, out readyAt) ? readyAt : 0f;
                    if (UnityEngine.Time.time < readyIn)
                    {
                        _player.Message(MessageHud.MessageType.Center,
                            FefLoc.L(string.Format("On cooldown - {0:0.0}s left", readyIn - UnityEngine.Time.time)));
                        return false;
                    }
                    // The ready time is stored before FefAbilityCd.Started, so the badge and the
                    // gate share the same AtWillCooldown of 6 s.
                    _atWillReadyAt[eitrCost] = UnityEngine.Time.time + AtWillCooldown;
                    FefAbilityCd.Started(AtWillCooldown);
                    return true;
                }
                if (resource == "slot1")
                {
                    // Pays a real level-1 spell slot - see FifthEd.TrySpendSlot.
                    int left;
                    if (FifthEd.TrySpendSlot(_player, 1, out left))
                    {
                        return true;
                    }
                    _player.Message(MessageHud.MessageType.Center, FefLoc.L(FifthEd.NoSlotMessage(_player, 1)));
                    return false;
                }
                // Named pools such as Rage, Ki, ArcaneWard or ChannelDivinity are charged `amount`
                // units, and the call's result decides the cast.
                return FifthEd.TrySpendResource(_player, resource, amount, false);
            }

            // First use after a long rest is free.
            if (!spentThisRest)
            {
                // spentThisRest is a ref to the caller's own per-rest field, so this marks only
                // that ability as used until OnLongRest clears it.
                spentThisRest = true;
                return true;
            }

            // Every further cast costs Eitr.
            if (_player.HaveEitr(eitrCost))
            {
                // HaveEitr is checked first, so Eitr is never drawn when the full cost isn't
                // there.
                _player.UseEitr(eitrCost);
                return true;
            }

            _player.Message(MessageHud.MessageType.Center, FefLoc.L("$fairy_no_eitr"));
            return false;
        }

        /// <summary>Cooldown gate for cantrip-style casts: reports the seconds left when it blocks,
        /// and starts the toolbar badge's cooldown once the cast goes off.</summary>
        private static bool OnCooldownReady(ref float readyAt, float cooldown)
        {
            // readyAt is a ref to the caller's per-ability timer field. A zero field (never cast)
            // always passes.
            if (Time.time < readyAt)
            {
                // The message shows only while a class key slot is set, which TriggerClassKeys
                // does for the duration of a pressed cast.
                if (FefAbilityCd.Slot != null)
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                        FefLoc.L(string.Format("On cooldown - {0:0.0}s left", readyAt - Time.time)));
                return false;
            }

            // Example: a 6 s cooldown passed at Time.time 50 stores 56, and the badge starts the
            // same 6 s.
            readyAt = Time.time + cooldown;
            FefAbilityCd.Started(cooldown);
            return true;
        }

        /// <summary>
        /// Picks the other player within range whose direction from the eye best matches the look
        /// direction. The dot product must exceed 0.6 (about a 53 degree cone). Distance is
        /// measured from the player's position, not the eye. It falls back to the caster, so the
        /// result is never null.
        /// </summary>
        private Player FindAllyInFrontOrSelf(float range)
        {
            Vector3 eye = _player.GetEyePoint();
            Vector3 dir = _player.GetLookDir();
            Player best = null;
            float bestScore = 0.6f;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == _player)
                {
                    continue;
                }
                if (Vector3.Distance(p.transform.position, _player.transform.position) > range)
                {
                    continue;
                }
                Vector3 to = (p.transform.position - eye).normalized;
                float dot = Vector3.Dot(dir, to);
                if (dot > bestScore)
                {
                    bestScore = dot;
                    best = p;
                }
            }
            return best != null ? best : _player;
        }

        /// <summary>
        /// Returns the closest other player strictly inside range, or null when none is; the caster
        /// is never returned.
        /// </summary>
        private Player FindNearestAlly(float range)
        {
            Player best = null;
            float bestDist = range;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == _player)
                {
                    continue;
                }
                float dist = Vector3.Distance(p.transform.position, _player.transform.position);
                if (dist < bestDist)
                {
                    bestDist = dist;
                    best = p;
                }
            }
            return best;
        }

        // Knockbacks/pulls go through FefForcedMove rather than a one-shot velocity impulse.
        private static void PushRigidbody(Character target, Vector3 fromPos, float horizontalForce, float upForce, bool pull = false)
        {
            // Characters without a Rigidbody are left unmoved.
            Rigidbody rb = target.GetComponent<Rigidbody>();
            if (rb == null)
            {
                return;
            }
            // Points from fromPos to the target, including any height difference, and is reversed
            // for a pull. Example: a target 4 m due east with force 25 and up 7 gets a velocity of
            // (25, 7, 0) toward the east.
            Vector3 dir = (target.transform.position - fromPos).normalized;
            if (pull)
            {
                dir = -dir;
            }
            Vector3 v = dir * horizontalForce + Vector3.up * upForce;
            FefForcedMove.Push(rb, v);
        }

        // Cantrip damage scales with player level.
        private float LevelScale()
        {
            int lvl = PlayerLevel.Level(_player);
            // Adds 6% per level above 1: level 1 gives 1.0, level 10 gives 1.54, level 20 gives
            // 2.14, so a 28 fire bolt does 43.12 at level 10.
            return 1f + (lvl - 1) * 0.06f;
        }

        /// <summary>
        /// Set only after the status effect is actually added, so a missing SEMan makes the next
        /// Update try again.
        /// </summary>
        private bool _wardSeApplied;

        private void EnsureClassWardApplied()
        {
            if (_wardSeApplied)
            {
                return;
            }
            SEMan seMan = _player.GetSEMan();
            if (seMan == null)
            {
                return;
            }
            // The class ward status effect is added by its stable name hash (ClassWardHash) once
            // per component lifetime.
            seMan.AddStatusEffect(ClassWardHash, true, 0, 0f, -1);
            _wardSeApplied = true;
        }

        /// <summary>
        /// Clears only the free once-per-rest flags. Cooldown timers, at-will timers, toggles and
        /// WardPoints are left as they are.
        /// </summary>
        public void OnLongRest()
        {
            _rageSpentThisRest = false;
            _secondWindSpent = false;
            _giantsMightSpent = false;
            _handOfHealingSpent = false;
            _goodberrySpent = false;
            _healPulseSpent = false;
            _bardicSpent = false;
            _leapSpent = false;
            _blinkStrikeSpent = false;
            _wardSpent = false;
        }

        /// <summary>
        /// These toggled flags carry no cost of their own except Rage, which pays when turned on.
        /// They are only set here, through the class keys.
        /// </summary>
        public bool RageActive { get; private set; }
        public bool RecklessOn { get; private set; }
        public bool DivineSmiteOn { get; private set; }

        /// <summary>
        /// Sets the flag directly, with no message and no resource cost.
        /// </summary>
        public void SetDivineSmiteForTest(bool on)
        {
            DivineSmiteOn = on;
        }

        public bool StunningStrikeOn { get; private set; }
        public bool GiantsMightOn { get; private set; }
        /// <summary>
        /// Set to WardPointsGranted (30) by ActivateArcaneWard and lowered by ConsumeWard, never
        /// below zero.
        /// </summary>
        public float WardPoints { get; private set; }

        public bool IsHunterMarked(Character c)
        {
            float expiry;
            // A mark counts only until its expiry time, whether or not CleanupHuntersMarks has
            // removed it yet.
            return _huntersMarks.TryGetValue(c, out expiry) && Time.time < expiry;
        }

        private void CleanupHuntersMarks()
        {
            // Drops expired or destroyed marks, at most every 15 s.
            if (Time.time < _cleanupNextAt)
            {
                return;
            }
            _cleanupNextAt = Time.time + 15f;
            // Stale keys are collected first because removing entries while enumerating a
            // Dictionary throws.
            List<Character> stale = new List<Character>();
            foreach (KeyValuePair<Character, float> kv in _huntersMarks)
            {
                // Destroyed creatures compare equal to null through Unity's object equality, so
                // their entries are dropped too.
                if (kv.Key == null || Time.time >= kv.Value)
                {
                    stale.Add(kv.Key);
                }
            }
            foreach (Character c in stale)
            {
                _huntersMarks.Remove(c);
            }
        }

        /// <summary>
        /// The first call always succeeds because the timer starts at 0. Each success blocks
        /// further dodges for UncannyDodgeCooldown (8 s).
        /// </summary>
        public bool TryConsumeUncannyDodge()
        {
            if (Time.time < _uncannyDodgeReadyAt)
            {
                return false;
            }
            _uncannyDodgeReadyAt = Time.time + UncannyDodgeCooldown;
            return true;
        }

        public void ConsumeWard(float amount)
        {
            // Clamped at zero. Example: 30 ward points absorbing 45 leaves 0, not -15.
            WardPoints = Mathf.Max(0f, WardPoints - amount);
        }

        /// <summary>
        /// Paladin's always-on aura: heals itself and every nearby player a small amount, once every
        /// AuraInterval seconds - or once per round during a turn-based fight.
        /// </summary>
        private void TickPaladinAura()
        {
            // In a turn-based fight the once-per-round check decides instead. Zeroing
            // _auraNextTick lets the timed check below pass on the allowed call.
            if (FefRoundHeal.InTbFight(_player))
            {
                if (!FefRoundHeal.OncePerRound(_player, "aura"))
                {
                    return;
                }
                // Outside such a fight the aura heals at most once every AuraInterval (4 s). It
                // depends on TickPaladinAura being called every frame, which Update arranges
                // through TriggerClassKeys.
                _auraNextTick = 0f;
            }
            if (Time.time < _auraNextTick)
            {
                return;
            }
            _auraNextTick = Time.time + AuraInterval;
            _player.Heal(AuraHealAmount);
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == _player)
                {
                    continue;
                }
                // The radius comes from FefClassFeatures20.PaladinAuraRadius for the caster, not
                // from a constant here.
                if (Vector3.Distance(p.transform.position, _player.transform.position) <= FefClassFeatures20.PaladinAuraRadius(_player))
                {
                    p.Heal(AuraHealAmount);
                }
            }
        }

        private float CurrentRaceBaseScale()
        {
            // Fairies use a fixed 0.7. Other races use their definition's ScaleMultiplier, or 1
            // when there is no definition. Giant's Might multiplies this, so a fairy grows to
            // 0.875.
            if (Race.IsFairy(_player))
            {
                return 0.7f;
            }
            return RaceDefs.Get(Race.Get(_player))?.ScaleMultiplier ?? 1f;
        }

        private void Update()
        {
            if (_player == null || _player != Player.m_localPlayer)
            {
                return;
            }
            EnsureClassWardApplied();
            string cls = PlayerClass.Get(_player);
            if (_wildShapePickerOpen)
            {
                // Closes the picker when the class is no longer Druid (a null class included),
                // unless it was opened with a custom payment gate, and always when the player
                // dies. This runs before the null-class return so it still applies then.
                if ((cls != "Druid" && _pickerPay == null) || _player.IsDead())
                {
                    CloseWildShapePicker();
                }
            }
            if (cls == null)
            {
                return;
            }
            // While the bag search field has focus, neither class key counts as pressed.
            bool searchFocused = FairyBagOfHolding.SearchFocused;
            bool toolbarDriven = FefHotbar.On;
            // Toolbar mode reads slot C1 and keyboard mode reads the configured key; the gamepad
            // button works in either mode.
            bool primary = !searchFocused
                && ((toolbarDriven ? FefHotbar.Pressed("C1") : FefKeys.Down(FairyRacePlugin.ClassPrimaryKey.Value.MainKey))
                    || FairyPad.Down(FairyPad.ClassPrimary));
            bool secondary = !searchFocused
                && ((toolbarDriven ? FefHotbar.Pressed("C2") : FefKeys.Down(FairyRacePlugin.ClassSecondaryKey.Value.MainKey))
                    || FairyPad.Down(FairyPad.ClassSecondary));
            // Called every frame even with no key down, so the passive upkeep in
            // TriggerClassKeysInner (Paladin aura, Ranger mark cleanup) keeps running.
            TriggerClassKeys(cls, primary, secondary);
        }

        public void TriggerClassKeys(string cls, bool primary, bool secondary)
        {
            // The slot id every cast below spends under; cleared again once this call is done.
            FefAbilityCd.Slot = primary ? "C1" : secondary ? "C2" : null;
            // The slot id is set before the stamina gate so the gate and any cast see which key
            // fired.
            bool pressed = primary || secondary;
            if (pressed)
            {
                // Flags a primary press that will switch off an active Rage or Giant's Might,
                // rather than pay for a new cast.
                bool shifted = primary && ((cls == "Barbarian" && RageActive) || (cls == "Fighter" && GiantsMightOn));
                // The gate key combines class and slot, for example "Class:Paladin:C1".
                if (!FefAbilityStamina.Begin(_player, "Class:" + cls + ":" + (primary ? "C1" : "C2"), shifted))
                {
                    // No cast; the passive upkeep still runs.
                    FefAbilityCd.Slot = null;
                    if (cls == "Paladin") TickPaladinAura();
                    if (cls == "Ranger") CleanupHuntersMarks();
                    return;
                }
            }
            // The finally block clears the slot and pairs End with the earlier Begin even if a
            // cast throws.
            try { TriggerClassKeysInner(cls, primary, secondary); }
            finally
            {
                FefAbilityCd.Slot = null;
                if (pressed)
                {
                    FefAbilityStamina.End();
                }
            }
        }

        private void TriggerClassKeysInner(string cls, bool primary, bool secondary)
        {
            // An unrecognised class name matches no case, so nothing runs for it.
            switch (cls)
            {
                case "Barbarian":
                    {
                        if (primary)
                        {
                            ToggleRage();
                        }
                        if (secondary)
                        {
                            ToggleReckless();
                        }
                        break;
                    }
                case "Bard":
                    {
                        if (primary)
                        {
                            CastBardicInspiration();
                        }
                        break;
                    }
                case "Cleric":
                    {
                        if (primary)
                        {
                            CastHealPulse();
                        }
                        break;
                    }
                case "Druid":
                    {
                        if (primary)
                        {
                            ToggleWildShapePicker();
                        }
                        // Secondary heals the beast form while shaped as a beast. Otherwise it
                        // casts Goodberry, unless the current form blocks casting.
                        if (secondary && FefCombatWildShape.Beast(_player)
                                      && FefCombatWildShape.Shaped(_player))
                        {
                            FefCombatWildShape.Heal(_player);
                        }
                        else if (secondary && !FairyTraits.WildShapeBlocksCasting(_player))
                        {
                            CastGoodberry();
                        }
                        break;
                    }
                case "Fighter":
                    {
                        if (primary)
                        {
                            ToggleGiantsMight();
                        }
                        if (secondary)
                        {
                            CastSecondWind();
                        }
                        break;
                    }
                case "Monk":
                    {
                        if (primary)
                        {
                            ToggleStunningStrike();
                        }
                        if (secondary)
                        {
                            CastHandOfHealing();
                        }
                        break;
                    }
                case "Paladin":
                    {
                        if (primary)
                        {
                            CastLayOnHands();
                        }
                        if (secondary)
                        {
                            ToggleDivineSmite();
                        }
                        // Runs on every call, key or not, so the aura keeps ticking each frame.
                        TickPaladinAura();
                        break;
                    }
                case "Ranger":
                    {
                        // The 6 s cooldown starts before the cast, so it is spent even when no
                        // creature ends up marked.
                        if (primary && OnCooldownReady(ref _huntersMarkReadyAt, 6f))
                        {
                            CastHuntersMark();
                        }
                        if (secondary && FefBeastWarden.Is(_player))
                        {
                            FefBeastWarden.OnKey(_player);
                        }
                        // Runs every frame for Rangers, but the method itself limits real work to
                        // every 15 s.
                        CleanupHuntersMarks();
                        break;
                    }
                case "Rogue":
                    {
                        if (primary)
                        {
                            CastBlinkStrike();
                        }
                        break;
                    }
                case "Sorcerer":
                    {
                        if (primary && OnCooldownReady(ref _fireMarkReadyAt, ArcaneMarkCooldown))
                        {
                            CastFireMark();
                        }
                        break;
                    }
                case "Warlock":
                    {
                        if (primary)
                        {
                            FairyTraits traits = GetComponent<FairyTraits>();
                            // The cooldown comes from FairyTraits when present, falling back to 8
                            // s.
                            if (OnCooldownReady(ref _eldritchBlastReadyAt, traits?.CantripCooldownFor(FairyAbility.EldritchBlast, 8f) ?? 8f))
                            {
                                CastEldritchBlast();
                            }
                        }
                        if (secondary)
                        {
                            CastOtherworldlyLeap();
                        }
                        break;
                    }
                case "Wizard":
                    {
                        if (primary)
                        {
                            ActivateArcaneWard();
                        }
                        if (secondary && OnCooldownReady(ref _graviturgyReadyAt, 6f))
                        {
                            CastGraviturgyShove();
                        }
                        break;
                    }
                case "Runesmith":
                    {
                        if (primary && OnCooldownReady(ref _cannonReadyAt, 8f))
                        {
                            CastEldritchCannon();
                        }
                        if (secondary && FefForgeDefender.Is(_player))
                        {
                            FefForgeDefender.OnKey(_player);
                        }
                        break;
                    }
            }
        }

        private void ToggleRage()
        {
            // Switching Rage off is free; only switching it on pays through the Rage resource.
            if (RageActive)
            {
                RageActive = false;
                _player.Message(MessageHud.MessageType.Center,
                    FefLoc.L("$fairy_class_rage_off"));
                return;
            }
            if (!TrySpendClassAbility(ref _rageSpentThisRest, RageEitr, "Rage"))
            {
                return;
            }
            RageActive = true;
            _player.Message(MessageHud.MessageType.Center,
                FefLoc.L("$fairy_class_rage_on"));
            FefClassAnims.Roar(_player);
        }

        private void ToggleReckless()
        {
            // Toggles freely with no cost or cooldown.
            RecklessOn = !RecklessOn;
            _player.Message(MessageHud.MessageType.Center,
                FefLoc.L(RecklessOn ? "$fairy_class_reckless_on" : "$fairy_class_reckless_off"));
        }

        private void CastBardicInspiration()
        {
            // The ally is found before paying, so no resource is spent when nobody is within 15 m.
            Player ally = FindNearestAlly(BardicRange);
            if (ally == null)
            {
                _player.Message(MessageHud.MessageType.Center,
                    FefLoc.L("$fairy_class_bardic_no_target"));
                return;
            }
            if (!TrySpendClassAbility(ref _bardicSpent, BardicEitr, "BardicInspiration"))
            {
                return;
            }
            // Only the nearest ally gets the heal. The buff below reaches everyone within
            // BardicRange, the bard included.
            ally.Heal(BardicHeal);
            // Everyone in range, the bard included, gets the Inspired buff.
            foreach (Player p in Player.GetAllPlayers())
            {
                // The null check also skips players destroyed while the list is walked.
                if (p != null && Vector3.Distance(p.transform.position, _player.transform.position) <= BardicRange)
                {
                    FairyStatusEffects.Apply(p, FairyStatusEffects.Inspired, -1f);
                }
            }
            _player.Message(MessageHud.MessageType.Center,
                FefLoc.L("$fairy_class_bardic_inspiration"));
        }

        private void CastHealPulse()
        {
            // Pays through the ChannelDivinity resource, so the per-rest flag passed here is not
            // used.
            if (!TrySpendClassAbility(ref _healPulseSpent, HealPulseEitr, "ChannelDivinity"))
            {
                return;
            }
            // Heals the caster and every other player within the pulse radius.
            _player.Heal(HealPulseAmount);
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == _player)
                {
                    continue;
                }
                if (Vector3.Distance(p.transform.position, _player.transform.position) <= HealPulseRadius)
                {
                    p.Heal(HealPulseAmount);
                }
            }
            _player.Message(MessageHud.MessageType.Center,
                FefLoc.L("$fairy_class_heal_pulse"));
        }

        // --- Wild Shape: first press opens the picker, a second press closes it; pressing while
        // shaped reverts to the native form. ---

        private void ToggleWildShapePicker()
        {
            WildShapeVisual v = _player.GetComponent<WildShapeVisual>();
            // When already shaped, the key reverts to the native form instead of opening the
            // picker.
            if (v != null && v.Active)
            {
                v.Exit();
                _player.Message(MessageHud.MessageType.Center,
                    FefLoc.L("$fairy_class_wildshape_exit"));
                return;
            }
            if (_wildShapePickerOpen)
            {
                CloseWildShapePicker();
                return;
            }
            // Clears any custom gate so PickShape charges the Druid's Wild Shape resource.
            _pickerPay = null;
            _wildShapePickerOpen = true;
            // The picker window owns the input until it closes.
            GUIManager.BlockInput(true);
        }

        // Opens the same picker with a custom payment gate (`pay` replaces the Druid resource in
        // PickShape). No-op while a picker is already open.
        public void OpenShapePicker(Func<Player, string, bool> pay)
        {
            // While a picker is open, the gate of whoever opened it stays in force.
            if (_wildShapePickerOpen)
            {
                return;
            }
            _pickerPay = pay;
            _wildShapePickerOpen = true;
            GUIManager.BlockInput(true);
        }

        private void CloseWildShapePicker()
        {
            // The guard keeps BlockInput(false) paired with the single BlockInput(true) that
            // opened the picker.
            if (!_wildShapePickerOpen)
            {
                return;
            }
            _wildShapePickerOpen = false;
            _pickerPay = null;
            GUIManager.BlockInput(false);
        }

        private void CastGoodberry()
        {
            // "slot1" spends a level-1 spell slot, so the per-rest flag passed here is not
            // touched.
            if (!TrySpendClassAbility(ref _goodberrySpent, GoodberryEitr, "slot1"))
            {
                return;
            }
            FairyItemHelpers.GrantGoodberries(_player, GoodberryCount);
            _player.Message(MessageHud.MessageType.Center,
                FefLoc.L("$fairy_class_goodberry"));
        }

        // --- Wild Shape picker window ---

        // Window style - built once, not per OnGUI frame.
        private static bool s_wildShapeStylesReady;
        private static GUIStyle s_wildShapeWindowStyle;
        private static GUIStyle s_wildShapeBodyStyle;
        private static GUIStyle s_wildShapeButtonStyle;
        private static GUIStyle s_wildShapeCaptionStyle;

        /// <summary>
        /// Reads GUI.skin, so this must run from inside OnGUI; it is called only from there.
        /// </summary>
        private static void EnsureWildShapeStyles()
        {
            if (s_wildShapeStylesReady)
            {
                return;
            }
            // The flag is set first, so these styles are built at most once per process.
            s_wildShapeStylesReady = true;
            s_wildShapeWindowStyle = new GUIStyle(GUI.skin.window) { fontSize = 22 };
            s_wildShapeBodyStyle = new GUIStyle(GUI.skin.label) { fontSize = 18, wordWrap = true };
            s_wildShapeButtonStyle = new GUIStyle(GUI.skin.button);
            s_wildShapeCaptionStyle = new GUIStyle(GUI.skin.label) { fontSize = 14, alignment = TextAnchor.LowerCenter, normal = { textColor = Color.white } };
        }

        private void OnGUI()
        {
            FefImguiSkin.Use();
            if (!_wildShapePickerOpen || _player != Player.m_localPlayer)
            {
                return;
            }
            EnsureWildShapeStyles();
            float blockW, blockH;
            // Returns the GUI matrix to restore at the end and the width and height to lay the
            // window out in.
            Matrix4x4 _blockSave = FefAccessibility.PushGui(out blockW, out blockH);
            float w = 640f;
            // Seven buttons per row. Example: 16 species give 3 rows, and h = min(blockH - 60, 220
            // + 252) = 472 on a tall screen.
            int rows = Mathf.CeilToInt(FairyClassAbilities.WildShapePickerSpecies.Length / 7f);
            float h = Mathf.Min(blockH - 60f, 220f + rows * 84f);
            Rect rect = new Rect((blockW - w) / 2f, (blockH - h) / 2f, w, h);
            // Dim the world behind the picker window.
            FairyGuiScale.Backdrop(rect);
            string title = FefLoc.L(Localization.instance.Localize("$fairy_class_wildshape_picker_title"));
            // The component's instance id serves as the window id for GUILayout.Window.
            GUILayout.Window(GetInstanceID(), rect, DrawWildShapePicker, title, s_wildShapeWindowStyle);
            GUI.matrix = _blockSave;
        }

        // Enters the chosen shape once the turn budget and the payment gate (the custom one, or
        // the Druid's Wild Shape resource - two uses for the air elemental) both allow it.
        public bool PickShape(string key)
        {
            WildShapeVisual v = _player.GetComponent<WildShapeVisual>();
            // A custom gate makes the shift free on the turn budget; otherwise the budget cost
            // comes from FefCombatWildShape.ShiftCost.
            FefTurnBudget.Cost cost = _pickerPay != null ? FefTurnBudget.Cost.Free
                                    : FefCombatWildShape.ShiftCost(_player);
            // Short-circuits, so nothing is paid when the turn budget refuses. The air elemental
            // costs 2 uses of the Wild Shape resource and every other form costs 1.
            bool ok = FefTurnBudget.CanPay(cost, "Wild Shape")
                   && (_pickerPay != null
                       ? _pickerPay.Invoke(_player, key)
                       : FifthEd.TrySpendResource(_player, "WildShape", key == "airelemental" ? 2 : 1, false));
            if (ok)
            {
                // If the player has no WildShapeVisual, payment still succeeds but no form is
                // entered.
                v?.Enter(key);
                // The turn budget is charged only after a successful payment and only while a turn
                // budget is active.
                if (cost != FefTurnBudget.Cost.Free && FefTurnBudget.Local != null)
                {
                    FefTurnBudget.Pay(cost, "Wild Shape");
                }
                _player.Message(MessageHud.MessageType.Center,
                    FefLoc.L("$fairy_class_wildshape_enter"));
            }
            return ok;
        }

        private void DrawWildShapePicker(int id)
        {
            GUILayout.Label(
                FefLoc.L(Localization.instance.Localize("$fairy_class_wildshape_picker_body")),
                s_wildShapeBodyStyle);
            GUILayout.Label(
                FefLoc.L("Greyed-out animals unlock once you've seen one up close (within 30 m)."),
                s_wildShapeCaptionStyle);
            GUILayout.Space(12f);

            string[] species = FairyClassAbilities.WildShapePickerSpecies;
            // BeginHorizontal at each index divisible by 7 and EndHorizontal at each index that is
            // 6 mod 7, or at the last one, so a short final row is still closed. Example: 9
            // species give rows 0–6 and 7–8.
            for (int i = 0; i < species.Length; i++)
            {
                if (i % 7 == 0)
                {
                    GUILayout.BeginHorizontal();
                }
                string key = species[i];
                string label = FefWildShapeForms.DisplayName(key);
                Sprite icon = FairyClassAbilities.GetWildShapeIcon(key);
                bool seen = WildShapeUnlocks.IsUnlocked(_player, key);
                string lockReason = FefWildShapeForms.LockReason(_player, key);
                // A form is selectable only after it has been seen up close and while there is no
                // lock reason.
                bool allowed = seen && lockReason == null;
                // Disabling greys the button and ignores clicks. It is reset right after so the
                // rest of the window stays usable.
                GUI.enabled = allowed;
                // The button has no content of its own; the icon and caption are drawn over its
                // rect afterwards.
                if (GUILayout.Button(GUIContent.none, s_wildShapeButtonStyle, GUILayout.Width(76f), GUILayout.Height(76f)))
                {
                    // PickShape's result is ignored, so the picker closes whether or not payment
                    // succeeded.
                    PickShape(key);
                    CloseWildShapePicker();
                }
                GUI.enabled = true;
                Rect r = GUILayoutUtility.GetLastRect();
                if (allowed)
                {
                    DrawWildShapeButtonContent(r, icon, label);
                }
                else
                {
                    // Not available yet: dimmed, with a caption saying what's still missing.
                    Color prev = GUI.color;
                    GUI.color = new Color(0.35f, 0.35f, 0.35f, 1f);
                    // The label is left empty here so the bottom caption slot can show the lock
                    // reason or "Not seen".
                    DrawWildShapeButtonContent(r, icon, "");
                    GUI.color = prev;
                    GUI.Label(new Rect(r.x, r.yMax - 22f, r.width, 20f),
                        FefLoc.L(seen ? lockReason : "Not seen"), s_wildShapeCaptionStyle);
                    if (seen)
                    {
                        GUI.Label(new Rect(r.x, r.y + 2f, r.width, 20f), FefLoc.L(label), s_wildShapeCaptionStyle);
                    }
                }
                if (i % 7 == 6 || i == species.Length - 1)
                {
                    GUILayout.EndHorizontal();
                }
            }

            GUILayout.Space(16f);
            if (GUILayout.Button(FefLoc.L(Localization.instance.Localize("$fairy_class_wildshape_picker_cancel")),
                    GUILayout.Height(36f)))
            {
                CloseWildShapePicker();
            }
            // Called last so the whole window can be dragged without stealing clicks from the
            // buttons above.
            GUI.DragWindow();
        }

        private static void DrawWildShapeButtonContent(Rect buttonRect, Sprite icon, string label)
        {
            if (icon != null && icon.texture != null)
            {
                Texture2D tex = icon.texture;
                // Turns the sprite's pixel rect in its atlas into normalised UVs. Example: a 64×64
                // sprite at (64, 0) in a 256×256 texture gives (0.25, 0, 0.25, 0.25).
                Rect uv = new Rect(
                    icon.textureRect.x / tex.width,
                    icon.textureRect.y / tex.height,
                    icon.textureRect.width / tex.width,
                    icon.textureRect.height / tex.height);
                // The icon is inset 8 px at the sides and 6 px at the top, leaving 24 px at the
                // bottom for the caption.
                Rect iconRect = new Rect(buttonRect.x + 8f, buttonRect.y + 6f, buttonRect.width - 16f, buttonRect.height - 30f);
                GUI.DrawTextureWithTexCoords(iconRect, tex, uv);
                GUI.Label(new Rect(buttonRect.x, buttonRect.yMax - 22f, buttonRect.width, 20f), FefLoc.L(label), s_wildShapeCaptionStyle);
            }
            else
            {
                GUI.Label(buttonRect, FefLoc.L(label), s_wildShapeCaptionStyle);
            }
        }

        private void ToggleGiantsMight()
        {
            if (GiantsMightOn)
            {
                GiantsMightOn = false;
                // Switching off is free and restores the race's base scale.
                RaceVisuals.ApplyScale(_player, CurrentRaceBaseScale());
                _player.Message(MessageHud.MessageType.Center,
                    FefLoc.L("$fairy_class_giants_might_off"));
                return;
            }
            if (!TrySpendClassAbility(ref _giantsMightSpent, GiantsMightEitr, "GiantsMight"))
            {
                return;
            }
            GiantsMightOn = true;
            // Scale goes to 1.25 times the race base.
            RaceVisuals.ApplyScale(_player, CurrentRaceBaseScale() * 1.25f);
            _player.Message(MessageHud.MessageType.Center,
                FefLoc.L("$fairy_class_giants_might_on"));
        }

        private void CastSecondWind()
        {
            if (!TrySpendClassAbility(ref _secondWindSpent, SecondWindEitr, "SecondWind"))
            {
                return;
            }
            _player.Heal(SecondWindHeal);
            _player.Message(MessageHud.MessageType.Center,
                FefLoc.L("$fairy_class_second_wind"));
        }

        private void ToggleStunningStrike()
        {
            StunningStrikeOn = !StunningStrikeOn;
            _player.Message(MessageHud.MessageType.Center,
                FefLoc.L(StunningStrikeOn ? "$fairy_class_stunning_on" : "$fairy_class_stunning_off"));
        }

        private void CastHandOfHealing()
        {
            if (!TrySpendClassAbility(ref _handOfHealingSpent, HandOfHealingEitr, "Ki"))
            {
                return;
            }
            // The target is found only after payment. It can be the caster, so the heal always
            // lands on someone.
            Player ally = FindAllyInFrontOrSelf(6f);
            ally.Heal(HandOfHealingHeal);
            _player.Message(MessageHud.MessageType.Center,
                FefLoc.L("$fairy_class_hand_of_healing"));
        }

        // Lay on Hands spends points from its pool, 2 HP per point, up to LayOnHandsHeal per cast
        // and never more than the target is missing.
        private void CastLayOnHands()
        {
            // Uses the same look-direction targeting as Hand of Healing, falling back to the
            // caster.
            Player target = FindAllyInFrontOrSelf(6f);
            float missing = target.GetMaxHealth() - target.GetHealth();
            int pool = FifthEd.ResourceLeft(_player, "LayOnHands");
            if (pool <= 0)
            {
                // Lets the resource system report the empty pool.
                FifthEd.TrySpendResource(_player, "LayOnHands", 1, false);
                return;
            }
            if (missing < 1f)
            {
                _player.Message(MessageHud.MessageType.Center, FefLoc.L("Already at full health."));
                return;
            }
            // Example: 13 HP missing with a pool of 10 gives min(13, 40) = 13, 13/2 = 6.5, rounded
            // up to 7 points, healing 14. With 100 missing and a pool of 5, 40/2 = 20 is clamped
            // to 5, healing 10.
            int points = Mathf.Clamp(Mathf.CeilToInt(Mathf.Min(missing, LayOnHandsHeal) / 2f), 1, pool);
            // The pool was checked above, and points never exceed it, so this spend is expected to
            // succeed.
            FifthEd.TrySpendResource(_player, "LayOnHands", points, false);
            target.Heal(points * 2f);
            FefClassAnims.Kneel(_player, target);
            _player.Message(MessageHud.MessageType.Center,
                FefLoc.L("Lay on Hands (" + FifthEd.ResourceLeft(_player, "LayOnHands").ToString() + " points left)"));
        }

        private void ToggleDivineSmite()
        {
            DivineSmiteOn = !DivineSmiteOn;
            _player.Message(MessageHud.MessageType.Center,
                FefLoc.L(DivineSmiteOn ? "$fairy_class_smite_on" : "$fairy_class_smite_off"));
        }

        // Marks the non-player creature closest to the look direction within range.
        private void CastHuntersMark()
        {
            Vector3 eye = _player.GetEyePoint();
            Vector3 dir = _player.GetLookDir();
            // A creature with several colliders appears several times in the overlap, so the set
            // keeps only its first hit.
            HashSet<Character> seen = new HashSet<Character>();
            Character best = null;
            // Needs a dot product above 0.7 (about a 45.6 degree cone) within 20 m of the eye.
            // Players are never marked.
            float bestScore = 0.7f;
            foreach (Collider col in Physics.OverlapSphere(eye, HuntersMarkRange))
            {
                Character c = col.GetComponentInParent<Character>();
                if (c == null || c == _player || c.IsPlayer() || !seen.Add(c))
                {
                    continue;
                }
                Vector3 to = (c.GetCenterPoint() - eye).normalized;
                float dot = Vector3.Dot(dir, to);
                if (dot > bestScore)
                {
                    bestScore = dot;
                    best = c;
                }
            }
            if (best == null)
            {
                _player.Message(MessageHud.MessageType.Center, FefLoc.L("$fairy_class_hunters_mark_miss"));
                return;
            }
            // Marking the same creature again refreshes its expiry; other creatures keep their own
            // marks.
            _huntersMarks[best] = Time.time + HuntersMarkDuration;
            _player.Message(MessageHud.MessageType.Center, FefLoc.L("$fairy_class_hunters_mark"));
        }

        private void CastBlinkStrike()
        {
            // Pays as an at-will ability, so it runs on the 6 s timer keyed by cost 15, the same
            // key Otherworldly Leap uses.
            if (!TrySpendClassAbility(ref _blinkStrikeSpent, BlinkStrikeEitr, "atwill"))
            {
                return;
            }
            TeleportForward(BlinkStrikeRange, "$fairy_class_blink_strike");
        }

        private void CastFireMark()
        {
            // The bolt spawns 3 m ahead of the eye along the look direction, with fire damage of
            // 28 times LevelScale.
            FairySpellProjectile.Spawn(_player.GetEyePoint() + _player.GetLookDir() * 3f, _player.GetLookDir(),
                28f, 1.2f, 0.35f, 0.35f, new Color(1f, 0.35f, 0.05f),
                new HitData.DamageTypes { m_fire = 28f * LevelScale() },
                _player, null, 0f, 1f, "firebolt");
            _player.Message(MessageHud.MessageType.Center, FefLoc.L("$fairy_class_fire_mark"));
        }

        // Beam count grows with level; the thresholds follow 5e's 5/11/17 when the level cap
        // reaches 17, otherwise a compressed 4/8/12.
        private int EldritchBlastBeamCount()
        {
            // Example: with MaxLevel 20, level 11 gives 3 beams. With MaxLevel 15, level 11 gives
            // 3 and level 7 gives 2.
            int lvl = PlayerLevel.Level(_player);
            if (PlayerLevel.MaxLevel >= 17)
            {
                if (lvl >= 17) return 4;
                if (lvl >= 11) return 3;
                if (lvl >= 5) return 2;
                return 1;
            }
            if (lvl >= 12) return 4;
            if (lvl >= 8) return 3;
            if (lvl >= 4) return 2;
            return 1;
        }

        private void CastEldritchBlast()
        {
            Vector3 origin = _player.GetEyePoint() + _player.GetLookDir() * 3f;
            Vector3 dir = _player.GetLookDir();
            int beams = EldritchBlastBeamCount();
            for (int i = 0; i < beams; i++)
            {
                // Beams fan out about the player's up axis at 0, -7, +7 and -14 degrees. At most 4
                // beams matches the four entries in EldritchBlastBeamAngles.
                Vector3 beamDir = Quaternion.AngleAxis(EldritchBlastBeamAngles[i], _player.transform.up) * dir;
                FairySpellProjectile.Spawn(origin, beamDir, 30f, 0.8f, 0.3f, 0.25f, new Color(0.6f, 0.2f, 0.85f),
                    new HitData.DamageTypes { m_blunt = 18f * LevelScale() },
                    _player, target => PushRigidbody(target, _player.transform.position, 25f, 7f),
                    200f, 3f, "eldritchblast");
            }
            _player.Message(MessageHud.MessageType.Center, FefLoc.L("$fairy_class_eldritch_blast"));
        }

        private void CastOtherworldlyLeap()
        {
            if (!TrySpendClassAbility(ref _leapSpent, LeapEitr, "atwill"))
            {
                return;
            }
            TeleportForward(LeapRange, "$fairy_class_leap");
        }

        private void ActivateArcaneWard()
        {
            // A new ward cannot be raised while any ward points remain.
            if (WardPoints > 0f)
            {
                _player.Message(MessageHud.MessageType.Center, FefLoc.L("$fairy_class_ward_active"));
                return;
            }
            if (!TrySpendClassAbility(ref _wardSpent, WardEitr, "ArcaneWard"))
            {
                return;
            }
            WardPoints = WardPointsGranted;
            _player.Message(MessageHud.MessageType.Center, FefLoc.L("$fairy_class_ward_on"));
        }

        // Shoves the creature closest to the look direction within 10 m.
        private void CastGraviturgyShove()
        {
            Vector3 eye = _player.GetEyePoint();
            Vector3 dir = _player.GetLookDir();
            HashSet<Character> seen = new HashSet<Character>();
            Character best = null;
            // Needs a dot product above 0.85 (about a 32 degree cone) within 10 m. Unlike Hunter's
            // Mark, other players can be shoved.
            float bestScore = 0.85f;
            foreach (Collider col in Physics.OverlapSphere(eye, 10f))
            {
                Character c = col.GetComponentInParent<Character>();
                if (c == null || c == _player || !seen.Add(c))
                {
                    continue;
                }
                Vector3 to = (c.GetCenterPoint() - eye).normalized;
                float dot = Vector3.Dot(dir, to);
                if (dot > bestScore)
                {
                    bestScore = dot;
                    best = c;
                }
            }
            if (best == null)
            {
                return;
            }
            PushRigidbody(best, _player.transform.position, 8f, 2f);
        }

        private void CastEldritchCannon()
        {
            // Spawns 2.5 m ahead, dealing pierce 22 plus blunt 10, each times LevelScale, and
            // knocks the target back 15 with 4 up.
            FairySpellProjectile.Spawn(_player.GetEyePoint() + _player.GetLookDir() * 2.5f, _player.GetLookDir(),
                20f, 1.4f, 0.6f, 0.6f, new Color(0.85f, 0.85f, 0.95f),
                new HitData.DamageTypes { m_pierce = 22f * LevelScale(), m_blunt = 10f * LevelScale() },
                _player, target => PushRigidbody(target, _player.transform.position, 15f, 4f),
                150f, 2.5f, null);
            _player.Message(MessageHud.MessageType.Center, FefLoc.L("$fairy_class_eldritch_cannon"));
        }

        // Moves the player up to `range` along the look direction, stopping short of the first hit.
        private void TeleportForward(float range, string messageToken)
        {
            Vector3 eye = _player.GetEyePoint();
            Vector3 dir = _player.GetLookDir();
            float dist = range;
            RaycastHit hit;
            if (Physics.Raycast(eye, dir, out hit, range))
            {
                // Stops 0.5 m short of the first hit, but never less than 0.5 m out. Example: a
                // hit at 3 m lands at 2.5 m, and a hit at 0.7 m lands at 0.5 m.
                dist = Mathf.Max(0.5f, hit.distance - 0.5f);
            }
            // The destination is measured from the eye, and the player's transform is placed at
            // that point.
            Vector3 dest = eye + dir * dist;
            // The Character's private m_body Rigidbody is moved too, so physics does not pull the
            // body back to its old spot. If the field is not found, only the transform moves.
            Rigidbody body = CharacterBodyField?.GetValue(_player) as Rigidbody;
            if (body != null)
            {
                body.position = dest;
                body.rotation = _player.transform.rotation;
            }
            _player.transform.SetPositionAndRotation(dest, _player.transform.rotation);
            // Velocity is zeroed so no earlier momentum carries on past the teleport.
            _player.SetVelocity(Vector3.zero);
            _player.Message(MessageHud.MessageType.Center, FefLoc.L(messageToken));
        }

        private const float UncannyDodgeCooldown = 8f;
        private const float ArcaneMarkCooldown = 8f;
        private const float AtWillCooldown = 6f;
        private const float RageEitr = 25f;
        private const float LayOnHandsHeal = 40f;
        private const float SecondWindEitr = 15f;
        private const float SecondWindHeal = 35f;
        private const float GiantsMightEitr = 20f;
        private const float HandOfHealingEitr = 15f;
        private const float HandOfHealingHeal = 25f;
        private const float GoodberryEitr = 10f;
        private const int GoodberryCount = 4;
        private const float HealPulseEitr = 25f;
        private const float HealPulseAmount = 20f;
        private const float HealPulseRadius = 10f;
        private const float BardicEitr = 20f;
        private const float BardicHeal = 25f;
        private const float BardicRange = 15f;
        private const float LeapEitr = 15f;
        private const float LeapRange = 8f;
        private const float BlinkStrikeEitr = 15f;
        private const float BlinkStrikeRange = 8f;
        private const float WardEitr = 15f;
        private const float WardPointsGranted = 30f;
        private const float HuntersMarkRange = 20f;
        private const float HuntersMarkDuration = 30f;

        /// <summary>
        /// The status effect is looked up by the stable hash of its name, which
        /// EnsureClassWardApplied passes to SEMan.
        /// </summary>
        private static readonly int ClassWardHash = "SE_ClassWard".GetStableHashCode();
        /// <summary>
        /// One angle per beam, in degrees, read by index in CastEldritchBlast.
        /// </summary>
        private static readonly float[] EldritchBlastBeamAngles = { 0f, -7f, 7f, -14f };
        /// <summary>
        /// Reflection handle to Character's private m_body. It is null when that field does not
        /// exist, and TeleportForward then skips the Rigidbody.
        /// </summary>
        private static readonly FieldInfo CharacterBodyField =
            typeof(Character).GetField("m_body", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Maps each marked creature to the Time.time its mark expires. Entries can be destroyed
        /// creatures until cleanup drops them.
        /// </summary>
        private readonly Dictionary<Character, float> _huntersMarks = new Dictionary<Character, float>();
        /// <summary>
        /// Next time CleanupHuntersMarks may scan; it advances by 15 s each scan.
        /// </summary>
        private float _cleanupNextAt;
        /// <summary>
        /// Ready times for the cantrip cooldowns, all checked through OnCooldownReady, which writes
        /// them back.
        /// </summary>
        private float _huntersMarkReadyAt;
        private float _fireMarkReadyAt;
        private float _eldritchBlastReadyAt;

        // Paladin's always-on aura - heals itself and every nearby player a small amount.
        private float _auraNextTick;
        private const float AuraInterval = 4f;
        private const float AuraRadius = 10f;
        private const float AuraHealAmount = 6f;

        /// <summary>
        /// Ready times for the Runesmith cannon and the Wizard shove (OnCooldownReady) and for
        /// Uncanny Dodge (TryConsumeUncannyDodge).
        /// </summary>
        private float _cannonReadyAt;
        private float _graviturgyReadyAt;
        private float _uncannyDodgeReadyAt;

        // Long-rest resources: a free once-per-long-rest use each (see TrySpendClassAbility).
        private bool _rageSpentThisRest;
        private bool _secondWindSpent;
        private bool _giantsMightSpent;
        private bool _handOfHealingSpent;
        private bool _goodberrySpent;
        private bool _healPulseSpent;
        private bool _bardicSpent;
        private bool _leapSpent;
        private bool _blinkStrikeSpent;
        private bool _wardSpent;

        // Druid Wild Shape picker GUI state.
        private bool _wildShapePickerOpen;

        // Payment gate used by PickShape in place of the Druid resource when set; cleared whenever
        // the picker closes.
        private Func<Player, string, bool> _pickerPay;
    }
}
