/*
 * Defines a set of extra spells and wires them into the game. The `Rows` table feeds both
 * `BuildDefs` and `RegisterLocalization`, so every spell's definition tokens and English strings
 * come from the same entry. Light-based visual effects are spawned through `FairySpellFx`. Harmony
 * patches read per-player spell state from the `FairyTraits` component and adjust incoming and
 * outgoing damage, movement speed, stamina cost and food health. A gamepad hint overlay draws the
 * button combos along the bottom of the screen.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace FairyRace
{
    public static class FairyExtraSpellDefs
    {
        /// <summary>
        /// Each tuple pairs an ability with its English name, whether it is a cantrip, and a base
        /// description. `BuildDefs` yields spells in this order. If an ability appeared twice, it
        /// would yield two defs, while localization would keep only the later strings.
        /// </summary>
        public static readonly (FairyAbility ability, string name, bool cantrip, string desc)[] Rows = new (FairyAbility, string, bool, string)[]
        {
            (FairyAbility.SacredFlame, "Sacred Flame", true, "Radiant flame falls on the target you're looking at (20m): 10 fire + 5 radiant (true) damage, extra spirit damage to undead, scaling with level. Free, short cooldown."),
            (FairyAbility.ShockingGrasp, "Shocking Grasp", true, "Touch a foe (3.5m) with lightning: 24 lightning damage, a small shove and stagger. Free, short cooldown."),
            (FairyAbility.ChillTouch, "Chill Touch", true, "A ghostly hand flies out: 16 necrotic (true) damage, extra spirit damage to undead. Free, short cooldown."),
            (FairyAbility.RimeTouch, "Rime Touch", true, "Numbing frost on the target you're looking at (18m): 14 frost damage and a 40% slow. Free, short cooldown."),
            (FairyAbility.DeathKnell, "Death Knell", true, "A dolorous bell: 16 necrotic (true) damage, or 24 if the target is already wounded. Free, short cooldown."),
            (FairyAbility.RadiantBurst, "Radiant Burst", true, "Burning radiance hits every enemy within 5m for 14 fire damage. Free, short cooldown."),
            (FairyAbility.ProduceFlame, "Produce Flame", true, "First cast: a flame appears in your hand and lights the area like a torch for 10 minutes. Cast again to hurl it: 18 fire damage. Free, short cooldown after throwing."),
            (FairyAbility.Shillelagh, "Shillelagh", true, "For 60s your weapon hits deal +10 blunt damage (scales with level). Free, 10s cooldown."),
            (FairyAbility.AcidSplash, "Acid Splash", true, "A bubble of acid: 12 poison damage to the target and everything within 2.5m of it. Free, short cooldown."),
            (FairyAbility.MagicMissile, "Magic Missile", false, "Three darts of force (4 at L5, 5 at L9) that home in on up to three enemies in front of you: 9 damage each, never miss."),
            (FairyAbility.BurningHands, "Burning Hands", false, "A 7m cone of flame: 26 fire damage to everything in it."),
            (FairyAbility.Thunderwave, "Thunderwave", false, "A 5m wave of force: 22 blunt damage and a massive knockback."),
            (FairyAbility.HealingWord, "Healing Word", false, "Heal the ally you're looking at (20m), or yourself, for 18 HP. Cheap and quick."),
            (FairyAbility.Shield, "Shield", false, "For 8s, all incoming damage is reduced by 70%."),
            (FairyAbility.GuidingBolt, "Guiding Bolt", false, "A bolt of light: 16 fire + 16 spirit damage, and the target glows (easy to see, harder to hide)."),
            (FairyAbility.Hex, "Hex", false, "Curse the target you're looking at for 60s: all your hits against it deal +20% damage."),
            (FairyAbility.Bless, "Bless", false, "For 60s, you and allies within 12m deal +15% damage."),
            (FairyAbility.ThunderStrike, "Thunder Strike", false, "Your next weapon hit within 30s deals +20 blunt damage and hurls the target back."),
            (FairyAbility.IceKnife, "Ice Knife", false, "A shard of ice: 16 pierce damage, then it explodes for 12 frost damage within 3m."),
            (FairyAbility.ScorchingRay, "Scorching Ray", false, "Three rays of fire in quick succession: 16 fire damage each."),
            (FairyAbility.Shatter, "Shatter", false, "A thunderous burst at the point you're looking at (20m): 32 blunt damage within 4m."),
            (FairyAbility.Moonbeam, "Moonbeam", false, "A 3m beam of moonlight at the point you're looking at: 7 radiant (true) damage per second to anything inside for 10s."),
            (FairyAbility.SpiritualWeapon, "Spiritual Weapon", false, "For 30s a spectral weapon strikes the nearest enemy within 10m every 2s for 10 force (true) damage."),
            (FairyAbility.Blur, "Blur", false, "For 30s, incoming damage is reduced by 35%."),
            (FairyAbility.LesserRestoration, "Lesser Restoration", false, "Cure poison, burning, frost, wet and similar afflictions on yourself or the ally in front of you."),
            (FairyAbility.Aid, "Aid", false, "For 10 minutes, you and allies within 15m get +20 max health."),
            (FairyAbility.HoldPerson, "Hold Person", false, "Paralyze the target you're looking at for 6s (not bosses)."),
            (FairyAbility.Fireball, "Fireball", false, "A streak of fire that explodes on impact: 45 fire damage to everything within 6m."),
            (FairyAbility.LightningBolt, "Lightning Bolt", false, "A 30m line of lightning: 45 lightning damage to everything in it."),
            (FairyAbility.Haste, "Haste", false, "For 30s: +50% move speed and 30% cheaper stamina."),
            (FairyAbility.Fly, "Fly", false, "For 60s you can fly (use your flight key) on shimmering summoned wings. Heavy armor still grounds you."),
            (FairyAbility.SpiritGuardians, "Spirit Guardians", false, "For 30s, enemies within 5m take 8 radiant (true) damage every 2s and are slowed."),
            (FairyAbility.CallLightning, "Call Lightning", false, "For 30s, lightning strikes the nearest enemy within 20m every 3s for 30 lightning damage."),
            (FairyAbility.MassHealingWord, "Mass Healing Word", false, "Heal yourself and every ally within 20m for 25 HP."),
            (FairyAbility.IceStorm, "Ice Storm", false, "Hail pounds a 6m area at the point you're looking at: 20 blunt + 30 frost damage and a slow."),
            (FairyAbility.GreaterInvisibility, "Greater Invisibility", false, "Turn invisible for 30s - and stay invisible even while attacking."),
            (FairyAbility.Stoneskin, "Stoneskin", false, "For 60s, blunt, slash and pierce damage you take is halved."),
            (FairyAbility.ConeOfCold, "Cone of Cold", false, "A 12m cone of freezing air: 55 frost damage and a slow."),
            (FairyAbility.MassCureWounds, "Mass Cure Wounds", false, "Heal yourself and every ally within 15m for 45 HP."),
            (FairyAbility.FlameStrike, "Flame Strike", false, "A column of divine fire at the point you're looking at: 30 fire + 30 spirit damage within 4m."),
            (FairyAbility.ChainLightning, "Chain Lightning", false, "Lightning strikes the target you're looking at, then arcs to up to three more: 45 lightning damage each."),
            (FairyAbility.HealSpell, "Heal", false, "Heal yourself or the ally in front of you for 100 HP and cure their afflictions."),
            (FairyAbility.Sunbeam, "Sunbeam", false, "A 30m beam of sunlight: 50 fire damage and a slow to everything in it."),
            (FairyAbility.FindFamiliar, "Find Familiar", false, "Summon a familiar - a spirit raven, rat, frog, snake or spider (you pick) - that follows you and scouts: every 10 s it marks the nearest enemies within 40 m on your map. Lasts until you cast it again to dismiss it."),
            (FairyAbility.FindSteed, "Find Steed", false, "Summon a loyal spectral Lox, saddled and tame, that you can ride. It vanishes after an hour, or when you cast the spell again."),
            (FairyAbility.FindGreaterSteed, "Find Greater Steed", false, "Summon a gryphon, saddled and loyal, that carries you into the sky: hold Ascend to take off and climb, Descend to sink. It stays until you cast the spell again."),
            (FairyAbility.ConjureAnimals, "Conjure Animals", false, "Pick a beast of CR 2 or lower: 8 of CR 1/4, 4 of CR 1/2, 2 of CR 1 or 1 of CR 2 appear and fight for you. Concentration, up to 1 hour. A 5th-level slot doubles the number. Cast again to dismiss them."),
            (FairyAbility.ConjureMinorElementals, "Conjure Minor Elementals", false, "Pick an elemental of CR 2 or lower (mephits, magmin, gargoyle): 4 of CR 1/2 or 1 of CR 2 fight for you. Concentration, up to 1 hour. A 6th-level slot doubles the number."),
            (FairyAbility.ConjureElemental, "Conjure Elemental", false, "Call an air, earth or fire elemental (CR 5) to fight for you. Concentration, up to 1 hour. If your concentration breaks, the elemental turns hostile for 2 minutes. Cast again to dismiss it safely."),
            (FairyAbility.PlanarBinding, "Planar Binding", false, "The elemental, fey, fiend or celestial you look at (20 m) makes a Charisma save against your spell DC. On a failure it serves you for a day (10 days from a 6th-level slot). Your own conjured elemental can't resist, and stays when your concentration ends."),
            (FairyAbility.WildClaws, "Wild Claws", true, "Your teeth or nails sharpen into claws for one melee strike (3.5m): 18 acid (poison) + 8 slash damage. Druid only. Free, short cooldown."),
        };

        public static IEnumerable<FairySpellDef> BuildDefs()
        {
            // The name and description are discarded here, because the def carries localization
            // tokens rather than text.
            foreach (var (ability, _, cantrip, _) in Rows)
            {
                // Tokens take the form `$fairy_spell_x_<ability lowercased>_name` and must match
                // the keys written by `RegisterLocalization`, which omit the `$`. Spell level 0 or
                // 1 passes 1, and anything higher passes 3; for example, `Fireball` at level 3
                // passes 3.
                yield return new FairySpellDef(ability, $"$fairy_spell_x_{ability.ToString().ToLowerInvariant()}_name",
                    cantrip, SpellAccess.SpellLevel(ability) <= 1 ? 1 : 3, FairyTraits.IconFor(ability), $"$fairy_spell_x_{ability.ToString().ToLowerInvariant()}_desc");
            }
        }

        public static void RegisterLocalization()
        {
            var loc = LocalizationManager.Instance.GetLocalization();
            var strings = new Dictionary<string, string>();
            foreach (var (ability, name, cantrip, desc) in Rows)
            {
                // Lowercasing the enum name keeps these keys identical to the tokens built in
                // `BuildDefs`.
                string key = ability.ToString().ToLowerInvariant();
                strings["fairy_spell_x_" + key + "_name"] = name;
                int level = SpellAccess.SpellLevel(ability);
                // Level-0 spells get no cost text. Other spells cost 8 + 7 × level Eitr after the
                // free cast, so level 1 shows 15 Eitr and level 3 shows 29.
                string gate = level == 0 ? "" : " First cast per rest is free, then " + (8 + level * 7) + " Eitr.";
                strings["fairy_spell_x_" + key + "_desc"] = desc + " All damage/healing scales with your character level." + gate;
            }
            FefLoc.AddEnglish(loc, strings);
        }
    }

    public static class FairySpellFx
    {
        /// <summary>
        /// Each call creates its own GameObject holding a point `Light` and a `FadingLight`. Over
        /// `life` seconds the intensity falls linearly to zero and the range moves from
        /// `startRange` to `endRange`, after which the object destroys itself.
        /// </summary>
        public static void SpawnLight(Vector3 pos, Color c, float startRange, float endRange, float intensity, float life)
        {
            var go = new GameObject("FairyRace_SpellFx") { transform = { position = pos } };
            var l = go.AddComponent<Light>(); l.type = LightType.Point; l.color = c; l.range = startRange; l.intensity = intensity;
            var f = go.AddComponent<FadingLight>(); f.Life = life; f.Peak = intensity; f.StartRange = startRange; f.EndRange = endRange;
        }

        public static void Flash(Vector3 pos, Color c, float range = 3f, float life = 0.6f)
        {
            // The range grows by 30% while the light fades; with the defaults it goes from 3 to
            // 3.9 over 0.6 s.
            SpawnLight(pos, c, range, range * 1.3f, 4f, life);
        }

        public static void Nova(Vector3 center, Color c, float radius)
        {
            // A central light grows from half the radius to 1.6 times it, and is surrounded by
            // eight small lights on a horizontal ring at 0.8 × radius.
            SpawnLight(center, c, radius * 0.5f, radius * 1.6f, 6f, 0.6f);
            for (int i = 0; i < 8; i++)
            {
                // Steps of π/4 place the ring lights 45° apart, from 0° to 315°.
                float ang = i * Mathf.PI / 4f;
                SpawnLight(center + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * (radius * 0.8f), c, 1.5f, 3f, 3f, 0.5f);
            }
        }

        public static void Cone(Vector3 origin, Vector3 dir, Color c, float length)
        {
            // Five lights are placed at each fifth of `length` along `dir`, each a little larger
            // than the last. For length 7 they sit at 1.4, 2.8 … 7 m, with start ranges of 2 to 4.
            // `dir` is multiplied by distance, so its magnitude sets the spacing.
            for (int i = 1; i <= 5; i++)
            {
                float d = length * i / 5f;
                SpawnLight(origin + dir * d, c, 1.5f + i * 0.5f, 2.5f + i * 0.6f, 4f, 0.5f);
            }
        }

        public static void Line(Vector3 origin, Vector3 dir, Color c, float length)
        {
            // Roughly one light every 3 m, clamped to between 2 and 12 segments. Length 30 gives n
            // = 10, or 11 lights 3 m apart including both ends; length 100 is capped at 12
            // segments.
            int n = Mathf.Clamp(Mathf.RoundToInt(length / 3f), 2, 12);
            for (int i = 0; i <= n; i++) SpawnLight(origin + dir * (length * i / n), c, 2f, 2.5f, 5f, 0.35f);
        }

        public static void Column(Vector3 groundPos, Color c, float life, float radius = 1.2f)
        {
            // Five lights are stacked 1.5 m apart, up to 6 m above `groundPos`. Each lasts at
            // least 0.4 s even when `life` is smaller.
            for (int i = 0; i < 5; i++)
                SpawnLight(groundPos + Vector3.up * (i * 1.5f), c, radius * 1.5f, radius * 1.8f, 4f, Mathf.Max(0.4f, life));
        }

        public static void Explosion(Vector3 pos, Color c, float radius, Dmg5 type = Dmg5.Fire)
        {
            Nova(pos, c, radius);
            // If `Burst` throws, the exception is logged as a warning, so the light nova spawned
            // just before still plays.
            try { FefSpellFx167.Burst(pos, type, radius); }
            catch (Exception e) { Jotunn.Logger.LogWarning("FairySpellFx.Explosion: " + e.Message); }
        }

        private class FadingLight : MonoBehaviour
        {
            /// <summary>
            /// These are set by `SpawnLight` right after `AddComponent`, so they are already in
            /// place by the first `Update`.
            /// </summary>
            public float Life, Peak, StartRange, EndRange;
            private float _t;
            private Light _l;
            private void Awake() { _l = GetComponent<Light>(); }
            private void Update()
            {
                _t += Time.deltaTime;
                // The 0.01 floor prevents division by zero when `Life` is 0. In that case `p` is 1
                // and the object is destroyed on its first frame.
                float p = Mathf.Clamp01(_t / Mathf.Max(0.01f, Life));
                if (_l != null) { _l.intensity = Peak * (1f - p); _l.range = Mathf.Lerp(StartRange, EndRange, p); }
                if (_t >= Life) Destroy(gameObject);
            }
        }
    }

    // Self buffs, damage-bonus debuffs, scaling damage taken and speed - all through the
    // ordinary Character/Player paths so they register normally.
    [HarmonyPatch(typeof(Character), nameof(Character.Damage), new Type[] { typeof(HitData) })]
    public static class Character_Damage_ExtraSpells_Patch
    {
        // Runs before `Character.Damage` and edits the hit by reference. Defensive reductions on a
        // player victim are applied first, then the attacker's bonuses, so both can affect one
        // hit.
        private static void Prefix(Character __instance, ref HitData hit)
        {
            try
            {
                if (hit == null) return;
                if (__instance is Player victim)
                {
                    var ftv = victim.GetComponent<FairyTraits>();
                    if (ftv != null)
                    {
                        // `Shield` and `Blur` do not stack; `Shield` takes precedence. The factors
                        // 0.3 and 0.65 match the 70% and 35% reductions in their descriptions.
                        if (ftv.ShieldActive) SubclassMechanics.ScaleAll(ref hit.m_damage, 0.3f);
                        else if (ftv.BlurActive) SubclassMechanics.ScaleAll(ref hit.m_damage, 0.65f);
                        // `Stoneskin` multiplies on top of `Shield` or `Blur`, halving the
                        // already-reduced blunt, slash and pierce values.
                        if (ftv.StoneskinActive)
                        {
                            hit.m_damage.m_blunt *= 0.5f;
                            hit.m_damage.m_slash *= 0.5f;
                            hit.m_damage.m_pierce *= 0.5f;
                        }
                    }
                }
                // Bonuses apply only when another player is the attacker; self-inflicted hits and
                // hits from creatures are skipped. The victim can be any `Character`.
                if (!(hit.GetAttacker() is Player p) || p == __instance) return;
                var ft = p.GetComponent<FairyTraits>();
                if (ft == null) return;
                bool weapon = SubclassMechanics.IsWeaponHit(hit);
                float lv = SubclassMechanics.LevelScale(p);
                // `Bless` and `Hex` multiply together, for 1.15 × 1.2 = 1.38. They run before the
                // flat blunt additions below, so those additions are not scaled. For example, 50
                // slash becomes 69 slash, then `Shillelagh` adds 10 × level scale in blunt.
                if (FairyTraits.BlessedBy(p)) SubclassMechanics.ScaleAll(ref hit.m_damage, 1.15f);
                if (ft.IsHexed(__instance)) SubclassMechanics.ScaleAll(ref hit.m_damage, 1.2f);
                if (weapon && ft.ShillelaghActive) hit.m_damage.m_blunt += 10f * lv;
                // Because of the `&&` short-circuit, the Thunderous Smite charge is consumed only
                // by weapon hits, and spell hits leave it in place.
                if (weapon && ft.TryConsumeThunderousSmite())
                {
                    hit.m_damage.m_blunt += 20f * lv;
                    hit.m_pushForce += 120f;
                    hit.m_staggerMultiplier *= 3f;
                    FairySpellFx.Flash(__instance.GetCenterPoint(), new Color(0.6f, 0.75f, 1f), 4f, 0.4f);
                }
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("Extra spells damage hook: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.GetEquipmentMovementModifier))]
    public static class Player_Movement_ExtraSpells_Patch
    {
        private static void Postfix(Player __instance, ref float __result)
        {
            var ft = __instance.GetComponent<FairyTraits>();
            // Adds a flat 0.5 to the equipment movement modifier, matching Haste's +50% move
            // speed.
            if (ft != null && ft.HasteActive) __result += 0.5f;
        }
    }

    /// <summary>
    /// `UseStamina` is patched by string name rather than `nameof`, since its name is given as a
    /// string here.
    /// </summary>
    [HarmonyPatch(typeof(Player), "UseStamina")]
    public static class Player_UseStamina_ExtraSpells_Patch
    {
        private static void Prefix(Player __instance, ref float v)
        {
            // Zero or negative amounts are left alone, so only real costs are reduced by Haste's
            // 0.7 factor.
            if (v <= 0f) return;
            var ft = __instance.GetComponent<FairyTraits>();
            if (ft != null && ft.HasteActive) v *= 0.7f;
        }
    }

    // Max health via the food total.
    [HarmonyPatch(typeof(Player), nameof(Player.GetTotalFoodValue))]
    public static class Character_MaxHealth_ExtraSpells_Patch
    {
        private static void Postfix(Player __instance, ref float hp)
        {
            // A flat 20 is added to the food total while `AidedBy` reports the player as aided.
            if (__instance != null && FairyTraits.AidedBy(__instance)) hp += 20f;
        }
    }

    // Spells are always active; ClearLegacy drops the old per-spell opt-out key.
    public static class SpellToggles
    {
        public const string LegacyKey = "fef.spells.inactive";

        public static void ClearLegacy(Player p)
        {
            if (p == null) return;
            // Removes the key from the player's custom data dictionary, if that dictionary exists.
            p.m_customData?.Remove(LegacyKey);
        }

        /// <summary>
        /// Ignores both arguments, so no spell can be switched off.
        /// </summary>
        public static bool IsActive(Player p, FairyAbility a) => true;
    }

    public class FairyButtonHints : MonoBehaviour
    {
        /// <summary>
        /// Bound in `Init`; until then it is null, and `OnGUI` draws nothing.
        /// </summary>
        public static ConfigEntry<bool> Show;
        /// <summary>
        /// Shared by all instances. It is created lazily inside `OnGUI` because `GUI.skin` is only
        /// usable during GUI calls.
        /// </summary>
        private static GUIStyle s_style;
        private string _cached;
        /// <summary>
        /// `_cached` holds the joined hint line, and `_nextBuild` is the `Time.time` at which it
        /// will next be rebuilt.
        /// </summary>
        private float _nextBuild;

        /// <summary>
        /// Skips IMGUI's layout pass, since only `GUI.Label` with an explicit rect is used.
        /// </summary>
        private void Awake() { useGUILayout = false; }

        public static void Init(ConfigFile cfg)
        {
            Show = cfg.Bind("1 Controller", "ShowButtonHints", true,
                "While using a controller, show the mod's button combos at the bottom of the screen.");
            // `DontDestroyOnLoad` keeps the overlay alive across scene loads. Each call to `Init`
            // creates another overlay object.
            var go = new GameObject("FairyButtonHints"); DontDestroyOnLoad(go); go.AddComponent<FairyButtonHints>();
        }

        private void OnGUI()
        {
            // Drawing happens only on the repaint event, so the label is not processed again for
            // input or layout events.
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            if (Show == null || !Show.Value || Player.m_localPlayer == null || !FairyPad.GamepadActive()) return;
            // The hints are hidden whenever any menu, picker, map or build selection is open.
            if (InventoryGui.IsVisible() || Menu.IsVisible() || Minimap.IsOpen() || FairyTraits.SpellPickerOpen
                || FairyAdventurersLog.IsOpen || FairyStationPicker.IsOpen || Hud.IsPieceSelectionVisible()) return;
            // The text is rebuilt at most every 2 seconds, so binding changes and flight
            // eligibility show up after a short delay.
            if (Time.time >= _nextBuild)
            {
                _nextBuild = Time.time + 2f;
                var parts = new List<string>();
                // The `Fly` hint appears only when either the race or the class grants flight.
                if (Race.CanFlyRace(Player.m_localPlayer) || FairyClassAbilities.ClassGrantsFlight(Player.m_localPlayer))
                    Add("Fly", FairyPad.ToggleFlight);
                Add("Next spell", FairyPad.NextSpell);
                Add("Cast", FairyPad.CastSpell);
                Add("Class", FairyPad.ClassPrimary);
                Add("Race", FairyPad.RacePrimary);
                Add("Sheet", FairyPad.CharacterSheet);
                _cached = string.Join("     ", parts);
                // This local function appends to `parts` from the enclosing block.
                void Add(string label, ConfigEntry<string> e)
                {
                    string d = FairyPad.Describe(e);
                    // `Describe` returns "-" for a combo it cannot show, and that entry is
                    // omitted.
                    if (d != "-") parts.Add(d + " " + label);
                }
            }
            if (string.IsNullOrEmpty(_cached)) return;
            if (s_style == null)
            {
                s_style = new GUIStyle(GUI.skin.label) { fontSize = 14, alignment = TextAnchor.MiddleCenter };
                s_style.normal.textColor = new Color(1f, 1f, 1f, 0.8f);
            }
            // `PushGui` returns the previous GUI matrix, which is restored after drawing, and
            // outputs the screen size in scaled GUI units. The label sits 34 units above the
            // bottom edge and is 24 units tall.
            var guiMatrix = FefAccessibility.PushGui(out float guiWidth, out float guiHeight);
            GUI.Label(new Rect(0f, guiHeight - 34f, guiWidth, 24f), FefLoc.L(_cached), s_style);
            GUI.matrix = guiMatrix;
        }
    }
}
