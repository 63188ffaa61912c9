using System;
using System.Linq;
using FairyRace.Fef;
using UnityEngine;

namespace FairyRace
{
    // Data-driven spell layer - partial FairyTraits. Spells are looked up as FefSpell
    // records in FefSpellData and cast through CastDataSpell.
    //
    // Resolution:  look the spell up in FefSpellData  ->  find its target and run the
    // pre-checks  ->  spend the resources through Spend / Cantrip  ->  pay the component
    // ->  make the casting pose  ->  call the spell's API or custom body, or run the
    // generic shell.
    public partial class FairyTraits : MonoBehaviour
    {
        // A data-driven spell: aim a target shape, check cost/component, spend, cast.
        private bool CastDataSpell(FairyAbility a)
        {
            if (!FefSpellData.TryGet(a, out var sd)) return false;
            Character target = null;
            Vector3 point = _player.transform.position;
            switch (sd.Shape)
            {
                case TargetShape.Single:
                {
                    // CreatureType-aware charm/command spells pick a matching target.
                    if (CharmKind(sd.Id, out var kind))
                    {
                        target = FindInCone(sd.Range, sd.Cone,
                            c => Charmable(c, kind));
                    }
                    else
                    {
                        target = FindNearestInCone(sd.Range, sd.Cone);
                    }
                    // Only charm/command spells reach here with no target; others fall through to
                    // the generic no-target message below.
                    if (target == null && CharmKind(sd.Id, out var cmdKind))
                    {
                        // No matching target: report the mismatch, not just "no target".
                        var anyTarget = FindNearestInCone(sd.Range, sd.Cone);
                        string kindName = cmdKind == CreatureType.Beast ? "beasts" : "humanoids";
                        // Charmable with a null kind tells whether the nearest creature could be
                        // charmed at all, so the message says either wrong kind or immune.
                        string msg = anyTarget == null ? "$fairy_spell_no_target"
                            : (Charmable(anyTarget, null)
                                ? $"{sd.Name} only works on {kindName}."
                                : $"{anyTarget.GetHoverName()} can't be charmed.");
                        Say(msg); return true;
                    }
                    if (target == null || target.IsDead()) { Say("$fairy_spell_no_target"); return true; }
                    break;
                }
                case TargetShape.Ally:
                    target = FindAllyInFrontOrSelf(sd.Range);
                    break;
                case TargetShape.Area:
                    // The cast marker's point when one is set, else TargetPoint.
                    point = (FefSpellData.DebugAreaPoint.HasValue ? FefSpellData.DebugAreaPoint.Value : TargetPoint(sd.Range));
                    break;
            }
            string err = DataPreCheck(sd, ref target, ref point);
            if (err != null) { Say(err); return true; }
            // Cantrips and leveled spells draw on different resources; a failed spend still
            // returns true because the cast was handled, only refused.
            bool spent = sd.Level == 0 ? Cantrip(a) : Spend(a);
            if (!spent) return true;
            // Free casts pay no component.
            if (!string.IsNullOrEmpty(sd.Component) && !FreeCastInProgress && !DebugFreeCast) PayComponent(sd.Component);
            FefVisuals.CastPose(_player, a);
            if (sd.Concentration)
                StartDataConcentration(a, sd.Duration * (FefClassFeatures.ArmedMeta == "Extended" ? 2f : 1f));
            // Split Enchantment: a single-target enchantment also takes the nearest second creature;
            // Twinned takes the creature nearest the first target, within 9 m, for any single-target spell.
            Character second = sd.Shape != TargetShape.Single ? null : FefClassFeatures.ArmedMeta == "Twinned" && target != null
                ? SubclassMechanics.EnemiesNear(target.transform.position, 9f, target).OrderBy(c => Vector3.Distance(c.transform.position, target.transform.position)).FirstOrDefault()
                : FefSubclassLadder.SplitTarget(_player, a, target);
            foreach (Character t in second != null ? new[] { target, second } : new[] { target })
            try
            {
                // ApiCast wins over Custom, and Custom over the generic shell; exactly one of the
                // three runs.
                if (sd.ApiCast != null) sd.ApiCast(_player, sd, t, point);
                else if (sd.Custom) DataCustom(sd, t, point);
                else DataDefault(sd, t, point);
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("Spell " + sd.Key + ": " + e); }
            return true;
        }
        // One concentration at a time: starting a new one ends the previous one.
        public void StartDataConcentration(FairyAbility a, float seconds)
        {
            // Recasting the same ability does not end its own concentration; it is restarted with
            // the new duration.
            if (Concentrating.HasValue && Concentrating.Value != a) EndConcentration(false);
            FefSpellData.StartConcentration(a, seconds);
            Concentrating = a;
            CarefulConcentration = FefClassFeatures.ArmedMeta == "Careful";
        }

        // Shows the timed buff visual for a sustained effect.
        public void ShowBuffIcon(FairyAbility a, float seconds) => ApplyTimedBuffVisual(a, seconds);

        // The spell's duration, doubled by the Extended metamagic.
        private float Dur(FefSpell sd) => sd.Duration * (FefClassFeatures.ArmedMeta == "Extended" ? 2f : 1f);

        // Average dice damage scaled by level; cantrips scale by tier,
        // the Empowered metamagic adds a quarter.
        private float DataDamage(FefSpell sd)
        {
            float raw = sd.Avg();
            // With cantrip tiers on, the tier dice multiplier and SpellScale replace both the
            // fixed level steps and LevelScale below.
            if (sd.Level == 0 && FefCantripTiers.Enabled)
                raw = raw * FefCantripTiers.Dice(PlayerLevel.Level(_player)) * 1.6f * FifthEd.SpellScale(_player);
            else
            {
                // Fixed cantrip steps: x1 below level 5, x2 from 5, x3 from 11. An average of 5.5
                // at level 11 gives 5.5 * 3 * 1.6 * LevelScale.
                if (sd.Level == 0) { int lv = PlayerLevel.Level(_player); raw *= lv >= 11 ? 3f : lv >= 5 ? 2f : 1f; }
                raw = raw * 1.6f * LevelScale();
            }
            // Empowered applies after scaling, so 20 becomes 25.
            if (FefClassFeatures.ArmedMeta == "Empowered") raw *= 1.25f;
            return raw;
        }

        // Rolls the save, deals the damage (half or the cantrip share on a save) and
        // applies the condition on a failed save; repeat-save conditions carry the
        // caster's save DC. Returns whether the target failed the save.
        private bool DataApply(FefSpell sd, Character c, float dmg, bool roll = true)
        {
            // A null or dead creature takes nothing and counts as having saved.
            if (c == null || c.IsDead()) return false;
            bool saved = false;
            // With roll false or no Save set, the target always counts as failing.
            if (sd.Save.HasValue && roll) saved = FefSaves.SpellSave(c, sd.Save.Value, sd.Condition);
            if (dmg > 0 && sd.Damage != Dmg5.None)
            {
                // On a save: half damage if HalfOnSave, otherwise a cantrip takes the
                // CantripSaveDamage share (at least half with Potent Cantrip) and a leveled spell takes nothing.
                float d = saved ? (sd.HalfOnSave ? dmg * 0.5f : sd.Level == 0 ? dmg * FefSubclassLadder.CantripSaveShare(_player, FefSaves.CantripSaveDamage.Value) : 0f) : dmg;
                // Non-attack spells set FefSkipRoll.Next so the hit skips its attack roll; the
                // flag is cleared right after so later hits roll normally.
                if (d > 0) { if (!sd.SpellAttack) FefSkipRoll.Next = true; Hit(c, FefDamage.Make(sd.Damage, d)); FefSkipRoll.Next = false; }
            }
            // Repeat-save conditions carry the caster's DC and save kind; otherwise 0 and null are
            // passed.
            if (sd.Condition.HasValue && !saved)
                FefCond.Apply(c, sd.Condition.Value, sd.CondSeconds,
                    sd.RepeatSave ? FifthEd.SpellSaveDC(_player) : 0,
                    sd.RepeatSave ? sd.Save : null);
            // Spells without a damage type still burst, drawn as Force.
            FefVisuals.Burst(c.GetCenterPoint(), sd.Damage == Dmg5.None ? Dmg5.Force : sd.Damage, 1.2f, true);
            return !saved;
        }

        // A bare application without a catalogue row (sd may be null): damage of the row's type,
        // the given condition for the row's time (a round without a row), a save only when asked,
        // and the burst only when asked. Returns whether the target failed (or had no) save.
        private bool DataApply(FefSpell sd, Character c, float dmg, bool roll, bool burst, Cond? cond)
        {
            if (c == null || c.IsDead()) return false;
            bool saved = sd != null && sd.Save.HasValue && roll && FefSaves.SpellSave(c, sd.Save.Value, cond);
            if (!saved && dmg > 0 && sd != null && sd.Damage != Dmg5.None) Hit(c, FefDamage.Make(sd.Damage, dmg));
            if (!saved && cond.HasValue) FefCond.Apply(c, cond.Value, sd != null && sd.CondSeconds > 0f ? sd.CondSeconds : 6f);
            if (burst) FefVisuals.Burst(c.GetCenterPoint(), sd == null || sd.Damage == Dmg5.None ? Dmg5.Force : sd.Damage, 1.2f, true);
            return !saved;
        }

        // The generic shape engine for spells without a custom body.
        private void DataDefault(FefSpell sd, Character target, Vector3 point)
        {
            float dmg = DataDamage(sd);
            switch (sd.Shape)
            {
                case TargetShape.Single:
                    DataApply(sd, target, dmg);
                    break;
                case TargetShape.Bolt:
                    // lifetime from range at 26 m/s
                    Bolt(26f, Mathf.Max(.5f, sd.Range / 26f), FefDamage.Tint(sd.Damage), FefDamage.Make(sd.Damage, dmg));
                    break;
                case TargetShape.Area:
                    FefVisuals.Nova(point + Vector3.up * .5f, sd.Damage, sd.Radius);
                    // Hit lists are copied with ToList before applying damage, so deaths during
                    // the loop don't alter the collection being walked.
                    foreach (var c in Enemies(point, sd.Radius).ToList()) DataApply(sd, c, dmg);
                    break;
                case TargetShape.Cone:
                    FairySpellFx.Cone(_player.GetEyePoint(), _player.GetLookDir(), FefDamage.Tint(sd.Damage), sd.Range);
                    foreach (var c in EnemiesInCone(sd.Range, sd.Cone).ToList()) DataApply(sd, c, dmg);
                    break;
                case TargetShape.Line:
                    FairySpellFx.Line(_player.GetEyePoint(), _player.GetLookDir(), FefDamage.Tint(sd.Damage), sd.Range);
                    foreach (var c in EnemiesInLine(sd.Range, sd.Radius).ToList()) DataApply(sd, c, dmg);
                    break;
                case TargetShape.Aura:
                    FefVisuals.Nova(_player.transform.position + Vector3.up, sd.Damage, sd.Radius);
                    foreach (var c in Enemies(_player.transform.position, sd.Radius).ToList()) DataApply(sd, c, dmg);
                    break;
            }
        }

        // --- components ----------------------------------------------------------

        private bool HaveCoins(int n) => FenringTalk.CountCoins(_player) >= n;

        private void PayComponent(string comp)
        {
            var parts = comp.Split(':');
            // Only "Coins:<n>" components are charged; any other form is paid as nothing.
            if (parts.Length == 2 && parts[0] == "Coins" && int.TryParse(parts[1], out int n)) FenringTalk.SpendCoins(_player, n);
        }

        // A downed other player within range, or null.
        private Player DownedAllyNear(float range)
        {
            foreach (Player p in Player.GetAllPlayers())
                if (p != null && p != _player && Vector3.Distance(p.transform.position, _player.transform.position) <= range && FifthEdDowned.SharedState(p) > 0) return p;
            return null;
        }

        // Component, target and per-spell pre-checks; returns an error message or null.
        private string DataPreCheck(FefSpell sd, ref Character target, ref Vector3 point)
        {
            if (!string.IsNullOrEmpty(sd.Component) && !FreeCastInProgress && !DebugFreeCast)
            {
                var cp = sd.Component.Split(':');
                // A component without a colon would make cp[1] out of range; "Coins" components
                // must carry a count.
                if (cp[0] == "Coins" && int.TryParse(cp[1], out int n) && !HaveCoins(n))
                    return sd.Name + " needs " + n + " coins' worth of diamond.";
            }
            switch (sd.Id)
            {
                case FairyAbility.SpareTheDying:
                case FairyAbility.Revivify:
                case FairyAbility.RaiseDead:
                {
                    // Spare the Dying reaches 6 m, the revive spells 3.5 m.
                    Player who = DownedAllyNear(sd.Id == FairyAbility.SpareTheDying ? 6f : 3.5f);
                    // Cleared every time so a stale fallen target from an earlier cast is never
                    // used.
                    FefRevive.PendingCast = null;
                    // Revivify and Raise Dead fall back to a fallen player when no downed ally is
                    // near; Spare the Dying has no such fallback.
                    if (who == null && sd.Id != FairyAbility.SpareTheDying)
                    {   // no downed ally near: look for a fallen one instead
                        var fallen = FefRevive.FindFallen(_player, sd.Id, out string why);
                        if (fallen == null && !DebugFreeCast) return why;
                        FefRevive.PendingCast = fallen;
                    }
                    else if (who == null && !DebugFreeCast) return "No downed ally close enough.";
                    // On the fallen path who is null, so the target is cleared and the spell body
                    // reads FefRevive.PendingCast instead.
                    target = who;
                    break;
                }
                case FairyAbility.Knock:
                    if (LookedAtChest(IconSize) == null && !DebugFreeCast) return "Look at a locked chest (18 m).";
                    break;
                case FairyAbility.AnimalFriendship:
                case FairyAbility.DominateBeast:
                    // A null target passes; the Single shape already refuses a missing target
                    // before this.
                    if (target != null && FefCreatures.Of(target).Type != CreatureType.Beast) return "Only works on beasts.";
                    break;
                case FairyAbility.Polymorph:
                    if (target != null && (target.IsBoss() || FefBestiary.Of(target)?.Has(MonAb.Lycanthrope) == true))
                        return "It resists being reshaped.";
                    break;
            }
            return null;
        }

        // Spells whose target must be a creature of a given CreatureType
        // (null kind: any kind).
        private static bool CharmKind(FairyAbility a, out CreatureType? kind)
        {
            switch (a)
            {
                case FairyAbility.AnimalFriendship: kind = CreatureType.Beast; return true;
                case FairyAbility.Suggestion: kind = null; return true;
                case FairyAbility.DominateBeast: kind = CreatureType.Beast; return true;
                default: kind = null; return false;
            }
        }

        // The container the player is looking at, else a locked one within 4 m.
        private Container LookedAtChest(float range)
        {
            if (Physics.Raycast(_player.GetEyePoint(), _player.GetLookDir(), out var hit, range, -1, QueryTriggerInteraction.Ignore))
            {
                var c = hit.collider.GetComponentInParent<Container>();
                if (c != null) return c;
            }
            // Fallback scans every container in the scene, nearest first not guaranteed; the first
            // locked one within 4 m wins.
            foreach (var c in UnityEngine.Object.FindObjectsOfType<Container>())
                if (c != null && Vector3.Distance(c.transform.position, _player.transform.position) < 4f && FefLocks.IsLocked(c)) return c;
            return null;
        }

        // A timed buff on a player (yourself by default), sent through FefSpellData.
        private void Buff(FefSpell sd, Player who, float seconds)
        {
            // A null target means the buff goes on the caster.
            if (who == null) who = _player;
            FefSpellData.SendBuff(who, sd.Id, seconds);
            FairySpellFx.Flash(who.GetCenterPoint(), FefDamage.Tint(sd.Damage == Dmg5.None ? Dmg5.Radiant : sd.Damage), 3f, .6f);
            Say(sd.Name + (who == _player ? "" : " on " + who.GetPlayerName()) + "!");
        }
    }
}
