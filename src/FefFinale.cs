/*
 * Holds the final-battle phase change, the DM's outcome, siege and medicine commands, and the
 * wave-based siege. A postfix on ApplyDamage sends each damaged character to OnDamaged. For an
 * owned boss at or below half health, OnDamaged heals it, writes fef_phase2 into its ZDO and grows
 * it. The prefix on Damage reads that ZDO flag through Enraged to grow a hit target and to raise
 * an enraged attacker's damage. FefSiege is a persistent MonoBehaviour whose Update spawns one
 * encounter per wave on a timer and ends the siege once the foes near the player are gone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace FairyRace;

// The last chapter's lair boss changes the first time it drops below half health: it heals a
// quarter of its health, grows, speeds up and hits harder. Once per spawn.
public static class FefFinale
{
    public static ConfigEntry<bool> Phases;
    public static string LastOutcome = "";
    public static string LastPhase = "";

    public static void Init(ConfigFile cfg)
    {
        Phases = cfg.Bind("3 Realm Forge", "FinalePhases", true,
            FairyRacePlugin.AdminOnly(
                "In a campaign's lair, a boss (or anything with 800+ health) transforms the first time it drops below half health."));
    }

    public static void Commands()
    {
        FefCmd oc = FefAdmin.With(
            FefAdmin.Add("campaign outcome",
                "DM: win the current chapter a particular way: fef campaign outcome <killed|spared|recruited|bribed> [who].",
                true), FefArg.Text, "killed|spared|recruited|bribed", true, FefArg.Text, "who", false);
        // The outcome command is routed through FefAdmin.ServerLocal, and its Server handler runs
        // ServerOutcome.
        oc.Local = a =>
        {
            FefAdmin.ServerLocal(oc, a);
        };
        oc.Server = a => ServerOutcome(a);
        FefAdmin.With(
            FefAdmin.Add("siege start",
                "DM: a defence in waves around you. fef siege start <waves> [easy|medium|hard].", true),
            FefArg.Int, "waves", true, FefArg.Text, "easy|medium|hard", false).Local = a =>
            FefAdmin.Out(FefSiege.Start(Player.m_localPlayer, a.Length != 0 ? FefRep.I(a[0]) : 3,
                a.Length > 1 ? a[1] : "medium"));
        FefAdmin.Add("siege end", "DM: stop the waves.", true).Local =
            a => FefAdmin.Out(FefSiege.Stop("Ended by the DM."));
        FefAdmin.Add("medicine",
            "Patch up the most hurt player within 3 m (yourself if nobody): Medicine DC 10. A healer's kit has 10 uses per long rest.",
            false).Local = a => FefAdmin.Out(FefMedicine.Do(Player.m_localPlayer));
    }

    // Win the current chapter in a particular way: the choice goes into the story, a spared or
    // recruited foe is remembered, and the chapter is completed.
    public static string ServerOutcome(string[] a)
    {
        FefRealmPlus.ServerLoad();
        RCampaign camp = FefRealmPlus.Campaign;
        if (camp == null || camp.Current >= camp.Chapters.Count)
        {
            return "No chapter to finish.";
        }

        // The outcome defaults to killed and is matched case-insensitively. Any word outside the
        // four returns the usage text without changing anything.
        string how = (a.Length != 0 ? a[0] : "killed").ToLowerInvariant();
        if (how != "killed" && how != "spared" && how != "recruited" && how != "bribed")
        {
            return "fef: campaign outcome killed|spared|recruited|bribed [who].";
        }

        // Every remaining argument joins into the name, so "spared goblin chief" records the
        // choice "spared goblin chief" and stores the cleaned "goblin chief" as the spared flag.
        string who = a.Length > 1 ? string.Join(" ", a.Skip(1)) : "the threat";
        RChapter ch = camp.Chapters[camp.Current];
        FefStory.ServerChoice(new[]
            { (how == "killed" ? "slew " : how == "bribed" ? "bribed and released " : how + " ") + who });
        if (how is "spared" or "recruited")
        {
            FefRealmPlus.SetFlag("_campaign", "spared", FefRep.Clean(who));
        }

        LastOutcome = ch.Title + ": " + how + " " + who;
        // CompleteChapter is non-public and found by reflection. If the lookup finds nothing, the
        // call is skipped and the outcome text is still returned.
        typeof(FefRealmPlus)
            .GetMethod("CompleteChapter", BindingFlags.Static | BindingFlags.NonPublic)
            ?.Invoke(null, [camp.Current]);
        return LastOutcome + ". " + FefRealmPlus.CampaignText();
    }

    // Now and then an NPC mentions someone the party spared.
    public static string SparedLine(System.Random rng)
    {
        string name = FefRealmPlus.Get("_campaign", "spared");
        // A missing name, or one stored as "0", means nobody was spared. Otherwise a line comes
        // back on one call in five, when rng.Next(5) is 0.
        if (string.IsNullOrEmpty(name) || name == "0" || rng.Next(5) != 0)
        {
            return null;
        }

        string[] bank =
        [
            "They say " + name + " owes you a life. Funny - I saw them on the road last week.",
            "You let " + name + " go? Brave. Or foolish.", name + " came through here, talking about you."
        ];
        return bank[rng.Next(bank.Length)];
    }

    /// <summary>
    /// s_phased is keyed by network id, so the change runs once per spawned object. s_grown is
    /// keyed by the local Character, so growth runs once per instance on each client.
    /// </summary>
    private static readonly HashSet<ZDOID> s_phased = new();
    private static readonly HashSet<Character> s_grown = new();

    public static void OnDamaged(Character c)
    {
        if (Phases != null && !Phases.Value)
        {
            return;
        }

        // Only the owning client of a living non-player character runs the change, so the heal and
        // the ZDO flag are written from one place.
        if (c == null || c is Player || c.IsDead() || c.m_nview == null || !c.m_nview.IsOwner())
        {
            return;
        }

        // A boss qualifies at any size, anything else only with 800 or more max health, and either
        // one only at or below half health.
        if (!c.IsBoss() && c.GetMaxHealth() < 800f)
        {
            return;
        }

        if (c.GetHealth() > c.GetMaxHealth() * 0.5f)
        {
            return;
        }

        // Epic bosses transform anywhere. Others transform only inside the realm of the campaign's
        // last chapter, unless the self-test sets AnyRealm.
        if (!FefEpicBosses.IsEpic(c))
        {
            RCampaign camp = FefRealmPlus.Campaign;
            if (camp == null || camp.Chapters.Count == 0)
            {
                return;
            }

            FefRealmBuild.Instance inst = FefRealm.InstanceAt(c.transform.position);
            if (!FefFinaleTest.AnyRealm && (inst == null || inst.Key != camp.Chapters.Last().Realm))
            {
                return;
            }
        }

        // The ZDO flag check stops a second change after ownership passes to a client whose
        // s_phased lacks this id.
        if (Enraged(c) || !s_phased.Add(c.GetZDOID()))
        {
            return;
        }

        // Example: with max health 2000 and health 900, the boss heals 500 up to 1400.
        c.Heal(c.GetMaxHealth() * 0.25f, true);
        c.m_nview.GetZDO().Set("fef_phase2", true);
        Grow(c);
        string whom = Localization.instance != null ? Localization.instance.Localize(c.m_name) : c.m_name;
        LastPhase = whom;
        FefCampaign.Log("CAMPAIGN", [whom + " transforms in the final battle!"]);
        if (!FairySelfTest.Running)
        {
            FefDm.Announce(whom + " transforms! The battle is not over.");
        }
    }

    public static void Grow(Character c)
    {
        if (c == null || !s_grown.Add(c))
        {
            return;
        }

        // Scale is multiplied, so a scale of 1.0 becomes 1.2. Speed and run speed rise by the same
        // factor, and a failure there leaves only the scale change.
        c.transform.localScale *= 1.2f;
        try
        {
            c.m_speed *= 1.2f;
            c.m_runSpeed *= 1.2f;
        }
        catch
        {
        }
    }

    public static bool Enraged(Character c)
    {
        // The flag lives in the ZDO, so every client reading that object gets the same answer. An
        // invalid network view counts as not enraged.
        return c != null && c.m_nview != null && c.m_nview.IsValid()
               && c.m_nview.GetZDO().GetBool("fef_phase2", false);
    }
}

// Once damage has been applied, checks whether a boss has dropped below half health and runs the
// phase change.
[HarmonyPatch(typeof(Character), "ApplyDamage")]
public static class FefFinale_Damage_Patch
{
    private static void Postfix(Character __instance)
    {
        try
        {
            FefFinale.OnDamaged(__instance);
        }
        catch
        {
        }
    }
}

// Before a hit lands: a phase-2 boss that is hit makes sure it has grown, and a phase-2 attacker
// deals 25% more damage.
[HarmonyPatch(typeof(Character), "Damage")]
public static class FefFinale_Hit_Patch
{
    // A phase-2 boss grows 20% here, once per spawn.
    private static void Prefix(Character __instance, HitData hit)
    {
        try
        {
            if (hit is null)
            {
                return;
            }

            // Growing here lets a client that never ran OnDamaged still enlarge an enraged boss
            // when it is hit; Grow's set keeps this to once.
            if (FefFinale.Enraged(__instance))
            {
                FefFinale.Grow(__instance);
            }

            Character attacker = hit.GetAttacker();
            // Only an enraged non-player attacker gets its outgoing damage multiplied by 1.25.
            if (attacker != null && attacker is not Player && FefFinale.Enraged(attacker))
            {
                hit.m_damage.Modify(1.25f);
            }
        }
        catch
        {
        }
    }
}

// A defence in waves around the local player.
public class FefSiege : MonoBehaviour
{
    public static int Waves;
    public static int Wave;
    public static bool Running;
    public static string Diff = "medium";
    public static string Last = "";
    private static FefSiege s_inst;
    private float m_next;

    public static string Start(Player p, int waves, string diff)
    {
        if (p == null)
        {
            return "fef: no character loaded.";
        }

        if (s_inst == null)
        {
            var go = new GameObject("FEF_Siege");
            DontDestroyOnLoad(go);
            s_inst = go.AddComponent<FefSiege>();
        }

        // Waves are clamped to 1 through 10, so 25 becomes 10. Any difficulty other than easy or
        // hard becomes medium, and the first wave comes 3 s after the start.
        Waves = Mathf.Clamp(waves, 1, 10);
        Wave = 0;
        Diff = diff is "easy" or "hard" ? diff : "medium";
        Running = true;
        s_inst.m_next = Time.time + 3f;
        FefDm.Announce("To arms! " + Waves + " waves are coming.");
        FefCampaign.Log("CAMPAIGN", ["A siege begins: " + Waves + " waves."]);
        return "Siege: " + Waves + " " + Diff + " waves, one every 40 s.";
    }

    public static string Stop(string why)
    {
        if (!Running)
        {
            return "No siege running.";
        }

        Running = false;
        FefDm.Announce(why);
        return why;
    }

    private void Update()
    {
        if (!Running || Time.time < m_next)
        {
            return;
        }

        Player p = Player.m_localPlayer;
        if (p == null)
        {
            return;
        }

        // Once the last wave has spawned, the siege checks every 5 s for a living fightable
        // character within 60 m of the player. It ends only when none remain.
        if (Wave >= Waves)
        {
            if (!Character.GetAllCharacters()
                    .Any(c => c != null && !c.IsDead() && FefCombat.Fightable(c)
                              && Vector3.Distance(c.transform.position, p.transform.position) < 60f))
            {
                Stop("The last wave breaks. The defence holds!");
                FefCampaign.Log("CAMPAIGN", ["The siege is broken."]);
                string rumour = FefStrongholdSiege.Won();
                if (rumour != null)
                {
                    FefDm.Announce(rumour);
                }
            }

            m_next = Time.time + 5f;
            return;
        }

        // Each wave spawns one encounter at the chosen difficulty and sets the next check 40 s
        // away, so the end check begins 40 s after the final wave.
        Wave++;
        m_next = Time.time + 40f;
        Last = FefDm.Encounter(p, Diff);
        FefDm.Announce("Wave " + Wave + " of " + Waves + "!");
    }
}
