/*
 * The low-level spell casts of the fairy race, each following a shared pattern. The pattern is to
 * find targets, check the cost through Cantrip, Spend, SpellReady or TryStartCantripCooldown,
 * apply the effect through Hit, Bolt or a timer field, play a FairySpellFx visual, and report with
 * Say. Targeted spells look for their target first and return with "$fairy_spell_no_target" before
 * any cost check, so a cast with nobody to hit reaches no cost call. Buffs and auras only store an
 * expiry time (Time.time plus a duration, usually multiplied by LevelScale()) and apply a buff
 * icon. Other code reads those fields later; TryConsumeThunderousSmite and AidedBy are the two
 * readers shown here.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using FairyRace;

namespace FairyRace
{
    public partial class FairyTraits : MonoBehaviour
    {
        // Sacred Flame: a column of radiant energy, pale gold-white.
        void CastSacredFlame()
        {
            // The target is the nearest enemy found by FindNearestInCone with 20f as its first
            // argument and 20f as its second. Every damage figure scales with LevelScale(). For
            // example, a scale of 1.5 gives 15 fire, 7.5 plain damage and 9 spirit.
            var hit = FindNearestInCone(20f, 20f);
            if (hit == null) { Say("$fairy_spell_no_target"); return; }
            if (!Cantrip(FairyAbility.SacredFlame)) return;
            Hit(hit, new HitData.DamageTypes { m_fire = 10f * LevelScale(), m_damage = 5f * LevelScale(),
                m_spirit = 6f * LevelScale() });
            FairySpellFx.Column(hit.transform.position, new Color(1f, 0.9f, 0.5f), 1.2f, 1.2f);
            Say("Radiant flame descends on your foe!");
        }

        // Melee-touch only.
        void CastShockingGrasp()
        {
            // The 3.5f first argument keeps this to arm's reach. The same call shape is used by
            // WildClaws.
            var hit = FindNearestInCone(3.5f, 50f);
            if (hit == null) { Say("$fairy_spell_no_target"); return; }
            if (!Cantrip(FairyAbility.ShockingGrasp)) return;
            // The two trailing Hit arguments differ per spell (15f and 2f here, 8f and 1f for
            // WildClaws, 0f and 1f for most others). They are passed through unchanged.
            Hit(hit, new HitData.DamageTypes { m_lightning = 24f * LevelScale() }, 15f, 2f);
            FairySpellFx.Flash(hit.GetCenterPoint(), new Color(0.5f, 0.7f, 1f), 3f, 0.25f);
            Say("Lightning crackles from your hand!");
        }

        void CastWildClaws()
        {
            var hit = FindNearestInCone(3.5f, 50f);
            if (hit == null) { Say("$fairy_spell_no_target"); return; }
            if (!Cantrip(FairyAbility.WildClaws)) return;
            Hit(hit, new HitData.DamageTypes { m_poison = 18f * LevelScale(),
                m_slash = 8f * LevelScale() }, 8f, 1f);
            FairySpellFx.Flash(hit.GetCenterPoint(), new Color(0.55f, 0.85f, 0.3f), 2.5f, 0.3f);
            Say("Your nails lengthen into claws and rake your foe!");
        }

        void CastChillTouch()
        {
            // There is no target search here: Bolt flies 24f along the look direction and applies
            // the damage to whatever it reaches. The cost is therefore paid even if nothing is
            // struck.
            if (!Cantrip(FairyAbility.ChillTouch)) return;
            float distance = 24f;
            float duration = 1.2f;
            var color = new Color(0.45f, 0.9f, 0.6f);
            var dmg = new HitData.DamageTypes { m_damage = 16f * LevelScale(), m_spirit = 6f * LevelScale() };
            Bolt(distance, duration, color, dmg, "eldritchblast", null);
            Say("A ghostly, skeletal hand reaches out!");
        }

        void CastFrostbite()
        {
            var hit = FindNearestInCone(18f, 25f);
            if (hit == null) { Say("$fairy_spell_no_target"); return; }
            // The target search and "no target" message mirror those of the other cone spells, but
            // the cost goes through the RimeTouch ability entry.
            if (!Cantrip(FairyAbility.RimeTouch)) return;
            Hit(hit, new HitData.DamageTypes { m_frost = 14f * LevelScale() },
                0f, 1f);
            // After the frost damage, the FairySlowHash status effect is added through the
            // target's SEMan; the null-conditional skips this when the target has none.
            hit.GetSEMan()?.AddStatusEffect(FairySlowHash, true, 0, 0f, -1);
            FairySpellFx.Flash(hit.GetCenterPoint(), new Color(0.6f, 0.85f, 1f), 3f, 0.4f);
            Say("Numbing frost forms on your foe!");
        }

        void CastTollTheDead()
        {
            var hit = FindNearestInCone(18f, 25f);
            if (hit == null) { Say("$fairy_spell_no_target"); return; }
            if (!Cantrip(FairyAbility.DeathKnell)) return;
            // Any health under 99.9% counts as wounded, so even a scratch qualifies.
            bool wounded = hit.GetHealthPercentage() < 0.999f;
            // At a scale of 1, a wounded target takes 24 damage plus 9.6 spirit. An unhurt one
            // takes 16 plus 6.4, since spirit is always 40% of the base damage.
            float damage = (wounded ? 24f : 16f) * LevelScale();
            float spirit = damage * 0.4f;
            Hit(hit, new HitData.DamageTypes { m_damage = damage, m_spirit = spirit },
                0f, 1f);
            FairySpellFx.Flash(hit.GetCenterPoint(), new Color(0.4f, 0.3f, 0.6f), 3f, 0.5f);
            Say("A dolorous bell tolls!");
        }

        void CastWordOfRadiance()
        {
            // Enemies() is a plain radius around the caster's position, so foes behind the caster
            // are hit too, unlike the cone spells.
            var targets = Enemies(_player.transform.position, 5f).ToList();
            if (targets.Count == 0) { Say("$fairy_spell_no_target"); return; }
            if (!Cantrip(FairyAbility.RadiantBurst)) return;
            // Every enemy in the 5f radius gets the same 14 × LevelScale() fire, with no falloff
            // by distance.
            foreach (var c in targets)
                Hit(c, new HitData.DamageTypes { m_fire = 14f * LevelScale() }, 0f, 1f);
            // Wide golden nova.
            FairySpellFx.Nova(_player.transform.position + Vector3.up, new Color(1f, 0.9f, 0.5f), 5f);
            Say("Burning radiance bursts from you!");
        }

        void CastProduceFlame()
        {
            // Produce Flame works as a two-step cast. When no flame is held, the first cast
            // conjures it, and a second cast while it is held hurls it.
            if (!FairyHandFlame.IsHeld(_player))
            {
                // SpellReady only gates the conjure step. The Cantrip call that charges the cost
                // waits for the throw.
                if (!SpellReady(FairyAbility.ProduceFlame))
                    return;
                // Held cast: no eitr cost yet - the mana is only spent on the cast that actually hurls it.
                FairyHandFlame.Conjure(_player, ProduceFlameHoldSeconds);
                ApplyTimedBuffVisual(FairyAbility.ProduceFlame, ProduceFlameHoldSeconds);
                Say("A flickering flame dances in your palm. Cast again to hurl it.");
                return;
            }
            // If Cantrip fails here, the flame stays in the hand and its icon stays up, so the
            // player can try again.
            if (!Cantrip(FairyAbility.ProduceFlame))
                return;
            var dir = _player.GetLookDir();
            // Launch just ahead of the hand so the bolt visibly separates from the in-hand sprite.
            var fireFrom = FairyHandFlame.HandPosition(_player) + dir * 0.6f;
            // The held flame is put out before the bolt is spawned, so the hand sprite and the
            // thrown bolt never show together.
            FairyHandFlame.Extinguish(_player);
            // Clear the held-flame buff icon.
            _player.GetSEMan()?.RemoveStatusEffect(("SE_FairySpellBuff_" + FairyAbility.ProduceFlame).GetStableHashCode(), true);
            Bolt(24f, 1.2f, new Color(1f, 0.55f, 0.1f),
                new HitData.DamageTypes { m_fire = 18f * LevelScale() },
                "firebolt", fireFrom: fireFrom);
            Say("You hurl the flame!");
        }

        void CastShillelagh()
        {
            // This uses a 10f cantrip cooldown instead of Cantrip. The buff's length is set only
            // by _shillelaghUntil, which other code reads.
            if (!TryStartCantripCooldown(FairyAbility.Shillelagh, 10f)) return;
            float duration = 60f * LevelScale();
            _shillelaghUntil = Time.time + duration;
            ApplyTimedBuffVisual(FairyAbility.Shillelagh, duration);
            Say("Your weapon thrums with nature's might.");
        }

        void CastAcidSplash()
        {
            if (!Cantrip(FairyAbility.AcidSplash)) return;
            float distance = 22f;
            float duration = 1.2f;
            var color = new Color(0.6f, 1f, 0.2f);
            var dmg = new HitData.DamageTypes { m_poison = 12f * LevelScale() };
            // The lambda runs with the struck character t. It splashes the same poison on every
            // other enemy within 2.5f of t. Because t itself is filtered out, the main target
            // takes the bolt's poison only once.
            Bolt(distance, duration, color, dmg, "poisonspray", t =>
            {
                foreach (var c in Enemies(t.transform.position, 2.5f).Where(e => e != t).ToList())
                    Hit(c, new HitData.DamageTypes { m_poison = 12f * LevelScale() }, 0f, 1f);
            });
            Say("A bubble of acid arcs out!");
        }

        // Up to three targets in front of you, nearest first; the darts are shared out in turn.
        void CastMagicMissile()
        {
            // Candidates lie within 25f of the caster and less than 70° from the look direction,
            // measured from the eye point. They are sorted by distance from the feet, and at most
            // the three nearest are kept.
            var hits = Enemies(_player.transform.position, 25f).Where(c =>
                    Vector3.Angle(_player.GetLookDir(), c.GetCenterPoint() - _player.GetEyePoint()) < 70f)
                .OrderBy(c => Vector3.Distance(c.transform.position, _player.transform.position)).Take(3).ToList();

            if (hits.Count == 0) { Say("$fairy_spell_no_target"); return; }
            // Only the no-target case returns before Spend. Once paid, all darts fire even if only
            // one target qualified.
            if (!Spend(FairyAbility.MagicMissile)) return;
            // One extra dart at level 5 and another at level 9.
            int darts = 3 + (PlayerLevel.Level(_player) >= 5 ? 1 : 0) + (PlayerLevel.Level(_player) >= 9 ? 1 : 0);
            for (int i = 0; i < darts; i++)
            {
                // Darts are dealt round-robin. With 2 targets and 5 darts, i % 2 gives 0,1,0,1,0,
                // so the nearest target takes three darts and the other two.
                var t = hits[i % hits.Count];
                // Each dart starts 1.5f ahead of the eyes with up to 0.4f of random offset. It is
                // then aimed from that point at the target's center, so the darts converge from
                // slightly different angles.
                var from = _player.GetEyePoint() + _player.GetLookDir() * 1.5f + UnityEngine.Random.insideUnitSphere * 0.4f;
                var dir = (t.GetCenterPoint() - from).normalized;
                Bolt(FaerieFireEitr, 1.5f, new Color(FairySmallBaseline, 0.5f, 1f), new HitData.DamageTypes { m_damage = 9f * LevelScale() },
                    "eldritchblast", direction: dir, fireFrom: from);
            }
            Say("Glowing darts of force streak out!");
        }

        void CastBurningHands()
        {
            // EnemiesInCone takes 7f and 35f. Every enemy it returns takes the full fire.
            var hits = EnemiesInCone(7f, 35f).ToList();
            if (hits.Count == 0) { Say("$fairy_spell_no_target"); return; }
            if (!Spend(FairyAbility.BurningHands)) return;
            foreach (var c in hits)
                Hit(c, new HitData.DamageTypes { m_fire = 26f * LevelScale() }, 0f, 1f);
            // Cone wash of flame.
            FairySpellFx.Cone(_player.GetEyePoint(), _player.GetLookDir(), new Color(1f, 0.45f, 0.1f), 7f);
            Say("A sheet of flame fans out from your fingertips!");
        }

        void CastThunderwave()
        {
            var targets = Enemies(_player.transform.position, 5f).ToList();
            if (targets.Count == 0) { Say("$fairy_spell_no_target"); return; }
            if (!Spend(FairyAbility.Thunderwave)) return;
            foreach (var c in targets)
            {
                // Each target takes blunt damage and is then pushed away. The damage comes first
                // so the Hit lands at the target's current position.
                Hit(c, new HitData.DamageTypes { m_blunt = 22f * LevelScale() }, 80f, 3f);
                PushAwayFromCaster(c, 12f, 4f);
            }
            FairySpellFx.Nova(_player.transform.position + Vector3.up, new Color(0.6f, 0.75f, 1f), 5f);
            Say("A wave of thunderous force sweeps out!");
        }

        // Heals the ally in front, or yourself; nothing is spent when already at full health.
        void CastHealingWord()
        {
            // The search can fall back to the caster, so ally is normally non-null. FullHealth
            // also treats null as full, so a null ally ends at the message and never reaches Heal.
            var ally = FindAllyInFrontOrSelf(20f);
            if (FullHealth(ally)) { Say("Already at full health."); return; }
            if (!Spend(FairyAbility.HealingWord)) return;
            // The amount healed is IconSize × LevelScale().
            ally.Heal(IconSize * LevelScale(), true);
            FairySpellFx.Flash(ally.GetCenterPoint(), new Color(0.5f, 1f, 0.6f), 2.5f, 0.6f);
            Say("A word of healing!");
        }

        void CastShield()
        {
            if (!Spend(FairyAbility.Shield)) return;
            // Abjuration doubles the duration.
            float duration = 8f * (Subclass.Is(_player, "Abjuration") ? 2f : 1f);
            _shieldUntil = Time.time + duration;
            ApplyTimedBuffVisual(FairyAbility.Shield, duration);
            Say("An invisible barrier of force springs up!");
        }

        void CastGuidingBolt()
        {
            if (!Spend(FairyAbility.GuidingBolt)) return;
            float distance = 30f;
            float duration = 1.4f;
            var color = new Color(1f, 0.95f, 0.6f);
            var dmg = new HitData.DamageTypes { m_fire = 16f * LevelScale(), m_spirit = 16f * LevelScale() };
            Bolt(distance, duration, color, dmg, "firebolt",
                t => FairyVfx.SpawnOutline(t));
            Say("A flash of light streaks toward your foe!");
        }

        void CastHex()
        {
            var hit = FindNearestInCone(20f, 25f);
            if (hit == null) { Say("$fairy_spell_no_target"); return; }
            if (!Spend(FairyAbility.Hex)) return;
            // Hexes are stored per target in _hexedUntil. Recasting on the same foe overwrites its
            // expiry instead of stacking.
            _hexedUntil[hit] = Time.time + 60f * LevelScale();
            FairySpellFx.Flash(hit.GetCenterPoint(), new Color(0.5f, 0.1f, 0.6f), 3f, 0.8f);
            Say("You place a hex on your foe.");
        }

        void CastBless()
        {
            if (!Spend(FairyAbility.Bless)) return;
            float duration = 60f * LevelScale();
            _blessUntil = Time.time + duration;
            ApplyTimedBuffVisual(FairyAbility.Bless, duration);
            // Warm gold nova - the visual half of "you and nearby allies are blessed".
            FairySpellFx.Nova(_player.transform.position + Vector3.up, new Color(1f, 0.95f, 0.7f), 4f);
            Say("You and nearby allies are blessed!");
        }

        void CastThunderousSmite()
        {
            if (!Spend(FairyAbility.ThunderStrike)) return;
            // Arming stores a 30-second window. Casting again while armed just restarts it.
            _smiteArmedUntil = Time.time + 30f;
            ApplyTimedBuffVisual(FairyAbility.ThunderStrike, 30f);
            Say("Your weapon rings with thunder...");
        }

        // Spends the armed smite on a connecting hit within its 30s window.
        public bool TryConsumeThunderousSmite()
        {
            if (Time.time >= _smiteArmedUntil)
                return false;
            _smiteArmedUntil = 0f;
            _player.GetSEMan()?.RemoveStatusEffect(("SE_FairySpellBuff_" + FairyAbility.ThunderStrike).GetStableHashCode(), true);
            return true;
        }

        void CastIceKnife()
        {
            if (!Spend(FairyAbility.IceKnife)) return;
            float distance = 30f;
            float duration = 1.2f;
            var color = new Color(0.7f, 0.9f, 1f);
            var dmg = new HitData.DamageTypes { m_pierce = 16f * LevelScale() };
            // The impact callback deals frost to every enemy within 3f of the struck target,
            // including the target itself. The target therefore takes the bolt's pierce plus the
            // burst's frost.
            Bolt(distance, duration, color, dmg, "rayoffrost", t =>
            {
                foreach (var c in Enemies(t.transform.position, 3f).ToList())
                    Hit(c, new HitData.DamageTypes { m_frost = 12f * LevelScale() }, 0f, 1f);
                // Shard burst at the point of impact.
                FairySpellFx.Nova(t.GetCenterPoint(), color, 3f);
            });
            Say("A shard of ice flies out and explodes!");
        }

        void CastScorchingRay()
        {
            if (!Spend(FairyAbility.ScorchingRay)) return;
            // The cost is paid once here, and the coroutine then fires three rays. Because it runs
            // on this MonoBehaviour, disabling or destroying the component stops any rays not yet
            // fired.
            StartCoroutine(ScorchingRayRoutine());
            Say("Three rays of fire blaze out!");
        }
        IEnumerator ScorchingRayRoutine()
        {
            for (int i = 0; i < 3; i++)
            {
                // +/-4deg fan around the look dir, re-read for each ray since the caster may shift aim.
                var dir = Quaternion.AngleAxis((i - 1) * 4f, Vector3.up) * _player.GetLookDir();
                Bolt(34f, 1.2f, new Color(1f, 0.35f, 0.05f),
                    new HitData.DamageTypes { m_fire = 16f * LevelScale() }, "firebolt", direction: dir);
                // A 0.15-second gap separates the rays, so the third fires about 0.3 seconds after
                // the cast.
                yield return new WaitForSeconds(0.15f);
            }
        }

        void CastShatter()
        {
            // The blast centers on a point up to 20f away, and enemies within 4f of it are struck.
            // If nobody is there, the spell returns before Spend.
            var point = TargetPoint(20f);
            var targets = Enemies(point, 4f).ToList();
            if (targets.Count == 0) { Say("$fairy_spell_no_target"); return; }
            if (!Spend(FairyAbility.Shatter)) return;
            foreach (var c in targets)
                Hit(c, new HitData.DamageTypes { m_blunt = 32f * LevelScale() }, 20f, 2f);
            FairySpellFx.Nova(point + Vector3.up * 0.5f, new Color(0.75f, 0.8f, 1f), 4f);
            Say("A painfully loud ringing noise erupts!");
        }

        void CastMoonbeam()
        {
            if (!Spend(FairyAbility.Moonbeam)) return;
            // The beam's position comes from TargetPoint(IconSize) and is fixed at cast time. It
            // stays put even if the caster moves.
            _moonbeamPos = TargetPoint(IconSize);
            _moonbeamUntil = Time.time + (10f * LevelScale());
            _moonbeamNextTick = 0f; // first tick right away
            FairySpellFx.Column(_moonbeamPos, new Color(0.75f, 0.85f, 1f), 10f * LevelScale(), 3f);
            Say("A silvery beam of pale light shines down!");
        }

        void CastSpiritualWeapon()
        {
            if (!Spend(FairyAbility.SpiritualWeapon)) return;
            float duration = 30f * LevelScale();
            _spiritualWeaponUntil = Time.time + duration;
            _spiritualWeaponNextTick = 0f; // first strike right away
            ApplyTimedBuffVisual(FairyAbility.SpiritualWeapon, duration);
            // Only _spiritualWeaponUntil and its tick field are set here.
            // FefSpellFx167.ShowSpiritualWeapon only shows the weapon beside the player for the
            // same duration.
            FefSpellFx167.ShowSpiritualWeapon(_player, duration);
            Say("A spectral weapon appears at your side!");
        }

        void CastBlur()
        {
            if (!Spend(FairyAbility.Blur)) return;
            float duration = 30f * LevelScale();
            _blurUntil = Time.time + duration;
            ApplyTimedBuffVisual(FairyAbility.Blur, duration);
            Say("Your body becomes blurred and shifting.");
        }

        void CastLesserRestoration()
        {
            var ally = FindAllyInFrontOrSelf(6f);
            var se = ally.GetSEMan();
            // If the ally has no SEMan, the list is empty and the method returns at the next
            // check, so se is never used while null.
            var bad = se == null ? new List<StatusEffect>() : se.GetStatusEffects().Where(IsAffliction).ToList();
            if (bad.Count == 0) { Say("There's nothing to cure."); return; }
            // The cost is spent only after at least one affliction is found.
            if (!Spend(FairyAbility.LesserRestoration)) return;
            int removed = 0;
            foreach (var e in bad) { se.RemoveStatusEffect(e.NameHash(), true); removed++; }
            FairySpellFx.Flash(ally.GetCenterPoint(), new Color(0.6f, 1f, 0.8f), 2.5f, 0.6f);
            Say(removed > 0 ? "Afflictions wash away." : "There was nothing to cure.");
        }

        static bool IsAffliction(StatusEffect se)
        {
            if (se == null) return false;
            // A null name becomes "" so that the IndexOf calls below cannot throw.
            var n = se.name ?? "";
            // An effect counts as an affliction if its name contains any BadEffects entry,
            // ignoring case, or if it exactly matches one of the two fairy-specific names.
            return BadEffects.Any(b => n.IndexOf(b, StringComparison.OrdinalIgnoreCase) >= 0)
                || n == "SE_FairyFrostSlow" || n == "SE_FairyStun";
        }

        /// <summary>
        /// A character within 0.5 health of its maximum counts as full, which absorbs small
        /// rounding leftovers. A null character also counts as full.
        /// </summary>
        static bool FullHealth(Character c) => c == null || c.GetHealth() >= c.GetMaxHealth() - 0.5f;
        /// <summary>
        /// The caster is included at distance 0, so the caster being hurt alone makes this true.
        /// </summary>
        bool AnyoneHurt(float radius) => Player.GetAllPlayers().Any(pl =>
            Vector3.Distance(pl.transform.position, _player.transform.position) <= radius && !FullHealth(pl));

        void CastAid()
        {
            if (!Spend(FairyAbility.Aid)) return;
            // Aid's duration is ProduceFlameHoldSeconds and does not scale with level. The caster
            // also gets a flat 20 heal.
            float duration = ProduceFlameHoldSeconds;
            _aidUntil = Time.time + duration;
            ApplyTimedBuffVisual(FairyAbility.Aid, duration);
            _player.Heal(20f, true);
            Say("Your allies are bolstered with toughness and resolve.");
        }
        public bool AidActive => Time.time < _aidUntil;
        /// <summary>
        /// This returns true if any player carrying FairyTraits with an active Aid is within 15f of
        /// p. That includes p itself when p is the caster.
        /// </summary>
        public static bool AidedBy(Player p)
        {
            foreach (var o in Player.GetAllPlayers())
            {
                var ft = o.GetComponent<FairyTraits>();
                if (ft != null && ft.AidActive
                    && Vector3.Distance(o.transform.position, p.transform.position) <= 15f)
                    return true;
            }
            return false;
        }

        void CastHoldPerson()
        {
            var t = FindNearestInCone(18f, 25f);
            if (t == null) { Say("$fairy_spell_no_target"); return; }
            // Bosses are refused before Spend, so no cost is paid on them.
            if (t.IsBoss()) { Say("The creature is too powerful to hold."); return; }
            if (!Spend(FairyAbility.HoldPerson)) return;
            FairySpellFx.Flash(t.GetCenterPoint(), new Color(0.8f, 0.8f, 1f), 3f, 0.8f);
            // The save is rolled after Spend. A foe that passes keeps the caster's cost spent, and
            // only the flash is shown.
            if (FefSaves.SpellSave(t, Abil.WIS, Cond.Paralyzed))
            { Say(t.GetHoverName() + " shrugs off the hold."); return; }
            var target = t;
            // Paralysis lasts 12 × LevelScale() seconds. The save DC comes from the caster through
            // FifthEd.SpellSaveDC, and the ability is WIS.
            FefCond.Apply(target, Cond.Paralyzed, 12f * LevelScale(), FifthEd.SpellSaveDC(_player), Abil.WIS);
            Say("Your foe is paralyzed!");
        }

        IEnumerator HoldRoutine(Character t, float seconds)
        {
            // The stun is reapplied every second until the time runs out or the target dies or is
            // gone.
            float until = Time.time + seconds;
            while (t != null && !t.IsDead() && Time.time < until)
            {
                t.GetSEMan()?.AddStatusEffect(FairyStunHash, true, 0, 0f, -1);
                yield return new WaitForSeconds(1f);
            }
        }

        void CastFireball()
        {
            if (!Spend(FairyAbility.Fireball)) return;
            var distance = 26f;
            var duration = 2f;
            var c = new Color(1f, 0.4f, 0.05f);
            var dmg = new HitData.DamageTypes { m_fire = 10f };
            // The bolt's own hit is a flat 10 fire that is not scaled by level. The main damage
            // comes from FireballBurst, passed as the last argument and given a position.
            Bolt(distance, duration, c, dmg, "firebolt", null, 0f, 1f, null, null, FireballBurst);
            Say("A bright streak flashes toward your foe and blossoms into flame!");
        }

        void FireballBurst(Vector3 p)
        {
            if (_player == null) return;
            // Every enemy within 6f of the burst point takes 45 × LevelScale() fire. The first
            // line of the method returns without effect when _player is null.
            foreach (var victim in Enemies(p, 6f).ToList())
                Hit(victim, new HitData.DamageTypes { m_fire = 45f * LevelScale() }, 30f, 2f);
            FairySpellFx.Explosion(p, new Color(1f, 0.45f, 0.1f), 6f, Dmg5.Fire);
        }

        void CastLightningBolt()
        {
            // EnemiesInLine takes 30f and 1.5f. Every enemy found takes the same lightning, so
            // several foes in a row are all hit.
            var hits = EnemiesInLine(30f, 1.5f).ToList();
            if (hits.Count == 0) { Say("$fairy_spell_no_target"); return; }
            if (!Spend(FairyAbility.LightningBolt)) return;
            foreach (var c in hits)
                Hit(c, new HitData.DamageTypes { m_lightning = 45f * LevelScale() }, 0f, 2f);
            FairySpellFx.Line(_player.GetEyePoint(), _player.GetLookDir(), new Color(0.6f, 0.75f, 1f), 30f);
            Say("A stroke of lightning blasts out in a line!");
        }

        void CastHaste()
        {
            if (!Spend(FairyAbility.Haste)) return;
            float duration = 30f * LevelScale();
            _hasteUntil = Time.time + duration;
            ApplyTimedBuffVisual(FairyAbility.Haste, duration);
            Say("Time seems to slow around you - you are hasted!");
        }

        void CastFly()
        {
            if (!Spend(FairyAbility.Fly)) return;
            float duration = 60f * LevelScale();
            _flyUntil = Time.time + duration;
            ApplyTimedBuffVisual(FairyAbility.Fly, duration);
            // The take-off key shown in the message is read from the plugin's FlyKey config entry
            // at cast time.
            Say("You can fly! Press " + FairyRacePlugin.FlyKey.Value.MainKey + " to take off.");
        }

        // Aura spells: the first tick lands right on cast, then the per-spell clock runs.
        void CastSpiritGuardians()
        {
            if (!Spend(FairyAbility.SpiritGuardians)) return;
            float duration = 30f * LevelScale();
            _spiritGuardiansUntil = Time.time + duration;
            // Zeroing the next-tick time makes the first aura tick land on the next check.
            // CallLightning does the same with its own fields.
            _spiritGuardiansNextTick = 0f;
            ApplyTimedBuffVisual(FairyAbility.SpiritGuardians, duration);
            Say("Spirits flit around you, guarding you!");
        }

        void CastCallLightning()
        {
            if (!Spend(FairyAbility.CallLightning)) return;
            float duration = 30f * LevelScale();
            _callLightningUntil = Time.time + duration;
            _callLightningNextTick = 0f;
            ApplyTimedBuffVisual(FairyAbility.CallLightning, duration);
            Say("A storm cloud gathers above you!");
        }

        void CastMassHealingWord()
        {
            // The cast goes ahead if any player within 20f, including the caster, or any of the
            // caster's minions is hurt. Otherwise nothing is spent.
            if (!AnyoneHurt(20f) && !FefFeedback2.AnyMinionHurt(_player, 20f)) { Say("Everyone nearby is already at full health."); return; }
            if (!Spend(FairyAbility.MassHealingWord)) return;
            // Once cast, every player within 20f is healed and flashed, whether hurt or not.
            // Minions are then healed in the same radius.
            foreach (var p in Player.GetAllPlayers())
            {
                if (Vector3.Distance(p.transform.position, _player.transform.position) <= 20f)
                {
                    p.Heal(25f * LevelScale(), true);
                    FairySpellFx.Flash(p.GetCenterPoint(), new Color(0.5f, 1f, 0.6f), 2.5f, 0.6f);
                }
            }
            FefFeedback2.HealMinions(_player, 20f, 25f * LevelScale(), new Color(0.5f, 1f, 0.6f), 2.5f, 0.6f);
            Say("Words of restoration ring out!");
        }

        // A wide burst of hail over a chosen point.
        void CastIceStorm()
        {
            var point = TargetPoint(25f);
            var targets = Enemies(point, 6f).ToList();
            if (targets.Count == 0) { Say("$fairy_spell_no_target"); return; }
            if (!Spend(FairyAbility.IceStorm)) return;
            foreach (var c in targets)
            {
                Hit(c, new HitData.DamageTypes { m_blunt = 20f * LevelScale(), m_frost = 30f * LevelScale() }, 0f, 1f);
                // Hail adds the same FairySlowHash status as Frostbite to each target after its
                // blunt and frost damage.
                c.GetSEMan()?.AddStatusEffect(FairySlowHash, true, 0, 0f, -1);
            }
            FairySpellFx.Explosion(point, new Color(0.7f, 0.9f, 1f), 6f, Dmg5.Cold);
            Say("Hailstones and freezing rain pound down!");
        }

        void CastGreaterInvisibility()
        {
            if (!Spend(FairyAbility.GreaterInvisibility)) return;
            float duration = 30f * LevelScale();
            _greaterInvisUntil = Time.time + duration;
            // Two expiry fields are set to the same time. _greaterInvisUntil marks the buff, and
            // _invisibleExpiresAt is the general invisibility timer.
            _invisibleExpiresAt = Time.time + duration;
            ApplyTimedBuffVisual(FairyAbility.GreaterInvisibility, duration);
            Say("You vanish - and stay vanished even while you fight.");
        }

        void CastStoneskin()
        {
            if (!Spend(FairyAbility.Stoneskin)) return;
            float duration = 60f * LevelScale();
            _stoneskinUntil = Time.time + duration;
            ApplyTimedBuffVisual(FairyAbility.Stoneskin, duration);
            Say("Your flesh turns hard as stone.");
        }

        void CastConeOfCold()
        {
            var hits = EnemiesInCone(12f, 35f).ToList();
            if (hits.Count == 0) { Say("$fairy_spell_no_target"); return; }
            if (!Spend(FairyAbility.ConeOfCold)) return;
            foreach (var c in hits)
            {
                // Like the hail, each foe in the 12f cone takes frost and is then slowed.
                Hit(c, new HitData.DamageTypes { m_frost = 55f * LevelScale() }, 0f, 1f);
                c.GetSEMan()?.AddStatusEffect(FairySlowHash, true, 0, 0f, -1);
            }
            FairySpellFx.Cone(_player.GetEyePoint(), _player.GetLookDir(), new Color(FairySmallBaseline, 0.9f, 1f), 12f);
            Say("A blast of cold air erupts from your hands!");
        }

        void CastMassCureWounds()
        {
            // This follows the same pattern as Mass Healing Word but with a 15f radius and a
            // larger heal of 45 × LevelScale().
            if (!AnyoneHurt(15f) && !FefFeedback2.AnyMinionHurt(_player, 15f)) { Say("Everyone nearby is already at full health."); return; }
            if (!Spend(FairyAbility.MassCureWounds)) return;
            foreach (var p in Player.GetAllPlayers())
            {
                if (Vector3.Distance(p.transform.position, _player.transform.position) <= 15f)
                {
                    p.Heal(45f * LevelScale(), true);
                    FairySpellFx.Flash(p.GetCenterPoint(), new Color(0.5f, 1f, 0.6f), 3f, 0.8f);
                }
            }
            FefFeedback2.HealMinions(_player, 15f, 45f * LevelScale(), new Color(0.5f, 1f, 0.6f), 3f, 0.8f);
            Say("A wave of healing energy washes out!");
        }
    }
}
