/*
 * Hooks character progression into the player's lifecycle through Harmony patches. Load runs a
 * one-time per-character bootstrap and clears the session counters. Update, for the local player
 * only, runs the per-frame tick: journal, flight-time accumulation, identity replication,
 * first-run prompts, and the Adventurer's Log key. Save first writes any pending flight time into
 * character data. Deaths credit the killer's own client, directly or through a routed RPC. The
 * remaining patches apply background and deity bonuses to food totals, carry weight, healing,
 * outgoing damage and blocked damage.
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
    /// Adventurer system glue: keybind, per-character state bootstrap, level journal,
    /// flight time and first-run prompts. Everything lives in the character data.
    /// </summary>
    public static class FairyProgression
    {
        /// <summary>
        /// Null until Init runs; Tick and the Update patch both check for null before reading it.
        /// </summary>
        public static ConfigEntry<KeyboardShortcut> LogKey;

        public static void Init(ConfigFile cfg)
        {
            LogKey = FefHotkeys.Bind(cfg, "AdventurersLog", new KeyboardShortcut(KeyCode.K),
                "Open the Adventurer's Log: journal, titles, background, deity, multiclass, bounties and settings.",
                "FairyCharacterSheet.AdventurersLogKey");
            // Only sets the default for characters that have not been bootstrapped yet; OnLoad
            // reads it once per character, behind the fef_v107 marker.
            FairyBeginnerMode.DefaultForNewCharacters = cfg.Bind("1 Interface", "BeginnerModeForNewCharacters",
                true, "New characters start in beginner mode: a few spells at first, more with each level. Switch it off per character in the Adventurer's Log.");
        }

        /// <summary>
        /// -1 means no level has been seen this session, so the first Tick records the level
        /// without logging a level-up.
        /// </summary>
        private static int s_lastLevel = -1;

        public static void OnLoad(Player p)
        {
            if (p == null) return;
            // The fef_v107 marker makes this bootstrap run once per character; later loads skip
            // it.
            if (CD.Get(p, "fef_v107", null) == null)
            {
                // A character counts as fresh only at level 1 or below, with no class and at most
                // three custom-data entries. For example, a level 5 character gets beginner mode
                // off whatever the config says.
                bool fresh = PlayerLevel.Level(p) <= 1 && string.IsNullOrEmpty(PlayerClass.Get(p))
                             && (p.m_customData == null || p.m_customData.Count <= 3);
                FairyBeginnerMode.Set(p, fresh && FairyBeginnerMode.DefaultForNewCharacters.Value);
                CD.Set(p, "fef_v107", "1");
            }
            // Hands each stored identity value to CD.Mirror at load, before the throttled
            // MirrorIdentity first runs from Tick.
            CD.Mirror(p, "fef_background", CD.Get(p, "fef_background", ""));
            CD.Mirror(p, "fef_multiclass", CD.Get(p, "fef_multiclass", ""));
            CD.Mirror(p, "fef_deity", CD.Get(p, "fef_deity", ""));
        }

        /// <summary>
        /// Earliest Time.time at which the next unforced mirror may run.
        /// </summary>
        private static float s_nextIdentityMirror;

        /// <summary>Replicate the character's FEF identity to its ZDO so remote players see it.</summary>
        public static void MirrorIdentity(Player p, bool force = false)
        {
            // force skips the two-second throttle but not the ownership checks below.
            if (p == null || (!force && Time.time < s_nextIdentityMirror)) return;
            // Only the owning client writes the ZDO. The throttle is advanced after this check, so
            // calls on non-owners don't use up the slot.
            if (p.m_nview == null || !p.m_nview.IsValid() || !p.m_nview.IsOwner()) return;
            s_nextIdentityMirror = Time.time + 2f;
            var z = p.m_nview.GetZDO();
            Race.Mirror(p);
            string race = Race.Get(p) ?? "";
            // The value is written only when it differs from what the ZDO already holds.
            if (z.GetString(FairyRaceLooks.ZdoRaceKey, "") != race)
                z.Set(FairyRaceLooks.ZdoRaceKey, race);
            PlayerClass.Mirror(p);
            string sub = Subclass.GetStored(p) ?? "";
            int subHash = "fairyrace.subclass".GetStableHashCode();
            if (z.GetString(subHash, "") != sub)
                z.Set(subHash, sub);
            // Mirrors boss credit once per entry in BossLevelTable.All.
            foreach (var e in BossLevelTable.All)
                BossCredit.Mirror(p, e.Key);
            CD.Mirror(p, "fef_background", CD.Get(p, "fef_background", ""));
            CD.Mirror(p, "fef_multiclass", CD.Get(p, "fef_multiclass", ""));
            CD.Mirror(p, "fef_bonus_level", CD.Get(p, "fef_bonus_level", ""));
            CD.Mirror(p, "fef_bonus_feats", CD.Get(p, "fef_bonus_feats", ""));
            CD.Mirror(p, "fef_tome_feats", CD.Get(p, "fef_tome_feats", ""));
        }

        /// <summary>
        /// Seconds of active flight counted this session but not yet added to the stored
        /// fef_flytime total.
        /// </summary>
        private static float s_flyAcc;

        /// <summary>
        /// Adds the pending seconds to the stored float and zeroes the accumulator. For example, a
        /// stored 100 plus a pending 5.02 gives 105.02. Tick calls it once at least 5 seconds are
        /// pending, and the Save prefix calls it before writing.
        /// </summary>
        public static void FlushFlyTime(Player p)
        {
            if (p == null || s_flyAcc <= 0f) return;
            CD.SetFloat(p, "fef_flytime", CD.GetFloat(p, "fef_flytime") + s_flyAcc);
            s_flyAcc = 0f;
        }

        /// <summary>
        /// Session-only flags: each prompt shows at most once until ResetSession.
        /// </summary>
        private static bool s_promptedBackground, s_promptedRace;

        /// <summary>
        /// Called every frame for the local player only, from the Update postfix.
        /// </summary>
        public static void Tick(Player p)
        {
            FairyTitles.Tick(p);
            FairyFeatReminder.Tick(p);
            FefSpellPrep.Tick(p);
            // A class just picked (or a save from before the ledger) gets its ledger: the levels so far count as assigned.
            FefClassLedger.Migrate(p);
            MirrorIdentity(p, false);
            int lvl = PlayerLevel.Level(p);
            // One entry per rise, naming the new level. A jump from 3 to 5 in one frame logs only
            // "Reached level 5".
            if (s_lastLevel >= 0 && lvl > s_lastLevel) FairyJournal.Log(p, "Reached level " + lvl);
            s_lastLevel = lvl;

            var f = p.GetComponent<FairyFlight>();
            // Frame time is counted only while the flight component exists and is Active.
            if (f != null && f.Active) s_flyAcc += Time.deltaTime;
            if (s_flyAcc >= 5f) FlushFlyTime(p);

            bool raceSet = ChoiceLock.RaceLocked(p);
            // Waits 12 seconds after the level loads, and skips while dead or during a self-test.
            // The flag is set before the message, so it shows once per session.
            if (!s_promptedRace && !raceSet && !p.IsDead() && Time.timeSinceLevelLoad > 12f && !FairySelfTest.Running)
            {
                s_promptedRace = true;
                // Falls back to "L" when the sheet key is not bound.
                string key = FairyRacePlugin.CharacterSheetKey != null ? FairyKeybinds.Describe(FairyRacePlugin.CharacterSheetKey) : "L";
                p.Message(MessageHud.MessageType.Center, FefLoc.L("Fifth Edition Fantasy: press " + key + " to open your character sheet\nand pick your race and class (the first pick is free)."));
            }
            // The background nudge waits until the race is locked and 20 seconds have passed. The
            // fef_bg_nudged flag in character data also stops it on later sessions.
            if (!s_promptedBackground && raceSet && FairyBackgrounds.Get(p) == null && !p.IsDead() && Time.timeSinceLevelLoad > 20f && !FairySelfTest.Running
                && CD.Get(p, "fef_bg_nudged", "") != "1")
            {
                s_promptedBackground = true;                    // one nudge per session at most
                CD.Set(p, "fef_bg_nudged", "1");                // and once per character, ever
                // Shows only the main key, not any modifiers; falls back to "K" before Init.
                string key = LogKey != null ? LogKey.Value.MainKey.ToString() : "K";
                p.Message(MessageHud.MessageType.Center, FefLoc.L("New: pick a background for a small permanent bonus.\nPress " + key + " for your Adventurer's Log."));
            }
        }

        /// <summary>
        /// Called from the Load postfix after OnLoad, so a newly loaded character starts with no
        /// level baseline, no pending flight time and both prompts re-armed.
        /// </summary>
        public static void ResetSession()
        {
            s_lastLevel = -1;
            s_promptedBackground = false;
            s_promptedRace = false;
            s_flyAcc = 0f;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Load))]
    public static class FairyProgression_Load_Patch
    {
        private static void Postfix(Player __instance)
        {
            // OnLoad runs before ResetSession.
            FairyProgression.OnLoad(__instance);
            FairyProgression.ResetSession();
        }
    }

    [HarmonyPatch(typeof(Player), "Update")]
    public static class FairyProgression_Tick_Patch
    {
        private static void Postfix(Player __instance)
        {
            // Remote player instances also run Update, so they are filtered out here.
            if (__instance != Player.m_localPlayer) return;
            FairyProgression.Tick(__instance);

            // Adventurer's Log keybind. Suppressed while a search field, chat, console,
            // text input, menu or inspect window holds focus.
            if (FairyProgression.LogKey == null || FairyProgression.LogKey.Value.MainKey == KeyCode.None) return;
            if (FefKeys.Down(FairyProgression.LogKey.Value.MainKey)
                && !FairyBagOfHolding.SearchFocused && !Chat.instance.HasFocus()
                && !Console.IsVisible() && !TextInput.IsVisible() && !Menu.IsVisible() && !FairyInspect.IsOpen)
            {
                // Hovering an inspectable target opens its readout; otherwise the key
                // opens and closes the Adventurer's Log.
                if (FairyAdventurersLog.IsOpen || !FairyInspect.TryOpenForHover())
                    FairyAdventurersLog.KeyToggle();
            }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Save))]
    public static class FairyProgression_Save_Patch
    {
        private static void Prefix(Player __instance)
        {
            // As a prefix, this puts the pending flight time into character data before the
            // original Save writes it.
            if (__instance == Player.m_localPlayer) FairyProgression.FlushFlyTime(__instance);
        }
    }

    /// <summary>Counts casts made through CastByAbility for the local player, but only those
    /// that actually spent a resource.</summary>
    [HarmonyPatch(typeof(FairyTraits), nameof(FairyTraits.CastByAbility))]
    public static class FairyProgression_CastCount_Patch
    {
        /// <summary>Clears the spent flag; TrySpend and TryStartCantripCooldown set it again
        /// when they succeed during the cast.</summary>
        private static void Prefix(FairyTraits __instance)
        {
            // Prefix and postfix bracket one cast, so the flag reflects only spends made during
            // that cast.
            __instance.LastCastSpent = false;
        }

        private static void Postfix(FairyTraits __instance)
        {
            var p = __instance.GetComponent<Player>();
            // Adds one per cast even if several spends succeeded inside it.
            if (p == Player.m_localPlayer && __instance.LastCastSpent) CD.Add(p, "fef_casts", 1);
        }
    }

    [HarmonyPatch]
    public static class FairyCastSpent_Patch
    {
        /// <summary>
        /// Points the single postfix below at both spending methods.
        /// </summary>
        static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(FairyTraits), nameof(FairyTraits.TrySpend));
            yield return AccessTools.Method(typeof(FairyTraits), nameof(FairyTraits.TryStartCantripCooldown));
        }

        private static void Postfix(FairyTraits __instance, bool __result)
        {
            // Only sets the flag, never clears it, so a failed later call in the same cast doesn't
            // undo an earlier success.
            if (__result) __instance.LastCastSpent = true;
        }
    }

    /// <summary>Kill credit: the killer's client counts the kill, bounties, bestiary and boss
    /// journal entries; remote killers are credited through a routed RPC.</summary>
    public static class FairyKillCredit
    {
        private const string RpcName = "FEF_Kill";

        public static void Register()
        {
            // A no-op when no routed RPC instance exists; the Game.Start postfix calls it.
            if (ZRoutedRpc.instance == null) return;
            // Catching ArgumentException lets repeated Game.Start calls register without throwing.
            try { ZRoutedRpc.instance.Register<string, bool, string>(RpcName, OnRemoteKill); }
            catch (ArgumentException) { /* already registered */ }
        }

        /// <summary>Call from Character.OnDeath prefix.</summary>
        public static void OnDeath(Character victim)
        {
            // Player deaths are ignored. XP is handled before the killer lookup, so it runs even
            // when no player landed the last hit, and its exceptions are logged rather than
            // thrown.
            if (victim == null || victim.IsPlayer()) return;
            try { FefXp.OnDeath(victim); } catch (Exception e) { Jotunn.Logger.LogWarning("xp: " + e.Message); }
            // The killer comes from the victim's last hit; non-player attackers give null and no
            // credit.
            var killer = victim.m_lastHit?.GetAttacker() as Player;
            if (killer == null) return;
            string prefab = PrefabNames.Of(victim.gameObject);
            bool boss = victim.IsBoss();
            if (killer == Player.m_localPlayer)
            {
                Credit(killer, prefab, boss, victim.m_name);
                return;
            }
            // A remote killer is reached through its ZDO owner, which is that player's client. A
            // null victim name is sent as "".
            var z = killer.m_nview != null && killer.m_nview.IsValid() ? killer.m_nview.GetZDO() : null;
            if (z == null || ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(z.GetOwner(), RpcName, prefab, boss, victim.m_name ?? "");
        }

        private static void OnRemoteKill(long sender, string prefab, bool boss, string nameToken)
        {
            // Runs on the killer's client and credits whoever is local there.
            var p = Player.m_localPlayer;
            if (p != null) Credit(p, prefab, boss, nameToken);
        }

        private static void Credit(Player p, string prefab, bool boss, string nameToken)
        {
            // Every credited kill counts once toward the kill total, bounties and the bestiary.
            // Only mimics and bosses get the extra counter or journal entry.
            CD.Add(p, "fef_kills", 1);
            FairyBounties.OnKill(p, prefab);
            if (prefab == "FEF_Mimic") CD.Add(p, "fef_mimics", 1);
            FefBestiary.OnKill(p, prefab);
            // The name token is localized on the crediting client.
            if (boss) FairyJournal.Log(p, "Defeated " + Localization.instance.Localize(nameToken ?? ""));
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
    public static class FairyProgression_Kill_Patch
    {
        /// <summary>
        /// As a prefix, this reads the victim's state before the original OnDeath runs.
        /// </summary>
        private static void Prefix(Character __instance)
        {
            FairyKillCredit.OnDeath(__instance);
        }
    }

    [HarmonyPatch(typeof(Game), "Start")]
    public static class FairyKillCredit_Register_Patch
    {
        private static void Postfix()
        {
            FairyKillCredit.Register();
            // Registers both RPC handlers once the game starts.
            FefXp.Register();
        }
    }

    /// <summary>Earned titles shown on the character's hover name.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.GetHoverName))]
    public static class FairyTitles_HoverName_Patch
    {
        private static void Postfix(Player __instance, ref string __result)
        {
            string t = FairyTitles.DisplayFor(__instance);
            // Appends the localized title after a space; the name is unchanged when there is no
            // title.
            if (!string.IsNullOrEmpty(t)) __result = __result + FefLoc.L(" " + t);
        }
    }

    // ---- Background conditional bonuses -------------------------------------

    /// <summary>Folk Hero: +15 max HP, applied on every food recompute.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.GetTotalFoodValue))]
    public static class FairyBackground_MaxHealth_Patch
    {
        /// <summary>
        /// The postfix adds to the out hp value each time the totals are computed, so the bonus is
        /// part of every result.
        /// </summary>
        private static void Postfix(Player __instance, ref float hp)
        {
            if (__instance == null) return;
            var p = __instance;
            if (FairyBackgrounds.Is(p, "FolkHero")) hp += 15f;
        }
    }

    /// <summary>Sage: +20 max Eitr, same hook.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.GetTotalFoodValue))]
    public static class FairyBackground_Eitr_Patch
    {
        /// <summary>
        /// Shares the hook with the Folk Hero patch; each adjusts its own out parameter.
        /// </summary>
        private static void Postfix(Player __instance, ref float eitr)
        {
            if (FairyBackgrounds.Is(__instance, "Sage")) eitr += 20f;
        }
    }

    /// <summary>Outlander: +50 carry weight, applied wherever the carry weight is read.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.GetMaxCarryWeight))]
    public static class FairyBackground_Carry_Patch
    {
        private static void Postfix(Player __instance, ref float __result)
        {
            // Adds to the returned value, so every caller of GetMaxCarryWeight sees the bonus.
            if (FairyBackgrounds.Is(__instance, "Outlander")) __result += 50f;
        }
    }

    /// <summary>Acolyte: healing you receive is 20% stronger; Freyja adds more.</summary>
    [HarmonyPatch(typeof(Character), nameof(Character.Heal))]
    public static class FairyBackground_Heal_Patch
    {
        /// <summary>
        /// Scales the heal amount before the original applies it. Non-players and zero or negative
        /// amounts are untouched. For example, Acolyte with Freyja strength 1 gives 1.35, so a 40
        /// HP heal becomes 54.
        /// </summary>
        private static void Prefix(Character __instance, ref float hp)
        {
            if (!(__instance is Player p) || hp <= 0f) return;
            float m = 1f;
            if (FairyBackgrounds.Is(p, "Acolyte")) m += 0.2f;
            m += 0.15f * FairyDeities.Strength(p, "Freyja");
            hp *= m;
        }
    }

    /// <summary>Soldier: +10% damage with martial weapons (blunt/slash/pierce/fist).</summary>
    [HarmonyPatch(typeof(Character), nameof(Character.Damage), new[] { typeof(HitData) })]
    public static class FairyProgression_OutgoingDamage_Patch
    {
        // Low priority makes this prefix run after normal-priority prefixes on Damage.
        [HarmonyPriority(Priority.Low)]
        private static void Prefix(Character __instance, HitData hit)
        {
            var p = Player.m_localPlayer;
            // Only hits the local player lands on something other than itself.
            if (p == null || hit == null || __instance == p || hit.GetAttacker() != p) return;
            bool martial = hit.m_skill == Skills.SkillType.Axes || hit.m_skill == Skills.SkillType.Swords
                        || hit.m_skill == Skills.SkillType.Clubs || hit.m_skill == Skills.SkillType.Polearms
                        || hit.m_skill == Skills.SkillType.Spears || hit.m_skill == Skills.SkillType.Knives
                        || hit.m_skill == Skills.SkillType.Unarmed;

            // Skyfolk and Owlkin unarmed hits gain slash damage that scales with level
            if (hit.m_skill == Skills.SkillType.Unarmed && (Race.Get(p) == "Skyfolk" || Race.Get(p) == "Owlkin"))
                hit.m_damage.m_slash += 8f * SubclassMechanics.LevelScale(p);

            // The Skyfolk and Owlkin slash bonus is added before the multiplier, so the multiplier
            // scales it too. For example, Soldier plus Tyr strength 1 on a martial hit gives m =
            // 1.18.
            float m = 1f;
            if (martial && FairyBackgrounds.Is(p, "Soldier")) m += 0.1f;
            if (martial) m += 0.08f * FairyDeities.Strength(p, "Tyr");
            // Modify scales all damage types of the hit; it is skipped when nothing changed.
            if (m != 1f) hit.m_damage.Modify(m);

            // Odin: spell spirit/lightning +10%; Thor: lightning and blunt +10%
            float odin = FairyDeities.Strength(p, "Odin");
            float thor = FairyDeities.Strength(p, "Thor");
            // Odin applies to elemental, blood and skill-less hits only.
            if (hit.m_skill == Skills.SkillType.ElementalMagic || hit.m_skill == Skills.SkillType.BloodMagic
                || hit.m_skill == Skills.SkillType.None)
            {
                hit.m_damage.m_spirit    *= 1f + 0.1f * odin;
                hit.m_damage.m_lightning *= 1f + 0.1f * odin;
            }
            // Thor applies to every hit and multiplies on top of Odin. For example, an elemental
            // hit with both at strength 1 gets lightning × 1.1 × 1.1 = 1.21.
            hit.m_damage.m_lightning *= 1f + 0.1f * thor;
            hit.m_damage.m_blunt     *= 1f + 0.1f * thor;
        }
    }

    /// <summary>Tyr: +10% damage reduction while blocking, applied where the damage lands.</summary>
    [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
    public static class FairyDeity_Tyr_Block_Patch
    {
        /// <summary>
        /// RPC_Damage runs on the client receiving the damage. Only the local player while blocking
        /// qualifies; Tyr strength 1 scales all incoming damage types by 0.9.
        /// </summary>
        private static void Prefix(Character __instance, HitData hit)
        {
            var p = __instance as Player;
            if (p == null || p != Player.m_localPlayer || hit == null || !p.IsBlocking()) return;
            float s = FairyDeities.Strength(p, "Tyr");
            if (s > 0f) hit.m_damage.Modify(1f - 0.1f * s);
        }
    }
}
