/*
 * Decides which spells the player knows and which appear in the picker, sends a chosen ability to
 * its cast handler, and checks every cast through TrySpend for components, rituals, cooldown and
 * spell slots. Most handlers call TrySpend first and act only if it returns true. Timed buffs
 * store an expiry time in a field that is compared against Time.time. Charm swaps a creature's
 * faction and saves the original, and a throttled cleanup restores it. CastFromItem and DebugCast
 * set a flag around CastByAbility that makes TrySpend succeed without spending. The HUD reads a
 * copy of the picker roster that is refreshed every half second.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    public partial class FairyTraits : MonoBehaviour
    {
        // Generous per-cast cooldowns (seconds). Cantrips ~3-4 s; leveled
        // spells scale by level. The "free" spell is no longer totally free -
        // each spell has a cooldown so none is spammable.
        private static float SpellCooldownBase(FairyAbility a)
        {
            // Returns the base cooldown for each listed ability. Unlisted abilities fall to the
            // default, where the time grows with spell level: level 2 gives 5 + 5*2 = 15 s, and
            // level 0 or below gives 3 s.
            switch (a)
            {
                // Cantrips
                case FairyAbility.FireBolt:
                case FairyAbility.RayOfFrost:
                case FairyAbility.SacredFlame:
                case FairyAbility.ShockingGrasp:
                case FairyAbility.ChillTouch:
                case FairyAbility.RimeTouch:
                case FairyAbility.WildClaws:
                case FairyAbility.DeathKnell:
                case FairyAbility.ProduceFlame:
                    return 3f;
                case FairyAbility.PoisonSpray:
                    return 2.5f;
                case FairyAbility.EldritchBlast:
                    return 3.5f;
                case FairyAbility.BrambleLash:
                    return 3.5f;
                case FairyAbility.RadiantBurst:
                case FairyAbility.AcidSplash:
                    return 4f;
                case FairyAbility.ShapeSoil:
                    return 1.5f;
                case FairyAbility.Prestidigitation:
                    return 2f;
                case FairyAbility.MinorIllusion:
                    return 2f;
                case FairyAbility.Druidcraft:
                    return 5f;
                case FairyAbility.DancingLights:
                    return 5f;
                case FairyAbility.Shillelagh:   // free, but its buff lingers - keep a beat between casts
                    return 10f;
                case FairyAbility.BladeGuard:   // timed self-buff like the others
                    return 12f;
                // Lv1
                case FairyAbility.Mending:
                    return 20f;
                case FairyAbility.HealingWord:
                    return 4f;
                case FairyAbility.CureWounds:
                    return 6f;
                case FairyAbility.MagicMissile:
                case FairyAbility.BurningHands:
                case FairyAbility.IceKnife:
                case FairyAbility.GuidingBolt:
                    return 6f;
                case FairyAbility.Thunderwave:
                case FairyAbility.FaerieFire:
                    return 8f;
                case FairyAbility.ThunderStrike:
                case FairyAbility.Hex:
                    return 10f;
                case FairyAbility.Shield:
                    return 12f;
                case FairyAbility.CharmPerson:
                    return 15f;
                case FairyAbility.Bless:
                    return 20f;
                // Lv2
                case FairyAbility.Jump:
                case FairyAbility.FeatherFall:
                    return 5f;
                case FairyAbility.Longstrider:
                    return 10f;
                case FairyAbility.MageArmor:
                    return 10f;
                case FairyAbility.ExpeditiousRetreat:
                    return 20f;
                case FairyAbility.SpeakWithAnimals:
                    return 20f;
                case FairyAbility.Goodberry:
                    return 30f;
                case FairyAbility.EnlargeReduce:
                    return 3f;
                case FairyAbility.MistyStep:
                    return 5f;
                case FairyAbility.ScorchingRay:
                    return 10f;
                case FairyAbility.Shatter:
                    return 10f;
                case FairyAbility.LesserRestoration:
                    return 10f;
                case FairyAbility.HoldPerson:
                    return 15f;
                case FairyAbility.Moonbeam:
                    return 20f;
                case FairyAbility.Invisibility:
                    return 20f;
                case FairyAbility.PassWithoutTrace:
                    return 20f;
                case FairyAbility.Blur:
                    return 30f;
                case FairyAbility.SpiritualWeapon:
                    return 30f;
                // Lv3
                case FairyAbility.Aid:
                    return 30f;
                case FairyAbility.Fireball:
                case FairyAbility.LightningBolt:
                case FairyAbility.MassHealingWord:
                    return 15f;
                case FairyAbility.Haste:
                    return 30f;
                case FairyAbility.Fly:
                    return 30f;
                case FairyAbility.SpiritGuardians:
                    return 30f;
                case FairyAbility.CallLightning:
                    return 30f;
                case FairyAbility.IceStorm:
                    return 20f;
                case FairyAbility.GreaterInvisibility:
                    return 45f;
                // Lv4
                case FairyAbility.Stoneskin:
                    return 60f;
                case FairyAbility.ConeOfCold:
                case FairyAbility.FlameStrike:
                case FairyAbility.MassCureWounds:
                    return 25f;
                // Lv5
                case FairyAbility.ChainLightning:
                case FairyAbility.Sunbeam:
                case FairyAbility.HealSpell:
                    return 30f;
                // Reached by every ability without its own case, including spells cast through
                // CastExtraSpell.
                default:
                    int lv = SpellAccess.SpellLevel(a);
                    return lv > 0 ? 5f + 5f * lv : 3f;
            }
        }

        /// <summary>
        /// Returns true only when the player has an active WildShapeVisual and BeastSpells does not
        /// allow casting in that form. A null player, a missing component or an inactive one all
        /// allow casting.
        /// </summary>
        public static bool WildShapeBlocksCasting(Player p)
        {
            if (p == null) return false;
            WildShapeVisual w = p.GetComponent<WildShapeVisual>();
            if (w == null || !w.Active) return false;
            if (FefClassFeatures20.BeastSpells(p)) return false;
            // The warning is shown only when the checked player is the local one.
            if (p == Player.m_localPlayer)
                p.Message(MessageHud.MessageType.Center, FefLoc.L("You can't cast spells while wild shaped."));
            return true;
        }

        /// <summary>
        /// Charms by moving the target into the Players faction until the stored expiry time, which
        /// CleanupCharmedTargets later checks.
        /// </summary>
        private void CharmTarget(Character target, float duration)
        {
            // The faction is saved only on the first charm. Recharming a target that is already a
            // Player would otherwise record Players as its original faction, and it would never be
            // restored.
            if (!_charmedOriginalFaction.ContainsKey(target))
                _charmedOriginalFaction[target] = target.m_faction;
            target.m_faction = Character.Faction.Players;
            // A recast replaces the expiry time rather than adding to it, so it renews the charm
            // from now.
            _charmedExpiresAt[target] = Time.time + duration;
        }

        /// <summary>Re-enables any renderers hidden by an earlier fade and puts the player in
        /// ghost mode while Invisibility is active.</summary>
        private void ApplyInvisibilityFade()
        {
            // Reads the state once so the ghost-mode toggle below uses the same value as the rest
            // of this call.
            bool invisible = InvisibleActive;
            // Any renderers listed from an earlier fade are turned back on and the list is
            // cleared, so the visual now comes from ghost mode alone.
            if (_invisibilityHiddenRenderers.Count > 0)
            {
                foreach (var r in _invisibilityHiddenRenderers)
                    if (r != null) r.enabled = true;
                _invisibilityHiddenRenderers.Clear();
            }
            // Runs each time MaintainActiveSpellEffects runs, so ghost mode turns off by itself
            // once Invisibility is no longer active.
            _player.SetGhostMode(invisible);
        }

        /// <summary>Attacking ends Invisibility early; Greater Invisibility is not broken.</summary>
        public void BreakInvisibilityOnAttack()
        {
            if (!InvisibleActive) return;
            // Greater Invisibility is checked after the basic flag, so attacking while it is
            // active leaves both timers alone.
            if (GreaterInvisibilityActive) return;
            // Setting the expiry to zero puts the timer that CastInvisibility set in the past.
            _invisibleExpiresAt = 0f;
            _player.Message(MessageHud.MessageType.Center, FefLoc.L("$fairy_spell_invisibility_broken"));
        }

        /// <summary>Strips the cosmetic outline from this player.</summary>
        private static void ClearSelfCosmeticOutline(FairyTraits self)
        {
            FairyVfx.ClearOutline(self._player);
        }

        /// <summary>
        /// Scales spell strength by player level at 6% per level above 1, so level 1 gives 1.0 and
        /// level 11 gives 1.6, then multiplies by SpellScale. When FefCantripTiers reports a
        /// positive tier for the current cast, that tier replaces the level curve.
        /// </summary>
        private float LevelScale()
        {
            int level = PlayerLevel.Level(_player);
            float tier = FefCantripTiers.ForCurrentCast(_player);
            if (tier > 0f) return tier * FifthEd.SpellScale(_player);
            return (1f + (level - 1) * 0.06f) * FifthEd.SpellScale(_player);
        }

        /// <summary>
        /// Builds the picker list: the full known list minus spells already placed on the hotbar.
        /// When the hotbar is off or the player is null, it returns the full list unchanged.
        /// </summary>
        private List<FairySpellDef> KnownSpells()
        {
            List<FairySpellDef> all = AllKnownSpells();
            if (_player == null || !FefHotbar.On) return all;
            HashSet<FairyAbility> onBar = FefHotbar.SpellsOnBar(_player);
            // A Warlock whose hotbar layout holds the "C1" entry counts Eldritch Blast as on the
            // bar, so it drops out of the picker.
            if (WarlockBlast(_player) && new List<string>(FefHotbar.Layout(_player)).Contains("C1"))
                onBar.Add(FairyAbility.EldritchBlast);
            // With nothing on the bar the full list is returned. AllKnownSpells has already
            // brought the index into range for that list.
            if (onBar.Count == 0) return all;
            // Spells already on the hotbar drop out of the picker.
            List<FairySpellDef> rest = new List<FairySpellDef>();
            foreach (FairySpellDef d in all) if (!onBar.Contains(d.Id)) rest.Add(d);
            // Filtering can shrink the list below the saved index. The index then goes back to the
            // first spell, or to -1 when nothing is left.
            if (_spellCycleIndex >= rest.Count) _spellCycleIndex = rest.Count > 0 ? 0 : -1;
            return rest;
        }

        /// <summary>The picker roster, cached for 0.5 s - the HUD reads it, casting
        /// modes use the fresh list.</summary>
        private List<FairySpellDef> HudKnownSpells()
        {
            // Rebuilds at most once every 0.5 s of unscaled time, so the timing holds even when
            // the game's time scale is slowed or paused. The result can lag behind the hotbar by
            // that much.
            if (_hudKnown == null || Time.unscaledTime >= _hudKnownUntil)
            {
                _hudKnown = KnownSpells();
                _hudKnownUntil = Time.unscaledTime + 0.5f;
            }
            return _hudKnown;
        }

        public static bool WarlockBlast(Player p)
        {
            return p != null && PlayerClass.Get(p) == "Warlock";
        }

        /// <summary>
        /// Builds the full roster from FairySpellDefs.All. It then caps the list in beginner mode
        /// and sorts it by spell level, localized name and original order. As a side effect it can
        /// reset the picker index.
        /// </summary>
        private List<FairySpellDef> AllKnownSpells()
        {
            List<FairySpellDef> known = new List<FairySpellDef>();
            // Spell preparation narrows the in-cycle list to the prepared set (gated spells
            // still need to be prepared).
            HashSet<FairyAbility> ready = FefSpellPrep.Active(_player) ? FefSpellPrep.ReadySet(_player) : null;
            int lvl = PlayerLevel.Level(_player);
            SpellAccess.UnlockCtx ctx = SpellAccess.UnlockCtx.For(_player);
            foreach (FairySpellDef d in FairySpellDefs.All)
            {
                // Warlocks always know Eldritch Blast.
                if (d.Id == FairyAbility.EldritchBlast && PlayerClass.Get(_player) == "Warlock")
                {
                    known.Add(d);
                    continue;
                }
                if (!SpellAccess.InCycle(_player, d.Id, lvl, ctx)) continue;
                // Only spells that FefSpellPrep marks as gated must be in the prepared set. Other
                // spells pass whether or not they were prepared.
                if (ready != null && !ready.Contains(d.Id)
                    && FefSpellPrep.Gated(_player, d.Id)) continue;
                known.Add(d);
            }

            // The beginner cap applies only when preparation is off. When preparation is on, the
            // prepared set is already the limit.
            if (FairyBeginnerMode.On(_player) && ready == null)
            {
                int allowed = FairyBeginnerMode.Allowance(_player);
                if (known.Count > allowed)
                {
                    // Keeps the lowest-level spells, with ties broken by list position, then puts
                    // them back in list order. For example, an allowance of 2 with levels [1, 0,
                    // 2, 0] keeps the two level-0 spells.
                    known = known
                        .Select((d, i) => new { d, i })
                        .OrderBy(x => SpellAccess.SpellLevel(x.d.Id))
                        .ThenBy(x => x.i)
                        .Take(allowed)
                        .OrderBy(x => x.i)
                        .Select(x => x.d)
                        .ToList();
                }
            }

            // Sorts by spell level, then by localized name ignoring case, with the original
            // position as the final tiebreak so equal names keep a fixed order between calls.
            known = known
                .Select((d, i) => new { d, i })
                .OrderBy(x => SpellAccess.SpellLevel(x.d.Id))
                .ThenBy(x => SortName(x.d), StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.i)
                .Select(x => x.d)
                .ToList();
            // Resets an out-of-range index to 0 even when the list is empty, so callers must still
            // check Count before indexing.
            if (_spellCycleIndex >= known.Count) _spellCycleIndex = 0;
            return known;
        }

        // Display name never changes at runtime; cache it once it has been localized.
        private static string SortName(FairySpellDef d)
        {
            // Looks up the cached name first, so each spell is localized successfully at most
            // once.
            string name;
            if (s_sortNames.TryGetValue(d.Id, out name)) return name;
            name = Localization.instance != null
                ? Localization.instance.Localize(d.DisplayNameToken) : null;
            // If there is no Localization instance, the result is empty, or it starts with "[",
            // the enum name is used and nothing is cached. A later call then tries to localize
            // again.
            if (string.IsNullOrEmpty(name) || name.StartsWith("[")) return d.Id.ToString();
            s_sortNames[d.Id] = name;
            return name;
        }

        private void CycleSpell()
        {
            List<FairySpellDef> known = KnownSpells();
            // With no spells, the index is left as it is.
            if (known.Count == 0) return;
            // Wraps forward, past spells the player skipped; with 3 spells index 2 goes to 0.
            _spellCycleIndex = FefFeedback2.Step(_player, known, _spellCycleIndex, 1);
        }

        private void CycleSpellBack()
        {
            List<FairySpellDef> known = KnownSpells();
            if (known.Count == 0) return;
            // Wraps backward, past skipped spells: with 3 spells index 0 goes to 2.
            _spellCycleIndex = FefFeedback2.Step(_player, known, _spellCycleIndex, -1);
        }

        private void CastSelectedSpell()
        {
            List<FairySpellDef> known = KnownSpells();
            // The -1 that an empty list leaves behind is raised to 0 before the bounds check, so
            // the first spell is cast once one exists.
            if (_spellCycleIndex < 0) _spellCycleIndex = 0;
            if (known.Count == 0 || _spellCycleIndex >= known.Count) return;

            FairySpellDef chosen = known[_spellCycleIndex];
            CastByAbility(chosen.Id);
        }

        /// <summary>
        /// Counts the full known list, including spells placed on the hotbar, unlike
        /// PickerSpellsForTest.
        /// </summary>
        public int KnownSpellCountForTest
        {
            get { return AllKnownSpells().Count; }
        }

        public List<FairySpellDef> PickerSpellsForTest()
        {
            return KnownSpells();
        }

        /// <summary>Test/debug only: wipe per-spell cooldowns, allow one cast, and attempt it.
        /// Unused by normal gameplay.</summary>
        public void DebugCast(FairyAbility ability)
        {
            // Clears the cooldown and the spent marker first, so the cast cannot be refused for
            // either reason.
            _cantripReadyAt.Remove(ability);
            _spent.Remove(ability);
            // The flag makes TrySpend return true straight away. The finally block clears it even
            // if the handler throws, so later casts are not left free.
            DebugFreeCast = true;
            try { CastByAbility(ability); }
            finally { DebugFreeCast = false; }
        }
        /// <summary>
        /// Only DebugCast sets this, and only for the length of one CastByAbility call.
        /// </summary>
        public bool DebugFreeCast { get; private set; }

        /// <summary>True while an item-triggered cast is firing. TrySpend short-circuits
        /// then: items cast for free. Set by CastFromItem only.</summary>
        public bool FreeCastInProgress { get; private set; }

        /// <summary>Whether the last item-triggered cast spent a spell resource.</summary>
        public bool LastCastSpent { get; internal set; }

        /// <summary>Item-triggered cast entry: same handlers as a normal cast, but free.
        /// Returns whether the cast spent a spell resource.</summary>
        public bool CastFromItem(FairyAbility ability)
        {
            // The flag is set around the call so TrySpend returns true without spending. The
            // finally block clears it even if the cast throws.
            FreeCastInProgress = true;
            // Reset before the cast so a value left from an earlier item cast is not returned.
            LastCastSpent = false;
            try { CastByAbility(ability); }
            finally { FreeCastInProgress = false; }
            return LastCastSpent;
        }

        /// <summary>Casts the given ability directly, without going through the picker.</summary>
        public void CastAbilityDirect(FairyAbility ability)
        {
            CastByAbility(ability);
        }

        /// <summary>Central name-keyed cast dispatch.
        /// Items call this through CastFromItem; the picker goes through CastSelectedSpell.</summary>
        internal void CastByAbility(FairyAbility ability)
        {
            // Checked before dispatch, so wild shape blocks picker, direct, item and debug casts
            // alike.
            if (WildShapeBlocksCasting(_player)) return;
            switch (ability)
            {
                case FairyAbility.FireBolt: CastFireBolt(); break;
                case FairyAbility.RayOfFrost: CastRayOfFrost(); break;
                case FairyAbility.PoisonSpray: CastPoisonSpray(); break;
                case FairyAbility.Mending: CastMending(); break;
                case FairyAbility.ShapeSoil: CastMoldEarth(); break;
                case FairyAbility.Prestidigitation: CastPrestidigitation(); break;
                case FairyAbility.DancingLights: CastDancingLights(); break;
                case FairyAbility.MinorIllusion: CastMinorIllusion(); break;
                case FairyAbility.BladeGuard: CastBladeWard(); break;
                // A Warlock's picker or direct cast is passed to the class keys. Item and debug
                // casts, and players without a FairyClassState component, fall through to
                // CastEldritchBlast.
                case FairyAbility.EldritchBlast:
                    // Warlock: a direct cast goes through the class keys instead.
                    if (WarlockBlast(_player) && !FreeCastInProgress && !DebugFreeCast)
                    {
                        var cs = GetComponent<FairyClassState>();
                        if (cs != null) { cs.TriggerClassKeys("Warlock", true, false); break; }
                    }
                    CastEldritchBlast(); break;
                case FairyAbility.BrambleLash: CastThornWhip(); break;
                case FairyAbility.MistyStep: CastMistyStep(); break;
                case FairyAbility.PassWithoutTrace: CastPassWithoutTrace(); break;
                case FairyAbility.SpeakWithAnimals: CastSpeakWithAnimals(); break;
                case FairyAbility.Invisibility: CastInvisibility(); break;
                case FairyAbility.MageArmor: CastMageArmor(); break;
                case FairyAbility.Jump: CastJumpSpell(); break;
                case FairyAbility.ExpeditiousRetreat: CastExpeditiousRetreat(); break;
                case FairyAbility.Longstrider: CastLongstrider(); break;
                case FairyAbility.FeatherFall: CastFeatherFall(); break;
                case FairyAbility.CureWounds: CastCureWounds(); break;
                case FairyAbility.Goodberry: CastGoodberrySpell(); break;
                case FairyAbility.CharmPerson: CastCharmPerson(); break;
                case FairyAbility.Druidcraft: CastDruidcraft(); break;
                case FairyAbility.FaerieFire: CastFaerieFire(); break;
                case FairyAbility.EnlargeReduce:
                    // Shift held casts Reduce instead of Enlarge.
                    ToggleEnlarge(!FefKeys.Held(KeyCode.LeftShift)
                        && !FefKeys.Held(KeyCode.RightShift));
                    break;
                // Abilities without a case here go to CastExtraSpell.
                default: CastExtraSpell(ability); break;
            }
        }

        private void MaintainActiveSpellEffects()
        {
            // While Feather Fall or the jump landing window is active, the recorded peak height is
            // kept at the current height, so any fall measured from that peak starts from where
            // the player is now.
            if (Time.time < _featherFallExpiresAt || Time.time < JumpLandingSafeUntil)
                _player.m_maxAirAltitude = _player.transform.position.y;
            ApplyInvisibilityFade();
            // Runs after the invisibility update. The call returns early unless its 5-second
            // interval has passed.
            CleanupCharmedTargets();
            TickExtraSpells();
        }

        private void CleanupCharmedTargets()
        {
            // Throttled to once every 5 s, so a charm can last up to about 5 s past its expiry
            // time.
            if (Time.time < _charmCleanupNextAt) return;
            _charmCleanupNextAt = Time.time + 5f;
            // Expired keys are gathered first because the dictionary cannot be changed while it is
            // being enumerated.
            List<Character> expired = new List<Character>();
            foreach (KeyValuePair<Character, float> kv in _charmedExpiresAt)
            {
                // Destroyed characters compare equal to null in Unity and are removed without
                // restoring a faction.
                if (kv.Key == null || Time.time >= kv.Value)
                    expired.Add(kv.Key);
            }
            foreach (Character c in expired)
            {
                Character.Faction orig;
                // A faction is restored only when one was saved. Both dictionaries are then
                // cleared for the character either way.
                if (c != null && _charmedOriginalFaction.TryGetValue(c, out orig))
                    c.m_faction = orig;
                _charmedExpiresAt.Remove(c);
                _charmedOriginalFaction.Remove(c);
            }
        }

        /// <summary>True when the player can fly.</summary>
        public bool CanFly()
        {
            // Flight comes from race or class, and never works under heavy armour.
            return (Race.CanFlyRace(_player) || FairyClassAbilities.ClassGrantsFlight(_player))
                && !ArmourWeight.WearingHeavyArmour(_player);
        }

        // ---------- spell slot ("free" cantrip) plumbing ----------

        /// <summary>One cast = one spell resource. Free and debug casts always succeed.
        /// Otherwise costly components, cooldown and rituals are checked, then a spell slot
        /// is spent (possibly a higher one, which upcasts the spell).</summary>
        public bool TrySpend(FairyAbility ability, float eitrCost)
        {
            // The item and debug flags skip every check below, including cooldown, components and
            // slots.
            if (FreeCastInProgress || DebugFreeCast) return true;
            string componentBlock;
            // Costly components are checked first. If they are missing, the cast is refused with
            // the returned message before the cooldown is even looked at.
            if (!FefCostlyComponents.Check(_player, ability, out componentBlock))
            {
                _player.Message(MessageHud.MessageType.Center, FefLoc.L(componentBlock));
                return false;
            }
            // Finishing a ritual casts without a slot or cooldown check, but it still starts the
            // cooldown and uses up the components.
            if (FefRitual.Completing && FefRitual.IsRitual(ability))
            {
                StartSpellCooldown(ability);
                FefCostlyComponents.Consume(_player, ability);
                return true;
            }
            // When AltStep returns true the cast stops here, and no cooldown or slot is spent.
            if (FefEitrCasting.AltStep(_player, ability)) return false;
            // Still on cooldown: don't even attempt.
            if (!SpellReady(ability)) return false;
            if (FefMadness.Babbling(_player))
            {
                _player.Message(MessageHud.MessageType.Center,
                    FefLoc.L("You babble - the words of the spell won't come."));
                return false;
            }
            // A running ritual may take the cast over.
            if (FefRitual.TryTakeOver(_player, this, ability)) return false;

            int castLevel = SpellAccess.SpellLevel(ability);
            int usedLevel;
            // The slot used can be higher than the spell's level. For example, a 1st-level spell
            // paid for with a 3rd-level slot sets CurrentCastLevel to 3 and CurrentUpcast to 2,
            // which the handler that follows can read.
            if (FifthEd.TrySpendForSpell(_player, ability, castLevel, out usedLevel))
            {
                FifthEd.CurrentCastLevel = usedLevel;
                FifthEd.CurrentUpcast = Mathf.Max(0, usedLevel - castLevel);
                StartSpellCooldown(ability);
                FefCostlyComponents.Consume(_player, ability);
                // The upcast message is worded for Eitr casters or slot casters according to
                // UsesEitr.
                if (FifthEd.CurrentUpcast > 0)
                    _player.Message(MessageHud.MessageType.TopLeft, FefLoc.L(FifthEd.UsesEitr(_player)
                        ? "Cast at " + FifthEd.Ordinal(usedLevel) + " level"
                        : "Cast with a " + FifthEd.Ordinal(usedLevel) + "-level slot"));
                return true;
            }

            // Reached only when no slot or Eitr could pay. NoSlotMessage builds the text from the
            // spell's level.
            _player.Message(MessageHud.MessageType.Center, FefLoc.L(FifthEd.NoSlotMessage(_player, castLevel)));
            return false;
        }

        /// <summary>Refresh everything (called after rest / level-up as a long-rest proxy).</summary>
        public void OnLongRest(bool quiet = false)
        {
            // Only the spent set is cleared. Per-spell cooldowns in _cantripReadyAt keep running.
            _spent.Clear();
            if (!quiet)
                _player.Message(MessageHud.MessageType.Center, FefLoc.L("$fairy_magic_restored"));
        }

        /// <summary>
        /// Returns the full list, hotbar spells included. Like every AllKnownSpells call, it can
        /// reset an out-of-range picker index.
        /// </summary>
        public List<FairySpellDef> GetKnownSpellDefs() => AllKnownSpells();

        /// <summary>
        /// True whenever the ability is not in the spent set, which OnLongRest and DebugCast clear.
        /// </summary>
        public bool HasFreeCastAvailable(FairyAbility ability) => !_spent.Contains(ability);

        public float GetCantripCooldownRemaining(FairyAbility ability)
        {
            // An ability with no stored ready time reads as 0, so its remaining time clamps to 0.
            float t = _cantripReadyAt.TryGetValue(ability, out t) ? t : 0f;
            return Mathf.Max(0f, t - Time.time);
        }

        /// <summary>
        /// Gives the share of the cooldown still left. For example, 3 s remaining out of a 12 s
        /// total gives 0.25. With no recorded total it gives 0.
        /// </summary>
        public float GetCantripCooldownFraction(FairyAbility ability)
        {
            float remaining = GetCantripCooldownRemaining(ability);
            if (remaining <= 0f) return 0f;
            float total = _cantripCooldownTotal.TryGetValue(ability, out total) ? total : 0f;
            return total <= 0f ? 0f : Mathf.Clamp01(remaining / total);
        }

        // ---------- additions ----------
        private void CastMistyStep()
        {
            if (!TrySpend(FairyAbility.MistyStep, 15f)) return;
            // The jump distance grows with level. At level 6 with a SpellScale of 1, it is 8 * 1.3
            // = 10.4.
            TeleportSelfForward(8f * LevelScale(), "$fairy_spell_mistystep_cast");
        }

        private void CastPassWithoutTrace()
        {
            if (!TrySpend(FairyAbility.PassWithoutTrace, 20f)) return;
            float duration = 60f * LevelScale();
            // A recast sets the expiry from now, replacing any time left on the earlier cast.
            _passWithoutTraceExpiresAt = Time.time + duration;
            ApplyTimedBuffVisual(FairyAbility.PassWithoutTrace, duration);
            _player.Message(MessageHud.MessageType.Center, FefLoc.L("$fairy_spell_passwithouttrace_cast"));
        }

        private void CastSpeakWithAnimals()
        {
            // A set is used because a creature with several colliders would otherwise be charmed
            // once per collider.
            HashSet<Character> targets = new HashSet<Character>();
            foreach (Collider col in Physics.OverlapSphere(_player.transform.position, 12f))
            {
                Character c = col.GetComponentInParent<Character>();
                if (c == null || c == _player) continue;
                if (!Charmable(c, CreatureType.Beast)) continue;
                targets.Add(c);
            }

            if (targets.Count == 0)
            {
                _player.Message(MessageHud.MessageType.Center, FefLoc.L("No animals nearby to calm."));
                return;
            }
            // Resources burn on an actual cast: no beasts in range, no slot/Eitr spent.
            if (!TrySpend(FairyAbility.SpeakWithAnimals, 10f)) return;
            // Each beast gets the same duration, 20 s times LevelScale.
            foreach (Character c in targets) CharmTarget(c, 20f * LevelScale());
            _player.Message(MessageHud.MessageType.Center, FefLoc.L("$fairy_spell_speakwithanimals_cast"));
        }

        private void CastInvisibility()
        {
            if (!TrySpend(FairyAbility.Invisibility, 25f)) return;
            float duration = 60f * LevelScale();
            // Attacking resets this expiry through BreakInvisibilityOnAttack.
            _invisibleExpiresAt = Time.time + duration;
            ApplyTimedBuffVisual(FairyAbility.Invisibility, duration);
            _player.Message(MessageHud.MessageType.Center, FefLoc.L("$fairy_spell_invisibility_cast"));
        }

        private void CastMageArmor()
        {
            if (!TrySpend(FairyAbility.MageArmor, 15f)) return;
            // The longest buff in this file, 300 s times LevelScale.
            float duration = 300f * LevelScale();
            _mageArmorExpiresAt = Time.time + duration;
            ApplyTimedBuffVisual(FairyAbility.MageArmor, duration);
            _player.Message(MessageHud.MessageType.Center, FefLoc.L("$fairy_spell_magearmor_cast"));
        }

        private void CastJumpSpell()
        {
            if (!TrySpend(FairyAbility.Jump, 8f)) return;
            float duration = 60f * LevelScale();
            _jumpBlessExpiresAt = Time.time + duration;
            ApplyTimedBuffVisual(FairyAbility.Jump, duration);
            _player.Message(MessageHud.MessageType.Center, FefLoc.L("$fairy_spell_jump_cast"));
        }

        private void CastExpeditiousRetreat()
        {
            if (!TrySpend(FairyAbility.ExpeditiousRetreat, 12f)) return;
            float duration = 20f * LevelScale();
            _expeditiousExpiresAt = Time.time + duration;
            ApplyTimedBuffVisual(FairyAbility.ExpeditiousRetreat, duration);
            _player.Message(MessageHud.MessageType.Center, FefLoc.L("$fairy_spell_expretreat_cast"));
        }

        private void CastLongstrider()
        {
            if (!TrySpend(FairyAbility.Longstrider, 10f)) return;
            // The duration uses the ProduceFlameHoldSeconds value, so changing that value also
            // changes Longstrider.
            float duration = ProduceFlameHoldSeconds * LevelScale();
            _longstriderExpiresAt = Time.time + duration;
            ApplyTimedBuffVisual(FairyAbility.Longstrider, duration);
            _player.Message(MessageHud.MessageType.Center, FefLoc.L("$fairy_spell_longstrider_cast"));
        }

        private void CastFeatherFall()
        {
            if (!TrySpend(FairyAbility.FeatherFall, 8f)) return;
            float duration = 60f * LevelScale();
            // MaintainActiveSpellEffects reads this expiry to keep the fall height reset.
            _featherFallExpiresAt = Time.time + duration;
            ApplyTimedBuffVisual(FairyAbility.FeatherFall, duration);
            _player.Message(MessageHud.MessageType.Center, FefLoc.L("$fairy_spell_featherfall_cast"));
        }

        private void CastCureWounds()
        {
            Player target = FindAllyInFrontOrSelf(6f);
            // The 0.5 tolerance treats a target within half a point of full health as full, and
            // refuses the cast before any resource is spent.
            if (target != null && target.GetHealth() >= target.GetMaxHealth() - 0.5f)
            {
                _player.Message(MessageHud.MessageType.Center, FefLoc.L("Already at full health."));
                return;
            }
            if (!TrySpend(FairyAbility.CureWounds, 12f)) return;
            target.Heal(30f * LevelScale(), true);
            _player.Message(MessageHud.MessageType.Center, FefLoc.L("$fairy_spell_curewounds_cast"));
        }

        private void CastGoodberrySpell()
        {
            if (!TrySpend(FairyAbility.Goodberry, 10f)) return;
            // Each successful cast gives four berries.
            FairyItemHelpers.GrantGoodberries(_player, 4);
            _player.Message(MessageHud.MessageType.Center, FefLoc.L("$fairy_spell_goodberry_cast"));
        }

        private void CastCharmPerson()
        {
            // The target must be charmable as a humanoid. Anything else leaves the target null and
            // leads to the explanation below.
            Character target = FindInCone(15f, 45f, c => Charmable(c, CreatureType.Humanoid));
            if (target == null)
            {
                Character nearest = FindNearestInCone(15f, 45f, false);
                // The message tells apart three cases: nothing in the cone, a charmable creature
                // that isn't humanoid, and a creature that can't be charmed at all.
                _player.Message(MessageHud.MessageType.Center, FefLoc.L(
                    nearest == null ? "$fairy_spell_no_target"
                    : Charmable(nearest, null) ? "Charm Person only works on humanoids (" + nearest.GetHoverName() + " isn't one)."
                    : nearest.GetHoverName() + " can't be charmed."));
                return;
            }
            // The resource is spent before the saving throw, so a resisted charm still costs the
            // cast.
            if (!TrySpend(FairyAbility.CharmPerson, 25f)) return;
            FairyCombat.CurrentSpell = FairyAbility.CharmPerson;
            // A successful Wisdom save ends the cast with only the resist message.
            if (FefSaves.SpellSave(target, Abil.WIS, Cond.Charmed))
            {
                _player.Message(MessageHud.MessageType.Center, FefLoc.L(target.GetHoverName() + " resists the charm."));
                return;
            }
            // A failed save charms the target for 60 s times LevelScale.
            CharmTarget(target, 60f * LevelScale());
            _player.Message(MessageHud.MessageType.Center, FefLoc.L("$fairy_spell_charmperson_cast"));
        }

        /// <summary>Icon texture for a spell's icon name ("" = none). Shared with the hotbar.</summary>
        public static Texture2D HotbarIcon(string iconName) => GetIconTexture(iconName);

        /// <summary>Draws the dark sweep + countdown over an icon. Shared with the hotbar.</summary>
        public static void HotbarCooldown(Rect r, float fraction, float remaining)
            => DrawCooldownOverlay(r, fraction, remaining);

        /// <summary>The full known-spell list.</summary>
        public List<FairySpellDef> HotbarKnownSpells() => AllKnownSpells();

        /// <summary>The picker's current index (-1 when it is empty).</summary>
        public int HotbarCycleIndex { get { return _spellCycleIndex; } }

        /// <summary>The spell currently selected in the picker, or null when none.</summary>
        public FairySpellDef HotbarSelectedSpell()
        {
            // Uses a freshly built picker list, so this may reset the index the same way
            // KnownSpells does.
            List<FairySpellDef> known = KnownSpells();
            if (known.Count == 0) return null;
            // Clamping turns an index of -1 into the first spell and an index past the end into
            // the last, so a stale index still gives a valid entry.
            int idx = Mathf.Clamp(_spellCycleIndex, 0, known.Count - 1);
            return known[idx];
        }

        /// <summary>The selected picker spell, read from the HUD's cached roster.</summary>
        public FairySpellDef HotbarSelectedSpellForHud()
        {
            // The cached roster can be up to 0.5 s old while the index is current, so right after
            // a hotbar change this can briefly point at a different spell.
            List<FairySpellDef> known = HudKnownSpells();
            if (known.Count == 0) return null;
            return known[Mathf.Clamp(_spellCycleIndex, 0, known.Count - 1)];
        }

        // ---------- Debug/QA surface (test harness only) ----------

        /// <summary>TEST-ONLY: forces the Fly hover timer state for test-harness assertions.</summary>
        public void DebugSetFlyUntil(float t)
        {
            // Writes the Fly hover timer field directly, without any of the checks a normal cast
            // goes through.
            _flyUntil = t;
        }
    }
}
