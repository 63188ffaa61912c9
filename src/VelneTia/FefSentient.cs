/*
 * Gives items a mind and a mood toward the wielder, both stored as strings in the item's custom
 * data. A mind is derived from a seed through StableHash and System.Random, and Awaken attaches
 * one only when none is present. Harmony patches feed events in: Player.Update drives Tick, kills
 * by the local player go to OnKill, and alignment drifts and acts go to Deed. Approved deeds and
 * kills raise the mood and opposed deeds lower it. At -3 or below, Check runs a Charisma save, and
 * a failure sets RefuseUntil, which makes the Damage patch halve the local player's hits. Speak
 * picks a canned line and either shows it at once or hands it to FefAutoDm.Beat together with a
 * character brief.
 */
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace FairyRace;

/// <summary>Sentient magic items: a named weapon or beacon with alignment, purpose and quirks.
/// This is the speaking, mood and refusal.</summary>
public static class FefSentient
{
    /// <summary>
    /// The encoded mind lives under this key, and an item without the key has no mind.
    /// </summary>
    public const string Key = "fef_sentient";
    /// <summary>
    /// SetMood clamps to this range, and Mood reads a missing or unparsable value as 0.
    /// </summary>
    public const string MoodKey = "fef_sent_mood"; // -6..+6, toward its wielder
    public const float LootChance = 0.1f;

    // counters for the `sentient` read-out / canary
    public static string LastLine = "";
    /// <summary>
    /// Speak increments Lines on every line it produces, whether or not the AI path is taken.
    /// </summary>
    public static int Lines;
    public static int Conflicts;
    public static int Refusals;
    public static string LastSave = "";
    /// <summary>
    /// Game time until which the mind refuses; -1 means no refusal. It is a single static shared by
    /// all items, not stored per item.
    /// </summary>
    public static float RefuseUntil = -1f;

    // test hooks
    public static bool TestNoAi;
    /// <summary>
    /// Zero runs the real save, any positive value forces a hold and any negative value forces a
    /// failure.
    /// </summary>
    public static int TestSave;     // -1 force fail, 1 force hold
    public static bool TestLoot;

    // ---------- character generation (mirrors Sentient.Generate) ----------

    static readonly string[] First = { "Vaer", "Skel", "Hrim", "Ulf", "Grim", "Ast", "Sigr", "Bryn", "Hal", "Eir", "Thor", "Rag", "Dag", "Mor" };
    /// <summary>
    /// A name joins one entry from First and one from Second, so "Vaer" and "brand" give
    /// "Vaerbrand".
    /// </summary>
    static readonly string[] Second = { "brand", "tongue", "song", "fang", "wake", "light", "grief", "mourn", "fall", "ward", "bane", "whisper", "dawn", "keen" };
    static readonly string[] Banes = { "undead", "giants", "dragons", "fiends", "monstrosities", "beasts", "humanoids" };
    static readonly string[] Purposes = { "aligned", "bane", "protector", "crusader", "templar", "destroyer", "glory", "lore", "destiny" };
    static readonly string[] Quirks =
    {
        "boastful", "gloomy", "pedantic", "jealous of other weapons", "sings when it's swung",
        "speaks in riddles", "polite to a fault", "hungry for gossip", "short-tempered",
        "nostalgic for a long-dead hero",
    };

    /// <summary>Maps a d100 roll to an alignment code.</summary>
    public static string AlignFor(int d100)
    {
        // The bands on a 1..100 roll are LG 1-15, NG 16-35, CG 36-50, LN 51-63, N 64-73, CN 74-85,
        // LE 86-89, NE 90-96 and CE 97-100, so a roll of 70 gives "N". Any roll above 96 falls
        // through to "CE".
        if (d100 <= 15) return "LG";
        if (d100 <= 35) return "NG";
        if (d100 <= 50) return "CG";
        if (d100 <= 63) return "LN";
        if (d100 <= 73) return "N";
        if (d100 <= 85) return "CN";
        if (d100 <= 89) return "LE";
        if (d100 <= 96) return "NE";
        return "CE";
    }

    /// <summary>
    /// Returns null for a null item, missing custom data or a missing key; otherwise decoding is
    /// left to SentientMind.Decode.
    /// </summary>
    public static SentientMind? Mind(ItemDrop.ItemData? it)
    {
        if (it?.m_customData == null || !it.m_customData.TryGetValue(Key, out var s)) return null;
        return SentientMind.Decode(s);
    }

    public static int Mood(ItemDrop.ItemData? it)
    {
        if (it == null || !it.m_customData.TryGetValue(MoodKey, out var s)) return 0;
        // The value is parsed with the invariant culture, so "-3" reads the same on every locale.
        return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var m) ? m : 0;
    }

    public static void SetMood(ItemDrop.ItemData? it, int m)
    {
        // The value is clamped before it is stored, so SetMood(it, 9) writes "6".
        if (it != null) it.m_customData[MoodKey] = Mathf.Clamp(m, -6, 6).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Build a mind from a seed, deterministically.</summary>
    public static SentientMind Make(string seed)
    {
        // The same seed always yields the same mind. The draws happen in a fixed order, so
        // reordering them or inserting a draw changes the mind that every seed produces.
        var r = new System.Random(StableHash(seed));
        // r.Next(0, 9) returns 0..8, which gives ability scores from 10 to 18.
        int Ab() => 10 + r.Next(0, 9);
        var m = new SentientMind
        {
            Name = First[r.Next(First.Length)] + Second[r.Next(Second.Length)],
            Align = AlignFor(r.Next(1, 101)),
            Purpose = Purposes[r.Next(Purposes.Length)],
            Quirk = Quirks[r.Next(Quirks.Length)],
            Int = Ab(), Wis = Ab(), Cha = Ab(),
        };
        // A bane is drawn only for the bane purpose, and it comes after all the other draws, so it
        // never shifts them.
        if (m.Purpose == "bane") m.Bane = Banes[r.Next(Banes.Length)];
        // Round-tripping makes the returned object match what a later Mind() call on the stored
        // string would decode.
        return SentientMind.Decode(m.Encode()); // round-trip through the wire
    }

    /// <summary>
    /// Computes a multiply-by-31 string hash with overflow wrapping. For "A" it gives 23*31+65 =
    /// 778, and for "AB" it gives 778*31+66 = 24184.
    /// </summary>
    public static int StableHash(string s)
    {
        int h = 23;
        // A null string is treated as empty and hashes to 23.
        string str = s ?? "";
        for (int i = 0; i < str.Length; i++) h = unchecked(h * 31 + str[i]);
        return h;
    }

    // ---------- awakening ----------

    /// <summary>Give the item a mind if it has none; seed defaults to name+time.</summary>
    public static SentientMind? Awaken(ItemDrop.ItemData? it, string? seed)
    {
        if (it == null) return null;
        var existing = Mind(it);
        // An existing mind is returned unchanged, so waking an item twice never rerolls it.
        if (existing != null) return existing;
        // When no seed is given, Time.time is appended to the name, so two items with the same
        // name get different minds.
        var m = Make(seed ?? (it.m_shared.m_name + Time.time));
        it.m_customData[Key] = m.Encode();
        // A new mind always starts neutral toward its wielder.
        SetMood(it, 0);
        FefCampaign.Log("CAMPAIGN", m.Name + " wakes: a " + FefAlignment.Long(m.Align).ToLowerInvariant()
            + " mind in " + Localization.instance.Localize(it.m_shared.m_name) + ".");
        return m;
    }

    // ---------- inspection ----------

    public static string PurposeText(SentientMind m) => m.Purpose switch
    {
        "bane" => "the destruction of " + m.Bane,
        "protector" => "protecting those who can't protect themselves",
        "crusader" => "smiting the servants of opposed powers",
        "templar" => "serving the gods' cause",
        "destroyer" => "destruction for its own sake",
        "glory" => "glory - for itself and its wielder",
        "lore" => "knowledge, lore and secrets",
        "destiny" => "a destiny it won't fully explain",
        _ => "upholding its " + FefAlignment.Long(m.Align).ToLowerInvariant() + " ideals",
    };

    /// <summary>
    /// The mood labels are fond at 2 or more, content at 0..1, irritated at -1..-2 and furious at
    /// -3 or below, which is the level where Check starts a contest.
    /// </summary>
    public static string Text(Player? p)
    {
        var it = Held(p);
        var m = Mind(it);
        if (m == null) return "The item in your hand has no mind of its own"
            + (it == null ? " (you hold nothing)." : ".");
        // A mind only comes back when the item is non-null, so the it! dereference below holds.
        int mood = Mood(it);
        return m.Name + " (" + Localization.instance.Localize(it!.m_shared.m_name) + "): "
            + FefAlignment.Long(m.Align) + "; purpose: " + PurposeText(m) + "; " + m.Quirk + "."
            + " Int " + m.Int + ", Wis " + m.Wis + ", Cha " + m.Cha
            + "; it communicates by " + m.Talk + "; " + m.Senses + "."
            + " Its mood toward you: " + (mood >= 2 ? "fond" : mood >= 0 ? "content" : mood > -3 ? "irritated" : "furious")
            + " (" + mood + ")" + (Time.time < RefuseUntil ? " - it is refusing you." : ".");
    }

    public static void Commands()
    {
        // Registers a local command that prints Text for the local player.
        FefAdmin.Add("sentient", "The sentient item in your hand: its mind, purpose and mood toward you.")
            .Local = _ => FefAdmin.Out(Text(Player.m_localPlayer));
        FefAdmin.Add("sentient awaken", "DM: wake a mind in the weapon you're holding (a sentient magic item).", true)
            .Local = _ =>
            {
                var p = Player.m_localPlayer;
                // This takes whatever is in hand without looking for a mind. Awaken then returns
                // any mind already there.
                var it = p?.RightItem ?? p?.LeftItem;
                if (it == null) { FefAdmin.Out("Hold the item to wake."); return; }
                var m = Awaken(it, p!.GetPlayerName() + it.m_shared.m_name + Time.time);
                // Clearing this makes the next Tick treat the item as newly drawn and greet.
                s_lastHeld = null; // re-greet
                FefAdmin.Out(m!.Name + " wakes. " + Text(p));
            };
    }

    // ---------- speaking ----------

    public static ItemDrop.ItemData? Held(Player? p)
    {
        // Prefers a right-hand item with a mind, then a left-hand item with a mind. Otherwise it
        // returns the bare held item, right hand first, so callers such as Tick can still awaken
        // it.
        if (p == null) return null;
        return p.RightItem != null && Mind(p.RightItem) != null ? p.RightItem
             : p.LeftItem != null && Mind(p.LeftItem) != null ? p.LeftItem
             : (p.RightItem ?? p.LeftItem);
    }

    // the few lines a mind can give without the DM: plain text, no automation
    static readonly Dictionary<string, string[]> Canned = new()
    {
        { "greet", new[] { "Ah. A new hand on my hilt. Try to be worthy of me.", "So we go together again. Good.", "Wake me when there's something worth cutting." } },
        { "praise", new[] { "Yes! That is what I was made for.", "Well struck. I may come to like you.", "One fewer. Keep going." } },
        { "idle", new[] { "Are we going to fight something, or just walk?", "I remember the hand that forged me. It was steadier than yours.", "Listen. Something's out there." } },
        { "anger", new[] { "I did not wake to watch you do that.", "Do that again and we'll quarrel.", "You disgust me, wielder." } },
        { "demand", new[] { "Enough. You will serve my purpose, or I will not serve you.", "I've had my fill of you. Prove yourself to me." } },
        { "calm", new[] { "...Very well. For now.", "I'll hold my tongue. For now." } },
        { "refuse", new[] { "No. Swing me yourself, if you can.", "I'll not lend you my edge until you've earned it." } },
    };

    public static void Speak(Player p, ItemDrop.ItemData? it, string kind, string situation)
    {
        var m = Mind(it);
        if (m == null || p == null) return;
        // A kind missing from Canned throws; the callers here pass only keys the table contains.
        var pool = Canned[kind];
        // The line is picked by time, not randomly. At Time.time 10.3 the product is 72.1, which
        // truncates to 72, and 72 % 3 selects index 0.
        string canned = pool[(int)(Time.time * 7f) % pool.Length];
        // Empathic minds send a feeling instead of words: praise and greet give delight, idle
        // gives longing, and every other kind gives anger.
        if (m.Talk == "empathy")
            canned = "(" + m.Name + " sends a surge of " + (kind == "praise" || kind == "greet" ? "fierce delight" : kind == "idle" ? "restless longing" : "cold anger") + ")";
        Lines++;
        LastLine = m.Name + ": " + canned;
        System.Action say = () => FefCampaign.ShowNpc(m.Name, canned);
        // With the test hook set or the AI unusable, the canned line is shown at once.
        if (TestNoAi || !FefAiDm.Usable) { say(); return; }
        string brief = "A sentient magic item speaks to its wielder " + p.GetPlayerName() + ". It is " + m.Name + ", "
            + FefAlignment.Long(m.Align) + ", purpose: " + PurposeText(m) + ", quirk: " + m.Quirk + ", it communicates by " + m.Talk
            + ". Situation: " + situation + ". Speak one or two short lines as " + m.Name + " with npc_say (name \"" + m.Name + "\"), in character.";
        // Any exception from Beat falls back to showing the canned line.
        try { FefAutoDm.Beat(brief, say); }
        catch { say(); }
    }

    // ---------- mood ----------

    /// <summary>React to a detected deed: did it agree with this mind's creed?</summary>
    public static void Deed(Player p, int law, int good, string what)
    {
        var it = Held(p);
        var m = Mind(it);
        if (m == null) return;
        int cl = FefAlignment.Law(m.Align), cg = FefAlignment.Good(m.Align);
        // Each alignment axis adds +1 when the deed's sign matches the mind's sign and -1 when it
        // is opposite. An axis adds 0 when either side is neutral on it. A deed with law 1 and
        // good 1 therefore nets 0 for a mind with positive Law and negative Good, and nothing
        // happens.
        int dir = (law != 0 && cl != 0 ? (System.Math.Sign(law) == System.Math.Sign(cl) ? 1 : -1) : 0)
                + (good != 0 && cg != 0 ? (System.Math.Sign(good) == System.Math.Sign(cg) ? 1 : -1) : 0);
        if (dir > 0)
        {
            SetMood(it, Mood(it) + 1);
            // Refusal ends early only once the mood is back to 0 or above.
            if (Mood(it) >= 0) RefuseUntil = -1f;
            Speak(p, it, "praise", "the wielder just did something it approves of: " + what);
        }
        else if (dir < 0)
        {
            SetMood(it, Mood(it) - 1);
            Speak(p, it, "anger", "the wielder just did something against its alignment: " + what);
            // Check starts a contest only if this drop brought the mood to -3 or lower.
            Check(p, it);
        }
    }

    public static bool ServesPurpose(SentientMind m, Character dead)
    {
        if (m == null || dead == null) return false;
        var prof = FefCreatures.Of(dead);
        string type = prof.Type.ToString().ToLowerInvariant();
        // Bane matches by prefix, for example "undead" on "undead", or by the explicit plural
        // pairs. Crusader and templar need opposite signs on an axis, and a neutral axis gives a
        // product of 0, which never counts. Destroyer and glory approve every kill, while lore,
        // destiny and unknown purposes approve none.
        return m.Purpose switch
        {
            "bane" => m.Bane != null && (m.Bane.StartsWith(type)
                || (m.Bane == "giants" && type == "giant") || (m.Bane == "dragons" && type == "dragon")
                || (m.Bane == "fiends" && type == "fiend") || (m.Bane == "monstrosities" && type == "monstrosity")
                || (m.Bane == "beasts" && type == "beast") || (m.Bane == "humanoids" && type == "humanoid")),
            "crusader" or "templar" => FefAlignment.Good(prof.Alignment) * FefAlignment.Good(m.Align) < 0
                || FefAlignment.Law(prof.Alignment) * FefAlignment.Law(m.Align) < 0,
            "aligned" or "protector" => FefAlignment.Good(prof.Alignment) < 0,
            "destroyer" or "glory" => true,
            _ => false,
        };
    }

    /// <summary>A watched kill: serving the mind's purpose is approved.</summary>
    public static void OnKill(Player p, Character dead)
    {
        var it = Held(p);
        var m = Mind(it);
        if (m == null || !ServesPurpose(m, dead)) return;
        SetMood(it, Mood(it) + 1);
        if (Mood(it) >= 0) RefuseUntil = -1f;
        Speak(p, it, "praise", "the wielder just killed " + dead.GetHoverName() + ", which serves its purpose");
    }

    /// <summary>The demand is made and the wielder's Charisma decides whether it fights. Returns true if the item co-operates.</summary>
    public static bool Check(Player p, ItemDrop.ItemData it)
    {
        var m = Mind(it);
        // Any mood above -3 co-operates without a contest.
        if (m == null || Mood(it) > -3) return true;
        Conflicts++;
        Speak(p, it, "demand", "it is furious with its wielder and demands they serve its purpose, " + PurposeText(m!));
        // The DC rises by 2 for each point below -3. At mood -6 with ChaMod 2, the DC is 10+2+2*3
        // = 18.
        int dc = 10 + m.ChaMod + 2 * Mathf.Max(0, -3 - Mood(it));
        bool held = TestSave > 0 || (TestSave == 0 && FefSaves.PlayerSave(p, Abil.CHA, dc, normal: true,
            "" + m.Name + "'s will", out LastSave, Cond.Charmed));
        // Under the test hook, LastSave is overwritten with the forced outcome and the DC.
        if (TestSave != 0) LastSave = "test: " + (held ? "held" : "failed") + " vs DC " + dc;
        if (held)
        {
            // A held save leaves the mood at -2, so one more opposed deed brings it back to -3 and
            // another contest.
            SetMood(it, -2);
            Speak(p, it, "calm", "the wielder's will held against it; it subsides, sulking");
            return true;
        }
        Refusals++;
        // Refusal lasts 60 seconds of game time and applies to whatever minded item is in hand.
        RefuseUntil = Time.time + 60f;
        Speak(p, it, "refuse", "it won the contest of wills and refuses to fight for its wielder for a minute");
        return false;
    }

    /// <summary>
    /// Next game time Tick may run, which throttles it to once per second.
    /// </summary>
    static float s_next;
    static float s_idleAt;
    /// <summary>
    /// The last minded item seen in hand; a change to it triggers a greeting.
    /// </summary>
    static ItemDrop.ItemData? s_lastHeld;

    /// <summary>Every second: notice the wielder drawing or sheathing, and give the occasional idle line.</summary>
    public static void Tick(Player? p)
    {
        // Only the local player is processed, and at most once a second.
        if (Time.time < s_next || p == null || p != Player.m_localPlayer) return;
        s_next = Time.time + 1f;
        var it = Held(p);
        var m = Mind(it);
        // an artifact in hand that hasn't stirred yet: Stage 1 wakes its voice
        if (m == null && it != null && FefArtifact.NameOf(it) != null && FefArtifact.Stage >= 1)
            m = Awaken(it, FefArtifact.NameOf(it));
        // Holding nothing minded clears the last item, so drawing it again greets again.
        if (m == null) { s_lastHeld = null; return; }
        // A newly drawn item greets and returns at once, so greeting and idle never happen in the
        // same tick.
        if (it != s_lastHeld)
        {
            s_lastHeld = it;
            s_idleAt = Time.time + 300f;
            Speak(p, it, "greet", "the wielder has just drawn it");
            return;
        }
        if (Time.time >= s_idleAt)
        {
            // The next idle comes 300 s plus 0..127 s from the name hash. A hash of 24184 gives
            // 24184 & 127 = 120, so 420 s. Masking keeps even a negative hash within 0..127.
            s_idleAt = Time.time + 300f + (StableHash(m.Name) & 127);
            // Glory and destroyer minds sour when idle, so long boredom alone can drive the mood
            // down to a contest.
            if (m.Purpose == "glory" || m.Purpose == "destroyer") SetMood(it, Mood(it) - 1);
            Speak(p, it, "idle", "the wielder has carried it a while without anything happening; it has its quirk: " + m.Quirk);
            Check(p, it);
        }
    }
}

/// <summary>
/// Runs after every Player.Update. Exceptions are logged as warnings so that Update keeps running.
/// </summary>
[HarmonyPatch(typeof(Player), nameof(Player.Update))]
public static class FefSentient_Tick_Patch
{
    static void Postfix(Player __instance)
    {
        if (__instance != Player.m_localPlayer) return;
        try { FefSentient.Tick(__instance); } catch (System.Exception e) { Jotunn.Logger.LogWarning("sentient: " + e.Message); }
    }
}

/// <summary>
/// Runs before Character.OnDeath.
/// </summary>
[HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
public static class FefSentient_Kill_Patch
{
    static void Prefix(Character __instance)
    {
        var p = Player.m_localPlayer;
        if (p == null || __instance == null || __instance.IsPlayer()) return;
        // A kill counts only when the dying creature's last hit came from the local player, and
        // player deaths are ignored.
        if (__instance.m_lastHit?.GetAttacker() != p) return;
        try { FefSentient.OnKill(p, __instance); } catch { }
    }
}

/// <summary>Aligned acts feed the mind of whatever's in hand.</summary>
[HarmonyPatch(typeof(FefRep), nameof(FefRep.Drift))]
public static class FefSentient_Drift_Patch
{
    static void Postfix(string tag)
    {
        var p = Player.m_localPlayer;
        if (p == null) return;
        // Only the tags lawful, chaotic, good and evil move an axis; any other tag gives 0,0 and
        // Deed does nothing.
        int law = tag == "lawful" ? 1 : tag == "chaotic" ? -1 : 0;
        int good = tag == "good" ? 1 : tag == "evil" ? -1 : 0;
        try { FefSentient.Deed(p, law, good, "a " + tag + " deed"); } catch { }
    }
}

/// <summary>The named alignment kinds (aid_good, compel, defile...) also reach the mind.</summary>
[HarmonyPatch(typeof(FefAlignment), nameof(FefAlignment.Act))]
public static class FefSentient_Act_Patch
{
    static void Postfix(Player p, string kind, int law, int good)
    {
        if (p == null || p != Player.m_localPlayer) return;
        // Underscores become spaces for the situation text, so "aid_good" reads "aid good".
        try { FefSentient.Deed(p, law, good, kind.Replace("_", " ")); } catch { }
    }
}

/// <summary>A furious mind that won the contest of wills: while it refuses, the wielder's strikes with it deal half damage.</summary>
[HarmonyPatch(typeof(Character), nameof(Character.Damage))]
public static class FefSentient_Refuse_Patch
{
    /// <summary>
    /// Applies while RefuseUntil is in the future to any hit by the local player while a minded
    /// item is held.
    /// </summary>
    static void Prefix(HitData hit)
    {
        if (hit == null || Time.time >= FefSentient.RefuseUntil) return;
        var p = Player.m_localPlayer;
        if (p == null || hit.GetAttacker() != (Character)p || FefSentient.Mind(FefSentient.Held(p)) == null) return;
        // Modify scales every damage type in the hit by one half.
        hit.m_damage.Modify(0.5f);
    }
}

[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
public static class FefSentient_Tooltip_Patch
{
    // Appends the mind's name, alignment, purpose and quirk to the tooltip of any item that has a
    // mind, with the name in a rich-text colour tag.
    static void Postfix(ItemDrop.ItemData item, ref string __result)
    {
        var m = FefSentient.Mind(item);
        if (m == null) return;
        __result += "\n\n<color=#d0a8ff>Sentient: " + m.Name + "</color> - " + FefAlignment.Long(m.Align)
            + ", purpose: " + FefSentient.PurposeText(m) + " (" + m.Quirk + ")";
    }
}
