/*
 * Draws combat aids for the local player: colored ground rings under the creatures the selected
 * spell would target, a disc where an area spell lands, a red ring on the lock-on target when no
 * target rings are shown, and status icons above nearby heads. Update handles the lock hotkeys
 * every frame but rebuilds the indicators only every 0.1 s, and OnGUI rescans icons every 0.2 s.
 * The static Locked field also feeds two Harmony prefixes, so nearest-in-cone picks and the local
 * player's spell projectiles use the lock target. A Player.Awake postfix adds the HUD to each
 * player.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace FairyRace
{
    // Visual feedback: indicator rings under the targets of the selected spell, a ground disc for
    // area spells, a lock-on target ring, and status icons above heads. Indicators refresh a few
    // times a second.
    public class FefVisualsHud : MonoBehaviour
    {
        private Player _player;
        private float _next;
        /// <summary>
        /// Target rings still alive after the last pass. DrawLockRing checks its count to decide
        /// whether a separate lock ring is needed.
        /// </summary>
        private readonly List<GameObject> _rings = new List<GameObject>();
        private GameObject _areaRing;

        // Current lock-on target (null = none); cycled with the lock key or the pad
        public static Character Locked;

        void Awake()
        {
            _player = GetComponent<Player>();
            // Skips Unity's layout event for OnGUI, since the icons are drawn only with plain GUI
            // calls and explicit rects.
            useGUILayout = false;
        }

        void OnDestroy()
        {
            // ClearRings leaves the area disc alone, so it is destroyed here separately.
            ClearRings();
            if (_areaRing != null) Destroy(_areaRing);
        }

        private void ClearRings()
        {
            foreach (var r in _rings) if (r != null) Destroy(r);
            _rings.Clear();
            _ringOf.Clear();
            _keep.Clear();
            if (_lockRing != null) { Destroy(_lockRing); _lockRing = null; }
        }

        void Update()
        {
            // Every player carries this component, but only the local player's copy does any work.
            if (_player == null || _player != Player.m_localPlayer) return;
            FefVisuals.TickPins();
            // lock cycle hotkeys
            bool typing = Console.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible() || TextInput.IsVisible()
                || StoreGui.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus());
            // Hotkeys are ignored while a console, menu, inventory, text input, store or chat has
            // focus, so typing does not cycle the lock.
            if (!typing && FefVisuals.TargetLockKey != null && FefKeys.Down(FefVisuals.TargetLockKey.Value.MainKey)) CycleLock();
            if (!typing && FairyPad.Down(FairyPad.TargetCycle)) CycleLock();
            // drop the lock if the target is gone or far
            if (Locked != null && (Locked.IsDead() || Vector3.Distance(Locked.transform.position, _player.transform.position) > 45f)) Locked = null;
            // Rings, marks and the area disc refresh ten times a second. The lock keys and the
            // lock drop above run every frame.
            if (Time.time < _next) return;
            _next = Time.time + 0.1f;
            FefVisuals.CleanMarks();
            // If the rebuild fails, the error is logged and all target rings and the lock ring are
            // cleared; the area disc is not part of that cleanup.
            try { UpdateIndicators(); }
            catch (System.Exception e) { Jotunn.Logger.LogWarning("Target indicator: " + e.Message); ClearRings(); }
        }

        // Flick target lock: cycle visible enemies in a 60 degree cone
        public void CycleLock()
        {
            // Candidates are living, untamed, non-player enemies within 35 m whose center is less
            // than 60 degrees from the look direction. They are ordered by that angle, so the
            // first one is nearest the crosshair.
            Vector3 eye = _player.GetEyePoint(), fwd = _player.GetLookDir();
            var cand = Character.GetAllCharacters()
                .Where(c => c != null && !c.IsPlayer() && !c.IsDead() && !c.IsTamed() && c.m_faction != Character.Faction.Players && BaseAI.IsEnemy(_player, c))
                .Where(c => Vector3.Distance(c.transform.position, _player.transform.position) < 35f
                         && Vector3.Angle(fwd, c.GetCenterPoint() - eye) < 60f)
                .OrderBy(c => Vector3.Angle(fwd, c.GetCenterPoint() - eye)).ToList();
            // An empty cone clears any lock instead of keeping one outside it.
            if (cand.Count == 0) { Locked = null; _player.Message(MessageHud.MessageType.Center, FefLoc.L("Target lock cleared")); return; }
            // Moves to the candidate after the current lock and wraps around. If the lock is not
            // among the candidates, IndexOf gives -1 and index 0 is picked. For example, three
            // candidates with the lock at index 2 give (2 + 1) % 3 = 0.
            int i = Locked != null ? cand.IndexOf(Locked) : -1;
            Locked = cand[(i + 1) % cand.Count];
            _player.Message(MessageHud.MessageType.Center, FefLoc.L("Target: " + Locked.GetHoverName()));
        }

        private void UpdateIndicators()
        {
            // A missing config entry behaves as Combat, where rings show only while EnemiesNear
            // finds an enemy within 30 m. Always skips that check, and Off hides everything.
            string mode = FefVisuals.TargetIndicators != null ? FefVisuals.TargetIndicators.Value : "Combat";
            var traits = _player.GetComponent<FairyTraits>();
            FairyAbility? sel = traits != null ? traits.SelectedSpellForHudCached : null;
            // When hidden, _keep is emptied so DropUnkept destroys every target ring, the area
            // disc is removed and LastIndicator is reset. DrawLockRing can still show the lock
            // ring, because no target rings remain.
            if (mode == "Off" || sel == null || (mode != "Always" && !EnemiesNear()) || FairyTraits.WildShapeBlocksCasting(_player))
            { _keep.Clear(); DropUnkept(); if (_areaRing != null) { Destroy(_areaRing); _areaRing = null; } LastIndicator = null; DrawLockRing();  return; }
            // TargetingFor supplies the shape, the aim point and the target list, and returns the
            // spell's reach and area radius through the out parameters.
            var ind = traits.TargetingFor(sel.Value, out float reach, out float radius);
            // Publish for other systems
            LastIndicator = sel.Value + ":" + ind.Shape;
            // amber = in reach; gray = out of reach; green = ally
            Color amber = new Color(1f, 0.78f, 0.3f, 1f), gray = new Color(0.55f, 0.55f, 0.55f, 1f), green = new Color(0.4f, 1f, 0.5f, 1f);
            bool arc = ind.Shape == TargetShape.Area;
            // one ground disc for area spells
            if (arc)
            {
                // The disc is created once and then moved every pass, lifted 5 cm above the point.
                // Its projector radius is rewritten only when it differs from the spell's radius
                // by more than 0.01.
                if (_areaRing == null) _areaRing = FefVisuals.Ring(ind.Point, radius, new Color(1f, 0.55f, 0.2f), 0f);
                if (_areaRing != null) { _areaRing.transform.position = ind.Point + Vector3.up * 0.05f; var cp = _areaRing.GetComponent<CircleProjector>(); if (cp != null && Mathf.Abs(cp.m_radius - radius) > 0.01f) cp.m_radius = radius; }
            }
            else if (_areaRing != null) { Destroy(_areaRing); _areaRing = null; }
            // _keep collects this pass's rings; any ring in _ringOf that is not carried over is
            // destroyed by DropUnkept.
            _keep.Clear();
            foreach (var c in ind.Targets)
            {
                // Skips creatures listed twice, so each gets one ring.
                if (c == null || _keep.ContainsKey(c)) continue;
                // Reach is measured to the creature's edge. With reach 20 and radius 0.5, a target
                // up to 20.5 m away counts as in reach.
                bool valid = Vector3.Distance(c.transform.position, _player.transform.position) <= reach + c.GetRadius();
                // Rings for ally shapes are green whatever the distance.
                Color col = ind.Shape == TargetShape.Ally ? green : valid ? amber : gray;
                _ringOf.TryGetValue(c, out var have);
                // The existing ring is refreshed in place when possible; if RefreshRing reports
                // failure, it is destroyed and a new one is made. The last argument flags the
                // locked creature's ring.
                if (!FefVisuals.RefreshRing(have, c.transform.position, c.GetRadius() + 0.4f, col, 0.25f, c == Locked))
                {
                    if (have != null) Destroy(have);
                    have = FefVisuals.Ring(c.transform.position, c.GetRadius() + 0.4f, col, 0.25f, c == Locked);
                }
                if (have != null) _keep[c] = have;
            }
            DropUnkept();
            DrawLockRing();
        }

        // any non-ally creature within 30m? (combat-only mode default)
        private bool EnemiesNear()
        {
            Vector3 p = _player.transform.position;
            foreach (var c in Character.GetAllCharacters())
                if (c != null && !c.IsPlayer() && !c.IsDead() && BaseAI.IsEnemy(_player, c) && Vector3.Distance(c.transform.position, p) < 30f) return true;
            return false;
        }

        // rings per target; rings not kept this pass are destroyed
        private readonly Dictionary<Character, GameObject> _ringOf = new Dictionary<Character, GameObject>();
        private readonly Dictionary<Character, GameObject> _keep = new Dictionary<Character, GameObject>();
        private void DropUnkept()
        {
            // A ring is destroyed when its creature was not kept or was given a different ring
            // object this pass. The kept rings then become the new _ringOf and _rings.
            foreach (var kv in _ringOf) if (kv.Value != null && (!_keep.TryGetValue(kv.Key, out var k) || k != kv.Value)) Destroy(kv.Value);
            _ringOf.Clear();
            foreach (var kv in _keep) _ringOf[kv.Key] = kv.Value;
            _rings.Clear();
            _rings.AddRange(_keep.Values);
        }

        private GameObject _lockRing;
        private void DrawLockRing()
        {
            // The lock ring shows only while no target rings are drawn. Otherwise the locked
            // creature is marked through the flag on its own ring.
            if (Locked == null || _rings.Count > 0) { if (_lockRing != null) { Destroy(_lockRing); _lockRing = null; } return; }
            var red = new Color(1f, 0.35f, 0.25f);
            // Uses the same refresh-or-recreate step as the target rings, but the ring is slightly
            // larger (radius + 0.5) and red.
            if (!FefVisuals.RefreshRing(_lockRing, Locked.transform.position, Locked.GetRadius() + 0.5f, red, 0.25f, true))
            { if (_lockRing != null) Destroy(_lockRing); _lockRing = FefVisuals.Ring(Locked.transform.position, Locked.GetRadius() + 0.5f, red, 0.25f, true); }
        }

        // status / blessing icons above heads, batched in OnGUI
        private readonly List<Character> _iconTargets = new List<Character>();
        /// <summary>
        /// Indexed in step with _iconTargets. Its inner lists are reused across scans and the outer
        /// list only grows, so it can hold more lists than there are targets.
        /// </summary>
        private readonly List<List<string>> _iconLists = new List<List<string>>();
        private float _nextIconScan;
        /// <summary>
        /// Hash of the status-effect name, computed once for the HaveStatusEffect lookup.
        /// </summary>
        static readonly int s_faerieFireHash = "SE_FaerieFire".GetStableHashCode();
        void OnGUI()
        {
            if (_player == null || _player != Player.m_localPlayer) return;
            // OnGUI runs for several events each frame; drawing only on Repaint does the work
            // once.
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            var cam = Camera.main;
            if (cam == null) return;
            if (Time.time >= _nextIconScan) { _nextIconScan = Time.time + 0.2f; ScanIcons(); }
            if (_iconTargets.Count == 0) return;
            // Scale is relative to 1080p and never below 1, so a 2160-pixel-high screen doubles
            // the icon size.
            float ui = Mathf.Max(1f, Screen.height / 1080f);
            for (int t = 0; t < _iconTargets.Count; t++)
            {
                var c = _iconTargets[t]; var list = _iconLists[t];
                if (c == null || c.IsDead()) continue;
                float dist = Vector3.Distance(c.transform.position, _player.transform.position);
                if (dist > 40f) continue;
                var sp = cam.WorldToScreenPoint(c.GetTopPoint() + Vector3.up * 0.6f);
                // A non-positive depth means the point is behind the camera.
                if (sp.z <= 0f) continue;
                // Icons shrink with distance: 28 - 0.3 x 20 m = 22 px at 1080p, down to 16 px at
                // the 40 m cutoff.
                float size = Mathf.Clamp(28f - dist * 0.3f, 16f, 28f) * ui;
                // Centers the row horizontally on the head point. y flips from screen space
                // (origin bottom-left) to GUI space (origin top-left), which puts the row just
                // above that point.
                float x = sp.x - list.Count * size / 2f, y = Screen.height - sp.y - size;
                foreach (var nm in list)
                {
                    var spr = FairyEmbeddedIcons.GetSprite(nm);
                    // Sprites may sit in an atlas, so their texture rect is converted to
                    // normalized coordinates for the draw call.
                    if (spr != null && spr.texture != null)
                    { var r = spr.textureRect; var tex = spr.texture; GUI.DrawTextureWithTexCoords(new Rect(x, y, size, size), tex, new Rect(r.x / tex.width, r.y / tex.height, r.width / tex.width, r.height / tex.height)); }
                    x += size + 2f;
                }
            }
        }
        private void ScanIcons()
        {
            _iconTargets.Clear();
            var ft = _player.GetComponent<FairyTraits>();
            var cs = _player.GetComponent<FairyClassState>();
            int used = 0;
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || c == _player || c.IsDead() || Vector3.Distance(c.transform.position, _player.transform.position) > 40f) continue;
                List<string> list;
                // Reuses the list at index used and creates one only when the pool runs out. A
                // creature that ends with no icons does not advance used, so its list is cleared
                // and reused for the next creature.
                if (used < _iconLists.Count) list = _iconLists[used]; else { list = new List<string>(); _iconLists.Add(list); }
                list.Clear();
                if (ft != null && ft.IsHexed(c)) list.Add("icon_spell_hex");
                if (cs != null && cs.IsHunterMarked(c)) list.Add("icon_feat_huntersmark");
                var se = c.GetSEMan();
                if (se != null && se.HaveStatusEffect(s_faerieFireHash)) list.Add("icon_spell_faeriefire_cast");
                if (c is Player pl && FairyTraits.BlessedBy(pl)) list.Add("icon_spell_bless");
                // Conditions and marks go through Add, which drops nulls and anything already
                // listed.
                foreach (Cond k in FefCond.Active(c)) Add(list, FefCondIcon(k));
                foreach (var m in FefVisuals.MarksOn(c)) if (m != null && m.StartsWith("icon_")) Add(list, m);
                if (list.Count == 0) continue;
                // At most six icons per head; sources added earlier in this method take
                // precedence.
                if (list.Count > 6) list.RemoveRange(6, list.Count - 6);
                _iconTargets.Add(c); used++;
            }
        }
        private static void Add(List<string> l, string s) { if (s != null && !l.Contains(s)) l.Add(s); }
        private static string FefCondIcon(Cond k)
        {
            // Four conditions have their own icons. Any other gets icon_cond_ followed by its
            // lower-cased enum name.
            switch (k) { case Cond.Charmed: return "icon_spell_charmperson"; case Cond.Invisible: return "icon_spell_invisibility"; case Cond.Paralyzed: return "icon_spell_holdperson"; case Cond.Turned: return "icon_feat_turnundead"; default: return "icon_cond_" + k.ToString().ToLowerInvariant(); }
        }

        /// <summary>
        /// Holds the selected spell and the target shape joined by a colon, or null whenever the
        /// indicators are hidden.
        /// </summary>
        public static string LastIndicator;
    }

    // Patch: lock-on target wins over the nearest-in-cone pick
    [HarmonyPatch(typeof(FairyTraits), "FindNearestInCone")]
    public static class FefLock_FindNearest_Patch
    {
        /// <summary>
        /// Distant doubles range through the ref parameter, so the original method also searches
        /// the doubled range whenever this prefix lets it run.
        /// </summary>
        static bool Prefix(ref float range, bool includePlayers, ref Character __result)
        {
            // Equipment: armed Distant doubles reach
            if (FefClassFeatures.ArmedMeta == "Distant") range *= 2f;
            Character lockc = FefVisualsHud.Locked;
            var lp = Player.m_localPlayer;
            // Returning true runs the original search. That happens when there is no living lock,
            // no local player, or the search includes players.
            if ((lockc == null || lp == null || lockc.IsDead()) || includePlayers) return true;
            // The lock is kept up to 1.2 times the range, e.g. 24 m for range 20 (48 m with
            // Distant). It is then returned with no cone check, and the original is skipped.
            if (Vector3.Distance(lockc.transform.position, lp.transform.position) > range * 1.2f) return true;
            __result = lockc; return false;
        }
    }

    // Patch: the local player's spell projectiles aim at the lock target
    [HarmonyPatch(typeof(FairySpellProjectile), "Spawn")]
    public static class FefLock_Projectile_Patch
    {
        static void Prefix(ref Vector3 position, ref Vector3 direction, ref float lifetime, ref HitData.DamageTypes damage, Character attacker)
        {
            var lp = Player.m_localPlayer;
            // Only the local player's projectiles are changed.
            if (attacker == null || attacker != lp) return;
            Character lockc = FefVisualsHud.Locked;
            // Within 40 m, the projectile is re-aimed from its spawn position straight at the lock
            // target's center.
            if (lockc != null && !lockc.IsDead() && Vector3.Distance(lockc.transform.position, lp.transform.position) < 40f)
                direction = (lockc.GetCenterPoint() - position).normalized;
            // The lifetime boosts stack: Distant, Far Caster and Eldritch Spear give 2 x 2 x 2.5 = 10 times as long.
            if (FefClassFeatures.ArmedMeta == "Distant") lifetime *= 2f;
            if (FeatsExtra.Has(lp, FairyFeat.FarCaster)) lifetime *= 2f;
            // Eldritch Spear: Eldritch Blast reaches farther
            if (FairyCombat.CurrentSpell == FairyAbility.EldritchBlast && FefClassFeatures.HasInvocation(lp, "EldritchSpear")) lifetime *= 2.5f;
            // Empowered: a quarter more damage (data spells already add it to theirs)
            if (FefClassFeatures.ArmedMeta == "Empowered" && !(FairyCombat.CurrentSpell is FairyAbility cast && FefSpellData.TryGet(cast, out _))) damage.Modify(1.25f);
        }
    }

    // Attach the HUD to every player on Awake
    [HarmonyPatch(typeof(Player), "Awake")]
    public static class Player_Awake_FefVisuals_Patch
    {
        static void Postfix(Player __instance)
        {
            // Adds the component only when the player has none yet.
            if (__instance.GetComponent<FefVisualsHud>() == null) __instance.gameObject.AddComponent<FefVisualsHud>();
        }
    }
}
