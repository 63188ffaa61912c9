/*
 * Wild magic surges for Chaos Sorcery. AfterSpell decides after each cast whether a surge is due
 * and calls Queue, which stamps a pending entry half a second ahead. Tick, polled from elsewhere,
 * fires due entries through Surge, which picks a row from the d100 table and runs its effect.
 * While that effect runs, s_inSurge is set, so spells cast by the effect cannot roll for another
 * surge. Tides of Chaos is a spendable resource: once it is spent, the next leveled spell refunds
 * it and queues a surge in place of the d20 roll.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using Random = UnityEngine.Random;
// ============================================================
// FefWildSurge.cs - Chaos Sorcery's "Wild Magic Surge": after
// a leveled spell, roll d20; on a 1, roll d100 on the surge
// table below. Plus the class feature "Tides of Chaos":
// advantage on your next attack roll or saving throw, once per
// long rest - a spent use comes back with a surge on the next
// leveled spell.
//
// How it works: one roll per leveled spell cast, and the surge
// lands half a second after the spell - never on a cantrip,
// never by a free cast - and a surge cannot surge again.
// Rule "5e" is the default; "Frequent" is the older rule (20%
// of every spell surges); "Off" never surges.
// ============================================================
namespace FairyRace
{
/// <summary>
/// The static fields hold the pending queue, the last roll and effect, a surge count and a fixed
/// test roll. They are shared by AfterSpell, Queue, Tick and Surge.
/// </summary>
public static class FefWildSurge
{
    public const string SubclassId = "ChaosSorcery";
    public const string TidesBuff  = "TidesOfChaos";

    public static ConfigEntry<string> Rule;
    public static void Init(ConfigFile cfg)
    {
        // AfterSpell handles only "Off" and "Frequent" by name, so any other stored value acts
        // like "5e" there. AddFeatures, however, offers Tides of Chaos only when the value is
        // exactly "5e".
        Rule = cfg.Bind("2 House Rules", "WildMagicSurge", "5e", FairyRacePlugin.AdminOnly(
            "Chaos Sorcery surges. 5e: after a leveled spell a d20 roll of 1 (or a spent Tides of Chaos) rolls on the d100 surge table. "
            + "Frequent: 20% of every spell surges (the pre-1.6.9 rule). Off: never.",
            new FefChoice("5e", "Frequent", "Off")));
    }

    public static bool Has(Player p) => Subclass.Is(p, SubclassId);
    /// <summary>
    /// Level-scaled rows multiply their base amount by this factor. For example, the fire row deals
    /// 24 * S(p).
    /// </summary>
    static float S(Player p) => SubclassMechanics.LevelScale(p);
    static FairyTraits T(Player p) => p.GetComponent<FairyTraits>();
    static List<Character> Foes(Player p, float r) => SubclassMechanics.EnemiesNear(p.transform.position, r, p).ToList();

    /// <summary>
    /// Each enemy returned for radius r takes the same flat amount of damage. The nova is drawn
    /// even when no enemy is in range.
    /// </summary>
    static void Hurt(Player p, float r, Dmg5 type, float amount)
    {
        foreach (var c in Foes(p, r)) SubclassMechanics.DealDamage(p, c, FefDamage.Make(type, amount));
        FefVisuals.Nova(p.transform.position + Vector3.up, type, r);
    }

    static void Cast(Player p, FairyAbility a) => T(p)?.CastFromItem(a);

    // ---- the surge table (d100) ----------------------------
    public class Row { public int Lo, Hi; public string Text; public Action<Player> Fx; }
    /// <summary>
    /// There are 25 rows of four numbers each, covering 1 through 100 with no gaps. This is why
    /// RowFor finds a match for any roll Surge produces.
    /// </summary>
    public static readonly Row[] Table = {
        new Row { Lo = 1,  Hi = 4,  Text = "a ball of fire bursts out of you",
                  Fx = p => Hurt(p, 6f, Dmg5.Fire, 24f * S(p)) },
        new Row { Lo = 5,  Hi = 8,  Text = "magic missiles streak from your fingertips",
                  Fx = p => Cast(p, FairyAbility.MagicMissile) },
        new Row { Lo = 9,  Hi = 12, Text = "you turn invisible",
                  Fx = p => Cast(p, FairyAbility.Invisibility) },
        new Row { Lo = 13, Hi = 16, Text = "a wave of healing washes over you",
                  Fx = p => p.Heal(20f * S(p), true) },
        new Row { Lo = 17, Hi = 20, Text = "you blink to somewhere nearby",
                  Fx = p => T(p)?.SubclassBlink(9f) },
        new Row { Lo = 21, Hi = 24, Text = "time speeds up around you",
                  Fx = p => T(p)?.SubclassHaste(10f) },
        new Row { Lo = 25, Hi = 28, Text = "your outline blurs",
                  Fx = p => T(p)?.SubclassBlur(60f) },
        new Row { Lo = 29, Hi = 32, Text = "you can fly for a minute",
                  Fx = p => T(p)?.GrantTimedSpellEffect(FairyAbility.Fly, 60f) },
        new Row { Lo = 33, Hi = 36, Text = "your skin hardens to stone",
                  Fx = p => T(p)?.GrantTimedSpellEffect(FairyAbility.Stoneskin, 60f) },
        new Row { Lo = 37, Hi = 40, Text = "a shimmering shield springs up",
                  Fx = p => T(p)?.GrantTimedSpellEffect(FairyAbility.Shield, 6f) },
        new Row { Lo = 41, Hi = 44, Text = "lightning crackles out of you",
                  Fx = p => Hurt(p, 9f, Dmg5.Lightning, 15f * S(p)) },
        new Row { Lo = 45, Hi = 48, Text = "a blast of frost roots your foes",
                  Fx = p => { foreach (var c in Foes(p, 6f)) FefCond.Apply(c, Cond.Restrained, 3f); Hurt(p, 6f, Dmg5.Cold, 10f * S(p)); } },
        new Row { Lo = 49, Hi = 52, Text = "a terrible shriek - foes nearby may flee",
                  Fx = p => { int dc = FifthEd.SpellSaveDC(p); foreach (var c in Foes(p, 9f))
                              { if (!FefSaves.Creature(c, Abil.WIS, dc, true, "Wild Magic", out _, Cond.Frightened)) FefCond.Apply(c, Cond.Frightened, 12f); }
                              // Only creatures that fail the WIS save against the caster's spell
                              // DC are frightened, for 12 s. The psychic nova is shown whatever
                              // the saves.
                              FefVisuals.Nova(p.transform.position + Vector3.up, Dmg5.Psychic, 9f); } },
        new Row { Lo = 53, Hi = 56, Text = "healing light - you and your allies mend",
                  Fx = p => { foreach (var a in Player.GetAllPlayers())
                                if (a != null && !a.IsDead() && Vector3.Distance(a.transform.position, p.transform.position) <= 9f)
                                    a.Heal(10f * S(p), true);
                              // Every living player within 9 m is healed, the caster included, by
                              // 10 * S(p).
                              FefVisuals.Nova(p.transform.position + Vector3.up, Dmg5.Radiant, 9f); } },
        new Row { Lo = 57, Hi = 60, Text = "magic floods back into you",
                  Fx = p => RegainSlot(p) },
        new Row { Lo = 61, Hi = 64, Text = "your sorcery points surge back",
                  Fx = p => Refund(p, "SorceryPoints") },
        new Row { Lo = 65, Hi = 68, Text = "a rush of vigour: stamina and Eitr full",
                  Fx = p => { p.AddStamina(p.GetMaxStamina()); p.AddEitr(p.GetMaxEitr()); } },
        new Row { Lo = 69, Hi = 72, Text = "flowers bloom all around you",
                  Fx = p => Flowers(p) },
        new Row { Lo = 73, Hi = 76, Text = "a cloud of fog billows out",
                  Fx = p => Cast(p, FairyAbility.FogCloud) },
        new Row { Lo = 77, Hi = 80, Text = "gravity lets go of you for a moment",
                  Fx = p => { if (p.m_body == null) return; var v = p.m_body.linearVelocity; p.m_body.linearVelocity = new Vector3(v.x, 8f, v.z); } },
        new Row { Lo = 81, Hi = 84, Text = "sickly spores - you are poisoned",
                  Fx = p => FefCond.Apply(p, Cond.Poisoned, 12f) },
        new Row { Lo = 85, Hi = 88, Text = "three bewildered hens appear",
                  Fx = p => Hens(p) },
        new Row { Lo = 89, Hi = 92, Text = "heroic courage fills you",
                  Fx = p => FefSpellData.SendBuff(p, FairyAbility.Heroism, 60f) },
        new Row { Lo = 93, Hi = 96, Text = "you are flung somewhere else",
                  Fx = p => Fling(p) },
        new Row { Lo = 97, Hi = 100, Text = "wild lightning leaps to your foes",
                  Fx = p => { foreach (var c in Foes(p, 18f).OrderBy(_ => Random.value).Take(3))
                                { SubclassMechanics.DealDamage(p, c, FefDamage.Make(Dmg5.Lightning, 25f * S(p)));
                                  // Shuffling by a random key and taking three picks up to three
                                  // distinct foes within 18 m. Each takes its own 25 * S(p)
                                  // lightning hit.
                                  FefVisuals.Burst(c.GetCenterPoint(), Dmg5.Lightning, 2f, true); } } },
    };

    // the row for a d100 result (the first row if none fits)
    public static Row RowFor(int d100) => Table.FirstOrDefault(r => d100 >= r.Lo && d100 <= r.Hi) ?? Table[0];

    // one used leveled spell slot back (or full Eitr)
    public static int RegainSlot(Player p)
    {
        // Index 0 is skipped, and the lowest level with a used slot is restored first. For
        // example, with SlotsUsed of {0, 0, 2, 1}, level 2 drops to 1 and the method returns 2.
        if (FifthEd.UsesSlots(p))
        {
            var s = FifthEd.GetState(p);
            for (int l = 1; l < s.SlotsUsed.Length; l++)
                if (s.SlotsUsed[l] > 0) { s.SlotsUsed[l]--; FifthEd.Save(p, s); return l; }
        }
        // If the character has no slot system or has no used slot, Eitr is refilled instead and
        // the method returns 0.
        p.AddEitr(p.GetMaxEitr());
        return 0;
    }

    // a spent charged resource back
    public static void Refund(Player p, string res)
    {
        var s = FifthEd.GetState(p);
        // Remove returns false when the resource was not recorded as used, and then nothing is
        // saved.
        if (s.ResUsed.Remove(res)) FifthEd.Save(p, s);
    }

    // worldgen's own meadow plants, where ground is there to plant them
    static void Flowers(Player p)
    {
        var tpl = FefRealmBuild.Tpl("Pickable_Dandelion", "Pickable_Thistle", "Bush01");
        // If Tpl yields no template, no plants are spawned.
        if (tpl == null) return;
        var box = new GameObject("FEF_SurgeFlowers");
        for (int i = 0; i < 10; i++)
        {
            // Ten plants sit at 36-degree steps around the player, each 1.2 to 3.5 m out.
            float a = i * Mathf.PI * 2f / 10f, dist = Random.Range(1.2f, 3.5f);
            var pos = p.transform.position + new Vector3(Mathf.Cos(a) * dist, 0f, Mathf.Sin(a) * dist);
            // The plant snaps to ground height only when the solid height is within 2 m of the
            // player's height. Otherwise it keeps the player's y.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(pos, out float y, 1000) && Mathf.Abs(y - pos.y) < 2f)
                pos.y = y;   // settle onto nearby ground
            FefRealmBuild.PlacePivot(tpl, pos, Quaternion.Euler(0, Random.Range(0f, 360f), 0), Vector3.one, box.transform);
        }
        // The plants are children of box, so destroying box after 60 s removes all of them
        // together.
        UnityEngine.Object.Destroy(box, 60f);
    }

    // three hens - the Hen (or Chicken) prefab if the scene has it, else a small heal
    static void Hens(Player p)
    {
        // "Hen" is tried first, then "Chicken". Without a ZNetScene instance, prefab stays null.
        var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Hen") ?? ZNetScene.instance.GetPrefab("Chicken") : null;
        // The fallback heal is a flat 10 and is not scaled by level.
        if (prefab == null) { p.Heal(10f, true); return; }
        for (int i = 0; i < 3; i++)
        {
            // Each hen spawns about 2 m ahead of the player, jittered by up to 1.5 m sideways and
            // lifted 0.3 m.
            var pos = p.transform.position + p.transform.forward * 2f + new Vector3(Random.Range(-1.5f, 1.5f), 0.3f, Random.Range(-1.5f, 1.5f));
            UnityEngine.Object.Instantiate(prefab, pos, Quaternion.Euler(0, Random.Range(0f, 360f), 0));
        }
    }

    // flung - in open country, otherwise a blink; not off a ledge or into water
    static void Fling(Player p)
    {
        // A random horizontal direction is chosen, at a distance of 15 to 30 m.
        var dir = Quaternion.Euler(0, Random.Range(0f, 360f), 0) * Vector3.forward;
        var to = p.transform.position + dir * Random.Range(15f, 30f);
        // Both checks must pass: the player stands within 6 m of the ground below, and the
        // target's ground height exceeds 30. Only then is the player teleported, 0.5 m above that
        // ground.
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p.transform.position, out var h0)
            && p.transform.position.y - h0 < 6f                                    // in the open, not off a ledge
            && ZoneSystem.instance.GetGroundHeight(to, out var h1) && h1 > 30f)    // lands on dry ground
        { to.y = h1 + 0.5f; p.TeleportTo(to, p.transform.rotation, false); return; }
        // Every failed check ends in a short 9 m blink instead.
        T(p)?.SubclassBlink(9f);
    }

    // ---- Tides of Chaos (class feature) --------------------
    public static bool TidesSpent(Player p) => FifthEd.ResourceMax(p, TidesBuff) > 0 && FifthEd.ResourceLeft(p, TidesBuff) == 0;

    public static void AddFeatures(Player p, List<FefClassFeatures.Feature> r)
    {
        // Tides of Chaos appears only for this subclass under the "5e" rule.
        if (!Has(p) || Rule == null || Rule.Value != "5e") return;
        r.Add(new FefClassFeatures.Feature
        {
            Id = TidesBuff, Name = "Tides of Chaos",
            Text = "Advantage on your next attack roll or saving throw within a minute. Once per long rest - or until your next leveled spell surges wild magic, which brings it back.",
            Use = UseTides
        });
    }

    public static bool UseTides(Player p)
    {
        // When no use is left, the spend fails and no buff, flash or message follows.
        if (!FifthEd.TrySpendResource(p, TidesBuff, 1, false)) return false;
        // The 60 s buff is the only state this method leaves behind; whatever consumes it is
        // elsewhere.
        FefBuffs.Add(p, TidesBuff, 60f);
        FairySpellFx.Flash(p.transform.position + Vector3.up, new Color(0.8f, 0.35f, 1f), 3f, 0.5f);
        p.Message(MessageHud.MessageType.Center, FefLoc.L("Tides of Chaos: your next attack roll or saving throw has advantage."));
        return true;
    }

    // ---- the surge itself ----------------------------------
    class Pending { public float At; public string Why; public int Roll; }
    /// <summary>
    /// Entries wait here until their At time. Tick removes each one as it fires.
    /// </summary>
    static readonly List<Pending> s_queue = new List<Pending>();
    /// <summary>
    /// This flag is true only while a row's effect runs, inside Surge.
    /// </summary>
    static bool s_inSurge;

    public static int LastRoll; public static string LastEffect;
    public static int Surges;
    /// <summary>
    /// Queue uses this value when it is given roll 0. If both are 0, Surge rolls the d100 randomly.
    /// </summary>
    public static int TestRoll;      // the self-test can fix a roll

    // After a spell: d20 = 1 after a leveled spell -> a surge.
    public static void AfterSpell(Player p, FairyAbility ability)
    {
        // Only the local player rolls. s_inSurge stops spells cast by a surge effect from surging
        // again.
        if (p == null || p != Player.m_localPlayer || !Has(p) || s_inSurge) return;
        var t = T(p);
        if (t != null && t.FreeCastInProgress) return;   // free casts never surge
        string rule = Rule != null ? Rule.Value : "5e";
        if (rule == "Off") return;
        // Under "Frequent", cantrips and Tides of Chaos make no difference: every cast has a flat
        // 20% chance.
        if (rule == "Frequent") { if (Random.value < 0.2f) Queue(p, null); return; }   // "20% of every spell"
        if (SpellAccess.SpellLevel(ability) <= 0) return;            // cantrips: no roll
        // A spent Tides use replaces the d20 roll: the surge is certain, and the use is restored
        // by Refund.
        if (TidesSpent(p))                                            // a spent Tides of Chaos...
        {
            Refund(p, TidesBuff);                                     // ...is regained
            Queue(p, "Tides of Chaos returns");                       // ...with a surge
            return;
        }
        // The integer Random.Range excludes its upper bound, so this gives 1 to 20, a 5% chance.
        if (Random.Range(1, 21) == 1)
            Queue(p, "d20 = 1");
    }

    // the surge lands half a second after the spell, once it has resolved
    public static void Queue(Player p, string why, int roll = 0)
    {
        // A non-zero roll passed by the caller wins over TestRoll.
        s_queue.Add(new Pending { At = Time.time + 0.5f, Why = why, Roll = roll != 0 ? roll : TestRoll });
    }

    public static void Tick()
    {
        if (s_queue.Count == 0) return;
        var p = Player.m_localPlayer;
        // With no living local player, pending surges are dropped rather than held, so none fires
        // later.
        if (p == null || p.IsDead()) { s_queue.Clear(); return; }
        // Walking backwards keeps RemoveAt from shifting entries that are still unvisited.
        for (int i = s_queue.Count - 1; i >= 0; i--)
        {
            if (Time.time < s_queue[i].At) continue;
            var e = s_queue[i]; s_queue.RemoveAt(i);
            Surge(p, e.Roll, e.Why);
        }
    }

    public static string Surge(Player p, int roll = 0, string why = null)
    {
        if (p == null) return null;
        // A roll outside 1 to 100, including 0, is replaced by a random 1 to 100, since the upper
        // bound is exclusive.
        int r = roll >= 1 && roll <= 100 ? roll : Random.Range(1, 101);
        var row = RowFor(r);
        LastRoll = r; LastEffect = row.Text; Surges++;
        s_inSurge = true;
        // The finally block clears the flag even if the effect throws. A failed effect is only
        // logged, and the flash and message still follow.
        try { row.Fx(p); }
        catch (Exception e) { Jotunn.Logger.LogWarning("Wild Magic Surge " + r + ": " + e.Message); }
        finally { s_inSurge = false; }
        FairySpellFx.Flash(p.transform.position + Vector3.up, new Color(0.8f, 0.35f, 1f), 5f, 0.6f);
        // The line reads, for example, "Wild Magic Surge (d20 = 1): d100 = 42 - lightning crackles
        // out of you!"
        string line = "Wild Magic Surge" + (why != null ? " (" + why + ")" : "") + ": d100 = " + r + " - " + row.Text + "!";
        p.Message(MessageHud.MessageType.TopLeft, FefLoc.L(line));
        FefDiceLog.Add(line);
        return row.Text;
    }
}
}
