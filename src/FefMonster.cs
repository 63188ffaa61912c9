using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    // Custom beasts. One component per instance, built from FefMonsterDef: runtime stats,
    // abilities, riders/applied effects, auras/regen, band scaling via the LevelEffects ladder.
    public class FefMonster : MonoBehaviour
    {
        public float BaseScale = 1f;

        // ---- per-instance state ---------------------------------------------
        private float _lastAcidOrFire = -999f;          // VP4: regen off while cooling acid/fire
        /// <summary>
        /// ZDO keys use a stable hash so every peer derives the same key.
        /// </summary>
        public static readonly int ScaleKey = StringExtensionMethods.GetStableHashCode("fef_mscale");
        public static readonly int SplitKey = StringExtensionMethods.GetStableHashCode("fef_msplit");
        public static readonly int EnlargedKey = StringExtensionMethods.GetStableHashCode("fef_menlarged");
        private float _appliedScale = -1f;
        private int _appliedLevel = -1;                  // QA#2: never cache level 0/undefined
        private readonly Dictionary<ZDOID, float> _frightCooldown = new Dictionary<ZDOID, float>();
        private readonly List<Renderer> _flickHid = new List<Renderer>();  // QA#1: who WE hid
        private Character _ch;
        private ZNetView _nv;
        private MonsterAI _ai;
        private Renderer[] _renderers;
        private float _tick;
        private float _nextFirstStrike;
        internal float _nextBlink;
        private float _nextSummon;
        private bool _hidden;
        /// <summary>
        /// Static, so it affects every instance at once.
        /// </summary>
        public static bool DevNoFlicker;

        // ---- accessors -------------------------------------------------------
        public FefMonsterDef Def => _def ?? (_def = FefBestiary.ById(DefId));
        /// <summary>
        /// A failed lookup leaves _def null, so Def retries the lookup on each access until it
        /// resolves.
        /// </summary>
        public string DefId;
        private FefMonsterDef _def;

        // ---- lifecycle -------------------------------------------------------
        private void Awake()
        {
            _ch = GetComponent<Character>();
            _nv = GetComponent<ZNetView>();
            _ai = GetComponent<MonsterAI>();
        }

        private void Start()
        {
            // Particle renderers are left out so flicker never toggles them.
            _renderers = GetComponentsInChildren<Renderer>(true)
                .Where(r => !(r is ParticleSystemRenderer)).ToArray();
            if (_ch != null && Def != null)
            {
                // OnDied is hooked only for Death Burst beasts, so it can assume a DeathBurst row
                // exists.
                if (Def.Has(MonAb.DeathBurst)) _ch.m_onDeath += OnDied;
                // Summoned copies drop no bestiary loot.
                _ch.m_onDeath += () => { if (!FefSummons.IsSummon(_ch)) FefSrdItems.BestiaryLoot(Def, transform.position); };
                BatchStart();
            }
            // Runs even without a Character; level then counts as 1.
            ApplyScale();
            // body reach only for humanoids that have a fit entry
            if (Def != null && FefBodyReach.Fits.ContainsKey(Def.Id)
                && GetComponent<Humanoid>() != null
                && GetComponent<FefBodyReach>() == null)
                gameObject.AddComponent<FefBodyReach>();
        }

        /// <summary>
        /// An invalid view reads as not owner, scale 1 and not enlarged.
        /// </summary>
        public bool IsOwner => _nv != null && _nv.IsValid() && _nv.IsOwner();
        public float ZdoScale => (_nv != null && _nv.IsValid()) ? _nv.GetZDO().GetFloat(ScaleKey, 1f) : 1f;
        public bool Enlarged => _nv != null && _nv.IsValid() && _nv.GetZDO().GetBool(EnlargedKey, false);

        public void ApplyScale()
        {
            if (Def == null) return;
            float band = BaseScale;
            int lvl = _ch != null ? _ch.GetLevel() : 1;
            var le = GetComponent<LevelEffects>();
            // Level 2 uses m_levelSetups[0], level 3 uses [1], and so on. Count >= lvl - 1 keeps
            // lvl - 2 in range. Level 1, or a level with no setup, keeps BaseScale.
            if (le != null && lvl > 1 && le.m_levelSetups.Count >= lvl - 1)
                band = le.m_levelSetups[lvl - 2].m_scale;
            // E.g. Def.Scale 1.2, band 1.1, ZDO scale 1.4 gives 1.848.
            float s = Def.Scale * band * ZdoScale;
            transform.localScale = Vector3.one * s;
            // Records what was rendered, so Update re-applies only when the ZDO scale or level
            // moves.
            _appliedScale = ZdoScale;
            _appliedLevel = lvl;
        }

        private void Update()
        {
            if (Def == null || _ch == null) return;
            B5Update();   // engine-frame charge (VB5r2): trample while charging or just landed
            // QA#2: watch for LevelEffects landing after Start (compare against the
            // level we actually rendered, not a 0/undefined cache)
            if (Time.frameCount % 10 == 0 && (_appliedScale != ZdoScale
                || (_ch != null && _appliedLevel != _ch.GetLevel())))
                ApplyScale();
            // flicker is render-only -> every client runs it
            var fl = Def.Get(MonAb.Flicker);
            // Runs before the flicker block so switching DevNoFlicker on mid-hide restores what
            // this instance hid.
            if (DevNoFlicker && _hidden && _renderers != null)   // QA#1: leftovers too
            {
                _hidden = false;
                var body = GetComponent<FefRaceModelBody>();
                foreach (var r in _flickHid)
                    if (r != null && !(body != null && body.KeepsHidden(r))) r.enabled = true;
                _flickHid.Clear();
            }
            if (fl != null && _renderers != null && !DevNoFlicker)
            {
                float cycle = fl.A + 3f;
                // The low 8 bits of the instance ID shift each beast's phase by 0 to about 94 s,
                // so beasts flicker out of step. With A = 1.5 the cycle is 4.5 s, hidden for the
                // first 1.5.
                float ph = (Time.time + ((GetInstanceID() & 255) * 0.37f)) % cycle;
                // A dead beast never counts as hidden, so a corpse comes back visible.
                bool h = !_ch.IsDead() && ph < fl.A;
                if (h != _hidden)  // QA#1: restore ONLY what we hid; body rule wins
                {
                    _hidden = h;
                    var body = GetComponent<FefRaceModelBody>();
                    if (h)
                    {
                        _flickHid.Clear();
                        // Only renderers enabled at hide time are recorded, so anything another
                        // component had turned off stays off on restore.
                        foreach (var r in _renderers) if (r != null && r.enabled) { r.enabled = false; _flickHid.Add(r); }
                    }
                    else
                    {
                        foreach (var r in _flickHid) if (r != null && !(body != null && body.KeepsHidden(r))) r.enabled = true;
                        _flickHid.Clear();
                    }
                }
            }
            // Flicker above runs on every client; everything below is owner only.
            if (!IsOwner || _ch.IsDead()) return;
            B5Update();

            _tick += Time.deltaTime;
            if (_tick < 1f) return;
            // Resetting to 0 drops the leftover time, so ticks come at least 1 s apart and
            // slightly more on average.
            _tick = 0f;
            OwnerTick();
        }

        private Character Target => _ai != null ? _ai.m_targetCreature : null;

        private void OwnerTick()
        {
            var d = Def;
            // T1 regeneration
            var ab = d.Get(MonAb.Regeneration);
            // _lastAcidOrFire is stamped in OnIncomingHit on any fire or poison damage, so
            // regeneration pauses 6 s after each such hit.
            if (ab != null && Time.time - _lastAcidOrFire > 6f && _ch.GetHealth() < _ch.GetMaxHealth())
            {
                // in a turn-based bout heal only once per ROUND, not once per tick
                if (!FefRoundHeal.InTbFight(_ch))
                    _ch.Heal(ab.A * FefBestiary.LevelFactor(_ch), false);
                else if (FefRoundHeal.OncePerRound(_ch, "regen"))
                    _ch.Heal(ab.A * FefBestiary.LevelFactor(_ch), false);
            }
            // T2 aura
            foreach (var a in d.All(MonAb.Aura))
            {
                // the def radius is authored for the base scale; it grows when the model is larger
                var list = new List<Character>();
                // The radius grows with the model but never drops below the authored B. B = 5 at
                // localScale 1.4 over Def.Scale 1 gives 7 m; at 0.8 it stays 5 m. The 0.01 floor
                // avoids dividing by zero.
                float reach = a.B * Mathf.Max(1f, transform.localScale.x / Mathf.Max(0.01f, d.Scale));
                Character.GetCharactersInRange(transform.position, reach, list);
                foreach (var c in list)
                {
                    if (c == _ch || c.IsDead() || !BaseAI.IsEnemy(_ch, c)) continue;
                    var hit = new HitData { m_point = c.GetCenterPoint(),
                        m_dir = (c.transform.position - transform.position).normalized };
                    FefBestiary.AddTypeDamage(hit, a.S, a.A * FefBestiary.LevelFactor(_ch) * FefBestiary.DamageMultiplier.Value);
                    hit.SetAttacker(_ch);
                    c.Damage(hit);
                }
            }
            // T3 passive Frightful Presence (once per 30 s per target)
            var target = Target;
            var fp = d.Get(MonAb.FrightfulPresence);
            // alerted at a NON-player target -> the local player still gets scared
            if (fp != null && target as Player == null && _ai != null && _ai.IsAlerted()
                && Player.m_localPlayer != null && !Player.m_localPlayer.IsDead())
                target = Player.m_localPlayer;
            // The local player is the owner's player, since this runs only on the owner. Range is
            // 15 m.
            if (fp != null && target as Player != null && !((Player)target).IsDead()
                && Vector3.Distance(((Player)target).transform.position, transform.position) < 15f)
            {
                var id = ((Player)target).GetZDOID();
                float cd;
                if (!_frightCooldown.TryGetValue(id, out cd) || Time.time > cd)
                {
                    // Entries are never removed. After the 30 s cooldown lapses the player can be
                    // scared again, and FrightenedRecently still reports true.
                    _frightCooldown[id] = Time.time + 30f;
                    // effect label: the creature that scares
                    FefBestiary.SendEffect((Player)target, fp.S ?? "Frightened", d.SaveDC, d.Name);
                }
            }
            // T4 blink
            if (d.Has(MonAb.Blink) && target != null && !target.IsDead() && Time.time > _nextBlink)
            {
                float dist = Vector3.Distance(target.transform.position, transform.position);
                if (dist > 4f && dist < 30f)
                {
                    _nextBlink = Time.time + Random.Range(8f, 12f);
                    // Lands 2.5 m behind the target's facing.
                    Vector3 dest = target.transform.position - target.transform.forward * 2.5f;
                    float gh;
                    // Snaps to ground plus 0.2 m. If no height is found, the target's height is
                    // kept.
                    if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(dest, out gh)) dest.y = gh + 0.2f;
                    transform.position = dest;
                    // Moves the physics body too, so it stays in step with the transform.
                    if (_ch.m_body != null) _ch.m_body.position = dest;
                }
            }
            // T6 summon (pack), at most 2 new per cast, counted within 20 m
            var sum = d.Get(MonAb.Summon);
            if (sum != null && target != null && Time.time > _nextSummon)
            {
                // The cooldown is spent even when nothing spawns (no prefab, or already at the
                // cap).
                _nextSummon = Time.time + 20f;
                var nearby = new List<Character>();
                Character.GetCharactersInRange(transform.position, 20f, nearby);
                // Counts every living character of the summoned prefab within 20 m, not only this
                // beast's own spawns.
                int have = nearby.Count(c => !c.IsDead()
                    && PrefabNames.Of(c.gameObject) == sum.S);
                var pref = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(sum.S) : null;
                // Spawns min(A, have + 2) - have, with A truncated. E.g. A = 5: have 1 gives 2,
                // have 4 gives 1, have 5 or more gives none.
                for (int i = have; pref != null && i < (int)sum.A && i < have + 2; i++)
                {
                    var off = transform.position + Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward * 3f;
                    var go = Instantiate(pref, off, Quaternion.identity);
                    var ch = go.GetComponent<Character>();
                    // spawns of one beast share its faction
                    if (ch != null) ch.m_faction = _ch.m_faction;
                }
            }
            // T7 enlarge when bloodied
            if (d.Has(MonAb.Enlarge) && !Enlarged && _ch.GetHealth() < _ch.GetMaxHealth() * 0.5f)
            {
                // The flag makes growth happen once. The scale goes through the ZDO so every
                // client picks it up in Update's ZdoScale check. Enlarged also adds x1.25 damage
                // in OnOutgoingHit.
                _nv.GetZDO().Set(EnlargedKey, true);
                _nv.GetZDO().Set(ScaleKey, ZdoScale * 1.4f);
            }
            // the 1 Hz batch abilities
            BatchTick(d);
        }

        private void OnDied()
        {
            var d = Def;
            // X2 Death Burst
            foreach (var a in d.All(MonAb.DeathBurst))
            {
                var list = new List<Character>();
                Character.GetCharactersInRange(transform.position, a.B, list);
                foreach (var c in list)
                {
                    if (c == _ch || c.IsDead() || !BaseAI.IsEnemy(_ch, c)) continue;
                    var hit = new HitData { m_point = c.GetCenterPoint(), m_dir = (c.transform.position - transform.position).normalized, m_pushForce = 20f };
                    FefBestiary.AddTypeDamage(hit, a.S, a.A * FefBestiary.LevelFactor(_ch) * FefBestiary.DamageMultiplier.Value);
                    c.Damage(hit);
                }
            }
            if (d.Has(MonAb.DeathBurst))
            {
                // Only the first Death Burst row picks the effect: "frost" gets ice shards, any
                // other type a fireball hit.
                var pfx = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(d.Get(MonAb.DeathBurst).S == "frost" ? "fx_iceshard_hit" : "vfx_FireballHit") : null;
                if (pfx != null) Instantiate(pfx, transform.position, Quaternion.identity);
            }
        }

        // ---- Harmony-called hooks --------------------------------------------
        public void OnOutgoingHit(Character target, HitData hit)
        {
            var d = Def;
            if (d == null || target == null) return;
            float mult = d.DamageMult * FefBestiary.DamageMultiplier.Value;
            if (Enlarged) mult *= 1.25f;
            mult *= BiomeDamageMult;   // r3: per-biome Stat Block (XP1 fix: no double-stacking)
            if (d.Has(MonAb.SunlightSensitivity) && FefBestiary.IsOutdoorDaylight(transform.position)) mult *= 0.7f;
            if (d.Has(MonAb.PackTactics) && AllyNear(target)) mult *= 1.25f;
            var fs = d.Get(MonAb.FirstStrike);
            // _nextFirstStrike starts at 0, so the first hit qualifies. After that, once per 30 s.
            if (fs != null && Time.time > _nextFirstStrike)
            {
                _nextFirstStrike = Time.time + 30f;
                mult *= fs.A;
            }
            // Conversion happens before ApplyModifier, so the converted damage is scaled by mult
            // as well.
            if (!string.IsNullOrEmpty(d.Element)) FefBestiary.ConvertElemental(hit, d.Element);
            hit.ApplyModifier(mult);
            float bm = FefBestiary.LevelFactor(_ch) * FefBestiary.DamageMultiplier.Value;
            foreach (var r in d.All(MonAb.Rider))
                FefBestiary.AddTypeDamage(hit, r.S, r.A * bm);
            B5OnHit(d, target);     // pounce knockdown rides this hit
            B3OnHit(d, target, hit, bm);
            if (BaseAI.IsEnemy(_ch, target))
            {
                // on-hit effects carry the beast's name as their label
                foreach (var on in d.All(MonAb.OnHitEffect))
                    if (Random.value < on.A) { FefBestiary.SendEffect(target, on.S, d.SaveDC, d.Name); break; }
                if (d.Has(MonAb.Corrode)) FefBestiary.SendCorrode(target, 0.08f, false);   // corrosion rides the swing, no own roll
                var bd = d.Get(MonAb.BloodDrain);
                // GetTotalDamage is read after riders and the Death Glare spirit damage were
                // added, so the drain heals a share of those too.
                if (bd != null) _ch.Heal(hit.GetTotalDamage() * bd.A, true);
            }
        }

        private bool AllyNear(Character target)
        {
            var list = new List<Character>();
            Character.GetCharactersInRange(target.transform.position, 4f, list);
            foreach (var c in list)
                if (c != _ch && c != target && !c.IsDead() && !c.IsPlayer() && c.GetFaction() == _ch.GetFaction()) return true;
            return false;
        }

        public void OnIncomingHit(HitData hit)
        {
            var d = Def;
            if (d == null || _ch == null || _ch.IsDead()) return;
            // VP4: acid/fire interrupt regeneration
            if (hit.m_damage.m_fire > 0f || hit.m_damage.m_poison > 0f) _lastAcidOrFire = Time.time;
            // S1 absorb
            foreach (var a in d.All(MonAb.Absorb))
            {
                float amt = FefBestiary.TypeDamage(hit, a.S);
                if (amt <= 0f) continue;
                // The absorbed type is zeroed before Freeze, Split and Fortitude run, so those see
                // the hit without it.
                FefBestiary.SetTypeDamage(hit, a.S, 0f);
                _ch.Heal(amt, true);
            }
            B4OnIncoming(d, hit);   // Freeze: a frost hit slows her
            // S3 split
            if (d.Has(MonAb.Split) && (hit.m_damage.m_slash >= 5f || hit.m_damage.m_lightning >= 5f)) TrySplit(hit);
            // S5 Undead Fortitude
            if (d.Has(MonAb.UndeadFortitude))
            {
                float dmg = hit.GetTotalDamage();
                float hp = _ch.GetHealth();
                // Applies only to a lethal hit with no fire, spirit or m_damage part, at over 1.5
                // HP, on a 50% roll. The hit is scaled down to leave about 1 HP: 10 HP and 30
                // damage gives 9/30 = 0.3, so 9 damage lands.
                if (hit.m_damage.m_fire <= 0f && hit.m_damage.m_spirit <= 0f && hit.m_damage.m_damage <= 0f
                    && hp > 1.5f && dmg >= hp && Random.value < 0.5f)
                    hit.ApplyModifier((hp - 1f) / Mathf.Max(0.01f, dmg));   // survive at 1 (PR-264)
            }
        }

        private void TrySplit(HitData hit)
        {
            int gen = _nv.GetZDO().GetInt(SplitKey, 0);
            float hp = _ch.GetHealth() - hit.GetTotalDamage();
            // At most two split generations per lineage, and no split when the hit would leave
            // under 20 HP.
            if (gen >= 2 || hp < 20f) return;   // depth guard (XP15)
            var pref = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Def.PrefabName) : null;
            if (pref == null) return;
            float half = hp * 0.5f;
            _nv.GetZDO().Set(SplitKey, gen + 1);          // XP15: explicit depth cap
            _nv.GetZDO().Set(ScaleKey, ZdoScale * 0.8f);
            // Sets her own health to half plus this hit, so once the hit lands she keeps exactly
            // half. E.g. 100 HP and a 20 hit: hp 80, half 40; SetHealth(60), the hit takes her to
            // 40, and the clone also starts at 40.
            _ch.SetHealth(half + hit.GetTotalDamage());   // own HP shard
            var pos = transform.position + transform.right * 1.2f;
            var go = Instantiate(pref, pos, transform.rotation);
            var ch = go.GetComponent<Character>();
            var nv = go.GetComponent<ZNetView>();
            if (ch != null) { ch.SetLevel(_ch.GetLevel()); ch.SetHealth(half); }
            // ZdoScale is read after the 0.8 shrink above, so the clone takes the parent's new
            // scale (1.0 becomes 0.8 for both) and the same generation count.
            if (nv != null && nv.IsValid()) { nv.GetZDO().Set(SplitKey, gen + 1); nv.GetZDO().Set(ScaleKey, ZdoScale); }
        }

        public void OnHitByLocalPlayer(Player p, HitData hit)
        {
            var d = Def;
            if (d == null) return;
            if (d.Has(MonAb.Lycanthrope))
            {
                var w = p.GetCurrentWeapon();
                // No weapon or no drop prefab yields an empty name, which counts as not silver.
                bool silver = (w?.m_dropPrefab != null ? w.m_dropPrefab.name : "").IndexOf("Silver", System.StringComparison.OrdinalIgnoreCase) >= 0;
                // Any spirit or elemental damage bypasses the halving.
                bool magic = hit.m_damage.m_spirit > 0f || hit.m_damage.m_fire > 0f || hit.m_damage.m_frost > 0f || hit.m_damage.m_lightning > 0f;
                if (!silver && !magic)
                {
                    hit.m_damage.m_blunt *= 0.5f;
                    hit.m_damage.m_slash *= 0.5f;
                    hit.m_damage.m_pierce *= 0.5f;
                }
            }
            if (d.Has(MonAb.Corrode) && Random.value < 0.5f)
            {
                var w = p.GetCurrentWeapon();
                if (w != null && FefBestiary.IsMetal(w))
                    FefBestiary.Corrode(p, 0.05f, true);
            }
            B7Reflect(d, p, hit);   // B7 retaliation (VB7)
        }

        // ---- BestiaryBatch2 mechanics (VB3) ----------------------------------

        public float _nextTreeStride;
        public float _nextGlare;
        public int TreeStrides;
        public int Glares;

        // B3: attach the nightmare haunt component at Start, not inside a tick
        private void B3Start(FefMonsterDef d)
        {
            if (d.Has(MonAb.NightmareHaunting) && GetComponent<FefNightmareHaunt>() == null)
            { var n = gameObject.AddComponent<FefNightmareHaunt>(); n.Def = d; }
        }

        /// <summary>TREE STRIDE — every 9-13 s, target 4-30 m away: step out beside the tree nearest
        /// the target (A = reach, default 20 m) with a leaf burst (vfx_greydwarf_shaman_pray).</summary>
        private void B3Tick(FefMonsterDef d)
        {
            var st = d.Get(MonAb.TreeStride);
            var t = Target;
            if (st == null || t == null || t.IsDead() || Time.time < _nextTreeStride) return;
            float dist = Vector3.Distance(t.transform.position, transform.position);
            if (dist < 4f || dist > 30f) return;
            // The cooldown is spent even if no tree is found.
            _nextTreeStride = Time.time + Random.Range(9f, 13f);
            TreeStride(t.transform.position, st.A > 0f ? st.A : 20f);   // A = reach, default 20 m
        }

        // one nearest tree -> one teleport
        public bool TreeStride(Vector3 near, float reach)
        {
            var tree = NearestTree(near, reach);
            if (tree == null) return false;
            Vector3 tp = tree.transform.position;
            Vector3 away = (near - tp); away.y = 0f;
            // With the target at the trunk, a fixed direction avoids normalizing a zero vector.
            if (away.sqrMagnitude < 0.01f) away = Vector3.forward;
            // Steps out on the target's side of the trunk: min(1.4, gap/2 + 0.8). A 4 m gap gives
            // 1.4 m; a 0.5 m gap gives 1.05 m.
            Vector3 dest = tp + away.normalized * Mathf.Min(1.4f, away.magnitude * 0.5f + 0.8f);
            float gh;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(dest, out gh)) dest.y = gh + 0.2f;
            transform.position = dest;
            if (_ch.m_body != null) _ch.m_body.position = dest;
            TreeStrides++;
            var pfx = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("vfx_greydwarf_shaman_pray") : null;
            if (pfx != null) Instantiate(pfx, dest, Quaternion.identity);
            return true;
        }
        // shared probe buffer (no allocs) — nearest TreeBase or null
        private static readonly Collider[] s_treeHits = new Collider[64];
        public static TreeBase NearestTree(Vector3 near, float reach)
        {
            // The shared buffer caps the probe at 64 colliders; any beyond that are not seen.
            int n = Physics.OverlapSphereNonAlloc(near, reach, s_treeHits);
            TreeBase best = null;
            float bd = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                // Colliders often sit on child objects, hence the parent lookup.
                var tb = s_treeHits[i] != null ? s_treeHits[i].GetComponentInParent<TreeBase>() : null;
                if (tb == null) continue;
                float dd = (tb.transform.position - near).sqrMagnitude;
                if (dd < bd) { bd = dd; best = tb; }
            }
            return best;
        }

        /// <summary>DEATH GLARE — on a hit against an already Frightened target, at most every 12 s:
        /// extra spirit damage of A (level-scaled), capped at 40% of the target's max HP.</summary>
        private void B3OnHit(FefMonsterDef d, Character target, HitData hit, float lf)
        {
            var gl = d.Get(MonAb.DeathGlare);
            if (gl == null || target == null || Time.time < _nextGlare) return;
            var se = target.GetSEMan();
            bool scared = se != null
                && (se.HaveStatusEffect(FefMonsterSE.Hash("Frightened")) || se.HaveStatusEffect(FairyStatusEffects.Frightened));
            if (!scared) return;
            _nextGlare = Time.time + 12f;
            // E.g. A 30 at level factor 2 gives 60, capped at 40 for a 100 HP target. The cooldown
            // is spent only on a frightened target.
            float burst = Mathf.Min(gl.A * lf, target.GetMaxHealth() * 0.4f);
            FefBestiary.AddTypeDamage(hit, "spirit", burst);
            Glares++;
        }

        // ---- BestiaryBatch2 VB4 (PR-263) ------------------------------------

        public float _slowUntil;
        private bool _slowed;
        private float _baseWalk;
        private float _baseRun;
        private float _baseSwim;

        private void B4Start(FefMonsterDef d)
        {
            // swimmer: scales the swim speed once
            var sw = d.Get(MonAb.Swimmer);
            // Multiplies the live value; it runs once, from BatchStart.
            if (sw != null && sw.A > 0f && _ch != null) _ch.m_swimSpeed *= sw.A;
        }

        /// <summary>
        /// FREEZE: a frost hit slows her for 6 s (half walk, run and swim speed).
        /// The hit only marks the window; the 1 Hz tick applies the slow and restores
        /// the speeds once the window has lapsed.
        /// </summary>
        private void B4OnIncoming(FefMonsterDef d, HitData hit)
        {
            if (!d.Has(MonAb.Freeze) || hit.m_damage.m_frost <= 0f) return;
            _slowUntil = Time.time + 6f;
        }

        private void B4Tick(FefMonsterDef d)
        {
            if (!d.Has(MonAb.Freeze) || _ch == null) return;
            // Checked at the 1 Hz tick, so the slow starts up to about a second after the hit and
            // ends at the first tick after the window.
            bool slow = Time.time < _slowUntil;
            if (slow && !_slowed)
            {
                // Base speeds are captured on entering the slow, so the restore returns exact
                // pre-slow values. Further frost hits extend _slowUntil without halving again.
                _baseWalk = _ch.m_walkSpeed;
                _baseRun = _ch.m_runSpeed;
                _baseSwim = _ch.m_swimSpeed;
                _ch.m_walkSpeed *= 0.5f;
                _ch.m_runSpeed *= 0.5f;
                _ch.m_swimSpeed *= 0.5f;
                _slowed = true;
            }
            else if (!slow && _slowed)
            {
                _ch.m_walkSpeed = _baseWalk;
                _ch.m_runSpeed = _baseRun;
                _ch.m_swimSpeed = _baseSwim;
                _slowed = false;
            }
        }

        public bool Slowed => _slowed;

        // ---- BestiaryBatch2 VB5 (PR-265) ------------------------------------

        public float _nextPounce;
        public float _nextGaze;
        public float _nextCharge;
        public float _nextBreath;
        public int B5Ticks;
        public int Pounces;
        public int Gazes;
        public int Charges;
        public int Breaths;
        public int Trampled;
        public int Knockdowns;
        private float _pounceUntil;
        private float _chargeUntil;
        private Character _chargeTarget;

        private void B5Tick(FefMonsterDef d)
        {
            // 1Hz decisions only — frame-rate charge work lives in B5Update
            var t = Target;
            if (_ch == null || t == null || t.IsDead()) return;
            float dist = Vector3.Distance(t.transform.position, transform.position);

            var pou = d.Get(MonAb.Pounce);
            if (pou != null && Time.time >= _nextPounce && dist >= 3f && dist <= Mathf.Max(4f, pou.A))
                Pounce(t);
            var ga = d.Get(MonAb.Gaze);
            if (ga != null && Time.time >= _nextGaze) GazeAt(d, ga, t, dist);
            var ch = d.Get(MonAb.Charge);
            if (ch != null && Time.time >= _nextCharge && dist >= 7f && dist <= 30f)
                Charge(t, ch);
            var br = d.Get(MonAb.Breath);
            if (br != null && Time.time >= _nextBreath && dist <= br.B) BreatheAt(d, br, t);
        }

        /// <summary>POUNCE: a hop at the target; a hit while the pounce is live knocks the target
        /// down with the Knocked effect.</summary>
        public void Pounce(Character target)
        {
            _nextPounce = Time.time + Random.Range(8f, 10f);
            _pounceUntil = Time.time + 2.5f;
            Pounces++;
            _ch.ForceJump(LeapVelocity(target.transform.position, 1.2f, 4.5f), true);
        }

        // horizontal speed scales with distance, clamped to 6-16
        private Vector3 LeapVelocity(Vector3 to, float horizontalPerM, float up)
        {
            Vector3 toward = to - transform.position;
            toward.y = 0f;
            float d = toward.magnitude;
            // E.g. 3 m gives 3.6, clamped to 6; 10 m gives 12; 20 m gives 24, clamped to 16.
            return toward.normalized * Mathf.Clamp(d * horizontalPerM, 6f, 16f) + Vector3.up * up;
        }

        /// <summary>Landing knockdown: while the pounce is live, the first hit on an enemy sends
        /// Knocked and spends the pounce.</summary>
        private void B5OnHit(FefMonsterDef d, Character target)
        {
            if (!Pouncing || target == null || !BaseAI.IsEnemy(_ch, target)) return;
            // Zeroing the window spends the pounce, so only the first enemy hit knocks down.
            _pounceUntil = 0f;
            Knockdowns++;
            FefBestiary.SendEffect(target, "Knocked", d.SaveDC, d.Name);
        }

        /// <summary>GAZE against a chosen player: within A (at least 3 m), in a ~60° cone in front,
        /// cooldown B (default 20 s). Sends effect S (default Paralyzed).</summary>
        public bool GazeAt(FefMonsterDef d, MonAbility gaze, Character target, float dist)
        {
            var p = target as Player;
            if (p == null || p.IsDead() || dist > Mathf.Max(3f, gaze.A)) return false;
            Vector3 toward = p.transform.position - transform.position; toward.y = 0f;
            // A dot of 0.5 is up to 60 degrees either side of forward.
            if (Vector3.Dot(transform.forward, toward.normalized) < 0.5f) return false;  // ~60 cone
            // The cooldown is set only when the gaze fires, so a miss retries next tick.
            _nextGaze = Time.time + (gaze.B > 0f ? gaze.B : 20f);   // A = reach, B = cooldown
            Gazes++;
            // signature gaze FX toward the target
            var sgz = FefSigFx.Of(d.Id);
            if (sgz != null && sgz.Kind == SigKind.Gaze) FefSigFx.Send(_ch, p.GetCenterPoint());
            FefBestiary.SendEffect(p, gaze.S ?? "Paralyzed", d.SaveDC, d.Name);
            return true;
        }

        /// <summary>CHARGE: leap at the target; trample (blunt damage, push 60, Knocked) everything
        /// met during the 1.5 s charge, each once.</summary>
        public void Charge(Character target, MonAbility charge)
        {
            _nextCharge = Time.time + Random.Range(13f, 15f);
            _chargeUntil = Time.time + 1.5f;
            // Each charge starts with an empty trample set and fresh diagnostics.
            _trampled.Clear();
            B5Ticks = 0; B5MinDist = 999f;
            _chargeTarget = target;
            Charges++;
            Vector3 toward = target.transform.position - transform.position; toward.y = 0f;
            _ch.ForceJump(toward.normalized * Mathf.Max(6f, charge.A) + Vector3.up * 1.5f, true);
        }

        private void B5Update()    // engine frame: keeps trampling after landing (VB5r2 wild)
        {
            if (Time.time >= _chargeUntil) return;
            var d = Def;
            var charge = d?.Get(MonAb.Charge);
            // Beasts without a Charge row skip this even inside the window.
            if (charge == null) return;   // plain pounce uses _pounceUntil
            B5Ticks++;
            if (_chargeTarget != null)
                B5MinDist = Mathf.Min(B5MinDist, Vector3.Distance(transform.position,
                    _chargeTarget.transform.position));
            // trample reach: B, at least 2 m
            var list = new List<Character>();
            Character.GetCharactersInRange(transform.position, Mathf.Max(2f, charge.B), list);
            // Adds the charge target whenever it is within reach, in case the range query missed
            // it.
            if (_chargeTarget != null && !list.Contains(_chargeTarget) && Vector3.Distance(transform.position, _chargeTarget.transform.position) < Mathf.Max(2f, charge.B))
                list.Add(_chargeTarget);
            foreach (var c in list)
            {
                if (c == _ch || c.IsDead()) continue;
                // The charge target is trampled even when it is not a faction enemy.
                if (c != _chargeTarget && !BaseAI.IsEnemy(_ch, c)) continue;
                // HashSet.Add returns false for a repeat, so each character is hit once per
                // charge.
                if (!_trampled.Add(c)) continue;   // each target charged over once
                var hit = new HitData { m_point = c.GetCenterPoint(),
                    m_dir = (c.transform.position - transform.position).normalized, m_pushForce = 60f };
                hit.m_damage.m_blunt = 40f * d.DamageMult * FefBestiary.LevelFactor(_ch) * FefBestiary.DamageMultiplier.Value;
                hit.SetAttacker(_ch);
                c.Damage(hit);
                Trampled++;
                FefBestiary.SendEffect(c, "Knocked", d.SaveDC, d.Name);
            }
        }

        /// <summary>BREATH: every 11-13 s, each enemy within B in a 20° cone toward the target takes
        /// damage of type S (default frost) worth A.</summary>
        public int BreatheAt(FefMonsterDef d, MonAbility breath, Character target)
        {
            _nextBreath = Time.time + Random.Range(11f, 13f);
            Breaths++;
            // signature breath FX toward the target
            FefSigFx.Send(_ch, target.GetCenterPoint());
            Vector3 toward = target.transform.position - transform.position; toward.y = 0f; toward.Normalize();
            var list = new List<Character>();
            Character.GetCharactersInRange(transform.position, breath.B, list);
            int n = 0;
            foreach (var c in list)
            {
                if (c == _ch || c.IsDead() || !BaseAI.IsEnemy(_ch, c)) continue;
                Vector3 to = c.transform.position - transform.position; to.y = 0f;
                // A 20 degree half-angle. Characters under 0.1 m away horizontally are always hit.
                if (to.sqrMagnitude > 0.01f && Vector3.Angle(toward, to) > 20f) continue;
                var hit = new HitData { m_point = c.GetCenterPoint(), m_dir = to.normalized };
                FefBestiary.AddTypeDamage(hit, breath.S ?? "frost", breath.A * FefBestiary.LevelFactor(_ch) * FefBestiary.DamageMultiplier.Value);
                hit.SetAttacker(_ch);
                c.Damage(hit);
                n++;
            }
            return n;
        }

        // ---- BestiaryBatch3 (VB6 / PR-266) -----------------------------------

        public float _nextAura;
        public int AuraPulses;
        public string LastAura = "";

        private void B6Tick(FefMonsterDef d)
        {
            if (!d.Has(MonAb.EffectAura) || _ch == null || _ch.IsDead() || Time.time < _nextAura) return;
            // All rows pulse together, and the cooldown ends up as the last row's B (default 8 s).
            // No pulse while flicker-hidden.
            if (_nv == null || !_nv.IsValid() || !_nv.IsOwner() || Hidden) return;
            // multiple rows = multiple pulses per cycle
            foreach (var a in d.All(MonAb.EffectAura))
            { _nextAura = Time.time + (a.B > 0f ? a.B : 8f); PulseAura(a); }
        }

        /// <summary>PASSIVE EFFECT AURA: each enemy player within A (default 6 m) gets effect S;
        /// the status's own duration is the window.</summary>
        public int PulseAura(MonAbility a)
        {
            var d = Def;
            if (a == null || string.IsNullOrEmpty(a.S) || d == null) return 0;
            float reach = a.A > 0f ? a.A : 6f;   // B6: A = reach, default 6 m
            int hits = 0;
            // Scans every player, then filters by distance.
            foreach (var p in Player.GetAllPlayers())
            {
                if (p == null || p.IsDead() || Vector3.Distance(p.transform.position, transform.position) > reach) continue;
                if (!BaseAI.IsEnemy(_ch, p)) continue;
                FefBestiary.SendEffect(p, a.S, d.SaveDC, d.Name);
                hits++;
            }
            if (hits > 0) { AuraPulses++; LastAura = a.S; }   // PR-426: write-at-yes (AFTER the loop)
            return hits;
        }

        public int Reflected;
        public float LastReflect;
        private float _nextHealTouch;

        /// <summary>RETALIATION / DAMAGE REFLECT (VB7): hits on her bounce a share (A, default 15%)
        /// back at the attacking player; bows and torches don't reflect. Returns the amount.</summary>
        public float B7Reflect(FefMonsterDef d, Player p, HitData hit)
        {
            var ref_ = d?.Get(MonAb.DamageReflect);
            if (ref_ == null || p == null || hit == null || p.IsDead()) return 0f;
            var w = p.GetCurrentWeapon()?.m_shared?.m_itemType;
            // No weapon gives a null type, which does reflect.
            if (w == ItemDrop.ItemData.ItemType.Bow || w == ItemDrop.ItemData.ItemType.Torch) return 0f;
            // E.g. a 40 damage hit at the default 0.15 reflects 6 as pierce. Under 1 is dropped.
            float pct = hit.GetTotalDamage() * (ref_.A > 0f ? ref_.A : 0.15f);
            if (pct < 1f) return 0f;
            var back = new HitData { m_attacker = _ch.GetZDOID(), m_point = p.GetCenterPoint(),
                m_dir = (p.transform.position - transform.position).normalized };
            back.m_damage.m_pierce = pct;   // reflected as pierce
            p.Damage(back);
            Reflected++;
            LastReflect = pct;
            return pct;
        }

        // ---- state accessors -------------------------------------------------

        public bool Hidden => _hidden;

        public bool FrightenedRecently(Character c) => c != null && _frightCooldown.ContainsKey(c.GetZDOID());

        // ---- BestiaryBatch3 lifecycle (bugpatch r1/r2) ------------------------

        /// <summary>Per-biome damage multiplier from the <see cref="FefMonsterDef.BiomeStat"/> block,
        /// persisted on the ZDO so the number survives a biome walk.</summary>
        public float BiomeDamageMult => (_nv != null && _nv.IsValid()) ? _nv.GetZDO().GetFloat(BiomeDmKey, 1f) : 1f;
        public static readonly int BiomeHpKey = StringExtensionMethods.GetStableHashCode("fef_mbhp");
        public static readonly int BiomeDmKey = StringExtensionMethods.GetStableHashCode("fef_mbdm");
        public static readonly int BiomeDoneKey = StringExtensionMethods.GetStableHashCode("fef_mbdone");

        // ---- BestiaryBatch2 VB5 (PR-265) ------------------------------------

        public bool Pouncing => Time.time < _pounceUntil;
        public bool Charging => Time.time < _chargeUntil;

        public float B5MinDist = 999f;
        private readonly HashSet<Character> _trampled = new HashSet<Character>();

        // ---- batch lifecycle -------------------------------------------------

        private void BatchStart()
        {
            var d = Def;
            // biome stats once at Start, owner only
            if (d.BiomeStats.Count > 0 && IsOwner)
                ApplyBiomeStats(d);
            B4Start(d);
            B3Start(d);

            // skittish/passive beasts start docile; temper owns the flips
            if (d.Has(MonAb.Skittish) || d.Has(MonAb.Passive))
            {
                if (_ai != null)
                {
                    // Starts docile: neither hunting players nor attacking player objects.
                    _ai.m_attackPlayerObjects = false;
                    _ai.m_enableHuntPlayer = false;
                    // Registered for temper flips. OnDestroy removes the entry.
                    FefBestiaryBatch.Temper[_ai] = d;
                }
            }

            if (d.Id == "Unicorn")
                _ch.m_onDeath += () => FefBestiaryBatch.OnUnicornDied(_ch);
        }

        // Per-biome health: resolved once per instance (or for an explicitly forced biome),
        // persisted on the ZDO, then written as the base health. Owner only.
        public void ApplyBiomeStats(FefMonsterDef d, Heightmap.Biome? forceBiome = null)
        {
            var zdo = _nv.GetZDO();
            // A forced biome ignores the stored value and resolves again.
            float biomeHp = forceBiome.HasValue ? 0f : zdo.GetFloat(BiomeHpKey, 0f);
            // Done with no stored health means the biome had no matching row, so it is not looked
            // up again.
            if (biomeHp <= 0f && !forceBiome.HasValue && zdo.GetBool(BiomeDoneKey, false))
                return;   // already reconciled once (at Start)
            if (biomeHp <= 0f)
            {
                var biome = forceBiome ?? (WorldGenerator.instance != null
                    ? WorldGenerator.instance.GetBiome(transform.position) : Heightmap.Biome.None);
                // Marked done before the lookup, so a miss also counts as resolved.
                zdo.Set(BiomeDoneKey, true);
                // The first row whose biome flags overlap wins, so row order matters.
                var st = d.BiomeStats.FirstOrDefault(x => (x.Biome & biome) != 0);
                if (st == null) return;
                // The health multiplier is floored at 0.05.
                biomeHp = st.Health * Mathf.Max(0.05f, FefBestiary.HealthMultiplier.Value);
                zdo.Set(BiomeHpKey, biomeHp);
                zdo.Set(BiomeDmKey, st.DamageMult);
            }
            // The 0.01 tolerance counts a beast at full health as topped, so it stays full after
            // the max changes.
            bool topped = _ch.GetHealth() >= _ch.GetMaxHealth() - 0.01f;
            _ch.m_health = biomeHp;
            // Max health is rebuilt from the new base times level: three times the base at level
            // 3.
            _ch.SetMaxHealth(_ch.GetMaxHealthBase() * _ch.GetLevel());
            if (topped) _ch.SetHealth(_ch.GetMaxHealth());
        }

        private void BatchTick(FefMonsterDef d)
        {
            B5Tick(d);
            B4Tick(d);   // Freeze slow/restore (see B4OnIncoming)
            B3Tick(d);
            B6Tick(d);

            // T10 healing touch — the most wounded eligible ally below 70 %
            var ht = d.Get(MonAb.HealingTouch);
            if (ht != null && Time.time >= _nextHealTouch)
            {
                Character best = null;
                float minpct = 0.7f;
                var list = new List<Character>();
                Character.GetCharactersInRange(transform.position, ht.B, list);
                foreach (var c in list)
                {
                    if (c == null || c.IsDead() || c.IsPlayer()) continue;
                    // Players are excluded. Candidates are this beast itself or good beasts.
                    if (c != _ch && !FefBestiaryBatch.IsGoodBeast(c)) continue;   // self or good beasts only
                    float pct = c.GetHealthPercentage();
                    // Picks the lowest health ratio under 70%. The cooldown is spent only when
                    // someone is healed.
                    if (pct < minpct) { minpct = pct; best = c; }
                }
                if (best != null)
                {
                    _nextHealTouch = Time.time + 12f;
                    best.Heal(ht.A * FefBestiary.LevelFactor(_ch), true);
                    FefBestiaryBatch.Heals++;
                    var pfx = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("vfx_Potion_health_medium") : null;
                    if (pfx != null) Instantiate(pfx, best.transform.position, Quaternion.identity);
                }
            }
        }

        private void OnDestroy()
        {
            if (_ai != null) FefBestiaryBatch.Temper.Remove(_ai);
        }
    }
}
