/*
 * Keeps a per-player companion creature in step with two values on the player's ZDO: an on/off
 * flag and a form key. Update polls those values every half second and builds or tears down a
 * locally spawned model through Build. Each frame it then moves the model: the raven circles high
 * above and ahead, while every other built form walks beside the player through UpdateGround. For
 * the local player, both movement paths call Scout on a timer, which replaces a small set of
 * minimap pins marking nearby hostiles and steers the raven toward the first one. A Harmony
 * postfix on Player.Awake attaches the component to every player object.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Familiar: a ZDO flag. While it's on, you're trailed by a perpetual, indestructible
    /// creature that pings hostiles around you on the map. Purely client-side and immortal,
    /// so lag can't kill it. A raven by default, or a chosen minor form (a rat, a frog, a
    /// snake, a spider or one of the chain minors), which trots at your heels.
    /// </summary>
    public class FairyFamiliar : MonoBehaviour
    {
        /// <summary>
        /// Serves both as the raven's height above the player and as the number of seconds between
        /// scouting passes.
        /// </summary>
        public const float FamiliarHeight = 10f;
        public static Vector3? DebugLastPosition;
        private Player _player;
        private GameObject _model;
        private Animator _anim;
        /// <summary>
        /// Holds the pins placed by the latest Scout, so ClearPins can take them off the map before
        /// the next pass and when the familiar goes away.
        /// </summary>
        private readonly List<Minimap.PinData> _pins = new List<Minimap.PinData>();
        private string _builtForm;
        /// <summary>
        /// _builtForm is what actually follows the player, and _requestedForm is the form that was
        /// asked for. They differ when a minor's prefab is missing and Build fell back to the
        /// raven.
        /// </summary>
        private string _requestedForm;
        /// <summary>
        /// _phase drives the raven's circle and bob. The other three are Time.time deadlines for
        /// the next ZDO poll, the next scout and the end of the current sweep toward a found foe.
        /// </summary>
        private float _phase, _nextCheck, _nextScout, _sweepUntil;
        private Vector3 _sweepPoint;
        /// <summary>
        /// Stores the previous frame's walker position, from which UpdateGround derives velocity.
        /// </summary>
        private Vector3 _lastPos;
        /// <summary>True while the creature model exists.</summary>
        public bool HasModel { get { return _model != null; } }

        /// <summary>Which form's creature is following this player right now.</summary>
        public string BuiltForm { get { return _builtForm; } }

        /// <summary>
        /// Both keys are hashed from fixed strings, so every client reads the same entries on a
        /// player's ZDO.
        /// </summary>
        private static readonly int ZdoKey    = "fef_familiar".GetStableHashCode();
        private static readonly int FormKey   = "fef_familiar_form".GetStableHashCode();
        /// <summary>Follower forms: the raven, the animal minors and the chain minors.</summary>
        public static readonly FormDef[] Forms = new[]
        {
            new FormDef { Key = "raven", Name = "Raven", Blurb = "flies high" },
            new FormDef { Key = "rat",   Name = "Rat",   Blurb = "at your heels",
                Prefab = "FEF_GiantRat",   Size = 0.50f },
            new FormDef { Key = "frog",  Name = "Frog",  Blurb = "at your heels",
                Prefab = "FEF_GiantFrog",  Size = 0.45f },
            new FormDef { Key = "snake", Name = "Snake", Blurb = "at your heels",
                Prefab = "FEF_GiantPoisonousSnake", Size = 0.50f },
            new FormDef { Key = "spider", Name = "Spider", Blurb = "at your heels",
                Prefab = "FEF_GiantSpider", Size = 0.30f },
            // The chain minors: a tinted model.
            new FormDef { Key = "imp", Name = "Imp", Blurb = "chain: poison sting, unseen while " +
                    "you sneak",
                Prefab = "FEF_Goblin", Size = 0.50f,
                Tint = new Color(1.10f, 0.35f, 0.30f), Chain = true },
            new FormDef { Key = "quasit", Name = "Quasit", Blurb = "chain: poisoning claws, " +
                    "unseen while you sneak",
                Prefab = "FEF_Ghoul", Size = 0.35f,
                Tint = new Color(0.45f, 0.80f, 0.40f), Chain = true },
            new FormDef { Key = "pseudodragon", Name = "Pseudodragon", Blurb = "chain: a sting " +
                    "that puts foes to sleep",
                Prefab = "FEF_RedDragonWyrmling", Size = 0.30f,
                Tint = new Color(0.95f, 0.65f, 0.35f), Chain = true },
            new FormDef { Key = "sprite", Name = "Sprite", Blurb = "chain: sleep-poisoned arrows, " +
                    "unseen while you sneak",
                Prefab = "FEF_WillOWisp", Size = 0.45f,
                Tint = new Color(0.60f, 1.00f, 0.80f), Chain = true }
        };
        /// <summary>
        /// A null Prefab sends IconFor and Build down the raven path. Size multiplies the spawned
        /// model's scale, and Chain selects the form's own clips plus FefChainFamiliar dressing.
        /// </summary>
        public class FormDef
        {
            public string Key, Name, Blurb, Prefab;
            public float Size;
            public Color? Tint;
            public bool Chain;
        }
        /// <summary>
        /// Searches linearly by key. An unknown or null key returns Forms[0], the raven, so callers
        /// always get a definition.
        /// </summary>
        public static FormDef FormOf(string key)
        {
            foreach (FormDef f in Forms)
            {
                if (f.Key == key) return f;
            }
            return Forms[0];
        }
        public static string NameOf(string key) { return FormOf(key).Name; }

        /// <summary>
        /// The form's 2D icon. Forms with a prefab use the icon_mon_ art of that prefab;
        /// the raven uses the find-familiar spell icon.
        /// </summary>
        public static Sprite IconFor(string key)
        {
            FormDef def = FormOf(key);
            // Prefab slots drop the four-character FEF_ prefix and lowercase the rest, so
            // FEF_GiantRat gives icon_mon_giantrat.
            string slot = def.Prefab == null
                ? "icon_spell_findfamiliar"
                : "icon_mon_" + def.Prefab.Substring("FEF_".Length).ToLowerInvariant();
            // Returns null when no embedded icon exists for the slot.
            return FairyEmbeddedIcons.Has(slot) ? FairyEmbeddedIcons.GetSprite(slot) : null;
        }

        /// <summary>
        /// A missing player, an invalid view, an absent entry or an empty string all come back as
        /// raven.
        /// </summary>
        public static string GetForm(Player p)
        {
            ZDO z = p != null && p.m_nview != null && p.m_nview.IsValid() ? p.m_nview.GetZDO() : null;
            string form = z != null ? z.GetString(FormKey, "raven") : "raven";
            return string.IsNullOrEmpty(form) ? "raven" : form;
        }
        /// <summary>
        /// Only the ZDO owner writes; other callers are ignored silently. A null form is stored as
        /// raven.
        /// </summary>
        public static void SetForm(Player p, string form)
        {
            if (p == null || p.m_nview == null || !p.m_nview.IsValid() || !p.m_nview.IsOwner()) return;
            p.m_nview.GetZDO().Set(FormKey, form ?? "raven");
        }

        /// <summary>
        /// The player is cached once; Update does nothing if no Player sits on this object.
        /// </summary>
        private void Awake() { _player = GetComponent<Player>(); }

        public static bool Has(Player p)
        {
            ZDO z = p != null && p.m_nview != null && p.m_nview.IsValid() ? p.m_nview.GetZDO() : null;
            return z != null && z.GetBool(ZdoKey, false);
        }

        /// <summary>
        /// Like SetForm, this writes only on the owning client, and Update picks the change up
        /// within half a second.
        /// </summary>
        public static void Set(Player p, bool on)
        {
            if (p == null || p.m_nview == null || !p.m_nview.IsValid() || !p.m_nview.IsOwner()) return;
            p.m_nview.GetZDO().Set(ZdoKey, on);
        }

        private void Update()
        {
            if (_player == null) return;
            // ZDO state is polled every 0.5 s, while the movement below still runs every frame.
            if (Time.time >= _nextCheck)
            {
                _nextCheck = Time.time + 0.5f;
                // A dead player loses the familiar even while the flag stays on, and it is rebuilt
                // at the first poll once the player is alive.
                bool wanted = Has(_player) && !_player.IsDead();
                string wantedForm = GetForm(_player);
                // The comparison uses _requestedForm, so a raven built as a fallback isn't torn
                // down and rebuilt at every poll.
                if (wanted && _model != null && _requestedForm != wantedForm)
                {
                    Destroy(_model); // switched form: the new companion takes the old one's place
                    _model = null;
                }
                // If Build fails, _model stays null and the next poll tries again.
                if (wanted && _model == null) Build(wantedForm);
                else if (!wanted && _model != null) { Destroy(_model); _model = null; ClearPins(); }
            }
            if (_model == null) return;
            // Any built form other than raven walks, and FefChainFamiliar.Tick runs after the
            // move.
            if (_builtForm != "raven")
            {
                UpdateGround();
                FefChainFamiliar.Tick(_player, _model, _builtForm);
                return;
            }

            // The phase advances 0.55 rad per second, so one circle takes about 2π/0.55 ≈ 11.4 s.
            _phase += Time.deltaTime * 0.55f;
            Vector3 fwd = _player.transform.forward;
            fwd.y = 0f;
            // A near-vertical forward flattens to almost zero, so world forward stands in before
            // normalizing.
            if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
            fwd.Normalize();
            Vector3 target = _player.transform.position + fwd * 6f;
            // For four seconds after Scout finds a foe, the circle's centre sits 80 % of the way
            // toward it.
            if (_sweepUntil > Time.time) target = Vector3.Lerp(target, _sweepPoint, 0.8f);
            Vector3 orbit = target + new Vector3(Mathf.Cos(_phase) * 7f, 0f, Mathf.Sin(_phase) * 7f);

            float groundY;
            // The target height is the player's height plus 10 m, bobbing ±0.8 m, and the terrain
            // can raise it to 6 m above ground. For example, a player at y 30 under a 40 m hill
            // gives max(≈40, 46) = 46.
            float height = _player.transform.position.y + FamiliarHeight
                         + Mathf.Sin(_phase * 1.7f) * 0.8f;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(orbit, out groundY))
                height = Mathf.Max(height, groundY + 6f);
            orbit.y = height;

            Vector3 prev = _model.transform.position;
            // Each frame covers deltaTime × 1.8 of the remaining gap, about 3 % at 60 fps, so the
            // raven eases toward its spot instead of snapping to it.
            _model.transform.position = Vector3.Lerp(prev, orbit, Time.deltaTime * 1.8f);
            Vector3 flight = _model.transform.position - prev;
            // Vertical motion is damped to 30 % before it is used as the facing, so climbs and
            // drops barely pitch the bird.
            flight.y *= 0.3f;
            // When the raven hasn't moved, it faces along the circle's tangent at the current
            // phase.
            Vector3 facing = flight.sqrMagnitude > 0.00001f
                ? flight : new Vector3(-Mathf.Sin(_phase), 0f, Mathf.Cos(_phase));
            if (facing.sqrMagnitude > 0.00001f)
                _model.transform.rotation = Quaternion.Slerp(_model.transform.rotation,
                    Quaternion.LookRotation(facing.normalized), Time.deltaTime * 4f);

            if (_player == Player.m_localPlayer) DebugLastPosition = _model.transform.position;
            // Only the local player's familiar scouts, since the pins go on this client's minimap.
            if (_player == Player.m_localPlayer && Time.time >= _nextScout)
            {
                _nextScout = Time.time + FamiliarHeight;
                Scout();
            }
        }

        /// <summary>
        /// Minor forms walk at your heels: a point just ahead and beside you, smoothed
        /// frame-to-frame, snapped if the player teleported, and animated by its locomotion
        /// parameters from its own velocity.
        /// </summary>
        private void UpdateGround()
        {
            Vector3 fwd = _player.transform.forward;
            fwd.y = 0f;
            if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
            fwd.Normalize();
            // Cross(up, fwd) points to the player's right, so the walker aims 0.4 m ahead and 1.1
            // m to the right.
            Vector3 side = Vector3.Cross(Vector3.up, fwd);
            Vector3 target = _player.transform.position + fwd * 0.4f + side * 1.1f;
            float groundY;
            // The target is snapped to the ground, but never more than 3 m below the player's
            // feet.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(target, out groundY))
                target.y = Mathf.Max(groundY, _player.transform.position.y - 3f);

            Vector3 prev = _model.transform.position;
            // Beyond 25 m (625 when squared) the model jumps straight to the target instead of
            // running there.
            if ((prev - target).sqrMagnitude > 25f * 25f) prev = target; // teleport / fresh spawn
            // Pace the owner (walking, or starting) but close any backlog within a second.
            float pace = Mathf.Max(1.5f, (prev - target).magnitude * 2.5f);
            Vector3 next = Vector3.MoveTowards(prev, target, pace * Time.deltaTime);
            _model.transform.position = next;

            // Velocity comes from this frame's actual step, and the Max keeps a zero deltaTime
            // from dividing by zero.
            Vector3 vel = (next - _lastPos) / Mathf.Max(Time.deltaTime, 0.0001f);
            _lastPos = next;
            Vector3 flat = new Vector3(vel.x, 0f, vel.z);
            // Above 0.2 m/s (0.04 when squared) the walker faces its travel; below that, it faces
            // where the player faces.
            Quaternion want = flat.sqrMagnitude > 0.04f
                ? Quaternion.LookRotation(flat.normalized) : Quaternion.LookRotation(fwd);
            _model.transform.rotation = Quaternion.Slerp(_model.transform.rotation, want,
                Time.deltaTime * 6f);
            // _anim is null when PreparePuppet gave no animator. Only forward speed carries a
            // value here.
            if (_anim != null)
            {
                _anim.SetFloat("forward_speed", flat.magnitude);
                _anim.SetFloat("sideway_speed", 0f);
                _anim.SetFloat("turn_speed", 0f);
            }

            if (_player == Player.m_localPlayer) DebugLastPosition = next;
            if (_player == Player.m_localPlayer && Time.time >= _nextScout)
            {
                _nextScout = Time.time + FamiliarHeight;
                Scout();
            }
        }

        /// <summary>
        /// Builds the chosen companion: the raven mesh, or the chosen minor's animal. A
        /// missing prefab reverts the choice and keeps the raven rather than leaving the
        /// player unaccompanied.
        /// </summary>
        private void Build(string form)
        {
            // _requestedForm keeps the asked-for key even when the raven ends up built instead.
            _builtForm = form;
            _requestedForm = form;
            _anim = null;
            FormDef def = FormOf(form);
            if (def.Prefab != null)
            {
                try
                {
                    GameObject prefab = ZNetScene.instance != null
                        ? ZNetScene.instance.GetPrefab(def.Prefab) : null;
                    // With no prefab, Build falls through to the raven build below, and _builtForm
                    // is set so Update moves the model as a raven.
                    if (prefab == null)
                    {
                        _builtForm = "raven";
                        form = "raven";
                    }
                    else
                    {
                        // The walker spawns one metre behind the player, facing the same way.
                        _model = NoNetSpawn.Spawn(prefab,
                            _player.transform.position - _player.transform.forward,
                            _player.transform.rotation);
                        _model.name = "FairyFamiliar_" + def.Name;
                        _model.SetActive(true);
                        // Chain minors use their own key's clips; the animals use their
                        // giant kin's.
                        string clipSource = def.Chain ? def.Key
                            : def.Key == "rat" ? "giantrat"
                            : def.Key == "frog" ? "giantfrog"
                            : def.Key == "snake" ? "giantsnake" : "giantspider";
                        // Chain forms pass their own key. For the animals, any key other than rat,
                        // frog or snake ends at giantspider.
                        _anim = WildShapeVisual.PreparePuppet(_model, clipSource);
                        // Size is applied after the puppet is prepared, so 0.30 leaves the spider
                        // at 30 % of its prefab's scale.
                        _model.transform.localScale *= def.Size;
                        if (def.Chain) FefChainFamiliar.Dress(_model, def);
                        // Colliders are disabled and bodies made kinematic, so physics neither
                        // collides with nor pushes the model, which moves only through its
                        // transform.
                        foreach (Collider c in _model.GetComponentsInChildren<Collider>(true))
                            c.enabled = false;
                        foreach (Rigidbody b in _model.GetComponentsInChildren<Rigidbody>(true))
                            b.isKinematic = true;
                        // Seeding _lastPos keeps the first UpdateGround frame from reading a huge
                        // velocity.
                        _lastPos = _model.transform.position;
                        return;
                    }
                }
                catch (System.Exception e)
                {
                    // A failed minor build leaves no model at all, not even the raven, until the
                    // next poll retries.
                    Jotunn.Logger.LogWarning("FairyFamiliar: couldn't build the " + form + ": " + e.Message);
                    if (_model != null) Destroy(_model);
                    _model = null;
                    return;
                }
            }
            try
            {
                // This raven path is also reached when a minor's prefab is missing. Without a crow
                // template, no model is built this time.
                GameObject prefab = WildShapeDiagnostics.GetTemplate("crow");
                if (prefab == null) return;
                // The raven starts 4 m above the player, and Update then eases it out to its
                // orbit.
                _model = NoNetSpawn.Spawn(prefab,
                    _player.transform.position + Vector3.up * 4f, Quaternion.identity);
                _model.name = "FairyFamiliarRaven";
                _model.SetActive(true);
                WildShapeVisual.PreparePuppet(_model, "crow");
                _model.transform.localScale *= 0.9f;
            }
            catch (System.Exception e)
            {
                Jotunn.Logger.LogWarning("FairyFamiliar: couldn't build the raven: " + e.Message);
                if (_model != null) Destroy(_model);
                _model = null;
            }
        }

        /// <summary>
        /// Replaces the previous pins with up to three of the closest hostiles within 40 m. A foe
        /// must be no player, alive, untamed, outside the Players faction and an enemy of this
        /// player by BaseAI.IsEnemy.
        /// </summary>
        private void Scout()
        {
            ClearPins();
            if (Minimap.instance == null) return;
            Vector3 me = _player.transform.position;
            foreach (Character foe in Character.GetAllCharacters().Where(c =>
                         c != null && !c.IsPlayer() && !c.IsDead() && !c.IsTamed()
                         && c.m_faction != Character.Faction.Players
                         && (c.transform.position - me).sqrMagnitude < 40f * 40f
                         && BaseAI.IsEnemy(_player, c)).OrderBy(c => (c.transform.position - me).sqrMagnitude).Take(3))
            {
                Minimap.PinData pin = Minimap.instance.AddPin(foe.transform.position,
                    Minimap.PinType.Icon3, "Familiar: " + Localization.instance.Localize(foe.m_name),
                    false, false);
                if (pin != null) _pins.Add(pin);
                // This runs when the first successfully added pin lands, which is the nearest foe
                // unless its pin came back null.
                if (_pins.Count == 1)
                {
                    _sweepPoint = foe.transform.position;
                    _sweepUntil = Time.time + 4f; // veer toward the first find
                }
            }
        }

        /// <summary>
        /// The list is emptied even when no minimap exists to remove the pins from.
        /// </summary>
        private void ClearPins()
        {
            if (Minimap.instance != null)
                foreach (Minimap.PinData pin in _pins) Minimap.instance.RemovePin(pin);
            _pins.Clear();
        }

        /// <summary>
        /// Removing the component also takes the spawned model and its pins with it.
        /// </summary>
        private void OnDestroy()
        {
            if (_model != null) Destroy(_model);
            ClearPins();
        }
    }

    [HarmonyPatch(typeof(Player), "Awake")]
    public static class Player_Awake_Familiar
    {
        /// <summary>
        /// Each Player object gets the component once, remote players included, though only the
        /// local one scouts.
        /// </summary>
        private static void Postfix(Player __instance)
        {
            if (__instance.GetComponent<FairyFamiliar>() == null)
                __instance.gameObject.AddComponent<FairyFamiliar>();
        }
    }
}
