using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace FairyRace
{
    // ---- Race body mechanics: sunlight sensitivity, natural weapons, swimming/breath races ----
    // 'Sunlight sensitivity' is disadvantage on attack rolls and sight-based Perception while
    // in direct sunlight; held breath follows Constitution-based breath rules.
    public static class FefRaceBody
    {
        public static ConfigEntry<bool> SunlightSensitivity;
        public static ConfigEntry<bool> RaceSwimming;
        public static ConfigEntry<float> HoldBreathSecondsPerMinute;

        static bool s_inSun;

        // Test hook: force the sunlight measurement (null = live measurement).
        public static bool? ForceSun = null;

        public static void Init(ConfigFile cfg)
        {
            SunlightSensitivity = cfg.Bind("2 Races", "SunlightSensitivity", true,
                FairyRacePlugin.AdminOnly("Drow, duergar and kobold players have disadvantage on attack rolls and sight Perception outdoors in direct sunlight."));
            RaceSwimming = cfg.Bind("2 Races", "RaceSwimming", true,
                FairyRacePlugin.AdminOnly("Races with a swim speed (Triton, Tidekin, Lizardfolk, Shellfolk) swim faster and longer, and every race holds its breath for a while before drowning."));
            HoldBreathSecondsPerMinute = cfg.Bind("2 Races", "HoldBreathSecondsPerMinute", 10f,
                FairyRacePlugin.AdminOnly("Real seconds per 5e minute of held breath (1 + CON minutes for most races, 15 for lizardfolk, 60 for shellfolk). 0 turns holding your breath off."));
            FefSwimDive.Init(cfg);
        }

        // ---- Body size ----
        public static float ScaleOf(string raceId)
        {
            if (raceId == "Fairy") return 0.7f;
            var d = RaceDefs.Get(raceId);
            return d == null ? 1f : d.ScaleMultiplier;
        }

        public static string SizeText(string raceId)
        {
            float s = ScaleOf(raceId);
            // Tolerance bands of 0.01 keep float scales near 1 reading as plain Medium; a scale of
            // 0.7 reads as "Small (70% of human height)".
            string tier = s < 0.99f ? "Small" : s > 1.01f ? "Medium, large build" : "Medium";
            return tier + " (" + Mathf.RoundToInt(s * 100f) + "% of human height)";
        }

        // ---- Natural weapons (the 5e unarmed-attack equivalents) ----
        public static (int baseSides, HitData.DamageType type, string name) NaturalWeapon(string race)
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

        // The die roll times three, scaled by level.
        public static float NaturalWeaponDamage(int roll, float levelScale) => roll * 3f * levelScale;

        // ---- Natural armor: only Shellfolk have innate armor ----
        public static int NaturalArmorFloor(string race) => race == "Shellfolk" ? 17 : 0;

        // Body armor OVERRIDES innate armor.
        public static int ApplyNaturalArmorFloor(string race, int ac, bool bodyArmor)
        {
            int floor = NaturalArmorFloor(race);
            // Example: Shellfolk at AC 14 with no body armour get 17; at AC 18, or wearing any
            // body armour, they keep their own AC.
            return bodyArmor || floor <= ac ? ac : floor;
        }

        // ---- Swimming speed and endurance races ----
        public static bool HasSwimSpeed(string race) =>
            race == "Triton" || race == "Tidekin" || race == "Lizardfolk" || race == "Shellfolk";

        public static bool Amphibious(string race) => race == "Triton" || race == "Tidekin";

        // Extra swim-speed share of the base.
        public static float SwimSpeedBonus(string race) =>
            HasSwimSpeed(race) && RaceSwimming?.Value != false ? 0.5f : 0f;

        // Half the stamina cost of active swimming.
        public static float SwimStaminaSaving(string race) =>
            HasSwimSpeed(race) && RaceSwimming?.Value != false ? 0.5f : 0f;

        // ---- Held breath, in 5e minutes ----
        // Most races: 1 + Constitution modifier (at least half a minute);
        // lizardfolk 15 minutes, shellfolk 1 hour, amphibious infinite.
        public static float HoldBreathMinutes(string race, int conMod)
        {
            if (Amphibious(race)) return float.PositiveInfinity;
            if (race == "Shellfolk") return 60f;
            if (race == "Lizardfolk") return 15f;
            // Example: CON modifier -1 gives 0 minutes, which is raised to 0.5; modifier +2 gives
            // 3 minutes, which is 30 real seconds at the default 10 s per minute.
            return Mathf.Max(0.5f, 1f + conMod);
        }

        // Real seconds of holding your breath; the slider scales the 5e minutes into real seconds.
        public static float BreathSeconds(float minutes, float secondsPerMinute) =>
            float.IsPositiveInfinity(minutes) ? float.PositiveInfinity : Mathf.Max(0f, minutes * secondsPerMinute);

        // The same with the server config: 0 s while RaceSwimming is off.
        public static float BreathSeconds(Player p)
        {
            // A missing config (null) counts as on; only an explicit false turns breath holding
            // off.
            if (p == null || RaceSwimming?.Value == false) return 0f;
            // 10 matches the bound default, used before Init has run.
            float spm = HoldBreathSecondsPerMinute != null ? HoldBreathSecondsPerMinute.Value : 10f;
            if (spm <= 0f) return 0f; // 0 turns holding your breath off
            return BreathSeconds(HoldBreathMinutes(Race.Get(p), FifthEd.Mod(p, Abil.CON)), spm);
        }

        // ---- Sunlight sensitivity ----
        public static bool HasSunlightSensitivity(string race) =>
            race == "Drow" || race == "Duergar" || race == "Kobold";

        // True where the sun glares in: a daylight, non-interior, uncovered, non-Mistlands position
        // under a sky that isn't darkened.
        public static bool SunlightApplies(bool daylight, bool interior, bool roofed, bool mistlands, bool darkSky) =>
            daylight && !interior && !roofed && !mistlands && !darkSky;

        public static bool InSunlight(Player p)
        {
            return p != null && p == Player.m_localPlayer && s_inSun
                && (SunlightSensitivity == null || SunlightSensitivity.Value);
        }

        // Outdoor daylight test, roof cover, the Mistlands biome rule and sky darkness.
        public static bool MeasureSunlight(Player p)
        {
            // The test override still respects race, so a forced sun never affects races without
            // sensitivity.
            if (ForceSun.HasValue) return ForceSun.Value && HasSunlightSensitivity(Race.Get(p));
            if (p == null || !HasSunlightSensitivity(Race.Get(p))) return false;
            Vector3 at = p.transform.position;
            bool interior = p.InInterior();
            bool daylight = EnvMan.instance != null && FefBestiary.IsOutdoorDaylight(at);
            if (!daylight || interior) return false;
            bool mistlands = Heightmap.FindBiome(at) == Heightmap.Biome.Mistlands;
            // Half or more cover above the eye point counts as roofed.
            bool roofed = FefRaceTraits.CoverAt(p.GetEyePoint()) >= 0.5f;
            bool darkSky = FefRaceTraits.SkyDarkness(at, countAmbient: true) > 0.5f;
            return SunlightApplies(daylight, interior, roofed, mistlands, darkSky);
        }

        internal static void SetSun(bool on) { s_inSun = on; }

        // ---- Effect hooks ----
        // True when both the dice-roll and the attack-roll options are on.
        public static bool AttackRollsOn =>
            FairyCombat.DiceRolls != null && FairyCombat.DiceRolls.Value && FifthEdCombat.AttackRolls != null && FifthEdCombat.AttackRolls.Value;

        // ---- Catfolk Feline Agility: recharges after 6 s of standing still (or 60 s) ----
        public static bool FelineRecharged(float stillFor, float sinceUse) => stillFor >= 6f || sinceUse >= 60f;

        // ---- Status strips ----
        public static string TraitText(string race)
        {
            var parts = new List<string>();
            var nw = NaturalWeapon(race);
            if (nw.baseSides > 0)
                parts.Add("Natural weapon: your unarmed strikes add 1d" + nw.baseSides + " " + nw.type.ToString().ToLowerInvariant() + " (" + nw.name + ")");
            if (HasSwimSpeed(race)) parts.Add("Swim speed: 50% faster swimming, half the swim stamina");
            if (Amphibious(race)) parts.Add("Amphibious: never drowns");
            else if (race == "Lizardfolk") parts.Add("Hold Breath: 15 minutes before you drown");
            else if (race == "Shellfolk") parts.Add("Hold Breath: 1 hour before you drown");
            if (HasSunlightSensitivity(race)) parts.Add("Sunlight Sensitivity: disadvantage on attack rolls and sight Perception outdoors in direct sunlight");
            switch (race)
            {
                case "Catfolk": parts.Add("Active (J): Feline Agility - double speed for 6s; recharges when you stand still for 6s (or after 60s)"); break;
                case "Minotaur": parts.Add("Active (J): Hammering Horns - a horn attack (1d6 piercing) that shoves the target unless it makes a STR save; double dice right after a dash or Horn Charge (8s cooldown)"); break;
                case "Gnome": parts.Add("Active (H): Tinker - a clockwork fire starter that lights the fire next to you; crouch for a clockwork lantern that glows for 5 minutes (1 wood + 1 resin, 10s cooldown)"); break;
                case "DeepGnome":
                    parts.Add("Active (H): Svirfneblin Magic - Blur for 30s (90s cooldown). Active (J): Stone Camouflage - nearly unseen for 12s (30s cooldown)");
                    break;
                case "Dwarf":
                case "HighlandDwarf":
                    parts.Add("Active (H): Dwarven Fortitude - take the Dodge action for a round and, if you're hurt, spend a hit die to heal (20s cooldown)");
                    break;
            }
            // Races with no traits return null rather than an empty string.
            return parts.Count == 0 ? null : string.Join(". ", parts);
        }

        // ---- Race change preview: scale the player's visual to the race's body size
        // while the preview runs, and restore it afterwards.
        static Vector3? s_previewSavedScale;

        public static void ApplyPreviewScale(Player p, string raceId)
        {
            var seat = p != null ? p.transform.Find("Visual") : null;
            if (seat == null) return;
            // Only the first preview call saves the scale, so switching races during a preview
            // still restores the true original.
            if (!s_previewSavedScale.HasValue) s_previewSavedScale = seat.localScale;
            seat.localScale = Vector3.one * ScaleOf(raceId);
        }

        public static void RestorePreviewScale(Player p)
        {
            if (!s_previewSavedScale.HasValue) return;
            var seat = p != null ? p.transform.Find("Visual") : null;
            if (seat != null) seat.localScale = s_previewSavedScale.Value;
            // Clearing the saved scale lets the next preview capture a fresh original.
            s_previewSavedScale = default;
        }
    }

    // Per-player race body state: sunlight sampling, the breath-held-underwater countdown,
    // the Catfolk speed-burst timer and the Minotaur running distance.
    public class FefRaceBodyState : MonoBehaviour
    {
        Player _player;
        float _nextSun;
        bool _sunShown;
        float _breathLeft = -1f; // seconds left before drowning while holding breath
        bool _holding;

        // Catfolk Feline Agility (recharge: stand still 6 s or 60 s after use).
        public float FelineUntil;
        public bool FelineReady = true;
        public float FelineUsedAt = -999f;
        float _stillSince = -1f;

        // Minotaur dash tracking.
        float _runDist;
        float _lastRunAt = -999f;
        public float LastHornChargeAt = -999f;
        Vector3 _lastPos;

        public bool HoldingBreath => _holding && _breathLeft > 0f;
        public float BreathLeft => _breathLeft;

        void Awake()
        {
            _player = GetComponent<Player>();
        }

        public bool FelineActive => Time.time < FelineUntil;
        /// <summary>
        /// A dash means at least 6 m of running with the last running frame under 1.5 s ago, or a
        /// Horn Charge within the last 3 s.
        /// </summary>
        public bool JustDashed => _runDist >= 6f && Time.time - _lastRunAt < 1.5f || Time.time - LastHornChargeAt < 3f;

        void Update()
        {
            // Only the local player is simulated; InSunlight also depends on this, because s_inSun
            // is a single static shared flag.
            if (_player == null || _player != Player.m_localPlayer) return;
            float dt = Time.deltaTime;
            string race = Race.Get(_player);

            // Sunlight: half a second between samples, announce changes.
            if (Time.time >= _nextSun)
            {
                _nextSun = Time.time + 0.5f;
                bool inSun = false;
                // Any failure while measuring counts as out of the sun for this sample rather than
                // stopping Update.
                try { inSun = FefRaceBody.MeasureSunlight(_player); } catch { }
                FefRaceBody.SetSun(inSun);
                // Mirrors InSunlight's config check so the message matches whether the penalty
                // actually applies.
                bool sensitive = inSun && (FefRaceBody.SunlightSensitivity == null || FefRaceBody.SunlightSensitivity.Value);
                if (sensitive != _sunShown)
                {
                    _sunShown = sensitive;
                    _player.Message(MessageHud.MessageType.TopLeft,
                        FefLoc.L(sensitive ? "Sunlight Sensitivity: the sun glares in your eyes (disadvantage on attacks and Perception)."
                                           : "Out of the glare - your eyes recover."));
                }
            }

            // Diving.
            FefSwimDive.Tick(_player);

            // Drowning + breath-hold countdown (counts while swimming out of stamina OR with
            // your head under water; water-breathers never drown; with no breath limit the
            // head-under countdown is 30 s).
            bool headUnder = FefSwimDive.HeadUnder;
            // Water-breathers get infinite seconds here, which both skips the countdown below and
            // produces the "breathe the water" message.
            float wantSecs = FefSwimDive.BreathesWater(_player) ? float.PositiveInfinity : FefRaceBody.BreathSeconds(_player);
            // With breath holding turned off (0 s), a head under water still gets a fixed 30 s
            // countdown, so diving never drowns instantly.
            if (headUnder && wantSecs <= 0f) wantSecs = 30f;
            bool drowning = _player.IsSwimming() && !_player.HaveStamina(0f) || headUnder;
            // Out of the water, or with no breath limit while merely out of stamina, the countdown
            // is reset to the full value each frame, so it restarts fresh on the next dive.
            if (!drowning || wantSecs <= 0f)
            {
                _breathLeft = wantSecs;
                _holding = false;
            }
            else if (!_holding)
            {
                _holding = true;
                _breathLeft = wantSecs;
                _player.Message(MessageHud.MessageType.TopLeft, FefLoc.L(
                    float.IsPositiveInfinity(wantSecs) ? "You breathe the water as easily as air."
                    : headUnder ? "You hold your breath (" + Mathf.RoundToInt(wantSecs) + "s)."
                    : "Out of breath - you hold it (" + Mathf.RoundToInt(wantSecs) + "s before you start drowning)."));
            }
            else if (float.IsPositiveInfinity(wantSecs) || wantSecs < _breathLeft)
            {
                _breathLeft = wantSecs;
            }
            else if (!float.IsPositiveInfinity(_breathLeft))
            {
                float before = _breathLeft;
                _breathLeft -= dt;
                // The message fires only on the frame the countdown crosses zero, not on every
                // frame after it.
                if (before > 0f && _breathLeft <= 0f) _player.Message(MessageHud.MessageType.Center, FefLoc.L("You can't hold your breath any longer!"));
            }

            // Catfolk: the agility recharges after 6 s of standing still (or 60 s).
            if (race == "Catfolk")
            {
                var v = _player.GetVelocity(); v.y = 0f;
                // Horizontal speed only, so falling or bobbing doesn't break stillness, and time
                // spent in the active burst never counts as standing still.
                bool still = v.magnitude < 0.3f && !FelineActive;
                if (still) { if (_stillSince < 0f) _stillSince = Time.time; } else _stillSince = -1f;
                if (!FelineReady && !FelineActive &&
                    FefRaceBody.FelineRecharged(_stillSince < 0f ? 0f : Time.time - _stillSince, Time.time - FelineUsedAt))
                {
                    FelineReady = true;
                    FefAbilityCd.Clear("R2");
                    _player.Message(MessageHud.MessageType.TopLeft, FefLoc.L("Feline Agility is ready again."));
                }
            }
            // Running distance for the dash above.
            if (race == "Minotaur")
            {
                Vector3 pos = _player.transform.position;
                if (_player.IsRunning() && _player.IsOnGround())
                {
                    // A break in running of more than half a second restarts the distance count.
                    if (Time.time - _lastRunAt > 0.5f) _runDist = 0f;
                    var d = pos - _lastPos; d.y = 0f;
                    // Steps of 3 m or more in one frame (teleports, respawns) are ignored.
                    if (d.magnitude < 3f) _runDist += d.magnitude;
                    _lastRunAt = Time.time;
                }
                // Updated every frame, not only while running, so the first running frame measures
                // from the current position.
                _lastPos = pos;
            }
        }
    }

    // The state component rides every player from Awake.
    [HarmonyPatch(typeof(Player), "Awake")]
    public static class Player_Awake_FefRaceBody_Patch
    {
        static void Postfix(Player __instance)
        {
            // Guarded checks stop a second Awake from adding duplicate components.
            if (__instance.GetComponent<FefRaceBodyState>() == null)
                __instance.gameObject.AddComponent<FefRaceBodyState>();
            if (__instance.GetComponent<FefSwimDiveTint>() == null)
                __instance.gameObject.AddComponent<FefSwimDiveTint>();
        }
    }

    // While holding your breath, keep the vanilla drowning damage at bay (re-seeded to 0
    // each swimming frame; the state component owns the real countdown now).
    [HarmonyPatch(typeof(Player), "OnSwimming")]
    public static class Player_OnSwimming_HoldBreath_Patch
    {
        static void Prefix(Player __instance)
        {
            var s = __instance.GetComponent<FefRaceBodyState>();
            // Zeroing the vanilla timer every swimming frame keeps vanilla drowning damage from
            // ticking while the countdown above is still positive; once it reaches zero the
            // vanilla timer runs again.
            if (s != null && s.HoldingBreath) __instance.m_drownDamageTimer = 0f;
        }
    }

    // A swim-speed race (and Deft Explorer's Roving) swims faster: the swim speed is raised
    // while the game reads it, then put back.
    [HarmonyPatch(typeof(Character), "UpdateSwimming")]
    public static class Character_UpdateSwimming_FefRaceBody_Patch
    {
        static void Prefix(Character __instance, out float __state)
        {
            __state = __instance.m_swimSpeed;
            if (__instance is Player p)
                __instance.m_swimSpeed *= 1f + FefRaceBody.SwimSpeedBonus(Race.Get(p)) + FefOptionalFeatures.RovingSwim(p);
        }

        static void Postfix(Character __instance, float __state) => __instance.m_swimSpeed = __state;
    }

    // Damage modifiers: natural-weapon races' unarmed strikes gain their extra die;
    // sunlight-sensitive attackers deal 70% damage when the attack rolls are off.
    [HarmonyPatch(typeof(Character), nameof(Character.Damage), new Type[] { typeof(HitData) })]
    public static class Character_Damage_FefRaceBody_Patch
    {
        static void Prefix(Character __instance, HitData hit)
        {
            try
            {
                if (hit == null) return;
                var attacker = hit.GetAttacker() as Player;
                // Self-inflicted hits and non-player attackers get no race modifiers.
                if (attacker == null || attacker == __instance) return;
                string race = Race.Get(attacker);

                if (hit.m_skill == Skills.SkillType.Unarmed)
                {
                    var nw = FefRaceBody.NaturalWeapon(race);
                    if (nw.baseSides > 0)
                    {
                        // A Shellfolk d4 roll of 3 at level scale 1.0 adds 3 * 3 * 1.0 = 9 damage.
                        float dmg = FefRaceBody.NaturalWeaponDamage(UnityEngine.Random.Range(1, nw.baseSides + 1), SubclassMechanics.LevelScale(attacker));
                        // Slash-type natural weapons add pierce damage and the rest add slash
                        // damage, so the damage added differs from the type named in the trait
                        // text.
                        if (nw.type == HitData.DamageType.Slash) hit.m_damage.m_pierce += dmg;
                        else hit.m_damage.m_slash += dmg;
                    }
                }

                // No attack rolls to pay the disadvantage for: a flat 30% off the strike.
                if (!FefRaceBody.AttackRollsOn && FefRaceBody.InSunlight(attacker))
                    hit.m_damage.Modify(0.7f);
            }
            catch (Exception ex) { Jotunn.Logger.LogWarning("Race body damage hook: " + ex.Message); }
        }
    }
}
