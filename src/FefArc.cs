/*
 * Registers the campaign and adventuring console commands and implements several mechanics that
 * read and write shared per-realm flags through FefRealmPlus. The lieutenant is crowned by a short
 * coroutine when a player reaches the penultimate chapter's realm, and a death patch records it as
 * slain. A placement patch sometimes refunds one unit of a piece's main material. Artifact names
 * live in an item's custom data, and their stage follows prophecy progress for the tooltip and
 * damage patches. The dilemma stores an "a,b,day" flag that the first arrival in either realm
 * resolves, and FefBranch skips chapters whose "if" flag fails against recorded story choices.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    // The arcs & adventuring batch: the lieutenant, tools that save materials, artifacts that grow with
    // prophecy, the two-cries dilemma, two-door acts, the doom clock, ruler secrets.
    public static class FefArc
    {
        /// <summary>
        /// Config binding is handed to FefDoom; nothing else is bound here.
        /// </summary>
        public static void Init(ConfigFile cfg) { FefDoom.Init(cfg); }
        public static void Commands()
        {
            // Each Local handler builds a reply string and hands it to FefAdmin.Out.
            FefAdmin.Add("campaign doom", "How far the villain's power has grown while the party lingers (the doom clock).", false)
                .Local = args => FefAdmin.Out(FefDoom.Text());
            FefAdmin.Add("artifact", "Your named artifact and how far it has grown.", false)
                .Local = args => FefAdmin.Out(FefArtifact.Text(Player.m_localPlayer));
            // The other feature classes register their own commands, so they are set up whenever
            // this method runs.
            FefSentient.Commands();
            FefEpicBosses.Commands();
            FefPlanes.Commands();
            FefNaval.Commands();
            FefDuel.Commands();
            FefSidekick.Commands();
            FefMadness.Commands();
            FefInjuries.Commands();
            FefEpicBoons.Commands();
            FefPhbMulticlass.Commands();
            FefAdmin.Add("artifact bind", "Bind the weapon you're wielding as your named artifact (it grows with the campaign's acts).", false)
                .Local = args => FefAdmin.Out(FefArtifact.Bind(Player.m_localPlayer));
            // The command object is kept in dl because the Local handler passes that same object
            // to FefAdmin.ServerLocal, while the Server handler receives the raw argument words.
            FefCmd dl = FefAdmin.Add("campaign dilemma", "DM: two places are threatened, only one can be saved: fef campaign dilemma <place A> | <place B> [days].", true)
                .With(FefArg.Text, "A | B [days]", true);
            dl.Local = a => FefAdmin.ServerLocal(dl, a);
            dl.Server = a => FefDilemma.ServerStart(a);
            // The optional expose or keep word goes straight through to FefSecrets.Do.
            FefAdmin.Add("secret", "Read the nearest townsperson (Insight) for their secret; then fef secret expose or fef secret keep.", false)
                .With(FefArg.Text, "expose|keep", false)
                .Local = a => FefAdmin.Out(FefSecrets.Do(Player.m_localPlayer, a));
        }
    }

    // ===================== A — per-campaign lieutenant: one of the villain's captains =====================
    public static class FefLieutenant
    {
        /// <summary>
        /// The lieutenant's name is picked from this list by NameFor.
        /// </summary>
        static readonly string[] Names = { "Hrolf the Grim", "Sigrun Ash-Eye", "Vakr the Hollow",
            "Eitri Coldhand", "Brana of the Mire", "Thorgaut Bone-Crown", "Ylva Nightsong", "Ketil the Flayer" };
        /// <summary>
        /// Holds the name most recently applied by Apply.
        /// </summary>
        public static string LastName = "";
        /// <summary>
        /// The seed plus "/lt" is hashed, and Abs and modulo map it onto the eight names; e.g. a
        /// hash of -13 gives 13 % 8 = 5, "Thorgaut Bone-Crown". A villain "Surtr the Black" adds ",
        /// Surtr's lieutenant".
        /// </summary>
        public static string NameFor(RCampaign c) =>
            Names[UnityEngine.Mathf.Abs((c.Seed + "/lt").GetStableHashCode()) % Names.Length]
            + ", " + (string.IsNullOrEmpty(c.Villain) ? "the enemy" : c.Villain.Split(' ')[0]) + "'s lieutenant";

        // the realm right before the final act is the lieutenant's seat
        public static bool IsLieutenantPlace(RCampaign c, string key) =>
            c != null && c.Chapters.Count >= 3 && c.Chapters[c.Chapters.Count - 2].Realm == key;

        /// <summary>
        /// Leaves early outside the penultimate chapter's realm, or once the realm has a
        /// "lieutenant" flag, so a slain captain is not crowned again.
        /// </summary>
        public static void OnArrive(FefRealmBuild.Instance inst, Player p)
        {
            RCampaign c = FefRealmPlus.Campaign;
            if (inst == null || !IsLieutenantPlace(c, inst.Key) || FefRealmPlus.Has(inst.Key, "lieutenant")) return;
            // A coroutine is used because the realm's creatures may not exist yet at the moment of
            // arrival.
            FairyRacePlugin.Instance.StartCoroutine(Mark(inst, c));
        }
        // Retries for a while, crowning the captain once the realm has one.
        static System.Collections.IEnumerator Mark(FefRealmBuild.Instance inst, RCampaign c)
        {
            // Up to 8 tries 1.5 s apart, about 12 seconds; it stops at the first success and
            // otherwise gives up without a message.
            for (int i = 0; i < 8; i++)
            {
                yield return new WaitForSeconds(1.5f);
                if (Apply(inst, c) != null) yield break;
            }
        }

        // Crown the realm's captain (the one already marked, or its toughest resident). Safe to repeat.
        public static Character Apply(FefRealmBuild.Instance inst, RCampaign c)
        {
            // The candidates are living, untamed, non-player characters of a non-player faction
            // inside the realm, tested with the 1.15 factor passed to Contains; townsfolk carrying
            // FefRealmNpc are excluded.
            var pool = Character.GetAllCharacters().Where(x => x != null && !x.IsDead() && !(x is Player) && !x.IsTamed()
                && x.m_faction != Character.Faction.Players && inst.Contains(x.transform.position, 1.15f)
                && x.GetComponent<FefRealmNpc>() == null).ToList();
            // Returning null makes Mark try again later.
            if (pool.Count == 0) return null;
            // A creature already marked fef_lt in its ZDO wins, so repeat calls and other clients
            // crown the same one; otherwise the highest max health is chosen.
            var lt = pool.FirstOrDefault(x => x.m_nview != null && x.m_nview.IsValid() && x.m_nview.GetZDO().GetBool("fef_lt", false))
                ?? pool.OrderByDescending(x => x.GetMaxHealth()).First();
            string want = NameFor(c);
            // The display name is set on every call, even on clients that don't own the creature.
            lt.m_name = want;
            LastName = want;
            // Only the owner writes the mark, and the mark check means the buff is applied once;
            // e.g. 400 max health becomes 600 and it is healed to full.
            if (lt.m_nview != null && lt.m_nview.IsValid() && lt.m_nview.IsOwner() && !lt.m_nview.GetZDO().GetBool("fef_lt", false))
            {
                lt.m_nview.GetZDO().Set("fef_lt", true);
                lt.SetMaxHealth(lt.GetMaxHealth() * 1.5f);
                lt.SetHealth(lt.GetMaxHealth());
            }
            return lt;
        }

        /// <summary>
        /// Acts only on characters whose ZDO carries the fef_lt mark.
        /// </summary>
        public static void OnDeath(Character c)
        {
            if (c == null || c.m_nview == null || !c.m_nview.IsValid() || !c.m_nview.GetZDO().GetBool("fef_lt", false)) return;
            var inst = FefRealm.InstanceAt(c.transform.position);
            if (inst == null) return;
            // The "slain" value is what OnArrive and GrudgeLine check.
            FefRealmPlus.Send("set|" + inst.Key + "|lieutenant|slain");
            string nm = c.m_name;
            FefCampaign.Log("CAMPAIGN", new[] { nm + " falls." });
            // Only the part before the comma is used, e.g. "slew Hrolf the Grim".
            FefRep.Send("choice|slew " + nm.Split(',')[0]);
        }

        // The grudge returns: in the final act, one campfire story about the captain who got away.
        public static string GrudgeLine(System.Random rng)
        {
            RCampaign c = FefRealmPlus.Campaign;
            // This fires on one call in four (rng.Next(4) == 0); null tells the caller to pick
            // some other line.
            if (c == null || c.Chapters.Count < 3 || rng.Next(4) != 0) return null;
            RChapter pen = c.Chapters[c.Chapters.Count - 2];
            // The grudge is only told once the penultimate chapter is done and its lieutenant was
            // not slain.
            if (!pen.Done || FefRealmPlus.Get(pen.Realm, "lieutenant") == "slain") return null;
            return NameFor(c).Split(',')[0] + " got away from you, they say. And swore you'd pay.";
        }
    }

    /// <summary>
    /// A prefix on Character.OnDeath; it runs only on the client owning the dying character's view,
    /// so the flag and log are sent from one place, and exceptions are swallowed so the death still
    /// proceeds.
    /// </summary>
    [HarmonyPatch(typeof(Character), "OnDeath")]
    public static class FefLieutenant_Death_Patch
    {
        static void Prefix(Character __instance)
        {
            try { if (__instance.m_nview != null && __instance.m_nview.IsOwner()) FefLieutenant.OnDeath(__instance); } catch { }
        }
    }

    // ===================== B — FEF Tools: a carpenter's tools let you build wood cheaper, masons' tools stone =====================
    [HarmonyPatch(typeof(Player), "TryPlacePiece")]
    public static class FefTools_Build_Patch
    {
        /// <summary>
        /// Holds the last refund message.
        /// </summary>
        public static string Last = "";
        /// <summary>
        /// Runs after placement and does nothing for a failed placement, another player, or the
        /// no-cost cheat.
        /// </summary>
        static void Postfix(Player __instance, Piece piece, bool __result)
        {
            try
            {
                if (!__result || __instance != Player.m_localPlayer || piece == null || piece.m_resources == null
                    || __instance.NoCostCheat()) return;
                // the piece's dominant resource decides the kind of material
                var dominant = piece.m_resources.Where(x => x != null && x.m_resItem != null && x.m_amount > 0)
                    .OrderByDescending(x => x.m_amount).FirstOrDefault();
                // Null when no resource has a positive amount; with 4 Wood and 2 Stone, Wood is
                // dominant, and on a tie the first-listed resource wins because the sort is
                // stable.
                if (dominant == null) return;
                string tool = FefToolsBuild.ToolFor(dominant.m_resItem.gameObject.name);
                if (tool == null || !FefTools.Has(__instance, tool)) return;
                // Random.value is in [0,1), so about one placement in five goes on;
                // FefToolsTest.Always forces it. The refund is one unit whatever the cost.
                if (UnityEngine.Random.value >= 0.2f && !FefToolsTest.Always) return; // ~20% of that material back
                __instance.GetInventory().AddItem(dominant.m_resItem.gameObject, 1);
                Last = tool + ": saved 1 " + Localization.instance.Localize(dominant.m_resItem.m_itemData.m_shared.m_name);
                __instance.Message(MessageHud.MessageType.TopLeft, FefLoc.L("Your " + Last));
            }
            catch { }
        }
    }
    public static class FefToolsBuild
    {
        // prefab stem -> tools
        public static string ToolFor(string prefab)
        {
            // A null prefab counts as empty and matches nothing; "FineWood" lowercases to
            // "finewood" and any name containing "wood" maps to carpenter's tools.
            string p = (prefab ?? "").ToLowerInvariant();
            if (p.Contains("wood") || p == "finewood" || p == "roundlog" || p == "yggdrasilwood" || p == "blackwood") return "carpenter's tools";
            // "stone" must match exactly; other stone kinds are caught by their substrings.
            if (p == "stone" || p.Contains("marble") || p.Contains("grausten") || p.Contains("blackmarble")) return "mason's tools";
            return null;
        }
    }

    // ===================== C — named artifacts that grow with the campaign's prophecy =====================
    // A player binds the weapon they carry to a named artifact; the bonus scales with FefProphecy.Fulfilled.
    public static class FefArtifact
    {
        /// <summary>
        /// Keeping the name in the item's custom data means the bond travels with the item itself.
        /// </summary>
        public const string Key = "fef_artifact"; // item custom data: the artifact's name
        static readonly string[] Adj = { "Dawn", "Grief", "Ember", "Frost", "Oath", "Storm", "Ash", "Star", "Wolf", "Raven" };
        static readonly string[] Noun = { "bringer", "song", "fang", "warden", "call", "bane", "heart", "brand", "keeper", "edge" };
        /// <summary>
        /// Stage from the campaign is clamped to 0..2, which indexes these three entries.
        /// </summary>
        public static readonly string[] Stages = { "Dormant", "Awakened", "Exalted" };
        /// <summary>
        /// -1 means no override.
        /// </summary>
        public static int TestStage = -1; // smoke-test only: pretend N acts are fulfilled

        /// <summary>
        /// Null for a null item, no custom data, or no stored name.
        /// </summary>
        public static string NameOf(ItemDrop.ItemData it) => it != null && it.m_customData != null
            && it.m_customData.TryGetValue(Key, out string n) ? n : null;

        // 0 at the start, one stage per fulfilled act, capped at the last stage; +10% damage per stage.
        public static int Stage
        { get
            {
                // The test override comes first; with no campaign the stage is 0.
                if (TestStage >= 0) return TestStage;
                RCampaign c = FefRealmPlus.Campaign;
                return c == null ? 0 : UnityEngine.Mathf.Clamp(FefProphecy.Fulfilled(c), 0, 2);
            } }
        /// <summary>
        /// Stage 2 gives 1 + 0.1 × 2 = 1.2.
        /// </summary>
        public static float Mul => 1f + 0.1f * Stage;

        public static ItemDrop.ItemData Find(Player p)
        {
            if (p == null) return null;
            Inventory inv = p.GetInventory();
            // The first named item in inventory order; Bind keeps at most one named item.
            return inv == null ? null : inv.GetAllItems().FirstOrDefault(i => NameOf(i) != null);
        }

        public static string Bind(Player p)
        {
            if (p == null) return "fef: no character loaded.";
            ItemDrop.ItemData w = p.GetCurrentWeapon();
            // Rejects the unarmed weapon, checked both by reference and by its item name.
            if (w == null || w == p.m_unarmedWeapon?.m_itemData || w.m_shared.m_name == "$item_unarmed")
                return "Wield the weapon you want to bind first.";
            // one artifact at a time: re-binding releases the old name
            ItemDrop.ItemData old = Find(p);
            // Re-binding the same weapon returns before any name is rolled again.
            if (old == w) return "This is already your artifact: " + NameOf(w) + ".";
            if (old != null) old.m_customData.Remove(Key);
            // The seed comes from player name plus item name, so the same player binding the same
            // kind of weapon gets the same name; picks 2 and 7 give "Ember" + "brand" =
            // "Emberbrand".
            var rng = new System.Random((p.GetPlayerName() + "/" + w.m_shared.m_name).GetStableHashCode());
            string nm = Adj[rng.Next(Adj.Length)] + Noun[rng.Next(Noun.Length)];
            w.m_customData[Key] = nm;
            FefCampaign.Log("CAMPAIGN", new[] { p.GetPlayerName() + " binds " + Localization.instance.Localize(w.m_shared.m_name) + " as the artifact " + nm + "." });
            return "Your " + Localization.instance.Localize(w.m_shared.m_name) + " is now " + nm + " (" + Stages[Stage] + "). It grows as the campaign's acts turn."
                + (old != null ? " The old bond fades." : "");
        }

        public static string Text(Player p)
        {
            ItemDrop.ItemData it = Find(p);
            if (it == null) return "You have no artifact. Wield a weapon and use fef artifact bind.";
            int s = Stage;
            // Stage 0 says it wakes at Act II; stage 2 shows "+20% damage".
            return NameOf(it) + " (" + Localization.instance.Localize(it.m_shared.m_name) + "): " + Stages[s]
                + (s > 0 ? ", +" + (s * 10) + "% damage" : " - it wakes at Act II") + ".";
        }

        // tooltip line for the artifact weapon
        public static string Tooltip(ItemDrop.ItemData it)
        {
            // Null for non-artifact items, which leaves the tooltip patch's result untouched.
            string nm = NameOf(it);
            if (nm == null) return null;
            int s = Stage;
            return "<color=#ffd27f><b>" + nm + "</b> - artifact, " + Stages[s] + (s > 0 ? " (+" + (s * 10) + "% damage)" : "") + "</color>";
        }
    }

    /// <summary>
    /// Targets the six-argument GetTooltip overload; the artifact line goes above the existing text
    /// and the whole string passes through FefLoc.L.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new System.Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
    public static class FefArtifact_Tooltip_Patch
    {
        static void Postfix(ItemDrop.ItemData item, ref string __result)
        {
            try
            {
                string tip = FefArtifact.Tooltip(item);
                if (tip != null) __result = FefLoc.L(tip + "\n" + __result);
            }
            catch { }
        }
    }

    // damage bonus: applies only to the local player's artifact weapon
    [HarmonyPatch(typeof(Character), "Damage")]
    public static class FefArtifact_Hit_Patch
    {
        /// <summary>
        /// Records the multiplier last computed for an artifact hit.
        /// </summary>
        public static float LastMul = 1f;
        /// <summary>
        /// Only hits by the local player while the current weapon carries an artifact name are
        /// changed, and only when the multiplier is above 1; e.g. 50 damage at stage 1 becomes 55.
        /// </summary>
        static void Prefix(HitData hit)
        {
            try
            {
                if (hit == null) return;
                Player attacker = hit.GetAttacker() as Player;
                if (attacker == null || attacker != Player.m_localPlayer) return;
                if (FefArtifact.NameOf(attacker.GetCurrentWeapon()) == null) return;
                float m = FefArtifact.Mul;
                LastMul = m;
                if (m > 1f) hit.m_damage.Modify(m);
            }
            catch { }
        }
    }

    // ===================== D — two-cries dilemma: save one of two threatened realms =====================
    // You can't be in both places, so you reach one in time and the other falls.
    public static class FefDilemma
    {
        public static string Last = "";
        /// <summary>
        /// "0" in this flag means no dilemma is pending.
        /// </summary>
        public const string Flag = "dilemma"; // world flag on "_campaign": "a,b,day"

        public static string ServerStart(string[] a)
        {
            // Flags are loaded first so the new value is written over current data.
            FefRealmPlus.ServerLoad();
            // Words "Elmhold", "|", "Sandmere", "3" join to "Elmhold | Sandmere 3" and split into
            // "Elmhold " and " Sandmere 3".
            string[] parts = string.Join(" ", a).Split('|');            // "A | B [days]"
            if (parts.Length < 2) return "fef: campaign dilemma <place A> | <place B> [days].";
            var tail = parts[1].Trim().Split(' ').ToList();
            // A trailing number is read as days only when B has more than one word; "Sandmere 25"
            // clamps to 10 days and leaves "Sandmere".
            int days = 1; if (tail.Count > 1 && int.TryParse(tail.Last(), out int d)) { days = UnityEngine.Mathf.Clamp(d, 1, 10); tail.RemoveAt(tail.Count - 1); }
            var r1 = FefRealm.Resolve(parts[0].Trim());
            var r2 = FefRealm.Resolve(string.Join(" ", tail));
            // Both names must resolve, and to different realms.
            if (r1 == null || r2 == null || r1.Key == r2.Key) return "Name two different realms (number or name).";
            // The deadline is an absolute day: today plus the given days.
            int day = FefDoom.Today + days;
            FefRealmPlus.SetFlag("_campaign", Flag, r1.Key + "," + r2.Key + "," + day.ToString(CultureInfo.InvariantCulture));
            string n1 = FefRealmPlus.RealmName(r1.Key), n2 = FefRealmPlus.RealmName(r2.Key);
            Last = n1 + " and " + n2 + " are both under threat";
            FefDm.Announce("Two cries for help: " + n1 + " and " + n2 + " are under attack. You can only reach one in time (" + days + " day" + (days == 1 ? "" : "s") + ").");
            FefCampaign.Log("CAMPAIGN", new[] { Last + "." });
            return Last + ". The first one a player reaches within " + days + " day" + (days == 1 ? "" : "s") + " is saved; the other falls.";
        }

        // called when a player arrives in a realm
        public static void OnArrive(FefRealmBuild.Instance inst, Player p)
        {
            string d = FefRealmPlus.Get("_campaign", Flag);
            // An empty or cleared flag, a malformed value, or a realm outside the pair ends it
            // here.
            if (string.IsNullOrEmpty(d) || d == "0" || inst == null) return;
            string[] parts = d.Split(',');
            if (parts.Length < 3) return;
            if (inst.Key != parts[0] && inst.Key != parts[1]) return;
            Resolve(parts, inst.Key);
        }
        public static string Resolve(string[] f, string arrived)
        {
            // Late only when today is past the deadline day, so arriving on the deadline day still
            // counts.
            bool late = FefDoom.Today > FefRep.I(f[2]);
            string saved = late ? null : arrived;
            // The other realm always falls; when late, the realm reached falls too.
            string fell = arrived == f[0] ? f[1] : f[0];
            // Clearing the flag makes later arrivals read "0" and return early in OnArrive.
            FefRealmPlus.Send("set|_campaign|" + Flag + "|0");
            if (saved != null) FefRealmPlus.Send("set|" + saved + "|saved|1");
            FefRealmPlus.Send("set|" + fell + "|fell|1");
            FefRebuild.MarkFell(fell);
            if (late) { FefRealmPlus.Send("set|" + arrived + "|fell|1"); FefRebuild.MarkFell(arrived); }
            string sv = saved != null ? FefRealmPlus.RealmName(saved) : null;
            string fl = FefRealmPlus.RealmName(fell);
            Last = late ? "Too late: " + FefRealmPlus.RealmName(arrived) + " and " + fl + " both fell" : "saved " + sv + "; " + fl + " fell";
            FefRep.Send("choice|" + Last);
            // The banner is skipped while the self-test runs.
            if (!FairySelfTest.Running) FefLegendaryHud.Banner(late ? "Too late" : "In time",
                late ? "Smoke rises from both." : sv + " is saved. " + fl + " burns on the horizon.");
            return Last;
        }

        // resident dialogue: those saved / those who lost home
        public static string Line(FefRealmNpc n, System.Random rng)
        {
            // Speaks on one call in three; the realm is found from the speaker's position.
            if (n == null || n.Realm == null || rng.Next(3) != 0) return null;
            string key = FefRealm.Instances.Values.FirstOrDefault(i => i.Contains(n.transform.position, 1.15f))?.Key;
            if (key == null) return null;
            // Saved realms are thanked first; a fallen realm not yet rebuilt is bitter, and a
            // rebuilt one grumbles half the time.
            if (FefRealmPlus.Has(key, "saved")) return "You came when we called. We won't forget it.";
            if (Fell(key)) return "Where were you when they came? Half the town is ash.";
            if (FefRealmPlus.Has(key, "fell") && rng.Next(2) == 0) return "We've rebuilt. No thanks to you.";
            return null;
        }
        /// <summary>
        /// A realm counts as fallen only until FefRebuild reports it rebuilt.
        /// </summary>
        public static bool Fell(string realm) => FefRealmPlus.Has(realm, "fell") && !FefRebuild.Rebuilt(realm);
    }

    // ===================== E — two-door acts: flags route the next step =====================
    // A chapter whose realm carries an "if" condition that no longer holds is skipped; conditions are
    // matched against the recorded story choices.
    public static class FefBranch
    {
        /// <summary>
        /// Title of the chapter most recently skipped.
        /// </summary>
        public static string LastSkipped = "";

        // "flag" holds if any recorded story choice contains it; "not flag" is the inverse
        public static bool Holds(string cond)
        {
            // An empty condition holds; for "not spared", the test becomes whether no choice
            // contains "spared", case-insensitively, so "spared the jarl" makes it false.
            cond = (cond ?? "").Trim(); if (cond.Length == 0) return true;
            bool neg = cond.StartsWith("not ", System.StringComparison.OrdinalIgnoreCase);
            if (neg) cond = cond.Substring(4).Trim();
            bool has = FefStory.Choices().Any(x => x.IndexOf(cond, System.StringComparison.OrdinalIgnoreCase) >= 0);
            return neg ? !has : has;
        }

        // skip chapters whose condition no longer holds, then open the next one and announce it
        public static void SkipFailed(RCampaign c)
        {
            if (c == null) return;
            bool skipped = false;
            // The loop never reaches the last index, and it stops at the first chapter with no
            // condition or one that holds.
            while (c.Current < c.Chapters.Count - 1) // the final chapter is the ending - never skipped
            {
                RChapter ch = c.Chapters[c.Current];
                string cond = FefRealmPlus.Get(ch.Realm, "if");
                if (string.IsNullOrEmpty(cond) || Holds(cond)) break;
                // The skipped chapter counts as done and its realm gets a "skipped" flag.
                ch.Done = true; FefRealmPlus.SetFlag(ch.Realm, "skipped", "1");
                LastSkipped = ch.Title; FefCampaign.Log("CAMPAIGN", new[] { ch.Title + " is skipped (" + cond + " - not this time)." });
                c.Current++; skipped = true;
            }
            // When nothing was skipped the current chapter is unchanged, so nothing is opened or
            // announced.
            if (!skipped) return;
            RChapter nx = c.Chapters[c.Current];
            // The next chapter's realm is unlocked and its journal opened, and FefRealmPlus.Dirty
            // is called after the flag changes.
            FefRealmPlus.SetFlag(nx.Realm, "unlocked", "1");
            FefSubQuests.JournalOpen(c, c.Current);
            FefCampaign.Log("CAMPAIGN", new[] { "Next: " + nx.Title + " - " + nx.Goal });
            if (!FairySelfTest.Running) FefDm.Announce(nx.Title + " - " + nx.Goal);
            FefRealmPlus.Dirty();
        }
    }
}
