/*
 * Holds the fairy character's higher-level spell behaviour and the spell-targeting helpers.
 * HighCustom picks a spell by id and runs its effect on the spot, or starts a coroutine for
 * lasting effects. Those coroutines (Heat Metal, Shrink, Banish, Regenerate) poll at a fixed
 * interval and undo their changes when the time runs out, the target dies or the caster stops
 * holding the spell. Targeting reads a spell's shape and range from FefSpellData or from a
 * built-in table, and TargetingFor turns that into a list of characters. Shared state includes the
 * static TimeStopped list and TimeStopUntil, the weather step, the selected spell index and
 * several static caches.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace FairyRace
{
    public partial class FairyTraits : MonoBehaviour
    {

        private string _pendingFamiliarForm = "raven";
        private static readonly string[] TileOrder = new string[] {
            "C1","C2","R1","R2"
        };
        /// <summary>
        /// Thirteen abilities are listed here; the array is public and static, so every FairyTraits
        /// instance shares it.
        /// </summary>
        public static readonly FairyAbility[] ConcentrationSpells = new FairyAbility[] {
            FairyAbility.Bless, FairyAbility.Hex, FairyAbility.Moonbeam, FairyAbility.SpiritGuardians,
            FairyAbility.CallLightning, FairyAbility.Fly, FairyAbility.Haste, FairyAbility.Blur, FairyAbility.GreaterInvisibility,
            FairyAbility.Stoneskin, FairyAbility.ConjureAnimals, FairyAbility.ConjureMinorElementals,
            FairyAbility.ConjureElemental
        };
        private readonly Dictionary<Character, float> _hexedUntil = new Dictionary<Character, float>();
        /// <summary>
        /// Waits s seconds of scaled game time and then runs a; it does nothing unless started with
        /// StartCoroutine, and it stops without running a if this component is destroyed first.
        /// </summary>
        private IEnumerator Delayed(float s, Action a) { yield return new WaitForSeconds(s); a(); }

        /// <summary>
        /// A stable hash, unlike string.GetHashCode, gives the same number for this key in every
        /// session and on every client.
        /// </summary>
        private static readonly int BlessZdo = StringExtensionMethods.GetStableHashCode("fef_bless_until");
        /// <summary>
        /// Deals fire damage every 6 seconds until the time runs out or the target dies or is lost.
        /// The first tick always lands, and later ticks need the caster to still be holding the
        /// spell. With seconds = 60, ticks fall at 0, 6, …, 54, so at most ten.
        /// </summary>
        private IEnumerator HeatMetalRoutine(FefSpell sd, Character c, float dmg, float seconds)
        {
            float until = Time.time + seconds;
            bool first = true;
            while (c != null && !c.IsDead() && Time.time < until && (first || FefSpellData.Holding(_player, sd.Id)))
            {
                // The flag is set only around this Hit call and cleared right after, so it applies
                // to this one damage instance only.
                FefSkipRoll.Next = true;
                Hit(c, FefDamage.Make(Dmg5.Fire, dmg), 0, 0.5f);
                FefSkipRoll.Next = false;
                FefVisuals.Burst(c.GetCenterPoint(), Dmg5.Fire, 1f);
                // The CON save is rolled only on the first tick; if it fails, the target is marked
                // enfeebled for the whole duration.
                if (first && !FefSaves.SpellSave(c, Abil.CON, null)) FefVisuals.Mark(c, "enfeebled", seconds);
                first = false;
                yield return new WaitForSeconds(6f);
            }
        }

        private static readonly int FairyStunHash = StringExtensionMethods.GetStableHashCode("SE_FairyStun");
        /// <summary>
        /// Shrinks the target to 35% of its scale and restores it when the timer ends, the target
        /// dies, or it is no longer Incapacitated, checking every half second.
        /// </summary>
        private IEnumerator Shrink(Character c, float seconds)
        {
            if (c == null) yield break;
            Transform tr = c.transform;
            // The scale is stored before shrinking so the restore gives back the exact old value,
            // even a non-uniform one.
            Vector3 orig = tr.localScale;
            tr.localScale = orig * 0.35f;
            FefVisuals.Burst(c.GetCenterPoint(), Dmg5.Psychic, 2f);
            float until = Time.time + seconds;
            while (c != null && !c.IsDead() && Time.time < until && FefCond.Has(c, Cond.Incapacitated)) yield return new WaitForSeconds(0.5f);
            // A destroyed Unity object compares equal to null, so the scale is only restored when
            // the character still exists.
            if (c != null) tr.localScale = orig;
        }

        /// <summary>
        /// Filled by Time Stop and emptied by TimeStopHit or by the next Time Stop cast; it is
        /// static, so all instances share one list.
        /// </summary>
        public static readonly List<Character> TimeStopped = new List<Character>();
        /// <summary>
        /// Has two outcomes. A non-boss fiend, elemental, celestial or fey is killed outright. Any
        /// other target is hidden and held Incapacitated and Petrified while the caster keeps
        /// holding Banishment.
        /// </summary>
        private IEnumerator Banish(Character c, float seconds)
        {
            if (c == null) yield break;
            CreatureType t = FefCreatures.Of(c).Type;
            bool otherplane = !c.IsBoss() && (t == CreatureType.Fiend || t == CreatureType.Elemental
                || t == CreatureType.Celestial || t == CreatureType.Fey);
            FefVisuals.Burst(c.GetCenterPoint(), Dmg5.Force, 2.5f);
            if (otherplane)
            {
                HitData hit = new HitData { m_point = c.GetCenterPoint() };
                // The damage easily exceeds any health the target could have: a 200 max-health
                // creature takes 200 × 5 + 1000 = 2000. The attacker is set to the player's ZDOID
                // so the hit is credited to the caster.
                hit.m_damage.m_damage = c.GetMaxHealth() * 5f + 1000f;
                hit.m_attacker = _player.GetZDOID();
                FefSkipRoll.Next = true;
                c.Damage(hit);
                FefSkipRoll.Next = false;
                Say("It's sent back to its home plane.");
                yield break;
            }
            // Only renderers that are enabled now are recorded, so the restore won't turn on parts
            // that were hidden before the spell.
            List<Renderer> renderers = c.GetComponentsInChildren<Renderer>().Where((Renderer r) => r.enabled).ToList();
            foreach (Renderer r in renderers) r.enabled = false;
            FefCond.Apply(c, Cond.Incapacitated, seconds);
            FefCond.Apply(c, Cond.Petrified, seconds);
            float until = Time.time + seconds;
            // Checks every half second; releasing Banishment ends the exile before the full time.
            while (c != null && !c.IsDead() && Time.time < until && FefSpellData.Holding(_player, FairyAbility.Banishment))
                yield return new WaitForSeconds(0.5f);
            if (c != null)
            {
                // Each renderer is checked for null because child objects may be destroyed while
                // the target is hidden.
                foreach (Renderer r in renderers) { if (r != null) r.enabled = true; }
                // The conditions are removed here as well as timing out, so an early release frees
                // the target at once.
                FefCond.Remove(c, Cond.Incapacitated);
                FefCond.Remove(c, Cond.Petrified);
                FefVisuals.Burst(c.GetCenterPoint(), Dmg5.Force, 2f);
            }
        }

        /// <summary>
        /// Lifts the destination to ground level when it sits below the terrain, then adds 0.2 m. A
        /// destination at y 10 over ground at 12 becomes 12.2, and one at y 15 becomes 15.2. Any
        /// jump over 60 m is passed as a distant teleport.
        /// </summary>
        private void TeleportTo(Vector3 dest, string msg)
        {
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(dest, out float gh))
                dest.y = Mathf.Max(dest.y, gh) + 0.2f;
            FefVisuals.Burst(_player.GetCenterPoint(), Dmg5.Force, 1.5f);
            _player.TeleportTo(dest, _player.transform.rotation, Vector3.Distance(dest, _player.transform.position) > 60f);
            FefVisuals.Burst(dest + Vector3.up, Dmg5.Force, 1.5f);
            Say(msg);
        }

        /// <summary>
        /// Builds one picker option per portal. Each shows its tag, or "(untagged)" when the tag is
        /// empty, with the distance rounded to whole metres. Picking an option lands the player 1.5
        /// m along world +Z from the portal.
        /// </summary>
        private void OpenPortalPicker()
        {
            var portals = FefSpellData.Portals();
            // An empty portal list ends here with a message, so the picker never opens with no
            // options.
            if (portals.Count == 0) { Say("There are no tagged portals in this world."); return; }
            List<FefPicker.Option> opts = portals.Select((System.ValueTuple<string, Vector3> pt) => new FefPicker.Option
            {
                Label = string.IsNullOrEmpty(pt.Item1) ? "(untagged)" : pt.Item1,
                Caption = Mathf.RoundToInt(Vector3.Distance(pt.Item2, _player.transform.position)) + " m",
                OnPick = delegate { TeleportTo(pt.Item2 + Vector3.forward * 1.5f, "You step through the circle to " + pt.Item1 + "."); }
            }).ToList();
            FefPicker.Open("Teleportation Circle", "Step through to which portal?", opts, null);
        }

        /// <summary>
        /// Runs spells whose effects don't fit the generic data-driven path. It returns true for
        /// every id it handles, even when the cast did nothing (no target, lost Wish), and false
        /// for any other id.
        /// </summary>
        private bool HighCustom(FefSpell sd, Character target, Vector3 point, float dmg, int dc)
        {
            switch (sd.Id)
            {
                case FairyAbility.PlaneShift:
                case FairyAbility.Gate:
                    // Plane Shift and Gate share one routine; the bool marks Gate, and the
                    // returned text is spoken to the player.
                    Say(FefPlanes.Cast(_player, sd.Id == FairyAbility.Gate));
                    return true;

                case FairyAbility.Identify:
                    Say(FefCurses.Identify(_player));
                    return true;

                case FairyAbility.PrismaticSpray:
                    {
                        // Swaps the spell's damage type for one of five random types just for this
                        // cast. The finally block puts the old type back even if DataDefault
                        // throws, so the shared spell definition isn't left changed. LastPrismatic
                        // keeps the type that was rolled.
                        Dmg5 saved = sd.Damage;
                        sd.Damage = LastPrismatic = s_prismatic[UnityEngine.Random.Range(0, s_prismatic.Length)];
                        try { DataDefault(sd, target, point); }
                        finally { sd.Damage = saved; }
                        Say("Prismatic Spray: " + LastPrismatic.ToString().ToLowerInvariant() + "!");
                        return true;
                    }

                case FairyAbility.Regenerate:
                    {
                        // Only a Player target can be chosen; a creature or no target makes the
                        // caster heal themselves.
                        Player who = target as Player ?? _player;
                        // Heal = (average roll + casting modifier) × LevelScale(); for example (20
                        // + 3) × 1.5 = 34.5. After that, the buff and the 1 HP-per-second ticks
                        // last 3600 seconds.
                        float heal = (sd.Avg() + FifthEd.Mod(_player, FifthEd.CastingAbility(_player))) * LevelScale();
                        who.Heal(heal);
                        FefSpellData.SendBuff(who, sd.Id, 60 * 60f);
                        StartCoroutine(RegenerateTicks(who, 60 * 60f));
                        FairySpellFx.Flash(who.GetCenterPoint(), new Color(0.5f, 1f, 0.5f));
                        Say("Regenerate" + (who == _player ? "" : " on " + who.GetPlayerName()) + "!");
                        return true;
                    }

                case FairyAbility.ReverseGravity:
                    {
                        FefVisuals.Nova(point + Vector3.up * 0.5f, Dmg5.Force, sd.Radius);
                        int n = 0;
                        // ToList takes a snapshot first, so enemies killed by DataApply don't
                        // change the set being looped over.
                        foreach (Character e in Enemies(point, sd.Radius).ToList())
                        {
                            // Only targets for which DataApply returns true are counted and pushed
                            // upward.
                            if (!DataApply(sd, e, dmg, true)) continue;
                            n++;
                            Rigidbody rb = e.GetComponent<Rigidbody>();
                            // A kinematic body ignores forces, so only non-kinematic ones get the
                            // 14 m/s upward velocity change.
                            if (rb != null && !rb.isKinematic) rb.AddForce(Vector3.up * 14f, ForceMode.VelocityChange);
                        }
                        Say("Reverse Gravity: " + n + " flung skyward!");
                        return true;
                    }

                case FairyAbility.PowerWordStun:
                    // A missing or dead target still uses up the cast, since true is returned.
                    if (target == null || target.IsDead()) { Say("No one hears your word."); return true; }
                    // The health check uses current health, not max health. A target with 450 or
                    // less is stunned for 30 seconds with the spell's DC and a CON save. A
                    // stronger one is only staggered in the caster's facing direction.
                    if (target.GetHealth() <= PowerWordHp(450f, target))
                    {
                        FefCond.Apply(target, Cond.Stunned, 30f, dc, Abil.CON);
                        FefVisuals.Burst(target.GetCenterPoint(), Dmg5.Psychic, 2f);
                        Say("Power Word Stun: " + target.m_name + " is stunned!");
                    }
                    else
                    {
                        target.Stagger(_player.transform.forward);
                        Say("Power Word Stun: too strong to stun - it reels.");
                    }
                    return true;

                case FairyAbility.ControlWeather:
                    {
                        // Each cast moves through Clear, SnowStorm and then an empty name that
                        // releases the weather with duration 0. s_weatherStep wraps from 2 back to
                        // 0, so four casts give Clear, SnowStorm, release, Clear.
                        string[] order = { "Clear", "SnowStorm", "" };
                        string w = order[s_weatherStep];
                        s_weatherStep = (s_weatherStep + 1) % 3;
                        FefSpellData.SendWeather(w, w == "" ? 0 : ProduceFlameHoldSeconds);
                        Say(w == "" ? "Control Weather: you let the sky go."
                            : w == "Clear" ? "Control Weather: the skies clear." : "Control Weather: a blizzard rolls in!");
                        return true;
                    }

                case FairyAbility.PowerWordKill:
                    if (target == null || target.IsDead()) { Say("No one hears your word."); return true; }
                    // Players are never killed outright. A creature with 300 or less current
                    // health takes its health plus one, so one at 250 takes 251.
                    if (!target.IsPlayer() && target.GetHealth() <= PowerWordHp(300f, target))
                    {
                        HitData hit = new HitData { m_point = target.GetCenterPoint() };
                        hit.m_damage.m_damage = target.GetHealth() + 1f;
                        hit.SetAttacker(_player);
                        FefSkipRoll.Next = true;
                        target.Damage(hit);
                        FefSkipRoll.Next = false;
                        FefVisuals.Burst(target.GetCenterPoint(), Dmg5.Necrotic, 2.5f);
                        Say("Power Word Kill!");
                    }
                    else
                    {
                        // A target that is too strong or is a player takes the spell's normal
                        // data-driven damage instead.
                        DataApply(sd, target, dmg, false);
                        Say("Power Word Kill: it resists death.");
                    }
                    return true;

                case FairyAbility.MassHeal:
                    {
                        // A single 700-point pool is shared by all allies in radius, most wounded
                        // first by health fraction; Mathf.Max keeps a zero max health from
                        // dividing by zero. With allies missing 500 and 300, the first gets 500
                        // and the second 200. Only allies who actually gained health are counted.
                        float budget = 700f;
                        List<Player> allies = Player.GetAllPlayers()
                            .Where(x => x != null && !x.IsDead() && Vector3.Distance(x.transform.position, _player.transform.position) <= sd.Radius)
                            .OrderBy(x => x.GetHealth() / Mathf.Max(1f, x.GetMaxHealth())).ToList();
                        int healed = 0;
                        foreach (Player a in allies)
                        {
                            float gain = Mathf.Min(budget, a.GetMaxHealth() - a.GetHealth());
                            if (gain > 0) { a.Heal(gain); budget -= gain; healed++; }
                            // Blinded, Deafened and Poisoned are cleared only from the caster,
                            // even when the caster needed no healing.
                            if (a == _player) foreach (Cond c in new[] { Cond.Blinded, Cond.Deafened, Cond.Poisoned }) FefCond.Remove(a, c);
                            FairySpellFx.Flash(a.GetCenterPoint(), new Color(1f, 0.95f, 0.6f));
                            // Once the pool is spent, the remaining allies get neither healing nor
                            // the flash.
                            if (budget <= 0) break;
                        }
                        Say("Mass Heal: " + healed + " healed.");
                        return true;
                    }

                // Stuns every living character other than the caster within FaerieFireEitr metres
                // for 12 seconds. Allies are included, since no faction check is made. Clearing
                // the list first means a new cast replaces the previous set of frozen characters.
                case FairyAbility.TimeStop:
                    TimeStopUntil = Time.time + 12f;
                    TimeStopped.Clear();
                    foreach (Character x in Character.GetAllCharacters()
                        .Where(c => c != null && c != _player && !c.IsDead() && Vector3.Distance(c.transform.position, _player.transform.position) <= FaerieFireEitr))
                    {
                        FefCond.Apply(x, Cond.Stunned, 12f);
                        TimeStopped.Add(x);
                    }
                    FefVisuals.Nova(_player.transform.position + Vector3.up, Dmg5.Force, 6f);
                    Say("Time Stop: the world holds its breath.");
                    return true;

                case FairyAbility.Wish:
                    if (FefWish.Lost(_player)) { Say("The power of wishing has left you."); return true; }
                    // The counter goes up even during a self-test run, when the Wish window is not
                    // opened.
                    FefWish.Opened++;
                    if (!FairySelfTest.Running) FefWish.Open(_player);
                    return true;
            }
            return false;
        }

        private static readonly Dmg5[] s_prismatic = { Dmg5.Fire, Dmg5.Acid, Dmg5.Lightning, Dmg5.Poison, Dmg5.Cold };
        public static Dmg5 LastPrismatic = Dmg5.None;

        /// <summary>
        /// Ends Time Stop early when the local player hits one of the frozen characters before the
        /// 12 seconds are up. Hits by others, on characters that were not frozen, or after expiry
        /// are ignored. Setting TimeStopUntil to 0 makes later hits return at the first check.
        /// </summary>
        public static void TimeStopHit(Character victim, Character attacker)
        {
            if (Time.time > TimeStopUntil || attacker != Player.m_localPlayer || !TimeStopped.Contains(victim)) return;
            TimeStopUntil = 0f;
            foreach (Character x in TimeStopped) if (x != null) FefCond.Remove(x, Cond.Stunned);
            TimeStopped.Clear();
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, FefLoc.L("Time Stop ends - you touched the world."));
        }

        /// <summary>
        /// Returns the threshold unchanged, so Power Word Stun compares against 450 and Power Word
        /// Kill against 300 whatever the character.
        /// </summary>
        public static float PowerWordHp(float line, Character c) => line;

        /// <summary>
        /// Heals 1 HP once a second, with the floating heal text suppressed, and only while the
        /// player is below max health. RegenerateTicksDone counts only the ticks that healed.
        /// </summary>
        private IEnumerator RegenerateTicks(Player who, float seconds)
        {
            float end = Time.time + seconds;
            while (who != null && !who.IsDead() && Time.time < end)
            {
                if (who.GetHealth() < who.GetMaxHealth()) { who.Heal(1f, false); RegenerateTicksDone++; }
                yield return new WaitForSeconds(1f);
            }
        }

        /// <summary>
        /// Starts at -100, so Time.time minus this value is at least 100 before the first conjure.
        /// </summary>
        public float LastConjureTime { get; private set; } = -100f;

        /// <summary>
        /// Returns null when nothing is selected (the index starts at -1) or when the index points
        /// past the end of the known-spell list.
        /// </summary>
        public FairyAbility? SelectedSpellForHud
        {
            get
            {
                List<FairySpellDef> known = KnownSpells();
                if (known.Count == 0 || _spellCycleIndex < 0 || _spellCycleIndex >= known.Count) return null;
                return known[_spellCycleIndex].Id;
            }
        }

        /// <summary>
        /// Uses the same index and bounds check, but against the HudKnownSpells list rather than
        /// KnownSpells.
        /// </summary>
        public FairyAbility? SelectedSpellForHudCached
        {
            get
            {
                List<FairySpellDef> known = HudKnownSpells();
                if (known.Count == 0 || _spellCycleIndex < 0 || _spellCycleIndex >= known.Count) return null;
                return known[_spellCycleIndex].Id;
            }
        }

        /// <summary>
        /// A fixed label, icon name and ability for one of the always-shown core ability icons.
        /// </summary>
        private class CoreAbilityIcon
        {
            public readonly string Label; public readonly string IconName; public readonly FairyAbility Ability;
            public CoreAbilityIcon(string label, string iconName, FairyAbility ability) { Label = label; IconName = iconName; Ability = ability; }
        }


        public static string SpellName(FairyAbility a) => SpellDisplayName(a);

        /// <summary>
        /// Selects a spell by its position in KnownSpells; for an unknown spell it returns false
        /// and keeps the current selection.
        /// </summary>
        public bool DebugSelectSpell(FairyAbility a)
        {
            int i = KnownSpells().FindIndex(d => d.Id == a);
            if (i < 0) return false;
            _spellCycleIndex = i;
            return true;
        }

        /// <summary>
        /// Spell data wins when FefSpellData has an entry; otherwise the table below is used, and
        /// any ability not in it is treated as Self with all values zero. The tuple holds shape,
        /// range, radius and cone, in that order.
        /// </summary>
        public static (TargetShape shape, float range, float radius, float cone) Targeting(FairyAbility a)
        {
            if (FefSpellData.TryGet(a, out FefSpell def)) return (def.Shape, def.Range, def.Radius, def.Cone);
            switch (a)
            {
                case FairyAbility.SacredFlame: return (TargetShape.Single, 20, 0, 20);
                case FairyAbility.ShockingGrasp: case FairyAbility.WildClaws: return (TargetShape.Single, 3.5f, 0, 50);
                case FairyAbility.RimeTouch:
                case FairyAbility.DeathKnell:
                case FairyAbility.HoldPerson: return (TargetShape.Single, 18, 0, 25);
                case FairyAbility.Hex: case FairyAbility.PlanarBinding: return (TargetShape.Single, 20, 0, 25);
                case FairyAbility.CharmPerson: return (TargetShape.Single, 15, 0, 45);
                case FairyAbility.ChainLightning: return (TargetShape.Single, 30, 0, 25);
                case FairyAbility.FireBolt: case FairyAbility.RayOfFrost: case FairyAbility.PoisonSpray:
                case FairyAbility.EldritchBlast: case FairyAbility.BrambleLash:
                case FairyAbility.ChillTouch: case FairyAbility.ProduceFlame: case FairyAbility.AcidSplash:
                case FairyAbility.GuidingBolt: case FairyAbility.IceKnife: case FairyAbility.ScorchingRay: return (TargetShape.Bolt, 28, 0, 0);
                case FairyAbility.Fireball: return (TargetShape.Bolt, 28, 6, 0);
                case FairyAbility.MagicMissile: return (TargetShape.Aura, 25, 25, 60);
                case FairyAbility.Shatter: return (TargetShape.Area, 20, 4, 0);
                case FairyAbility.Moonbeam: return (TargetShape.Area, 18, 3, 0);
                case FairyAbility.IceStorm: return (TargetShape.Area, 25, 6, 0);
                case FairyAbility.FlameStrike: return (TargetShape.Area, 25, 4, 0);
                case FairyAbility.BurningHands: return (TargetShape.Cone, 7, 0, 35);
                case FairyAbility.ConeOfCold: return (TargetShape.Cone, 12, 0, 35);
                case FairyAbility.FaerieFire: return (TargetShape.Cone, 15, 0, 45);
                case FairyAbility.LightningBolt: case FairyAbility.Sunbeam: return (TargetShape.Line, 30, 1.5f, 0);
                case FairyAbility.RadiantBurst: case FairyAbility.Thunderwave: return (TargetShape.Aura, 5, 5, 0);
                case FairyAbility.SpiritGuardians: return (TargetShape.Aura, 5, 5, 0);
                case FairyAbility.CallLightning: return (TargetShape.Aura, 20, 20, 0);
                case FairyAbility.HealingWord: return (TargetShape.Ally, 20, 0, 0);
                case FairyAbility.CureWounds: case FairyAbility.LesserRestoration: return (TargetShape.Ally, 6, 0, 0);
                case FairyAbility.HealSpell: return (TargetShape.Ally, 10, 0, 0);
                default: return (TargetShape.Self, 0, 0, 0);
            }
        }
        /// <summary>
        /// Works out who a cast would affect right now, without casting. The point is set only for
        /// Area spells and is Vector3.zero for every other shape.
        /// </summary>
        public (TargetShape Shape, List<Character> Targets, Vector3 Point) TargetingFor(FairyAbility a, out float range, out float radius)
        {
            (TargetShape shape, float r, float rad, float cone) = Targeting(a);
            range = r; radius = rad;
            List<Character> hit = new List<Character>();
            Vector3 at = Vector3.zero;
            switch (shape)
            {
                case TargetShape.Single:
                    // A HUD-locked target is used while it is within 1.5× range (30 m for a 20 m
                    // spell). Otherwise the nearest target in the cone within that range is used.
                    Character locked = FefVisualsHud.Locked != null && Vector3.Distance(FefVisualsHud.Locked.transform.position, _player.transform.position) <= r * 1.5f
                        ? FefVisualsHud.Locked : FindNearestInCone(r * 1.5f, cone, false);
                    if (locked != null && !locked.IsDead()) hit.Add(locked);
                    break;
                case TargetShape.Bolt:
                    // A locked target is used whatever its distance; the ray search runs only when
                    // nothing is locked.
                    Character boltCh = FefVisualsHud.Locked;
                    if (boltCh == null)
                    {
                        Vector3 e = _player.GetEyePoint();
                        Vector3 d = _player.GetLookDir();
                        float best = float.MaxValue;
                        // The search sphere sits halfway down the ray with radius 0.6 r, so it
                        // covers the whole ray; for r = 28 it is centred 14 m ahead with radius
                        // 16.8. Each enemy is projected onto the look direction. Enemies behind
                        // the eye, past r, or more than 1.2 m plus their own radius off the line
                        // are skipped, and the nearest one along the ray is kept.
                        foreach (Character x in Enemies(e + d * r * 0.5f, r * 0.6f))
                        {
                            Vector3 to = x.GetCenterPoint() - e;
                            float along = Vector3.Dot(to, d);
                            if (along < 0 || along > r) continue;
                            if ((to - d * along).magnitude > 1.2f + x.GetRadius()) continue;
                            if (along < best) { best = along; boltCh = x; }
                        }
                    }
                    if (boltCh != null) hit.Add(boltCh);
                    break;
                case TargetShape.Area:
                    // The ground point is found within range r, and enemies within the spell
                    // radius around it are collected.
                    at = TargetPoint(r);
                    hit.AddRange(Enemies(at, rad));
                    break;
                case TargetShape.Cone:
                    hit.AddRange(EnemiesInCone(r, cone));
                    break;
                case TargetShape.Line:
                    hit.AddRange(EnemiesInLine(r, rad));
                    break;
                case TargetShape.Aura:
                    hit.AddRange(Enemies(_player.transform.position, rad));
                    break;
                case TargetShape.Ally:
                    Player ally = FindAllyInFrontOrSelf(r);
                    // The caster is never added, so a self-only result gives an empty list.
                    if (ally != null && ally != _player) hit.Add(ally);
                    break;
            }
            return (shape, hit, at);
        }

        public float CurrentScale { get; private set; } = 0.7f;

        /// <summary>
        /// -1 means no spell is selected, and both HUD getters return null for it.
        /// </summary>
        private int _spellCycleIndex = -1;

        private float _cycleKeyDownAt = -1f;

        private float _padCycleDownAt = -1f;

        private readonly Dictionary<FairyAbility, float> _cantripReadyAt = new Dictionary<FairyAbility, float>();

        /// <summary>
        /// These private fields are looked up once by reflection; GetField returns null if a field
        /// by that name doesn't exist.
        /// </summary>
        private static readonly System.Reflection.FieldInfo TerrainCompOperationsField = typeof(TerrainComp).GetField("m_operations", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        private static readonly System.Reflection.FieldInfo TerrainCompNviewField = typeof(TerrainComp).GetField("m_nview", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        private readonly Dictionary<FairyAbility, float> _cantripCooldownTotal = new Dictionary<FairyAbility, float>();

        private readonly Dictionary<Character, Character.Faction> _charmedOriginalFaction = new Dictionary<Character, Character.Faction>();
        private readonly Dictionary<Character, float> _charmedExpiresAt = new Dictionary<Character, float>();

        private readonly HashSet<FairyAbility> _spent = new HashSet<FairyAbility>();

        private readonly HashSet<Renderer> _invisibilityHiddenRenderers = new HashSet<Renderer>();

        private static readonly System.Reflection.FieldInfo CharacterBodyField = typeof(Character).GetField("m_body", BindingFlags.Instance | BindingFlags.NonPublic);

        private static readonly int FairySlowHash = StringExtensionMethods.GetStableHashCode("SE_FairyFrostSlow");
        private static readonly string[] BadEffects = new string[] {
            "Poison", "Burning", "Frost", "Wet", "Smoked", "Tared", "Spirit", "Lightning"
        };
        private static readonly string[] BindableTypes = new string[] {
            "elemental", "fey", "fiend", "celestial"
        };
        private static readonly int FrostSlowHash = StringExtensionMethods.GetStableHashCode("SE_FairyFrostSlow");
        private static readonly int VanillaPoisonHash = StringExtensionMethods.GetStableHashCode("SE_Poison");

        /// <summary>
        /// The labels show the key for each core ability next to its name.
        /// </summary>
        private static readonly CoreAbilityIcon[] CoreAbilityIcons = new CoreAbilityIcon[] {
            new CoreAbilityIcon("Druidcraft (G)", "icon_spell_druidcraft", FairyAbility.Druidcraft),
            new CoreAbilityIcon("Faerie Fire (K)", "icon_spell_faeriefire_cast", FairyAbility.FaerieFire),
            new CoreAbilityIcon("Enlarge/Reduce (H/J)", "icon_spell_enlargereduce", FairyAbility.EnlargeReduce)
        };
        /// <summary>
        /// The static caches are shared by all instances and live for the whole process.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> s_iconTextureCache = new Dictionary<string, Texture2D>();
        /// <summary>
        /// A reused buffer of four corners, so no new array is made on each call.
        /// </summary>
        private static readonly Vector3[] s_anchorCorners = new Vector3[4];
        private static readonly Dictionary<string, Sprite> s_iconSpriteCache = new Dictionary<string, Sprite>();
        private static readonly Dictionary<FairyAbility, string> s_sortNames = new Dictionary<FairyAbility, string>();

        public static float LastDruidcraftLightTime = -1f;
        public static string LastDruidcraftFires = "";
    }
}
