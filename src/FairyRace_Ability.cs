/*
 * Gives players a toggleable, stamina-driven flight mode and a slow glide-down fall, added to
 * every player by the Awake postfix. Each frame, Update on the local player reads the toggle key
 * or pad button. It settles whether flight is on and whether a feather fall has begun, and records
 * the ascend and descend inputs. The UpdateMotion postfix then runs on the owning client after
 * vanilla movement. It calls ApplyMotion while flight is on, ApplyPassiveGlide for airborne
 * fairies or feather falls, and otherwise turns gravity back on. The SetControls prefix clears
 * jump, crouch and dodge while flying.
 */
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using FairyRace;
using TMPro;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace FairyRace
{
    public class FairyFlight : MonoBehaviour
    {
        private Player _player;
        private bool _active;
        /// <summary>
        /// Works with RecoveryThreshold as a hysteresis pair: this is an absolute stamina amount
        /// checked through HaveStamina, while the recovery threshold is a fraction of maximum
        /// stamina.
        /// </summary>
        private const float MinStaminaToMove = 0.1f;

        public bool Active => _active;

        /// <summary>
        /// Written every frame by Update and read later by ApplyMotion, so a held key takes effect
        /// in the same frame's motion pass.
        /// </summary>
        internal bool WantsAscend;
        internal bool WantsDescend;

        private bool _wasActive;

        /// <summary>
        /// Set when a non-fairy loses flight in mid-air, and cleared on ground, in water, when
        /// attached, on death, or when flight resumes.
        /// </summary>
        private bool _featherFall;
        private const float RecoveryThreshold = 0.3f;
        private bool _waitingForStaminaRecovery;
        /// <summary>
        /// Snapshots of the flight looks, so the feather-fall properties can keep the same wings
        /// after flight has ended.
        /// </summary>
        private bool _lastNativeWings;
        private bool _lastRevelation;
        
        internal readonly FefWingSync.State WingState = new FefWingSync.State();

        private FairyTraits _traits;
        private WildShapeVisual _wildShape;

        public bool FeatherFalling => _featherFall;
        public bool FeatherNativeWings => _featherFall && _lastNativeWings;
        public bool FeatherRevelation => _featherFall && _lastRevelation;

        public bool ShowsWings => _active || _featherFall;

        private void BeginFeatherFallIfAirborne()
        {
            // Fairies are left out because the UpdateMotion patch already gives them the passive
            // glide without this flag.
            if (_player == null || Race.IsFairy(_player)) return;
            if (!_player.IsOnGround() && !_player.IsSwimming() && !_player.IsAttached() && !_player.IsDead())
                _featherFall = true;
        }

        private void UpdateFeatherFall()
        {
            if (!_featherFall) return;
            // Clearing on _active means callers must set _active false before calling this, or a
            // new feather fall is dropped straight away.
            if (_active || _player.IsOnGround() || _player.IsSwimming() || _player.IsAttached() || _player.IsDead())
                _featherFall = false;
        }

        private void Awake()
        {
            _player = GetComponent<Player>();
        }

        private void LateUpdate() => FefWingSync.Tick(_player, this, WingState);

        private void Update()
        {
            // Input and toggle state are handled only on the local player's copy of the component.
            if (_player == null || _player != Player.m_localPlayer)
                return;

            // Cache the wild-shape controller once we see it on the local player.
            if (_wildShape == null)
                _wildShape = _player.GetComponent<WildShapeVisual>();

            bool shapeFlies = _wildShape != null && _wildShape.Active && _wildShape.SpeciesCanFly;

            // A focused bag search field swallows the toggle, so typing there can't switch flight.
            bool flyPressed = (FefKeys.Pressed(FairyRacePlugin.FlyKey.Value)
                || FairyPad.Down(FairyPad.ToggleFlight))
                && !FairyBagOfHolding.SearchFocused;
            // With no race, class or shape that allows flight, a press only shows a message.
            // Flight already on is dropped into a feather fall, and _active is cleared before
            // UpdateFeatherFall so that call keeps the new fall.
            if (!Race.CanFlyRace(_player) && !FairyClassAbilities.ClassGrantsFlight(_player) && !shapeFlies)
            {
                if (flyPressed)
                    _player.Message(MessageHud.MessageType.Center, FefLoc.L(
                        "Your race and class can't fly (Fairy, Skyfolk, Owlkin, Glidefolk; the Fly spell; Dragon Wings)."));
                if (_active) BeginFeatherFallIfAirborne();
                _active = false;
                _wasActive = false;
                UpdateFeatherFall();
                return;
            }

            if (shapeFlies)
            {
                // A flying shape (e.g. Owl) forces flight on; it can't be switched off.
                _active = true;
            }
            else
            {
                // refused stops a blocked attempt to switch on from also reaching the toggle
                // below, which would show a second message.
                bool refused = false;
                if (flyPressed && !_active)
                {
                    string block = BlockReason();
                    if (block != null)
                    {
                        _player.Message(MessageHud.MessageType.Center, FefLoc.L(block));
                        refused = true;
                    }
                }
                if (!refused && flyPressed && !Blocked())
                {
                    // A turn lock stops the toggle both ways, so a flyer can't land or take off
                    // without movement left.
                    if (TurnLocked(_player))
                        FefTurnBudget.Message(FefFreeze.LocalHeld
                            ? (FefCombat.Active ? "Wait for your turn." : "Time is stopped.")
                            : "No movement left this turn");
                    else
                        _active = !_active;
                }
            }

            // Checked every frame, so putting on armour, going indoors or becoming encumbered ends
            // flight that is already on.
            if (_active && Blocked())
            {
                // A downed flyer drops into a feather fall.
                if (FifthEdDowned.IsDowned(_player)) BeginFeatherFallIfAirborne();
                _active = false;
            }

            // Snapshots are taken only during real flight, so a running feather fall keeps the
            // values it started with.
            if (_active && !_featherFall)
            {
                // Cached so the feather fall keeps the looks flight had.
                _lastNativeWings = FairyRaceLooks.HasNativeWings(_player);
                var abil = _player.GetComponent<FairyRaceAbilityState>();
                _lastRevelation = abil != null && abil.RadiantSoulActive;
            }

            // Feather fall begins on the falling edge of flight.
            if (_wasActive && !_active)
                BeginFeatherFallIfAirborne();
            UpdateFeatherFall();

            // Release crouch when flight ends.
            if (_wasActive && !_active)
                _player.SetCrouch(false);
            // Must run after both edge checks, or they would never see the on-to-off change.
            _wasActive = _active;

            // Read even while not flying, so the values are current on the first frame after
            // flight switches on.
            WantsAscend = FefKeys.Held(FairyRacePlugin.AscendKey.Value.MainKey);
            WantsDescend = FefKeys.Held(FairyRacePlugin.DescendKey.Value.MainKey);
            // Gamepad buttons can ascend and descend too.
            if (FairyPad.Held(FairyPad.Ascend)) WantsAscend = true;
            if (FairyPad.Held(FairyPad.Descend)) WantsDescend = true;
        }

        private bool Blocked()
        {
            return BlockReason() != null;
        }

        /// <summary>
        /// The first matching rule gives the message. Armour is ignored while in a shape that can
        /// fly. Returns null when nothing blocks flight.
        /// </summary>
        private string BlockReason()
        {
            if (_traits == null)
                _traits = GetComponent<FairyTraits>();
            if (_wildShape == null)
                _wildShape = GetComponent<WildShapeVisual>();

            bool shapeFlies = _wildShape != null && _wildShape.Active && _wildShape.SpeciesCanFly;
            if (!shapeFlies && _traits != null && !_traits.CanFly())
                return "You can't fly in medium or heavy armour.";
            if (_wildShape == null)
                _wildShape = GetComponent<WildShapeVisual>();
            if (_wildShape != null && _wildShape.Active && !_wildShape.SpeciesCanFly)
                return "This shape can't fly.";

            if (_player.IsDead()) return "You're dead.";
            // Downed, stunned, or in a state — can't fly.
            if (FefDownedLock.CantActCore(_player)) return "You can't act right now.";
            if (_player.IsAttached()) return "You can't fly while seated or steering.";
            if (_player.InInterior()) return "You can't fly indoors (dungeons and interiors).";
            if (_player.IsEncumbered()) return "You're carrying too much to fly.";

            return null;
        }

        public void ForceLand()
        {
            _active = false;
        }

        /// <summary>
        /// Dev/admin use only: switch flight on or off without checking held keys.
        /// </summary>
        public void DebugSetActive(bool on)
        {
            // Skips the key handling but still obeys every block rule.
            _active = on && !Blocked();
        }

        public string WhyBlocked => BlockReason();

        // True for the local player while time is frozen, an attack of opportunity locks
        // movement, or this turn's movement is spent.
        public static bool TurnLocked(Player p)
        {
            if (p == null || p != Player.m_localPlayer || p.IsDead()) return false;
            if (FefFreeze.LocalHeld || FefCombatPlus.OaLocked) return true;
            FefBudget local = FefTurnBudget.Local;
            // A remainder of 0.05 or less counts as spent, so leftover rounding doesn't leave a
            // sliver of movement.
            return local != null && local.LeftFt <= 0.05f;
        }

        /// <summary>
        /// Runs after vanilla motion and sets the body velocity directly, so it overrides whatever
        /// walking logic produced for this frame.
        /// </summary>
        public void ApplyMotion(float dt)
        {
            if (!_active)
                return;

            var body = _player.m_body;
            if (body == null)
                return;

            bool wantsUp = WantsAscend;
            bool wantsDown = WantsDescend;
            Vector3 moveDir = GetFlightMoveDir();
            // A message appears only when the player tries to move; all input is then zeroed, so
            // the flyer only slows toward a hover.
            if (TurnLocked(_player))
            {
                if (moveDir.sqrMagnitude > 0.001f || wantsUp || wantsDown)
                    FefTurnBudget.Message(FefFreeze.LocalHeld
                        ? (FefCombat.Active ? "Wait for your turn." : "Time is stopped.")
                        : "No movement left this turn");
                moveDir = Vector3.zero;
                wantsUp = wantsDown = false;
            }
            bool hasInput = moveDir.sqrMagnitude > 0.001f || wantsUp || wantsDown;

            // Once stamina drops below 0.1, movement stays off until stamina is above 30% of
            // maximum. With a 100 maximum, that means waiting for more than 30 points.
            bool hasEnoughStamina;
            if (_waitingForStaminaRecovery)
            {
                hasEnoughStamina = _player.GetStaminaPercentage() > RecoveryThreshold;
                if (hasEnoughStamina)
                    _waitingForStaminaRecovery = false;
            }
            else
            {
                hasEnoughStamina = _player.HaveStamina(MinStaminaToMove);
                if (!hasEnoughStamina)
                    _waitingForStaminaRecovery = true;
            }

            bool canFly = hasInput && hasEnoughStamina;

            if (hasInput && hasEnoughStamina)
            {
                // Climbing costs 1.8 times as much. For example, a base of 10 per second while
                // ascending with a skill factor of 0.75 gives 13.5 per second, or 0.27 over a 0.02
                // s step.
                float drainPerSec = FairyRacePlugin.StaminaPerSecond.Value;
                if (wantsUp)
                    drainPerSec *= 1.8f;
                drainPerSec *= FefFlyingSkill.StaminaFactor(_player);
                _player.UseStamina(drainPerSec * dt);
                FefFlyingSkill.Practice(_player, dt);
            }
            else if (!hasInput)
            {
                // Hovering with no input regains stamina at the player's regen rate. When there is
                // input but too little stamina, there is neither drain nor regen here.
                _player.AddStamina(_player.m_staminaRegen * dt);
            }

            // moveDir has length at most 1, so horizontal speed never exceeds MaxSpeed.
            Vector3 targetVel = canFly ? moveDir * FairyRacePlugin.MaxSpeed.Value : Vector3.zero;
            float vertical = 0f;

            if (canFly)
            {
                // Holding both keys cancels out to zero vertical speed.
                if (wantsUp)
                    vertical += 6f;
                if (wantsDown)
                    vertical -= 6f;
            }

            // Cap on how far off the ground you can go.
            float ceiling = FairyRacePlugin.MaxAltitudeAboveGround.Value;
            // A ceiling of 0 or less turns the cap off. It only stops climbing: with a ceiling of
            // 50 and a height of 60 above ground, ascend gives 0 but descend still works.
            if (ceiling > 0f && vertical > 0f && (transform.position.y - GroundBelow()) > ceiling)
                vertical = 0f;

            // In water the flyer is pushed up at least 5 per second unless it is descending or
            // turn-locked, which lifts it out.
            if (_player.IsSwimming() && !wantsDown && !TurnLocked(_player))
                vertical = Mathf.Max(vertical, 5f);

            targetVel.y = vertical;

            body.useGravity = false;
            // Velocity changes by at most 30 per second each second. Going from rest to 8, for
            // example, moves 0.6 per 0.02 s step and takes about 0.27 s.
            body.linearVelocity = Vector3.MoveTowards(
                body.linearVelocity,
                targetVel,
                30f * dt);

            // Keeping this equal to the current height keeps a later fall from counting as fall damage.
            _player.m_maxAirAltitude = transform.position.y;
        }

        private float _groundAt = -1f;
        private float _groundY;
        private static int s_groundMask;

        // Where the land is under this body right now. The terrain heightmap plus walls and floors from a downward ray.
        private float GroundBelow()
        {
            // The result is reused for 0.25 s, so the heightmap lookup and raycast don't run every
            // physics step.
            if (Time.time - _groundAt < 0.25f)
                return _groundY;
            _groundAt = Time.time;

            Vector3 p = transform.position;
            // Without a zone system the body's own height is used. A heightmap reading above the
            // body is treated as one unit below it.
            float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(p) : p.y;
            if (ground > p.y)
                ground = p.y - 1f;

            if (s_groundMask == 0)
                s_groundMask = LayerMask.GetMask("terrain", "static_solid", "Default", "piece", "Default_small");
            // The ray starts 0.2 above the body so a surface at the feet is still hit. The higher
            // of the heightmap and the hit wins, so floors and roofs count as ground.
            if (Physics.Raycast(p + Vector3.up * 0.2f, Vector3.down, out RaycastHit hit, 3000f,
                s_groundMask, QueryTriggerInteraction.Ignore))
                ground = Mathf.Max(ground, hit.point.y);

            _groundY = ground;
            return ground;
        }

        private Vector3 GetFlightMoveDir()
        {
            float f = 0f;
            float r = 0f;

            // The movement keys are fixed to WASD and don't use the configured bindings. The stick
            // is added on top.
            if (FefKeys.Held(KeyCode.W)) f += 1f;
            if (FefKeys.Held(KeyCode.S)) f -= 1f;
            if (FefKeys.Held(KeyCode.D)) r += 1f;
            if (FefKeys.Held(KeyCode.A)) r -= 1f;

            Vector2 stick = FairyPad.LeftStick();
            r += stick.x;
            f += stick.y;

            if (Mathf.Abs(f) < 0.001f && Mathf.Abs(r) < 0.001f)
                return Vector3.zero;

            Camera cam = GameCamera.instance != null ? GameCamera.instance.m_camera : null;
            Transform space = cam != null ? cam.transform : _player.transform;

            // Camera axes are flattened to the horizontal plane, so looking up or down doesn't
            // tilt horizontal flight.
            Vector3 fwd = space.forward;
            fwd.y = 0f;
            fwd.Normalize();

            Vector3 rgt = space.right;
            rgt.y = 0f;
            rgt.Normalize();

            Vector3 dir = fwd * f + rgt * r;
            // Clamped to length 1 so diagonals are not faster. W plus D gives a length of about
            // 1.41, which is normalized down to 1.
            if (dir.sqrMagnitude > 1f)
                dir.Normalize();
            return dir;
        }

        /// <summary>
        /// Horizontal velocity is kept and only the vertical part eases toward a fixed sink rate of
        /// PassiveGlideSpeed, with the same 30 per second² limit as flight.
        /// </summary>
        public void ApplyPassiveGlide(float dt)
        {
            var body = _player.m_body;
            if (body == null)
                return;

            body.useGravity = false;

            Vector3 v = body.linearVelocity;
            Vector3 target = new Vector3(v.x, -FairyRacePlugin.PassiveGlideSpeed.Value, v.z);
            body.linearVelocity = Vector3.MoveTowards(v, target, 30f * dt);

            _player.m_maxAirAltitude = transform.position.y;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Awake))]
    public static class Player_Awake_Patch
    {
        private static void Postfix(Player __instance)
        {
            // The check keeps the component from being added twice if Awake runs more than once.
            if (__instance.GetComponent<FairyFlight>() == null)
                __instance.gameObject.AddComponent<FairyFlight>();
            Race.Mirror(__instance);
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.UpdateMotion))]
    public static class Character_UpdateMotion_Patch
    {
        // Applies flight motion after vanilla movement for the owned player.
        private static void Postfix(Character __instance, float dt)
        {
            if (!(__instance is Player p))
                return;
            // Only the client that owns the network object changes its physics.
            if (p.m_nview == null || !p.m_nview.IsOwner())
                return;

            var flight = p.GetComponent<FairyFlight>();
            if (flight == null)
                return;

            if (flight.Active)
            {
                flight.ApplyMotion(dt);
                return;
            }

            // The passive glide acts for a fairy (unless in a shape that can't fly)
            // or during a feather fall.
            var wildPose = p.GetComponent<WildShapeVisual>();
            bool wildGrounded = wildPose != null && wildPose.Active && !wildPose.SpeciesCanFly;
            if (((Race.IsFairy(p) && !wildGrounded) || flight.FeatherFalling)
                && !p.IsOnGround() && !p.IsSwimming() && !p.IsAttached() && !p.IsDead())
            {
                flight.ApplyPassiveGlide(dt);
                return;
            }

            // Flight and glide both turn gravity off, and this branch is where it is turned back
            // on once neither applies.
            if (!p.m_body.useGravity)
                p.m_body.useGravity = true;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
    public static class Player_SetControls_SuppressFlightKeys_Patch
    {
        private static void Prefix(Player __instance, ref bool jump, ref bool crouch, ref bool dodge)
        {
            var flight = __instance.GetComponent<FairyFlight>();
            if (flight == null || !flight.Active)
                return;

            // Clearing these inputs stops vanilla jump, crouch and dodge from firing while flight
            // is on.
            jump = false;
            crouch = false;
            dodge = false;
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.UpdateGroundContact))]
    public static class Character_GroundContact_Patch
    {
        private static void Prefix(Character __instance)
        {
            if (!(__instance is Player p))
                return;

            // Keeps fairies' fall-start height at their current position each ground check, the
            // same trick ApplyMotion uses against fall damage.
            if (Race.IsFairy(p))
                p.m_maxAirAltitude = p.transform.position.y;
        }
    }
}
