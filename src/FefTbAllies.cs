using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.GUI;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace FairyRace
{
    // The companions' own turn in a turn-based fight. At the start of the turn one plan is picked
    // (death save, heal, help up, stabilize, shoot, cantrip, fight, retreat or dodge); Tick and Drive
    // then carry it out frame by frame and finish the turn once it is spent.
    //
    // One thing per plan, and a 25 s ceiling finishes whatever is left so a companion can't hold the fight up.
    public static class FefTbAllies
    {
        public enum Plan { None, Save, Dodge, Heal, HelpUp, Stabilize, Cantrip, Fight, Done, Shoot, Retreat }

        public const float ShotRange = 24f;

        // What FefDebug prints.
        public static int Turns, Heals, Helps, Stabilizes, Cantrips, Saves, Dashes, Dodges, Shots, Draws,
            StepAways, Retreats, Disengages, SecondWinds, CunningActions, MartialArts;
        public static float LastSecondWindGain;
        public static readonly List<string> PlanLog = new();

        // Set on the hireling's ZDO once its Second Wind is spent; a rest clears it.
        public static readonly int ZSecondWind = "fef_hire_sw".GetStableHashCode();

        public static FefHireling Current { get { return s_h; } }
        public static Plan CurrentPlan { get { return s_plan; } }
        public static string LastPlan = "";
        public static string LastTurn = "";
        public static string LastBonus = "";

        // A companion defending (took Dodge) this round attackers have disadvantage against it; stamped
        // with the combat turn so it lapses a round later.
        private static readonly Dictionary<ZDOID, int> s_dodge = new();
        public static bool IsDodging(FefHireling h)
        {
            // The dodge table is only trusted while a fight runs; outside one it is emptied so a
            // stale stamp can't carry into the next fight.
            if (!FefCombat.Active) { if (s_dodge.Count > 0) s_dodge.Clear(); return false; }   // dodge dies with the fight
            // A Dodge stamped at TurnId lasts while fewer than Order.Count + 1 turns have passed,
            // i.e. about one full round. With 4 in the order, a Dodge taken at turn 10 holds
            // through turn 15 and lapses at 16.
            return h != null && s_dodge.TryGetValue(h.Id, out int at)
                   && FefCombat.TurnId - at <= FefCombat.Order.Count + 1;
        }

        // What each companion held before drawing a ranged weapon, so FightEnded can put it back.
        private static readonly Dictionary<ZDOID, (ItemDrop.ItemData bow, ItemDrop.ItemData left)> s_drawn = new();

        private static FefHireling s_h;
        private static Plan s_plan = Plan.None;
        private static Character s_tgt, s_help;
        private static float s_start, s_lastAttack, s_swingReady, s_idle;
        private static float s_planAt;
        private static Vector3 s_lastPos;
        private static bool s_saved, s_healed, s_finished;
        private static float s_failSince = -1f;
        private static float s_actedAt = -1f;
        private static ItemDrop.ItemData s_bow;                // the ranged weapon a Shoot is using
        private static Vector3? s_stepTo;                      // step back to here before shooting (leave a foe's reach)
        private static float s_stepUntil;
        private static Vector3 s_retreatTo;
        private static bool s_lowHp, s_retreatDone, s_cunningChecked;
        private static int s_meleeSwings;

        // --- turn start -----------------------------------------------------

        public static void Begin(FefHireling h)
        {
            // A Dodge lasts only until this companion's next turn, so its own turn start clears it
            // before anything else.
            s_dodge.Remove(h.Id);
            s_h = h; s_tgt = null; s_help = null;
            // The first swing waits a quarter second so the companion can face its target before
            // DoAttack is tried.
            s_start = Time.time; s_lastAttack = 0f; s_swingReady = Time.time + 0.25f;
            s_failSince = -1f; s_idle = 0f; s_lastPos = h.transform.position;
            s_saved = false; s_healed = false; s_finished = false; s_actedAt = -1f;
            s_bow = null; s_stepTo = null; s_retreatDone = false; s_cunningChecked = false; s_meleeSwings = 0;
            // Low hit points are captured once at turn start, so healing this turn does not switch
            // off the from-range choice made now.
            s_lowHp = h.Hum != null && HpFrac(h.Hum) < 0.25f;
            Turns++;
            // DriveChar is set before any plan runs so the fight knows whose body is being driven
            // this turn.
            FefCombat.DriveChar = h.Hum;

            // A downed companion does nothing but the death save, and a stable one has nothing to
            // roll, so either way the rest of the turn is skipped.
            if (h.Downed) { SetPlan(h.DeathStable ? Plan.Done : Plan.Save,
                                    h.DeathStable ? "stable - nothing to do" : "death saving throw"); return; }
            var b = FefTurnBudget.Of(h.Hum);
            // Arming may throw; it is caught so a failed equip still lets the turn be planned.
            try { if (h.Worker != null) h.Worker.ArmForCombat(); } catch (System.Exception e) { Jotunn.Logger.LogWarning("fef combat ally arm: " + e.Message); }
            // A bonus action goes out before the action.
            try { BonusAtStart(h, b); } catch (System.Exception e) { Jotunn.Logger.LogWarning("fef combat ally bonus action: " + e.Message); }
            // Decide runs after the bonus action, so a Second Wind heal counts toward the hit
            // point checks it makes.
            Decide(h, b);
        }

        private static void SetPlan(Plan p, string why)
        {
            s_plan = p; s_planAt = Time.time;
            LastPlan = (s_h != null ? s_h.Name : "?") + ": " + p + (string.IsNullOrEmpty(why) ? "" : " (" + why + ")");
            AddLog(LastPlan);
            Jotunn.Logger.LogInfo("fef combat ally: " + LastPlan);
        }
        private static void AddLog(string line)
        {
            PlanLog.Add(line);
            // The log keeps only the newest 40 lines; the oldest is dropped first.
            if (PlanLog.Count > 40) PlanLog.RemoveAt(0);
        }
        private static void Note(FefHireling h, string what)
        {
            LastBonus = (h != null ? h.Name : "?") + ": " + what;
            AddLog(LastBonus);
            Jotunn.Logger.LogInfo("fef combat ally: " + LastBonus);
        }
        /// <summary>
        /// With no budget a default of 9 m of movement is assumed.
        /// </summary>
        private static float MoveM(FefBudget b) { return b == null ? 9f : FefSpeeds.FtToM(b.LeftFt); }

        private static float HpFrac(Character c)
        {
            if (c == null) return 1f;
            // Max health is floored at 1 so a zero maximum can't divide by zero.
            return c.GetHealth() / Mathf.Max(1f, c.GetMaxHealth());
        }
        private static string Pct(float f) { return Mathf.RoundToInt(f * 100f) + "%"; }

        // Downed allies: a player at 0 HP, or a hireling that is down (brawlers don't count).
        private static bool IsDownedAlly(Character c)
        {
            if (c == null || c.IsDead()) return false;
            // A player counts as downed only in shared state 1.
            if (c is Player pl) return FifthEdDowned.SharedState(pl) == 1;
            var h = c.GetComponent<FefHireling>();
            return h != null && h.Downed && !h.IsBrawler;
        }
        private static bool IsAllyChar(Character c)
        {
            if (c == null || c.IsDead()) return false;
            // A player is an ally unless their name is in DmOut.
            if (c is Player pl) return !FefCombat.DmOut.Contains(pl.GetPlayerName());
            var h = c.GetComponent<FefHireling>();
            return h != null && !h.IsBrawler && !h.Waiting;
        }
        private static IEnumerable<Character> AlliesInFight(FefHireling self)
        {
            foreach (var c in Player.GetAllPlayers())
                if (c != null && IsAllyChar(c) && FefCombat.InFight(c.transform.position)) yield return c;
            foreach (var h in FefHireling.All)
                if (h != null && h != self && h.Hum != null && IsAllyChar(h.Hum) && FefCombat.InFight(h.transform.position))
                    yield return h.Hum;
        }
        // Enemies in the fight: not players, not friendly, and only something with a monster AI or a
        // hireling body.
        private static IEnumerable<Character> Hostiles(FefHireling h)
        {
            foreach (var a in Character.GetAllCharacters())
            {
                if (a == null || a == h.Hum || a.IsDead()) continue;
                if (a is Player) continue;
                if (FefCombat.IsFriendly(a)) continue;
                if (!FefCombat.InFight(a.transform.position)) continue;
                if (!BaseAI.IsEnemy(h.Hum, a)) continue;
                if (a.GetComponent<MonsterAI>() != null || a.GetComponent<FefHireling>() != null)
                    yield return a;
            }
        }
        // Is any enemy able to act within 5 ft of me right now? Hirelings only count when they are
        // brawlers still on their feet.
        public static bool HostileAdjacent(Character me)
        {
            if (me == null) return false;
            Vector3 mp = me.transform.position;
            // 1.5 m is about 5 ft; each side's radius plus a 0.5 m margin is added, so two 0.5 m
            // bodies are adjacent under 3 m apart.
            float mine = 1.5f + me.GetRadius();
            foreach (var a in Character.GetAllCharacters())
            {
                if (a == null || a == me || a.IsDead()) continue;
                if (a is Player) continue;
                if (FefCombat.IsFriendly(a)) continue;
                if (!BaseAI.IsEnemy(me, a)) continue;
                var b = a.GetComponent<FefHireling>();
                // Non-brawler hirelings are never hostile here, and a downed brawler can't act.
                if (b != null && (!b.IsBrawler || b.Downed)) continue;
                if (FefCond.Incapacitated(a)) continue;
                float r = mine + 0.5f + a.GetRadius();
                if ((a.transform.position - mp).sqrMagnitude < r * r) return true;
            }
            return false;
        }
        // The enemies in the turn order that would get an opportunity attack if this companion left their reach.
        private static List<Character> Provokers(FefHireling h)
        {
            var res = new List<Character>();
            if (h == null || h.Hum == null || ZNetScene.instance == null) return res;
            // With the monster opportunity attack option off, nobody can provoke, so Disengage and
            // step-backs never need paying for.
            if (FefCombatPlus.MonsterOA != null && !FefCombatPlus.MonsterOA.Value) return res;   // monsters don't make opportunity attacks
            foreach (var e in FefCombat.Order)
            {
                if (e == null || !e.IsEnemy || e.Gone) continue;
                // The key's first two characters are skipped before the rest is parsed as a ZDOID;
                // keys that don't parse are ignored.
                if (!FefFreeze.TryId(e.Key.Substring(2), out ZDOID id)) continue;
                // Surprise only matters in the first round.
                if (e.Surprised && FefCombat.Round <= 1) continue;      // surprised creatures don't react
                var go = ZNetScene.instance.FindInstance(id);
                Character c = go != null ? go.GetComponent<Character>() : null;
                if (c == null || c.IsDead()) continue;
                float reach = FefCombatPlus.MeleeReach(c, out ItemDrop.ItemData weapon);
                if (reach <= 0f || weapon == null) continue;
                // The companion's own radius is subtracted, so a foe provokes only while the
                // companion's edge is inside its reach.
                if (Vector3.Distance(h.transform.position, c.transform.position) - h.Hum.GetRadius() >= reach) continue;
                // Each creature has one reaction, so one that has used it can't make another
                // opportunity attack.
                if (FefCombatPlus.ReactionUsed(id)) continue;
                if (FefCond.Incapacitated(c) || FefCond.Has(c, Cond.Blinded)) continue;
                if (FefCombat.IsFriendly(c)) continue;
                if (!BaseAI.IsEnemy(c, h.Hum)) continue;
                res.Add(c);
            }
            return res;
        }

        // --- Cunning Action (SRD Rogue 2) ------------------------------------

        // A 2nd-level+ Rogue with a bonus action to spare can Disengage as one.
        private static bool CanCunning(FefHireling h, FefBudget b)
            => h != null && b != null && b.Bonus > 0 && h.Class == "Rogue" && h.Level >= 2;
        private static void CunningDisengage(FefHireling h, FefBudget b, string why)
        {
            // Bonus is clamped at 0, though CanCunning already requires at least one.
            b.Bonus = Mathf.Max(0, b.Bonus - 1);
            FefCombatPlus.MarkDisengaged(h.Hum);
            CunningActions++; Disengages++;
            Note(h, "Cunning Action: Disengage as a bonus action (" + why + ")");
        }
        private static float SegDist(Vector3 a, Vector3 b, Vector3 p)
        {
            // The distance is measured flat on the ground; height is ignored.
            a.y = 0f; b.y = 0f; p.y = 0f;
            Vector3 v = b - a;
            float l2 = v.sqrMagnitude;
            // t is the projection of p onto a-b, clamped to the segment; a segment shorter than
            // 0.01 m is treated as the point a.
            float t = l2 < 0.0001f ? 0f : Mathf.Clamp01(Vector3.Dot(p - a, v) / l2);
            return Vector3.Distance(a + v * t, p);
        }

        // The enemy this companion should be going for. Nearest first, but those within reach this turn,
        // those threatening a downed ally or a player, and those already hurt rank higher; a walk past
        // other foes' reach counts against a target when nothing shields the companion from their swings.
        public static Character PickEnemy(FefHireling h, FefBudget b, float reach, bool ranged = false)
        {
            Character best = null;
            float bestScore = float.MaxValue;
            float moveM = MoveM(b);
            var me = h.Hirer;
            var foes = Hostiles(h).ToList();
            var downed = AlliesInFight(h).Where(IsDownedAlly).ToList();
            var reachOf = new Dictionary<Character, float>();
            // Every foe is given at least 1.5 m of reach so one with no melee weapon still blocks
            // a path.
            foreach (var f in foes) reachOf[f] = Mathf.Max(1.5f, FefCombatPlus.MeleeReach(f, out ItemDrop.ItemData fw));
            // Despite its name, this flag is true when passing foes costs nothing: already
            // disengaged, or a Rogue able to disengage as a bonus action.
            bool provokers = b != null && (b.Disengaged || CanCunning(h, b));   // walking past foes costs nothing
            foreach (var c in foes)
            {
                float d = Vector3.Distance(h.transform.position, c.transform.position) - c.GetRadius();
                bool inRange = d <= reach;               // reachable right now - no walking
                float score = d;
                // The +1000 keeps any reachable foe ahead of every unreachable one, whatever the
                // other bonuses add up to.
                if (d > reach + moveM) score += 1000f;  // out of reach this turn: behind everything in reach
                var ai = c.GetComponent<MonsterAI>();
                Character t = ai != null ? ai.m_targetCreature : null;
                // Protecting a downed ally outweighs everything else, then the hirer, then any
                // player, then any friendly. Only the first match applies.
                if ((t != null && IsDownedAlly(t))
                    || downed.Any(a => Vector3.Distance(a.transform.position, c.transform.position) - c.GetRadius() <= reachOf[c] + 1.5f))
                    score -= 12f;                        // threatening someone down, or about to be
                else if (t != null && me != null && t == me) score -= 8f;     // swinging at the hirer right now
                else if (t is Player) score -= 6f;
                else if (t != null && FefCombat.IsFriendly(t)) score -= 3f;
                // A full health foe in range adds 8, a half-dead one 4, so a wounded foe wins over
                // a fresh one at similar distance.
                score += c.GetHealthPercentage() * (inRange ? 8f : 4f);       // finish what's half dead
                if (inRange) score -= 3f;
                // The walking penalty applies only to melee approaches; a shot doesn't have to
                // walk past anyone.
                if (!ranged && !inRange && !provokers)
                {
                    // Every other foe whose reach lies on the way counts against the walk.
                    foreach (var f in foes)
                        if (f != c && SegDist(h.transform.position, c.transform.position, f.transform.position)
                                      < reachOf[f] + f.GetRadius() + h.Hum.GetRadius()) score += 6f;
                }
                if (score < bestScore) { bestScore = score; best = c; }
            }
            return best;
        }

        private static float WeaponReach(FefHireling h)
        {
            var w = h.Hum.GetCurrentWeapon();
            // With no weapon 2 m is assumed; any reach is floored at 1.5 m (5 ft).
            return w == null ? 2f : Mathf.Max(1.5f, w.m_shared.m_aiAttackRange);
        }
        // Is the weapon in hand a melee one? Bows, crossbows and staves are not.
        private static bool HasMeleeWeapon(FefHireling h)
        {
            var w = h.Hum.GetCurrentWeapon();
            if (w == null) return false;
            var t = w.m_shared.m_skillType;
            // Magic staves count as ranged here as well as bows and crossbows.
            return !(t is Skills.SkillType.Bows or Skills.SkillType.Crossbows or Skills.SkillType.ElementalMagic or Skills.SkillType.BloodMagic);
        }

        // A ranged weapon this companion could fire at someone out of their reach.
        private static bool IsRangedWeapon(ItemDrop.ItemData w)
            => w != null && w.m_shared.m_attack != null &&
               (w.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow
                || w.m_shared.m_skillType == Skills.SkillType.Bows
                || w.m_shared.m_skillType == Skills.SkillType.Crossbows);
        private static bool HasAmmo(Inventory inv, ItemDrop.ItemData w)
            => string.IsNullOrEmpty(w.m_shared.m_ammoType) || inv.GetAmmoItem(w.m_shared.m_ammoType, null) != null;
        // The ranged weapon to fire at long range: the one they're holding if it still has ammo, else (for a
        // ranger, or someone empty-handed) the strongest ranged weapon with ammo in their inventory.
        public static ItemDrop.ItemData RangedKit(FefHireling h)
        {
            if (h == null || h.Hum == null) return null;
            var inv = h.Hum.GetInventory();
            if (inv == null) return null;
            var cur = h.Hum.GetCurrentWeapon();
            if (IsRangedWeapon(cur) && inv.ContainsItem(cur) && HasAmmo(inv, cur)) return cur;
            // Only a Ranger, an empty-handed or an unarmed companion swaps to an inventory bow;
            // others keep their melee weapon.
            if (!(h.Class == "Ranger" || cur == null || cur.m_shared.m_skillType == Skills.SkillType.Unarmed)) return null;
            ItemDrop.ItemData best = null;
            float bestDmg = -1f;
            foreach (var it in inv.GetAllItems())
            {
                if (!IsRangedWeapon(it) || !HasAmmo(inv, it)) continue;
                float dmg = it.GetDamage().GetTotalDamage();
                if (dmg > bestDmg) { bestDmg = dmg; best = it; }
            }
            return best;
        }

        // Puts the ranged weapon in hand (a free object interaction), remembering what was held before so
        // FightEnded can put it back.
        private static void DrawBow(FefHireling h, ItemDrop.ItemData bow)
        {
            // The weapon is never swapped mid-swing.
            if (h == null || bow == null || h.Hum.InAttack()) return;
            if (h.Hum.GetCurrentWeapon() == bow) return;   // already out from a previous turn
            // Only the first draw in a fight is recorded, so later swaps don't overwrite what was
            // really held before.
            if (!s_drawn.ContainsKey(h.Id))
                s_drawn[h.Id] = (h.Hum.m_rightItem, h.Hum.m_leftItem);
            if (h.Hum.EquipItem(bow, true))
            { Draws++; try { h.Pack?.Save(); } catch { } Note(h, "draws its " + Localization.instance.Localize(bow.m_shared.m_name) + " (its free object interaction)"); }
        }
        // End of the fight: put back whatever each of them held before drawing a ranged weapon.
        public static void FightEnded()
        {
            try
            {
                foreach (var kv in s_drawn.ToList())
                {
                    var h = FefHireling.All.FirstOrDefault(x => x != null && x.Id == kv.Key);
                    // Only the owning client changes equipment, so others skip the entry; the
                    // table is still cleared below.
                    if (h == null || h.Hum == null || !h.IsOwner) continue;
                    var inv = h.Hum.GetInventory();
                    if (inv == null) continue;
                    bool put = false;
                    if (kv.Value.bow != null && inv.ContainsItem(kv.Value.bow) && !h.Hum.IsItemEquiped(kv.Value.bow))
                        put |= h.Hum.EquipItem(kv.Value.bow, false);
                    if (kv.Value.left != null && inv.ContainsItem(kv.Value.left) && !h.Hum.IsItemEquiped(kv.Value.left))
                        put |= h.Hum.EquipItem(kv.Value.left, false);
                    if (put) { try { h.Pack?.Save(); } catch { } }
                }
            }
            catch (System.Exception e) { Jotunn.Logger.LogWarning("fef combat ally: putting weapons back: " + e.Message); }
            // Cleared even when restoring threw, so old entries never reach the next fight.
            s_drawn.Clear();
        }

        // A spot to back off to: away from the enemies within 10 m (the nearer weighing more), at most
        // `wantM` metres and no further than the movement left. With nobody close it heads toward the hirer.
        private static Vector3 AwayPoint(FefHireling h, FefBudget b, float wantM)
        {
            Vector3 me = h.transform.position;
            Vector3 away = Vector3.zero;
            foreach (var c in Hostiles(h))
            {
                Vector3 d = me - c.transform.position;
                d.y = 0f;
                float m = d.magnitude;
                if (m > 10f) continue;
                // If the companion stands on the foe, "away" is straight back along its facing.
                if (m < 0.01f) d = -h.transform.forward;   // right on top of it: straight back
                // Each foe pushes with weight 1/distance, floored at 0.5 m, so a foe at 1 m pushes
                // 4 times harder than one at 4 m.
                away += d.normalized / Mathf.Max(0.5f, m);   // nearer weighs more
            }
            if (away.sqrMagnitude < 0.0001f)
            {
                var hire = h.Hirer;
                away = hire != null ? hire.transform.position - me : -h.transform.forward; away.y = 0f;
                // If the hirer stands exactly here too, any fixed direction will do.
                if (away.sqrMagnitude < 0.0001f) away = Vector3.back;
            }
            // 0.3 m is held back from the movement left so the walk ends inside the budget. With
            // 30 ft (about 9.1 m) and wantM 9, the step is 8.8 m.
            float leftM = Mathf.Min(wantM, Mathf.Max(0f, FefSpeeds.FtToM(b != null ? b.LeftFt : 30f) - 0.3f));
            return me + away.normalized * leftM;
        }

        // How far to step back before firing to be out of every foe's melee reach, plus a little margin.
        private static float StepOutM(FefHireling h)
        {
            float want = 2f;
            foreach (var e in Hostiles(h))
            {
                float gap = Vector3.Distance(h.transform.position, e.transform.position);
                // Out of reach means the foe's reach plus both radii plus 1 m. A foe with 1.5 m
                // reach, 0.5 m radii and a gap of 2 m asks for 1.5 m more; the minimum is 2 m.
                float far = Mathf.Max(1.5f, FefCombatPlus.MeleeReach(e, out ItemDrop.ItemData ew)) + e.GetRadius() + h.Hum.GetRadius() + 1f;
                if (gap < far) want = Mathf.Max(want, far - gap);
            }
            return want;
        }
        private static bool HostileWithin(FefHireling h, float m)
        {
            foreach (var e in Hostiles(h))
                if (Vector3.Distance(h.transform.position, e.transform.position) - e.GetRadius() <= m) return true;
            return false;
        }

        // --- the bonus action -----------------------------------------------

        public static bool SecondWindUsed(FefHireling h)
        {
            var z = h != null && h.View != null && h.View.IsValid() ? h.View.GetZDO() : null;
            // A missing view or ZDO reads as unspent.
            return z != null && z.GetInt(ZSecondWind, 0) != 0;
        }

        // A Second Wind is once per rest; a rest hands it back (owner only).
        public static void ResetSecondWind(FefHireling h)
        {
            var z = h != null && h.View != null && h.View.IsValid() ? h.View.GetZDO() : null;
            // Only the owner writes the ZDO; an unspent flag needs no write.
            if (z == null || z.GetInt(ZSecondWind, 0) == 0 || !h.IsOwner) return;
            z.Set(ZSecondWind, 0);
        }
        public static void RestFor(Player p)
        {
            if (p == null) return;
            try { foreach (var h in FefHire.Mine(p).ToList()) ResetSecondWind(h); }
            catch (System.Exception e) { Jotunn.Logger.LogWarning("fef combat ally: rest: " + e.Message); }
        }

        // At the start of the turn: a Fighter at half hit points or less with its Second Wind unspent
        // uses it as a bonus action (d10 + level).
        private static void BonusAtStart(FefHireling h, FefBudget b)
        {
            if (h == null || h.Hum == null || b == null || b.Bonus <= 0 || h.Settings.Aggro == HireAggro.Passive) return;
            // Only a Fighter at half hit points or less, with the once-per-rest use unspent.
            if (h.Class != "Fighter" || HpFrac(h.Hum) > 0.5f || SecondWindUsed(h)) return;
            int roll = Random.Range(1, 11);
            int lvl = Mathf.Max(1, h.Level);
            // The d10 + level heal is scaled like all hit points. With a roll of 7, level 3 and a
            // scale of 5, the heal is 50.
            float scale = FifthEd.HitPointScale != null ? Mathf.Max(0f, FifthEd.HitPointScale.Value) : 1f;
            float gain = (roll + lvl) * scale;
            float before = h.Hum.GetHealth();
            b.Bonus = Mathf.Max(0, b.Bonus - 1);
            var z = h.View.GetZDO();
            // The flag goes on the ZDO so the once-per-rest limit holds across reloads and
            // clients.
            if (z != null) z.Set(ZSecondWind, 1);
            h.Hum.Heal(gain, true);
            SecondWinds++;
            // The real gain is measured, since Heal may be capped at max health.
            LastSecondWindGain = h.Hum.GetHealth() - before;
            FefCombatLog.Local("heal", h.Name + " uses Second Wind (bonus action): d10 " + roll + " + " + lvl + " = " + (roll + lvl) + " hit points");
            Note(h, "Second Wind (bonus action): d10 " + roll + " + " + lvl + ", " + Mathf.RoundToInt(before) + " -> " + Mathf.RoundToInt(h.Hum.GetHealth()) + " HP");
        }

        // A Monk who has swung in melee this turn gets one more strike as a bonus action.
        private static bool TryMartialArts(FefHireling h, FefBudget b, bool inReach)
        {
            // Martial Arts needs the Attack action taken and its attacks spent, and only one bonus
            // strike per turn.
            if (h == null || b == null || h.Class != "Monk" || b.Bonus <= 0 || b.BonusSwing || !b.AttackTaken ||
                b.Attacks > 0) return false;
            if (!inReach || s_tgt == null || s_tgt.IsDead() || s_meleeSwings <= 0) return false;
            // Only unarmed or with a light monk weapon.
            var w = h.Hum.GetCurrentWeapon();
            var sk = w != null ? w.m_shared.m_skillType : Skills.SkillType.Unarmed;
            if (sk != Skills.SkillType.Unarmed && sk != Skills.SkillType.Knives &&
                sk != Skills.SkillType.Clubs && sk != Skills.SkillType.Spears) return false;
            // One more attack is granted, and BonusSwing keeps this from happening twice.
            b.Bonus = Mathf.Max(0, b.Bonus - 1); b.BonusSwing = true; b.Attacks = 1;
            FefCombatAudit.AllowBonusSwing(h.Hum);   // the audit would otherwise see a second melee attack
            MartialArts++;
            FefCombatLog.Local("attack", h.Name + " makes a bonus-action strike (Martial Arts)");
            Note(h, "Martial Arts: one more strike as a bonus action");
            s_swingReady = Time.time + 0.3f; s_failSince = -1f;
            return true;
        }
        private static void Decide(FefHireling h, FefBudget b)
        {
            if (h.Settings.Aggro == HireAggro.Passive) { SetPlan(Plan.Dodge, "passive - keeps out of it"); return; }
            float moveM = MoveM(b);
            float hp = HpFrac(h.Hum);
            bool fewHp = s_lowHp || hp < 0.25f;

            // 1. Healing comes first for a healer.
            if (!s_healed && h.IsHealer && b != null && (h.HealIsBonus ? b.Bonus > 0 : b.Actions > 0))
            {
                // Starting at 0.5 means only someone below half health, or downed, gets healed.
                Character best = null; float bestScore = 0.5f;      // is anyone hurt enough to matter?
                foreach (var a in AlliesInFight(h).Concat(new[] { h.Hum }))
                {
                    // A bonus-action heal can't walk first, so only allies already in heal range
                    // count; an action heal adds the movement left.
                    if (Vector3.Distance(a.transform.position, h.transform.position) > h.HealRange + (h.HealIsBonus ? 0f : moveM)) continue;
                    // A downed ally scores -1 and beats anyone merely hurt.
                    float ap = IsDownedAlly(a) ? -1f : a.GetHealth() / Mathf.Max(1f, a.GetMaxHealth());
                    // Their own hit points count a bit higher, so a hurt ally comes first unless they're low themselves.
                    if (a == h.Hum && ap >= 0f && !fewHp) ap += 0.15f;
                    if (ap < bestScore) { bestScore = ap; best = a; }
                }
                if (best != null)
                {
                    s_help = best;
                    SetPlan(Plan.Heal, best == h.Hum && fewHp ? "low on hit points (" + Pct(hp) + ") - heals itself"
                            : (IsDownedAlly(best) ? "downed " : "hurt ") + Who(best));
                    return;
                }
            }

            // A healer low on hit points with a foe close by backs off first.
            if (fewHp && h.IsHealer && hp < 0.5f && b != null && !s_retreatDone && b.LeftFt > 5f
                && HostileWithin(h, 3.5f) && StartRetreat(h, b, hp)) return;

            // 2. Someone down within reach this turn? Helping them up or stabilising them takes the action.
            if (b != null && b.Actions > 0 && !b.AttackTaken)
            {
                Character helpee = null;
                // Anyone within reach: 2.2 m of arm's length plus this turn's walk; the nearest
                // one wins.
                float moveInM = 2.2f + moveM;
                foreach (var a in AlliesInFight(h))
                {
                    // A player is helped only in shared state 1, the same state IsDownedAlly
                    // accepts.
                    if (!IsDownedAlly(a) || (a is Player && FifthEdDowned.SharedState((Player)a) != 1)) continue;
                    float dist = Vector3.Distance(a.transform.position, h.transform.position);
                    if (dist < moveInM) { moveInM = dist; helpee = a; }
                }
                if (helpee != null)
                {
                    s_help = helpee;
                    SetPlan(helpee is Player ? Plan.Stabilize : Plan.HelpUp,
                            Who(helpee) + ", " + moveInM.ToString("0.0") + " m");
                    return;
                }
            }

            // From here on every plan needs the action or an attack left.
            if (b == null || (b.Actions <= 0 && b.Attacks <= 0)) { SetPlan(Plan.Done, "nothing left - action and attacks spent"); return; }

            // 2.5 A ranged weapon with ammo: shoot.
            var bow = h.PureCaster ? null : RangedKit(h);
            // A bow with ammo takes over from melee and cantrips, once the action is known to be
            // free.
            if (bow != null && b.Attacks > 0) { PlanShot(h, b, bow); return; }

            // 3. Otherwise: a cantrip, or go for someone in melee. Casters, those low on hit points and
            // those without a melee weapon pick their target within cantrip range.
            bool cantripInstead = fewHp && h.HasCantrip;     // low on hit points: cast from range instead of closing in
            // Targets are ranked by cantrip range for those who won't close in, else by weapon
            // reach.
            s_tgt = PickEnemy(h, b, h.PureCaster || cantripInstead || !HasMeleeWeapon(h) ? h.CantripRange : WeaponReach(h));
            if (s_tgt == null) { NothingToFight(h, b); return; }

            float d = Vector3.Distance(h.transform.position, s_tgt.transform.position) - s_tgt.GetRadius();
            // A melee fighter with a cantrip still casts when the target is beyond weapon reach
            // plus the movement left.
            SetPlan((h.HasCantrip && (h.PureCaster || cantripInstead || !HasMeleeWeapon(h) || d > WeaponReach(h) + moveM)) ? Plan.Cantrip : Plan.Fight,
                    Who(s_tgt) + ", " + d.ToString("0.0") + " m" + (cantripInstead ? ", low on hit points - from range" : ""));
            // The monster AI is pointed at the same target so its movement and facing follow the
            // plan.
            if (h.Ai != null) { h.Ai.m_targetCreature = s_tgt; h.Ai.m_targetStatic = null; try { h.Ai.SetAlerted(true); } catch { } }
        }
        // No enemy to go for: Dodge if the action is still there, else the turn is done.
        private static void NothingToFight(FefHireling h, FefBudget b)
        {
            if (b != null && b.Actions > 0)
            {
                SetPlan(Plan.Dodge, "no enemy left to go for - takes the Dodge action");
                return;
            }
            SetPlan(Plan.Done, "no enemy");
        }

        // A Shoot: pick a target within shot range and draw the ranged weapon. With a foe within 5 ft the
        // companion steps back first, but only if no foe can make an opportunity attack (or it has
        // disengaged); otherwise it shoots from where it stands.
        private static void PlanShot(FefHireling h, FefBudget b, ItemDrop.ItemData bow)
        {
            s_bow = bow;
            s_tgt = PickEnemy(h, b, ShotRange, ranged: true);
            if (s_tgt == null) { NothingToFight(h, b); return; }
            DrawBow(h, bow);
            float d = Vector3.Distance(h.transform.position, s_tgt.transform.position) - s_tgt.GetRadius();
            string why = Who(s_tgt) + ", " + d.ToString("0.0") + " m";
            // A step back needs more than 5 ft of movement; otherwise the companion shoots from
            // where it stands.
            if (HostileAdjacent(h.Hum) && b.LeftFt > 5f)
            {
                // A Rogue with Cunning Action disengages as a bonus action first.
                var provokers = Provokers(h);
                // Cunning Action is spent only when somebody could actually punish the step.
                if (provokers.Count > 0 && !b.Disengaged && CanCunning(h, b))
                    CunningDisengage(h, b, "to step back and shoot");
                if (provokers.Count == 0 || b.Disengaged)
                {
                    s_stepTo = AwayPoint(h, b, StepOutM(h));
                    // The step back is given 3 s; after that shooting begins wherever the
                    // companion stands.
                    s_stepUntil = Time.time + 3f;
                    StepAways++;
                    why += "; a foe within 5 ft - steps back first (" + (b.Disengaged ? "disengaged" : "no foe can make an opportunity attack") + ")";
                }
                else why += "; a foe within 5 ft (" + Who(provokers[0]) + ") would get an opportunity attack - shoots from here with disadvantage";
            }
            else if (HostileAdjacent(h.Hum)) why += "; a foe within 5 ft and no movement to step back - shoots with disadvantage";
            SetPlan(Plan.Shoot, why);
            if (h.Ai != null) { h.Ai.m_targetCreature = s_tgt; h.Ai.m_targetStatic = null; try { h.Ai.SetAlerted(true); } catch { } }
        }
        // Backs off from the foes nearest them. If a foe could make an opportunity attack and nothing has
        // disengaged yet, a Rogue uses Cunning Action, anyone else spends the action on Disengage; with no
        // action left there is no retreat.
        private static bool StartRetreat(FefHireling h, FefBudget b, float hp)
        {
            string how;
            // Disengage is paid for only when someone could make an opportunity attack and the
            // companion hasn't disengaged already.
            if (Provokers(h).Count > 0 && !b.Disengaged)
            {
                if (CanCunning(h, b))
                {
                    CunningDisengage(h, b, "low on hit points");
                    how = "Cunning Action: Disengage";
                }
                else if (b.Actions > 0)
                {
                // The Disengage action uses up the action and every attack.
                b.Actions = 0; b.Attacks = 0; b.AttackTaken = true; FefCombatPlus.MarkDisengaged(h.Hum);
                Disengages++;
                FefCombatLog.Local("act", h.Name + " takes the Disengage action");
                how = "takes the Disengage action";
                }
                else return false;
            }
            else how = b.Disengaged ? "already disengaged" : "no foe can make an opportunity attack";
            // A retreat goes up to 9 m, about 30 ft.
            s_retreatTo = AwayPoint(h, b, 9f);
            s_retreatDone = false;
            Retreats++;
            SetPlan(Plan.Retreat, "low on hit points (" + Pct(hp) + ") - " + how + ", moves away "
                    + Vector3.Distance(h.transform.position, s_retreatTo).ToString("0.0") + " m");
            return true;
        }

        private static string Who(Character c)
        {
            if (c == null) return "nobody";
            if (c is Player p) return p.GetPlayerName();
            return c.GetComponent<FefHireling>()?.Name ?? c.GetHoverName();
        }

        // --- frame-to-frame -------------------------------------------------

        // Is the target still alive, within shot range and in sight?
        private static bool InShotRange(FefHireling h, Character t)
        {
            if (t == null || t.IsDead()) return false;
            return Vector3.Distance(h.transform.position, t.transform.position) - t.GetRadius() <= ShotRange
                   && (h.Ai == null || h.Ai.CanSeeTarget(t));
        }

        // When nothing else could be done with the action: take the Dodge action instead (only if the
        // action is unspent and no Dash was taken).
        private static bool DodgeInstead(FefBudget b, string why)
        {
            if (b == null || b.Actions <= 0 || b.AttackTaken || b.Dashed) return false;
            s_actedAt = -1f;
            SetPlan(Plan.Dodge, why + " - takes the Dodge action instead");
            return true;
        }

        public static void Tick(FefHireling h, float dt)
        {
            if (h == null || s_finished) return;
            // A Tick for a different companion starts that companion's turn first.
            if (s_h != h) Begin(h);
            FefCombat.DriveChar = h.Hum;

            var b = FefTurnBudget.Of(h.Hum);
            float t = Time.time - s_start;
            bool atk = h.Hum.InAttack();
            if (atk) s_lastAttack = Time.time;
            float moved = (h.transform.position - s_lastPos).magnitude; s_lastPos = h.transform.position;
            s_idle = (!atk && moved < 0.02f) ? s_idle + dt : 0f;
            // The idle and attack timers keep running under DM control so stuck checks stay right
            // when it is released.
            if (FefDmControl.Controlled) return;               // the DM's input owns the body

            switch (s_plan)
            {
                case Plan.Save:
                    // Roll after a short pause; a companion still down finishes a second later, one back
                    // on its feet decides what to do with the rest of its turn.
                    if (!s_saved && t > 0.6f)
                    {
                        s_saved = true; Saves++;
                        LastTurn = h.RollDeathSave();
                        if (h.Downed || h.Waiting)
                        {
                            s_actedAt = Time.time;
                        }
                        else { s_start = Time.time; Decide(h, b); }
                    }
                    if (s_saved && s_actedAt > 0f && Time.time - s_actedAt > 1f) Finish(h, "death save");
                    break;
                case Plan.Done:
                    if (t > 0.6f) Finish(h, LastPlan);
                    break;
                case Plan.Dodge:
                    // Dodge takes the action, and attackers have disadvantage until the companion's next turn.
                    if (s_actedAt < 0f)
                    {
                        // The stamp starts the one-round window IsDodging checks.
                        s_actedAt = Time.time; Dodges++; s_dodge[h.Id] = FefCombat.TurnId;
                        if (b != null) { b.Actions = 0; b.Attacks = 0; b.Dodging = true; }
                        FefCombatLog.Local("dodge", h.Name + " takes the Dodge action");
                    }
                    if (Time.time - s_actedAt > 0.8f) Finish(h, "Dodge");
                    break;
                default:
                    // Until something has been done, ask the fight to wait for this turn.
                    if (s_actedAt < 0f) FefCombat.AskMoreTime();
                    // Stuck means over 4 s into the turn and over 3 s without moving or swinging.
                    bool stuck = t > 4f && s_idle > 3f && !atk;            // long but standing still (not winding up)
                    bool forever = t > 25f;                                 // belt and braces
                    if (s_plan == Plan.Retreat)
                    {
                        // The retreat ends when it has arrived, run out of movement, stuck, or
                        // after 8 s; the 25 s ceiling ends it regardless.
                        if (!(s_retreatDone || (b != null && b.LeftFt <= 0.05f && t > 0.5f) || stuck || t > 8f) && !forever) break;
                        if (b != null && b.Actions > 0 && !b.AttackTaken && !forever)
                        {
                            // Moved away with the action still unspent: a cantrip from here if there is one to cast.
                            var cantripT = h.HasCantrip ? PickEnemy(h, b, h.CantripRange, true) : null;
                            if (cantripT != null && h.CastCantripAt(cantripT))
                            {
                                Cantrips++; b.Actions = 0; b.Attacks = 0; b.AttackTaken = true;
                                // Its clock restarts so the Done plan waits its own 0.6 s.
                                s_tgt = cantripT; s_start = Time.time;
                                SetPlan(Plan.Done, "after moving away: a cantrip at " + Who(cantripT));
                                break;
                            }
                            // Nothing in range to spend the action on: Dodge.
                            SetPlan(Plan.Dodge, "after moving away, nothing in range for its action - takes the Dodge action");
                            break;
                        }
                        Finish(h, "moved away " + (b != null ? b.UsedFt.ToString("0") : "?") + " ft" + (b != null && b.Disengaged ? " after disengaging" : ""));
                    }
                    else if (s_plan == Plan.Fight || s_plan == Plan.Shoot)
                    {
                        bool shooting = s_plan == Plan.Shoot;
                        bool ok = s_tgt != null && !s_tgt.IsDead()
                                  && (shooting ? InShotRange(h, s_tgt) : FefCombat.InReachOf(h.Hum, s_tgt));
                        // Can they still do something: attacks left, a target, and either in reach or walking left.
                        bool capable = b != null && b.Attacks > 0 && s_tgt != null
                                       && (ok || b.LeftFt > 0.05f);
                        // Done once the attacks are spent and the last swing has settled, when there's nobody
                        // to go for, when nothing more can be done, or after two seconds of failed tries.
                        bool done = (b != null && b.Attacks <= 0 && !atk && Time.time - s_lastAttack > 0.7f)
                                    || (s_tgt == null && !atk && t > 1f)
                                    || (!capable && !atk && t > 0.6f && Time.time - s_lastAttack > 0.7f)
                                    || (s_failSince > 0f && Time.time - s_failSince > 2f && !atk);
                        if (!done && (atk || capable)) FefCombat.AskMoreTime();
                        if (done || stuck || forever)
                        {
                            // Martial Arts backdates the clock by a second so the done checks run
                            // again right after the extra strike.
                            if (!shooting && !stuck && !forever && TryMartialArts(h, b, ok)) { s_start = Time.time - 1f; s_idle = 0f; break; }
                            // Ran out of movement without reaching the target: Dash with the unspent action.
                            int dashInsp;
                            // A Dash is only for falling short: movement spent, target not
                            // reached, action unspent.
                            if (!stuck && !forever && b != null && !b.AttackTaken && !b.Dashed
                                && b.Actions > 0 && s_tgt != null && !ok && b.LeftFt <= 0.05f)
                            {
                                // A Dash adds the companion's own speed again and uses up the
                                // action.
                                b.Dashed = true; b.Actions = 0; b.Attacks = 0; b.SpeedFt += FefSpeeds.CompanionFeet(h, out dashInsp); Dashes++;
                                FefCombatLog.Local("dash", h.Name + " takes the Dash action");
                                Note(h, "Dash: nothing in " + (shooting ? "range" : "reach") + " after its move");
                                s_start = Time.time - 1f; s_idle = 0f;
                                break;
                            }
                            // Still walking a Dash toward the target: let it.
                            if (b != null && b.Dashed && b.LeftFt > 0.05f && s_tgt != null && !ok && !stuck && !forever) break;
                            if (!forever)
                            {
                                if (DodgeInstead(b, (stuck ? "stuck on the way to " : (s_failSince > 0f ? "couldn't attack " : "couldn't reach ")) + Who(s_tgt)))
                                    break;
                            }
                            Finish(h, (shooting ? "shots " : "swings ") + (b != null ? b.AttacksMax - b.Attacks : 0) + ", moved " + (b != null ? b.UsedFt.ToString("0") : "?") + " ft");
                        }
                    }
                    else if (s_actedAt > 0f && Time.time - s_actedAt > 0.9f && !atk)   // long enough to see the act land, then move on
                    {
                        // A bonus-action heal leaves the action, so it plans again, but only
                        // within the first 15 s.
                        if (s_plan == Plan.Heal && b != null && (b.Actions > 0 || b.Attacks > 0)
                            && h.HealIsBonus && t < 15f)
                        {
                            // Healed with a bonus action and still has the action: decide what to do with it.
                            s_actedAt = -1f; s_start = Time.time; Decide(h, b); break; }
                        Finish(h, s_plan.ToString());
                    }
                    else if (s_actedAt < 0f && (stuck || forever || (b != null && b.LeftFt <= 0.05f && t > 1f && s_idle > 0.6f)))
                    {
                        // Nothing in the plan could be done (out of movement, stuck, or past the ceiling):
                        // decide again once, else Dodge, else finish.
                        if (s_plan != Plan.Fight && b != null && b.Attacks > 0 && !forever && t < 12f)
                        {
                            // A Heal that failed counts as done, so the next Decide doesn't pick
                            // it again.
                            s_healed = s_healed || s_plan == Plan.Heal;
                            var wasPlan = s_plan;
                            s_start = Time.time;
                            Decide(h, b);
                            // If the same plan comes back it would fail again, so Dodge or finish.
                            if (s_plan == wasPlan && !DodgeInstead(b, wasPlan + " out of reach")) Finish(h, wasPlan + " out of reach");
                            break;
                        }
                        if (!forever && DodgeInstead(b, s_plan.ToString() + " out of reach")) break;
                        Finish(h, s_plan.ToString() + (s_actedAt < 0f ? " (out of reach)" : ""));
                    }
                    break;
            }
        }

        private static void Finish(FefHireling h, string summary)
        {
            if (s_finished) return;
            // If the fight won't close the turn, state stays so the next Tick tries again.
            if (!FefCombat.FinishCreatureTurn(h.Hum, "ally turn - " + summary)) return;
            s_finished = true;
            LastTurn = h.Name + ": " + summary;
            s_h = null;
        }

        // Called from the companion's AI update while it is this companion's turn: moves and acts on the plan.
        public static bool Drive(FefHireling h, MonsterAI ai, FefBudget b, float dt)
        {
            if (h == null || ai == null || b == null) return false;
            ai.m_targetStatic = null;
            // Any companion not on its turn, or done with it, stands still.
            if (s_h != h || s_finished) { ai.StopMoving(); return true; }
            // A swing under way counts as a try that hasn't failed.
            if (h.Hum.InAttack()) { s_failSince = -1f; return true; }
            switch (s_plan)
            {
                case Plan.Heal: return DriveHeal(h, ai, b, dt);
                case Plan.HelpUp:
                case Plan.Stabilize: return DriveHelp(h, ai, b, dt);
                case Plan.Cantrip: return DriveCantrip(h, ai, b, dt);
                case Plan.Fight: return DriveFight(h, ai, b, dt);
                case Plan.Shoot: return DriveShoot(h, ai, b, dt);
                case Plan.Retreat: return DriveRetreat(h, ai, b, dt);
                default: ai.StopMoving(); return true;
            }
        }

        private static bool Walk(MonsterAI ai, FefBudget b, float dt, Vector3 to, float stop)
        {
            // With no movement left, walking stops and reports not arrived.
            if (b.LeftFt <= 0.05f) { ai.StopMoving(); return false; }
            return FefCombat.Go(ai, dt, to, stop);
        }

        private static bool DriveHeal(FefHireling h, MonsterAI ai, FefBudget b, float dt)
        {
            if (s_actedAt > 0f) { ai.StopMoving(); return true; }
            if (s_help == null || s_help.IsDead()) { s_healed = true; s_start = Time.time; Decide(h, b); return true; }
            if (Vector3.Distance(h.transform.position, s_help.transform.position) <= h.HealRange)
            {
                ai.StopMoving();
                ai.LookAt(s_help.GetCenterPoint());
                h.HealTarget(s_help);
                Heals++;
                s_healed = true;
                s_actedAt = Time.time;
                if (h.HealIsBonus) b.Bonus = Mathf.Max(0, b.Bonus - 1);
                else { b.Actions = 0; b.Attacks = 0; b.AttackTaken = true; }
                return true;
            }
            // Walking stops at 80% of heal range so the companion ends well inside it.
            Walk(ai, b, dt, s_help.transform.position, h.HealRange * 0.8f);
            return true;
        }

        // Helping up a downed hireling, or a Medicine check (Wisdom) to stabilise a downed player.
        private static bool DriveHelp(FefHireling h, MonsterAI ai, FefBudget b, float dt)
        {
            if (s_actedAt > 0f) { ai.StopMoving(); return true; }
            if (s_help == null || !IsDownedAlly(s_help)) { s_start = Time.time; Decide(h, b); return true; }
            if (Vector3.Distance(h.transform.position, s_help.transform.position) <= 2.2f)
            {
                ai.StopMoving();
                ai.LookAt(s_help.GetCenterPoint());
                try { h.Hum.m_zanim.SetTrigger("interact"); } catch { }
                b.Actions = 0; b.Attacks = 0; b.AttackTaken = true;
                s_actedAt = Time.time;
                if (s_help is Player pl)
                {
                    int roll = Random.Range(1, 21);
                    // Index 4 of the ability scores is Wisdom here, which the Medicine check uses.
                    int mod = FefHire.Mod(FefHire.Scores(h.Race, h.Class)[4]);
                    // These classes are proficient in Medicine and add the proficiency bonus.
                    if (h.Class == "Cleric" || h.Class == "Druid" || h.Class == "Paladin" || h.Class == "Ranger")
                        mod += FifthEd.ProficiencyBonus(h.Level);
                    int total = roll + mod;
                    pl.GetComponent<FifthEdDowned>()?.RequestStabilizeBy(h.Name, total);
                    Stabilizes++;
                    FefCombatLog.Local("help", h.Name + " uses their action to stabilize " + pl.GetPlayerName() + ": Medicine " + total
                                               + " (d20 " + roll + FifthEd.Signed(mod) + ") vs DC 10");
                }
                else
                {
                    var other = s_help.GetComponent<FefHireling>();
                    if (other != null)
                    {
                        other.HelpedUp(h.Name);
                        Helps++;
                        FefCombatLog.Local("help", h.Name + " uses their action to help " + other.Name + " up");
                    }
                }
                return true;
            }
            Walk(ai, b, dt, s_help.transform.position, 1.6f);
            return true;
        }

        private static bool DriveCantrip(FefHireling h, MonsterAI ai, FefBudget b, float dt)
        {
            if (s_actedAt > 0f) { ai.StopMoving(); return true; }
            if (s_tgt == null || s_tgt.IsDead())
            {
                s_tgt = PickEnemy(h, b, h.CantripRange, true);
                if (s_tgt == null) { ai.StopMoving(); return true; }
            }
            ai.m_targetCreature = s_tgt;
            if (Vector3.Distance(h.transform.position, s_tgt.transform.position) - s_tgt.GetRadius() <= h.CantripRange && ai.CanSeeTarget(s_tgt))
            {
                ai.StopMoving();
                ai.LookAt(s_tgt.GetCenterPoint());
                // The cantrip waits for the first-swing delay and for facing within 20 degrees.
                if (Time.time < s_swingReady || !ai.IsLookingAt(s_tgt.GetCenterPoint(), 20f, false)) return true;
                if (h.CastCantripAt(s_tgt))
                {
                    Cantrips++; b.Actions = 0; b.Attacks = 0; b.AttackTaken = true;
                    s_actedAt = Time.time;
                }
                else if (s_failSince < 0f) s_failSince = Time.time;
                return true;
            }
            // The approach stops at 70% of cantrip range, at least 1 m, to leave a margin.
            Walk(ai, b, dt, s_tgt.transform.position, Mathf.Max(1f, h.CantripRange * 0.7f));
            return true;
        }

        private static bool DriveFight(FefHireling h, MonsterAI ai, FefBudget b, float dt)
        {
            if (s_tgt == null || s_tgt.IsDead() || !FefCombat.InFight(s_tgt.transform.position))
                s_tgt = PickEnemy(h, b, WeaponReach(h));
            if (s_tgt == null) { ai.StopMoving(); return true; }
            ai.m_targetCreature = s_tgt;
            try { if (!ai.IsAlerted()) ai.SetAlerted(true); } catch { }
            // With attacks left, the weapons' own cooldown doesn't hold the swing back.
            if (b.Attacks > 0)
                foreach (var it in h.Hum.GetInventory().GetAllItems())
                    if (it != null && it.IsWeapon()) it.m_lastAttackTime = -1000f;
            var w = h.Hum.GetCurrentWeapon();
            if (w == null) { ai.StopMoving(); return true; }
            if (b.Attacks > 0 && FefCombat.InReachOf(h.Hum, s_tgt))
            {
                ai.StopMoving();
                ai.LookAt(s_tgt.GetCenterPoint());
                // A facing angle under 10 degrees is widened to 10.
                float angle = Mathf.Max(10f, w.m_shared.m_aiAttackMaxAngle);
                if (Time.time >= s_swingReady && ai.IsLookingAt(s_tgt.transform.position, angle, w.m_shared.m_aiInvertAngleCheck))
                {
                    if (ai.DoAttack(s_tgt, false))
                    {
                        s_swingReady = Time.time + 0.3f; s_failSince = -1f; s_lastAttack = Time.time;
                        s_meleeSwings++;
                        FefCombat.CreatureSwingsThisTurn++;
                    }
                    else if (s_failSince < 0f) s_failSince = Time.time;
                }
                return true;
            }
            if ((b.Attacks > 0 || b.Dashed) && b.LeftFt > 0.05f)
            {
                // Once per turn: a Rogue leaving another foe's reach on the way disengages first.
                if (!s_cunningChecked)
                {
                    s_cunningChecked = true;
                    if (!b.Disengaged && CanCunning(h, b) && Provokers(h).Any(c => c != s_tgt))
                        CunningDisengage(h, b, "to leave a foe's reach on the way to " + Who(s_tgt));
                }
                // Stop distance 0 walks all the way; InReachOf decides when to stop and swing.
                FefCombat.Go(ai, dt, s_tgt.transform.position, 0f);
                return true;
            }
            ai.StopMoving();
            ai.LookAt(s_tgt.GetCenterPoint());
            return true;
        }

        private static bool DriveShoot(FefHireling h, MonsterAI ai, FefBudget b, float dt)
        {
            if (s_tgt == null || s_tgt.IsDead() || !FefCombat.InFight(s_tgt.transform.position))
                s_tgt = PickEnemy(h, b, ShotRange, true);
            if (s_tgt == null) { ai.StopMoving(); return true; }
            ai.m_targetCreature = s_tgt;
            try { if (!ai.IsAlerted()) ai.SetAlerted(true); } catch { }
            var inv = h.Hum.GetInventory();
            if (s_bow == null || inv == null || !inv.ContainsItem(s_bow))
            {
                ai.StopMoving();
                if (s_failSince < 0f) s_failSince = Time.time;
                return true;
            }
            if (h.Hum.GetCurrentWeapon() != s_bow) DrawBow(h, s_bow);
            if (s_stepTo.HasValue)
            {
                // The step ends on arrival, out of movement or past its 3 s timer.
                if (b.LeftFt <= 0.05f || Time.time > s_stepUntil || FefCombat.Go(ai, dt, s_stepTo.Value, 0.4f))
                {
                    s_stepTo = null;
                    ai.StopMoving();
                }
                else return true;
            }
            float d = Vector3.Distance(h.transform.position, s_tgt.transform.position) - s_tgt.GetRadius();
            bool sees = ai.CanSeeTarget(s_tgt);
            if (b.Attacks > 0 && d <= ShotRange && sees)
            {
                ai.StopMoving();
                ai.LookAt(s_tgt.GetCenterPoint());
                if (Time.time < s_swingReady || !ai.IsLookingAt(s_tgt.GetCenterPoint(), 20f, false)) return true;
                if (Shoot(h, s_tgt, s_bow, b))
                {
                    // 0.8 s between shots so the animation shows before the next one.
                    s_swingReady = Time.time + 0.8f; s_failSince = -1f; s_lastAttack = Time.time;
                }
                else if (s_failSince < 0f) s_failSince = Time.time;
                return true;
            }
            if ((b.Attacks > 0 || b.Dashed) && b.LeftFt > 0.05f)
            {
                // A visible target is approached to 19.2 m, 80% of shot range; an unseen one to 6
                // m to get a line of sight.
                FefCombat.Go(ai, dt, s_tgt.transform.position, sees ? 19.2f : 6f);
                return true;
            }
            ai.StopMoving();
            ai.LookAt(s_tgt.GetCenterPoint());
            return true;
        }

        // The ammo a ranged weapon would use: the equipped ammo if it fits, else the first that does.
        public static ItemDrop.ItemData AmmoFor(FefHireling h, ItemDrop.ItemData bow)
        {
            var inv = h != null && h.Hum != null ? h.Hum.GetInventory() : null;
            if (inv == null || bow == null || string.IsNullOrEmpty(bow.m_shared.m_ammoType)) return null;
            var ammo = h.Hum.m_ammoItem;
            // The equipped ammo is used only if carried and of the bow's type; otherwise the first
            // that fits.
            if (ammo == null || !inv.ContainsItem(ammo) || ammo.m_shared.m_ammoType != bow.m_shared.m_ammoType)
                return inv.GetAmmoItem(bow.m_shared.m_ammoType, null);
            return ammo;
        }

        // One ranged attack: the weapon's and ammo's damage go straight to the target, one piece of ammo is used.
        private static bool Shoot(FefHireling h, Character tgt, ItemDrop.ItemData bow, FefBudget b)
        {
            if (h == null || tgt == null || bow == null || b == null || b.Attacks <= 0) return false;
            var inv = h.Hum.GetInventory();
            if (inv == null) return false;
            ItemDrop.ItemData ammo = null;
            if (!string.IsNullOrEmpty(bow.m_shared.m_ammoType))
            {
                ammo = AmmoFor(h, bow);
                if (ammo == null) return false;
            }
            var hit = new HitData
            {
                m_point = tgt.GetCenterPoint(),
                m_dir = (tgt.GetCenterPoint() - h.Hum.GetEyePoint()).normalized,
                m_skill = bow.m_shared.m_skillType,
                m_ranged = true,
                m_toolTier = (short)bow.m_shared.m_toolTier,
                m_pushForce = bow.m_shared.m_attackForce,
                m_blockable = bow.m_shared.m_blockable,
                m_dodgeable = bow.m_shared.m_dodgeable,
                m_hitType = HitData.HitType.EnemyHit
            };
            hit.m_damage = bow.GetDamage();
            if (ammo != null)
            {
                hit.m_damage.Add(ammo.GetDamage());
                hit.m_pushForce += ammo.m_shared.m_attackForce;
            }
            float factor = 1f;
            try { factor = h.Hum.GetRandomSkillFactor(bow.m_shared.m_skillType); } catch { }
            // The skill roll scales every damage type alike.
            hit.m_damage.Modify(factor);
            hit.SetAttacker(h.Hum);
            // One arrow is spent per shot, taken before the hit is applied.
            if (ammo != null) inv.RemoveItem(ammo, 1);
            b.Attacks = Mathf.Max(0, b.Attacks - 1);
            // The first shot takes the Attack action and rules out Dash and Dodge.
            if (!b.AttackTaken) { b.AttackTaken = true; b.Actions = 0; }
            Shots++;
            FefCombat.CreatureSwingsThisTurn++;
            try
            {
                var attack = bow.m_shared.m_attack;
                if (attack != null && !string.IsNullOrEmpty(attack.m_attackAnimation))
                    h.Hum.m_zanim.SetTrigger(attack.m_attackAnimation);
            }
            catch { }
            FefCombatLog.Local("attack", h.Name + " shoots at " + Who(tgt) + " ("
                + (Vector3.Distance(h.transform.position, tgt.transform.position) - tgt.GetRadius()).ToString("0.0") + " m)");
            // Damage is applied last, after the budget, counters and log are updated.
            tgt.Damage(hit);
            return true;
        }

        private static bool DriveRetreat(FefHireling h, MonsterAI ai, FefBudget b, float dt)
        {
            if (s_retreatDone) { ai.StopMoving(); return true; }
            // Running out of movement counts as arrived.
            if (b.LeftFt <= 0.05f || FefCombat.Go(ai, dt, s_retreatTo, 0.5f))
            {
                s_retreatDone = true;
                ai.StopMoving();
            }
            return true;
        }

        public static void Reset()
        {
            // Reset clears only the turn owner, finished flag and plan; the rest is rebuilt by
            // Begin.
            s_h = null;
            s_finished = false;
            s_plan = Plan.None;
        }
    }
}
