/*
 * Extends a race's ability description with extra trait text, and adds a console command that
 * applies a condition or exhaustion level. It carries out a push on a character through whichever
 * machine owns that character, turning it into a short slide that checks for collisions. It also
 * drives campaign story beats: announcements, cliffhangers, villain letters, epilogues, relics and
 * DM-written choices. Story events travel as pipe-separated lines over a routed RPC and are parsed
 * by OnStory on every client. Delayed announcements sit in a list that only moves when Tick is
 * called. Both RegisterRpcs methods need a live ZRoutedRpc instance, so they must run after one
 * exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using UnityEngine;

namespace FairyRace;

/// <summary>
/// Harmony postfix on AbilityDescription. When ExtraTraitText returns something, it is appended
/// after a space, or used alone if the original text is empty, and the combined string goes through
/// FefLoc.L. When there is no extra text, the original result is returned untouched.
/// </summary>
[HarmonyPatch(typeof(FairyRaceAbilities), nameof(FairyRaceAbilities.AbilityDescription))]
public static class FefRaceTraits_Description_Patch
{
    private static void Postfix(string raceId, ref string __result)
    {
        string extra = FefRaceTraits.ExtraTraitText(raceId);

        if (string.IsNullOrEmpty(extra))
        {
            return;
        }

        __result = FefLoc.L(string.IsNullOrEmpty(__result) ? extra : $"{__result} {extra}");
    }
}
public class FefConditionCommand : ConsoleCommand
{
    public override string Name => "fefcond";
    public override string Help => "fefcond <condition> [seconds] [self] - apply a 5e condition to the creature you look at (or yourself). fefcond exhaustion <0-6>.";

    public override void Run(string[] args)
    {
        Player? player = Player.m_localPlayer;

        if (player == null || args.Length == 0)
        {
            Console.instance?.Print(FefLoc.L(Help));

            return;
        }

        // Exhaustion branch: the level comes from the second argument and falls back to 1 when
        // that argument is missing or not an integer. The printed level is read back through
        // FefExhaustion.Level, so it shows the stored value rather than the typed one.
        if (args[0].ToLowerInvariant() == "exhaustion")
        {
            int lvl = args.Length > 1 && int.TryParse(args[1], out int v) ? v : 1;

            FefExhaustion.Set(player, lvl, "console");
            Console.instance?.Print(FefLoc.L("Exhaustion " + FefExhaustion.Level(player)));

            return;
        }

        if (!FefCreatures.TryCond(args[0], out Cond c))
        {
            Console.instance?.Print(FefLoc.L("Unknown condition. " + string.Join(", ", FefCond.All)));

            return;
        }

        // Duration defaults to 10 seconds. "self" is only checked as the third argument, so
        // "fefcond poisoned self" tries to parse "self" as seconds, gets 10, and still targets the
        // hovered creature; "fefcond poisoned 5 self" targets the player.
        float sec = args.Length > 1 && float.TryParse(args[1], out float s) ? s : 10f;
        Character? target = args.Length > 2 && args[2] == "self" ? (Character)player : player.GetHoverCreature();

        if (target == null)
        {
            Console.instance?.Print(FefLoc.L("Look at a creature (or add 'self')."));

            return;
        }

        // A false result from Apply is reported as immunity.
        bool ok = FefCond.Apply(target, c, sec);

        Console.instance?.Print(FefLoc.L(ok ? c + " applied to " + target.GetHoverName() : target.GetHoverName() + " is immune."));
    }
}
// One motion applies two ways depending on who owns the body: its owner
// applies it locally, everyone else asks the owner over a dedicated routed
// RPC and the owner applies it as a local motion - never via
// Rigidbody.AddForce on someone else's body.
public static class FefForcedMove
{
    /// <summary>
    /// Routed RPC name; its payload is the target's ZDOID and the velocity change.
    /// </summary>
    public const string Rpc = ("FEF_ForcedMove");

    public static void RegisterRpcs()
    {
        if (ZRoutedRpc.instance == null)
        {
            return;
        }

        // Registering an already registered name throws ArgumentException, which is swallowed so
        // repeated calls do no harm.
        try
        {
            ZRoutedRpc.instance.Register<ZDOID, Vector3>(Rpc, OnPush);
        }
        catch (ArgumentException)
        {
        }
    }

    /// <summary>
    /// velocityChange is a velocity, as in ForceMode.VelocityChange. A body without a Character
    /// gets a plain impulse. A character is marked as pushed and then either sent to its remote
    /// owner or handled here by Apply.
    /// </summary>
    public static void Push(Rigidbody rb, Vector3 velocityChange)
    {
        if (rb == null)
        {
            return;
        }

        Character? target = rb.GetComponent<Character>();

        if (target == null)
        {
            // Not a character: plain physics push.
            rb.AddForce(velocityChange, ForceMode.VelocityChange);

            return;
        }

        FefCombatPlus.MarkPushed(target);

        ZNetView? view = target.m_nview;

        // The RPC path is used only for a valid view that another peer owns. No view, an invalid
        // view, local ownership or a missing RPC instance all fall through to a local Apply.
        if (view != null && view.IsValid() && !view.IsOwner() && ZRoutedRpc.instance != null)
        {
            // Remote owner: hand them the motion; they Apply locally. We never
            // touch a body we don't own.
            ZRoutedRpc.instance.InvokeRoutedRPC(view.GetZDO().GetOwner(), Rpc, target.GetZDOID(), velocityChange);
        }
        else
        {
            Apply(target, velocityChange);
        }
    }

    /// <summary>
    /// Splits the motion in two: the ground-plane part becomes a FefSlide, and only an upward
    /// vertical part becomes a real impulse, capped at 4.
    /// </summary>
    public static void Apply(Character c, Vector3 v)
    {
        FefCombatPlus.MarkPushed(c);

        Vector3 h = new(v.x, 0f, v.z);

        // The push along the ground becomes a short capped slide.
        float slide = Mathf.Min(7f, h.magnitude * 0.32f);

        // Worked numbers: a horizontal magnitude of 10 gives min(7, 3.2) = 3.2 m over 0.35 s; 30
        // gives 9.6, capped to 7. Any magnitude up to 0.625 yields a slide of at most 0.2 and is
        // skipped.
        if (slide > 0.2f)
        {
            FefSlide.Begin(c, h.normalized * slide, 0.35f);
        }

        Rigidbody? rb = c.GetComponent<Rigidbody>();

        // Downward or zero vertical components are ignored; for example v.y = 6 is applied as 4.
        if (rb != null && v.y > 0f)
        {
            rb.AddForce(Vector3.up * Mathf.Min(v.y, 4f), ForceMode.VelocityChange);
        }
    }

    /// <summary>
    /// Receiver side. The id is resolved to a local instance, and only the peer that currently owns
    /// the character applies the motion; every other receiver drops it.
    /// </summary>
    private static void OnPush(long sender, ZDOID id, Vector3 v)
    {
        GameObject? go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
        Character? c = go != null ? go.GetComponent<Character>() : null;

        if (c == null || c.m_nview == null || !c.m_nview.IsOwner())
        {
            return;
        }

        Apply(c, v);
    }
}
// Instead of an impulse, the body is moved directly with a capped velocity,
// step by physics step. Blocked -> the slide ends, so no slide ends inside
// a wall.
public class FefSlide : MonoBehaviour
{
    /// <summary>
    /// m_vel is metres per second, m_left is the slide time still remaining in seconds, and m_c is
    /// the character being moved.
    /// </summary>
    private Vector3 m_vel;
    private float m_left;
    private Character? m_c;

    // How far the most recent slide has moved so far.
    public static float LastDistance;

    /// <summary>
    /// Reuses one component per character, so a new Begin replaces a running slide instead of
    /// adding to it. Velocity is offset divided by seconds, floored at 0.05: 3.2 m over 0.35 s
    /// gives about 9.14 m/s. With seconds of zero or less, m_left is not positive, so the first
    /// FixedUpdate just disables the component.
    /// </summary>
    public static void Begin(Character c, Vector3 offset, float seconds)
    {
        if (c == null)
        {
            return;
        }

        FefSlide s = c.GetComponent<FefSlide>() ?? c.gameObject.AddComponent<FefSlide>();

        s.m_c = c;
        s.m_vel = offset / Mathf.Max(0.05f, seconds);
        s.m_left = seconds;

        s.enabled = true;
        // LastDistance is static. It is reset here, and every active slide adds to it.
        LastDistance = 0f;
    }

    /// <summary>
    /// -1 marks the layer mask as not built yet; it is built once, on the first FixedUpdate.
    /// </summary>
    private static int s_mask = -1;

    private void FixedUpdate()
    {
        if (m_c == null || m_left <= 0f)
        {
            enabled = false;

            return;
        }

        if (s_mask < 0)
        {
            s_mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        }

        // The final step is clamped to the remaining time, so an unblocked slide covers exactly
        // the offset. At a 0.02 s fixed step, 0.35 s runs as seventeen 0.02 steps and then one
        // 0.01 step.
        float dt = Mathf.Min(Time.fixedDeltaTime, m_left);

        m_left -= dt;

        Vector3 step = m_vel * dt;

        // Sweep a sphere along this step to find anything in the way.
        float r = Mathf.Clamp(m_c.GetRadius() * 0.8f, 0.2f, 1.2f);

        if (Physics.SphereCast(m_c.transform.position + Vector3.up * (r + 0.4f), r, step.normalized, out RaycastHit hit, step.magnitude + 0.05f, s_mask))
        {
            // Ignore the character's own body.
            if (hit.collider != null && hit.collider.attachedRigidbody != m_c.m_body)
            {
                m_left = 0f; // Hit something solid: the slide stops here.
                enabled = false;

                return;
            }
        }

        Rigidbody rb = m_c.m_body;

        if (rb != null)
        {
            rb.position += step;
        }

        // Move both the body and the transform so nothing snaps back.
        m_c.transform.position += step;
        LastDistance += step.magnitude;
        // Marked as pushed on every moved step, not only at the start.
        FefCombatPlus.MarkPushed(m_c);
    }
}

// ---------------------------------------------------------------------------
// Campaign story beats: a won chapter is announced to everyone online,
// followed by a cliffhanger and a letter from the villain; the last chapter
// writes an epilogue and hands out relics. The DM can write the party's
// choices into the campaign, tagged with alignment drift and Inspiration.
// ---------------------------------------------------------------------------

public static class FefStory
{
    /// <summary>
    /// Each message is one line of the form "kind|field|field...", decoded by OnStory.
    /// </summary>
    public const string Rpc = ("FEF_Story");

    // Memory realm that holds the campaign's written choices.
    public const string ChoiceRealm = ("_campaign");
    /// <summary>
    /// These stay null until Init runs. The code treats null as enabled for both Cliffhangers and
    /// MilestonePerChapter.
    /// </summary>
    public static ConfigEntry<bool>? Cliffhangers;
    public static ConfigEntry<bool>? PreviouslyCard;
    public static ConfigEntry<bool>? MilestonePerChapter;

    public static void Init(ConfigFile cfg)
    {
        Cliffhangers = cfg.Bind("3 Realm Forge", "CampaignCliffhangers", true,
            FairyRacePlugin.AdminOnly("Campaigns: a won chapter ends on a story beat, the villain sends a letter, and the last chapter writes an epilogue."));

        PreviouslyCard = cfg.Bind("3 Realm Forge", "PreviouslyOnCard", true,
            "Campaigns: show a \"Previously on...\" recap card when you log in.");

        MilestonePerChapter = cfg.Bind("2 House Rules", "MilestonePerChapter", true,
            FairyRacePlugin.AdminOnly("Milestone mode ([2 Leveling] Progression = Milestone): every won campaign chapter gives everyone online a level."));
    }

    public static void RegisterRpcs()
    {
        if (ZRoutedRpc.instance == null)
        {
            return;
        }

        try
        {
            // The handler wraps OnStory so a malformed line only logs a warning instead of
            // throwing out of the RPC.
            ZRoutedRpc.instance.Register<string>(Rpc, (long s, string line) =>
            {
                try
                {
                    OnStory(line);
                }
                catch (Exception e)
                {
                    Jotunn.Logger.LogWarning($"fef story: {e.Message}");
                }
            });
        }
        catch (ArgumentException)
        {
        }
    }

    // A follow-up action on a delayed clock: these are checked from one
    // place instead of stacking coroutines.
    private static readonly List<(float at, Action a)> s_later = new();

    public static void Later(float seconds, Action a)
    {
        s_later.Add((Time.time + seconds, a));
    }

    /// <summary>
    /// The latest texts produced on this machine. OnChapterDone sets the first three where it runs;
    /// LastInspired is set on the client of the inspired player.
    /// </summary>
    public static string LastCliffhanger = "";
    public static string LastLetter = "";
    public static string LastEpilogue = "";
    public static string LastInspired = "";

    /// <summary>
    /// Must be called regularly or nothing queued ever runs. It walks backwards so RemoveAt doesn't
    /// skip entries. Each action is removed before it runs, so one that throws is not retried.
    /// Actions queued during the walk land beyond the starting index and wait for the next Tick.
    /// </summary>
    public static void Tick()
    {
        for (int i = s_later.Count - 1; i >= 0; i--)
        {
            if (Time.time < s_later[i].at)
            {
                continue;
            }

            Action a = s_later[i].a;

            s_later.RemoveAt(i);

            try
            {
                a();
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning($"fef story: {e.Message}");
            }
        }
    }

    /// <summary>
    /// Templates fill in {next}, {villain} and {place} through Subst in OnChapterDone.
    /// </summary>
    private static readonly string[] Cliff =
    {
        "As the dust settles, a rider gallops in: {next} is under threat, and {villain}'s banner was seen on the road.",
        "Among the fallen you find orders sealed with {villain}'s mark. They name {next}.",
        "On the horizon a column of smoke rises from the direction of {next}.",
        "A dying foe laughs: \"Too late. {villain} already has what they came for.\" The trail leads to {next}.",
        "That night every hound in {place} howls at once. Something stirs at {next}.",
        "A hooded stranger watches you from the treeline, then is gone. They left a map with {next} circled in red.",
        "The ground trembles. Far off, the sky over {next} turns the colour of a bruise.",
        "A child runs up with a message pressed into your hand: \"Come to {next}. Tell no one.\""
    };

    private static readonly string[] Letters =
    {
        "\"Enjoy your little victory at {place}. It changes nothing. - {villain}\"",
        "\"You are persistent. Persistence is a thing I grind into the dirt. I'll be waiting at {next}. - {villain}\"",
        "\"Every step you take, I see. Come to {next}, if you dare. - {villain}\"",
        "\"You cost me {place}. I will take something of yours in return. - {villain}\"",
        "\"Turn back now and I may let you live to be old. - {villain}\"",
        "\"I have read your names in the ash. They end at {next}. - {villain}\""
    };

    /// <summary>
    /// i is the chapter just won. finished comes from c.Current, so the finale path runs only when
    /// Current has reached the chapter count: with 3 chapters and Current 3, the campaign line, the
    /// relic and the epilogue are sent.
    /// </summary>
    public static void OnChapterDone(int i)
    {
        RCampaign? c = FefRealmPlus.Campaign;

        if (c == null || i < 0 || i >= c.Chapters.Count)
        {
            return;
        }

        bool finished = c.Current >= c.Chapters.Count;

        // Everyone online gets the story beat; the chapter just won counts
        // toward everyone's milestone progress, not only the DM's.
        ToAll(finished ? ("campaign|" + Clean(c.Name)) : ("chapter|" + Clean(c.Chapters[i].Title)));

        // Each follow-up hook is guarded on its own so one failure doesn't stop the rest; some log
        // the error and some stay silent.
        try
        {
            FefDoom.ServerReset();
        }
        catch
        {
        }

        try
        {
            FefBranch.SkipFailed(c);
        }
        catch (Exception e)
        {
            Jotunn.Logger.LogWarning("fef branch: " + e.Message);
        }

        try
        {
            FefRival.OnChapterDone(c);
        }
        catch
        {
        }

        if (finished)
        {
            try
            {
                FefLegacy.OnCampaignDone(c);
            }
            catch
            {
            }
        }

        if (finished)
        {
            // Every player online receives the campaign's relic, levelled by
            // the record of the final chapter's realm.
            RealmRecord? had = FefRealm.Records.FirstOrDefault(r => r.Key == c.Chapters[c.Chapters.Count - 1].Realm);
            string theme = "";

            try
            {
                theme = FefTale.ThemeOf(c)?.Id ?? "";
            }
            catch
            {
            }

            ToAll("relic|" + Clean(c.Seed) + "|" + Clean(c.Name) + "|" + theme + "|" + (had != null ? had.Level : PlayerLevel.MaxLevel));
        }

        // This switch gates only the narrative. The story line and the relic have already been
        // sent above.
        if (Cliffhangers != null && !Cliffhangers.Value)
        {
            return;
        }

        if (finished)
        {
            // The story closes: an epilogue from what the party did.
            string ep = Epilogue(c);

            LastEpilogue = ep;
            FefCampaign.Log("CAMPAIGN", "Epilogue: " + ep);
            Later(6f, () => FefDm.Announce("Epilogue - " + ep));

            return;
        }

        // A cliffhanger: the next chapter is announced as a story beat, and
        // a letter arrives naming where the villain waits.
        RChapter next = c.Chapters[i + 1];
        string place = FefRealmPlus.RealmName(c.Chapters[i].Realm);
        string nextName = FefRealmPlus.RealmName(next.Realm);
        // Seeded from the campaign seed and chapter index with a stable hash, so a given chapter
        // always picks the same pair. The cliffhanger is drawn first and the letter second from
        // the same sequence.
        System.Random r = new(StringExtensionMethods.GetStableHashCode(c.Seed + "/cliff/" + i)); // content roll, not a stat
        string Subst(string t)
        {
            return t.Replace("{villain}", string.IsNullOrEmpty(c.Villain) ? "the enemy" : c.Villain).Replace("{next}", nextName).Replace("{place}", place);
        }

        string cliff = Subst(Cliff[r.Next(Cliff.Length)]);
        string letter = Subst(Letters[r.Next(Letters.Length)]);

        LastCliffhanger = cliff;
        LastLetter = letter;

        // Timings follow Tick's clock: cliffhanger after 5 s and letter after 14 s, while the
        // epilogue above comes after 6 s.
        Later(5f, () =>
        {
            FefCampaign.Log("CAMPAIGN", cliff);
            FefDm.Announce(cliff);
        });

        Later(14f, () =>
        {
            FefCampaign.Log("CAMPAIGN", "A letter from " + c.Villain + ": " + letter);
            FefDm.Announce("A raven drops a letter: " + letter);
        });
    }

    /// <summary>
    /// Example result: "X is over: V is defeated. The road ran through A, B. What the heroes chose:
    /// c1; c2. The songs will remember it." With no villain, "the threat" is used. The two middle
    /// sentences drop out when their lists are empty.
    /// </summary>
    public static string Epilogue(RCampaign c)
    {
        System.Text.StringBuilder sb = new();

        sb.Append(c.Name).Append(" is over: ").Append(string.IsNullOrEmpty(c.Villain) ? "the threat" : c.Villain).Append(" is defeated. ");

        List<string> done = c.Chapters.Where(x => x.Done).Select(x => x.Title).ToList();

        if (done.Count > 0)
        {
            sb.Append("The road ran through ").Append(string.Join(", ", done)).Append(". ");
        }

        List<string> choices = Choices();

        if (choices.Count > 0)
        {
            sb.Append("What the heroes chose: ").Append(string.Join("; ", choices)).Append(". ");
        }

        sb.Append("The songs will remember it.");

        return sb.ToString();
    }

    public static List<string> Choices()
    {
        Dictionary<string, string>? m = FefRealmPlus.Memory.TryGetValue(ChoiceRealm, out Dictionary<string, string>? mm) ? mm : null;

        if (m == null)
        {
            return new List<string>();
        }

        // Sorts by the number after "choice", so choice10 follows choice9 rather than choice1; a
        // suffix that doesn't parse sorts as 0. Empty and "0" values are dropped.
        return m.Where(kv => kv.Key.StartsWith("choice")).OrderBy(kv => { int n; return int.TryParse(kv.Key.Substring(6), out n) ? n : 0; }).Select(kv => kv.Value).Where(v => !string.IsNullOrEmpty(v) && v != "0").ToList();
    }

    // Fan a line out to every player over the routed RPC; without a routed
    // RPC instance the line is handled locally.
    private static void ToAll(string line)
    {
        if (ZRoutedRpc.instance == null)
        {
            OnStory(line);

            return;
        }

        ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, line);
    }

    /// <summary>
    /// Runs on every receiving client and does nothing without a local player. Both chapter and
    /// campaign lines increase fef_chapters_won, so the final chapter counts as a chapter too.
    /// </summary>
    private static void OnStory(string line)
    {
        Player? me = Player.m_localPlayer;

        if (me == null)
        {
            return;
        }

        string[] f = line.Split('|');

        if (f[0] == "chapter" || f[0] == "campaign")
        {
            CD.Set(me, "fef_chapters_won", (CD.GetInt(me, "fef_chapters_won") + 1).ToString(System.Globalization.CultureInfo.InvariantCulture));

            if (f[0] == "campaign")
            {
                CD.Set(me, "fef_campaigns_won", (CD.GetInt(me, "fef_campaigns_won") + 1).ToString(System.Globalization.CultureInfo.InvariantCulture));
            }

            // MilestoneEvery is raised to at least 1 so the modulo can't divide by zero. With
            // every = 2, a level is granted on the 2nd, 4th and later even-numbered wins.
            int every = FefSubQuests.MilestoneEvery != null ? Mathf.Max(1, FefSubQuests.MilestoneEvery.Value) : 1;

            if (FefMilestone.On && (MilestonePerChapter == null || MilestonePerChapter.Value) && CD.GetInt(me, "fef_chapters_won") % every == 0)
            {
                FefMilestone.Grant(me, f.Length > 1 ? f[1] : "a chapter won");
            }

            if (f[0] == "chapter" && f.Length > 1)
            {
                FefBackstory.OnChapter(me, f[1]);
            }

            if (f[0] == "chapter")
            {
                FefWorld2.OnChapter(FefRealmPlus.Campaign, me);
            }
        }
        else if (f[0] == "milestone")
        {
            FefMilestone.Grant(me, f.Length > 1 ? f[1] : "the DM");
        }
        else if (f[0] == "relic" && f.Length > 4)
        {
            FefRelics.OnCampaignEnd(f[1], f[2], f[3], int.TryParse(f[4], out int lv) ? lv : 1);
        }
        else if (f[0] == "align" && f.Length > 1)
        {
            // A choice tagged by the DM drifts the whole party.
            FefRep.Drift(f[1]);
        }
        else if (f[0] == "inspire" && f.Length > 1 && me.GetPlayerName().StartsWith(f[1], StringComparison.OrdinalIgnoreCase))
        {
            // INSPIRATION: awarded for playing the character. The DM tags it
            // with "@<player>" in a choice line.
            FefDm.SetInspiration(me, true);
            LastInspired = me.GetPlayerName();
            me.Message(MessageHud.MessageType.Center, FefLoc.L("Inspiration - for playing your character!"));
        }
    }

    // A story milestone for everyone online.
    public static void Milestone(string why)
    {
        ToAll("milestone|" + Clean(why));
    }

    public static void Commands()
    {
        // The client asks; the server writes the choice and answers.
        FefCmd cc = FefAdmin.With(FefAdmin.Add("campaign choice", "DM: write a choice the party made into the campaign (fef campaign choice <text>), or remove one (fef campaign choice remove <n>).", true), FefArg.Text, "text", false);

        // The choice command is forwarded to the server, which runs ServerChoice; the listing and
        // recap commands run locally.
        cc.Local = (a) => FefAdmin.ServerLocal(cc, a);
        cc.Server = (a) => ServerChoice(a);

        FefAdmin.Add("campaign choices", "The choices written into the running campaign.", false).Local = (a) => FefAdmin.Out(ChoicesText());

        FefAdmin.Add("previously", "Show the \"Previously on...\" recap card of the running campaign.", false).Local = (a) => FefAdmin.Out(FefPreviously.Show(true));

        FefCmd ms = FefAdmin.With(FefAdmin.Add("milestone", "DM (Milestone leveling): a story milestone - the player gains a level. fef milestone <player>.", true), FefArg.Player, "player", true);

        // Apply returns the text shown to whoever ran the command.
        ms.Apply = (p, a) =>
        {
            if (!FefMilestone.On)
            {
                return "Milestone leveling is off ([2 Leveling] Progression = Milestone).";
            }

            FefMilestone.Grant(p, "the DM");

            return p.GetPlayerName() + " is now level " + PlayerLevel.Level(p) + ".";
        };
    }

    public static string ServerChoice(string[] a)
    {
        // Loads server-side memory first so new keys are compared against current data.
        FefRealmPlus.ServerLoad();

        RCampaign? c = FefRealmPlus.Campaign;
        string text = string.Join(" ", a).Trim();

        if (text.Length == 0)
        {
            return ChoicesText();
        }

        // "choice remove <n>": take one back out of the running campaign.
        if (text.StartsWith("remove ", StringComparison.OrdinalIgnoreCase))
        {
            if (!int.TryParse(text.Substring(7).Trim(), out int rn))
            {
                return "fef: campaign choice remove <number>.";
            }

            // Numbers are 1-based positions in this suffix-ordered list: "remove 2" deletes the
            // second key in that order.
            List<string> keys = FefRealmPlus.Mem(ChoiceRealm).Where(kv => kv.Key.StartsWith("choice") && kv.Value != "0").OrderBy(kv => { int k; return int.TryParse(kv.Key.Substring(6), out k) ? k : 0; }).Select(kv => kv.Key).ToList();

            if (rn < 1 || rn > keys.Count)
            {
                return "No choice number " + rn + ".";
            }

            FefRealmPlus.Mem(ChoiceRealm).Remove(keys[rn - 1]);
            FefRealmPlus.Dirty();

            return "Removed. " + ChoicesText();
        }

        // "Chapter N" is 1-based from Current, "Finale" appears once every chapter is done, and
        // the prefix is empty without a campaign.
        string where = c != null && c.Current < c.Chapters.Count ? "Chapter " + (c.Current + 1) : c != null ? "Finale" : "";

        // INSPIRATION + CONSEQUENCES the DM tags inline: "#good #lawful" shifts the
        // party's alignment marks; "@PlayerName" awards Inspiration. Both are parsed
        // out before the choice text is stored.
        foreach (string t in new[] { "good", "evil", "lawful", "chaotic" })
        {
            if (text.IndexOf("#" + t, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Sent to every client so the whole party drifts.
                ToAll("align|" + t);
                text = System.Text.RegularExpressions.Regex.Replace(text, "#" + t, "", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Trim();
            }
        }

        string awarded = "";

        // Every @name sends its own inspire line. Afterwards only the @ is removed and the name
        // stays: "@Ann saved the child" is stored as "Ann saved the child".
        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(text, "@(\\w+)"))
        {
            ToAll("inspire|" + m.Groups[1].Value);
            awarded += (awarded.Length > 0 ? ", " : "") + m.Groups[1].Value;
        }

        if (awarded.Length > 0)
        {
            text = System.Text.RegularExpressions.Regex.Replace(text, "@(\\w+)", "$1").Trim();
        }

        // Before storing, '|' becomes '/', ';' becomes ',' and '=' becomes ':'.
        string line = (where.Length > 0 ? where + ": " : "") + text.Replace("|", "/").Replace(";", ",").Replace("=", ":");

        Dictionary<string, string> mm = FefRealmPlus.Mem(ChoiceRealm);

        // Takes the lowest free number: with choice1 and choice3 present it writes choice2, so a
        // slot freed by remove is reused and sorts in that position.
        int n = 1;

        while (mm.ContainsKey("choice" + n))
        {
            n++;
        }

        FefRealmPlus.SetFlag(ChoiceRealm, "choice" + n, line);
        FefCampaign.Log("CAMPAIGN", "Choice - " + line);

        return "Choice written: " + line + (awarded.Length > 0 ? " (Inspiration: " + awarded + ")" : "");
    }

    public static string ChoicesText()
    {
        List<string> c = Choices();

        if (c.Count == 0)
        {
            return "No choices written yet. DM: fef campaign choice <what the party chose>.";
        }

        return "Choices so far:\n" + string.Join("\n", c.Select((x, i) => (i + 1) + ". " + x));
    }

    /// <summary>
    /// Null becomes empty, and pipes become '/' so a value can't split the line into extra fields.
    /// </summary>
    public static string Clean(string s)
    {
        return (s ?? "").Replace("|", "/");
    }
}
