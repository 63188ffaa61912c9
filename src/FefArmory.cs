/*
 * Builds a catalog of custom weapons, shields, armour pieces and looted relics, and registers each
 * one with Jotunn as a clone of a vanilla item. The static constructor fills Defs and RelicDefs
 * with plain Def records. RegisterItems, which needs the vanilla prefabs to be loaded, turns each
 * Def into a CustomItem and changes it according to its Kind. Weapons get their Tune applied and,
 * like shields, are passed to Held. Held swaps the vanilla held mesh for a generated one through
 * Fit, and then queues thumbnail renders through RenderIcons. Outcomes are collected in the shared
 * static lists Registered, Failed, FitLog and Icons, and Status reports them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using static ItemDrop.ItemData;

namespace FairyRace
{
    // Weapons, shields, armour sets and looted relics. Each is a custom item
    // derived from a vanilla one. Some weapons just need their damage retyped -
    // a rapier is a sword that pierces - and each weapon carries its WProp
    // traits (finesse, light, ranged, thrown, reach, ...).
    public static class FefArmory
    {
        /// <summary>
        /// Put in front of a Def's Id to make its prefab name, e.g. "Rapier" becomes
        /// "FEF_ARM_Rapier". RegisterItems uses that name to tell whether the item already exists.
        /// </summary>
        public const string Prefix = "FEF_ARM_";

        /// <summary>
        /// Holds the bench items in the order they were added: weapons, then shields, then armour.
        /// IsArmoryId and Get search only this list, so relic ids are not found there.
        /// </summary>
        public static readonly List<Def> Defs = new List<Def>();
        public static readonly List<Def> RelicDefs = new List<Def>(); // the looted set (talents, shops, never on the bench)
        // Each weapon's flags by its localization token.
        public static readonly Dictionary<string, WProp> PropsByName = new Dictionary<string, WProp>();
        /// <summary>
        /// Ids that went through ItemManager.AddItem. Failed holds "id (reason)" strings for defs
        /// that were skipped or threw. Both lists feed the RegisterItems summary and Status.
        /// </summary>
        public static readonly List<string> Registered = new List<string>();
        public static readonly List<string> Failed = new List<string>();

        /// <summary>
        /// Runs a linear scan of Defs. Null returns false without scanning, and a relic id returns
        /// false because RelicDefs is not searched.
        /// </summary>
        public static bool IsArmoryId(string id)
        {
            // Defs holds a few dozen entries, so a linear Any is enough here.
            return id != null && Defs.Any(d => d.Id == id);
        }

        // The vanilla armour material of each armour item (StableHashCode of
        // the prefab -> material and set id).
        public static readonly Dictionary<int, KeyValuePair<Material, string>> SkinOf
            = new Dictionary<int, KeyValuePair<Material, string>>();

        /// <summary>
        /// Returns the bench Def with this exact Id, or null for an unknown id or a relic id.
        /// </summary>
        public static Def Get(string id)
        {
            return Defs.FirstOrDefault(d => d.Id == id);
        }

        // The armory's rendered icons by item id (shield ids carry the emblem:
        // "TowerShield#2"), and how many renders are queued.
        public static readonly Dictionary<string, Sprite> Icons = new Dictionary<string, Sprite>();
        /// <summary>
        /// Counts the renders FefIconFrame accepted. Kit icons are stored in Icons without a
        /// render, so Status can show more icons than were queued.
        /// </summary>
        public static int IconsQueued = 0;

        // Shields whose up axis is flipped when fitted.
        public static readonly HashSet<string> FlipShield = new HashSet<string>();

        // The hand crossbow's shared item name, set when it is tuned.
        public static string HandCrossbowName;

        /// <summary>
        /// Used in the Longbow's Tune as a damage factor: Scale multiplies its damages by 1.15, so
        /// a base of 40 becomes 46.
        /// </summary>
        public const float RelicBowLength = 1.15f;

        /// <summary>
        /// Runs once, before any static member is used. Every Def is built here as plain data;
        /// nothing touches the game until RegisterItems. The order matters: PropsByName is filled
        /// after the bench items and before the relics are added, so relics never get an entry
        /// there.
        /// </summary>
        static FefArmory()
        {
            // Adds one weapon Def. The Tune action is only stored here. RegisterItems later calls
            // it on the clone's SharedData, so it can change only the new item. Req is a list of
            // (prefab name, amount) pairs.
            void W(string id, string name, string desc, string bas, WProp pr, string station,
                   int lvl, Action<SharedData> tune, params (string, int)[] req)
            {
                Defs.Add(new Def { Id = id, Name = name, Desc = desc, Base = bas, Kind = Kind.Weapon,
                    Props = pr, Station = station, Level = lvl, Tune = tune, Req = req });
            }

            // Retype with pierce 1 moves the whole slash+pierce+blunt total into pierce. The base
            // sword's damage amount is kept and only its type changes.
            W("Rapier", "Rapier", "A slender thrusting sword with a swept hilt. It pierces rather than cuts. Finesse: it uses the better of your Strength and Dexterity.", "SwordIron", WProp.Finesse,
              CraftingStations.Forge, 2, s => Retype(s, pierce: 1f), ("Iron", 14), ("Wood", 2), ("LeatherScraps", 3));

            // Keeps the base damage and cuts attack stamina by 15%, e.g. 10 becomes 8.5.
            W("Scimitar", "Scimitar", "A curved, broad-tipped blade made for fast cuts. Finesse and light.", "SwordBronze", WProp.Finesse | WProp.Light,
              CraftingStations.Forge, 1,
              s => { s.m_attack.m_attackStamina *= 0.85f; },
              ("Bronze", 8), ("Wood", 2), ("LeatherScraps", 2));

            // Built from an atgeir but retyped to pure blunt, so its physical damage all
            // bludgeons.
            W("Quarterstaff", "Quarterstaff", "A long iron-shod staff. Swung with both hands, it bludgeons; a simple weapon that Monks know well.", "AtgeirBronze", WProp.None,
              CraftingStations.Forge, 1, s => Retype(s, blunt: 1f),
              ("FineWood", 8), ("Bronze", 2), ("LeatherScraps", 2));

            // A null Tune keeps the base mace's stats unchanged. Its model axes are forced further
            // down, the same way as the clubs.
            W("Warhammer", "Warhammer", "A steel hammer head with a spike behind it, on a stout haft. It uses your Strength.", "MaceIron", WProp.None,
              CraftingStations.Forge, 2, null,
              ("Iron", 12), ("ElderBark", 4), ("LeatherScraps", 2));

            // Pure slash on an atgeir base. Heavy, TwoHanded and Reach are only flags in
            // PropsByName; they do not change stats here.
            W("Glaive", "Glaive", "A long blade on a pole, swung in wide cuts. Heavy, two-handed, with reach.", "AtgeirIron", WProp.Heavy | WProp.TwoHanded | WProp.Reach,
              CraftingStations.Forge, 2, s => Retype(s, slash: 1f),
              ("Iron", 18), ("ElderBark", 6), ("LeatherScraps", 2));

            // The weights add up to 1, so the total is kept: a physical total of 100 becomes 60
            // slash and 40 pierce.
            W("Halberd", "Halberd", "An axe blade, a hook and a spike on a long pole: it cuts and stabs. Heavy, two-handed, with reach.", "AtgeirBlackmetal", WProp.Heavy | WProp.TwoHanded | WProp.Reach,
              CraftingStations.Forge, 4, s => Retype(s, slash: 0.6f, pierce: 0.4f),
              ("BlackMetal", 20), ("FineWood", 8), ("LinenThread", 4));

            // Multiplies damage by 1.15 and the minimum draw duration by 1.2, e.g. 0.5 s becomes
            // 0.6 s. The string flex is switched on further down.
            W("Longbow", "Longbow", "A tall yew bow with a heavy draw: it hits harder than a short bow but takes longer to draw. It uses your Dexterity.", "BowFineWood", WProp.Heavy | WProp.Ranged | WProp.TwoHanded,
              CraftingStations.Workbench, 3,
              s => { Scale(s, RelicBowLength); s.m_attack.m_drawDurationMin *= 1.2f; },
              ("FineWood", 12), ("RoundLog", 6), ("DeerHide", 2), ("Bronze", 2));

            // Damage is scaled to 40% first, e.g. 100 becomes 40. OneHandedCrossbow then makes it
            // a one-handed item. HandCrossbowName is only set when RegisterItems runs this Tune.
            W("HandCrossbow", "Hand Crossbow", "A small crossbow held in one hand. Light and quick to reload, but weaker than a full crossbow. It uses your Dexterity.", "CrossbowArbalest", WProp.Ranged | WProp.Light,
              CraftingStations.Forge, 2,
              s => { Scale(s, 0.4f); OneHandedCrossbow(s); },
              ("Iron", 6), ("FineWood", 6), ("DeerHide", 2));

            // The primary attack range is multiplied by 1.8, e.g. 2 becomes 3.6. The secondary
            // attack gets the same only when the base knife has one, which is why it is
            // null-checked.
            W("Whip", "Whip", "A braided leather lash. It reaches farther than any blade. Finesse, with reach.", "KnifeFlint", WProp.Finesse | WProp.Reach,
              CraftingStations.Workbench, 2,
              s => { Retype(s, slash: 1f); Scale(s, 1.4f); s.m_attack.m_attackRange *= 1.8f; if (s.m_secondaryAttack != null) s.m_secondaryAttack.m_attackRange *= 1.8f; },
              ("LeatherScraps", 8), ("DeerHide", 4), ("Bronze", 1));

            // No Tune: the base spear's damage and throw stay as they are.
            W("Trident", "Trident", "A three-pronged bronze spear. Thrown or thrust, it uses your Strength.", "SpearBronze", WProp.Thrown,
              CraftingStations.Forge, 1, null,
              ("Bronze", 8), ("FineWood", 4));

            // Bigger two-handed blades.
            W("Greatsword", "Greatsword", "A huge two-handed blade, swung in wide cuts. Heavy and two-handed; it uses your Strength.", "Battleaxe", WProp.Heavy | WProp.TwoHanded,
              CraftingStations.Forge, 2, s => { Retype(s, slash: 1f); Scale(s, 0.9f); },
              ("Iron", 22), ("ElderBark", 4), ("LeatherScraps", 3));

            // More one-handed weapons; the smaller ones feel lighter.
            W("Shortsword", "Shortsword", "A short, broad blade made for quick thrusts. It pierces. Finesse and light.", "SwordBronze", WProp.Finesse | WProp.Light,
              CraftingStations.Forge, 1, s => { Retype(s, pierce: 1f); s.m_attack.m_attackStamina *= 0.85f; },
              ("Bronze", 6), ("Wood", 2), ("LeatherScraps", 2));

            // A mace base retyped to blunt. The shield-bypass in the description is not backed by
            // any stat change here.
            W("Flail", "Flail", "A spiked iron ball on a chain, swung from a short haft. It bludgeons and it goes around a shield.", "MaceIron", WProp.None,
              CraftingStations.Forge, 2, s => Retype(s, blunt: 1f),
              ("Iron", 12), ("Wood", 3), ("LeatherScraps", 2));

            W("Morningstar", "Morningstar", "A stout haft topped by a studded steel ball. It pierces through mail.", "MaceIron", WProp.None,
              CraftingStations.Forge, 2, s => Retype(s, pierce: 1f),
              ("Iron", 12), ("ElderBark", 3), ("LeatherScraps", 2));

            // Slash only, with 15% less stamina per swing. Thrown is a PropsByName flag; the base
            // axe's attack is not changed into a throw.
            W("Handaxe", "Handaxe", "A small one-handed axe. Light, and it can be thrown.", "AxeIron", WProp.Thrown | WProp.Light,
              CraftingStations.Forge, 2, s => { Retype(s, slash: 1f); s.m_attack.m_attackStamina *= 0.85f; },
              ("Iron", 6), ("FineWood", 2));

            // A copper knife base with all its physical damage moved to slash.
            W("Sickle", "Sickle", "A hooked blade on a short handle: a farmer's tool and a quick weapon. Light.", "KnifeCopper", WProp.Light,
              CraftingStations.Forge, 1, s => Retype(s, slash: 1f),
              ("Copper", 5), ("Wood", 2), ("LeatherScraps", 1));

            W("WarPick", "War Pick", "A hammer-poll and a long curved spike on one haft, made to punch through armour. It pierces.", "MaceIron", WProp.None,
              CraftingStations.Forge, 2, s => Retype(s, pierce: 1f),
              ("Iron", 12), ("ElderBark", 3));

            // Made at the Workbench, unlike most blunt weapons, which use the Forge.
            W("LightHammer", "Light Hammer", "A small hammer, quick and easy to swing. It bludgeons. Light.", "Club", WProp.Light,
              CraftingStations.Workbench, 1, s => Retype(s, blunt: 1f),
              ("Wood", 6), ("Flint", 2), ("LeatherScraps", 1));

            // The difference from the trident: it is lighter, and it pierces.
            W("Javelin", "Javelin", "A slim throwing spear: thrown or thrust, it pierces.", "SpearBronze", WProp.Thrown,
              CraftingStations.Forge, 1, s => { Retype(s, pierce: 1f); Scale(s, 0.9f); },
              ("Bronze", 3), ("FineWood", 3));

            // A ranged blunt weapon.
            W("Sling", "Sling", "A leather sling with a pouch for stones. Whirled and let go, the stone bludgeons. It uses your Dexterity.", "SpearFlint", WProp.Thrown | WProp.Ranged,
              CraftingStations.Workbench, 1, s => { Retype(s, blunt: 1f); Scale(s, 0.6f); },
              ("DeerHide", 2), ("Flint", 4), ("LeatherScraps", 2));

            // Small thrown piercing weapon: finesse, light, thrown.
            W("Dart", "Dart", "A small weighted dart, thrown with a flick of the wrist. It pierces. Finesse, light, thrown.", "SpearFlint", WProp.Finesse | WProp.Thrown | WProp.Light,
              CraftingStations.Workbench, 1,
              s => { Retype(s, pierce: 1f); Scale(s, 0.5f); s.m_attack.m_attackStamina *= 0.6f; },
              ("Flint", 3), ("Wood", 2), ("Feathers", 1));

            // The three clubs are fitted by forced axes: long along the grip,
            // wide up.
            foreach (string mid in new[] { "Flail", "Morningstar", "WarPick" })
            {
                // First throws when no Def has this id. Inside a static constructor that becomes a
                // TypeInitializationException, and the whole class becomes unusable. Every id used
                // in these adjustments must therefore match one added above.
                var d = Defs.First(x => x.Id == mid);
                // Axis indices are 0 = x, 1 = y, 2 = z. With AlignL at 0 or more, Fit skips the
                // measured vanilla extent and maps the model onto these attach axes with no sign
                // taken from the extent.
                d.AlignL = 2; d.AlignW = 0; // long: the grip line; wide: up
            }
            // The crossbow and the whip keep their depth along their width.
            Defs.First(d => d.Id == "HandCrossbow").WideX = true;
            // In Fit, WideX turns the model so that its x axis lies on the wide axis and its depth
            // points along wide×long. IconTurn also picks a different thumbnail angle for WideX
            // items, though the whip's own branch comes first.
            Defs.First(d => d.Id == "Whip").WideX = true;
            // A hand crossbow model is drawn a little larger in hand.
            Defs.First(d => d.Id == "HandCrossbow").Scale = 1.3f;
            // The hand crossbow's forced axes: long along the grip, wide
            // reversed along y; it also flexes its string.
            {
                // Long is z and wide is y, with AlignWSign -1, so the wide direction Fit uses is
                // -y.
                var d = Defs.First(x => x.Id == "HandCrossbow");
                d.AlignL = 2; d.AlignW = 1; d.AlignWSign = -1f;
                // Flex makes Held add a FefBowFlex to each fitted model. AddFlex treats this id as
                // a crossbow.
                d.Flex = true;
            }
            // The longbow takes the drawn-bow flex too.
            Defs.First(d => d.Id == "Longbow").Flex = true;
            // The warhammer uses the same forced axes as the clubs.
            { var d = Defs.First(d2 => d2.Id == "Warhammer"); d.AlignL = 2; d.AlignW = 0; }
            // This is the in-hand model scale (Def.Scale), separate from the damage Scale helper.
            // Fit uses it directly for bench weapons.
            Defs.First(d => d.Id == "Whip").Scale = 1.2f;

            // Shields (held, for Knights) and the armour sets.
            void S(string id, string name, string desc, string bas, string station, int lvl,
                   params (string, int)[] req)
            {
                // A shield Def has no Props and no Tune. RegisterItems gives it one variant per
                // emblem, and Held builds the emblem material sets under its Id.
                Defs.Add(new Def { Id = id, Name = name, Desc = desc, Base = bas, Kind = Kind.Shield,
                    Station = station, Level = lvl, Req = req });
            }

            // The Id is the set name plus the part, e.g. "StuddedLeather" + "Chest" =
            // "StuddedLeatherChest". The set name is what FefArmorySkin.Has is asked about later,
            // through the full Id.
            void A(string set, string part, string name, string desc, string bas, float armor,
                   float move, string station, int lvl, params (string, int)[] req)
            {
                Defs.Add(new Def { Id = set + part, Name = name, Desc = desc, Base = bas, Kind = Kind.Armour,
                    Armor = armor, Move = move, Station = station, Level = lvl, Req = req });
            }

            // A relic has an empty Req, the default Forge station and level 1. It gets a generated
            // description ("Sun Blade: a relic of a campaign.") and is flagged Relic, which turns
            // off its recipe in RegisterItems.
            void Rl(string id, string name, string bas)
            {
                RelicDefs.Add(new Def { Id = id, Name = name, Desc = name + ": a relic of a campaign.",
                    Base = bas, Kind = Kind.Weapon, Props = WProp.None, Relic = true, Req = new (string, int)[0] });
            }
            // Changes the entry Rl just added, so it must run right after Rl. It forces the long
            // axis to z and the wide axis to x, like the bench clubs.
            void Rm(string id, string name, string bas) // the clubs
            {
                Rl(id, name, bas);
                RelicDefs[RelicDefs.Count - 1].AlignL = 2;
                RelicDefs[RelicDefs.Count - 1].AlignW = 0;
            }
            // Props are set directly on the relic. Since PropsByName was filled before any relic
            // existed, these bow flags are never entered there.
            void Rb(string id, string name, string bas) // held like the longbow
            {
                Rl(id, name, bas);
                var last = RelicDefs[RelicDefs.Count - 1];
                last.Props = WProp.Heavy | WProp.Ranged | WProp.TwoHanded;
                last.Flex = true;
            }
            // Changing Kind to Shield sends the relic through the shield path: emblem variants,
            // the shield branch of Fit and a FefShieldFace keyed by this relic's own Id.
            void Rs(string id, string name, string bas) // a looted shield
            {
                Rl(id, name, bas);
                var last = RelicDefs[RelicDefs.Count - 1];
                last.Kind = Kind.Shield;
            }

            // This is the only shield id whose held width Fit caps at 0.62 units.
            S("RoundShield", "Round Shield", "A domed round shield of planks with an iron rim and boss. Choose the emblem painted on it when you craft it.",
              "ShieldBanded", CraftingStations.Forge, 1,
              ("FineWood", 10), ("Iron", 4));

            S("HeaterShield", "Heater Shield", "A knight's shield, flat-topped and pointed. Choose the emblem painted on it when you craft it.",
              "ShieldSilver", CraftingStations.Forge, 3,
              ("FineWood", 10), ("Silver", 8));

            S("TowerShield", "Tower Shield", "A tall steel-rimmed shield that covers you from knee to brow. Choose the emblem painted on it when you craft it.",
              "ShieldIronTower", CraftingStations.Forge, 2,
              ("FineWood", 10), ("Iron", 8));

            // The item (stats) is the vanilla armour it is derived from.
            A("StuddedLeather", "Chest", "Studded Leather Armour", "Tough leather set with rows of brass studs. Light armour.",
              "ArmorLeatherChest", armor: 6, move: 0f,
              CraftingStations.Workbench, 2,
              ("LeatherScraps", 8), ("DeerHide", 4), ("Bronze", 1));
            // Armour values are written straight into the clone. RegisterItems also derives the
            // per-level armour from them.
            A("StuddedLeather", "Legs", "Studded Leather Leggings", "Studded leather for the legs. Light armour.",
              "ArmorLeatherLegs", armor: 5, move: 0f,
              CraftingStations.Workbench, 2,
              ("LeatherScraps", 6), ("DeerHide", 3), ("Bronze", 1));
            A("StuddedLeather", "Helm", "Studded Leather Cap", "A leather cap with a ring of brass studs. Light armour.",
              "HelmetLeather", armor: 4, move: 0f,
              CraftingStations.Workbench, 2,
              ("LeatherScraps", 4), ("DeerHide", 2), ("Bronze", 1));

            // A Forge level 1 piece made of Bronze. Its stats come from the armor and move
            // arguments, not from the iron base item.
            A("ChainShirt", "Chest", "Chain Shirt", "A shirt of interlocking rings, worn over padding. Medium armour.",
              "ArmorIronChest", armor: 10, move: 0f,
              CraftingStations.Forge, 1,
              ("Bronze", 10), ("DeerHide", 2));
            A("ChainShirt", "Legs", "Mail Chausses", "Mail leggings to go with a chain shirt. Medium armour.",
              "ArmorIronLegs", armor: 8, move: 0f,
              CraftingStations.Forge, 1,
              ("Bronze", 8), ("DeerHide", 2));
            A("ChainShirt", "Helm", "Mail Coif", "A hood of mail that covers the head and neck, the face left open. Medium armour.",
              "HelmetIron", armor: 7, move: 0f,
              CraftingStations.Forge, 1,
              ("Bronze", 5), ("LeatherScraps", 2));

            // The base is bronze armour, but the recipe asks for Iron. Only the mesh and material
            // come from the base.
            A("Breastplate", "Chest", "Breastplate", "A fitted steel breastplate and backplate over a padded gambeson. Medium armour.",
              "ArmorBronzeChest", armor: 16, move: 0f,
              CraftingStations.Forge, 2,
              ("Iron", 16), ("DeerHide", 2), ("LeatherScraps", 4));
            A("Breastplate", "Legs", "Leather Breeches and Knee Cops", "Sturdy breeches with steel knee cops. Medium armour.",
              "ArmorBronzeLegs", armor: 12, move: 0f,
              CraftingStations.Forge, 2,
              ("Iron", 12), ("LeatherScraps", 4));
            A("Breastplate", "Helm", "Kettle Hat", "A round steel helmet with a wide brim. Medium armour.",
              "HelmetBronze", armor: 12, move: 0f,
              CraftingStations.Forge, 2,
              ("Iron", 8), ("LeatherScraps", 2));

            // A negative move is written to m_movementModifier. Here -0.02 takes two hundredths
            // off movement.
            A("HalfPlate", "Chest", "Half Plate", "Shaped plates over the torso, pauldrons and vambraces, a gorget at the neck. Medium armour.",
              "ArmorCarapaceChest", armor: 22, move: -0.02f,
              CraftingStations.Forge, 3,
              ("Iron", 18), ("Silver", 6), ("WolfPelt", 2));
            A("HalfPlate", "Legs", "Half Plate Legs", "Cuisses over the thighs, knee cops and greaves. Medium armour.",
              "ArmorCarapaceLegs", armor: 18, move: -0.01f,
              CraftingStations.Forge, 3,
              ("Iron", 14), ("Silver", 4), ("WolfPelt", 2));
            A("HalfPlate", "Helm", "Bascinet", "A pointed steel helmet over a mail aventail. Medium armour.",
              "HelmetCarapace", armor: 16, move: 0f,
              CraftingStations.Forge, 3,
              ("Iron", 8), ("Silver", 4));

            // The heaviest set: 28 armour with a -0.05 movement modifier. Its per-level armour
            // works out to Round(28/8) = 4.
            A("Plate", "Chest", "Plate Armour", "Interlocking steel plates over the whole upper body. Heavy armour: the best protection there is, and it slows you a little.",
              "ArmorPaddedCuirass", armor: 28, move: -0.05f,
              CraftingStations.Forge, 4,
              ("BlackMetal", 16), ("Iron", 10), ("LinenThread", 10));
            // The legs slow less than the chest: -0.03.
            A("Plate", "Legs", "Plate Legs", "Cuisses, greaves and tassets of steel plate. Heavy armour.",
              "ArmorPaddedGreaves", armor: 24, move: -0.03f,
              CraftingStations.Forge, 4,
              ("BlackMetal", 12), ("Iron", 6), ("LinenThread", 6));
            // Helms in this catalog keep move at 0.
            A("Plate", "Helm", "Great Helm", "A closed steel helm with an eye slit and a plume. Heavy armour.",
              "HelmetPadded", armor: 22, move: 0f,
              CraftingStations.Forge, 4,
              ("BlackMetal", 8), ("Iron", 4), ("LinenThread", 4));

            // Weapons only.
            foreach (var d in Defs)
                if (d.Kind == Kind.Weapon)
                    PropsByName[d.Token] = d.Props;

            // The looted set: never crafted at the bench. Each relic derives
            // from a vanilla item and is sized against its counterpart.
            Rl("RelicSunBlade",          "Sun Blade",                  "SwordBronze");
            // Each relic's base item gives the clone its stats. Its size comes from
            // RelicCounterpart, which can name a different vanilla item, as Sun Blade does here
            // (base SwordBronze, counterpart SwordSilver).
            Rl("RelicDefender",          "Defender",                   "SwordIron");
            Rl("RelicLuckBlade",         "Luck Blade",                 "SwordBronze");
            Rl("RelicTidecaller",        "Tidecaller",                 "SwordBronze");
            Rl("RelicScimitarOfSpeed",   "Scimitar of Speed",          "SwordIron");
            Rl("RelicWyrmfang",          "Wyrmfang",                   "SwordSilver");
            // The Rm relics are clubs with forced axes. Because they are not Flex, Fit also passes
            // them to FefRelicGrip.MatchGrip.
            Rm("RelicDwarvenThrower",    "Dwarven Thrower",            "MaceIron");
            Rm("RelicMaceOfTerror",      "Mace of Terror",             "MaceIron");
            Rm("RelicGravewarden",       "Gravewarden",                "MaceBronze");
            // The Rb relics are Flex bows. Fit rebuilds their frame from the counterpart bow's
            // largest mesh, and adds a string when FefArmoryModels.RelicBowNocks has nocks for the
            // id.
            Rb("RelicOathbow",           "Oathbow",                    "BowFineWood");
            Rb("RelicStormcaller",       "Stormcaller",                "BowHuntsman");
            // The Rs relics share one buckler base. Their held size and pose come from
            // RelicCounterpart, RelicDiscShields and RelicShieldHandle.
            Rs("RelicRimeheart",         "Rimeheart",                  "ShieldBronzeBuckler");
            Rs("RelicDawnplate",         "Dawnplate",                  "ShieldBronzeBuckler");
            Rs("RelicWyrmscaleAegis",    "Wyrmscale Aegis",            "ShieldBronzeBuckler");
            Rs("RelicAnimatedShield",    "Animated Shield",            "ShieldBronzeBuckler");
            // The only relic with a handle bar entry, so Fit moves its model so that the bar's
            // midpoint sits on the attach point.
            Rs("RelicLastStand",         "Bulwark of the Last Stand",  "ShieldBanded");
        }

        /// <summary>
        /// Weights of 0 drop a type. Weights that don't add up to 1 change the total. Types other
        /// than slash, pierce and blunt are left alone.
        /// </summary>
        private static void Retype(SharedData s, float slash = 0f, float pierce = 0f, float blunt = 0f)
        {
            // Adds slash, pierce and blunt into t and splits t by the weights. For example, slash
            // 40, pierce 0, blunt 10 with pierce 1 gives pierce 50 and the other two 0.
            HitData.DamageTypes R(HitData.DamageTypes d)
            {
                float t = d.m_slash + d.m_pierce + d.m_blunt;
                d.m_slash = t * slash; d.m_pierce = t * pierce; d.m_blunt = t * blunt;
                return d;
            }
            // Base damage and per-level damage are retyped the same way, so upgrades keep the new
            // type.
            s.m_damages = R(s.m_damages);
            s.m_damagesPerLevel = R(s.m_damagesPerLevel);
        }

        /// <summary>
        /// Turns the crossbow clone into a one-handed item that uses the knife's swing animation,
        /// and gives its reload a short animation. It runs as the HandCrossbow Tune, after Scale.
        /// </summary>
        private static void OneHandedCrossbow(SharedData s)
        {
            // Held and swung as a one-handed weapon.
            s.m_itemType = ItemType.OneHandedWeapon;
            // This must match the one-handed item type, or the crossbow would still be held in the
            // two-handed pose.
            s.m_animationState = ItemDrop.ItemData.AnimationState.OneHanded;

            // The attack animation is the knife's.
            ItemDrop stab = PrefabManager.Instance.GetPrefab("KnifeFlint")?.GetComponent<ItemDrop>();
            Attack a = stab?.m_itemData?.m_shared?.m_attack;
            Attack b = s.m_attack;
            if (a != null)
            {
                b.m_attackAnimation = a.m_attackAnimation;
                b.m_attackRandomAnimations = a.m_attackRandomAnimations;
                // Zero chain levels make every attack play the same single animation instead of a
                // combo chain.
                b.m_attackChainLevels = 0;
                // With a chained knife attack and no random set, "0" is added to get the first
                // step's name, e.g. "knife_stab" becomes "knife_stab0".
                if (a.m_attackRandomAnimations < 2 && a.m_attackChainLevels > 1)
                    b.m_attackAnimation = a.m_attackAnimation + "0";
            }
            else b.m_attackAnimation = "knife_stab0";
            // The reload plays the equip animation.
            b.m_reloadAnimation = "equipping";
            // Reload takes 1.4 seconds and plays the equip animation.
            b.m_reloadTime = 1.4f;
            // Point the origin joint at the right hand.
            if (!string.IsNullOrEmpty(b.m_attackOriginJoint)
                && b.m_attackOriginJoint.Contains("Left"))
                b.m_attackOriginJoint = b.m_attackOriginJoint.Replace("Left", "Right");
            // Records the name the clone's SharedData has at this moment. The value stays null
            // until RegisterItems has tuned the hand crossbow.
            HandCrossbowName = s.m_name;
        }

        /// <summary>
        /// Multiplies every damage value, base and per level, by k. For example, k 0.4 turns 60
        /// into 24, and k 1.4 turns 20 into 28.
        /// </summary>
        private static void Scale(SharedData s, float k)
        {
            s.m_damages.Modify(k);
            s.m_damagesPerLevel.Modify(k);
        }

        /// <summary>
        /// Must run once the vanilla prefabs can be looked up, because every clone copies a base
        /// item. A def whose prefab already exists is skipped and not added to Registered again, so
        /// a second call adds nothing. Each def has its own try/catch, so one failure only adds to
        /// Failed.
        /// </summary>
        public static void RegisterItems()
        {
            // English display names, keyed by the $fef_arm_* token body.
            var loc = new Dictionary<string, string>();
            // Bench items go first, then relics. Both lists share the same pipeline, and only the
            // Relic flag and Kind change the path.
            foreach (var d in Defs.Concat(RelicDefs))
            {
                try
                {
                    // A prefab already present under this name means the item was added earlier,
                    // so it is left as it is.
                    if (PrefabManager.Instance.GetPrefab(d.Prefab) != null) continue; // already added

                    ItemConfig cfg = new ItemConfig
                    {
                        Enabled = !d.Relic, // looted one-offs: never on the bench
                        Name    = d.Token,
                        Description = d.Token + "_desc",
                        CraftingStation = d.Station,
                        MinStationLevel = d.Level,
                        Amount = 1
                    };
                    // The per-level amount is half the amount rounded down, but at least 1: 14
                    // gives 7, 3 gives 1, 1 gives 1. The final true sets the requirement's recover
                    // flag.
                    foreach (var (item, amt) in d.Req)
                        cfg.AddRequirement(new RequirementConfig(item, amt, Mathf.Max(1, amt / 2), true));

                    // Clones d.Base under the name d.Prefab. A null ItemPrefab is treated as "base
                    // not found": the def goes into Failed and nothing is added.
                    CustomItem custom = new CustomItem(d.Prefab, d.Base, cfg);
                    if (custom.ItemPrefab == null)
                    {
                        Failed.Add(d.Id + " (no base " + d.Base + ")");
                        continue;
                    }

                    // All changes below go to the clone's shared data, the same object the
                    // CustomItem is registered with.
                    SharedData sh = custom.ItemDrop.m_itemData.m_shared;
                    // The localization keys drop the leading "$" of the token, e.g.
                    // "$fef_arm_rapier" becomes "fef_arm_rapier" and "fef_arm_rapier_desc".
                    loc[d.Token.Substring(1)]           = d.Name;
                    loc[d.Token.Substring(1) + "_desc"] = d.Desc;

                    switch (d.Kind)
                    {
                        case Kind.Weapon:
                            // Relics and defs with a null Tune skip this. The Tune runs before
                            // Held, so Held and AddFlex read the tuned attack.
                            d.Tune?.Invoke(sh);
                            Held(custom, d, FefArmoryModels.Weapon(d.Id), null);
                            break;
                        case Kind.Shield:
                            // One variant per emblem.
                            sh.m_variants = FefArmoryModels.Emblems.Length;
                            // The held mesh is built with emblem 0. The other emblems are only
                            // material sets that FefShieldFace swaps in.
                            Held(custom, d, FefArmoryModels.Shield(d.Id, 0), d.Id);
                            break;
                        case Kind.Armour:
                            sh.m_armor = d.Armor;
                            // Per-level armour is an eighth of the armour, rounded, and at least
                            // 1. For example, 6 gives 1, 12 gives 2, 22 gives 3 and 28 gives 4.
                            sh.m_armorPerLevel = Mathf.Max(1f, Mathf.Round(d.Armor / 8f));
                            sh.m_movementModifier = d.Move;
                            // The vanilla armour material is remembered per item;
                            // a set without its own skin drops it.
                            bool dyed = FefArmorySkin.Has(d.Id);
                            // The base's material is recorded under the prefab name's stable hash
                            // before it may be cleared below, so it stays reachable through
                            // SkinOf.
                            if (sh.m_armorMaterial != null)
                                SkinOf[d.Prefab.GetStableHashCode()]
                                    = new KeyValuePair<Material, string>(sh.m_armorMaterial, d.Id);
                            if (!dyed)
                                sh.m_armorMaterial = null;
                            // Status effects and set bonuses from the base armour are removed. An
                            // empty name with size 0 means the piece is in no set.
                            sh.m_equipStatusEffect = null;
                            sh.m_setStatusEffect = null;
                            sh.m_setName = "";
                            sh.m_setSize = 0;
                            // No resistances carried over from the derived-from armour.
                            sh.m_damageModifiers?.Clear();
                            // A set with its own skin gets FefArmorySkin. Any other set goes to
                            // FefGear, keyed by its prefab name.
                            if (dyed) FefArmorySkin.Apply(custom, d.Id);
                            else FefGear.Apply(custom, d.Prefab);
                            break;
                    }

                    // Registered is appended only after AddItem returns, so a throw anywhere above
                    // leaves the id only in Failed.
                    ItemManager.Instance.AddItem(custom);
                    Registered.Add(d.Id);
                }
                catch (Exception e)
                {
                    // Records the exception type and message in Failed, and logs the full
                    // exception with its stack trace as a warning.
                    Failed.Add(d.Id + " (" + e.GetType().Name + ": " + e.Message + ")");
                    Jotunn.Logger.LogWarning("Armory: " + d.Id + ": " + e);
                }
            }

            // The English names for all items are added in one call after the loop. If it fails,
            // only a warning is logged and the items stay registered.
            try { FefLoc.AddEnglish(LocalizationManager.Instance.GetLocalization(), loc); }
            catch (Exception e) { Jotunn.Logger.LogWarning("Armory: localization: " + e.Message); }

            // The denominator counts bench defs and relics together, so a failed or skipped def
            // shows as a gap between the two numbers.
            Jotunn.Logger.LogInfo("Armory: registered " + Registered.Count + "/" + (Defs.Count + RelicDefs.Count)
                + " weapons, shields and armour" + (Failed.Count > 0 ? "; failed: " + string.Join(", ", Failed.ToArray()) : ""));
        }

        // Give the item its own held model: the base item's attach renderers
        // are measured and hidden, and our mesh is fitted in their place.
        private static void Held(CustomItem item, Def d, GearMesh gm, string shield)
        {
            // Everything below changes the cloned prefab, never the vanilla base item.
            GameObject prefab = item.ItemPrefab;

            // One material for the model, taken from the copied vanilla
            // renderers.
            Material src = null;
            // Picks the first non-particle renderer whose shared material has a _Color property.
            // The search stops at the first match.
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
                if (!(r is ParticleSystemRenderer) && r.sharedMaterial != null && r.sharedMaterial.HasProperty("_Color")) { src = r.sharedMaterial; break; }
            // The template is copied once, from the first item that has a usable material, and
            // every later item shares it. src is only the choice for this item while no template
            // exists yet.
            if (GearMaterials.Template == null && src != null)
                GearMaterials.Template = new Material(src);
            Material tpl = GearMaterials.Template ?? src;

            // One mesh is built per item and shared by every attach point that gets a model.
            Mesh mesh = gm.Build("fef_arm_" + d.Id);
            // Our own material set for the model, built on the template.
            Material[] mats = gm.Materials(tpl);

            // A shield's material sets: one per emblem.
            if (shield != null)
            {
                // One material array per emblem is stored under the shield id. FefShieldFace
                // components read FefShieldFace.Sets by that key to switch emblems.
                Material[][] sets = new Material[FefArmoryModels.Emblems.Length][];
                for (int i = 0; i < sets.Length; i++)
                    sets[i] = FefArmoryModels.Shield(shield, i).Materials(tpl);
                FefShieldFace.Sets[shield] = sets;
            }

            // The vanilla item's styles are removed.
            foreach (var st in prefab.GetComponentsInChildren<ItemStyle>(true))
                UnityEngine.Object.DestroyImmediate(st);

            // Fit returns true after placing a model, so placed counts the attach transforms
            // found. Zero means neither "attach" nor "attach_back" exists.
            int placed = 0;
            // The in-hand and on-back attach points each get their own model object, sharing the
            // mesh and materials.
            foreach (string name in new[] { "attach", "attach_back" })
            {
                Transform at = prefab.transform.Find(name);
                if (at == null) continue;

                // The vanilla mesh is measured, and ours rotated and scaled to it.
                bool fit = Fit(at, mesh, mats, gm, d, shield);
                if (fit) placed++;
                // The drawn-bow flex sits on the fitted model.
                if (d.Flex) AddFlex(at.Find("fef_arm_model"), gm, d, item.ItemDrop.m_itemData.m_shared);
            }
            // A prefab without either attach: fall back to a plain model.
            if (placed == 0)
                Model(prefab.transform, mesh, mats, shield).transform.localRotation = Quaternion.Euler(0f, 0f, 90f);

            // Icons are queued last, once the item has its final Def and templates.
            RenderIcons(item.ItemDrop, d, gm, tpl, shield);
        }

        // A ranged weapon's string flex (FefBowFlex), with the submesh indices
        // of its string, prod and bolt materials.
        private static void AddFlex(Transform model, GearMesh gm, Def d, SharedData sh)
        {
            // Adds the string flex to a fitted model. Submesh indices are found by comparing each
            // of the GearMesh's material entries with the string, prod and bolt entries. If an
            // entry matches more than once, the last index wins.
            if (model == null) return;
            FefBowFlex flex = model.gameObject.AddComponent<FefBowFlex>();
            flex.Crossbow = d.Id == "HandCrossbow";
            for (int i = 0; i < gm.Mats.Count; i++)
            {
                if (gm.Mats[i].Equals(FefArmoryModels.BowString)) flex.StringSub = i;
                else if (gm.Mats[i].Equals(FefArmoryModels.ProdSteel)) flex.ProdSub = i;
                else if (gm.Mats[i].Equals(FefArmoryModels.BoltWood)) flex.BoltSub = i;
            }
            // An empty string is stored when the attack has no draw animation state.
            flex.DrawState = sh?.m_attack?.m_drawAnimationState ?? "";
        }

        /// <summary>
        /// The name "fef_arm_model" matters: Fit and VanillaExtent skip renderers with this name
        /// when measuring, and Held finds the model by it for AddFlex. The layer is copied from the
        /// parent so the model renders with the item.
        /// </summary>
        private static GameObject Model(Transform parent, Mesh mesh, Material[] mats, string shield)
        {
            var go = new GameObject("fef_arm_model");
            go.transform.SetParent(parent, false);
            go.layer = parent.gameObject.layer;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterials = mats;
            // Shields get a face component that swaps their emblem materials.
            if (shield != null) go.AddComponent<FefShieldFace>().Shield = shield;
            return go;
        }

        // The vanilla model's extent: its renderers' bounds across the attach
        // subtree, in the attach's own space.
        private static Vector3 VanillaExtent(string itemName, string attachName)
        {
            // Looks up ObjectDB first and falls back to PrefabManager, so the lookup also works
            // before ObjectDB exists.
            GameObject item = ObjectDB.instance != null
                ? ObjectDB.instance.GetItemPrefab(itemName) : null;
            if (item == null) item = PrefabManager.Instance.GetPrefab(itemName);
            Transform parent = item != null ? item.transform.Find(attachName) : null;
            if (parent == null) return Vector3.zero;
            bool any = false;
            // min and max start at opposite extremes so that the first corner sets both.
            Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            Vector3 max = -min;
            Matrix4x4 w2l = parent.worldToLocalMatrix;
            // For a skinned renderer the shared mesh's bounds are used, not a posed shape.
            foreach (Renderer r in parent.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer) continue;
                if (r.name == "fef_arm_model") continue; // our own model
                Mesh mesh = r is SkinnedMeshRenderer sk ? sk.sharedMesh
                    : r.GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null) continue;
                Matrix4x4 m = w2l * r.transform.localToWorldMatrix;
                Bounds b = mesh.bounds;
                // The three low bits of i choose the sign on x, y and z, so all 8 corners are
                // visited. For example, i = 5 (binary 101) is the corner (+x, -y, +z).
                for (int i = 0; i < 8; i++)
                {
                    Vector3 c = b.center + Vector3.Scale(b.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Vector3 p = m.MultiplyPoint3x4(c);
                    min = Vector3.Min(min, p);
                    max = Vector3.Max(max, p);
                }
                any = true;
            }
            // Returns the size of the box in attach space, or zero when no mesh was found. Callers
            // treat a zero extent as "can't measure".
            return any ? max - min : Vector3.zero;
        }

        /// <summary>
        /// A shift along the fitted model's up axis. Fit assigns it rather than adding it, so it
        /// replaces any RelicFistY shift, and it is not multiplied by scale.
        /// </summary>
        public static readonly Dictionary<string, float> RelicGripShift = new Dictionary<string, float>
        {
            { "RelicDefender", 0.08f },
        };
        /// <summary>
        /// The model's y at the grip, in model units. Fit moves the model by -fist times scale
        /// along its rotated up axis. For example, -0.05 at scale 1.2 moves it 0.06 toward +y.
        /// </summary>
        public static readonly Dictionary<string, float> RelicFistY = new Dictionary<string, float>
        {
            { "RelicSunBlade", -0.05f },
            { "RelicLuckBlade", -0.06f },
            { "RelicTidecaller", -0.04f },
            { "RelicScimitarOfSpeed", -0.04f },
            { "RelicWyrmfang", -0.075f },
        };
        /// <summary>
        /// Bow relics in this set get their wide axis negated after the counterpart frame is built.
        /// </summary>
        public static readonly HashSet<string> RelicBowFlip =
            new HashSet<string> { "RelicStormcaller" };
        // disc shields are sized by their width rather than their height
        public static readonly HashSet<string> RelicDiscShields =
            new HashSet<string> { "RelicDawnplate", "RelicRimeheart", "RelicAnimatedShield" };
        // a shield's handle bar, {from, to} in model space
        public static readonly Dictionary<string, Vector3[]> RelicShieldHandle =
            new Dictionary<string, Vector3[]>
            {
                { "RelicLastStand", new Vector3[] { new Vector3(-0.09f, 0, -0.062f), new Vector3(0.09f, 0, -0.062f) } },
            };
        /// <summary>
        /// Fit, RelicShieldFromCounterpart and BowAxesFromCounterpart add one diagnostic line per
        /// step. Status prints them all.
        /// </summary>
        public static readonly List<string> FitLog = new List<string>();

        // Each relic's vanilla counterpart, whose size and pose it copies.
        public static readonly Dictionary<string, string> RelicCounterpart = new Dictionary<string, string>
        {
            { "RelicSunBlade", "SwordSilver" },
            { "RelicWyrmfang", "SwordSilver" },
            { "RelicDefender", "SwordIron" },
            { "RelicLuckBlade", "SwordIron" },
            { "RelicScimitarOfSpeed", "SwordIron" },
            { "RelicTidecaller", "SwordIron" },
            { "RelicDwarvenThrower", "MaceSilver" },
            { "RelicMaceOfTerror", "MaceSilver" },
            { "RelicGravewarden", "MaceSilver" },
            { "RelicOathbow", "BowFineWood" },
            { "RelicStormcaller", "BowDraugrFang" },
            { "RelicDawnplate", "ShieldSilver" },
            { "RelicAnimatedShield", "ShieldSilver" },
            { "RelicRimeheart", "ShieldSilver" },
            { "RelicLastStand", "ShieldBlackmetal" },
            { "RelicWyrmscaleAegis", "ShieldBlackmetal" },
        };

        // The unit vector of a model axis index (0 = x, 1 = y, 2 = z).
        internal static Vector3 UnitAxis(int i)
        {
            // Any index other than 0 or 1 gives forward (z).
            return i == 1 ? Vector3.up : i == 0 ? Vector3.right : Vector3.forward;
        }

        // A relic shield's pose from its counterpart: the largest mesh under
        // the counterpart's attach gives the face normal (its shortest axis)
        // and up (its longest axis), the size and the centre.
        private static void RelicShieldFromCounterpart(
            string cpName, string attachName, Def d, Bounds ours, string shield,
            ref Quaternion rot, ref float s, ref Vector3 pos)
        {
            // Looks up the counterpart the same way as VanillaExtent. With no attach or no mesh it
            // returns early, leaving the caller's rot, s and pos as they were.
            GameObject item = ObjectDB.instance != null
                ? ObjectDB.instance.GetItemPrefab(cpName) : null;
            if (item == null) item = PrefabManager.Instance.GetPrefab(cpName);
            Transform parent = item != null ? item.transform.Find(attachName) : null;
            if (parent == null)
            {
                FitLog.Add(d.Id + ": RELIC shield counterpart " + cpName + " has no " + attachName);
                return;
            }
            // the largest mesh under the counterpart
            Renderer best = null;
            Mesh bestMesh = null;
            float bestSzM = 0f;
            foreach (Renderer r in parent.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer) continue;
                Mesh m = r is SkinnedMeshRenderer sk ? sk.sharedMesh
                    : r.GetComponent<MeshFilter>()?.sharedMesh;
                if (m == null) continue;
                // Meshes are ranked by bounds diagonal times the magnitude of the renderer's world
                // scale. The renderer with the highest value is taken as the shield body.
                float w = m.bounds.size.magnitude * r.transform.lossyScale.magnitude;
                if (w > bestSzM) { bestSzM = w; best = r; bestMesh = m; }
            }
            if (best == null) return;
            // the renderer in the parent's own space
            Matrix4x4 M = parent.worldToLocalMatrix * best.transform.localToWorldMatrix;
            Vector3 ls = bestMesh.bounds.size;
            Vector3 Axis(int i)
            {
                return M.MultiplyVector(UnitAxis(i)).normalized;
            }
            float Size(int i)
            {
                return M.MultiplyVector(UnitAxis(i) * ls[i]).magnitude;
            }
            // the axes by size: the longest is up, the shortest the face normal
            int[] order = { 0, 1, 2 };
            // The axes are sorted by the mesh's local bounds size, largest first, before any
            // transform. order[0] is the longest local axis and order[2] the shortest.
            System.Array.Sort(order, delegate (int a, int b) { return ls[b].CompareTo(ls[a]); });
            Vector3 axMid = Axis(order[2]), upAx = Axis(order[0]);
            Vector3 wsCenter = M.MultiplyPoint3x4(bestMesh.bounds.center);
            // The face normal is flipped to the same side of the attach origin as the mesh centre,
            // so the shield faces away from the hand.
            if (Vector3.Dot(axMid, wsCenter) < 0f) axMid = -axMid; // toward +forward
            if (FlipShield.Contains(shield)) upAx = -upAx;
            rot = Quaternion.LookRotation(axMid, upAx);
            // disc shields: size by width
            float oursDist = Mathf.Max(0.05f, Mathf.Max(ours.size.x, ours.size.y));
            // A disc shield is scaled by its middle axis (its width), any other shield by its
            // longest axis. s is replaced only when that length is over 0.05.
            float cu = RelicDiscShields.Contains(d.Id) ? Size(order[1]) : Size(order[0]);
            if (cu > 0.05f)
                s = cu / oursDist;
            // Puts our rotated, scaled bounds centre on the counterpart's centre. For example,
            // with identity rotation, ours.center (0, 0.1, 0), s 2 and wsCenter (0, 0.3, 0), pos
            // is (0, 0.1, 0).
            pos = wsCenter - rot * (ours.center * s);
            FitLog.Add(d.Id + ": RELIC shield pose from " + cpName + " renderer "
                + best.name + ": face normal " + axMid.ToString("F2") + ", up "
                + upAx.ToString("F2") + ", centre " + (wsCenter * 100f).ToString("F1")
                + " cm, " + (RelicDiscShields.Contains(d.Id) ? "width " : "height ")
                + (cu * 100f).ToString("F1") + " cm, scale " + s.ToString("0.000")
                + ", sizes cm " + (Size(order[0]) * 100f).ToString("F1") + "/"
                + (Size(order[1]) * 100f).ToString("F1") + "/" + (Size(order[2]) * 100f).ToString("F1"));
        }

        // A bow relic's own axes, from its vanilla counterpart: the largest
        // mesh under the attach gives the limb span (up), the depth, the
        // length and the centre.
        private static bool BowAxesFromCounterpart(string cpName, string attachName,
            out Vector3 up, out Vector3 depth, out float length, out Vector3 centre)
        {
            // Sets defaults first, because out parameters must be assigned on every return. A
            // false return leaves these values untouched, and the caller keeps its own frame.
            up = Vector3.up; depth = Vector3.forward; length = 0f;
            centre = Vector3.zero;
            GameObject item = ObjectDB.instance != null
                ? ObjectDB.instance.GetItemPrefab(cpName) : null;
            if (item == null) item = PrefabManager.Instance.GetPrefab(cpName);
            Transform parent = item != null ? item.transform.Find(attachName) : null;
            if (parent == null) return false;
            Renderer best = null;
            Mesh bestMesh = null;
            float bestSz = 0f;
            foreach (Renderer r in parent.GetComponentsInChildren<Renderer>(true))
            {
                // Unlike the shield lookup, skinned renderers are skipped here, so only MeshFilter
                // meshes can supply the bow axes.
                if (r is ParticleSystemRenderer || r is SkinnedMeshRenderer) continue;
                Mesh m = r.GetComponent<MeshFilter>()?.sharedMesh;
                if (m == null) continue;
                float w = m.bounds.size.magnitude * r.transform.lossyScale.magnitude;
                if (w > bestSz) { bestSz = w; best = r; bestMesh = m; }
            }
            if (best == null) return false;
            Matrix4x4 M = parent.worldToLocalMatrix * best.transform.localToWorldMatrix;
            Vector3 ls = bestMesh.bounds.size;
            int[] order = { 0, 1, 2 };
            // Sorted largest first: the longest local axis becomes the limb span (up), the second
            // the depth.
            System.Array.Sort(order, delegate (int a, int b) { return ls[b].CompareTo(ls[a]); });
            Vector3 Ax(int i)
            {
                return i == 1 ? Vector3.up : i == 0 ? Vector3.right : Vector3.forward;
            }
            up = M.MultiplyVector(Ax(order[0])).normalized;
            depth = M.MultiplyVector(Ax(order[1])).normalized;
            // The length is the longest local size carried into attach space, so it includes
            // scale. For example, a 1.0 local span under a 1.2 scale gives 1.2.
            length = M.MultiplyVector(Ax(order[0]) * ls[order[0]]).magnitude;
            centre = M.MultiplyPoint3x4(bestMesh.bounds.center);
            FitLog.Add(cpName + ": RELIC bow axes from renderer " + best.name
                + ": up " + up.ToString("F2") + ", depth " + depth.ToString("F2")
                + ", length " + (length * 100f).ToString("F1") + " cm, centre "
                + (centre * 100f).ToString("F1") + " cm");
            return true;
        }

        // Measure the vanilla model's renderers under the attach subtree,
        // hide them, rotate our model so its axes line up with the largest
        // axes of that measured extent, and scale it to fit.
        // Always returns true once the model is placed.
        private static bool Fit(Transform at, Mesh mesh, Material[] mats, GearMesh gm, Def d, string shield)
        {
            // Measures every vanilla renderer under the attach, just like VanillaExtent, and also
            // disables each one it measures. The model is then created, posed and scaled. Bench
            // items follow their Def. Relics are sized, and for shields and bows posed, from their
            // RelicCounterpart.
            bool any = false;
            Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            Vector3 max = -min;
            // Renderers are measured in the attach's own space.
            Matrix4x4 w2l = at.worldToLocalMatrix;
            foreach (Renderer r in at.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer) continue;
                if (r.name == "fef_arm_model") continue; // our own model
                Mesh src = r is SkinnedMeshRenderer sk ? sk.sharedMesh : r.GetComponent<MeshFilter>()?.sharedMesh;
                if (src == null) continue;
                Matrix4x4 m = w2l * r.transform.localToWorldMatrix;
                Bounds b = src.bounds;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 c = b.center + Vector3.Scale(b.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Vector3 p = m.MultiplyPoint3x4(c);
                    min = Vector3.Min(min, p);
                    max = Vector3.Max(max, p);
                }
                // Disabling rather than destroying keeps the vanilla renderers in the prefab.
                // Their materials can still be read, and the measuring loops skip our model by
                // name.
                r.enabled = false;
                any = true;
            }

            // The model is created before the empty-extent check, so an attach with nothing to
            // measure still gets a model, at identity pose and scale 1.
            GameObject go = Model(at, mesh, mats, shield);
            // A relic bow's string (FefRelicString): a line between its two
            // nocks under the model, with its own material.
            if (d.Relic && d.Flex && FefArmoryModels.RelicBowNocks.TryGetValue(
                    d.Id, out Vector3[] nocks) && mats != null && mats.Length > 0)
            {
                var so = new GameObject("fef_bowstring");
                so.transform.SetParent(go.transform, false);
                so.layer = go.layer;
                so.AddComponent<MeshFilter>();
                var sr = so.AddComponent<MeshRenderer>();
                // the Stormcaller's string uses its own emissive gear material
                bool owned = d.Id == "RelicStormcaller";
                // The string's material is made from the model's first material. The Stormcaller
                // uses its storm colour, every other bow the plain string colour.
                sr.sharedMaterial = GearMaterials.Make(mats[0],
                    owned ? FefArmoryModels.StormString : FefArmoryModels.BowString);
                FefRelicString rs = so.AddComponent<FefRelicString>();
                rs.Storm = owned;
                rs.NockA = nocks[0];
                rs.NockB = nocks[1];
                rs.Build(0f);
                // Finds the first vanilla renderer that is neither our model nor a string. It is
                // disabled by now, but its material can still serve as the source for
                // ApplyVanilla.
                Renderer vanillaR = null;
                foreach (Renderer r in at.GetComponentsInChildren<Renderer>(true))
                    if (!(r is ParticleSystemRenderer) && r.name != "fef_arm_model"
                        && r.name != "fef_bowstring") { vanillaR = r; break; }
                // For any bow other than the Stormcaller, a throw from ApplyVanilla leaves the
                // string's own material in place, and the reason is recorded in Active for FitLog.
                if (owned)
                    rs.Active = "own storm emissive gear material (no vanilla material)";
                else try { rs.ApplyVanilla(vanillaR, FefArmoryModels.BowString.C); }
                catch (Exception e) { rs.Active = "own material (ApplyVanilla failed: " + e.Message + ")"; }
                FitLog.Add(d.Id + ": STRING material path " + rs.Active + " | vanilla renderer "
                    + FefRelicString.DescribeRenderer(vanillaR) + " | vanilla material "
                    + FefRelicString.Describe(vanillaR != null && vanillaR.sharedMaterials.Length > 0
                        ? vanillaR.sharedMaterials[0] : null));
            }
            // In this case Def.Scale and every relic adjustment are skipped and the model keeps
            // its default transform.
            if (!any) // nothing to measure against: plain fallback
            {
                FitLog.Add(d.Id + "/" + at.name + ": no vanilla mesh");
                return true;
            }

            // size and emid are the vanilla box's size and centre in attach space. order lists its
            // axes from largest to smallest.
            Vector3 size = max - min;
            Vector3 emid = (min + max) * 0.5f;
            Bounds ms = mesh.bounds;
            // the vanilla extent's axes, largest first
            int[] order = { 0, 1, 2 };
            System.Array.Sort(order, delegate (int a, int b) { return size[b].CompareTo(size[a]); });
            Vector3[] ours = { Vector3.right, Vector3.up, Vector3.forward };
            // Zero counts as positive, so a centre exactly on the origin keeps the axis pointing
            // +.
            float SignA(float v) { return v < 0f ? -1f : 1f; }

            Quaternion rot;
            float scale;
            Vector3 pos;
            if (shield == null)
            {
                // The longest vanilla axis is the long axis and the second longest the wide axis.
                // Each is signed toward the side the extent's centre lies on. For example, size
                // (0.1, 1.2, 0.05) with emid (0, 0.5, -0.01) gives long +Y and wide +X.
                int aLong = order[0], aWide = order[1];
                Vector3 uLongW = ours[aLong] * SignA(emid[aLong]), uWideW = ours[aWide] * SignA(emid[aWide]);
                // Forced axes take the place of the measured indices and drop the centre signs.
                // Only AlignWSign can flip the wide axis.
                if (d.AlignL >= 0) // forced axes
                {
                    aLong = d.AlignL; aWide = d.AlignW;
                    uLongW = ours[aLong]; uWideW = ours[aWide] * d.AlignWSign;
                }
                else if (d.Flex && !d.WideX && ms.center.z < -0.01f)
                    uWideW = -uWideW; // the attach space mirrors its renderers
                Vector3 toFwd, toTop;
                // LookRotation puts our +y on uLongW and our +z on toFwd. With WideX, +z goes to
                // wide×long, so our x lands on the wide axis. Without it, +z goes along the wide
                // axis itself.
                if (d.WideX) { toFwd = Vector3.Cross(uWideW, uLongW); toTop = uWideW; }
                else { toFwd = uWideW; toTop = Vector3.Cross(uLongW, uWideW); }
                rot = Quaternion.LookRotation(toFwd, uLongW);
                // Bench items use Def.Scale as it is. Relics start from it and keep it only when
                // their counterpart can't be measured.
                scale = d.Scale;
                string note = "";
                // A relic is resized so that its longest model extent matches the counterpart's
                // longest vanilla extent. For example, a counterpart of 1.1 and ours of 0.88 give
                // a scale of 1.25.
                if (d.Relic && RelicCounterpart.TryGetValue(d.Id, out string cp))
                {
                    // the counterpart's measured vanilla long extent;
                    // unmeasurable: the bench size stands
                    Vector3 ve = VanillaExtent(cp, at.name);
                    float vLong = Mathf.Max(ve.x, Mathf.Max(ve.y, ve.z));
                    // our own long extent
                    float oursLen = Mathf.Max(0.05f, Mathf.Max(ms.size.x,
                        Mathf.Max(ms.size.y, ms.size.z)));
                    // For unforced Flex relics whose counterpart bow yields axes, the rotation is
                    // rebuilt from those axes. The bow's span is used in place of the box extent.
                    if (d.Flex && !d.WideX
                        && BowAxesFromCounterpart(cp, at.name, out Vector3 bUp,
                            out Vector3 bDepth, out float bLen, out Vector3 bCenter))
                    {
                        // rebuild the frame from the counterpart's own axes
                        Vector3 dn = bUp * (Vector3.Dot(bUp, bCenter) < 0f ? -1f : 1f);
                        Vector3 dd = bDepth * (Vector3.Dot(bDepth, bCenter) < 0f ? -1f : 1f);
                        uLongW = dn;
                        uWideW = dd;
                        // The same z mirror rule as for bench bows applies, and after it the
                        // RelicBowFlip ids are flipped once more.
                        if (ms.center.z < -0.01f) uWideW = -uWideW; // the mirror
                        if (RelicBowFlip.Contains(d.Id)) uWideW = -uWideW;
                        toTop = uWideW;
                        Vector3.Cross(uLongW, toTop);
                        toFwd = uWideW;
                        rot = Quaternion.LookRotation(toFwd, uLongW);
                        vLong = bLen; // the nock span
                    }
                    // Values of 0.05 or less mean nothing was measured, so the previous scale
                    // stays and the log records the missing attach.
                    if (vLong > 0.05f)
                    {
                        scale = vLong / oursLen;
                        note = ", RELIC long ours " + (oursLen * 100).ToString("F1")
                            + " cm x" + scale.ToString("0.000") + " = "
                            + (oursLen * scale * 100).ToString("F1")
                            + " cm, " + cp + " " + (vLong * 100).ToString("F1") + " cm";
                    }
                    else note = ", RELIC counterpart " + cp + " has no " + at.name;
                }
                // Bench items sit on the attach origin. Only the relic tables below move them.
                pos = Vector3.zero;
                if (d.Relic && RelicFistY.TryGetValue(d.Id, out float fist))
                {
                    pos = rot * (Vector3.up * (-fist * scale));
                    note += ", RELIC fist at model y " + (fist * 100).ToString("F1")
                        + " cm (shift " + ((-fist * scale) * 100).ToString("F1") + " cm)";
                }
                // Because this is an assignment, an id listed in both tables ends up with only its
                // grip shift.
                if (d.Relic && RelicGripShift.TryGetValue(d.Id, out float gs))
                    pos = rot * (Vector3.up * gs);
                // "XYZ"[index] turns an axis index into its letter for the log, e.g. 1 gives 'Y'.
                FitLog.Add(d.Id + "/" + at.name + ": long " + "XYZ"[aLong]
                    + (SignA(emid[aLong]) > 0 ? "+" : "-") + ", wide " + "XYZ"[aWide]
                    + ", scale " + scale.ToString("0.00") + " (vanilla " + size.ToString("F2")
                    + ")" + note);
                // Relics that aren't bows also pass through FefRelicGrip.MatchGrip with the
                // counterpart's matching attach, or null. rot, scale and pos are passed by value,
                // so the call can't change the pose set below.
                if (d.Relic && !d.Flex && RelicCounterpart.TryGetValue(d.Id, out string cp2))
                {
                    GameObject cpGo = ObjectDB.instance != null
                        ? ObjectDB.instance.GetItemPrefab(cp2) : null;
                    if (cpGo == null) cpGo = PrefabManager.Instance.GetPrefab(cp2);
                    FefRelicGrip.MatchGrip(d.Id,
                        cpGo != null ? cpGo.transform.Find(at.name) : null,
                        gm, mesh, rot, scale, pos, FitLog);
                }
            }
            else // shield
            {
                // For shields, the shortest vanilla axis is the face normal and the longest is up.
                // The face is signed toward the extent's centre, and up is flipped for ids in
                // FlipShield.
                int aFace = order[2], aUp = order[0];
                Vector3 uFace = ours[aFace] * SignA(emid[aFace]);
                Vector3 uUp = ours[aUp] * (FlipShield.Contains(shield) ? -1f : 1f);
                rot = Quaternion.LookRotation(uFace, uUp);
                // The scale matches the vanilla height to our y size and is clamped to 0.6–1.6.
                // For example, 0.9 / 0.6 gives 1.5, while 1.2 / 0.6 gives 2 and is clamped to 1.6.
                scale = Mathf.Clamp(size[aUp] / Mathf.Max(0.05f, ms.size.y), 0.6f, 1.6f);
                // the round shield's held width is capped
                if (shield == "RoundShield")
                    scale = Mathf.Min(scale, 0.62f / Mathf.Max(0.05f, Mathf.Max(ms.size.x, ms.size.y)));
                string note = "";
                // A relic shield is scaled by the counterpart's largest extent over our larger
                // face side, skipping the clamp and the round-shield cap.
                if (d.Relic && RelicCounterpart.TryGetValue(d.Id, out string cp))
                {
                    // the counterpart's measured vanilla extent
                    Vector3 ve = VanillaExtent(cp, at.name);
                    float vF = Mathf.Max(ve.x, Mathf.Max(ve.y, ve.z));
                    // our own face extent
                    float oursLen = Mathf.Max(0.05f, Mathf.Max(ms.size.x, ms.size.y));
                    if (vF > 0.05f)
                    {
                        scale = vF / oursLen;
                        note = ", RELIC face ours " + (oursLen * 100).ToString("F1")
                            + " cm x" + scale.ToString("0.000") + " = "
                            + (oursLen * scale * 100).ToString("F1")
                            + " cm, " + cp + " " + (vF * 100).ToString("F1") + " cm";
                    }
                    else note = ", RELIC counterpart " + cp + " has no " + at.name;
                }
                // Places our scaled bounds centre on the vanilla box centre, for bench shields and
                // as the fallback pose for relics.
                pos = emid - rot * (ms.center * scale);
                // When the counterpart has a usable mesh, this replaces rotation, centre and
                // possibly scale with values taken from that mesh. Otherwise the box-based pose
                // above stays.
                if (d.Relic && RelicCounterpart.TryGetValue(d.Id, out string cp2))
                    RelicShieldFromCounterpart(cp2, at.name, d, ms, shield,
                        ref rot, ref scale, ref pos);
                // a handle bar: the model shifts so the bar's middle sits on
                // the attach point
                if (d.Relic && RelicShieldHandle.TryGetValue(d.Id, out Vector3[] sh))
                {
                    Vector3 da = pos + rot * (sh[0] * scale);
                    Vector3 db = pos + rot * (sh[1] * scale);
                    Vector3 dbar = db - da;
                    float dt = Mathf.Clamp01(Vector3.Dot(-da, dbar)
                        / Mathf.Max(1e-6f, dbar.sqrMagnitude));
                    float dgap = (da + dbar * dt).magnitude;
                    // For example, with identity rotation, scale 1 and pos 0, the bar from (-0.09,
                    // 0, -0.062) to (0.09, 0, -0.062) has its midpoint at z -0.062. The shift is
                    // (0, 0, 0.062), and the gap drops from 6.2 cm to 0.
                    Vector3 shift = -(da + db) * (0.5f);
                    pos += shift;
                    da += shift;
                    db += shift;
                    dbar = db - da;
                    dt = Mathf.Clamp01(Vector3.Dot(-da, dbar)
                        / Mathf.Max(1e-6f, dbar.sqrMagnitude));
                    FitLog.Add(d.Id + "/" + at.name + ": RELIC HANDLE gap attach to bar before "
                        + (dgap * 100).ToString("F1") + " cm, after "
                        + ((da + dbar * dt).magnitude * 100).ToString("F1")
                        + " cm (model moved " + (shift * 100).ToString("F1")
                        + " cm in the attach space; bar length "
                        + (dbar.magnitude * 100).ToString("F1") + " cm)");
                }
                FitLog.Add(d.Id + "/" + at.name + ": face " + "XYZ"[aFace]
                    + (SignA(emid[aFace]) > 0 ? "+" : "-") + ", up " + "XYZ"[aUp]
                    + ", scale " + scale.ToString("0.00") + " (vanilla " + size.ToString("F2")
                    + ")" + note);
            }
            // The pose is set in the attach's local space, because rot, scale and pos were all
            // worked out there.
            go.transform.localRotation = rot;
            go.transform.localScale = Vector3.one * scale;
            go.transform.localPosition = pos;
            return true;
        }

        // The catalog's thumbnails: the kit icon where one applies, otherwise
        // the item's mesh, turned and rendered into a sprite that replaces the
        // base icon when it is ready.
        private static void RenderIcons(ItemDrop drop, Def d, GearMesh gm, Material tpl, string shield)
        {
            // Gives every icon slot a thumbnail. A kit icon is used when FefKitIcons supplies one;
            // otherwise a turned mesh is rendered in the background and the sprite is put into its
            // slot when it arrives.
            SharedData items = drop.m_itemData.m_shared;
            // A shield has one slot per emblem, matching m_variants. Any other item has one slot.
            int n = shield != null ? FefArmoryModels.Emblems.Length : 1;
            // Every variant starts with the base item's icon.
            Sprite baseIcon = items.m_icons != null && items.m_icons.Length > 0
                ? items.m_icons[0] : null;
            var set = new Sprite[n];
            // All slots start with the base item's first icon, or null when it has none, so the
            // item shows something until its render is done.
            for (int i = 0; i < n; i++) set[i] = baseIcon;
            items.m_icons = set;
            for (int i = 0; i < n; i++)
            {
                // A for-loop variable is shared by every iteration in C#, so the index is copied
                // for the callback, which may run after the loop has ended.
                int idx = i;
                string key = shield != null ? d.Id + "#" + i : d.Id;
                // shields key by id#emblem: one icon per emblem
                if (FefKitIcons.TryApply(drop, d.Id, shield != null ? i : -1, false))
                {
                    Icons[key] = items.m_icons[shield != null ? i : 0];
                    continue;
                }
                GearMesh imesh = shield != null
                    ? FefArmoryModels.Shield(shield, i)
                    : FefArmoryModels.Weapon(d.Id, true);
                // The turn is applied while the item's mesh is copied into a fresh GearMesh, so
                // the rendered mesh is already posed.
                Matrix4x4 turn = IconTurn(d);
                GearMesh scene = new GearMesh();
                scene.Push(turn);
                FefGearModels.Copy(imesh, scene);
                scene.Pop();
                Mesh im = scene.Build("fef_arm_icon_" + d.Id + "_" + i);
                bool queued = FefIconFrame.Render(key, im, scene.Materials(tpl), 1f,
                    shield == null && d.Id != "Whip",
                    sprite =>
                    {
                        // The sprite is written only while the item and the slot still exist, so a
                        // late callback can't index past a shorter icon array.
                        if (sprite != null && drop != null)
                        {
                            Sprite[] s = drop.m_itemData.m_shared.m_icons;
                            if (s != null && idx < s.Length) s[idx] = sprite;
                            Icons[key] = sprite;
                        }
                    });
                // Only accepted renders are counted. A refused one keeps the base icon and logs a
                // warning.
                if (queued) IconsQueued++;
                else Jotunn.Logger.LogWarning("Armory: couldn't queue the icon of " + key);
            }
        }

        // The turn for each thumbnail.
        public static Matrix4x4 IconTurn(Def d)
        {
            // Shields tip 8° about x and −18° about y, which shows their face at a slight angle.
            if (d.Kind == Kind.Shield)
                return Matrix4x4.Rotate(Quaternion.Euler(8f, -18f, 0f));
            if (d.Id == "Whip")
                return Matrix4x4.Rotate(Quaternion.Euler(0f, 0f, -15f));
            // Matrices apply the right factor first: the item is tipped −60° about x and then laid
            // −45° across the frame.
            if (d.WideX) // upright, depth toward the eye
                return Matrix4x4.Rotate(Quaternion.Euler(0f, 0f, -45f))
                    * Matrix4x4.Rotate(Quaternion.Euler(-60f, 0f, 0f));
            // The default turns the item 90° about y to show its side, then lays it diagonally at
            // −45°.
            return Matrix4x4.Rotate(Quaternion.Euler(0f, 0f, -45f))
                * Matrix4x4.Rotate(Quaternion.Euler(0f, 90f, 0f));
        }

        public static string Status()
        {
            // Gives one summary line of registered items and icons, then every FitLog line, each
            // indented by two spaces on a new line.
            return "Armory: " + Registered.Count + "/" + (Defs.Count + RelicDefs.Count) + " items, "
                + Icons.Count + "/" + IconsQueued + " icons"
                + (Failed.Count > 0 ? "; failed: " + string.Join(", ", Failed.ToArray()) : "")
                + (FitLog.Count > 0 ? "\n  " + string.Join("\n  ", FitLog.ToArray()) : "");
        }

        public enum Kind { Weapon, Shield, Armour }

        /// <summary>
        /// A plain record filled by the static constructor and read by RegisterItems, Fit and
        /// RenderIcons. Only Prefab and Token are derived; every other field keeps the value it was
        /// given.
        /// </summary>
        public class Def
        {
            public string Id, Name, Desc;
            /// <summary>
            /// For example, Id "HandCrossbow" gives the prefab "FEF_ARM_HandCrossbow" and the token
            /// "$fef_arm_handcrossbow".
            /// </summary>
            public string Prefab { get { return Prefix + Id; } }
            public string Token { get { return "$fef_arm_" + Id.ToLowerInvariant(); } }
            public string Base;          // the vanilla item the armory's item derives from
            public Kind Kind;
            /// <summary>
            /// (prefab name, amount) pairs. RegisterItems derives each per-level amount as half the
            /// amount, at least 1.
            /// </summary>
            public (string, int)[] Req;
            public string Station = CraftingStations.Forge;
            public int Level = 1;
            public float Armor, Move;     // armour only: piece armour, movement penalty
            public float Scale = 1f;      // weapons: model scale in hand
            public WProp Props = WProp.None; // weapons only: combat tags (finesse, reach, thrown, ...)
            public bool WideX;            // two-axis items: depth along width
            /// <summary>
            /// -1 means not forced. Fit checks only AlignL, so AlignW must be set whenever AlignL
            /// is.
            /// </summary>
            public int AlignL = -1, AlignW = -1; // forced (long, wide) axes
            /// <summary>
            /// Multiplies the forced wide axis. -1 reverses it, as for the hand crossbow.
            /// </summary>
            public float AlignWSign = 1f;
            public bool Flex;             // a bow model that flexes its string
            public bool Relic;            // looted one-off: talents and shops only
            /// <summary>
            /// Runs once on the clone's shared data during RegisterItems. It is null for items that
            /// keep their base stats.
            /// </summary>
            public Action<SharedData> Tune;
        }
    }
}
