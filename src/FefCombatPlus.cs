/*
 * Holds the turn-based fight's extra rules as static state shared between per-frame ticks,
 * turn-start notes and network messages. Every machine receives the same "kind|field..." lines
 * over one routed RPC and passes them on to the combat log, brawl, legendary-pick and reaction
 * handlers. TickOpportunity tracks the distance between the current mover and each possible
 * reactor frame by frame. On the frame the mover steps out of reach, the reactor's owner strikes
 * once and the spent reaction is broadcast. NoteTurnStart gives back reactions and ends Disengage
 * turn by turn, ResetFight clears the state between fights, and Rate and RateFight turn party
 * levels and enemy CRs into a difficulty label.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// The rest of a turn-based fight: opportunity attacks both ways (creatures on you and on your
    /// companions, your companions on creatures), each combatant's one reaction a round, Disengage,
    /// the Mobile feat, the Ready action, the encounter rating (DMG p.82), and the fight's shared
    /// message channel (the combat log, brawls, the DM's legendary picks).
    /// </summary>
    public static class FefCombatPlus
    {
        /// <summary>
        /// The routed RPC name, both registered and invoked here; every machine must use the same
        /// string.
        /// </summary>
        public const string Rpc = "FEF_CombatPlus";

        /// <summary>
        /// These are bound in Init and stay null until then. For MonsterOA, TickOpportunity treats
        /// null as opportunity attacks on.
        /// </summary>
        public static ConfigEntry<int> LogLines;
        public static ConfigEntry<bool> MonsterOA;
        public static ConfigEntry<bool> Cover;
        public static ConfigEntry<bool> Tactics;
        public static ConfigEntry<KeyboardShortcut> LogKey;
        public static ConfigEntry<KeyboardShortcut> ReadyKey;
        public static ConfigEntry<KeyboardShortcut> DmMoveKey;
        public static ConfigEntry<KeyboardShortcut> DmAttackKey;

        /// <summary>The local player has readied an attack for the first enemy that comes into reach.</summary>
        public static bool LocalReady;
        /// <summary>
        /// Set by RateFight only when keep is true; ResetFight empties it.
        /// </summary>
        public static string LastRating = "";
        /// <summary>
        /// The text of the latest creature opportunity attack on the local player or a companion;
        /// ResetFight leaves it and the counters below as they are.
        /// </summary>
        public static string LastOA = "";
        public static string LastAllyOA = "";
        /// <summary>Opportunity attacks your companions made, and the ones they provoked.</summary>
        public static int AllyOAs, AllyProvoked;

        /// <summary>
        /// Combatants whose reaction is spent. It is filled locally and by "react" messages, and
        /// emptied per combatant at the start of that combatant's turn.
        /// </summary>
        private static readonly HashSet<ZDOID> s_reacted = new HashSet<ZDOID>();
        /// <summary>
        /// Filled only on this machine; no message carries it.
        /// </summary>
        private static readonly HashSet<ZDOID> s_disengaged = new HashSet<ZDOID>();
        /// <summary>
        /// Pairs of creature id and turn id; NoteTurnStart drops the pairs from earlier turns.
        /// </summary>
        private static readonly HashSet<KeyValuePair<ZDOID, int>> s_struck = new HashSet<KeyValuePair<ZDOID, int>>();
        /// <summary>
        /// Creature id to the Time.time of its latest push.
        /// </summary>
        private static readonly Dictionary<ZDOID, float> s_pushed = new Dictionary<ZDOID, float>();
        /// <summary>Mover and reactor to the mover's distance from the reactor last frame.</summary>
        private static readonly Dictionary<KeyValuePair<ZDOID, ZDOID>, float> s_pairs = new Dictionary<KeyValuePair<ZDOID, ZDOID>, float>();
        /// <summary>
        /// The mover seen on the last tick. A change of mover clears s_pairs, so one mover's
        /// distances are never compared with another's.
        /// </summary>
        private static ZDOID s_mover = ZDOID.None;
        /// <summary>
        /// The last turn id handled, so repeated NoteTurnStart calls for one turn do nothing; -1
        /// means none yet.
        /// </summary>
        private static int s_turnNoted = -1;
        /// <summary>
        /// The Time.time until which OaLocked holds.
        /// </summary>
        private static float s_oaLockUntil;
        /// <summary>
        /// Enemies already in reach when the attack was readied. They must leave reach and come
        /// back before they can set it off.
        /// </summary>
        private static readonly HashSet<ZDOID> s_readyInReach = new HashSet<ZDOID>();

        public static void Init(ConfigFile cfg)
        {
            LogLines = cfg.Bind("1 Interface", "CombatLogLines", 6, "Turn-based fights: how many of the latest combat log lines show at the side of the screen (0 = none).");
            MonsterOA = cfg.Bind("2 Turn-based", "MonsterOpportunityAttacks", true, FairyRacePlugin.AdminOnly(
                "Creatures make opportunity attacks when you or your companions leave their reach without Disengaging."));
            Tactics = cfg.Bind("2 Turn-based", "MonsterTactics", true, FairyRacePlugin.AdminOnly(
                "Creatures fight by their kind: pack hunters gang up, brutes go for the nearest, cunning ones for the weakest. Off: everyone goes for the nearest."));
            Cover = cfg.Bind("2 House Rules", "Cover", true, FairyRacePlugin.AdminOnly("Half and three-quarters cover add +2 / +5 AC."));
            LogKey = FefHotkeys.Bind(cfg, "CombatLog", new KeyboardShortcut(KeyCode.None), "Open the combat log (fef combat log).");
            ReadyKey = FefHotkeys.Bind(cfg, "TurnReady", new KeyboardShortcut(KeyCode.None), "Turn-based fights: Ready an attack (fef turn ready).");
            DmMoveKey = FefHotkeys.Bind(cfg, "DmMonsterMove", new KeyboardShortcut(KeyCode.G), "DM controlling a creature's turn: move it towards the crosshair.");
            DmAttackKey = FefHotkeys.Bind(cfg, "DmMonsterAttack", new KeyboardShortcut(KeyCode.G, KeyCode.LeftShift), "DM controlling a creature's turn: attack what the crosshair is on.");
        }

        // ---- names and the wire ------------------------------------------

        /// <summary>A combatant's name as the log shows it.</summary>
        public static string Nm(Character c)
        {
            // Players show their player name and companions their own name. Anything else shows
            // m_name, localized when a Localization instance exists.
            if (c == null) return "?";
            if (c is Player p) return p.GetPlayerName();
            FefHireling h = c.GetComponent<FefHireling>();
            if (h != null) return h.Name;
            return Localization.instance != null ? Localization.instance.Localize(c.m_name) : c.m_name;
        }

        /// <summary>
        /// At most one decimal, in invariant culture so the text reads the same on every machine:
        /// 3.0 gives "3" and 1.5 gives "1.5".
        /// </summary>
        public static string S(float f) => f.ToString("0.#", CultureInfo.InvariantCulture);

        /// <summary>Sends one line to everyone (this machine included): "kind|field|field...".</summary>
        public static void Send(string line)
        {
            // With no routed RPC the line is handled locally only, so a fight without networking
            // still logs.
            if (ZRoutedRpc.instance == null)
            {
                OnMsg(0L, line);
                return;
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rpc, line);
        }

        public static void RegisterRpcs()
        {
            if (ZRoutedRpc.instance == null)
            {
                return;
            }
            // An ArgumentException from Register is swallowed, so a repeated registration attempt
            // doesn't break startup.
            try { ZRoutedRpc.instance.Register<string>(Rpc, OnMsg); } catch (ArgumentException) { }
        }

        /// <summary>
        /// Text that doesn't parse becomes 0 instead of throwing.
        /// </summary>
        private static float F(string s) => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : 0f;

        private static void OnMsg(long sender, string line)
        {
            // A null line becomes empty, and Split always returns at least one element, so f[0] is
            // always readable.
            string[] f = (line ?? "").Split('|');
            try
            {
                // Unknown kinds are ignored, and each case checks its field count first, dropping
                // short lines silently. Example: "log|a|b|c|1.5|text" calls Receive(a, b, c, 1.5,
                // text).
                switch (f[0])
                {
                    case "log":
                        if (f.Length >= 6) FefCombatLog.Receive(f[1], f[2], f[3], F(f[4]), f[5]);
                        break;
                    case "brawl":
                        // "-" in the first field stands for null, and "1" in the second for true.
                        if (f.Length >= 3) FefBrawl.Remote(f[1] == "-" ? null : f[1], f[2] == "1");
                        break;
                    case "leg":
                        if (f.Length >= 5 && FefFreeze.TryId(f[1], out ZDOID id)) FefLegendaryPicks.OnPick(id, f[2], f[3] == "1", f[4] == "1");
                        break;
                    case "react":
                        // Only ever adds, which mirrors MarkReacted on the receiving machine; the
                        // sender's own echo is a no-op.
                        if (f.Length >= 2 && FefFreeze.TryId(f[1], out ZDOID rid)) s_reacted.Add(rid);
                        break;
                }
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("fef combat message " + f[0] + ": " + e.Message); }
        }

        // ---- reactions, Disengage, pushes, Mobile ------------------------

        public static bool ReactionUsed(ZDOID id) => s_reacted.Contains(id);

        /// <summary>
        /// A null creature counts as not having reacted.
        /// </summary>
        public static bool CreatureReactionUsed(Character c) => c != null && ReactionUsed(c.GetZDOID());

        /// <summary>Spends a combatant's reaction until the start of its next turn, on every machine.</summary>
        public static void MarkReacted(ZDOID id)
        {
            // Added locally first, because with no RPC instance nothing is sent.
            s_reacted.Add(id);
            if (ZRoutedRpc.instance != null)
            {
                Send("react|" + id);
            }
        }

        public static void MarkDisengaged(Character c)
        {
            // Local only. It lasts until that creature's turn starts or the fight resets.
            if (c != null) s_disengaged.Add(c.GetZDOID());
        }

        public static bool CreatureDisengaged(Character c) => c != null && s_disengaged.Contains(c.GetZDOID());

        public static void MarkPushed(Character c)
        {
            // A later push overwrites the earlier time.
            if (c != null) s_pushed[c.GetZDOID()] = Time.time;
        }

        /// <summary>Knocked back within the last few seconds: a push isn't a step away.</summary>
        public static bool RecentlyPushed(Character c, float seconds)
        {
            // Example: pushed at Time.time 10, RecentlyPushed(c, 1) holds until 11.
            return c != null && s_pushed.TryGetValue(c.GetZDOID(), out float t) && Time.time - t <= seconds;
        }

        /// <summary>
        /// Keyed by turn id, so a strike only counts in the turn it was noted.
        /// </summary>
        public static void MarkStruck(ZDOID id, int turn) => s_struck.Add(new KeyValuePair<ZDOID, int>(id, turn));

        public static bool Struck(ZDOID id, int turn) => s_struck.Contains(new KeyValuePair<ZDOID, int>(id, turn));

        /// <summary>The local player made a melee attack against this creature this turn (Mobile).</summary>
        public static void NoteMeleeAttack(Character target)
        {
            // Tagged with the current FefCombat.TurnId, which is what Struck is later checked
            // against.
            if (target != null) MarkStruck(target.GetZDOID(), FefCombat.TurnId);
        }

        public static bool HasMobile(Player p)
        {
            // A null player or a missing component means no FleetFooted.
            FairyFeatState fs = p != null ? p.GetComponent<FairyFeatState>() : null;
            return fs != null && fs.Has(FairyFeat.FleetFooted);
        }

        public static bool IsMeleeSkill(Skills.SkillType s)
        {
            // Every other skill type, Bows and Crossbows included, is not melee.
            switch (s)
            {
                case Skills.SkillType.Swords:
                case Skills.SkillType.Axes:
                case Skills.SkillType.Clubs:
                case Skills.SkillType.Knives:
                case Skills.SkillType.Polearms:
                case Skills.SkillType.Spears:
                case Skills.SkillType.Unarmed:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>A turn starts: its combatant's reaction comes back and its Disengage ends.</summary>
        public static void NoteTurnStart(string key, int turnId)
        {
            // Repeated calls for the same turn id return here, so the clearing below runs once per
            // turn.
            if (turnId == s_turnNoted)
            {
                return;
            }
            s_turnNoted = turnId;
            // Distances from the previous turn are dropped so they can't fire a reaction in the
            // new one.
            s_pairs.Clear();
            // Only strikes noted in this new turn survive.
            s_struck.RemoveWhere(k => k.Value != turnId);
            // Only keys with the "c:" prefix and a parseable id give back a reaction and end
            // Disengage; other keys restore nothing here.
            if (key != null && key.StartsWith("c:") && FefFreeze.TryId(key.Substring(2), out ZDOID id))
            {
                s_reacted.Remove(id);
                s_disengaged.Remove(id);
            }
        }

        public static void ResetFight()
        {
            // Meant for between fights. s_pushed, LastOA, LastAllyOA and the companion counters
            // are not touched.
            s_reacted.Clear();
            s_disengaged.Clear();
            s_struck.Clear();
            s_pairs.Clear();
            s_readyInReach.Clear();
            s_mover = ZDOID.None;
            s_turnNoted = -1;
            s_oaLockUntil = 0f;
            LocalReady = false;
            LastRating = "";
        }

        // ---- opportunity attacks -----------------------------------------

        /// <summary>While a creature's opportunity attack lands on you, you stop where you are.</summary>
        public static bool OaLocked => Time.time < s_oaLockUntil;

        /// <summary>Stepping out of reach: from inside to outside in one move shorter than 3 m (a longer one is a shove or a teleport).</summary>
        public static bool LeavesReach(float from, float to, float reach)
        {
            // Example with reach 2: 1.8 to 2.3 counts. 1.8 to 5.5 doesn't, since the jump is 3.7
            // m. 2.1 to 2.5 doesn't either, since the mover was already outside.
            return from <= reach && to > reach && to - from < 3f;
        }

        /// <summary>How far a creature strikes in melee, and with what; 0 and null when it has no melee weapon.</summary>
        public static float MeleeReach(Character c, out ItemDrop.ItemData weapon)
        {
            weapon = null;
            Humanoid h = c as Humanoid;
            if (h == null)
            {
                return 0f;
            }
            // The wielded weapon wins if it is melee. Otherwise the melee item in the inventory
            // with the largest m_aiAttackRange is used.
            ItemDrop.ItemData cur = h.GetCurrentWeapon();
            if (IsMelee(cur))
            {
                weapon = cur;
            }
            else if (h.GetInventory() != null)
            {
                weapon = h.GetInventory().GetAllItems().Where(IsMelee).OrderByDescending(i => i.m_shared.m_aiAttackRange).FirstOrDefault();
            }
            // Reach never drops below 1 m: a weapon with range 0.5 reaches 1.
            return weapon != null ? Mathf.Max(1f, weapon.m_shared.m_aiAttackRange) : 0f;
        }

        private static bool IsMelee(ItemDrop.ItemData w)
        {
            // A weapon with no attack data, a projectile attack, or bow or crossbow skill is not
            // melee.
            return w != null && w.IsWeapon() && w.m_shared.m_attack != null
                && w.m_shared.m_attack.m_attackType != Attack.AttackType.Projectile
                && w.m_shared.m_skillType != Skills.SkillType.Bows && w.m_shared.m_skillType != Skills.SkillType.Crossbows;
        }

        private static Character Find(ZDOID id)
        {
            // Null when there is no ZNetScene, the instance isn't loaded, or it has no Character.
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
            return go != null ? go.GetComponent<Character>() : null;
        }

        /// <summary>The combatant moving now: whoever's turn it is.</summary>
        private static Character Mover()
        {
            FefCombat.Entry cur = FefCombat.Current;
            if (cur == null)
            {
                return null;
            }
            if (cur.IsPlayer)
            {
                // On a player's turn only the local player counts, and only on its own turn, so
                // this machine never checks another player's movement.
                return FefCombat.MyTurn ? Player.m_localPlayer : null;
            }
            // The key's two-character prefix is skipped before the id is parsed.
            return FefFreeze.TryId(cur.Key.Substring(2), out ZDOID id) ? Find(id) : null;
        }

        /// <summary>Enemies in the order that can still react: present, alive, not surprised in round 1 (surprisedToo: those as well).</summary>
        private static IEnumerable<Character> Enemies(bool surprisedToo = false)
        {
            foreach (FefCombat.Entry e in FefCombat.Order)
            {
                // Surprised enemies can't react while Round is 1 or less, unless surprisedToo asks
                // for them as well.
                if (e == null || !e.IsEnemy || e.Gone || (e.Surprised && FefCombat.Round <= 1 && !surprisedToo) || !FefFreeze.TryId(e.Key.Substring(2), out ZDOID id))
                {
                    continue;
                }
                Character c = Find(id);
                if (c != null && !c.IsDead())
                {
                    yield return c;
                }
            }
        }

        private static bool CanReact(Character c)
        {
            // Needs an unspent reaction, no incapacitating condition and sight.
            return c != null && !ReactionUsed(c.GetZDOID()) && !FefCond.Incapacitated(c) && !FefCond.Has(c, Cond.Blinded);
        }

        /// <summary>A weapon strike from a non-player combatant (its reaction).</summary>
        private static void Strike(Character attacker, ItemDrop.ItemData w, Character target)
        {
            // The damage comes from the weapon's GetDamage and the direction points from attacker
            // to target; the push force is fixed at 10.
            var hit = new HitData
            {
                m_damage = w.GetDamage(),
                m_point = target.GetCenterPoint(),
                m_dir = (target.transform.position - attacker.transform.position).normalized,
                m_skill = w.m_shared.m_skillType,
                m_pushForce = 10f,
                m_hitType = HitData.HitType.EnemyHit,
            };
            hit.SetAttacker(attacker);
            target.Damage(hit);
        }

        /// <summary>Runs every frame of a fight: whoever moves out of a foe's reach may draw its opportunity attack.</summary>
        public static void TickOpportunity()
        {
            // Reactions are only watched in phase 2 of an unpaused fight. Otherwise the pairs are
            // cleared, so stale distances can't fire after a resume.
            if (!FefCombat.Active || FefCombat.Phase != 2 || FefCombat.Paused)
            {
                s_pairs.Clear();
                return;
            }
            Character mover = Mover();
            ZDOID mid = mover != null ? mover.GetZDOID() : ZDOID.None;
            // A new mover starts with no distances recorded.
            if (mid != s_mover)
            {
                s_mover = mid;
                s_pairs.Clear();
            }
            if (mover == null || mover.IsDead())
            {
                return;
            }
            Player me = Player.m_localPlayer;
            // A knockback in the last second isn't counted as stepping away.
            bool pushed = RecentlyPushed(mover, 1f);
            FefHireling moverAlly = mover.GetComponent<FefHireling>();
            // The local player and non-brawler companions draw attacks from enemies; every other
            // mover falls through to the creature branch.
            if (mover == me || (moverAlly != null && !moverAlly.IsBrawler))
            {
                // A player or a companion walking away from the creatures.
                bool disengaged = mover == me ? FefTurnBudget.Local != null && FefTurnBudget.Local.Disengaged : CreatureDisengaged(mover);
                // Disengage comes from the turn budget for the local player and from s_disengaged
                // for a companion.
                foreach (Character foe in Enemies())
                {
                    // Enemies without a melee weapon never make opportunity attacks.
                    float reach = MeleeReach(foe, out ItemDrop.ItemData w);
                    if (w == null)
                    {
                        continue;
                    }
                    // Centre distance minus the mover's radius, so reach is measured to the
                    // mover's edge: 3 m apart with radius 0.5 gives 2.5.
                    float d = Vector3.Distance(mover.transform.position, foe.transform.position) - mover.GetRadius();
                    // Step comes first in the condition so the distance is recorded every frame
                    // even when the attack is then ruled out; otherwise the next frame would
                    // compare against a stale distance.
                    if (!Step(mid, foe.GetZDOID(), d, reach) || pushed || disengaged || (MonsterOA != null && !MonsterOA.Value)
                        || !CanReact(foe) || !BaseAI.IsEnemy(foe, mover))
                    {
                        continue;
                    }
                    // Mobile: a creature you made a melee attack against this turn can't.
                    if (mover == me && HasMobile(me) && Struck(foe.GetZDOID(), FefCombat.TurnId))
                    {
                        continue;
                    }
                    // The foe's owner deals the blow; everyone else only sees the log.
                    if (foe.m_nview == null || !foe.m_nview.IsValid() || !foe.m_nview.IsOwner())
                    {
                        continue;
                    }
                    // The reaction is spent and broadcast before the strike, so no machine lets
                    // this foe react again this round.
                    MarkReacted(foe.GetZDOID());
                    LastOA = Nm(foe) + " makes an opportunity attack as " + Nm(mover) + " leaves their reach!";
                    FefCombatLog.Shared("react", Nm(foe), Nm(mover), 0f, LastOA);
                    if (mover == me)
                    {
                        // Only the local player is held in place, for 0.8 s.
                        s_oaLockUntil = Time.time + 0.8f;
                    }
                    else
                    {
                        AllyProvoked++;
                    }
                    Strike(foe, w, mover);
                }
                // A player or companion mover never draws companion reactions from the loop below.
                return;
            }
            // Friendly movers that aren't watched companions draw no attacks at all.
            if (FefCombat.IsFriendly(mover))
            {
                return;
            }
            // A creature walking away from your companions.
            bool moverDisengaged = CreatureDisengaged(mover);
            foreach (FefHireling h in FefHireling.All)
            {
                // Skips brawlers, downed or dead companions, and those without an id.
                if (h == null || h.Hum == null || h.IsBrawler || h.Downed || h.Id == ZDOID.None || h.Hum.IsDead())
                {
                    continue;
                }
                ItemDrop.ItemData w = h.Hum.GetCurrentWeapon();
                if (!FefReactions.IsMeleeWeapon(w))
                {
                    continue;
                }
                // A companion's reach is at least 2 m, unlike MeleeReach's 1 m floor for
                // creatures.
                float reach = Mathf.Max(2f, w.m_shared.m_aiAttackRange);
                float d = Vector3.Distance(mover.transform.position, h.transform.position) - mover.GetRadius();
                // As in the branch above, Step is evaluated first every frame, and only the
                // companion's owner strikes.
                if (!Step(mid, h.Id, d, reach) || pushed || moverDisengaged || !CanReact(h.Hum) || !h.View.IsOwner())
                {
                    continue;
                }
                MarkReacted(h.Id);
                AllyOAs++;
                LastAllyOA = h.Name + " makes an opportunity attack as " + Nm(mover) + " leaves their reach!";
                FefCombatLog.Shared("react", h.Name, Nm(mover), 0f, LastAllyOA);
                Strike(h.Hum, w, mover);
            }
        }

        /// <summary>Records this frame's distance of a pair; true when the mover just stepped out of reach.</summary>
        private static bool Step(ZDOID mover, ZDOID reactor, float d, float reach)
        {
            // A pair seen for the first time only records its distance and returns false, so
            // leaving reach needs two frames. Example: 1.9 then 2.2 with reach 2 returns true.
            var key = new KeyValuePair<ZDOID, ZDOID>(mover, reactor);
            bool had = s_pairs.TryGetValue(key, out float last);
            s_pairs[key] = d;
            return had && LeavesReach(last, d, reach);
        }

        // ---- the Ready action --------------------------------------------

        /// <summary>Ready an attack: your Action now, your reaction when the first enemy comes into your reach before your next turn.</summary>
        public static string ReadyAction()
        {
            Player me = Player.m_localPlayer;
            FefBudget b = FefTurnBudget.Local;
            // Every failed check returns its message without spending anything.
            if (me == null || b == null || !FefCombat.Active)
            {
                return "Ready needs a turn-based fight.";
            }
            if (!FefCombat.MyTurn)
            {
                return "You can only Ready on your own turn.";
            }
            if (LocalReady)
            {
                return "Your attack is already readied.";
            }
            if (b.Actions <= 0)
            {
                return "No action left to Ready.";
            }
            // The Action is spent, and enemies already in reach are recorded so they don't set the
            // attack off at once; they have to come into reach again.
            b.Actions--;
            LocalReady = true;
            s_readyInReach.Clear();
            foreach (Character c in Enemies())
            {
                // Here the enemy's radius is subtracted, not the player's.
                if (Vector3.Distance(me.transform.position, c.transform.position) - c.GetRadius() <= ReadyReach(me))
                {
                    s_readyInReach.Add(c.GetZDOID());
                }
            }
            FefCombat.OnLocalSpent("Ready");
            return "Ready: you strike the first enemy that comes into your reach before your next turn.";
        }

        private static float ReadyReach(Player me)
        {
            ItemDrop.ItemData w = me.GetCurrentWeapon();
            // 3.5 m with a polearm, 2.6 m with any other weapon or none.
            return w != null && w.m_shared.m_skillType == Skills.SkillType.Polearms ? 3.5f : 2.6f;
        }

        /// <summary>Runs every frame: a readied attack goes off as an enemy comes into your reach.</summary>
        public static void TickReady()
        {
            Player me = Player.m_localPlayer;
            if (!LocalReady || me == null || !FefCombat.Active)
            {
                return;
            }
            // During your own turn the readied attack waits; it only goes off between your turns.
            if (FefCombat.MyTurn)
            {
                return;
            }
            float reach = ReadyReach(me);
            foreach (Character c in Enemies())
            {
                bool inReach = Vector3.Distance(me.transform.position, c.transform.position) - c.GetRadius() <= reach;
                ZDOID id = c.GetZDOID();
                if (!inReach)
                {
                    // Leaving reach clears the enemy from the set, so coming back in sets the
                    // attack off.
                    s_readyInReach.Remove(id);
                    continue;
                }
                if (s_readyInReach.Contains(id))
                {
                    continue;
                }
                // LocalReady is cleared and the reaction marked used before the strike, so it
                // fires once, on the first qualifying enemy in the order.
                LocalReady = false;
                FefCombat.ReactionUsed = true;
                string text = me.GetPlayerName() + "'s readied attack goes off as " + Nm(c) + " comes into reach!";
                FefCombatLog.Shared("react", me.GetPlayerName(), Nm(c), 0f, text);
                FefReactions.WeaponStrike(me, c, 0f, "Readied attack!");
                return;
            }
        }

        // ---- the encounter rating (DMG p.82) -----------------------------

        public static int XpForCr(float cr) => FefDm.CrXp(cr.ToString(CultureInfo.InvariantCulture));

        /// <summary>
        /// Indexed by the band worked out in Rate, from 0 to 6.
        /// </summary>
        private static readonly float[] Multipliers = { 0.5f, 1f, 1.5f, 2f, 2.5f, 3f, 4f };

        /// <summary>
        /// How hard a fight is: the monsters' XP times the group multiplier (one step up for a party
        /// under three, one down for six or more) against the party's thresholds, which come back in
        /// per (easy, medium, hard, deadly). Trivial below easy.
        /// </summary>
        public static string Rate(int[] levels, float[] crs, out int adj, out int[] per)
        {
            // One threshold per FefDm.Difficulties entry; the lookups below need at least four.
            per = FefDm.Difficulties.Select(d => FefDm.Budget(levels, d)).ToArray();
            int n = crs.Length;
            // Monster count to band: 1 gives ×1, 2 gives ×1.5, 3–6 give ×2, 7–10 give ×2.5, 11–14
            // give ×3, 15 or more give ×4. Zero monsters also lands on ×1.
            int i = n <= 1 ? 1 : n == 2 ? 2 : n <= 6 ? 3 : n <= 10 ? 4 : n <= 14 ? 5 : 6;
            // Example: two players against two monsters moves band 2 up to 3, giving ×2. The clamp
            // keeps the result in range: one monster against six players gives 0 and ×0.5.
            if (levels.Length < 3) i++;
            else if (levels.Length >= 6) i--;
            float mult = Multipliers[Mathf.Clamp(i, 0, Multipliers.Length - 1)];
            // No monsters gives 0 XP, so the rating is Trivial whenever the easy threshold is
            // above zero. Example: XP summing to 200 at ×1.5 gives 300.
            adj = n == 0 ? 0 : Mathf.RoundToInt(crs.Sum(XpForCr) * mult);
            // Reaching a threshold exactly moves the rating up: adj equal to per[1] is Medium.
            if (adj < per[0]) return "Trivial";
            if (adj < per[1]) return "Easy";
            if (adj < per[2]) return "Medium";
            if (adj < per[3]) return "Hard";
            return "Deadly";
        }

        /// <summary>The rating of the fight at a spot: its players against its enemies. keep: remember it as the fight's rating.</summary>
        public static string RateFight(Vector3 at, bool keep)
        {
            var levels = new List<int>();
            foreach (FefCombat.Entry e in FefCombat.Order.Where(x => x.IsPlayer && !x.Gone))
            {
                // Players are matched by name, ignoring case. One not found among loaded players
                // counts as level 1.
                Player p = Player.GetAllPlayers().FirstOrDefault(x => x != null && x.GetPlayerName().Equals(e.Name, StringComparison.OrdinalIgnoreCase));
                levels.Add(p != null ? PlayerLevel.Level(p) : 1);
            }
            // With no players in the order, the local player's level stands in.
            if (levels.Count == 0 && Player.m_localPlayer != null)
            {
                levels.Add(PlayerLevel.Level(Player.m_localPlayer));
            }
            // Surprised enemies count here. Enemies inside the fight or within 60 m of the spot
            // are included, and a creature with no known CR counts as 0.25.
            float[] crs = Enemies(true).Where(c => FefCombat.InFight(c.transform.position) || Vector3.Distance(c.transform.position, at) < 60f)
                .Select(c => FefCreatures.Of(c)?.Cr ?? 0.25f).ToArray();
            string rating = Rate(levels.ToArray(), crs, out int adj, out int[] per);
            string text = rating + " (" + adj + " XP adjusted for " + levels.Count + " player" + (levels.Count == 1 ? "" : "s")
                + "; easy " + per[0] + ", medium " + per[1] + ", hard " + per[2] + ", deadly " + per[3] + ")";
            if (keep)
            {
                LastRating = text;
            }
            return text;
        }

        // ---- commands ----------------------------------------------------

        public static void Commands()
        {
            // Local handlers run on the calling machine and print their answer through
            // FefAdmin.Out.
            FefAdmin.Add("turn ready", "Your action: Ready an attack for the first enemy that comes into your reach before your next turn.", false)
                .Local = a => FefAdmin.Out(ReadyAction());
            FefAdmin.Add("combat log", "Open or close the combat log window.", false)
                .Local = a =>
                {
                    FefCombatLogWindow.Toggle();
                    FefAdmin.Out(FefCombatLogWindow.Visible ? "Combat log open." : "Combat log closed.");
                };
            FefCmd ctl = FefAdmin.With(FefAdmin.Add("combat control", "DM: play the current creature's turn yourself (on), or let the creatures play their own (off).", true),
                FefArg.OnOff, "on|off", true);
            // The caller's name is passed with spaces turned into underscores, and the server
            // reads it as a[1].
            ctl.Local = a => FefAdmin.ServerLocal(ctl, a[0], Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName().Replace(' ', '_') : "");
            ctl.Server = a =>
            {
                // Control is only meaningful during a fight.
                if (!FefCombat.Active) return "No fight running.";
                if (a[0] == "off")
                {
                    FefCombat.Control = "";
                    FefCombat.Broadcast();
                    return "The creatures play their own turns.";
                }
                FefCombat.Entry cur = FefCombat.Current;
                if (cur == null || cur.IsPlayer) return "It's a player's turn - take control on a creature's turn.";
                // Control is stored as "entry key:caller name" (the name empty if none was sent)
                // and broadcast, so every machine sees who plays this creature's turn.
                FefCombat.Control = cur.Key + ":" + (a.Length > 1 ? a[1] : "");
                FefCombat.Broadcast();
                return "You control " + cur.Name + " this turn: [" + DmMoveKey.Value + "] move to the crosshair, [" + DmAttackKey.Value
                    + "] attack your target, [" + FefCombat.EndTurnKey.Value + "] end its turn.";
            };
            FefAdmin.Add("encounter rate", "How hard the fight you stand in is (DMG encounter difficulty).", false)
                .Local = a =>
                {
                    Player me = Player.m_localPlayer;
                    // keep is true, so the answer also becomes the fight's LastRating.
                    FefAdmin.Out(me == null || !FefCombat.Active ? "No fight running." : "This fight looks " + RateFight(me.transform.position, true));
                };
        }
    }
}
