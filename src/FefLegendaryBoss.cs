/*
 * Runs one boss's legendary mechanics from Update. When the local player is within 50 m of the
 * boss in combat, it posts an initiative roll once per fight. The rest runs only on the peer that
 * owns the boss: it refills three action points every 6 s and spends them on powers from the
 * boss's book, at most one every 2 s and only while a player is within 22 m. Every 20 s it fires a
 * lair action at players within 40 m, if the boss is within 60 m of the home point it stored in
 * its ZDO. Area and targeted powers draw a ring first and land later through the After coroutine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    // One boss's loop: rolls initiative when the fight reaches the local player, spends up to three
    // legendary actions per 6 s round and, near its home ground, a lair action every 20 s.
    public class FefLegendaryBoss : MonoBehaviour
    {
        /// <summary>
        /// Both come from the boss's own GameObject in Awake; with no BaseAI, InCombat is always
        /// false and Update never gets past the combat check.
        /// </summary>
        Character _c; BaseAI _ai;
        /// <summary>
        /// Time.time stamps: _roundStart is when the current 6 s round began, _nextAction is the
        /// earliest moment of the next legendary action, and _nextLair is the next lair check.
        /// </summary>
        float _roundStart, _nextAction, _nextLair;
        /// <summary>
        /// Limits the initiative banner to once per fight; it is cleared when combat ends and the
        /// current round began more than 60 s ago.
        /// </summary>
        bool _announced;
        /// <summary>
        /// Can read below zero, because DoLegendaryAction subtracts a power's full cost from
        /// whatever is left; the HUD clamps it before drawing pips.
        /// </summary>
        public int ActionsLeft => _actions;
        public float NextLairIn => Mathf.Max(0f, _nextLair - Time.time);
        string _id; FefProfile _prof;
        /// <summary>
        /// A fresh boss starts with a full pool; Update refills it to 3 at the start of each 6 s
        /// round.
        /// </summary>
        int _actions = 3;

        // Formula-driven, carried into the body (profile mods): DC8 + proficiency + strongest ability.
        int Dc => Mathf.Clamp(8 + _prof.Prof + Mathf.Max(_prof.Mods[0], Mathf.Max(_prof.Mods[2], _prof.Mods[5])), 12, 18);
        // Damage off CR rather than flat numbers so level scaling reaches the bosses too.
        float Dmg(float baseDmg) { float k = Mathf.Max(1f, _prof.Cr); return baseDmg * (0.6f + k * 0.12f); }
        /// <summary>
        /// Resolves the prefab id that every switch below keys on. The adult white dragon and every
        /// id FefEpicBosses.IsDragon accepts are folded into the single id "Dragon". Ids matching
        /// no case fall to each switch's default book.
        /// </summary>
        void Awake()
        {
            FefLive.Add(FefLive.Bosses, this);
            _c = GetComponent<Character>(); _ai = GetComponent<BaseAI>();
            _id = FefCreatures.PrefabOf(_c);
            if (_id == "FEF_AdultWhiteDragon" || FefEpicBosses.IsDragon(_id)) _id = "Dragon";
            // The profile feeds Dc and Dmg. For example, Prof 3 with Mods[0]=4, Mods[2]=2 and
            // Mods[5]=1 gives DC 8+3+4 = 15, clamped to 12..18. Cr 5 scales a base of 14 by
            // 0.6+5*0.12 = 1.2 to 16.8, and any Cr below 1 counts as 1, for a factor of 0.72.
            _prof = FefCreatures.Of(_c);
            // The first lair action is held back a full 20 s after spawn.
            _nextLair = Time.time + 20f;
        }

        /// <summary>
        /// The boss counts as fighting while its AI is alerted or has any target creature.
        /// </summary>
        bool InCombat() => _ai != null && (_ai.IsAlerted() || _ai.GetTargetCreature() != null);

        void Update()
        {
            // Alive, and the feature switched on
            if (_c == null || _c.IsDead() || !FefLegendary.On) return;
            var pl = Player.m_localPlayer;
            // Runs on every client, before the owner check, so each nearby player gets their own
            // initiative roll.
            if (!_announced && pl != null && InCombat() && Vector3.Distance(pl.transform.position, transform.position) < 50f)
            {
                _announced = true;
                // The player's d20 plus DEX modifier, with +5 for the Alert feat.
                int mine = FifthEdCombat.RollD20(0, out _) + FifthEd.Mod(pl, Abil.DEX) + (FeatsExtra.Has(pl, FairyFeat.Alert) ? 5 : 0);
                // Random.Range with int bounds excludes the top, so the boss rolls 1..20 plus
                // Mods[1].
                int theirs = UnityEngine.Random.Range(1, 21) + _prof.Mods[1];
                // Ties go to the player: for example, 14 against 14 shows "(you act first)".
                FefLegendaryHud.Banner("Roll for Initiative!", "You " + mine + "  -  " + _prof.Name + " " + theirs + (mine >= theirs ? "  (you act first)" : ""));
                FefDiceLog.Add("Initiative vs " + _prof.Name + ": " + mine + " to " + theirs);
            }
            if (!InCombat()) { _announced = _announced && Time.time - _roundStart < 60f; return; }
            // Everything below changes shared state and spawns effects, so only the owning peer
            // may run it; otherwise each client would fire its own copy of every power.
            if (_c.m_nview == null || !_c.m_nview.IsValid() || !_c.m_nview.IsOwner()) return;    // the body runs wherever its owner is (MP, #35)
            // an incapacitated boss takes no actions
            if (FefCond.Incapacitated(_c)) return;
            // The lair anchor lives on the ZDO rather than in a field, so a peer that takes over
            // ownership reads the same home point.
            var z = _c.m_nview.GetZDO();
            // A zero vector means unset, so the position is stored the first time the owner sees
            // the boss in combat.
            if (z.GetVec3("fef_lair", Vector3.zero) == Vector3.zero) z.Set("fef_lair", transform.position);

            // With the 2 s spacing, a round fits at most three actions: three 1-point powers at 0,
            // 2 and 4 s, or one 2-point power and one 1-point power.
            if (Time.time - _roundStart >= 6f) { _roundStart = Time.time; _actions = 3; }   // a new round: the pool refills
            // Waits for the boss's own attack to finish; a boss that is not Humanoid never counts
            // as attacking.
            if (_actions > 0 && Time.time >= _nextAction && !((_c as Humanoid)?.InAttack() ?? false))
            {
                // The spacing is re-armed even when nobody is within 22 m, so the range check
                // repeats every 2 s rather than every frame.
                _nextAction = Time.time + 2f;
                var near = PlayersNear(22f);
                // A power that throws is logged and skipped; the points may already have been
                // deducted by then.
                if (near.Count > 0) try { DoLegendaryAction(near); } catch (Exception e) { Jotunn.Logger.LogWarning("Legendary action: " + e.Message); }
            }

            // A missing config entry counts as switched on.
            if (FefLegendary.LairActions == null || FefLegendary.LairActions.Value)
            if (Time.time >= _nextLair)
            {
                // The timer is re-armed whether or not the boss is near home, so a boss dragged
                // away skips whole 20 s cycles.
                _nextLair = Time.time + 20f;
                // The fallback is the current position, which gives distance 0, so a boss with no
                // stored anchor counts as home.
                if (Vector3.Distance(z.GetVec3("fef_lair", transform.position), transform.position) < 60f)
                {
                    var near = PlayersNear(40f);
                    if (near.Count > 0) try { DoLairAction(near); } catch (Exception e) { Jotunn.Logger.LogWarning("Lair action: " + e.Message); }
                }
            }
        }

        // ---------- the two batteries ---------------------------------------------------

        List<Player> PlayersNear(float r) => Player.GetAllPlayers().Where(p => p != null && !p.IsDead() && Vector3.Distance(p.transform.position, transform.position) <= r).ToList();

        // Names the action on the HUD's flash line.
        void Announce(string what) => FefLegendaryHud.Flash(_prof.Name + ": " + what);

        // An area around the boss, telegraphed by a coloured ring before it lands.
        void AoeAround(float radius, float dmg, Dmg5 type, Abil save, string label, int cond = -1, float condSecs = 0f, float delay = 0.8f)
        {
            // The centre is taken now, so the blast lands where the ring was drawn even if the
            // boss moves. The hit test runs when the blast lands, so players who leave the radius
            // during the delay escape.
            var at = transform.position;
            FefVisuals.Ring(at, radius, FefDamage.Tint(type), delay, false);
            StartCoroutine(After(delay, () =>
            {
                FefVisuals.Burst(at + Vector3.up * 0.5f, type, radius, true);
                // Everyone in range at landing is hit, including players who were outside when the
                // ring appeared.
                foreach (var p in Player.GetAllPlayers())
                    if (p != null && !p.IsDead() && Vector3.Distance(p.transform.position, at) <= radius)
                        FefLegendary.HitPlayer(_c, p, dmg, type, save, Dc, label, cond, condSecs, dmg > 0f);
            }));
        }

        // Strikes at up to max random targets, each telegraphed on the spot for 1.5 s.
        void AtPlayers(List<Player> targets, int max, float radius, float dmg, Dmg5 type, Abil save, string label, int cond = -1, float condSecs = 0f)
        {
            // Sorting by a random key shuffles the list and Take picks distinct players. For
            // example, 5 targets with max 3 mark three different players; fewer targets than max
            // marks them all.
            foreach (var p in targets.OrderBy(_ => UnityEngine.Random.value).Take(max).ToList())    // distinct marks
            {
                // Each mark stays at the player's position when the ring is drawn; they have 1.5 s
                // to step out.
                var at = p.transform.position;
                FefVisuals.Ring(at, radius, FefDamage.Tint(type), 1.5f, false);
                StartCoroutine(After(1.5f, () =>
                {
                    FefVisuals.Burst(at + Vector3.up * 0.5f, type, radius, true);
                    // Every player inside the ring is hit, not only the marked one, so overlapping
                    // rings can hit the same player more than once.
                    foreach (var q in Player.GetAllPlayers())
                        if (q != null && !q.IsDead() && Vector3.Distance(q.transform.position, at) <= radius)
                            FefLegendary.HitPlayer(_c, q, dmg, type, save, Dc, label, cond, condSecs, dmg > 0f);
                }));
            }
        }

        /// <summary>
        /// Lands at once on a single player, with no ring or delay. The save is against Dc, and the
        /// condition is applied for secs seconds.
        /// </summary>
        void SaveOrCond(Player pl, Abil save, Cond cond, float secs, string label, float dmg = 0f, Dmg5 type = Dmg5.None)
        {
            // A burst in the power's colour so it reads as it happens.
            FefVisuals.Burst(pl.GetCenterPoint(), type == Dmg5.None ? Dmg5.Psychic : type, 1.5f, true);
            // Passes the condition as its int value; damage defaults to 0, so most callers deal
            // only the condition.
            FefLegendary.HitPlayer(_c, pl, dmg, type, save, Dc, label, (int)cond, secs, false);
        }
        /// <summary>
        /// Does nothing if the scene or the prefab is missing. There is no cap, so repeated calls
        /// keep adding creatures.
        /// </summary>
        void Summon(string prefab, int n)
        {
            var go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (go == null) return;
            for (int i = 0; i < n; i++)
            {
                // A random heading and a distance of 3–6 m put each summon on a ring around the
                // boss.
                var at = transform.position + Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward * UnityEngine.Random.Range(3f, 6f);
                // Snaps to the ground plus 0.3 m when a height is found; otherwise it keeps the
                // boss's height.
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out float gh)) at.y = gh + 0.3f;
                UnityEngine.Object.Instantiate(go, at, Quaternion.identity);
            }
        }
        /// <summary>
        /// Drops the delayed blast if the boss died or was destroyed during the wait.
        /// </summary>
        IEnumerator After(float s, Action a) { yield return new WaitForSeconds(s); if (_c != null && !_c.IsDead()) a(); }

        // ---------- their books ------------------------------------------------------------

        // Each boss's legendary actions as (name, cost) out of a pool of 3 per round, and its lair action.

        public IEnumerable<(string name, int cost)> LegendaryNames()
        {
            // Costs here are what both DoLegendaryAction and UseByName charge. Each name must
            // match a "_id/name" case in RunLegendary exactly, or the power falls to that switch's
            // default.
            switch (_id)
            {
                case "Eikthyr": return new (string, int)[] { ("Thunder Stomp", 1), ("Antler Spark", 1) };
                case "gd_king": return new (string, int)[] { ("Grasping Roots", 1), ("Splinter Burst", 2) };
                case "Bonemass":  return new (string, int)[] { ("Toxic Belch", 1), ("Bone Spray", 2) };
                case "Dragon":  return new (string, int)[] { ("Wing Attack", 2), ("Frightful Presence", 1) };
                case "GoblinKing": return new (string, int)[] { ("Dread Gaze", 1), ("Meteor", 2) };
                case "SeekerQueen": return new (string, int)[] { ("Brood Call", 2), ("Acid Spray", 1) };
                case "Fader": return new (string, int)[] { ("Fire Surge", 1), ("Terrifying Roar", 1) };
                case "FEF_Aboleth":    return new (string, int)[] { ("Tail Swipe", 1), ("Psychic Drain", 2) };
                case "FEF_Balor":   return new (string, int)[] { ("Whip Lash", 1), ("Flame Burst", 2) };
                case "FEF_PitFiend":  return new (string, int)[] { ("Fiery Fist", 1), ("Dread Command", 2) };
                default: return new (string, int)[] { ("Frightful Presence", 1), ("Necrotic Pulse", 2) };
            }
        }
        /// <summary>
        /// Every book holds one lair action; UseByName reports its first entry.
        /// </summary>
        public IEnumerable<string> LairNames()
        {
            switch (_id)
            {
                case "Eikthyr": return new[] { "Storm Strike" };
                case "gd_king": return new[] { "Root Field" };
                case "Bonemass":  return new[] { "Miasma" };
                case "Dragon":  return new[] { "Freezing Gale" };
                case "GoblinKing": return new[] { "Ember Rain" };
                case "SeekerQueen": return new[] { "Falling Rock" };
                case "Fader": return new[] { "Lava Burst" };
                case "FEF_Aboleth":    return new[] { "Slime Surge" };
                case "FEF_Balor":   return new[] { "Infernal Eruption" };
                case "FEF_PitFiend":  return new[] { "Hellfire Rain" };
                default: return new[] { "Grasping Shadows" };
            }
        }

        /// <summary>Fire a named legendary action, or the lair action, at the players nearby.</summary>
        public string UseByName(string name, bool lair)
        {
            // Lair actions reach 40 m and legendary actions 22 m; if nobody is in that range,
            // anyone within 60 m is used.
            var targets = PlayersNear(lair ? 40f : 22f);
            if (targets.Count == 0) targets = PlayersNear(60f);
            if (targets.Count == 0) return null;
            if (lair)
            {
                // Direct use ignores the 20 s timer and the home-distance check, and does not
                // re-arm the timer.
                DoLairAction(targets);
                return LairNames().First();
            }
            // Matching ignores case; when nothing matches, the default tuple has a null name, so
            // null is returned.
            var pick = LegendaryNames().FirstOrDefault(o => o.Item1.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (pick.Item1 == null) return null;
            // Clamped at zero here, so the power fires even if the pool cannot cover its cost.
            _actions = Mathf.Max(0, _actions - pick.Item2);
            RunLegendary(pick.Item1, targets);
            return pick.Item1;
        }

        void DoLegendaryAction(List<Player> targets)
        {
            // Pick a power from this boss's book, the close-range one when a player is within 7 m.
            var near = Vector3.Distance(targets.OrderBy(t => Vector3.Distance(t.transform.position, transform.position)).First().transform.position, transform.position) < 7f;
            // The nearest target decides near. For example, one player at 5 m makes Eikthyr stomp,
            // while all players at 10 m or more make it throw Antler Spark.
            string pick;
            // The choice ignores the points left, so a 2-point power can be picked with only 1
            // point remaining.
            switch (_id)
            {
                case "Eikthyr": pick = near ? "Thunder Stomp" : "Antler Spark"; break;
                case "gd_king": pick = UnityEngine.Random.value < 0.5f ? "Grasping Roots" : "Splinter Burst"; break;
                case "Bonemass":  pick = near ? "Toxic Belch" : "Bone Spray"; break;
                case "Dragon":  pick = near ? "Wing Attack" : "Frightful Presence"; break;
                case "GoblinKing": pick = UnityEngine.Random.value < 0.4f ? "Dread Gaze" : "Meteor"; break;
                case "SeekerQueen": pick = UnityEngine.Random.value < 0.35f && targets.Count > 0 ? "Brood Call" : "Acid Spray"; break;
                case "Fader": pick = near ? "Fire Surge" : "Terrifying Roar"; break;
                case "FEF_Aboleth":    pick = near ? "Tail Swipe" : "Psychic Drain"; break;
                case "FEF_Balor":   pick = near ? "Whip Lash" : "Flame Burst"; break;
                case "FEF_PitFiend":  pick = near ? "Fiery Fist" : "Dread Command"; break;
                default: pick = UnityEngine.Random.value < 0.5f ? "Frightful Presence" : "Necrotic Pulse"; break;
            }
            // A name missing from the book gives cost 0, which the next line raises to 1 so every
            // action uses up the pool.
            int cost = LegendaryNames().FirstOrDefault(o => o.Item1 == pick).Item2;
            _actions -= Mathf.Max(1, cost);
            RunLegendary(pick, targets);
        }

        /// <summary>
        /// Dispatches on "_id/name". Ids with no cases here, or a name not in that boss's book,
        /// fall to default: Necrotic Pulse when so named, and otherwise a 6 s Frightful Presence.
        /// </summary>
        void RunLegendary(string name, List<Player> targets)
        {
            // The single-target powers aim at the closest player; First needs a non-empty list,
            // which both callers ensure.
            var nearest = targets.OrderBy(t => Vector3.Distance(t.transform.position, transform.position)).First();
            Announce(name);
            switch (_id + "/" + name)
            {
                // At Cr 1 this is 14*0.72 ≈ 10 lightning damage in a 6 m ring, with a DEX save,
                // after the default 0.8 s delay.
                case "Eikthyr/Thunder Stomp": AoeAround(6f, Dmg(14f), Dmg5.Lightning, Abil.DEX, "Thunder Stomp"); break;
                case "Eikthyr/Antler Spark":  AtPlayers(targets, 1, 2.5f, Dmg(12f), Dmg5.Lightning, Abil.DEX, "Antler Spark"); break;
                case "gd_king/Grasping Roots": SaveOrCond(nearest, Abil.STR, Cond.Restrained, 4f, "Grasping Roots"); break;
                case "gd_king/Splinter Burst":  AoeAround(7f, Dmg(16f), Dmg5.Piercing, Abil.DEX, "Splinter Burst"); break;
                case "Bonemass/Toxic Belch":  AoeAround(7f, Dmg(14f), Dmg5.Poison, Abil.CON, "Toxic Belch", (int)Cond.Sickened, 12f); break;
                case "Bonemass/Bone Spray":  AtPlayers(targets, 2, 3f, Dmg(14f), Dmg5.Piercing, Abil.DEX, "Bone Spray"); break;
                // A failed save also knocks the target prone for 2 s.
                case "Dragon/Wing Attack":     AoeAround(8f, Dmg(12f), Dmg5.Bludgeoning, Abil.DEX, "Wing Attack", (int)Cond.Prone, 2f); break;
                case "Dragon/Frightful Presence":    SaveOrCond(nearest, Abil.WIS, Cond.Frightened, 8f, "Frightful Presence"); break;
                case "GoblinKing/Dread Gaze":    SaveOrCond(nearest, Abil.WIS, Cond.Frightened, 8f, "Dread Gaze"); break;
                case "GoblinKing/Meteor":   AtPlayers(targets, 1, 4f, Dmg(18f), Dmg5.Fire, Abil.DEX, "Meteor"); break;
                // Calls two SeekerBrood 3–6 m from the queen, with no save or damage.
                case "SeekerQueen/Brood Call": Summon("SeekerBrood", 2); break;
                case "SeekerQueen/Acid Spray":  AoeAround(8f, Dmg(12f), Dmg5.Acid, Abil.DEX, "Acid Spray"); break;
                case "Fader/Fire Surge":  AoeAround(8f, Dmg(14f), Dmg5.Fire, Abil.DEX, "Fire Surge"); break;
                case "Fader/Terrifying Roar":  SaveOrCond(nearest, Abil.WIS, Cond.Frightened, 8f, "Terrifying Roar"); break;
                case "FEF_Aboleth/Tail Swipe": AoeAround(8f, Dmg(12f), Dmg5.Bludgeoning, Abil.DEX, "Tail Swipe", (int)Cond.Prone, 2f); break;
                case "FEF_Balor/Whip Lash": AoeAround(8f, Dmg(14f), Dmg5.Slashing, Abil.STR, "Whip Lash", (int)Cond.Prone, 2f); break;
                case "FEF_Balor/Flame Burst":  AoeAround(9f, Dmg(14f), Dmg5.Fire, Abil.DEX, "Flame Burst"); break;
                case "FEF_PitFiend/Fiery Fist": AoeAround(7f, Dmg(16f), Dmg5.Fire, Abil.DEX, "Fiery Fist"); break;
                case "FEF_PitFiend/Dread Command":    SaveOrCond(nearest, Abil.WIS, Cond.Frightened, 8f, "Dread Command"); break;
                // The only single-target power here that deals damage as well as applying its
                // condition.
                case "FEF_Aboleth/Psychic Drain": SaveOrCond(nearest, Abil.WIS, Cond.Charmed, 6f, "Psychic Drain", Dmg(10f), Dmg5.Psychic); break;
                default:
                    if (name == "Necrotic Pulse")  AoeAround(7f, Dmg(12f), Dmg5.Necrotic, Abil.CON, "Necrotic Pulse");
                    else SaveOrCond(nearest, Abil.WIS, Cond.Frightened, 6f, "Frightful Presence");
                    break;
            }
        }

        // Lair actions: each boss's own, fired only near its home ground.
        void DoLairAction(List<Player> targets)
        {
            // Targets come from the caller, so a lair action used through UseByName may reach
            // players up to 60 m away.
            switch (_id)
            {
                // Up to three distinct players are marked, each with a 3 m ring.
                case "Eikthyr":     Announce("the storm answers (lair)"); AtPlayers(targets, 3, 3f, Dmg(14f), Dmg5.Lightning, Abil.DEX, "Storm Strike"); break;
                case "gd_king": Announce("roots erupt (lair)"); AtPlayers(targets, 3, 3f, Dmg(10f), Dmg5.Piercing, Abil.DEX, "Root Field", (int)Cond.Slowed, 3f); break;
                case "Bonemass":   Announce("miasma rises (lair)"); AtPlayers(targets, 3, 4f, Dmg(12f), Dmg5.Poison, Abil.CON, "Miasma", (int)Cond.Sickened, 10f); break;
                // The Dragon's gale has no ring or delay: every listed player takes cold damage at
                // once, with a CON save.
                case "Dragon":   Announce("a freezing gale (lair)")
                                    ; foreach (var p in targets) FefLegendary.HitPlayer(_c, p, Dmg(12f), Dmg5.Cold, Abil.CON, Dc, "Freezing Gale", -1, 0f, true); break;
                case "GoblinKing": Announce("embers rain down (lair)"); AtPlayers(targets, 4, 3f, Dmg(12f), Dmg5.Fire, Abil.DEX, "Ember Rain"); break;
                case "SeekerQueen": Announce("the ceiling cracks (lair)"); AtPlayers(targets, 3, 3.5f, Dmg(14f), Dmg5.Bludgeoning, Abil.DEX, "Falling Rock"); break;
                case "Fader":   Announce("lava bursts (lair)"); AtPlayers(targets, 3, 3.5f, Dmg(16f), Dmg5.Fire, Abil.DEX, "Lava Burst"); break;
                case "FEF_Balor":  Announce("the ground erupts in flame (lair)"); AtPlayers(targets, 3, 3.5f, Dmg(16f), Dmg5.Fire, Abil.DEX, "Infernal Eruption"); break;
                case "FEF_PitFiend": Announce("hellfire rains down (lair)"); AtPlayers(targets, 3, 3.5f, Dmg(16f), Dmg5.Fire, Abil.DEX, "Hellfire Rain"); break;
                case "FEF_Aboleth":   Announce("the water turns to slime (lair)"); AtPlayers(targets, 3, 3.5f, Dmg(12f), Dmg5.Acid, Abil.DEX, "Slime Surge", (int)Cond.Slowed, 3f); break;
                // The fallback lair action marks only two players.
                default:                       Announce("shadows lash out (lair)"); AtPlayers(targets, 2, 3f, Dmg(10f), Dmg5.Necrotic, Abil.CON, "Grasping Shadows"); break;
            }
        }
    }
}
