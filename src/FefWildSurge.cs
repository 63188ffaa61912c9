/*
 * Runs the Chaos Sorcery wild magic surge. AfterSpell decides, under the configured rule, whether
 * the local player's spell surges and queues that surge for half a second later. Tick fires due
 * entries through Surge, which picks a d100 row and runs its effect on the caster, then shows a
 * flash, a message and a dice-log line. The queue, the reentrancy guard and the
 * LastRoll/LastEffect/Surges/TestRoll fields are static and shared by every caller. Tides of Chaos
 * is a per-character resource: UseTides spends it, and AfterSpell refunds it by forcing a surge on
 * the next leveled spell.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Wild Magic Surge for the Chaos Sorcery subclass, with a selectable rule:
    /// - 5e: after a leveled spell a d20 roll of 1 rolls on the d100 surge table; cantrips never surge.
    ///   If Tides of Chaos is spent, the leveled spell surges instead and Tides of Chaos comes back.
    /// - Frequent: every spell has a 20% chance to surge.
    /// - Off: never.
    /// </summary>
    public static class FefWildSurge
    {
        /// <summary>
        /// Has compares the player's subclass against this id.
        /// </summary>
        public const string SubclassId = "ChaosSorcery";
        /// <summary>
        /// One string serves as the spent resource's key, the buff name given by UseTides and the
        /// feature Id.
        /// </summary>
        public const string TidesBuff = "TidesOfChaos";

        /// <summary>
        /// AfterSpell treats a null Rule as "5e", and any value other than "Off" or "Frequent" also
        /// takes the 5e path.
        /// </summary>
        public static ConfigEntry<string> Rule;   // toggle: 5e (default) / Frequent / Off

        /// <summary>
        /// LastRoll and LastEffect are written by each Surge call that gets past its null check;
        /// Surges counts those calls.
        /// </summary>
        public static int LastRoll;
        public static string LastEffect;
        public static int Surges;

        /// <summary>
        /// Surge sets this only while a row's effect runs and clears it in a finally block, so an
        /// effect that throws cannot leave surges blocked.
        /// </summary>
        static bool s_inSurge;   // guard: a surge effect casting won't roll a surge of its own

        public static void Init(ConfigFile cfg)
        {
            Rule = cfg.Bind("2 House Rules", "WildMagicSurge", "5e",
                FairyRacePlugin.AdminOnly(
                    "Chaos Sorcery surges. 5e: after a leveled spell a d20 roll of 1 (or a spent Tides of Chaos) "
                    + "rolls on the d100 surge table. Frequent: 20% of every spell surges (the pre-1.6.9 rule). Off: never.",
                    new FefChoice(new[] { "5e", "Frequent", "Off" })));
        }

        public static bool Has(Player p) => Subclass.Is(p, SubclassId);

        /// <summary>
        /// Lo and Hi are an inclusive d100 range; Fx is the effect run on the caster.
        /// </summary>
        public class Row
        {
            public int Lo, Hi;
            public string Text;
            public Action<Player> Fx;
        }

        /// <summary>
        /// The 25 rows each span four values and together cover 1 to 100 without gaps. Damage and
        /// healing amounts are multiplied by S(p), the caster's level scale.
        /// </summary>
        public static readonly Row[] Table = new[]
        {
            new Row { Lo=1,  Hi=4,  Text="a ball of fire bursts out of you",
                      Fx=p => Hurt(p, 6f, Dmg5.Fire, 24f * S(p)) },
            new Row { Lo=5,  Hi=8,  Text="magic missiles streak from your fingertips",
                      Fx=p => Cast(p, FairyAbility.MagicMissile) },
            new Row { Lo=9,  Hi=12, Text="you turn invisible",                 Fx=p => Cast(p, FairyAbility.Invisibility) },
            new Row { Lo=13, Hi=16, Text="a wave of healing washes over you",  Fx=p => p.Heal(20f * S(p)) },
            new Row { Lo=17, Hi=20, Text="you blink to somewhere nearby",
                      Fx=p => T(p)?.SubclassBlink(9f) },
            new Row { Lo=21, Hi=24, Text="time speeds up around you",          Fx=p => T(p)?.SubclassHaste(10f) },
            new Row { Lo=25, Hi=28, Text="your outline blurs",                 Fx=p => T(p)?.SubclassBlur(60f) },
            new Row { Lo=29, Hi=32, Text="you can fly for a minute",
                      Fx=p => T(p)?.GrantTimedSpellEffect(FairyAbility.Fly, 60f) },
            new Row { Lo=33, Hi=36, Text="your skin hardens to stone",
                      Fx=p => T(p)?.GrantTimedSpellEffect(FairyAbility.Stoneskin, 60f) },
            new Row { Lo=37, Hi=40, Text="a shimmering shield springs up",
                      Fx=p => T(p)?.GrantTimedSpellEffect(FairyAbility.Shield, 6f) },
            new Row { Lo=41, Hi=44, Text="lightning crackles out of you",
                      Fx=p => Hurt(p, 9f, Dmg5.Lightning, 15f * S(p)) },
            new Row { Lo=45, Hi=48, Text="a blast of frost roots your foes",
                      Fx=p => { foreach (var e in Foes(p, 6f)) FefCond.Apply(e, Cond.Restrained, 3f); Hurt(p, 6f, Dmg5.Cold, 10f * S(p)); } },
            new Row { Lo=49, Hi=52, Text="a terrible shriek - foes nearby may flee",
                      Fx=p => { int dc = FifthEd.SpellSaveDC(p);
                                // Each foe within 9 makes a WIS save against the caster's spell
                                // save DC; a failure frightens it for 12 seconds.
                                foreach (var e in Foes(p, 9f))
                                    if (!FefSaves.Creature(e, Abil.WIS, dc, true, "Wild Magic", out string _, Cond.Frightened))
                                        FefCond.Apply(e, Cond.Frightened, 12f);
                                FefVisuals.Nova(p.transform.position + Vector3.up, Dmg5.Psychic, 9f); } },
            new Row { Lo=53, Hi=56, Text="healing light - you and your allies mend",
                      Fx=p => { foreach (var a in Player.GetAllPlayers())
                                    if (a != null && !a.IsDead() && Vector3.Distance(a.transform.position, p.transform.position) <= 9f)
                                        a.Heal(10f * S(p));
                                // Null or dead players are skipped; everyone else within 9 of the
                                // caster heals 10 times the caster's scale.
                                FefVisuals.Nova(p.transform.position + Vector3.up, Dmg5.Radiant, 9f); } },
            new Row { Lo=57, Hi=60, Text="magic floods back into you",          Fx=p => RegainSlot(p) },
            new Row { Lo=61, Hi=64, Text="your sorcery points surge back",      Fx=p => Refund(p, "SorceryPoints") },
            new Row { Lo=65, Hi=68, Text="a rush of vigour: stamina and Eitr full",
                      Fx=p => { p.AddStamina(p.GetMaxStamina());
                                // Each pool gets an amount equal to its maximum.
                                p.AddEitr(p.GetMaxEitr()); } },
            new Row { Lo=69, Hi=72, Text="flowers bloom all around you",        Fx=p => Flowers(p) },
            new Row { Lo=73, Hi=76, Text="a cloud of fog billows out",          Fx=p => Cast(p, FairyAbility.FogCloud) },
            new Row { Lo=77, Hi=80, Text="gravity lets go of you for a moment",
                      Fx=p => { if (p.m_body == null) return;
                                // Horizontal velocity is kept and vertical velocity is set to 8
                                // upward; a caster without a body gets no effect.
                                var v = p.m_body.linearVelocity;
                                p.m_body.linearVelocity = new Vector3(v.x, 8f, v.z); } },
            new Row { Lo=81, Hi=84, Text="sickly spores - you are poisoned",
                      Fx=p => FefCond.Apply(p, Cond.Poisoned, 12f) },
            new Row { Lo=85, Hi=88, Text="three bewildered hens appear",         Fx=p => Hens(p) },
            new Row { Lo=89, Hi=92, Text="heroic courage fills you",
                      Fx=p => FefSpellData.SendBuff(p, FairyAbility.Heroism, 60f) },
            new Row { Lo=93, Hi=96, Text="you are flung somewhere else",         Fx=p => Fling(p) },
            new Row { Lo=97, Hi=100, Text="wild lightning leaps to your foes",
                      Fx=p => { foreach (var e in Foes(p, 18f).OrderBy(_ => UnityEngine.Random.value).Take(3))
                                { SubclassMechanics.DealDamage(p, e, FefDamage.Make(Dmg5.Lightning, 25f * S(p)));
                                  // Foes within 18 are shuffled and at most three are struck,
                                  // fewer if fewer are in range.
                                  FefVisuals.Burst(e.GetCenterPoint(), Dmg5.Lightning, 2f, true); } } },
        };

        static float S(Player p) => SubclassMechanics.LevelScale(p);
        /// <summary>
        /// When the player has no FairyTraits this returns null, and the rows calling it through ?.
        /// do nothing.
        /// </summary>
        static FairyTraits T(Player p) => p.GetComponent<FairyTraits>();

        /// <summary>
        /// The query is turned into a list here, so the foes are found once per call.
        /// </summary>
        static List<Character> Foes(Player p, float r)
            => SubclassMechanics.EnemiesNear(p.transform.position, r, p).ToList();

        /// <summary>
        /// Every foe within radius r takes the damage, and the nova is drawn even when nobody was
        /// hit.
        /// </summary>
        static void Hurt(Player p, float r, Dmg5 type, float amount)
        {
            foreach (var e in Foes(p, r))
                SubclassMechanics.DealDamage(p, e, FefDamage.Make(type, amount));
            FefVisuals.Nova(p.transform.position + Vector3.up, type, r);
        }

        static void Cast(Player p, FairyAbility a) => T(p)?.CastFromItem(a);

        /// <summary>
        /// Returns the first row whose inclusive range holds the roll, e.g. 42 gives the lightning
        /// row (41-44). A value outside 1-100, such as 0, falls back to the fire row.
        /// </summary>
        public static Row RowFor(int d100)
            => Table.FirstOrDefault(r => d100 >= r.Lo && d100 <= r.Hi) ?? Table[0];

        /// <summary>Regain one expended slot of the lowest spent level; without slots, refill Eitr.</summary>
        public static int RegainSlot(Player p)
        {
            // Returns the level regained. The scan starts at index 1 and climbs, so with SlotsUsed
            // {_, 0, 2, 1} level 2 drops to 1 and 2 is returned. A slot user with nothing spent
            // falls through to the Eitr refill and gets 0.
            if (FifthEd.UsesSlots(p))
            {
                var st = FifthEd.GetState(p);
                for (int lvl = 1; lvl < st.SlotsUsed.Length; lvl++)
                    if (st.SlotsUsed[lvl] > 0)
                    {
                        st.SlotsUsed[lvl]--;
                        FifthEd.Save(p, st);
                        return lvl;
                    }
            }
            p.AddEitr(p.GetMaxEitr());
            return 0;
        }

        /// <summary>
        /// Removing the key clears that resource's used count; state is saved only if the key was
        /// present.
        /// </summary>
        public static void Refund(Player p, string res)
        {
            var st = FifthEd.GetState(p);
            if (st.ResUsed.Remove(res)) FifthEd.Save(p, st);
        }

        /// <summary>
        /// Places ten props at 36-degree steps, 1.2 to 3.5 from the caster. A prop snaps to solid
        /// ground only when that ground lies within 2 of the caster's height. All props are
        /// parented to one root that is destroyed after 60 seconds, and a null template skips the
        /// effect.
        /// </summary>
        static void Flowers(Player p)
        {
            var prefab = FefRealmBuild.Tpl("Pickable_Dandelion", "Pickable_Thistle", "Bush01");
            if (prefab == null) return;
            var root = new GameObject("FEF_SurgeFlowers");
            for (int i = 0; i < 10; i++)
            {
                float a = i * Mathf.PI * 2f / 10f, d = UnityEngine.Random.Range(1.2f, 3.5f);
                var pos = p.transform.position + new Vector3(Mathf.Cos(a) * d, 0, Mathf.Sin(a) * d);
                if (ZoneSystem.instance != null
                    && ZoneSystem.instance.GetSolidHeight(pos, out float gh, 1000)
                    && Mathf.Abs(gh - pos.y) < 2f) pos.y = gh;
                FefRealmBuild.PlacePivot(prefab, pos,
                    Quaternion.Euler(0, UnityEngine.Random.Range(0f, 360f), 0), Vector3.one, root.transform);
            }
            UnityEngine.Object.Destroy(root, 60f);
        }

        /// <summary>
        /// Tries "Hen", then "Chicken". With neither prefab the caster heals a flat 10 instead,
        /// unscaled.
        /// </summary>
        static void Hens(Player p)
        {
            var hen = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab("Hen") ?? ZNetScene.instance.GetPrefab("Chicken") : null;
            if (hen == null) { p.Heal(10f); return; }
            for (int i = 0; i < 3; i++)
            {
                // About 2 in front of the caster, with up to 1.5 sideways or forward jitter and a
                // 0.3 lift.
                var pos = p.transform.position + p.transform.forward * 2f
                                               + new Vector3(UnityEngine.Random.Range(-1.5f, 1.5f), 0.3f,
                                                             UnityEngine.Random.Range(-1.5f, 1.5f));
                UnityEngine.Object.Instantiate(hen, pos, Quaternion.Euler(0, UnityEngine.Random.Range(0f, 360f), 0));
            }
        }

        /// <summary>
        /// Aims 15 to 30 in a random horizontal direction. It teleports only when the caster stands
        /// within 6 of the ground and the target's ground height is above 30, landing 0.5 above it;
        /// otherwise it falls back to a 9-unit blink.
        /// </summary>
        static void Fling(Player p)
        {
            var dir = Quaternion.Euler(0, UnityEngine.Random.Range(0f, 360f), 0) * Vector3.forward;
            var to = p.transform.position + dir * UnityEngine.Random.Range(15f, 30f);
            if (ZoneSystem.instance != null
                && ZoneSystem.instance.GetGroundHeight(p.transform.position, out var from)
                && p.transform.position.y - from < 6f
                && ZoneSystem.instance.GetGroundHeight(to, out var gh) && gh > 30f)
            {
                to.y = gh + 0.5f;
                p.TeleportTo(to, p.transform.rotation, false);
            }
            else T(p)?.SubclassBlink(9f);
        }

        // ---------- after-spell hook ----------

        public static void AfterSpell(Player p, FairyAbility a)
        {
            // Only the local player's own spells can surge, and never while a surge effect is
            // already running.
            if (p == null || p != Player.m_localPlayer || !Has(p) || s_inSurge) return;
            var trait = T(p);
            if (trait != null && trait.FreeCastInProgress) return;   // free casts roll no surge
            string mode = Rule?.Value ?? "5e";
            if (mode == "Off") return;
            if (mode == "Frequent")
            {
                // The Frequent rule ignores spell level, and a null reason leaves the parentheses
                // out of the message.
                if (UnityEngine.Random.value < 0.2f) Queue(p, null);
                return;
            }
            // 5e: only LEVELED spells surge, a cantrip never does
            if (SpellAccess.SpellLevel(a) <= 0) return;
            // Tides is checked before the d20, so a spent Tides always surges and no d20 is
            // rolled.
            if (TidesSpent(p))
            {
                // a spent Tides of Chaos makes the spell surge and brings Tides back
                Refund(p, TidesBuff);
                Queue(p, "Tides of Chaos returns");
                return;
            }
            // Range with int arguments excludes 21, giving 1 to 20 and a 1-in-20 chance.
            if (UnityEngine.Random.Range(1, 21) == 1) Queue(p, "d20 = 1");
        }

        /// <summary>
        /// Pending surges for the local player, shared across calls and drained by Tick.
        /// </summary>
        static readonly List<Pending> s_queue = new List<Pending>();

        class Pending { public float At; public string Why; public int Roll; }

        /// <summary>
        /// A roll of 0 takes TestRoll at queue time, so a pinned test value set later does not
        /// affect surges already queued.
        /// </summary>
        public static void Queue(Player p, string why, int roll = 0)
            => s_queue.Add(new Pending { At = Time.time + 0.5f, Why = why, Roll = roll != 0 ? roll : TestRoll });

        public static void Tick()
        {
            if (s_queue.Count == 0) return;
            var p = Player.m_localPlayer;
            // A missing or dead local player discards every pending surge instead of holding them.
            if (p == null || p.IsDead()) { s_queue.Clear(); return; }
            // Walking backwards lets RemoveAt drop due entries without skipping the next one.
            for (int i = s_queue.Count - 1; i >= 0; i--)
                if (Time.time >= s_queue[i].At)
                {
                    var q = s_queue[i];
                    s_queue.RemoveAt(i);
                    Surge(p, q.Roll, q.Why);
                }
        }

        public static int TestRoll;   // debug "Next Surge": 0 = natural d100, 1-100 = exact d100 pin for testing the table

        /// <summary>
        /// Returns the row text, or null for a null player. Any roll outside 1-100 means a natural
        /// roll: two d100s, with ControlledChaos choosing the result.
        /// </summary>
        public static string Surge(Player p, int roll = 0, string why = null)
        {
            if (p == null) return null;
            // roll 1-100 pins the exact d100 value. Otherwise two d100s are rolled and
            // FefSubclassLadder.ControlledChaos picks the result.
            int d = roll >= 1 && roll <= 100 ? roll
                : FefSubclassLadder.ControlledChaos(p, UnityEngine.Random.Range(1, 101),
                                                       UnityEngine.Random.Range(1, 101));
            var row = RowFor(d);
            LastRoll = d;
            LastEffect = row.Text;
            Surges++;
            s_inSurge = true;
            // An exception from the effect is logged with the roll; the flash, message and log
            // still follow.
            try { row.Fx(p); } catch (Exception e) { Jotunn.Logger.LogWarning("Wild Magic Surge " + d + ": " + e.Message); }
            finally { s_inSurge = false; }
            FairySpellFx.Flash(p.transform.position + Vector3.up, new Color(0.8f, 0.35f, 1f), 5f, 0.6f);
            // For example, reason "d20 = 1" and d = 50 produce "Wild Magic Surge (d20 = 1): d100 =
            // 50 - a terrible shriek - foes nearby may flee!".
            string rollText = "Wild Magic Surge" + (why != null ? $" ({why})" : "") + $": d100 = {d} - " + row.Text + "!";
            p.Message(MessageHud.MessageType.TopLeft, FefLoc.L(rollText));
            FefDiceLog.Add(rollText);   // the roll also shows in the dice log
            return row.Text;
        }

        /// <summary>
        /// True only when the character has a Tides maximum above zero and none left, so a
        /// character without the resource never counts as spent.
        /// </summary>
        public static bool TidesSpent(Player p)
            => FifthEd.ResourceMax(p, TidesBuff) > 0 && FifthEd.ResourceLeft(p, TidesBuff) == 0;

        public static void AddFeatures(Player p, List<FefClassFeatures.Feature> r)
        {
            // The feature is offered only to Chaos Sorcery under the 5e rule, the only rule that
            // refunds Tides.
            if (!Has(p) || Rule?.Value != "5e") return;
            r.Add(new FefClassFeatures.Feature
            {
                Id = TidesBuff, Name = "Tides of Chaos",
                Text = "Advantage on your next attack roll or saving throw within a minute. "
                    + "Once per long rest - or until your next leveled spell surges wild magic, "
                    + "which brings it back.",
                Use = UseTides,
            });
        }

        public static bool UseTides(Player p)
        {
            // If one Tides cannot be spent, this returns false without adding the buff, flash or
            // message. Otherwise the buff lasts 60 seconds.
            if (!FifthEd.TrySpendResource(p, TidesBuff, 1, false)) return false;
            FefBuffs.Add(p, TidesBuff, 60f);
            FairySpellFx.Flash(p.transform.position + Vector3.up, new Color(0.8f, 0.35f, 1f), 3f, 0.5f);
            p.Message(MessageHud.MessageType.Center,
                FefLoc.L("Tides of Chaos: your next attack roll or saving throw has advantage."));
            return true;
        }
    }
}
