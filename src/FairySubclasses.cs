using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    /// <summary>A class subtype, picked once the class's unlock level is reached.</summary>
    public class SubclassDef
    {
        public readonly string Id;
        public readonly string ClassId;
        public readonly string Name;
        public readonly string Description;

        public SubclassDef(string id, string classId, string name, string description)
        {
            Id = id;
            ClassId = classId;
            Name = name;
            Description = description;
        }
    }

    public static class SubclassDefs
    {
        private static readonly SubclassDef[] s_baseDefs =
        {
            new SubclassDef("Berserker", "Barbarian", "Path of the Berserker",
                "Frenzy: while raging, your hits deal an extra 15% damage and attacks cost 20% less stamina."),
            new SubclassDef("BearSpirit", "Barbarian", "Path of the Bear Spirit",
                "Bear Spirit: while raging you also take 50% less fire, frost, lightning, poison and spirit damage."),
            new SubclassDef("Fervent", "Barbarian", "Path of the Fervent",
                "Fervent Strike: while raging, your first hit on each target adds 8 spirit damage (scales with level)."),
            new SubclassDef("Lore", "Bard", "College of Lore",
                "Cutting Words: Bardic Inspiration also saps every enemy within 10m, making them deal 30% less damage for 10s. Magical Secrets: learn Fire Bolt, Magic Missile, Misty Step and Fireball."),
            new SubclassDef("Skald", "Bard", "College of the Skald",
                "Combat Inspiration: Bardic Inspiration also empowers you - +20% damage for 15s. Extra Attack (L6): +10% weapon damage."),
            new SubclassDef("Life", "Cleric", "Life Domain",
                "Disciple of Life: every heal you cast (Channel Divinity, Cure Wounds, Healing Word, Mass Healing Word...) is 50% stronger."),
            new SubclassDef("Light", "Cleric", "Sun Domain",
                "Radiance of the Dawn: your Channel Divinity also scorches every enemy within 10m for 25 fire damage (scales with level). Learn Burning Hands and Fireball."),
            new SubclassDef("Tempest", "Cleric", "Storm Domain",
                "Wrath of the Storm: melee attackers within 5m take 12 lightning damage (scales with level, 2s cooldown). Learn Thunderwave and Shatter."),
            new SubclassDef("Moon", "Druid", "Circle of the Beast",
                "Combat Wild Shape: while in Wild Shape you take 30% less damage and your beast attacks deal 20% more."),
            new SubclassDef("Land", "Druid", "Circle of the Land",
                "Natural Recovery: your spells cost 30% less Eitr. Circle Spells: learn Misty Step and Call Lightning."),
            new SubclassDef("Champion", "Fighter", "Champion",
                "Improved Critical: your weapon attacks score a critical hit on a roll of 19 or 20."),
            new SubclassDef("Tactician", "Fighter", "Tactician",
                "Combat Superiority: learn maneuvers (Trip, Precision, Riposte, Parry...) fuelled by superiority dice (4 d8, back on a short rest). Arm one with G."),
            new SubclassDef("Spellblade", "Fighter", "Spellblade",
                "Spellcasting: learn Fire Bolt, Blade Guard, Shield and Magic Missile (L3), Misty Step (L7)."),
            new SubclassDef("OpenHand", "Monk", "Way of the Open Hand",
                "Open Hand Technique: unarmed hits knock enemies back. Wholeness of Body: Hand of Healing heals 50% more."),
            new SubclassDef("Shadow", "Monk", "Way of Dusk",
                "Shadow Arts: +30% stealth, and learn Pass without Trace and Darkness-cloaked Misty Step."),
            new SubclassDef("Devotion", "Paladin", "Oath of Devotion",
                "Sacred Weapon: your weapon hits deal 10% more damage and add 4 spirit damage."),
            new SubclassDef("Ancients", "Paladin", "Oath of the Green",
                "Aura of Warding: you take 25% less fire, frost, lightning, poison and spirit damage."),
            new SubclassDef("Vengeance", "Paladin", "Oath of Retribution",
                "Vow of Enmity: +25% damage against bosses and against anything below half health."),
            new SubclassDef("Hunter", "Ranger", "Hunter",
                "Colossus Slayer: +8 damage (scales with level) against targets that are already wounded."),
            new SubclassDef("BeastWarden", "Ranger", "Beast Warden",
                "Animal Companion: press your class secondary key to bond with a beast of CR 1/4 or lower (wolf, boar, giant rat, giant frog, giant poisonous snake or stirge). It follows you and fights at your side, gains 10% health per level and +5% damage per proficiency point; Bestial Fury (L11): +50% damage. Press the key again to make it stay, follow or leave."),
            new SubclassDef("NightWarden", "Ranger", "Night Warden",
                "Night Ambush: +50% damage on your first hit against an unhurt target, and +20% stealth."),
            new SubclassDef("Thief", "Rogue", "Thief",
                "Fast Hands / Second-Story Work: every action costs 15% less stamina."),
            new SubclassDef("Assassin", "Rogue", "Assassin",
                "Assassinate: +60% damage against creatures that haven't noticed you yet."),
            new SubclassDef("Spellthief", "Rogue", "Spellthief",
                "Spellcasting: learn Minor Illusion, Mage Armor and Shield (L3), Invisibility (L7)."),
            new SubclassDef("Draconic", "Sorcerer", "Draconic Bloodline",
                "Draconic Resilience: +2 max health per level. Elemental Affinity (L6): your fire spells deal 25% more damage."),
            new SubclassDef("ChaosSorcery", "Sorcerer", "Chaos Sorcery",
                "Wild Magic Surge: after a leveled spell, a d20 roll of 1 rolls on the d100 surge table (fire, flight, invisibility, healing, hens...). Tides of Chaos (G): advantage on your next attack or save, once per long rest - your next leveled spell then surges and brings it back."),
            new SubclassDef("Fiend", "Warlock", "The Fiend",
                "Dark One's Blessing: killing a creature heals you for 10 (scales with level)."),
            new SubclassDef("FeyPatron", "Warlock", "The Fey Patron",
                "Misty Escape: dropping below 30% health teleports you away and turns you invisible for 5s (60s cooldown)."),
            new SubclassDef("Evocation", "Wizard", "School of Evocation",
                "Empowered Evocation: your damaging spells deal 25% more damage."),
            new SubclassDef("Abjuration", "Wizard", "School of Warding",
                "Warding Shield: your ward is twice as strong, and Shield/Mage Armor last twice as long."),
            new SubclassDef("Alchemist", "Runesmith", "Alchemist",
                "Alchemical Savant: your heals are 50% stronger and Goodberry makes twice as many berries."),
            new SubclassDef("Siegesmith", "Runesmith", "Siegesmith",
                "Arcane Firearm: your spells and Eldritch Cannon deal 25% more damage. Siege Master: ballistae and catapults within 20 m hit at +2 and deal 25% more damage."),
            new SubclassDef("ForgeWarden", "Runesmith", "Forge Warden",
                "Battle Ready: your weapon hits deal 15% more damage and add 5 lightning damage. Forge Defender: press your class secondary key to build a construct that follows you and fights at your side - 10% more health per level, +5% damage per proficiency point, Improved Defender (L15) +25%. Press it again to make it stay or follow, repair it (3 per long rest) or dismiss it."),
        };

        /// <summary>The base subclasses, followed by the FefSubclasses120 and FefPatrons sets.</summary>
        public static readonly SubclassDef[] All = s_baseDefs.Concat(FefSubclasses120.New).Concat(FefPatrons.New).ToArray();

        private static Dictionary<string, SubclassDef> _byId;

        public static SubclassDef Get(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }
            if (_byId == null)
            {
                _byId = All.ToDictionary(d => d.Id, StringComparer.OrdinalIgnoreCase);
            }
            SubclassDef d2;
            return _byId.TryGetValue(id, out d2) ? d2 : null;
        }

        /// <summary>Options offered for a class: optional subclasses the DM hasn't switched on drop out.</summary>
        public static IEnumerable<SubclassDef> ForClass(string classId)
        {
            return All.Where(d => d.ClassId == classId && FefPatrons.Offered(d.Id));
        }

        /// <summary>Character level at which each class picks its subclass.</summary>
        public static int UnlockLevel(string classId)
        {
            switch (classId)
            {
                case "Cleric": case "Sorcerer": case "Warlock":
                    return 1;
                case "Druid": case "Wizard":
                    return 2;
                default:
                    return 3;
            }
        }
    }

    public static class Subclass
    {
        public const string Key = "fairyrace.subclass";
        private static readonly int ZdoKey = Key.GetStableHashCode();

        public static string GetStored(Player player)
        {
            if (player == null)
            {
                return null;
            }
            if (player.m_nview != null && player.m_nview.IsValid() && player.m_nview.IsOwner())
            {
                return player.m_customData != null && player.m_customData.TryGetValue(Key, out string own) ? own : null;
            }
            ZDO zdo = player.m_nview != null ? player.m_nview.GetZDO() : null;
            string z = zdo != null ? zdo.GetString(ZdoKey, "") : "";
            return string.IsNullOrEmpty(z) ? null : z;
        }

        public static string Get(Player player)
        {
            SubclassDef def = SubclassDefs.Get(GetStored(player));
            if (def == null)
            {
                return null;
            }
            if (PlayerClass.Get(player) != def.ClassId)
            {
                return null;
            }
            if (PlayerLevel.Level(player) < SubclassDefs.UnlockLevel(def.ClassId))
            {
                return null;
            }
            return def.Id;
        }

        public static bool Is(Player player, string id)
        {
            return player != null && Get(player) == id;
        }

        public static void Set(Player player, string id)
        {
            if (player == null)
            {
                return;
            }
            if (player.m_customData == null)
            {
                player.m_customData = new Dictionary<string, string>();
            }
            if (string.IsNullOrEmpty(id))
            {
                player.m_customData.Remove(Key);
            }
            else
            {
                player.m_customData[Key] = id;
            }
            ZNetView view = player.m_nview;
            if (view != null && view.IsValid() && view.IsOwner())
            {
                view.GetZDO().Set(ZdoKey, id ?? "");
            }
        }

        /// <summary>Null when the player may pick this subclass, otherwise why not.</summary>
        public static string CanChoose(Player player, SubclassDef def)
        {
            if (player == null || def == null)
            {
                return "Unknown subclass.";
            }
            string cls = PlayerClass.Get(player);
            if (cls == null)
            {
                return "Pick a class first.";
            }
            if (cls != def.ClassId)
            {
                return def.Name + " is a " + def.ClassId + " subclass.";
            }
            if (!FefPatrons.Offered(def.Id))
            {
                return def.Name + " is an optional subclass the DM hasn't switched on (" + FefPatrons.OptionText(def.Id) + ").";
            }
            int need = SubclassDefs.UnlockLevel(cls);
            int have = PlayerLevel.Level(player);
            if (have < need)
            {
                return cls + "s choose a subclass at character level " + need + " (you're level " + have + ").";
            }
            return null;
        }

        public static string Describe(Player player)
        {
            SubclassDef def = SubclassDefs.Get(GetStored(player));
            string cls = PlayerClass.Get(player);
            if (cls == null)
            {
                return "Subclass: pick a class first.";
            }
            if (def == null || def.ClassId != cls)
            {
                int need = SubclassDefs.UnlockLevel(cls);
                if (PlayerLevel.Level(player) < need)
                {
                    return "Subclass: unlocks at character level " + need + ".";
                }
                return "Subclass: none chosen yet - click Choose Subclass.";
            }
            bool active = Get(player) != null;
            return "Subclass: " + def.Name + (active ? "" : " (inactive until level " + SubclassDefs.UnlockLevel(cls) + ")") + " - " + def.Description;
        }

        // Spells a subclass grants, with the character level they unlock at (never before
        // the subclass itself unlocks).
        private static readonly (string subclass, FairyAbility ability, int lvl)[] SpellGrants =
        {
            ("Lore", FairyAbility.FireBolt, 3), ("Lore", FairyAbility.MagicMissile, 3),
            ("Lore", FairyAbility.MistyStep, 6), ("Lore", FairyAbility.Fireball, 6),
            ("Light", FairyAbility.BurningHands, 1), ("Light", FairyAbility.Fireball, 5),
            ("Tempest", FairyAbility.Thunderwave, 1), ("Tempest", FairyAbility.Shatter, 3),
            ("Land", FairyAbility.MistyStep, 3), ("Land", FairyAbility.CallLightning, 5),
            ("Spellblade", FairyAbility.FireBolt, 3), ("Spellblade", FairyAbility.BladeGuard, 3),
            ("Spellblade", FairyAbility.Shield, 3), ("Spellblade", FairyAbility.MagicMissile, 3),
            ("Spellblade", FairyAbility.MistyStep, 7),
            ("Shadow", FairyAbility.PassWithoutTrace, 3), ("Shadow", FairyAbility.MistyStep, 6),
            ("Spellthief", FairyAbility.MinorIllusion, 3), ("Spellthief", FairyAbility.MageArmor, 3),
            ("Spellthief", FairyAbility.Shield, 3), ("Spellthief", FairyAbility.Invisibility, 7),
        };

        /// <summary>Character level at which the subclass grants the ability's spell.</summary>
        public static int SpellUnlockLevel(Player player, FairyAbility a)
        {
            SubclassDef def = SubclassDefs.Get(GetStored(player));
            if (def == null || PlayerClass.Get(player) != def.ClassId)
            {
                return int.MaxValue;
            }
            return SpellUnlockLevelFor(def, a);
        }

        /// <summary>Same gate, for a specific subclass (chart display, no character state).</summary>
        public static int SpellUnlockLevelFor(SubclassDef def, FairyAbility a)
        {
            if (def == null)
            {
                return int.MaxValue;
            }
            int gate = int.MaxValue;
            foreach ((string id, FairyAbility ability, int lvl) in SpellGrants)
            {
                if (id == def.Id && ability == a)
                {
                    gate = Math.Min(gate, Math.Max(lvl, SubclassDefs.UnlockLevel(def.ClassId)));
                }
            }
            foreach ((string id, FairyAbility ability, int lvl) in FefSubclasses120.Grants)
            {
                if (id == def.Id && ability == a)
                {
                    gate = Math.Min(gate, Math.Max(lvl, SubclassDefs.UnlockLevel(def.ClassId)));
                }
            }
            foreach ((string id, FairyAbility ability, int lvl) in FefPatrons.Grants)
            {
                if (id == def.Id && ability == a)
                {
                    gate = Math.Min(gate, Math.Max(lvl, SubclassDefs.UnlockLevel(def.ClassId)));
                }
            }
            return gate;
        }

        public static IEnumerable<string> SubclassesGranting(FairyAbility a)
        {
            return SpellGrants.Concat(FefSubclasses120.Grants).Concat(FefPatrons.Grants).Where(g => g.ability == a)
                .Select(g => SubclassDefs.Get(g.subclass)?.Name ?? g.subclass).Distinct();
        }
    }

    public class FairySubclassPicker : MonoBehaviour
    {
        private static FairySubclassPicker s_instance;

        public static void Toggle()
        {
            Player local = Player.m_localPlayer;
            if (local == null)
            {
                return;
            }
            FairySubclassPicker picker = local.GetComponent<FairySubclassPicker>()
                ?? local.gameObject.AddComponent<FairySubclassPicker>();
            picker.SetOpen(!picker._open);
        }

        public static bool IsOpen { get { return s_instance != null && s_instance._open; } }

        private Rect _rect = new Rect(0f, 0f, 680f, 560f);
        private bool _open;
        private Vector2 _scroll;
        private string _message;

        private void SetOpen(bool open)
        {
            if (_open == open)
            {
                return;
            }
            _open = open;
            s_instance = this;
            _message = null;
            try { GUIManager.BlockInput(open); }
            catch { }
            if (open)
            {
                float scale = UiScale;
                _rect.x = (Screen.width / scale - _rect.width) / 2f;
                _rect.y = (Screen.height / scale - _rect.height) / 2f;
            }
        }

        private void Update()
        {
            if (!_open)
            {
                return;
            }
            Player p = GetComponent<Player>();
            if (p == null || p != Player.m_localPlayer || p.IsDead())
            {
                SetOpen(false);
                return;
            }
            if (FefEscGuard.Pressed())
            {
                SetOpen(false);
            }
        }

        private void OnDestroy()
        {
            if (_open)
            {
                try { GUIManager.BlockInput(false); }
                catch { }
            }
        }

        private static float UiScale { get { return Mathf.Max(1f, Screen.height / 1080f)*FefAccessibility.UiScale; } }

        private GUIStyle _title, _body, _button, _small, _window;
        private static Texture2D s_bg;

        private void EnsureStyles()
        {
            if (_title != null)
            {
                return;
            }
            if (s_bg == null)
            {
                s_bg = new Texture2D(1, 1);
                s_bg.SetPixel(0, 0, new Color(0.13f, 0.10f, 0.08f, 1f));
                s_bg.Apply();
            }
            _window = new GUIStyle(GUI.skin.window);
            _window.normal.background = s_bg;
            _window.onNormal.background = s_bg;
            _window.padding = new RectOffset(16, 16, 12, 12);
            _title = new GUIStyle(GUI.skin.label) { fontSize = 24, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            _title.normal.textColor = new Color(1f, 0.85f, 0.5f);
            _body = new GUIStyle(GUI.skin.label) { fontSize = 17, wordWrap = true };
            _body.normal.textColor = new Color(0.95f, 0.9f, 0.8f);
            _small = new GUIStyle(GUI.skin.label) { fontSize = 15, wordWrap = true, fontStyle = FontStyle.Italic };
            _small.normal.textColor = new Color(0.85f, 0.8f, 0.7f);
            _button = new GUIStyle(GUI.skin.button) { fontSize = 17 };
        }

        private void OnGUI()
        {
            FefImguiSkin.Use();
            if (!_open)
            {
                return;
            }
            EnsureStyles();
            GUI.depth = -1000;
            Matrix4x4 prev = GUI.matrix;
            float scale = UiScale;
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(scale, scale, 1f));
            GUI.color = Color.white;
            GUI.contentColor = Color.white;
            GUI.backgroundColor = Color.white;
            _rect = GUI.Window(0x5ABC1A55, _rect, DrawWindow, "", _window);
            GUI.matrix = prev;
        }

        private void DrawWindow(int id)
        {
            Player p = Player.m_localPlayer;
            if (p == null)
            {
                SetOpen(false);
                return;
            }
            string cls = PlayerClass.Get(p);
            if (GUI.Button(new Rect(_rect.width - 46f, 10f, 34f, 30f), "X", _button))
            {
                SetOpen(false);
                return;
            }
            GUILayout.Label(FefLoc.L("Choose Subclass"), _title);
            GUILayout.Space(4f);
            if (cls == null)
            {
                GUILayout.Label(FefLoc.L("You don't have a class yet. Pick one on the Character Sheet's Class tab first."), _body);
            }
            else
            {
                int unlock = SubclassDefs.UnlockLevel(cls);
                GUILayout.Label(FefLoc.L(cls + " subclasses unlock at character level " + unlock + " (you're level " + PlayerLevel.Level(p) + "). The first pick is free; after that only a trader reset changes it."), _small);
                GUILayout.Label(FefLoc.L(Subclass.Describe(p)), _body);
                GUILayout.Space(6f);
                _scroll = GUILayout.BeginScrollView(_scroll, GUILayout.Height(260f));
                string current = Subclass.GetStored(p);
                foreach (SubclassDef def in SubclassDefs.ForClass(cls))
                {
                    GUILayout.BeginVertical(GUI.skin.box);
                    bool chosen = def.Id == current;
                    GUILayout.Label(FefLoc.L(def.Name + (chosen ? "  (current)" : "")), _body);
                    GUILayout.Label(FefLoc.L(def.Description), _small);
                    GUI.enabled = !chosen;
                    if (GUILayout.Button(FefLoc.L(chosen ? "Chosen" : "Choose " + def.Name), _button))
                    {
                        string why = Subclass.CanChoose(p, def);
                        if (why == null && ChoiceLock.SubclassLocked(p))
                        {
                            why = "Already chosen. Visit a trader (Haldor, Hildir...) and use Reset Race, Class & Feats to change it.";
                        }
                        if (why != null)
                        {
                            _message = why;
                        }
                        else
                        {
                            Subclass.Set(p, def.Id);
                            _message = "You are now following the " + def.Name + ".";
                            p.Message(MessageHud.MessageType.Center, FefLoc.L(_message));
                        }
                    }
                    GUI.enabled = true;
                    GUILayout.EndVertical();
                }
                GUILayout.EndScrollView();
            }
            if (!string.IsNullOrEmpty(_message))
            {
                GUILayout.Label(FefLoc.L(_message), _body);
            }
            GUILayout.FlexibleSpace();
            if (GUILayout.Button(FefLoc.L("Close"), _button))
            {
                SetOpen(false);
            }
            GUI.DragWindow();
        }
    }
}
