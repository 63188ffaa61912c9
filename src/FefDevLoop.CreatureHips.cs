/*
 * Two coroutine console commands that report only by adding lines to res, where any FAIL line ends
 * the command. CreatureHipsCmd takes the last spawned creature, stops its AI and can take off the
 * race body, then waits for it to settle on the floor. After that it samples the pose at the end
 * of every frame for a set time. It writes one CSV row per frame, keeps per-clip tallies in
 * dictionaries keyed by the clip string, and takes photos at set points of "Standing Up"; it adds
 * summary lines after the loop ends. RigDumpCmd copies a prefab's Animator object under an
 * inactive holder and removes its scripts before anything runs. It passes the copy to Write and
 * then destroys the holder.
 */
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace FairyRace;

/// <summary>
/// Console dev loop for tuning the fitted creature body on a spawned copy.
///
///   chips &lt;tag&gt; [seconds] [base]  watch the copy's clips for a while and log the hips over the floor, how far the feet and
///                                   hands go below it, per clip; shoots the crouch sequence and writes a CSV
///   rigdump &lt;prefab&gt; [dir] [frames] dump a stripped copy of a prefab's rig
/// </summary>
public static partial class FefDevLoop
{
    /// <summary>
    /// Arguments: a[1] is the tag that names the photos and the CSV, a[2] is the watch time (40 s
    /// when not given), and a[3] set to "base" measures without the race body.
    /// </summary>
    private static IEnumerator CreatureHipsCmd(string[] a, List<string> res)
    {
        var ic = CultureInfo.InvariantCulture;
        var go = LastSpawn;
        if (a.Length < 2 || go == null) { res.Add("FAIL chips <tag> [seconds] (spawn a creature first)"); yield break; }
        string tag = a[1];
        float secs = a.Length > 2 ? F(a[2], 40f) : 40f;
        var an = go.GetComponentInChildren<Animator>(true);
        var hips = HipsOf(go); var ch = go.GetComponent<Character>();
        if (an == null || hips == null || ch == null) { res.Add("FAIL chips: no Animator/Hips/Character"); yield break; }
        foreach (var z in go.GetComponents<BaseAI>()) z.enabled = false;  // the creature stands still: the clip is what we look at
        // Set before the settle wait; when no stage is on it stays NaN, and floor below falls back
        // to the creature's own height.
        SoleFloorY = StageOn ? StagePos.y : float.NaN;
        if (a.Length > 3 && a[3] == "base")
        {
            // take the race body off, let a few frames pass, then measure the base model
            var pc = go.GetComponent<FefRaceModelBody>();
            if (pc != null) pc.RaceOverride = null;
            for (int i = 0; i < 4; i++) yield return null;
            an.cullingMode = AnimatorCullingMode.AlwaysAnimate;   // drawn every frame, skinned mesh or not
        }
        // wait up to 6 s for the copy to stand on the ground and stop moving
        {
            float g0 = Time.realtimeSinceStartup;
            // Ends once the creature is on the ground and slower than 0.1, once 6 s have passed,
            // or once the object is gone, whichever comes first.
            while (go != null && Time.realtimeSinceStartup - g0 < 6f
                && (!ch.IsOnGround() || ch.GetVelocity().magnitude >= 0.1f)) yield return null;
        }
        // With a stage at y 30.0, floor is 30.0 whatever the creature's height; without a stage it
        // is the creature's y after settling.
        float floor = float.IsNaN(SoleFloorY) ? go.transform.position.y : SoleFloorY;
        var body = go.GetComponent<FefRaceModelBody>();
        // Checked after the base option, so "base" gives false here and the hand columns are
        // written as zeros.
        bool race = body != null && body.RaceOverride != null;
        // the prefab's own hips, for comparison; the copy is ITS prefab, so the name matches
        var pfab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(go.name.Replace("(Clone)", "")) : null;
        var baseBone = pfab != null ? pfab.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "Hips") : null;
        res.Add("rest: live hips local " + hips.localPosition.ToString("F4") + " parent " + (hips.parent != null ? hips.parent.name : "-")
            + ", prefab base hips local " + (baseBone != null ? baseBone.localPosition.ToString("F4") : "n/a")
            + ", root scale " + go.transform.lossyScale.x.ToString("0.000", ic) + "; "
            + (race ? body.HipsInfo() : "race body off (base model)"));
        // The 20 columns must stay in the same order as the fields appended for each frame below.
        var csv = new List<string> { "t,state,clip,next,nt,hipsLocalX,hipsLocalY,hipsLocalZ,hipsOverFloorCm,leftCm,rightCm,lowCm,handBeforeL,handBeforeR,handAfterL,handAfterR,elbowAddL,elbowAddR,shoulderAddL,shoulderAddR" };
        // Each flag lets photo step i fire only once; shotAt holds the normalized-time points in
        // "Standing Up" that trigger them.
        var shot = new bool[4]; float[] shotAt = { 0.20f, 0.40f, 0.55f, 0.70f };
        var photos = new List<string>();
        float t0 = Time.realtimeSinceStartup; int fr = 0;
        float allMin = 9999f;
        // Keys are the full clip string, so a blend "A:0.6+B:0.4" is its own key apart from "A",
        // and each weight mix counts separately.
        var clipN = new Dictionary<string, int>(); var clipLow = new Dictionary<string, float>(); var clipLowMin = new Dictionary<string, float>();
        var clipHip = new Dictionary<string, List<float>>(); var clipHipLocal = new Dictionary<string, List<float>>();
        var clipHB = new Dictionary<string, float>(); var clipHA = new Dictionary<string, float>(); var clipE = new Dictionary<string, float>(); var clipS = new Dictionary<string, float>();
        var lows = new List<float>(); var hipsCm = new List<float>(); var hipsLocY = new List<float>(); var clipSeq = new List<string>();
        while (Time.realtimeSinceStartup - t0 < secs)
        {
            // Sampling after the frame is drawn gives the pose as it was actually shown, after
            // animation and late updates.
            yield return new WaitForEndOfFrame();
            if (go == null) { res.Add("FAIL chips: creature destroyed after " + fr + " frames"); yield break; }
            // Health is refilled whenever it drops more than 0.5 below max, so the copy survives
            // the watch.
            var he = go.GetComponent<Humanoid>(); if (he != null && he.GetHealth() < he.GetMaxHealth() - 0.5f) he.SetHealth(he.GetMaxHealth());
            // r is the lower foot, l the whole body; the base model has no foot split, so both are its lowest vertex
            float l1 = 0, r1 = 0, r, l;
            if (race)
            {
                // The call with true gives the two values written as leftCm/rightCm and summed up
                // as the lower foot; the call with false gives the whole-body pair whose minimum
                // is l.
                if (!CreatureSoles(go, out l1, out r1, out _, true)) { res.Add("FAIL chips: no race body drawn"); yield break; }
                r = Mathf.Min(l1, r1);
                CreatureSoles(go, out float wl, out float wr, out _, false);
                l = Mathf.Min(wl, wr);
            }
            else { r = BaseLowestCm(go, floor); l1 = r1 = r; l = r; }
            allMin = Mathf.Min(allMin, l);
            var s = an.GetCurrentAnimatorStateInfo(0);
            // what the state is doing right now: the clip's name plus its weight, joined with + when two are at once
            var cl = an.GetCurrentAnimatorClipInfo(0);
            // One clip gives "A"; two at once give "A:0.7+B:0.3", which weights each name to one
            // decimal.
            string now = cl.Length != 0 ? string.Join("+", cl.Select(c => c.clip.name + (cl.Length > 1 ? ":" + c.weight.ToString("0.0", ic) : "")).ToArray()) : "none";
            string next = an.IsInTransition(0) ? string.Join("+", an.GetNextAnimatorClipInfo(0).Select(c => c.clip.name).ToArray()) : "";
            // Hips at y 30.85 over a floor at 30.00 gives 85.0 cm.
            float oy = (hips.position.y - floor) * 100;
            var hl = hips.localPosition;
            // The state is written as its hash, not a name; normalizedTime % 1 keeps the loop
            // fraction, so 2.35 becomes 0.350.
            csv.Add((Time.realtimeSinceStartup - t0).ToString("0.000", ic) + "," + s.shortNameHash + "," + now + "," + next + "," + (s.normalizedTime % 1).ToString("0.000", ic) + ","
                + hl.x.ToString("0.0000", ic) + "," + hl.y.ToString("0.0000", ic) + "," + hl.z.ToString("0.0000", ic)
                + "," + oy.ToString("0.0", ic) + "," + l1.ToString("0.0", ic) + "," + r1.ToString("0.0", ic) + "," + r.ToString("0.0", ic)
                + "," + (race ? body.HandBefore[0] : 0f).ToString("0.0", ic) + "," + (race ? body.HandBefore[1] : 0f).ToString("0.0", ic)
                + "," + (race ? body.HandAfter[0] : 0f).ToString("0.0", ic) + "," + (race ? body.HandAfter[1] : 0f).ToString("0.0", ic)
                + "," + (race ? body.HandElbowAdd[0].ToString("0", ic) : "0") + "," + (race ? body.HandElbowAdd[1].ToString("0", ic) : "0")
                + "," + (race ? body.HandShoulderAdd[0].ToString("0", ic) : "0") + "," + (race ? body.HandShoulderAdd[1].ToString("0", ic) : "0"));
            // Per-clip maxima of the body's hand readings, used for the "hands clip" lines after
            // the loop.
            if (race) {
                if (!clipHB.ContainsKey(now)) { clipHB[now] = 0; clipHA[now] = 0; clipE[now] = 0; clipS[now] = 0; }
                clipHB[now] = Mathf.Max(clipHB[now], body.HandBeforeMax); clipHA[now] = Mathf.Max(clipHA[now], body.HandAfterMax);
                clipE[now] = Mathf.Max(clipE[now], Mathf.Max(body.HandElbowAdd[0], body.HandElbowAdd[1])); clipS[now] = Mathf.Max(clipS[now], Mathf.Max(body.HandShoulderAdd[0], body.HandShoulderAdd[1]));
            }
            // First sight of a clip key: counters start at 0, and the foot minimum starts at 9999
            // so any real depth replaces it.
            if (!clipN.ContainsKey(now)) { clipN[now] = 0; clipLow[now] = 0; clipLowMin[now] = 9999f; clipHip[now] = new List<float>(); clipHipLocal[now] = new List<float>(); }
            clipN[now]++; clipLowMin[now] = Mathf.Min(clipLowMin[now], r);
            clipHip[now].Add(oy); clipHipLocal[now].Add(hl.y);
            // Counts frames with the lower foot more than 10 cm below the floor; it is kept as a
            // float and cast to int when printed.
            if (r < -10) clipLow[now]++;
            lows.Add(r); hipsCm.Add(oy); hipsLocY.Add(hl.y);
            // Adds an entry only when the clip string changes, so A, A, B, A is stored as A > B >
            // A.
            if (clipSeq.Count == 0 || clipSeq[clipSeq.Count - 1] != now) clipSeq.Add(now);
            fr++;
            float nt = s.normalizedTime % 1f;
            for (int i = 0; i < 4; i++)
            {
                // Step i fires on the first "Standing Up" frame at or past shotAt[i]; a frame that
                // jumps past several points fires them all at once. The flags are never reset, so
                // only the first pass through the clip is photographed.
                if (shot[i] || now != "Standing Up" || nt < shotAt[i]) continue;
                shot[i] = true;
                // Distances grow with the creature's scale, but never drop below 0.3 times the
                // base distance for very small creatures.
                float sc = Mathf.Max(0.3f, go.transform.lossyScale.x);
                var right = go.transform.right; var fwd = go.transform.forward;
                string[] nm = { "side", "front", "q34", "feet" };
                for (int d = 0; d < 4; d++)
                {
                    var cam = new Vector3(); var look = new Vector3(); float fov = 34;
                    // The feet view aims low (0.18 × scale) from the side at 1.9 × scale. The
                    // other three views aim at 0.55 × scale from 3.2 × scale, to the right, ahead
                    // or on the diagonal.
                    if (d == 3) { look = go.transform.position + Vector3.up * 0.18f * sc; cam = look + right * 1.9f * sc + Vector3.up * 0.05f; fov = ItemShotFov; }
                    else { look = go.transform.position + Vector3.up * 0.55f * sc;
                        var dir = d == 0 ? right * 3.2f : d == 1 ? fwd * 3.2f : (right + fwd).normalized * 3.2f;
                        cam = look + dir * sc + Vector3.up * 0.10f; }
                    FefSelfTest180.Shot(tag + "_crouch" + i + "_" + nm[d] + ".jpg", cam, look, fov, PhotoPx, PhotoDir);
                    // Only the side view adds a line; its wildcard path covers every photo of that
                    // step and is followed by the depths at that moment.
                    if (d == 0) photos.Add(Path.Combine(PhotoDir, tag + "_crouch" + i + "_*.jpg") + " nt " + nt.ToString("0.00", ic)
                        + " whole-body low " + l.ToString("0.0", ic) + " feet low " + r.ToString("0.0", ic)
                        + (race ? " hands below floor before L " + body.HandBefore[0].ToString("0.0", ic) + " R " + body.HandBefore[1].ToString("0.0", ic)
                            + " after L " + body.HandAfter[0].ToString("0.0", ic) + " R " + body.HandAfter[1].ToString("0.0", ic)
                            + " elbow+ L " + body.HandElbowAdd[0].ToString("0", ic) + " R " + body.HandElbowAdd[1].ToString("0", ic)
                            + " shoulder+ L " + body.HandShoulderAdd[0].ToString("0", ic) + " R " + body.HandShoulderAdd[1].ToString("0", ic) : ""));
                }
                // then a close shot of each hand
                for (int h = 0; h < 2; h++)
                {
                    // The bones are looked up by name on each step; if a hand is missing, its
                    // close-up is skipped.
                    var hand = go.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == (h == 0 ? "LeftHand" : "RightHand"));
                    if (hand == null) continue;
                    var pos = hand.position;
                    // The camera sits in front of the hand, to the left for the left hand and
                    // offset by ItemShotFill for the right.
                    var cam = pos + (fwd * 0.9f + right * (h == 0 ? -0.6f : ItemShotFill)) * sc + Vector3.up * 0.06f;
                    FefSelfTest180.Shot(tag + "_crouch" + i + "_hand" + (h == 0 ? "L" : "R") + ".jpg", cam, pos, 32f, PhotoPx, PhotoDir);
                }
            }
        }

        // Upper median: the element at Count/2 of a sorted copy, so [1,2,3,4] gives 3; an empty
        // list gives 0.
        static float Mslh(List<float> v) { var srt = v.OrderBy(x => x).ToList(); return srt.Count != 0 ? srt[srt.Count / 2] : 0; }
        // Standing means the lower foot is above -5 cm and deep means below -10 cm; frames in
        // between count for neither.
        var stand = Enumerable.Range(0, lows.Count).Where(i => lows[i] > -5f).Select(i => hipsCm[i]).ToList();
        var stLoc = Enumerable.Range(0, lows.Count).Where(i => lows[i] > -5f).Select(i => hipsLocY[i]).ToList();
        var deep = Enumerable.Range(0, lows.Count).Where(i => lows[i] < -10f).ToList();
        string outP = Path.Combine(PhotoDir, tag + "_chips.csv");
        // A failed write only adds a note; the summary lines still follow.
        try { File.WriteAllLines(outP, csv.ToArray()); } catch (Exception e) { res.Add("note csv: " + e.Message); }
        res.Add("ok chips " + (race ? "RACE BODY" : "BASE MODEL") + " " + fr + " frames over " + secs.ToString("0", ic) + " s, floor y " + floor.ToString("0.000", ic) + ", whole-body lowest vertex "
            + allMin.ToString("0.0", ic) + " cm, lower foot (feet+toes verts" + (race ? "" : ": base = whole body") + ") " + lows.Min().ToString("0.0", ic) + ".." + lows.Max().ToString("0.0", ic)
            + " cm, frames under -10 cm: " + deep.Count + " (" + (100.0 * deep.Count / Math.Max(1, fr)).ToString("0", ic) + "%)");
        res.Add("standing (lower foot > -5): hips over floor median " + Mslh(stand).ToString("0.0", ic) + " cm, hips local y median " + Mslh(stLoc).ToString("0.0000", ic) + " (" + stand.Count + " frames)");
        if (deep.Count > 0) res.Add("deep frames: hips over floor median " + Mslh(deep.Select(i => hipsCm[i]).ToList()).ToString("0.0", ic) + " cm (min " + deep.Min(i => hipsCm[i]).ToString("0.0", ic) + "), hips local y median " + Mslh(deep.Select(i => hipsLocY[i]).ToList()).ToString("0.0000", ic) + " (min " + deep.Min(i => hipsLocY[i]).ToString("0.0000", ic) + ")");
        // Clips are listed by frame count, most first.
        foreach (var kv in clipN.OrderByDescending(k => k.Value))
            res.Add("clip " + kv.Key + ": " + kv.Value + " frames (" + (100.0 * kv.Value / fr).ToString("0", ic) + "%), lower foot min " + clipLowMin[kv.Key].ToString("0.0", ic)
                + " cm, frames under -10: " + (int)clipLow[kv.Key] + ", hips over floor median " + Mslh(clipHip[kv.Key]).ToString("0.0", ic) + " cm (min " + clipHip[kv.Key].Min().ToString("0.0", ic) + " max " + clipHip[kv.Key].Max().ToString("0.0", ic)
                + "), hips local y median " + Mslh(clipHipLocal[kv.Key]).ToString("0.0000", ic));
        if (race) foreach (var kv in clipHB.Keys)
            res.Add("hands clip " + kv + ": deepest hand below floor before the rule " + clipHB[kv].ToString("0.0", ic) + " cm, after " + clipHA[kv].ToString("0.0", ic)
                + " cm, max elbow added " + clipE[kv].ToString("0", ic) + " deg, max shoulder added " + clipS[kv].ToString("0", ic) + " deg");
        // Caps the sequence at 40 entries to keep the line short.
        res.Add("clip sequence (first 40 changes): " + string.Join(" > ", clipSeq.Take(40).ToArray()));
        // Read again after the watch so it can be compared with the rest line at the top.
        if (race) res.Add("after: " + body.HipsInfo());
        foreach (var p in photos) res.Add("photo " + p);
        res.Add("csv " + outP);
    }

    /// <summary>
    /// Arguments: the prefab name, an output dir ("-" or missing means BepInEx
    /// root/fef-rig-creature/&lt;prefab&gt;), and a frame count.
    /// </summary>
    private static IEnumerator RigDumpCmd(string[] a, List<string> res)
    {
        var ic = CultureInfo.InvariantCulture;
        if (a.Length < 2 || ZNetScene.instance == null) { res.Add("FAIL rigdump <prefab> [dir] [frames]"); yield break; }
        var prefab = ZNetScene.instance.GetPrefab(a[1]);
        if (prefab == null) { res.Add("FAIL no prefab " + a[1]); yield break; }
        string dir = a.Length > 2 && a[2] != "-" ? a[2] : Path.Combine(Path.Combine(Paths.BepInExRootPath, "fef-rig-creature"), prefab.name);
        int frames = 12;
        // A failed parse sets frames to 0, which the clamp below raises to 2; the default is 12
        // and the upper limit 60.
        if (a.Length > 3) int.TryParse(a[3], NumberStyles.Integer, ic, out frames);
        frames = Mathf.Clamp(frames, 2, 60);
        var anim = prefab.GetComponentInChildren<Animator>(true);
        if (anim == null) { res.Add("FAIL " + prefab.name + " has no Animator"); yield break; }
        // an inactive holder far below the world, so the copy's scripts are stripped before any of them wakes
        var holder = new GameObject("fef_rigdump_holder");
        holder.SetActive(false);
        holder.transform.position = new Vector3(0f, -5000f, 0f);
        // Only the Animator's object is copied, not the whole prefab root; its transform is reset
        // so it sits at the holder's origin.
        var copy = Object.Instantiate(anim.gameObject, holder.transform);
        copy.transform.localPosition = Vector3.zero;
        copy.transform.localRotation = Quaternion.identity;
        copy.transform.localScale = Vector3.one;
        // DestroyImmediate removes the scripts at once; a deferred Destroy would leave them in
        // place when the holder is turned on.
        foreach (var mb in copy.GetComponentsInChildren<MonoBehaviour>(true))
            if (mb != null) Object.DestroyImmediate(mb);
        var copyAnim = copy.GetComponent<Animator>();
        // The copy's animator stays off, and the prefab's controller is handed to Write
        // separately.
        if (copyAnim != null) copyAnim.enabled = false;
        holder.SetActive(true);
        string msg;
        // Any exception from Write becomes a FAIL message, so the holder is still destroyed
        // afterwards.
        try { msg = Write(prefab, copy.transform, copyAnim, anim.runtimeAnimatorController, dir, frames, ic); }
        catch (Exception e) { msg = "FAIL " + e.GetType().Name + " " + e.Message; }
        // Destroying the holder also removes the copy under it.
        Object.Destroy(holder);
        res.Add(msg);
        yield break;
    }
}
