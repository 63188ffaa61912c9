/*
 * Builds a fixed catalogue of weapons, shields and armour, each cloned from a named vanilla item
 * prefab, and registers them with Jotunn. The static constructor fills Defs, and RegisterItems
 * turns each entry into a CustomItem with a recipe, English text and tuned stats. Held items get a
 * new model, which Fit places by measuring the vanilla meshes it hides under each attach point,
 * and off-scene icon renders whose callbacks fill in the icon array later. Results build up in the
 * shared static lists, counters and FitLog, which Status reports.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Weapons, shields and armour, each made from a vanilla item with its own model, stats and recipe.
    /// </summary>
    public static class PelmezoArmory
    {
        /// <summary>
        /// Prepended to Id to form the prefab name, so "Rapier" becomes "PELMEZO_ARM_Rapier".
        /// </summary>
        public const string Prefix = "PELMEZO_ARM_";

        /// <summary>
        /// One catalogue entry. Kind decides which fields RegisterItems reads: Tune and Props for
        /// weapons, Armor and Move for armour, and neither for shields.
        /// </summary>
        public class Def
        {
            public string Id, Name, Desc, Base;
            public Kind Kind;
            /// <summary>
            /// Pairs of ingredient prefab name and amount. The per-level upgrade cost is half the
            /// amount, but at least 1.
            /// </summary>
            public (string, int)[] Req;
            /// <summary>
            /// Base armour of an armour piece. Armour per level is derived from it in
            /// RegisterItems.
            /// </summary>
            public float Armor;
            /// <summary>
            /// Written to the movement modifier; the negative values in the catalogue slow the
            /// wearer.
            /// </summary>
            public float Move;
            /// <summary>
            /// Flags copied into PropsByName under the item's token, for weapons only.
            /// </summary>
            public WProp Props;
            // laid across the icon and the hand the other way round
            public bool WideX;
            // bends while it is drawn
            public bool Flex;
            /// <summary>
            /// Runs on the clone's shared data before the model is fitted, for weapons only; null
            /// leaves the base item's stats as they are.
            /// </summary>
            public Action<ItemDrop.ItemData.SharedData> Tune;
            public string Prefab => Prefix + Id;
            /// <summary>
            /// Localization token, e.g. "$pelmezo_arm_rapier". RegisterItems drops the leading "$"
            /// to form the English keys.
            /// </summary>
            public string Token => "$pelmezo_arm_" + Id.ToLowerInvariant();
            public string Station = CraftingStations.Forge;
            public int Level = 1;
            /// <summary>
            /// Uniform scale of the held weapon model. Shields ignore it and compute their own
            /// scale in Fit.
            /// </summary>
            public float Scale = 1f;
            // fixed long and wide axes in the hand, used instead of the vanilla model's measure
            public int AlignL = -1, AlignW = -1;
            /// <summary>
            /// Sign applied to the fixed wide axis; it is read only when AlignL is 0 or more.
            /// </summary>
            public float AlignWSign = 1f;
            public Def() { }
        }
        public enum Kind { Weapon, Shield, Armour }

        /// <summary>
        /// Filled once by the static constructor. Lookups by Id scan it in order, so the first
        /// entry with a given Id wins.
        /// </summary>
        public static readonly List<Def> Defs = new List<Def>();
        /// <summary>
        /// Keyed by token, not by Id, and holds weapons only.
        /// </summary>
        public static readonly Dictionary<string, WProp> PropsByName = new Dictionary<string, WProp>();
        public static readonly List<string> Registered = new List<string>();
        /// <summary>
        /// Each entry is an Id followed by the reason in brackets.
        /// </summary>
        public static readonly List<string> Failed = new List<string>();
        /// <summary>
        /// Filled by the render callbacks, keyed by Id for weapons and by Id, "#" and emblem index
        /// for shields.
        /// </summary>
        public static readonly Dictionary<string, Sprite> Icons = new Dictionary<string, Sprite>();
        /// <summary>
        /// Counts only renders that were queued successfully; Status compares Icons.Count against
        /// it.
        /// </summary>
        public static int IconsQueued;
        /// <summary>
        /// Shield Ids whose up axis Fit inverts.
        /// </summary>
        public static readonly HashSet<string> FlipShield = new HashSet<string>();
        /// <summary>
        /// Recorded while the hand crossbow is tuned: the shared m_name the item carries at that
        /// point.
        /// </summary>
        public static string HandCrossbowName;
        /// <summary>
        /// One line per fitted attach point, giving the chosen axes and scale, which Status prints.
        /// </summary>
        public static readonly List<string> FitLog = new List<string>();
        public static bool IsArmoryId(string id) { return id != null && Defs.Any(d => d.Id == id); }
        public static Def Get(string id) { return Defs.FirstOrDefault(d => d.Id == id); }

        /// <summary>
        /// Runs once, on first use of the class. Weapons are added first, then the per-weapon model
        /// settings are patched on, then shields and armour follow, and PropsByName is filled last
        /// from the complete list.
        /// </summary>
        static PelmezoArmory()
        {
            // Adds a weapon entry; Kind is always Weapon.
            void W(string id, string name, string desc, string bas, WProp pr, string station, int lvl,
                Action<ItemDrop.ItemData.SharedData> tune, (string, int)[] req)
            {
                Defs.Add(new Def { Id = id, Name = name, Desc = desc, Base = bas, Kind = Kind.Weapon, Props = pr,
                    Station = station, Level = lvl, Tune = tune, Req = req });
            }

            // All physical damage becomes pierce, with the total unchanged.
            W("Rapier", "Rapier", "A slender thrusting sword with a swept hilt. It pierces rather than cuts. " +
                "Finesse: it uses the better of your Strength and Dexterity.",
                "SwordIron", WProp.Finesse, CraftingStations.Forge, 2, s => Retype(s, 0f, 1f, 0f),
                new[] { ("Iron", 14), ("Wood", 2), ("LeatherScraps", 3) });
            // Keeps the base damage and only lowers the primary attack's stamina cost by 15%.
            W("Scimitar", "Scimitar", "A curved, broad-tipped blade made for fast cuts. Finesse and light.",
                "SwordBronze", WProp.Finesse | WProp.Light, CraftingStations.Forge, 1, s => s.m_attack.m_attackStamina *= 0.85f,
                new[] { ("Bronze", 8), ("Wood", 2), ("LeatherScraps", 2) });
            // All physical damage becomes blunt.
            W("Quarterstaff", "Quarterstaff", "A long iron-shod staff. Swung with both hands, it bludgeons; a simple weapon that Monks know well.",
                "AtgeirBronze", WProp.None, CraftingStations.Forge, 1, s => Retype(s, 0f, 0f, 1f),
                new[] { ("FineWood", 8), ("Bronze", 2), ("LeatherScraps", 2) });
            W("Warhammer", "Warhammer", "A steel hammer head with a spike behind it, on a stout haft. It uses your Strength.",
                "MaceIron", WProp.None, CraftingStations.Forge, 2, null,
                new[] { ("Iron", 12), ("ElderBark", 4), ("LeatherScraps", 2) });
            // All physical damage becomes slash.
            W("Glaive", "Glaive", "A long blade on a pole, swung in wide cuts. Heavy, two-handed, with reach.",
                "AtgeirIron", WProp.Heavy | WProp.TwoHanded | WProp.Reach, CraftingStations.Forge, 2,
                s => Retype(s, 1f, 0f, 0f),
                new[] { ("Iron", 18), ("ElderBark", 6), ("LeatherScraps", 2) });
            // Splits the total 60/40, so 50 physical damage becomes 30 slash and 20 pierce.
            W("Halberd", "Halberd", "An axe blade, a hook and a spike on a long pole: it cuts and stabs. Heavy, two-handed, with reach.",
                "AtgeirBlackmetal", WProp.Heavy | WProp.TwoHanded | WProp.Reach, CraftingStations.Forge, 4,
                s => Retype(s, 0.6f, 0.4f, 0f),
                new[] { ("BlackMetal", 20), ("FineWood", 8), ("LinenThread", 4) });
            // Damage is multiplied by 1.15, and the minimum draw time is raised by 20%.
            W("Longbow", "Longbow", "A tall yew bow with a heavy draw: it hits harder than a short bow but takes longer to draw. It uses your Dexterity.",
                "BowFineWood", WProp.Heavy | WProp.Ranged | WProp.TwoHanded, CraftingStations.Workbench, 3,
                s => { Scale(s, 1.15f); s.m_attack.m_drawDurationMin *= 1.2f; },
                new[] { ("FineWood", 12), ("RoundLog", 6), ("DeerHide", 2), ("Bronze", 2) });
            // Damage drops to 40% of the arbalest's, and the weapon is reworked to be held in one
            // hand.
            W("HandCrossbow", "Hand Crossbow", "A small crossbow held in one hand. Light and quick to reload, but weaker than a full crossbow. It uses your Dexterity.",
                "CrossbowArbalest", WProp.Ranged | WProp.Light, CraftingStations.Forge, 2,
                s => { Scale(s, 0.4f); OneHandedCrossbow(s); },
                new[] { ("Iron", 6), ("FineWood", 6), ("DeerHide", 2) });
            // Becomes all slash, then every damage type is scaled by 1.4. Primary range is
            // multiplied by 1.8, and so is the secondary range when a secondary attack exists.
            W("Whip", "Whip", "A braided leather lash. It reaches farther than any blade. " +
                "Finesse, with reach.",
                "KnifeFlint", WProp.Finesse | WProp.Reach, CraftingStations.Workbench, 2,
                s => { Retype(s, 1f, 0f, 0f); Scale(s, 1.4f); s.m_attack.m_attackRange *= 1.8f;
                       if (s.m_secondaryAttack != null) s.m_secondaryAttack.m_attackRange *= 1.8f; },
                new[] { ("LeatherScraps", 8), ("DeerHide", 4), ("Bronze", 1) });
            W("Trident", "Trident", "A three-pronged bronze spear. Thrown or thrust, it uses your Strength.",
                "SpearBronze", WProp.Thrown, CraftingStations.Forge, 1, null,
                new[] { ("Bronze", 8), ("FineWood", 4) });

            // These patches must follow the W calls, because First throws if the Id has not been
            // added yet.
            Defs.First(d => d.Id == "HandCrossbow").WideX = true;
            Defs.First(d => d.Id == "Whip").WideX = true;
            // This is the model scale in the hand, separate from the 0.4 damage scaling in its
            // Tune.
            Defs.First(d => d.Id == "HandCrossbow").Scale = 1.3f;
            {
                var xb = Defs.First(d => d.Id == "HandCrossbow");
                // Fixed axes: long along Z and wide along Y, negated. Flex adds the bending
                // component.
                xb.AlignL = 2; xb.AlignW = 1; xb.AlignWSign = -1f; xb.Flex = true;
            }
            Defs.First(d => d.Id == "Longbow").Flex = true;
            var ha = Defs.First(d => d.Id == "Warhammer");
            // Long along Z and wide along X. AlignWSign keeps its default of 1.
            ha.AlignL = 2; ha.AlignW = 0;
            Defs.First(d => d.Id == "Whip").Scale = 1.2f;

            // Adds a shield entry; it has no Props, and no Tune, so its base stats stay.
            void S(string id, string name, string desc, string bas, string station, int lvl, (string, int)[] req)
            {
                Defs.Add(new Def { Id = id, Name = name, Desc = desc, Base = bas, Kind = Kind.Shield,
                    Station = station, Level = lvl, Req = req });
            }
            // Adds an armour piece whose Id joins set and part, e.g. "Plate" and "Chest" become
            // "PlateChest".
            void A(string set, string part, string name, string desc, string bas, float armor, float move,
                  string station, int lvl, (string, int)[] req)
            {
                Defs.Add(new Def { Id = set + part, Name = name, Desc = desc, Base = bas, Kind = Kind.Armour,
                    Armor = armor, Move = move, Station = station, Level = lvl, Req = req });
            }

            // Each shield gets one variant per emblem, which is why the descriptions offer a
            // choice when crafting.
            S("RoundShield", "Round Shield", "A domed round shield of planks with an iron rim and boss. " +
                "Choose the emblem painted on it when you craft it.", "ShieldBanded", CraftingStations.Forge, 1,
                new[] { ("FineWood", 10), ("Iron", 4) });
            S("HeaterShield", "Heater Shield", "A knight's shield, flat-topped and pointed. Choose " +
                "the emblem painted on it when you craft it.", "ShieldSilver", CraftingStations.Forge, 3,
                new[] { ("FineWood", 10), ("Silver", 8) });
            S("TowerShield", "Tower Shield", "A tall steel-rimmed shield that covers you from knee to " +
                "brow. Choose the emblem painted on it when you craft it.", "ShieldIronTower", CraftingStations.Forge, 2,
                new[] { ("FineWood", 10), ("Iron", 8) });
            // Light and medium pieces keep Move at 0 or slightly below; only the Plate set slows
            // noticeably.
            A("StuddedLeather", "Chest", "Studded Leather Armour", "Tough leather set with rows of brass studs. Light armour.",
                "ArmorLeatherChest", 6, 0f, CraftingStations.Workbench, 2, new[] { ("LeatherScraps", 8), ("DeerHide", 4), ("Bronze", 1) });
            A("StuddedLeather", "Legs", "Studded Leather Leggings", "Studded leather for the legs. Light armour.",
                "ArmorLeatherLegs", 5, 0f, CraftingStations.Workbench, 2, new[] { ("LeatherScraps", 6), ("DeerHide", 3), ("Bronze", 1) });
            A("StuddedLeather", "Helm", "Studded Leather Cap", "A leather cap with a ring of brass studs. Light armour.",
                "HelmetLeather", 4, 0f, CraftingStations.Workbench, 2, new[] { ("LeatherScraps", 4), ("DeerHide", 2), ("Bronze", 1) });
            A("ChainShirt", "Chest", "Chain Shirt", "A shirt of interlocking rings, worn over padding. Medium armour.",
                "ArmorBronzeChest", 10, 0f, CraftingStations.Forge, 1, new[] { ("Bronze", 10), ("DeerHide", 2) });
            A("ChainShirt", "Legs", "Mail Chausses", "Mail leggings to go with a chain shirt. Medium armour.",
                "ArmorBronzeLegs", 8, 0f, CraftingStations.Forge, 1, new[] { ("Bronze", 8), ("DeerHide", 2) });
            A("ChainShirt", "Helm", "Mail Coif", "A hood of mail that covers the head and neck, the face left open. Medium armour.",
                "HelmetBronze", 7, 0f, CraftingStations.Forge, 1, new[] { ("Bronze", 5), ("LeatherScraps", 2) });
            A("Breastplate", "Chest", "Breastplate", "A fitted steel breastplate and backplate over a padded gambeson. Medium armour.",
                "ArmorIronChest", 16, 0f, CraftingStations.Forge, 2, new[] { ("Iron", 16), ("DeerHide", 2), ("LeatherScraps", 4) });
            A("Breastplate", "Legs", "Leather Breeches and Knee Cops", "Sturdy breeches with steel knee cops. Medium armour.",
                "ArmorIronLegs", 12, 0f, CraftingStations.Forge, 2, new[] { ("Iron", 12), ("LeatherScraps", 4) });
            A("Breastplate", "Helm", "Kettle Hat", "A round steel helmet with a wide brim. Medium armour.",
                "HelmetIron", 12, 0f, CraftingStations.Forge, 2, new[] { ("Iron", 8), ("LeatherScraps", 2) });
            A("HalfPlate", "Chest", "Half Plate", "Shaped plates over the torso, pauldrons and vambraces, a gorget at the neck. Medium armour.",
                "ArmorIronChest", 22, -0.02f, CraftingStations.Forge, 3, new[] { ("Iron", 18), ("Silver", 6), ("WolfPelt", 2) });
            A("HalfPlate", "Legs", "Half Plate Legs", "Cuisses over the thighs, knee cops and greaves. Medium armour.",
                "ArmorIronLegs", 18, -0.01f, CraftingStations.Forge, 3, new[] { ("Iron", 14), ("Silver", 4), ("WolfPelt", 2) });
            A("HalfPlate", "Helm", "Bascinet", "A pointed steel helmet over a mail aventail. Medium armour.",
                "HelmetIron", 16, 0f, CraftingStations.Forge, 3, new[] { ("Iron", 8), ("Silver", 4) });
            A("Plate", "Chest", "Plate Armour", "Interlocking steel plates over the whole upper body. "+
                "Heavy armour: the best protection there is, and it slows you a little.", "ArmorPaddedCuirass",
                28, -0.05f, CraftingStations.Forge, 4, new[] { ("BlackMetal", 16), ("Iron", 10), ("LinenThread", 10) });
            A("Plate", "Legs", "Plate Legs", "Cuisses, greaves and tassets of steel plate. Heavy armour.",
                "ArmorPaddedGreaves", 24, -0.03f, CraftingStations.Forge, 4, new[] { ("BlackMetal", 12), ("Iron", 6), ("LinenThread", 6) });
            A("Plate", "Helm", "Great Helm", "A closed steel helm with an eye slit and a plume. Heavy armour.",
                "HelmetPadded", 22, 0f, CraftingStations.Forge, 4, new[] { ("BlackMetal", 8), ("Iron", 4), ("LinenThread", 4) });

            // Only weapons carry property flags, so shields and armour are left out.
            foreach (var d in Defs)
                if (d.Kind == Kind.Weapon) PropsByName[d.Token] = d.Props;
        }

        /// <summary>
        /// Redistributes the physical total into the given fractions; other damage types are
        /// untouched. Example: 10 slash plus 5 blunt with (0, 1, 0) becomes 15 pierce. Fractions
        /// that do not sum to 1 change the total.
        /// </summary>
        private static void Retype(ItemDrop.ItemData.SharedData s, float slash = 0, float pierce = 0, float blunt = 0)
        {
            Func<HitData.DamageTypes, HitData.DamageTypes> R = d =>
            {
                float t = d.m_slash + d.m_pierce + d.m_blunt;
                d.m_slash = t * slash; d.m_pierce = t * pierce; d.m_blunt = t * blunt;
                return d;
            };
            // Both the base damage and the per-level damage are reshaped, so upgrades keep the new
            // mix.
            s.m_damages = R(s.m_damages);
            s.m_damagesPerLevel = R(s.m_damagesPerLevel);
        }

        // held and swung like a one-handed knife, reloading with the equip animation
        private static void OneHandedCrossbow(ItemDrop.ItemData.SharedData s)
        {
            // The crossbow becomes a one-handed weapon in type and in animation state.
            s.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            s.m_animationState = ItemDrop.ItemData.AnimationState.OneHanded;
            // The null-conditional chain copes with the knife prefab or any part of its data being
            // missing, which sends it to the fallback animation.
            var knife = PrefabManager.Instance.GetPrefab("KnifeFlint")?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack;
            var atk = s.m_attack;
            if (knife != null)
            {
                atk.m_attackAnimation = knife.m_attackAnimation;
                atk.m_attackRandomAnimations = knife.m_attackRandomAnimations;
                // With no chain levels, each swing is a single attack rather than a combo.
                atk.m_attackChainLevels = 0;
                // When the knife chains but has fewer than two random animations, the name of the
                // first chained animation is used by appending "0".
                if (knife.m_attackRandomAnimations < 2 && knife.m_attackChainLevels > 1)
                    atk.m_attackAnimation = knife.m_attackAnimation + "0";
            }
            else
            {
                atk.m_attackAnimation = "knife_stab0";
            }
            // Reloading plays the equip animation and takes 1.4 seconds.
            atk.m_reloadAnimation = "equipping";
            atk.m_reloadTime = 1.4f;
            // Moves the attack origin from a left-side joint to the matching right-side joint, to
            // fit a weapon held in one hand.
            if (!string.IsNullOrEmpty(atk.m_attackOriginJoint) && atk.m_attackOriginJoint.Contains("Left"))
                atk.m_attackOriginJoint = atk.m_attackOriginJoint.Replace("Left", "Right");
            HandCrossbowName = s.m_name;
        }

        /// <summary>
        /// Multiplies every damage type, base and per level, by k.
        /// </summary>
        private static void Scale(ItemDrop.ItemData.SharedData s, float k)
        {
            s.m_damages.Modify(k);
            s.m_damagesPerLevel.Modify(k);
        }

        /// <summary>
        /// Must run once prefabs can be looked up. An entry whose prefab already exists is skipped
        /// and is not added to Registered.
        /// </summary>
        public static void RegisterItems()
        {
            var english = new Dictionary<string, string>();
            foreach (var d in Defs)
            {
                try
                {
                    if (PrefabManager.Instance.GetPrefab(d.Prefab) != null) continue;
                    var cfg = new ItemConfig
                    {
                        Name = d.Token, Description = d.Token + "_desc", CraftingStation = d.Station,
                        MinStationLevel = d.Level, Amount = 1
                    };
                    foreach (var (item, amount) in d.Req)
                        cfg.AddRequirement(new RequirementConfig(item, amount, Mathf.Max(1, amount / 2), true));
                    var ci = new CustomItem(d.Prefab, d.Base, cfg);
                    // A missing base item leaves the clone without a prefab, so the entry is
                    // recorded as failed and never added.
                    if (ci.ItemPrefab == null)
                    {
                        Failed.Add(d.Id + " (no base " + d.Base + ")");
                        continue;
                    }
                    var sh = ci.ItemDrop.m_itemData.m_shared;
                    // Keys drop the token's leading "$".
                    english[d.Token.Substring(1)] = d.Name;
                    english[d.Token.Substring(1) + "_desc"] = d.Desc;
                    switch (d.Kind)
                    {
                        case Kind.Weapon:
                            // Tune runs before Held, so the stats are final before the model and
                            // icons are built.
                            d.Tune?.Invoke(sh);
                            Held(ci, d, PelmezoArmoryModels.Weapon(d.Id), null);
                            break;
                        case Kind.Shield:
                            // One variant per emblem. Held then builds the model with emblem 0 and
                            // one material set per emblem.
                            sh.m_variants = PelmezoArmoryModels.Emblems.Length;
                            Held(ci, d, PelmezoArmoryModels.Shield(d.Id, 0), d.Id);
                            break;
                        case Kind.Armour:
                            sh.m_armor = d.Armor;
                            // Armour per level is Armor / 8, rounded, at least 1: 16 gives 2, and
                            // 4 gives 0.5, which rounds to 0 and is raised to 1.
                            sh.m_armorPerLevel = Mathf.Max(1f, Mathf.Round(d.Armor / 8f));
                            sh.m_movementModifier = d.Move;
                            // Clears the vanilla material override, effects, set bonus and damage
                            // modifiers, so only Armor and Move come from the catalogue.
                            sh.m_armorMaterial = null;
                            sh.m_equipStatusEffect = null;
                            sh.m_setStatusEffect = null;
                            sh.m_setName = "";
                            sh.m_setSize = 0;
                            if (sh.m_damageModifiers != null) sh.m_damageModifiers.Clear();
                            PelmezoGear.Apply(ci, d.Prefab);
                            break;
                    }
                    // Only entries that got this far without throwing are added and counted.
                    ItemManager.Instance.AddItem(ci);
                    Registered.Add(d.Id);
                }
                catch (Exception ex)
                {
                    Failed.Add(d.Id + " (" + ex.GetType().Name + ": " + ex.Message + ")");
                    Jotunn.Logger.LogWarning("Armory: " + d.Id + ": " + ex);
                }
            }
            try
            {
                // All English strings are added in one call, after every entry has been tried.
                PelmezoLoc.AddEnglish(LocalizationManager.Instance.GetLocalization(), english);
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning("Armory: localization: " + ex.Message);
            }
            Jotunn.Logger.LogInfo("Armory: registered " + Registered.Count + "/" + Defs.Count + " weapons, shields and armour" +
                (Failed.Count > 0 ? "; failed: " + string.Join(", ", Failed.ToArray()) : ""));
        }

        /// <summary>
        /// Replaces the held model of a weapon or shield. shield is the shield's Id, or null for a
        /// weapon.
        /// </summary>
        private static void Held(CustomItem item, Def d, GearMesh gm, string shield)
        {
            var prefab = item.ItemPrefab;
            Material vanilla = null;
            // Takes the first non-particle material with a _Color property as the vanilla look.
            foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                if (!(r is ParticleSystemRenderer) && r.sharedMaterial != null && r.sharedMaterial.HasProperty("_Color"))
                {
                    vanilla = r.sharedMaterial;
                    break;
                }
            }
            // The shared template is copied only once, from the first held item that has such a
            // material; later items reuse it.
            if (GearMaterials.Template == null && vanilla != null)
                GearMaterials.Template = new Material(vanilla);
            var tpl = GearMaterials.Template ?? vanilla;
            // A single mesh and material array serve both attach points.
            var mesh = gm.Build("pelmezo_arm_" + d.Id);
            var mats = gm.Materials(tpl);
            if (shield != null)
            {
                // One material set per emblem, stored by shield Id for PelmezoShieldFace.
                var sets = new Material[PelmezoArmoryModels.Emblems.Length][];
                for (int i = 0; i < sets.Length; i++)
                    sets[i] = PelmezoArmoryModels.Shield(shield, i).Materials(tpl);
                PelmezoShieldFace.Sets[shield] = sets;
            }
            // Every ItemStyle in the prefab is removed before the new model goes in.
            foreach (var style in prefab.GetComponentsInChildren<ItemStyle>(true))
                UnityEngine.Object.DestroyImmediate(style);
            int fitted = 0;
            // Fit returns true each time it places a model, so fitted counts the attach points
            // that exist.
            foreach (var name in new[] { "attach", "attach_back" })
            {
                var at = prefab.transform.Find(name);
                if (at == null) continue;
                if (Fit(at, mesh, mats, gm, d, shield)) fitted++;
                // Looks up the model Fit has just placed under this attach point.
                if (d.Flex) AddFlex(at.Find("pelmezo_arm_model"), gm, d, item.ItemDrop.m_itemData.m_shared);
            }
            // With neither attach point, the model goes on the prefab root, turned 90 degrees
            // about Z.
            if (fitted == 0)
                Model(prefab.transform, mesh, mats, shield).transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
            RenderIcons(item.ItemDrop, d, gm, tpl, shield);
        }

        /// <summary>
        /// Does nothing without a model. For the string, prod and bolt materials, it records the
        /// index of the last submesh that matches each one.
        /// </summary>
        private static void AddFlex(Transform model, GearMesh gm, Def d, ItemDrop.ItemData.SharedData sh)
        {
            if (model == null) return;
            var flex = model.gameObject.AddComponent<PelmezoBowFlex>();
            flex.Crossbow = d.Id == "HandCrossbow";
            for (int i = 0; i < gm.Mats.Count; i++)
            {
                if (gm.Mats[i].Equals(PelmezoArmoryModels.BowString)) flex.StringSub = i;
                else if (gm.Mats[i].Equals(PelmezoArmoryModels.ProdSteel)) flex.ProdSub = i;
                else if (gm.Mats[i].Equals(PelmezoArmoryModels.BoltWood)) flex.BoltSub = i;
            }
            // Falls back to an empty string when there is no shared data or no draw animation
            // state.
            flex.DrawState = (sh != null ? sh.m_attack?.m_drawAnimationState : null) ?? "";
        }

        /// <summary>
        /// Puts the new model on the parent's layer, sharing the mesh and materials rather than
        /// copying them. A shield also gets a face component keyed by its Id.
        /// </summary>
        private static GameObject Model(Transform parent, Mesh mesh, Material[] mats, string shield)
        {
            var go = new GameObject("pelmezo_arm_model");
            go.transform.SetParent(parent, false);
            go.layer = parent.gameObject.layer;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterials = mats;
            if (shield != null) go.AddComponent<PelmezoShieldFace>().Shield = shield;
            return go;
        }

        // hides the vanilla meshes under the attach point and puts the new model where they were
        private static bool Fit(Transform at, Mesh mesh, Material[] mats, GearMesh gm, Def d, string shield)
        {
            // Measures the combined bounds of the vanilla meshes in the attach point's local
            // space.
            bool found = false;
            // Starting with inverted extremes makes the first corner set both bounds.
            var min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            var max = -min;
            var toLocal = at.worldToLocalMatrix;
            foreach (var r in at.GetComponentsInChildren<Renderer>(true))
            {
                // Skips earlier models by name, so they are neither measured nor hidden.
                if (r is ParticleSystemRenderer || r.name == "pelmezo_arm_model") continue;
                var smr = r as SkinnedMeshRenderer;
                var vm = smr != null ? smr.sharedMesh : r.GetComponent<MeshFilter>()?.sharedMesh;
                if (vm == null) continue;
                // Maps the renderer's local space into the attach point's local space.
                var toAt = toLocal * r.transform.localToWorldMatrix;
                var vb = vm.bounds;
                // The three low bits of v pick the sign on each axis; v = 5 gives the corner (+,
                // -, +).
                for (int v = 0; v < 8; v++)
                {
                    var corner = vb.center + Vector3.Scale(vb.extents,
                        new Vector3((v & 1) == 0 ? -1 : 1, (v & 2) == 0 ? -1 : 1, (v & 4) == 0 ? -1 : 1));
                    var p = toAt.MultiplyPoint3x4(corner);
                    min = Vector3.Min(min, p);
                    max = Vector3.Max(max, p);
                }
                r.enabled = false;
                found = true;
            }
            // The model is created even with nothing to measure, and is then left at its default
            // placement.
            var model = Model(at, mesh, mats, shield);
            if (!found)
            {
                FitLog.Add(d.Id + "/" + at.name + ": no vanilla mesh");
                return true;
            }
            var size = max - min;
            var center = (min + max) * 0.5f;
            var mb = mesh.bounds;
            // Axis indices sorted from longest to shortest: a size of (0.1, 1.2, 0.3) gives {1, 2,
            // 0}, meaning long along Y, wide along Z and thin along X.
            var order = new[] { 0, 1, 2 };
            Array.Sort(order, (x, y) => size[y].CompareTo(size[x]));

            Vector3 E(int ax)
            {
                switch (ax)
                {
                    case 1: return Vector3.up;
                    case 0: return Vector3.right;
                }
                return Vector3.forward;
            }
            // Treats zero as positive.
            float Sg(float f) => f < 0f ? -1f : 1f;

            Quaternion rot;
            float scale;
            Vector3 pos;
            if (shield == null)
            {
                int lo = order[0], wi = order[1];
                // The long axis points toward the side where the vanilla bounds sit relative to
                // the attach point, and likewise for the wide axis.
                var up = E(lo) * Sg(center[lo]);
                var wide = E(wi) * Sg(center[wi]);
                // Fixed axes replace the measured ones and ignore which side the bounds are on.
                if (d.AlignL >= 0)
                {
                    lo = d.AlignL;
                    wi = d.AlignW;
                    up = E(lo);
                    wide = E(wi) * d.AlignWSign;
                }
                else if (d.Flex && !d.WideX && mb.center.z < -0.01f)
                {
                    wide = -wide;
                }
                // LookRotation puts model Y along up. WideX puts model X along the wide axis;
                // otherwise model Z lies along it.
                var fwd = d.WideX ? Vector3.Cross(wide, up) : wide;
                rot = Quaternion.LookRotation(fwd, up);
                // Weapons sit at the attach origin with their catalogue scale; the vanilla size is
                // only logged.
                scale = d.Scale;
                pos = Vector3.zero;
                FitLog.Add(d.Id + "/" + at.name + ": long " + "XYZ"[lo] + (Sg(center[lo]) > 0f ? "+" : "-") +
                    ", wide " + "XYZ"[wi] + ", scale " + scale.ToString("0.00") + " (vanilla " + size.ToString("F2") + ")");
            }
            else
            {
                // A shield faces along its thinnest axis and stands along its longest.
                int face = order[2], upAx = order[0];
                var fwd = E(face) * Sg(center[face]);
                var up = E(upAx) * (FlipShield.Contains(shield) ? -1f : 1f);
                rot = Quaternion.LookRotation(fwd, up);
                // Vanilla height over the model's height, with the model's height taken as at
                // least 0.05 and the result clamped to 0.6–1.6: 1.2 over 1.0 gives 1.2, and 2.0
                // over 1.0 clamps to 1.6.
                scale = Mathf.Clamp(size[upAx] / Mathf.Max(0.05f, mb.size.y), 0.6f, 1.6f);
                // Moves the scaled, rotated model so the centre of its bounds lands on the vanilla
                // centre.
                pos = center - rot * (mb.center * scale);
                FitLog.Add(d.Id + "/" + at.name + ": face " + "XYZ"[face] + (Sg(center[face]) > 0f ? "+" : "-") +
                    ", up " + "XYZ"[upAx] + ", scale " + scale.ToString("0.00") + " (vanilla " + size.ToString("F2") + ")");
            }
            model.transform.localRotation = rot;
            model.transform.localScale = Vector3.one * scale;
            model.transform.localPosition = pos;
            return true;
        }

        // one icon per item, or one per emblem for shields, rendered off the scene at 20 degrees field of view
        private static void RenderIcons(ItemDrop drop, Def d, GearMesh gm, Material tpl, string shield)
        {
            var sh = drop.m_itemData.m_shared;
            int count = shield != null ? PelmezoArmoryModels.Emblems.Length : 1;
            // Every slot starts with the vanilla icon, so the item has a sprite until its render
            // completes.
            var first = sh.m_icons != null && sh.m_icons.Length != 0 ? sh.m_icons[0] : null;
            var icons = new Sprite[count];
            for (int i = 0; i < count; i++) icons[i] = first;
            sh.m_icons = icons;
            for (int h = 0; h < count; h++)
            {
                // The loop variable is copied so that each callback keeps its own index.
                int idx = h;
                var src = shield != null ? PelmezoArmoryModels.Shield(shield, h) : PelmezoArmoryModels.Weapon(d.Id, true);
                var turn = IconTurn(d);
                var turned = new GearMesh();
                // The icon's orientation is baked into a copy of the geometry by pushing the turn
                // matrix before copying.
                turned.Push(turn);
                PelmezoGearModels.Copy(src, turned);
                turned.Pop();
                var mesh = turned.Build("pelmezo_arm_icon_" + d.Id + "_" + h);
                var holder = new GameObject("pelmezo_arm_icon_" + d.Id + "_" + h);
                // Placed far below the scene so that it is out of view.
                holder.transform.position = new Vector3(0f, -5000f, 0f);
                var model = new GameObject("model");
                model.transform.SetParent(holder.transform, false);
                // Normalises the largest dimension to 1 and centres the mesh on the holder: an
                // extent of 2.5 gives a scale of 0.4.
                float size = Mathf.Max(0.001f, Mathf.Max(mesh.bounds.size.x, Mathf.Max(mesh.bounds.size.y, mesh.bounds.size.z)));
                model.transform.localScale = Vector3.one / size;
                model.transform.localPosition = -mesh.bounds.center / size;
                model.AddComponent<MeshFilter>().sharedMesh = mesh;
                model.AddComponent<MeshRenderer>().sharedMaterials = turned.Materials(tpl);
                var request = new RenderManager.RenderRequest(holder)
                {
                    Width = 128, Height = 128, Rotation = Quaternion.identity, FieldOfView = 20f, DistanceMultiplier = 1f
                };
                string key = shield != null ? d.Id + "#" + h : d.Id;
                // The callback writes the sprite only if the icon array still has this slot. It
                // destroys the holder whether or not a sprite arrived.
                if (RenderManager.Instance.EnqueueRender(request, sprite =>
                {
                    if (sprite != null && drop != null)
                    {
                        var current = drop.m_itemData.m_shared.m_icons;
                        if (current != null && idx < current.Length) current[idx] = sprite;
                        Icons[key] = sprite;
                    }
                    if (holder != null) UnityEngine.Object.Destroy(holder);
                }))
                {
                    IconsQueued++;
                }
                else
                {
                    // When the render can't be queued, the holder is destroyed at once and nothing
                    // is counted.
                    UnityEngine.Object.Destroy(holder);
                    Jotunn.Logger.LogWarning("Armory: couldn't queue the icon of " + key);
                }
            }
        }

        /// <summary>
        /// Matrix products apply the right-hand rotation first. WideX items tip 60 degrees about X,
        /// then lean 45 degrees about Z. Other weapons turn 90 degrees about Y before the same
        /// lean.
        /// </summary>
        public static Matrix4x4 IconTurn(Def d)
        {
            if (d.Kind == Kind.Shield)
                return Matrix4x4.Rotate(Quaternion.Euler(8f, -18f, 0f));
            if (d.Id == "Whip")
                return Matrix4x4.Rotate(Quaternion.Euler(0f, 0f, -15f));
            if (d.WideX)
                return Matrix4x4.Rotate(Quaternion.Euler(0f, 0f, -45f)) * Matrix4x4.Rotate(Quaternion.Euler(-60f, 0f, 0f));
            return Matrix4x4.Rotate(Quaternion.Euler(0f, 0f, -45f)) * Matrix4x4.Rotate(Quaternion.Euler(0f, 90f, 0f));
        }

        /// <summary>
        /// Reports registered items and finished icons against queued ones, then any failures, then
        /// each FitLog line on its own indented line.
        /// </summary>
        public static string Status()
        {
            return "Armory: " + Registered.Count + "/" + Defs.Count + " items, " + Icons.Count + "/" + IconsQueued + " icons" +
                (Failed.Count > 0 ? "; failed: " + string.Join(", ", Failed.ToArray()) : "") +
                (FitLog.Count > 0 ? "\n  " + string.Join("\n  ", FitLog.ToArray()) : "");
        }
    }
}
