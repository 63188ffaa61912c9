/*
 * Diagnostic coroutines that check how the drawn longsword grip sits in the player's right fist,
 * writing their findings as text rows into the caller's res list. Measure is the shared core: it
 * finds finger bones through Bone, derives a fist cavity point from them and the wrist socket, and
 * takes the grip point and axis from FefSwordHoldLive.GripAxis. FrameLine and SmrLine turn one
 * measurement into a log row, and Frames, Smr and Run are coroutines that sample across frames.
 * Run's apply mode writes trial offsets into RaceModel.HoldOverride and calls RefitSockets,
 * waiting before each new measurement so the refitted pose is drawn. Run then leaves the best
 * offset it found in place.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
  {
  // holdfist: measures where the drawn longsword grip sits relative to the
  // fist cavity (from the finger bones and the wrist), in the wrist frame
  // (mm). With "apply" it probes the hold offset on each axis and steps it
  // until the cavity and the grip meet.
  // holdframes logs the hand per frame; holdsmr compares the baked skin
  // of the largest drawn mesh against the finger bones.
  public static class FefHoldFist
    {
    /// <summary>
    /// Prints one decimal with the invariant culture, so logs read the same in any locale; callers
    /// multiply metres by 1000 first to print millimetres.
    /// </summary>
    static string V (Vector3 v)
      {
      return "(" + v.x.ToString ("F1", CultureInfo.InvariantCulture)
        + ", " + v.y.ToString ("F1", CultureInfo.InvariantCulture)
        + ", " + v.z.ToString ("F1", CultureInfo.InvariantCulture) + ")";
      }
    // Space-separated, without parentheses or commas.
    static string Inv (Vector3 v)
      {
      return v.x.ToString ("F1", CultureInfo.InvariantCulture)
        + " " + v.y.ToString ("F1", CultureInfo.InvariantCulture)
        + " " + v.z.ToString ("F1", CultureInfo.InvariantCulture);
      }

    /// <summary>
    /// Returns the first bone referenced by an enabled skinned renderer, since that bone deforms
    /// the visible mesh. Otherwise it returns the first transform with the name, inactive ones
    /// included, or null if there is none.
    /// </summary>
    static Transform Bone (Player p, string n, List<string> res, bool log)
      {
      // Every transform with this name, both by drawn skin and by name, so a
      // second rig copy cannot hide behind GetComponentInChildren.
      var drawn = new List<Transform> ();
      foreach (var smr in p.GetComponentsInChildren<SkinnedMeshRenderer> (false))
        {
        // The Contains check keeps a bone shared by several renderers only once, so drawn.Count
        // counts distinct transforms.
        if (!smr.enabled || smr.bones == null)
          continue;
        foreach (var b in smr.bones)
          if (b != null && b.name == n && !drawn.Contains (b))
            drawn.Add (b);
        }
      var named = p.GetComponentsInChildren<Transform> (true)
        .Where (t => t.name == n).ToList ();
      if (log)
        {
        string dup = "";
        // Flags a first name match in hierarchy order that differs from the first drawn bone; for
        // example, bones 0.012 m apart print "12 mm".
        if (drawn.Count > 0 && named.Count > 0 && named [0] != drawn [0])
          dup = "; FIRST NAME MATCH IS NOT THE DRAWN ONE, apart "
            + (((named [0].position - drawn [0].position).magnitude)
              * 1000f).ToString ("F0") + " mm";
        res.Add ("  bone " + n + ": " + drawn.Count + " drawn (skinned), "
          + named.Count + " by name" + dup);
        }
      if (drawn.Count > 0)
        return drawn [0];
      return named.Count > 0 ? named [0] : null;
      }

    // Fist cavity, knuckle axis and the drawn grip with its axis, in world
    // space. false if the grip or a finger bone is missing.
    static bool Measure (Player p, bool log, List<string> res,
      out Vector3 cav, out Vector3 fa, out Vector3 grip, out Vector3 gdir,
      out string why)
      {
      // Out parameters must be set before either early return.
      gdir = grip = fa = cav = Vector3.zero;
      why = null;
      // The right-hand socket stands in for the wrist point of the cavity estimate.
      Transform wrist = p.m_visEquipment.m_rightHand;
      if (!FefSwordHoldLive.GripAxis (p, out grip, out gdir))
        { why = "no held longsword grip"; return false; }
      var pts = new List<Vector3> ();
      var tips = new List<Vector3> ();
      // Uses only the four fingers; the thumb is left out. Segment 1 goes into tips and segments 2
      // and 3 into pts, and only the Index1 lookup is logged.
      foreach (string f in new[] { "Index", "Middle", "Ring", "Pinky" })
        {
        Transform bb = Bone (p, "RightHand" + f + "1", res,
          log && f == "Index");
        Transform b2 = Bone (p, "RightHand" + f + "2", res, false);
        Transform b3 = Bone (p, "RightHand" + f + "3", res, false);
        if (bb == null || b2 == null || b3 == null)
          { why = "finger bones missing"; return false; }
        tips.Add (bb.position);
        pts.Add (b2.position);
        pts.Add (b3.position);
        }
      // For a worked example on one axis, take cen = 80 mm, tipc = 60 mm and wrist = 0 mm. Then
      // mid = 30 mm and cav = (80 + 30) / 2 = 55 mm.
      Vector3 cen = Vector3.zero;
      foreach (Vector3 q in pts)
        cen += q;
      cen /= pts.Count;
      Vector3 tipc = Vector3.zero;
      foreach (Vector3 q in tips)
        tipc += q;
      tipc /= tips.Count;
      Vector3 mid = (tipc + wrist.position) * 0.5f;
      cav = (cen + mid) * 0.5f;
      // Axis across the knuckles, from the index to the little finger.
      var nmed = tips [3] - tips [0];
      fa = nmed.normalized;
      return true;
      }

    /// <summary>
    /// Builds one log row holding the frame count, GripHinge, RightHeldFrame (-9 without a body
    /// component) and the socket's local position. It adds cavity and grip in the socket parent's
    /// frame, five finger bones' local angles with instance IDs, and the animator's layer 0 state.
    /// Instance IDs show whether the same transform is found each frame.
    /// </summary>
    static string FrameLine (Player p, string label)
      {
      Transform sock = p.m_visEquipment.m_rightHand;
      var pfb = p.GetComponent<FefRaceModelBody> ();
      var res = new List<string> ();
      Vector3 cav, fa, grip, gdir;
      string why;
      bool ok = Measure (p, false, res, out cav, out fa, out grip, out gdir,
        out why);
      var sb = new StringBuilder ();
      sb.Append ("  " + label + " f" + Time.frameCount + " hinge "
        + RaceModel.GripHinge + " heldFrame "
        + (pfb != null ? pfb.RightHeldFrame : -9)
        + " sockLocal mm " + V (sock.localPosition * 1000f));
      if (ok)
        {
        // Uses only the parent's rotation and position, not its scale, so the result stays in
        // world millimetres along the parent's axes.
        Func<Vector3, Vector3> R = (w) => Quaternion.Inverse (sock.parent.rotation)
          * (w - sock.parent.position) * 1000f;
        sb.Append (" cavity(wrist) " + V (R (cav)) + " grip(wrist) "
          + V (R (grip)) + " diff " + (R (cav) - R (grip)).magnitude.ToString ("F0"));
        }
      else
        sb.Append (" measure failed: " + why);
      foreach (string fb in new[] { "RightHandIndex1", "RightHandIndex2",
        "RightHandMiddle2", "RightHandPinky2", "RightHandThumb2" })
        {
        Transform tt = Bone (p, fb, res, false);
        sb.Append (" | " + fb.Replace ("RightHand", "") + " "
          + (tt != null ? V (tt.localEulerAngles) + " #"
            + tt.GetInstanceID () : "none"));
        }
      Animator anim = p.GetComponentInChildren<Animator> ();
      if (anim != null)
        sb.Append (" | animLayer0 "
          + anim.GetCurrentAnimatorStateInfo (0).shortNameHash
          + " t" + anim.GetCurrentAnimatorStateInfo (0)
            .normalizedTime.ToString ("F2", CultureInfo.InvariantCulture));
      return sb.ToString ();
      }

    /// <summary>
    /// Writes header rows, then 20 frames of paired rows. If a second argument is given, it runs
    /// the holdshot command with it, bracketed by one row before and one after.
    /// </summary>
    public static IEnumerator Frames (string[] a, Player p, List<string> res)
      {
      var pfb = p.GetComponent<FefRaceModelBody> ();
      res.Add ("holdframes " + (pfb != null ? pfb.Prefab : "no body")
        + " (socket parent " + p.m_visEquipment.m_rightHand.parent.name
        + ", right hand socket " + p.m_visEquipment.m_rightHand.name + ")");
      string pk = pfb != null ? pfb.Prefab : null;
      Vector3 hr;
      // Puts the HoldOffsets row, whether an override exists and what HoldOffsetFor actually
      // returns side by side, together with LastFit.
      res.Add ("  holdcause key " + pk + " row "
        + (pk != null && RaceModel.HoldOffsets.TryGetValue (pk, out hr)
          ? "FOUND " + RaceModel.HoldOffsets [pk].ToString ("F1") : "none")
        + " override " + (pk != null && RaceModel.HoldOverride.ContainsKey (pk))
        + " lookup " + (pk != null ? RaceModel.HoldOffsetFor (pk).ToString ("F1") : "-")
        + " lastFit " + RaceModel.LastFit);
      Transform[] all = p.GetComponentsInChildren<Transform> (true);
      // The counts reveal duplicate hand rigs under the player.
      res.Add ("  RightHandIndex2 objects by name: "
        + all.Count (t => t.name == "RightHandIndex2") + ", LeftHandIndex2: "
        + all.Count (t => t.name == "LeftHandIndex2") + ", skinned renderers active "
        + p.GetComponentsInChildren<SkinnedMeshRenderer> (false)
          .Count (s => s.enabled));
      for (int i = 0; i < 20; i++)
        {
        // sampled in Update and again at the end of the frame.
        res.Add (FrameLine (p, "upd " + i));
        // After the end-of-frame sample, yield null resumes in the next frame's update, so each
        // index covers one frame.
        yield return new WaitForEndOfFrame ();
        res.Add (FrameLine (p, "eof " + i));
        yield return null;
        }
      if (a.Length > 1)
        {
        res.Add (FrameLine (p, "before holdshot"));
        // Yielding the nested enumerator makes this coroutine wait until holdshot finishes.
        yield return FefSwordHoldLive.Cmd (new[] { "holdshot", a [1] }, p, res);
        res.Add (FrameLine (p, "after holdshot"));
        }
      res.Add ("ok holdframes");
      }

    /// <summary>
    /// Picks the enabled renderer with the most vertices; on a tie the first one found is kept.
    /// </summary>
    static void SmrLine (Player p, string label, List<string> res)
      {
      SkinnedMeshRenderer best = null;
      foreach (SkinnedMeshRenderer smr in p.GetComponentsInChildren<SkinnedMeshRenderer> (false))
        if (smr.enabled && smr.sharedMesh != null
          && (best == null || smr.sharedMesh.vertexCount > best.sharedMesh.vertexCount))
          best = smr;
      if (best == null)
        { res.Add ("  smr " + label + ": none"); return; }
      Transform b = Bone (p, "RightHand", res, false);
      Transform c = Bone (p, "RightHandMiddle2", res, false);
      Vector3 gcN, gdN;
      bool triA = FefSwordHoldLive.GripAxis (p, out gcN, out gdN);
      // What the mesh actually draws (BakeMesh) near the middle finger,
      // against the bone and the drawn grip.
      Mesh bm = new Mesh ();
      // Bakes the current skinned pose into a temporary mesh. Its vertices are mapped to world
      // space through the renderer's transform below.
      best.BakeMesh (bm, true);
      Vector3[] bv = bm.vertices;
      Vector3 bsum = Vector3.zero;
      int bn = 0;
      if (c != null)
        foreach (Vector3 q in bv)
          {
          Vector3 w = best.transform.TransformPoint (q);
          // Keeps baked vertices within 60 mm of Middle2, comparing squared lengths. If none
          // qualify, bmean stays zero and the distances print "-".
          if ((w - c.position).sqrMagnitude < 0.06f * 0.06f)
            { bsum += w; bn++; }
          }
      Vector3 bmean = bn > 0 ? bsum / bn : Vector3.zero;
      res.Add ("  smr " + label + " f" + Time.frameCount + " " + best.name
        + " bounds centre " + V (best.bounds.center * 1000f)
        + " size " + V (best.bounds.size * 1000f)
        + " | hand bone " + (b != null ? V (b.position * 1000f) : "none")
        + " | middle2 bone " + (c != null ? V (c.position * 1000f) : "none")
        + " | baked verts near it " + bn
        + " mean " + V (bmean * 1000f)
        + " | bone to baked mean "
        + (c != null && bn > 0 ? ((bmean - c.position).magnitude * 1000f)
          .ToString ("F0") : "-")
        + " mm | grip " + (triA ? V (gcN * 1000f) : "none")
        + " | baked fist to grip "
        + (triA && bn > 0 ? ((bmean - gcN).magnitude * 1000f).ToString ("F0") : "-")
        + " mm | bone to grip " + (triA && c != null
          ? ((c.position - gcN).magnitude * 1000f).ToString ("F0") : "-") + " mm");
      // One mesh is allocated per call, so it must be destroyed here.
      UnityEngine.Object.Destroy (bm);
      }

    /// <summary>
    /// The leading yield null makes each pair of samples start in a fresh frame's update.
    /// </summary>
    public static IEnumerator Smr (Player p, List<string> res)
      {
      // Two samples, one in Update and one at end-of-frame, so a mesh
      // rebuild between them would show as a change.
      for (int i = 0; i < 2; i++)
        {
        yield return null;
        SmrLine (p, "upd", res);
        yield return new WaitForEndOfFrame ();
        SmrLine (p, "eof", res);
        }
      res.Add ("ok holdsmr");
      }

    public static IEnumerator Run (string[] a, Player p, List<string> res)
      {
      bool apply = a.Length > 1 && a [1] == "apply";
      Transform sock = p.m_visEquipment != null ? p.m_visEquipment.m_rightHand : null;
      var pfb = p.GetComponent<FefRaceModelBody> ();
      string pf = pfb != null ? pfb.Prefab : null;
      // The prefab key is required because HoldOverride is indexed by it.
      if (sock == null || pf == null)
        { res.Add ("FAIL holdfist: no race body worn"); yield break; }
      // Waits for end of frame so bones and grip are read after this frame's updates.
      yield return new WaitForEndOfFrame ();
      Vector3 cav, fa, grip, gdir;
      string why;
      if (!Measure (p, true, res, out cav, out fa, out grip, out gdir, out why))
        { res.Add ("FAIL holdfist: " + why); yield break; }
      res.Add ("holdfist " + pf + (apply ? " apply" : "")
        + " (WORLD space, mm; world y up)");
      // Walks up from the active grip marker for at most 12 levels, stopping at the socket. It
      // logs each level's transforms so it shows where an offset or scale enters.
      var gmark = sock.GetComponentsInChildren<MeshRenderer> ()
        .FirstOrDefault (r => r.name == "FefLSB_Grip" && r.gameObject.activeInHierarchy);
      int lvl = 0;
      for (Transform up = gmark != null ? gmark.transform : null;
        up != null && lvl < 12; up = up.parent, lvl++)
        {
        res.Add ("  chain " + up.name
          + " localPos mm " + V (up.localPosition * 1000f)
          + " localEuler " + V (up.localEulerAngles)
          + " localScale " + V (up.localScale)
          + " lossy " + V (up.lossyScale)
          + " world " + V (up.position * 1000f));
        if (up == sock)
          break;
        }
      res.Add ("  socket lossyScale " + V (sock.lossyScale)
        + "; current holdoffset " + RaceModel.HoldOffsetFor (pf).ToString ("F1"));
      res.Add ("  fist cavity " + V (cav * 1000f) + "  fist axis " + V (fa)
        + "  drawn grip " + V (grip * 1000f) + "  grip axis " + V (gdir)
        + "  angle " + Mathf.Min (Vector3.Angle (fa, gdir),
          180f - Vector3.Angle (fa, gdir)).ToString ("F0") + " deg");
      Vector3 dw = (cav - grip) * 1000f;
      res.Add ("  cavity minus grip " + V (dw) + " = " + dw.magnitude.ToString ("F0") + " mm");
      if (!apply)
        { res.Add ("ok holdfist (measure only)"); yield break; }

      // Probe each offset axis by +10 mm to get the response of the drawn
      // grip in the wrist frame, then step the offset with its inverse.
      Vector3 o0 = RaceModel.HoldOffsetFor (pf);
      Func<Vector3, Vector3> R = (w) => Quaternion.Inverse (sock.parent.rotation)
        * (w - sock.parent.position) * 1000f;
      Vector3 g0 = R (grip);
      var cols = new Vector3[3];
      for (int k = 0; k < 3; k++)
        {
        Vector3 q = o0;
        // The Vector3 indexer takes 0 to 2 for x, y and z.
        q [k] += 10f;
        RaceModel.HoldOverride [pf] = q;
        pfb.RefitSockets ();
        // The wait plus end of frame lets the refitted socket appear in the drawn pose before
        // measuring.
        yield return new WaitForSeconds (0.3f);
        yield return new WaitForEndOfFrame ();
        Vector3 c1, f1, g1, d1;
        string why1;
        if (!Measure (p, false, res, out c1, out f1, out g1, out d1, out why1))
          { res.Add ("FAIL holdfist probe: " + why1); yield break; }
        // Gives the grip motion per unit of offset. For example, a move of (0, 8, -6) for +10
        // gives the column (0, 0.8, -0.6) with gain 1.00.
        cols [k] = (R (g1) - g0) / 10f;
        res.Add ("  probe axis " + "xyz" [k]
          + " +10 mm: drawn grip moved " + V (R (g1) - g0)
          + " mm in the wrist frame (|gain| "
          + cols [k].magnitude.ToString ("F2", CultureInfo.InvariantCulture) + ")");
        }
      // With responses as columns, M times an offset change approximates the grip change in the
      // wrist frame; w stays 0.
      var M = Matrix4x4.identity;
      for (int k = 0; k < 3; k++)
        M.SetColumn (k, new Vector4 (cols [k].x, cols [k].y, cols [k].z, 0f));
      float det = M.determinant;
      res.Add ("  response matrix det " + det.ToString ("F3",
        CultureInfo.InvariantCulture));
      // The offset is restored before failing so the probes do not leave a shifted override
      // behind.
      if (Mathf.Abs (det) < 0.0001f)
        {
        RaceModel.HoldOverride [pf] = o0;
        pfb.RefitSockets ();
        res.Add ("FAIL holdfist: the grip does not respond independently on "
          + "the three axes");
        yield break;
        }
      var Minv = M.inverse;

      // Up to four passes apply cur and measure the error, keeping the best offset. A pass that is
      // no better halves the next step; the loop stops under 3 mm or after pass 4. Pass 1 always
      // records o0 as best.
      Vector3 cur = o0;
      Vector3 best = o0;
      float bestErr = 1e9f;
      Vector3 dBest = Vector3.zero;
      float shrink = 1f;
      for (int it = 1; it <= 4; it++)
        {
        RaceModel.HoldOverride [pf] = cur;
        pfb.RefitSockets ();
        yield return new WaitForSeconds (0.3f);
        yield return new WaitForEndOfFrame ();
        Vector3 cx, fx, gx, dx;
        string whyx;
        if (!Measure (p, false, res, out cx, out fx, out gx, out dx, out whyx))
          { res.Add ("FAIL holdfist pass: " + whyx); yield break; }
        // The error runs from grip to cavity, so moving the grip by e would close the gap.
        Vector3 e = R (cx) - R (gx);
        float em = e.magnitude;
        res.Add ("  pass " + it + ": offset " + Inv (cur)
          + " -> world difference " + V (e) + " = "
          + em.ToString ("F1", CultureInfo.InvariantCulture) + " mm");
        if (em < bestErr)
          { bestErr = em; best = cur; dBest = e; }
        else
          shrink *= 0.5f;
        if (em < 3f || it == 4)
          break;
        // Steps from the best offset, not from the last tried one. For example, dBest (12, 0, 0)
        // with an identity Minv and shrink 0.5 gives (6, 0, 0).
        Vector3 dstep = Minv.MultiplyVector (dBest) * shrink;
        // A step of length 100 is scaled by 0.6 to length 60.
        if (dstep.magnitude > 60f)        // one pass: never a lunge
          dstep *= 60f / dstep.magnitude;
        cur = best + dstep;
        }
      // best may still be o0 if no pass improved on it; bestErr was measured at this offset.
      RaceModel.HoldOverride [pf] = best;
      pfb.RefitSockets ();
      yield return new WaitForSeconds (0.3f);
      yield return new WaitForEndOfFrame ();
      res.Add ("ok holdfist apply: final holdoffset " + Inv (best)
        + " (remaining world difference "
        + bestErr.ToString ("F1", CultureInfo.InvariantCulture) + " mm)");
      }
    }
  }
