/*
 * Defines SRD item and enchantment definitions as plain data holders, a per-id color table, and a
 * loader that swaps an item prefab's donor visuals for an embedded SRD model. The model path
 * starts with a lazy index of the embedded srd_models.pack into a cache of still-compressed blobs,
 * shared by Has and Apply. Apply then inflates one blob, hides the donor renderers, builds a
 * multi-submesh mesh, and gives each submesh a material cloned from the donor's first material.
 * Callers need no setup order, because every entry point builds the index on first use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Jotunn.Configs;
using UnityEngine;

namespace FairyRace
{
    // SRD item catalog. Two flavors of entry:
    //  - Composite: carries its own mechanics (buff fields or a use lambda), needs no donor.
    //  - Weapon/Armor/Shield/Consumable with Bases: clones a weapon/armor donor and stamps the
    //    SRD look via FefSrdItemColors + FefSrdItemModels.
    public class SrdItemDef
    {
        /// <summary>
        /// Every name-derived property below (Prefab, Token, SEName) is built from this value, so
        /// it must be non-null and unique across definitions.
        /// </summary>
        public string Id;                 // unique suffix -> FEF_SRD_<Id>
        public string Name;
        public string Desc = "";
        /// <summary>
        /// The defaults in this block apply to any definition that leaves the field unset: uncommon
        /// rarity, workbench level 1, tier 1, and an empty recipe and category.
        /// </summary>
        public string Rarity = "uncommon";
        public string Station = "piece_workbench";
        public int StationLevel = 1;
        public string Recipe = "";        // "prefab xn, ..." or empty for item boards
        public int Tier = 1;
        public string Category = "";

        public SrdKind Kind;              // Weapon / Armor / Shield / Consumable / Composite
        public string[] Bases;            // donor prefabs (rolled at spawn); empty = no donor
        /// <summary>
        /// SetsScore starts as an empty dictionary, as do Immune and AddsScore, so callers can
        /// enumerate these fields without null checks on definitions that never fill them.
        /// </summary>
        public Dictionary<Abil, int> SetsScore = new Dictionary<Abil, int>();
        public string[] Immune = new string[0];
        public Dictionary<Abil, int> AddsScore = new Dictionary<Abil, int>();

        // composite effects
        public Action<SE_Stats> Stats;     // flat stat contributions while worn (belt/boot/glove/helm/ring/amulet)
        public float Ttl;                  // override SE TTL
        public int SaveBonus;              // flat bonus to every saving throw, no drawback
        public string Rider;               // add_fire|add_necrotic|add_lightning|add_cold|add_pierce|add_acid
        public float RiderAmount;          // bonus dice
        public float MissChance;           // incoming miss chance
        public float PushMult;             // knockback multiplier
        public bool SneakInvisible;        // invisible while stationary, pops on move/hurt
        // action/consumable hook (potions, scrolls, resin, scrolls-as-items)
        public Action<Player, SrdItemDef> OnUse;
        /// <summary>
        /// This Func runs alongside the OnUse Action; its bool result decides whether the item is
        /// kept.
        /// </summary>
        public Func<Player, SrdItemDef, bool> TryUse; // return false to keep the item (charges)
        /// <summary>
        /// Spell and Spell2 are nullable, so an item that casts nothing leaves them null rather
        /// than holding a default ability value.
        /// </summary>
        public FairyAbility? Spell;        // cast a class ability instead/as well as OnUse
        public FairyAbility? Spell2;
        public int Charges;                // >0 = reusable with N charges
        public bool ConsumeWhenEmpty;      // last charge destroys the item
        // throwables (alchemist fire, holy water, dust, elixir, oil)
        public string ThrowType;           // Fire|Pierce|Necrotic|Lightning|Radiant|Cold|Blunt|Healing|Buff
        public float ThrowDamage;
        /// <summary>
        /// When a throwable does not set its own radius, it gets 3 units by default.
        /// </summary>
        public float ThrowRadius = 3f;
        public string ThrowEffect;         // StatusEffect prefab name for Buff/Healing splash
        public bool UndeadOnly;            // flask reduced only by undead
        // food
        public float Food, FoodStamina, FoodEitr, FoodBurn = 1200f, FoodRegen = 1f;
        public string Ench; // enchantment base key (cloak_resistance, ring_protection, +1, ...)
        /// <summary>
        /// For Id "BootsSpeed": Prefab is "FEF_SRD_BootsSpeed", Token is "fef_srd_bootsspeed", and
        /// SEName is "SE_FefSrd_BootsSpeed". Only Token lowercases the id.
        /// </summary>
        public string Prefab => "FEF_SRD_" + Id;
        public string Token => "fef_srd_" + Id.ToLowerInvariant();
        public string SEName => "SE_FefSrd_" + Id;
    }

    /// <summary>
    /// Holds the RGB tint for each SRD item, keyed by the same Id strings the item definitions use.
    /// </summary>
    public static class FefSrdItemColors
    {
        /// <summary>
        /// Lookups here use the default case-sensitive string comparer, unlike FefSrdItemModels,
        /// which lowercases ids before searching. Every Color is built from three components, so
        /// alpha is 1. Several keys share an identical color; for example, the four giant-strength
        /// potions all use (0.98, 0.82, 0.59).
        /// </summary>
        public static readonly Dictionary<string, Color> Main = new Dictionary<string, Color>
        {
            // potions
            { "PotionHealing", new Color(0.67f, 0.12f, 0.12f) }, { "PotionGreaterHealing", new Color(0.59f, 0.04f, 0.2f) }, { "PotionSuperiorHealing", new Color(0.67f, 0.12f, 0.27f) }, { "PotionSupremeHealing", new Color(0.75f, 0.27f, 0.51f) },
            { "PotionClimbing", new Color(0.51f, 0.35f, 0.2f) }, { "PotionWaterBreathing", new Color(0.12f, 0.59f, 0.67f) }, { "PotionHeroism", new Color(0.59f, 0.51f, 0.12f) }, { "PotionFireResistance", new Color(0.67f, 0.43f, 0.12f) },
            { "PotionColdResistance", new Color(0.43f, 0.67f, 0.75f) }, { "PotionLightningResistance", new Color(0.75f, 0.75f, 0.35f) }, { "PotionPoisonResistance", new Color(0.27f, 0.59f, 0.2f) }, { "PotionNecroticResistance", new Color(0.35f, 0.2f, 0.43f) },
            { "PotionHillGiantStrength", new Color(0.98f, 0.82f, 0.59f) }, { "PotionFrostGiantStrength", new Color(0.98f, 0.82f, 0.59f) }, { "PotionFireGiantStrength", new Color(0.98f, 0.82f, 0.59f) }, { "PotionStormGiantStrength", new Color(0.98f, 0.82f, 0.59f) },
            { "PotionInvulnerability", new Color(0.67f, 0.67f, 0.67f) }, { "PotionGaseousForm", new Color(0.59f, 0.43f, 0.27f) }, { "PotionSpeed", new Color(0.67f, 0.59f, 0.12f) }, { "PotionFlying", new Color(0.67f, 0.75f, 0.75f) },
            { "PotionInvisibility", new Color(0.59f, 0.43f, 0.27f) }, { "PotionGrowth", new Color(0.43f, 0.67f, 0.27f) }, { "PotionFireBreath", new Color(0.75f, 0.27f, 0.04f) },
            { "ElixirOfHealth", new Color(0.59f, 0.43f, 0.27f) }, { "OilOfSlipperiness", new Color(0.35f, 0.27f, 0.2f) }, { "OilOfSharpness", new Color(0.59f, 0.43f, 0.27f) },
            { "Antitoxin", new Color(0.27f, 0.51f, 0.27f) }, { "BasicPoison", new Color(0.27f, 0.43f, 0.12f) }, { "DustOfDisappearance", new Color(0.35f, 0.43f, 0.59f) },
            { "AlchemistsFire", new Color(0.67f, 0.43f, 0.12f) }, { "Acid", new Color(0.51f, 0.67f, 0.12f) }, { "HolyWater", new Color(0.82f, 0.82f, 0.82f) }, { "Net", new Color(0.82f, 0.75f, 0.51f) }, { "DustOfSneezing", new Color(0.43f, 0.35f, 0.2f) },
            { "BallBearings", new Color(0.59f, 0.59f, 0.59f) },
            // belts
            { "BeltHillGiant", new Color(0.51f, 0.35f, 0.2f) }, { "BeltFrostGiant", new Color(0.27f, 0.35f, 0.43f) }, { "BeltFireGiant", new Color(0.35f, 0.2f, 0.12f) }, { "BeltStormGiant", new Color(0.12f, 0.2f, 0.35f) }, { "BeltDwarvenkind", new Color(0.35f, 0.2f, 0.12f) },
            { "GauntletsOgrePower", new Color(0.51f, 0.35f, 0.27f) },
            // boots
            { "BootsSpeed", new Color(0.43f, 0.2f, 0.12f) }, { "BootsElvenkind", new Color(0.2f, 0.35f, 0.2f) }, { "BootsWinterlands", new Color(0.51f, 0.35f, 0.27f) }, { "BootsLevitation", new Color(0.27f, 0.27f, 0.43f) }, { "WingedBoots", new Color(0.51f, 0.35f, 0.2f) },
            { "SlippersSpiderClimbing", new Color(0.67f, 0.12f, 0.2f) },
            // gloves
            { "BracersArchery", new Color(0.51f, 0.35f, 0.2f) }, { "BracersDefense", new Color(0.2f, 0.35f, 0.82f) },
            { "GlovesMissileSnaring", new Color(0.51f, 0.35f, 0.27f) }, { "GlovesSwimmingClimbing", new Color(0.2f, 0.43f, 0.35f) },
            // cloaks
            { "CloakProtection", new Color(0.2f, 0.27f, 0.35f) },
            { "CloakDisplacement", new Color(0.27f, 0.2f, 0.35f) }, { "CloakBat", new Color(0.67f, 0.12f, 0.12f) }, { "CloakMantaRay", new Color(0.12f, 0.27f, 0.35f) }, { "CloakArachnida", new Color(0.67f, 0.12f, 0.12f) }, { "MantleSpellResistance", new Color(0.35f, 0.12f, 0.2f) }, { "RobeArchmagi", new Color(0.27f, 0.2f, 0.51f) },
            // head
            { "HeadbandIntellect", new Color(0.9f, 0.67f, 0.2f) }, { "HelmBrilliance", new Color(0.59f, 0.59f, 0.59f) },
            { "GogglesNight", new Color(0.12f, 0.51f, 0.2f) }, { "CircletWisdom", new Color(0.82f, 0.82f, 0.82f) },
            // rings
            { "RingProtection", new Color(0.51f, 0.67f, 0.75f) }, { "RingRegeneration", new Color(0.9f, 0.67f, 0.2f) }, { "RingFireResistance", new Color(0.9f, 0.67f, 0.2f) }, { "RingColdResistance", new Color(0.82f, 0.82f, 0.82f) }, { "RingLightningResistance", new Color(0.82f, 0.82f, 0.51f) }, { "RingPoisonResistance", new Color(0.75f, 0.51f, 0.27f) }, { "RingNecroticResistance", new Color(0.51f, 0.27f, 0.67f) }, { "RingFreeAction", new Color(0.9f, 0.67f, 0.2f) }, { "RingEvasion", new Color(0.82f, 0.82f, 0.82f) }, { "RingJumping", new Color(0.75f, 0.51f, 0.27f) }, { "RingSwimming", new Color(0.27f, 0.75f, 0.75f) },
            { "RingWarmth", new Color(0.75f, 0.51f, 0.27f) }, { "RingMindShielding", new Color(0.9f, 0.67f, 0.2f) },
            { "AmuletHealth", new Color(0.67f, 0.59f, 0.2f) }, { "AmuletProofDetection", new Color(0.27f, 0.27f, 0.35f) }, { "PeriaptHealth", new Color(0.75f, 0.35f, 0.35f) }, { "PeriaptProofPoison", new Color(0.43f, 0.75f, 0.27f) }, { "PeriaptWoundClosure", new Color(0.82f, 0.67f, 0.2f) },
            { "BroochShielding", new Color(0.51f, 0.67f, 0.75f) }, { "StoneGoodLuck", new Color(0.67f, 0.43f, 0.2f) }, { "ScarabProtection", new Color(0.2f, 0.67f, 0.75f) },
            { "NecklaceAdaptation", new Color(0.27f, 0.75f, 0.75f) },
            // wands and staves
            { "WandFireballs", new Color(0.35f, 0.2f, 0.12f) }, { "WandLightningBolts", new Color(0.82f, 0.67f, 0.35f) }, { "WandParalysis", new Color(0.82f, 0.67f, 0.35f) }, { "WandBinding", new Color(0.43f, 0.27f, 0.2f) }, { "WandWarMage", new Color(0.51f, 0.35f, 0.2f) },
            { "StaffFire", new Color(0.98f, 0.51f, 0.12f) }, { "StaffFrost", new Color(0.67f, 0.75f, 0.82f) }, { "StaffHealing", new Color(0.82f, 0.75f, 0.59f) }, { "StaffThunderLightning", new Color(0.98f, 0.98f, 0.51f) }, { "StaffWoodlands", new Color(0.35f, 0.67f, 0.27f) }, { "StaffStriking", new Color(0.82f, 0.59f, 0.82f) },
            { "NecklaceFireballs", new Color(0.75f, 0.51f, 0.12f) },
            { "HornBlasting", new Color(0.35f, 0.27f, 0.2f) }, { "Driftglobe", new Color(0.9f, 0.9f, 0.9f) }, { "PipesHaunting", new Color(0.51f, 0.35f, 0.2f) }, { "Rations", new Color(0.67f, 0.51f, 0.27f) }, { "HornValhalla", new Color(0.35f, 0.35f, 0.27f) }, { "FigurineOnyxDog", new Color(0.27f, 0.27f, 0.35f) },
            // weapon runes
            { "RuneWeapon1", new Color(0.47f, 0.67f, 1f) }, { "RuneWeapon2", new Color(0.59f, 0.47f, 1f) }, { "RuneWeapon3", new Color(1f, 0.67f, 0.24f) },
            { "RuneFlameTongue", new Color(0.94f, 0.47f, 0.12f) }, { "RuneFrostBrand", new Color(0.59f, 0.86f, 1f) }, { "RuneLightning", new Color(0.94f, 0.94f, 0.47f) }, { "RuneVenom", new Color(0.43f, 0.86f, 0.16f) }, { "RuneVicious", new Color(0.86f, 0.16f, 0.16f) },
            { "RuneSharpness", new Color(0.86f, 0.9f, 1f) }, { "RuneWounding", new Color(0.78f, 0.12f, 0.16f) }, { "RuneLifeStealing", new Color(0.78f, 0.12f, 0.24f) }, { "RuneDragonSlayer", new Color(1f, 0.47f, 0.24f) }, { "RuneGiantSlayer", new Color(0.78f, 0.63f, 0.39f) }, { "RuneDisruption", new Color(1f, 0.94f, 0.67f) }, { "RuneSmiting", new Color(0.67f, 0.67f, 0.75f) }, { "RuneThunderbolts", new Color(0.47f, 0.67f, 1f) }, { "RuneHolyAvenger", new Color(1f, 0.86f, 0.39f) }, { "RuneNineLives", new Color(0.75f, 0.47f, 1f) }, { "RuneVorpal", new Color(1f, 0.35f, 0.35f) }, { "RuneBerserker", new Color(0.9f, 0.43f, 0.16f) },
            // armor runes
            { "RuneArmor1", new Color(0.47f, 0.67f, 1f) }, { "RuneArmor2", new Color(0.59f, 0.47f, 1f) }, { "RuneArmor3", new Color(1f, 0.67f, 0.24f) },
            { "RuneAdamantine", new Color(0.67f, 0.78f, 0.75f) }, { "RuneMithral", new Color(0.86f, 0.9f, 1f) }, { "RuneElvenChain", new Color(0.59f, 0.9f, 0.63f) }, { "RuneDwarvenPlate", new Color(0.86f, 0.63f, 0.35f) }, { "RuneResistFire", new Color(0.94f, 0.47f, 0.12f) }, { "RuneResistCold", new Color(0.59f, 0.86f, 1f) }, { "RuneResistLightning", new Color(0.94f, 0.94f, 0.47f) }, { "RuneResistPoison", new Color(0.43f, 0.86f, 0.16f) }, { "RuneResistNecrotic", new Color(0.67f, 0.43f, 0.86f) }, { "RuneDragonScale", new Color(1f, 0.39f, 0.24f) }, { "RuneEfreetiChain", new Color(1f, 0.75f, 0.24f) }, { "RuneInvulnerability", new Color(1f, 1f, 1f) },
            // shield runes
            { "RuneShield1", new Color(0.47f, 0.67f, 1f) }, { "RuneShield2", new Color(0.59f, 0.47f, 1f) }, { "RuneShield3", new Color(1f, 0.67f, 0.24f) }, { "RuneArrowCatching", new Color(0.78f, 0.71f, 0.55f) }, { "RuneSpellguard", new Color(0.75f, 0.51f, 1f) },
            // crafting materials
            { "RatWhisker", new Color(0.8f, 0.76f, 0.7f) },
            { "VenomGland", new Color(0.45f, 0.8f, 0.2f) },
            { "StirgeProboscis", new Color(0.75f, 0.2f, 0.2f) },
            { "OrcTusk", new Color(0.9f, 0.85f, 0.65f) },
            { "Ectoplasm", new Color(0.55f, 0.95f, 0.75f) },
            { "FrogTongue", new Color(0.9f, 0.4f, 0.5f) },
            { "OozeResidue", new Color(0.75f, 0.7f, 0.2f) },
            { "MoundSpores", new Color(0.4f, 0.55f, 0.25f) },
            { "WhiteDragonScale", new Color(0.85f, 0.92f, 1f) },
            { "EssenceOfAir", new Color(0.7f, 0.9f, 1f) },
            { "GargoyleHeart", new Color(0.55f, 0.55f, 0.58f) },
            { "WyvernStinger", new Color(0.6f, 0.35f, 0.2f) },
            { "SpiderSilk", new Color(0.92f, 0.92f, 0.95f) },
            { "RedDragonScale", new Color(0.85f, 0.15f, 0.1f) }
        };
    }

    // SRD models embedded as srd_models.pack. Items whose id has no SRD model keep
    // their donor.
    public static class FefSrdItemModels
    {
        /// <summary>
        /// Maps model id to its still-deflated blob. Requested ids are lowercased before lookup, so
        /// an entry only matches if the pack stores its id in lowercase. Blobs are inflated again
        /// on every Load call, not cached after inflation.
        /// </summary>
        private static Dictionary<string, byte[]> s_packed;
        /// <summary>
        /// Holds Unity's shared white texture. MakeMaterial binds it as the main texture so the
        /// material shows its _Color without the donor's texture pattern.
        /// </summary>
        private static Texture2D s_white;
        /// <summary>
        /// Counts successful Apply calls. It only increments after the model is mounted.
        /// </summary>
        public static int Applied;

        private static void Index()
        {
            // The dictionary is assigned before the try block, so a missing or corrupt pack is
            // never re-read. On a later call the index stays empty, or keeps whatever entries were
            // read before an exception.
            if (s_packed != null) return;
            s_packed = new Dictionary<string, byte[]>();
            try
            {
                Assembly a = typeof(FefSrdItemModels).Assembly;
                string res = null;
                // If several manifest resources end with this name, the last one enumerated wins.
                foreach (string n in a.GetManifestResourceNames())
                    if (n.EndsWith("srd_models.pack")) res = n;
                // An empty index makes Has return false and Apply return false for every id, so
                // all items keep their donor look.
                if (res == null) { Jotunn.Logger.LogWarning("SRD item models: srd_models.pack not embedded."); return; }
                using (Stream s = a.GetManifestResourceStream(res))
                using (BinaryReader br = new BinaryReader(s))
                {
                    // Pack layout: an int32 entry count, then per entry an int32 byte length plus
                    // a UTF-8 id, followed by an int32 byte length plus the compressed blob. A
                    // duplicate id overwrites the earlier entry.
                    int count = br.ReadInt32();
                    for (int i = 0; i < count; i++)
                    {
                        string id = System.Text.Encoding.UTF8.GetString(br.ReadBytes(br.ReadInt32()));
                        s_packed[id] = br.ReadBytes(br.ReadInt32());
                    }
                }
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("SRD item models: " + e.Message); }
        }

        /// <summary>
        /// Reports whether a model exists without inflating it. A null id would throw at
        /// ToLowerInvariant.
        /// </summary>
        public static bool Has(string id)
        {
            Index();
            return s_packed.ContainsKey(id.ToLowerInvariant());
        }

        /// <summary>
        /// Returns the inflated model blob for an id, or null when the id is not in the pack. Blobs
        /// are raw Deflate data, with no zlib or gzip header. A corrupt blob throws out of CopyTo,
        /// which Apply catches.
        /// </summary>
        private static byte[] Load(string id)
        {
            Index();
            byte[] bytes;
            if (!s_packed.TryGetValue(id.ToLowerInvariant(), out bytes)) return null;
            using (MemoryStream output = new MemoryStream())
            using (System.IO.Compression.DeflateStream ds = new System.IO.Compression.DeflateStream(
                new MemoryStream(bytes), System.IO.Compression.CompressionMode.Decompress))
            {
                ds.CopyTo(output);
                return output.ToArray();
            }
        }

        // Hide the donor mesh(es) under the prefab (keep particles) and mount the SRD model.
        public static bool Apply(GameObject prefab, string id)
        {
            if (prefab == null) return false;
            byte[] json;
            // Loading happens before any renderer is touched. A failed or missing model therefore
            // returns early and leaves the donor fully visible.
            try { json = Load(id); } catch (Exception e) { Jotunn.Logger.LogWarning("SRD item model " + id + ": " + e.Message); return false; }
            if (json == null) return false;
            Material template = null;
            // The true argument includes inactive children, so disabled parts of the donor are
            // hidden as well. Particle renderers stay on. The first non-null shared material found
            // becomes the template for every submesh.
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer) continue;
                if (template == null && r.sharedMaterial != null) template = r.sharedMaterial;
                r.enabled = false;
            }
            // Blob layout: an int32 submesh count, then per submesh an RGBA color (4 floats), a
            // glow float, and an int32 vertex count, followed by that many vertices of position (3
            // floats) and normal (3 floats).
            BinaryReader br = new BinaryReader(new MemoryStream(json));
            int subCount = br.ReadInt32();
            List<Vector3> verts = new List<Vector3>(), normals = new List<Vector3>();
            List<int[]> tris = new List<int[]>();
            List<Material> mats = new List<Material>();
            if (s_white == null) s_white = Texture2D.whiteTexture;
            for (int si = 0; si < subCount; si++)
            {
                Color c = new Color(br.ReadSingle(), br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                float glow = br.ReadSingle();
                int vcount = br.ReadInt32();
                int[] idx = new int[vcount];
                for (int i = 0; i < vcount; i++)
                {
                    // The mesh is non-indexed: each submesh's triangles are its vertices taken
                    // three at a time, numbered from the running global vertex count. Example: a
                    // first submesh with 6 vertices gets indices 0–5, and a following submesh with
                    // 3 vertices gets 6–8. Each vertex count must therefore be a multiple of
                    // three.
                    idx[i] = verts.Count;
                    verts.Add(new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle()));
                    normals.Add(new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle()));
                }
                tris.Add(idx);
                // Materials are added in the same order as the index arrays, so material s renders
                // submesh s.
                mats.Add(MakeMaterial(template, c, glow));
            }
            Mesh mesh = new Mesh { name = "srd_" + id };
            // Unity's default 16-bit index buffer cannot address vertices beyond 65535, so larger
            // models switch to 32-bit indices.
            if (verts.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(verts);
            mesh.SetNormals(normals);
            mesh.subMeshCount = tris.Count;
            for (int s = 0; s < tris.Count; s++) mesh.SetTriangles(tris[s], s);
            // Bounds are recomputed from the new vertices so culling matches the SRD model rather
            // than an empty mesh.
            mesh.RecalculateBounds();
            GameObject vis = new GameObject("fef_srd_model");
            vis.transform.SetParent(prefab.transform, false);
            Vector3 ls = prefab.transform.lossyScale;
            // The inverse of the prefab's world scale cancels that scale, so the model renders at
            // its stored size. For example, a lossy scale of 2 gives a local scale of 0.5. The
            // 0.001 floor avoids division by zero on a zero-scaled axis.
            vis.transform.localScale = new Vector3(1f / Mathf.Max(0.001f, ls.x), 1f / Mathf.Max(0.001f, ls.y), 1f / Mathf.Max(0.001f, ls.z));
            // Lowers the model by 0.05 along the prefab's local Y axis.
            vis.transform.localPosition = new Vector3(0, -0.05f, 0);
            vis.AddComponent<MeshFilter>().sharedMesh = mesh;
            vis.AddComponent<MeshRenderer>().sharedMaterials = mats.ToArray();
            // Copies the prefab's layer so the new renderer is drawn and culled the same way as
            // the hidden donor.
            vis.layer = prefab.layer;
            Applied++;
            return true;
        }

        private static Material MakeMaterial(Material template, Color c, float glow)
        {
            // Copy of the donor material with the SRD color; glow > 0 turns on emission.
            Material m = template != null ? new Material(template)
                : new Material(Shader.Find("Standard"));
            // A white main texture, together with clearing the bump and metallic maps, removes the
            // donor's surface detail so only the SRD color shows. Each property is set only if the
            // shader has it, so templates with other shaders do not fail.
            if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", s_white);
            if (m.HasProperty("_BumpMap")) m.SetTexture("_BumpMap", null);
            if (m.HasProperty("_MetallicGlossMap")) m.SetTexture("_MetallicGlossMap", null);
            if (m.HasProperty("_Color")) m.SetColor("_Color", c);
            if (m.HasProperty("_EmissionColor"))
            {
                // Emission is the color scaled by glow, including its alpha. For example, glow 2
                // with color (0.5, 0.2, 0.1, 1) gives (1, 0.4, 0.2, 2). A glow of zero or less
                // sets black emission and turns the keyword off, so a template that glowed does
                // not keep glowing.
                if (glow > 0f) { m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", c * glow); }
                else { m.SetColor("_EmissionColor", Color.black); m.DisableKeyword("_EMISSION"); }
            }
            return m;
        }
    }

    /// <summary>
    /// Holds the data for one enchantment. Unlike SrdItemDef, it defaults to tier 2 and "rare"
    /// rarity.
    /// </summary>
    public class SrdEnch
    {
        public string Id;
        public string Name;
        public string Desc;
        public EnchTarget Target;
        public int Plus;
        public string AddType;
        public float AddFrac;
        public float LifeSteal;
        public float InstantKill;
        public string Resist;
        public bool NoMovePenalty;
        public float ArmorFlat;
        /// <summary>
        /// SlayerMult defaults to 1 and SlayerMatch to an empty array, so an enchantment that sets
        /// neither leaves multiplied values unchanged and has no names to match.
        /// </summary>
        public float SlayerMult = 1f;
        public string[] SlayerMatch = new string[0];
        public int Tier = 2;
        public string Rarity = "rare";
    }
}
