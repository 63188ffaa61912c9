/*
 * Developer diagnostics for trophy items, written as a coroutine that appends its report lines to
 * the caller's list. TrophyCmd picks a verb from the arguments. It reads or adjusts the state held
 * in FefTrophyModels, renders icon sprites to PNG through WriteTrophyIcon, and spawns drops to
 * test the player's pickup. For the shot verb it builds a temporary scene of walls, item stands
 * and loose drops, waits for it to settle, measures it and photographs it through
 * FefSelfTest180.Shot before destroying what it made. Waits are yielded, so whatever drives the
 * enumerator must honour Unity yield instructions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace FairyRace
{
    public static partial class FefDevLoop
    {
        // Trophy diagnostics: `info` dumps what the build patched, `rot` re-places the
        // trophies with an extra rotation, `pick` tests picking trophies up, `icon` writes
        // their icons, and `shot` spawns trophy items + item stands in front of the player
        // and photographs them.
        static IEnumerator TrophyCmd(string[] a, List<string> res)
        {
            // Invariant culture keeps the shot measurements dot-separated whatever the machine
            // locale is.
            var ci = System.Globalization.CultureInfo.InvariantCulture;
            // a[1] is the verb and defaults to info; verb arguments start at a[2].
            string verb = a.Length > 1 ? a[1] : "info";
            // The nested enumerator is yielded to whatever drives this coroutine, and this one
            // then ends.
            if (verb == "face") { yield return TrophyFaceCmd(a, res); yield break; }
            if (verb == "info")
            {
                // Lists the ids with an applied model in sorted order so repeated runs diff
                // cleanly.
                res.Add("ok trophy own models " + FefTrophyModels.Applied.Count + ": " + string.Join(", ",
                    FefTrophyModels.Applied.Keys.OrderBy(x => x)));
                if (FefTrophyModels.Failed.Count > 0)
                    res.Add("trophy failed: " + string.Join(", ", FefTrophyModels.Failed));
                res.Add("trophy frame: " + FefTrophyModels.LastFrame);
                foreach (string bl in FefTrophyModels.BaseLog) res.Add("trophy base: " + bl);
                // The cap and the vanilla sizes are printed to three decimals in metres.
                res.Add("trophy cap " + FefTrophyModels.Cap.ToString("F3") + " m; vanilla "
                    + string.Join(", ", FefTrophyModels.VanillaSizes.Select(kv => kv.Key + " " + kv.Value.ToString("F3"))));
                foreach (var s in FefTrophyModels.Sizes.OrderBy(x => x.Key))
                {
                    float raw, sc;
                    // One row per sized id; an id missing from RawSizes, ScaleUsed or BaseOf
                    // prints "-" for that column.
                    res.Add("trophysize " + s.Key + " largest " + s.Value.ToString("F3")
                        + " m raw " + (FefTrophyModels.RawSizes.TryGetValue(s.Key, out raw) ? raw.ToString("F3") : "-")
                        + " scale " + (FefTrophyModels.ScaleUsed.TryGetValue(s.Key, out sc) ? sc.ToString("F3") : "-")
                        + " own " + (FefTrophyModels.Applied.ContainsKey(s.Key) ? "yes" : "no")
                        + " base " + (FefTrophyModels.BaseOf.TryGetValue(s.Key, out string b) ? b : "-"));
                }
                yield break;
            }
            if (verb == "rot" && a.Length >= 5)
            {
                // The Euler angles a[2], a[3] and a[4] are in degrees; placement is redone right
                // away so the new rotation shows without a rebuild.
                FefTrophyModels.Extra = Quaternion.Euler(F(a[2]), F(a[3]), F(a[4]));
                res.Add("ok trophy rot " + FefTrophyModels.Extra.eulerAngles.ToString("F1") + " re-placed "
                    + FefTrophyModels.Replace());
                yield break;
            }
            if (verb == "icon" && a.Length >= 4)
            {
                // "all" expands to every id with an applied model, sorted; a[3] is the tag that
                // prefixes the file names.
                var ids = a[2] == "all" ? FefTrophyModels.Applied.Keys.OrderBy(x => x).ToList() : new List<string> { a[2] };
                foreach (var id in ids) WriteTrophyIcon(id, a[3], res);
                yield break;
            }
            if (verb == "pick" && a.Length >= 3)
            {
                var pl = Player.m_localPlayer;
                if (pl == null || ObjectDB.instance == null) { res.Add("FAIL trophy pick: no player"); yield break; }
                // Comma-separated ids; each is tried as an item prefab name first, then through
                // FefCreatureDrops.TrophyOf.
                foreach (string id in a[2].Split(','))
                {
                    var pf = ObjectDB.instance.GetItemPrefab(id) ?? ObjectDB.instance.GetItemPrefab(FefCreatureDrops.TrophyOf(id));
                    if (pf == null) { res.Add("pick " + id + " no item"); continue; }
                    // Spawns the drop 0.8 m ahead of the player and 0.3 m up, so it lands within
                    // reach.
                    var drop = UnityEngine.Object.Instantiate(pf,
                        pl.transform.position + pl.transform.forward * 0.8f + Vector3.up * 0.3f, Quaternion.identity);
                    // During this wait the game may collect the drop itself, which is why the null
                    // check follows.
                    yield return new WaitForSeconds(ItemShotFill);
                    if (drop == null)
                    {
                        // The game can pick the spawned drop up during the wait; find it
                        // in the inventory before classifying it as destroyed.
                        var gone = pl.GetInventory().GetAllItems().FirstOrDefault(it =>
                            it.m_dropPrefab != null && it.m_dropPrefab.name == pf.name);
                        res.Add("pick " + pf.name + " AUTO-PICKED by the game during the wait; inInventory "
                            + (gone != null) + " icons " + (gone != null && gone.m_shared.m_icons != null ? gone.m_shared.m_icons.Length : -1));
                        if (gone != null) pl.GetInventory().RemoveItem(gone);
                        continue;
                    }
                    // Inventory counts before and after the pickup show whether an item really
                    // arrived, independent of Pickup's return value.
                    int before = pl.GetInventory().GetAllItems().Count;
                    bool ok = false; string err = "";
                    // A throwing Pickup is caught so one bad item doesn't end the loop, and its
                    // message goes on that item's line.
                    try { ok = pl.Pickup(drop, false, false); } catch (Exception e) { err = " exc " + e.Message; }
                    int after = pl.GetInventory().GetAllItems().Count;
                    var item = pl.GetInventory().GetAllItems().FirstOrDefault(it =>
                        it.m_dropPrefab != null && it.m_dropPrefab.name == pf.name);
                    res.Add("pick " + pf.name + " Pickup " + ok + " inventory " + before + "->" + after
                        + " inInventory " + (item != null) + " icons " + (item != null && item.m_shared.m_icons != null ? item.m_shared.m_icons.Length : -1)
                        + " dropGone " + (drop == null) + err);
                    // Removes the test item and any leftover drop so the run doesn't change the
                    // player's inventory or the world.
                    if (item != null) pl.GetInventory().RemoveItem(item);
                    if (drop != null) UnityEngine.Object.Destroy(drop);
                }
                // Inserted at index 0 so the ok header comes before the per-item lines.
                res.Insert(0, "ok trophy pick");
                yield break;
            }
            // Any other verb, or shot with fewer than four arguments, prints the usage line.
            if (verb != "shot" || a.Length < 4)
            { res.Add("FAIL trophy info | rot x y z | shot <ids> <tag> [ref=Trophy...] | icon <id> <tag>"); yield break; }
            var h = Player.m_localPlayer; var zs = ZNetScene.instance;
            if (h == null || zs == null || ObjectDB.instance == null) { res.Add("FAIL trophy shot: no player/scene"); yield break; }
            // A vanilla reference trophy is placed after the tested ones for scale comparison;
            // ref=none leaves it out.
            string reference = "TrophyDeer";
            foreach (string arg in a.Skip(4))
            {
                if (arg.StartsWith("ref=")) reference = arg.Substring(4);
            }
            var items = new List<GameObject>();
            // Unknown ids are reported and skipped, so n below counts only the resolved prefabs.
            foreach (string id in a[2].Split(','))
            {
                var pf = ObjectDB.instance.GetItemPrefab(id) ?? ObjectDB.instance.GetItemPrefab(FefCreatureDrops.TrophyOf(id));
                if (pf == null) { res.Add("trophy shot: no item " + id); continue; }
                items.Add(pf);
            }
            var refPf = reference == "none" ? null : ObjectDB.instance.GetItemPrefab(reference);
            if (refPf != null) items.Add(refPf);
            var standPf = zs.GetPrefab("itemstand"); var wallPf = zs.GetPrefab("woodwall");
            if (standPf == null || items.Count == 0) { res.Add("FAIL trophy shot: no itemstand prefab or no items"); yield break; }
            // Forward is flattened to the horizontal plane; looking straight up or down gives a
            // near-zero vector, so it falls back to world forward.
            var tr = h.transform; Vector3 f = tr.forward; f.y = 0f;
            f = f.sqrMagnitude > 1e-6f ? f.normalized : Vector3.forward;
            // right0 is the horizontal axis across the wall, perpendicular to f.
            Vector3 right0 = Vector3.Cross(Vector3.up, f);
            // The floor is the stage height when the stage is on, otherwise the player's feet.
            float floor = StageOn ? StagePos.y : tr.position.y;
            // The wall line sits 2.2 m ahead at floor level; stands, drops and cameras are all
            // placed relative to it.
            Vector3 wallC = new Vector3(tr.position.x, floor, tr.position.z) + f * 2.2f;
            var made = new List<GameObject>();
            Quaternion rot = Quaternion.LookRotation(-f, Vector3.up);   // board texts face the player
            float pitch = 1.1f;   // spread (m) so trophy models cannot overlap
            int n = items.Count;
            if (wallPf != null)   // backdrop wall so photos show the venue, not sky
                for (int c = 0; c < Mathf.CeilToInt(n * pitch / 2f) + 1; c++)
                {
                    // Column count is ceil(n*pitch/2)+1 at 2 m spacing. For n=3: 3.3/2=1.65, ceil
                    // 2, so 3 columns at offsets -2, 0 and 2, each two panels high and 0.12 m
                    // behind the stand line.
                    float colOff = (c - Mathf.CeilToInt(n * pitch / 2f) * 0.5f) * 2f;
                    for (int r = 0; r < 2; r++)
                        made.Add(UnityEngine.Object.Instantiate(wallPf, wallC + right0 * colOff + f * 0.12f
                            + Vector3.up * (r * 2f), rot));
                }
            var stands = new List<ItemStand>();
            for (int i = 0; i < n; i++)
            {
                // Centres the row on the wall; for n=3 the offsets are -1.1, 0 and 1.1 m, at 1.6 m
                // height.
                float off = (i - (n - 1) * 0.5f) * pitch;
                var stand = UnityEngine.Object.Instantiate(standPf, wallC + right0 * off + Vector3.up * 1.6f, rot);
                made.Add(stand); stands.Add(stand.GetComponent<ItemStand>());
            }
            // Gives the new stands a frame before their visuals are set.
            yield return null;
            for (int i = 0; i < n; i++)
            {
                var st = stands[i];
                if (st == null) continue;
                // The stand is given the item by the stable hash of its prefab name; a failure is
                // reported for that stand and the rest continue.
                try { st.SetVisualItem(items[i].name.GetStableHashCode(), 0, 1, 0); }
                catch (Exception e) { res.Add("trophy shot: stand " + items[i].name + ": " + e.Message); }
            }
            var drops = new List<GameObject>();
            for (int i = 0; i < n; i++)
            {
                float off = (i - (n - 1) * 0.5f) * pitch;
                // Loose drops go 0.8 m in front of the wall line and 1 m up, each yawed by
                // ItemShotFov*i degrees.
                var go = UnityEngine.Object.Instantiate(items[i],
                    wallC + right0 * off - f * 0.8f + Vector3.up * 1f,
                    Quaternion.Euler(0f, ItemShotFov * i, 0f));   // yaw so COLLIDER AABBs differ
                made.Add(go); drops.Add(go);
                var itemDrop = go.GetComponent<ItemDrop>();
                // Auto-pickup is off so the player doesn't collect the drops during the settle
                // wait.
                if (itemDrop != null) itemDrop.m_autoPickup = false;
            }
            // 2.5 s lets the drops fall and come to rest before they are measured.
            yield return new WaitForSeconds(2.5f);
            var info = new List<string>();
            for (int i = 0; i < drops.Count; i++)
            {
                var go = drops[i];
                if (go == null) { info.Add("drop " + items[i].name + " GONE"); continue; }
                var rends = go.GetComponentsInChildren<Renderer>().Where(r => r.enabled &&
                    r.gameObject.activeInHierarchy && !(r is ParticleSystemRenderer)).ToArray();
                // Lowest visible renderer bottom, to compare with the root height; NaN when
                // nothing visible remains.
                float lowest = rends.Length > 0 ? rends.Min(r => r.bounds.min.y) : float.NaN;
                var rb = go.GetComponent<Rigidbody>();
                info.Add("drop " + items[i].name + " root over floor "
                    + (go.transform.position.y - floor).ToString("0.00", ci) + " lowest " + (lowest - floor).ToString("0.00", ci)
                    + " renderers " + rends.Length + " speed " + (rb != null ? rb.velocity.magnitude.ToString("0.00", ci) : "-"));
            }
            // Compare every item-stand visual against its attach point.
            // Offsets are part of the prefab and can vary, so measure them, not eyeball.
            var visIdx = new List<int>();
            // Starts as a 0.5 m box at stand height and grows to cover every stand visual, giving
            // the framing volume for the stand photos.
            var standBox = new Bounds(wallC + Vector3.up * 1.6f, Vector3.one * 0.5f);
            for (int i = 0; i < n; i++)
            {
                var st = stands[i];
                var vis = st != null ? st.m_visualItem : null;
                var rends = vis != null
                    ? vis.GetComponentsInChildren<Renderer>().Where(r => r.enabled && !(r is ParticleSystemRenderer)).ToArray()
                    : new Renderer[0];
                if (rends.Length == 0) { info.Add(items[i].name + " NO VISUAL"); continue; }
                var box = rends[0].bounds;
                foreach (var r in rends) box.Encapsulate(r.bounds);
                standBox.Encapsulate(box); visIdx.Add(i);
                // Offset of the visual's centre from the stand's attach point; its dot with -f is
                // how far the model sticks out toward the viewer.
                Vector3 oo = box.center - st.m_attachOther.position;
                info.Add(items[i].name + " size " + box.size.x.ToString("0.00", ci) + "x" + box.size.y.ToString("0.00", ci)
                    + "x" + box.size.z.ToString("0.00", ci) + " out-of-wall " + Vector3.Dot(oo, -f).ToString("0.00", ci)
                    + " m, up " + oo.y.ToString("0.00", ci));
            }
            // Adds a floor point 0.9 m in front of the wall so the framing also reaches down to
            // the ground in front of the stands.
            standBox.Encapsulate(new Vector3(wallC.x, floor, wallC.z) - f * 0.9f);
            Vector3 center = standBox.center;
            float extent = Mathf.Max(standBox.size.x, standBox.size.z, standBox.size.y) + ItemShotFill;
            // Distance at which the extent spans a 32° view angle: extent 3 m gives 3/(2*tan 16°)
            // ≈ 5.23 m.
            float dist = extent / (2f * Mathf.Tan(32f * 0.5f * Mathf.Deg2Rad));
            Directory.CreateDirectory(PhotoDir);
            // The captures run only after the current frame has finished rendering.
            yield return new WaitForEndOfFrame();
            string tag = a[3];
            FefSelfTest180.Shot(tag + "_stand_front.jpg", center - f * dist + Vector3.up * 0.15f, center, 34f, PhotoPx, PhotoDir);
            FefSelfTest180.Shot(tag + "_stand_34.jpg", center + (-f * 0.7f + right0 * 0.7f).normalized * dist + Vector3.up * 0.3f, center, 34f, PhotoPx, PhotoDir);
            res.Add("photo " + Path.Combine(PhotoDir, tag + "_stand_front.jpg"));
            res.Add("photo " + Path.Combine(PhotoDir, tag + "_stand_34.jpg"));
            if (visIdx.Count > 0)
            {
                // The side view uses the first stand that has a visual.
                Vector3 base0 = stands[visIdx[0]].m_attachOther.position;
                FefSelfTest180.Shot(tag + "_stand_side.jpg", base0 - right0 * 1.6f - f * 0.5f + Vector3.up * 0.1f, base0 - f * 0.2f, 34f, PhotoPx, PhotoDir);
                res.Add("photo " + Path.Combine(PhotoDir, tag + "_stand_side.jpg"));
            }
            Vector3 dropCenter = new Vector3(wallC.x, floor, wallC.z) - f * 0.8f;
            // The drop overview widens with the row length (n*pitch) and is taken from above and
            // in front at a wide angle.
            float dextent = n * pitch + ItemShotFill;
            FefSelfTest180.Shot(tag + "_drops.jpg", dropCenter - f * (dextent * 0.35f) + Vector3.up * (dextent * 0.55f), dropCenter, 60f, PhotoPx, PhotoDir);
            res.Add("photo " + Path.Combine(PhotoDir, tag + "_drops.jpg"));
            for (int i = 0; i < drops.Count; i++)
            {
                if (drops[i] == null) continue;
                // Near floor, not at the drop's own height: a floating drop would
                // hide a lie that only shows at world pickup height.
                Vector3 pos = drops[i].transform.position; pos.y = floor + 0.1f;
                string dog = tag + "_drop_" + items[i].name + ".jpg";
                FefSelfTest180.Shot(dog, pos - f * 1.1f + Vector3.up * 1.0f, pos, 45f, PhotoPx, PhotoDir);
                res.Add("photo " + Path.Combine(PhotoDir, dog));
            }
            foreach (int i in visIdx)
            {
                Vector3 baseP = stands[i].m_attachOther.position;
                string dog = tag + "_close_" + items[i].name + ".jpg";
                FefSelfTest180.Shot(dog, baseP - f * 1.5f + right0 * 0.35f + Vector3.up * 0.2f, baseP - f * 0.15f - Vector3.up * 0.25f, 40f, PhotoPx, PhotoDir);
                res.Add("photo " + Path.Combine(PhotoDir, dog));
            }
            res.Add("ok trophy shot " + string.Join("; ", info) + " | " + FefTrophyModels.LastFrame);
            // Networked objects are destroyed through ZNetScene so the removal goes through the
            // game's networking; the rest use Object.Destroy, and objects already destroyed read
            // as null and are skipped.
            foreach (var go in made)
            {
                if (go == null) continue;
                var znv = go.GetComponent<ZNetView>();
                if (znv != null && znv.GetZDO() != null) zs.Destroy(go); else UnityEngine.Object.Destroy(go);
            }
        }
        // Writes the item's icon sprite as a PNG and reports how many opaque pixels
        // touch the frame edge.
        static void WriteTrophyIcon(string id, string tag, List<string> res)
        {
            // Same id fallback as the commands above, guarded for an ObjectDB that doesn't exist
            // yet.
            var pf = ObjectDB.instance != null
                     ? (ObjectDB.instance.GetItemPrefab(id) ?? ObjectDB.instance.GetItemPrefab(FefCreatureDrops.TrophyOf(id)))
                     : null;
            // Any missing link (prefab, ItemDrop, icon) gives null and a FAIL line.
            var spr = pf?.GetComponent<ItemDrop>()?.m_itemData.GetIcon();
            if (spr == null) { res.Add("FAIL trophy icon: no item or icon " + id); return; }
            Directory.CreateDirectory(PhotoDir);
            string path = Path.Combine(PhotoDir, tag + "_icon_" + pf.name + ".png");
            var rect = new Rect(0f, 0f, spr.texture.width, spr.texture.height);   // full unpadded frame
            var rt = RenderTexture.GetTemporary(spr.texture.width, spr.texture.height, 0, RenderTextureFormat.ARGB32);
            var prev = RenderTexture.active;
            // Blitting into a temporary render texture and reading back from it avoids reading the
            // sprite texture directly.
            Graphics.Blit(spr.texture, rt); RenderTexture.active = rt;
            var tex = new Texture2D((int)rect.width, (int)rect.height, TextureFormat.RGBA32, false);
            tex.ReadPixels(new Rect(0, 0, rect.width, rect.height), 0, 0); tex.Apply();
            // Frame check: the model must NOT touch the icon's own edge pixels.
            int edge = 0; int W = tex.width, H = tex.height;
            var px = tex.GetPixels32();
            for (int i = 0; i < px.Length; i++)
            {
                int x = i % W, y = i / W;
                if ((x == 0 || y == 0 || x == W - 1 || y == H - 1) && px[i].a > 8) edge++;
            }
            res.Add("trophy icon " + pf.name + " frame " + W + "x" + H + " edge-touching px " + edge + (edge > 0 ? " CLIPPED" : " ok"));
            // Restores the previous active render texture before releasing the temporary one.
            RenderTexture.active = prev; RenderTexture.ReleaseTemporary(rt);
            File.WriteAllBytes(path, tex.EncodeToPNG());
            UnityEngine.Object.Destroy(tex);
            res.Add("photo " + path);
            // The kit lookup strips the FEF_Trophy_ prefix from the id; a hit names the source
            // file of the icon.
            res.Add("ok trophy icon " + pf.name + " sprite " + spr.name + " " + (int)rect.width + "x" + (int)rect.height
                + (FefKitIcons.Applied.TryGetValue(FefTrophyModels.AssetOf(id.Replace("FEF_Trophy_", "")), out string kf)
                    ? " from " + kf : " (not a kit icon)"));
        }
    }
}
