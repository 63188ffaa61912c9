/*
 * Plays a monster's signature attack as short-lived visuals on every peer. A swing on the owning
 * peer passes OnAttackStart's checks (a registered signature, an optional weapon filter, a
 * per-caster cooldown and a range test). Send then broadcasts the caster and aim point, and each
 * receiving peer resolves the caster in OnRpc, culls by camera distance and calls Play. Play
 * creates a root GameObject and hands it to the breath, gaze, wail or bolt builder, which attaches
 * particle systems, lights and LineRenderers and installs Anchor and Tick closures on its
 * FefSigLife. RegisterRpcs must run once a routed RPC instance exists for peers to receive either
 * RPC; a separate route turns a player to stone after a failed "Petrifying" save.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// The monsters' signature attacks (breaths, gazes, the wail and the
    /// lightning strike), plus the "petrifying" look.
    ///
    /// Attack start sends the effect once from the owner through a routed RPC;
    /// every observer draws it as a purely local GameObject. Without a network
    /// the same code plays locally.
    ///
    /// The art is built at runtime, so nothing is bundled: the beams and rings
    /// are LineRenderers, the rest are particle systems. The wail's distortion
    /// ripple uses a stock distortion material only if one is found and its
    /// shader is supported, and is left out otherwise.
    /// </summary>
    public static class FefSigFx
    {
        /// <summary>
        /// Registration and invocation both look handlers up by these strings, so they must match
        /// on every peer; the first carries the caster's ZDOID and an aim point, the second a
        /// character's ZDOID and a duration in seconds.
        /// </summary>
        public const string Rpc = "FEF_SigFx";
        public const string RpcStone = "FEF_SigStone";

        #region state

        /// <summary>Everything drawn, for the clear command.</summary>
        public static readonly List<GameObject> Live = new List<GameObject>();
        /// <summary>
        /// Played counts every root Play creates on this machine, even when building it threw; Sent
        /// counts only broadcasts from this machine, so in single player it stays at zero while
        /// Played rises.
        /// </summary>
        public static int Played;
        public static int Sent;

        /// <summary>
        /// Built once when the class is first used; lookups ignore case, so "hellhound" finds the
        /// HellHound entry.
        /// </summary>
        public static readonly Dictionary<string, SigDef> Defs = Build();

        /// <summary>
        /// Maps a caster's Unity instance id to the Time.time before which it may not send again.
        /// </summary>
        static readonly Dictionary<int, float> s_next = new Dictionary<int, float>();

        /// <summary>
        /// Lazy caches: the line material is made on first use and kept, and the distortion search
        /// runs at most once, with s_distortTried recording that it ran even when it found nothing.
        /// </summary>
        static Material s_lineMat;
        static Material s_distort;
        static bool s_distortTried;

        #endregion

        #region definitions

        /// <summary>
        /// The baseline signatures first, then the extra ones supplied by
        /// FefEpicBosses.Sigs through the same add callback.
        /// </summary>
        static Dictionary<string, SigDef> Build()
        {
            // Keys compare without case, and add writes through the indexer, so an id added twice
            // keeps its last definition instead of throwing.
            var d = new Dictionary<string, SigDef>(StringComparer.OrdinalIgnoreCase);
            void add(string id, string name, SigKind k, string style, float range,
                     float dur, float cd, string filter = null)
            {
                d[id] = new SigDef { Id = id, Name = name, Kind = k, Style = style,
                    Range = range, Duration = dur, Cooldown = cd, WeaponFilter = filter };
            }
            // After the style come range in metres before size scaling, then duration and cooldown
            // in seconds.
            add("RedDragonWyrmling", "Fire Breath", SigKind.Cone, "fire", 7f, 1.4f, 10f);
            add("HellHound", "Fire Breath", SigKind.Cone, "fire", 5f, 1.1f, 9f);
            add("WhiteDragonWyrmling", "Cold Breath", SigKind.Cone, "frost", 7f, 1.4f, 10f);
            // Only plays when the attack's weapon is its spit.
            add("AdultWhiteDragon", "Cold Breath", SigKind.Cone, "frost", 14f, 1.8f, 12f, filter: "spit");
            add("WinterWolf", "Cold Breath", SigKind.Cone, "frost", 5f, 1.1f, 9f);
            add("IronGolem", "Poison Breath", SigKind.Cloud, "poison", 6f, 1.6f, 12f);
            add("Ankheg", "Acid Spray", SigKind.Spray, "acid", 6f, 0.9f, 8f);
            add("Gorgon", "Petrifying Breath", SigKind.Cloud, "stone", 6f, 1.5f, 12f);
            add("Basilisk", "Petrifying Gaze", SigKind.Gaze, "petrify", 12f, 1.2f, 10f);
            add("Mummy", "Dreadful Glare", SigKind.Gaze, "dread", 12f, 1.1f, 12f);
            add("Lich", "Paralysing Gaze", SigKind.Gaze, "paralyse", 15f, 1.2f, 12f);
            add("Banshee", "Wail", SigKind.Wail, "wail", 10f, 1.3f, 15f);
            add("StormGiant", "Lightning Strike", SigKind.Lightning, "storm", 18f, 0.75f, 10f);
            // Runs after the baseline list, so any of its entries with a baseline id replaces that
            // entry.
            FefEpicBosses.Sigs(add);
            return d;
        }

        /// <summary>The signature registered under this id, or null.</summary>
        public static SigDef Of(string id)
        {
            // The null test is needed because a Dictionary lookup throws on a null key.
            return id != null && Defs.TryGetValue(id, out var d) ? d : null;
        }

        /// <summary>Looked up by the creature's bestiary entry id.</summary>
        public static SigDef Of(Character c)
        {
            var f = FefBestiary.Of(c);
            // Creatures without a bestiary entry get null, and Play then builds nothing for them.
            return f != null ? Of(f.Id) : null;
        }
        #endregion

        #region RPC

        public static void RegisterRpcs()
        {
            // With no routed RPC instance nothing is registered; Send and OnSaveFailed then fall
            // back to playing locally.
            if (ZRoutedRpc.instance == null) return;
            // Each registration sits in its own try, so an ArgumentException from one does not
            // stop the other.
            try { ZRoutedRpc.instance.Register<ZDOID, Vector3>(Rpc, OnRpc); }
            catch (ArgumentException) { }
            try { ZRoutedRpc.instance.Register<ZDOID, float>(RpcStone, OnRpcStone); }
            catch (ArgumentException) { }
        }

        /// <summary>Called once per swing, at the top of the attack. Only the
        /// owner's copy sends.</summary>
        public static void OnAttackStart(Humanoid h, ItemDrop.ItemData weapon)
        {
            // Only creatures carrying FefMonster are considered here, and the signature comes from
            // its DefId.
            if (h == null || !h.TryGetComponent<FefMonster>(out var m)) return;
            var def = Of(m.DefId);
            // Non-owners, dead casters and invalid network views return here, so only the owning
            // peer sends.
            if (def == null || h.m_nview == null || !h.m_nview.IsValid()
                || !h.m_nview.IsOwner() || h.IsDead()) return;
            if (def.WeaponFilter != null)
            {
                // The filter is matched as a case-insensitive substring of the drop prefab name
                // and the shared item name joined by a space. With no weapon the string is a
                // single space, so a filtered signature never plays. Example: the "spit" filter
                // passes a weapon whose prefab name contains "Spit".
                string w = ((weapon?.m_dropPrefab != null ? weapon.m_dropPrefab.name : "")
                    + " " + weapon?.m_shared?.m_name);
                if (w.IndexOf(def.WeaponFilter, StringComparison.OrdinalIgnoreCase) < 0) return;
            }
            // A per-instance cooldown.
            int id = h.GetInstanceID();
            // Still cooling down: this swing plays nothing and the stored time is left unchanged.
            if (s_next.TryGetValue(id, out float next) && Time.time < next) return;

            // Aim at the target, or straight ahead of the caster if it has none.
            Character target = h.GetComponent<MonsterAI>()?.m_targetCreature;
            // k is the caster's size factor from SizeOf, used for both the range test and the
            // fallback aim.
            float k = SizeOf(h);
            Vector3 aim;
            if (target != null && !target.IsDead())
            {
                aim = target.GetCenterPoint();
                // A target beyond 1.6 times the scaled range plus 2 m plays nothing and, since the
                // cooldown is written further down, spends no cooldown. Example: a HellHound,
                // range 5 at k 1, may start only with its target within 10 m.
                if (Vector3.Distance(aim, h.transform.position) > def.Range * k * 1.6f + 2f) return;
            }
            else
                aim = Eye(h).position + h.transform.forward * def.Range * k;

            // Entries are never removed one by one; past 512 casters the whole table is emptied,
            // which resets every cooldown at once.
            if (s_next.Count > 512) s_next.Clear();
            // Example: a Banshee that wails now may wail again 15 seconds later.
            s_next[id] = Time.time + def.Cooldown;
            Send(h, aim);
        }

        public static void Send(Character c, Vector3 aim)
        {
            if (c == null) return;
            // Either plays here or broadcasts, never both; the local path does not count toward
            // Sent.
            if (ZRoutedRpc.instance == null || c.m_nview == null || !c.m_nview.IsValid())
            {
                Play(c, aim);   // single player: the same code, locally
                return;
            }
            Sent++;
            // Target 0 broadcasts to all peers; with a network nothing is played directly, so the
            // caster's own peer draws through OnRpc like any other.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, c.GetZDOID(), aim);
        }

        static void OnRpc(long sender, ZDOID id, Vector3 aim)
        {
            // Any exception while resolving or drawing is caught here and logged by its message
            // alone.
            try
            {
                // The caster is found again from its ZDOID; a peer that has not loaded that object
                // finds nothing and draws nothing.
                var obj = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
                var c = obj != null ? obj.GetComponent<Character>() : null;
                if (c == null) return;
                // A signature too far from the camera to be seen is never drawn.
                var cam = Utils.GetMainCamera();
                // The distance is from the camera to the caster, not to the aim point; with no
                // camera there is no cull.
                if (cam != null
                    && Vector3.Distance(cam.transform.position, c.transform.position) > 120f) return;
                Play(c, aim);
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("Signature fx: " + e.Message); }
        }

        #endregion

        #region the petrifying look

        /// <summary>Turns the player to stone for a while when a "Petrifying"
        /// save fails: locally without a network, otherwise for everyone
        /// through the stone RPC.</summary>
        public static void OnSaveFailed(Player p, string label, float ttl)
        {
            // The label must equal "Petrifying" exactly, case included; any other failed save is
            // ignored.
            if (p == null || label != "Petrifying") return;
            // Same fallback as Send: local without a network, otherwise a broadcast that reaches
            // every peer, this one included.
            if (ZRoutedRpc.instance == null || p.m_nview == null || !p.m_nview.IsValid())
                Stone(p, ttl);
            else
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcStone, p.GetZDOID(), ttl);
        }

        /// <summary>
        /// Unlike OnRpc there is no camera cull and no try, so any peer that has the player loaded
        /// stones it.
        /// </summary>
        static void OnRpcStone(long sender, ZDOID id, float ttl)
        {
            var obj = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
            var c = obj != null ? obj.GetComponent<Character>() : null;
            if (c != null) Stone(c, ttl);
        }

        public static FefStoneLook Stone(Character c, float seconds)
        {
            if (c == null) return null;
            // Reuses a FefStoneLook already on the character, so repeated calls extend one effect
            // instead of stacking components.
            var s = c.GetComponent<FefStoneLook>() ?? c.gameObject.AddComponent<FefStoneLook>();
            // Until only moves later: the request is clamped to 0.5–30 s and a shorter one keeps
            // the existing end. Example: with 5 s left, Stone(c, 2) leaves Until alone, while
            // Stone(c, 60) sets it 30 s from now.
            s.Until = Mathf.Max(s.Until, Time.time + Mathf.Clamp(seconds, 0.5f, 30f));
            return s;
        }

        #endregion

        #region geometry helpers

        /// <summary>World height of the model: collider height scaled by the
        /// creature's own transform scale.</summary>
        public static float SizeOf(Character c)
        {
            // 1.8 m is the reference height for factor 1; it stands when the collider is missing
            // or reading it throws.
            float h = 1.8f;
            try { if (c.m_collider != null) h = c.m_collider.height * c.transform.lossyScale.y; }
            catch { }
            // Example: a collider 3.6 m tall at scale 1 gives 2; small creatures bottom out at
            // 0.45 and large ones top out at 4.
            return Mathf.Clamp(h / 1.8f, 0.45f, 4f);
        }

        public static Transform Eye(Character c)
        {
            // Falls back from the eye to the head, to a child named Head under Visual, and finally
            // to the root, so callers always get a transform.
            if (c.m_eye != null) return c.m_eye;
            if (c.m_head != null) return c.m_head;
            var vis = c.transform.Find("Visual");
            var head = vis != null ? Utils.FindChild(vis, "Head", Utils.IterativeSearchType.DepthFirst) : null;
            return head != null ? head : c.transform;
        }

        static Transform Hand(Character c)
        {
            // Searches under Visual when that child exists, otherwise the whole character.
            var vis = c.transform.Find("Visual") ?? c.transform;
            // Exact names are tried first, in this order, before the looser name test below.
            string[] known = { "RightHand", "Hand_R", "hand_R", "R_Hand",
                               "Bip001 R Hand", "RightArm" };
            foreach (string n in known)
            {
                var t = Utils.FindChild(vis, n, Utils.IterativeSearchType.DepthFirst);
                if (t != null) return t;
            }
            // Otherwise takes the first descendant, Visual itself included, whose lowercase name
            // holds "hand" plus a right-side mark: "right", an "_r" or ".r" ending, or " r ". Null
            // means no hand, and Bolt then anchors above the eye.
            foreach (Transform t in vis.GetComponentsInChildren<Transform>())
            {
                string n = t.name.ToLowerInvariant();
                if (n.Contains("hand") && (n.Contains("right") || n.EndsWith("_r")
                    || n.EndsWith(".r") || n.Contains(" r "))) return t;
            }
            return null;
        }
        #endregion

        #region materials

        /// <summary>One shared material for every LineRenderer here, on the
        /// default sprite shader, alpha in the colour.</summary>
        static Material LineMat()
        {
            if (s_lineMat != null) return s_lineMat;
            // Created once and shared by every LineRenderer here, so any change to it reaches all
            // lines.
            s_lineMat = new Material(Shader.Find("Sprites/Default")) { name = "fef_sig_line" };
            // Make the whole line bright with soft ends — hot core, fading edges.
            var tex = new Texture2D(4, 64, TextureFormat.RGBA32, false) { name = "fef_sig_line", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            // 4 by 64 pixels filled row by row at index y*4+x; with Stretch texture mode the rows
            // run across the line's width, so y is the position from one edge to the other.
            var px = new Color32[256];
            for (int y = 0; y < 64; y++)
            {
                // Vertical profile: bright centre, dim edges.
                float u = Mathf.Abs(y / 63f * 2f - 1f);
                // u is 0 at the middle and 1 at either edge, so alpha falls from about 0.97 near
                // the centre rows to 0 at rows 0 and 63.
                float a = Mathf.Pow(1f - u, 1.6f);
                // Width profile applied per-texel as brightness.
                byte lum = (byte)(255f * Mathf.Lerp(0.75f, 1f, Mathf.Clamp01(1f - u * 3f)));
                // Green runs from 255 at the centre down to 191 once u reaches one third and stays
                // there to the edge, while red and blue stay full; the line's vertex colour is
                // multiplied in by the Sprites/Default shader.
                for (int x = 0; x < 4; x++)
                    px[y * 4 + x] = new Color32(255, lum, 255, (byte)(255f * a));
            }
            tex.SetPixels32(px);
            // Uploads without mipmaps and drops the CPU copy, so these pixels can't be read or
            // edited afterwards.
            tex.Apply(false, true);
            s_lineMat.mainTexture = tex;
            return s_lineMat;
        }

        /// <summary>A refraction material for the wail's shockwave: the first
        /// stock particle material whose name or shader mentions "distort" and
        /// whose shader is supported, or null, and the effect draws without
        /// it. Searched only once.</summary>
        public static Material Distortion()
        {
            // Also returns the cached null when an earlier search found nothing or ran before
            // ZNetScene existed.
            if (s_distortTried) return s_distort;
            s_distortTried = true;
            try
            {
                if (ZNetScene.instance == null) return null;
                // Walks every registered prefab, inactive children included, and keeps the first
                // match in prefab order.
                foreach (var book in ZNetScene.instance.m_prefabs)
                {
                    if (book == null) continue;
                    foreach (var r in book.GetComponentsInChildren<ParticleSystemRenderer>(true))
                    {
                        var m = r.sharedMaterial;
                        if (m == null || m.shader == null) continue;
                        string n = (m.name + " " + m.shader.name).ToLowerInvariant();
                        if (!n.Contains("distort")) continue;
                        // A material whose shader can't run on this GPU is skipped, so the wail
                        // then draws without refraction.
                        if (!m.shader.isSupported) continue;
                        s_distort = m;
                        Jotunn.Logger.LogInfo("Signature fx: distortion material " + book.name + "/" + m.name);
                        return m;
                    }
                }
            }
            catch { }
            return null;
        }
        #endregion

        #region particle builders

        static Gradient Fade(Color a, Color b, float peak = 0.12f)
        {
            // Colour runs from a to b, while alpha rises from 0 to full at peak, eases to 0.6 at
            // 60 % of life and reaches 0 at the end.
            var g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(a, 0f), new GradientColorKey(b, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, peak),
                        new GradientAlphaKey(0.6f, 0.6f), new GradientAlphaKey(0f, 1f) });
            return g;
        }

        /// <summary>A particle system made by FefParticles under the given
        /// parent. Every pool is hard-capped: a particle has no ZDO and no RPC,
        /// but it is still draw calls.</summary>
        static ParticleSystem Ps(Transform parent, string kind, string name,
            Color c0, Color c1, Vector2 life, Vector2 size, Vector2 speed, float rate,
            float grow = 1f, float gravity = 0f)
        {
            // A null from FefParticles.Make is passed straight back, and every caller and Cone
            // checks for it.
            var ps = FefParticles.Make(parent, kind, name);
            if (ps == null) return null;
            var m = ps.main;
            // Each particle starts at a random colour between c0 and 35 % of the way to c1, then
            // is tinted by the white-to-c1 fade over its life.
            m.startColor = new ParticleSystem.MinMaxGradient(c0, Color.Lerp(c0, c1, 0.35f));
            m.startLifetime = new ParticleSystem.MinMaxCurve(life.x, life.y);
            m.startSize = new ParticleSystem.MinMaxCurve(size.x, size.y);
            m.startSpeed = new ParticleSystem.MinMaxCurve(speed.x, speed.y);
            m.startRotation = new ParticleSystem.MinMaxCurve(0f, 2f * Mathf.PI);
            m.gravityModifier = gravity;
            // The pool holds about 1.3 lifetimes of emission plus 8, within 8 to 160. Example:
            // fire breath, rate 55 and longest life 0.605 s: 55 × 0.605 × 1.3 = 43.3, rounded up
            // to 44, plus 8 gives 52.
            m.maxParticles = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(rate, 1f) * life.y * 1.3f) + 8, 8, 160);
            var cl = ps.colorOverLifetime;
            cl.enabled = true;
            cl.color = Fade(Color.white, c1, 0.12f);
            var sl = ps.sizeOverLifetime;
            sl.enabled = true;
            // A grow of 1 or more scales each particle from 1/grow of its start size up to full,
            // easing in and out (grow 4 starts at a quarter); below 1 it shrinks linearly to grow
            // times its start size.
            sl.size = new ParticleSystem.MinMaxCurve(1f, grow >= 1f
                ? AnimationCurve.EaseInOut(0f, 1f / grow, 1f, 1f)
                : AnimationCurve.Linear(0f, 1f, 1f, grow));
            var em = ps.emission;
            // At a rate of 0 the system emits nothing by itself; such systems show only through
            // explicit Emit bursts.
            em.rateOverTime = rate;
            return ps;
        }

        /// <summary>A directed burst: a cone aimed down +Z.</summary>
        static void Cone(ParticleSystem ps, float angle, float radius)
        {
            if (ps == null) return;
            var sh = ps.shape;
            sh.enabled = true;
            // The emitter points along the parent's local +Z, so the root's rotation decides where
            // a breath goes; angle is the spread in degrees.
            sh.shapeType = ParticleSystemShapeType.Cone;
            sh.angle = angle;
            // The floor keeps a zero or negative radius from reaching the shape module.
            sh.radius = Mathf.Max(0.01f, radius);
            sh.radiusThickness = 1f;
            sh.rotation = Vector3.zero;
            sh.scale = Vector3.one;
        }
        #endregion

        #region light

        static Light AddLight(Transform parent, Vector3 local, Color c,
            float intensity, float range, float flicker, bool crackle = false)
        {
            // Each light gets its own child object; FefFxLight is given the starting intensity as
            // Base, and the Tick code animates a light by changing Base rather than the Light
            // itself.
            var lo = new GameObject("light");
            lo.transform.SetParent(parent, false);
            lo.transform.localPosition = local;
            var l = lo.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = c;
            l.intensity = intensity;
            l.range = range;
            l.shadows = LightShadows.None;
            var f = lo.AddComponent<FefFxLight>();
            f.L = l;
            f.Base = intensity;
            f.Flicker = flicker;
            f.Crackle = crackle;
            return l;
        }
        #endregion

        #region line geometry

        /// <summary>A LineRenderer drawn with the shared line material. Each
        /// is made alone and thickened with widthMultiplier, so a beam and its
        /// hot core have independent widths.</summary>
        static LineRenderer Line(Transform parent, string name, Color c,
            float width, int points, bool loop = false, bool world = true)
        {
            // world defaults to true, so the positions each Tick writes are world coordinates;
            // points fixes positionCount, and every SetPosition index used later must stay below
            // it.
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var lr = go.AddComponent<LineRenderer>();
            lr.sharedMaterial = LineMat();
            lr.useWorldSpace = world;
            lr.loop = loop;
            lr.positionCount = points;
            lr.textureMode = LineTextureMode.Stretch;
            // View alignment turns the strip to face the camera.
            lr.alignment = LineAlignment.View;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;  // an effect never casts a shadow
            lr.receiveShadows = false;
            lr.startColor = lr.endColor = c;
            lr.widthMultiplier = width;
            lr.numCapVertices = 2;
            return lr;
        }
        #endregion

        #region public API

        /// <summary>Play this creature's signature, aimed at a point. Returns the
        /// effect's root so a caller could position it.</summary>
        public static GameObject Play(Character c, Vector3 aim)
        {
            // Resolves the signature by bestiary id, while OnAttackStart used FefMonster.DefId, so
            // both must name the same entry for a sent effect to appear.
            var def = Of(c);
            return def != null ? Play(c, def, aim) : null;
        }

        public static GameObject Play(Character c, SigDef sig, Vector3 aim)
        {
            if (c == null || sig == null) return null;
            // The root is added to Live and counted before building, so even a build that throws
            // leaves a tracked root.
            var root = new GameObject("fef_sig_" + sig.Id);
            var life = root.AddComponent<FefSigLife>();
            life.Duration = sig.Duration;
            Live.Add(root);
            Played++;
            try
            {
                // Cone, Cloud and Spray share the breath builder and differ through style and, for
                // Cloud, a wider cone; an unlisted kind leaves an empty root.
                switch (sig.Kind)
                {
                    case SigKind.Cone:
                    case SigKind.Cloud:
                    case SigKind.Spray: Breath(c, sig, aim, root, life); break;
                    case SigKind.Gaze: Gaze(c, sig, aim, root, life); break;
                    case SigKind.Wail: Wail(c, sig, root, life); break;
                    case SigKind.Lightning: Bolt(c, sig, aim, root, life); break;
                }
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("Signature fx " + sig.Id + ": " + e.Message);
            }
            // Runs after building whether the builder finished or threw.
            life.Collect();
            return root;
        }
        #endregion

        #region the breaths

        static void Breath(Character c, SigDef sig, Vector3 aim, GameObject root,
            FefSigLife life)
        {
            float k = SizeOf(c);
            var eye = Eye(c);
            var ct = c.transform;
            // The closure is evaluated again whenever the anchor is read, so it follows the moving
            // head: 0.22k ahead of the eye and 0.08k below it.
            life.Anchor = () => eye != null
                ? eye.position + ct.forward * 0.22f * k - Vector3.up * 0.08f * k
                : root.transform.position;
            life.Aim = aim;
            life.FollowAim = true;
            life.Place();
            var t = root.transform;
            // Scaled reach: a RedDragonWyrmling at k 1 reaches 7 m, one twice the reference height
            // 14 m.
            float range = sig.Range * k;
            switch (sig.Style)
            {
                case "fire":
                    {
                        float life0 = 0.55f;
                        // Speeds are range over the base lifetime, so particles travel about the
                        // range before dying. Example at range 7: 12.7 m/s for up to 0.605 s
                        // covers 7.7 m, and 9.5 m/s for 0.44 s about 4.2 m. Then come rate 55,
                        // grow 4 and gravity 0, and the cone is 13° with radius 0.06k.
                        Cone(Ps(t, "flame", "breath", new Color(1f, 0.62f, 0.2f), new Color(1f, 0.32f, 0.08f),
                            new Vector2(life0 * 0.8f, life0 * 1.1f), new Vector2(0.25f * k, 0.45f * k),
                            new Vector2(range / life0 * 0.75f, range / life0), 55f, 4f, 0f), 13f, 0.06f * k);
                        // The negative gravity makes the embers drift upward.
                        Cone(Ps(t, "spark", "embers", new Color(1f, 0.75f, 0.3f), new Color(1f, 0.4f, 0.1f),
                            new Vector2(0.4f, 0.8f), new Vector2(0.04f * k, 0.08f * k),
                            new Vector2(range / life0 * 0.5f, range / life0 * 0.9f), 25f, 0.5f, -0.1f), 18f, 0.05f * k);
                        Cone(Ps(t, "smoke", "smoke", new Color(0.35f, 0.3f, 0.28f), new Color(0.2f, 0.18f, 0.17f),
                            new Vector2(0.8f, 1.2f), new Vector2(0.4f * k, 0.7f * k),
                            new Vector2(range / 1.2f * 0.5f, range / 1.2f * 0.7f), 10f, 3f, -0.05f), 16f, 0.1f * k);
                        // The light sits 30 % of the way down the cone along local +Z, with a
                        // range a little past the breath's reach.
                        AddLight(t, Vector3.forward * range * 0.3f, new Color(1f, 0.5f, 0.15f), 3f, range * 0.9f + 2f, 0.4f);
                        break;
                    }
                case "frost":
                    {
                        float life0 = 0.6f;
                        // Mirrors the fire recipe in cooler colours; the crystals carry a small
                        // positive gravity, so they sink.
                        Cone(Ps(t, "glow", "breath", new Color(0.75f, 0.92f, 1f), new Color(0.5f, 0.75f, 1f),
                            new Vector2(life0 * 0.8f, life0 * 1.1f), new Vector2(0.3f * k, 0.5f * k),
                            new Vector2(range / life0 * 0.75f, range / life0), 45f, 4f, 0f), 15f, 0.06f * k);
                        Cone(Ps(t, "smoke", "mist", new Color(0.92f, 0.97f, 1f), new Color(0.8f, 0.9f, 1f),
                            new Vector2(0.7f, 1.1f), new Vector2(0.35f * k, 0.6f * k),
                            new Vector2(range / 1.0f * 0.6f, range / 1.0f * 0.85f), 18f, 3.5f, 0f), 17f, 0.08f * k);
                        Cone(Ps(t, "spark", "crystals", new Color(0.9f, 0.97f, 1f), new Color(0.6f, 0.85f, 1f),
                            new Vector2(0.35f, 0.7f), new Vector2(0.03f * k, 0.07f * k),
                            new Vector2(range / life0 * 0.5f, range / life0 * 0.9f), 28f, 0.6f, 0.15f), 20f, 0.05f * k);
                        AddLight(t, Vector3.forward * range * 0.3f, new Color(0.6f, 0.82f, 1f), 2.2f, range * 0.8f + 2f, 0.15f);
                        break;
                    }
                case "poison":
                case "stone":
                    {
                        // Poison and stone share one recipe and differ only in colour; IronGolem
                        // and Gorgon are both Cloud, so both get the 26° cone, while any other
                        // kind with these styles gets 16°.
                        bool stone = sig.Style == "stone";
                        Color col = stone ? new Color(0.72f, 0.8f, 0.62f) : new Color(0.55f, 0.95f, 0.3f);
                        Color dark = stone ? new Color(0.55f, 0.58f, 0.5f) : new Color(0.35f, 0.7f, 0.15f);
                        float life0 = 1.6f;
                        Cone(Ps(t, "smoke", "cloud", col, dark, new Vector2(life0 * 0.75f, life0), new Vector2(0.5f * k, 0.8f * k),
                            new Vector2(range / life0 * 0.7f, range / life0 * 1.05f), 26f, 3.5f, -0.04f),
                            sig.Kind == SigKind.Cloud ? 26f : 16f, 0.12f * k);
                        Cone(Ps(t, "glow", "motes", Color.Lerp(col, Color.white, 0.3f), dark, new Vector2(0.6f, 1.1f),
                            new Vector2(0.06f * k, 0.12f * k), new Vector2(range / 1.1f * 0.5f, range / 1.1f * 0.9f), 18f, 0.6f, 0f),
                            24f, 0.1f * k);
                        AddLight(t, Vector3.forward * range * 0.25f, Color.Lerp(col, Color.white, 0.2f), 1.4f, range * 0.7f + 2f, 0.1f);
                        break;
                    }
                case "acid": // a fast low spray
                    {
                        float life0 = 0.5f;
                        // A 7° cone and gravity 0.9 pull the droplets down before they reach full
                        // range.
                        Cone(Ps(t, "spark", "droplets", new Color(0.8f, 1f, 0.3f), new Color(0.55f, 0.85f, 0.15f),
                            new Vector2(life0 * 0.8f, life0 * 1.2f), new Vector2(0.05f * k, 0.1f * k),
                            new Vector2(range / life0 * 0.8f, range / life0 * 1.05f), 60f, 0.7f, 0.9f), 7f, 0.04f * k);
                        Cone(Ps(t, "smoke", "fumes", new Color(0.7f, 0.9f, 0.35f), new Color(0.5f, 0.65f, 0.25f),
                            new Vector2(0.7f, 1f), new Vector2(0.2f * k, 0.35f * k),
                            new Vector2(range / 1f * 0.5f, range / 1f * 0.8f), 14f, 3f, -0.05f), 9f, 0.05f * k);
                        AddLight(t, Vector3.forward * range * 0.3f, new Color(0.7f, 1f, 0.3f), 1.2f, range * 0.6f + 2f, 0.2f);
                        break;
                    }
            }
        }
        #endregion

        #region the gaze

        static void Gaze(Character c, SigDef sig, Vector3 aim, GameObject root,
            FefSigLife life)
        {
            float k = SizeOf(c);
            var eye = Eye(c);
            var ct = c.transform;
            // Runs from the eyes to the aim point, so the beam reads as
            // continuous and tethered to the caster.
            Color col = sig.Style == "petrify" ? new Color(0.8f, 1f, 0.35f)
                : sig.Style == "dread" ? new Color(0.45f, 1f, 0.55f)
                : new Color(0.78f, 0.5f, 1f);
            // Sits just ahead of the eyes; the root's own position is used when the eye transform
            // is gone.
            life.Anchor = () => eye != null
                ? eye.position + ct.forward * 0.06f * k : root.transform.position;
            life.Aim = aim;
            life.FollowAim = true;
            life.Place();
            var t = root.transform;
            // The emitters sit at the eyes.
            float sep = 0.07f * k;
            // Two emitters, sep to either side of the root on its local x axis, one per eye.
            foreach (float side in new[] { -1f, 1f })
            {
                var g = new GameObject("eye"); g.transform.SetParent(t, false);
                g.transform.localPosition = Vector3.right * side * sep;
                var ps = Ps(g.transform, "glow", "glow", Color.Lerp(col, Color.white, 0.4f), col,
                    new Vector2(0.15f, 0.25f), new Vector2(0.14f * k, 0.22f * k), Vector2.zero, 30f, 0.8f);
                if (ps != null)
                {
                    var m = ps.main;
                    // Local simulation keeps the glow on the eyes while the head moves, and the
                    // shrunken shape makes each a point source.
                    m.simulationSpace = ParticleSystemSimulationSpace.Local;
                    var sh = ps.shape; sh.scale = Vector3.one * 0.01f;
                }
            }
            // The beam and its hot core.
            var beam = Line(t, "beam", new Color(col.r, col.g, col.b, 0.85f), 0.08f * k, 2);
            var core = Line(t, "core", new Color(1f, 1f, 1f, 0.8f), 0.025f * k, 2);
            var motesGo = new GameObject("motes"); motesGo.transform.SetParent(t, false);
            var motes = Ps(motesGo.transform, "glow", "ps", Color.Lerp(col, Color.white, 0.3f), col,
                new Vector2(0.3f, 0.5f), new Vector2(0.05f * k, 0.1f * k), new Vector2(0f, 0.3f), 30f, 0.5f);
            var flashGo = new GameObject("flash"); flashGo.transform.SetParent(t, false);
            var flash = Ps(flashGo.transform, "glow", "ps", Color.Lerp(col, Color.white, 0.5f), col,
                new Vector2(0.25f, 0.4f), new Vector2(0.5f * k, 0.9f * k), new Vector2(0f, 0.4f), 0f, 0.4f);
            // Only the petrify style adds the stone dust burst at the impact point.
            ParticleSystem dust = null;
            if (sig.Style == "petrify")
                dust = Ps(flashGo.transform, "smoke", "dust", new Color(0.7f, 0.68f, 0.62f),
                    new Color(0.5f, 0.48f, 0.44f), new Vector2(0.6f, 1f), new Vector2(0.2f, 0.4f),
                    new Vector2(0.4f, 1.2f), 0f, 2.5f, -0.05f);
            // A steady glow at the eyes; hitLight starts at 0 and is raised only after the strike
            // lands.
            AddLight(t, Vector3.zero, col, 1.6f, 3f * k + 1f, 0.1f);
            var hitLight = AddLight(flashGo.transform, Vector3.zero, col, 0f, 4f, 0f);
            bool flashed = false;
            // The aim point is copied once, so the beam ends where the target was at the start
            // even if it moves.
            var aimPt = aim;
            life.Tick = time =>
            {
                var from = t.position;
                var to = aimPt;
                float len = (to - from).magnitude;
                // Fade in, hold, then pinch off at the end.
                float grow = Mathf.Clamp01(time / 0.15f) * Mathf.Clamp01((sig.Duration - time) / 0.2f);
                // The width pulse swings between 0.6 and 1.0 of full and applies only to the outer
                // beam.
                float pulse = 0.8f + 0.2f * Mathf.Sin(time * 40f);
                foreach (var lr in new[] { beam, core })
                {
                    if (lr == null) continue;
                    lr.SetPosition(0, from);
                    lr.SetPosition(1, to);
                    // Both lines hide while grow is 0.01 or less, at the very start and end.
                    lr.enabled = grow > 0.01f;
                }
                if (beam != null) beam.widthMultiplier = 0.08f * k * grow * pulse;
                if (core != null) core.widthMultiplier = 0.025f * k * grow;
                motesGo.transform.position = (from + to) * 0.5f;
                // LookRotation is skipped for a near-zero beam, where there is no direction; the
                // box then keeps its last rotation.
                if ((to - from).sqrMagnitude > 0.01f)
                    motesGo.transform.rotation = Quaternion.LookRotation(to - from);
                if (motes != null)
                {
                    var sh = motes.shape;
                    sh.shapeType = ParticleSystemShapeType.Box;
                    // A thin box as long as the beam, so motes spawn along its whole length.
                    sh.scale = new Vector3(0.06f * k, 0.06f * k, len);
                }
                flashGo.transform.position = to;
                if (!flashed && time > 0.2f)     // the strike lands
                {
                    // flashed makes the impact bursts fire once per effect.
                    flashed = true;
                    if (flash != null) { flash.Play(); flash.Emit(6); }
                    if (dust != null) { dust.Play(); dust.Emit(10); }
                }
                if (hitLight != null)
                {
                    var fl = hitLight.GetComponent<FefFxLight>();
                    // 0 until 0.2 s, then 2.2 times grow, so the impact light fades with the beam.
                    if (fl != null) fl.Base = time > 0.2f ? 2.2f * grow : 0f;
                }
            };
        }
        #endregion

        #region the wail

        static void Wail(Character c, SigDef sig, GameObject root, FefSigLife life)
        {
            float k = SizeOf(c);
            var eye = Eye(c);
            var ct = c.transform;
            // Anchored at the eye, or 1.5k above the feet without one.
            life.Anchor = () => eye != null ? eye.position : ct.position + Vector3.up * 1.5f * k;
            life.Place();
            // Face outward the way she is looking, kept level.
            root.transform.rotation = Quaternion.LookRotation(
                new Vector3(ct.forward.x, 0f, ct.forward.z).sqrMagnitude > 0.01f
                    ? new Vector3(ct.forward.x, 0f, ct.forward.z) : Vector3.forward);
            var t = root.transform;
            Color pale = new Color(0.82f, 0.92f, 1f);
            // Three rings, staggered — a shockwave is a pulse, not a wall.
            var rings = new List<LineRenderer>();
            // Each ring is a closed 56-point world-space loop; Tick sets every point each frame.
            for (int i = 0; i < 3; i++)
                rings.Add(Line(t, "ring" + i, pale, 0.2f, 56, loop: true, world: true));
            // The wisps: a burst of pale smoke from a flat circle.
            var wisps = Ps(t, "smoke", "wisps", new Color(0.9f, 0.95f, 1f), new Color(0.7f, 0.8f, 0.95f),
                new Vector2(0.7f, 1f), new Vector2(0.4f * k, 0.7f * k), new Vector2(5f, 8f), 0f, 3f, 0f);
            if (wisps != null)
            {
                var sh = wisps.shape;
                sh.shapeType = ParticleSystemShapeType.Circle;
                // Rotated 90° on x to lie flat; zero radius thickness emits from the rim only,
                // outward at 5–8 m/s.
                sh.radius = 0.2f; sh.rotation = new Vector3(90f, 0f, 0f); sh.radiusThickness = 0f;
                // Rate is 0, so this one burst of 28 is all the wisps there are.
                wisps.Play(); wisps.Emit(28);
            }
            // The mouth glow.
            Ps(t, "glow", "mouth", new Color(0.9f, 0.96f, 1f), pale,
                new Vector2(0.2f, 0.35f), new Vector2(0.25f * k, 0.4f * k), Vector2.zero, 20f, 0.8f);
            // The refraction, if the distortion material is real.
            var distort = Distortion();
            if (distort != null)
            {
                var g = new GameObject("distort"); g.transform.SetParent(t, false);
                var ps = g.AddComponent<ParticleSystem>();
                // Stopped and cleared first, then set to no looping, no emission rate and at most
                // 8 particles, and fired once as a burst of 6 expanding billboards.
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var pr = g.GetComponent<ParticleSystemRenderer>();
                pr.sharedMaterial = distort; pr.renderMode = ParticleSystemRenderMode.Billboard;
                pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                var m = ps.main; m.playOnAwake = false; m.loop = false;
                m.simulationSpace = ParticleSystemSimulationSpace.World;
                m.maxParticles = 8; m.startLifetime = 0.9f;
                m.startSize = new ParticleSystem.MinMaxCurve(1.5f * k, 2.5f * k);
                m.startSpeed = new ParticleSystem.MinMaxCurve(2f, 4f);
                var em = ps.emission; em.rateOverTime = 0f;
                var sl = ps.sizeOverLifetime; sl.enabled = true;
                // Each billboard grows from 0.4 to 3 times its start size over its 0.9 s life.
                sl.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.4f, 1f, 3f));
                var sh2 = ps.shape; sh2.enabled = true; sh2.shapeType = ParticleSystemShapeType.Sphere; sh2.radius = 0.3f;
                ps.Play(); ps.Emit(6);
            }
            // Starts at 2.5; Tick fades its Base to 0 over the duration.
            var flash = AddLight(t, Vector3.zero, pale, 2.5f, 8f * k, 0f);
            // The rings grow out to the wail's range.
            float maxR = sig.Range * Mathf.Sqrt(k);
            life.Tick = time =>
            {
                var center = t.position;
                // The caster's feet, for the ground ring.
                float gy = ct.position.y + 0.15f;
                for (int ri = 0; ri < rings.Count; ri++)
                {
                    var lr = rings[ri];
                    if (lr == null) continue;
                    // Ring ri starts 0.22 s after the one before and takes 1 s to expand, with a
                    // quadratic ease-out. Example at 0.5 s: ring 1 has phase 0.28 and ease 0.48,
                    // so r is about half way from 0.3k to maxR.
                    float phase = Mathf.Clamp01((time - ri * 0.22f) / 1.0f);
                    float ease = 1f - (1f - phase) * (1f - phase);
                    float r = Mathf.Lerp(0.3f * k, maxR, ease);
                    // Ring 0 at head height, ring 1 0.35k below it, ring 2 on the ground 0.15 m
                    // above the caster's feet.
                    float y = ri == 2 ? gy : center.y - ri * 0.35f * k;
                    // Hidden before it starts and once it reaches full size; alpha falls from 0.85
                    // to 0 and width from 0.3 to 0.06 (times √k) as it grows.
                    lr.enabled = phase > 0f && phase < 1f;
                    float a = (1f - phase) * 0.85f;
                    lr.endColor = lr.startColor = new Color(pale.r, pale.g, pale.b, a);
                    lr.widthMultiplier = Mathf.Lerp(0.3f, 0.06f, phase) * Mathf.Sqrt(k);
                    // Must equal the 56 positions the rings were created with.
                    const int pts = 56;
                    for (int i = 0; i < pts; i++)
                    {
                        float th = i / (float)pts * Mathf.PI * 2f;
                        // A little breathing wobble, so it reads as energy
                        // rather than a perfect ring.
                        float wob = 1f + 0.05f * Mathf.Sin(th * 5f + time * 9f);
                        // Five lobes travel round the ring, changing the radius by at most 5 %.
                        lr.SetPosition(i, new Vector3(center.x + Mathf.Cos(th) * r * wob,
                            y, center.z + Mathf.Sin(th) * r * wob));
                    }
                }
                if (flash != null)
                {
                    var fl = flash.GetComponent<FefFxLight>();
                    // Linear fade: half bright at half the duration, dark at the end.
                    if (fl != null) fl.Base = 2.5f * Mathf.Clamp01(1f - time / sig.Duration);
                }
            };
        }
        #endregion

        #region the bolt

        static void Bolt(Character c, SigDef sig, Vector3 aim, GameObject root,
            FefSigLife life)
        {
            float k = SizeOf(c);
            var hand = Hand(c);
            var eye = Eye(c);
            var ct = c.transform;
            // Strikes from the hand if one was found, else 0.5k above the eye, else 2k above the
            // feet.
            life.Anchor = () => hand != null ? hand.position
                : eye != null ? eye.position + Vector3.up * 0.5f * k
                : ct.position + Vector3.up * 2f * k;
            life.Place();
            var t = root.transform;
            Color col = new Color(0.72f, 0.84f, 1f);
            // The bolt, its glow and one fork, re-shaped every 50 ms.
            var main = Line(t, "bolt", new Color(0.85f, 0.92f, 1f, 1f),
                0.22f * Mathf.Sqrt(k), 18);
            // The main bolt and its glow share one 18-point path each reshape; all widths scale
            // with √k.
            var glow = Line(t, "glow", new Color(col.r, col.g, col.b, 0.45f),
                0.8f * Mathf.Sqrt(k), 18);
            var fork = Line(t, "fork", new Color(0.8f, 0.9f, 1f, 0.9f),
                0.10f * Mathf.Sqrt(k), 8);
            var hit = new GameObject("impact"); hit.transform.SetParent(t, false);
            // Rate 0, so sparks appear only in the strike bursts below.
            var sparks = Ps(hit.transform, "spark", "sparks", new Color(0.85f, 0.92f, 1f), col,
                new Vector2(0.3f, 0.6f), new Vector2(0.05f, 0.1f), new Vector2(4f, 9f), 0f, 0.5f, 0.6f);
            if (sparks != null)
            {
                var sh = sparks.shape;
                sh.shapeType = ParticleSystemShapeType.Hemisphere;
                sh.radius = 0.2f; sh.rotation = new Vector3(-90f, 0f, 0f);
            }
            var flashPs = Ps(hit.transform, "glow", "flash", Color.white, col,
                new Vector2(0.15f, 0.3f), new Vector2(1.2f, 2f), Vector2.zero, 0f, 0.5f);
            Ps(t, "glow", "hand", Color.white, col, new Vector2(0.15f, 0.25f),
                new Vector2(0.4f * k, 0.6f * k), Vector2.zero, 25f, 0.7f);
            // Both lights crackle; hl at the impact is switched on and off with the bolt.
            AddLight(t, Vector3.zero, col, 3f, 6f * k, 0f, crackle: true);
            var hl = AddLight(hit.transform, Vector3.up * 0.5f, col, 4f, 9f, 0f, crackle: true);
            // State kept across Tick calls: the next reshape time, the number of impact bursts
            // fired, and a generator seeded from the caster and the start time, so casters
            // striking together differ.
            float next = 0f;
            int strikes = 0;
            var aimPt = aim;
            var rnd = new System.Random(c.GetInstanceID() ^ (int)(Time.time * 100));
            // Uniform in [-1, 1).
            float Jitter() => (float)rnd.NextDouble() * 2f - 1f;
            life.Tick = time =>
            {
                hit.transform.position = aimPt;
                // Between reshapes only the impact point follows the aim; the bolt keeps its
                // shape.
                if (time < next) return;
                next = time + 0.05f;     // 50 ms between re-shapes
                var from = t.position;
                var to = aimPt;
                var len = to - from;
                float dist = len.magnitude;
                // A random offset perpendicular to the line, scaled by distance.
                Vector3 side = Vector3.Cross(len.normalized, Vector3.up);
                // For a near-vertical bolt the cross product with up vanishes, so world right is
                // used instead; side and up then form a frame perpendicular to the bolt.
                if (side.sqrMagnitude < 0.01f) side = Vector3.right;
                side.Normalize();
                Vector3 up = Vector3.Cross(side, len.normalized);
                // Each reshape is lit with 80 % chance before Duration and never after, which
                // gives the flicker.
                bool lit = time < sig.Duration && rnd.NextDouble() < 0.8;
                // Example: a 10 m bolt sways up to 0.6 m sideways, a 25 m one is capped at 1.2 m,
                // and very short bolts keep 0.2 m.
                float sway = Mathf.Clamp(dist * 0.06f, 0.2f, 1.2f);
                Vector3[] pts = new Vector3[18];
                for (int i = 0; i < 18; i++)
                {
                    float u = i / 17f;
                    float along = Mathf.Sin(u * Mathf.PI);     // pinned at both ends
                    pts[i] = from + len * u
                        + (side * Jitter() + up * Jitter()) * sway * along;
                }
                main.SetPositions(pts);
                glow.SetPositions(pts);
                main.enabled = glow.enabled = lit;
                // One short branch off a point of the main bolt.
                int split = 3 + rnd.Next(9);
                Vector3[] branch = new Vector3[8];
                // Mostly along the bolt, bent sideways at random, and a quarter of the bolt's
                // length.
                Vector3 drift = (len.normalized
                    + side * Jitter() * 0.8f
                    + up * Jitter() * 0.5f).normalized * dist * 0.25f;
                for (int i = 0; i < 8; i++)
                {
                    float u = i / 7f;
                    branch[i] = pts[split] + drift * u
                        + (side * Jitter() + up * Jitter())
                        * sway * 0.5f * Mathf.Sin(u * Mathf.PI);
                }
                fork.SetPositions(branch);
                // A lit fork shows on about 60 % of reshapes.
                fork.enabled = lit && rnd.NextDouble() < 0.6;
                // At most four impact bursts, each only on a lit reshape: the first after time 0,
                // the rest no earlier than 0.18, 0.36 and 0.54 s.
                if (lit && strikes < 4 && time > strikes * 0.18f)
                {
                    strikes++;
                    if (sparks != null) { sparks.Play(); sparks.Emit(10); }
                    if (flashPs != null) { flashPs.Play(); flashPs.Emit(2); }
                }
                // The impact light follows lit on each reshape.
                if (!lit && hl != null) hl.enabled = false;
                else if (hl != null) hl.enabled = true;
            };
        }
        #endregion
    }
}
