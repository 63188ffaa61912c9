using System;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// v3.52 Gift 2 (roadmap #8) - item progression: an attuned magic item grows with use. Choosing to keep a
    /// relic gives it a life of its own; using it feeds you back.
    ///   XP sources: kills with the item-bonded weapon, your own worn armour taking blows
    ///   (every 20 damage of total blow damage, across helmet/chest/legs), blocks with the bonded shield, casting
    ///   a focus spell while holding the bonded focus.
    ///   Growth: +1 at 25 XP, +1 at 75 XP, +1 at 200 XP. Uncommon and rare items cap at one extra step,
    ///   very rare, legendary and artifact items at two - and nothing ever grows its parent past +3.
    ///   Only Bloodgold items can climb to +3.
    ///   Mechanics while grown (growth G, parent P):
    ///   - a grown weapon hits as if its bonus were P+G: damage mult (1+0.1(P+G))/(1+0.1P);
    ///   - a grown shield blocks +3 flat plus 10% per step; a grown worn armour gains +2 flat plus 8% per step.
    ///   Growth is ON by default (AdminOnly toggle, On). Storage: m_customData key, only written while growth is on.
    /// </summary>
    public static class FefItemGrowth
    {
        /// <summary>
        /// Null until Init binds it; Enabled treats that null as on, so growth reads as live before
        /// the config exists.
        /// </summary>
        public static ConfigEntry<bool> On;
        /// <summary>
        /// Ascending XP thresholds: Growth counts how many are reached, so order matters only for
        /// Tooltip's Steps[g] lookup of the next target.
        /// </summary>
        public static readonly int[] Steps = { 25, 75, 200 };
        public const string XpKey = "fef_ixp";
        public static string LastEvent = ""; // last XP event this session, for /fef itemgrowth
        /// <summary>
        /// Unread in the shown code; the running armour remainder lives in the hurt patch's s_frac.
        /// </summary>
        private static float s_armorFrac;

        public static void Init(ConfigFile cfg)
        {
            On = cfg.Bind("2 House Rules", "ItemProgression", true,
                FairyRacePlugin.AdminOnly("Magic items bonded to you grow with use: +1 at 25, 75 and 200 experience (kills for weapons, " +
                "blows taken for armour, blocks for shields, casts for a held focus) - one step for uncommon and rare items, two for " +
                "very rare and legendary, +3 only on Bloodgold."));
        }

        public static bool Enabled => On == null || On.Value;

        /// <summary>
        /// A missing key, a null item or customData, or a non-numeric value all read as 0 XP, so a
        /// damaged entry restarts growth rather than throwing.
        /// </summary>
        public static int Xp(ItemDrop.ItemData it)   // non-numeric payload reads as 0
        {
            if (it?.m_customData == null || !it.m_customData.TryGetValue(XpKey, out var s) || !int.TryParse(s, out var v)) return 0;
            return v;
        }

        /// <summary>The grower's enchant: we must hold it (attuned when attunement is on).</summary>
        public static SrdEnch Bonded(ItemDrop.ItemData it)
        {
            SrdEnch e = FefSrdItems.EnchOf(it);
            if (e == null) return null;
            // With attunement on, an enchant that needs attunement counts only while attuned;
            // otherwise any enchanted item is bonded.
            if (FefAttune.Enabled && FefAttune.Needs(e) && !FefAttune.Attuned(it)) return null;
            return e;
        }

        /// <summary>1/2: extra steps an item may earn, by rarity (anything unfamiliar is the one-step kind).</summary>
        public static int MaxSteps(SrdEnch e)
        {
            string r = (e?.Rarity ?? "").ToLowerInvariant();
            // Substring match on the lowercased rarity, so "Very Rare (requires attunement)" still
            // counts; any other text, and a null enchant, gives 1.
            return (r.Contains("legendary") || r.Contains("very rare") || r.Contains("artifact")) ? 2 : 1;
        }

        /// <summary>Only Bloodgold permits +3.</summary>
        public static bool TopMetal(ItemDrop.ItemData it) => FefDeepNorthGear.IsBloodgold(it);

        /// <summary>Steps earned now: floor(XP steps), item cap, and never past +3 for the parent.</summary>
        public static int Growth(ItemDrop.ItemData it)
        {
            // Growth reads the stored XP but ignores bonding, so an unattuned item keeps its
            // earned steps; only new XP needs Bonded.
            if (!Enabled) return 0;
            SrdEnch e = FefSrdItems.EnchOf(it);
            if (e == null) return 0;
            int xp = Xp(it);
            int g = Steps.Count(s => xp >= s);
            // Three caps at once: XP steps, rarity cap, and room left below +3. A +2 very rare
            // item at 200 XP: min(3, 2, 1) = 1.
            g = Mathf.Min(g, MaxSteps(e), Mathf.Max(0, 3 - e.Plus));
            // Without Bloodgold the total stops at +2. A +1 legendary at 75 XP would reach +3, so
            // g drops to 2 - 1 = 1; a +3 parent gives max(0, -1) = 0.
            if (e.Plus + g >= 3 && !TopMetal(it)) g = Mathf.Max(0, 2 - e.Plus);   // the climb past +2 needs Bloodgold
            return g;
        }

        /// <summary>Credit xp (n &gt; 0) to a bonded item; announce the step when one is earned.</summary>
        public static void AddXp(Player p, ItemDrop.ItemData it, int n, string how)
        {
            // XP accrues only while growth is on, so turning it off freezes the stored value
            // instead of clearing it.
            if (!Enabled || p == null || it == null || n <= 0 || Bonded(it) == null) return;
            // Growth is sampled on both sides of the write so a step is announced once, on the
            // call that crosses a threshold.
            int before = Growth(it);
            // XP keeps rising past the last step and past any cap; later caps, such as acquiring
            // Bloodgold, are applied on read.
            it.m_customData[XpKey] = (Xp(it) + n).ToString();
            int after = Growth(it);
            LastEvent = Localization.instance.Localize(it.m_shared.m_name) + " +" + n + " (" + how + ")";
            // The message and journal go only to the local player; LastEvent is set for every
            // credited call.
            if (after > before && p == Player.m_localPlayer)
            {
                SrdEnch e = FefSrdItems.EnchOf(it);
                p.Message(MessageHud.MessageType.Center, FefLoc.L(e.Name + " grows stronger: now +" + (e.Plus + after) + "."));
                FairyJournal.Log(p, e.Name + " grows to +" + (e.Plus + after) + ".");
            }
        }

        public static void Commands()
        {
            FefAdmin.Add("item growth", "How far the magic weapon in your hand (or your shield) has grown.", false).Local = a =>
            {
                var p = Player.m_localPlayer; var it = p?.GetCurrentWeapon();
                // Falls back to the shield only when the held weapon carries no enchant.
                if (FefSrdItems.EnchOf(it) == null) it = p?.GetCurrentBlocker();
                FefAdmin.Out(FefSrdItems.EnchOf(it) == null ? "Hold a magic weapon (or carry a magic shield)."
                    : FefSrdItems.EnchOf(it).Name + ": " + Regex.Replace(Tooltip(it) ?? "growth is off", "<[^>]+>", "") + " (" + Xp(it) + " experience)");
            };
        }

        /// <summary>The tooltip line: growth earned, progress to the next step.</summary>
        public static string Tooltip(ItemDrop.ItemData it)
        {
            if (!Enabled) return null;
            SrdEnch e = FefSrdItems.EnchOf(it);
            if (e == null) return null;
            int g = Growth(it), xp = Xp(it);
            // Same cap as Growth without the Bloodgold limit, so non-Bloodgold items show the wall
            // note instead of "fully grown".
            int cap = Mathf.Min(MaxSteps(e), Mathf.Max(0, 3 - e.Plus));
            if (cap <= 0) return "<color=#a0c8a0>Fully grown (+" + e.Plus + ").</color>";
            // Steps[g] is the next threshold; once g reaches Steps.Length the step count never
            // exceeds cap, so the 0 is not shown.
            int next = g < Steps.Length ? Steps[g] : 0;
            // Flags when the next step would reach +3 and this item is not Bloodgold.
            string wall = (e.Plus + g + 1 >= 3 && !TopMetal(it) && g < cap) ? " (+3 only on Bloodgold)" : "";
            return "<color=#a0c8a0>Growth: " + (g > 0 ? "+" + g + " grown" : "not yet grown")
                + (g < cap ? ", " + xp + "/" + next + " to the next step" + wall : ", fully grown")
                + (Bonded(it) == null ? " - attune to it to grow it" : "") + ".</color>";
        }
    }

    // ---- Effects: weapon damage, armour and block power track the grown bonus ----
    // All gated on FefItemGrowth.Growth > 0, so ungrown items are vanilla-clean.

    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetDamage", new Type[] { typeof(int), typeof(float) })]
    public static class FefItemGrowth_Damage_Patch
    {
        // Low priority runs this after normal-priority postfixes, so the multiplier scales their
        // result too.
        [HarmonyPriority(Priority.Low)]
        private static void Postfix(ItemDrop.ItemData __instance, ref HitData.DamageTypes __result)
        {
            SrdEnch e = FefAttune.Active(__instance);
            if (e == null || e.Target != EnchTarget.Weapon) return;
            int g = FefItemGrowth.Growth(__instance);
            // Rescales from the parent bonus to the grown one. A +1 sword grown 1: (1 + 0.3) / (1
            // + 0.1) ≈ 1.18x damage.
            if (g > 0) __result.Modify((1f + 0.1f * (e.Plus + g)) / (1f + 0.1f * e.Plus));
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetArmor", new Type[] { typeof(int), typeof(float) })]
    public static class FefItemGrowth_Armor_Patch
    {
        [HarmonyPriority(Priority.Low)]
        private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
        {
            SrdEnch e = FefAttune.Active(__instance);
            if (e == null || e.Target != EnchTarget.Armor) return;
            int g = FefItemGrowth.Growth(__instance);
            // The 8% per step reads the incoming value before the add. Base 40, growth 2: 40 + 4 +
            // 6.4 = 50.4.
            if (g > 0) __result += 2f * g + __result * 0.08f * g;
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetBlockPower", new Type[] { typeof(int), typeof(float) })]
    public static class FefItemGrowth_Block_Patch
    {
        [HarmonyPriority(Priority.Low)]
        private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
        {
            SrdEnch e = FefAttune.Active(__instance);
            if (e == null || e.Target != EnchTarget.Shield) return;
            int g = FefItemGrowth.Growth(__instance);
            // Same pattern at 3 flat and 10% per step. Base 60, growth 1: 60 + 3 + 6 = 69.
            if (g > 0) __result += 3f * g + __result * 0.1f * g;
        }
    }

    /// <summary>Your kill with the bonded weapon: 1 XP.</summary>
    [HarmonyPatch(typeof(Character), "OnDeath")]
    public static class FefItemGrowth_Kill_Patch
    {
        /// <summary>
        /// Prefix, so m_lastHit is read before death handling runs. Only the local player's kills
        /// count, credited to whatever weapon is held at death.
        /// </summary>
        private static void Prefix(Character __instance)
        {
            try
            {
                if (__instance == null || __instance.IsPlayer()) return;
                Player p = Player.m_localPlayer;
                if (p == null || __instance.m_lastHit == null || __instance.m_lastHit.GetAttacker() != p) return;
                FefItemGrowth.AddXp(p, p.GetCurrentWeapon(), 1, "a kill");
            }
            catch { }
        }
    }

    /// <summary>Your own armour taking blows: 1 XP per 20 points of total blow damage, across helmet/chest/legs.</summary>
    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    public static class FefItemGrowth_Hurt_Patch
    {
        /// <summary>
        /// Shared fractional remainder across all blows, so small hits add up. Two 15-damage hits
        /// give 1.5, which is one tick with 0.5 carried over.
        /// </summary>
        private static float s_frac;
        private static void Postfix(Character __instance, HitData hit)
        {
            try
            {
                Player p = Player.m_localPlayer;
                if (__instance != p || hit == null) return;

                // Uses the hit's total damage; this postfix does not read armour reduction.
                s_frac += hit.GetTotalDamage() / 20f;
                int ticks = Mathf.FloorToInt(s_frac);
                if (ticks <= 0) return;
                s_frac -= ticks;

                var inv = p.GetInventory();
                // Every equipped helmet, chest and leg item gets the full tick count, so three
                // bonded pieces each gain XP from the same blow.
                foreach (var it in inv.GetEquippedItems())   // the equipped set IS the blow target set (v3.54.54: 6=helmet, 7=chest, 11=legs)
                    if (it != null && (it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Chest
                        || it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Legs
                        || it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Helmet))
                        FefItemGrowth.AddXp(p, it, ticks, "blows taken");   // each item owns its own 1:1 credit (v3.54.57)
            }
            catch { }
        }
    }

    /// <summary>Casting a focus spell while holding the bonded focus: 1 XP.</summary>
    [HarmonyPatch(typeof(FifthEd), "TrySpendForSpell")]
    public static class FefItemGrowth_Cast_Patch
    {
        private static void Postfix(Player p, bool __result)
        {
            try
            {
                // Credits only a successful spend; AddXp rejects the held item unless it is bonded
                // and enchanted.
                if (__result && p == Player.m_localPlayer) FefItemGrowth.AddXp(p, p.GetCurrentWeapon(), 1, "a spell");
            }
            catch { }
        }
    }

    /// <summary>The grown bonus, on the item's own tooltip.</summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
    public static class FefItemGrowth_Tooltip_Patch
    {
        private static void Postfix(ItemDrop.ItemData item, ref string __result)
        {
            try
            {
                string line = FefItemGrowth.Tooltip(item);
                // The growth line is localized before being appended on its own line.
                if (line != null) __result += Environment.NewLine + FefLoc.L(line);
            }
            catch { }
        }
    }

    /// <summary>A block with the bonded shield: 1 XP per successful block.</summary>
    [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
    public static class FefItemGrowth_Block_Xp_Patch
    {
        private static void Postfix(Humanoid __instance, bool __result)
        {
            try
            {
                if (!__result || __instance != Player.m_localPlayer) return;
                // The earlier check proved this instance is the local player, so the cast holds.
                var p = (Player)(object)__instance;
                FefItemGrowth.AddXp(p, p.GetCurrentBlocker(), 1, "a block");
            }
            catch { }
        }
    }
}
