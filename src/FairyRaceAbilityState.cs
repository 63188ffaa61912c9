/*
 * Reads race-ability input for the local player and runs the matching effect for the player's
 * race. Update turns R1 and R2 presses (hotbar slots, configured keys or gamepad) into calls to
 * TriggerAbility or TriggerSecondary, each inside a stamina Begin/End pair with FefAbilityCd.Slot
 * set for the duration. Those methods dispatch on the race name, and unknown races fall through
 * TriggerExtraAbility, TriggerNewRaceAbility and TriggerBodyAbility. Most abilities pass through
 * TryCast, which gates on one ready time shared by all R1 abilities or one shared by R2. Timed
 * effects are stored as Time.time deadlines, and one-shot charges are cleared by Try methods, so
 * other code can query or spend them.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Per-player component that holds ability cooldowns, effect deadlines and one-shot charges.
    /// Only the instance on the local player reacts to input, but the static helpers can be asked
    /// about any Player.
    /// </summary>
    public class FairyRaceAbilityState : MonoBehaviour
    {
        /// <summary>
        /// Cached in Awake from the same GameObject. If there is no Player, Update returns at once
        /// and nothing fires.
        /// </summary>
        private Player _player;
        /// <summary>
        /// Ready time shared by every R1 ability that goes through TryCast, so using one race
        /// ability delays them all. Hex and Tinker set it back to 0 to refund a use that found
        /// nothing.
        /// </summary>
        private float _abilityReadyAt;
        /// <summary>
        /// True while this component believes it has added the shell status effect. Only
        /// ToggleShellDefense flips it.
        /// </summary>
        private bool _shellDefenseOn;
        /// <summary>
        /// Stable hash of the shell status name, used both to add and to remove the effect.
        /// </summary>
        private static readonly int ShellDefenseHash = StringExtensionMethods.GetStableHashCode("SE_RaceShellDefense");
        /// <summary>
        /// Stealth deadline shared by Owlkin, Firbolg, Drow and the DeepGnome secondary. Each
        /// writer overwrites it, so a shorter cast can cut a longer window short.
        /// </summary>
        private float _hiddenStepUntil;
        /// <summary>
        /// End of the window in which one Lucky use can be spent. TryConsumeLucky sets it to 0 once
        /// spent.
        /// </summary>
        private float _luckyArmedUntil;
        /// <summary>
        /// End of the window in which Stone's Endurance can be spent once, cleared the same way as
        /// Lucky.
        /// </summary>
        private float _stoneEnduranceArmedUntil;
        /// <summary>
        /// Ready time advanced only by TryConsumeSurpriseAttack, on a fixed 20 s cooldown.
        /// </summary>
        private float _surpriseAttackReadyAt;
        /// <summary>
        /// Ready time shared by the R2 abilities that use TryCast: Aesborn, Minotaur and DeepGnome.
        /// </summary>
        private float _secondaryReadyAt;
        private float _radiantSoulUntil;
        private float _shiftUntil;
        private float _darknessUntil;
        /// <summary>
        /// Written by DashRoutine as the dash duration plus 3 s and read through NoFallDamage.
        /// </summary>
        private float _noFallUntil;                        // e.g. dash leaves no fall damage
        /// <summary>
        /// Set by the first TryConsumeRelentlessEndurance and cleared only by
        /// ResetRelentlessEndurance.
        /// </summary>
        private bool _relentlessUsed;
        /// <summary>
        /// Race name of the last Moonblood shift. It stays set after the shift ends, so read it
        /// through ShiftKind, which returns null once expired.
        /// </summary>
        private string _shiftKind;
        /// <summary>
        /// Time of the last Feline Agility recharge message, used to show that message at most once
        /// per second.
        /// </summary>
        private float _felineMsgAt;
        /// <summary>
        /// Hex expiry time per creature. Entries are only added or overwritten, and IsRacialHexed
        /// compares the stored time with Time.time.
        /// </summary>
        private readonly Dictionary<Character, float> _racialHex = new Dictionary<Character, float>();

        private void Awake()
        {
            _player = GetComponent<Player>();
        }

        /// <summary>
        /// Returns false and leaves readyAt alone while still cooling down; otherwise pushes
        /// readyAt forward and returns true. Example: readyAt 0, time 5, cooldown 20 gives true and
        /// readyAt 25; a call at time 10 then returns false.
        /// </summary>
        private static bool OnCooldownReady(ref float readyAt, float cooldown)
        {
            if (Time.time < readyAt)
            {
                return false;
            }

            readyAt = Time.time + cooldown;
            return true;
        }

        /// <summary>
        /// Static so other code can ask about any Player. A null player or a player without this
        /// component counts as not hidden.
        /// </summary>
        public static bool HiddenStepActive(Player p)
        {
            FairyRaceAbilityState s = p != null ? p.GetComponent<FairyRaceAbilityState>() : null;
            return s != null && Time.time < s._hiddenStepUntil;
        }

        /// <summary>
        /// Returns true at most once per armed window: the deadline is zeroed on success, so a
        /// second call in the same window gets false.
        /// </summary>
        public bool TryConsumeLucky()
        {
            if (Time.time >= _luckyArmedUntil)
            {
                return false;
            }

            _luckyArmedUntil = 0f;
            return true;
        }

        /// <summary>
        /// Same one-shot pattern as TryConsumeLucky, for the Stone's Endurance window.
        /// </summary>
        public bool TryConsumeStonesEndurance()
        {
            if (Time.time >= _stoneEnduranceArmedUntil)
            {
                return false;
            }

            _stoneEnduranceArmedUntil = 0f;
            return true;
        }

        /// <summary>
        /// Unlike TryCast, this sends no cooldown message and does not call FefAbilityCd.Started.
        /// </summary>
        public bool TryConsumeSurpriseAttack()
        {
            return OnCooldownReady(ref _surpriseAttackReadyAt, 20f);
        }

        private void Update()
        {
            // Remote player copies also carry this component, but only the local player's instance
            // reads input.
            if (_player == null || _player != Player.m_localPlayer)
            {
                return;
            }

            string race = Race.Get(_player);
            // Drops the shell once the race is no longer Shellfolk. A null race also fails the
            // comparison, so the shell goes off when the race is cleared.
            if (_shellDefenseOn && race != "Shellfolk")
            {
                ToggleShellDefense();
            }

            if (race == null)
            {
                return;
            }

            // While the bag search field has focus, typed keys must not fire abilities.
            if (FairyBagOfHolding.SearchFocused)
            {
                return;
            }

            // In hotbar mode the R1/R2 slots replace the configured keys. Gamepad bindings work in
            // either mode.
            bool hotbar = FefHotbar.On;
            // R2 is handled before R1, and both can fire in the same frame.
            if ((hotbar ? FefHotbar.Pressed("R2") : FefKeys.Down(FairyRacePlugin.ReduceKey.Value.MainKey)) || FairyPad.Down(FairyPad.RaceSecondary))
            {
                FefAbilityCd.Slot = "R2";
                // Begin receives a key of the form "Race:<race>:R2". When it returns false the
                // secondary is skipped entirely.
                if (FefAbilityStamina.Begin(_player, "Race:" + race + ":R2", false))
                {
                    // The finally block clears the slot and calls End even if the ability throws,
                    // so Begin and End stay paired.
                    try
                    {
                        TriggerSecondary(race);
                    }
                    finally
                    {
                        FefAbilityCd.Slot = null;
                        FefAbilityStamina.End();
                    }
                }

                FefAbilityCd.Slot = null;
            }

            if ((hotbar ? FefHotbar.Pressed("R1") : FefKeys.Down(FairyRacePlugin.EnlargeKey.Value.MainKey)) || FairyPad.Down(FairyPad.RacePrimary))
            {
                FefAbilityCd.Slot = "R1";
                // If stamina refuses R1, Update returns here. Nothing else runs after this point
                // anyway.
                if (!FefAbilityStamina.Begin(_player, "Race:" + race + ":R1", false))
                {
                    FefAbilityCd.Slot = null;
                    return;
                }

                try
                {
                    TriggerAbility(race);
                }
                finally
                {
                    FefAbilityCd.Slot = null;
                    FefAbilityStamina.End();
                }
            }
        }

        public void TriggerAbility(string race)
        {
            // Only races listed in SpellRaceAbilities are blocked when
            // FairyTraits.WildShapeBlocksCasting says so; melee races still fire. Races that reach
            // TriggerExtraAbility through default were already checked here.
            if (race != null && SpellRaceAbilities.Contains(race) && FairyTraits.WildShapeBlocksCasting(_player))
            {
                return;
            }

            // The number passed to TryCast is the cooldown in seconds, charged to the shared R1
            // ready time. Fairy, Duergar and Shellfolk bypass TryCast and get no cooldown from
            // this class.
            switch (race)
            {
                case "Fairy":
                    GetComponent<FairyTraits>()?.CastDruidcraft();
                    break;
                case "Skyfolk":
                    TryCast(ref _abilityReadyAt, 8f, CastTalonStrike);
                    break;
                case "Glidefolk":
                    TryCast(ref _abilityReadyAt, 8f, CastGlidePounce);
                    break;
                case "Catfolk":
                    TryCast(ref _abilityReadyAt, 8f, CastClawSwipe);
                    break;
                case "Lizardfolk":
                    TryCast(ref _abilityReadyAt, 10f, CastBite);
                    break;
                case "Tuskfolk":
                    TryCast(ref _abilityReadyAt, 10f, CastTrunkSlam);
                    break;
                case "Minotaur":
                    TryCast(ref _abilityReadyAt, 12f, CastGoringRush);
                    break;
                case "Triton":
                    TryCast(ref _abilityReadyAt, 12f, CastCallTheTide);
                    break;
                case "Tiefling":
                    TryCast(ref _abilityReadyAt, 8f, CastHellishRebuke);
                    break;
                case "Emberkin":
                    TryCast(ref _abilityReadyAt, 12f, CastReachToTheBlaze);
                    break;
                case "Serpentblood":
                    TryCast(ref _abilityReadyAt, 6f, CastPoisonSpray);
                    break;
                case "ShadowElf":
                    TryCast(ref _abilityReadyAt, 15f, CastBlessingOfTheRavenQueen);
                    break;
                case "Owlkin":
                    TryCast(ref _abilityReadyAt, 20f, CastSilentWings);
                    break;
                case "Firbolg":
                    TryCast(ref _abilityReadyAt, 25f, CastHiddenStep);
                    break;
                case "Halfling":
                    TryCast(ref _abilityReadyAt, 20f, ArmLucky);
                    break;
                case "Goliath":
                    TryCast(ref _abilityReadyAt, 25f, ArmStonesEndurance);
                    break;
                case "Duergar":
                    CastDuergarEnlarge();
                    break;
                case "Shellfolk":
                    ToggleShellDefense();
                    break;
                default:
                    TriggerExtraAbility(race);
                    break;
            }
        }

        /// <summary>
        /// The cooldown is charged before cast runs, so a cast that misses still costs the cooldown
        /// unless it resets readyAt itself. Example: readyAt 10 and time 7.5 shows "2.5s left" and
        /// casts nothing.
        /// </summary>
        private void TryCast(ref float readyAt, float cooldown, Action cast)
        {
            if (Time.time < readyAt)
            {
                float left = readyAt - Time.time;
                _player.Message(MessageHud.MessageType.Center, FefLoc.L(string.Format("On cooldown - {0:0.0}s left", left)));
                return;
            }

            readyAt = Time.time + cooldown;
            FefAbilityCd.Started(cooldown);
            cast();
        }

        private void TriggerMeleeAnimation()
        {
            // If any link in the unarmed-weapon chain is null the whole expression is null. The
            // animation trigger is sent only for a non-empty name.
            string attackAnimation = _player.m_unarmedWeapon?.m_itemData?.m_shared?.m_attack.m_attackAnimation;
            if (!string.IsNullOrEmpty(attackAnimation))
            {
                _player.GetComponent<ZSyncAnimation>()?.SetTrigger(attackAnimation);
            }
        }

        // A short lurch of up to `distance` m in the given direction, stopping short of obstacles.
        private void LurchTowardTarget(Vector3 direction, float distance)
        {
            Vector3 origin = _player.transform.position;
            Vector3 forward = direction.normalized;
            // The raycast stops the lurch 0.5 m short of the first hit, but never under 0.5 m.
            // Example: a wall 3 m ahead with a 4 m lurch gives a 2.5 m step.
            float step = distance;
            if (Physics.Raycast(origin, forward, out RaycastHit hit, distance))
            {
                step = Mathf.Max(0.5f, hit.distance - 0.5f);
            }

            Vector3 pos = origin + forward * step;
            // Both the Rigidbody read through reflection and the transform are moved, so physics
            // and transform agree on the new position.
            Rigidbody body = CharacterBodyField?.GetValue(_player) as Rigidbody;
            if (body != null)
            {
                body.position = pos;
            }

            _player.transform.position = pos;
        }

        /// <summary>
        /// Adds 6% per level above 1: level 1 gives 1.0, level 5 gives 1.24, level 11 gives 1.6.
        /// </summary>
        private float LevelScale()
        {
            int lvl = PlayerLevel.Level(_player);
            return 1f + (lvl - 1) * 0.06f;
        }

        /// <summary>
        /// Chooses the character closest to the centre of the view (highest dot product), not the
        /// one closest in distance. Other players and any non-self Character can be chosen.
        /// </summary>
        private Character FindNearestInCone(float range, float coneDegrees)
        {
            Vector3 eye = _player.GetEyePoint();
            Vector3 look = _player.GetLookDir();
            // One character can own several colliders. The set makes sure each is tested only
            // once.
            HashSet<Character> seen = new HashSet<Character>();
            Character best = null;
            // Starts at -1 so any character inside the cone can win.
            float bestDot = -1f;
            Collider[] hits = Physics.OverlapSphere(eye, range);
            foreach (Collider col in hits)
            {
                Character c = col.GetComponentInParent<Character>();
                if (c == null || c == _player || !seen.Add(c))
                {
                    continue;
                }

                Vector3 toTarget = (c.GetCenterPoint() - eye).normalized;
                // coneDegrees is measured from the look direction, so 60 covers a 120-degree-wide
                // wedge.
                if (Vector3.Angle(look, toTarget) > coneDegrees)
                {
                    continue;
                }

                float dot = Vector3.Dot(look, toTarget);
                if (dot > bestDot)
                {
                    bestDot = dot;
                    best = c;
                }
            }

            return best;
        }

        // Wide-cone melee burst: one hit at the nearest target in front, with push,
        // stagger and a knockback kick, plus the unarmed attack animation.
        private void MeleeBurst(HitData.DamageTypes damage, float nativePush, float staggerMultiplier,
            float kickHorizontal, float kickUp, string hitToken)
        {
            const float range = 4f;
            const float coneDegrees = 60f;
            Character target = FindNearestInCone(range, coneDegrees);
            // A miss only shows a message. The TryCast cooldown has already been charged.
            if (target == null)
            {
                _player.Message(MessageHud.MessageType.Center, FefLoc.L("$fairy_race_ability_miss"));
                return;
            }

            HitData hit = new HitData();
            hit.m_damage = damage;
            hit.m_point = target.GetCenterPoint();
            hit.m_pushForce = nativePush;
            hit.m_staggerMultiplier = staggerMultiplier;
            // Runs from the player's root to the target's root and serves as both the hit
            // direction and the knockback direction.
            hit.m_dir = (target.transform.position - _player.transform.position).normalized;
            // The attacker id is set only when the player's network view is valid. Otherwise the
            // hit carries no attacker.
            if (_player.m_nview != null && _player.m_nview.IsValid())
            {
                hit.m_attacker = _player.m_nview.GetZDO().m_uid;
            }

            target.Damage(hit);

            // The extra kick is applied only when a kick is requested and the target has a
            // Rigidbody.
            if (kickHorizontal != 0f || kickUp != 0f)
            {
                Rigidbody body = target.GetComponent<Rigidbody>();
                if (body != null)
                {
                    FefForcedMove.Push(body, hit.m_dir * kickHorizontal + Vector3.up * kickUp);
                }
            }

            TriggerMeleeAnimation();
            _player.Message(MessageHud.MessageType.Center, FefLoc.L(hitToken));
        }

        // ---- Skyfolk: Talon Strike (lurch + jab) ----
        private void CastTalonStrike()
        {
            // The lurch starts at the feet, so on the ground it runs level along the look
            // direction to stay above the ground; in the air it dives 0.5 down.
            Vector3 lookDown = _player.GetLookDir() + Vector3.down * 0.5f;
            LurchTowardTarget(_player.IsOnGround() ? FlatLook() : lookDown.normalized, 4f);
            // Example at level 5: 20 × 1.24 = 24.8 slash, plus push 120, stagger ×2 and a 15/4
            // horizontal/up kick.
            MeleeBurst(new HitData.DamageTypes { m_slash = 20f * LevelScale() },
                120f, 2f, 15f, 4f, "$fairy_race_talon_strike");
        }

        // ---- Glidefolk: Glide Pounce (lurch + stab) ----
        private void CastGlidePounce()
        {
            // Same as Talon Strike but with a steeper 0.6 downward bias when airborne, before
            // normalising.
            Vector3 lookDown = _player.GetLookDir() + Vector3.down * 0.6f;
            LurchTowardTarget(_player.IsOnGround() ? FlatLook() : lookDown.normalized, 4f);
            MeleeBurst(new HitData.DamageTypes { m_pierce = 22f * LevelScale() },
                150f, 2.5f, 18f, 5f, "$fairy_race_glide_pounce");
        }

        // ---- Catfolk: Claw Swipe (short-range melee swipe) ----
        private void CastClawSwipe()
        {
            MeleeBurst(new HitData.DamageTypes { m_slash = 20f * LevelScale() },
                100f, 1.5f, 10f, 3f, "$fairy_race_claw_swipe");
        }

        // ---- Lizardfolk: Bite (short-range melee) - a bite strike that staggers ----
        private void CastBite()
        {
            // Bite deals pierce damage instead of slash.
            MeleeBurst(new HitData.DamageTypes { m_pierce = 20f * LevelScale() },
                100f, 1.5f, 10f, 3f, "$fairy_race_bite");
            // MeleeBurst returns nothing, so this flat 5 HP heal happens whether or not the bite
            // landed.
            _player.Heal(5f, true);
        }

        // ---- Tuskfolk: Trunk Slam (short-range blunt swat) ----
        private void CastTrunkSlam()
        {
            MeleeBurst(new HitData.DamageTypes { m_blunt = 24f * LevelScale() },
                180f, 3f, 20f, 5f, "$fairy_race_trunk_slam");
        }

        // ---- Minotaur: Goring Rush (lurch + heavy strike) ----
        private void CastGoringRush()
        {
            // Unlike the Skyfolk and Glidefolk lurches, this one follows the full look direction,
            // including its vertical part.
            LurchTowardTarget(_player.GetLookDir(), 4f);
            FefRaceBodyState body = _player.GetComponent<FefRaceBodyState>();
            if (body != null)
            {
                // Records when the charge happened on FefRaceBodyState when that component exists.
                body.LastHornChargeAt = Time.time;
            }

            // Blunt and pierce are both scaled. At level 1 the hit deals 22 blunt and 10 pierce.
            MeleeBurst(new HitData.DamageTypes { m_blunt = 22f * LevelScale(), m_pierce = 10f * LevelScale() },
                200f, 3f, 25f, 7f, "$fairy_race_goring_rush");
        }

        // ---- Triton: Call the Tide (ring of force + cold around the Triton) ----
        private void CastCallTheTide()
        {
            // Hits every non-player character within 8 m of the feet. Unlike EnemiesAround, it
            // does not skip dead characters or the Players faction.
            const float radius = 8f;
            Vector3 origin = _player.transform.position;
            HashSet<Character> seen = new HashSet<Character>();
            bool any = false;
            foreach (Collider col in Physics.OverlapSphere(origin, radius))
            {
                Character c = col.GetComponentInParent<Character>();
                if (c == null || c == _player || c.IsPlayer() || !seen.Add(c))
                {
                    continue;
                }

                HitData hit = new HitData();
                // Example at level 3 (scale 1.12): 15.68 blunt and 11.2 frost per target.
                hit.m_damage = new HitData.DamageTypes { m_blunt = 14f * LevelScale(), m_frost = 10f * LevelScale() };
                hit.m_point = c.GetCenterPoint();
                hit.m_dir = (c.transform.position - origin).normalized;
                hit.m_pushForce = 220f;
                hit.m_staggerMultiplier = 3f;
                if (_player.m_nview != null && _player.m_nview.IsValid())
                {
                    hit.m_attacker = _player.m_nview.GetZDO().m_uid;
                }

                c.Damage(hit);
                Rigidbody body = c.GetComponent<Rigidbody>();
                if (body != null)
                {
                    // Pushes the target outward from the Triton at 20 horizontally and 6 up, on
                    // top of the 220 push force in the hit.
                    Vector3 outward = hit.m_dir * 20f + Vector3.up * 6f;
                    FefForcedMove.Push(body, outward);
                }

                any = true;
            }

            // Chooses the miss text only when no character was damaged.
            _player.Message(MessageHud.MessageType.Center, FefLoc.L(any ? "$fairy_race_call_the_tide" : "$fairy_race_call_the_tide_miss"));
        }

        // ---- Tiefling: Hellish Rebuke (thrown fire bolt) ----
        private void CastHellishRebuke()
        {
            // The bolt starts 1.5 m along the look direction from the eye and flies along the look
            // direction.
            Vector3 aim = _player.GetEyePoint() + _player.GetLookDir() * 1.5f;
            FairySpellProjectile.Spawn(aim, _player.GetLookDir(), 26f, 1.2f, 0.30f, 0.30f,
                new Color(0.7f, 0.05f, 0.05f), new HitData.DamageTypes { m_fire = 18f * LevelScale() }, _player, null, 0f, 1f, "firebolt");
            _player.Message(MessageHud.MessageType.Center, FefLoc.L("$fairy_race_hellish_rebuke"));
        }

        // ---- Serpentblood: Poison Spray (thrown poison venom bolt) ----
        private void CastPoisonSpray()
        {
            Vector3 aim = _player.GetEyePoint() + _player.GetLookDir() * 1.5f;
            // Same spawn point as Hellish Rebuke, with poison damage instead of fire.
            FairySpellProjectile.Spawn(aim, _player.GetLookDir(), 22f, 1f, 0.30f, 0.30f,
                new Color(0.3f, 0.8f, 0.1f), new HitData.DamageTypes { m_poison = 16f * LevelScale() }, _player, null, 0f, 1f, "poisonspray");
            _player.Message(MessageHud.MessageType.Center, FefLoc.L("$fairy_race_serpentblood_poisonspray"));
        }

        // ---- Emberkin: Reach to the Blaze (fire burst around the Emberkin) ----
        private void CastReachToTheBlaze()
        {
            // A 6 m fire burst with no push force and the default stagger, so targets take damage
            // but are not knocked back.
            const float radius = 6f;
            Vector3 origin = _player.transform.position;
            HashSet<Character> seen = new HashSet<Character>();
            foreach (Collider col in Physics.OverlapSphere(origin, radius))
            {
                Character c = col.GetComponentInParent<Character>();
                if (c == null || c == _player || c.IsPlayer() || !seen.Add(c))
                {
                    continue;
                }

                HitData hit = new HitData();
                hit.m_damage = new HitData.DamageTypes { m_fire = 14f * LevelScale() };
                hit.m_point = c.GetCenterPoint();
                hit.m_dir = (c.transform.position - origin).normalized;
                if (_player.m_nview != null && _player.m_nview.IsValid())
                {
                    hit.m_attacker = _player.m_nview.GetZDO().m_uid;
                }

                c.Damage(hit);
            }

            _player.Message(MessageHud.MessageType.Center, FefLoc.L("$fairy_race_reach_blaze"));
        }

        // ---- ShadowElf: Blessing of the Raven Queen (short blink) ----
        private void CastBlessingOfTheRavenQueen()
        {
            // The ray runs from the eye, and the feet are then set to that point. The player ends
            // up at the eye-ray destination, at most 10 m away.
            const float blinkRange = 10f;
            Vector3 origin = _player.GetEyePoint();
            Vector3 forward = _player.GetLookDir();
            float step = blinkRange;
            if (Physics.Raycast(origin, forward, out RaycastHit hit, blinkRange))
            {
                // Stops 0.5 m before the first hit, with a floor of 0.5 m, as in
                // LurchTowardTarget.
                step = Mathf.Max(0.5f, hit.distance - 0.5f);
            }

            Vector3 dest = origin + forward * step;
            Rigidbody body = CharacterBodyField?.GetValue(_player) as Rigidbody;
            if (body != null)
            {
                body.position = dest;
                body.rotation = _player.transform.rotation;
            }

            _player.transform.SetPositionAndRotation(dest, _player.transform.rotation);
            // Clears velocity so the player does not keep the momentum they had before the blink.
            _player.SetVelocity(Vector3.zero);
            _player.Message(MessageHud.MessageType.Center, FefLoc.L("$fairy_race_raven_queen"));
        }

        // ---- Owlkin: Silent Wings (8s stealth) ----
        private void CastSilentWings()
        {
            // Writes the same deadline as Hidden Step, so HiddenStepActive also reports Silent
            // Wings.
            _hiddenStepUntil = Time.time + 8f;
            _player.Message(MessageHud.MessageType.Center, FefLoc.L("$fairy_race_silent_wings"));
        }

        // ---- Firbolg: Hidden Step (12s) ----
        private void CastHiddenStep()
        {
            _hiddenStepUntil = Time.time + 12f;
            _player.Message(MessageHud.MessageType.Center, FefLoc.L("$fairy_race_hidden_step"));
        }

        // ---- Halfling: Lucky (5s reroll window) ----
        private void ArmLucky()
        {
            // Only arms the window. Another system has to call TryConsumeLucky within 5 s to use
            // it.
            _luckyArmedUntil = Time.time + 5f;
            _player.Message(MessageHud.MessageType.Center, FefLoc.L("$fairy_race_lucky"));
        }

        // ---- Goliath: Stone's Endurance (reduce next hit) ----
        private void ArmStonesEndurance()
        {
            // The charge lapses after 5 s unless TryConsumeStonesEndurance spends it first.
            _stoneEnduranceArmedUntil = Time.time + 5f;
            _player.Message(MessageHud.MessageType.Center, FefLoc.L("$fairy_race_stones_endurance"));
        }

        // ---- Duergar shrink/height ----
        private void CastDuergarEnlarge()
        {
            // Has no cooldown here. What happens on repeated presses is up to ToggleEnlarge.
            _player.GetComponent<FairyTraits>()?.ToggleEnlarge(true);
        }

        // ---- Shellfolk shell defense ----
        private void ToggleShellDefense()
        {
            // The flag flips even when the player has no SEMan. In that case only the message
            // changes.
            _shellDefenseOn = !_shellDefenseOn;
            SEMan sem = _player.GetSEMan();
            if (sem != null)
            {
                if (_shellDefenseOn)
                {
                    // Added when turned on; the else branch removes it by the same hash.
                    sem.AddStatusEffect(ShellDefenseHash, true, 0, 0f, -1);
                }
                else
                {
                    sem.RemoveStatusEffect(ShellDefenseHash, false);
                }
            }

            _player.Message(MessageHud.MessageType.Center, FefLoc.L(_shellDefenseOn ? "$fairy_race_shell_on" : "$fairy_race_shell_off"));
        }

        // Radiant Awakening (Aesborn secondary): spectral-wing flight for 30s.
        public bool RadiantSoulActive { get { return Time.time < _radiantSoulUntil; } }
        public bool ShiftActive { get { return Time.time < _shiftUntil; } }
        public bool DarknessActive { get { return Time.time < _darknessUntil; } }

        /// <summary>
        /// Re-enables Relentless Endurance for one more use.
        /// </summary>
        public void ResetRelentlessEndurance() { _relentlessUsed = false; }

        /// <summary>
        /// Succeeds once per reset: the first call sets the used flag, so later calls return false
        /// until ResetRelentlessEndurance.
        /// </summary>
        public bool TryConsumeRelentlessEndurance()
        {
            if (_relentlessUsed)
            {
                return false;
            }

            _relentlessUsed = true;
            return true;
        }

        /// <summary>
        /// Static form of RadiantSoulActive for any Player. A null player or a missing component
        /// gives false.
        /// </summary>
        public static bool RadiantSoulFlight(Player p)
        {
            FairyRaceAbilityState s = p != null ? p.GetComponent<FairyRaceAbilityState>() : null;
            return s != null && s.RadiantSoulActive;
        }

        // ============================================================
        // Extra-race active abilities (R1 keybind): heal, breath weapon, blink,
        // detect, darkness, fear, shifting, buffs, and a dash/leap.
        // ============================================================

        private bool TriggerExtraAbility(string race)
        {
            // Returns true when the race is handled here, even if TryCast only reported a
            // cooldown. Unlisted races go on to TriggerNewRaceAbility.
            switch (race)
            {
                case "Aesborn":
                    TryCast(ref _abilityReadyAt, 20f, CastHealingHands);
                    return true;
                case "DragonbornRed":
                case "DragonbornBlue":
                case "DragonbornWhite":
                    // The lambda captures race, so DragonBreath gets the exact colour variant.
                    TryCast(ref _abilityReadyAt, 20f, () => DragonBreath(race));
                    return true;

                case "SeasonElf":
                    // Teleports up to 9 m along the look direction, using the same obstacle rule
                    // as the other blinks.
                    TryCast(ref _abilityReadyAt, 12f, () => Blink(9f, "Season Step!"));
                    return true;
                case "HighElf":
                    TryCast(ref _abilityReadyAt, 30f, CastKeenSenses);
                    return true;
                case "Drow":
                    TryCast(ref _abilityReadyAt, 30f, CastDarkness);
                    return true;
                case "Mindwarden":
                    TryCast(ref _abilityReadyAt, 30f, () =>
                    {
                        // Grants the Shield spell effect for 6 s through FairyTraits. It does
                        // nothing if that component is missing.
                        _player.GetComponent<FairyTraits>()?.GrantTimedSpellEffect(FairyAbility.Shield, 6f);
                        _player.Message(MessageHud.MessageType.Center, FefLoc.L("Mind Shield!"));
                    });
                    return true;
                case "Lionfolk":
                    TryCast(ref _abilityReadyAt, 25f, CastDauntingRoar);
                    return true;
                case "MoonbloodHide":
                case "MoonbloodFang":
                case "MoonbloodSwift":
                    // 60 s cooldown for a 30 s shift, so the form is down at least half the time.
                    TryCast(ref _abilityReadyAt, 60f, () => CastShift(race));
                    return true;
                case "Windkin":
                    TryCast(ref _abilityReadyAt, 15f, CastGust);
                    return true;
                case "Stonekin":
                    TryCast(ref _abilityReadyAt, 45f, () =>
                    {
                        // Stonekin: Stoneskin for 20 s on a 45 s cooldown, through FairyTraits.
                        _player.GetComponent<FairyTraits>()?.GrantTimedSpellEffect(FairyAbility.Stoneskin, 20f);
                        _player.Message(MessageHud.MessageType.Center, FefLoc.L("Your skin turns to stone!"));
                    });
                    return true;
                case "Tidekin":
                    TryCast(ref _abilityReadyAt, 10f, CastWaterWhip);
                    return true;
                case "Witchblood":
                    TryCast(ref _abilityReadyAt, 30f, CastRacialHex);
                    return true;
                case "Orc":
                    // Dashes 7 m in 0.35 s, about 20 m/s, along the horizontal look direction.
                    TryCast(ref _abilityReadyAt, 10f, () => Dash(FlatLook(), 7f, 0.35f, "Aggressive!"));
                    return true;
                case "Harefolk":
                    // Harefolk leaps far and low (10 m, 2.2 m apex); Satyr leaps short and high (5
                    // m, 4.5 m apex).
                    TryCast(ref _abilityReadyAt, 8f, () => Leap(10f, 2.2f, "Hare Leap!"));
                    return true;
                case "Satyr":
                    TryCast(ref _abilityReadyAt, 10f, () => Leap(5f, 4.5f, "Mirthful Leap!"));
                    return true;
                case "HalfOrc":
                case "Runeforged":
                    // These races only get an explanatory message. No cooldown is started.
                    _player.Message(MessageHud.MessageType.Center,
                        FefLoc.L("Your race's traits are passive - no active ability."));
                    return true;

                default:
                    return TriggerNewRaceAbility(race);
            }
        }

        // Race secondary (R2).
        private void TriggerSecondary(string race)
        {
            // R2 dispatch. Fairy and Aesborn are handled here and everything else goes to
            // TriggerBodySecondary.
            switch (race)
            {
                case "Fairy":
                    GetComponent<FairyTraits>()?.CastFaerieFire();
                    return;
                case "Aesborn":
                    // The level check comes before TryCast, so pressing below level 3 costs no
                    // cooldown.
                    if (PlayerLevel.Level(_player) < 3)
                    {
                        _player.Message(MessageHud.MessageType.Center, FefLoc.L("Radiant Awakening unlocks at character level 3."));
                        return;
                    }

                    TryCast(ref _secondaryReadyAt, 120f, () =>
                    {
                        // Opens a 30 s flight window read through RadiantSoulActive and
                        // RadiantSoulFlight, on a 120 s cooldown.
                        _radiantSoulUntil = Time.time + 30f;
                        FairySpellFx.Nova(_player.transform.position + Vector3.up, new Color(1f, 0.95f, 0.7f), 4f);
                        _player.Message(MessageHud.MessageType.Center, FefLoc.L("Radiant Awakening! Spectral wings unfurl - fly with your flight key."));
                    });
                    return;
                default:
                    TriggerBodySecondary(race);
                    return;
            }
        }

        /// <summary>
        /// Horizontal look direction. When the look is nearly vertical (horizontal length under
        /// 0.1), it falls back to the body's forward so the result is never a zero vector.
        /// </summary>
        private Vector3 FlatLook()
        {
            Vector3 look = _player.GetLookDir();
            look.y = 0f;
            if (look.sqrMagnitude < 0.01f)
            {
                return _player.transform.forward;
            }

            return look.normalized;
        }

        /// <summary>
        /// Lazy iterator: the overlap query runs when enumeration starts. Callers take ToList
        /// before acting on the results. Skips self, players, dead characters, duplicates and the
        /// Players faction.
        /// </summary>
        private IEnumerable<Character> EnemiesAround(Vector3 pos, float r)
        {
            HashSet<Character> seen = new HashSet<Character>();
            foreach (Collider col in Physics.OverlapSphere(pos, r))
            {
                Character c = col.GetComponentInParent<Character>();
                if (c == null || c == _player || c.IsPlayer() || c.IsDead() || !seen.Add(c) || c.m_faction == Character.Faction.Players)
                {
                    continue;
                }

                yield return c;
            }
        }

        /// <summary>
        /// Builds a hit aimed from the player's root to the target. With the defaults (push 0,
        /// stagger 1) it deals damage without knockback.
        /// </summary>
        private void DealTo(Character c, HitData.DamageTypes dmg, float push = 0f, float stagger = 1f)
        {
            HitData hit = new HitData { m_damage = dmg, m_point = c.GetCenterPoint(), m_pushForce = push, m_staggerMultiplier = stagger };
            hit.m_dir = (c.transform.position - _player.transform.position).normalized;
            if (_player.m_nview != null && _player.m_nview.IsValid())
            {
                hit.m_attacker = _player.m_nview.GetZDO().m_uid;
            }

            c.Damage(hit);
        }

        // ---- Aesborn: Healing Hands (the player in view within 6 m, else self) ----
        private void CastHealingHands()
        {
            // Falls back to healing the caster. Another player wins only if within 6 m and with a
            // dot above 0.6 (about 53 degrees off the look direction), and the most centred one is
            // chosen.
            Player target = _player;
            float bestDot = 0.6f;
            foreach (Player other in Player.GetAllPlayers())
            {
                if (other == _player || Vector3.Distance(other.transform.position, _player.transform.position) > 6f)
                {
                    continue;
                }

                // Distance is measured from the feet, but the direction is measured from the eye
                // to the other player's root.
                float dot = Vector3.Dot(_player.GetLookDir(), (other.transform.position - _player.GetEyePoint()).normalized);
                if (dot > bestDot)
                {
                    bestDot = dot;
                    target = other;
                }
            }

            // Example at level 3: 20 × 1.12 = 22.4 HP.
            target.Heal(20f * LevelScale(), true);
            FairySpellFx.Flash(target.GetCenterPoint(), new Color(1f, 0.95f, 0.7f), 3f, 0.6f);
            _player.Message(MessageHud.MessageType.Center, FefLoc.L("Healing Hands!"));
        }

        /// <summary>
        /// Candidates are gathered around the feet, but shape tests use the eye. A line keeps
        /// targets 0–10 m ahead and within 1.5 m of the axis; a cone keeps targets within 35
        /// degrees. Example: an enemy 8 m ahead and 1 m off-axis is hit by the line, one 10.5 m
        /// ahead is not.
        /// </summary>
        private void Breath(HitData.DamageTypes dmg, bool line, Color color, bool slow)
        {
            Vector3 eye = _player.GetEyePoint();
            Vector3 dir = _player.GetLookDir();
            foreach (Character c in EnemiesAround(_player.transform.position, line ? 11f : 7f).ToList())
            {
                Vector3 to = c.GetCenterPoint() - eye;
                if (line)
                {
                    float along = Vector3.Dot(to, dir);
                    if (along < 0f || along > 10f) continue;
                    if ((to - dir * along).magnitude > 1.5f) continue;
                }
                else if (Vector3.Angle(dir, to) > 35f) continue;

                DealTo(c, dmg, 20f, 1.5f);
                if (slow)
                {
                    // The slow status is added to every target hit when the slow flag is set.
                    // There is no save in this path.
                    c.GetSEMan()?.AddStatusEffect(SlowHash, true, 0, 0f, -1);
                }
            }

            if (line) FairySpellFx.Line(eye, dir, color, 10f); else FairySpellFx.Cone(eye, dir, color, 6f);
            _player.Message(MessageHud.MessageType.Center, FefLoc.L("Breath Weapon!"));
        }

        /// <summary>
        /// Same teleport rule as Blessing of the Raven Queen, but it keeps no rotation and adds a
        /// flash at the destination.
        /// </summary>
        private void Blink(float range, string msg)
        {
            Vector3 origin = _player.GetEyePoint();
            Vector3 forward = _player.GetLookDir();
            float step = range;
            if (Physics.Raycast(origin, forward, out RaycastHit hit, step))
            {
                step = Mathf.Max(0.5f, hit.distance - 0.5f);
            }

            Vector3 dest = origin + forward * step;
            Rigidbody body = CharacterBodyField?.GetValue(_player) as Rigidbody;
            if (body != null)
            {
                body.position = dest;
            }

            _player.transform.position = dest;
            _player.SetVelocity(Vector3.zero);
            FairySpellFx.Flash(dest, new Color(0.8f, 0.6f, 1f), 3f, 0.5f);
            _player.Message(MessageHud.MessageType.Center, FefLoc.L(msg));
        }

        // A ballistic leap covering `distance` m horizontally with an apex of `apex` m.
        private void Leap(float distance, float apex, string msg)
        {
            // Ballistic launch speed from the apex: up = √(2gh), air time = 2·up/g. Example with g
            // 9.81 and a 2.2 m apex: up ≈ 6.57 m/s, air time ≈ 1.34 s, horizontal ≈ 7.47 m/s for
            // 10 m. Gravity is floored at 1 to avoid division by zero.
            float gravity = Mathf.Max(1f, -Physics.gravity.y);
            float up = Mathf.Sqrt(2f * gravity * apex);
            float airTime = 2f * up / gravity;
            Vector3 horiz = FlatLook() * (distance / airTime);
            _player.ForceJump(horiz + Vector3.up * up, true);
            // The jump alone could lose horizontal speed, so the coroutine keeps re-applying it
            // for the leap's duration.
            StartCoroutine(HoldLeap(horiz, airTime));
            _player.Message(MessageHud.MessageType.Center, FefLoc.L(msg));
        }

        private IEnumerator HoldLeap(Vector3 horiz, float airTime)
        {
            // Ends after the air time plus 0.3 s, on death, or on landing. The landing check waits
            // 0.15 s so the ground contact at takeoff does not end the leap at once.
            float until = Time.time + airTime + 0.3f;
            float start = Time.time;
            while (Time.time < until && _player != null && !_player.IsDead())
            {
                yield return new WaitForFixedUpdate();
                if (Time.time - start > 0.15f && _player.IsOnGround())
                {
                    break;
                }

                Rigidbody body = CharacterBodyField?.GetValue(_player) as Rigidbody;
                if (body != null)
                {
                    Vector3 v = body.linearVelocity;
                    // Overwrites only the horizontal velocity each physics step and leaves
                    // gravity's vertical part alone.
                    body.linearVelocity = new Vector3(horiz.x, v.y, horiz.z);
                }
            }
        }

        public bool NoFallDamage { get { return Time.time < _noFallUntil; } }

        /// <summary>
        /// Set for the whole DashRoutine and cleared in its finally block. Dash checks it so dashes
        /// cannot overlap.
        /// </summary>
        public bool Dashing { get; private set; }

        /// <summary>
        /// Where the most recent dash began, recorded when the routine starts.
        /// </summary>
        public Vector3 LastDashStart { get; private set; }

        /// <summary>
        /// Flattens and normalises the direction, falling back to the body's forward. While a dash
        /// is running, a new request is dropped without a message.
        /// </summary>
        private void Dash(Vector3 dir, float distance, float duration, string msg)
        {
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.01f)
            {
                dir = _player.transform.forward;
            }

            dir.Normalize();
            if (Dashing)
            {
                return;
            }

            _player.Message(MessageHud.MessageType.Center, FefLoc.L(msg));
            // Duration is floored at 0.1 s so the speed stays finite.
            StartCoroutine(DashRoutine(dir, distance, Mathf.Max(0.1f, duration)));
        }

        // Moves the body along `dir` over `duration`, stopping at obstacles and stepping up small ledges.
        private IEnumerator DashRoutine(Vector3 dir, float distance, float duration)
        {
            // The layer masks are static and built on the first dash, with -1 meaning not built
            // yet.
            if (s_dashBlockMask < 0)
            {
                s_dashBlockMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle", "character", "character_net");
                s_dashGroundMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "vehicle");
            }

            Dashing = true;
            LastDashStart = _player.transform.position;
            // The no-fall window covers the dash plus 3 s, so a dash off a ledge can land without
            // fall damage.
            _noFallUntil = Time.time + duration + 3f;
            // Turns the player and the body to face the dash before moving.
            Quaternion rot = Quaternion.LookRotation(dir);
            _player.transform.rotation = rot;
            if (_player.m_body != null)
            {
                _player.m_body.rotation = rot;
            }

            // Example for the Orc dash: 7 / 0.35 = 20 m/s, so each 0.02 s physics step moves 0.4
            // m. The last step is clipped to the distance left.
            float speed = distance / duration;
            float moved = 0f;
            try
            {
                // The 0.01 m tolerance keeps float rounding from adding an extra near-zero step.
                while (moved < distance - 0.01f && _player != null && !_player.IsDead())
                {
                    yield return new WaitForFixedUpdate();
                    Rigidbody body = _player.m_body;
                    if (body == null)
                    {
                        break;
                    }

                    float step = Mathf.Min(speed * Time.fixedDeltaTime, distance - moved);
                    Vector3 from = body.position;
                    bool blocked = false;
                    // Sweeps a 0.35 m sphere from 0.9 m above the feet, 0.3 m past the step. Hits
                    // on the player's own children and hits already overlapping at the start
                    // (distance 0) do not stop the dash.
                    foreach (RaycastHit hit in Physics.SphereCastAll(from + Vector3.up * 0.9f, 0.35f, dir, step + 0.3f, s_dashBlockMask, QueryTriggerInteraction.Ignore))
                    {
                        if (hit.collider != null && !hit.collider.transform.IsChildOf(_player.transform) && hit.distance > 0f)
                        {
                            blocked = true;
                            break;
                        }
                    }

                    if (blocked)
                    {
                        break;
                    }

                    Vector3 next = from + dir * step;
                    // Probes down from 1.2 m above the next point over 2.4 m. The point is lifted
                    // only onto ground that is higher than it and under 0.9 m above the start, so
                    // 0.5 m ledges are climbed but it never drops down.
                    if (Physics.Raycast(next + Vector3.up * 1.2f, Vector3.down, out RaycastHit ground, 2.4f, s_dashGroundMask, QueryTriggerInteraction.Ignore)
                        && ground.point.y > next.y && ground.point.y - from.y < 0.9f)
                    {
                        next.y = ground.point.y;
                    }

                    body.position = next;
                    _player.transform.position = next;
                    Vector3 v = body.linearVelocity;
                    // Clears horizontal velocity and any upward part, keeping only a fall, so
                    // physics does not add to the scripted movement.
                    body.linearVelocity = new Vector3(0f, Mathf.Min(v.y, 0f), 0f);
                    moved += step;
                }
            }
            finally
            {
                // Clears Dashing however the loop ends: finished, blocked, body lost or player
                // dead.
                Dashing = false;
            }
        }

        // ---- HighElf: Keen Senses (outline creatures within 30 m for 15s) ----
        private void CastKeenSenses()
        {
            // Outlines every creature EnemiesAround finds within 30 m and counts them for the
            // message.
            int count = 0;
            foreach (Character c in EnemiesAround(_player.transform.position, 30f).ToList())
            {
                FairyVfx.SpawnOutline(c);
                count++;
            }

            // Starts the 15 s cleanup right away, so outlines clear on a fixed timer.
            StartCoroutine(ClearOutlinesLater(15f));
            _player.Message(MessageHud.MessageType.Center, FefLoc.L(count > 0
                ? "Keen Senses: " + count + " creature" + (count == 1 ? "" : "s") + " revealed."
                : "Keen Senses: nothing nearby."));
        }

        private IEnumerator ClearOutlinesLater(float seconds)
        {
            // Collected before the first yield, at StartCoroutine time, within a wider 35 m.
            // Creatures are captured as they stand now, not after the wait.
            List<Character> list = EnemiesAround(_player.transform.position, 35f).ToList();
            yield return new WaitForSeconds(seconds);
            foreach (Character c in list)
            {
                // A creature destroyed during the wait compares equal to null in Unity and is
                // skipped.
                if (c != null)
                {
                    FairyVfx.ClearOutline(c);
                }
            }
        }

        // ---- Drow: Darkness (10s) ----
        private void CastDarkness()
        {
            // Darkness also sets the stealth deadline, so HiddenStepActive reports true for these
            // 10 s.
            _darknessUntil = Time.time + 10f;
            _hiddenStepUntil = Time.time + 10f;
            FairySpellFx.SpawnLight(_player.transform.position + Vector3.up, new Color(0.1f, 0.05f, 0.2f), 6f, 6f, -2f, 1f);
            _player.Message(MessageHud.MessageType.Center, FefLoc.L("Magical darkness cloaks you."));
        }

        // ---- Lionfolk: Daunting Roar (stuns non-boss creatures within 8 m) ----
        private void CastDauntingRoar()
        {
            int count = 0;
            foreach (Character c in EnemiesAround(_player.transform.position, 8f).ToList())
            {
                // Bosses are skipped and left out of the count, so a roar that reaches only bosses
                // shows the "nothing to frighten" text.
                if (c.IsBoss())
                {
                    continue;
                }

                // Stun is added by hash to each non-boss creature in range, with no save.
                c.GetSEMan()?.AddStatusEffect(StunHash2, true, 0, 0f, -1);
                count++;
            }

            FairySpellFx.Nova(_player.transform.position + Vector3.up, new Color(1f, 0.8f, 0.3f), 8f);
            _player.Message(MessageHud.MessageType.Center, FefLoc.L(count > 0 ? "Daunting Roar!" : "Daunting Roar - nothing to frighten."));
        }

        /// <summary>
        /// Null once the shift has expired, even though _shiftKind still holds the last race.
        /// </summary>
        public string ShiftKind
        {
            get
            {
                if (!ShiftActive)
                {
                    return null;
                }

                return _shiftKind;
            }
        }

        // ---- Moonblood: Shift (30s bestial form) ----
        private void CastShift(string race)
        {
            // Stores which Moonblood variant shifted, so ShiftKind can report it during the 30 s
            // form.
            _shiftKind = race;
            _shiftUntil = Time.time + 30f;
            if (race == "MoonbloodHide")
            {
                // Only the Hide variant heals, for 15 × level scale; at level 1 that is 15 HP.
                _player.Heal(15f * LevelScale(), true);
            }

            FairySpellFx.Flash(_player.GetCenterPoint(), new Color(0.8f, 0.5f, 0.2f), 3f, 0.8f);
            _player.Message(MessageHud.MessageType.Center, FefLoc.L("You shift into your bestial form!"));
        }

        // ---- Windkin: Gust (push creatures within 6 m away) ----
        private void CastGust()
        {
            foreach (Character c in EnemiesAround(_player.transform.position, 6f).ToList())
            {
                // Light blunt damage (6 at level 1) with push 100 and stagger ×2.
                DealTo(c, new HitData.DamageTypes { m_blunt = 6f * LevelScale() }, 100f, 2f);
                Rigidbody body = c.GetComponent<Rigidbody>();
                if (body != null)
                {
                    // Adds a push away from the player at 14 horizontal and 5 up, for targets with
                    // a Rigidbody.
                    FefForcedMove.Push(body, (c.transform.position - _player.transform.position).normalized * 14f + Vector3.up * 5f);
                }
            }

            FairySpellFx.Nova(_player.transform.position + Vector3.up, new Color(0.85f, 0.95f, 1f), 6f);
            _player.Message(MessageHud.MessageType.Center, FefLoc.L("Gust!"));
        }

        // ---- Tidekin: Water Whip (frost bolt that pulls the target in) ----
        private void CastWaterWhip()
        {
            Vector3 aim = _player.GetEyePoint() + _player.GetLookDir() * 1.5f;
            FairySpellProjectile.Spawn(aim, _player.GetLookDir(), 26f, 0.8f, 0.35f, 0.3f,
                new Color(0.3f, 0.6f, 1f), new HitData.DamageTypes { m_frost = 18f * LevelScale() }, _player, t =>
                {
                    Rigidbody body = t.GetComponent<Rigidbody>();
                    if (body != null)
                    {
                        FefForcedMove.Push(body, (_player.transform.position - t.transform.position).normalized * 20f + Vector3.up * 4f);
                    }
                }, 0f, 1f, "rayoffrost");
            _player.Message(MessageHud.MessageType.Center, FefLoc.L("Water Whip!"));
        }

        /// <summary>
        /// Null, unknown or expired entries all give false. Expired entries stay in the dictionary.
        /// </summary>
        public bool IsRacialHexed(Character c)
        {
            return c != null && _racialHex.TryGetValue(c, out float until) && Time.time < until;
        }

        // ---- Witchblood: Hex (marks the creature in view for 60s) ----
        private void CastRacialHex()
        {
            // Narrower and longer than the melee cone: 20 m range and 25 degrees from the look
            // direction.
            Character target = FindNearestInCone(20f, 25f);
            if (target == null || target.IsPlayer())
            {
                _player.Message(MessageHud.MessageType.Center, FefLoc.L("$fairy_race_ability_miss"));
                // A miss or a player target refunds the use: the R1 ready time goes to 0 and the
                // R1 cooldown display is cleared.
                _abilityReadyAt = 0f; FefAbilityCd.Clear("R1");
                return;
            }

            // Hexing the same creature again resets its 60 s timer instead of stacking.
            _racialHex[target] = Time.time + 60f;
            FairySpellFx.Flash(target.GetCenterPoint(), new Color(0.5f, 0.1f, 0.6f), 3f, 0.8f);
            _player.Message(MessageHud.MessageType.Center, FefLoc.L("Hex!"));
        }

        /// <summary>
        /// Returns false for any other race, so TriggerNewRaceAbility goes on to its passive-race
        /// list.
        /// </summary>
        private bool TriggerBodyAbility(string race)
        {
            switch (race)
            {
                case "Gnome":
                    TryCast(ref _abilityReadyAt, 10f, CastTinker);
                    return true;
                case "DeepGnome":
                    TryCast(ref _abilityReadyAt, 90f, () =>
                    {
                        _player.GetComponent<FairyTraits>()?.GrantTimedSpellEffect(FairyAbility.Blur, 30f);
                        _player.Message(MessageHud.MessageType.Center, FefLoc.L("Svirfneblin Magic: your outline blurs and shifts."));
                    });
                    return true;
                case "Dwarf":
                case "HighlandDwarf":
                    TryCast(ref _abilityReadyAt, 20f, CastDwarvenFortitude);
                    return true;
                default:
                    return false;
            }
        }

        // Race secondary (R2) for Catfolk, Minotaur and DeepGnome.
        private void TriggerBodySecondary(string race)
        {
            // Catfolk bypasses TryCast and uses its own recharge on FefRaceBodyState. Races other
            // than Catfolk, Minotaur and DeepGnome get no R2 and no message.
            if (race == "Catfolk")
            {
                CastFelineAgility();
                return;
            }

            if (race == "Minotaur")
            {
                TryCast(ref _secondaryReadyAt, 8f, CastHammeringHorns);
                return;
            }

            if (race != "DeepGnome")
            {
                return;
            }

            // DeepGnome's R2 writes the shared stealth deadline for 12 s on a 30 s R2 cooldown.
            TryCast(ref _secondaryReadyAt, 30f, () =>
            {
                _hiddenStepUntil = Time.time + 12f;
                FairySpellFx.Flash(_player.GetCenterPoint(), new Color(0.45f, 0.42f, 0.38f), 2.0f, 0.5f);
                _player.Message(MessageHud.MessageType.Center, FefLoc.L("Stone Camouflage: you blend into the rock."));
            });
        }

        /// <summary>
        /// Looks the component up on every access, and returns null once the player is gone.
        /// </summary>
        private FefRaceBodyState Body
        {
            get
            {
                if (_player == null)
                {
                    return null;
                }

                return _player.GetComponent<FefRaceBodyState>();
            }
        }

        // ---- Catfolk: Feline Agility ----
        // A 6s burst of double speed; recharges after 60s.
        private void CastFelineAgility()
        {
            FefRaceBodyState s = Body;
            // Nothing happens without the body-state component or while a burst is already
            // running.
            if (s == null || s.FelineActive)
            {
                return;
            }

            if (!s.FelineReady)
            {
                // Throttles the recharge hint to once per second. Example: used at 100 s, pressed
                // at 130 s shows "in 30s".
                if (Time.time - _felineMsgAt > 1f)
                {
                    _felineMsgAt = Time.time;
                    float left = Mathf.Max(0f, 60f - (Time.time - s.FelineUsedAt));
                    _player.Message(MessageHud.MessageType.Center,
                        FefLoc.L(string.Format("Feline Agility recharges when you stand still for 6s (or in {0:0}s).", left)));
                }

                return;
            }

            // Spends the charge and marks the 6 s window. FefAbilityCd.Started is called here
            // because TryCast is not used.
            s.FelineReady = false;
            s.FelineUsedAt = Time.time;
            s.FelineUntil = Time.time + 6f;
            FefAbilityCd.Started(60f);
            _player.Message(MessageHud.MessageType.Center, FefLoc.L("Feline Agility! You streak forward at double speed."));
        }

        // Minotaur: Hammering Horns. 1d6 piercing (2d6 right after a dash); a failed
        // Strength save shoves the target away.
        private void CastHammeringHorns()
        {
            const float range = 4f, coneDegrees = 60f;
            Character target = FindNearestInCone(range, coneDegrees);
            // A miss refunds R2 by resetting its ready time and clearing the R2 display.
            if (target == null) { _player.Message(MessageHud.MessageType.Center, FefLoc.L("$fairy_race_ability_miss")); _secondaryReadyAt = 0f; FefAbilityCd.Clear("R2"); return; }
            FefRaceBodyState body = Body;
            // Right after a dash, JustDashed doubles the dice from 1d6 to 2d6.
            bool firstHit = body != null && body.JustDashed;
            int dice = firstHit ? 2 : 1;
            int roll = 0;
            for (int i = 0; i < dice; i++)
            {
                // Random.Range with int bounds excludes the top, so 1–7 yields 1 through 6.
                roll += UnityEngine.Random.Range(1, 7);
            }

            float damage = FefRaceBody.NaturalWeaponDamage(roll, LevelScale());
            // Save DC = 8 + proficiency + STR mod. Example: proficiency 2 and STR +3 give DC 13.
            int dc = 8 + FifthEd.ProficiencyBonus(_player) + FifthEd.Mod(_player, Abil.STR);
            // Bosses always hold their ground without a save. Otherwise the creature's STR save
            // decides.
            bool held = target.IsBoss() || FefSaves.Creature(target, Abil.STR, dc, false, "Hammering Horns", out string failToken);
            FefSaves.ShowSaveText(target, held, Abil.STR);
            TriggerMeleeAnimation();
            // A held target takes push 40 and stagger ×1; a failed save takes push 160 and stagger
            // ×2.5 plus a shove.
            DealTo(target, new HitData.DamageTypes { m_pierce = damage }, held ? 40f : 160f, held ? 1f : 2.5f);
            if (!held)
            {
                Rigidbody rb = target.GetComponent<Rigidbody>();
                Vector3 away = target.transform.position - _player.transform.position;
                // The shove is horizontal only and is skipped when the target stands on the
                // player's position.
                away.y = 0f;
                if (rb != null && away.sqrMagnitude > 0.001f)
                {
                    FefForcedMove.Push(rb, away.normalized * 18f + Vector3.up * 3f);
                }
            }

            _player.Message(MessageHud.MessageType.Center, FefLoc.L((firstHit ? "Goring rush! " : "") + "Hammering Horns - " + dice + "d6 piercing"
                + (held ? ", it holds its ground." : ", shoved away! (DC " + dc + ")")));
        }

        // Tinker (Gnome): spends 1 wood and 1 resin to light the nearest unlit fire
        // within 5 m, or a clockwork lantern when crouching.
        private static readonly string[] TinkerCost = { "$item_wood", "$item_resin" };
        /// <summary>
        /// Both materials are checked before anything is spent. Cost is removed only on the paths
        /// that succeed, and the fail paths refund the R1 cooldown.
        /// </summary>
        private void CastTinker()
        {
            Inventory inv = _player.GetInventory();
            if (inv == null)
            {
                return;
            }

            if (TinkerCost.Any(n => inv.CountItems(n) < 1))
            {
                _player.Message(MessageHud.MessageType.Center, FefLoc.L("Tinker needs 1 wood and 1 resin."));
                _abilityReadyAt = 0f; FefAbilityCd.Clear("R1"); // refund
                return;
            }

            // Crouching: tinker up a clockwork lantern instead.
            if (_player.IsCrouching())
            {
                // Crouching spends the cost and turns on a 300 s spell light instead of searching
                // for fires.
                foreach (string item in TinkerCost)
                {
                    inv.RemoveItem(item, 1);
                }

                FefRaceTraits.ToggleSpellLight(_player, 300f);
                _player.Message(MessageHud.MessageType.Center, FefLoc.L("Tinker: a clockwork lantern-bug whirs to life at your side."));
                return;
            }

            // Nearest unlit fireplace within 5 m.
            Fireplace fire = null;
            // best starts at 5, so only fires strictly closer than 5 m qualify. Invalid network
            // views, infinite-fuel fires and burning fires are skipped.
            float best = 5f;
            foreach (Fireplace f in FefLive.Live(FefRaceTraits.Fires))
            {
                if (f == null || f.m_nview == null || !f.m_nview.IsValid() || f.m_infiniteFuel)
                {
                    continue;
                }

                float d = Vector3.Distance(f.transform.position, _player.transform.position);
                if (d < best && !f.IsBurning())
                {
                    fire = f;
                    best = d;
                }
            }

            // No fire in range refunds R1, and nothing has been spent yet.
            if (fire == null)
            {
                _player.Message(MessageHud.MessageType.Center, FefLoc.L("Tinker: no unlit fire within 5 m (crouch for a clockwork lantern)."));
                _abilityReadyAt = 0f; FefAbilityCd.Clear("R1");
                return;
            }

            foreach (string item in TinkerCost)
            {
                inv.RemoveItem(item, 1);
            }

            ZDO zdo = fire.m_nview.GetZDO();
            // Fuel is added only when the stored fuel is below 1. A missing fuel value reads as 0,
            // so it gets fuel.
            if (zdo.GetFloat(ZDOVars.s_fuel, 0f) < 1f)
            {
                fire.m_nview.InvokeRPC("RPC_AddFuel");
            }

            // A missing state reads as 1, so only a fire that can be turned off and is recorded in
            // another state is toggled.
            if (fire.m_canTurnOff && zdo.GetInt(ZDOVars.s_state, 1) != 1)
            {
                fire.m_nview.InvokeRPC("RPC_ToggleOn");
            }

            FairySpellFx.Flash(fire.transform.position + Vector3.up * 0.5f, new Color(1f, 0.6f, 0.2f), 2f, 0.4f);
            _player.Message(MessageHud.MessageType.Center, FefLoc.L("Tinker: your clockwork fire starter sparks the fire to life."));
        }

        // Dwarven Fortitude (Dwarf action): starts a dodge and, when hurt, spends a hit die to heal.
        private void CastDwarvenFortitude()
        {
            // The dodge always starts. The hit-die heal below is extra.
            FefClassFeatures.StartDodge(6f);
            string extra = "";
            // The heal needs more than 0.5 HP missing and at least one hit die left.
            if (_player.GetHealth() < _player.GetMaxHealth() - 0.5f && FifthEd.HitDiceLeft(_player) > 0)
            {
                FifthEd.State state = FifthEd.GetState(_player);
                int die = FifthEd.HitDie(PlayerClass.Get(_player));
                // A class with no hit die size falls back to a d8.
                if (die <= 0) { die = 8; }

                // Example: d10 rolling 7 with CON +2 heals 9 points. A negative modifier still
                // heals at least 1.
                int heal = Mathf.Max(1, UnityEngine.Random.Range(1, die + 1) + FifthEd.Mod(_player, Abil.CON));
                float hpPerLevel = FifthEd.HitPointScale != null && FifthEd.HitPointScale.Value > 0f
                    ? FifthEd.HitPointScale.Value : 1f;
                // The spent die is saved before the heal, so the message's dice-left count already
                // includes it.
                state.HitDiceUsed++;
                FifthEd.Save(_player, state);
                // Healing is doubled and multiplied by the configured hit-point scale, or by 1
                // when unset. A 9 roll with scale 1 heals 18.
                _player.Heal(heal * hpPerLevel * 2f, true);
                extra = " Spent a hit die: +" + heal + " (" + FifthEd.HitDiceLeft(_player) + " left).";
            }

            _player.Message(MessageHud.MessageType.Center, FefLoc.L("Dwarven Fortitude: you dig in and dodge." + extra));
        }

        // ---- Dragonborn: Breath Weapon ----
        // Line or cone, DC 8 + CON mod + proficiency; a successful save halves the damage,
        // cold breath failures also apply the slow.
        public void DragonBreath(string race)
        {
            (string verb, Dmg5 dmg, bool line, Abil save) = FefRaceTraits.Breath(race);
            int level = PlayerLevel.Level(_player);
            // Dice by level: 2d6 at levels 1–5, 3d6 at 6–10, 4d6 from level 11.
            int damI = level >= 11 ? 4 : (level >= 6 ? 3 : 2);
            int dc = 8 + FifthEd.Mod(_player, Abil.CON) + FifthEd.ProficiencyBonus(_player);
            Vector3 eye = _player.GetEyePoint(), dir = _player.GetLookDir();
            int hit = 0; float radius = line ? 11f : 7f;
            foreach (Character c in EnemiesAround(_player.transform.position, radius).ToList())
            {
                Vector3 to = c.GetCenterPoint() - eye;
                if (line)
                {
                    float along = Vector3.Dot(to, dir);
                    if (along < 0f || along > 10f) continue;
                    Vector3 p = to - dir * along;
                    if (p.magnitude > 1.5f) continue;
                }
                else if (Vector3.Angle(dir, to) > 35f) continue;
                int d = 0;
                // Each creature gets its own roll, so targets in one breath can take different
                // damage.
                for (int i = 0; i < damI; i++) d += UnityEngine.Random.Range(1, 7);
                // Each d6 point becomes 4.2 damage. Example: 3d6 rolling 10 gives 42, or 21 on a
                // save.
                float full = d * 4.2f;
                string failToken;
                bool saved = FefSaves.Creature(c, save, dc, false, "Breath Weapon", out failToken);
                FefSaves.ShowSaveText(c, saved, save);
                // The flag is raised only around this one DealTo call and lowered right after, so
                // later hits are unaffected.
                FefSkipRoll.Next = true;
                DealTo(c, FefDamage.Make(dmg, saved ? full * 0.5f : full), 20f, 1.5f);
                FefSkipRoll.Next = false;
                // Only cold breath slows, and only on a failed save.
                if (!saved && dmg == Dmg5.Cold) // cold breath failures also slow
                    c.GetSEMan()?.AddStatusEffect(SlowHash, true, 0, 0f, -1);
                hit++;
            }
            Color col = FefDamage.Tint(dmg);
            if (line) FairySpellFx.Line(eye, dir, col, 10f); else FairySpellFx.Cone(eye, dir, col, 6f);
            FefVisuals.Burst(eye + dir * (line ? 5f : 3f), dmg, 2f, true);
            _player.Message(MessageHud.MessageType.Center, FefLoc.L("Breath Weapon! (" + damI + "d6 " + FefDamage.Name(dmg) + ", DC " + dc + ")"));
        }

        /// <summary>
        /// Races whose R1 is refused when FairyTraits.WildShapeBlocksCasting reports true. Only
        /// TriggerAbility reads this set.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> SpellRaceAbilities = new System.Collections.Generic.HashSet<string>
        {
            "Serpentblood",
            "Tiefling",
            "Drow",
            "Mindwarden",
            "Stonekin",
            "Witchblood",
        };

        /// <summary>
        /// Reflection handle to Character.m_body, used by the lurch, blink and leap code;
        /// DashRoutine reads _player.m_body directly. If the field is not found, those paths move
        /// only the transform.
        /// </summary>
        private static readonly FieldInfo CharacterBodyField = typeof(Character).GetField("m_body", BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        /// <summary>
        /// Status hash for the slow added by both breath paths.
        /// </summary>
        private static readonly int SlowHash = "SE_FairyFrostSlow".GetStableHashCode();

        /// <summary>
        /// Status hash added by Daunting Roar.
        /// </summary>
        private static readonly int StunHash2 = "SE_FairyStun".GetStableHashCode();
        /// <summary>
        /// -1 marks the masks as not built. DashRoutine fills both on first use.
        /// </summary>
        private static int s_dashBlockMask = -1;
        private static int s_dashGroundMask = -1;

        /// <summary>
        /// Last stop in the R1 chain. Dragonborn-prefixed names not matched earlier get the breath,
        /// then body-ability races, then passive races. Anything else returns false with no
        /// message.
        /// </summary>
        private bool TriggerNewRaceAbility(string race)
        {
            if (race == null)
            {
                return false;
            }

            // Ordinal prefix match: any race name starting with "Dragonborn" breathes here with a
            // 20 s cooldown.
            if (race.StartsWith("Dragonborn", StringComparison.Ordinal))
            {
                string base_ = race;
                TryCast(ref _abilityReadyAt, 20f, () =>
                {
                    DragonBreath(base_);
                });
                return true;
            }

            if (TriggerBodyAbility(race))
            {
                return true;
            }

            switch (race)
            {
                case "HalfElf":
                case "VersatileHuman":
                case "SturdyHalfling":
                case "WoodlandGnome":
                    _player.Message(MessageHud.MessageType.Center,
                        FefLoc.L("Your race's traits are passive - no active ability."));
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Empty constructor. Setup happens in Awake.
        /// </summary>
        public FairyRaceAbilityState()
        {
        }
    }
}
