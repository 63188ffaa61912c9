using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace FairyRace;

// ============================================================================
// Breeding the mounts (T2 #4):
//
//  - A Flyer's Nest (20 wood, 6 feathers, 4 resin, at a workbench): while a tame,
//    grown pair of hippogriffs, gryphons or pegasi is within 10m of it, it lays
//    every three days - an egg for hippogriffs and gryphons, a tame foal for pegasi.
//
//  - Eggs hatch tame. A foal starts at half size, grows to full size over four
//    days and can't be saddled until it is grown.
//
// Internal names and the save keys stay "FEF_"/"fef_":
//  egg ids  FEF_HippogriffEgg, FEF_GryphonEgg        - tame eggs, to hatch
//  nest id  FEF_FlyerNest                            - the nest piece
//  key      fef_foal       ZDO float of the birth time - growth age of a foal
//  key      fef_nest_last  ZDO float of the last laying
// ============================================================================

public static class FefMountBreeding
{
    public const string NestPrefab = "FEF_FlyerNest";
    public const float LayDays = 3f;            // one egg per pair per N days, tame
    public const float GrowDays = 4f;
    public const float NestRange = 10f;
    public const float FoalStart = 0.5f;        // a foal's scale at birth
    public const string FoalKey = "fef_foal";   // ZDO float: birth time of a foal

    // the kind names as they appear in prefab names ("FEF_" + kind + "Egg", "FEF_" + kind)
    public static readonly string[][] Kinds =
    {
        new[] { "Hippogriff", "FEF_HippogriffEgg", "Hippogriff Egg", "hippogriff" },
        new[] { "Gryphon", "FEF_GryphonEgg", "Gryphon Egg", "gryphon" },
        new[] { "Pegasus", null, null, "pegasus" },  // no egg for the pegasus: the nest lays a foal
    };
    /// <summary>
    /// Matches on the first column only and gives null for an unknown kind. Columns: kind name, egg
    /// prefab id (null for the pegasus), English egg name, lowercase token for the "fef_" + token +
    /// "egg" strings.
    /// </summary>
    public static string[] Kind(string id) => Kinds.FirstOrDefault(k => k[0] == id);

    public static bool Registered;

    /// <summary>The kind name of any (tame) flyer character, or null: "FEF_Hippogriff(clone)" -> "Hippogriff".</summary>
    public static string KindOf(Character c)
    {
        // Untamed characters never count, so a wild flyer can neither pair at the nest nor be
        // taken for a hatchling's kind.
        if (c == null || !c.IsTamed()) return null;
        var n = c.gameObject.name;
        // Cuts any "(Clone)" suffix, so "FEF_Gryphon(Clone)" gives "Gryphon"; an "FEF_" name whose
        // rest is not in Kinds gives null.
        int i = n.IndexOf('(');
        if (i >= 0) n = n.Substring(0, i);
        if (!n.StartsWith("FEF_")) return null;
        return Kind(n.Substring(4)) == null ? null : n.Substring(4);
    }

    public static void Init()
    {
        PrefabManager.OnVanillaPrefabsAvailable += Register;
    }

    static void Register()
    {
        // Unsubscribed first, so a later raising of the event does not register everything again.
        PrefabManager.OnVanillaPrefabsAvailable -= Register;
        try
        {
            var en = new Dictionary<string, string>();

            // --- the Flyer's Nest: cloned from the first seat piece that exists ---
            string table = new[] { "piece_chair02", "piece_chair", "piece_bench01", "wood_stool" }
                .FirstOrDefault(n => PrefabManager.Instance.GetPrefab(n) != null);
            // Without any of the four seat pieces no nest is built, but the eggs below are still
            // registered.
            if (table != null)
            {
                var pc = new PieceConfig
                {
                    Name = "$fef_flyernest", Description = "$fef_flyernest_desc",
                    PieceTable = "Hammer", Category = "Misc", CraftingStation = "piece_workbench",
                    Requirements = new[]
                    {
                        new RequirementConfig("Wood", 20, 0, true), new RequirementConfig("Feathers", 6, 0, true),
                        new RequirementConfig("Resin", 4, 0, true),
                    },
                };
                var nest = new CustomPiece(NestPrefab, table, pc);
                if (nest.PiecePrefab != null)
                {
                    // A model failure is kept in NestReport and logged; the piece is still
                    // registered with its component.
                    try { FefPieceModels.DressNest(nest.PiecePrefab); }
                    catch (Exception e) { FefPieceModels.NestReport = "nest model failed: " + e.Message; Jotunn.Logger.LogWarning("Flyer's Nest model: " + e); }
                    nest.PiecePrefab.AddComponent<FefMountNest>();
                    PieceManager.Instance.AddPiece(nest);
                    en["fef_flyernest"] = "Flyer's Nest";
                    en["fef_flyernest_desc"] = "A wide nest of wood, feathers and resin. Two tame hippogriffs" +
                        " or gryphons near it lay an egg now and then, two tame pegasi have a foal." +
                        " Hatch an egg by a fire; the young take days to grow up.";
                }
            }

            // --- the tame eggs: a copy of a vanilla egg (or feathers) ---
            foreach (var r in Kinds)
            {
                if (r[1] == null) continue; // the Pegasus has no egg: the nest lays a foal
                // The same donor serves every kind; without ChickenEgg or Feathers no egg is made.
                string donor = new[] { "ChickenEgg", "Feathers" }
                    .FirstOrDefault(n => PrefabManager.Instance.GetPrefab(n) != null);
                if (donor == null) continue;

                // An egg prefab already present under this id is left alone, not added twice.
                if (PrefabManager.Instance.GetPrefab(r[1]) != null) continue;
                // For example "fef_gryphonegg" and "fef_gryphonegg_desc" as localization tokens.
                string tk = "fef_" + r[3] + "egg";
                // Enabled = false keeps the egg from being crafted at a station.
                var ic = new ItemConfig { Name = "$" + tk, Description = "$" + tk + "_desc", Enabled = false };
                var it = new CustomItem(r[1], donor, ic);
                FefPotionModels.ApplyExtra(it, r[1], true);
                var sh = it.ItemDrop.m_itemData.m_shared;
                sh.m_maxStackSize = 1;
                sh.m_weight = 2f;
                sh.m_teleportable = true;
                // Reuses the donor's EggGrow when it has one and adds one otherwise. It is set for
                // a tame 120-second hatch checked every 5 seconds, and those checks drive the
                // hatch patch below.
                var eg = it.ItemPrefab.GetComponent<EggGrow>() ?? it.ItemPrefab.AddComponent<EggGrow>();
                eg.m_growTime = 120f;
                eg.m_tamed = true;
                eg.m_updateInterval = 5f;
                ItemManager.Instance.AddItem(it);
                en[tk] = r[2];
                en[tk + "_desc"] = "A " + r[0].ToLower() + "'s egg. Keep it by a fire under a roof until it" +
                    " hatches; the hatchling is tame, and small until it grows up.";
            }
            FefLoc.AddEnglish(LocalizationManager.Instance.GetLocalization(), en);
            // Set only when the whole block ran without throwing, even if the nest or the eggs
            // were skipped.
            Registered = true;
        }
        catch (Exception e) { Jotunn.Logger.LogWarning("Mount breeding: " + e); }
    }

    // --- growth --------------------------------------------------------------------------

    // time, including while unloaded: the birth time is in the ZDO; a loaded character
    // with a birth time gets a FefFoal component (below) until it is grown
    public static void MakeFoal(Character c)
    {
        var nv = c.GetComponent<ZNetView>();
        if (nv == null || !nv.IsValid()) return;
        // Overwrites any earlier birth time, so calling this on a foal restarts its growth. The
        // time is ZNet seconds, kept as a float in the ZDO.
        nv.GetZDO().Set(FoalKey, (float)ZNet.instance.GetTimeSeconds());
        if (c.GetComponent<FefFoal>() == null) c.gameObject.AddComponent<FefFoal>();
    }

    // a day of game time (envman), for the three and four day spans
    public static float DaySeconds => EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1200f;

    // 0 .. 1 over GrowDays, from the ZDO birth time; 1 for the grown
    public static float Growth(Character c)
    {
        var nv = c != null ? c.GetComponent<ZNetView>() : null;
        if (nv == null || !nv.IsValid()) return 1f;
        float born = nv.GetZDO().GetFloat(FoalKey, 0f);
        // A birth time of zero (or none) means the character was never a foal, so it counts as
        // grown. A character with no valid view also counts as grown.
        if (born <= 0f) return 1f;
        // With the 1200 s fallback day, growth takes 4 × 1200 = 4800 s. Born at 1000 and seen at
        // 3400 gives 2400 / 4800 = 0.5.
        return Mathf.Clamp01((float)((ZNet.instance.GetTimeSeconds() - born) / (GrowDays * DaySeconds)));
    }
}

/// <summary>A foal: scaled 0.5 .. 1.0 over four days, can't be saddled until grown.</summary>
public class FefFoal : MonoBehaviour
{
    private Vector3 m_base;
    private Character m_c;
    public float Last;
    private bool m_init;

    private void Init()
    {
        // Apply is public and may run before Start, so set-up is guarded to happen once.
        if (m_init) return;
        m_init = true;
        m_c = GetComponent<Character>();
        // The scale at first set-up is taken as full size; a near-zero x scale falls back to one.
        m_base = transform.localScale;
        if (m_base.x < 0.01f) m_base = Vector3.one;
    }

    void Start()
    {
        Init();
        Apply();
        // Growth is re-read every 5 s. The birth time lives in the ZDO, so time spent unloaded
        // counts too.
        InvokeRepeating(nameof(Apply), 5f, 5f);
    }

    public void Apply()
    {
        Init();
        if (m_c == null) return;
        float g = FefMountBreeding.Growth(m_c);
        Last = g;
        // At g = 0.5 the scale is base × 0.75.
        transform.localScale = m_base * Mathf.Lerp(FefMountBreeding.FoalStart, 1f, g);
        if (g >= 1f)
        {
            // When grown, the scale snaps to the exact base and the component is removed. Its
            // absence is what the hatch and saddle patches read as grown.
            transform.localScale = m_base;
            Destroy(this);
        }
    }
}

/// <summary>Characters with a pending birth time get the foal component (hatch spawns, save/load).</summary>
[HarmonyPatch(typeof(Character), nameof(Character.Awake))]
public static class FefFoal_Awake_Patch
{
    static void Postfix(Character __instance)
    {
        var nv = __instance.GetComponent<ZNetView>();
        // Also added to grown characters with an old birth time; their first Apply finds growth 1
        // and removes it at once.
        if (nv != null && nv.IsValid() && nv.GetZDO().GetFloat(FefMountBreeding.FoalKey, 0f) > 0f
            && __instance.GetComponent<FefFoal>() == null)
            __instance.gameObject.AddComponent<FefFoal>();
    }
}

// ---------------------------------------------------------------------------

/// <summary>Point each "&lt;mount&gt;Egg"'s EggGrow at the tame "FEF_&lt;mount&gt;" template.</summary>
[HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
public static class FefEgg_Link_Patch
{
    static void Postfix(ZNetScene __instance)
    {
        foreach (var r in FefMountBreeding.Kinds)
        {
            if (r[1] == null) continue;
            var eg = __instance.GetPrefab(r[1])?.GetComponent<EggGrow>();
            var t = __instance.GetPrefab("FEF_" + r[0]);
            // If either the egg or the "FEF_" + kind template is missing, the egg's grown prefab
            // is left as it was.
            if (eg != null && t != null) eg.m_grownPrefab = t;
        }
    }
}

/// <summary>When one of the mount eggs has hatched (its view is no longer valid), the nearest
/// grown tame creature of that kind within a metre of it is made a foal.</summary>
[HarmonyPatch(typeof(EggGrow), nameof(EggGrow.GrowUpdate))]
public static class FefEgg_Hatch_Patch
{
    static void Postfix(EggGrow __instance)
    {
        var tmpl = __instance == null ? null : __instance.m_grownPrefab;
        // Only eggs whose grown prefab is one of Kinds go on; Trim strips the "FEF_" prefix.
        if (tmpl == null || FefMountBreeding.Kind(Trim(tmpl.name)) == null) return;  // not one of our eggs
        var nv = __instance.GetComponent<ZNetView>();
        // A valid view means the egg has not hatched on this update; the hatchling exists only
        // once the egg is gone.
        if (nv != null && nv.IsValid()) return;   // the egg is still there
        Character near = null;
        // Only characters within 1 m count. The new hatchling has no birth time yet, so Growth
        // reads it as grown; an existing foal is skipped because it has the component.
        float best = 1f;
        foreach (var c in Character.GetAllCharacters())
        {
            if (c == null || !c.IsTamed() || !c.gameObject.name.StartsWith(tmpl.name)) continue;
            float d = Vector3.Distance(c.transform.position, __instance.transform.position);
            if (d < best && FefMountBreeding.Growth(c) >= 1f && c.GetComponent<FefFoal>() == null)
                { best = d; near = c; }
        }
        if (near != null) FefMountBreeding.MakeFoal(near);
    }

    private static string Trim(string n)
    {
        int i = n.IndexOf('(');
        n = i >= 0 ? n.Substring(0, i) : n;
        return n.StartsWith("FEF_") ? n.Substring(4) : n;
    }
}

// ---------------------------------------------------------------------------

/// <summary>A foal can not be saddled until it is grown.</summary>
[HarmonyPatch(typeof(Sadle), nameof(Sadle.Interact))]
public static class FefFoal_Saddle_Patch
{
    static bool Prefix(Sadle __instance, Humanoid character, bool repeat, ref bool __result)
    {
        // Repeated (held) interactions go to the game unchanged.
        if (repeat) return true;
        var c = __instance.GetCharacter();
        // Both the component and the stored growth must say young before saddling is refused.
        if (c == null || c.GetComponent<FefFoal>() == null || FefMountBreeding.Growth(c) >= 1f) return true;
        (character as Player)?.Message(MessageHud.MessageType.Center, FefLoc.L("It is too young to carry a rider."), 0, null);
        __result = false;   // swallowed: not saddled until grown
        return false;
    }
}

// ============================================================================
// The nest itself: checked every half minute, 3 days per egg, if a tame pair of the same
// kind (hippogriffs, gryphons or pegasi) is within 10m.
// ============================================================================

/// <summary>A Flyer's Nest.</summary>
public class FefMountNest : MonoBehaviour
{
    /// <summary>
    /// Counts lays of this instance only. It is not kept in the ZDO, so it starts at zero on each
    /// load.
    /// </summary>
    public int Laid;
    public static readonly List<FefMountNest> All = new List<FefMountNest>();

    void OnEnable() { All.Add(this); }
    void OnDisable() { All.Remove(this); }
    /// <summary>
    /// First check 20 s after start, then every 30 s.
    /// </summary>
    void Start() { InvokeRepeating(nameof(Tick), 20f, 30f); }

    void Tick()
    {
        var nv = GetComponent<ZNetView>();
        // Only the ZDO owner runs the clock, so a nest seen by several clients lays once.
        if (nv == null || !nv.IsValid() || !nv.IsOwner() || ZNet.instance == null) return;
        double now = ZNet.instance.GetTimeSeconds();
        double last = nv.GetZDO().GetFloat("fef_nest_last", 0f);
        // The first laying comes a full LayDays later: 3 × 1200 = 3600 s with the fallback day.
        if (last <= 0d) { nv.GetZDO().Set("fef_nest_last", (float)now); return; }   // first sight: start the clock
        if (now - last < FefMountBreeding.LayDays * FefMountBreeding.DaySeconds) return;
        // The clock resets only on a lay. With no pair near, the nest lays at the first check
        // after a pair appears, and overdue time does not bank a second egg.
        if (TryLay()) nv.GetZDO().Set("fef_nest_last", (float)now);
    }

    /// <summary>A pair of tame grown flyers of the same kind near the nest (null = none).</summary>
    public string PairKind()
    {
        var here = transform.position;
        // Dead, ungrown and untamed characters are left out. If two kinds both have a pair, the
        // order of GetAllCharacters decides.
        return Character.GetAllCharacters()
            .Where(c => c != null && !c.IsDead() && Vector3.Distance(c.transform.position, here) <= FefMountBreeding.NestRange
                        && FefMountBreeding.Growth(c) >= 1f)
            .Select(FefMountBreeding.KindOf).Where(k => k != null)
            .GroupBy(k => k).Where(g => g.Count() >= 2).Select(g => g.Key).FirstOrDefault();
    }

    // an egg; for the pegasus a tame foal instead
    public bool TryLay()
    {
        string kind = PairKind();
        if (kind == null) return false;
        var k = FefMountBreeding.Kind(kind);
        var p = transform.position + Vector3.up * 0.6f;
        if (k[1] != null)
        {
            var ep = ZNetScene.instance.GetPrefab(k[1]);
            // A failed lay leaves the clock as it is, so the nest tries again at every check.
            if (ep == null) return false;       // the egg did not register
            UnityEngine.Object.Instantiate(ep, p, Quaternion.identity);
        }
        else
        {
            var tp = ZNetScene.instance.GetPrefab("FEF_" + kind);
            if (tp == null) return false;
            var c = UnityEngine.Object.Instantiate(tp, p, Quaternion.identity).GetComponent<Character>();
            // Tamed before MakeFoal, so the foal is seen by KindOf and starts at half size.
            if (c != null) { c.SetTamed(true); FefMountBreeding.MakeFoal(c); }   // tamed: the nest lays tame foals
        }
        Laid++;
        return true;
    }
}
