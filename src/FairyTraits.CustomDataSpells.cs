/*
 * Resolves one cast spell by dispatching on its Id to per-spell effects: buffs, persistent zones,
 * save-gated conditions, health-budget crowd control, healing, item fetching, teleports and
 * revives. Damage and save DC are computed once up front and shared across cases. The ally target
 * `en` falls back to the caster whenever the chosen target is not a Player. Direct-damage cases
 * bracket `Damage` or `Hit` with `FefSkipRoll.Next = true/false`, and that flag must be reset
 * after each call. Ids with no case here go to `HighCustom`, and only if it declines do they reach
 * `DataDefault`.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Jotunn;
using Jotunn.Managers;
using Jotunn.Utils;
using Splatform;
using FairyRace.Fef;
namespace FairyRace
{
    public partial class FairyTraits : MonoBehaviour
    {
        /// <summary>
        /// `target` may be null or a non-player, and `point` is the aimed world position used by
        /// area spells. Cases that read `target` directly assume the caller supplied one.
        /// </summary>
        private void DataCustom(FefSpell sd, Character target, Vector3 point)
        {
            // `dmg` is computed for every spell, even those that pass 0 to `DataApply`. `en` is
            // the target when it is a Player, otherwise the caster, so a null or monster target
            // makes ally spells land on the caster.
            float dmg = DataDamage(sd); Player en = target as Player ?? _player;
            // `dc` is only consumed by the default branch through `HighCustom`.
            int dc = FifthEd.SpellSaveDC(_player);
            switch (sd.Id)
            {
                case FairyAbility.Light: FefRaceTraits.ToggleSpellLight(_player, Dur(sd)); break;
                case FairyAbility.Guidance: case FairyAbility.Resistance: case FairyAbility.TrueStrike: case FairyAbility.Sanctuary:
                case FairyAbility.ProtectionFromEvilAndGood: case FairyAbility.ShieldOfFaith: case FairyAbility.Heroism: case FairyAbility.FalseLife:
                case FairyAbility.DivineFavor: case FairyAbility.Darkvision: case FairyAbility.Levitate: case FairyAbility.MagicWeapon:
                case FairyAbility.Barkskin: case FairyAbility.EnhanceAbility: case FairyAbility.ProtectionFromPoison: case FairyAbility.ProtectionFromEnergy:
                case FairyAbility.Blink: case FairyAbility.FreedomOfMovement: case FairyAbility.DeathWard: case FairyAbility.FireShield: case FairyAbility.GlobeOfInvulnerability: case FairyAbility.TrueSeeing:
                    // Ally-shaped spells go to `en`. All others buff the caster regardless of
                    // target.
                    Buff(sd, sd.Shape == TargetShape.Ally ? en : _player, Dur(sd));
                    // The bubble is a 3-unit sphere lasting the spell's duration. It is parented
                    // with world position kept so it follows the caster, and the `FefBuffLook`
                    // component is added only when `Bubble` returned an object.
                    if (sd.Id == FairyAbility.GlobeOfInvulnerability) { GameObject bub = FefVisuals.Bubble(_player.transform.position + Vector3.up, 3f, Dur(sd), new Color(0.5f, 0.42f, 0.2f, 0.2f)); if (bub != null) { bub.transform.SetParent(_player.transform, true); bub.AddComponent<FefBuffLook>().Init(_player, FairyAbility.GlobeOfInvulnerability); } }
                    // False Life grants a flat 15 HP heal on top of its buff.
                    if (sd.Id == FairyAbility.FalseLife) _player.Heal(15f, false);
                    break;
                case FairyAbility.SpareTheDying:
                    // Only Player targets qualify. If the downed component is missing, the
                    // null-conditional skips stabilizing but the message still prints.
                    if (target is Player dying) { dying.GetComponent<FifthEdDowned>()?.RequestStabilize(_player, 99); Say("You stabilize " + dying.GetPlayerName() + "."); }
                    break;
                case FairyAbility.MageHand: {
                    // `bd` starts at the spell's range and shrinks to the nearest accepted
                    // distance. Because the test is `d >= bd`, an item at exactly the range is
                    // never picked.
                    ItemDrop best = null; float bd = sd.Range;
                    // The loop keeps the nearest networked item within range whose direction from
                    // the eye lies within 30° of the look direction. For example, items at 4 m and
                    // 6 m inside the cone yield the 4 m one in any iteration order. Distance is
                    // measured from the caster's feet, while the angle is measured from the eye.
                    foreach (ItemDrop it in UnityEngine.Object.FindObjectsOfType<ItemDrop>()) { if (it == null || !it.GetComponent<ZNetView>()) continue; float d = Vector3.Distance(it.transform.position, _player.transform.position); if (d > sd.Range || Vector3.Angle(_player.GetLookDir(), it.transform.position - _player.GetEyePoint()) > 30f || d >= bd) continue; bd = d; best = it; }
                    if (best == null) { Say("Nothing loose to fetch."); break; }
                    // Ownership is claimed when not held before the item is moved, so this client
                    // is the one writing the item's networked position.
                    ZNetView nv = best.GetComponent<ZNetView>(); if (nv != null && !nv.IsOwner()) nv.ClaimOwnership();
                    // The item lands 0.8 m in front of the caster and 0.5 m up.
                    best.transform.position = _player.transform.position + _player.transform.forward * 0.8f + Vector3.up * 0.5f;
                    // Clearing velocity stops the teleported item from carrying its previous
                    // motion.
                    Rigidbody rb = best.GetComponent<Rigidbody>(); if (rb != null) rb.linearVelocity = Vector3.zero;
                    FairySpellFx.Flash(best.transform.position, new Color(FairySmallBaseline, 0.9f, 1f), 2f, 0.4f); Say("A spectral hand fetches it."); break; }
                case FairyAbility.ViciousMockery:
                    // The "mocked" mark appears only when `DataApply` reports success.
                    if (DataApply(sd, target, dmg, true)) FefVisuals.Mark(target, "mocked", 8f);
                    break;
                case FairyAbility.Thaumaturgy:
                    FefBuffs.Add(_player, "Thaumaturgy", 60f); FefVisuals.Nova(_player.transform.position, Dmg5.Thunder, 4f);
                    // `ToList` snapshots the enemies first. Only creatures of CR 0.25 or lower
                    // that fail a WIS save are frightened, for 12 s.
                    foreach (Character c in Enemies(_player.transform.position, sd.Radius).ToList()) if (FefCreatures.Of(c).Cr <= 0.25f && !FefSaves.SpellSave(c, Abil.WIS, Cond.Frightened)) FefCond.Apply(c, Cond.Frightened, 12f);
                    Say("Your voice booms like thunder!"); break;
                case FairyAbility.Sleep: {
                    // Sleep spends a hit-point pool of 180 × `LevelScale`.
                    float budget = 180f * LevelScale(); FefVisuals.Nova(point + Vector3.up * 0.5f, Dmg5.Psychic, sd.Radius); int n = 0;
                    // Enemies are sorted by current health, and the loop stops at the first one
                    // exceeding the remaining pool. For example, with a pool of 180 and healths
                    // 50, 70, 80: 50 leaves 130, 70 leaves 60, then 80 > 60 stops, so two sleep.
                    // Undead, constructs and bosses are skipped without spending the pool, and a
                    // failed `Apply` spends nothing.
                    foreach (Character c in Enemies(point, sd.Radius).OrderBy(x => x.GetHealth()).ToList()) { if (c.GetHealth() > budget) break; CreatureType t = FefCreatures.Of(c).Type; if (t == CreatureType.Undead || t == CreatureType.Construct || c.IsBoss()) continue; if (FefCond.Apply(c, Cond.Unconscious, 60f)) { budget -= c.GetHealth(); n++; } }
                    Say(n == 0 ? "No one drifts off." : n + " creature" + (n == 1 ? "" : "s") + " fall asleep."); break; }
                case FairyAbility.Command:
                    // Command deals no damage and knocks prone for 6 s only after `DataApply`
                    // succeeds.
                    if (DataApply(sd, target, 0f, true)) { FefCond.Apply(target, Cond.Prone, 6f); Say("\"Grovel!\""); }
                    break;
                // Hunter's Mark needs no save and sets both an icon mark and the effect mark for
                // the full duration.
                case FairyAbility.HuntersMark: FefVisuals.Mark(target, "icon_spell_huntersmark", Dur(sd)); FefVisuals.Mark(target, "huntersmark", Dur(sd)); Say("Hunter's Mark on " + target.GetHoverName()); break;
                case FairyAbility.DetectMagic: {
                    int found = 0;
                    // Treasure containers strictly closer than 30 m get a 120 s map pin and a
                    // light column, and each one counts as a source.
                    foreach (Container cc in UnityEngine.Object.FindObjectsOfType<Container>()) { if (cc == null || !FefLocks.IsTreasure(cc) || Vector3.Distance(cc.transform.position, _player.transform.position) >= 30f) continue; FefVisuals.TempPin(cc.transform.position, "Magic", 120f); FairySpellFx.Column(cc.transform.position, new Color(FairySmallBaseline, 0.5f, 1f), 3f, 1.2f); found++; }
                    // Non-player spellcasters strictly within 30 m are marked for 60 s and also
                    // counted.
                    foreach (Character c in Character.GetAllCharacters()) { if (c == null || c.IsPlayer() || !FefReactions.IsSpellcaster(c) || Vector3.Distance(c.transform.position, _player.transform.position) >= 30f) continue; FefVisuals.Mark(c, "icon_spell_detectmagic", 60f); found++; }
                    // Whatever `FefCurses.Sense` returns is added to the total before the message
                    // is built.
                    found += FefCurses.Sense(_player); Say("Detect Magic: " + found + " source" + (found == 1 ? "" : "s") + " of magic nearby."); break; }
                case FairyAbility.FogCloud:
                case FairyAbility.Entangle: case FairyAbility.Grease: case FairyAbility.Alarm: case FairyAbility.Web: case FairyAbility.Darkness: case FairyAbility.Silence:
                case FairyAbility.FlamingSphere: case FairyAbility.SpikeGrowth: case FairyAbility.Daylight: case FairyAbility.WindWall: case FairyAbility.SleetStorm: case FairyAbility.StinkingCloud:
                case FairyAbility.GuardianOfFaith: case FairyAbility.WallOfFire: case FairyAbility.BlackTentacles: case FairyAbility.Cloudkill: case FairyAbility.InsectPlague: case FairyAbility.BladeBarrier:
                    // Every listed zone spell shares one path. `FefZone.Create` receives the spell
                    // data, aimed point, duration and damage, so the spell-specific behaviour
                    // lives in the zone rather than here.
                    FefZone.Create(_player, sd, point, Dur(sd), dmg); Say(sd.Name + "!"); break;
                case FairyAbility.Bane: {
                    int n = 0;
                    // Bane targets at most the three lowest-health enemies around the caster. Each
                    // one failing a CHA save gets two marks and is counted.
                    foreach (Character c in Enemies(_player.transform.position, sd.Radius).OrderBy(c => c.GetHealth()).Take(3).ToList()) if (!FefSaves.SpellSave(c, Abil.CHA)) { FefVisuals.Mark(c, "baned", Dur(sd)); FefVisuals.Mark(c, "icon_spell_bane", Dur(sd)); n++; }
                    Say("Bane: " + n + " cursed."); break; }
                case FairyAbility.ColorSpray: {
                    // Color Spray uses the Sleep budget pattern with a pool of 198 × `LevelScale`,
                    // drawn as a cone from the eye.
                    float budget = 198f * LevelScale(); FairySpellFx.Cone(_player.GetEyePoint(), _player.GetLookDir(), new Color(1f, 0.5f, 1f), sd.Range);
                    // There are no creature-type exclusions here. Targets are blinded for 6 s, and
                    // the pool shrinks only when `Apply` succeeds.
                    foreach (Character c in EnemiesInCone(sd.Range, sd.Cone).OrderBy(x => x.GetHealth()).ToList()) { if (c.GetHealth() > budget) break; if (FefCond.Apply(c, Cond.Blinded, 6f)) budget -= c.GetHealth(); }
                    Say("Color Spray!"); break; }
                case FairyAbility.HideousLaughter:
                    // Hideous Laughter reuses Prone, for 60 s, after a successful `DataApply`.
                    if (DataApply(sd, target, 0f, true)) FefCond.Apply(target, Cond.Prone, 60f);
                    break;
                case FairyAbility.AnimalFriendship:
                    if (DataApply(sd, target, 0f, true)) Say(target.GetHoverName() + " regards you kindly.");
                    break;
                case FairyAbility.CreateOrDestroyWater:
                    // Burning is removed from every player within the radius, including the
                    // caster, with no team check.
                    foreach (Player p in Player.GetAllPlayers()) if (p != null && Vector3.Distance(p.transform.position, _player.transform.position) <= sd.Radius) p.GetSEMan()?.RemoveStatusEffect(SEMan.s_statusEffectBurning, true);
                    FefVisuals.Nova(_player.transform.position + Vector3.up * 2f, Dmg5.Cold, sd.Radius); Say("Rain falls around you."); break;
                // Mirror Image sets the image count to 3 before buffing, so recasting resets the
                // count rather than adding to it.
                case FairyAbility.MirrorImage: FefSpellData.MirrorImages = 3; Buff(sd, _player, Dur(sd)); break;
                case FairyAbility.HeatMetal: StartCoroutine(HeatMetalRoutine(sd, target, dmg, Dur(sd))); break;
                case FairyAbility.PrayerOfHealing: {
                    // The heal is (`sd.Avg()` + casting modifier) × 3 × `LevelScale`. For example,
                    // an average of 4.5 with a +3 modifier at scale 1 heals 22.5.
                    float heal = (sd.Avg() + FifthEd.Mod(_player, FifthEd.CastingAbility(_player))) * 3f * LevelScale(); int n = 0;
                    // Up to six same-team players within the radius are healed, in `GetAllPlayers`
                    // order, and each gets a flash.
                    foreach (Player p in Player.GetAllPlayers().Where(p => Vector3.Distance(p.transform.position, _player.transform.position) <= sd.Radius && NoxCompat.SameTeam(_player, p)).Take(6)) { p.Heal(heal); n++; FairySpellFx.Flash(p.GetCenterPoint(), new Color(1f, 0.95f, 0.6f), 2f, 0.5f); }
                    Say("Prayer of Healing: " + n + " healed."); break; }
                case FairyAbility.Knock: {
                    // The chest under the crosshair (`IconSize` is passed as the lookup argument)
                    // is unlocked only if one is found. The alert and message below run either
                    // way.
                    Container lab = LookedAtChest(IconSize); if (lab != null) { FefLocks.Unlock(lab); FefVisuals.Burst(lab.transform.position + Vector3.up * 0.5f, Dmg5.Thunder, 1.5f, true); }
                    // Every non-player strictly within 30 m is alerted by the noise.
                    foreach (Character c in Character.GetAllCharacters()) if (c != null && !c.IsPlayer() && Vector3.Distance(c.transform.position, _player.transform.position) < 30f) c.GetBaseAI()?.Alert();
                    Say("KNOCK! The lock springs open."); break; }
                case FairyAbility.BlindnessDeafness: DataApply(sd, target, 0f, true); break;
                // On hit, the callback applies Frightened through `DataApply` with no spell data
                // and marks the target "acid". It then removes and re-adds the target's
                // `AcidPerSecond` entry under `FifthEd.N(c)`, so a repeat hit leaves a single
                // fresh entry instead of a duplicate key.
                case FairyAbility.AcidArrow: Bolt(30f, 1f, FefDamage.Tint(Dmg5.Acid), FefDamage.Make(Dmg5.Acid, dmg), null, c => { DataApply(null, c, 0f, false, false, Cond.Frightened); FefVisuals.Mark(c, "acid", 6f); FefSpellData.AcidPerSecond.Remove(FifthEd.N(c)); FefSpellData.AcidPerSecond.Add(FifthEd.N(c), FaerieFireEitr); }, 0f, 1f); break;
                // Both marks are applied only after a successful `DataApply`.
                case FairyAbility.RayOfEnfeeblement: if (DataApply(sd, target, 0f, true)) { FefVisuals.Mark(target, "enfeebled", Dur(sd)); FefVisuals.Mark(target, "icon_spell_rayofenfeeblement", Dur(sd)); } break;
                case FairyAbility.GustOfWind: {
                    FairySpellFx.Line(_player.GetEyePoint(), _player.GetLookDir(), new Color(0.85f, 0.9f, 1f), sd.Range);
                    // Enemies along the line that pass a STR save are skipped entirely.
                    foreach (Character c in EnemiesInLine(sd.Range, sd.Radius).ToList()) { if (FefSaves.SpellSave(c, Abil.STR)) continue;
                        // Each failed enemy takes 1 blunt damage pushed along the look direction
                        // with force 250 and a stagger multiplier of 3.
                        HitData h = new HitData { m_point = c.GetCenterPoint(), m_dir = _player.GetLookDir(), m_pushForce = 250f, m_staggerMultiplier = 3f }; h.m_damage.m_blunt = 1f; h.m_attacker = _player.GetZDOID();
                        // `FefSkipRoll.Next` is raised only around this `Damage` call and lowered
                        // right after, so it does not leak into unrelated hits.
                        FefSkipRoll.Next = true; c.Damage(h); FefSkipRoll.Next = false;
                    }
                    Say("Gust of Wind!"); break; }
                case FairyAbility.CalmEmotions:
                    // Players within the radius, caster included, lose the Frightened and Charmed
                    // conditions and the Frightened status effect.
                    foreach (Player p in Player.GetAllPlayers()) if (p != null && Vector3.Distance(p.transform.position, _player.transform.position) <= sd.Radius) { FefCond.Remove(p, Cond.Frightened); FefCond.Remove(p, Cond.Charmed); p.GetSEMan()?.RemoveStatusEffect(FairyStatusEffects.Frightened, true); }
                    // Enemies in the radius are run through `DataApply` with no damage, and the
                    // result is ignored.
                    foreach (Character c in Enemies(_player.transform.position, sd.Radius).ToList()) DataApply(sd, c, 0f, true);
                    FefVisuals.Nova(_player.transform.position + Vector3.up, Dmg5.Radiant, sd.Radius); break;
                case FairyAbility.Suggestion: if (DataApply(sd, target, 0f, true)) Say(target.GetHoverName() + " loses interest in the fight."); break;
                case FairyAbility.Revivify: case FairyAbility.RaiseDead: {
                    Player dead = target as Player;
                    // If the target is not a Player but a pending fallen record exists, the record
                    // is cleared before sending the revive so it is consumed exactly once.
                    if (dead == null && FefRevive.PendingCast != null) { FefRevive.Fallen f = FefRevive.PendingCast; FefRevive.PendingCast = null; FefRevive.Send(f, sd.Id, _player); FefVisuals.Nova(f.Pos + Vector3.up, Dmg5.Radiant, 3f); Say(f.Name + " is called back from death!"); break; }
                    if (dead == null) { Say("No one to raise."); break; }
                    // The heal is the larger of 20 and max health × fraction. For example,
                    // Revivify on a 100 HP player heals 34, while on a 40 HP player 13.6 rises to
                    // 20. Raise Dead heals full health.
                    float hp = sd.Id == FairyAbility.Revivify ? 0.34f : 1f; dead.Heal(Mathf.Max(20f, dead.GetMaxHealth() * hp));
                    // Raise Dead additionally sends a Greater Restoration buff with a duration of
                    // 1.
                    if (sd.Id == FairyAbility.RaiseDead) FefSpellData.SendBuff(dead, FairyAbility.GreaterRestoration, 1f); FefVisuals.Nova(dead.transform.position + Vector3.up, Dmg5.Radiant, 3f); Say(dead.GetPlayerName() + " returns to the fight!"); break; }
                case FairyAbility.Counterspell: case FairyAbility.DispelMagic:
                    // Only non-player targets qualify. Status effects are snapshotted with
                    // `ToList` before removal, since the list is changed during the loop. Summons
                    // owned by another player id are removed.
                    if (target != null && !target.IsPlayer()) { SEMan s = target.GetSEMan(); if (s != null) foreach (StatusEffect e in s.GetStatusEffects().ToList()) s.RemoveStatusEffect(e.NameHash(), true); if (FefSummons.IsSummon(target) && FefSummons.OwnerOf(target) != _player.GetPlayerID()) FefSummons.Remove(target, true);
                        // Counterspell also staggers the target backward.
                        if (sd.Id == FairyAbility.Counterspell) target.Stagger(-target.transform.forward);
                        FefVisuals.Burst(target.GetCenterPoint(), Dmg5.Force, 2f, true); Say(sd.Name + ": its magic unravels."); }
                    break;
                // Fear draws a cone and runs every enemy in it through `DataApply`.
                case FairyAbility.Fear: FairySpellFx.Cone(_player.GetEyePoint(), _player.GetLookDir(), new Color(0.5f, 0.2f, 0.6f), sd.Range); foreach (Character c in EnemiesInCone(sd.Range, sd.Cone).ToList()) DataApply(sd, c, 0f, true); break;
                // Charm lasts 60 s and is applied only to enemies whose `DataApply` succeeds.
                case FairyAbility.HypnoticPattern: FefVisuals.Nova(point + Vector3.up, Dmg5.Psychic, sd.Radius); foreach (Character c in Enemies(point, sd.Radius).ToList()) if (DataApply(sd, c, 0f, true)) FefCond.Apply(c, Cond.Charmed, 60f); break;
                // Tiny Hut creates its zone at the caster's feet with zero damage.
                case FairyAbility.TinyHut: FefZone.Create(_player, sd, _player.transform.position, Dur(sd), 0); Say("A dome of force shimmers around you."); break;
                case FairyAbility.WaterBreathing: case FairyAbility.BeaconOfHope: case FairyAbility.WindWalk: case FairyAbility.HeroesFeast:
                    // Every player within the radius, caster included, receives the buff through
                    // `SendBuff`, with no team check. Wind Walk alone uses a lightning nova.
                    foreach (Player p in Player.GetAllPlayers()) if (p != null && Vector3.Distance(p.transform.position, _player.transform.position) <= sd.Radius) FefSpellData.SendBuff(p, sd.Id, Dur(sd));
                    FefVisuals.Nova(_player.transform.position + Vector3.up, sd.Id == FairyAbility.WindWalk ? Dmg5.Lightning : Dmg5.Radiant, sd.Radius); Say(sd.Name + "!"); break;
                case FairyAbility.PlantGrowth: {
                    int n = 0;
                    // Plants within the radius whose `ZNetView` is valid are claimed and grown. A
                    // non-null `Grow` result counts as a success, and the empty catch means an
                    // exception from one plant only skips that plant.
                    foreach (Plant pl in UnityEngine.Object.FindObjectsOfType<Plant>()) { if (pl == null || Vector3.Distance(pl.transform.position, _player.transform.position) > sd.Radius) continue; ZNetView nv = pl.GetComponent<ZNetView>(); if (nv == null || !nv.IsValid()) continue; if (!nv.IsOwner()) nv.ClaimOwnership(); try { if (pl.Grow() != null) n++; } catch { } }
                    FefVisuals.Nova(_player.transform.position + Vector3.up, Dmg5.Radiant, 6f); Say(n == 0 ? "Nothing here to grow." : n + " plant" + (n == 1 ? "" : "s") + " surge to full growth."); break; }
                case FairyAbility.RemoveCurse: case FairyAbility.GreaterRestoration:
                    // The message names the recipient only when it is not the caster.
                    FefSpellData.SendBuff(en, sd.Id, 1f); FefVisuals.Nova(en.transform.position + Vector3.up, Dmg5.Radiant, 2f); Say(sd.Name + (en == _player ? "" : " on " + en.GetPlayerName()) + "."); break;
                // CookedMeat appears twice in the list, so two of it spawn.
                case FairyAbility.CreateFoodAndWater: { string[] food = { "CookedMeat", "CookedMeat", "Bread", "QueensJam", "CarrotSoup" };
                    // Items are skipped when `ObjectDB` is absent or the name has no prefab. Each
                    // spawns 1.2 m ahead and 0.6 m up, scattered within 0.3 m.
                    foreach (string fi in food) { GameObject fp = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(fi) : null; if (fp == null) continue; UnityEngine.Object.Instantiate(fp, _player.transform.position + _player.transform.forward * 1.2f + Vector3.up * 0.6f + UnityEngine.Random.insideUnitSphere * 0.3f, Quaternion.identity); }
                    Say("A hearty meal appears."); break; }
                case FairyAbility.Slow: {
                    // The status effect is addressed by the stable hash of its name.
                    int se = StringExtensionMethods.GetStableHashCode("SE_FairyFrostSlow"); int n = 0;
                    // The first six enemies in `Enemies` order, not sorted, are checked. Those
                    // failing a WIS save get the effect and two marks.
                    foreach (Character c in Enemies(point, sd.Radius).Take(6).ToList()) { if (FefSaves.SpellSave(c, Abil.WIS)) continue; c.GetSEMan()?.AddStatusEffect(se, true); FefVisuals.Mark(c, "slowed", Dur(sd)); FefVisuals.Mark(c, "icon_spell_slow", Dur(sd)); n++; }
                    FefVisuals.Nova(point + Vector3.up, Dmg5.Psychic, sd.Radius); Say("Slow: " + n + " slowed."); break; }
                // Health is captured before the hit and compared 0.2 s later so the damage has
                // landed. For example, 40 dropping to 28 heals the caster 6, while no drop heals
                // nothing.
                case FairyAbility.VampiricTouch: { float before = target.GetHealth(); DataApply(sd, target, dmg, true); StartCoroutine(Delayed(0.2f, () => { float d = before - target.GetHealth(); if (d > 0) _player.Heal(d / 2f); })); break; }
                case FairyAbility.BestowCurse: if (DataApply(sd, target, 0f, true)) { FefVisuals.Mark(target, "cursed", Dur(sd)); FefVisuals.Mark(target, "icon_spell_bestowcurse", Dur(sd)); } break;
                // Crouching picks zombies over skeletons, and the current upcast level is passed
                // to `Raise`. The message branches on 0, 1 or more raised.
                case FairyAbility.AnimateDead: { bool zombies = _player.IsCrouching(); var raised = FefAnimateDead.Raise(_player, FifthEd.CurrentUpcast, zombies, Dur(sd)); Say(raised.Count == 0 ? "The dead don't answer." : raised.Count == 1 ? (zombies ? "A zombie lurches up to serve you." : "A skeleton claws its way up to serve you.") : raised.Count + (zombies ? " zombies lurch up" : " skeletons claw their way up") + " to serve you."); break; }
                // On success, the target is Incapacitated and Charmed for the duration while the
                // `Shrink` coroutine runs.
                case FairyAbility.Polymorph: if (DataApply(sd, target, 0f, true)) { FefCond.Apply(target, Cond.Incapacitated, Dur(sd)); FefCond.Apply(target, Cond.Charmed, Dur(sd)); StartCoroutine(Shrink(target, Dur(sd))); } break;
                case FairyAbility.Banishment: if (DataApply(sd, target, 0f, true)) StartCoroutine(Banish(target, Dur(sd))); break;
                // The destination comes from `TargetPoint` at the spell's range.
                case FairyAbility.DimensionDoor: TeleportTo(TargetPoint(sd.Range), "Dimension Door!"); break;
                // Plant creatures take necrotic damage directly with the roll skipped. Every other
                // creature type goes through `DataApply`.
                case FairyAbility.Blight: if (FefCreatures.Of(target).Type == CreatureType.Plant) { FefSkipRoll.Next = true; Hit(target, FefDamage.Make(Dmg5.Necrotic, dmg)); FefSkipRoll.Next = false; FefVisuals.Burst(target.GetCenterPoint(), Dmg5.Necrotic); } else DataApply(sd, target, dmg, true); break;
                case FairyAbility.DominateBeast:
                    // Non-beasts are refused before any save is rolled.
                    if (FefCreatures.Of(target).Type != CreatureType.Beast) { Say("Only beasts."); break; }
                    if (DataApply(sd, target, 0f, true)) { FefSummons.Bind(_player, target, Dur(sd)); Say(target.GetHoverName() + " obeys you."); } break;
                case FairyAbility.TeleportationCircle: OpenPortalPicker(); break;
                case FairyAbility.TreeStride:
                    // The raycast hits all layers and ignores triggers, and only a hit on a
                    // `TreeBase` teleports. The landing spot is 1.2 m back along the look
                    // direction, in front of the trunk.
                    if (Physics.Raycast(_player.GetEyePoint(), _player.GetLookDir(), out RaycastHit th, sd.Range, ~0, QueryTriggerInteraction.Ignore) && th.collider.GetComponentInParent<TreeBase>() != null) TeleportTo(th.point - _player.GetLookDir() * 1.2f, "You step out of the tree.");
                    else Say("Look at a tree (150 m).");
                    break;
                case FairyAbility.HoldMonster: DataApply(sd, target, 0f, true); break;
                // On a failed STR save, the target takes bludgeoning damage pushed along the look
                // direction tilted 0.4 upward and normalized, with force 400 and a stagger
                // multiplier of 4.
                case FairyAbility.Telekinesis: if (!FefSaves.SpellSave(target, Abil.STR)) { HitData h = new HitData { m_point = target.GetCenterPoint(), m_dir = (_player.GetLookDir() + Vector3.up * 0.4f).normalized, m_pushForce = 400f, m_staggerMultiplier = 4f }; FefDamage.Add(ref h.m_damage, Dmg5.Bludgeoning, dmg); h.m_attacker = _player.GetZDOID(); FefSkipRoll.Next = true; target.Damage(h); FefSkipRoll.Next = false; FefVisuals.Burst(target.GetCenterPoint(), Dmg5.Force, 2f, true); Say("You hurl it away!"); } break;
                // The bolt's flight time is at least 0.6 and otherwise range divided by
                // `FaerieFireEitr`. The hit callback adds a second hit of 80 + `dmg` pierce with
                // push force 800, and this second hit is not wrapped in `FefSkipRoll`.
                case FairyAbility.Disintegrate: Bolt(FaerieFireEitr, Mathf.Max(0.6f, sd.Range / FaerieFireEitr), new Color(0.4f, 1f, 0.3f), FefDamage.Make(Dmg5.Force, dmg), null, c => { FefVisuals.Burst(c.GetCenterPoint(), Dmg5.Force, 1.8f, true, new Color(0.3f, 1f, 0.25f)); c.Damage(new HitData { m_point = c.GetCenterPoint(), m_dir = c.transform.forward, m_pushForce = 800f, m_damage = { m_pierce = 80f + dmg } }); }, 0f, 1f); break;
                // The destination is the custom spawn point if the profile has one, else the home
                // point, else the origin when there is no `Game` instance.
                case FairyAbility.WordOfRecall: { Vector3 dest = Game.instance != null && Game.instance.GetPlayerProfile().HaveCustomSpawnPoint() ? Game.instance.GetPlayerProfile().GetCustomSpawnPoint() : Game.instance != null ? Game.instance.GetPlayerProfile().GetHomePoint() : Vector3.zero;
                    FefVisuals.Nova(_player.transform.position + Vector3.up, Dmg5.Radiant, 4f);
                    // Other players within the radius are sent the same destination, then the
                    // caster teleports 0.5 m above it.
                    foreach (Player p in Player.GetAllPlayers()) if (p != null && p != _player && Vector3.Distance(p.transform.position, _player.transform.position) <= sd.Radius) FefSpellData.SendRecall(p, dest);
                    _player.TeleportTo(dest + Vector3.up * 0.5f, _player.transform.rotation, true); Say("Word of Recall!"); break; }
                // When a boss altar position is returned, it is pinned on the map for 300 s.
                case FairyAbility.FindThePath: Vector3? ba = FefSpellData.NextBossAltar(_player); if (ba.HasValue) { FefVisuals.TempPin(ba.Value, "The Path", 300f); Say("The way is clear in your mind - it's on your map."); } else Say("No path reveals itself."); break;
                // `HighCustom` returns whether it handled the Id, and only unhandled Ids fall
                // through to `DataDefault`. `dc` is consumed only on this path.
                default: if (!HighCustom(sd, target, point, dmg, dc)) DataDefault(sd, target, point); break;
            }
        }
    }
}
