using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Race bodies beyond size: a natural weapon for four races (their unarmed
    /// strikes add a damage die), swim speed and held breath for the swimmers,
    /// sunlight sensitivity for the three dark races, and Feline Agility's
    /// recharge for Catfolk.
    ///
    /// Sunlight is measured for the local player only, twice a second, and kept
    /// as local state for the damage hook to read.
    /// </summary>
    [HarmonyPatch(typeof(Player), "Awake")]
    public static class Player_Awake_PelmezoRaceBody_Patch
    {
        static void Postfix(Player __instance)
        {
            // Each component is added only if missing, so a second Awake on the same object does
            // not stack them.
            if (__instance.GetComponent<PelmezoRaceBodyState>() == null)
                __instance.gameObject.AddComponent<PelmezoRaceBodyState>();
            if (__instance.GetComponent<PelmezoSwimDiveTint>() == null)
                __instance.gameObject.AddComponent<PelmezoSwimDiveTint>();
        }
    }

    /// While a breath is held, the drown damage timer is reset on every
    /// swimming tick, so drowning does not set in.
    [HarmonyPatch(typeof(Player), "OnSwimming")]
    public static class Player_OnSwimming_HoldBreath_Patch
    {
        static void Prefix(Player __instance)
        {
            var s = __instance.GetComponent<PelmezoRaceBodyState>();
            // Breath has to be positive as well, so once it runs out the timer runs and drowning
            // sets in.
            if (s != null && s.HoldingBreath)
                __instance.m_drownDamageTimer = 0f;
        }
    }

    [HarmonyPatch(typeof(Character), "Damage", typeof(HitData))]
    public static class Character_Damage_PelmezoRaceBody_Patch
    {
        static void Prefix(Character __instance, HitData hit)
        {
            try
            {
                if (hit == null) return;
                // Only player attackers count, and hits on oneself are skipped.
                if (!(hit.GetAttacker() is Player p) || p == __instance) return;
                string race = Race.Get(p);
                bool fist = hit.m_skill == Skills.SkillType.Unarmed;
                if (fist)
                {
                    var nw = PelmezoRaceBody.NaturalWeapon(race);
                    if (nw.die > 0)
                    {
                        // The natural weapon's die is rolled and scaled (see NaturalWeaponDamage)
                        // and added on top of the strike's own damage.
                        float dmg = PelmezoRaceBody.NaturalWeaponDamage(UnityEngine.Random.Range(1, nw.die + 1), SubclassMechanics.LevelScale(p));
                        // A Slash-typed weapon adds pierce damage, any other type adds slash,
                        // which gives the types the summary names.
                        if (nw.type == HitData.DamageType.Slash) hit.m_damage.m_pierce += dmg;
                        else hit.m_damage.m_slash += dmg;
                    }
                }
                // InSunlight is true only for the local player, so only that player's outgoing
                // hits are cut to 70% here.
                if (!PelmezoRaceBody.AttackRollsOn && PelmezoRaceBody.InSunlight(p))
                    hit.m_damage.Modify(0.7f);
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("Race body damage hook: " + e.Message); }
        }
    }

    public class PelmezoRaceBodyState : MonoBehaviour
    {
        private Player _player;
        private float _nextSun;
        private bool _sunShown;
        private bool _holding;
        public float FelineUntil;
        public bool HoldingBreath { get { return _holding && _breathLeft > 0f; } }
        public float BreathLeft { get { return _breathLeft; } }

        /// <summary>
        /// -1 until the first Update sets it; HoldingBreath needs it above 0, so nothing is held
        /// before then.
        /// </summary>
        private float _breathLeft = -1f;

        void Awake() { _player = GetComponent<Player>(); }
        public bool FelineActive { get { return Time.time < FelineUntil; } }

        /// Feline Agility is ready again when you've stayed still for 6 seconds
        /// or 60 seconds have passed since its last use; it does not recharge
        /// while it is running.
        public bool FelineReady = true;
        public float FelineUsedAt = -999f;

        void Update()
        {
            // Components sit on every player, but only the local one measures sunlight and tracks
            // breath.
            if (_player == null || _player != Player.m_localPlayer) return;
            float dt = Time.deltaTime;
            string race = Race.Get(_player);

            if (Time.time >= _nextSun)
            {
                // _nextSun starts at 0, so the first Update measures at once and then every half
                // second.
                _nextSun = Time.time + 0.5f;
                bool on = false;
                try { on = PelmezoRaceBody.MeasureSunlight(_player); } catch { }
                PelmezoRaceBody.SetSun(on);
                // The measurement is stored even with the option off; the message only reflects
                // whether the effect applies.
                bool sticking = on && PelmezoRaceBody.SunlightSensitivity?.Value != false;
                if (sticking != _sunShown)
                {
                    _sunShown = sticking;
                    _player.Message(MessageHud.MessageType.TopLeft,
                        PelmezoLoc.L(sticking ? "Sunlight Sensitivity: the sun glares in your eyes (disadvantage on attacks and Perception)." : "Out of the glare - your eyes recover."));
                }
            }

            // Holding breath: with the head under water, or swimming out of
            // stamina at the surface.
            PelmezoSwimDive.Tick(_player);
            bool under = PelmezoSwimDive.HeadUnder;
            // Water breathers get an endless breath; otherwise the racial breath in seconds, 0
            // when it is turned off.
            float goal = PelmezoSwimDive.BreathesWater(_player)
                ? float.PositiveInfinity : PelmezoRaceBody.BreathSeconds(_player);
            if (under && goal <= 0f) goal = 30f;   // racial breath off: a dive still gets 30s
            if ((_player.IsSwimming() && !_player.HaveStamina(0f)) || under)
            {
                // Out of stamina at the surface with breath off: no held breath, so drowning
                // follows the game's own timer.
                if (goal <= 0f) { _breathLeft = goal; _holding = false; }
                else if (!_holding)
                {
                // A new hold starts with a full breath, so surfacing and diving again refills it.
                _holding = true;
                _breathLeft = goal;
                    _player.Message(MessageHud.MessageType.TopLeft, PelmezoLoc.L(
                        float.IsPositiveInfinity(goal) ? "You breathe the water as easily as air."
                        : under ? "You hold your breath (" + Mathf.RoundToInt(goal) + "s)."
                        : "Out of breath - you hold it (" + Mathf.RoundToInt(goal) + "s before you start drowning)."));
                }
                else if (float.IsPositiveInfinity(goal) || goal < _breathLeft) _breathLeft = goal;
                else if (!float.IsPositiveInfinity(_breathLeft))
                {
                    float was = _breathLeft;
                    _breathLeft -= dt;
                    // The warning fires once, on the frame the breath crosses zero.
                    if (was > 0f && _breathLeft <= 0f)
                        _player.Message(MessageHud.MessageType.Center, PelmezoLoc.L("You can't hold your breath any longer!"));
                }
            }
            else { _breathLeft = goal; _holding = false; }

            // Feline readiness: still for 6s (or 60s since the last use).
            if (race == "Catfolk")
            {
                Vector3 v = _player.GetVelocity(); v.y = 0f;
                // Horizontal speed of 0.3 or more, or the ability running, restarts the stillness
                // timer.
                if (v.magnitude >= 0.3f || FelineActive) _stillSince = -1f;
                else if (_stillSince < 0f) _stillSince = Time.time;
                // Recharge is only checked while the ability is used up and not running.
                if (!FelineReady && !FelineActive)
                {
                    bool ready = PelmezoRaceBody.FelineRecharged(
                        _stillSince < 0f ? 0f : Time.time - _stillSince,
                        Time.time - FelineUsedAt);
                    if (ready)
                    {
                        FelineReady = true;
                        PelmezoAbilityCd.Clear("R2");
                        _player.Message(MessageHud.MessageType.TopLeft, PelmezoLoc.L("Feline Agility is ready again."));
                    }
                }
            }

            // Horns "just dashed" detection: distance run on the ground, reset
            // after half a second without running.
            if (race == "Minotaur")
            {
                Vector3 pos = _player.transform.position;
                if (_player.IsRunning() && _player.IsOnGround())
                {
                    // More than half a second without running restarts the distance count.
                    if (Time.time - _lastRunAt > 0.5f) _runDist = 0f;
                    Vector3 d = pos - _lastPos; d.y = 0f;
                    // Steps of 3 m or more in one frame are not counted, which also drops the
                    // first frame when _lastPos is still at the origin.
                    if (d.magnitude < 3f) _runDist += d.magnitude;   // ignore teleports
                    _lastRunAt = Time.time;
                }
                _lastPos = pos;
            }
        }

        float _stillSince = -1f;
        float _runDist, _lastRunAt = -999f;
        public float LastHornChargeAt = -999f;
        Vector3 _lastPos;
        public bool JustDashed
        {
            get
            {
                // Counts as a dash after 6 m of running within the last 1.5 s, or within 3 s of a
                // horn charge.
                return (_runDist >= 6f && Time.time - _lastRunAt < 1.5f)
                    || Time.time - LastHornChargeAt < 3f;
            }
        }
    }

    public static class PelmezoRaceBody
    {
        public static ConfigEntry<bool> SunlightSensitivity;
        public static ConfigEntry<bool> RaceSwimming;
        public static ConfigEntry<float> HoldBreathSecondsPerMinute;

        public static void Init(ConfigFile cfg)
        {
            SunlightSensitivity = cfg.Bind("2 Races", "SunlightSensitivity", true,
                FairyRacePlugin.AdminOnly("Drow, duergar and kobold players have disadvantage on attack rolls and sight Perception outdoors in direct sunlight."));
            RaceSwimming = cfg.Bind("2 Races", "RaceSwimming", true,
                FairyRacePlugin.AdminOnly("Races with a swim speed (Triton, Tidekin, Lizardfolk, Shellfolk) swim faster and longer, and every race holds its breath for a while before drowning."));
            HoldBreathSecondsPerMinute = cfg.Bind("2 Races", "HoldBreathSecondsPerMinute", 10f,
                FairyRacePlugin.AdminOnly("Real seconds per 5e minute of held breath (1 + CON minutes for most races, 15 for lizardfolk, 60 for shellfolk). 0 turns holding your breath off."));
            PelmezoSwimDive.Init(cfg);
        }

        public static float ScaleOf(string raceId)
        {
            // Fairy is fixed at 0.7; other races use their definition's multiplier, and an unknown
            // race gets 1.
            if (raceId == "Fairy") return 0.7f;
            var d = RaceDefs.Get(raceId);
            return d != null ? d.ScaleMultiplier : 1f;
        }

        /// Size line for the creation panel, from the race's scale.
        public static string SizeText(string raceId)
        {
            float s = ScaleOf(raceId);
            // Scales within 1% of 1 read as plain Medium. Fairy's 0.7 gives "Small (70% of human
            // height)".
            string slot = s < 0.99f ? "Small" : (s > 1.01f ? "Medium, large build" : "Medium");
            return slot + " (" + Mathf.RoundToInt(s * 100f) + "% of human height)";
        }

        // ---- natural weapons (unarmed strikes) ----

        /// Die, type and form of the race's unarmed strikes. Catfolk and
        /// Shellfolk claws add slash damage, a Minotaur's horns and a
        /// Lizardfolk's bite add pierce damage.
        public static (int die, HitData.DamageType type, string form) NaturalWeapon(string race)
        {
            switch (race)
            {
                case "Shellfolk": return (4, HitData.DamageType.Blunt, "claws");
                case "Catfolk": return (4, HitData.DamageType.Blunt, "cat's claws");
                case "Minotaur": return (6, HitData.DamageType.Slash, "horns");
                case "Lizardfolk": return (6, HitData.DamageType.Slash, "bite");
                default: return (0, HitData.DamageType.Blunt, null);
            }
        }

        /// Damage of one natural strike: the die's roll times 3, scaled by the
        /// attacker's level.
        public static float NaturalWeaponDamage(int roll, float levelScale)
        {
            // A roll of 4 at level scale 1.5 gives 4 × 3 × 1.5 = 18.
            return roll * 3f * levelScale;
        }

        /// Natural armor: without body armor, armor class is at least this value.
        public static int NaturalArmorFloor(string race)
        {
            switch (race)
            {
                case "Shellfolk": return 17;   // Natural Armor: AC 17 before worn armor
                default: return 0;
            }
        }

        public static int ApplyNaturalArmorFloor(string race, int ac, bool bodyArmor)
        {
            int floor = NaturalArmorFloor(race);
            // Body armor keeps the computed AC; otherwise the higher of the two. Shellfolk with AC
            // 12 and no body armor gets 17; with AC 18 it keeps 18.
            return bodyArmor || floor <= ac ? ac : floor;
        }

        // ---- swim speed and held breath ----

        public static bool HasSwimSpeed(string race)
        {
            return race == "Triton" || race == "Tidekin" || race == "Lizardfolk" || race == "Shellfolk";
        }

        public static bool Amphibious(string race) { return race == "Triton" || race == "Tidekin"; }

        public static float SwimSpeedBonus(string race)
        {
            // The option counts as on until the config has been bound.
            return HasSwimSpeed(race) && RaceSwimming?.Value != false ? 0.5f : 0f;
        }

        public static float SwimStaminaSaving(string race)
        {
            return HasSwimSpeed(race) && RaceSwimming?.Value != false ? 0.5f : 0f;
        }

        /// How long the race holds its breath under water, in 5e minutes:
        /// most races 1 + their CON modifier, Lizardfolk 15, Shellfolk 1 hour,
        /// Triton and Tidekin never drown.
        public static float HoldBreathMinutes(string race, int conMod)
        {
            if (Amphibious(race)) return float.PositiveInfinity;
            if (race == "Shellfolk") return 60f;
            if (race == "Lizardfolk") return 15f;
            // Base 1 minute plus the CON modifier, never below half a minute.
            return Mathf.Max(0.5f, 1f + conMod);
        }

        public static float BreathSeconds(float minutes, float secondsPerMinute)
        {
            // Negative products are clamped to 0; infinity stays infinite. 3 minutes at 10 seconds
            // per minute is 30 s, Shellfolk's 60 is 600 s.
            return float.IsPositiveInfinity(minutes) ? float.PositiveInfinity : Mathf.Max(0f, minutes * secondsPerMinute);
        }

        public static float BreathSeconds(Player p)
        {
            if (p == null || RaceSwimming?.Value == false) return 0f;
            float spm = HoldBreathSecondsPerMinute != null ? HoldBreathSecondsPerMinute.Value : 10f;
            // 0 or less turns holding breath off.
            if (spm <= 0f) return 0f;
            return BreathSeconds(HoldBreathMinutes(Race.Get(p), FifthEd.Mod(p, Abil.CON)), spm);
        }

        // ---- sunlight sensitivity ----

        public static bool HasSunlightSensitivity(string race)
        {
            return race == "Drow" || race == "Duergar" || race == "Kobold";
        }

        /// The measured condition as one predicate: daylight, outdoors, not under
        /// cover, not in the Mistlands and not under a dark sky.
        public static bool SunlightApplies(bool daylight, bool interior, bool roofed, bool mistlands, bool darkSky)
        {
            return daylight && !interior && !roofed && !mistlands && !darkSky;
        }
        public static bool InSunlight(Player p)
        {
            return p != null && p == Player.m_localPlayer && s_inSun
                && SunlightSensitivity?.Value != false;
        }

        public static bool MeasureSunlight(Player p)
        {
            // A forced value applies only to sun-sensitive races; other races are never in
            // sunlight.
            if (ForceSun.HasValue) return ForceSun.Value && HasSunlightSensitivity(Race.Get(p));
            if (p == null || !HasSunlightSensitivity(Race.Get(p))) return false;
            Vector3 pos = p.transform.position;
            bool interior = p.InInterior();
            bool day = EnvMan.instance != null && PelmezoBestiary.IsOutdoorDaylight(pos);
            // Leaves early for night or indoors, before the biome, cover and sky checks are made.
            if (!day || interior) return false;
            bool mistlands = Heightmap.FindBiome(pos) == Heightmap.Biome.Mistlands;
            // Half or more cover over the eyes counts as roofed.
            bool roofed = PelmezoRaceTraits.CoverAt(p.GetEyePoint()) >= 0.5f;
            bool darkSky = PelmezoRaceTraits.SkyDarkness(pos, true) > 0.5f;
            return SunlightApplies(day, interior, roofed, mistlands, darkSky);
        }
        static bool s_inSun;
        internal static void SetSun(bool on) { s_inSun = on; }

        /// Studio: pins the measured condition (true or false) for sun-sensitive
        /// races regardless of the sky; null measures it.
        public static bool? ForceSun = null;

        /// True when dice-rolled attacks are on; otherwise sunlight sensitivity
        /// falls back to a flat damage penalty.
        public static bool AttackRollsOn { get { return FairyCombat.DiceRolls != null && FairyCombat.DiceRolls.Value
            && FifthEdCombat.AttackRolls != null && FifthEdCombat.AttackRolls.Value; } }

        /// Feline Agility recharges when you've stayed still 6 seconds, or 60
        /// seconds have gone by since the last use.
        public static bool FelineRecharged(float stillFor, float sinceUse)
        {
            return stillFor >= 6f || sinceUse >= 60f;
        }

        // ---- the sheet browser's description ----

        /// The race's whole body block as plain text, for the sheet browser.
        public static string TraitText(string race)
        {
            var lines = new List<string>();
            var nw = NaturalWeapon(race);
            if (nw.die > 0)
            {
                lines.Add("Natural weapon: your unarmed strikes add 1d" + nw.die
                    + " " + nw.type.ToString().ToLowerInvariant() + " (" + nw.form + ")");
            }
            if (HasSwimSpeed(race))
                lines.Add("Swim speed: 50% faster swimming, half the swim stamina");
            if (Amphibious(race)) lines.Add("Amphibious: never drowns");
            else if (race == "Lizardfolk") lines.Add("Hold Breath: 15 minutes before you drown");
            else if (race == "Shellfolk") lines.Add("Hold Breath: 1 hour before you drown");
            if (HasSunlightSensitivity(race))
                lines.Add("Sunlight Sensitivity: disadvantage on attack rolls and sight Perception outdoors in direct sunlight");
            switch (race)
            {
                case "Catfolk": lines.Add("Active (J): Feline Agility - double speed for 6s; recharges when you stand still for 6s (or after 60s)"); break;
                case "Minotaur": lines.Add("Active (J): Hammering Horns - a horn attack (1d6 piercing) that shoves the target unless it makes a STR save; double dice right after a dash or Horn Charge (8s cooldown)");
                    break;
                case "Gnome": lines.Add("Active (H): Tinker - a clockwork fire starter that lights the fire next to you; crouch for a clockwork lantern that glows for 5 minutes (1 wood + 1 resin, 10s cooldown)"); break;
                case "DeepGnome": lines.Add("Active (H): Svirfneblin Magic - Blur for 30s (90s cooldown). Active (J): Stone Camouflage - nearly unseen for 12s (30s cooldown)");
                    break;
                case "Dwarf": case "HighlandDwarf":
                    lines.Add("Active (H): Dwarven Fortitude - take the Dodge action for a round and, if you're hurt, spend a hit die to heal (20s cooldown)"); break;
            }
            // Lines are joined with ". "; a race with no body traits gives null, not an empty
            // string.
            return lines.Count > 0 ? string.Join(". ", lines) : null;
        }

        /// The creation panel's preview: the chosen race's scale on the model's
        /// Visual child. The first preview saves the original scale, and
        /// RestorePreviewScale puts it back.
        static Vector3? s_previewSavedScale;

        public static void ApplyPreviewScale(Player p, string raceId)
        {
            var visual = p != null ? p.transform.Find("Visual") : null;
            if (visual == null) return;
            // Only the first preview saves the scale, so switching races repeatedly still restores
            // the original.
            if (!s_previewSavedScale.HasValue) s_previewSavedScale = visual.localScale;
            float s = ScaleOf(raceId);
            visual.localScale = Vector3.one * s;
        }

        public static void RestorePreviewScale(Player p)
        {
            if (!s_previewSavedScale.HasValue) return;
            var visual = p != null ? p.transform.Find("Visual") : null;
            if (visual != null) visual.localScale = s_previewSavedScale.Value;
            // Cleared even when the Visual child is gone, so the next preview saves afresh.
            s_previewSavedScale = null;
        }
    }
}
