/*
 * Shows visual effects on players for enchanted weapons and for some worn items, using values
 * stored on the player's networked ZDO. On the owning client, LateUpdate recomputes three values
 * every 0.25 s and writes each one only when it changed: a weapon-enchantment hash, which hand
 * holds the enchanted weapon, and a bitmask of worn effects. Every client, the owner included,
 * then reads those values back each frame and builds, moves or removes particle systems and lights
 * to match. Enchantment effects are parented to the visible item instance, while worn-item effects
 * sit under one child root that is created on demand. A hit on the displacement image is signalled
 * by writing a new tick count, and readers react to any change in it; any exception during an
 * update disables the component.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Item FX on players, driven by synced ZDO values so every client sees
    /// them.
    ///
    /// Weapons: an enchantment puts particle emitters over the blade of the
    /// equipped weapon (box from the item's meshes) plus an optional light.
    ///
    /// Worn items: the displacement cloak shows a mirror image beside the
    /// body that bursts when hit, speed boots leave a trail and dust, and
    /// invisibility fades the body's renderers and lights out with a shimmer.
    /// </summary>
    [DefaultExecutionOrder(1000)]
    public class FefItemFx : MonoBehaviour
    {
        /// <summary>
        /// ZDO keys come from GetStableHashCode on fixed strings, so every client computes the same
        /// integer key. ZEnch holds an enchantment id hash, where 0 means none. ZEnchSide is 0 for
        /// the right hand or 1 for a left-hand bow. ZWorn holds the bitmask below, and ZDisplaceHit
        /// holds a network-time tick count.
        /// </summary>
        public static readonly int ZEnch = "fef_ench_fx".GetStableHashCode();
        public static readonly int ZEnchSide = "fef_ench_side".GetStableHashCode();
        public static readonly int ZWorn = "fef_worn_fx".GetStableHashCode();
        public static readonly int ZDisplaceHit = "fef_displace_hit".GetStableHashCode();

        /// <summary>
        /// Flags are OR-ed together into ZWorn; for example, cloak plus invisibility gives 1 | 4 =
        /// 5.
        /// </summary>
        public const int Displacement = 1;   // ZWorn bits
        public const int Speed = 2;
        public const int Invisible = 4;

        Player m_p;
        VisEquipment m_vis;
        ZNetView m_nv;
        /// <summary>
        /// Time.time after which the owner next recomputes and writes the synced values, so those
        /// writes happen at most four times a second.
        /// </summary>
        float m_nextOwner;

        // weapon enchantment
        int m_enchHash;
        /// <summary>
        /// The item instance the current effect was built for. Re-equipping gives a new instance,
        /// which no longer matches and forces a rebuild.
        /// </summary>
        GameObject m_enchItem;
        GameObject m_enchFx;
        /// <summary>
        /// Set when the hash matched no known enchantment or BuildEnch returned null, so the same
        /// hash and item pair is not retried every frame.
        /// </summary>
        bool m_enchFailed;
        /// <summary>
        /// Running count of effects built successfully, across all players; it is only ever
        /// incremented.
        /// </summary>
        public static int EnchBuilt;
        public string EnchShown => m_enchFx ? m_enchFx.name : null;
        public GameObject EnchFx => m_enchFx;

        // worn items
        int m_worn;
        /// <summary>
        /// Lazily created by Root() as the parent of every worn-item effect. Ours() uses it to keep
        /// those effects visible while the body is invisible.
        /// </summary>
        Transform m_root;
        ParticleSystem m_image;        // displaced image cluster
        ParticleSystem m_imageBurst;
        ParticleSystem m_trail;
        ParticleSystem m_dust;
        ParticleSystem m_shimmer;      // invisibility
        ParticleSystem m_fadeBurst;
        float m_imageSide = 1f;
        float m_nextJump;
        long m_lastHit;                // seen ZDisplaceHit
        Vector3 m_lastPos;
        /// <summary>
        /// Smoothed horizontal speed in units per second, updated by UpdateWorn and read by the
        /// trail and shimmer rates.
        /// </summary>
        float m_speed;
        /// <summary>
        /// Renderers switched off by invisibility, kept so the fade-in can turn them back on. A
        /// HashSet stops the per-frame rescan from adding the same renderer twice.
        /// </summary>
        readonly HashSet<Renderer> m_hidden = new HashSet<Renderer>();
        readonly List<Light> m_hiddenLights = new List<Light>();
        bool m_invis;
        /// <summary>
        /// Time of the last invisibility toggle; both fade ramps measure from here.
        /// </summary>
        float m_invisT = -10f;
        public int WornShown => m_worn;
        public int HiddenCount => m_hidden.Count;
        public bool Invis => m_invis;
        public ParticleSystem Image => m_image;
        public ParticleSystem ImageBurst => m_imageBurst;
        public ParticleSystem Trail => m_trail;
        public ParticleSystem ShimmerPs => m_shimmer;
        public float Speed_ => m_speed;

        void Awake()
        {
            // The component expects Player, VisEquipment and ZNetView on the same GameObject. If
            // m_nv or m_p is missing, LateUpdate does nothing.
            m_p = GetComponent<Player>();
            m_vis = GetComponent<VisEquipment>();
            m_nv = GetComponent<ZNetView>();
            // Seeding the position keeps the first speed sample from being measured against the
            // origin.
            m_lastPos = transform.position;
        }

        void OnDestroy()
        {
            // Only worn-item effects hang under m_root. Enchantment effects are parented to the
            // item instance instead.
            if (m_root) Destroy(m_root.gameObject);
        }

        // ---------------------------------------------------------------- sync

        public static int EnchHashFor(Player p, out int side)
        {
            // The right hand wins: if its active enchantment targets weapons, that id's hash is
            // returned with side 0. The left item is checked only when the right hand has none and
            // the left item is a bow, giving side 1. A return of 0 means there is no weapon
            // enchantment.
            side = 0;
            SrdEnch e = FefAttune.Active(p.RightItem);
            if (e != null && e.Target == EnchTarget.Weapon)
                return e.Id.GetStableHashCode();
            var l = p.LeftItem;
            if (l != null && l.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow)
            {
                e = FefAttune.Active(l);
                if (e != null && e.Target == EnchTarget.Weapon)
                {
                    side = 1;
                    return e.Id.GetStableHashCode();
                }
            }
            return 0;
        }

        public static int WornFor(Player p)
        {
            // Each active item whose id is CloakDisplacement or BootsSpeed sets its bit, and the
            // Invisible condition adds bit 4. Duplicate items just set the same bit again.
            int m = 0;
            foreach (SrdItemDef d in FefSrdItems.Active(p))
            {
                if (d.Id == "CloakDisplacement") m |= Displacement;
                else if (d.Id == "BootsSpeed") m |= Speed;
            }
            if (FefCond.Has(p, Cond.Invisible)) m |= Invisible;
            return m;
        }

        public static void DisplaceHit(Player p)
        {
            // Only the ZDO owner writes this value; any other caller returns silently. The stored
            // value is the current network time in ticks, and Displace bursts whenever it differs
            // from the value it last saw.
            ZNetView nv = p != null ? p.m_nview : null;
            if (nv == null || !nv.IsValid() || !nv.IsOwner() || ZNet.instance == null) return;
            nv.GetZDO().Set(ZDisplaceHit, ZNet.instance.GetTime().Ticks);
        }

        // ------------------------------------------------------------ applying

        void LateUpdate()
        {
            try
            {
                if (m_nv == null || !m_nv.IsValid() || m_p == null) return;
                ZDO zdo = m_nv.GetZDO();
                // Only the owner computes and writes, at most every 0.25 s. Each key is written
                // only when its stored value differs.
                if (m_nv.IsOwner() && Time.time >= m_nextOwner)
                {
                    m_nextOwner = Time.time + 0.25f;
                    int side;
                    int h = EnchHashFor(m_p, out side);
                    if (zdo.GetInt(ZEnch, 0) != h) zdo.Set(ZEnch, h);
                    if (zdo.GetInt(ZEnchSide, 0) != side) zdo.Set(ZEnchSide, side);
                    int w = WornFor(m_p);
                    if (zdo.GetInt(ZWorn, 0) != w) zdo.Set(ZWorn, w);
                }
                // These run on every client, and they read back from the ZDO rather than the
                // freshly computed values. So the owner's view follows the same path as everyone
                // else's, lagging by up to one 0.25 s write interval.
                UpdateEnch(zdo);
                UpdateWorn(zdo);
            }
            catch (Exception e)
            {
                // The component disables itself, so LateUpdate stops for this player. Nothing
                // already built is torn down here.
                Jotunn.Logger.LogWarning("Item fx: " + e.Message);
                enabled = false;
            }
        }

        // ----------------------------------------------------- enchantment fx

        void UpdateEnch(ZDO zdo)
        {
            int h = zdo.GetInt(ZEnch, 0);
            // A hash of 0 means no item; otherwise side 1 picks the left item instance and
            // anything else picks the right.
            GameObject item = h == 0 ? null
                : (zdo.GetInt(ZEnchSide, 0) == 1 ? m_vis.m_leftItemInstance : m_vis.m_rightItemInstance);
            // Skips the update when the hash and the instance are both unchanged, and the effect
            // exists, there is no item, or the last attempt failed. Example: same enchantment but
            // a re-equipped sword gives a new instance, so the old effect is destroyed and rebuilt
            // on the new one.
            if (h == m_enchHash && item == m_enchItem && (m_enchFx != null || item == null || m_enchFailed)) return;
            if (m_enchFx) Destroy(m_enchFx);
            m_enchFx = null;
            m_enchHash = h;
            m_enchItem = item;
            m_enchFailed = false;
            if (item == null || h == 0) return;

            SrdEnch e = null;
            // Only the hash is synced, so each candidate id is hashed and compared.
            // FefSrdItemsData.Enchantments is searched first, then FefSrdItems.Enchants.
            foreach (SrdEnch c in FefSrdItemsData.Enchantments)
                if (c.Id.GetStableHashCode() == h) { e = c; break; }
            if (e == null)
                foreach (SrdEnch c in FefSrdItems.Enchants.Values)
                    if (c.Id.GetStableHashCode() == h) { e = c; break; }
            if (e == null) { m_enchFailed = true; return; }

            // The id string, not the hash, is passed on because Specs switches on the id.
            m_enchFx = BuildEnch(item.transform, e.Id);
            if (m_enchFx != null) EnchBuilt++;
            else m_enchFailed = true;
        }

        /// <summary>Box over the blade: union of visible-mesh corners in item
        /// space, then along the longest axis only the part from 30% of the
        /// span off the end nearer the origin to the far end; the other axes
        /// are shrunk to 70%. Without any mesh a fixed box is used.</summary>
        public static Bounds BladeBox(Transform item)
        {
            // Skips disabled renderers and particle renderers, so effects already attached do not
            // enlarge the box.
            bool any = false;
            Bounds all = new Bounds();
            foreach (Renderer r in item.GetComponentsInChildren<Renderer>(false))
            {
                if (!r.enabled || r is ParticleSystemRenderer) continue;
                Mesh mh = r is SkinnedMeshRenderer sk ? sk.sharedMesh
                    : r.GetComponent<MeshFilter>()?.sharedMesh;
                if (mh == null) continue;
                Bounds b = mh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    // Corner i takes the min or max extent on x, y and z from bits 1, 2 and 4 of
                    // i. Each corner is then taken from renderer space to world space and on into
                    // item space.
                    Vector3 c = b.center + Vector3.Scale(b.extents, new Vector3(
                        (i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1,
                        (i & 4) == 0 ? -1 : 1));
                    Vector3 p = item.InverseTransformPoint(r.transform.TransformPoint(c));
                    if (!any) { all = new Bounds(p, Vector3.zero); any = true; }
                    else all.Encapsulate(p);
                }
            }
            // With no usable mesh, a thin box centred at (0, 0, 0.5) of size (0.05, 0.05, 0.6) in
            // item space is returned.
            if (!any)
                return new Bounds(new Vector3(0f, 0f, 0.5f), new Vector3(0.05f, 0.05f, 0.6f));
            // Picks the longest axis; ties keep the lower index.
            int long_ = 0;
            for (int i = 1; i < 3; i++)
                if (all.size[i] > all.size[long_]) long_ = i;
            float min = all.min[long_], max = all.max[long_];
            // bigEnd ends up as the end with the smaller absolute value (nearer the origin), and
            // smallEnd as the far end. Example: z from -0.1 to 1.0 gives bigEnd -0.1 and from =
            // -0.1 + 0.3 * 1.1 = 0.23. The centre z is then 0.615 and the size z 0.77, while x and
            // y sizes are scaled by 0.7.
            bool minBig = Mathf.Abs(max) >= Mathf.Abs(min);
            float bigEnd = minBig ? min : max, smallEnd = minBig ? max : min;
            float from = Mathf.Lerp(bigEnd, smallEnd, 0.3f);
            Vector3 c2 = all.center;
            c2[long_] = (from + smallEnd) * 0.5f;
            Vector3 s = all.size;
            s[long_] = Mathf.Abs(smallEnd - from);
            for (int i = 0; i < 3; i++) if (i != long_) s[i] *= 0.7f;
            return new Bounds(c2, s);
        }

        /// <summary>
        /// One emitter spec: a FefParticles kind name, start colour, emission per second, typical
        /// lifetime and size, maximum start speed and gravity modifier. BuildEnch widens Life and
        /// Size into random ranges.
        /// </summary>
        struct Fx
        {
            public string Kind;
            public Color Col;
            public float Rate, Life, Size, Speed, Gravity;
            public Fx(string k, Color c, float rate, float life, float size,
                      float speed = 0.05f, float gravity = 0f)
            {
                Kind = k; Col = c; Rate = rate; Life = life; Size = size;
                Speed = speed; Gravity = gravity;
            }
        }

        static void Specs(string id, List<Fx> fx, out Color light, out float lightI,
            out float flicker, out bool crackle)
        {
            // Defaults mean no light: lightI of 0 makes BuildEnch skip it. Any id not listed falls
            // to the default case, a faint glow.
            light = Color.white; lightI = 0f; flicker = 0f; crackle = false;
            switch (id)
            {
                // damage elements
                case "FlameTongue":
                    fx.Add(new Fx("flame", new Color(1f, .6f, .25f), 130, .35f, .1f, .05f, -.5f));
                    fx.Add(new Fx("spark", new Color(1f, .6f, .2f), 10, .8f, .03f, .4f, -.5f));
                    light = new Color(1f, .55f, .2f); lightI = 1.6f; flicker = .35f; break;
                case "FrostBrand":
                    fx.Add(new Fx("smoke", new Color(.8f, .95f, 1f, .85f), 30, 1.3f, .16f, .03f, .06f));
                    fx.Add(new Fx("glow", new Color(.7f, .95f, 1f), 40, .7f, .04f, .02f));
                    fx.Add(new Fx("spark", new Color(.85f, .97f, 1f), 10, .35f, .035f, .05f));
                    light = new Color(.6f, .85f, 1f); lightI = .6f; break;
                case "Lightning":
                    fx.Add(new Fx("spark", new Color(.65f, .82f, 1f), 120, .15f, .03f, 2.5f));
                    fx.Add(new Fx("glow", new Color(.55f, .75f, 1f), 30, .15f, .08f, .05f));
                    light = new Color(.6f, .8f, 1f); lightI = 1.2f; crackle = true; break;
                case "Thunderbolts":
                    fx.Add(new Fx("spark", new Color(1f, .95f, .7f), 110, .15f, .03f, 2.5f));
                    fx.Add(new Fx("glow", new Color(.7f, .8f, 1f), 30, .15f, .09f, .05f));
                    light = new Color(.85f, .9f, 1f); lightI = 1.2f; crackle = true; break;
                case "Venom":
                    fx.Add(new Fx("glow", new Color(.4f, 1f, .25f), 30, .9f, .04f, .01f, .8f));
                    fx.Add(new Fx("smoke", new Color(.45f, .9f, .25f, .7f), 14, 1.1f, .08f, .02f, -.03f));
                    break;
                case "Wounding":
                    fx.Add(new Fx("glow", new Color(1f, .12f, .1f), 28, .9f, .04f, .01f, .8f)); break;
                case "LifeStealing":
                    fx.Add(new Fx("smoke", new Color(.95f, .15f, .25f, .8f), 22, 1f, .11f, .05f, -.08f));
                    fx.Add(new Fx("glow", new Color(1f, .15f, .25f), 20, .7f, .035f, .05f));
                    light = new Color(.8f, .1f, .15f); lightI = .35f; flicker = .2f; break;
                case "Berserker":
                    fx.Add(new Fx("glow", new Color(1f, .25f, .12f), 18, .7f, .035f, .05f, -.1f)); break;
                case "HolyAvenger":
                    fx.Add(new Fx("glow", new Color(1f, .88f, .5f), 45, 1.1f, .05f, .05f, -.18f));
                    fx.Add(new Fx("spark", new Color(1f, .95f, .75f), 6, .4f, .03f, .1f));
                    light = new Color(1f, .9f, .6f); lightI = 1.3f; flicker = .08f; break;
                case "Disruption":
                    fx.Add(new Fx("glow", new Color(1f, .96f, .82f), 30, .9f, .045f, .04f, -.12f));
                    light = new Color(1f, .95f, .8f); lightI = .8f; break;
                case "Vorpal":
                    fx.Add(new Fx("spark", new Color(1f, .92f, .92f), 25, .25f, .04f, .6f));
                    fx.Add(new Fx("glow", new Color(1f, .4f, .4f), 16, .5f, .03f, .02f));
                    break;
                case "NineLives":
                    fx.Add(new Fx("smoke", new Color(.7f, .35f, 1f, .8f), 20, 1.1f, .1f, .04f, -.05f)); break;
                case "Sharpness":
                    fx.Add(new Fx("spark", Color.white, 18, .25f, .04f, .6f)); break;
                case "Vicious":
                    fx.Add(new Fx("spark", new Color(1f, .6f, .55f), 15, .25f, .04f, .6f)); break;
                case "DragonSlayer":
                    fx.Add(new Fx("glow", new Color(1f, .5f, .2f), 16, .8f, .035f, .04f, -.1f)); break;
                case "GiantSlayer":
                    fx.Add(new Fx("glow", new Color(.85f, .7f, .4f), 16, .8f, .035f, .04f, -.1f)); break;
                case "Smiting":
                    fx.Add(new Fx("glow", new Color(.7f, .85f, 1f), 16, .8f, .035f, .04f, -.1f)); break;
                // scaling-only: a faint sheen
                case "Weapon3":
                    fx.Add(new Fx("glow", new Color(.75f, .85f, 1f), 28, .8f, .04f, .03f, -.08f));
                    light = new Color(.75f, .85f, 1f); lightI = .3f; break;
                case "Weapon2":
                    fx.Add(new Fx("glow", new Color(.75f, .85f, 1f), 18, .8f, .035f, .03f, -.08f)); break;
                default:
                    fx.Add(new Fx("glow", new Color(.75f, .85f, 1f), 10, .8f, .03f, .03f, -.08f)); break;
            }
        }

        /// <summary>Particle emitters filling the blade box, one per spec of
        /// the enchantment, plus a point light when the spec has one.</summary>
        public static GameObject BuildEnch(Transform item, string id)
        {
            // The box is measured before the root is attached. The root sits at the box centre in
            // item space, and each emitter's box shape uses the box size, so particles fill the
            // blade.
            Bounds b = BladeBox(item);
            GameObject root = new GameObject("fef_ench_" + id);
            root.transform.SetParent(item, false);
            root.transform.localPosition = b.center;
            root.layer = item.gameObject.layer;
            var fx = new List<Fx>();
            Specs(id, fx, out Color lc, out float lI, out float flick, out bool crack);
            int n = 0;
            foreach (var f in fx)
            {
                ParticleSystem ps = FefParticles.Make(root.transform, f.Kind, "ps" + (n++));
                // A failed Make is skipped, but n has already advanced, so names stay tied to the
                // spec index.
                if (!ps) continue;
                var main = ps.main;
                main.startColor = f.Col;
                // Lifetime spans 70% to 120% of Life and size spans 60% to 130% of Size. For
                // example, FlameTongue's 0.35 s life becomes 0.245 to 0.42 s.
                main.startLifetime = new ParticleSystem.MinMaxCurve(f.Life * .7f, f.Life * 1.2f);
                main.startSize = new ParticleSystem.MinMaxCurve(f.Size * .6f, f.Size * 1.3f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(0f, f.Speed);
                main.gravityModifier = f.Gravity;
                main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
                var em = ps.emission;
                em.rateOverTime = f.Rate;
                var sh = ps.shape;
                sh.shapeType = ParticleSystemShapeType.Box;
                sh.scale = b.size;
                sh.randomDirectionAmount = 1f;
                // Flames get a shorter fade (0.2) than every other kind (0.5).
                FefParticles.FadeInOut(ps, f.Kind == "flame" ? .2f : .5f);
                ps.Play();
            }
            if (lI > 0f)
            {
                var lg = new GameObject("light");
                lg.transform.SetParent(root.transform, false);
                var l = lg.AddComponent<Light>();
                l.type = LightType.Point;
                l.color = lc;
                l.intensity = lI;
                // Light range grows with intensity: 1.6 gives a range of 4.1.
                l.range = 2.5f + lI;
                l.shadows = LightShadows.None;
                var f = lg.AddComponent<FefFxLight>();
                // The light component receives the base intensity and the flicker and crackle
                // settings from Specs.
                f.L = l; f.Base = lI; f.Flicker = flick; f.Crackle = crack;
            }
            return root;
        }

        // ------------------------------------------------------- worn items

        Transform Root()
        {
            // Created once and shared by every worn effect and by the fade burst; it copies the
            // player's layer.
            if (m_root) return m_root;
            var g = new GameObject("fef_worn_fx");
            g.transform.SetParent(transform, false);
            g.layer = gameObject.layer;
            m_root = g.transform;
            return m_root;
        }

        Transform Bone(string n)
        {
            // Returns null when GearBody.Of gives nothing, and callers then fall back to the
            // player transform.
            GearBody b = GearBody.Of(m_vis);
            return b == null ? null : b.Bone(n);
        }

        void UpdateWorn(ZDO zdo)
        {
            int w = zdo.GetInt(ZWorn, 0);
            Vector3 pp = transform.position;
            // Speed is the horizontal distance moved since the last frame divided by dt, with dt
            // floored to avoid dividing by zero. Example: 0.1 moved in 0.02 s gives 5.
            float dt = Mathf.Max(Time.deltaTime, 0.0001f);
            float spd = new Vector2(pp.x - m_lastPos.x, pp.z - m_lastPos.z).magnitude / dt;
            m_lastPos = pp;
            if (spd > 40f) spd = 0f; // teleport
            // Exponential smoothing with factor dt * 8, capped at 1; at 60 fps that is about 0.13
            // per frame.
            m_speed = Mathf.Lerp(m_speed, spd, Mathf.Clamp01(dt * 8f));

            // Each effect is built when its bit appears and destroyed through Kill when the bit
            // clears.
            if ((w & Displacement) != 0) Displace(zdo);
            else Kill(ref m_image, ref m_imageBurst);

            if ((w & Speed) != 0) SpeedTrail();
            else Kill(ref m_trail, ref m_dust);

            // Invisibility is called every frame, even when the bit is off, because switching off
            // still runs a fade-in ramp.
            Invisibility((w & Invisible) != 0);
            m_worn = w;
        }

        static void Kill(ref ParticleSystem a, ref ParticleSystem b)
        {
            // Each system's GameObject is destroyed, and both references are cleared so the next
            // build starts fresh.
            if (a) Destroy(a.gameObject);
            if (b) Destroy(b.gameObject);
            a = null; b = null;
        }

        void Displace(ZDO zdo)
        {
            // Without a Spine1 bone, the image's height offset works out to zero.
            Transform hip = Bone("Spine1") ?? transform;
            if (!m_image)
            {
                m_image = FefParticles.Make(Root(), "glow", "displaced_image");
                if (!m_image) return;
                var main = m_image.main;
                main.startColor = new ParticleSystem.MinMaxGradient(
                    new Color(.55f, .4f, .9f), new Color(.4f, 1f, .95f));
                main.startLifetime = new ParticleSystem.MinMaxCurve(.35f, .7f);
                main.startSize = new ParticleSystem.MinMaxCurve(.05f, .11f);
                main.startSpeed = 0f;
                // Local simulation keeps live particles attached to the image as it is moved each
                // frame and jumps sides.
                main.simulationSpace = ParticleSystemSimulationSpace.Local;
                var em = m_image.emission;
                em.rateOverTime = 160f;
                var sh = m_image.shape;
                sh.shapeType = ParticleSystemShapeType.Box;
                sh.scale = new Vector3(.45f, 1.7f, .25f);
                FefParticles.FadeInOut(m_image, .6f);
                m_image.Play();
                // The burst is a child of the image and shares its box. It never loops and has
                // zero rate, so it only fires through Emit on hits.
                m_imageBurst = FefParticles.Make(m_image.transform, "spark", "displaced_burst");
                if (m_imageBurst)
                {
                    var bm = m_imageBurst.main;
                    bm.loop = false;
                    bm.startColor = new Color(.6f, .9f, 1f);
                    bm.startLifetime = .5f;
                    bm.startSize = new ParticleSystem.MinMaxCurve(.03f, .08f);
                    bm.startSpeed = new ParticleSystem.MinMaxCurve(1f, 2.5f);
                    var be = m_imageBurst.emission;
                    be.rateOverTime = 0f;
                    var bs = m_imageBurst.shape;
                    bs.shapeType = ParticleSystemShapeType.Box;
                    bs.scale = new Vector3(.45f, 1.7f, .25f);
                    FefParticles.FadeInOut(m_imageBurst, .3f);
                }
                // The current hit value is recorded at creation, so a hit stored before the cloak
                // appeared does not fire a burst.
                m_lastHit = zdo.GetLong(ZDisplaceHit, 0);
            }
            // Offset to one side at torso height, switching sides every couple
            // of seconds.
            if (Time.time >= m_nextJump)
            {
                // m_nextJump starts at 0, so the first frame flips the side immediately, from +1
                // to -1.
                m_imageSide = -m_imageSide;
                m_nextJump = Time.time + UnityEngine.Random.Range(1.8f, 3.5f);
            }
            Transform t = m_image.transform;
            t.rotation = transform.rotation;
            // The image sits 0.42 to the player's right times the side, at the Spine1 bone's
            // height.
            t.position = transform.position + transform.right * (.42f * m_imageSide)
                + Vector3.up * (hip.position.y - transform.position.y);

            long h = zdo.GetLong(ZDisplaceHit, 0);
            // Any change in the stored tick count fires 60 sparks once.
            if (h != m_lastHit)
            {
                m_lastHit = h;
                if (m_imageBurst) m_imageBurst.Emit(60);
            }
        }

        void SpeedTrail()
        {
            // Both systems start with zero emission; the rates below are set every frame.
            if (!m_trail)
            {
                m_trail = FefParticles.Make(Root(), "spark", "speed_trail");
                if (!m_trail) return;
                var main = m_trail.main;
                main.startColor = new Color(1f, .85f, .45f);
                main.startLifetime = new ParticleSystem.MinMaxCurve(.35f, .6f);
                main.startSize = new ParticleSystem.MinMaxCurve(.07f, .13f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(.5f, 1.5f);
                var te = m_trail.emission;
                te.rateOverTime = 0f;
                var ts = m_trail.shape;
                ts.scale = new Vector3(.25f, .15f, .1f);
                FefParticles.FadeInOut(m_trail, .2f);
                m_trail.Play();
                m_dust = FefParticles.Make(Root(), "smoke", "speed_dust");
                if (m_dust)
                {
                    var dm = m_dust.main;
                    dm.startColor = new Color(.85f, .75f, .6f, .7f);
                    dm.startLifetime = new ParticleSystem.MinMaxCurve(.6f, 1f);
                    dm.startSize = new ParticleSystem.MinMaxCurve(.15f, .3f);
                    dm.startSpeed = new ParticleSystem.MinMaxCurve(0f, .3f);
                    dm.gravityModifier = new ParticleSystem.MinMaxCurve(-.02f);
                    var de = m_dust.emission;
                    de.rateOverTime = 0f;
                    var ds = m_dust.shape;
                    ds.scale = new Vector3(.3f, .05f, .2f);
                    FefParticles.FadeInOut(m_dust, 2f);
                    m_dust.Play();
                }
            }
            // The trail runs only above 4.5 and never while invisible.
            bool moving = m_speed > 4.5f && !m_invis;
            // Uses the midpoint of both feet when both bones exist, otherwise the player position.
            Vector3 foot = Bone("LeftFoot") != null && Bone("RightFoot") != null
                ? (Bone("LeftFoot").position + Bone("RightFoot").position) * .5f
                : transform.position;
            m_trail.transform.position = foot + Vector3.up * .08f;
            // Aims emission backward and slightly upward.
            m_trail.transform.rotation = Quaternion.LookRotation(
                -transform.forward + Vector3.up * .25f);
            var em = m_trail.emission;
            // Rate is 20 per unit of speed, capped at 200; for example, 6 gives 120 particles a
            // second, and the cap is reached at 10.
            em.rateOverTime = moving ? Mathf.Clamp(m_speed * 20f, 0f, 200f) : 0f;
            if (m_dust)
            {
                // Dust is pinned just above the player's base height, under the feet, and emits
                // only while grounded at 2 per unit of speed.
                m_dust.transform.position = new Vector3(foot.x, transform.position.y + .05f, foot.z);
                var de = m_dust.emission;
                de.rateOverTime = moving && m_p.IsOnGround() ? m_speed * 2f : 0f;
            }
        }

        // True for our own effect renderers, which stay visible.
        bool Ours(Renderer r) => m_root != null && r.transform.IsChildOf(m_root);

        void Invisibility(bool on)
        {
            if (on != m_invis)
            {
                // Each toggle records its start time and fires one 90-particle burst at chest
                // height. The burst system is built on first use and reused after that.
                m_invis = on;
                m_invisT = Time.time;
                // Fade burst reused by both states.
                if (!m_fadeBurst)
                {
                    m_fadeBurst = FefParticles.Make(Root(), "glow", "fade_burst");
                    if (m_fadeBurst)
                    {
                        var bm = m_fadeBurst.main;
                        bm.loop = false;
                        bm.startColor = new Color(.85f, .92f, 1f, .8f);
                        bm.startLifetime = new ParticleSystem.MinMaxCurve(.5f, .9f);
                        bm.startSize = new ParticleSystem.MinMaxCurve(.03f, .07f);
                        bm.startSpeed = new ParticleSystem.MinMaxCurve(.1f, .5f);
                        bm.gravityModifier = new ParticleSystem.MinMaxCurve(-.1f);
                        var be = m_fadeBurst.emission;
                        be.rateOverTime = 0f;
                        var bs = m_fadeBurst.shape;
                        bs.scale = new Vector3(.5f, 1.8f, .3f);
                        FefParticles.FadeInOut(m_fadeBurst, .3f);
                    }
                }
                if (m_fadeBurst)
                {
                    m_fadeBurst.transform.position = transform.position + Vector3.up * .9f;
                    m_fadeBurst.Emit(90);
                }
            }

            if (m_invis)
            {
                // Peeled in over ~a second so the fade-out doesn't pop.
                float k = Mathf.Clamp01((Time.time - m_invisT) / .9f);
                // Renderers are rescanned every frame, so gear equipped while invisible is caught
                // too. Our own effects and renderers already disabled are left alone and are never
                // switched back on later.
                foreach (Renderer r in GetComponentsInChildren<Renderer>())
                {
                    if (r == null || !r.enabled || Ours(r) || m_hidden.Contains(r)) continue;
                    m_hidden.Add(r);
                }
                // Each frame a renderer stays visible with probability 1 - (0.6k² + 0.4k). At k =
                // 0.5 that is 0.65, and at k = 1 every renderer is off.
                foreach (Renderer r in m_hidden)
                    if (r != null) r.enabled = k < 1f && UnityEngine.Random.value > k * k * .6f + k * .4f;
                // Carried lights are switched off only once the fade is complete, and each one is
                // recorded for restoring.
                if (k >= 1f)
                {
                    // Carried lights go dark too, except our own worn effects.
                    foreach (Light l in GetComponentsInChildren<Light>())
                    {
                        if (l == null || !l.enabled) continue;
                        if (m_root != null && l.transform.IsChildOf(m_root)) continue;
                        l.enabled = false;
                        m_hiddenLights.Add(l);
                    }
                }
                Shimmer(true);
            }
            else
            {
                // Switching off stops the shimmer and restores the lights at once, while the
                // renderers fade back in.
                Shimmer(false);
                foreach (Light l in m_hiddenLights)
                    if (l != null) l.enabled = true;
                m_hiddenLights.Clear();
                // When nothing is hidden there is nothing to fade, which is also the case before
                // invisibility is ever used.
                if (m_hidden.Count == 0) return;
                // Renderers fade in over 0.54 s, each one visible with probability k per frame. At
                // k = 1 all are on and the set is cleared.
                float k = Mathf.Clamp01((Time.time - m_invisT) / .54f);
                bool done = k >= 1f;
                foreach (Renderer r in m_hidden)
                    if (r != null) r.enabled = done || UnityEngine.Random.value < k;
                if (done) m_hidden.Clear();
            }
        }

        void Shimmer(bool on)
        {
            if (!on)
            {
                // Only the emission is zeroed, so existing particles finish and the system is kept
                // for reuse.
                if (m_shimmer)
                {
                    var em = m_shimmer.emission;
                    em.rateOverTime = 0f;
                }
                return;
            }
            if (!m_shimmer)
            {
                m_shimmer = FefParticles.Make(Root(), "glow", "invisible_shimmer");
                if (!m_shimmer) return;
                var main = m_shimmer.main;
                main.startColor = new Color(.8f, .9f, 1f, .55f);
                main.startLifetime = new ParticleSystem.MinMaxCurve(.3f, .6f);
                main.startSize = new ParticleSystem.MinMaxCurve(.02f, .045f);
                main.startSpeed = 0f;
                var sh = m_shimmer.shape;
                sh.scale = new Vector3(.45f, 1.7f, .25f);
                FefParticles.FadeInOut(m_shimmer, .5f);
                m_shimmer.Play();
            }
            m_shimmer.transform.position = transform.position + Vector3.up * .9f;
            m_shimmer.transform.rotation = transform.rotation;
            // The local player always sees 14 particles a second on themselves. Other clients see
            // shimmer only when the player moves faster than 1: speed 3 gives 16 a second, and
            // standing still gives none.
            float rate = m_p == Player.m_localPlayer ? 14f
                : m_speed > 1f ? 10f + m_speed * 2f : 0f;
            var e = m_shimmer.emission;
            e.rateOverTime = rate;
        }
    }
}
