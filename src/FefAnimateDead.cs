/*
 * Raises and manages summoned helpers: Animate Dead undead with a per-caster cap, a single Forge
 * Defender bodyguard, a timed gather-up before Conjure spells take effect, the HUD bar for that
 * gather-up, and summon list and dismiss commands. Creatures come from FefSummons.Spawn and are
 * styled through FefSummonUpkeep, which stores health multipliers and look ids on each creature's
 * ZDO. Defender rebuild time and repair count live as strings in the player's m_customData, so a
 * long rest can clear them. A Harmony postfix on Player.Update drives both the conjure timer and
 * the defender upkeep for the local player only. A conjure call keeps its state in static fields,
 * so only one call is under way at a time.
 */
using System;
using Jotunn;
using Jotunn.Utils;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Animate Dead: raise undead servants.
    ///  • Cast -> Skeleton.
    ///  • Zombie -> FEF_Zombie if registered, else Draugr.
    ///  • Necromancy (level 6) -> +1 servant per cast, +2 to the cap, 1.3x health and thrall looks.
    ///  • Upcast -> +2 servants per cast and +2 to the cap each; base cap 4 + 2×upcast.
    /// </summary>
    public static class FefAnimateDead
    {
        /// <summary>
        /// Subclass id checked by Thralls. Thralls also requires level 6.
        /// </summary>
        public const string NecromancyId = "Necromancy";

        /// <summary>Necromancy subclass at level 6 or above.</summary>
        public static bool Thralls(Player p)
            => Subclass.Is(p, NecromancyId) && PlayerLevel.Level(p) >= 6;

        /// <summary>
        /// Negative upcast counts as 0. Example: upcast 2 with thralls gives 1 + 4 + 1 = 6 servants
        /// per cast.
        /// </summary>
        public static int PerCast(int upcast, bool thralls)  => 1 + 2 * Mathf.Max(0, upcast) + (thralls ? 1 : 0);
        /// <summary>
        /// Example: upcast 2 with thralls gives 4 + 4 + 2 = 10. For the same inputs the cap exceeds
        /// PerCast by 3, or by 4 with thralls, so one cast alone never overflows it.
        /// </summary>
        public static int Cap(int upcast, bool thralls)      => 4 + 2 * Mathf.Max(0, upcast) + (thralls ? 2 : 0);

        /// <summary>The caster's Animate Dead servants.</summary>
        public static List<Character> Servants(Player p)
            => FefSummons.Mine(p, "bound").Where(c => FefSummons.SpellOf(c) == FairyAbility.AnimateDead).ToList();

        /// <summary>
        /// Falls back to Draugr when there is no scene yet or FEF_Zombie is not registered.
        /// </summary>
        private static string ZombiePrefab()
            => (ZNetScene.instance != null && ZNetScene.instance.GetPrefab("FEF_Zombie") != null) ? "FEF_Zombie" : "Draugr";

        /// <summary>Raise servants (Skeleton, or Zombie when requested), applying Necromancy if the caster has it.</summary>
        public static List<Character> Raise(Player p, int upcast, bool zombie, float seconds)
        {
            // Computed once so the spawn count, health, looks and cap all agree for this cast.
            bool thralls = Thralls(p);
            string prefab = zombie ? ZombiePrefab() : "Skeleton";
            // Spawned under kind "bound" and tagged AnimateDead, which is how Servants finds them
            // again for the cap check.
            List<Character> made = FefSummons.Spawn(p, prefab,
                PerCast(upcast, thralls), "bound", FairyAbility.AnimateDead, seconds, thralls ? 1.3f : 1f);
            foreach (var c in made)
            {
                if (thralls)
                {
                    // SetHealthMult claims ownership, stores the multiplier on the ZDO and fills
                    // the servant to its new max health.
                    FefSummonUpkeep.SetHealthMult(c, 1.3f);                                   // thralls have 1.3x health
                    FefSummonUpkeep.SetLook(c, zombie ? "thrall_zombie" : "thrall_skeleton");
                }
                else if (zombie && prefab == "Draugr")
                {
                    // A plain Draugr gets the zombie look. Non-thrall FEF_Zombie servants keep
                    // their prefab look.
                    FefSummonUpkeep.SetLook(c, "zombie");  // no FEF_Zombie registered
                }
            }

            // Cap uses the same thralls flag as the spawn, so a Necromancer's cap rises by exactly
            // the extra room it needs.
            int cap = Cap(upcast, thralls);
            var all = Servants(p);
            // Older servants are sorted by their UntilKey expiry, earliest first. One with no
            // expiry stored reads 0 and sorts first. Servants raised in this cast are never
            // candidates for removal.
            var fresh = all.Where(c => !made.Contains(c)).OrderBy(c => c.m_nview.GetZDO().GetLong(FefSummons.UntilKey, 0L)).ToList();
            // Example: cap 4, four older servants and one new one gives excess (4 + 1) - 4 = 1, so
            // the servant that expires soonest vanishes.
            int excess = (fresh.Count + made.Count) - cap;
            for (int i = 0; i < excess && i < fresh.Count; i++) FefSummons.Remove(fresh[i], vanish: true);
            // Only the local player gets the message. Removal happens for any caster.
            if (excess > 0 && p == Player.m_localPlayer)
                p.Message(MessageHud.MessageType.TopLeft, FefLoc.L("You can't hold more than " + cap + " undead - the oldest crumble to dust."));
            return made;
        }
    }

    /// <summary>
    /// Forge Defender (Forge Warden subclass): one animated bodyguard built from the first available prefab.
    /// X builds it, or opens its commands (stay/follow, repair, dismiss).
    /// Destroyed -> rebuild after a long rest or after a wait.
    /// </summary>
    public static class FefForgeDefender
    {
        /// <summary>
        /// Kind is both the summon kind used to find the defender and the look id in
        /// FefSummonUpkeep.Looks.
        /// </summary>
        public const string SubclassId = "ForgeWarden";
        public const string Kind = "defender";
        /// <summary>
        /// Measured in FefSummons.Now units. OnKey divides by 75 to report in-game hours, so 600
        /// shows as 8 hours.
        /// </summary>
        public const float RebuildSeconds = 600f;
        public const int RepairsPerRest = 3;

        /// <summary>
        /// ZDO key for the build time. Tick keeps the defender with the latest value.
        /// </summary>
        private static readonly int BornKey = "fef_fd_born".GetStableHashCode();
        /// <summary>
        /// Player custom-data keys. Values are strings: an absolute ready time and a used-repair
        /// count.
        /// </summary>
        private const string RebuildKey = "fef_fd_rebuild";
        private const string RepairsKey = "fef_fd_repairs";
        /// <summary>
        /// Tried in order, and Build uses the first one registered in ZNetScene.
        /// </summary>
        public static readonly string[] Prefabs = { "Dverger", "Greydwarf_Elite", "Skeleton" };
        /// <summary>
        /// Defenders whose m_onDeath handler is already attached, so one death never marks the
        /// rebuild twice.
        /// </summary>
        private static readonly HashSet<Character> s_hooked = new HashSet<Character>();
        /// <summary>
        /// Time.time before which Tick does nothing.
        /// </summary>
        private static float s_next;

        public static bool Is(Player p) => Subclass.Is(p, SubclassId);
        public static Character Defender(Player p) => FefSummons.Mine(p, Kind).FirstOrDefault();

        /// <summary>Health multiplier: +10% per level.</summary>
        public static float HealthMult(Player p) => 1f + 0.1f * PlayerLevel.Level(p);

        /// <summary>Damage multiplier: +5% per point of proficiency bonus, x1.25 from level 15.</summary>
        public static float Power(Player p)
        {
            // Example: proficiency bonus 3 gives 1.15. At level Phb(15) or above that becomes 1.15
            // × 1.25 = 1.4375.
            float power = 1f + 0.05f * FifthEd.ProficiencyBonus(p);
            if (PlayerLevel.Level(p) >= PlayerLevel.Phb(15)) power *= 1.25f; // capstone

            return power;
        }

        /// <summary>
        /// Null when there is no player, no custom data, or no such key.
        /// </summary>
        private static string Get(Player p, string key)
            => p?.m_customData != null && p.m_customData.TryGetValue(key, out var s) ? s : null;

        /// <summary>
        /// Missing or unparsable values read as 0, which WaitingToRebuild treats as ready.
        /// </summary>
        private static double RebuildAt(Player p)
            => double.TryParse(Get(p, RebuildKey), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var t) ? t : 0;

        public static int RepairsUsed(Player p) => int.TryParse(Get(p, RepairsKey), out var n) ? n : 0;

        public static void MarkDestroyed(Player p)
        {
            if (p?.m_customData == null) return;
            // Stores the absolute time when rebuilding is allowed, written in invariant culture to
            // match RebuildAt's parse.
            p.m_customData[RebuildKey] = (FefSummons.Now() + RebuildSeconds).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        public static bool WaitingToRebuild(Player p) => RebuildAt(p) > FefSummons.Now();

        /// <summary>Long rest: rebuild wait and repair count reset.</summary>
        public static void OnLongRest(Player p)
        {
            // Removing the keys makes RebuildAt and RepairsUsed read 0, so both reset at once.
            p?.m_customData?.Remove(RebuildKey);
            p?.m_customData?.Remove(RepairsKey);
        }

        /// <summary>
        /// With a live defender X opens its menu. Without one it either reports the wait or builds
        /// at once.
        /// </summary>
        public static void OnKey(Player p)
        {
            if (p == null || !Is(p)) return;
            var c = Defender(p);
            if (c != null) { OpenCommands(p, c); return; }
            double left = RebuildAt(p) - FefSummons.Now();
            // Example: 120 units left gives ceil(1.6) = 2 in-game hours.
            if (left > 0) p.Message(MessageHud.MessageType.Center, FefLoc.L("Your defender lies in pieces. You can build a new one after a long rest, or in " + Mathf.CeilToInt((float)left / 75f) + " in-game hour(s)."));
            else Build(p);
        }

        public static Character Build(Player p)
        {
            string prefab = Prefabs.FirstOrDefault(n => ZNetScene.instance != null && ZNetScene.instance.GetPrefab(n) != null);
            // Exactly one creature, with no spell tag, and Power passed as the last argument.
            var made = prefab != null ? FefSummons.Spawn(p, prefab, 1, Kind, null, 0f, Power(p)) : null;
            var c = made?.FirstOrDefault();
            // Fails when no listed prefab is registered or the spawn returned nothing. The rebuild
            // wait is left untouched.
            if (c == null) { p.Message(MessageHud.MessageType.Center, FefLoc.L("Your parts won't come together.")); return null; }

            // Stamps the build time so Tick can tell this defender from any older duplicates.
            c.m_nview.GetZDO().Set(BornKey, (long)FefSummons.Now());
            FefSummonUpkeep.SetLook(c, Kind);
            FefSummonUpkeep.SetHealthMult(c, HealthMult(p));
            // A build ends any pending rebuild wait.
            p.m_customData?.Remove(RebuildKey);
            HookDeath(c);
            FefVisuals.Nova(c.GetCenterPoint(), Dmg5.Lightning, 2f);
            p.Message(MessageHud.MessageType.Center, FefLoc.L("Your Forge Defender rises, sparks crackling in its joints!"));
            FairyJournal.Log(p, "Built a Forge Defender");
            return c;
        }

        /// <summary>
        /// Refused for a dead defender or after RepairsPerRest uses. Each use heals 40% of max
        /// health.
        /// </summary>
        public static bool Repair(Player p, Character c)
        {
            if (p == null || c == null || c.IsDead()) return false;
            int used = RepairsUsed(p);
            if (used >= RepairsPerRest) { p.Message(MessageHud.MessageType.Center, FefLoc.L("No repairs left - take a long rest.")); return false; }
            // The count is raised before the heal. Without custom data it is not stored, so the
            // limit does not bind.
            if (p.m_customData != null) p.m_customData[RepairsKey] = (used + 1).ToString();
            c.Heal(c.GetMaxHealth() * 0.4f, true);
            FairySpellFx.Flash(c.GetCenterPoint(), new Color(1f, 0.75f, 0.4f), 3f, 0.6f);
            // Example: with used 0 the message says 3 - 0 - 1 = 2 repairs left.
            p.Message(MessageHud.MessageType.Center, FefLoc.L($"You patch up your defender ({RepairsPerRest - used - 1} repair(s) left)."));
            return true;
        }

        /// <summary>
        /// Does not call MarkDestroyed, so a dismissed defender can be rebuilt straight away.
        /// </summary>
        public static void Dismiss(Player p, Character c)
        {
            if (c == null) return;
            FefSummons.Remove(c, vanish: true);
            if (p != null) p.Message(MessageHud.MessageType.Center, FefLoc.L("Your defender folds itself away. Press X to build it again."));
        }

        private static void OpenCommands(Player p, Character c)
        {
            // The stay state is read when the menu opens. The lambda then flips that captured
            // value.
            bool stay = c.m_nview.GetZDO().GetBool(FefSummons.StayKey, false);
            int rep = Mathf.Max(0, RepairsPerRest - RepairsUsed(p));
            var opts = new List<FefPicker.Option>
            {
                new FefPicker.Option
                {
                    Label = stay ? "Follow me" : "Stay here",
                    Caption = stay ? "(staying)" : "(following)",
                    OnPick = () => { FefSummons.SetStay(c, !stay); p.Message(MessageHud.MessageType.Center, FefLoc.L(stay ? "Your defender follows you." : "Your defender holds this spot.")); },
                },
                new FefPicker.Option
                {
                    Label = "Repair",
                    Caption = rep + " left",
                    Enabled = rep > 0,
                    Note = rep > 0 ? null : "after a long rest",
                    OnPick = () => Repair(p, c),
                },
                new FefPicker.Option { Label = "Dismiss", Caption = "fold it away", OnPick = () => Dismiss(p, c) },
            };
            // Example: Power 1.15 shows "+15% damage".
            FefPicker.Open("Your Forge Defender",
                "Health " + Mathf.CeilToInt(c.GetHealth()) + " / " + Mathf.CeilToInt(c.GetMaxHealth()) +
                ". Its hits deal +" + Mathf.RoundToInt((Power(p) - 1f) * 100f) + "% damage.", opts, null);
        }

        /// <summary>
        /// RemoveWhere drops destroyed creatures, which Unity compares equal to null. Add returns
        /// false when the handler is already attached.
        /// </summary>
        private static void HookDeath(Character c)
        {
            s_hooked.RemoveWhere(x => x == null);
            if (!s_hooked.Add(c)) return;
            // Runs on any client that sees the death, so it checks the owner id against the local
            // player before starting the rebuild wait.
            c.m_onDeath += () =>
            {
                var p = Player.m_localPlayer;
                if (p == null || FefSummons.OwnerOf(c) != p.GetPlayerID()) return;
                MarkDestroyed(p);
                p.Message(MessageHud.MessageType.Center, FefLoc.L("Your Forge Defender is destroyed!"));
            };
        }

        /// <summary>
        /// Throttled to one run every 3 seconds of Time.time.
        /// </summary>
        public static void Tick(Player p)
        {
            if (p == null || Time.time < s_next) return;
            s_next = Time.time + 3f;
            var all = FefSummons.Mine(p, Kind);
            if (all.Count == 0) return;

            // A player who no longer has the subclass loses every defender.
            if (!Is(p))
            {
                foreach (var c in all) FefSummons.Remove(c, vanish: true);
                return;
            }
            // Keeps the newest by build stamp. Any duplicates vanish.
            var keep = all.OrderByDescending(c => c.m_nview.GetZDO().GetLong(BornKey, 0L)).First();
            foreach (var c in all) if (c != keep) FefSummons.Remove(c, vanish: true);

            // Defenders not built through Build in this session get their death hook here.
            HookDeath(keep);
            // Only the ZDO owner writes the multipliers.
            if (!keep.m_nview.IsOwner()) return;   // owner-only: damage values + HP sync
            var z = keep.m_nview.GetZDO();
            float power = Power(p), want = HealthMult(p);
            // Rewritten only when the value drifts from Power or HealthMult, for example after a
            // level-up.
            if (Mathf.Abs(z.GetFloat(FefSummons.PowerKey, 1f) - power) > 0.001f) z.Set(FefSummons.PowerKey, power);
            if (Mathf.Abs(z.GetFloat(FefSummons.HpMultKey, 1f) - want) > 0.001f) z.Set(FefSummons.HpMultKey, want);
        }
    }

    /// <summary>
    /// Cast time for the three Conjure spells: the spell is chosen first, then the fairy gathers itself
    /// over Conjure Cast Seconds (config "2 House Rules", 0 = at once) before the summon arrives.
    /// Getting hurt, attacking or going down breaks the call off and nothing is spent.
    /// </summary>
    public static class FefConjureCast
    {
        /// <summary>
        /// Bound in Init. Begin falls back to 4 seconds when Init has not run.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<float> Seconds;

        /// <summary>
        /// Non-null while a call is gathering. Active is defined by this field alone.
        /// </summary>
        private static Action s_done;
        private static FairyAbility s_spell;
        private static string s_what;
        private static float s_start;
        private static float s_end;
        /// <summary>
        /// Highest health seen during the call. A drop below it breaks the call.
        /// </summary>
        private static float s_health;

        public static void Init(BepInEx.Configuration.ConfigFile cfg)
        {
            // Restricted to 0 through 60 seconds with a default of 4.
            Seconds = cfg.Bind("2 House Rules", "ConjureCastSeconds", 4f, FairyRacePlugin.AdminOnly(
                "How long Conjure Animals, Conjure Minor Elementals and Conjure Elemental take to call once you've picked what answers (5e: 1 minute). Getting hurt, attacking or going down breaks the call off and the spell slot isn't spent. 0 = at once.",
                new BepInEx.Configuration.AcceptableValueRange<float>(0f, 60f)));
        }

        public static bool Active => s_done != null;

        /// <summary>The spell being called, or null while no call is under way.</summary>
        public static FairyAbility? Current => Active ? s_spell : (FairyAbility?)null;

        /// <summary>0..1 of the way through the current call (for the HUD bar).</summary>
        public static float Progress => Active ? Mathf.Clamp01((Time.time - s_start) / Mathf.Max(0.01f, s_end - s_start)) : 0f;
        /// <summary>
        /// Seconds left until Tick fires the call, never negative.
        /// </summary>
        public static float Remaining => Active ? Mathf.Max(0f, s_end - Time.time) : 0f;

        /// <summary>Returns false if no cast time is wanted (off, not the local player, or nothing to do) - callers then cast at once.</summary>
        public static bool Begin(Player p, FairyAbility a, string what, Action done)
        {
            float sec = Seconds != null ? Seconds.Value : 4f;
            // A false return tells the caller to cast at once, without a timer.
            if (p == null || p != Player.m_localPlayer || done == null || sec <= 0.01f) return false;
            // The earlier call's action is dropped without running.
            if (Active) End("replaced", "You break off your other call.");
            s_done = done; s_spell = a; s_what = what;
            s_start = Time.time; s_end = Time.time + sec;
            s_health = p.GetHealth();
            FairySpellFx.Flash(p.GetCenterPoint(), new Color(0.70f, 0.85f, 1.00f), 3f, sec);
            p.Message(MessageHud.MessageType.Center, FefLoc.L("You call for " + what + "... (" + Mathf.CeilToInt(sec) + " s - getting hurt breaks it off)"));
            FefConjureCastBar.Show(p, true);   // the HUD shows which call and how long is left
            return true;
        }

        /// <summary>
        /// Clears s_done before anything else, so Active turns false before the bar hides.
        /// </summary>
        private static void End(string how, string why)
        {
            s_done = null;
            LastEnd = how;
            var p = Player.m_localPlayer;
            FefConjureCastBar.Show(p, false);
            if (p != null && !string.IsNullOrEmpty(why)) p.Message(MessageHud.MessageType.Center, FefLoc.L(why));
        }

        /// <summary>
        /// Holds the reason the last call ended: "replaced", "cancelled", "down", "hurt", "attack"
        /// or "done".
        /// </summary>
        public static string LastEnd { get; private set; } = "";

        public static void Cancel(string why) { if (Active) End("cancelled", why); }

        /// <summary>Test hook: jump the call to its end so the test need not wait out the real seconds.</summary>
        public static void DebugFinishNow() { if (Active) { s_end = 0f; Tick(); } }

        /// <summary>
        /// Checks run in order: down, hurt, attacking, and only then elapsed time. If time is up on
        /// the same frame as a hit, the hit wins.
        /// </summary>
        public static void Tick()
        {
            if (!Active) return;
            var p = Player.m_localPlayer;
            if (p == null || p.IsDead() || FifthEdDowned.IsDowned(p)) { End("down", null); return; }
            // Example: baseline 50, health 49.6 continues and 49.4 breaks the call.
            if (p.GetHealth() < s_health - 0.5f) { End("hurt", "You were hurt - the call is broken (no spell slot spent)."); return; }
            if (p.InAttack()) { End("attack", "You broke off the call to attack."); return; }
            s_health = Mathf.Max(s_health, p.GetHealth());   // healing while you prepare is not an interruption
            if (Time.time < s_end) return;
            // The action is copied and the call ended before it runs, so the action can begin a
            // new call without triggering "replaced".
            var done = s_done; End("done", null);
            FefVisuals.CastPose(p, s_spell);
            // An exception from the action is logged and goes no further than Tick.
            try { done(); }
            catch (Exception e) { Jotunn.Logger.LogWarning("Conjure call (" + s_what + "): " + e); }
        }
    }

    /// <summary>The HUD bar for <see cref="FefConjureCast"/> - what the call is for and how much is left.
    /// Added to the player on the first call and disabled while no call is being gathered.</summary>
    public class FefConjureCastBar : MonoBehaviour
    {
        /// <summary>
        /// The component is created only when turning on. Turning off a player who has none does
        /// nothing.
        /// </summary>
        public static void Show(Player p, bool on)
        {
            if (p == null) return;
            var b = p.GetComponent<FefConjureCastBar>();
            if (b == null) { if (!on) return; b = p.gameObject.AddComponent<FefConjureCastBar>(); }
            b.enabled = on;
        }

        /// <summary>
        /// Turns off Unity's layout pass for this component. OnGUI draws only on Repaint anyway.
        /// </summary>
        void Awake() { useGUILayout = false; }

        private static GUIStyle s_label;

        void OnGUI()
        {
            // Draws only on Repaint events and only while a call is active.
            if (!FefConjureCast.Active || Event.current.type != EventType.Repaint) return;
            var saved = FefImgui.Begin();
            // Built lazily inside OnGUI from FefImgui.Hint.
            if (s_label == null) s_label = new GUIStyle(FefImgui.Hint) { fontSize = 22, fontStyle = FontStyle.Bold };
            // Centred horizontally at 68% of screen height.
            float cx = FefImgui.W / 2f, y = FefImgui.H * 0.68f;

            string what = FefConjureCast.Current.HasValue ? FefRitual.SpellName(FefConjureCast.Current.Value) : "";
            FefImgui.Shadowed(new Rect(cx - 300f, y, 600f, 32f), FefLoc.L(what + "  (" + Mathf.CeilToInt(FefConjureCast.Remaining) + " s)"), s_label);
            var track = new Rect(cx - 170f, y + 38f, 340f, 16f);
            var col = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.7f); GUI.DrawTexture(track, FefImgui.White);
            // Fill inset 2 pixels. Example: Progress 0.5 gives (340 - 4) × 0.5 = 168 pixels.
            GUI.color = new Color(0.70f, 0.85f, 1.00f); GUI.DrawTexture(new Rect(track.x + 2, track.y + 2, (track.width - 4) * FefConjureCast.Progress, track.height - 4), FefImgui.White);
            // Restores GUI.color so later GUI drawing keeps its own tint.
            GUI.color = col;
            FefImgui.End(saved);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Player), "Update")]
    public static class FefSummons164_Tick_Patch
    {
        static void Postfix(Player __instance)
        {
            // Both ticks act for the local player only.
            if (__instance != Player.m_localPlayer) return;
            FefConjureCast.Tick();
            FefForgeDefender.Tick(__instance);
        }
    }

    /// <summary>Summon housekeeping commands.</summary>
    public static class FefSummonCmds
    {
        /// <summary>
        /// Concentration on any of these ends when summons are dismissed.
        /// </summary>
        private static readonly FairyAbility[] ConjureSpells = { FairyAbility.ConjureAnimals, FairyAbility.ConjureMinorElementals, FairyAbility.ConjureElemental };

        public static void Commands()
        {
            // Both commands run locally against Player.m_localPlayer.
            FefAdmin.Add("summons list", "Your summons: what they are, their health and how long they stay.", false)
                .Local = a => FefAdmin.Out("fef: " + List(Player.m_localPlayer));

            FefAdmin.Add("summons dismiss", "Send away all your summons (a Beast Warden companion stays - release it with X).", false)
                .Local = a => FefAdmin.Out("fef: " + Dismiss(Player.m_localPlayer));
        }

        public static string List(Player p)
        {
            if (p == null) return "no player.";
            // Passing null as the kind lists summons of every kind.
            var all = FefSummons.Mine(p, null);
            if (all.Count == 0) return "you have no summons.";
            double now = FefSummons.Now();
            return all.Count + " summon(s):\n" + string.Join("\n", all.Select(c =>
            {
                // An UntilKey of 0 means the summon has no expiry.
                long until = c.m_nview.GetZDO().GetLong(FefSummons.UntilKey, 0L);
                // Example: until is 150 units ahead of now, giving ceil(2.5) = 3 min left. Past
                // times clamp to 0.
                string left = until == 0 ? "stays" : Mathf.Max(0, Mathf.CeilToInt((float)(until - now) / 60f)) + " min left";
                string note = FefSummons.IsHostile(c) ? ", broke free" : "";
                return "  " + c.GetHoverName() + " (" + FefSummons.KindOf(c) + note + ") " + Mathf.CeilToInt(c.GetHealth()) + "/" + Mathf.CeilToInt(c.GetMaxHealth()) + " hp, " + left;
            }));
        }

        public static string Dismiss(Player p)
        {
            if (p == null) return "no player.";
            // Conjure spells are concentration: dismissing the summons ends that concentration.
            var ft = p.GetComponent<FairyTraits>();
            int n = 0;
            foreach (var c in FefSummons.Mine(p, null))
            {
                if (FefSummons.KindOf(c) == "companion") continue;   // a Beast Warden companion is kept - X releases it
                if (FefSummons.IsHostile(c)) continue;               // a broken-free conjure belongs to the world now
                FefSummons.Remove(c, vanish: true);
                n++;
            }
            // Concentration ends here even when no summon was removed.
            if (ft != null && ft.Concentrating.HasValue && ConjureSpells.Contains(ft.Concentrating.Value))
                ft.EndConcentration(false);
            // The count excludes companions and summons that broke free.
            return n == 0 ? "nothing to dismiss." : "dismissed " + n + " summon(s).";
        }
    }
}
