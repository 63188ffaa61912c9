/*
 * Spell effects and timed spell objects. FefSpell22Fx flashes a school colour and plays the first
 * cast sound it can find. FefRealmBuffs is a per-player component that acts every physics tick for
 * the local living player: under Spider Climb it lifts them up walls, under Water Walk it holds
 * them on a liquid surface, and under wards it scales incoming monster hits. FefAntimagic, FefCage
 * and FefPrismaticWall are world objects created with a lifetime. Each adds itself to its static
 * Active list when created, leaves that list in OnDestroy, and destroys itself in Update once
 * Time.time passes Until.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace FairyRace
{


    /// <summary>A flash in the school's colour and the first cast sound this build has.</summary>
    public static class FefSpell22Fx
    {
        public static string LastSound;
        public static int Casts;

        /// <summary>
        /// A school that matches none of these cases, null included, falls to white.
        /// </summary>
        public static Color Tint(string school)
        {
            switch (school)
            {
                case "Abjuration": return new Color(0.45f, 0.7f, 1f);
                case "Conjuration": return new Color(1f, 0.75f, 0.3f);
                case "Divination": return new Color(0.75f, 0.9f, 1f);
                case "Enchantment": return new Color(1f, 0.5f, 0.85f);
                case "Evocation": return new Color(1f, 0.55f, 0.25f);
                case "Illusion": return new Color(0.7f, 0.5f, 1f);
                case "Necromancy": return new Color(0.5f, 1f, 0.55f);
                case "Transmutation": return new Color(0.5f, 1f, 0.9f);
                default: return Color.white;
            }
        }

        public static void Cast(Player p, FefSpell sd, Vector3 at)
        {
            // The count goes up before the try, so a cast whose effects throw is still counted.
            Casts++;
            try
            {
                FairySpellFx.Flash(at + Vector3.up * 0.5f, Tint(sd.School), 4f, 0.7f);
                // LastSound is cleared first, so it stays null when there is no scene or none of
                // the sound names exists.
                LastSound = null;
                if (ZNetScene.instance == null) return;
                // The names are tried in list order, and only the first prefab found is spawned,
                // at the cast point.
                foreach (string name in s_castSounds)
                {
                    GameObject prefab = ZNetScene.instance.GetPrefab(name);
                    if (prefab == null) continue;
                    Object.Instantiate(prefab, at, Quaternion.identity);
                    LastSound = name;
                    break;
                }
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("FefSpell22Fx.Cast: " + e.Message); }
        }

        private static readonly string[] s_castSounds = { "sfx_StaffShield_cast", "sfx_staff_cast", "sfx_magic_cast", "sfx_Eikthyr_lightning", "sfx_guardstone_activate", "sfx_gui_button" };
    }

    public class FefRealmBuffs : MonoBehaviour
    {
        // ---- spider climb: move up a wall you are pressed against ----
        public const float ClimbSpeed = 3.5f;
        public static int ClimbSteps;
        // ---- water walking ----
        public static int WaterSteps;
        // Measurement, to show that the spell works.
        public static Func<Vector3, float> TestLevel;   // non-null overrides the liquid level everywhere
        public static LiquidType TestType = LiquidType.Water;
        /// <summary>
        /// When Probe is set, Measure records every tick the gap between the body and the liquid
        /// level into the Probe fields.
        /// </summary>
        public static bool Probe;
        public static int ProbeSamples, ProbeFalls, ProbeSwimFlips, ProbeLifts;
        public static float ProbeMaxGap, ProbeMinGap, ProbeDrift, ProbeMaxFall;
        public static string DbgWhy = "";
        private Player _p;
        private bool _wasWalking;

        public static void Ensure(Player p)
        {
            if (p != null && p.GetComponent<FefRealmBuffs>() == null)
                p.gameObject.AddComponent<FefRealmBuffs>();
        }

        private void Awake() { _p = GetComponent<Player>(); }

        private void FixedUpdate()
        {
            if (_p == null || _p != Player.m_localPlayer || _p.IsDead()) return;
            // Climbing needs the buff and also move input, meaning a move direction whose squared
            // length is above 0.01.
            if (FefBuffs.Has(_p, "SpiderClimb") && _p.m_moveDir.sqrMagnitude > 0.01f) ClimbStep(_p, Time.fixedDeltaTime);
            // With TestLevel set, the liquid level is overwritten every tick before WaterStep
            // reads it back through LevelAt.
            if (TestLevel != null) _p.SetLiquidLevel(TestLevel(_p.m_body.position), TestType, null);
            // hold the sea surface under the feet while Water Walk holds, and stop the moment the
            // spell stops.
            bool on = FefBuffs.Has(_p, "WaterWalk");
            // Measure runs before the water step, so each sample sees the position that the
            // previous tick's step left behind.
            Measure();
            if (on) { WaterStep(_p); _wasWalking = true; }
            else if (_wasWalking)
            {
                // _wasWalking makes this reset run once, on the first tick without the buff, and
                // clearing s_lifted drops the held state.
                _wasWalking = false; s_lifted = false;
                // The fall is measured from where you actually stand when the spell ends.
                var alt = typeof(Character).GetField("m_maxAirAltitude", BindingFlags.NonPublic | BindingFlags.Instance);
                if (alt != null) alt.SetValue(_p, _p.m_body.position.y);
            }
        }

        /// A wall directly ahead, to climb. Nothing you are standing on counts: the ray starts at your
        /// middle and looks across it.
        public static bool WallAhead(Player p, out RaycastHit hit)
        {
            // The facing is flattened, so the ray stays level when the player looks up or down.
            Vector3 f = p.transform.forward; f.y = 0f; f.Normalize();
            // Hits within 1 m, on all layers with triggers ignored, are sorted nearest first. The
            // first one that is not part of a character and has a normal y below 0.6 (steeper than
            // about 53 degrees) counts as the wall.
            foreach (RaycastHit h in Physics.RaycastAll(p.transform.position + Vector3.up, f, 1.0f, ~0, QueryTriggerInteraction.Ignore).OrderBy(x => x.distance))
                if (h.collider != null && h.collider.GetComponentInParent<Character>() == null && h.normal.y < 0.6f) { hit = h; return true; }
            hit = default(RaycastHit); return false;
        }

        /// Move up the face you are against.
        public static bool ClimbStep(Player p, float dt)
        {
            if (p == null || p.m_body == null) return false;
            if (!WallAhead(p, out RaycastHit hit)) return false;
            // damp the horizontal velocity and drop the vertical one, so the lift below is what moves you.
            Vector3 v = p.m_body.velocity;
            p.m_body.velocity = new Vector3(v.x * 0.2f, 0f, v.z * 0.2f);
            // At ClimbSpeed 3.5 and a 0.02 s tick, the body rises 0.07 m per tick.
            p.m_body.position += Vector3.up * (ClimbSpeed * dt);
            ClimbSteps++;
            return true;
        }

        // ---- walk on water ----
        public static float LevelAt(Player p)
        {
            Vector3 at = p.m_body != null ? p.m_body.position : p.transform.position;
            // Without TestLevel this asks Floating for the level of any liquid at the body. The
            // callers treat a result below -1000 as no liquid here.
            return TestLevel != null ? TestLevel(at) : Floating.GetLiquidLevel(at, 1f, LiquidType.All);
        }
        /// Whether the last water step held the player on the surface.
        private static bool s_lifted;
        /// <summary>
        /// This is the previous sample's swim state, so Measure counts only the ticks where
        /// swimming starts.
        /// </summary>
        private static bool s_lastSwim;

        private void Measure()
        {
            if (!Probe) return;
            var alt = typeof(Character).GetField("m_maxAirAltitude", BindingFlags.NonPublic | BindingFlags.Instance);
            // ProbeMaxFall keeps the largest drop seen between the recorded peak air altitude and
            // the body's current height.
            if (alt != null) ProbeMaxFall = Mathf.Max(ProbeMaxFall, (float)alt.GetValue(_p) - _p.m_body.position.y);
            float sea = LevelAt(_p);
            if (sea < -1000f) return;
            float gap = _p.m_body.position.y - sea;
            // The first sample sets both extremes, so they start from a real gap and not from
            // zero.
            if (ProbeSamples == 0) { ProbeMaxGap = gap; ProbeMinGap = gap; }
            ProbeMaxGap = Mathf.Max(ProbeMaxGap, gap);
            ProbeMinGap = Mathf.Min(ProbeMinGap, gap);
            // A body more than 0.3 m under the surface counts as a fall through it.
            if (gap < -0.3f) ProbeFalls++;
            ProbeDrift = gap;
            bool sw = _p.IsSwimming();
            // counts each time the game starts swimming you
            if (ProbeSamples > 0 && sw && !s_lastSwim) ProbeSwimFlips++;
            s_lastSwim = sw;
            ProbeSamples++;
        }

        /// One tick of the band. Returns whether it held the player, and records why not in DbgWhy.
        public static bool WaterStep(Player p)
        {
            if (p == null || p.m_body == null) return false;
            // While teleporting, attached, riding or on a ship, the body is left alone and
            // s_lifted is cleared, and DbgWhy records each of those states.
            if (p.IsTeleporting() || p.IsAttached() || p.IsAttachedToShip() || p.GetStandingOnShip() != null || p.IsRiding())
            {
                s_lifted = false; DbgWhy = "skip tele " + p.IsTeleporting() + " att " + p.IsAttached() + " ship " + p.IsAttachedToShip() + " stand " + (p.GetStandingOnShip() != null) + " ride " + p.IsRiding();
                return false;
            }
            float sea = LevelAt(p);
            float y = p.m_body.position.y;
            Vector3 v = p.m_body.velocity;
            // The body is held only from 0.08 m above the level down to 2.5 m below it, so a level
            // of 30 holds y from 27.5 to 30.08. Outside that band the step returns false, and only
            // a missing level also clears s_lifted.
            if (sea < -1000f || y > sea + 0.08f || sea - y > 2.5f)
            {
                if (sea < -1000f) s_lifted = false;
                DbgWhy = "out of band level " + sea.ToString("0.00") + " y " + y.ToString("0.00");
                return false;
            }
            float target = sea + 0.02f;
            // More than 0.3 m under, the body rises at 6 m/s, which is 0.12 m per 0.02 s tick, so
            // from 2 m under it takes about 17 ticks. Closer than that, it snaps to 0.02 m above
            // the level.
            float ny = sea - y > 0.3f ? Mathf.MoveTowards(y, target, 6.0f * Time.fixedDeltaTime) : target;
            // Only the downward part of the velocity is cut, so the player does not sink through
            // the surface.
            p.m_body.velocity = new Vector3(v.x, Mathf.Max(0f, v.y), v.z);
            p.m_body.position = new Vector3(p.m_body.position.x, ny, p.m_body.position.z);
            // The private Character timers are reset through reflection only once the body reaches
            // the surface, within 0.01 m of the target. While it is still rising they keep
            // running, and any field name that is not found is skipped.
            if (ny >= target - 0.01f)
            {
                var max = typeof(Character).GetField("m_maxAirAltitude", BindingFlags.NonPublic | BindingFlags.Instance);
                if (max != null) max.SetValue(p, ny);
                var gnd = typeof(Character).GetField("m_lastGroundTouch", BindingFlags.NonPublic | BindingFlags.Instance);
                if (gnd != null) gnd.SetValue(p, 0f);
                // the swim and fall timers are held as well
                var swm = typeof(Character).GetField("m_swimTimer", BindingFlags.NonPublic | BindingFlags.Instance);
                if (swm != null) swm.SetValue(p, 1f);
                var fall = typeof(Character).GetField("m_fallTimer", BindingFlags.NonPublic | BindingFlags.Instance);
                if (fall != null) fall.SetValue(p, 0f);
            }
            s_lifted = true;
            WaterSteps++; ProbeLifts++;
            return true;
        }
        // ---- ward ----
        public static bool Warded(Player p) { return FefBuffs.Has(p, "HolyAura") || FefBuffs.Has(p, "Foresight"); }

        /// <summary>
        /// Modify scales the hit's damage in place, so the factors multiply: Etherealness together
        /// with both wards leaves 0.2 × 0.5 = 0.1 of the damage.
        /// </summary>
        public static void OnMonsterAttack(Player p, Character attacker, HitData hit)
        {
            if (p == null || hit == null) return;
            if (FefBuffs.Has(p, "Etherealness")) hit.m_damage.Modify(0.2f);
            // Holy Aura and Foresight together give 0.5, and either one alone gives 0.67.
            if (Warded(p)) hit.m_damage.Modify(FefBuffs.Has(p, "HolyAura") && FefBuffs.Has(p, "Foresight") ? 0.5f : 0.67f);
            if (attacker == null || !FefBuffs.Has(p, "HolyAura")) return;
            CreatureType ct = FefCreatures.Of(attacker).Type;
            // Only Holy Aura strikes back, and only against fiend and undead attackers.
            if (ct != CreatureType.Fiend && ct != CreatureType.Undead) return;
            HitData h = new HitData { m_point = attacker.GetCenterPoint(), m_attacker = p.GetZDOID() };
            // FefSkipRoll.Next is set only around this one 24-spirit Damage call and is cleared
            // right after it.
            h.m_damage.m_spirit = 24; FefSkipRoll.Next = true;
            attacker.Damage(h); FefSkipRoll.Next = false;
            // A failed Constitution save blinds the attacker, with a duration of 10.
            if (!FefSaves.SpellSave(attacker, Abil.CON, Cond.Blinded)) FefCond.Apply(attacker, Cond.Blinded, 10);
            FefVisuals.Burst(attacker.GetCenterPoint(), Dmg5.Radiant, 1.2f);
        }
    }



    /// <summary>
    /// A field around its owner. A caster standing inside any field cannot use other abilities.
    /// It ends when its time runs out or its owner dies.
    /// </summary>
    public class FefAntimagic : MonoBehaviour
    {
        /// <summary>
        /// Holds every live field, and OnDestroy removes each entry. Inside and Remove both skip
        /// entries that are already destroyed.
        /// </summary>
        public static readonly List<FefAntimagic> Active = new List<FefAntimagic>();
        public Player Owner;
        public float Radius;
        public float Until;
        private GameObject _look;

        public static FefAntimagic Create(Player owner, float radius, float seconds)
        {
            // Remove runs first, so each owner has at most one field.
            Remove(owner);
            GameObject go = new GameObject("FEF_AntimagicField");
            go.transform.SetParent(owner.transform, false);
            // As a child the field follows the owner, 1 m above their feet, which is the same
            // point Inside measures from.
            go.transform.localPosition = Vector3.up;
            FefAntimagic a = go.AddComponent<FefAntimagic>();
            a.Owner = owner; a.Radius = radius; a.Until = Time.time + seconds;
            a._look = FefVisuals.Bubble(owner.transform.position + Vector3.up, radius, 0f, new Color(0.35f, 0.3f, 0.45f, 0.2f));
            // The bubble is re-parented with its world position kept, so it moves with the field
            // and is destroyed along with it.
            if (a._look != null) a._look.transform.SetParent(go.transform, true);
            Active.Add(a); return a;
        }
        public static void Remove(Player owner)
        {
            foreach (FefAntimagic x in Active.Where(x => x == null || x.Owner == owner).ToList()) if (x != null) Destroy(x.gameObject);
            // RemoveAll drops the entries at once, because Destroy takes effect only at the end of
            // the frame and OnDestroy would remove them later.
            Active.RemoveAll(x => x == null || x.Owner == owner);
        }
        private void OnDestroy() { Active.Remove(this); }
        private void Update()
        {
            // A field ends when it times out or when its owner is gone or dead.
            if (Time.time > Until || Owner == null || Owner.IsDead()) Destroy(gameObject);
        }
        public static bool Inside(Vector3 pos)
        {
            for (int i = 0; i < Active.Count; i++)
            {
                FefAntimagic a = Active[i];
                // Distance is measured from 1 m above the owner, so a radius of 5 covers points
                // within 5 m of that spot.
                if (a != null && Vector3.Distance(a.Owner.transform.position + Vector3.up, pos) <= a.Radius) return true;
            }
            return false;
        }
        public static int Blocked;
        public static bool Blocks(Player caster, FairyAbility a)
        {
            // Casting Antimagic Field itself is never blocked.
            if (caster == null || a == FairyAbility.AntimagicField) return false;
            // The caster's test point is also 1 m above their feet, matching the height of the
            // field's centre.
            if (!Inside(caster.transform.position + Vector3.up)) return false;
            Blocked++; return true;
        }
    }



    public class FefCage : MonoBehaviour
    {
        public static readonly List<FefCage> Active = new List<FefCage>();
        public Bounds Box;
        public float Until;
        public int Walls;

        /// <summary>
        /// The half size sets the width, and the height is 1.8 × half, so half 2 gives a cage 4 ×
        /// 3.6 × 4 m.
        /// </summary>
        public static FefCage Create(Player owner, Vector3 center, float half, float seconds)
        {
            GameObject go = new GameObject("FEF_Forcecage");
            go.transform.position = center;
            FefCage c = go.AddComponent<FefCage>();
            c.Until = Time.time + seconds;
            // Five walls, four sides and a roof, each a solid collider.
            float t = 0.25f, h = half * 1.8f;
            // Walls go on the piece layer when that layer exists, and on layer 0 otherwise.
            int layer = LayerMask.NameToLayer("piece");
            // The four sides sit at ±half on x and z and are centred at mid-height. The roof sits
            // at full height, and every wall is 0.25 m thick.
            Vector3[] pos = { new Vector3(half, h / 2f, 0), new Vector3(-half, h / 2f, 0), new Vector3(0, h / 2f, half), new Vector3(0, h / 2f, -half), new Vector3(0, h, 0) };
            Vector3[] siz = { new Vector3(t, h, 2 * half), new Vector3(t, h, 2 * half), new Vector3(2 * half, h, t), new Vector3(2 * half, h, t), new Vector3(2 * half, t, 2 * half) };
            for (int i = 0; i < pos.Length; i++)
            {
                GameObject w = new GameObject("FEF_ForcecageWall" + i) { layer = layer >= 0 ? layer : 0 };
                w.transform.SetParent(go.transform, false); w.transform.localPosition = pos[i];
                w.AddComponent<BoxCollider>().size = siz[i];
                c.Walls++;
            }
            // A grid of thin light bars along the sides shows the cage.
            Color inside = new Color(0.55f, 0.75f, 1.0f, 1f);
            // Bars stand every 1 m from -half to half on each of the four sides, so half 2 gives 5
            // positions and 20 bars. The extra 0.01 keeps the last position despite float
            // rounding.
            for (float gx = -half; gx <= half + 0.01f; gx += 1f)
            {
                for (int f = 0; f < 4; f++)
                {
                    bool alongX = f < 2;
                    GameObject bar = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    // The bars lose their colliders, so only the five walls block movement.
                    UnityEngine.Object.Destroy(bar.GetComponent<Collider>());
                    bar.transform.SetParent(go.transform, false);
                    bar.transform.localPosition = new Vector3(alongX ? gx : (f == 2 ? half : -half), h / 2f, alongX ? (f == 0 ? half : -half) : gx);
                    bar.transform.localScale = new Vector3(0.06f, h, 0.06f);
                    FefPrismaticWall.Tint(bar, inside);
                }
            }
            // Box covers the cage from the floor to the roof in world axes; the cage never
            // rotates, so this matches the walls.
            c.Box = new Bounds(center + Vector3.up * h / 2f, new Vector3(2 * half, h, 2 * half));
            Active.Add(c);
            return c;
        }
        public bool Inside(Vector3 p) { return Box.Contains(p); }
        private void OnDestroy() { Active.Remove(this); }
        private void Update() { if (Time.time > Until) Destroy(gameObject); }
    }

    // ================================================================== Prismatic Wall ====

    /// <summary>
    /// A wall of seven coloured panels. Once a second, each creature other than a player near it
    /// is hit by the panel it stands in front of: the first five deal damage, halved on a save,
    /// the sixth restrains and the seventh blinds.
    /// </summary>
    public class FefPrismaticWall : MonoBehaviour
    {
        public static readonly List<FefPrismaticWall> Active = new List<FefPrismaticWall>();
        public Player Owner;
        // Red, orange, yellow, green, blue, indigo, violet
        public static readonly Color[] Colors = {
            new Color(1.0f, 0.1f, 0.1f), new Color(1.0f, 0.5f, 0.1f), new Color(1.0f, 0.95f, 0.1f),
            new Color(0.2f, 1.0f, 0.2f), new Color(0.2f, 0.5f, 1.0f), new Color(0.35f, 0.1f, 0.8f), new Color(0.6f, 0.35f, 1.0f) };
        public float Until;
        public int Panels;
        public float Width = 10f, Height = 5f;
        /// <summary>
        /// This is the time of the next damage pass. It starts at zero, so the first Update hits at
        /// once.
        /// </summary>
        float _next;

        public static int Hits;
        private static Shader s_fxShader;
        /// <summary>
        /// Unlit colour. The risk is a shader that does not exist in this build, so there are
        /// two fallback names and `Renderer.material` off the mesh itself as the last resort.
        /// </summary>
        public static Shader FxShader()
        {
            // The shader is looked up once and cached, and the first of the three names that
            // exists is used.
            if (s_fxShader == null) s_fxShader = Shader.Find("Unlit/Color") ?? Shader.Find("Sprites/Default") ?? Shader.Find("Legacy Shaders/Particles/Additive");
            return s_fxShader;
        }
        public static void Tint(GameObject go, Color c)
        {
            Renderer r = go.GetComponent<Renderer>(); if (r == null) return;
            Shader sh = FxShader();
            // Each call makes a new material. If no shader was found, it falls back to r.material,
            // the renderer's own instance.
            Material m = sh != null ? new Material(sh) : r.material; m.color = c;
            r.sharedMaterial = m;
        }

        public static FefPrismaticWall Create(Player owner, Vector3 point, Vector3 facing, float seconds)
        {
            GameObject go = new GameObject("FEF_PrismaticWall"); go.transform.position = point;
            go.transform.rotation = Quaternion.LookRotation(facing);
            FefPrismaticWall w = go.AddComponent<FefPrismaticWall>();
            w.Owner = owner; w.Until = Time.time + seconds;
            // The wall itself is one solid collider; the coloured panels have none.
            BoxCollider col = go.AddComponent<BoxCollider>();
            // The collider measures Width × Height × 0.4 m, and its base sits at the wall's
            // origin.
            col.center = new Vector3(0, w.Height / 2f, 0); col.size = new Vector3(w.Width, w.Height, 0.4f);
            int layer = LayerMask.NameToLayer("piece");
            if (layer >= 0) go.layer = layer;
            // Each panel is Width / 7 wide, which with the default 10 m is about 1.43 m, and is
            // shrunk to 96% to leave gaps.
            float slab = w.Width / Colors.Length;
            for (int i = 0; i < Colors.Length; i++)
            {
                GameObject p = GameObject.CreatePrimitive(PrimitiveType.Cube); UnityEngine.Object.Destroy(p.GetComponent<Collider>());
                p.transform.SetParent(go.transform, false);
                // Panel i is centred at -5 + 1.43 × (i + 0.5), so panel 0 sits near -4.29 and
                // panel 6 near 4.29.
                p.transform.localPosition = new Vector3(-w.Width / 2f + slab * (i + 0.5f), w.Height / 2f, 0);
                p.transform.localScale = new Vector3(slab * 0.96f, w.Height, 0.12f);
                Tint(p, Colors[i]);
                GameObject lt = new GameObject("light"); lt.transform.SetParent(p.transform, false);
                Light li = lt.AddComponent<Light>(); li.color = Colors[i]; li.range = 4; li.intensity = 1.2f;
                w.Panels++;
            }
            Active.Add(w); return w;
        }
        private void OnDestroy() { Active.Remove(this); }
        private void Update()
        {
            if (Time.time > Until) { Destroy(gameObject); return; }
            // The timer gates the damage pass to once a second.
            if (Time.time < _next) return; _next = Time.time + 1f;
            foreach (Character ch in Character.GetAllCharacters().ToList())
            {
                // Players are skipped, and so is the owner.
                if (ch == null || ch.IsDead() || ch == Owner || ch is Player) continue;
                Vector3 lp = transform.InverseTransformPoint(ch.GetCenterPoint());
                // In the wall's local space, a creature is in reach within 0.5 m past either end,
                // within 1.6 m in front or behind, and from 1 m below the base to 1 m above the
                // top.
                if (Mathf.Abs(lp.x) > Width / 2f + 0.5f || Mathf.Abs(lp.z) > 1.6f || lp.y < -1f || lp.y > Height + 1f) continue;
                // The panel comes from local x: at x = 2, (2 + 5) / 1.43 is about 4.9, which
                // floors to 4, the blue panel. The clamp maps the 0.5 m overhang at either end
                // onto the end panels.
                Layer(ch, Mathf.Clamp(Mathf.FloorToInt((lp.x + Width / 2f) / (Width / Colors.Length)), 0, Colors.Length - 1));
            }
        }
        public void Layer(Character ch, int colour)
        {
            Hits++;
            // Each damaging panel deals 70, or 35 on a successful Dexterity save.
            float dmg = 7.0f * 10f;
            // The first five colours map in order to fire, acid, lightning, poison and cold.
            Dmg5[] five = { Dmg5.Fire, Dmg5.Acid, Dmg5.Lightning, Dmg5.Poison, Dmg5.Cold };
            if (colour < 5)
            {
                bool save = FefSaves.SpellSave(ch, Abil.DEX);
                float mult = save ? 0.5f : 1;
                HitData h = new HitData { m_point = ch.GetCenterPoint(), m_damage = FefDamage.Make(five[colour], dmg * mult) };
                if (Owner != null) h.m_attacker = Owner.GetZDOID();
                FefSkipRoll.Next = true; ch.Damage(h); FefSkipRoll.Next = false;
            }
            else if (colour == 5) { if (!FefSaves.SpellSave(ch, Abil.DEX, Cond.Restrained)) FefCond.Apply(ch, Cond.Restrained, 10.0f * 3); }
            else if (colour == 6) { if (!FefSaves.SpellSave(ch, Abil.WIS, Cond.Blinded)) FefCond.Apply(ch, Cond.Blinded, 10.0f * 3); }
            // Damaging panels burst in their own damage type, and the last two burst as radiant.
            FefVisuals.Burst(ch.GetCenterPoint(), colour < 5 ? five[colour] : Dmg5.Radiant, 1.2f);
        }
    }
}
