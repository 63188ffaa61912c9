/*
 * Tracks lingering injuries on the local player. A d20 roll picks an entry from Table, and the
 * result is stored as a comma-separated "Id:restsLeft" string in per-character data under Key.
 * Long rests count that string down, and Cure clears it. Harmony patches roll when the player
 * newly goes down or one hit takes at least half of max health, and they scale stamina and health
 * regen. Other systems read SpeedPenalty, MeleePenalty and RangedDisadvantage. FefKeys is a
 * separate hotkey gate that decides once per frame whether any text field has focus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace FairyRace
{
    // Lingering injuries - DMG-style: going down or something huge leaves a
    // mark that stays until long rests sort it out (Regenerate clears the
    // permanent ones). Opt-in per server.
    public static class FefInjuries
    {
        /// <summary>
        /// Null until Init binds it, and On treats null as off.
        /// </summary>
        public static ConfigEntry<bool> Enabled;
        public static bool On { get { return Enabled != null && Enabled.Value; } }

        /// <summary>
        /// Rests is how many long rests a counted injury lasts. Permanent entries ignore Rests and
        /// are stored as -1.
        /// </summary>
        public class Def { public string Id, Name, Effect; public int Rests; public bool Permanent; }

        /// <summary>
        /// Roll chooses by Id, not by index, so Ids must stay unique. The Effect text is only shown
        /// to the player; the real effects live in the penalty and regen methods below.
        /// </summary>
        public static readonly Def[] Table = new Def[]
        {
            new Def { Id = "eye",       Name = "Lost an eye",      Effect = "disadvantage on ranged attacks", Permanent = true },
            new Def { Id = "hand",      Name = "Lost a hand",      Effect = "-2 to melee attack rolls", Permanent = true },
            new Def { Id = "foot",      Name = "Lost a foot",      Effect = "30% slower", Permanent = true },
            new Def { Id = "limp",      Name = "Limp",             Effect = "15% slower", Rests = 3 },
            new Def { Id = "internal",  Name = "Internal injury",  Effect = "stamina comes back half as fast", Rests = 3 },
            new Def { Id = "ribs",      Name = "Broken ribs",      Effect = "stamina comes back a quarter slower", Rests = 2 },
            new Def { Id = "scar",      Name = "Horrible scar",    Effect = "a mark that never fades", Permanent = true },
            new Def { Id = "festering", Name = "Festering wound",  Effect = "health comes back a quarter as fast; Medicine (DC 15) at a long rest treats it", Rests = 99 },
            new Def { Id = "minor",     Name = "Minor scar",       Effect = "no lasting effect", Rests = 0 },
        };

        public const string Key = "fef_injuries"; // Id:restsLeft,...  (-1 = permanent)

        public static void Init(ConfigFile cfg)
        {
            // Defaults to false, so a server must turn it on.
            Enabled = cfg.Bind("2 House Rules", "LingeringInjuries", false, FairyRacePlugin.AdminOnly(
                "DMG lingering injuries: a critical hit, going down or one huge blow leaves a lasting injury (lost eye, limp, broken ribs...)."));
        }

        // Smoke tests only: force the next roll. Never set it in play.
        public static int TestRoll = -1;
        /// <summary>
        /// Counts every roll, minor ones included, and nothing here resets it.
        /// </summary>
        public static int Taken;

        /// <summary>
        /// Returns null for an Id that is not in Table.
        /// </summary>
        public static Def DefOf(string id) { return Table.FirstOrDefault(d => d.Id == id); }

        /// <summary>
        /// Unknown Ids, entries without exactly one colon and non-integer counts are dropped
        /// silently, and a repeated Id keeps its last value. An empty string splits into one empty
        /// part, which fails the length check and gives an empty dictionary. For example,
        /// "limp:2,eye:-1" gives {limp:2, eye:-1}.
        /// </summary>
        public static Dictionary<string, int> Get(Player p)
        {
            var d = new Dictionary<string, int>();
            foreach (string part in (CD.Get(p, Key, "") ?? "").Split(','))
            {
                var kv = part.Split(':');
                int r;
                if (kv.Length == 2 && DefOf(kv[0]) != null && int.TryParse(kv[1], out r)) d[kv[0]] = r;
            }
            return d;
        }

        /// <summary>
        /// An empty dictionary is written as null rather than an empty string.
        /// </summary>
        static void Put(Player p, Dictionary<string, int> d)
        {
            CD.Set(p, Key, d.Count == 0 ? null :
                string.Join(",", d.Select(kv => kv.Key + ":" + kv.Value).ToArray()));
        }

        /// <summary>
        /// Re-parses the stored string on every call, so each penalty query pays for a full parse.
        /// </summary>
        public static bool Has(Player p, string id) { return On && p != null && Get(p).ContainsKey(id); }

        public static string LastLine = "";
        /// <summary>
        /// A single static flag, not one per player; only the local player is ever ticked.
        /// </summary>
        static bool s_wasDowned;

        // Roll a lingering injury. Returns the line, or null if injuries are off.
        public static string Roll(Player p, string cause)
        {
            if (!On || p == null) return null;
            // A positive TestRoll overrides the roll. The integer Range excludes its upper bound,
            // so this yields 1 to 20.
            int roll = TestRoll > 0 ? TestRoll : UnityEngine.Random.Range(1, 21);
            // The bands are 1 eye, 2 hand, 3 foot, 4 limp, 5-7 internal, 8-10 ribs, 11-13 scar,
            // 14-16 festering and 17-20 minor. A forced roll above 20 also lands on minor.
            string id = roll == 1 ? "eye" : roll == 2 ? "hand" : roll == 3 ? "foot" : roll == 4 ? "limp"
                      : roll <= 7 ? "internal" : roll <= 10 ? "ribs" : roll <= 13 ? "scar"
                      : roll <= 16 ? "festering" : "minor";
            Def d = DefOf(id);
            Taken++;
            LastLine = "Lingering injury (" + cause + ", d20 " + roll + "): " + d.Name + " - " + d.Effect + ".";
            // A minor result is announced and logged to the dice log but never stored.
            if (id != "minor")
            {
                var inj = Get(p);
                // Rolling an injury that is already held overwrites its count, so a limp with 1
                // rest left goes back to 3.
                inj[id] = d.Permanent ? -1 : d.Rests;
                Put(p, inj);
                FefCampaign.Log("INJURY", p.GetPlayerName() + ": " + d.Name);
            }
            p.Message(MessageHud.MessageType.Center, FefLoc.L(LastLine));
            FefDiceLog.Add(LastLine);
            return LastLine;
        }

        // Going down rolls once per fall.
        public static void Tick(Player p)
        {
            bool downed = FifthEdDowned.IsDowned(p);
            // Rolls only on the frame the player goes from up to downed, not on every frame spent
            // down.
            if (downed && !s_wasDowned) Roll(p, "you went down");
            s_wasDowned = downed;
        }

        // Healing + treatment happen at a long rest.
        public static void OnLongRest(Player p)
        {
            if (!On || p == null) return;
            var inj = Get(p);
            // Iterates over a copy of the keys so entries can be removed inside the loop.
            foreach (string id in inj.Keys.ToList())
            {
                // Permanent injuries (-1) never heal with rest.
                if (inj[id] < 0) continue;
                // Festering never counts down; its 99 only keeps it off the normal path. It goes
                // away only on a passed Medicine check against DC 15 at a rest. A failed check
                // leaves it for the next rest.
                if (id == "festering")
                {
                    string line;
                    if (FefSkills.Check(p, Skill.Medicine, 15, "festering wound", out line))
                    {
                        inj.Remove(id);
                        p.Message(MessageHud.MessageType.TopLeft, FefLoc.L("Your festering wound is treated. (" + line + ")"));
                    }
                    continue;
                }
                // Decrements, then removes at zero. A limp stored as 3 goes to 2, then 1, then 0
                // and heals on the third long rest. Ribs heal on the second.
                if (--inj[id] <= 0)
                {
                    inj.Remove(id);
                    p.Message(MessageHud.MessageType.TopLeft, FefLoc.L(DefOf(id).Name + " has healed."));
                }
            }
            // Saved once after all changes, which also writes null if nothing is left.
            Put(p, inj);
        }

        // For Regenerate: clears the permanent ones too.
        public static int Cure(Player p, bool permanentToo)
        {
            // Unlike most methods here, this does not check On, so a cure still clears stored data
            // when injuries are switched off.
            if (p == null) return 0;
            var inj = Get(p);
            int cleared = 0;
            foreach (string id in inj.Keys.ToList())
                if (permanentToo || inj[id] >= 0) { inj.Remove(id); cleared++; }
            Put(p, inj);
            return cleared;
        }

        // Speed penalty from a lost foot and a limp.
        public static float SpeedPenalty(Player p)
        {
            if (!On || p == null) return 0f;
            // The penalties add up: a lost foot plus a limp gives 0.45.
            return (Has(p, "foot") ? 0.30f : 0f) + (Has(p, "limp") ? 0.15f : 0f);
        }

        // Penalty to a melee attack roll: 2 with a lost hand.
        public static int MeleePenalty(Player p, HitData hit)
        {
            // Applies only to hits not flagged as ranged.
            if (!Has(p, "hand") || hit == null || hit.m_ranged) return 0;
            return 2;
        }

        // Ranged disadvantage: a second d20 is rolled, lowest kept.
        public static bool RangedDisadvantage(Player p, HitData hit)
        {
            // A hit counts as ranged either by its flag or by a Bows or Crossbows skill.
            return Has(p, "eye") && hit != null &&
                   (hit.m_ranged || hit.m_skill == Skills.SkillType.Bows || hit.m_skill == Skills.SkillType.Crossbows);
        }

        // Stamina regen multiplier (internal injury / broken ribs).
        public static float StaminaRegen(Player p)
        {
            // Internal injury wins over broken ribs; having both gives 0.5, not 0.5 times 0.75.
            return Has(p, "internal") ? 0.5f : Has(p, "ribs") ? 0.75f : 1f;
        }

        // Health regen multiplier (festering wound).
        public static float HealthRegen(Player p)
        {
            return Has(p, "festering") ? 0.25f : 1f;
        }

        public static string Text(Player p)
        {
            if (!On) return "Lingering injuries aren't in play on this server (House Rules: LingeringInjuries).";
            var inj = Get(p);
            if (inj.Count == 0) return "No lingering injuries.";
            // Festering shows no rest count because its stored value never counts down.
            return string.Join("\n", inj.Select(kv => DefOf(kv.Key).Name + ": " + DefOf(kv.Key).Effect +
                (kv.Value < 0 ? " (permanent - Regenerate cures it)" : kv.Key == "festering" ? "" :
                    " (" + kv.Value + " long rest" + (kv.Value == 1 ? "" : "s") + " to heal)")).ToArray());
        }

        public static void Commands()
        {
            // Registers a local "injuries" command that prints Text for the loaded character.
            FefAdmin.Add("injuries", "Your lingering injuries (House Rules: LingeringInjuries).", false).Local = a =>
                FefAdmin.Out(Player.m_localPlayer == null ? "fef: no character loaded." : Text(Player.m_localPlayer));
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Character), "ApplyDamage")]
    public static class FefInjuries_Massive_Patch
    {
        static void Prefix(Character __instance, out float __state)
        {
            // Records health before the damage so Postfix can measure this one hit.
            __state = __instance != null ? __instance.GetHealth() : 0f;
        }
        static void Postfix(Character __instance, float __state)
        {
            if (!FefInjuries.On) return;
            var p = __instance as Player;
            if (p == null || p != Player.m_localPlayer || p.IsDead()) return;
            // Rolls when one hit removes at least half of max health. With max 100, going from 80
            // to 30 is a loss of 50, which is at least 50, so it rolls. Dead players and other
            // characters are skipped, and any exception is swallowed.
            try { if (__state - p.GetHealth() >= p.GetMaxHealth() * 0.5f) FefInjuries.Roll(p, "a massive blow"); } catch { }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Player), "Update")]
    public static class FefInjuries_Tick_Patch
    {
        static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer || !FefInjuries.On) return;
            // Runs every frame for the local player and drives the downed-edge check in Tick.
            try { FefInjuries.Tick(__instance); } catch { }
        }
    }

    // Internal injury / broken ribs slow stamina regen on the local character.
    [HarmonyLib.HarmonyPatch(typeof(SEMan), "ModifyStaminaRegen")]
    public static class FefInjuries_Stamina_Patch
    {
        static void Postfix(SEMan __instance, ref float staminaMultiplier)
        {
            if (!FefInjuries.On) return;
            var p = __instance.m_character as Player;
            // Multiplies the game's stamina multiplier, so it stacks with other modifiers and
            // touches only the local player.
            if (p != null && p == Player.m_localPlayer) staminaMultiplier *= FefInjuries.StaminaRegen(p);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(SEMan), "ModifyHealthRegen")]
    public static class FefInjuries_Health_Patch
    {
        static void Postfix(SEMan __instance, ref float regenMultiplier)
        {
            if (!FefInjuries.On) return;
            var p = __instance.m_character as Player;
            // Multiplies the health regen multiplier the same way, for the local player only.
            if (p != null && p == Player.m_localPlayer) regenMultiplier *= FefInjuries.HealthRegen(p);
        }
    }

    // One gate for every hotkey, so a press while typing can never also
    // fire a shortcut.
    public static class FefKeys
    {
        // Frame-cached: the IMGUI space and the uGUI field are fixed for the
        // whole frame.
        static int s_frame = -1;
        static bool s_typing;
        public static bool Typing
        {
            get
            {
                // Compute runs at most once per frame; later calls in the same frame reuse
                // s_typing.
                if (s_frame != Time.frameCount) { s_frame = Time.frameCount; s_typing = Compute(); }
                return s_typing;
            }
        }
        // Escape stays live while typing - closing a window must not need
        // the field to lose focus first. Up() likewise, for releases.
        public static bool Down(KeyCode k) { return k == KeyCode.Escape ? Input.GetKeyDown(k) : !Typing && Input.GetKeyDown(k); }
        public static bool Held(KeyCode k) { return k == KeyCode.Escape ? Input.GetKey(k) : !Typing && Input.GetKey(k); }
        /// <summary>
        /// Releases are never blocked, so a key pressed before typing began can still report its
        /// release.
        /// </summary>
        public static bool Up(KeyCode k) { return Input.GetKeyUp(k); }
        // True when the binding is an actual combination: every modifier held,
        // the main key freshly pressed.
        public static bool Pressed(KeyboardShortcut k)
        {
            // The main key goes through Down, so typing blocks it unless it is Escape. Modifiers
            // are read raw with Input.GetKey, not through Held.
            if (k.MainKey == KeyCode.None || !Down(k.MainKey)) return false;
            foreach (KeyCode m in k.Modifiers)
                if (!Input.GetKey(m)) return false;
            return true;
        }

        /// <summary>
        /// Lists every reason Compute would report typing, as a diagnostic string. It does not stop
        /// at the first match, and an exception is added as its message.
        /// </summary>
        public static string Why()
        {
            var l = new List<string>();
            try
            {
                if (FefImgui.Typing) l.Add("FefImgui box");
                if (FairyBagOfHolding.SearchFocused) l.Add("bag search");
                if (Minimap.InTextInput()) l.Add("map label");
                if (Console.IsVisible()) l.Add("console");
                if (Chat.instance != null && Chat.instance.HasFocus()) l.Add("chat");
                if (TextInput.IsVisible()) l.Add("text input");
                if (FefDmWindow.Visible && GUIUtility.keyboardControl != 0) l.Add("DM window kb " + GUIUtility.keyboardControl);
                if (FefDmTalkWindow.Typing) l.Add("DM chat");
                if (FefSettingsWindow.Capturing) l.Add("settings key capture");
                if (FocusedInputField()) l.Add("uGUI field " + UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject.name);
            }
            catch (Exception ex) { l.Add(ex.Message); }
            return string.Join(", ", l.ToArray());
        }

        /// <summary>
        /// Checks in order and returns at the first match. Any exception counts as not typing, so
        /// hotkeys stay live.
        /// </summary>
        static bool Compute()
        {
            try
            {
                if (FefImgui.Typing) return true;
                if (FairyBagOfHolding.SearchFocused) return true;
                if (Minimap.InTextInput()) return true;
                if (Console.IsVisible()) return true;
                if (Chat.instance != null && Chat.instance.HasFocus()) return true;
                if (TextInput.IsVisible()) return true;
                if (FefDmWindow.Visible && GUIUtility.keyboardControl != 0) return true;
                if (FefDmTalkWindow.Typing) return true;
                if (FefSettingsWindow.Capturing) return true;
                return FocusedInputField();
            }
            catch { return false; }
        }

        // Reflection scan so every Jotunn/TMP/stock InputField is covered
        // without naming the UI stack; cached per component type.
        static readonly Dictionary<Type, System.Reflection.PropertyInfo> s_focusProp =
            new Dictionary<Type, System.Reflection.PropertyInfo>();
        /// <summary>
        /// Looks at the selected UI object's components. For each component type it walks base
        /// types up to MonoBehaviour, looking for a class name ending in "InputField", and reads
        /// its isFocused property.
        /// </summary>
        static bool FocusedInputField()
        {
            var es = UnityEngine.EventSystems.EventSystem.current;
            var go = es != null ? es.currentSelectedGameObject : null;
            if (go == null || !go.activeInHierarchy) return false;
            foreach (var c in go.GetComponents<Component>())
            {
                if (c == null) continue;
                var t = c.GetType();
                if (!s_focusProp.TryGetValue(t, out var pi))
                {
                    pi = null;
                    for (var b = t; b != null && b != typeof(MonoBehaviour); b = b.BaseType)
                        if (b.Name.EndsWith("InputField", StringComparison.Ordinal))
                        { pi = b.GetProperty("isFocused"); break; }
                    // Null is cached too, so types without such a base are not scanned again.
                    s_focusProp[t] = pi;
                }
                // Only an actual true bool counts as focused; a null or non-bool value does not.
                if (pi != null && pi.GetValue(c, null) is bool f && f) return true;
            }
            return false;
        }
    }
}
