using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Per‑instance piece of a bestiary monster: reads the catalogue entry, applies scaling,
    /// visuals and abilities. Owner logic is only acted on by the ZNetView owner.
    /// </summary>
    public class FefMonster : MonoBehaviour
    {
        private FefMonsterDef _def;
        /// <summary>
        /// The definition is looked up lazily by DefId and cached once found.
        /// </summary>
        public FefMonsterDef Def => _def ?? (_def = FefBestiary.ById(DefId));
        public string DefId;
        public float BaseScale = 1f;

        private Character _ch;
        private ZNetView _nv;
        private MonsterAI _ai;
        private float _lastAcidOrFire = -999f;

        public static readonly int ScaleKey = "fef_mscale".GetStableHashCode();
        public static readonly int SplitKey = "fef_msplit".GetStableHashCode();
        public static readonly int EnlargedKey = "fef_menlarged".GetStableHashCode();

        private void Awake()
        {
            _ch = GetComponent<Character>();
            _nv = GetComponent<ZNetView>();
            _ai = GetComponent<MonsterAI>();
        }

        private Renderer[] _renderers;

        private void Start()
        {
            // Particle renderers are left out, so flicker hides only the body and effects keep
            // playing.
            _renderers = GetComponentsInChildren<Renderer>(true).Where(r => !(r is ParticleSystemRenderer)).ToArray();
            if (_ch != null && Def != null)
            {
                // The burst handler is attached only for monsters that have a death burst.
                if (Def.Has(MonAb.DeathBurst)) _ch.m_onDeath += OnDied;
                // summons leave nothing; everything else drops bestiary loot
                _ch.m_onDeath += () => { if (!FefSummons.IsSummon(_ch)) FefSrdItems.BestiaryLoot(Def, transform.position); };
            }
            ApplyScale();
        }

        public bool IsOwner => _nv != null && _nv.IsValid() && _nv.IsOwner();
        public float ZdoScale => (_nv != null && _nv.IsValid()) ? _nv.GetZDO().GetFloat(ScaleKey, 1f) : 1f;
        public bool Enlarged => _nv != null && _nv.IsValid() && _nv.GetZDO().GetBool(EnlargedKey);

        public void ApplyScale()
        {
            var d = Def;
            if (d == null) return;
            float baseScale = BaseScale;
            int level = _ch != null ? _ch.GetLevel() : 1;
            var le = GetComponent<LevelEffects>();
            // Level N uses m_levelSetups[N-2], so level 2 reads entry 0. The Count check keeps
            // that index in range; otherwise BaseScale stays as it was.
            if (le != null && level > 1 && le.m_levelSetups.Count >= level - 1) baseScale = le.m_levelSetups[level - 2].m_scale;
            // Three factors multiply. With a catalogue Scale of 1.2, a level scale of 1.1 and a
            // ZDO scale of 1.4 (enlarged), the result is about 1.85.
            float final = d.Scale * baseScale * ZdoScale;
            transform.localScale = Vector3.one * final;
            // The values recorded here are what Update compares against, so a later ZDO or level
            // change triggers exactly one reapply.
            _appliedScale = ZdoScale;
            _appliedLevel = level;
        }

        private float _appliedScale = -1f;
        private int _appliedLevel = -1;
        private readonly Dictionary<ZDOID, float> _frightCooldown = new Dictionary<ZDOID, float>();

        private void Update()
        {
            if (Def == null || _ch == null) return;
            // level / ZDO-scale changes apply on every instance (clients too)
            if (Time.frameCount % 10 == 0 && (_appliedScale != ZdoScale || (_ch != null && _appliedLevel != _ch.GetLevel()))) ApplyScale();
            // lesser invisibility: render intervals on every client
            var fl = Def.Get(MonAb.Flicker);
            if (fl != null && _renderers != null)
            {
                float period = fl.A + 3f;
                // The offset (instance id & 255) * 0.37 spreads monsters up to about 94 s apart so
                // they don't blink in unison. With A = 2 the period is 5 s: hidden for 2 s,
                // visible for 3 s.
                float s = (Time.time + (GetInstanceID() & 255) * 0.37f) % period;
                // A dead monster is always shown, so its corpse never vanishes mid-interval.
                bool hide = !_ch.IsDead() && s < fl.A;
                if (hide != _hidden)
                {
                    _hidden = hide;
                    foreach (var r in _renderers) if (r != null) r.enabled = !hide;
                }
            }
            if (!IsOwner || _ch.IsDead()) return;
            _tick += Time.deltaTime;
            // Owner abilities run roughly once a second, so the cooldowns above are only accurate
            // to about 1 s.
            if (_tick < 1f) return; // owner ticks ~1 Hz
            _tick = 0f;
            OwnerTick();
        }

        private float _tick;
        private float _nextFirstStrike;
        private float _nextBlink;
        private float _nextSummon;
        private bool _hidden;
        private Character Target => _ai != null ? _ai.m_targetCreature : null;

        private void OwnerTick()
        {
            var d = Def;
            // regen: 1/s unless hurt by acid/fire in the last 6 s; turn-based fights round-gated
            var reg = d.Get(MonAb.Regeneration);
            if (reg != null && Time.time - _lastAcidOrFire > 6f && _ch.GetHealth() < _ch.GetMaxHealth())
            {
                // In turn-based fights, regeneration heals at most once per round instead of every
                // tick.
                if (!FefRoundHeal.InTbFight(_ch)) _ch.Heal(reg.A * FefBestiary.LevelFactor(_ch), false);
                else if (FefRoundHeal.OncePerRound(_ch, "regen")) _ch.Heal(reg.A * FefBestiary.LevelFactor(_ch), false);
            }
            // aura: periodic typed aura to entities whose faction this monster is hostile to
            foreach (var aura in d.All(MonAb.Aura))
            {
                var near = new List<Character>();
                // The radius grows with how far the current scale exceeds the catalogue scale and
                // never drops below B. With B = 5, an enlarged monster (1.4x) reaches 7 m, while a
                // split one (0.8x) stays at 5 m.
                Character.GetCharactersInRange(transform.position, aura.B * Mathf.Max(1f, transform.localScale.x / Mathf.Max(0.01f, d.Scale)), near);
                foreach (var c in near)
                {
                    // Only living hostiles are hit. The monster never damages itself or its
                    // allies.
                    if (c == _ch || c.IsDead() || !BaseAI.IsEnemy(_ch, c)) continue;
                    var hit = new HitData { m_point = c.GetCenterPoint(), m_dir = (c.transform.position - transform.position).normalized };
                    FefBestiary.AddTypeDamage(hit, aura.S, aura.A * FefBestiary.LevelFactor(_ch) * FefBestiary.DamageMultiplier.Value);
                    hit.SetAttacker(_ch); c.Damage(hit);
                }
            }
            // frightful presence: once per target per 30 s
            var tgt = Target;
            var fp = d.Get(MonAb.FrightfulPresence);
            if (fp != null && tgt is Player pp2 && !pp2.IsDead() && Vector3.Distance(pp2.transform.position, transform.position) < 15f)
            {
                var zid = pp2.GetZDOID();
                if (!_frightCooldown.TryGetValue(zid, out float cd) || Time.time > cd)
                {
                    // The cooldown is per player ZDOID, so several players near one monster each
                    // get their own 30 s window.
                    _frightCooldown[zid] = Time.time + 30f;
                    FefBestiary.SendEffect(pp2, fp.S ?? FefMonsterSE.Frightened, d.SaveDC, d.Name);
                }
            }
            // blink: 4–30 m jump that lands behind the target's facing
            if (d.Has(MonAb.Blink) && tgt != null && !tgt.IsDead() && Time.time > _nextBlink)
            {
                float dist = Vector3.Distance(tgt.transform.position, transform.position);
                if (dist > 4f && dist < 30f)
                {
                    _nextBlink = Time.time + UnityEngine.Random.Range(8f, 12f);
                    // The landing point is 2.5 m opposite the target's facing. When a ground
                    // height is found it is snapped to 0.2 m above the ground.
                    Vector3 dest = tgt.transform.position - tgt.transform.forward * 2.5f;
                    if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(dest, out float g)) dest.y = g + 0.2f;
                    transform.position = dest;
                    // The rigidbody is moved too, keeping it in step with the transform after the
                    // jump.
                    if (_ch.m_body != null) _ch.m_body.position = dest;
                }
            }
            // summons: adds around the boss (same faction, up to 2 at a time)
            var sum = d.Get(MonAb.Summon);
            if (sum != null && tgt != null && Time.time > _nextSummon)
            {
                _nextSummon = Time.time + 20f;
                var near = new List<Character>();
                Character.GetCharactersInRange(transform.position, 20f, near);
                // Only living adds of the summon prefab within 20 m count toward the cap.
                int alive = near.Count(c => !c.IsDead() && PrefabNames.Of(c.gameObject) == sum.S);
                var pf = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(sum.S) : null;
                // This tops up toward A, adding at most 2 per 20 s. With A = 4 and 1 alive, 2
                // spawn; with 3 alive, 1 spawns; at 4 or more, none.
                for (int i = alive; pf != null && i < (int)sum.A && i < alive + 2; i++)
                {
                    Vector3 o = transform.position + Quaternion.Euler(0, UnityEngine.Random.Range(0f, 360f), 0) * Vector3.forward * 3f;
                    var c = UnityEngine.Object.Instantiate(pf, o, Quaternion.identity).GetComponent<Character>();
                    // The add takes the boss's faction, so BaseAI treats them as allies.
                    if (c != null) c.m_faction = _ch.m_faction;
                }
            }
            // enlarge: once below half health
            if (d.Has(MonAb.Enlarge) && !Enlarged && _ch.GetHealth() < _ch.GetMaxHealth() * 0.5f)
            {
                // The flag is written first, and the !Enlarged check makes this fire once per
                // monster even though health stays below half.
                _nv.GetZDO().Set(EnlargedKey, true);
                // Only the ZDO changes here. Every instance picks up the new scale in Update, and
                // the 1.25x damage bonus follows from Enlarged.
                _nv.GetZDO().Set(ScaleKey, ZdoScale * 1.4f);
            }
        }

        private void OnDied()
        {
            var d = Def;
            foreach (var b in d.All(MonAb.DeathBurst))
            {
                var near = new List<Character>();
                Character.GetCharactersInRange(transform.position, b.B, near);
                foreach (var c in near)
                {
                    if (c == _ch || c.IsDead() || !BaseAI.IsEnemy(_ch, c)) continue;
                    // The push force makes the burst knock hostiles back. No attacker is set on
                    // this hit.
                    var h = new HitData { m_point = c.GetCenterPoint(), m_dir = (c.transform.position - transform.position).normalized, m_pushForce = 20f };
                    FefBestiary.AddTypeDamage(h, b.S, b.A * FefBestiary.LevelFactor(_ch) * FefBestiary.DamageMultiplier.Value);
                    c.Damage(h);
                }
            }
            if (d.Has(MonAb.DeathBurst))
            {
                // "frost" bursts use an ice effect; every other type uses the fireball effect.
                var fx = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(d.Get(MonAb.DeathBurst).S == "frost" ? "fx_iceshard_hit" : "vfx_FireballHit") : null;
                if (fx != null) UnityEngine.Object.Instantiate(fx, transform.position, Quaternion.identity);
            }
        }

        /// <summary>Runs on the attacker side for every outgoing landed hit; level scaled here.</summary>
        public void OnOutgoingHit(Character target, HitData hit)
        {
            var d = Def; if (d == null || target == null) return;
            float dmgMult = d.DamageMult * FefBestiary.DamageMultiplier.Value;
            if (Enlarged) dmgMult *= 1.25f;
            if (d.Has(MonAb.SunlightSensitivity) && FefBestiary.IsOutdoorDaylight(transform.position)) dmgMult *= 0.7f;
            if (d.Has(MonAb.PackTactics) && AllyNear(target)) dmgMult *= 1.25f;
            var fs = d.Get(MonAb.FirstStrike);
            // First strike is spent on the first landed hit after each 30 s window, whatever the
            // target.
            if (fs != null && Time.time > _nextFirstStrike) { _nextFirstStrike = Time.time + 30f; dmgMult *= fs.A; }
            if (!string.IsNullOrEmpty(d.Element)) FefBestiary.ConvertElemental(hit, d.Element);
            // Elemental conversion happens before the multiplier, so the converted damage is
            // scaled too.
            hit.ApplyModifier(dmgMult);
            // riders last, added after the multiplier
            float riderMult = FefBestiary.LevelFactor(_ch) * FefBestiary.DamageMultiplier.Value;
            foreach (var rd in d.All(MonAb.Rider)) FefBestiary.AddTypeDamage(hit, rd.S, rd.A * riderMult);
            if (BaseAI.IsEnemy(_ch, target))
            {
                // Entries are rolled in order and the loop stops at the first success, so a hit
                // delivers at most one effect and earlier entries win ties.
                foreach (var s in d.All(MonAb.OnHitEffect)) if (UnityEngine.Random.value < s.A) { FefBestiary.SendEffect(target, s.S, d.SaveDC, d.Name); break; }
                if (d.Has(MonAb.Corrode)) FefBestiary.SendCorrode(target, 0.08f, false);
                var bd = d.Get(MonAb.BloodDrain);
                // The drain uses the final total, riders included.
                if (bd != null) _ch.Heal(hit.GetTotalDamage() * bd.A);
            }
        }

        private bool AllyNear(Character target)
        {
            var near = new List<Character>();
            Character.GetCharactersInRange(target.transform.position, 4f, near);
            foreach (var c in near)
                if (c != _ch && c != target && !c.IsDead() && !c.IsPlayer() && c.GetFaction() == _ch.GetFaction()) return true;
            return false;
        }

        /// <summary>Runs on the damaged owner in RPC_Damage before the hit applies.</summary>
        public void OnIncomingHit(HitData hit)
        {
            var d = Def; if (d == null || _ch == null || _ch.IsDead()) return;
            // Poison counts as acid here. Either one pauses regeneration for 6 s.
            if (hit.m_damage.m_fire > 0f || hit.m_damage.m_poison > 0f) _lastAcidOrFire = Time.time;
            foreach (var ab in d.All(MonAb.Absorb))
            {
                float amt = FefBestiary.TypeDamage(hit, ab.S);
                if (amt <= 0f) continue;
                // Absorbed damage is zeroed before the split and fortitude checks, so those see
                // only what remains.
                FefBestiary.SetTypeDamage(hit, ab.S, 0f);
                _ch.Heal(amt);
            }
            // splitting monsters divide on heavy slashing or lightning hits
            if (d.Has(MonAb.Split) && (hit.m_damage.m_slash >= 5f || hit.m_damage.m_lightning >= 5f)) TrySplit(hit);
            // fallen heroes refuse to fall (on the owner, before fatal damage resolves)
            if (d.Has(MonAb.UndeadFortitude))
            {
                float dmg = hit.GetTotalDamage(), hp = _ch.GetHealth();
                // Fire, spirit or generic damage always bypasses fortitude. Below 1.5 hp it never
                // triggers, and otherwise it has a 50% chance.
                if (hit.m_damage.m_fire <= 0 && hit.m_damage.m_spirit <= 0 && hit.m_damage.m_damage <= 0
                    && hp > 1.5f && dmg >= hp && UnityEngine.Random.value < 0.5f)
                    hit.ApplyModifier((hp - 1f) / Mathf.Max(0.01f, dmg));
            }
        }

        private void TrySplit(HitData hit)
        {
            int gen = _nv.GetZDO().GetInt(SplitKey);
            float low = _ch.GetHealth() - hit.GetTotalDamage();
            // Generations 0 and 1 may split, so one monster yields at most 4 bodies. The split is
            // skipped if fewer than 20 hp would remain after the hit.
            if (gen >= 2 || low < 20f) return;
            var pf = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Def.PrefabName) : null;
            if (pf == null) return;
            // The remaining health is halved between original and clone. With hp 100 and a 40 hit,
            // low is 60, half is 30, health is set to 70 so 30 remain after the hit, and the clone
            // gets 30.
            float half = low * 0.5f;
            _nv.GetZDO().Set(SplitKey, gen + 1);
            // Each split shrinks the original to 0.8x. After two splits it is 0.64x.
            _nv.GetZDO().Set(ScaleKey, ZdoScale * 0.8f);
            _ch.SetHealth(half + hit.GetTotalDamage());
            Vector3 o = transform.position + transform.right * 1.2f;
            var clone = UnityEngine.Object.Instantiate(pf, o, transform.rotation);
            var c = clone.GetComponent<Character>(); var nv = clone.GetComponent<ZNetView>();
            if (c != null) { c.SetLevel(_ch.GetLevel()); c.SetHealth(half); }
            // ZdoScale now reads the reduced value just written, so the clone matches the
            // original's new size.
            if (nv != null && nv.IsValid()) { nv.GetZDO().Set(SplitKey, gen + 1); nv.GetZDO().Set(ScaleKey, ZdoScale); }
        }

        /// <summary>For local players hitting us (lycanthrope / corrode logic).</summary>
        public void OnHitByLocalPlayer(Player p, HitData hit)
        {
            var d = Def; if (d == null) return;
            if (d.Has(MonAb.Lycanthrope))
            {
                var w = p.GetCurrentWeapon();
                // "Silver" weapons are detected by drop prefab name, case-insensitively.
                bool silver = (w?.m_dropPrefab != null ? w.m_dropPrefab.name : "").IndexOf("Silver", StringComparison.OrdinalIgnoreCase) >= 0;
                bool magical = hit.m_damage.m_spirit > 0 || hit.m_damage.m_fire > 0 || hit.m_damage.m_frost > 0 || hit.m_damage.m_lightning > 0;
                // Only physical damage is halved. Any elemental or spirit part counts as magical
                // and bypasses the reduction entirely.
                if (!silver && !magical) { hit.m_damage.m_blunt *= 0.5f; hit.m_damage.m_slash *= 0.5f; hit.m_damage.m_pierce *= 0.5f; }
            }
            if (d.Has(MonAb.Corrode) && UnityEngine.Random.value < 0.5f)
            {
                var wep = p.GetCurrentWeapon();
                if (wep != null && FefBestiary.IsMetal(wep)) FefBestiary.Corrode(p, 0.05f, true);
            }
        }
    }

    /// <summary>Save-based status effects applied by bestiary monsters: fear, web, petrification, drain, knockdown,
    /// engulf, weaken, paralyze, slow and charm.</summary>
    public class FefMonsterSE : SE_Stats
    {
        /// <summary>
        /// The sender sets PendingDC and PendingSource just before applying an effect; Setup and
        /// ResetTime copy them into the instance.
        /// </summary>
        public static int PendingDC;
        public static string PendingSource;
        public int AlsoApply; // additional Fairy status hash applied when the save fails
        public Abil SaveAbil = Abil.CON;
        public string Label;
        private int _dc;
        private string _source;
        private bool _rolled;

        public static readonly List<FefMonsterSE> Templates = new List<FefMonsterSE>();
        private static readonly Dictionary<string, int> s_hash = new Dictionary<string, int>();
        public static int Hash(string id)
        {
            id = id ?? "";
            // Hashes are cached per id. A null id hashes the same as an empty one.
            if (!s_hash.TryGetValue(id, out int h)) s_hash[id] = h = ("SE_FefMon" + id).GetStableHashCode();
            return h;
        }

        public const string Petrified = "Petrified";
        public const string Paralyzed = "Paralyzed";
        public const string Webbed = "Webbed";
        public const string Engulfed = "Engulfed";
        public const string Frightened = "Frightened";
        public const string Weakened = "Weakened";
        public const string Drained = "Drained";
        public const string Slowed = "Slowed";
        public const string Knocked = "Knocked";
        public const string Charmed = "Charmed";

        public static void RegisterAll()
        {
            Add(Petrified, "Petrifying", "Your flesh is turning to stone: you can barely move.", 5f, Abil.CON, s => { s.m_speedModifier = -1f; s.m_staminaRegenMultiplier = 0f; });
            Add(Paralyzed, Paralyzed, "Your muscles lock up.", 3f, Abil.CON, s => { s.m_speedModifier = -1f; });
            Add(Webbed, Webbed, "Sticky webbing holds you.", 4f, Abil.STR, s => { s.m_speedModifier = -0.8f; s.m_jumpModifier = new Vector3(0f, -1f, 0f); });
            Add(Engulfed, Engulfed, "Trapped inside a dissolving ooze.", 4f, Abil.DEX, s => { s.m_speedModifier = -0.9f; });
            Add(Frightened, Frightened, "Terror grips you.", 8f, Abil.WIS, s => { s.m_speedModifier = -0.15f; s.m_damageModifier = 0.85f; }, FairyStatusEffects.Frightened);
            Add(Weakened, "Strength Drained", "A chill saps your strength: less damage and less carrying.", 30f, Abil.CON, s => { s.m_damageModifier = 0.75f; s.m_addMaxCarryWeight = -50f; });
            Add(Drained, "Life Drained", "Your life force is ebbing: no health regeneration.", 30f, Abil.CON, s => { s.m_healthRegenMultiplier = 0f; });
            Add(Slowed, Slowed, "Your movements drag.", 6f, Abil.WIS, s => { s.m_speedModifier = -0.5f; });
            Add(Knocked, "Knocked Prone", "Flattened by a blow.", 2f, Abil.STR, s => { s.m_speedModifier = -0.85f; }, FairyStatusEffects.Prone);
            Add(Charmed, Charmed, "You can't bring yourself to strike back.", 6f, Abil.WIS, s => { s.m_damageModifier = 0.3f; });
        }

        private static void Add(string id, string name, string tip, float ttl, Abil save, Action<SE_Stats> setup, int alsoApply = 0)
        {
            var se = ScriptableObject.CreateInstance<FefMonsterSE>();
            se.name = "SE_FefMon" + id;
            se.m_name = name;
            se.Label = name;
            se.m_tooltip = tip;
            se.m_ttl = ttl;
            se.SaveAbil = save;
            se.AlsoApply = alsoApply;
            se.m_icon = FairyEmbeddedIcons.GetSprite("icon_spell_faeriefire");
            setup(se);
            Templates.Add(se);
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
        }

        public override void Setup(Character character)
        {
            base.Setup(character);
            // A DC of 0 or less falls back to 12.
            _dc = PendingDC > 0 ? PendingDC : 12; // a missing DC must never be trivial
            _source = PendingSource; _rolled = false;
        }

        public override void SetAttacker(Character attacker)
        {
            base.SetAttacker(attacker);
            var d = FefBestiary.Of(attacker);
            // An attacker with a bestiary entry overrides the pending DC and source with its own.
            if (d != null) { _dc = d.SaveDC; _source = d.Name; }
        }

        /// <summary>
        /// Reapplying an active effect clears _rolled, so the player rolls a fresh save each time.
        /// </summary>
        public override void ResetTime() { base.ResetTime(); if (PendingDC > 0) { _dc = PendingDC; _source = PendingSource; } _rolled = false; }

        public override void UpdateStatusEffect(float dt)
        {
            if (!_rolled)
            {
                _rolled = true;
                // Only the affected local player rolls. Remote copies just run the timer.
                if (m_character is Player p && p == Player.m_localPlayer)
                {
                    Cond? cond = FefCreatures.TryCond(Label, out var cv) ? (Cond?)cv : null;
                    bool ok = FefSaves.PlayerSave(p, SaveAbil, _dc, false, Label, out string info, cond);
                    // Pushing m_time past m_ttl ends the effect on this update, so a resisted
                    // effect applies nothing.
                    if (ok) { m_time = m_ttl + 1f; p.Message(MessageHud.MessageType.TopLeft, FefLoc.L("Resisted "+Label+(string.IsNullOrEmpty(_source)?"":" ("+_source+")")+": "+info)); return; }
                    else
                    {
                        p.Message(MessageHud.MessageType.TopLeft, FefLoc.L(Label+"! "+info));
                        // The companion status lasts as long as this effect.
                        if (AlsoApply != 0) FairyStatusEffects.Apply(p, AlsoApply, m_ttl);
                        FefSigFx.OnSaveFailed(p, Label, m_ttl);
                    }
                }
            }
            base.UpdateStatusEffect(dt);
        }
    }

    // ---------------- engine attachment ----------------

    [HarmonyPatch(typeof(Character), "Damage")]
    public static class FefBestiary_Damage_Patch
    {
        /// <summary>
        /// Low priority makes this prefix run after normal-priority prefixes on Character.Damage.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        private static void Prefix(Character __instance, HitData hit)
        {
            if (hit == null || __instance == null) return;
            try
            {
                var attacker = hit.GetAttacker();
                // Self-hits are skipped so a monster never buffs damage it deals to itself.
                if (attacker != null && attacker != __instance)
                {
                    var fm = attacker.GetComponent<FefMonster>();
                    if (fm != null) fm.OnOutgoingHit(__instance, hit);
                }
                // Player-side reductions run only on the local attacker's machine, where the
                // weapon is known.
                if (attacker is Player p && p == Player.m_localPlayer)
                {
                    var fm = __instance.GetComponent<FefMonster>();
                    if (fm != null) fm.OnHitByLocalPlayer(p, hit);
                }
            }
            catch (Exception ex) { Jotunn.Logger.LogWarning("Bestiary damage hook: " + ex.Message); }
        }
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    public static class FefBestiary_RpcDamage_Patch
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            // Incoming logic runs only on the owner, so absorb, split and fortitude happen once
            // per hit.
            if (hit == null || __instance == null || __instance.m_nview == null || !__instance.m_nview.IsOwner()) return;
            var fm = __instance.GetComponent<FefMonster>();
            if (fm == null) return;
            try { fm.OnIncomingHit(hit); } catch (Exception ex) { Jotunn.Logger.LogWarning("Bestiary incoming hit: " + ex.Message); }
        }
    }

    [HarmonyPatch(typeof(WearNTear), "Damage")]
    public static class FefBestiary_Siege_Patch
    {
        private static void Prefix(HitData hit)
        {
            var d = FefBestiary.Of(hit?.GetAttacker());
            // Siege monsters deal triple damage to structures.
            if (d != null && d.Has(MonAb.Siege)) hit.ApplyModifier(3f);
        }
    }

    [HarmonyPatch(typeof(LevelEffects), "SetupLevelVisualization")]
    public static class FefBestiary_Level_Patch
    {
        private static void Postfix(LevelEffects __instance)
        {
            var fm = __instance.GetComponentInParent<FefMonster>();
            // This reacts only to the LevelEffects on the monster's own object, not to one on a
            // child.
            if (fm != null && __instance.gameObject == fm.gameObject) fm.ApplyScale();
        }
    }

    [HarmonyPatch(typeof(Ragdoll), "Setup")]
    public static class FefBestiary_RagdollSetup_Patch
    {
        public static readonly int RagKey = "fef_mrag".GetStableHashCode();
        private static void Postfix(Ragdoll __instance, CharacterDrop characterDrop)
        {
            var fm = characterDrop != null ? characterDrop.GetComponent<FefMonster>() : null;
            var d = fm != null ? fm.Def : null;
            if (d == null) return;
            var nv = __instance.GetComponent<ZNetView>();
            // The combined scale is stored on the ragdoll's ZDO, so non-owners can rebuild the
            // same look.
            if (nv != null && nv.IsValid()) { nv.GetZDO().Set(RagKey, d.Id); nv.GetZDO().Set(FefMonster.ScaleKey, d.Scale * fm.ZdoScale); }
            FefRagdollLook.Apply(__instance, d, d.Scale * fm.ZdoScale);
        }
    }

    [HarmonyPatch(typeof(Ragdoll), "Start")]
    public static class FefBestiary_RagdollStart_Patch
    {
        private static void Postfix(Ragdoll __instance)
        {
            var nv = __instance.GetComponent<ZNetView>();
            // The owner already styled the corpse in Setup. Here only other clients read the ZDO.
            if (nv == null || !nv.IsValid() || nv.IsOwner()) return; // owner pass already applied
            string id = nv.GetZDO().GetString(FefBestiary_RagdollSetup_Patch.RagKey, "");
            if (id.Length == 0) return;
            var d = FefBestiary.ById(id);
            // The fallback scale is the catalogue scale when no value was stored.
            if (d != null) FefRagdollLook.Apply(__instance, d, nv.GetZDO().GetFloat(FefMonster.ScaleKey, d.Scale));
        }
    }

    public static class FefRagdollLook
    {
        public static void Apply(Ragdoll r, FefMonsterDef d, float scale)
        {
            // The marker keeps a second pass from tinting and scaling the same corpse twice.
            if (r == null || d == null || r.GetComponent<FefRagdollMark>() != null) return; // both paths may run on the owner
            r.gameObject.AddComponent<FefRagdollMark>();
            foreach (var rd in r.GetComponentsInChildren<Renderer>(true))
            {
                if (rd is ParticleSystemRenderer) continue;
                foreach (var m in rd.materials) FefBestiary.TintMaterial(m, d);
            }
            // Scales within 5% of 1 are left alone.
            if (FefBestiary.ScaleRagdolls.Value && Mathf.Abs(scale - 1f) > 0.05f)
                r.transform.localScale = r.transform.localScale * scale;
            try { FefCreatureParts.DressRagdoll(r.gameObject, d.PrefabName); }
            catch (Exception ex) { Jotunn.Logger.LogWarning("Creature parts on ragdoll " + d.Id + ": " + ex.Message); }
        }
    }

    public class FefRagdollMark : MonoBehaviour { }

    [HarmonyPatch(typeof(Game), "Start")]
    public static class FefBestiary_Rpc_Patch
    {
        /// <summary>
        /// RPCs are registered once the game starts.
        /// </summary>
        private static void Postfix() { FefBestiary.RegisterRpcs(); }
    }
}
