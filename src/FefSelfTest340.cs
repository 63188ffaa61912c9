/*
 * Photographs every creature id named in the filter from fixed angles and saves the shots as JPEG
 * files in a creatureaudit folder under the BepInEx root. The work runs as a chain of yielded
 * steps for each id: spawn the creature inert on a cleared spot in daylight, take the still shots
 * and check fiend bodies, drive a short walk with the nested Walker, start an attack, take the
 * attack shot, then remove it. Locals declared inside the loop (go, c, centre, fwd, right, size)
 * are written by earlier step lambdas and read by later ones, so the steps only work in the order
 * they are yielded. Grass is hidden for the whole run and turned back on after the last id only if
 * it was on at the start.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
namespace FairyRace
{
    public static class FefSelfTest340
    {
        static string Dir
        {
            get { return Path.Combine(Path.Combine(BepInEx.Paths.BepInExRootPath, "fef-photos"), "creatureaudit"); }
        }

        [FefScope("creatureaudit", "v340", Doc = "creature audit photos (photo slot): front, 3/4, side, head, walk and attack frame of each creature id in the filter (a+b+c)")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            var self = new
            {
                player = player,
                Log = Log
            };

            System.IO.Directory.CreateDirectory(Dir);
            // A null filter counts as empty; tokens are split on '+', trimmed and blanks dropped,
            // so " Wolf + +Troll" gives [Wolf, Troll], and an empty result falls back to a single
            // default id.
            var ids = (filter ?? "").Split('+').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
            if (ids.Count == 0) ids.Add("Hippogriff");
            player.SetGodMode(true);

            // Grass is switched off so it does not cover feet and low bodies in the shots; its
            // earlier state is kept for the restore at the end.
            var grass = ClutterSystem.instance != null ? ClutterSystem.instance.m_grassRoot : null;
            var grassWasOn = grass != null && grass.activeSelf;
            if (grass != null) grass.SetActive(false);

            foreach (var id in ids)
            {
                var cid = id;
                GameObject go = null;
                // These start as defaults and are filled in by the spawn and static-view steps,
                // then shared by the later step lambdas of the same id.
                Vector3 centre = Vector3.zero, fwd = Vector3.forward, right = Vector3.right;
                float size = 3f;
                Character c = null;
                // The bestiary id is matched without regard to case, so the filter can be typed in
                // any case.
                Func<FefMonsterDef, bool> matches = d => string.Equals(d.Id, cid, StringComparison.OrdinalIgnoreCase);
                yield return Step("v340 " + cid + ": spawn", () =>
                {
                    var def = FefBestiaryData.All.FirstOrDefault(matches);
                    // The prefab is looked up in the scene registry first and then in Jotunn's
                    // PrefabManager; an unknown id and a missing prefab both end in the same "no
                    // prefab" error.
                    var prefab = def != null && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(def.PrefabName) : null;
                    if (prefab == null && def != null)
                        prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab(def.PrefabName);
                    if (prefab == null) throw new Exception("no prefab for " + cid);
                    // full daylight in the scene, pinned so it holds
                    if (EnvMan.instance != null)
                    {
                        EnvMan.instance.m_debugTimeOfDay = true;
                        EnvMan.instance.m_debugTime = 0.5f;
                        EnvMan.instance.SetForceEnvironment("Clear");
                    }
                    var spot = FefSelfTest186.ClearSpot(self.player, 9f, self.Log) + Vector3.up * 0.2f;
                    var stale = 0;
                    // Every non-player character within 30 m of the spot is destroyed so that no
                    // other creature gets into the frame. The loop runs over a ToList copy because
                    // it destroys as it goes. Networked objects go through ZNetScene, and the rest
                    // go through plain Object.Destroy.
                    foreach (var o in Character.GetAllCharacters().ToList())
                    {
                        if (o == null || o.IsPlayer()) continue;
                        if (Vector3.Distance(o.transform.position, spot) >= 30f) continue;
                        var zn = o.GetComponent<ZNetView>();
                        if (zn != null && zn.IsValid() && ZNetScene.instance != null)
                            ZNetScene.instance.Destroy(o.gameObject);
                        else
                            UnityEngine.Object.Destroy(o.gameObject);
                        stale++;
                    }
                    if (stale > 0) self.Log("  cleared " + stale + " creature(s) from the photo spot");
                    // The axes are built from the flat direction to the player. For example, if
                    // the player is along +x, then right = (1,0,0) and fwd = Cross(up, right) =
                    // (0,0,-1). The creature faces fwd and the player is parked at right*6 +
                    // fwd*4, looking back along -right.
                    var toward = self.player.transform.position - spot; toward.y = 0f;
                    var n = toward.sqrMagnitude > 0.01f ? toward.normalized : Vector3.forward;
                    fwd = Vector3.Cross(Vector3.up, n);
                    right = n;
                    go = UnityEngine.Object.Instantiate(prefab, spot, Quaternion.LookRotation(fwd, Vector3.up));
                    FefSelfTest186.Inert(go);
                    c = go.GetComponent<Character>();
                    self.player.transform.position = spot + right * 6f + fwd * 4f;
                    self.player.transform.rotation = Quaternion.LookRotation(-right, Vector3.up);
                }, 2f);

                // Each shot is taken from dir scaled to dist, aimed at the point 'at', with the
                // given field of view and at 1024 pixels, and is saved as "<id>_<view>.jpg".
                Action<string, Vector3, float, Vector3, float> shoot = (view, dir, dist, at, fov) =>
                {
                    FefShotView.Photo(cid + "_" + view + ".jpg", at, dir.normalized * dist, go, fov, 1024, Dir, dist < 5f);
                };
                yield return Step("v340 " + cid + ": static views", () =>
                {
                    if (go == null) throw new Exception(cid + " is gone before its photos");
                    var box = FefSelfTest186.BodyBox(go);
                    centre = box.center;
                    // The framing distance follows the body-box diagonal, with a floor of 1.8. A
                    // box of 1×2×2 has a diagonal of 3, so the front, 3/4 and side shots stand 5.1
                    // away.
                    size = Mathf.Max(1.8f, box.size.magnitude);
                    self.Log("  " + cid + " body box " + box.size.ToString("0.00") + " centre " + centre.ToString("0.0"));
                    var far = size * 1.7f;
                    shoot("front", fwd, far, centre, 38f);
                    shoot("q34", fwd + right, far, centre, 38f);
                    shoot("side", right, far, centre, 38f);
                    // Without a Character the eye point is estimated at 0.3 of the size above the
                    // box centre; the head shot uses a closer distance of at least 1.6.
                    var eye = c != null ? c.GetEyePoint() : centre + Vector3.up * size * 0.3f;
                    shoot("head", fwd + right * 0.5f + Vector3.up * 0.15f, Mathf.Max(1.6f, size * 0.55f), eye, 35f);
                    var fiend = go.GetComponent<FefFiendLook>();
                    if (fiend != null)
                    {
                        var look = FefFiendBody.Get(fiend.Id);
                        if (look == null) throw new Exception(cid + ": no fiend look for " + fiend.Id);
                        // A fiend must have at least three MeshRenderers under its RaceLookParts
                        // child, counting inactive ones.
                        var parts = go.transform.Find("RaceLookParts");
                        var partCount = parts != null ? parts.GetComponentsInChildren<MeshRenderer>(true).Length : 0;
                        if (partCount < 3) throw new Exception(cid + ": only " + partCount + " race-look parts (" + FefFiendBody.RaceOf(fiend.Id) + ")");
                        // The scale is checked against the look height over 1.85. A height of 3.7
                        // wants a scale of 2.0 and accepts any y-scale from 1.5 to 3.2.
                        var wantScale = look.Height / 1.85f;
                        var got = go.transform.localScale.y;
                        if (got < wantScale * 0.75f || got > wantScale * 1.6f)
                            throw new Exception(cid + ": scale " + got.ToString("0.00") + ", look wants " + wantScale.ToString("0.00"));
                        var humanoid = go.GetComponent<Humanoid>();
                        // Damage is read from the first default item if there is one, otherwise
                        // from the unarmed weapon, otherwise it is 0, and a fiend with 0 fails.
                        var hit = humanoid == null ? 0f
                            : humanoid.m_defaultItems != null && humanoid.m_defaultItems.Length > 0 && humanoid.m_defaultItems[0] != null
                                ? humanoid.m_defaultItems[0].GetComponent<ItemDrop>().m_itemData.m_shared.m_damages.GetTotalDamage()
                                : humanoid.m_unarmedWeapon != null ? humanoid.m_unarmedWeapon.m_itemData.m_shared.m_damages.GetTotalDamage() : 0f;
                        if (hit <= 0f) throw new Exception(cid + ": no hit on its claws or weapon");
                        string old;
                        self.Log("  " + cid + " fiend: " + partCount + " parts, scale " + got.ToString("0.00") + " (look " + wantScale.ToString("0.00") + "), hit " + hit.ToString("0") + ", old base " + (FefFiendBody.OldBase.TryGetValue(fiend.Id, out old) ? old : "?"));
                    }
                }, 1f);
                yield return Step("v340 " + cid + ": walk frame", () =>
                {
                    // A creature without a Character gets no Walker, so its walk shot shows it
                    // standing.
                    if (c == null) return;
                    var walker = go.AddComponent<Walker>();
                    walker.C = c;
                    walker.Dir = fwd;
                }, 1.2f);
                // The walk photo is taken while the Walker is still driving the creature, and only
                // then is the Walker removed so the attack starts from a walking pose.
                yield return Step("v340 " + cid + ": walk photo and attack start", () =>
                {
                    if (go == null) return;
                    var ch = go.GetComponent<Character>();
                    var centrePoint = ch != null ? ch.GetCenterPoint() : centre;
                    shoot("walk", right + fwd * 0.4f, size * 1.7f, centrePoint, 38f);
                    var walker = go.GetComponent<Walker>();
                    if (walker != null) UnityEngine.Object.Destroy(walker);
                    // Exceptions from StartAttack are only logged, so one creature that cannot
                    // attack still gets its attack shot and the run moves on.
                    try
                    {
                        var h = go.GetComponent<Humanoid>();
                        if (h != null)
                            h.StartAttack(self.player, false);
                    }
                    catch (Exception e)
                    {
                        self.Log("  attack: " + e.Message);
                    }
                }, 0.35f);
                yield return Step("v340 " + cid + ": attack photo, clean up", () =>
                {
                    if (go == null) return;
                    var ch = go.GetComponent<Character>();
                    var centrePoint = ch != null ? ch.GetCenterPoint() : centre;
                    shoot("attack", right + fwd * 0.4f, size * 1.7f, centrePoint, 38f);
                    self.Log("  " + cid + " photos -> " + Dir);
                }, 0.3f);
                yield return Step("v340 " + cid + ": remove", () =>
                {
                    if (go != null) UnityEngine.Object.Destroy(go);
                }, 0.2f);
            }
            if (grass != null && grassWasOn) grass.SetActive(true);
        }

        /// <summary>
        /// Each frame it feeds the stored direction to the character as a walking (not running)
        /// move, so the creature keeps walking until the component is destroyed.
        /// </summary>
        private class Walker : MonoBehaviour
        {
            public Character C;
            public Vector3 Dir;
            void Update()
            {
                if (C != null) { C.SetMoveDir(Dir); C.SetRun(false); }
            }
        }
    }
}
