using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace FairyRace
{
    public static class FefHotbar
    {
        public const int SlotCount = 10;
        public const string LayoutKey = "fef_hotbar";
        public const string SeenKey = "fef_hotbar_seen";
        public const int CastSlot = 0;

        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<bool> ItemRow;
        public static ConfigEntry<bool> ItemRowOnTop;
        public static ConfigEntry<float> Scale;

        // Slot 1 (index 0) is reserved for CastSpell and is never offered to the ability bar.
        // The ten slot key configs (slot i = HotbarSlot{i+1}) stay the source of truth; slot 1 reuses the CastSpell key.
        public static readonly ConfigEntry<KeyboardShortcut>[] SlotKeys = new ConfigEntry<KeyboardShortcut>[SlotCount];

        static string[] s_layout;
        static string s_layoutRaw;
        static long s_layoutOwner;
        public class HotAction
        {
            public string Id;
            public string Name;
            public string IconName;
            public string Group;
        }

        public static void Init(ConfigFile cfg)
        {
            Enabled = cfg.Bind("1 HUD and hotbar", "Hotbar", true,
                "Ability hotbar at the bottom of the screen: 10 slots with their own keys for class, race and feat "
                + "abilities and spells. Open the inventory to drag abilities on, swap or clear slots. "
                + "false = fixed keys instead: HotbarSlot2 = class ability, 3 = second class ability, 4/5 = race abilities, 6-9 = feat abilities.");
            Scale = cfg.Bind("1 HUD and hotbar", "HotbarScale", 1f,
                "Size of the ability hotbar (1 = 56 px slots at 1080p).");
            ItemRow = cfg.Bind("1 HUD and hotbar", "ItemRow", true,
                "1.7.2: the 8 item hotbar slots (inventory row 1, keys 1-8 or [1 Hotkeys] ItemSlot1-8) as a second row "
                + "under the ability hotbar, the same size and width, instead of the game's item bar at the top left. "
                + "false = the game's own item bar as before.");
            ItemRowOnTop = cfg.Bind("1 HUD and hotbar", "ItemRowOnTop", true,
                "1.7.2: with ItemRow on, the 18 hotkey slots (items 1-8 and the 10 ability slots) are one grid of "
                + "2 rows x 9. true = items first (top row: items 1-8 and ability slot 1, bottom row: ability slots 2-10); "
                + "false = abilities first (top row: ability slots 1-9, bottom row: ability slot 10 and items 1-8).");

            // Default keys for slots 2-10, which are also the fixed keys when the hotbar is switched off
            // ([1 HUD and hotbar] Hotbar = false). Index 0 is not used: slot 1 is CastSpell.
            KeyCode[] fixedDefaults = { KeyCode.P, KeyCode.Z, KeyCode.X, KeyCode.H, KeyCode.J, KeyCode.N, KeyCode.B, KeyCode.Y, KeyCode.U, KeyCode.None };
            string[][] fixedTo =
            {
                null,
                new[] { "FairyHotbar.AbilitySlot2Key", "FairyClasses.ClassPrimaryKey" },
                new[] { "FairyHotbar.AbilitySlot3Key", "FairyClasses.ClassSecondaryKey" },
                new[] { "FairyHotbar.AbilitySlot4Key", "FairyMagic.EnlargeKey" },
                new[] { "FairyHotbar.AbilitySlot5Key", "FairyMagic.ReduceKey" },
                new[] { "FairyHotbar.AbilitySlot6Key", "FairyFeats.FeatAbility1Key" },
                new[] { "FairyHotbar.AbilitySlot7Key", "FairyFeats.FeatAbility2Key" },
                new[] { "FairyHotbar.AbilitySlot8Key", "FairyFeats.FeatAbility3Key" },
                new[] { "FairyHotbar.AbilitySlot9Key", "FairyFeats.FeatAbility4Key" },
                new[] { "FairyHotbar.AbilitySlot10Key" },
            };
            string[] fixedAction =
            {
                null, "class ability", "second class ability", "race ability", "second race ability",
                "feat ability 1", "feat ability 2", "feat ability 3", "feat ability 4", null,
            };
            // Slot 1 is CastSpell: reuse its key config.
            SlotKeys[0] = FairyRacePlugin.CastSpellKey;
            for (int i = 1; i < SlotCount; i++)
            {
                // Slots 2-10 get their own config keys; fixedTo gives each the older key names it
                // also answers to, and slot 10 has no fixed action.
                SlotKeys[i] = FefHotkeys.Bind(cfg, "HotbarSlot" + (i + 1),
                    new KeyboardShortcut(fixedDefaults[i]),
                    "Key for ability hotbar slot " + (i + 1) + " (slot 1 is CastSpell)."
                    + (fixedAction[i] != null ? " With the hotbar switched off ([1 HUD and hotbar] Hotbar = false) it's the fixed " + fixedAction[i] + " key." : ""),
                    fixedTo[i]);
            }
            // Keep every other subsystem in step with what's on the bar.
            FairyRacePlugin.ClassPrimaryKey = SlotKeys[1];
            FairyRacePlugin.ClassSecondaryKey = SlotKeys[2];
            FairyRacePlugin.EnlargeKey = SlotKeys[3];
            FairyRacePlugin.ReduceKey = SlotKeys[4];
            // Feat keys 1-4 are slots 6-9.
            for (int f = 0; f < 4; f++) FairyRacePlugin.FeatAbilityKeys[f] = SlotKeys[5 + f];
        }
        static readonly Dictionary<string, FairyAbility?> s_spellOf = new Dictionary<string, FairyAbility?>();
        static readonly Dictionary<string, FairyFeatState.FeatAction?> s_featOf = new Dictionary<string, FairyFeatState.FeatAction?>();

        // Letter key of an ability name -> icon borrowed from elsewhere.
        static readonly Dictionary<string, string> Borrowed = new Dictionary<string, string>
        {
            { "huntersmark", "icon_feat_huntersmark" }, { "enlarge", "icon_spell_enlargereduce" },
            { "goodberry", "icon_spell_goodberry" }, { "eldritchblast", "icon_spell_eldritchblast" },
            { "hex", "icon_spell_hex" }, { "darkness", "icon_spell_darkness" },
            { "hellishrebuke", "icon_spell_hellishrebuke" }, { "poisonspray", "icon_spell_poisonspray" },
            { "druidcraft", "icon_spell_druidcraft" }, { "faeriefire", "icon_spell_faeriefire_cast" },
            { "arcaneward", "icon_abil_wardingshield" },
        };
        // Word fragments -> generic icon, tried when the name matched nothing better.
        static readonly string[][] Keywords =
        {
            new[] { "leap", "icon_abil_hareleap" },  new[] { "step", "icon_abil_fadestep" },
            new[] { "breath", "icon_abil_breathweapon" }, new[] { "claw", "icon_abil_clawswipe" },
            new[] { "bite", "icon_abil_bite" },      new[] { "horn", "icon_abil_horncharge" },
            new[] { "charge", "icon_abil_aggressive" }, new[] { "rush", "icon_abil_goringrush" },
            new[] { "flame", "icon_abil_kindleflame" }, new[] { "fire", "icon_abil_kindleflame" },
            new[] { "blaze", "icon_abil_reachtotheblaze" }, new[] { "tide", "icon_abil_callthetide" },
            new[] { "water", "icon_abil_waterwhip" }, new[] { "wing", "icon_abil_silentwings" },
            new[] { "heal", "icon_abil_healinghands" }, new[] { "shield", "icon_abil_wardingshield" },
            new[] { "stone", "icon_abil_stonebody" }, new[] { "roar", "icon_abil_dauntingroar" },
            new[] { "shadow", "icon_abil_shadowblessing" }, new[] { "raven", "icon_abil_shadowblessing" },
            new[] { "radiant", "icon_abil_radiantawakening" }, new[] { "strike", "icon_abil_talonstrike" },
            new[] { "slam", "icon_abil_trunkslam" }, new[] { "shift", "icon_abil_shiftfang" },
            new[] { "gust", "icon_abil_gust" }, new[] { "wind", "icon_abil_gust" },
            new[] { "mind", "icon_abil_mindshield" }, new[] { "lucky", "icon_abil_lucky" },
            new[] { "hidden", "icon_abil_hiddenstep" }, new[] { "senses", "icon_abil_keensenses" },
        };
        static readonly Dictionary<string, string> s_iconByName = new Dictionary<string, string>();
        static readonly Dictionary<FairyAbility, string> s_spellIds = new Dictionary<FairyAbility, string>();

        // ---- a slot's content as one string id: "S:<spell>" | "F:<feat action>" | "B:<background feature>" | "" ----
        public static FairyAbility? SpellOf(string id)
        {
            if (id == null || id.Length < 2 || id[0] != 'S' || id[1] != ':') return null;
            if (s_spellOf.TryGetValue(id, out FairyAbility? r)) return r;
            // Any "S:" id whose tail isn't a FairyAbility name yields null, so stale ids in a
            // saved layout are simply ignored.
            r = System.Enum.TryParse(id.Substring(2), out FairyAbility a) ? (FairyAbility?)a : null;
            // The cache stops growing at 4096 entries, including failed parses stored as null;
            // past that, each lookup reparses.
            if (s_spellOf.Count < 4096) s_spellOf[id] = r;
            return r;
        }
        public static FairyFeatState.FeatAction? FeatOf(string id)
        {
            if (id == null || id.Length < 2 || id[0] != 'F' || id[1] != ':') return null;
            if (s_featOf.TryGetValue(id, out FairyFeatState.FeatAction? r)) return r;
            r = System.Enum.TryParse(id.Substring(2), out FairyFeatState.FeatAction a) ? (FairyFeatState.FeatAction?)a : null;
            if (s_featOf.Count < 4096) s_featOf[id] = r;
            return r;
        }

        /// <summary>Everything you can put on the bar: equipped class/race abilities, active feats, known spells
        /// and background features.</summary>
        public static List<HotAction> Available(Player p)
        {
            var list = new List<HotAction>();
            if (p == null) return list;
            var names = FefAbilityCd.Names(p);
            foreach (string key in new[] { "C1", "C2", "R1", "R2" })
                if (names.TryGetValue(key, out string nm))
                    list.Add(new HotAction { Id = key, Name = nm, Group = key[0] == 'C' ? "Class" : "Race",
                        IconName = IconForName(nm, key[0] == 'C' ? "class" : "race") });
            var feats = p.GetComponent<FairyFeatState>();
            if (feats != null)
                foreach (var fa in feats.ActiveFeatActions().ToList())
                    list.Add(new HotAction { Id = "F:" + fa, Name = feats.FeatActionLabel(fa, false), Group = "Feat",
                        IconName = FeatIcon(fa) });
            var traits = p.GetComponent<FairyTraits>();
            if (traits != null)
                foreach (var sp in traits.HotbarKnownSpells())
                {
                    // With WarlockBlast the slot-1 CastSpell key already fires Eldritch Blast, so
                    // it isn't offered twice.
                    if (sp.Id == FairyAbility.EldritchBlast && FairyTraits.WarlockBlast(p)) continue; // that IS CastSpell
                    int lvl = SpellAccess.SpellLevel(sp.Id);
                    list.Add(new HotAction { Id = SpellId(sp.Id), Name = Localization.instance.Localize(sp.DisplayNameToken),
                        IconName = sp.IconName, Group = lvl == 0 ? "Cantrips" : "Level " + lvl + " spells" });
                }
            list.AddRange(FefBackgroundFeatures.HotActions(p));
            return list;
        }
        /// <summary>
        /// Caches the "S:" string per ability so repeated lookups don't allocate a new id.
        /// </summary>
        internal static string SpellId(FairyAbility a) => s_spellIds.TryGetValue(a, out string s) ? s : (s_spellIds[a] = "S:" + a);
        static string FeatIcon(FairyFeatState.FeatAction a)
        {
            switch (a)
            {
                case FairyFeatState.FeatAction.PowerAttack: return "icon_abil_powerattack";
                case FairyFeatState.FeatAction.FeyBlink: return "icon_abil_seasonstep";
                case FairyFeatState.FeatAction.TelekineticShove: return "icon_abil_unseenshove";
                case FairyFeatState.FeatAction.TelepathicMessage: return "icon_abil_mindmessage";
                default: return "icon_abil_generic_feat";
            }
        }
        /// <summary>
        /// Lower-cases and keeps only letters, e.g. "Hunter's Mark" -&gt; "huntersmark", the form
        /// Borrowed and Keywords use.
        /// </summary>
        static string Key(string s) => new string((s ?? "").ToLowerInvariant().Where(char.IsLetter).ToArray());

        static string IconForName(string name, string group)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Group is part of the key because the generic fallback differs between class and race
            // for the same name.
            string cacheKey = group + "|" + name;
            if (s_iconByName.TryGetValue(cacheKey, out string cached)) return cached;
            string k = Key(name), icon = null;
            if (FairyEmbeddedIcons.Has("icon_abil_" + k)) icon = "icon_abil_" + k;
            else if (Borrowed.TryGetValue(k, out string b)) icon = b;
            // Only reached when neither an embedded icon nor a Borrowed entry matched; this scans
            // every spell definition, so the result is cached below.
            if (icon == null)
                foreach (var sp in FairySpellDefs.All)
                {
                    string dk = Key(Localization.instance.Localize(sp.DisplayNameToken));
                    // Empty keys are skipped so a name with no letters never matches a spell whose
                    // localized name also has none.
                    if (dk.Length > 0 && dk == k) { icon = sp.IconName; break; }
                }
            // Keywords are tried in array order and the first substring hit wins, e.g.
            // "firestrike" takes "fire" before "strike".
            if (icon == null) foreach (var kw in Keywords) if (k.Contains(kw[0])) { icon = kw[1]; break; }
            if (icon == null) icon = "icon_abil_generic_" + group;
            s_iconByName[cacheKey] = icon;
            return icon;
        }

        // ---- the 10-slot layout the player arranges: "|"-joined ids persisted on the character ----
        static string Raw(Player p) => (p != null && p.m_customData != null && p.m_customData.TryGetValue(LayoutKey, out string s)) ? s : null;
        public static string[] Layout(Player p)
        {
            var l = new string[SlotCount];
            if (p == null) return l;
            string raw = Raw(p);
            long owner = p.GetPlayerID();
            // Cache hit only when the raw string and the player id both match; the same array
            // instance is returned, so callers that edit it must Clone first, as PlaceNewAbilities
            // does.
            if (s_layout != null && raw == s_layoutRaw && owner == s_layoutOwner) return s_layout;
            if (raw != null)
            {
                var parts = raw.Split('|');
                // Extra parts past ten are ignored and short strings leave the rest null; empty
                // parts are stored as null.
                for (int i = 0; i < SlotCount && i < parts.Length; i++) l[i] = string.IsNullOrEmpty(parts[i]) ? null : parts[i];
            }
            // Slot 1 (index 0) is CastSpell, reserved outside the ability layout: move any id an older save
            // stored there to the first empty slot.
            if (l[0] != null) { int e = FirstEmpty(l); if (e > 0) l[e] = l[0]; l[0] = null; }
            s_layout = l; s_layoutRaw = raw; s_layoutOwner = owner;
            return l;
        }
        public static void Save(Player p, string[] l)
        {
            if (p == null || p.m_customData == null) return;
            p.m_customData[LayoutKey] = string.Join("|", l.Select(x => x ?? ""));
            // Dropping the cached array forces the next Layout call to re-parse; the raw-string
            // compare alone would also catch the change, but a caller could have edited the cached
            // array in place.
            s_layout = null;
        }
        public static void Clear(Player p)
        {
            if (p == null || p.m_customData == null) return;
            p.m_customData.Remove(LayoutKey);
            p.m_customData.Remove(SeenKey);
            s_layout = null;
        }
        public static int FirstEmpty(string[] l)
        {
            // Starts at 1 because slot 1 is CastSpell; -1 means every ability slot is taken.
            for (int i = 1; i < l.Length; i++) if (l[i] == null) return i;
            return -1;
        }
        // Home slot of an id: class abilities in slots 2-3, race abilities 4-5, feats 6-9; -1 = none.
        static int HomeSlot(string id)
        {
            switch (id)
            {
                case "C1": return 1; case "C2": return 2; case "R1": return 3; case "R2": return 4;
            }
            var fa = FefHotbar.FeatOf(id);
            // Feat actions map to slots 6-9 by enum value; values above 3 are clamped to slot 9
            // and negatives to slot 6, so several feats can share a home slot and the later ones
            // fall through to FirstEmpty.
            return fa.HasValue ? 5 + Mathf.Clamp((int)fa.Value, 0, 3) : -1;
        }

        /// <summary>Spells the player has placed on the hotbar.</summary>
        public static HashSet<FairyAbility> SpellsOnBar(Player p)
        {
            var s = new HashSet<FairyAbility>();
            if (p == null || !On) return s;
            foreach (string id in Layout(p)) { var sp = SpellOf(id); if (sp.HasValue) s.Add(sp.Value); }
            return s;
        }
        /// <summary>Abilities new since the player last looked drop into their home slot once, other free slots otherwise.</summary>
        public static void PlaceNewAbilities(Player p)
        {
            if (p == null || p.m_customData == null) return;
            string[] l = (string[])Layout(p).Clone();
            string rawSeen;
            var seen = new HashSet<string>((p.m_customData.TryGetValue(SeenKey, out rawSeen) && !string.IsNullOrEmpty(rawSeen)) ? rawSeen.Split(',') : new string[0]);
            bool changed = false, seenChanged = false;
            // Background features that are no longer available leave their slot and count as new again if they return.
            var avail = Available(p).ToList();
            var availIds = new HashSet<string>(avail.Select(x => x.Id));
            // Only "B:" ids are swept out; class, race, feat and spell ids stay in their slots
            // while unavailable, and SlotDescription then shows them as "not available".
            for (int i = 1; i < l.Length; i++) if (l[i] != null && l[i].StartsWith("B:") && !availIds.Contains(l[i])) { seen.Remove(l[i]); seenChanged = true; l[i] = null; changed = true; }
            foreach (var a in avail.Where(x => !x.Id.StartsWith("S:"))) // spells are not placed automatically
            {
                // Seen ids are skipped even when absent from the layout, so an ability the player
                // cleared from the bar is not put back.
                if (seen.Contains(a.Id)) continue; // acted on before: leave wherever the player put it
                seen.Add(a.Id); seenChanged = true;
                // Already on the bar: marked seen above, no move.
                if (l.Contains(a.Id)) continue;
                int home = HomeSlot(a.Id);
                // A free home slot wins; if it's taken or there is none, the first empty slot from
                // 2 on is used, and with no free slot the id is marked seen but stays off the bar.
                int slot = home >= 1 && l[home] == null ? home : FirstEmpty(l);
                if (slot >= 0) { l[slot] = a.Id; changed = true; }
            }
            // Saving when no layout is stored yet writes the key even with nothing placed, so
            // later calls see a stored layout (possibly all empty).
            if (changed || Raw(p) == null) Save(p, l);
            // Seen ids are persisted comma-joined, so an id containing a comma would split on
            // reload.
            if (seenChanged) p.m_customData[SeenKey] = string.Join(",", seen);
        }
        public static string SlotDescription(int i)
        {
            var p = Player.m_localPlayer;
            if (p == null) return "empty";
            if (i == 0) return "cast the selected spell";
            string id = Layout(p)[i];
            if (id == null) return "empty";
            var a = Available(p).FirstOrDefault(x => x.Id == id);
            return a == null ? "not available" : a.Name;
        }
        /// <summary>
        /// Config entries left unbound count as on, so the hotbar is active before Init runs.
        /// </summary>
        public static bool On => Enabled == null || Enabled.Value;
        /// <summary>Hotbar on and ItemRow on: the game's item bar is shown as a row of the hotbar.</summary>
        public static bool ItemRowOn => On && (ItemRow == null || ItemRow.Value);
        /// <summary>True: the item row is above the ability bar (18 keys in a 2x9 grid).</summary>
        public static bool ItemsFirst => ItemRowOnTop == null || ItemRowOnTop.Value;

        // ---- input gating ----
        /// <summary>The build piece selection is open, or the player is in build placement mode.</summary>
        public static bool BuildingUiOpen(Player p)
        {
            // Any exception from the HUD or player query is treated as "not building".
            try { return Hud.IsPieceSelectionVisible() || (p != null && p.InPlaceMode()); } catch { return false; }
        }
        /// <summary>True while any text field has focus or an in-game UI a key must not punch through.</summary>
        public static bool InputBlocked()
        {
            // A bound key still passes through our text fields unless they announce themselves.
            if (FefKeys.Typing || FairyBagOfHolding.SearchFocused) return true;
            if (Chat.instance != null && Chat.instance.HasFocus()) return true;
            if (Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible()) return true;
            return false;
        }
        static int s_frame = -1;
        static readonly HashSet<string> s_pressed = new HashSet<string>();
        /// <summary>True the frame the configured key for this slot id is pressed (and no blocking field has focus).
        /// All modifiers of the binding must be held.</summary>
        public static bool Pressed(string id)
        {
            int fc = Time.frameCount;
            // Keys are polled once per frame and the result is shared by every Pressed call in
            // that frame.
            if (s_frame != fc)
            {
                s_frame = fc; s_pressed.Clear();
                var p = Player.m_localPlayer;
                if (p != null && On && !InputBlocked())
                {
                    var l = Layout(p);
                    // Slot 1 (index 0) is CastSpell and is not handled here.
                    for (int i = 1; i < SlotCount; i++)
                    {
                        if (l[i] == null || SlotKeys[i] == null) continue;
                        var sh = SlotKeys[i].Value;
                        if (sh.MainKey == KeyCode.None) continue;
                        // Every pressed slot is recorded, so two slots holding the same id both
                        // fire it.
                        if (FefKeys.Down(sh.MainKey) && sh.Modifiers.All(FefKeys.Held)) s_pressed.Add(l[i]);
                    }
                }
            }
            return s_pressed.Contains(id);
        }
        /// <summary>Debugger: make the slot's key "fire" this frame without touching Input; Pressed(id) then returns true for this frame.</summary>
        public static void DebugPress(string id) { s_frame = Time.frameCount; s_pressed.Add(id); }
        /// <summary>
        /// Dashes are stripped from the key description, e.g. "Ctrl-P" becomes "CtrlP".
        /// </summary>
        public static string KeyLabel(int i) => SlotKeys[i] != null ? FairyKeybinds.Describe(SlotKeys[i]).Replace("-", "") : "";
    }
}
