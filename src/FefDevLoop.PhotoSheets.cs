/*
 * Builds a set of camera views around the player, or around the last spawned creature, for a named
 * preset and saves each view as a JPG with a shared prefix. Shoot first puts the body in its rest
 * pose, clears the weather and measures the head: top of the meshes, chin, scale. Each preset
 * branch then hands views to glv as an eye point, a look-at point and a field of view, and these
 * collect in plan.shots. The views are rendered in order by FefSelfTest180.Shot. Skinned meshes
 * are kept updating while off screen for the whole run, and their old settings are put back on
 * every return path.
 */
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using Object = UnityEngine.Object;
using System.Globalization;

namespace FairyRace
{
  /// <summary>
  /// Dev photo sheets on demand: one body pose, several cameras, saved as JPGs
  /// under the tag (or a timestamp) as prefix. A preset that fails to resolve
  /// says so instead of shooting the wrong thing.
  /// </summary>
  public static partial class FefDevLoop
  {
    /// <summary>
    /// Per-call framing state passed by ref to glw and glv. Each entry in shots holds a file-name
    /// suffix and an array read as eye position, look-at point, and a vector whose x is the field
    /// of view in degrees.
    /// </summary>
    internal struct ShotPlan
    {
      /// <summary>
      /// Caller's face-distance multiplier; it scales faceDist and is passed to glw inside the
      /// plan.
      /// </summary>
      public float headDist;
      /// <summary>
      /// Starts at 0.26 times the body scale and is replaced by the measured head height once the
      /// head geometry pass succeeds.
      /// </summary>
      public float headH;
      public List<KeyValuePair<string, Vector3[]>> shots;
    }

    // preset: face | 3q | profile | head | body | bodyw | bodyx | fm | fmw | gcal | shoulder | itemsheet | hands | hands2
    //         | stalk | feet | feet2 | feetc | cuffs | item | creature
    public static List<string> Shoot(Player p, string preset, string tag, float headDist = 1f)
    {
      // Only headDist is set here; headH and shots are filled further down before the first glv
      // call reads the plan.
      ShotPlan plan;
      plan.headDist = headDist;
      // Rest pose is applied before any bone or bounds is read, so every measurement below sees
      // the same pose; a body without the component, or one that throws, is skipped silently.
      try { p?.GetComponent<FefRaceModelBody>()?.ApplyRestNow(); } catch { }
      var lines = new List<string>();
      lines.Add(ClearPhotoWeather(p));
      lines.Add("shoot " + preset + " body: " + ActiveBodyName(p));
      Directory.CreateDirectory(PhotoDir);
      string prefix;
      // An empty tag falls back to the clock, so two untagged sheets taken in the same second
      // write to the same file names.
      if (!string.IsNullOrEmpty(tag)) { prefix = tag + "_"; } else { prefix = DateTime.Now.ToString("HHmmss") + "_"; }
      if (StageOn) ClearStageDrops();
      plan.shots = new List<KeyValuePair<string, Vector3[]>>();
      Transform t = p.transform;
      Vector3 fwd = t.forward, right = t.right, up = Vector3.up;
      // Body scale comes from the Visual child's x scale; without that child every offset below
      // uses scale 1.
      float S = t.Find("Visual") != null ? t.Find("Visual").localScale.x : 1f;
      GearBody gear = GearBody.Of(p.m_visEquipment);
      Transform head = gear != null ? gear.Bone("Head") : null;
      // Without a head bone the head is placed 1.6 scale-units above the root, so all head presets
      // still get a target.
      Vector3 headPos = head != null ? head.position : t.position + up * 1.6f * S;
      Vector3 eyes = headPos + up * 0.10f * S;
      plan.headH = 0.26f * S;
      // Each renderer touched below is recorded with its original updateWhenOffscreen flag, so the
      // flag can be restored on the early failure returns and at the end.
      List<KeyValuePair<SkinnedMeshRenderer, bool>> forced = new List<KeyValuePair<SkinnedMeshRenderer, bool>>();
      try {
        // The top starts at the head bone and only rises, so the measured top is never below the
        // head base.
        float topY = headPos.y;
        var names = new List<string>();
        foreach (SkinnedMeshRenderer smr in p.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
          if (smr == null || !smr.enabled || smr.sharedMesh == null || !smr.gameObject.activeInHierarchy) continue;
          // the renderer's own (posed) bounds drive frustum culling, so keep posed meshes updated while shooting
          forced.Add(new KeyValuePair<SkinnedMeshRenderer, bool>(smr, smr.updateWhenOffscreen));
          smr.updateWhenOffscreen = true;
          names.Add(smr.name);
          topY = Mathf.Max(topY, smr.bounds.max.y);
        }
        // Chin starts at the head base and only moves down, taking the lower of the head-weighted
        // vertex and the forward-mass bottom; NaN results from either helper are ignored.
        float chinY = headPos.y;
        if (head != null)
        {
          foreach (SkinnedMeshRenderer smr in p.GetComponentsInChildren<SkinnedMeshRenderer>(true))
          {
            if (smr == null || !smr.enabled || smr.sharedMesh == null || !smr.gameObject.activeInHierarchy) continue;
            float low = FefHeadFrame.LowestHeadVertexY(smr, head, 0.02f);
            if (!float.IsNaN(low)) chinY = Mathf.Min(chinY, low);
            float mass = FefHeadFrame.ForwardMassBottomY(smr, head, fwd, right);
            if (!float.IsNaN(mass)) chinY = Mathf.Min(chinY, mass);
            lines.Add("head framing: " + smr.name + " lowest head-weighted vertex y " + low.ToString("0.000", CultureInfo.InvariantCulture) + ", bounds y " + smr.bounds.min.y.ToString("0.000", CultureInfo.InvariantCulture) + ".." + smr.bounds.max.y.ToString("0.000", CultureInfo.InvariantCulture));
          }
        }
        // The chin may sit at most ItemShotFill scale-units below the head base, so a vertex far
        // from the face cannot stretch the frame.
        chinY = Mathf.Max(chinY, headPos.y - ItemShotFill * S);
        // Head height is clamped to 0.15–1.20 scale-units; for example, top 1.85 and chin 1.55 at
        // scale 1 give 0.30.
        float snout = Mathf.Clamp(topY - chinY, 0.15f * S, 1.20f * S);
        plan.headH = snout * 1.3f / ItemShotFill * ItemShotFill;
        // The look-at point is moved to the vertical middle between chin and top, keeping the head
        // bone's horizontal position.
        eyes = new Vector3(headPos.x, (chinY + topY) * 0.5f, headPos.z);
        // A 0.30 head gives 0.30 / (1.2 × tan 15°) ≈ 0.30 / 0.3215 ≈ 0.93 m at headDist 1, and
        // 1.87 m at headDist 2.
        float faceDist = snout / (1.2f * Mathf.Tan(15f * Mathf.Deg2Rad)) * plan.headDist;
        lines.Add("head framing: renderers [" + string.Join(",", names.ToArray()) + "], headBase y " + headPos.y.ToString("0.00", CultureInfo.InvariantCulture)
          + (head != null ? " (" + head.name + ")" : " (no bone)")
          + ", top y " + topY.ToString("0.00", CultureInfo.InvariantCulture)
          + ", chin y " + chinY.ToString("0.000", CultureInfo.InvariantCulture)
          + ", headHeight " + snout.ToString("0.00", CultureInfo.InvariantCulture)
          + ", distance(face) " + faceDist.ToString("0.00", CultureInfo.InvariantCulture)
          + ", scale " + S.ToString("0.00", CultureInfo.InvariantCulture));
      }
      catch (Exception ex) { lines.Add("head geometry failed: " + ex.Message); }
      // Only body, face and head log the pose diagnostics.
      if (preset == "body" || preset == "face" || preset == "head") ShootPoseDiag(p, lines);
      // The head preset adds face, 3q and profile views, all aimed at the recentred eyes and set
      // back by the distance glw gives for each field of view.
      if (preset == "face" || preset == "head") glv("face", eyes + fwd * glw(ItemShotFov, ref plan), eyes, ItemShotFov, ref plan);
      if (preset == "3q" || preset == "head") glv("3q", eyes + (fwd + right * 0.8f).normalized * glw(32f, ref plan), eyes, 32f, ref plan);
      if (preset == "profile" || preset == "head") glv("profile", eyes + right * glw(32f, ref plan), eyes, 32f, ref plan);
      if (preset == "body")
      {
        // These defaults hold when the mesh height is 0.5 m or less, or when the measurement
        // throws.
        Vector3 c = t.position + up * 0.95f * S; float d = S;
        try
        {
          float low = t.position.y, hi = low;
          foreach (SkinnedMeshRenderer smr in p.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            if (smr != null && smr.enabled && smr.sharedMesh != null && smr.gameObject.activeInHierarchy) hi = Mathf.Max(hi, smr.bounds.max.y);
          if (head != null) hi = Mathf.Max(hi, head.position.y + 0.12f * S); // horn/ear tips the mesh miss
          float h = hi - low;
          // Distance scales with height but never drops below the body scale; a 2.28 m body at
          // scale 1 gives d 1.2, putting the front camera 3.84 m from the centre.
          if (h > 0.5f) { c = new Vector3(t.position.x, low + h * 0.5f, t.position.z); d = Mathf.Max(S, h / 1.9f); }
        } catch { }
        // The seven body views share one centre and a 36° field of view and differ only in
        // direction.
        glv("body_front", c + fwd * 3.2f * d, c, 36f, ref plan);
        glv("body_3q", c + (fwd * 2.3f + right * 2.3f) * d, c, 36f, ref plan);
        glv("body_back", c - fwd * 3.2f * d, c, 36f, ref plan);
        glv("body_3qback", c + (-fwd * 2.3f + right * 2.3f) * d, c, 36f, ref plan);
        glv("body_side", c + right * 3.2f * d, c, 36f, ref plan);
        glv("body_left", c - right * 3.2f * d, c, 36f, ref plan);
        glv("body_top", c + (up * 3.6f - fwd * 0.5f) * d, c, 36f, ref plan);
      }
      if (preset == "gcal")
      {
        FefGearDrawn.Cam(t, out Vector3 gce, out Vector3 gca, out float gcf);
        glv("gcal_front", gce, gca, gcf, ref plan);
        // Logs the camera that FefGearDrawn.Cam produced, so a photo can be matched to its exact
        // eye, target and image size.
        lines.Add("gcal camera eye " + gce.ToString("0.000") + " at " + gca.ToString("0.000") + " fov " + gcf.ToString() + " image " + PhotoPx.ToString() + " px");
      }
      if (preset == "bodyw")
      {
        // full body but wider, for colour/structure judgements a close crop cannot show.
        float lowB = t.position.y, hiB = lowB;
        foreach (SkinnedMeshRenderer smr in p.GetComponentsInChildren<SkinnedMeshRenderer>(true))
          if (smr != null && smr.enabled && smr.sharedMesh != null && smr.gameObject.activeInHierarchy) hiB = Mathf.Max(hiB, smr.bounds.max.y);
        // Height is at least 1.4 scale-units, and the aim sits 62% of the way up rather than at
        // mid-height.
        float h = Mathf.Max(1.4f * S, hiB - lowB);
        Vector3 c = new Vector3(t.position.x, lowB + h * 0.62f, t.position.z);
        float d = Mathf.Max(S, h / 1.9f);
        glv("bodyw_front", c + fwd * 4.2f * d, c, 54f, ref plan);
        glv("bodyw_3q", c + (fwd * 3.0f + right * 3.0f) * d, c, 54f, ref plan);
        glv("bodyw_side", c + right * 4.2f * d, c, 54f, ref plan);
      }
      if (preset == "fm" || preset == "fmw")
      {
        float lowB = t.position.y, hiB = lowB;
        foreach (SkinnedMeshRenderer smr in p.GetComponentsInChildren<SkinnedMeshRenderer>(true))
          if (smr != null && smr.enabled && smr.sharedMesh != null && smr.gameObject.activeInHierarchy) hiB = Mathf.Max(hiB, smr.bounds.max.y);
        if (head != null) hiB = Mathf.Max(hiB, head.position.y + 0.12f * S);
        bool wide = preset == "fmw";
        // The fm preset uses a 0.5 m minimum height aimed at mid-height; fmw uses the bodyw
        // minimum and 62% aim, with a wider 42° lens and slightly farther cameras.
        float h = Mathf.Max(wide ? 1.4f * S : 0.5f, hiB - lowB);
        Vector3 c = new Vector3(t.position.x, lowB + h * (wide ? 0.62f : 0.5f), t.position.z);
        float d = Mathf.Max(S, h / 1.9f);
        float dist = wide ? 3.3f : 3.2f, off = wide ? 2.4f : 2.3f;
        float fov0 = wide ? 42f : 36f;
        glv(preset + "_front", c + fwd * dist * d, c, fov0, ref plan);
        glv(preset + "_3q", c + (fwd * off + right * off) * d, c, fov0, ref plan);
        glv(preset + "_back", c - fwd * dist * d, c, fov0, ref plan);
      }
      if (preset == "shoulder")
      {
        // arm gear belongs to the shoulder: measure where that actually is in this pose, one shot pair per side.
        float lowS = t.position.y, hiS = lowS;
        foreach (SkinnedMeshRenderer smr in p.GetComponentsInChildren<SkinnedMeshRenderer>(true))
          if (smr != null && smr.enabled && smr.sharedMesh != null && smr.gameObject.activeInHierarchy) hiS = Mathf.Max(hiS, smr.bounds.max.y);
        // Distance unit for the shoulder views, derived from the body height the same way as
        // bodyw.
        float sd = Mathf.Max(S, Mathf.Max(1.4f * S, hiS - lowS) / 1.9f);
        foreach (string side in new[] { "Right", "Left" })
        {
          Transform arm = gear != null ? gear.Bone(side + "Arm") : null;
          // A missing arm bone costs only that side's two views; the other side is still shot.
          if (arm == null) { lines.Add("shoulder: no " + side + "Arm bone"); continue; }
          Vector3 sp = arm.position;
          // The Right side uses +1 and the Left side uses -1 to mirror the offsets along the
          // body's right axis.
          float sgn = side == "Right" ? 1f : -1f;
          glv("shoulder" + side + "_3q", sp + (fwd * 1.0f + right * 1.0f * sgn + up * 0.25f) * 1.1f * sd, sp, 40f, ref plan);
          glv("shoulder" + side + "_out", sp + (right * 1.5f * sgn + up * 0.2f) * sd, sp, 40f, ref plan);
        }
      }
      if (preset == "bodyx")
      {
        // Two fixed-offset body views from 1.05 scale-units up, with no mesh measurement.
        Vector3 cb = t.position + up * 1.05f * S;
        glv("body_side", cb + right * 3.6f * S, cb, 36f, ref plan);
        glv("body_3qback", cb + (-fwd * 2.5f + right * 2.5f) * S, cb, 36f, ref plan);
      }
      if (preset == "itemsheet")
      {
        Transform hb = gear != null ? gear.Bone("RightHand") : null;
        // The fallback hand position is offset in world units, not scaled by the body scale.
        Vector3 anchor = hb != null ? hb.position : t.position + up * 1.1f + right * 0.3f;
        // All three item views aim 0.45 scale-units in front of the hand, where a held item sits,
        // rather than at the bone itself.
        Vector3 aim = anchor + fwd * 0.45f * S;
        glv("item_side", aim + (right * 3.3f + up * 0.15f) * S, aim, ItemShotFov, ref plan);
        glv("item_3q", aim + (fwd * 2.3f + right * 2.3f + up * 0.3f) * S, aim, ItemShotFov, ref plan);
        glv("item_front", aim + (fwd * 3.3f + up * 0.15f) * S, aim, ItemShotFov, ref plan);
        // handpos.json sidecar: the hand's pixel position in each photo of this sheet.
        try
        {
          var hps = new StringBuilder("{\"views\":{");
          // Runs only over the three views just added, because plan.shots is empty at this point
          // for the itemsheet preset.
          for (int hpi = 0; hpi < plan.shots.Count; hpi++)
          {
            GameObject hpo = new GameObject("pvg_probe_cam");
            Transform hpc = hpo.transform;
            // A temporary transform reproduces each camera's pose so the hand can be expressed in
            // camera space: x to the right, y up, z along the view.
            hpc.position = plan.shots[hpi].Value[0]; hpc.LookAt(plan.shots[hpi].Value[1], Vector3.up);
            Vector3 hl = hpc.InverseTransformPoint(anchor);
            // Half-angle tangent of the view's field of view, used to turn camera-space ratios
            // into 0–1 image coordinates.
            float th = Mathf.Tan(plan.shots[hpi].Value[2].x * Mathf.Deg2Rad * 0.5f);
            // Object.Destroy is deferred by Unity, and the transform is no longer needed after the
            // tangent is taken.
            Object.Destroy(hpo);
            // With a 30° lens, a hand at camera-space (0.1, 0, 1) gives u = 0.5 + 0.5 × 0.1 /
            // 0.268 ≈ 0.687. v subtracts, so it grows downward from the top of the image.
            hps.Append((hpi > 0 ? "," : "") + "\"" + plan.shots[hpi].Key + "\":{\"u\":" + (0.5f + 0.5f * (hl.x / hl.z) / th).ToString("0.####", CultureInfo.InvariantCulture) + ",\"v\":" + (0.5f - 0.5f * (hl.y / hl.z) / th).ToString("0.####", CultureInfo.InvariantCulture) + ",\"depth\":" + hl.z.ToString("0.###", CultureInfo.InvariantCulture) + "}");
          }
          hps.Append("},\"fovDeg\":30,\"handBone\":\"" + (hb != null ? hb.name : "none") + "\",\"scale\":" + S.ToString("0.###", CultureInfo.InvariantCulture) + "}");
          // Writes UTF-8 without a byte order mark, under the same prefix as the JPGs.
          File.WriteAllText(Path.Combine(PhotoDir, prefix + "handpos.json"), hps.ToString(), new UTF8Encoding(false));
        }
        catch (Exception phx) { lines.Add("handpos failed: " + phx.Message); }
      }
      if (preset == "hands")
      {
        foreach (string sideH in new[] { "Left", "Right" })
        {
          Transform hb = gear != null ? gear.Bone(sideH + "Hand") : null;
          float sgnH = sideH == "Left" ? -1f : 1f;
          Vector3 hp = hb != null ? hb.position : t.position + up * 1.0f * S + right * 0.35f * S * sgnH;
          // framing follows the actual hand geometry (the Middle3 bone length is a proxy for finger top).
          Transform hm = gear != null ? gear.Bone(sideH + "HandMiddle3") : null; float sizeF = 1f;
          // With both bones present, the target moves to the middle of the hand. A hand-to-Middle3
          // distance of 0.14 gives size factor 1; the factor is clamped between ItemShotFill and
          // 1.6.
          if (hb != null && hm != null) { hp = (hb.position + hm.position) * 0.5f; sizeF = Mathf.Clamp(Vector3.Distance(hb.position, hm.position) / 0.14f, ItemShotFill, 1.6f); }
          glv("hand_" + sideH.ToLowerInvariant(), hp + (fwd * 0.9f + right * 0.7f * sgnH + up * 0.25f) * S * ItemShotFill * sizeF, hp, 28f, ref plan);
          glv("hand_" + sideH.ToLowerInvariant() + "_top", hp + (fwd * 0.35f + right * 0.25f * sgnH + up * 1.0f) * S * ItemShotFill * sizeF, hp, 28f, ref plan);
        }
      }
      if (preset == "stalk")
      {
        Vector3 sc = headPos - up * 0.05f * S;
        // Stalk views use the 32° head distance stretched by 1.9 and aim 0.05 scale-units below
        // the head base.
        float sdist = glw(32f, ref plan) * 1.9f;
        glv("stalk_profileL", sc - right * sdist, sc, 32f, ref plan);
        glv("stalk_back", sc - fwd * sdist, sc, 32f, ref plan);
        glv("stalk_3qbackR", sc + (-fwd + right).normalized * sdist, sc, 32f, ref plan);
        glv("stalk_3qbackL", sc + (-fwd - right).normalized * sdist, sc, 32f, ref plan);
        glv("stalk_above", sc + (up * 1f - fwd * 0.25f) * sdist, sc, 32f, ref plan);
        glv("stalk_profileR", sc + right * sdist, sc, 32f, ref plan);
      }
      if (preset == "hands2")
      {
        foreach (string side in new[] { "Left", "Right" })
        {
          Transform hb = gear != null ? gear.Bone(side + "Hand") : null;
          float sgn = side == "Left" ? -1f : 1f;
          string sideL = side.ToLowerInvariant();
          Vector3 hp = hb != null ? hb.position : t.position + up * 0.9f * S + right * 0.35f * S * sgn;
          float sizeF = 1f;
          // frame the posed hand vertices, not the bone's rest position.
          try
          {
            Vector3 sum = Vector3.zero;
            int count = 0;
            // Min and max start at ±1e9 so the first qualifying vertex sets both.
            Vector3 min = new Vector3(1e9f, 1e9f, 1e9f), max = new Vector3(-1e9f, -1e9f, -1e9f);
            foreach (SkinnedMeshRenderer smr in p.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
              if (smr == null || !smr.enabled || smr.sharedMesh == null || !smr.gameObject.activeInHierarchy) continue;
              Mesh baked = new Mesh();
              // BakeMesh gives the vertices as currently posed, in the renderer's local space;
              // TransformPoint below moves them into world space.
              smr.BakeMesh(baked, true);
              Vector3[] verts = baked.vertices;
              BoneWeight[] weights = smr.sharedMesh.boneWeights;
              Transform[] bones = smr.bones;
              for (int vi = 0; vi < verts.Length && vi < weights.Length; vi++)
              {
                int bi = weights[vi].boneIndex0;
                // A vertex counts only when its strongest bone carries at least half its weight
                // and that bone's name starts with the side plus "Hand", which also takes in
                // finger bones named that way.
                if (bi < 0 || bi >= bones.Length || bones[bi] == null || weights[vi].weight0 < 0.5f || !bones[bi].name.StartsWith(side + "Hand", StringComparison.Ordinal)) continue;
                Vector3 wp = smr.transform.TransformPoint(verts[vi]);
                sum += wp;
                count++;
                min = Vector3.Min(min, wp);
                max = Vector3.Max(max, wp);
              }
              // Each baked mesh is a fresh asset and is destroyed once its vertices are read.
              Object.Destroy(baked);
            }
            // More than 20 vertices are needed before the posed centre replaces the bone position;
            // otherwise the bone, or the fixed fallback, stays.
            if (count > 20)
            {
              hp = sum / count;
              // A posed hand whose bounding box is 0.2 m across gives size factor 1; the factor is
              // clamped to 0.5–1.8.
              sizeF = Mathf.Clamp((max - min).magnitude / 0.2f, 0.5f, 1.8f);
              // The side sign is recomputed from where the hand actually sits, so the out and in
              // views follow a hand that has crossed the body.
              sgn = Vector3.Dot(hp - t.position, right) >= 0f ? 1f : -1f;
              lines.Add("hands2 " + side + " posed centre " + hp.ToString("0.00") + " verts " + count.ToString() + " size " + (max - min).magnitude.ToString("0.00"));
            }
            else lines.Add("hands2 " + side + ": no posed hand vertices, bone fallback");
          }
          catch (Exception ex) { lines.Add("hands2 bake failed: " + ex.Message); }
          // Camera distance for all six views of the hand, half a scale-unit times the size
          // factor.
          float hd = 0.5f * S * sizeF;
          glv("h2_" + sideL + "_out", hp + right * sgn * hd, hp, 28f, ref plan);
          glv("h2_" + sideL + "_in", hp - right * sgn * hd, hp, 28f, ref plan);
          glv("h2_" + sideL + "_front", hp + fwd * hd, hp, 28f, ref plan);
          glv("h2_" + sideL + "_back", hp - fwd * hd, hp, 28f, ref plan);
          glv("h2_" + sideL + "_above", hp + up * hd + fwd * 0.05f * S, hp, 28f, ref plan);
          glv("h2_" + sideL + "_below", hp - up * hd + fwd * 0.05f * S, hp, 28f, ref plan);
        }
      }
      if (preset == "feet2")
      {
        // The dump is named after the tag, or "ff" when there is none, and a failure in it does
        // not stop the foot views.
        try { FeetDump(p, (string.IsNullOrEmpty(tag) ? "ff" : tag) + "_dump", lines); }
        catch (Exception ex) { lines.Add("feetdump failed: " + ex.Message); }
        foreach (string side in new[] { "Left", "Right" })
        {
          string sideL = side.ToLowerInvariant();
          float sgn = side == "Left" ? -1f : 1f;
          Transform fb = gear != null ? gear.Bone(side + "Foot") : null;
          Vector3 fp = fb != null ? fb.position : t.position + up * 0.1f * S + right * 0.12f * S * sgn;
          Vector3 toe = fwd;
          Vector3 footSum = Vector3.zero, toeSum = Vector3.zero;
          int footN = 0, toeN = 0;
          try
          {
            foreach (SkinnedMeshRenderer smr in p.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
              if (smr == null || !smr.enabled || smr.sharedMesh == null || !smr.gameObject.activeInHierarchy) continue;
              Mesh baked = new Mesh();
              smr.BakeMesh(baked, true);
              Vector3[] verts = baked.vertices;
              BoneWeight[] weights = smr.sharedMesh.boneWeights;
              Transform[] bones = smr.bones;
              for (int vi = 0; vi < verts.Length && vi < weights.Length; vi++)
              {
                int bi = weights[vi].boneIndex0;
                if (bi < 0 || bi >= bones.Length || bones[bi] == null || weights[vi].weight0 < 0.5f) continue;
                string boneName = bones[bi].name;
                // Only vertices dominated by exactly the side's Foot or ToeBase bone count, and
                // the two sets are summed separately so a toe direction can be derived.
                if (boneName == side + "Foot") { footSum += smr.transform.TransformPoint(verts[vi]); footN++; }
                else if (boneName == side + "ToeBase") { toeSum += smr.transform.TransformPoint(verts[vi]); toeN++; }
              }
              Object.Destroy(baked);
            }
            if (footN + toeN > 20)
            {
              fp = (footSum + toeSum) / (footN + toeN);
              // The toe direction needs more than five vertices in each set; it is flattened to
              // the ground, and a near-zero vector leaves the body forward in place.
              if (footN > 5 && toeN > 5)
              {
                Vector3 dir = toeSum / toeN - footSum / footN;
                dir.y = 0f;
                if (dir.sqrMagnitude > 1e-6f) toe = dir.normalized;
              }
              lines.Add("feet2 " + side + " posed centre " + fp.ToString("0.00") + " verts " + (footN + toeN).ToString() + " toe dir " + toe.ToString("0.00"));
            }
            else lines.Add("feet2 " + side + ": no posed foot vertices, bone fallback");
          }
          catch (Exception ex) { lines.Add("feet2 bake failed: " + ex.Message); }
          // Horizontal axis across the foot, perpendicular to the toe direction.
          Vector3 across = Vector3.Cross(up, toe).normalized;
          Vector3 mid = new Vector3(t.position.x, fp.y, t.position.z);
          // Outward is whichever side of the across axis points away from the body's vertical line
          // at foot height.
          Vector3 outward = Vector3.Dot(fp - mid, across) >= 0f ? across : -across;
          float fd = 0.55f * S;
          float floorY = t.position.y + 0.02f * S;
          glv("f2_" + sideL + "_out", fp + outward * fd + up * 0.06f * S, fp, ItemShotFov, ref plan);
          glv("f2_" + sideL + "_in", fp - outward * fd + up * 0.06f * S - toe * 0.1f * S, fp, ItemShotFov, ref plan);
          glv("f2_" + sideL + "_front", fp + toe * fd + up * 0.12f * S, fp, ItemShotFov, ref plan);
          glv("f2_" + sideL + "_back", fp - toe * fd + up * 0.12f * S, fp, ItemShotFov, ref plan);
          // Only the right foot's below view is pushed toward the toe and outward; the left one
          // stays almost under the foot.
          Vector3 belowOff = sideL == "right" ? (toe * 0.35f + outward * 0.25f) * fd : toe * 0.02f * S;
          // The below camera sits under the floor level, so it relies on the stage floor being
          // hidden for views whose name ends with "_below".
          glv("f2_" + sideL + "_below", fp - up * fd + belowOff, fp + toe * 0.02f * S, ItemShotFov, ref plan);
          Vector3 floorAt = new Vector3(fp.x, floorY, fp.z);
          glv("f2_" + sideL + "_floor", floorAt + toe * fd * 0.9f + outward * fd * 0.4f, fp, 32f, ref plan);
        }
      }
      if (preset == "feet")
      {
        Transform lf = gear != null ? gear.Bone("LeftFoot") : null;
        Transform rf = gear != null ? gear.Bone("RightFoot") : null;
        Vector3 fc = lf != null && rf != null ? (lf.position + rf.position) * 0.5f : t.position + up * 0.12f * S;
        // The centre is set just above the root's floor height whichever source gave it, so uneven
        // foot bones do not tilt the framing.
        fc.y = t.position.y + 0.1f * S;
        glv("feet_front", fc + (fwd * 2.2f + up * ItemShotFill) * S, fc, 38f, ref plan);
        glv("feet_side", fc + (right * 2.2f + up * 0.55f) * S, fc, 38f, ref plan);
        glv("feet_3q", fc + (fwd * 1.6f + right * 1.6f + up * 0.65f) * S, fc, 38f, ref plan);
      }
      if (preset == "feetc")
      {
        Transform lf = gear != null ? gear.Bone("LeftFoot") : null;
        Transform rf = gear != null ? gear.Bone("RightFoot") : null;
        // Without both foot bones this preset adds no views, and the run ends with the
        // unknown-preset failure.
        if (lf != null && rf != null)
        {
          Vector3 rp = rf.position;
          rp.y = t.position.y + 0.04f * S;
          Vector3 lp = lf.position;
          lp.y = t.position.y + 0.04f * S;
          Vector3 across = rf.position - lf.position;
          across.y = 0f;
          // Across axis runs from the left foot to the right foot; feet at the same spot fall back
          // to the body's right.
          across = across.sqrMagnitude > 1e-6f ? across.normalized : right;
          Vector3 ra = rp + fwd * 0.1f * S;
          Vector3 la = lp + fwd * 0.1f * S;
          glv("feetc_R_top", ra + (fwd * 0.35f + across * 0.2f + up * 0.75f) * S, ra, 26f, ref plan);
          glv("feetc_L_top", la + (fwd * 0.35f - across * 0.2f + up * 0.75f) * S, la, 26f, ref plan);
          glv("feetc_L_out", la + (-across * 0.9f + up * 0.2f) * S, la, 26f, ref plan);
          glv("feetc_L_in", la + (across * 0.9f + up * 0.2f) * S, la, 26f, ref plan);
          glv("feetc_L_back", la + (-fwd * 0.9f - across * 0.3f + up * 0.3f) * S, la, 26f, ref plan);
        }
      }
      if (preset == "cuffs")
      {
        Transform lf = gear != null ? gear.Bone("LeftFoot") : null;
        Transform rf = gear != null ? gear.Bone("RightFoot") : null;
        Vector3 cc = lf != null && rf != null ? (lf.position + rf.position) * 0.5f : t.position;
        // The cuff height is fixed at 0.24 scale-units above the root whatever the foot bones say.
        cc.y = t.position.y + 0.24f * S;
        // The narrow 12–14° lenses from 3.2 scale-units away give a tight crop with little
        // perspective distortion.
        glv("cuffs_front", cc + (fwd * 3.2f + up * 0.7f) * S, cc, 12f, ref plan);
        glv("cuffs_back", cc + (-fwd * 3.2f + up * 0.7f) * S, cc, 12f, ref plan);
        if (lf != null && rf != null)
        {
          Vector3 across = rf.position - lf.position;
          across.y = 0f;
          across = across.sqrMagnitude > 1e-6f ? across.normalized : right;
          Vector3 rp = rf.position;
          rp.y = cc.y;
          Vector3 lp = lf.position;
          lp.y = cc.y;
          glv("cuffs_backR", rp + (-fwd * 1.3f + across * 0.75f + up * 0.35f) * S, rp, 14f, ref plan);
          glv("cuffs_backL", lp + (-fwd * 1.3f - across * 0.75f + up * 0.35f) * S, lp, 14f, ref plan);
        }
      }
      if (preset == "item")
      {
        Transform rh = gear != null ? gear.Bone("RightHand") : null;
        Vector3 hp = rh != null ? rh.position : t.position + up * 1.1f + right * 0.3f;
        // On the stage the item is viewed from the side, aimed ahead of the hand like itemsheet;
        // off the stage the camera sits in front and to the side, aimed at the hand.
        if (StageOn)
        {
          Vector3 aim = hp + fwd * 0.45f * S;
          glv("item", aim + (fwd * 0.5f + right * 3.1f + up * 0.3f) * S, aim, ItemShotFov, ref plan);
        }
        else
        {
          glv("item", hp + (fwd * 1.1f + right * ItemShotFill + up * 0.2f) * S, hp, ItemShotFov, ref plan);
        }
      }
      if (preset == "creature")
      {
        // Returns before any photo is taken, undoing the renderer flag changes first.
        if (LastSpawn == null)
        {
          foreach (KeyValuePair<SkinnedMeshRenderer, bool> kv in forced)
            if (kv.Key != null) kv.Key.updateWhenOffscreen = kv.Value;
          lines.Add("FAIL nothing spawned to shoot");
          return lines;
        }
        if (StageOn)
        {
          Bounds rb = Bounds(LastSpawn);
          Vector3 center = rb.center;
          float size = Mathf.Max(rb.size.x, Mathf.Max(rb.size.y, rb.size.z));
          // Camera distance is 2.8 times the largest bounds side, but at least 1.2 m; a 0.3 m
          // creature is shot from 1.2 m.
          float camDist = Mathf.Max(1.2f, size * 2.8f);
          string rigNote = "";
          // the studio rig is pinned per creature, so later rounds shoot it from the same distance.
          try
          {
            // Non-alphanumeric characters are stripped, so spawn names that differ only in
            // punctuation share a pin file.
            string rigName = Regex.Replace(LastSpawn.name, "[^A-Za-z0-9]", "");
            string rigFile = Path.Combine(PhotoDir, "rig-" + rigName + ".txt");
            Vector3 root = LastSpawn.transform.position;
            bool pinned = false;
            if (File.Exists(rigFile))
            {
              // The pin file holds five numbers separated by spaces: size, distance, and the
              // offset x, y, z from the creature's root. A short or unreadable file throws into
              // the empty catch, leaving the freshly measured rig in use.
              string[] parts = File.ReadAllText(rigFile).Split(' ');
              float pinSize = F(parts[0], 0f);
              float pinDist = F(parts[1], 0f);
              Vector3 pinOff = new Vector3(F(parts[2], 0f), F(parts[3], 0f), F(parts[4], 0f));
              // The pin is reused only for creatures between 0.7 and 1.35 times the pinned size; a
              // 2.0 pin accepts sizes from 1.4 to 2.7, and anything else is re-pinned below.
              if (pinSize > 0.01f && pinDist > 0.5f && size >= 0.7f * pinSize && size <= 1.35f * pinSize)
              {
                camDist = pinDist;
                center = root + pinOff;
                pinned = true;
                rigNote = " (PINNED rig, size " + (size / pinSize).ToString("0.00") + "x of the pinned one)";
              }
            }
            if (!pinned)
            {
              Vector3 off = center - root;
              File.WriteAllText(rigFile, size.ToString("0.###", CultureInfo.InvariantCulture) + " " + camDist.ToString("0.###", CultureInfo.InvariantCulture) + " " + off.x.ToString("0.###", CultureInfo.InvariantCulture) + " " + off.y.ToString("0.###", CultureInfo.InvariantCulture) + " " + off.z.ToString("0.###", CultureInfo.InvariantCulture));
              rigNote = " (rig pinned now for later rounds)";
            }
          }
          catch { }
          // Stage views use world axes, not the creature's facing, so every round sees the same
          // sides.
          Vector3 sFwd = Vector3.forward, sRight = Vector3.right, sUp = Vector3.up;
          Transform dome = s_stage != null ? s_stage.transform.Find("StageDome") : null;
          if (dome != null)
          {
            // The dome grows to 2.3 times the camera distance plus the centre's distance from the
            // stage, but stays at least 300 across.
            float domeSize = Mathf.Max(300f, 2.3f * (camDist + (center - StagePos).magnitude));
            dome.localScale = new Vector3(-domeSize, domeSize, domeSize);
          }
          lines.Add("studio rig: bounds size " + rb.size.ToString("0.00") + " centre " + (center - StagePos).ToString("0.00") + " camera distance " + camDist.ToString("0.0") + " m" + rigNote);
          glv("creature_side", center + (sRight + sUp * 0.1f).normalized * camDist, center, ItemShotFov, ref plan);
          glv("creature_3q", center + (sFwd * 0.7f + sRight * 0.7f + sUp * 0.22f).normalized * camDist, center, ItemShotFov, ref plan);
          glv("creature_front", center + (sFwd + sUp * 0.08f).normalized * camDist, center, ItemShotFov, ref plan);
        }
        else
        {
          Bounds cb = Bounds(LastSpawn);
          Vector3 cf = LastSpawn.transform.forward;
          Vector3 cr = LastSpawn.transform.right;
          // Off the stage, distance is 2.6 times the bounds' half-diagonal but at least 2.5 m, and
          // ClearEye chooses the eye along each direction at that distance.
          float cd = Mathf.Max(2.5f, cb.extents.magnitude * 2.6f);
          glv("creature_side", FefSelfTest186.ClearEye(cb.center, cr + up * 0.25f, cd), cb.center, 34f, ref plan);
          glv("creature_3q", FefSelfTest186.ClearEye(cb.center, cf + cr * 0.8f + up * 0.35f, cd), cb.center, 34f, ref plan);
          glv("creature_front", FefSelfTest186.ClearEye(cb.center, cf + up * 0.2f, cd), cb.center, 34f, ref plan);
        }
      }
      // A preset that matched no branch, or whose branch added nothing, fails here with no photos
      // taken and the renderer flags restored.
      if (plan.shots.Count == 0)
      {
        foreach (KeyValuePair<SkinnedMeshRenderer, bool> kv in forced)
          if (kv.Key != null) kv.Key.updateWhenOffscreen = kv.Value;
        lines.Add("FAIL unknown preset " + preset + " (face, 3q, profile, head, body, creature, item)");
        return lines;
      }
      for (int i = 0; i < plan.shots.Count; i++)
      {
        string fname = prefix + plan.shots[i].Key + ".jpg";
        // the stage floor would block a camera placed below the feet
        Renderer hide = plan.shots[i].Key.EndsWith("_below", StringComparison.Ordinal) && s_stage != null ? s_stage.transform.Find("StageFloor")?.GetComponent<Renderer>() : null;
        if (hide != null) hide.enabled = false;
        try { FefSelfTest180.Shot(fname, plan.shots[i].Value[0], plan.shots[i].Value[1], plan.shots[i].Value[2].x, PhotoPx, PhotoDir); }
        finally { if (hide != null) hide.enabled = true; }
        lines.Add("photo " + Path.Combine(PhotoDir, fname));
      }
      if (preset == "creature" && LastSpawn != null && !string.IsNullOrEmpty(tag))
      {
        try
        {
          // The pose is logged under the tag reduced to letters and digits plus "shot". The
          // iterator is drained in place, so any yields it makes are run without waiting.
          IEnumerator it = FefPvgPose.Cmd(new[] { "pvgpose", new string(tag.Where(ch => char.IsLetterOrDigit(ch)).ToArray()) + "shot" }, null, lines);
          while (it.MoveNext()) { }
        }
        catch (Exception ex) { lines.Add("pose at shot failed: " + ex.Message); }
      }
      // Restores each renderer's original off-screen setting, skipping any destroyed during the
      // run.
      foreach (KeyValuePair<SkinnedMeshRenderer, bool> kv in forced)
        if (kv.Key != null) kv.Key.updateWhenOffscreen = kv.Value;
      // The summary goes first, so a caller can read the outcome from the first line.
      lines.Insert(0, "ok " + plan.shots.Count.ToString() + " photos");
      return lines;
    }
  }
}
