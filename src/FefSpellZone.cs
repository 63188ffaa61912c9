/*
 * Lasting area spells are run by FefZone objects placed at a point. Create builds the object,
 * colours a ground ring, optionally adds a light and a cloud or bubble visual, and registers the
 * zone in the static Active list that OnDestroy clears. Each frame, Update destroys the zone when
 * the caster is gone, time is up or concentration lapses. On the caster's own client it moves the
 * Flaming Sphere or Cloudkill ring, removes projectiles for Wind Wall and, on a per-spell period,
 * calls Tick to apply conditions or damage to untamed non-player creatures Inside the area.
 * FefSpellHooks holds static checks called from combat code to grant immunities, negate or scale
 * monster hits, reflect fire and add weapon damage.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    // ----- Persistent spell zones: ticked locally by the caster's client. -----
    // Damage is dealt by applying our own scratch HitData so resistances apply.
    public class FefZone : MonoBehaviour
    {
        /// <summary>
        /// Static registry of every live zone, read by InZone and by the Silence patch; Create adds
        /// to it and OnDestroy removes from it.
        /// </summary>
        public static readonly List<FefZone> Active = new List<FefZone>();
        /// <summary>
        /// Scratch list shared by all Wind Wall zones and cleared before each use instead of
        /// building a new list every frame.
        /// </summary>
        private static readonly List<Projectile> s_projBuf = new List<Projectile>();
        public FefSpell Spell;
        public Player Caster;
        /// <summary>
        /// Until is an absolute Time.time; Tick may set it to 0 so the next Update destroys the
        /// zone.
        /// </summary>
        public float Until, Damage, Radius;
        private float _nextTick;
        /// <summary>
        /// Running total of Guardian of Faith damage, checked against its cap in Tick.
        /// </summary>
        private float _dealt;
        private GameObject _ring;
        private Light _light;
        private GameObject _look;

        public static FefZone Create(Player caster, FefSpell sd, Vector3 point, float seconds, float dmg)
        {
            var go = new GameObject("FEF_Zone_" + sd.Key);
            go.transform.position = point;
            var z = go.AddComponent<FefZone>();
            z.Spell = sd;
            z.Caster = caster;
            // Lifetime and radius are both floored at 1, e.g. a request of 0 seconds still gives a
            // one-second zone.
            z.Until = Time.time + Mathf.Max(1f, seconds);
            z.Damage = dmg;
            z.Radius = Mathf.Max(1f, sd.Radius);
            // Ring colour is fixed for Daylight and Alarm, blue-grey for spells with no damage
            // type, otherwise the damage tint; the four cloud spells then override it.
            var c = sd.Id == FairyAbility.Daylight ? new Color(1f, 0.95f, 0.7f)
                : sd.Id == FairyAbility.Alarm ? new Color(0.6f, 0.8f, 1f)
                : (int)sd.Damage == 0 ? new Color(0.6f, 0.6f, 0.9f) : FefDamage.Tint(sd.Damage);
            if (sd.Id == FairyAbility.FogCloud || sd.Id == FairyAbility.Darkness
                || sd.Id == FairyAbility.StinkingCloud || sd.Id == FairyAbility.Cloudkill)
                c = sd.Id == FairyAbility.Darkness ? new Color(0.2f, 0.1f, 0.3f)
                    : sd.Id == FairyAbility.FogCloud ? new Color(0.85f, 0.85f, 0.9f) : new Color(0.6f, 0.8f, 0.2f);
            // Every zone, Alarm included, is marked by the same ground ring.
            z._ring = FefVisuals.Ring(point, z.Radius, c, 0f);
            // Parenting with worldPositionStays keeps the ring where it was drawn while tying it
            // to the zone object, so destroying the zone removes the ring too.
            if (z._ring != null) z._ring.transform.SetParent(go.transform, worldPositionStays: true);
            if (sd.Id == FairyAbility.Daylight || sd.Id == FairyAbility.WallOfFire || sd.Id == FairyAbility.GuardianOfFaith)
            {
                z._light = go.AddComponent<Light>();
                z._light.type = LightType.Point;
                // Daylight gets a 30 m, brighter light; Wall of Fire and Guardian of Faith get a
                // range of twice the radius.
                z._light.range = sd.Id == FairyAbility.Daylight ? 30f : z.Radius * 2f;
                z._light.intensity = sd.Id == FairyAbility.Daylight ? 3f : 1.5f;
                z._light.color = sd.Id == FairyAbility.TinyHut ? new Color(0.7f, 0.85f, 1f) : c;
                // Raising the object lifts the light; the ring is then put back just above the
                // ground point, and since Center follows the ring, area checks stay measured from
                // the ground.
                go.transform.position = point + Vector3.up * (sd.Id == FairyAbility.Daylight ? 6f : 1.5f);
                if (z._ring != null) z._ring.transform.position = point + Vector3.up * 0.05f;
            }
            GameObject look = null;
            // Only these six spells get a cloud or bubble visual; every other spell leaves look
            // null.
            switch (sd.Id)
            {
                case FairyAbility.FogCloud:
                    look = FefVisuals.Cloud(point, z.Radius, new Color(0.42f, 0.44f, 0.47f, 0.35f)); break;
                case FairyAbility.Darkness:
                    look = FefVisuals.Cloud(point, z.Radius, new Color(0.01f, 0.005f, 0.02f, 0.9f)); break;
                case FairyAbility.StinkingCloud:
                    look = FefVisuals.Cloud(point, z.Radius, new Color(0.45f, 0.5f, 0.15f, 0.5f)); break;
                case FairyAbility.Cloudkill:
                    look = FefVisuals.Cloud(point, z.Radius, new Color(0.4f, 0.55f, 0.1f, 0.55f)); break;
                case FairyAbility.SleetStorm:
                    look = FefVisuals.Cloud(point, z.Radius, new Color(0.4f, 0.45f, 0.52f, 0.25f)); break;
                case FairyAbility.TinyHut:
                    look = FefVisuals.Bubble(point, z.Radius, 0f, new Color(0.25f, 0.35f, 0.55f, 0.18f)); break;
            }
            if (look != null)
            {
                look.transform.SetParent(go.transform, worldPositionStays: true);
                z._look = look;
            }
            Active.Add(z);
            return z;
        }
        private void OnDestroy() { Active.Remove(this); }
        /// <summary>
        /// Center follows the ring when there is one, which is how moving the ring moves a Flaming
        /// Sphere or Cloudkill's area of effect.
        /// </summary>
        public Vector3 Center => _ring != null ? _ring.transform.position : transform.position;
        /// <summary>
        /// Checks horizontal distance only, so height is ignored here; null entries and zones of
        /// other spells are skipped.
        /// </summary>
        public static bool InZone(Vector3 pos, FairyAbility a)
        {
            for (int i = 0; i < Active.Count; i++)
            {
                var z = Active[i];
                if (z == null || z.Spell.Id != a) continue;
                if (Vector3.Distance(Flat(z.Center), Flat(pos)) <= z.Radius) return true;
            }
            return false;
        }

        private static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

        /// <summary>
        /// Creatures seen inside this zone; Add returning true marks a first entry. Entries are
        /// never removed, so a creature that leaves and comes back does not count as entering
        /// again.
        /// </summary>
        private readonly HashSet<Character> _entered = new HashSet<Character>();
        /// <summary>
        /// Last known position per creature, used by Spike Growth to tell whether it moved between
        /// ticks.
        /// </summary>
        private readonly Dictionary<Character, Vector3> _lastPos = new Dictionary<Character, Vector3>();

        /// <summary>
        /// Yields creatures that are alive, not players, not tamed and not in the Players faction.
        /// One counts when its horizontal distance is within Radius plus its own radius and its
        /// height differs by at most Radius + 3 m, e.g. radius 5, creature radius 1, 5.8 m away
        /// flat and 2 m below is inside. It iterates a copy of the character list.
        /// </summary>
        private IEnumerable<Character> Inside()
        {
            foreach (var c in Character.GetAllCharacters().ToList())
            {
                if (c == null || c.IsDead() || c.IsPlayer() || c.IsTamed()) continue;
                if (c.m_faction == Character.Faction.Players) continue;
                if (Vector3.Distance(Flat(c.transform.position), Flat(Center)) > Radius + c.GetRadius()) continue;
                if (Mathf.Abs(c.transform.position.y - Center.y) > Radius + 3f) continue;
                yield return c;
            }
        }

        // Flaming Sphere steers onto the nearest enemy near it.
        private Character _sphereTarget;
        private float _retargetAt;

        /// <summary>
        /// Picks the nearest creature passing the same filter as Inside, then lets any enemy of the
        /// caster within 18 m of the center take over if it is closer still. Returns null when both
        /// loops find nothing.
        /// </summary>
        private Character SphereTarget()
        {
            Character best = null; float bd = float.MaxValue;
            var center = Center;
            var all = Character.GetAllCharacters();
            foreach (var c in all)
            {
                if (c == null || c.IsDead() || c.IsPlayer() || c.IsTamed()) continue;
                if (c.m_faction == Character.Faction.Players) continue;
                if (Vector3.Distance(Flat(c.transform.position), Flat(center)) > Radius + c.GetRadius()) continue;
                if (Mathf.Abs(c.transform.position.y - center.y) > Radius + 3f) continue;
                float d = Vector3.Distance(c.transform.position, center);
                if (d < bd) { bd = d; best = c; }
            }
            // Enemies of the caster within 18 m also count.
            foreach (var c in all)
            {
                if (c == null || c.IsPlayer() || c.IsDead()) continue;
                if (!BaseAI.IsEnemy(Caster, c)) continue;
                float d = Vector3.Distance(c.transform.position, center);
                if (d < 18f && d < bd) { bd = d; best = c; }
            }
            return best;
        }

        /// <summary>
        /// Spells without concentration always pass; concentration spells last only while
        /// FefSpellData.Holding reports the caster still holds this spell.
        /// </summary>
        private bool Concentrated => !Spell.Concentration || FefSpellData.Holding(Caster, Spell.Id);

        private void Update()
        {
            // These expiry checks come before the local-caster guard; everything after that guard
            // happens only on the caster's own client.
            if (Caster == null || Time.time > Until || !Concentrated) { Destroy(gameObject); return; }
            if (Caster != Player.m_localPlayer) return;
            var tr = Caster.GetComponent<FairyTraits>();

            if (Spell.Id == FairyAbility.FlamingSphere)
            {
                // The target is re-picked every 0.25 s, or sooner if it is missing or dead.
                if (Time.time >= _retargetAt || _sphereTarget == null || _sphereTarget.IsDead())
                {
                    _retargetAt = Time.time + 0.25f;
                    _sphereTarget = SphereTarget();
                }
                var t = _sphereTarget;
                if (t != null && _ring != null)
                {
                    var to = Flat(t.transform.position) - Flat(_ring.transform.position);
                    // The ring moves toward the target at up to 6 m/s and stops within 0.5 m, e.g.
                    // at 60 fps one step is 0.1 m.
                    if (to.magnitude > 0.5f)
                        _ring.transform.position += to.normalized * Mathf.Min(to.magnitude, 6f * Time.deltaTime);
                    // When a ground height is found the ring is snapped to 5 cm above it, so the
                    // sphere follows terrain.
                    if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(_ring.transform.position, out float gh2))
                        _ring.transform.position = new Vector3(_ring.transform.position.x, gh2 + 0.05f, _ring.transform.position.z);
                }
            }
            else if (Spell.Id == FairyAbility.Cloudkill && _ring != null)
            {
                // Cloudkill drifts 1 m/s straight away from the caster, using the caster's facing
                // when the ring sits on them; the cloud visual is moved separately because it is
                // not a child of the ring.
                var dir = Flat(_ring.transform.position) - Flat(Caster.transform.position);
                if (dir.sqrMagnitude < 0.01f) dir = Caster.transform.forward;
                _ring.transform.position += dir.normalized * 1f * Time.deltaTime;
                if (_look != null) _look.transform.position = _ring.transform.position;
            }
            if (Spell.Id == FairyAbility.WindWall)
            {
                // Arrows can't cross; melee still can.
                s_projBuf.Clear();
                // Live projectiles are copied into the buffer before any of them is destroyed in
                // the loop.
                s_projBuf.AddRange(FefLive.Live<Projectile>(FefLive.Projectiles));
                foreach (var pr in s_projBuf)
                {
                    if (pr == null) continue;
                    // Any projectile within Radius + 1 m horizontally is removed, whoever fired
                    // it.
                    if (Vector3.Distance(Flat(pr.transform.position), Flat(Center)) > Radius + 1f) continue;
                    FefVisuals.Burst(pr.transform.position, Dmg5.Cold, 0.8f, solid: true);
                    var nv = pr.GetComponent<ZNetView>();
                    if (nv != null && nv.IsValid())
                    {
                        // Networked projectiles are destroyed through their ZNetView after
                        // ownership is claimed; others are destroyed locally.
                        if (!nv.IsOwner()) nv.ClaimOwnership();
                        nv.Destroy();
                    }
                    else Destroy(pr.gameObject);
                }
            }

            if (Time.time < _nextTick) return;
            // Tick period in seconds: 3 for Cloudkill and Insect Plague, 1 for Spike Growth,
            // Guardian of Faith, Alarm and Tiny Hut, 6 for Black Tentacles, Stinking Cloud and
            // Sleet Storm, 2 otherwise. _nextTick starts at 0, so the first tick comes on the
            // first local Update.
            float period = Spell.Id == FairyAbility.Cloudkill || Spell.Id == FairyAbility.InsectPlague ? 3f
                : Spell.Id == FairyAbility.SpikeGrowth || Spell.Id == FairyAbility.GuardianOfFaith
                || Spell.Id == FairyAbility.Alarm || Spell.Id == FairyAbility.TinyHut ? 1f
                : Spell.Id == FairyAbility.BlackTentacles || Spell.Id == FairyAbility.StinkingCloud
                || Spell.Id == FairyAbility.SleetStorm ? 6f : 2f;
            _nextTick = Time.time + period;
            // An exception in one tick is logged and the zone keeps running for later ticks.
            try { Tick(tr); }
            catch (System.Exception e) { Jotunn.Logger.LogWarning("Zone " + Spell.Key + ": " + e.Message); }
        }

        private void Tick(FairyTraits tr)
        {
            // The save DC is taken once per tick and shared by every creature hit in it.
            int dc = FifthEd.SpellSaveDC(Caster);
            var prev = FairyCombat.CurrentSpell;
            // CurrentSpell is set for the tick and restored in finally even if an effect throws,
            // so code reached from here sees this spell and later code sees the earlier value.
            FairyCombat.CurrentSpell = Spell.Id;
            try
            {
                switch (Spell.Id)
                {
                    case FairyAbility.Alarm:
                        foreach (var c in Inside())
                        {
                            // Alarm reports each creature once, on its first tick inside.
                            if (_entered.Add(c))
                            {
                                Caster.Message(MessageHud.MessageType.Center,
                                    FefLoc.L("Alarm! " + c.GetHoverName() + " entered your ward."));
                                FefVisuals.TempPin(c.transform.position, "Alarm", 30f);
                            }
                        }
                        break;
                    case FairyAbility.Daylight:
                        break; // just light
                    case FairyAbility.TinyHut:
                        // Tiny Hut checks every player within the radius horizontally and strips
                        // wet, freezing and cold from them each second.
                        foreach (var p in Player.GetAllPlayers())
                        {
                            if (p == null) continue;
                            if (Vector3.Distance(Flat(p.transform.position), Flat(Center)) > Radius) continue;
                            p.GetSEMan()?.RemoveStatusEffect(SEMan.s_statusEffectWet, true);
                            p.GetSEMan()?.RemoveStatusEffect(SEMan.s_statusEffectFreezing, true);
                            p.GetSEMan()?.RemoveStatusEffect(SEMan.s_statusEffectCold, true);
                        }
                        break;
                    default:
                        var list = Inside().ToList();
                        // Guardian of Faith ends once its total reaches 60 × SpellScale; setting
                        // Until to 0 makes the next Update destroy the zone.
                        if (Spell.Id == FairyAbility.GuardianOfFaith && _dealt >= 60f * FifthEd.SpellScale(Caster)) { Until = 0; break; }
                        foreach (var c in list)
                        {
                            // Adding here for every spell makes entered true only on a creature's
                            // first tick in the zone.
                            bool entered = _entered.Add(c);
                            switch (Spell.Id)
                            {
                                // 2.5 s outlasts the 2 s tick period, so blindness or deafness is
                                // renewed before it runs out while the creature stays inside.
                                case FairyAbility.FogCloud: FefCond.Apply(c, Cond.Blinded, 2.5f); break;
                                case FairyAbility.Darkness:
                                    if (!(c is Player pd && pd == Player.m_localPlayer && FefClassFeatures.HasInvocation(pd, "DevilsSight")))
                                        FefCond.Apply(c, Cond.Blinded, 2.5f);
                                    break;
                                case FairyAbility.Silence: FefCond.Apply(c, Cond.Deafened, 2.5f); break;
                                case FairyAbility.Entangle:
                                case FairyAbility.Web:
                                    // Entangle and Web roll a save only on first entry; a failure
                                    // restrains for the zone's remaining lifetime, with a repeat
                                    // save against the DC.
                                    if (entered && !FefSaves.SpellSave(c, Spell.Save.GetValueOrDefault(), Cond.Restrained))
                                        FefCond.Apply(c, Cond.Restrained, Until - Time.time,
                                            dc: dc, repeatSave: Spell.Id == FairyAbility.Web ? Abil.STR : Abil.STR);
                                    break;
                                case FairyAbility.Grease:
                                    // Grease and Sleet Storm roll a Dexterity save every tick; a
                                    // failure knocks the creature prone for 2 s.
                                    if (!FefSaves.SpellSave(c, Abil.DEX, Cond.Prone))
                                        FefCond.Apply(c, Cond.Prone, 2f);
                                    break;
                                case FairyAbility.SleetStorm:
                                    c.GetSEMan()?.AddStatusEffect(StringExtensionMethods.GetStableHashCode("SE_FairyFrostSlow"), true);
                                    if (!FefSaves.SpellSave(c, Abil.DEX, Cond.Prone)) FefCond.Apply(c, Cond.Prone, 2f);
                                    break;
                                case FairyAbility.StinkingCloud:
                                    if (!FefSaves.SpellSave(c, Abil.CON, Cond.Incapacitated))
                                        FefCond.Apply(c, Cond.Incapacitated, 5f);
                                    break;
                                case FairyAbility.SpikeGrowth:
                                {
                                    // A creature counts as moved when it travelled more than 0.3 m
                                    // (0.09 squared) since the last tick; the first sighting
                                    // counts as moved but is also the entry tick, so Spike Growth
                                    // deals no damage then.
                                    bool moved = !_lastPos.TryGetValue(c, out var lp) || (c.transform.position - lp).sqrMagnitude > 0.09f;
                                    _lastPos[c] = c.transform.position;
                                    if (moved && !entered) ZoneHit(c, Damage);
                                    break;
                                }
                                case FairyAbility.FlamingSphere:
                                    // The sphere burns only creatures within Radius + 1 m of its
                                    // current center, with a save.
                                    if (Vector3.Distance(Flat(c.transform.position), Flat(Center)) <= Radius + 1f) ZoneHit(c, Damage, true);
                                    break;
                                case FairyAbility.BlackTentacles:
                                    // Black Tentacles always deals damage, then a failed Dexterity
                                    // save restrains for 6 s.
                                    ZoneHit(c, Damage);
                                    if (!FefSaves.SpellSave(c, Abil.DEX, Cond.Restrained))
                                        FefCond.Apply(c, Cond.Restrained, 6f);
                                    break;
                                case FairyAbility.GuardianOfFaith:
                                    // Each hit is 20 × SpellScale and counts toward the cap even
                                    // when a save reduces it, e.g. with scale 1 it hits for 20 and
                                    // stops after three hits.
                                    if (_dealt < 60f * FifthEd.SpellScale(Caster))
                                    {
                                        float per = 20f * FifthEd.SpellScale(Caster);
                                        ZoneHit(c, per, true);
                                        _dealt += per;
                                    }
                                    break;
                                // Other spells deal Damage each tick, with a save only when the
                                // spell defines one.
                                default: ZoneHit(c, Damage, Spell.Save.HasValue); break;
                            }
                        }
                        // A burst plays only when the spell has a damage type and someone was
                        // inside; it is drawn solid only when the zone has no cloud visual.
                        if ((int)Spell.Damage != 0 && list.Count > 0)
                            FefVisuals.Burst(Center + Vector3.up * 0.6f, Spell.Damage, Mathf.Min(Radius, 3f), solid: _look == null);
                        break;
                }
            }
            finally { FairyCombat.CurrentSpell = prev; }
        }

        /// <summary>
        /// With a save, a success halves the damage or cancels it by HalfOnSave, e.g. 10 becomes 5
        /// or 0. The hit is pushed away from Center, staggers at half strength and names the caster
        /// as attacker.
        /// </summary>
        private void ZoneHit(Character c, float dmg, bool save = false)
        {
            if (dmg <= 0f || c == null) return;
            if (save && Spell.Save.HasValue && FefSaves.SpellSave(c, Spell.Save.Value)) dmg = Spell.HalfOnSave ? dmg * 0.5f : 0f;
            if (dmg <= 0f) return;
            var hd = new HitData();
            hd.m_point = c.GetCenterPoint();
            hd.m_dir = (c.transform.position - Center).normalized;
            hd.m_staggerMultiplier = 0.5f;
            FefDamage.Add(ref hd.m_damage, Spell.Damage, dmg);
            hd.m_attacker = Caster.GetZDOID();
            // FefSkipRoll.Next is raised only around this Damage call and lowered right after it.
            FefSkipRoll.Next = true;
            c.Damage(hd);
            FefSkipRoll.Next = false;
        }
    }

    // ----- Per-spell complete behaviours. -----
    public static class FefSpellHooks
    {
        private static bool On(Player p, FairyAbility a) => FefSpellData.BuffOn(p, a);

        // Condition immunity for buff-granted protections.
        public static bool CondImmune(Player p, Cond c)
        {
            if (p == null) return false;
            // Heroism or Heroes' Feast blocks Frightened, Heroes' Feast also blocks Poisoned, and
            // Freedom of Movement blocks Restrained, Grappled and Paralyzed.
            if (c == Cond.Frightened && (On(p, FairyAbility.Heroism) || On(p, FairyAbility.HeroesFeast))) return true;
            if (c == Cond.Poisoned && On(p, FairyAbility.HeroesFeast)) return true;
            if ((c == Cond.Restrained || c == Cond.Grappled || c == Cond.Paralyzed) && On(p, FairyAbility.FreedomOfMovement)) return true;
            return false;
        }

        // Called from the monster -> player path.
        // Returns true when the hit is negated outright.
        public static bool BeforeMonsterAttack(Player p, Character attacker, HitData hit)
        {
            if (On(p, FairyAbility.Sanctuary))
            {
                var ep = FefCreatures.Of(attacker);
                // Random.Range with ints excludes the upper bound, so this is a d20 of 1–20 plus
                // the attacker's Wisdom save bonus; e.g. 9 + 2 = 11 against DC 13 negates the hit.
                int roll = UnityEngine.Random.Range(1, 21) + ep.SaveBonus(Abil.WIS);
                if (roll < FifthEd.SpellSaveDC(p)) { Negate(p, hit, "Sanctuary"); return true; }
            }
            // The globe stops only ranged hits, and only from attackers counted as spellcasters.
            if (On(p, FairyAbility.GlobeOfInvulnerability) && FefReactions.IsSpellcaster(attacker) && hit.m_ranged)
            { Negate(p, hit, "Globe of Invulnerability"); return true; }
            if (On(p, FairyAbility.Blink) && UnityEngine.Random.value < 0.5f) { Negate(p, hit, "Blink"); return true; }
            // Mirror images: attacker has to hit a random one.
            if (FefSpellData.MirrorImages > 0 && On(p, FairyAbility.MirrorImage))
            {
                // The target number depends on images left: 6 with three or more, 8 with two, 11
                // with one. A roll at or above it destroys an image and negates the hit, e.g. a 9
                // with two images left leaves one.
                int ac = FefSpellData.MirrorImages >= 3 ? 6 : FefSpellData.MirrorImages == 2 ? 8 : 11;
                if (UnityEngine.Random.Range(1, 21) >= ac)
                {
                    FefSpellData.MirrorImages--;
                    Negate(p, hit, "Mirror image destroyed (" + FefSpellData.MirrorImages + " left)");
                    return true;
                }
            }
            return false;
        }
        private static void Negate(Player p, HitData hit, string why)
        {
            // Zeroes the damage in place, along with push and stagger, and shows an Immune text
            // carrying the reason.
            hit.m_damage.Modify(0f);
            hit.m_pushForce = 0f; hit.m_staggerMultiplier = 0f;
            DamageText.instance?.ShowText(DamageText.TextType.Immune, p.GetTopPoint(), why, true);
        }

        // Status scaling and shield riders on a monster's hit.
        public static void AfterMonsterAttack(Player p, Character attacker, HitData hit)
        {
            // Marks on the attacker multiply together, e.g. enfeebled and cursed leave 0.5 × 0.75
            // = 0.375 of the damage.
            if (FefVisuals.HasMark(attacker, "enfeebled")) hit.m_damage.Modify(0.5f);
            if (FefVisuals.HasMark(attacker, "cursed")) hit.m_damage.Modify(0.75f);
            if (FefVisuals.HasMark(attacker, "slowed")) hit.m_damage.Modify(0.8f);
            if (FefVisuals.HasMark(attacker, "disarmed")) hit.m_damage.Modify(0.7f);
            FefRealmBuffs.OnMonsterAttack(p, attacker, hit);
            // Fire Shield answers only melee hits from attackers within 4 m.
            if (On(p, FairyAbility.FireShield) && !hit.m_ranged
                && Vector3.Distance(attacker.transform.position, p.transform.position) < 4f)
            {
                var back = new HitData { m_point = attacker.GetCenterPoint(), m_attacker = p.GetZDOID() };
                // Each Range(1, 9) gives 1–8, so the reflected fire is 4–32.
                back.m_damage.m_fire = (UnityEngine.Random.Range(1, 9) + UnityEngine.Random.Range(1, 9)) * 2f; // 2d8
                FefSkipRoll.Next = true;
                attacker.Damage(back);
                FefSkipRoll.Next = false;
                FefVisuals.Burst(attacker.GetCenterPoint(), Dmg5.Fire, 1f, solid: true);
            }
        }

        // Protection from Evil and Good: blocks entering attacks from those types.
        public static bool ProtectedFrom(Player p, Character attacker)
        {
            // Without the protection, or without an attacker, nothing is blocked; with it, only
            // these six creature types are.
            if (!FefAlignment.ProtectedFromEvil(p) || attacker == null) return false;
            var t = FefCreatures.Of(attacker).Type;
            return t == CreatureType.Aberration || t == CreatureType.Celestial || t == CreatureType.Elemental
                || t == CreatureType.Fey || t == CreatureType.Fiend || t == CreatureType.Undead;
        }

        // Protection from Energy / Poison / Fire Shield - player-side resist.
        public static void PlayerResists(Player p, HitData hit)
        {
            var kind = FefDamage.FromHit(hit);
            bool elem = kind == Dmg5.Fire || kind == Dmg5.Cold || kind == Dmg5.Lightning || kind == Dmg5.Acid || kind == Dmg5.Poison;
            // Remembers the last elemental type taken, poison stored as acid, which Protection
            // from Energy then halves; a non-elemental hit leaves the stored type unchanged.
            if (elem) FefSpellData.LastElementTaken = kind == Dmg5.Poison ? Dmg5.Acid : kind;
            if (On(p, FairyAbility.ProtectionFromEnergy)) FefDamage.Scale(ref hit.m_damage, FefSpellData.LastElementTaken, 0.5f);
            // Poison halving is applied once even if both buffs are up.
            if (On(p, FairyAbility.ProtectionFromPoison) || On(p, FairyAbility.HeroesFeast)) hit.m_damage.m_poison *= 0.5f;
            if (On(p, FairyAbility.FireShield)) hit.m_damage.m_frost *= 0.5f;
        }

        // ----- Weapon riders (player -> monster). -----
        public static void WeaponRiders(Player p, Character target, HitData hit)
        {
            // Divine Favor adds 1d4 × 2, so 2–8 spirit damage.
            if (On(p, FairyAbility.DivineFavor)) hit.m_damage.m_spirit += UnityEngine.Random.Range(1, 5) * 2f;
            // Magic Weapon raises every damage type by 10%.
            if (On(p, FairyAbility.MagicWeapon)) hit.m_damage.Modify(1.1f);
            // Hunter's Mark needs both the mark on the target and the spell still held, and adds
            // 2–12 pierce.
            if (FefVisuals.HasMark(target, "huntersmark") && FefSpellData.Holding(p, FairyAbility.HuntersMark))
                hit.m_damage.m_pierce += UnityEngine.Random.Range(1, 7) * 2f;
            // Bestow Curse likewise needs the mark and the held spell, and adds 2–16 to the plain
            // damage type.
            if (FefVisuals.HasMark(target, "cursed") && FefSpellData.Holding(p, FairyAbility.BestowCurse))
                hit.m_damage.m_damage += UnityEngine.Random.Range(1, 9) * 2f;
        }
    }
}
