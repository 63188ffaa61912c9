using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace;

/// <summary>
/// Pelmezo's creature kit trophies. Each creature's trophy prefab from the kit is placed under the
/// vanilla trophy item's "attach" point (on its "attachobj" child where there is one). The stock
/// renderers and particles of the item are switched off, and the item's box collider is fitted
/// to the new mesh.
///
/// PLACEMENT. The mesh is turned so that its front runs along the item stand's board direction,
/// with the attach point's own rotation and scale backed out.
///
/// SIZE. The largest dimension of the vanilla trophies is read from their prefabs, and the cap
/// is the largest of CapSet. A mesh is aimed at a target size where one is defined, and
/// otherwise only brought down to the cap.
/// </summary>
public static class FefTrophyModels
{
    /// <summary>
    /// A placed model is found again by this name for removal and re-placement.
    /// </summary>
    public const string Child = "pelmezo_trophy_model";

    /// <summary>
    /// Its keys are the trophies that Replace re-places.
    /// </summary>
    public static readonly Dictionary<string, string> Applied = new();
    public static readonly List<string> Failed = new();
    public static readonly List<string> BaseLog = new();

    // Extra twist on composed placements.
    public static Quaternion Extra = Quaternion.identity;

    /// <summary>The frame math from the last placement.</summary>
    public static string LastFrame = "";

    // The vanilla largest dimension is read from the prefabs rather than hardcoded, and
    // the cap is the largest of CapSet.
    public static readonly string[] CapSet = { "TrophyDeer", "TrophyBoar", "TrophyWolf" };
    public static readonly string[] RefSet = { "TrophyLox", "TrophyTroll", "TrophyHatchling",
        "TrophyAbomination", "TrophyGreydwarf", "TrophyDraugr", "TrophySeeker", "TrophySerpent",
        "TrophyBonemass" };
    public static readonly Dictionary<string, float> VanillaSizes = new();
    public static readonly Dictionary<string, float> Sizes = new();
    // The mesh before whittling, by creature.
    public static readonly Dictionary<string, float> RawSizes = new();
    public static readonly Dictionary<string, float> ScaleUsed = new();
    public static readonly Dictionary<string, string> BaseOf = new();
    public static float Cap = 0f;

    /// <summary>
    /// At 1 the cap equals the largest CapSet trophy.
    /// </summary>
    public const float CapSlack = 1f;
    public const float AncientScale = 1.25f;
    /// <summary>
    /// The fractions are of the cap. For example, cap 0.8 gives adult 0.64, wyrmling 0.36 and
    /// pseudodragon 0.24.
    /// </summary>
    public const float AdultFraction = 0.8f;
    public const float WyrmlingFraction = 0.45f;
    public const float PseudoFraction = 0.3f;
    public const float SnakeSize = 0.7f;

    public static string AssetOf(string creatureId) => creatureId + "Trophy";

    public static float Largest(Transform root, GameObject sub)
    {
        var b = FefKitModels.Bounds(root, sub);
        var top = Mathf.Max(root.localScale.x, Mathf.Max(root.localScale.y, root.localScale.z));
        // The biggest bound edge times the biggest root scale axis. For example, edges 0.4, 0.6
        // and 0.2 under scale (1, 1.5, 1) give 0.9.
        return Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z)) * top;
    }

    public static void MeasureVanilla()
    {
        if (Cap > 0f) return;
        foreach (var id in CapSet.Concat(RefSet))
        {
            var prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab(id);
            if (prefab == null) continue;
            var size = Largest(prefab.transform, prefab);
            VanillaSizes[id] = size;
            // Near-zero sizes are kept out of the cap but are still logged.
            if (CapSet.Contains(id) && size > 0.05f)
                Cap = Mathf.Max(Cap, size * CapSlack);
        }
        // Falls back to 1 m when no CapSet prefab was found or all were below 0.05.
        if (Cap <= 0f) Cap = 1f;
        BaseLog.Add("VANILLA trophy sizes (largest dim, m): "
            + string.Join(", ", VanillaSizes.Select(kv =>
                  kv.Key + " " + kv.Value.ToString("F2") + (CapSet.Contains(kv.Key) ? "*" : "")))
            + " | cap " + Cap.ToString("F2"));
    }

    /// <summary>Brings a base prefab down to the cap when it is larger than it.</summary>
    public static void FitBase(GameObject prefab, string id, string baseName)
    {
        MeasureVanilla();
        BaseOf[id] = baseName;
        // Measured off the model as it ships, before any scaling.
        var raw = Largest(prefab.transform, prefab);
        RawSizes[id] = raw;
        // Only shrinks, never enlarges. For example, raw 2.0 against cap 0.8 gives 0.4.
        var s = raw > Cap ? Cap / raw : 1f;
        if (s < 1f)
        {
            // The attach child is scaled when it holds most of the model, otherwise the root.
            var attach = prefab.transform.Find("attach");
            // The attach child counts as holding the model when it reaches at least 90% of the
            // whole prefab's largest dimension.
            var refit = attach != null && Largest(prefab.transform, attach.gameObject) >= 0.9f * raw
                ? attach : prefab.transform;
            refit.localScale *= s;
        }
        // Measured again after scaling, so Sizes holds the fitted size.
        Sizes[id] = Largest(prefab.transform, prefab);
        ScaleUsed[id] = s;
    }

    // Ancient dragons use the adult dragon's mesh.
    private static string SourceId(string id) =>
        id != null && id.StartsWith("Ancient", StringComparison.Ordinal)
        && id.EndsWith("Dragon", StringComparison.Ordinal)
            ? "Adult" + id.Substring(7)
            : id;

    /// <summary>How far past the others a trophy reads. An ancient dragon gets
    /// AncientScale; everything else starts at 1.</summary>
    public static float ScaleOf(string id) =>
        SourceId(id) == id ? 1f : AncientScale;

    /// <summary>What a creature's mesh is aimed at, or 0 where it is only kept under
    /// the cap.</summary>
    public static float TargetSize(string id, float cap)
    {
        if (string.IsNullOrEmpty(id)) return 0f;
        // Checked before the Adult test. "DragonWyrmling" ids fail both Dragon tests because they
        // do not end in "Dragon".
        if (id.StartsWith("Ancient", StringComparison.Ordinal)
            && id.EndsWith("Dragon", StringComparison.Ordinal)) return cap;
        if (id.StartsWith("Adult", StringComparison.Ordinal)
            && id.EndsWith("Dragon", StringComparison.Ordinal)) return cap * AdultFraction;
        if (id.EndsWith("DragonWyrmling", StringComparison.Ordinal)) return cap * WyrmlingFraction;
        if (id == "Pseudodragon") return cap * PseudoFraction;
        // A fixed size in metres, not tied to the cap.
        if (id == "GiantPoisonousSnake") return SnakeSize;
        return 0f;                        // no target: only capped
    }

    /// <summary>The scale that brings a mesh of size raw to the target, or, with no
    /// target, down to the cap when it is above it.</summary>
    public static float ScaleFor(float raw, float cur, float cap, float target)
    {
        // A near-empty mesh keeps its current scale rather than dividing by almost zero.
        if (raw <= 0.0001f) return cur;
        // raw is measured at scale cur, so the result lands the mesh on the target. For example,
        // cur 1.25, raw 2.5 and target 1.0 give 0.5.
        if (target > 0f) return cur * target / raw;
        // With no target the mesh is only ever shrunk. For example, raw 1.6, cap 0.8 and cur 1
        // give 0.5.
        return raw > cap ? cur * cap / raw : cur;
    }

    /// <summary>
    /// Ancient dragons look up the adult dragon's asset. The result is null when no trophy entry
    /// with a prefab matches.
    /// </summary>
    public static FefBundles.ManifestLine Line(string creatureId) =>
        FefBundles.Index.Manifest.FirstOrDefault(m =>
            m.Name == AssetOf(SourceId(creatureId)) && m.Kind == "trophy"
                && !string.IsNullOrEmpty(m.Prefab));

    /// <summary>Where a carried item lies on the item stand, in the stand's frame: the
    /// rotation of its attach point, and the horizontal direction from the board's mesh
    /// centre to that attach point, snapped to the nearest axis.</summary>
    private static bool StandFrame(out Quaternion attachRel, out Vector3 outDir)
    {
        attachRel = Quaternion.identity;
        outDir = Vector3.forward;
        // Before the scene exists the prefab comes from Jotunn's prefab manager.
        var stand = ZNetScene.instance != null
            ? ZNetScene.instance.GetPrefab("itemstand")
            : PrefabManagerGet("itemstand");
        var ins = stand != null ? stand.GetComponent<ItemStand>() : null;
        // Place ignores the result, so in this case the identity rotation and the forward
        // direction set above are used.
        if (ins == null || ins.m_attachOther == null) return false;
        // Relative to the stand root, so the stand prefab's own rotation drops out.
        attachRel = Quaternion.Inverse(stand.transform.rotation) * ins.m_attachOther.rotation;
        // The board's position is the average of the stand's mesh centres, measured in the
        // stand's frame.
        var renderers = stand.GetComponentsInChildren<MeshRenderer>(true);
        var board = Vector3.zero;
        var boards = 0;
        foreach (var r in renderers)
        {
            var mf = r.GetComponent<MeshFilter>();
            if (mf == null || mf.sharedMesh == null) continue;
            board += stand.transform.InverseTransformPoint(
                r.transform.TransformPoint(mf.sharedMesh.bounds.center));
            boards++;
        }
        // With no meshes the board stays at the stand's origin.
        if (boards > 0) board /= boards;
        var attach = stand.transform.InverseTransformPoint(ins.m_attachOther.position);
        var dir = attach - board;
        dir.y = 0f;
        outDir = Vector3.forward;
        // When the attach point sits over the board centre, forward is kept. For example, an
        // offset of (0.3, 0, -0.05) snaps to (1, 0, 0).
        if (dir.sqrMagnitude > 1e-6f)
        {
            // Snapped to whichever horizontal axis the offset runs along most.
            outDir = Mathf.Abs(dir.x) > Mathf.Abs(dir.z)
                ? new Vector3(Mathf.Sign(dir.x), 0f, 0f)
                : new Vector3(0f, 0f, Mathf.Sign(dir.z));
        }
        LastFrame = "stand attachRel " + attachRel.eulerAngles.ToString("F1")
            + " attach@" + attach.ToString("F3") + " board@" + board.ToString("F3")
            + " out " + outDir.ToString("F0");
        return true;
    }

    private static GameObject PrefabManagerGet(string name) =>
        Jotunn.Managers.PrefabManager.Instance.GetPrefab(name);

    /// <summary>The mesh's horizontal front.</summary>
    private static Vector3 FrontAxis(GameObject model) =>
        Vector3.forward;

    /// <summary>The attach point's "attachobj" child, reset to zero offset, identity
    /// rotation and unit scale, or the attach point itself where there is none.</summary>
    private static Transform StandRoot(Transform attach)
    {
        var slot = attach.Find("attachobj");
        if (slot == null) return attach;
        // Reset on every call, so placement only has to back out the attach point's own transform.
        slot.localPosition = Vector3.zero;
        slot.localRotation = Quaternion.identity;
        slot.localScale = Vector3.one;
        return slot;
    }

    public static bool Apply(GameObject prefab, ItemDrop drop, string creatureId)
    {
        if (prefab == null) return false;
        var line = Line(creatureId);
        if (line == null) return false;
        var model = FefBundles.Find<GameObject>(line.Prefab, line.Bundle);
        if (model == null)
        {
            Failed.Add(creatureId + " (no prefab " + line.Prefab + " in " + line.Bundle + ")");
            return false;
        }
        var attach = prefab.transform.Find("attach");
        if (attach == null)
        {
            attach = new GameObject("attach").transform;
            attach.SetParent(prefab.transform, false);
        }
        var slot = attach.Find("attachobj");
        BaseLog.Add(creatureId + " base " + ((UnityEngine.Object)prefab).name + " attach pos "
            + attach.localPosition.ToString("F3") + " rot " + attach.localRotation.eulerAngles.ToString("F1")
            + " scale " + attach.localScale.ToString("F2")
            + (slot != null ? " attachobj pos " + slot.localPosition.ToString("F3") + " rot " + slot.localRotation.eulerAngles.ToString("F1")
            + " scale " + slot.localScale.ToString("F2") : " no attachobj")
            + " stand offsets " + (drop != null && drop.m_itemData.m_shared.m_itemStandOffsets != null
                ? string.Join(";", drop.m_itemData.m_shared.m_itemStandOffsets.Select(o => o.m_position.ToString("F3") + "/" + o.m_rotation.ToString("F0")))
                : "-"));

        // A model from an earlier Apply goes first, or a second one would stack on it.
        var slotChild = StandRoot(attach);
        var existing = slotChild.Find(Child);
        // Destroy is deferred to the end of the frame, so the old child would still be found by
        // name until then.
        if (existing != null) UnityEngine.Object.DestroyImmediate(existing.gameObject);

        // The stock renderers are switched off.
        foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
            if (!(r is ParticleSystemRenderer)) r.enabled = false;
        // Particle systems on the root or above the attach point stop emitting and are
        // hidden; all others are deactivated.
        foreach (var ps in prefab.GetComponentsInChildren<ParticleSystem>(true))
        {
            // Deactivating the root or an ancestor of the attach point would also hide the new
            // model, so those systems are only silenced.
            if (ps.gameObject == prefab || attach.IsChildOf(ps.transform))
            {
                var em = ps.emission;
                em.enabled = false;
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var pr = ps.GetComponent<ParticleSystemRenderer>();
                if (pr != null) pr.enabled = false;
            }
            else ps.gameObject.SetActive(false);
        }
        if (!prefab.activeSelf)
            BaseLog.Add(creatureId + " WARNING item root inactive");

        // The model goes on the attach slot, and the placement below is solved against
        // that slot's transform.
        var go = UnityEngine.Object.Instantiate(model, slotChild, false);
        go.name = Child;
        foreach (var t in go.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = prefab.layer;
        // The box collider fitted below is then the only solid collider on the model.
        foreach (var c in go.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);

        // Placed at its base scale first, then measured and placed again at the scale
        // that fits its target.
        MeasureVanilla();
        var scale = ScaleOf(creatureId);
        Place(prefab, attach, go, scale);
        var raw = Largest(prefab.transform, go);
        RawSizes[creatureId] = raw;
        var fit = ScaleFor(raw, scale, Cap, TargetSize(creatureId, Cap));
        // Placed a second time only when the fitted scale differs.
        if (Mathf.Abs(fit - scale) > 1e-5f) { scale = fit; Place(prefab, attach, go, scale); }
        ScaleUsed[creatureId] = scale;
        Sizes[creatureId] = Largest(prefab.transform, go);
        BaseOf[creatureId] = ((UnityEngine.Object)prefab).name;

        // Trigger colliders stay enabled; the root box is re-enabled below.
        foreach (var c in prefab.GetComponentsInChildren<Collider>(true))
            if (!c.isTrigger) c.enabled = false;
        // The item's box collider is fitted to the bounds of the new model.
        var bounds = FefKitModels.Bounds(prefab.transform, go);
        var extent = bounds.size;
        if (extent.sqrMagnitude > 0f)
        {
            var box = prefab.GetComponent<BoxCollider>();
            if (box == null) box = prefab.AddComponent<BoxCollider>();
            box.enabled = true;
            box.center = bounds.center;
            // Each axis is at least 0.02, so a flat mesh still gets a thin box.
            box.size = Vector3.Max(bounds.size, new Vector3(0.02f, 0.02f, 0.02f));
        }
        // An empty offset list leaves the placement to the item's own attach point.
        if (drop != null) drop.m_itemData.m_shared.m_itemStandOffsets = new List<ItemStand.OrientationSettings>();
        if (drop != null) FefKitIcons.TryApply(drop, AssetOf(SourceId(creatureId)), -1, false);
        Applied[creatureId] = line.Name + " (" + line.Bundle + ")";
        return true;
    }

    private static void Place(GameObject prefab, Transform attach, GameObject go, float extraScale = 1f)
    {
        go.transform.localPosition = Vector3.zero;
        go.transform.localRotation = Quaternion.identity;
        var front = FrontAxis(go);
        // The stand's attach rotation and the direction its board runs along.
        Quaternion rel;
        Vector3 out_;
        StandFrame(out rel, out out_);
        var a = rel * attach.localRotation;
        // The mesh's front is turned onto the board direction, with the attach rotation
        // backed out.
        var world = Quaternion.LookRotation(out_, Vector3.up);
        var mesh = Quaternion.LookRotation(front, Vector3.up);
        // The model's rotation solves a * pitch = world * inverse(mesh) * Extra, so in the stand's
        // frame the mesh's front lands on the board direction whatever the attach point's rotation
        // is.
        var pitch = Quaternion.Inverse(a) * world * Quaternion.Inverse(mesh) * Extra;
        go.transform.localRotation = pitch;
        // The attach point's scale is undone, so the mesh lands at its own size times
        // extraScale.
        var re = attach.localScale;
        // The 0.001 floor avoids dividing by zero. For example, attach scale 0.5 with extraScale
        // 1.2 gives 2.4 per axis.
        go.transform.localScale = new Vector3(
            1f / Mathf.Max(0.001f, re.x),
            1f / Mathf.Max(0.001f, re.y),
            1f / Mathf.Max(0.001f, re.z)) * extraScale;
        // The attach point's offset is backed out as well.
        go.transform.localPosition = Vector3.Scale(new Vector3(1f / Mathf.Max(0.001f, re.x),
                1f / Mathf.Max(0.001f, re.y), 1f / Mathf.Max(0.001f, re.z)),
            Quaternion.Inverse(attach.localRotation) * -attach.localPosition);
        LastFrame += " | " + ((UnityEngine.Object)prefab).name + " attach rot " + attach.localRotation.eulerAngles.ToString("F1")
            + " pos " + attach.localPosition.ToString("F3") + " scale " + attach.localScale.ToString("F2")
            + " root scale " + prefab.transform.localScale.ToString("F2")
            + " front " + front.ToString("F0");
    }

    /// <summary>Re-place every applied trophy at its current scale.</summary>
    public static int Replace()
    {
        var n = 0;
        if (ObjectDB.instance == null) return 0;
        foreach (var creatureId in Applied.Keys.ToList())
        {
            var prefab = ObjectDB.instance.GetItemPrefab(FairyRace.FefCreatureDrops.TrophyOf(creatureId));
            var bone = prefab != null ? prefab.transform.Find("attach") : null;
            var slot = bone != null ? StandRoot(bone): null;
            var existing = slot != null ? slot.Find(Child) : null;
            // Trophies whose placed model is gone are skipped and not counted.
            if (existing == null) continue;
            // Falls back to the base scale when no fitted scale was stored.
            var saved = ScaleUsed.TryGetValue(creatureId, out var s) ? s : ScaleOf(creatureId);
            Place(prefab, bone, existing.gameObject, saved);
            n++;
        }
        return n;
    }
}
