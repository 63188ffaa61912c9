/*
 * Adds three kinds of worldgen point of interest and a treasure-chest mimic ambush. FairyLocations
 * builds each location out of Unity primitives, puts a light on it and a FairyShrine on its spire,
 * then hands it to Jotunn's ZoneManager. FairyShrine.Interact gives each player one effect per
 * game day at each shrine position, and the effect depends on the shrine's Kind. For the mimic, a
 * creature is registered as a copy of the Skeleton prefab and FairyMimicLook dresses it as a
 * chest. A Harmony prefix on Container.Interact calls FairyMimic.TrySpring, which rolls each
 * treasure chest once and, on a hit, hurts the player, spawns the mimic and destroys the chest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Points of interest: a wayshrine (a blessing from the deity you worship), a druid grove (the grove's favor,
    /// and a wild shape for druids) and a wizard's ruin (arcane insight and a spell scroll), each a worldgen location.
    /// </summary>
    public class FairyShrine : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Picks both the hover text and the reward branch in Interact; FairyLocations.Add sets it
        /// when it builds each location.
        /// </summary>
        public enum Kind { Wayshrine, DruidGrove, WizardRuin }
        public Kind ShrineKind;

        /// <summary>
        /// Built from the kind and the rounded world X and Z, so every placed shrine gets its own
        /// key without any stored identifier; for example a Wayshrine at (123.6, 40, -7.2) gives
        /// "fef_poi_Wayshrine_124_-7".
        /// </summary>
        private string Id => "fef_poi_" + ShrineKind + "_" + Mathf.RoundToInt(transform.position.x) + "_" + Mathf.RoundToInt(transform.position.z);

        public string GetHoverName() => FefLoc.L(ShrineKind == Kind.Wayshrine ? "Wayshrine" : ShrineKind == Kind.DruidGrove ? "Druid Grove" : "Wizard's Ruin");

        public string GetHoverText()
        {
            string verb = ShrineKind == Kind.Wayshrine ? "Pray" : ShrineKind == Kind.DruidGrove ? "Commune" : "Search the ruin";
            // The "$KEY_Use" token goes through the game's Localization first so it becomes the
            // bound key, and only then is the whole line passed to FefLoc.L.
            return FefLoc.L(Localization.instance.Localize(GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] " + verb));
        }

        public float GetHoverOffset() => 0f;

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Holding the key, a non-player user, or a player other than the local one returns
            // false so the game treats the interaction as not handled; every path after this
            // returns true.
            if (hold || user is not Player player || player != Player.m_localPlayer)
            {
                return false;
            }
            // Falls back to day 0 when the environment manager isn't up yet.
            int day = EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
            string used = CD.Get(player, Id, "");
            // The value read back for this Id is compared with today's day number as a string, so
            // a match means this player already used this shrine today.
            if (used == day.ToString())
            {
                player.Message(MessageHud.MessageType.Center, FefLoc.L("You've already been blessed here today."));
                return true;
            }
            CD.Set(player, Id, day.ToString());
            // An empty previous value means this shrine was never used by this player, which is
            // the only case where the "fef_shrines" count goes up by one.
            if (string.IsNullOrEmpty(used))
            {
                CD.Add(player, "fef_shrines", 1);
            }
            switch (ShrineKind)
            {
                case Kind.Wayshrine:
                {
                    string deity = FairyDeities.Get(player);
                    if (deity == null)
                    {
                        player.Message(MessageHud.MessageType.Center, FefLoc.L("The shrine is silent. Swear faith to a deity in your Adventurer's Log first."));
                        FairyAdventurersLog.Open(FairyAdventurersLog.Tab.Deity);
                        // Clears the day mark just written, so a player who swears faith
                        // afterwards can pray here again on the same day.
                        CD.Set(player, Id, null);
                        return true;
                    }
                    float seconds = FefBackgroundFeatures.ShrineSeconds(player);
                    FairyStatusEffects.Apply(player, FairyStatusEffects.DeityBlessing, seconds);
                    // The duration is shown rounded to whole minutes: 900 seconds reads as 15
                    // minutes.
                    player.Message(MessageHud.MessageType.Center, FefLoc.L(deity + " hears your prayer. Your boon is doubled for " + Mathf.RoundToInt(seconds / 60f) + " minutes."));
                    FairyJournal.Log(player, "Prayed to " + deity + " at a wayshrine");
                    break;
                }
                case Kind.DruidGrove:
                    // 600 seconds matches the "10 minutes" in the message below.
                    FairyStatusEffects.Apply(player, FairyStatusEffects.GroveFavor, 600f);
                    if (PlayerClass.Get(player) == "Druid")
                    {
                        // Only species the druid hasn't unlocked are candidates; once all of them
                        // are unlocked the list is empty and the grove gives the favor alone.
                        List<string> left = FairyClassAbilities.WildShapePickerSpecies.Where(s => !WildShapeUnlocks.IsUnlocked(player, s)).ToList();
                        if (left.Count > 0)
                        {
                            // Random.Range with int bounds excludes the upper bound, so the index
                            // runs from 0 to Count - 1.
                            WildShapeUnlocks.Unlock(player, left[UnityEngine.Random.Range(0, left.Count)], announce: true);
                        }
                    }
                    player.Message(MessageHud.MessageType.Center, FefLoc.L("The grove's spirits favor you: faster healing and stamina for 10 minutes."));
                    FairyJournal.Log(player, "Communed at a druid grove");
                    break;
                case Kind.WizardRuin:
                {
                    string scroll = FairyMagicItems.RandomScrollPrefab();
                    // A null scroll name or a name with no item prefab skips the find; then the
                    // player gets the insight effect and a journal line but no centre message.
                    GameObject prefab = scroll != null ? ObjectDB.instance.GetItemPrefab(scroll) : null;
                    if (prefab != null)
                    {
                        FairyBounties.GiveOrDrop(player, prefab, 1);
                        player.Message(MessageHud.MessageType.Center, FefLoc.L("Among the rubble you find " + Localization.instance.Localize(prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name) + "."));
                    }
                    FairyStatusEffects.Apply(player, FairyStatusEffects.ArcaneInsight, 600f);
                    FairyJournal.Log(player, "Searched a wizard's ruin");
                    break;
                }
            }
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }

    /// <summary>
    /// Builds the three location prefabs; Register unsubscribes itself from
    /// OnVanillaLocationsAvailable after one run, so the locations are added only once.
    /// </summary>
    public static class FairyLocations
    {
        public static void Register()
        {
            // A failure while building is logged as a warning and does not stop the unsubscribe
            // below.
            try
            {
                Add("FEF_Wayshrine", FairyShrine.Kind.Wayshrine, Heightmap.Biome.Meadows | Heightmap.Biome.Mountain | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains,
                    quantity: 90, stone: new Color(0.55f, 0.55f, 0.6f), glow: new Color(1f, 0.85f, 0.5f));
                Add("FEF_DruidGrove", FairyShrine.Kind.DruidGrove, Heightmap.Biome.Meadows | Heightmap.Biome.Swamp | Heightmap.Biome.BlackForest,
                    quantity: 60, stone: new Color(0.35f, 0.45f, 0.3f), glow: new Color(0.5f, 1f, 0.55f));
                Add("FEF_WizardRuin", FairyShrine.Kind.WizardRuin, Heightmap.Biome.Mountain | Heightmap.Biome.Plains | Heightmap.Biome.Mistlands,
                    quantity: 60, stone: new Color(0.4f, 0.38f, 0.45f), glow: new Color(0.65f, 0.5f, 1f));
            }
            catch (Exception exc)
            {
                Jotunn.Logger.LogWarning("FairyLocations: couldn't register the points of interest: " + exc);
            }
            ZoneManager.OnVanillaLocationsAvailable -= Register;
        }

        /// <summary>
        /// Builds one location from a base disc, a spire and a glowing relic sphere, plus five
        /// wooden posts for a grove or four broken walls for a ruin. The FairyShrine sits on the
        /// spire, so the spire's primitive collider is what the player hovers and uses.
        /// </summary>
        private static void Add(string name, FairyShrine.Kind kind, Heightmap.Biome biomes, int quantity, Color stone, Color glow)
        {
            GameObject root = ZoneManager.Instance.CreateLocationContainer(name);
            int layer = LayerMask.NameToLayer("piece");
            // The base disc uses the stone colour scaled by 0.8, which makes it darker than the
            // spire.
            Prim(PrimitiveType.Cylinder, new Vector3(0f, 0.15f, 0f), new Vector3(2.4f, 0.15f, 2.4f), stone * 0.8f, root, layer);
            GameObject spire = Prim(PrimitiveType.Cylinder, new Vector3(0f, 1f, 0f), new Vector3(0.7f, 0.85f, 0.7f), stone, root, layer, "stone");
            GameObject relic = Prim(PrimitiveType.Sphere, new Vector3(0f, 2.1f, 0f), Vector3.one * 0.45f, glow, root, layer, "glow");
            if (kind == FairyShrine.Kind.DruidGrove)
            {
                for (int i = 0; i < 5; i++)
                {
                    // Spreads the five posts evenly on a circle of radius 3, 72 degrees apart; for
                    // i = 1, a is about 1.257 rad, which places the post near (0.93, 0.9, 2.85).
                    float a = i * Mathf.PI * 2f / 5f;
                    Prim(PrimitiveType.Cylinder, new Vector3(Mathf.Cos(a) * 3f, 0.9f, Mathf.Sin(a) * 3f), new Vector3(0.35f, 0.9f, 0.35f), new Color(0.3f, 0.35f, 0.25f), root, layer, "wood");
                }
            }
            if (kind == FairyShrine.Kind.WizardRuin)
            {
                for (int i = 0; i < 4; i++)
                {
                    // Four walls 90 degrees apart, turned 0.4 rad off the axes on a circle of
                    // radius 3.2. Each one sits higher and is taller than the last: for i = 3 the
                    // centre is at 1.65 and the height is 3.3.
                    float a = i * Mathf.PI * 0.5f + 0.4f;
                    Prim(PrimitiveType.Cube, new Vector3(Mathf.Cos(a) * 3.2f, 0.6f + i * 0.35f, Mathf.Sin(a) * 3.2f), new Vector3(1.4f, 1.2f + i * 0.7f, 0.5f), stone, root, layer, "stone");
                }
            }
            Light light = relic.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = glow;
            light.range = 7f;
            light.intensity = 1.6f;
            FairyShrine shrine = spire.AddComponent<FairyShrine>();
            shrine.ShrineKind = kind;

            // At most `quantity` copies are placed in the given biomes, no closer than 400 units
            // to one of their own kind, between altitude 1 and 600, with the ground cleared within
            // the 5-unit exterior radius.
            LocationConfig config = new LocationConfig
            {
                Biome = biomes,
                Quantity = quantity,
                Priotized = false,
                ExteriorRadius = 5f,
                ClearArea = true,
                RandomRotation = true,
                MinAltitude = 1f,
                MaxAltitude = 600f,
                MinDistanceFromSimilar = 400f,
            };
            ZoneManager.Instance.AddCustomLocation(new CustomLocation(root, false, config));
        }

        /// <summary>
        /// Makes one primitive under root at a local position and scale, on the given layer.
        /// Passing false to SetParent keeps pos relative to root. The look string and colour
        /// together pick the shared material.
        /// </summary>
        private static GameObject Prim(PrimitiveType type, Vector3 pos, Vector3 scale, Color c, GameObject root, int layer, string look = "stone")
        {
            GameObject go = GameObject.CreatePrimitive(type);
            go.transform.SetParent(root.transform, false);
            go.transform.localPosition = pos;
            go.transform.localScale = scale;
            go.layer = layer;
            MeshRenderer r = go.GetComponent<MeshRenderer>();
            if (r != null)
            {
                r.sharedMaterial = FefShrines.For(look, c);
            }
            return go;
        }
    }

    /// <summary>
    /// The mimic chest: a small chance a treasure chest opened turns out to be one, biting for a chunk of damage and
    /// coming alive. The spring happens through a harmony hook on the vanilla interact.
    /// </summary>
    public static class FairyMimic
    {
        public const string PrefabName = "FEF_Mimic";

        /// <summary>
        /// A 5% chance a treasure chest opened is a mimic.
        /// </summary>
        public const float Chance = 0.05f;

        /// <summary>
        /// GetStableHashCode returns the same number on every client and in every session, so the
        /// rolled flag stored on a chest's ZDO is read back correctly later.
        /// </summary>
        private static readonly int RolledKey = "fef_mimic_rolled".GetStableHashCode();

        /// <summary>
        /// When the bestiary already has a "Mimic" entry, this registration is skipped; both paths
        /// unsubscribe from OnVanillaCreaturesAvailable so it runs only once.
        /// </summary>
        public static void RegisterCreature()
        {
            // The bestiary's Mimic (FefMimic) is the FEF_Mimic now; this 1.0.7 one stands down.
            if (FefBestiary.ById("Mimic") != null)
            {
                CreatureManager.OnVanillaCreaturesAvailable -= RegisterCreature;
                return;
            }
            try
            {
                CreatureConfig config = new CreatureConfig
                {
                    Name = "$fef_mimic",
                    Faction = Character.Faction.Undead
                };
                config.AddDropConfig(new DropConfig { Item = "Coins", Chance = 100f, MinAmount = 20, MaxAmount = 80 });
                config.AddDropConfig(new DropConfig { Item = "Amber", Chance = 60f, MinAmount = 1, MaxAmount = 3 });
                config.AddDropConfig(new DropConfig { Item = "Ruby", Chance = 30f, MinAmount = 1, MaxAmount = 2 });

                // The mimic copies the Skeleton prefab, then gets its health and name overridden
                // and a FairyMimicLook added so it looks like a chest.
                CustomCreature creature = new CustomCreature(PrefabName, "Skeleton", config);
                Character ch = creature.Prefab.GetComponent<Character>();
                if (ch != null)
                {
                    ch.m_health = 120f;
                    ch.m_name = "$fef_mimic";
                }
                creature.Prefab.AddComponent<FairyMimicLook>();
                CreatureManager.Instance.AddCreature(creature);
            }
            catch (Exception exc)
            {
                Jotunn.Logger.LogWarning("FairyMimic: couldn't register the mimic: " + exc);
            }
            CreatureManager.OnVanillaCreaturesAvailable -= RegisterCreature;
        }

        /// <summary>
        /// Matches on the prefab name, so only creatures spawned from FEF_Mimic count.
        /// </summary>
        public static bool IsMimic(Character c) => c != null && PrefabNames.Of(c.gameObject) == PrefabName;

        /// <summary>
        /// Called from a prefix over Container.Interact. Returns true if this chest turned out to be a mimic.
        /// Each chest is rolled only once.
        /// </summary>
        public static bool TrySpring(Container chest, Player p)
        {
            // FefMimic decides treasure chests now (and honours this one's rolled flag).
            if (FefMimic.Chance != null)
            {
                return false;
            }
            if (chest == null || p == null || chest.m_nview == null || !chest.m_nview.IsValid())
            {
                return false;
            }
            // Only objects whose prefab name starts with "TreasureChest" are rolled; other
            // containers always open normally.
            if (!PrefabNames.Of(chest.gameObject).StartsWith("TreasureChest"))
            {
                return false;
            }
            ZDO z = chest.m_nview.GetZDO();
            if (z.GetBool(RolledKey, false))
            {
                return false;
            }
            // Ownership is claimed before the flag is written, so the change to the ZDO is made by
            // its owner.
            if (!chest.m_nview.IsOwner())
            {
                chest.m_nview.ClaimOwnership();
            }
            // The flag is set before the dice roll, so a chest that passes is never rolled again.
            z.Set(RolledKey, true);
            // Random.value lies between 0 and 1, so a value of 0.05 or more (about 95% of opens)
            // leaves the chest as it is.
            if (UnityEngine.Random.value >= Chance)
            {
                return false;
            }
            GameObject prefab = ZNetScene.instance.GetPrefab(PrefabName);
            if (prefab == null)
            {
                return false;
            }

            int tier = PrefabNames.Tier(p);
            HitData hit = new HitData
            {
                m_point = p.GetCenterPoint(),
                m_dir = (p.transform.position - chest.transform.position).normalized,
                m_pushForce = 40f
            };
            // Pierce damage grows with tier: at tier 3 the bite deals 12 + 30 = 42.
            hit.m_damage.m_pierce = 12f + tier * 10f;
            p.Damage(hit);
            p.Message(MessageHud.MessageType.Center, FefLoc.L("The chest bares its teeth! A MIMIC!"));

            GameObject mimic = UnityEngine.Object.Instantiate(prefab, chest.transform.position, chest.transform.rotation);
            Character ch = mimic.GetComponent<Character>();
            if (ch != null)
            {
                // Integer division keeps the level between 1 and 3: tier 0–1 gives level 1, tier
                // 2–3 gives level 2, and tier 4 or higher gives level 3.
                ch.SetLevel(1 + Mathf.Min(2, tier / 2));
            }
            try
            {
                // The chest's contents are dropped before its network object is destroyed; a
                // failed drop is only logged, and the chest is destroyed anyway.
                chest.DropAllItems();
            }
            catch (Exception exc)
            {
                Jotunn.Logger.LogWarning("FairyMimic: DropAllItems failed: " + exc.Message);
            }
            chest.m_nview.Destroy();
            FairyJournal.Log(p, "Was ambushed by a mimic");
            return true;
        }
    }

    /// <summary>
    /// Gives the mimic its chest face: every renderer of the borrowed skeleton is switched off and a treasure
    /// chest without colliders is parented to its hips.
    /// </summary>
    public class FairyMimicLook : MonoBehaviour
    {
        private void Start()
        {
            try
            {
                // The skeleton's renderers are hidden before the chest is spawned, so the chest's
                // own renderers are not switched off with them.
                foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
                {
                    r.enabled = false;
                }
                GameObject chestPrefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("TreasureChest_forestcrypt") : null;
                if (chestPrefab == null)
                {
                    return;
                }
                // The chest's colliders would swallow the hits.
                GameObject box = NoNetSpawn.Spawn(chestPrefab, transform.position, transform.rotation);
                foreach (Collider col in box.GetComponentsInChildren<Collider>(true))
                {
                    Destroy(col);
                }

                // Falls back to the creature's root when no "Hips" bone exists.
                Transform body = FindBone(transform, "Hips") ?? transform;
                box.transform.SetParent(body, true);
                box.transform.localPosition = Vector3.zero;
                box.transform.rotation = transform.rotation;
                // Dividing by the parent's world scale keeps the chest at about 0.9 in world size:
                // with a body scale of 0.5 the local scale becomes 1.8. The 0.01 floor avoids
                // dividing by zero.
                box.transform.localScale = Vector3.one * 0.9f / Mathf.Max(0.01f, body.lossyScale.x);
                box.SetActive(true);
            }
            catch (Exception exc)
            {
                Jotunn.Logger.LogWarning("FairyMimicLook: " + exc.Message);
            }
        }

        /// <summary>
        /// Searches every child, including inactive ones, in hierarchy order and returns the first
        /// exact name match, or null.
        /// </summary>
        private static Transform FindBone(Transform root, string name)
        {
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            {
                if (t.name == name)
                {
                    return t;
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Hooked onto the vanilla container interact: when a chest turns out to be a mimic, eat the interact.
    /// </summary>
    [HarmonyPatch(typeof(Container), nameof(Container.Interact))]
    public static class FairyMimic_Container_Patch
    {
        static bool Prefix(Container __instance, Humanoid character, bool hold, ref bool __result, bool __runOriginal)
        {
            // When another prefix has already cancelled the original, this one keeps it cancelled.
            if (!__runOriginal)
            {
                return false;
            }
            if (hold || character is not Player p || p != Player.m_localPlayer)
            {
                return true;
            }
            if (!FairyMimic.TrySpring(__instance, p))
            {
                return true;
            }
            // A sprung mimic reports the interaction as handled and skips the original, so the
            // chest's inventory never opens.
            __result = true;
            return false;
        }
    }
}
