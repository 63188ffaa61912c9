/*
 * Checks item-icon framing in three steps. The first builds scaled cube meshes (slab, rod, rune
 * glyph) and asserts that FefIconFrame.Orient faces a slab's thin axis toward the camera, lays a
 * rod on a screen diagonal and turns a rune's +Z away, that it keeps identity when autoOrient is
 * false, and that Framed brings the larger xy side to 1. The second gathers the potion, gear and
 * armory icon dictionaries, measures each icon that passes the id filter, writes it as PNG and
 * fails on flat-noted icons below the coverage or box floors. The third walks every FEF_ item in
 * ObjectDB and fails on missing or near-empty icons, dumping each to icons_all.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    // Item icon framing (FefIconFrame): the orientation rule itself on synthetic meshes, then
    // the mod's item icons measured and dumped as PNG.
    public static class FefSelfTest429
    {
        // Flat items must cover at least this fraction of the item panel, or read as edge-on.
        public const float FlatCoverageFloor = 0.035f;
        /// <summary>
        /// Lower bound on the box value from FefIconFrame.Measure for flat items; falling below it,
        /// like falling below FlatCoverageFloor, counts the icon as edge-on or tiny.
        /// </summary>
        public const float MinBoxLong = 0.6f;

        private static void E(bool ok, string what)
        {
            if (!ok) throw new Exception(what);
        }

        // axis-aligned box prefab mesh scaled to size (x side, y height, z facing)
        private static Mesh Box(Vector3 size)
        {
            // The primitive only lends its mesh; Destroy is deferred, and Instantiate makes a mesh
            // copy, so scaling vertices leaves the shared cube mesh untouched.
            GameObject g = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Mesh baseMesh = g.GetComponent<MeshFilter>().sharedMesh;
            UnityEngine.Object.Destroy(g);
            Mesh m = UnityEngine.Object.Instantiate(baseMesh);
            Vector3[] vs = m.vertices;
            for (int gi = 0; gi < vs.Length; gi++)
            {
                // The unit cube's vertices sit at ±0.5, so size becomes the full extent: (0.02, 1,
                // 0.8) gives a 2 cm × 1 m × 0.8 m plate.
                vs[gi] = Vector3.Scale(vs[gi], size);
            }
            m.vertices = vs;
            // Bounds are recomputed because the vertices changed; Orient and Framed read the new
            // size.
            m.RecalculateBounds();
            return m;
        }

        [FefScope("iconframe", "v429", Doc = "item icon framing (FefIconFrame): synthetic flat / long / rune orientation, and the real icons of flat items are not edge-on; filter = id text")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            yield return Step("iconframe: a flat slab faces the camera, a rod lies in the picture on the diagonal, a rune turns its glyph face", () =>
            {
                string note;
                // flat: 2 cm thick plate -> thin axis on the depth axis
                Mesh slab = Box(new Vector3(0.02f, 1f, 0.8f));
                Quaternion flatQ = FefIconFrame.Orient(slab, "TestSlab", true, out note);
                // The slab's thin side is local x; the angle from that axis to the camera axis is
                // folded to 0-90 because either direction counts, so 150° reads as 30° and passes.
                float flatOff = Vector3.Angle(flatQ * Vector3.right, Vector3.forward);
                if (flatOff > 90f) flatOff = 180f - flatOff;
                E(flatOff < 32f, "flat slab thin axis still " + flatOff.ToString("0") + " deg off the camera axis (" + note + ")");

                // long thin rod: the long axis on the screen diagonal(45 or 135 deg)
                Quaternion rodQ = FefIconFrame.Orient(Box(new Vector3(0.06f, 0.06f, 1f)), "TestRod", true, out note);
                // The rod's long side is local z; a small |z| after rotation means it lies mostly
                // in the picture plane.
                Vector3 seen = rodQ * Vector3.forward;
                float rodAwayFromCamera = Mathf.Abs(seen.z);
                E(rodAwayFromCamera < 0.5f, "rod still points at the camera: " + seen.ToString("0.00") + " (" + note + ")");
                float rodDeg = Mathf.Atan2(seen.y, seen.x) * Mathf.Rad2Deg;
                // Folds the screen angle into 0-180, e.g. -135° becomes 45°, so both ends of the
                // rod give the same reading.
                rodDeg = ((rodDeg % 180f) + 180f) % 180f;
                // Accepts 20° either side of 45° and of 135°.
                E((rodDeg >= 25f && rodDeg <= 65f) || (rodDeg >= 115f && rodDeg <= 155f),
                    "rod not on a diagonal: " + rodDeg.ToString("0") + " deg");

                // a rune glyph turned with its face (+Z) away from the camera
                Mesh glyph = Box(new Vector3(0.5f, 0.7f, 0.1f));
                Quaternion runeQ = FefIconFrame.Orient(glyph, "RuneSharpness", true, out note);
                // A dot above 0.9 means the +Z face points within about 26° of Vector3.back.
                E(Vector3.Dot(runeQ * Vector3.forward, Vector3.back) > 0.9f, "rune glyph face (+Z) not turned away from the camera (" + note + ")");

                // autoOrient false keeps the model's own turn
                E(Quaternion.Angle(FefIconFrame.Orient(glyph, "SomeBox", false, out note), Quaternion.identity) < 0.1f, "autoOrient false must keep the turn");

                // the xy normalization scales on the larger xy side
                float framedScale;
                // The slab under identity is framed, and its larger xy side must come out at 1
                // within 0.01.
                Mesh re = FefIconFrame.Framed(slab, Quaternion.identity, out framedScale);
                E(Mathf.Abs(Mathf.Max(re.bounds.size.x, re.bounds.size.y) - 1f) < 0.01f,
                    "framed larger xy side is " + Mathf.Max(re.bounds.size.x, re.bounds.size.y).ToString("0.000"));
            }, 0.1f);

            yield return Step("iconframe: the icons of flat items are not edge-on (logged: id | note | opaque share | box)", () =>
            {
                // every code-built icon the mod makes, keyed by source and id
                Dictionary<string, Sprite> bySprite = new Dictionary<string, Sprite>();
                // The P:, G: and A: prefixes keep equal ids from different sources apart;
                // Substring(2) strips them again below.
                foreach (KeyValuePair<string, Sprite> pi in FefPotionModels.Icons)
                {
                    bySprite["P:" + pi.Key] = pi.Value;
                }
                foreach (KeyValuePair<string, Sprite> gi in FefGear.Icons)
                {
                    bySprite["G:" + gi.Key] = gi.Value;
                }
                foreach (KeyValuePair<string, Sprite> ai in FefArmory.Icons)
                {
                    bySprite["A:" + ai.Key] = ai.Value;
                }
                // Fails when 20 or fewer code-built icons are registered in all.
                E(bySprite.Count > 20, "only " + bySprite.Count + " code-built icons registered");

                int flatCount = 0;
                int flat = 0;
                int measuredCount = 0;
                List<string> edgeOn = new List<string>();
                // Sorted by key, so the log order is stable between runs.
                foreach (KeyValuePair<string, Sprite> e in bySprite.OrderBy(kv => kv.Key))
                {
                    if (e.Value == null)
                    {
                        continue;
                    }
                    string id = e.Key.Substring(2);
                    string note;
                    // Notes are looked up by the part of the id before '#'; a missing note becomes
                    // an empty string.
                    FefIconFrame.Notes.TryGetValue(id.Split('#')[0], out note);
                    note = note ?? "";
                    // The filter is a case-insensitive substring of the id; an empty filter keeps
                    // every icon.
                    if (!string.IsNullOrEmpty(filter) && id.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }
                    float share;
                    float box;
                    FefIconFrame.Measure(e.Value, out share, out box);
                    measuredCount++;
                    // PNG write failures are only logged and do not fail the step.
                    try
                    {
                        string pd = Path.Combine(FefDevLoop.PhotoDir, "icons");
                        Directory.CreateDirectory(pd);
                        File.WriteAllBytes(Path.Combine(pd, id.Replace('#', '_') + ".png"), FefIconFrame.Png(e.Value));
                    }
                    catch (Exception ex)
                    {
                        Log("iconframe png " + id + ": " + ex.Message);
                    }
                    Log("iconframe " + id + " | " + (note.Length > 0 ? note : "-") + " | " + share.ToString("0.000") + " | " + box.ToString("0.00"));
                    // Only icons whose note starts with flat and says turned to face are judged;
                    // flat counts the failures among them.
                    if (note.StartsWith("flat") && note.Contains("turned to face"))
                    {
                        flatCount++;
                        if (share < FlatCoverageFloor || box < MinBoxLong)
                        {
                            flat++;
                            edgeOn.Add(id + " (" + share.ToString("0.000") + ", box " + box.ToString("0.00") + ")");
                        }
                    }
                }
                Log("iconframe: measured " + measuredCount + " icons, flat " + flatCount + ", edge-on or tiny " + flat);
                E(measuredCount > 0, "no icon measured (filter " + filter + ")");
                // At most the first 12 offenders are listed in the message.
                E(flat == 0, "flat-item icons that are edge-on or tiny: " + string.Join(", ", edgeOn.Take(12).ToArray()));
            }, 0.1f);

            yield return Step("iconframe: every mod item has a visible inventory icon (dumped to icons_all)", () =>
            {
                ObjectDB odb = ObjectDB.instance;
                E(odb != null, "no ObjectDB");
                string pd2 = Path.Combine(FefDevLoop.PhotoDir, "icons_all");
                // Errors creating the directory are swallowed; each PNG write below then fails on
                // its own and is logged.
                try
                {
                    Directory.CreateDirectory(pd2);
                }
                catch
                {
                }
                int itemCount = 0;
                List<string> missingIcon = new List<string>();
                List<string> emptyIcon = new List<string>();
                foreach (GameObject o in odb.m_items)
                {
                    if (o == null || !o.name.StartsWith("FEF_", StringComparison.Ordinal))
                    {
                        continue;
                    }
                    // Items whose name contains _Bite are skipped.
                    if (o.name.Contains("_Bite"))
                    {
                        continue;
                    }
                    if (!string.IsNullOrEmpty(filter) && o.name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }
                    ItemDrop drop = o.GetComponent<ItemDrop>();
                    if (drop == null)
                    {
                        continue;
                    }
                    ItemDrop.ItemData.SharedData sd = drop.m_itemData.m_shared;
                    // Only the first icon of the item counts.
                    Sprite ic = sd.m_icons != null && sd.m_icons.Length > 0 ? sd.m_icons[0] : null;
                    itemCount++;
                    // A missing sprite or a sprite without a texture counts as no icon.
                    if (ic == null || ic.texture == null)
                    {
                        missingIcon.Add(o.name);
                        continue;
                    }
                    float share = 0f;
                    float box = 0f;
                    // If Measure throws, share stays 0 and the item is counted as empty.
                    try
                    {
                        FefIconFrame.Measure(ic, out share, out box);
                    }
                    catch (Exception ex)
                    {
                        Log("icons_all measure " + o.name + ": " + ex.Message);
                    }
                    // Less than 1 % coverage counts as an empty icon.
                    if (share < 0.01f)
                    {
                        emptyIcon.Add(o.name);
                    }
                    try
                    {
                        File.WriteAllBytes(Path.Combine(pd2, o.name + ".png"), FefIconFrame.Png(ic));
                    }
                    catch (Exception ex)
                    {
                        Log("icons_all png " + o.name + ": " + ex.Message);
                    }
                    Log("icons_all " + o.name + " | " + ic.texture.name + " | " + share.ToString("0.000") + " | " + box.ToString("0.00"));
                }
                // All three counts are logged before any check can throw, so the totals appear
                // even when the step fails.
                Log("icons_all: " + itemCount + " mod items, no icon " + missingIcon.Count + ", empty " + emptyIcon.Count);
                E(itemCount > 0, "no mod item found (filter " + filter + ")");
                E(missingIcon.Count == 0, "mod items with no icon: " + string.Join(", ", missingIcon.Take(12).ToArray()));
                E(emptyIcon.Count == 0, "mod items with an empty icon: " + string.Join(", ", emptyIcon.Take(12).ToArray()));
            }, 0.1f);
        }
    }
}
