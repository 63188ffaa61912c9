/*
 * Implements the fairy's higher-level attack and healing spells, the timed effects of ongoing
 * spells, subclass movement and buff hooks, spell icon lookup, a controller-driven radial spell
 * wheel, conjure and binding spells, and projectile cantrips. Most casts follow one pattern: find
 * targets or return with a message, call Spend and stop if it returns false, then deal damage
 * through Hit scaled by LevelScale and play FairySpellFx visuals. Ongoing spells keep paired
 * "Until" and "NextTick" timestamps that TickExtraSpells compares with Time.time, so it must be
 * called repeatedly for them to do anything. The wheel code shares _spellCycleIndex as an index
 * into the KnownSpells list, which WheelAim writes and WheelStepSelected and DrawSpellWheel read.
 * Conjure spells defer Spend to the picker callback, after any channel has finished.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Jotunn.Utils;

namespace FairyRace
{
    public partial class FairyTraits : MonoBehaviour
    {
        // ---------- attack / control spells ----------
        private void CastFlameStrike()
        {
            // The targets are gathered into a list once, so the emptiness check and the damage
            // loop see exactly the same set of enemies within 4 m of the strike point.
            Vector3 tp = TargetPoint(25f);
            List<Character> targets = Enemies(tp, 4f).ToList();
            if (targets.Count == 0) { Say("$fairy_spell_no_target"); return; }
            // Spend is reached only after a target is confirmed, so casting at an empty spot
            // returns with a message without calling Spend.
            if (!Spend(FairyAbility.FlameStrike)) return;
            // half fire, half divine/necrotic/radiant in 5e - spirit is the stand-in
            foreach (Character t in targets)
                Hit(t, new HitData.DamageTypes { m_fire = 30f * LevelScale(), m_spirit = 30f * LevelScale() }, 0f, 2f);
            FairySpellFx.Column(tp, new Color(1f, 0.6f, 0.2f), 1.5f, 4f);
            // The explosion's 4 m figure matches the 4 m radius used to collect targets.
            FairySpellFx.Explosion(tp, new Color(1f, 0.6f, 0.2f), 4f, Dmg5.Fire);
            Say("A column of divine fire roars down!");
        }

        private void CastChainLightning()
        {
            // The first link is whatever FindNearestInCone returns; if it finds nothing, the cast
            // ends before Spend.
            Character first = FindNearestInCone(30f, 25f, false);
            if (first == null) { Say("$fairy_spell_no_target"); return; }
            if (!Spend(FairyAbility.ChainLightning)) return;
            // arc to up to 3 more foes within 12 m of the first
            var chain = new List<Character> { first };
            // The chain is the first target plus at most three others within 12 m of it, nearest
            // first, so at most four foes are hit. With others at 3, 5, 8 and 11 m, the 3, 5 and 8
            // m ones join.
            chain.AddRange(Enemies(first.transform.position, 12f).Where(c => c != first)
                .OrderBy(c => Vector3.Distance(c.transform.position, first.transform.position)).Take(3));
            // The beam starts at the caster's eye, and each pass moves it to the centre of the foe
            // just hit, so the drawn segments form caster to A to B to C.
            Vector3 last = _player.GetEyePoint();
            foreach (Character t in chain)
            {
                Hit(t, new HitData.DamageTypes { m_lightning = 45f * LevelScale() }, 0f, 2f);
                // The normalized direction and the exact distance make each segment end at the
                // current target's centre.
                FairySpellFx.Line(last, (t.GetCenterPoint() - last).normalized,
                    new Color(0.6f, 0.75f, 1f), Vector3.Distance(last, t.GetCenterPoint()));
                last = t.GetCenterPoint();
            }
            Say("Lightning arcs from foe to foe!");
        }

        private void CastHealSpell()
        {
            Player target = FindAllyInFrontOrSelf(10f);
            // a target at full health can still be cast on when it carries an affliction
            SEMan sm = target.GetSEMan();
            // The early return needs both full health and no effect that passes IsAffliction; a
            // null SEMan counts as having no afflictions.
            if (FullHealth(target) && (sm == null || !sm.GetStatusEffects().Any(IsAffliction)))
            { Say("Already at full health, with nothing to cure."); return; }
            if (!Spend(FairyAbility.HealSpell)) return;
            // The heal is 100 times LevelScale, applied before the cleanse.
            target.Heal(100f * LevelScale(), true);
            SEMan m = target.GetSEMan();
            if (m != null)
                foreach (StatusEffect se in m.GetStatusEffects().ToList())
                    if (se != null && BadEffects.Any(b => (se.name ?? "").IndexOf(b, StringComparison.OrdinalIgnoreCase) >= 0))
                        m.RemoveStatusEffect(se.NameHash(), true);
            FairySpellFx.Column(target.transform.position, new Color(0.6f, 1f, 0.7f), 1.5f, 1.2f);
            Say("A surge of positive energy heals and cleanses!");
        }
        private void CastSunbeam()
        {
            // The 30 m line matches the 30 m beam drawn at the end, so the visual length equals
            // the hit range.
            List<Character> targets = EnemiesInLine(30f, 1.5f).ToList();
            if (targets.Count == 0) { Say("$fairy_spell_no_target"); return; }
            if (!Spend(FairyAbility.Sunbeam)) return;
            foreach (Character t in targets)
            {
                Hit(t, new HitData.DamageTypes { m_fire = 50f * LevelScale() }, 0f, 1f);
                // Every foe hit is also slowed; ?. skips characters that have no SEMan.
                t.GetSEMan()?.AddStatusEffect(FairySlowHash, true, 0, 0f, -1);
            }
            FairySpellFx.Line(_player.GetEyePoint(), _player.GetLookDir(), new Color(1f, 0.95f, 0.6f), 30f);
            Say("A beam of brilliant sunlight flashes out!");
        }

        // ---------- ignite / tick the extra spell timers ----------
        private void TickExtraSpells()
        {
            // One timestamp is used for every check in this pass, so all effects compare against
            // the same moment.
            float now = Time.time;
            // Spiritual Guardians - fey spirits pepper a 5 m aura
            if (now < _spiritGuardiansUntil && now >= _spiritGuardiansNextTick)
            {
                // The next tick is scheduled before looking for enemies, so the aura pulses every
                // 2 s whether or not anyone is in range. A cast at t = 10 pulses at about 10, 12,
                // 14 until the end time.
                _spiritGuardiansNextTick = now + 2f;
                foreach (Character e in Enemies(_player.transform.position, 5f).ToList())
                {
                    Hit(e, new HitData.DamageTypes { m_damage = 8f * LevelScale(), m_spirit = 5f * LevelScale() }, 0f, 1f);
                    e.GetSEMan()?.AddStatusEffect(FairySlowHash, true, 0, 0f, -1);
                }
                FairySpellFx.Flash(_player.transform.position + Vector3.up, new Color(1f, 0.95f, 0.7f), 5f, 0.4f);
            }
            // Call Lightning - a bolt to the nearest foe every 3 s (concentration, no action)
            if (now < _callLightningUntil && now >= _callLightningNextTick)
            {
                Character e = Enemies(_player.transform.position, 20f)
                    .OrderBy(c => Vector3.Distance(c.transform.position, _player.transform.position)).FirstOrDefault();
                if (e != null)
                {
                    // NextTick advances only when a foe was found; with nobody within 20 m the
                    // check repeats on the next call and fires as soon as a foe enters range.
                    _callLightningNextTick = now + 3f;
                    Hit(e, new HitData.DamageTypes { m_lightning = 30f * LevelScale() }, 0f, 2f);
                    FairySpellFx.Column(e.transform.position, new Color(0.6f, 0.75f, 1f), 0.4f, 0.8f);
                }
            }
            // Spiritual Weapon - a blade bobs near you and strikes the closest foe every 2 s
            if (now < _spiritualWeaponUntil && now >= _spiritualWeaponNextTick)
            {
                Character e = Enemies(_player.transform.position, 10f)
                    .OrderBy(c => Vector3.Distance(c.transform.position, _player.transform.position)).FirstOrDefault();
                if (e != null)
                {
                    // As with Call Lightning, the 2 s wait starts only after a strike, so an empty
                    // 10 m radius leaves the blade ready to hit at once.
                    _spiritualWeaponNextTick = now + 2f;
                    Hit(e, new HitData.DamageTypes { m_damage = 10f * LevelScale(), m_spirit = 5f * LevelScale() }, 0f, 1.5f);
                    FairySpellFx.Flash(e.GetCenterPoint(), new Color(1f, 0.95f, 0.6f), 2f, 0.3f);
                    // the blade model strikes with its weapon motion;
                    // the flash above stays as the hit confirmation
                    FefSpellFx167.SpiritualWeaponStrike(_player, e);
                }
            }
            // Moonbeam - burns foes in the beam while you stay concentrating (d4-ish per second)
            if (now < _moonbeamUntil && now >= _moonbeamNextTick)
            {
                // Moonbeam is centred on _moonbeamPos rather than the player, so the 3 m burn
                // stays where that position was set.
                _moonbeamNextTick = now + 1f;
                foreach (Character t in Enemies(_moonbeamPos, 3f).ToList())
                    Hit(t, new HitData.DamageTypes { m_damage = 7f * LevelScale(), m_spirit = 4f * LevelScale() }, 0f, 1f);
            }
            // drop Hex timers on characters that are gone or expired
            if (_hexedUntil.Count > 0 && Time.frameCount % 300 == 0)
                foreach (Character h in _hexedUntil.Where(kv => kv.Key == null || now >= kv.Value).Select(kv => kv.Key).ToList())
                    _hexedUntil.Remove(h);
        }

        // ---------- subclass hooks ----------
        public void SubclassMistyEscape()
        {
            // The range passed is -8, the opposite sign of the range SubclassBlink forwards.
            TeleportSelfForward(-8f, "$fairy_spell_mistystep_cast");
            // Both invisibility timers and the visual get the same 5 s, so they end together.
            _invisibleExpiresAt = Time.time + 5f;
            _greaterInvisUntil = Time.time + 5f;
            ApplyTimedBuffVisual(FairyAbility.Invisibility, 5f);
            _player.Message(MessageHud.MessageType.Center, FefLoc.L("Misty Escape!"));
        }
        public void GrantTimedSpellEffect(FairyAbility a, float seconds)
        {
            // until is computed once; only the five listed abilities store it, and any other value
            // returns before ApplyTimedBuffVisual, so it gets neither a timer nor a visual.
            float until = Time.time + seconds;
            switch (a)
            {
                case FairyAbility.Shield:       _shieldUntil = until; break;
                case FairyAbility.Stoneskin:    _stoneskinUntil = until; break;
                case FairyAbility.Blur:         _blurUntil = until; break;
                case FairyAbility.Haste:        _hasteUntil = until; break;
                case FairyAbility.Fly:          _flyUntil = until; break;
                default:                        return;
            }
            ApplyTimedBuffVisual(a, seconds);
        }

        public void SubclassBlink(float range)
        {
            TeleportSelfForward(range, "$fairy_spell_mistystep_cast");
        }
        public void SubclassHaste(float seconds)
        {
            // The end time is overwritten, not extended: recasting with 5 s when 20 s remain
            // leaves 5 s.
            _hasteUntil = Time.time + seconds;
            ApplyTimedBuffVisual(FairyAbility.Haste, seconds);
        }
        public void SubclassBlur(float seconds)
        {
            _blurUntil = Time.time + seconds;
            ApplyTimedBuffVisual(FairyAbility.Blur, seconds);
        }
        public static string IconFor(FairyAbility a)
        {
            // app icons first (embedded resources) ...
            string own = "icon_spell_" + (a == FairyAbility.HealSpell ? "heal" : a.ToString().ToLowerInvariant());
            // HealSpell maps to "icon_spell_heal"; any other ability uses its lowercased enum
            // name, so FlameStrike looks for "icon_spell_flamestrike".
            if (FairyEmbeddedIcons.Has(own)) return own;
            // ... a donor's own icon next ...
            if (FairySrdMigration.AbilityIcons.TryGetValue(a.ToString(), out string donor) && FairyEmbeddedIcons.Has(donor)) return donor;
            // ... the last-resort fallback is the old look-alike icon table
            return LegacyIconFor(a);
        }
        /// <summary>
        /// Several families share an icon: the lightning group and the necrotic or force group both
        /// map to eldritchblast. Any ability not listed falls to bladeward.
        /// </summary>
        private static string LegacyIconFor(FairyAbility a) => a switch
        {
            FairyAbility.SacredFlame or FairyAbility.RadiantBurst or FairyAbility.ProduceFlame or FairyAbility.BurningHands or FairyAbility.GuidingBolt or FairyAbility.ScorchingRay or FairyAbility.Fireball or FairyAbility.FlameStrike or FairyAbility.Sunbeam => "icon_spell_firebolt",
            FairyAbility.RimeTouch or FairyAbility.IceKnife or FairyAbility.IceStorm or FairyAbility.ConeOfCold => "icon_spell_rayoffrost",
            FairyAbility.AcidSplash or FairyAbility.WildClaws => "icon_spell_poisonspray",
            FairyAbility.ShockingGrasp or FairyAbility.Thunderwave or FairyAbility.ThunderStrike or FairyAbility.Shatter or FairyAbility.LightningBolt or FairyAbility.CallLightning or FairyAbility.ChainLightning => "icon_spell_eldritchblast",
            FairyAbility.ChillTouch or FairyAbility.DeathKnell or FairyAbility.MagicMissile or FairyAbility.Hex or FairyAbility.Moonbeam or FairyAbility.SpiritualWeapon or FairyAbility.SpiritGuardians => "icon_spell_eldritchblast",
            FairyAbility.HealingWord or FairyAbility.LesserRestoration or FairyAbility.Aid or FairyAbility.MassHealingWord or FairyAbility.MassCureWounds or FairyAbility.HealSpell => "icon_spell_curewounds",
            FairyAbility.Shield or FairyAbility.Bless or FairyAbility.Stoneskin => "icon_spell_magearmor",
            FairyAbility.Blur or FairyAbility.GreaterInvisibility => "icon_spell_invisibility",
            FairyAbility.Haste => "icon_spell_expretreat",
            FairyAbility.Fly => "icon_spell_featherfall",
            FairyAbility.Shillelagh => "icon_spell_thornwhip",
            FairyAbility.HoldPerson => "icon_spell_charmperson",
            _ => "icon_spell_bladeward",
        };
        // ---------- D&D 5e spell wheel (auto-spells-style quick carousel) ----------
        private void WheelAim()
        {
            List<FairySpellDef> known = KnownSpells();
            // Returning on an empty list keeps the slot width below from dividing by zero.
            if (known.Count == 0) return;
            float x = 0f, y = 0f;
            // If the stick reads throw, x and y stay zero, which sits inside the dead zone, so the
            // method returns.
            try { x = ZInput.GetJoyRightStickX(); y = -ZInput.GetJoyRightStickY(); }
            catch { }
            // Squared length is compared with 0.45 squared, which avoids a square root; a small
            // deflection keeps the current selection.
            if (x * x + y * y < 0.45f * 0.45f) return; // dead zone: keep the last aim
            // Passing x first to Atan2 gives 0 at straight up and 90 at right; y is negated before
            // use.
            float deg = Mathf.Atan2(x, y) * Mathf.Rad2Deg; // 0 = straight up, clockwise
            if (deg < 0f) deg += 360f;
            // Rounding centres each slot on its angle. With 8 spells each slot is 45 degrees; 350
            // degrees gives 7.78, rounds to 8, and % 8 wraps it to slot 0. This matches
            // DrawSpellWheel, which places slot i at i times 360/n clockwise from the top.
            int idx = Mathf.RoundToInt(deg / (360f / known.Count)) % known.Count;
            _spellCycleIndex = idx;
        }
        private bool WheelStepLevel()
        {
            // 2014 multi-level casting: D-pad Up casts the chosen spell at the NEXT higher level
            if (!FairyPad.Pressed("JoyDPadUp") || FairyPad.Holding("JoyLBumper")) return false;
            return WheelStepSelected();
        }
        // 2014 multi-level casting: the shared D-pad-Up handler (real input, the
        // debug route and the stepping test all run the same code)
        internal bool WheelStepSelected()
        {
            List<FairySpellDef> known = KnownSpells();
            // The bounds check covers an index left over from a longer list after the known spells
            // shrank.
            if (_spellCycleIndex < 0 || _spellCycleIndex >= known.Count) return false;
            return FefEitrCasting.Step(_player, known[_spellCycleIndex].Id);
        }
        /// <summary>The real D-pad-Up route, forced: select a levelled spell and step it.</summary>
        internal bool DebugWheelStep(out FairyAbility last)
        {
            // last must be set before any return because it is an out parameter.
            last = FairyAbility.Druidcraft;
            List<FairySpellDef> known = KnownSpells();
            // The first spell with a level above zero is chosen; cantrips report level 0, as
            // WheelLevelLine shows.
            var lvl = known.FindIndex(d => SpellAccess.SpellLevel(d.Id) > 0);
            if (lvl < 0) return false;
            _spellCycleIndex = lvl;
            last = known[lvl].Id;
            return WheelStepSelected();
        }
        /// <summary>The wheel's clock readout (stepping test asserts progression through it).</summary>
        internal static string WheelLevelLine(Player p, FairyAbility a)
        {
            // A level of 0 reads "Cantrip"; otherwise the line is "Level N spell", and Eitr users
            // also see the chosen cast level as an ordinal and its Eitr cost.
            int max = SpellAccess.SpellLevel(a);
            if (max == 0) return "Cantrip";
            string line = "Level " + max + " spell";
            if (p != null && FefEitrCasting.Uses(p))
            {
                int lvl = FefEitrCasting.ChosenLevel(p, a);
                line += "   -   cast at " + FifthEd.Ordinal(lvl) + " (" + FefEitrCasting.Cost(lvl) + " Eitr)";
            }
            return line;
        }
        private void DrawSpellWheel(List<FairySpellDef> known)
        {
            // The styles are static and built once on the first draw, since GUI.skin is only
            // usable while GUI code is running.
            if (s_wheelLabel == null)
            {
                s_wheelLabel = new GUIStyle(GUI.skin.label) { fontSize = 20, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
                s_wheelLabel.normal.textColor = Color.yellow;
                s_wheelTitle = new GUIStyle(GUI.skin.label) { fontSize = 15, alignment = TextAnchor.MiddleCenter };
                s_wheelTitle.normal.textColor = new Color(0.85f, 0.85f, 0.85f);
            }
            int n = known.Count;
            // PushGui returns the previous GUI matrix and the screen size to draw in; that matrix
            // is restored at the end of the method.
            Matrix4x4 saved = FefAccessibility.PushGui(out float sw, out float sh);
            var c = new Vector2(sw / 2f, sh / 2f);
            // The radius grows 9 px per spell from 120, clamped between 160 and 38 percent of the
            // shorter screen side. Eight spells give 192.
            float radius = Mathf.Clamp(120f + n * 9f, 160f, Mathf.Min(sh, sw) * 0.38f);
            // Icon size is three quarters of the arc per slot, clamped to 36 to 72. Eight spells
            // at radius 192 give about 113, so 72.
            float iconSize = Mathf.Clamp(radius * 2f * Mathf.PI / Mathf.Max(n, 1) * 0.75f, 36f, 72f);
            // dark backdrop, icons around the rim
            Color prevColor = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.55f);
            // The backdrop is a square covering the ring plus one icon width on each side.
            GUI.DrawTexture(new Rect(c.x - radius - iconSize, c.y - radius - iconSize, (radius + iconSize) * 2f, (radius + iconSize) * 2f), Texture2D.whiteTexture);
            GUI.color = prevColor;
            for (int i = 0; i < n; i++)
            {
                // Despite its name, deg holds radians.
                float deg = i * 360f / n * Mathf.Deg2Rad;
                // x uses Sin and y uses minus Cos because GUI y grows downward, so slot 0 sits at
                // the top and slots run clockwise, matching WheelAim.
                var off = new Vector2(Mathf.Sin(deg), -Mathf.Cos(deg)) * radius;
                var center = c + off;
                bool sel = i == _spellCycleIndex;
                // The selected icon is drawn 1.3 times larger; the others get 70 percent alpha,
                // and GUI.color is reset after each icon.
                float s = sel ? iconSize * 1.3f : iconSize;
                var rect = new Rect(center.x - s / 2f, center.y - s / 2f, s, s);
                Sprite sp = IconSpriteFor(known[i].IconName);
                if (!sel)
                    GUI.color = new Color(1f, 1f, 1f, 0.7f);
                if (sp != null && sp.texture != null)
                {
                    // real icon pixels cropped from the atlas sprite
                    Texture2D tex = sp.texture;
                    // textureRect is in pixels; dividing by the texture size gives 0 to 1
                    // coordinates, so only this sprite's region of the atlas is drawn.
                    var tc = new Rect(sp.textureRect.x / tex.width, sp.textureRect.y / tex.height,
                        sp.textureRect.width / tex.width, sp.textureRect.height / tex.height);
                    GUI.DrawTextureWithTexCoords(rect, tex, tc);
                }
                else
                    // no sprite: a clearly-placeholder "?" box so a missing icon is visible, not silent
                    GUI.Box(rect, "?");
                GUI.color = prevColor;
            }
            // selected spell name + (if a Fef spellcaster) the chosen level and its Eitr cost
            if (_spellCycleIndex >= 0 && _spellCycleIndex < n)
            {
                var def = known[_spellCycleIndex];
                GUI.Label(new Rect(c.x - 200f, c.y - 30f, 400f, 30f), FefLoc.L(Localization.instance.Localize(def.DisplayNameToken)), s_wheelLabel);
                GUI.Label(new Rect(c.x - 250f, c.y + 2f, 500f, 24f), FefLoc.L(WheelLevelLine(_player, def.Id)), s_wheelTitle);
            }
            // The D-pad hint appears only for Eitr users, the same condition WheelLevelLine uses
            // for the level readout.
            bool eitr = FefEitrCasting.Uses(_player);
            GUI.Label(new Rect(c.x - 300f, c.y + radius + iconSize * 0.8f, 600f, 24f),
                FefLoc.L("Right stick: aim    " + FairyPad.Describe(FairyPad.CastSpell) + ": cast    " + (eitr ? "D-pad Up: cast level    " : "") + "B: close"), s_wheelTitle);
            GUI.matrix = saved;
        }
        private static string CrLabel(FefSummons.SummonOption o)
        {
            return "CR " + o.Cr;
        }
        // a free cast in progress or a debug free cast skips the slot cost on the pick
        private bool PickerCastFree()
        {
            // Either flag makes the pick free, but only a free cast in progress sets
            // LastCastSpent.
            bool free = FreeCastInProgress || DebugFreeCast;
            if (FreeCastInProgress) LastCastSpent = true; // real cast, already sponsored
            return free;
        }

        private bool SpendDeferred(FairyAbility a, bool free)
        {
            // When free is true, the short-circuit means Spend is never called.
            return free || Spend(a);
        }

        // the Eitr slot a summon spell is cast at (the chosen level; base used by tabletop tests)
        private int CastLevelOr(int baseLevel)
        {
            // A positive current cast level wins; otherwise the caller's base level is used.
            return FifthEd.CurrentCastLevel > 0 ? FifthEd.CurrentCastLevel : baseLevel;
        }

        private void FinishConjure(FairyAbility a, List<Character> made, string what)
        {
            // With nothing spawned, AfterCast, LastConjureTime and the journal entry are all
            // skipped.
            if (made.Count == 0) { Say("Nothing answers the call."); return; }
            LastConjureTime = Time.time;
            AfterCast(a, false);
            // One creature reads "A wolf answers your call!"; more read, for example, "8 creatures
            // answer your call!".
            Say(made.Count > 1 ? made.Count + " " + what + " answer your call!" : "A " + what + " answers your call!");
            FairyJournal.Log(_player, "Cast " + FefRitual.SpellName(a));
        }

        // 2014 Conjure-spell casting time: the spell is channelled in place before
        // anything answers. Instant casts conjure right away.
        private void ConjureAfterChannel(FairyAbility a, string what, bool instant, System.Action done)
        {
            // done runs right away when instant or when Begin returns false; otherwise it is
            // handed to FefConjureCast.Begin.
            if (instant || !FefConjureCast.Begin(_player, a, what, done)) done();
        }
        private void OpenConjureTable(FairyAbility a, string title, List<FefSummons.SummonOption> options, int baseLevel, int doubleAt)
        {
            // instant and free are captured when the picker opens, so the pick uses the flags as
            // they were at that moment.
            bool instant = DebugFreeCast;   // debug free casts are instant: skip the channel
            bool free = PickerCastFree();   // channel first, THEN spend the slot on the pick
            FefPicker.Open(title,
                "Choose what answers your call. Lower-CR creatures come in bigger groups " +
                "(2014 rules: 8 x CR 1/4, 4 x CR 1/2, 2 x CR 1, 1 x CR 2). They obey you " +
                "while you concentrate, up to 1 hour.",
                options.Select(o => new FefPicker.Option
                {
                    Label = o.Name,
                    Caption = CountForLabel(o) + " x " + CrLabel(o),
                    Icon = FefSummons.IconFor(o),
                    OnPick = () => ConjureAfterChannel(a, o.Name, instant, () =>
                    {
                        if (!SpendDeferred(a, free)) return;
                        int groundLevel = CastLevelOr(baseLevel);
                        // If CountForCr gives 4 and the cast level is 5 with doubleAt 5, mult is 2
                        // and 8 creatures spawn; at level 4, 4 spawn.
                        int mult = groundLevel >= doubleAt ? 2 : 1;
                        int count = FefSummons.CountForCr(o.CrV) * mult;
                        // The 3600 s lifetime matches the hour stated in the picker text.
                        var made = FefSummons.Spawn(_player, o.Prefab, count, "conjured", a, 3600f, 1f);
                        FinishConjure(a, made, count > 1 ? "creatures" : o.Name);
                    }),
                }).ToList(), null);
        }
        private static string CountForLabel(FefSummons.SummonOption o)
        {
            // The caption shows the base count for the CR, without the level doubling.
            return FefSummons.CountForCr(o.CrV).ToString();
        }
        private void CastConjureAnimals()
        {
            // Casting again while any creature from this spell exists dismisses them and ends
            // concentration instead of opening the picker.
            if (FefSummons.AnyForSpell(_player, FairyAbility.ConjureAnimals))
            {
                FefSummons.EndSpell(_player, FairyAbility.ConjureAnimals);
                EndConcentration(false);
                Say("Your conjured beasts fade away.");
                return;
            }
            // The base level is 3 and the count doubles from level 5.
            OpenConjureTable(FairyAbility.ConjureAnimals, "Conjure Animals", FefSummons.Beasts(2f), 3, 5);
        }
        private void CastConjureMinorElementals()
        {
            if (FefSummons.AnyForSpell(_player, FairyAbility.ConjureMinorElementals))
            {
                FefSummons.EndSpell(_player, FairyAbility.ConjureMinorElementals);
                EndConcentration(false);
                Say("Your elementals return to their planes.");
                return;
            }
            // The base level is 4 and the count doubles from level 6.
            OpenConjureTable(FairyAbility.ConjureMinorElementals, "Conjure Minor Elementals", FefSummons.Elementals(0f, 2f), 4, 6);
        }
        private void CastConjureElemental()
        {
            if (FefSummons.AnyForSpell(_player, FairyAbility.ConjureElemental))
            {
                // Only this player's non-hostile conjured creatures from this spell are removed;
                // hostile ones remain.
                foreach (Character m in FefSummons.Mine(_player, "conjured"))
                    if (FefSummons.SpellOf(m) == FairyAbility.ConjureElemental && !FefSummons.IsHostile(m))
                        FefSummons.Remove(m, true);
                EndConcentration(false);
                Say("Your elemental returns to its plane.");
                return;
            }
            bool instant = DebugFreeCast;
            bool free = PickerCastFree();
            FefPicker.Open("Conjure Elemental",
                "Call one elemental of CR 5 or lower. It obeys you while you concentrate, up to 1 hour. If your concentration breaks, it turns on you!",
                FefSummons.Elementals(0f, 6f).Where(o => o.CrV > 2f).Select(o => new FefPicker.Option
                {
                    Label = o.Name,
                    Caption = CrLabel(o),
                    Icon = FefSummons.IconFor(o),
                    OnPick = () => ConjureAfterChannel(FairyAbility.ConjureElemental, o.Name, instant, () =>
                    {
                        if (!SpendDeferred(FairyAbility.ConjureElemental, free)) return;
                        // Exactly one elemental spawns; there is no level multiplier.
                        var made = FefSummons.Spawn(_player, o.Prefab, 1, "conjured", FairyAbility.ConjureElemental, 3600f, 1f);
                        FinishConjure(FairyAbility.ConjureElemental, made, o.Name);
                    }),
                }).ToList(), null);
        }

        // ---------- Planar Binding (coin + Eitr) ----------
        private void CastPlanarBinding()
        {
            Character target = FindNearestInCone(20f, 25f, false);
            if (target == null) { Say("$fairy_spell_no_target"); return; }
            FefMonsterDef def = FefBestiary.Of(target);
            string kind = def != null ? def.Kind.ToLowerInvariant() : "";
            // kind is lowercased and matched by case-sensitive substring, so only lowercase
            // BindableTypes entries can ever match.
            if (def == null || !BindableTypes.Any(bt => kind.Contains(bt)))
            { Say("Only elementals, fey, fiends and celestials can be bound."); return; }
            if (target.IsBoss())
            { Say("That creature is too powerful to bind."); return; }
            if (FefSummons.OwnerOf(target) == _player.GetPlayerID() && FefSummons.KindOf(target) == "bound")
            { Say("It already serves you."); return; }
            // This player's own non-hostile conjured creature skips the saving throw below.
            bool tamedAlly = FefSummons.OwnerOf(target) == _player.GetPlayerID()
                && FefSummons.KindOf(target) == "conjured" && !FefSummons.IsHostile(target);
            // Spend comes after every validation but before the save, so a resisted binding has
            // already called Spend.
            if (!Spend(FairyAbility.PlanarBinding)) return;

            int dc = FifthEd.SpellSaveDC(_player);
            // resistCha is CR divided by 3, rounded down: CR 2 gives 0, CR 5 gives 1, CR 9 gives
            // 3.
            int resistCha = Mathf.FloorToInt(FefSrdItems.CrValue(def.Cr) / 3f); // abominations CR 5: +1
            // A positive TestForceRoll replaces the roll; otherwise Random.Range with int
            // arguments excludes 21, giving 1 to 20.
            int coin = FefSummons.TestForceRoll > 0 ? FefSummons.TestForceRoll : UnityEngine.Random.Range(1, 21);
            // A tie goes to the creature: against DC 14, a roll of 13 plus 1 resists.
            if (!tamedAlly && coin + resistCha >= dc)
            {
                Say(def.Name + " resists your binding (Charisma save " + (coin + resistCha) + " vs DC " + dc + ").");
                FairySpellFx.Flash(target.GetCenterPoint(), new Color(1f, 0.5f, 0.4f), 3f, 0.6f);
                return;
            }
            // lower slot: 1 in-game day (1800 s); 6th level or higher: 10 days
            int groundLevel = CastLevelOr(5);
            // Below level 6 the binding lasts 1800 s; level 6 or higher lasts 18000 s.
            float bindSeconds = groundLevel >= 6 ? 1800f * 10f : 1800f;
            FefSummons.Bind(_player, target, bindSeconds);
            FairySpellFx.Flash(target.GetCenterPoint(), new Color(0.9f, 0.8f, 1f), 5f, 1f);
            Say(def.Name + " is bound to your service for " + (groundLevel >= 6 ? "10 days" : "a day") + "!");
            FairyJournal.Log(_player, "Bound a " + def.Name + " with Planar Binding");
        }

        // ---------- Cantrips (projectile family; each starts a 4 s cantrip cooldown) ----------
        private void CastFireBolt()
        {
            // The cooldown check comes first; if it fails, nothing fires and no message is shown.
            if (!TryStartCantripCooldown(FairyAbility.FireBolt, 4f)) return;
            FireSpellProjectile(25f, 1.2f, 0.35f, 0.3f, new Color(1f, 0.4f, 0.05f),
                new HitData.DamageTypes { m_fire = 20f * LevelScale() }, null, 0f, 1f, "firebolt");
            _player.Message(MessageHud.MessageType.Center, FefLoc.L("$fairy_spell_firebolt_cast"));
        }
        private void CastRayOfFrost()
        {
            if (!TryStartCantripCooldown(FairyAbility.RayOfFrost, 4f)) return;
            float range = 30f;
            float speed = 0.8f;
            float duration = 0.3f;
            float radius = 0.25f;
            Color color = new Color(0.55f, 0.85f, 1f);
            HitData.DamageTypes dmg = new HitData.DamageTypes { m_frost = 15f * LevelScale() };
            // the 2014 cantrip slows each target it strikes
            System.Action<Character> slow = target => target.GetSEMan()?.AddStatusEffect(FrostSlowHash, false, 0, 0f, -1);
            FireSpellProjectile(range, speed, duration, radius, color, dmg, slow, 0f, 1f, "rayoffrost");
            _player.Message(MessageHud.MessageType.Center, FefLoc.L("$fairy_spell_rayoffrost_cast"));
        }
        private void CastEldritchBlast()
        {
            if (!TryStartCantripCooldown(FairyAbility.EldritchBlast, 4f)) return;
            FireSpellProjectile(30f, 0.8f, 0.3f, 0.25f, new Color(0.6f, 0.2f, 0.85f),
                new HitData.DamageTypes { m_blunt = 20f * LevelScale() }, target => { PushAwayFromCaster(target, 25f, 7f); }, 200f, 3f, "eldritchblast");
            _player.Message(MessageHud.MessageType.Center, FefLoc.L("$fairy_spell_eldritchblast_cast"));
        }
        private void CastThornWhip()
        {
            // Thorn whip is 2014: a cantrip-range lash that DRAGS the creature toward you
            // (a negative push away from the caster).
            if (!TryStartCantripCooldown(FairyAbility.BrambleLash, 4f)) return;
            FireSpellProjectile(25f, 0.8f, 0.35f, 0.3f, new Color(0.45f, 0.65f, 0.25f),
                new HitData.DamageTypes { m_pierce = 12f * LevelScale() },
                target => { PushAwayFromCaster(target, -25f, 7f); }, 0f, 1f, "thornwhip");
            _player.Message(MessageHud.MessageType.Center, FefLoc.L("$fairy_spell_thornwhip_cast"));
        }
    }
}
