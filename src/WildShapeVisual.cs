/*
 * Turns the local player into a creature puppet and back. Enter clones a species template, strips
 * its AI, physics and networking, parents it under the player, hides the player's own renderers
 * and gear, and swaps in that species' health, resistances and, for the seal, swim stats. While
 * Active, Update feeds the player's velocity and turn rate into the puppet's Animator, and
 * LateUpdate pins the puppet to its rest pose so it stays on the player. TriggerAttack picks a
 * move from the static tables, and after the move's HitDelay a coroutine deals sphere-overlap
 * damage or throws a rock. Exit undoes each step from the saved fields, and each restore runs only
 * if its matching apply happened.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Jotunn.Managers;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace FairyRace
{
    public class WildShapeVisual : MonoBehaviour
    {
        /// <summary>
        /// One row of attack data: the Animator trigger to fire, timing in seconds, the five
        /// physical damage amounts written into HitData, and the overlap sphere (Reach ahead of the
        /// eye point, of size Radius). Projectile moves go through FireProjectile, which reads
        /// ProjectileSpeed, ProjectileLifetime, Radius and Blunt and ignores Reach.
        /// </summary>
        private struct AttackMove
        {
            public readonly string Trigger;
            /// <summary>
            /// Seconds between firing the animation trigger and applying damage, so the hit lands
            /// on the animation's contact frame.
            /// </summary>
            public readonly float HitDelay;
            /// <summary>
            /// Minimum seconds until the next attack of any kind is accepted; TriggerAttack adds it
            /// to Time.time when the move starts.
            /// </summary>
            public readonly float Cooldown;
            public readonly float Blunt;
            public readonly float Slash;
            public readonly float Pierce;
            public readonly float Chop;
            public readonly float Pickaxe;
            public readonly float Reach;
            public readonly float Radius;
            public readonly bool IsProjectile;
            public readonly float ProjectileSpeed;
            public readonly float ProjectileLifetime;

            /// <summary>
            /// Melee form: forwards to the full constructor with IsProjectile false and both
            /// projectile values 0.
            /// </summary>
            public AttackMove(string trigger, float hitDelay, float cooldown, float blunt, float slash, float pierce, float chop, float pickaxe,
                float reach, float radius) : this(trigger, hitDelay, cooldown, blunt, slash, pierce, chop, pickaxe, reach, radius, false, 0f, 0f)
            {
            }

            public AttackMove(string trigger, float hitDelay, float cooldown, float blunt, float slash, float pierce, float chop, float pickaxe,
                float reach, float radius, bool isProjectile, float projectileSpeed, float projectileLifetime)
            {
                Trigger = trigger;
                HitDelay = hitDelay;
                Cooldown = cooldown;
                Blunt = blunt;
                Slash = slash;
                Pierce = pierce;
                Chop = chop;
                Pickaxe = pickaxe;
                Reach = reach;
                Radius = radius;
                IsProjectile = isProjectile;
                ProjectileSpeed = projectileSpeed;
                ProjectileLifetime = projectileLifetime;
            }
        }

        /// <summary>
        /// True only between a successful Enter and the next Exit; Update, LateUpdate,
        /// TriggerAttack and the hit coroutine all stop early while it is false.
        /// </summary>
        public bool Active { get; private set; }
        public string Species => _species;

        /// <summary>
        /// Float parameters that Update writes on the puppet Animator each frame.
        /// </summary>
        private const string ForwardSpeedParam = "forward_speed";
        private const string SidewaySpeedParam = "sideway_speed";
        private const string TurnSpeedParam = "turn_speed";

        private Player _player;
        private string _species;
        private GameObject _model;
        private Animator _modelAnimator;
        /// <summary>
        /// The player's own Animator, disabled while shaped and turned back on by Exit.
        /// </summary>
        private Animator _playerAnimator;
        /// <summary>
        /// Yaw from the previous Update, used to turn a change in heading into a turn rate in
        /// degrees per second.
        /// </summary>
        private float _lastYaw;
        /// <summary>
        /// Only the renderers that were enabled when Enter ran, so Exit turns back on exactly those
        /// and leaves renderers that were already off alone.
        /// </summary>
        private readonly List<Renderer> _hiddenRenderers = new List<Renderer>();
        /// <summary>
        /// Items that UnequipAllGear took off, kept in order so ReequipStoredGear can put them
        /// back.
        /// </summary>
        private readonly List<ItemDrop.ItemData> _unequippedItems = new List<ItemDrop.ItemData>();

        /// <summary>
        /// Current health captured in Enter before the creature stats are applied; Exit restores it
        /// with a floor of 1.
        /// </summary>
        private float _healthBeforeShape;
        private float _maxHealthBeforeShape;
        /// <summary>
        /// Set only when a CreatureStatsTable entry was applied, so RestorePlayerStats does nothing
        /// for species with no entry.
        /// </summary>
        private bool _statsApplied;
        private SE_WildShapeForm _resistanceEffect;

        /// <summary>
        /// Seal form adds 2.5 to swim depth and multiplies swim speed by 1.6; for example a swim
        /// speed of 2 becomes 3.2 and goes back to 2 on Exit.
        /// </summary>
        private const float SealSwimDepthBonus = 2.5f;
        private const float SealSwimSpeedMultiplier = 1.6f;
        private float _swimDepthBeforeShape;
        private float _swimSpeedBeforeShape;
        private bool _swimStatsApplied;

        /// <summary>
        /// Local pose of the puppet's Animator transform right after setup; LateUpdate snaps back
        /// to it whenever animation moves the transform.
        /// </summary>
        private Vector3 _animRestPos;
        private Quaternion _animRestRot = Quaternion.identity;

        /// <summary>
        /// Non-null only while the player's capsule is resized; it is the marker RestoreCollider
        /// checks before writing the original size back.
        /// </summary>
        private CapsuleCollider _resizedCollider;
        private float _origRadius;
        private float _origHeight;
        private Vector3 _origCenter;

        /// <summary>
        /// Species reported by SpeciesCanFly.
        /// </summary>
        private static readonly HashSet<string> FlyingSpecies = new HashSet<string>
        {
            "gull", "crow", "bat", "volture", "stirge", "airelemental"
        };

        /// <summary>
        /// Species whose Enter clears the alert state and target of every AI within DeAggroRadius.
        /// </summary>
        private static readonly HashSet<string> InstantDeAggroSpecies = new HashSet<string>
        {
            "gull", "crow"
        };

        /// <summary>
        /// Radius in metres of the Physics.OverlapSphere sweep in ClearNearbyAggro.
        /// </summary>
        private const float DeAggroRadius = 30f;

        /// <summary>
        /// Substrings of clip names that mark an idle variant; such clips are redirected to the
        /// plain idle by NeutralizeIdleFlourishes. All entries are lowercase because clip names are
        /// lowercased before matching.
        /// </summary>
        private static readonly string[] IdleFlourishKeywords = { "howl", "hawl", "shake", "look", "sniff", "alert", "consume", "graze", "ruminate", "taunt", "drink", "eat" };
        /// <summary>
        /// Substrings that protect a clip from redirection even if its name also contains "idle" or
        /// a flourish keyword, so movement and attack clips keep playing.
        /// </summary>
        private static readonly string[] IdleFlourishExcludeKeywords = new[]
        {
            "walk", "run", "jog", "turn", "swim", "jump", "attack", "bite", "claw", "gore", "slam",
            "swipe", "charge", "peck", "stomp", "kick", "horn", "combo", "throw", "pounce", "headbutt",
            "hoof", "stagger", "wake", "sleep"
        };

        /// <summary>
        /// Light attacks per species, played in a repeating cycle by TriggerAttack; for example
        /// wolf goes attack1, attack2, attack3, attack1. Species missing here and from HeavyAttack
        /// cannot attack.
        /// </summary>
        private static readonly Dictionary<string, AttackMove[]> LightAttacks = new Dictionary<string, AttackMove[]>
        {
            { "boar", new[] { new AttackMove("base_attack0", 0.37f, 1.4f, 10f, 0f, 0f, 0f, 0f, 2f, 1f),
                              new AttackMove("base_attack1", 0.37f, 1.4f, 10f, 0f, 0f, 0f, 0f, 2f, 1f),
                              new AttackMove("base_attack2", 0.37f, 1.4f, 10f, 0f, 0f, 0f, 0f, 2f, 1f),
                              new AttackMove("base_attack3", 0.37f, 1.4f, 10f, 0f, 0f, 0f, 0f, 2f, 1f) } },
            { "bear", new[] { new AttackMove("attack_bite", 0.759f, 1.98f, 0f, 0f, 55f, 0f, 0f, 2.2f, 1.1f),
                              new AttackMove("attack_claws", 1.01f, 2.48f, 0f, 50f, 0f, 40f, 0f, 2.2f, 1.1f),
                              new AttackMove("attack_swipe_l", 0.779f, 2.48f, 0f, 25f, 0f, 40f, 0f, 2.2f, 1.2f),
                              new AttackMove("attack_swipe_r", 0.779f, 2.48f, 0f, 25f, 0f, 40f, 0f, 2.2f, 1.2f) } },
            { "wolf", new[] { new AttackMove("attack1", 0.47f, 1.35f, 0f, 70f, 0f, 0f, 0f, 1.8f, 0.9f),
                              new AttackMove("attack2", 0.47f, 1.35f, 0f, 70f, 0f, 0f, 0f, 1.8f, 0.9f),
                              new AttackMove("attack3", 0.47f, 1.35f, 0f, 70f, 0f, 0f, 0f, 1.8f, 0.9f) } },
            { "lox", new[] { new AttackMove("attack_bite", 0.727f, 2.15f, 0f, 130f, 0f, 0f, 0f, 3.5f, 2.0f) } },
            { "moose", new[] { new AttackMove("attack_horn", 1.28f, 2.82f, 0f, 160f, 0f, 0f, 0f, 3.0f, 1.8f),
                               new AttackMove("attack_hooves", 1.072f, 2.48f, 150f, 0f, 0f, 0f, 0f, 3.0f, 2.0f) } },
            { "asksvin", new[] { new AttackMove("attack_bite", 0.775f, 1.82f, 75f, 75f, 0f, 50f, 50f, 2.4f, 1.2f),
                                 new AttackMove("attack_headbutt", 1.04f, 2.15f, 120f, 0f, 0f, 100f, 100f, 2.4f, 1.3f) } },
            { "neck", new[] { new AttackMove("attack", 0.664f, 1.32f, 0f, 6f, 0f, 0f, 0f, 1.2f, 0.6f) } },
            { "bat", new[] { new AttackMove("attack", 0.223f, 1.19f, 0f, 20f, 0f, 0f, 0f, 1.5f, 0.5f) } },
            { "volture", new[] { new AttackMove("attack_talons", 0.936f, 1.82f, 0f, 110f, 0f, 0f, 0f, 1.5f, 0.6f) } },
            { "giantrat", new[] { new AttackMove("attack", 0.45f, 1.15f, 0f, 0f, 12f, 0f, 0f, 1.3f, 0.7f) } },
            { "giantfrog", new[] { new AttackMove("attack", 0.45f, 1.25f, 0f, 0f, 18f, 0f, 0f, 1.9f, 0.8f) } },
            { "giantsnake", new[] { new AttackMove("attack", 0.45f, 1.2f, 0f, 0f, 14f, 0f, 0f, 1.7f, 0.7f) } },
            { "giantspider", new[] { new AttackMove("attack", 0.45f, 1.3f, 0f, 0f, 45f, 0f, 0f, 2.1f, 1.0f) } },
            { "stirge", new[] { new AttackMove("attack", 0.45f, 1.1f, 0f, 0f, 12f, 0f, 0f, 1.3f, 0.6f) } },
            { "airelemental", new[] { new AttackMove("attack", 0.4f, 1.3f, 60f, 0f, 0f, 20f, 0f, 2.5f, 1.6f) } },
            { "owlbear", new[] { new AttackMove("attack_bite", 0.759f, 1.98f, 0f, 0f, 60f, 0f, 0f, 2.2f, 1.1f),
                                 new AttackMove("attack_claws", 1.01f, 2.48f, 0f, 60f, 0f, 40f, 0f, 2.2f, 1.1f),
                                 new AttackMove("attack_swipe_l", 0.779f, 2.48f, 0f, 35f, 0f, 40f, 0f, 2.2f, 1.2f),
                                 new AttackMove("attack_swipe_r", 0.779f, 2.48f, 0f, 35f, 0f, 40f, 0f, 2.2f, 1.2f) } },
        };

        /// <summary>
        /// One heavy move per species, used when TriggerAttack is called with secondary true.
        /// Species without an entry fall back to their light cycle. The airelemental entry has
        /// Reach 0.5 and Radius 4, so its sphere sits almost on the player and covers everything
        /// around it.
        /// </summary>
        private static readonly Dictionary<string, AttackMove> HeavyAttack = new Dictionary<string, AttackMove>
        {
            { "bear", new AttackMove("attack_slam", 1.259f, 2.48f, 50f, 0f, 0f, 40f, 40f, 2.6f, 1.5f) },
            { "lox", new AttackMove("attack_stomp", 1.369f, 2.32f, 120f, 0f, 0f, 100f, 100f, 3.5f, 2.2f) },
            { "moose", new AttackMove("attack_horn_sweep", 2.036f, 4.48f, 0f, 145f, 0f, 0f, 0f, 3.2f, 2.5f) },
            { "asksvin", new AttackMove("attack_pounce", 1.614f, 3.15f, 150f, 0f, 0f, 50f, 100f, 4.0f, 1.5f) },
            { "neck", new AttackMove("throw", 0.847f, 2.35f, 10f, 0f, 0f, 0f, 0f, 15f, 0.3f, true, 12f, 4f) },
            { "airelemental", new AttackMove("attack", 0.4f, 3f, 45f, 0f, 0f, 30f, 0f, 0.5f, 4f) },
            { "owlbear", new AttackMove("attack_slam", 1.259f, 2.48f, 60f, 0f, 0f, 40f, 40f, 2.6f, 1.5f) },
        };

        /// <summary>
        /// Health and damage modifiers per species, handed to SE_WildShapeForm by
        /// ApplyCreatureStats. The player's max and current health are both set to the first value,
        /// so a wolf form always starts at 80 of 80.
        /// </summary>
        private static readonly Dictionary<string, CreatureStats> CreatureStatsTable = new Dictionary<string, CreatureStats>
        {
            { "boar", new CreatureStats(10f, HitData.DamageModifier.Normal, HitData.DamageModifier.Normal, HitData.DamageModifier.Normal, HitData.DamageModifier.Normal, HitData.DamageModifier.Normal, HitData.DamageModifier.Normal, HitData.DamageModifier.Normal) },
            { "bear", new CreatureStats(800f,
                HitData.DamageModifier.Resistant, HitData.DamageModifier.Normal, HitData.DamageModifier.Resistant, HitData.DamageModifier.Weak,
                HitData.DamageModifier.Resistant, HitData.DamageModifier.Normal, HitData.DamageModifier.Normal) },
            { "wolf", new CreatureStats(80f, HitData.DamageModifier.Normal, HitData.DamageModifier.Normal, HitData.DamageModifier.Normal, HitData.DamageModifier.Normal, HitData.DamageModifier.Normal, HitData.DamageModifier.Normal, HitData.DamageModifier.Normal) },
            { "lox", new CreatureStats(1000f,
                HitData.DamageModifier.Resistant, HitData.DamageModifier.Resistant, HitData.DamageModifier.Normal, HitData.DamageModifier.Weak,
                HitData.DamageModifier.Resistant, HitData.DamageModifier.Normal, HitData.DamageModifier.Normal) },
            { "moose", new CreatureStats(1000f,
                HitData.DamageModifier.Resistant, HitData.DamageModifier.Resistant, HitData.DamageModifier.Normal, HitData.DamageModifier.Weak,
                HitData.DamageModifier.Resistant, HitData.DamageModifier.Normal, HitData.DamageModifier.Normal) },
            { "asksvin", new CreatureStats(800f,
                HitData.DamageModifier.Normal, HitData.DamageModifier.Normal, HitData.DamageModifier.Normal, HitData.DamageModifier.Resistant,
                HitData.DamageModifier.Normal, HitData.DamageModifier.Normal, HitData.DamageModifier.Resistant) },
            { "deer", new CreatureStats(10f, HitData.DamageModifier.Normal, HitData.DamageModifier.Normal, HitData.DamageModifier.Normal, HitData.DamageModifier.Normal, HitData.DamageModifier.Normal, HitData.DamageModifier.Normal, HitData.DamageModifier.Normal) },
            { "neck", new CreatureStats(5f, HitData.DamageModifier.Normal, HitData.DamageModifier.Normal, HitData.DamageModifier.Normal, HitData.DamageModifier.Weak,
                HitData.DamageModifier.Normal, HitData.DamageModifier.Normal, HitData.DamageModifier.Resistant) },
            { "gull", new CreatureStats(1f, HitData.DamageModifier.Normal, HitData.DamageModifier.Normal, HitData.DamageModifier.Normal, HitData.DamageModifier.Normal, HitData.DamageModifier.Normal, HitData.DamageModifier.Normal, HitData.DamageModifier.Normal) },
            { "crow", new CreatureStats(1f, HitData.DamageModifier.Normal, HitData.DamageModifier.Normal, HitData.DamageModifier.Normal, HitData.DamageModifier.Normal, HitData.DamageModifier.Normal, HitData.DamageModifier.Normal, HitData.DamageModifier.Normal) },
            { "bat", new CreatureStats(10f,
                HitData.DamageModifier.Resistant, HitData.DamageModifier.Resistant, HitData.DamageModifier.Resistant, HitData.DamageModifier.Weak,
                HitData.DamageModifier.Immune, HitData.DamageModifier.Normal, HitData.DamageModifier.Immune, HitData.DamageModifier.Weak) },
            { "volture", new CreatureStats(200f, HitData.DamageModifier.Normal, HitData.DamageModifier.Normal, HitData.DamageModifier.Normal, HitData.DamageModifier.Normal,
                HitData.DamageModifier.Weak, HitData.DamageModifier.Normal, HitData.DamageModifier.Immune, HitData.DamageModifier.Normal) },
            { "fish", new CreatureStats(1f, HitData.DamageModifier.Normal, HitData.DamageModifier.Normal, HitData.DamageModifier.Normal, HitData.DamageModifier.Normal, HitData.DamageModifier.Normal, HitData.DamageModifier.Normal, HitData.DamageModifier.Normal) },
            { "seal", new CreatureStats(400f, HitData.DamageModifier.Normal, HitData.DamageModifier.Normal, HitData.DamageModifier.Normal, HitData.DamageModifier.Weak,
                HitData.DamageModifier.Normal, HitData.DamageModifier.Normal, HitData.DamageModifier.Normal) },
            { "giantrat", new CreatureStats(20f, HitData.DamageModifier.Normal, HitData.DamageModifier.Normal, HitData.DamageModifier.Normal, HitData.DamageModifier.Normal, HitData.DamageModifier.Normal, HitData.DamageModifier.Normal, HitData.DamageModifier.Normal) },
            { "giantfrog", new CreatureStats(30f, HitData.DamageModifier.Normal, HitData.DamageModifier.Normal, HitData.DamageModifier.Normal, HitData.DamageModifier.Normal, HitData.DamageModifier.Normal, HitData.DamageModifier.Normal, HitData.DamageModifier.Resistant) },
            { "giantsnake", new CreatureStats(22f, HitData.DamageModifier.Normal, HitData.DamageModifier.Normal, HitData.DamageModifier.Normal, HitData.DamageModifier.Normal,
                HitData.DamageModifier.Weak, HitData.DamageModifier.Normal, HitData.DamageModifier.Resistant) },
            { "giantspider", new CreatureStats(280f, HitData.DamageModifier.Normal, HitData.DamageModifier.Normal, HitData.DamageModifier.Normal, HitData.DamageModifier.Weak,
                HitData.DamageModifier.Normal, HitData.DamageModifier.Normal, HitData.DamageModifier.Resistant) },
            { "stirge", new CreatureStats(12f, HitData.DamageModifier.Normal, HitData.DamageModifier.Normal, HitData.DamageModifier.Normal, HitData.DamageModifier.Normal, HitData.DamageModifier.Normal, HitData.DamageModifier.Normal, HitData.DamageModifier.Normal, HitData.DamageModifier.Normal) },
            { "airelemental", new CreatureStats(350f,
                HitData.DamageModifier.Resistant, HitData.DamageModifier.Resistant, HitData.DamageModifier.Resistant, HitData.DamageModifier.Normal,
                HitData.DamageModifier.Normal, HitData.DamageModifier.Resistant, HitData.DamageModifier.Immune) },
            { "owlbear", new CreatureStats(300f, HitData.DamageModifier.Resistant, HitData.DamageModifier.Normal, HitData.DamageModifier.Resistant, HitData.DamageModifier.Weak,
                HitData.DamageModifier.Resistant, HitData.DamageModifier.Normal, HitData.DamageModifier.Normal) },
        };

        private void Awake()
        {
            // Cached once; Enter fetches it again if this is still null.
            _player = GetComponent<Player>();
        }

        /// <summary>
        /// Runs after animation each frame and resets any movement the clip gave the puppet's
        /// transforms. This keeps the creature centred on the player capsule even with root motion
        /// off.
        /// </summary>
        private void LateUpdate()
        {
            if (!Active || _model == null || _modelAnimator == null) return;
            var anim = _modelAnimator.transform;
            // When the Animator sits on the puppet root there is no separate rest pose, so the
            // root is simply zeroed under the player.
            if (anim == _model.transform)
            {
                anim.localPosition = Vector3.zero;
                anim.localRotation = Quaternion.identity;
                return;
            }
            // A sqrMagnitude above 0.0001 means more than 0.01 units of offset; the 0.1 degree
            // angle limit avoids rewriting the transform for tiny float noise.
            if ((anim.localPosition - _animRestPos).sqrMagnitude > 0.0001f) anim.localPosition = _animRestPos;
            if (Quaternion.Angle(anim.localRotation, _animRestRot) > 0.1f) anim.localRotation = _animRestRot;
            if (_model.transform.localPosition.sqrMagnitude > 0.0001f) _model.transform.localPosition = Vector3.zero;
        }

        /// <summary>
        /// Distance in world units between the animated transform and the player, or 0 when nothing
        /// is shaped; it measures how far the puppet has separated from the player.
        /// </summary>
        public float ModelDrift
        {
            get
            {
                if (_model == null || _player == null) return 0f;
                Vector3 modelPos = _modelAnimator != null ? _modelAnimator.transform.position : _model.transform.position;
                return (modelPos - _player.transform.position).magnitude;
            }
        }

        private void Update()
        {
            if (!Active) return;

            // The shape is driven only for the local player; any other owner, or a destroyed
            // player, drops the form at once.
            if (_player == null || _player != Player.m_localPlayer)
            {
                Exit();
                return;
            }

            // Reverts if none of the three grants still applies, or if the player is dead even
            // while a grant holds.
            if (!Race.IsFairy(_player) && !FairyClassAbilities.ClassGrantsWildShape(_player) && !FefTransmuter.ShapechangerHolds(_player) || _player.IsDead())
            {
                Exit();
                return;
            }
            if (_modelAnimator == null) return;
            var body = _player.m_body;
            Vector3 worldVelocity = body != null ? body.linearVelocity : Vector3.zero;
            // Velocity is converted to player-local space, so z is forward speed and x is sideways
            // speed, which is what the Animator parameters expect.
            Vector3 localVelocity = _player.transform.InverseTransformDirection(worldVelocity);
            _modelAnimator.SetFloat(ForwardSpeedParam, localVelocity.z);
            _modelAnimator.SetFloat(SidewaySpeedParam, localVelocity.x);
            float yaw = _player.transform.eulerAngles.y;
            // DeltaAngle wraps across 0/360; turning from 350 to 10 degrees gives +20, and at a
            // 0.02 second frame that is 1000 degrees per second. The 0.0001 floor avoids dividing
            // by a zero deltaTime.
            float turnRate = Mathf.DeltaAngle(_lastYaw, yaw) / Mathf.Max(Time.deltaTime, 0.0001f);
            _modelAnimator.SetFloat(TurnSpeedParam, turnRate);
            _lastYaw = yaw;
        }

        public bool SpeciesCanFly => _species != null && FlyingSpecies.Contains(_species);
        public bool GetsInstantDeAggro => _species != null && InstantDeAggroSpecies.Contains(_species);

        /// <summary>
        /// Shapes the player into the given species. Any current form is exited before new state is
        /// captured, and any exception during setup reverts through Exit, so a half-built form is
        /// not left in place.
        /// </summary>
        public void Enter(string species)
        {
            if (_player == null) _player = GetComponent<Player>();
            if (_player == null) return;

            // Species names are lowercased, and every table and species check after this uses the
            // lowercase key.
            string key = species?.ToLowerInvariant();
            if (!WildShapeDiagnostics.IsKnownSpecies(key))
            {
                Console.instance?.Print(FefLoc.L($"wildshapetest: unknown species \"{species}\"."));
                return;
            }

            // Exiting first restores the previous form's health and stats, so the
            // _healthBeforeShape captured below is the player's normal value and not the old
            // creature's.
            if (Active) Exit();

            var template = WildShapeDiagnostics.GetTemplate(key);
            if (template == null)
            {
                Console.instance?.Print(FefLoc.L($"wildshapetest: couldn't get a {key} template - run \"wildshapedebug {key}\" first, it'll report the exact clone failure reason."));
                return;
            }

            try
            {
                _species = key;
                // A new form always starts its light attack cycle at the first move.
                _lightAttackIndex = 0;
                _healthBeforeShape = _player.GetHealth();
                ApplyCreatureStats(key);

                // The collider is resized only for the local player, since it changes that
                // player's physics.
                if (_player == Player.m_localPlayer)
                    ResizeColliderForShape(template);

                _playerAnimator = _player.GetComponentInChildren<Animator>(true);
                if (_playerAnimator != null) _playerAnimator.enabled = false;

                // Renderers are collected before the puppet is spawned and parented, so the
                // puppet's own renderers are never hidden.
                _hiddenRenderers.Clear();
                foreach (var r in _player.GetComponentsInChildren<Renderer>(true))
                {
                    if (r == null || !r.enabled) continue;
                    _hiddenRenderers.Add(r);
                    r.enabled = false;
                }

                UnequipAllGear();

                // The puppet is spawned at the player's pose, then parented with
                // worldPositionStays false and zeroed so it sits exactly on the player's origin.
                _model = NoNetSpawn.Spawn(template, _player.transform.position, _player.transform.rotation);
                _model.SetActive(true);
                _model.name = key + "_WildShapePuppet";
                _model.transform.SetParent(_player.transform, false);
                _model.transform.localPosition = Vector3.zero;
                _model.transform.localRotation = Quaternion.identity;

                StripBrainComponents(_model);
                SilenceLoopingAudio(_model);
                // Searched in children, including inactive ones, because many creature prefabs
                // keep the Animator on a child object.
                _modelAnimator = _model.GetComponentInChildren<Animator>(true);
                if (_modelAnimator == null)
                {
                    Logger.LogWarning("WildShapeVisual.Enter: puppet model has no Animator anywhere on it - locomotion has nothing to drive. Reverting.");
                    Exit();
                    return;
                }

                if (key == "gull" || key == "crow") FixGullCrowRig(_model, _modelAnimator);
                NeutralizeIdleFlourishes(_modelAnimator);
                // Root motion is turned off so animation clips cannot move the puppet; locomotion
                // comes only from the player body.
                _modelAnimator.applyRootMotion = false;

                // The rest pose is recorded after rig fixes and override setup, so LateUpdate
                // snaps back to the prepared pose.
                _animRestPos = _modelAnimator.transform.localPosition;
                _animRestRot = _modelAnimator.transform.localRotation;

                FefWildShapeForms.AfterPrepare(_model, key);

                // Seeds the turn-rate tracker so the first Update does not see a large jump in
                // heading.
                _lastYaw = _player.transform.eulerAngles.y;
                Active = true;
                WildShapeSync.PublishSpecies(_player, key);

                // Runs after Active is set, since GetsInstantDeAggro depends only on _species,
                // which is already assigned.
                if (GetsInstantDeAggro)
                    ClearNearbyAggro(_player.transform.position);

                Console.instance?.Print(FefLoc.L($"wildshapetest: shifted into {key} form - Phase 1 visual-only prototype (no attacks, no stat changes, no control handoff yet). \"wildshapetest off\" to revert."));
            }
            catch (Exception ex)
            {
                Logger.LogWarning($"WildShapeVisual.Enter: exception, reverting to be safe: {ex}");
                Exit();
            }
        }

        /// <summary>
        /// Undoes everything Enter may have done and is safe to call when nothing is active; each
        /// restore step checks its own marker. It also runs from Update, from RevertFromLethalHit
        /// and from Enter's failure paths.
        /// </summary>
        public void Exit()
        {
            // Stops pending hit coroutines, so an attack started in the form cannot deal damage
            // after reverting.
            StopAllCoroutines();

            if (_playerAnimator != null)
            {
                _playerAnimator.enabled = true;
                _playerAnimator = null;
            }
            foreach (var r in _hiddenRenderers)
            {
                if (r != null) r.enabled = true;
            }
            _hiddenRenderers.Clear();

            // Gear is re-equipped and stats restored before the puppet is destroyed; the order
            // among these restores does not depend on the puppet.
            ReequipStoredGear();
            RestorePlayerStats();
            RestoreCollider();

            if (_model != null) Destroy(_model);
            _model = null;
            _modelAnimator = null;
            _species = null;
            // Active is read before clearing so that species sync and the console message happen
            // only when a form was actually live, not on failure cleanups.
            bool wasActive = Active;
            Active = false;

            if (wasActive)
                WildShapeSync.PublishSpecies(_player, "");

            if (wasActive)
                Console.instance?.Print(FefLoc.L("wildshapetest: reverted to your normal form."));
        }

        /// <summary>
        /// Used in place of death: Exit restores health to at least 1, so the fatal hit leaves the
        /// player alive in normal form.
        /// </summary>
        public void RevertFromLethalHit()
        {
            Exit();
            Console.instance?.Print(FefLoc.L("wildshapetest: took a fatal hit while shaped - reverted to your normal form instead of dying."));
        }

        private void ApplyCreatureStats(string key)
        {
            // Species with no stats entry keep the player's own health and resistances, and
            // _statsApplied stays false.
            if (!CreatureStatsTable.TryGetValue(key, out var stats)) return;

            _maxHealthBeforeShape = _player.GetMaxHealth();

            // Max health is set before current health, so the player starts the form at full
            // creature health.
            _player.SetMaxHealth(stats.Health, true);
            _player.SetHealth(stats.Health);

            _resistanceEffect = ScriptableObject.CreateInstance<SE_WildShapeForm>();
            _resistanceEffect.name = "SE_WildShapeForm_" + key;
            _resistanceEffect.m_name = FefLoc.L("Wild Shape");
            // A duration of 999999 seconds keeps the effect on for the whole form;
            // RestorePlayerStats removes it explicitly.
            _resistanceEffect.m_ttl = 999999f;
            _resistanceEffect.Stats = stats;
            _resistanceEffect.Species = key;
            // The status effect carries the resistances, and Species lets it find the species'
            // stats row.
            _player.GetSEMan().AddStatusEffect(_resistanceEffect, true, 0, 0f, -1);
            _statsApplied = true;

            if (key == "seal")
            {
                _swimDepthBeforeShape = _player.m_swimDepth;
                _swimSpeedBeforeShape = _player.m_swimSpeed;
                _player.m_swimDepth = _swimDepthBeforeShape + SealSwimDepthBonus;
                _player.m_swimSpeed = _swimSpeedBeforeShape * SealSwimSpeedMultiplier;
                _swimStatsApplied = true;
            }
        }

        /// <summary>
        /// Reverses ApplyCreatureStats. Max health goes back before current health, and current
        /// health is floored at 1, so entering a form at 0.4 health comes back at 1.
        /// </summary>
        private void RestorePlayerStats()
        {
            if (!_statsApplied) return;
            if (_resistanceEffect != null)
            {
                // Null-conditional calls let this run during teardown when the player or its
                // status manager is gone.
                _player?.GetSEMan()?.RemoveStatusEffect(_resistanceEffect, true);
                _resistanceEffect = null;
            }
            if (_player != null)
            {
                _player.SetMaxHealth(_maxHealthBeforeShape, true);
                _player.SetHealth(Mathf.Max(_healthBeforeShape, 1f));
            }
            _statsApplied = false;

            // Swim values are restored only if the seal branch stored them, so other species never
            // overwrite swim stats with zeros.
            if (_swimStatsApplied && _player != null)
            {
                _player.m_swimDepth = _swimDepthBeforeShape;
                _player.m_swimSpeed = _swimSpeedBeforeShape;
                _swimStatsApplied = false;
            }
        }

        /// <summary>
        /// Takes off every equipped item and remembers it. Items are gathered into a separate list
        /// first, then unequipped, so the inventory listing is not walked while items change state.
        /// </summary>
        private void UnequipAllGear()
        {
            _unequippedItems.Clear();
            var inventory = _player.GetInventory();
            if (inventory == null) return;

            var equipped = new List<ItemDrop.ItemData>();
            foreach (var item in inventory.GetAllItems())
            {
                if (item != null && item.m_equipped) equipped.Add(item);
            }

            foreach (var item in equipped)
            {
                _player.UnequipItem(item, false);
                _unequippedItems.Add(item);
            }
        }

        /// <summary>
        /// Re-equips remembered items that are still in the inventory; items dropped or used up
        /// while shaped are skipped. The list is cleared afterwards either way.
        /// </summary>
        private void ReequipStoredGear()
        {
            if (_unequippedItems.Count == 0) return;
            var inventory = _player.GetInventory();
            foreach (var item in _unequippedItems)
            {
                if (item == null) continue;
                if (inventory != null && !inventory.ContainsItem(item)) continue;
                _player.EquipItem(item, false);
            }
            _unequippedItems.Clear();
        }

        /// <summary>
        /// Runs the same puppet cleanup as Enter on a model owned by other code, returning its
        /// Animator. It returns null when there is none, and the stripping already done stays in
        /// place. It does not touch root motion or record a rest pose.
        /// </summary>
        internal static Animator PreparePuppet(GameObject model, string key)
        {
            StripBrainComponents(model);
            SilenceLoopingAudio(model);
            var animator = model.GetComponentInChildren<Animator>(true);
            if (animator == null) return null;
            if (key == "gull" || key == "crow") FixGullCrowRig(model, animator);
            NeutralizeIdleFlourishes(animator);
            FefWildShapeForms.AfterPrepare(model, key);
            return animator;
        }

        /// <summary>
        /// Keeps the puppet drawn and animated at all times: animators run even when offscreen,
        /// skinned meshes keep updating their bounds, and LOD groups stay on the most detailed
        /// level.
        /// </summary>
        private static void MakeRenderRobust(GameObject root)
        {
            foreach (var animator in root.GetComponentsInChildren<Animator>(true))
            {
                if (animator == null) continue;
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            }
            foreach (var smr in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (smr == null) continue;
                smr.updateWhenOffscreen = true;
            }
            foreach (var lod in root.GetComponentsInChildren<LODGroup>(true))
            {
                if (lod == null) continue;
                lod.ForceLOD(0);
            }
        }

        /// <summary>
        /// Widens or shortens the player capsule toward the creature's size, within limits, and
        /// only if the new shape fits where the player stands. For example a template radius of 1.2
        /// at scale 1 clamps to 0.85, and the radius never drops below the player's own.
        /// </summary>
        private void ResizeColliderForShape(GameObject template)
        {
            var playerCapsule = _player != null ? _player.GetComponent<CapsuleCollider>() : null;
            var templateCapsule = template != null ? template.GetComponentInChildren<CapsuleCollider>(true) : null;
            if (playerCapsule == null || templateCapsule == null) return;

            // Only the x scale is read, floored at 0.01 so a zero-scale template cannot shrink the
            // capsule to nothing.
            float scale = Mathf.Max(template.transform.localScale.x, 0.01f);
            float targetRadius = Mathf.Clamp(templateCapsule.radius * scale, playerCapsule.radius, 0.85f);
            float targetHeight = Mathf.Clamp(templateCapsule.height * scale, playerCapsule.height * 0.8f, 2.4f);
            // If both clamped values equal the current ones, nothing changes and _resizedCollider
            // stays null.
            if (Mathf.Approximately(targetRadius, playerCapsule.radius) && Mathf.Approximately(targetHeight, playerCapsule.height)) return;

            Vector3 worldPos = _player.transform.position;
            Vector3 testTopPoint = worldPos + Vector3.up * (targetRadius + 0.05f);
            // The test capsule runs from radius+0.05 up to height minus radius, with the upper
            // point never below the lower, so a short, wide shape becomes a sphere test.
            Vector3 testBottomPoint = worldPos + Vector3.up * Mathf.Max(targetRadius + 0.05f, targetHeight - targetRadius);
            int mask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "vehicle");
            // If the larger capsule would overlap world geometry on these layers, the resize is
            // skipped, so the player is not pushed into walls or terrain. A radius factor of 0.95
            // allows for contact with the ground.
            if (Physics.CheckCapsule(testTopPoint, testBottomPoint, targetRadius * 0.95f, mask, QueryTriggerInteraction.Ignore)) return;

            _resizedCollider = playerCapsule;
            _origRadius = playerCapsule.radius;
            _origHeight = playerCapsule.height;
            _origCenter = playerCapsule.center;
            playerCapsule.radius = targetRadius;
            playerCapsule.height = targetHeight;
            // The centre is raised to half the new height, so the capsule's bottom stays at the
            // player's feet.
            playerCapsule.center = new Vector3(_origCenter.x, targetHeight * 0.5f, _origCenter.z);
        }

        /// <summary>
        /// Puts back the saved size only if ResizeColliderForShape actually changed it.
        /// </summary>
        private void RestoreCollider()
        {
            if (_resizedCollider == null) return;
            _resizedCollider.radius = _origRadius;
            _resizedCollider.height = _origHeight;
            _resizedCollider.center = _origCenter;
            _resizedCollider = null;
        }
        /// <summary>
        /// Turns a cloned creature into a passive puppet. Its AI, character logic, network sync,
        /// drops, breeding and taming are disabled. Its rigidbody is made kinematic, and all its
        /// colliders are turned off so it cannot push against the player's capsule.
        /// </summary>
        private static void StripBrainComponents(GameObject root)
        {
            MakeRenderRobust(root);
            DisableIfPresent<MonsterAI>(root);
            DisableIfPresent<AnimalAI>(root);
            // DisableIfPresent looks only on the root object; CharacterAnimEvent below is searched
            // in children as well.
            DisableIfPresent<Character>(root);
            DisableIfPresent<RandomFlyingBird>(root);
            DisableIfPresent<ZNetView>(root);
            DisableIfPresent<ZSyncTransform>(root);
            DisableIfPresent<ZSyncAnimation>(root);
            DisableIfPresent<FootStep>(root);
            DisableIfPresent<CharacterDrop>(root);
            DisableIfPresent<LevelEffects>(root);
            DisableIfPresent<MovementDamage>(root);
            DisableIfPresent<Procreation>(root);
            DisableIfPresent<Tameable>(root);

            var charAnimEvent = root.GetComponentInChildren<CharacterAnimEvent>(true);
            if (charAnimEvent != null) charAnimEvent.enabled = false;

            var rb = root.GetComponent<Rigidbody>();
            if (rb != null)
            {
                rb.isKinematic = true;
                rb.useGravity = false;
            }
            foreach (var col in root.GetComponentsInChildren<Collider>(true))
            {
                col.enabled = false;
            }
        }

        /// <summary>
        /// Disables a component of type T on the root object only, if present; children are not
        /// searched.
        /// </summary>
        private static void DisableIfPresent<T>(GameObject root) where T : Behaviour
        {
            var c = root.GetComponent<T>();
            if (c != null) c.enabled = false;
        }

        /// <summary>
        /// Only looping sources are stopped and disabled, so one-shot sounds from attack animations
        /// can still play.
        /// </summary>
        private static void SilenceLoopingAudio(GameObject root)
        {
            foreach (var src in root.GetComponentsInChildren<AudioSource>(true))
            {
                if (src == null || !src.loop) continue;
                src.Stop();
                src.playOnAwake = false;
                src.enabled = false;
            }
        }

        /// <summary>
        /// Hides any object named crow_sitting and, if the controller declares a bool parameter
        /// named flapping, sets it true. The parameter is checked first, so controllers without it
        /// are left untouched.
        /// </summary>
        private static void FixGullCrowRig(GameObject model, Animator animator)
        {
            foreach (var tr in model.GetComponentsInChildren<Transform>(true))
            {
                if (tr.gameObject.name == "crow_sitting") tr.gameObject.SetActive(false);
            }

            if (animator == null) return;
            foreach (var param in animator.parameters)
            {
                if (param.type == AnimatorControllerParameterType.Bool && param.name == "flapping")
                {
                    animator.SetBool("flapping", true);
                    return;
                }
            }
        }

        /// <summary>
        /// Calls the non-public BaseAI.SetAlerted(false) through reflection on every AI in range,
        /// then clears its target field. If the method cannot be resolved the sweep is skipped with
        /// a warning.
        /// </summary>
        private static void ClearNearbyAggro(Vector3 center)
        {
            System.Reflection.MethodInfo setAlerted;
            try
            {
                setAlerted = typeof(BaseAI).GetMethod("SetAlerted", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            }
            catch (Exception ex)
            {
                Logger.LogWarning($"WildShapeVisual.ClearNearbyAggro: couldn't resolve BaseAI.SetAlerted via reflection: {ex.Message}");
                return;
            }
            if (setAlerted == null)
            {
                Logger.LogWarning("WildShapeVisual.ClearNearbyAggro: BaseAI.SetAlerted not found - skipping de-aggro sweep.");
                return;
            }

            // Several colliders can belong to one AI, so the visited set ensures each AI is reset
            // only once.
            var visited = new HashSet<BaseAI>();
            foreach (var col in Physics.OverlapSphere(center, DeAggroRadius))
            {
                var ai = col.GetComponentInParent<BaseAI>();
                if (ai == null || !visited.Add(ai)) continue;
                try
                {
                    setAlerted.Invoke(ai, new object[] { false });
                    System.Reflection.FieldInfo targetField = null;
                    // MonsterAI and AnimalAI keep their targets in differently named fields, so
                    // the field is chosen by the AI's runtime type.
                    if (ai is MonsterAI) targetField = typeof(MonsterAI).GetField("m_targetCreature", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    else if (ai is AnimalAI) targetField = typeof(AnimalAI).GetField("m_target", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    targetField?.SetValue(ai, null);
                }
                catch (Exception ex)
                {
                    // A failure on one AI is logged and the sweep moves on to the rest.
                    Logger.LogWarning($"WildShapeVisual.ClearNearbyAggro: de-aggro failed on {ai.name}: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Replaces idle-variant clips (howls, sniffs, grazing and similar) with the plain idle
        /// clip through an AnimatorOverrideController, so the puppet stands still when the player
        /// is idle.
        /// </summary>
        private static void NeutralizeIdleFlourishes(Animator animator)
        {
            if (animator == null) return;
            var controller = animator.runtimeAnimatorController;
            if (controller == null) return;

            var clips = controller.animationClips;
            if (clips == null || clips.Length == 0) return;

            Logger.LogInfo($"[WildShape] NeutralizeIdleFlourishes: animator '{animator.name}', {clips.Length} clip(s): " +
                string.Join(", ", Array.ConvertAll(clips, c => c == null ? "<null>" : c.name)));

            // The plain idle is the shortest clip name containing "idle" and no exclude or
            // flourish keyword. For example, from Idle, Idle_sniff and idle2, Idle_sniff is
            // rejected by "sniff" and Idle wins by length.
            AnimationClip primaryIdle = null;
            foreach (var clip in clips)
            {
                if (clip == null) continue;
                var lower = clip.name.ToLowerInvariant();
                if (!lower.Contains("idle")) continue;
                if (ContainsAny(lower, IdleFlourishExcludeKeywords)) continue;
                if (ContainsAny(lower, IdleFlourishKeywords)) continue;
                if (primaryIdle == null || clip.name.Length < primaryIdle.name.Length)
                    primaryIdle = clip;
            }
            Logger.LogInfo($"[WildShape] NeutralizeIdleFlourishes: primaryIdle = {(primaryIdle == null ? "<none found>" : primaryIdle.name)}");
            if (primaryIdle == null) return;

            var overrideController = new AnimatorOverrideController(controller);
            var overrides = new List<KeyValuePair<AnimationClip, AnimationClip>>();
            overrideController.GetOverrides(overrides);

            var redirected = new List<string>();
            var skipped = new List<string>();
            bool changed = false;
            for (int i = 0; i < overrides.Count; i++)
            {
                var original = overrides[i].Key;
                // The chosen idle is never redirected to itself.
                if (original == null || original == primaryIdle) continue;
                var lower = original.name.ToLowerInvariant();
                // Exclude keywords are checked first, so a clip like idle_turn keeps playing even
                // though it contains "idle".
                if (ContainsAny(lower, IdleFlourishExcludeKeywords))
                {
                    skipped.Add(original.name + " (excluded)");
                    continue;
                }
                // A clip is redirected if its name contains "idle" or any flourish keyword; for
                // example Howl is redirected and Walk is left alone.
                if (!lower.Contains("idle") && !ContainsAny(lower, IdleFlourishKeywords))
                {
                    skipped.Add(original.name + " (no match)");
                    continue;
                }
                overrides[i] = new KeyValuePair<AnimationClip, AnimationClip>(original, primaryIdle);
                redirected.Add(original.name);
                changed = true;
            }
            Logger.LogInfo($"[WildShape] NeutralizeIdleFlourishes: redirected [{string.Join(", ", redirected)}]; left alone [{string.Join(", ", skipped)}]");
            // The controller is replaced only when at least one clip was redirected.
            if (!changed) return;

            overrideController.ApplyOverrides(overrides);
            animator.runtimeAnimatorController = overrideController;
        }

        /// <summary>
        /// Case-sensitive substring test; callers pass lowercased names and the keyword arrays are
        /// lowercase.
        /// </summary>
        private static bool ContainsAny(string haystack, string[] needles)
        {
            foreach (var n in needles)
            {
                if (haystack.Contains(n)) return true;
            }
            return false;
        }

        /// <summary>
        /// Position in the species' light cycle, taken modulo the array length at use; it is reset
        /// to 0 by Enter.
        /// </summary>
        private int _lightAttackIndex;
        /// <summary>
        /// Time.time before which TriggerAttack ignores input; one value gates light and heavy
        /// attacks together.
        /// </summary>
        private float _nextAttackAllowedTime;

        /// <summary>
        /// Starts one attack if the cooldown has passed. A heavy request with no HeavyAttack entry
        /// falls back to the next light move. With two moose light moves, successive calls play
        /// horn, hooves, horn.
        /// </summary>
        public void TriggerAttack(bool secondary)
        {
            if (!Active || _species == null || _modelAnimator == null) return;
            if (Time.time < _nextAttackAllowedTime) return;

            AttackMove move;
            if (secondary && HeavyAttack.TryGetValue(_species, out var heavy))
            {
                move = heavy;
            }
            else if (LightAttacks.TryGetValue(_species, out var lights) && lights.Length > 0)
            {
                move = lights[_lightAttackIndex % lights.Length];
                _lightAttackIndex++;
            }
            else
            {
                Console.instance?.Print(FefLoc.L($"wildshapetest: no attack data logged for \"{_species}\" yet."));
                return;
            }

            // The cooldown starts when the attack starts, not when it hits; a bear bite blocks
            // further attacks for 1.98 seconds.
            _nextAttackAllowedTime = Time.time + move.Cooldown;

            // The trigger is fired on the local puppet and also published, so other clients can
            // play the same animation.
            _modelAnimator.SetTrigger(move.Trigger);
            WildShapeSync.PublishAttack(_player, move.Trigger);
            StartCoroutine(AttackHitCoroutine(move));
        }

        /// <summary>
        /// Waits HitDelay, then hits everything in one overlap sphere once. It ends without effect
        /// if the form ended during the wait.
        /// </summary>
        private IEnumerator AttackHitCoroutine(AttackMove move)
        {
            yield return new WaitForSeconds(move.HitDelay);
            if (!Active || _player == null) yield break;

            if (move.IsProjectile)
            {
                FireProjectile(move);
                yield break;
            }

            Vector3 eye = _player.GetEyePoint();
            Vector3 look = _player.GetLookDir();
            // The sphere sits Reach metres along the look direction from the eye; a wolf attack
            // with Reach 1.8 and Radius 0.9 covers from 0.9 to 2.7 metres ahead.
            Vector3 overlapCenter = eye + look * move.Reach;

            // One target can own several colliders, so this set lets each target take damage only
            // once per swing.
            var hitTargets = new HashSet<IDestructible>();
            foreach (var col in Physics.OverlapSphere(overlapCenter, move.Radius))
            {
                if (WildShapeHitFilter.IsBuildingPiece(col)) continue;
                var target = col.GetComponentInParent<IDestructible>();
                if (target == null) continue;
                if (!WildShapeHitFilter.HasLineOfSight(eye, col, overlapCenter)) continue;

                var character = target as Character;
                // Players, including the attacker, tamed creatures and non-hostile summons are
                // never hit.
                if (character != null && (character == _player || character.IsPlayer())) continue;
                if (character != null && (character.IsTamed() || (FefSummons.IsSummon(character) && !FefSummons.IsHostile(character)))) continue;
                if (!hitTargets.Add(target)) continue;

                // Base damage comes from the move, and species extras from FefWildShapeForms add
                // poison and lightning on top.
                var hit = new HitData();
                SetTypedDamage(ref hit, move.Blunt, move.Slash, move.Pierce, move.Chop, move.Pickaxe);
                if (_species != null && FefWildShapeForms.ExtraDamage.TryGetValue(_species, out var extra))
                {
                    hit.m_damage.m_poison += extra.Poison;
                    hit.m_damage.m_lightning += extra.Lightning;
                    // Life steal heals from blunt, slash and pierce only, once per character hit.
                    // With a LifeSteal of 0.1, a 55-pierce bite heals 5.5 for each creature
                    // struck.
                    if (extra.LifeSteal > 0f && target is Character)
                        _player.Heal((move.Blunt + move.Slash + move.Pierce) * extra.LifeSteal, true);
                }
                hit.m_point = col.ClosestPoint(overlapCenter);
                hit.m_dir = look;
                // The attacker id is set only when the player has a valid network view.
                if (_player.m_nview != null && _player.m_nview.IsValid())
                    hit.m_attacker = _player.m_nview.GetZDO().m_uid;
                target.Damage(hit);
            }
        }

        private static void SetTypedDamage(ref HitData hit, float blunt, float slash, float pierce, float chop, float pickaxe)
        {
            hit.m_damage.m_blunt = blunt;
            hit.m_damage.m_slash = slash;
            hit.m_damage.m_pierce = pierce;
            hit.m_damage.m_chop = chop;
            hit.m_damage.m_pickaxe = pickaxe;
        }

        /// <summary>
        /// Throws a copy of the vanilla Stone prefab from half a metre in front of the eye along
        /// the look direction. The move's speed, lifetime, radius and blunt damage are passed to
        /// WildShapeThrownRock, and the throw is skipped if the prefab cannot be found.
        /// </summary>
        private void FireProjectile(AttackMove move)
        {
            var stonePrefab = PrefabManager.Instance.GetPrefab("Stone");
            if (stonePrefab == null)
            {
                Logger.LogWarning("WildShapeVisual.FireProjectile: couldn't find vanilla \"Stone\" prefab - skipping this throw.");
                return;
            }

            Vector3 eye = _player.GetEyePoint();
            Vector3 look = _player.GetLookDir();
            Vector3 spawnPos = eye + look * 0.5f;

            WildShapeThrownRock.Spawn(stonePrefab, spawnPos, look, move.ProjectileSpeed, move.ProjectileLifetime, move.Radius, move.Blunt, _player);
        }
    }
}
