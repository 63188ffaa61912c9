/*
 * Console commands that inspect and stage the most recently spawned creature: a wing skinning
 * dump, a ground contact check with optional lift or reset, and a command that switches the
 * creature to live physics on the stage. Each command is a coroutine that reads LastSpawn and adds
 * human-readable lines to the shared result list. A command that fails adds a line starting with
 * FAIL and stops. Ground and wing extents come from skinned meshes baked into temporary meshes,
 * which are destroyed after use. ResolveClipState and its helpers find an animator state on layer
 * 0 that gives weight to a given clip.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
  public static partial class FefDevLoop
  {
    /// <summary>
    /// Tries candidate states on layer 0 until one gives the clip weight. The candidates are the
    /// clip's own name, then s_probeStates, then every clip name in the controller. Without probe
    /// it returns at the first hit. With probe it goes on to log every existing state but keeps the
    /// first hit. Returns false with stateName "" and forwardSpeed -1 when no state plays the clip.
    /// </summary>
    private static bool ResolveClipState(Animator anim, AnimationClip clip, bool probe, List<string> res, out string stateName, out float forwardSpeed)
    {
      CultureInfo inv = CultureInfo.InvariantCulture;
      stateName = "";
      forwardSpeed = -1f;
      // Name matching ignores case, so "Fly_Idle" or "TakeOffStart" counts as aerial and "Walk"
      // does not. The flags are set before any state is tried.
      bool aerial = clip.name.IndexOf("fly", StringComparison.OrdinalIgnoreCase) >= 0 || clip.name.IndexOf("glide", StringComparison.OrdinalIgnoreCase) >= 0 || clip.name.IndexOf("takeoff", StringComparison.OrdinalIgnoreCase) >= 0;
      TrySet(anim, "flying", aerial);
      TrySet(anim, "onGround", !aerial);
      List<string> names = new List<string> { clip.name };
      names.AddRange(s_probeStates);
      names.AddRange(anim.runtimeAnimatorController.animationClips.Where((AnimationClip c) => c != null).Select((AnimationClip c) => c.name));
      // Distinct keeps each name at its first position, so the clip's own name is still tried
      // first.
      names = names.Distinct().ToList();
      if (probe)
        res.Add("  asked state '" + clip.name + "' hasState=" + anim.HasState(0, Animator.StringToHash(clip.name)) + " (layer 0, hash " + Animator.StringToHash(clip.name) + ")");
      foreach (string nm in names)
      {
        if (!anim.HasState(0, Animator.StringToHash(nm)))
          continue;
        // "Locomotion" is sampled at forward_speed 0, 2.5 and 7, so a state whose clips depend on
        // that float is checked at three values. Other states use -1 as a marker meaning
        // forward_speed is left untouched.
        float[] speeds = nm == "Locomotion" ? new float[] { 0f, 2.5f, 7f } : new float[] { -1f };
        foreach (float fs in speeds)
        {
          if (fs >= 0f)
            anim.SetFloat("forward_speed", fs);
          anim.Play(nm, 0, 0f);
          // A zero-delta Update applies the Play call at once without advancing time, so
          // ClipHasWeight sees the new state's weights in this same step.
          anim.Update(0f);
          string clips;
          bool weights = ClipHasWeight(anim, clip.name, out clips);
          if (probe)
            res.Add("  state '" + nm + "'" + (fs >= 0f ? " forward_speed=" + fs.ToString("0.#", inv) : "") + " -> clips " + clips + (weights ? "  <== plays " + clip.name : ""));
          // Only the first matching state and speed pair is recorded. In probe mode, later matches
          // are only logged.
          if (weights && stateName == "")
          {
            stateName = nm;
            forwardSpeed = fs;
            if (!probe)
            {
              anim.Play(nm, 0, 0f);
              anim.Update(0f);
              return true;
            }
          }
        }
      }
      // In probe mode the scan ends on whichever state came last, so the recorded state and its
      // forward_speed are set and played again here.
      if (stateName != "")
      {
        if (forwardSpeed >= 0f)
          anim.SetFloat("forward_speed", forwardSpeed);
        anim.Play(stateName, 0, 0f);
        anim.Update(0f);
        return true;
      }
      return false;
    }

    /// <summary>
    /// Writes the bool only when the controller has a Bool parameter of that exact name. Otherwise
    /// it does nothing, so controllers without flying or onGround are left alone.
    /// </summary>
    private static void TrySet(Animator anim, string name, bool v)
    {
      foreach (AnimatorControllerParameter p in anim.parameters)
        if (p.name == name && p.type == AnimatorControllerParameterType.Bool)
        {
          anim.SetBool(name, v);
          return;
        }
    }

    private static string TickLine(Animator anim)
    {
      CultureInfo inv = CultureInfo.InvariantCulture;
      AnimatorStateInfo info = anim.GetCurrentAnimatorStateInfo(0);
      string clips;
      // The empty clip name is passed only to get the text list of weighted clips for the log
      // line. The returned bool is ignored.
      ClipHasWeight(anim, "", out clips);
      return "tick state '" + s_playState + "' hash " + info.shortNameHash + " normalizedTime " + info.normalizedTime.ToString("0.000", inv) + " loop " + info.loop + " clips " + clips + " inTransition " + anim.IsInTransition(0) + " speed " + anim.speed.ToString("0.##", inv) + " enabled " + anim.enabled + " forward_speed " + anim.GetFloat("forward_speed").ToString("0.##", inv) + " flying " + anim.GetBool("flying");
    }

    /// <summary>
    /// Wing bones are the bones that are, or sit under, a transform whose name starts with
    /// "shoulder.". The tag in a[1] only labels the output.
    /// </summary>
    private static IEnumerator WingDumpCmd(string[] a, List<string> res)
    {
      CultureInfo ci = CultureInfo.InvariantCulture;
      GameObject go = LastSpawn;
      if (go == null || a.Length < 2)
      {
        res.Add("FAIL wingdump <tag> (nothing spawned)");
        yield break;
      }
      yield return null;
      // Inactive children are included, and the skinned renderer with the most vertices is taken
      // as the body mesh.
      SkinnedMeshRenderer sm = go.GetComponentsInChildren<SkinnedMeshRenderer>(true).Where((SkinnedMeshRenderer r) => r.sharedMesh != null).OrderByDescending((SkinnedMeshRenderer r) => r.sharedMesh.vertexCount).FirstOrDefault();
      if (sm == null)
      {
        res.Add("FAIL wingdump: no skinned mesh");
        yield break;
      }
      Transform[] bones = sm.bones;
      Mesh mesh = sm.sharedMesh;
      Matrix4x4[] bp = mesh.bindposes;
      Func<Transform, Transform> wingRoot = (Transform t) =>
      {
        for (Transform u = t; u != null; u = u.parent)
          if (u.name.StartsWith("shoulder.", StringComparison.Ordinal))
            return u;
        return null;
      };
      Func<Transform, bool> isWing = (Transform t) => wingRoot(t) != null;
      // Any wing root whose name does not end in ".R" is reported as side L.
      Func<Transform, string> side = (Transform t) => { Transform w = wingRoot(t); return (w != null && w.name.EndsWith(".R", StringComparison.Ordinal)) ? "R" : "L"; };
      res.Add("W: wingdump " + a[1] + " mesh=" + mesh.name + " verts=" + mesh.vertexCount + " bones=" + bones.Length + " readable=" + mesh.isReadable);
      for (int i = 0; i < bones.Length; i++)
      {
        Transform b = bones[i];
        if (b == null || !isWing(b))
          continue;
        // Bone world matrix times bind pose gives the bone's skinning transform, and the root's
        // worldToLocal puts it in creature root space. Column lengths are the per-axis scale. A
        // negative determinant means the transform mirrors.
        Matrix4x4 skinned = go.transform.worldToLocalMatrix * b.localToWorldMatrix * bp[i];
        Vector3 x = skinned.GetColumn(0), y = skinned.GetColumn(1), z = skinned.GetColumn(2);
        res.Add("W: bone " + i + " '" + b.name + "' parent '" + (b.parent != null ? b.parent.name : "-") + "' side " + side(b) + " localRot(euler) " + b.localEulerAngles.ToString("0.0") + " localRot(quat) " + b.localRotation.ToString("0.000") + " localScale " + b.localScale.ToString("0.000") + " lossyScale " + b.lossyScale.ToString("0.000") + " skinScale(axes) " + x.magnitude.ToString("0.000", ci) + "," + y.magnitude.ToString("0.000", ci) + "," + z.magnitude.ToString("0.000", ci) + " det " + skinned.determinant.ToString("0.000", ci));
      }
      // Vertex bone weights can only be read from a readable mesh, so without one the dump ends
      // after the bone lines.
      if (!mesh.isReadable)
      {
        res.Add("W: mesh not readable, no weight census");
        yield break;
      }
      BoneWeight[] bw = mesh.boneWeights;
      Dictionary<int, string> wingBone = new Dictionary<int, string>();
      for (int i = 0; i < bones.Length; i++)
        if (bones[i] != null && isWing(bones[i]))
          wingBone[i] = side(bones[i]);
      // For each side, a vertex is counted when its boneIndex0 is a wing bone on that side; the
      // output treats that index as the dominant bone.
      foreach (string sd in new[] { "R", "L" })
      {
        Dictionary<string, int> dom = new Dictionary<string, int>();
        int count = 0, under = 0, overNonWing = 0, overOther = 0;
        Dictionary<string, float> leak = new Dictionary<string, float>();
        // The start value 9 is above any real weight sum, so the first counted vertex sets the
        // minimum. It is printed only when count is above zero.
        double minSum = 9;
        for (int v = 0; v < bw.Length; v++)
        {
          BoneWeight w = bw[v];
          int[] idx = { w.boneIndex0, w.boneIndex1, w.boneIndex2, w.boneIndex3 };
          float[] ws = { w.weight0, w.weight1, w.weight2, w.weight3 };
          int b0 = idx[0];
          if (!wingBone.ContainsKey(b0) || wingBone[b0] != sd)
            continue;
          count++;
          string d = bones[b0].name;
          dom[d] = dom.ContainsKey(d) ? dom[d] + 1 : 1;
          float sum = ws[0] + ws[1] + ws[2] + ws[3];
          minSum = Math.Min(minSum, sum);
          // Example: weights 0.6, 0.3, 0.05 and 0 sum to 0.95, so the vertex counts as
          // under-weighted.
          if (sum < 0.99f)
            under++;
          bool nonWing = false, wrongSide = false;
          for (int k = 0; k < 4; k++)
          {
            // Weights at or below 0.01 are skipped, so tiny residues count neither as leakage nor
            // as other-side influence.
            if (ws[k] <= 0.01f)
              continue;
            if (!wingBone.ContainsKey(idx[k]))
            {
              nonWing = true;
              string n = bones[idx[k]] != null ? bones[idx[k]].name : "?";
              // Weight placed on non-wing bones is summed per bone name, and the eight largest
              // sums are printed below.
              leak[n] = (leak.ContainsKey(n) ? leak[n] : 0f) + ws[k];
            }
            else if (wingBone[idx[k]] != sd)
              wrongSide = true;
          }
          if (nonWing)
            overNonWing++;
          if (wrongSide)
            overOther++;
        }
        res.Add("W: wing side " + sd + " (dominant bone is a wing bone on that side): " + count + " verts; weight sum < 0.99: " + under + " (min sum " + (count > 0 ? minSum.ToString("0.0000", ci) : "-") + "); any weight > 0.01 on a non-wing bone: " + overNonWing + "; on the other wing: " + overOther);
        res.Add("W:   dominant bone counts: " + string.Join(", ", dom.OrderByDescending((KeyValuePair<string, int> k) => k.Value).Select((KeyValuePair<string, int> k) => k.Key + "=" + k.Value).ToArray()));
        if (leak.Count > 0)
          res.Add("W:   non-wing bones carrying weight (sum of weights): " + string.Join(", ", leak.OrderByDescending((KeyValuePair<string, float> k) => k.Value).Take(8).Select((KeyValuePair<string, float> k) => k.Key + "=" + k.Value.ToString("0.0", ci)).ToArray()));
      }
      // Counted over the whole mesh, both sides and the body alike.
      int domNon = 0;
      for (int v = 0; v < bw.Length; v++)
        if (!wingBone.ContainsKey(bw[v].boneIndex0))
          domNon++;
      res.Add("W: verts whose dominant bone is not a wing bone: " + domNon + " of " + bw.Length);
      // A vertex adds one to every wing bone that carries more than 0.01 of its weight, so the
      // totals can exceed the vertex count.
      Dictionary<string, int> wbVerts = new Dictionary<string, int>();
      for (int v = 0; v < bw.Length; v++)
      {
        BoneWeight w = bw[v];
        int[] idx = { w.boneIndex0, w.boneIndex1, w.boneIndex2, w.boneIndex3 };
        float[] ws = { w.weight0, w.weight1, w.weight2, w.weight3 };
        for (int k = 0; k < 4; k++)
          if (ws[k] > 0.01f && wingBone.ContainsKey(idx[k]))
          {
            string n = bones[idx[k]].name;
            wbVerts[n] = wbVerts.ContainsKey(n) ? wbVerts[n] + 1 : 1;
          }
      }
      res.Add("W: vertices with weight > 0.01 on each wing bone (feather bones prim/sec included; a bone not listed carries none): " + string.Join(", ", wbVerts.OrderBy((KeyValuePair<string, int> k) => k.Key).Select((KeyValuePair<string, int> k) => k.Key + "=" + k.Value).ToArray()));
      Mesh baked = new Mesh();
      // With the scale flag set, the baked vertices already include the renderer's scale. Only its
      // position and rotation are applied below.
      sm.BakeMesh(baked, true);
      Vector3[] posed = baked.vertices;
      foreach (string sd in new[] { "R", "L" })
      {
        // The plus and minus 1e9 start values let the first vertex set both bounds. With no
        // vertices on a side, they print unchanged.
        Vector3 min = new Vector3(1e9f, 1e9f, 1e9f), max = -min;
        int count = 0;
        for (int v = 0; v < bw.Length; v++)
          if (wingBone.ContainsKey(bw[v].boneIndex0) && wingBone[bw[v].boneIndex0] == sd)
          {
            // The world point is converted into creature root space, so the extent is measured
            // along the root's own axes.
            Vector3 p = go.transform.InverseTransformPoint(sm.transform.position + sm.transform.rotation * posed[v]);
            min = Vector3.Min(min, p);
            max = Vector3.Max(max, p);
            count++;
          }
        res.Add("W: posed extent of the " + sd + " wing vertices (" + count + ") in the creature root space (x right, y up, z forward, root units): min " + min.ToString("0.00") + " max " + max.ToString("0.00") + " size " + (max - min).ToString("0.00"));
      }
      UnityEngine.Object.Destroy(baked);
    }

    /// <summary>
    /// With no argument, reports how far the lowest posed vertex sits above or below the floor top
    /// (StagePos.y). "lift" raises the root by that amount when it is below. "feet" lists low
    /// vertices per bone. "reset" puts the root height back at the floor top.
    /// </summary>
    private static IEnumerator GroundCmd(string[] a, List<string> res)
    {
      CultureInfo ci = CultureInfo.InvariantCulture;
      GameObject go = LastSpawn;
      if (go == null)
      {
        res.Add("FAIL ground: nothing spawned");
        yield break;
      }
      yield return null;
      if (a.Length > 1 && a[1] == "reset")
      {
        Vector3 rp = go.transform.position;
        go.transform.position = new Vector3(rp.x, StagePos.y, rp.z);
        Rigidbody grb = go.GetComponent<Rigidbody>();
        if (grb != null)
        {
          // The Rigidbody is moved with the transform and its velocity is cleared, so physics
          // neither snaps it back nor keeps a fall speed.
          grb.position = go.transform.position;
          grb.velocity = Vector3.zero;
        }
        res.Add("ground reset: root back at the floor top");
        yield break;
      }
      // float.MaxValue lets any vertex lower it. With no skinned mesh, it stays there and the
      // reported offset is huge.
      float groundY = float.MaxValue;
      Vector3 groundVert = Vector3.zero;
      foreach (SkinnedMeshRenderer smr in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
      {
        if (smr.sharedMesh == null)
          continue;
        Mesh baked = new Mesh();
        smr.BakeMesh(baked, true);
        Vector3[] v = baked.vertices;
        Transform t = smr.transform;
        foreach (Vector3 p in v)
        {
          Vector3 w = t.position + t.rotation * p;
          if (w.y < groundY)
          {
            groundY = w.y;
            groundVert = w;
          }
        }
        UnityEngine.Object.Destroy(baked);
      }
      if (a.Length > 1 && a[1] == "feet")
      {
        Dictionary<string, float> low = new Dictionary<string, float>();
        foreach (SkinnedMeshRenderer smr in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
          if (smr.sharedMesh == null || smr.bones == null)
            continue;
          Mesh baked = new Mesh();
          smr.BakeMesh(baked, true);
          Vector3[] v = baked.vertices;
          BoneWeight[] bw = smr.sharedMesh.boneWeights;
          Transform t = smr.transform;
          for (int i = 0; i < v.Length && i < bw.Length; i++)
          {
            int bi = bw[i].boneIndex0;
            if (bi < 0 || bi >= smr.bones.Length || smr.bones[bi] == null)
              continue;
            // Heights are relative to the floor top and keyed by each vertex's boneIndex0 bone.
            // Each bone keeps its lowest value.
            float h = (t.position + t.rotation * v[i]).y - StagePos.y;
            string n = smr.bones[bi].name;
            float cur;
            if (!low.TryGetValue(n, out cur) || h < cur)
              low[n] = h;
          }
          UnityEngine.Object.Destroy(baked);
        }
        // Keeps bones whose lowest vertex is less than 0.3 above the floor, including those under
        // it, sorted by name.
        List<string> names = low.Where((KeyValuePair<string, float> kv) => kv.Value < 0.3f).OrderBy((KeyValuePair<string, float> kv) => kv.Key).Select((KeyValuePair<string, float> kv) => kv.Key + " " + kv.Value.ToString("0.000", ci)).ToList();
        res.Add("ground feet: lowest vertex per skin bone within 0.3 m of the floor top (m, negative = under the floor): " + (names.Count > 0 ? string.Join(", ", names) : "none"));
        yield break;
      }
      float dy = groundY - StagePos.y;
      res.Add("ground: lowest vertex " + dy.ToString("0.000", ci) + " m vs floor top (world " + groundVert.ToString("0.00") + ", root y " + (go.transform.position.y - StagePos.y).ToString("0.000", ci) + ")");
      // Example: a lowest vertex 0.12 below the floor (dy -0.12) raises the root by 0.12. A vertex
      // at or above the floor leaves the root unmoved.
      if (a.Length > 1 && a[1] == "lift" && dy < 0f)
      {
        go.transform.position += Vector3.up * -dy;
        Rigidbody rb = go.GetComponent<Rigidbody>();
        if (rb != null)
        {
          rb.position = go.transform.position;
          rb.velocity = Vector3.zero;
        }
        res.Add("ground lift: root raised " + (-dy).ToString("0.000", ci) + " m so the lowest vertex rests on the floor");
      }
    }

    // Makes a spawned monster live on the stage: physics and animation on, the game's
    // own driver components on, AI off.
    private static IEnumerator CreatureStageLiveCmd(List<string> res)
    {
      GameObject go = LastSpawn;
      if (go == null)
      {
        res.Add("FAIL cstage: nothing spawned");
        yield break;
      }
      if (!StageOn)
      {
        res.Add("FAIL cstage: stage is off (stage on first)");
        yield break;
      }
      // Every rigidbody, children included, is made dynamic with gravity, so the creature can fall
      // onto the floor.
      foreach (Rigidbody rb in go.GetComponentsInChildren<Rigidbody>(true))
      {
        rb.isKinematic = false;
        rb.useGravity = true;
      }
      foreach (Animator an in go.GetComponentsInChildren<Animator>(true))
      {
        an.enabled = true;
        an.speed = 1f;
        // Root motion is off, so animation clips do not move the root while it settles.
        an.applyRootMotion = false;
      }
      // Only disabled behaviours whose type name is in s_gameDrivers are switched on; enabled ones
      // are left as they are.
      foreach (MonoBehaviour mb in go.GetComponentsInChildren<MonoBehaviour>(true))
        if (mb != null && !mb.enabled && s_gameDrivers.Contains(mb.GetType().Name))
          mb.enabled = true;
      // Only BaseAI components on the root object are disabled.
      foreach (BaseAI ai in go.GetComponents<BaseAI>())
        ai.enabled = false;
      SoleFloorY = StagePos.y;
      res.Add(ClearStageLitter(go));
      Humanoid hu = go.GetComponent<Humanoid>();
      // Without a Humanoid, the wait below is skipped and the report follows at once.
      float t0 = Time.realtimeSinceStartup;
      // wait up to 6 s for the creature to settle on the ground
      while (go != null && hu != null && Time.realtimeSinceStartup - t0 < 6f && !(hu.IsOnGround() && hu.GetVelocity().magnitude < 0.1f))
        yield return null;
      // Reports "gone" when the creature was destroyed during the wait.
      res.Add("ok cstage: live on the stage floor y " + StagePos.y.ToString("0.00", CultureInfo.InvariantCulture) + ", root y " + (go != null ? go.transform.position.y.ToString("0.000", CultureInfo.InvariantCulture) : "gone") + ", on ground " + (hu != null && hu.IsOnGround()));
    }
  }
}
