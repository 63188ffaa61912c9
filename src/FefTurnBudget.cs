using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    // Caps on a character's own turn, following the 5e 2014 turn scaled down to an arena fight:
    // remaining speed, one Action, one Bonus Action, one free object interaction, and one attack
    // when you Attack. The local player's budget is set with `budget <player> on|reset`.
    // Creatures under the limit live in Creatures.
    public static class FefTurnBudget
    {
        public enum Cost { Free, Action, Bonus, Reaction, None }   // None: nothing is charged (the caller pays its own way)

        public static readonly Dictionary<ZDOID, FefBudget> Creatures = new Dictionary<ZDOID, FefBudget>();
        public static FefBudget Local;   // set by `budget <player> on|reset`
        public static string LastBlocked;

        public static readonly HashSet<string> BonusSpells = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "HealingWord", "MassHealingWord", "MistyStep", "SpiritualWeapon", "ShieldOfFaith", "HuntersMark", "Hex",
            "Sanctuary", "ExpeditiousRetreat", "Shillelagh", "FlameBlade", "DivineFavor",
            "SearingSmite", "ThunderousSmite", "WrathfulSmite", "BrandingSmite", "BlindingSmite",
            "StaggeringSmite", "BanishingSmite", "CompelledDuel", "ZephyrStrike", "EnsnaringStrike",
            "HailOfThorns", "MagicWeapon", "Longstrider", "Druidcraft",
        };
        public static readonly HashSet<string> ReactionSpells = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "Shield", "Counterspell", "HellishRebuke", "FeatherFall", "AbsorbElements" };

        // What a class key costs. Keys that are not listed below cost the Action.
        public static Cost ClassKeyCost(Player p, string cls, bool primary)
        {
            // Druid: the primary key, and any key while shaped into a beast, is free.
            if (cls == "Druid" && primary)
                return Cost.Free;
            // While wild-shaped into a beast, every Druid key is free, including the secondary
            // one.
            if (cls == "Druid" && FefCombatWildShape.Beast(p) && FefCombatWildShape.Shaped(p))
                return Cost.Free;
            // The overload without the player gives the fixed class table.
            return ClassKeyCost(cls, primary);
        }

        public static Cost ClassKeyCost(string cls, bool primary)
        {
            switch (cls)
            {
                // Barbarian primary costs the Bonus Action and the secondary is free; Paladin is
                // the other way around, with the Action on the primary.
                case "Barbarian": return primary ? Cost.Bonus : Cost.Free;
                case "Bard": return Cost.Bonus;
                case "Fighter": return Cost.Bonus;
                case "Monk": return primary ? Cost.Free : Cost.Bonus;
                case "Paladin": return primary ? Cost.Action : Cost.Free;
                case "Ranger": return Cost.Bonus;
                case "Rogue": return Cost.Bonus;
                default: return Cost.Action;
            }
        }

        // 2014 combat actions that take the Action: Dash / Disengage / Dodge.
        public static string Dash()
        {
            var f = Local;
            if (f == null) return "You don't have a turn budget right now.";
            if (!f.SpendLimitedAction()) return "No action left.";
            f.Dashed = true;
            bool ft;
            // Dash adds the player's full speed again. With 30 ft speed and 10 ft used, 20 ft left
            // becomes 50.
            f.SpeedFt += FefSpeeds.PlayerFeet(Player.m_localPlayer, out ft);
            FefCombat.OnLocalSpent("Dash");
            return "Dash: +" + Mathf.RoundToInt(FefSpeeds.PlayerFeet(Player.m_localPlayer, out ft)) + " ft this turn.";
        }

        public static string Disengage()
        {
            var f = Local;
            if (f == null) return "You don't have a turn budget right now.";
            if (!f.SpendLimitedAction()) return "No action left.";
            f.Disengaged = true;
            FefCombat.OnLocalSpent("Disengage");
            return "Disengage: moving away doesn't provoke opportunity attacks this turn.";
        }

        public static string Dodge()
        {
            var f = Local;
            var p = Player.m_localPlayer;
            if (f == null || p == null) return "You don't have a turn budget right now.";
            // Dodge takes only a regular Action and never the hasted one, unlike Dash and
            // Disengage, which go through SpendLimitedAction.
            if (f.Actions <= 0) return "No action left.";
            f.Actions--;
            f.Dodging = true;
            FefCombat.LocalDodging = true;
            FefCombat.OnLocalSpent("Dodge");
            return "Dodge: attacks against you have disadvantage until your next turn.";
        }

        public static void Message(string text)
        {
            // Messages are throttled to one every 1.2 s, and the ones that fall inside that window
            // are dropped, so a held key does not flood the screen.
            if (Time.time < s_nextMsg) return;
            s_nextMsg = Time.time + 1.2f;
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, FefLoc.L(text));
        }

        public static bool HandItem(ItemDrop.ItemData it)
        {
            if (it == null || it.m_shared == null) return false;
            var t = it.m_shared.m_itemType;
            return it.IsWeapon() || t == ItemDrop.ItemData.ItemType.Shield || t == ItemDrop.ItemData.ItemType.Tool;
        }

        public static Cost SpellCost(FairyAbility a)
        {
            var key = a.ToString();
            // Spells are matched by enum name, case-insensitive. Anything not in BonusSpells or
            // ReactionSpells costs the Action.
            if (BonusSpells.Contains(key)) return Cost.Bonus;
            if (ReactionSpells.Contains(key)) return Cost.Reaction;
            return Cost.Action;
        }

        // True when the local character's turn budget still allows paying this cost
        // (always so without a budget or for a Free cost).
        public static bool CanPay(Cost c, string what)
        {
            var f = Local;
            if (f == null || c == Cost.Free) return true;
            // A Reaction cost is never blocked here, and Pay takes nothing off for it either.
            bool ok = c == Cost.Bonus ? f.Bonus > 0 : c == Cost.Action ? f.Actions > 0 : true;
            if (!ok)
            {
                LastBlocked = what;
                Message(c == Cost.Bonus ? "No bonus action left this turn"
                       : "No action left this turn");
            }
            return ok;
        }

        public static void Pay(Cost c, string what)
        {
            var f = Local;
            if (f == null) return;
            // Both counters are clamped at zero, so paying with nothing left never drives them
            // negative.
            if (c == Cost.Action) f.Actions = Mathf.Max(0, f.Actions - 1);
            else if (c == Cost.Bonus) f.Bonus = Mathf.Max(0, f.Bonus - 1);
            FefCombat.OnLocalSpent(what);
        }

        // Use an Object - doors, chests, pickups and weapon draws. One free interaction per
        // turn; a further one spends the action (or the hasted action).
        public static bool CanInteract(Humanoid who, string what)
        {
            var f = Local;
            // Only the local player is limited. Any other humanoid, or no budget at all, always
            // passes.
            if (f == null || who == null || who != Player.m_localPlayer) return true;
            // Interact(false) only asks what the interaction would cost. null means nothing is
            // left: no free interaction, no action and no hasted action.
            if (f.Interact(false) != null) return true;
            LastBlocked = what;
            Message("Your free object interaction is used and no action is left this turn");
            return false;
        }

        public static void PayInteract(Humanoid who, string what)
        {
            var f = Local;
            if (f == null || who == null || who != Player.m_localPlayer) return;
            // Interact(true) spends it and returns the kind, "free", "haste" or another kind that
            // takes the action. null means nothing was spent.
            var kind = f.Interact(true);
            if (kind == null) return;
            FefCombat.OnLocalSpent(what + (kind == "free" ? " (free)" : " (Use an Object)"));
            if (kind != "free")
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft,
                    FefLoc.L("Use an Object: " + what + " takes your " + (kind == "haste" ? "hasted action" : "action")));
            }
        }

        // `budget <player> on|reset|off`.
        public static string SetLocal(Player p, string mode)
        {
            if (p != Player.m_localPlayer) return "not this client's character.";
            // "on" and "reset" both build a fresh budget and clear Dodge, so "reset" starts a new
            // turn.
            if (mode == "on" || mode == "reset") { Local = NewFor(p); FefCombat.LocalDodging = false;
                FefBudgetRing.Ensure(p); return "turn budget: " + Local + "."; }
            Local = null;
            FefCombat.LocalDodging = false;
            return "no turn budget (moves freely).";
        }

        public static FefBudget NewFor(Player p)
        {
            var f = new FefBudget { SpeedFt = FefSpeeds.PlayerFeet(p, out _) };
            // Haste gives one extra action this turn.
            try { if (FefSpellData.HasteOn(p)) f.HasteActions = 1; } catch { }
            return f;
        }

        // One turn's worth for a creature: its speed and its attacks - a hireling's from its
        // companion speed, any other creature's from its own.
        public static FefBudget NewFor(Character c)
        {
            var pl = c as Player;
            if (pl != null) return NewFor(pl);
            var h = c != null ? c.GetComponent<FefHireling>() : null;
            if (h != null && !h.IsBrawler)
            {
                // A hireling that is not a brawler takes its speed and attack count from its
                // companion speed. A brawler, like any other creature, uses its own creature
                // speed.
                int n = FefSpeeds.CompanionFeet(h, out int att);
                return new FefBudget { SpeedFt = n, Attacks = att, AttacksMax = att };
            }
            int c2 = FefSpeeds.CreatureFeet(c, out int max);
            return new FefBudget { SpeedFt = c2, Attacks = max, AttacksMax = max };
        }

        public static FefBudget Of(Character c)
        {
            if (c == null) return null;
            var p = c as Player;
            // Another client's player never has a budget here; only the local one does.
            if (p != null) return p == Player.m_localPlayer ? Local : null;
            return Creatures.TryGetValue(c.GetZDOID(), out var f) ? f : null;
        }

        private static float s_nextMsg;

        public static readonly Dictionary<ZDOID, int> HandCreatures = new Dictionary<ZDOID, int>();
        private static readonly Dictionary<ZDOID, int> s_handApplied = new Dictionary<ZDOID, int>();

        // A fresh turn for every creature put under the limit by hand whenever its count
        // changes; creatures taken off the list lose their budget unless they are current.
        public static void ApplyHand()
        {
            // The stored count is compared with the applied one, so raising a creature's count
            // again (another `budget target on`) resets its turn even when it already has a
            // budget.
            foreach (var kv in HandCreatures)
                if (!s_handApplied.TryGetValue(kv.Key, out var g) || g != kv.Value)
                {
                    var obj = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(kv.Key) : null;
                    var ch = obj != null ? obj.GetComponent<Character>() : null;
                    if (ch == null)
                        continue; // not instantiated here - retry next poll
                    Creatures[kv.Key] = NewFor(ch);
                    s_handApplied[kv.Key] = kv.Value;
                }
            if (s_handApplied.Count == 0) return;
            // The keys go into a list first because s_handApplied is changed inside the loop.
            foreach (var k in s_handApplied.Keys.Where(k => !HandCreatures.ContainsKey(k)).ToList())
            {
                s_handApplied.Remove(k);
                // A creature whose turn is current keeps its budget after it leaves the list, so
                // its ongoing turn is not lifted partway through.
                if (!FefCombat.IsCurrent(k)) Creatures.Remove(k);
            }
        }

        public static void Commands()
        {
            FefAdmin.With(
                FefAdmin.Add("budget", "Give a player one turn's worth of 2014 movement and actions (on/reset), or remove the limit (off).", true),
                FefArg.Player, "player", true, FefArg.Text, "on|off|reset", true).Apply = (p, a) =>
                    SetLocal(p, (a[1] ?? "").ToLowerInvariant());
            // Locally the target comes from the crosshair; an explicit id goes to the server as it is.
            var bt = FefAdmin.With(
                FefAdmin.Add("budget target", "One turn's worth of movement and attacks for the creature under your crosshair (on/reset/off).", true),
                FefArg.Text, "on|off|reset", true);
            bt.Local = a =>
            {
                var sub = string.Join(" ", a).Split(' ');
                // A second word that contains ':' is taken as an explicit creature id and goes to
                // the server unchanged, skipping the crosshair lookup.
                if (sub.Length > 1 && sub[1].Contains(":")) { FefAdmin.ServerLocal(bt, a); return; }
                var t = FefFreeze.CrosshairCreature(80f, false);
                if (t == null) { FefAdmin.Out("fef: no creature under your crosshair."); return; }
                FefAdmin.ServerLocal(bt, new[] { sub[0].ToLowerInvariant(), t.GetZDOID().ToString(), FefFreeze.Name(t) });
            };
            bt.Server = a =>
            {
                var parts = string.Join(" ", a).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // parts[0] is the mode, parts[1] the creature id, and parts[2] an optional name
                // with underscores standing for spaces.
                if (parts.Length < 2 || !FefFreeze.TryId(parts[1], out var id)) return "fef: no creature given.";
                var name = parts.Length > 2 ? parts[2].Replace('_', ' ') : "creature";
                if (parts[0] == "off") HandCreatures.Remove(id);
                else HandCreatures[id] = (HandCreatures.TryGetValue(id, out var g) ? g : 0) + 1;
                FefFreeze.Broadcast();
                return parts[0] == "off" ? name + " moves freely again."
                     : name + " gets one turn: its speed and Multiattack (it stops when they're used).";
            };
            FefAdmin.Add("turn dash", "Your action: Dash (your speed again this turn).", false).Local = a => FefAdmin.Out(Dash());
            FefAdmin.Add("turn disengage", "Your action: Disengage (no opportunity attacks this turn).", false).Local = a =>
                FefAdmin.Out(Disengage());
            FefAdmin.Add("turn dodge", "Your action: Dodge (attacks against you have disadvantage until your next turn).", false).Local = a =>
                FefAdmin.Out(Dodge());
            FefAdmin.Add("turn status", "What you have left this turn.", false).Local = a =>
                FefAdmin.Out(Local == null ? "No turn limits on you right now." : "This turn: " + Local + ".");
        }
    }

    // Bills the distance a budgeted character moves against its speed.
    [HarmonyPatch(typeof(Character), nameof(Character.CustomFixedUpdate))]
    public static class FefBudget_Measure_Patch
    {
        static void Postfix(Character __instance)
        {
            // Only the local player and the creatures under the limit have budgets.
            if (FefTurnBudget.Local == null && FefTurnBudget.Creatures.Count == 0) return;
            var f = FefTurnBudget.Of(__instance);
            if (f == null) return;

            var pos = __instance.transform.position;
            // The first tick after a budget appears only records the position; without it the
            // distance from the world origin would be billed.
            if (!f.HasPos) { f.LastPos = pos; f.HasPos = true; return; }
            var step = pos - f.LastPos;
            // A per-tick jump of more than 3 m (9 is 3 squared) is taken as a teleport: the anchor
            // moves to the new spot and nothing is billed.
            if (step.sqrMagnitude > 9f) { f.LastPos = pos; return; } // a teleport isn't billed
            // Vertical motion only counts while flying, or for a player in fairy flight off the ground.
            bool fly = __instance.IsFlying()
                || (__instance is Player ppl && !ppl.IsOnGround() && ppl.GetComponent<FairyFlight>()?.Active == true);
            // On the ground only horizontal distance counts, so walking up or down a slope costs
            // no more than its flat footprint.
            float dist = fly ? step.magnitude : new Vector2(step.x, step.z).magnitude;
            // LastPos is only moved once a step reaches 0.25 m, so slow creeping adds up across
            // ticks until it crosses the threshold instead of being lost.
            if (dist < 0.25f) return; // ignore step/slope jitter
            f.LastPos = pos;
            f.UsedFt += FefSpeeds.MToFt(dist);
        }
    }

    // Clamp the local player's movement to the remaining feet (before Player.SetControls runs).
    [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
    public static class FefBudget_Controls_Patch
    {
        // An opportunity-attack lock stops the local player outright.
        static void Prefix(Player __instance, ref Vector3 movedir, ref bool jump, ref bool dodge, ref bool run, ref bool autoRun)
        {
            var f = FefTurnBudget.Local;
            // The opportunity-attack lock is checked before the budget and applies even without a
            // budget.
            if (__instance == Player.m_localPlayer && FefCombatPlus.OaLocked)
            {
                movedir = Vector3.zero; jump = false; dodge = false; autoRun = false;
                return;
            }
            if (f == null || __instance != Player.m_localPlayer) return;
            // The 0.05 ft tolerance stops float rounding from leaving a sliver of movement after
            // the budget is used up.
            if (f.LeftFt <= 0.05f)
            {
                if (movedir.sqrMagnitude > 0.01f) FefTurnBudget.Message("No movement left this turn");
                movedir = Vector3.zero; jump = false; dodge = false; autoRun = false;
            }
        }
    }

    // Creatures: zero their move direction once the remaining feet run out, and brake them.
    [HarmonyPatch(typeof(Character), nameof(Character.SetMoveDir))]
    public static class FefBudget_MoveDir_Patch
    {
        static void Prefix(Character __instance, ref Vector3 dir)
        {
            // Players are excluded here because the controls prefix limits the local player.
            if (FefTurnBudget.Creatures.Count == 0 || __instance is Player) return;
            var f = FefTurnBudget.Of(__instance);
            if (f == null) return;
            var body = __instance.m_body;
            var v = body != null ? body.linearVelocity : Vector3.zero;
            var hv = new Vector3(v.x, 0f, v.z);
            // Roughly the distance, in feet, that the current horizontal speed covers in a quarter
            // second. The move direction is cut once the remaining feet are no more than this, so
            // momentum does not carry the creature past its budget.
            float act = FefSpeeds.MToFt(hv.magnitude * 0.25f);
            if (f.LeftFt <= 0.05f || f.LeftFt <= act) dir = Vector3.zero;
            // A creature that has spent its move and still slides on the ground is braked here.
            if (f.LeftFt <= 0.05f && body != null && hv.sqrMagnitude > 0.04f && __instance.IsOnGround())
            {
                var nv = body.linearVelocity;
                // Each call keeps 30% of horizontal velocity, so a sliding creature loses speed
                // quickly over a few calls. Vertical velocity stays as it is, so falling still
                // works.
                nv.x *= 0.3f; nv.z *= 0.3f;
                body.linearVelocity = nv;
                __instance.m_currentVel = new Vector3(__instance.m_currentVel.x * 0.3f, __instance.m_currentVel.y, __instance.m_currentVel.z * 0.3f);
            }
        }
    }

    // Attacks: a player's swing needs the Action's attack, a hasted action, or (for a Monk
    // after the Attack) the Bonus Action's Martial Arts swing. Creatures spend their attacks.
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    public static class FefBudget_Attack_Patch
    {
        [HarmonyPriority(Priority.HigherThanNormal)]
        static bool Prefix(Humanoid __instance, bool secondaryAttack, ref bool __result, out int __state)
        {
            __state = 0;
            var f = FefTurnBudget.Of(__instance);
            if (f == null) return true;
            if (__instance is Player pl)
            {
                // The player gets one Action attack per turn; AttackTaken stops a second one even
                // if Actions was raised again.
                if (f.Actions > 0 && !f.AttackTaken) { __state = 1; return true; }
                if (f.HasteActions > 0) { __state = 4; return true; } // the hasted action
                // Monk: once the Action's Attack is out, the Bonus Action's Martial Arts swing.
                if (f.AttackTaken && f.Bonus > 0 && !f.BonusSwing && PlayerClass.Get(pl) == "Monk")
                { __state = 2; return true; }
                FefTurnBudget.Message(f.AttackTaken ? "You've made your attack this turn" : "No action left for an attack");
                __result = false; return false;
            }
            if (f.Attacks <= 0) { __result = false; return false; }
            __state = 3; return true;
        }
        // A swing that actually started spends what it used.
        static void Postfix(Humanoid __instance, bool __result, int __state)
        {
            // The postfix pays only when StartAttack reports true, so a swing the game refuses
            // itself costs nothing.
            if (!__result || __state == 0) return;
            var f = FefTurnBudget.Of(__instance);
            if (f == null) return;
            switch (__state)
            {
                case 1: f.Actions--; f.AttackTaken = true; FefCombat.OnLocalSpent("Attack"); break;
                case 2: f.Bonus--; f.BonusSwing = true; FefCombat.OnLocalSpent("Martial Arts"); break;
                // The first creature attack also sets Actions to zero, so after attacking, the
                // creature's remaining swings come only from Attacks.
                case 3: f.Attacks--; if (!f.AttackTaken) { f.AttackTaken = true; f.Actions = 0; } break;
                case 4: f.HasteActions--; FefCombat.OnLocalSpent("Haste attack"); break;
            }
        }
    }

    // Spells: a cast needs the action or bonus action its spell takes, paid after a cast
    // that was actually spent.
    [HarmonyPatch(typeof(FairyTraits), nameof(FairyTraits.CastByAbility))]
    public static class FefBudget_Cast_Patch
    {
        [HarmonyPriority(Priority.HigherThanNormal)]
        static bool Prefix(FairyTraits __instance, FairyAbility ability, out FefTurnBudget.Cost __state)
        {
            __state = FefTurnBudget.Cost.Free;
            if (FefTurnBudget.Local == null || __instance.GetComponent<Player>() != Player.m_localPlayer) return true;
            var c = FefTurnBudget.SpellCost(ability);
            if (!FefTurnBudget.CanPay(c, "spell")) return false;
            var f = FefTurnBudget.Local;
            // After a levelled spell, no bonus-action spell; after a bonus-action spell,
            // only a cantrip with the action.
            int lvl = 1;
            try { lvl = SpellAccess.SpellLevel(ability); } catch { }
            // Spell level defaults to 1 when the lookup throws, so an unknown spell is treated as
            // levelled, not as a cantrip.
            if (c == FefTurnBudget.Cost.Bonus && f.LeveledSpellCast)
            {
                FefTurnBudget.LastBlocked = "spell rule";
                FefTurnBudget.Message("You cast a levelled spell this turn - no bonus-action spell as well");
                return false;
            }
            if (c == FefTurnBudget.Cost.Action && f.BonusSpellCast && lvl > 0)
            {
                FefTurnBudget.LastBlocked = "spell rule";
                FefTurnBudget.Message("After a bonus-action spell, only a cantrip with your action this turn");
                return false;
            }
            // Only a spent cast is charged, so the flag starts false.
            __state = c;
            // The cast only charges if the called method sets LastCastSpent, so the flag is
            // cleared here to keep a stale true from charging a cast that failed.
            __instance.LastCastSpent = false;
            return true;
        }
        static void Postfix(FairyTraits __instance, FairyAbility ability, FefTurnBudget.Cost __state)
        {
            if (__state != FefTurnBudget.Cost.Free && __instance.LastCastSpent)
            {
                FefTurnBudget.Pay(__state, ability.ToString());
                var f = FefTurnBudget.Local;
                if (f != null)
                {
                    int lvl = 1;
                    try { lvl = SpellAccess.SpellLevel(ability); } catch { }
                    if (__state == FefTurnBudget.Cost.Bonus) f.BonusSpellCast = true;
                    else if (lvl > 0) f.LeveledSpellCast = true; // cantrips stack freely
                }
            }
        }
    }

    // Shared prefix/postfix for keys that report nothing back: the cost is paid only when
    // stamina or eitr was actually spent.
    public static class FefBudget_Keys
    {
        public static bool Pre(Player p, FefTurnBudget.Cost c, string what, out Before st)
        {
            st = default;
            if (FefTurnBudget.Local == null || p != Player.m_localPlayer || c == FefTurnBudget.Cost.Free) return true;
            if (!FefTurnBudget.CanPay(c, what)) return false;
            // Stamina and eitr are recorded so the postfix can tell whether the key actually did
            // anything.
            st = new Before { Cost = c, Stamina = p.GetStamina(), Eitr = p.GetEitr(), On = true };
            return true;
        }
        public static void Post(Player p, Before st, string what)
        {
            if (!st.On || p == null) return;
            // The 0.01 margin keeps regeneration or float noise from counting as spending.
            // Regeneration during the call can hide a very small cost.
            if (p.GetStamina() < st.Stamina - 0.01f || p.GetEitr() < st.Eitr - 0.01f)
                FefTurnBudget.Pay(st.Cost, what);
        }
        public struct Before { public FefTurnBudget.Cost Cost; public float Stamina; public float Eitr; public bool On; }
    }

    [HarmonyPatch(typeof(FairyClassState), nameof(FairyClassState.TriggerClassKeys))]
    public static class FefBudget_Class_Patch
    {
        [HarmonyPriority(Priority.HigherThanNormal)]
        static bool Prefix(FairyClassState __instance, string cls, bool primary, bool secondary, out FefBudget_Keys.Before __state)
        {
            __state = default;
            // Class keys are polled even when no key is down; returning early keeps that from
            // snapshotting or blocking.
            if (!primary && !secondary) return true; // no key pressed: no cost
            var p = __instance.GetComponent<Player>();
            return FefBudget_Keys.Pre(p, FefTurnBudget.ClassKeyCost(p, cls, primary), "class ability", out __state);
        }
        static void Postfix(FairyClassState __instance, FefBudget_Keys.Before __state)
        {
            FefBudget_Keys.Post(__instance.GetComponent<Player>(), __state, "class ability");
        }
    }

    [HarmonyPatch(typeof(FairyRaceAbilityState), nameof(FairyRaceAbilityState.TriggerAbility))]
    public static class FefBudget_Race_Patch
    {
        [HarmonyPriority(Priority.HigherThanNormal)]
        static bool Prefix(FairyRaceAbilityState __instance, out FefBudget_Keys.Before __state)
            => FefBudget_Keys.Pre(__instance.GetComponent<Player>(), FefTurnBudget.Cost.Action, "race ability", out __state);
        static void Postfix(FairyRaceAbilityState __instance, FefBudget_Keys.Before __state)
            => FefBudget_Keys.Post(__instance.GetComponent<Player>(), __state, "race ability");
    }

    [HarmonyPatch(typeof(FairyFeatState), nameof(FairyFeatState.DoFeatAction))]
    public static class FefBudget_Feat_Patch
    {
        [HarmonyPriority(Priority.HigherThanNormal)]
        static bool Prefix(FairyFeatState __instance, out FefBudget_Keys.Before __state)
            => FefBudget_Keys.Pre(__instance.GetComponent<Player>(), FefTurnBudget.Cost.Action, "feat", out __state);
        static void Postfix(FairyFeatState __instance, FefBudget_Keys.Before __state)
            => FefBudget_Keys.Post(__instance.GetComponent<Player>(), __state, "feat");
    }

    // Items: using an item takes the Action (free while a hasted action is left). Every
    // ConsumeItem overload on Player is patched.
    [HarmonyPatch]
    public static class FefBudget_Consume_Patch
    {
        static IEnumerable<MethodBase> TargetMethods()
            => AccessTools.GetDeclaredMethods(typeof(Player)).Where(m => m.Name == "ConsumeItem").Cast<MethodBase>();

        [HarmonyPriority(Priority.HigherThanNormal)]
        static bool Prefix(Player __instance, ref bool __result)
        {
            if (FefTurnBudget.Local == null || __instance != Player.m_localPlayer) return true;
            // With a hasted action left, the item is always allowed. SpendLimitedAction in the
            // postfix then decides what is actually spent.
            if (FefTurnBudget.Local.HasteActions > 0) return true;
            if (FefTurnBudget.CanPay(FefTurnBudget.Cost.Action, "item")) return true;
            __result = false; return false;
        }
        static void Postfix(Player __instance, bool __result)
        {
            if (!__result || FefTurnBudget.Local == null || __instance != Player.m_localPlayer) return;
            if (FefTurnBudget.Local.SpendLimitedAction()) FefCombat.OnLocalSpent("item");
        }
    }

    // Use an Object: doors, chests and item pickups are object interactions. The postfixes
    // pay only for the local player's own successful interaction.
    [HarmonyPatch(typeof(Door), nameof(Door.Interact))]
    public static class FefBudget_Door_Patch
    {
        static bool Prefix(Humanoid character, bool hold, ref bool __result)
        {
            // A held interaction is a repeat, so it is neither checked nor paid; only the first
            // press costs.
            if (hold || FefTurnBudget.CanInteract(character, "the door")) return true;
            __result = false; return false;
        }
        static void Postfix(Humanoid character, bool hold, bool __result)
        { if (__result && !hold) FefTurnBudget.PayInteract(character, "the door"); }
    }

    [HarmonyPatch(typeof(Container), nameof(Container.Interact))]
    public static class FefBudget_Container_Patch
    {
        static bool Prefix(Humanoid character, bool hold, ref bool __result)
        {
            if (hold || FefTurnBudget.CanInteract(character, "the chest")) return true;
            __result = false; return false;
        }
        static void Postfix(Humanoid character, bool hold, bool __result)
        { if (__result && !hold) FefTurnBudget.PayInteract(character, "the chest"); }
    }

    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.Interact))]
    public static class FefBudget_Pickup_Patch
    {
        // A repeated (held) press costs nothing.
        static bool Prefix(Humanoid character, bool repeat, ref bool __result)
        {
            if (repeat || FefTurnBudget.CanInteract(character, "picking it up")) return true;
            __result = false; return false;
        }
        static void Postfix(Humanoid character, bool repeat, bool __result)
        { if (__result && !repeat) FefTurnBudget.PayInteract(character, "picking it up"); }
    }

    // Drawing or stowing a hand item (weapon, shield or tool) is an object interaction too.
    // It is free during an attack.
    [HarmonyPatch(typeof(Player), nameof(Player.ToggleEquipped))]
    public static class FefBudget_Equip_Patch
    {
        static bool Prefix(Player __instance, ItemDrop.ItemData item, ref bool __result, out bool __state)
        {
            __state = false;
            if (FefTurnBudget.Local == null || __instance != Player.m_localPlayer
                || !FefTurnBudget.HandItem(item) || __instance.InAttack()) return true;
            // When the interaction is refused, __result is true and the original is skipped, so
            // the toggle is reported as handled without anything being equipped.
            if (!FefTurnBudget.CanInteract(__instance, "drawing or stowing a weapon"))
            { __result = true; return false; }
            __state = true;
            return true;
        }
        static void Postfix(Player __instance, bool __result, bool __state)
        {
            if (__state && __result) FefTurnBudget.PayInteract(__instance, "drawing or stowing a weapon");
        }
    }
}
