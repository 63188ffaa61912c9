/*
 * Drives a photo self-test over a chosen set of item definitions. Run parses the filter into rows,
 * then for each row spawns the prefab frozen in mid-air and writes framed side, 3q, top and
 * kind-specific shots together with vertex, bounds and triangle measurements; wearable kinds are
 * then equipped on the player for body, raised-arm, in-hand and shield-face shots. The helpers
 * below Run either place cameras (FitView) or write diagnostic log lines and files about grips,
 * bows, blades, shields, hips, hand clearance and follower pieces. Run empties floaters.txt before
 * its loop and FloatersLines appends to it per item, while the JSON report grows in one
 * StringBuilder and is written once after the loop. Steps run strictly in sequence through the
 * Step callback, and locals such as the spawned object and the equipped item are shared between
 * consecutive step lambdas of one item.
 */
namespace FairyRace {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Text;
    using UnityEngine;

    // Baseline photographs of the code-built items (PelmezoPotionModels*): each item on the studio
    // stage (side, 3q, top, icon, vertex/bounds measurements), then equipped on the body and, for
    // weapons and shields, held in hand. Filter: "<family>[+<text>]".
    // The JSON report and floaters.txt are written to the photo folder (PelmezoDevLoop.PhotoDir).
    public static class FefSelfTest268 {
        /// <summary>
        /// Empty subclass of the family row type, so rows from every source (family data, creature
        /// parts, the hard-coded tables) go into one list with the same Id, Name, Prefab and Kind
        /// fields.
        /// </summary>
        private class Row : FefSrdItemsData.FamilyRow { }

        /// <summary>
        /// Scratch mesh reused by LagDiagFrames for every body bake; it is created on first use and
        /// then kept, so per-frame logging does not allocate a new mesh each frame.
        /// </summary>
        static Mesh s_lagBake;

        /// <summary>
        /// Assertion used inside step actions: a false condition throws an Exception carrying what,
        /// which fails the step it runs in; a true condition does nothing.
        /// </summary>
        static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        /// <summary>
        /// Finds a static method named AddF followed by n on the items data type through
        /// reflection, public or not, and lets it fill a fresh list; for n = 3 it looks up AddF3.
        /// When no such method exists the returned list is simply empty rather than an error.
        /// </summary>
        public static List<SrdItemDef> FamilyDefs(int n) {
            MethodInfo m = typeof(FefSrdItemsData).GetMethod("AddF" + n, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Public);
            List<SrdItemDef> l = new List<SrdItemDef>(); if (m != null) m.Invoke(null, new object[] { l });
            return l;
        }

        /// <summary>
        /// Run is an iterator, so nothing below executes until the caller starts enumerating it,
        /// and each yield hands control back so steps, waits and end-of-frame points happen one
        /// after another across frames.
        /// </summary>
        [FefScope("itemphoto", "v268", new string[] { }, Doc = "baseline photos of the code-built items of a family (PelmezoPotionModels*): each item on the studio stage, side / 3q / top; filter = f<n>[+id text]")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, System.Action<string> Log, string filter) {
            // Filter grammar: "<family>[+<text>]". Families: f<n> (the item families), "parts"
            // (CreatureParts), "vanilla" (SRD names on vanilla items), "extra" (new SRD items),
            // "foods" (SRD aliases of vanilla food prefabs), "runes". Text filters further on item ids.
            string text = null;
            // Default family when the filter is empty or its family part is blank. Example:
            // "+Sword" keeps f2 and sets the id text to Sword, while "F3" becomes f3 because the
            // family part is lower-cased.
            string fam = "f2";
            if (!string.IsNullOrEmpty(filter)) {
                // Splitting with a count of 2 keeps any later plus signs inside the text part, so
                // "f1+a+b" gives family f1 and text "a+b".
                string[] p = filter.Split(new char[] { '+' }, 2);
                if (p[0].Trim().Length > 0) fam = p[0].Trim().ToLowerInvariant();
                if (p.Length > 1 && p[1].Trim().Length > 0) text = p[1].Trim();
            }
            List<Row> defs = new List<Row>();
            // Several families can be listed at once, separated by commas or hyphens, and empty
            // pieces are dropped. "f3,parts" gathers family 3 rows followed by creature parts in
            // that order; a row listed by two families appears twice.
            foreach (string one in fam.Split(new char[] { ',', '-' }, StringSplitOptions.RemoveEmptyEntries)) {
                if (one == "parts") {
                    foreach (FefSrdItemsData.CreaturePart c in FefSrdItemsData.CreatureParts())
                        defs.Add(new Row { Id = c.Id, Name = c.Name, Prefab = c.Prefab, Kind = "Part" });
                } else if (one == "foods") {
                    // Food aliases come from an AddFoods method found by reflection, the same way
                    // FamilyDefs finds AddF methods; if it is absent this family contributes no
                    // rows.
                    MethodInfo fd = typeof(FefSrdItemsData).GetMethod("AddFoods", BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Public);
                    List<SrdItemDef> fl = new List<SrdItemDef>();
                    if (fd != null) fd.Invoke(null, new object[] { fl });
                    foreach (SrdItemDef d2 in fl) defs.Add(new Row { Id = d2.Id, Name = d2.Name, Prefab = d2.Prefab, Kind = d2.Kind.ToString() });
                } else if (one == "vanilla") {
                    // Vanilla prefab name, display name and kind triples. Each is checked against
                    // the item database and skipped with a log line when not registered, so a
                    // missing prefab shrinks the list instead of failing a step.
                    string[][] vanilla = new string[][] {
                    new string[]{"SwordIron","Iron Sword","Weapon"}, new string[]{"SwordSilver","Silver Sword","Weapon"},
                    new string[]{"MaceSilver","Frostner","Weapon"}, new string[]{"BowFineWood","Huntsman Bow","Weapon"},
                    new string[]{"BowDraugrFang","Draugr Fang","Weapon"}, new string[]{"ShieldSilver","Silver Shield","Shield"},
                    new string[]{"ShieldBlackmetal","Blackmetal Shield","Shield"}, new string[]{"AtgeirIron","Iron Atgeir","Weapon"},
                    new string[]{"Battleaxe","Battleaxe","Weapon"} };
                    foreach (string[] v in vanilla) {
                        if (ObjectDB.instance == null || ObjectDB.instance.GetItemPrefab(v[0]) == null) { Log("itemphoto vanilla: " + v[0] + " not registered; skipped"); continue; }
                        defs.Add(new Row { Id = v[0], Name = v[1], Prefab = v[0], Kind = v[2] });
                    }
                } else if (one == "extra") {
                    // Each extra row carries an id, a display name and the prefab name to look up,
                    // which differs from the id here; all extras get the Misc kind, so none of
                    // them reach the equip and held phases.
                    string[][] extra = new string[][] {
                    new string[]{"TridentFishCommand","Trident of Fish Command","PELMEZO_SRD_TridentFishCommand"},
                    new string[]{"PearlOfPower","Pearl of Power","PELMEZO_PearlOfPower"},
                    new string[]{"GeniesVessel","Genie's Vessel","PELMEZO_GeniesVessel"},
                    new string[]{"TransmutersStone","Transmuter's Stone","PELMEZO_TransmutersStone"},
                    new string[]{"HippogriffSaddle","Hippogriff Saddle","PELMEZO_HippogriffSaddle"},
                    new string[]{"HippogriffEgg","Hippogriff Egg","PELMEZO_HippogriffEgg"},
                    new string[]{"GryphonEgg","Gryphon Egg","PELMEZO_GryphonEgg"}};
                    foreach (string[] e in extra) {
                        if (ObjectDB.instance == null || ObjectDB.instance.GetItemPrefab(e[2]) == null) { Log("itemphoto extra: " + e[2] + " not registered (base prefab missing?); skipped"); continue; }
                        defs.Add(new Row { Id = e[0], Name = e[1], Prefab = e[2], Kind = "Misc" });
                    }
                } else if (one == "runes") {
                    // Runes are taken from the full item list by kind and photographed as Misc, so
                    // like the extras they get only the stage shots.
                    foreach (SrdItemDef rr in FefSrdItemsData.Items.Where(x => x.Kind == SrdKind.Rune)) {
                        if (ObjectDB.instance == null || ObjectDB.instance.GetItemPrefab(rr.Prefab) == null) { Log("itemphoto runes: " + rr.Prefab + " not registered; skipped"); continue; }
                        defs.Add(new Row { Id = rr.Id, Name = rr.Name, Prefab = rr.Prefab, Kind = "Misc" });
                    }
                } else {
                    // Any other name must be f followed by an integer of at least 1; "f0", "fx" or
                    // "parts2" throw here. Because this runs when the iterator is first advanced,
                    // the exception reaches the enumerating caller before any Step is issued.
                    int n = 0; E(one.StartsWith("f") && int.TryParse(one.Substring(1), out n) && n >= 1, "family must be f<n> or parts, got " + one);
                    // Family 15 is listed with its vanilla references included.
                    FefSrdItemsData.IncludeVanillaRefs = n == 15;
                    foreach (FefSrdItemsData.FamilyRow r in FefSrdItemsData.FamilyRows(n))
                        defs.Add(new Row { Id = r.Id, Name = r.Name, Prefab = r.Prefab, Kind = r.Kind });
                    // The shared flag is reset right after the rows are read, so it affects only
                    // this one FamilyRows call and not later families in the same filter.
                    FefSrdItemsData.IncludeVanillaRefs = false;
                }
            }
            // Text filter: alternatives separated by | each match as a case-insensitive substring
            // of the id, and empty alternatives are ignored. With "Sword|Shield", SwordLong and
            // RelicShieldX stay while Dagger is dropped; with no text every row stays.
            defs = defs.Where(d => text == null || text.Split('|').Any(x => x.Length > 0 && d.Id.IndexOf(x, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
            string dir = FefDevLoop.PhotoDir;
            // The photo folder is created when absent; every file this run writes (shots, icons,
            // the JSON report, floaters.txt) lands in it.
            Directory.CreateDirectory(dir);
            // The JSON report is assembled by hand: the head records the family string and whether
            // the stage is on, one object per photographed item follows, and the tail with the
            // wanted list is added after the loop.
            StringBuilder report = new StringBuilder("{\"family\":\"" + fam + "\",\"stage\":" + (FefDevLoop.StageOn ? "true" : "false") + ",\"items\":[");
            // Count of items that finished their photograph step; it also decides whether a comma
            // precedes the next JSON object, and the closing step compares it with the number of
            // rows.
            int ok = 0;
            // Floater analysis accumulates here: one line per part with its gap.
            try { File.WriteAllText(Path.Combine(dir, "floaters.txt"), "", new UTF8Encoding(false)); } catch { }
            // Spawn point for every item: 0.9 m above the stage when the stage is on, otherwise 3
            // m in front of the player and 1.2 m up.
            Vector3 home = FefDevLoop.StageOn ? FefDevLoop.StagePos + Vector3.up * 0.9f : player.transform.position + player.transform.forward * 3f + Vector3.up * 1.2f;
            // The stage character's animator must not be culled while it is photographed.
            Animator photoAnim = player != null ? player.GetComponentInChildren<Animator>() : null;
            // The previous culling mode is kept so it can be put back after the loop; without an
            // animator nothing is changed or restored.
            AnimatorCullingMode photoAnimCull = photoAnim != null ? photoAnim.cullingMode : AnimatorCullingMode.AlwaysAnimate;
            if (photoAnim != null) { photoAnim.cullingMode = AnimatorCullingMode.AlwaysAnimate; Log("itemphoto: animator cullingMode " + photoAnimCull + " -> AlwaysAnimate for the scope"); }
            // Starts from an empty inventory and no item drops within 10 m of the stage, so
            // leftovers cannot show up in the photos or the equip phase. A null player skips the
            // inventory check but not the drop check.
            yield return Step("itemphoto: inventory emptied and stage floor clear", () => {
                FefDevLoop.ClearInventoryAndStage(player);
                E(player == null || player.GetInventory().GetAllItems().Count == 0, "inventory not empty after clearinv");
                E(!UnityEngine.Object.FindObjectsOfType<ItemDrop>().Any(d => d != null && (d.transform.position - FefDevLoop.StagePos).magnitude < 10f), "item drops still within 10 m of the stage");
            }, 0.3f);
            // Fails when the filters left no rows, for example a text that matches no id; the loop
            // then does nothing and the closing step passes with 0 of 0.
            yield return Step("itemphoto: family " + fam + " has items", () => E(defs.Count > 0, "no items in " + fam), 0f);
            // Relic fit lines collected elsewhere are echoed into this run's log; only lines
            // containing RELIC are copied.
            foreach (string fitLine in FefArmory.FitLog) if (fitLine.Contains("RELIC")) Log("itemphoto fit " + fitLine);
            foreach (Row d in defs) {
                // Shared through closure capture by the spawn step, the photograph step and the
                // cleanup at the end of this iteration; each item starts with null.
                GameObject go = null;
                // Creatures near the player are removed before every item, and any error there is
                // only logged so one failure does not stop the run.
                try { FefSelfTest268.ClearMobs(player, Log); } catch (Exception mx) { Log("itemphoto ClearMobs: " + mx.Message); }
                // An unregistered prefab gets a step that always fails and the item is skipped; it
                // stays in defs, so ok ends below defs.Count and the closing step fails as well.
                if (ObjectDB.instance == null || ObjectDB.instance.GetItemPrefab(d.Prefab) == null) {
                    yield return Step("itemphoto: " + d.Id + " registered", () => E(false, "no ObjectDB item " + d.Prefab + " for " + d.Id), 0f);
                    continue;
                }
                // Spawn step: clears the stage again, instantiates the prefab at home with no
                // rotation, and freezes it in place.
                yield return Step("itemphoto: " + d.Id + " on the stage", () => {
                    FefDevLoop.ClearInventoryAndStage(player);
                    GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(d.Prefab) : null;
                    E(prefab != null, "no ObjectDB item " + d.Prefab);
                    go = UnityEngine.Object.Instantiate(prefab, home, Quaternion.identity);
                    ItemDrop drop = go.GetComponent<ItemDrop>();
                    // Auto pickup is turned off so the player does not collect the item while it
                    // is being photographed.
                    if (drop != null) drop.m_autoPickup = false;
                    // Particle systems, inactive ones included, are stopped and cleared and their
                    // renderers forced off, so effects do not appear in the shots.
                    foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true)) {
                        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                        Renderer r = ps.GetComponent<Renderer>();
                        if (r != null) r.forceRenderingOff = true;
                    }
                    // Kinematic bodies without gravity and disabled colliders keep the item
                    // hanging at home instead of falling or being pushed while the cameras move
                    // around it.
                    foreach (Rigidbody rb in go.GetComponentsInChildren<Rigidbody>(true)) { rb.useGravity = false; rb.isKinematic = true; }
                    foreach (Collider c in go.GetComponentsInChildren<Collider>(true)) c.enabled = false;
                }, 0.6f);
                // Photograph step: measures the item, chooses view directions and distances,
                // writes the stage shots and icon, appends the JSON object and the floater lines,
                // then counts the item. An exception from any unguarded call ends the step before
                // ok is incremented.
                yield return Step("itemphoto: " + d.Id + " photographed", () => {
                    E(go != null, "not spawned");
                    // Only enabled renderers other than particle renderers count, and the union of
                    // their world bounds drives every framing choice below; rs[0] seeds the union,
                    // which is why an empty array is rejected first.
                    Renderer[] rs = go.GetComponentsInChildren<Renderer>().Where(r => r.enabled && !(r is ParticleSystemRenderer)).ToArray();
                    E(rs.Length > 0, "no renderer on " + d.Prefab);
                    Bounds b = rs[0].bounds; foreach (Renderer r in rs) b.Encapsulate(r.bounds);
                    // fit is the largest side of the bounds, at least 5 cm, so tiny items still
                    // get a usable distance.
                    float fit = Mathf.Max(0.05f, Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z)));
                    // Framing at 70 % of a 30 deg field of view.
                    float dist = fit / Mathf.Tan(15f * Mathf.Deg2Rad) / 2f / 0.7f;
                    // distSq repeats the dist formula with only the horizontal sides x and z.
                    // Worked dist: a 1 m item gives 1 / tan 15° ≈ 3.732, halved 1.866, divided by
                    // 0.7 ≈ 2.67 m, where half the item spans 0.7 of the half-field.
                    float distSq = Mathf.Max(0.05f, Mathf.Max(b.size.x, b.size.z)) / Mathf.Tan(15f * Mathf.Deg2Rad) / 2f / 0.7f;
                    // Tall narrow items, taller than 1.5 times their widest horizontal side yet
                    // under 1.4 m, use the full distance so their height fits the top view too.
                    // Example: 0.2 x 1.0 x 0.2 m gives 1.0 > 0.3 and 1.0 < 1.4, so distSq = dist.
                    if (b.size.y > Mathf.Max(b.size.x, b.size.z) * 1.5f && b.size.y < 1.4f) distSq = dist;
                    Vector3 flat = Vector3.forward, wide = Vector3.right;
                    // flat is the horizontal axis the front views look along and wide is the
                    // side-view axis; when x exceeds 1.3 times z the pair turns a quarter so the
                    // side view looks across the long x side. Example: x 0.8, z 0.2 gives flat =
                    // right and wide = back.
                    if (b.size.x > b.size.z * 1.3f) { flat = Vector3.right; wide = Vector3.back; }
                    // Camera offset directions from the centre: side (nearly level along wide), 3q
                    // (between flat and wide, raised) and top (mostly up, a little along flat).
                    Vector3[] dirs = new Vector3[3];
                    dirs[0] = (wide + Vector3.up * 0.1f).normalized;
                    dirs[1] = (flat + wide * 0.7f + Vector3.up * 0.35f).normalized;
                    dirs[2] = (flat * 0.25f + Vector3.up).normalized;
                    // Armour: the third view looks at the torso from the side, slightly from above.
                    if (d.Id.EndsWith("Chest") || d.Id.EndsWith("Legs")) dirs[2] = (wide + Vector3.up * 0.55f).normalized;
                    // Flat items: the fixed 3q can see the face edge-on; turn the view toward the
                    // face normal (raise it for items lying flat).
                    float sx = b.size.x, sy = b.size.y, sz = b.size.z;
                    // The three sides sorted, middle being the total minus both extremes; sizes
                    // 0.4, 0.05, 0.3 give smallest 0.05, largest 0.4 and middle 0.3.
                    float smallest = Mathf.Min(sx, Mathf.Min(sy, sz));
                    float largest = Mathf.Max(sx, Mathf.Max(sy, sz));
                    float middle = sx + sy + sz - smallest - largest;
                    // An item counts as flat when its thinnest side is under half its middle side;
                    // 0.05 against 0.3 qualifies.
                    if (smallest < 0.5f * middle) {
                        Vector3 base3q = (flat + wide * 0.7f).normalized;
                        // When the thin side is vertical the item lies flat and the 3q is raised
                        // steeply: 0.64 along the horizontal 3q direction plus 0.77 up before
                        // normalising.
                        if (smallest == sy) dirs[1] = (base3q * 0.64f + Vector3.up * 0.77f).normalized;
                        else {
                            Vector3 normal = smallest == sx ? Vector3.right : Vector3.forward;
                            Vector3 turned = dirs[1];
                            // Otherwise the 3q is pushed toward the face normal, a quarter unit
                            // per pass in the sign the view already has, for at most 8 passes,
                            // until its dot with the normal reaches 0.5, that is, the view is at
                            // least 30 degrees off the face plane.
                            for (int k = 0; k < 8 && Mathf.Abs(Vector3.Dot(turned, normal)) < 0.5f; k++) turned = (turned + normal * (Vector3.Dot(turned, normal) < 0f ? -0.25f : 0.25f)).normalized;
                            dirs[1] = turned;
                        }
                        Log("itemphoto " + d.Id + " flat item (sizes cm " + (sx * 100f).ToString("F0") + "/" + (sy * 100f).ToString("F0") + "/" + (sz * 100f).ToString("F0") + "): 3q raised/turned to " + dirs[1].ToString("0.00"));
                    }
                    // cg is true when the id contains Bow or Storm, case-insensitively; such ids
                    // skip the flat-blade rule and, with an arm model, get the limb-plane side
                    // view below.
                    bool cg = d.Id.IndexOf("Bow", StringComparison.OrdinalIgnoreCase) >= 0 || d.Id.IndexOf("Storm", StringComparison.OrdinalIgnoreCase) >= 0;
                    // twoD is the horizontal side that is not the long one under the same 1.3 rule
                    // used for flat and wide.
                    float twoD = b.size.x > b.size.z * 1.3f ? b.size.z : b.size.x;
                    // A flat blade lying down: photograph its face from above instead of its edge.
                    if ((d.Kind == "Relic" || d.Kind == "Weapon") && !cg && Mathf.Max(b.size.x, b.size.z) > 3f * b.size.y && b.size.y < twoD * 0.8f) {
                        // Example: a 1.0 x 0.03 x 0.15 m blade has max horizontal 1.0 > 0.09, twoD
                        // = 0.15 and 0.03 < 0.12, so the side camera moves almost straight up with
                        // a slight lean along wide.
                        dirs[0] = (Vector3.up + wide * 0.12f).normalized;
                        Log("itemphoto " + d.Id + " side view: flat face up (size y " + (b.size.y * 100f).ToString("F1") + " cm vs " + (twoD * 100f).ToString("F1") + " cm), camera from above");
                    }
                    // center and topD are the top view's target and distance; they start from the
                    // whole bounds and distSq and are replaced only for the three pole-arm ids.
                    Vector3 center = b.center;
                    float topD = distSq;
                    if (d.Id == "Glaive" || d.Id == "Halberd" || d.Id == "Trident") {
                        // Pole arms: the top view frames the wider end of the pole (the head),
                        // looking across its narrower side.
                        List<Vector3> wv = new List<Vector3>();
                        // World positions of the vertices of each mesh filter whose renderer is
                        // enabled.
                        foreach (MeshFilter mf in go.GetComponentsInChildren<MeshFilter>()) {
                            if (mf.sharedMesh == null || !mf.GetComponent<Renderer>().enabled) continue;
                            Matrix4x4 mat = mf.transform.localToWorldMatrix;
                            foreach (Vector3 v in mf.sharedMesh.vertices) wv.Add(mat.MultiplyPoint3x4(v));
                        }
                        // la is the index of the longest bounds axis (0 x, 1 y, 2 z), ties going
                        // to the earlier axis; lo and hi are the bounds limits along it.
                        int la = b.size.x >= b.size.y && b.size.x >= b.size.z ? 0 : b.size.y >= b.size.z ? 1 : 2;
                        float lo = b.min[la], hi = b.max[la];
                        // gzl returns the bounds of the vertices within 0.7 m of one end along la,
                        // the high end when highEnd is true and the low end otherwise. The flag
                        // makes the first kept vertex start the bounds; with none kept the default
                        // empty Bounds at the origin comes back.
                        Bounds gzl(bool highEnd) {
                            Bounds bb = new Bounds();
                            bool seen = true;
                            foreach (Vector3 v in wv) {
                                float along = highEnd ? v[la] - (hi - 0.7f) : lo + 0.7f - v[la];
                                if (along < 0f) continue;
                                if (seen) { bb = new Bounds(v, Vector3.zero); seen = false; } else bb.Encapsulate(v);
                            }
                            return bb;
                        }
                        Bounds blade = gzl(true), grip = gzl(false);
                        // The two ends are compared by cross-section, the sum of sizes minus the
                        // size along la, and the larger wins, the high end on ties. Example: a
                        // head end of 0.5 + 0.1 across against a shaft end of 0.05 + 0.05 picks
                        // the head.
                        Bounds sub = blade.size.x + blade.size.y + blade.size.z - blade.size[la] >= grip.size.x + grip.size.y + grip.size.z - grip.size[la] ? blade : grip;
                        center = sub.center;
                        // Of the two axes other than la, the thinner one across the chosen end
                        // becomes the view axis, so the camera faces the end's broad side, lifted
                        // by 0.15 up.
                        int mid = (la + 1) % 3, thin = (la + 2) % 3;
                        if (sub.size[thin] < sub.size[mid]) mid = thin;
                        Vector3 blend = Vector3.zero; blend[mid] = 1f;
                        dirs[2] = (blend + Vector3.up * 0.15f).normalized;
                        // Top distance from the end's diagonal, at least 0.3 m, with a 1.3 margin;
                        // a 0.6 m diagonal gives 1.3 x 0.6 / 0.268 / 2 / 0.7 ≈ 2.08 m.
                        topD = 1.3f * Mathf.Max(0.3f, sub.size.magnitude) / Mathf.Tan(15f * Mathf.Deg2Rad) / 2f / 0.7f;
                    }
                    // Long items come closer in the side shot.
                    float sideScale = d.Id == "Glaive" || d.Id == "Halberd" || d.Id == "Longbow" || Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z)) >= 4f * Mathf.Max(0.02f, Mathf.Min(Mathf.Max(b.size.x, b.size.z), Mathf.Max(b.size.x, b.size.y))) ? 0.78f : 1f;
                    // Vertices for FitView: each renderer adds its world vertices through
                    // WorldVerts, and where that returns false the eight corners of its world
                    // bounds are added instead, bits 0, 1 and 2 of k choosing the sign on x, y and
                    // z.
                    List<Vector3> pts = new List<Vector3>(); foreach (Renderer r in rs) if (!FefRelicGrip.WorldVerts(r, pts)) { Bounds c = r.bounds; for (int k = 0; k < 8; k++) pts.Add(c.center + Vector3.Scale(c.extents, new Vector3((k & 1) == 0 ? -1f : 1f, (k & 2) == 0 ? -1f : 1f, (k & 4) == 0 ? -1f : 1f))); }
                    // The arm model child, searched among inactive children too; only its presence
                    // turns on the oriented shield and bow views and the mace close-ups.
                    Transform useArm = go.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "pelmezo_arm_model");
                    // A relic counts as a shield when its relic record's base is Shield.
                    bool useShield = d.Kind == "Shield" || (d.Kind == "Relic" && FefRelics.Find(d.Id) != null && FefRelics.Find(d.Id).Kind == FefRelics.Base.Shield);
                    // Defaults: the side view uses dirs[0] with world up at a fixed distance; the
                    // 3q always goes through FitView with dirs[1] unless the shield branch
                    // replaces it.
                    Vector3 useDir = dirs[0], useUp = Vector3.up, use3q = dirs[1], use3qUp = Vector3.up;
                    bool useSideCam = false, backShot = false;
                    if (useArm != null && useShield) {
                        // A shield reads best as its face: side shot square on, 3q at 30 deg from the face.
                        Vector3 faceFwd = useArm.TransformDirection(Vector3.forward).normalized, faceUp = useArm.TransformDirection(Vector3.up).normalized;
                        Vector3 faceSide = Vector3.Cross(faceUp, faceFwd).normalized;
                        useDir = faceFwd;
                        useUp = faceUp;
                        // 3q direction 30 degrees off the face toward faceSide: 0.866 of faceFwd
                        // plus 0.5 of faceSide.
                        use3q = (faceFwd * Mathf.Cos(30f * Mathf.Deg2Rad) + faceSide * Mathf.Sin(30f * Mathf.Deg2Rad)).normalized;
                        use3qUp = faceUp;
                        useSideCam = true;
                        backShot = true;
                    } else if (useArm != null && cg) {
                        // Bows: look along the model x axis so the limb plane faces the camera.
                        useDir = useArm.TransformDirection(Vector3.right).normalized;
                        useUp = useArm.TransformDirection(Vector3.up).normalized;
                        useSideCam = true;
                        // The limb-plane direction is flipped when it points downward, so the
                        // camera sits above the bow's level rather than below it.
                        if (useDir.y < 0f) useDir = -useDir;
                    }
                    Vector3 eye, aim;
                    // Oriented views are framed by the vertex fit with the model's own up; others
                    // use the fixed dist, shortened to 0.78 for long items. Example: 0.1 x 1.6 x
                    // 0.3 m has longest 1.6 ≥ 4 x min(0.3, 1.6) = 1.2, so the side camera sits at
                    // 0.78 of dist.
                    if (useSideCam) {
                        FitView(pts, useDir, useUp, 0.7f, out eye, out aim);
                        FefSelfTest180.Shot(d.Id + "_itemph_side.jpg", eye, aim, 30f, FefDevLoop.PhotoPx, dir, useUp);
                    } else {
                        FefSelfTest180.Shot(d.Id + "_itemph_side.jpg", b.center + dirs[0] * dist * sideScale, b.center, 30f, FefDevLoop.PhotoPx, dir);
                    }
                    // The 3q is always fitted to the vertex cloud at 70 %, so its distance follows
                    // the projected silhouette rather than the bounds.
                    FitView(pts, use3q, use3qUp, 0.7f, out eye, out aim);
                    FefSelfTest180.Shot(d.Id + "_itemph_3q.jpg", eye, aim, 30f, FefDevLoop.PhotoPx, dir, use3qUp);
                    // Icon straight from the prefab's shared item data.
                    try {
                        // The icon is read from the registered prefab's shared item data; the
                        // null-conditional chain turns any missing link into a logged no-icon
                        // instead of an exception.
                        Sprite[] ic = ObjectDB.instance.GetItemPrefab(d.Prefab)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_icons;
                        if (ic != null && ic.Length > 0 && ic[0] != null) File.WriteAllBytes(Path.Combine(dir, d.Id + "_itemph_icon.png"), IconPng(ic[0]));
                        else Log("itemphoto " + d.Id + ": no icon");
                    } catch (Exception ex) { Log("itemphoto " + d.Id + ": icon not saved: " + ex.Message); }
                    // s_fitDbg here holds the extents from the 3q FitView just above, since
                    // FitView overwrites it on every call.
                    Log("itemphoto " + d.Id + " framing: " + (useShield ? "shield upright, 3q at 30 deg from the face, side = face square on, back tile" : useSideCam ? "bow side = limb plane (look along model x)" : "standard side") + "; 3q fitted to 70 % from " + pts.Count + " vertices, eye " + eye.ToString("0.00") + " aim " + aim.ToString("0.00") + " " + s_fitDbg);
                    // The top view aims at center from topD, which are the whole bounds and distSq
                    // except for the pole arms.
                    FefSelfTest180.Shot(d.Id + "_itemph_top.jpg", center + dirs[2] * topD, center, 30f, FefDevLoop.PhotoPx, dir);
                    // Shields: the back, with the item turned 180 deg about the horizontal.
                    if (backShot) {
                        // The item turns half a turn about the world x axis through the bounds
                        // centre, its vertices are taken again in that pose, and a second half
                        // turn afterwards puts it back; the arm model turns with it, so its axes
                        // are read again after the turn.
                        go.transform.RotateAround(b.center, Vector3.right, 180f);
                        List<Vector3> ptsFlip = new List<Vector3>(); foreach (Renderer r in rs) FefRelicGrip.WorldVerts(r, ptsFlip);
                        Vector3 flipDir = useArm.TransformDirection(Vector3.forward).normalized;
                        Vector3 flipUp = useArm.TransformDirection(Vector3.up).normalized;
                        // The camera goes to the side opposite the turned face direction, which
                        // shows the back of the shield.
                        FitView(ptsFlip, -flipDir, flipUp, 0.7f, out eye, out aim);
                        FefSelfTest180.Shot(d.Id + "_itemph_back.jpg", eye, aim, 30f, FefDevLoop.PhotoPx, dir, flipUp);
                        go.transform.RotateAround(b.center, Vector3.right, 180f);
                    }
                    if (useArm != null && d.Id == "RelicMaceOfTerror") {
                        // Close-ups of the head: straight on and from the side.
                        Vector3 amber = useArm.TransformPoint(new Vector3(0f, 0.455f, 0f));
                        Vector3 amberFwd = useArm.TransformDirection(Vector3.forward).normalized;
                        Vector3 amberSide = useArm.TransformDirection(Vector3.right).normalized;
                        Vector3 amberUp = useArm.TransformDirection(Vector3.up).normalized;
                        FefSelfTest180.Shot(d.Id + "_itemph_closeup.jpg", amber + amberFwd * 0.7f, amber, 30f, FefDevLoop.PhotoPx, dir, amberUp);
                        FefSelfTest180.Shot(d.Id + "_itemph_closeup34.jpg", amber + (amberFwd + amberSide * 0.8f + amberUp * 0.2f).normalized * 0.7f, amber, 30f, FefDevLoop.PhotoPx, dir, amberUp);
                    }
                    // Helms get a front shot along flat, and chests get a back shot along -flat
                    // plus one from the world back direction, all at dist.
                    if (d.Id.EndsWith("Helm")) FefSelfTest180.Shot(d.Id + "_itemph_front.jpg", b.center + (flat + Vector3.up * 0.1f).normalized * dist, b.center, 30f, FefDevLoop.PhotoPx, dir);
                    if (d.Id.EndsWith("Chest")) {
                        FefSelfTest180.Shot(d.Id + "_itemph_back.jpg", b.center + (-flat + Vector3.up * 0.1f).normalized * dist, b.center, 30f, FefDevLoop.PhotoPx, dir);
                        FefSelfTest180.Shot(d.Id + "_itemph_backsq.jpg", b.center + (Vector3.back + Vector3.up * 0.1f).normalized * dist, b.center, 30f, FefDevLoop.PhotoPx, dir);
                    }
                    if (d.Id.EndsWith("Chest")) {
                        List<Vector3> body = new List<Vector3>();
                        // Chest depth profile: only readable meshes are sampled, from mesh filters
                        // and skinned renderers alike, using their stored vertices moved by the
                        // transform matrix.
                        foreach (MeshFilter mf in go.GetComponentsInChildren<MeshFilter>()) if (mf.sharedMesh != null && mf.sharedMesh.isReadable) { Matrix4x4 m = mf.transform.localToWorldMatrix; foreach (Vector3 v in mf.sharedMesh.vertices) body.Add(m.MultiplyPoint3x4(v)); }
                        foreach (SkinnedMeshRenderer sr in go.GetComponentsInChildren<SkinnedMeshRenderer>()) if (sr.sharedMesh != null && sr.sharedMesh.isReadable) { Matrix4x4 m = sr.transform.localToWorldMatrix; foreach (Vector3 v in sr.sharedMesh.vertices) body.Add(m.MultiplyPoint3x4(v)); }
                        if (body.Count > 0) {
                            float bot = body.Min(w => w.y), top = body.Max(w => w.y);
                            StringBuilder prof = new StringBuilder();
                            // Five levels from bottom to top; at each, vertices within 2 cm in
                            // height and 8 cm sideways of the centre give the largest forward z
                            // offset, and -9 stays when none fall in the window. Example: bottom
                            // 0.2, top 1.0 gives levels 0.2, 0.4, 0.6, 0.8 and 1.0.
                            for (int bi = 0; bi <= 4; bi++) {
                                float yy = Mathf.Lerp(bot, top, bi / 4f);
                                float bz = -9f;
                                foreach (Vector3 w in body) if (Mathf.Abs(w.y - yy) < 0.02f && Mathf.Abs(w.x - b.center.x) < 0.08f) bz = Mathf.Max(bz, w.z - b.center.z);
                                prof.Append(" y" + (yy - bot).ToString("0.00") + ":z" + bz.ToString("0.000"));
                            }
                            Log("itemphoto " + d.Id + " studio front depth (y from the bottom, z from the centre):" + prof);
                        }
                    }
                    int tris = 0;
                    // Triangles of mesh filters and skinned renderers together, every submesh
                    // counted through SafeTris.
                    foreach (MeshFilter mf in go.GetComponentsInChildren<MeshFilter>()) if (mf.sharedMesh != null) tris += SafeTris(mf.sharedMesh);
                    foreach (SkinnedMeshRenderer sr in go.GetComponentsInChildren<SkinnedMeshRenderer>()) if (sr.sharedMesh != null) tris += SafeTris(sr.sharedMesh);
                    // codeModel is true when a direct child is named pelmezo_potion_model or
                    // pelmezo_gear_model, or any descendant, inactive ones included, is named
                    // pelmezo_potion_model or pelmezo_arm_model.
                    bool codeModel = go.transform.Find("pelmezo_potion_model") != null || go.transform.Find("pelmezo_gear_model") != null || go.GetComponentsInChildren<Transform>(true).Any(t => t.name == "pelmezo_potion_model" || t.name == "pelmezo_arm_model");
                    // One JSON object per item: a comma goes before every object except the first,
                    // double quotes in the display name become single quotes, and sizes pass
                    // through J for an invariant decimal point.
                    report.Append((ok > 0 ? "," : "") + "{\"id\":\"" + d.Id + "\",\"name\":\"" + d.Name.Replace("\"", "'") + "\",\"prefab\":\"" + d.Prefab + "\",\"kind\":\"" + d.Kind + "\",\"size\":[" + J(b.size.x) + "," + J(b.size.y) + "," + J(b.size.z) + "],\"renderers\":" + rs.Length + ",\"tris\":" + tris + ",\"codeModel\":" + (codeModel ? "true" : "false") + "}");
                    // Errors in the floater analysis are logged and do not fail the item.
                    try { FloatersLines(go, d.Id, dir); } catch (Exception fx) { Log("itemphoto floaters " + d.Id + ": " + fx.Message); }
                    // ok moves only after the JSON object is appended, keeping the comma rule and
                    // the final count in step.
                    ok++;
                    Log("itemphoto " + d.Id + " center " + b.center.ToString("0.00") + " dist " + J(dist) + " size " + J(fit) + " m, " + rs.Length + " renderers, " + tris + " tris, code model " + codeModel);
                }, 0.2f);
                // Only Worn, Weapon, Shield, Armour and Relic kinds get the body phases; Misc,
                // Part and any other kind stop after the stage shots.
                if ((d.Kind == "Worn" || d.Kind == "Weapon" || d.Kind == "Shield" || d.Kind == "Armour" || d.Kind == "Relic") && player != null) {
                    // Equip the item on the stage character and photograph it on the body.
                    ItemDrop.ItemData worn = null;
                    // worn is set inside this step and read by every later block of this item; it
                    // stays null if the relic could not be given, which skips the held and shield
                    // blocks and the final unequip.
                    yield return Step("itemphoto: " + d.Id + " equipped", () => {
                        Inventory inv = player.GetInventory();
                        // Everything in the inventory is unequipped and removed, iterating a copy
                        // since removal changes the list; unequip failures are swallowed so the
                        // removal still happens.
                        foreach (ItemDrop.ItemData keep in inv.GetAllItems().ToList()) { try { player.UnequipItem(keep, false); } catch { } inv.RemoveItem(keep); }
                        if (d.Kind == "Relic") {
                            FefRelics.Relic rl = FefRelics.Find(d.Id);
                            E(rl != null, "no relic " + d.Id);
                            // Relics are given at their minimum tier, never below 1. If Give
                            // returns an item that is not in the inventory it is treated as
                            // dropped, and the step ends without equipping, leaving worn null.
                            worn = FefRelics.Give(player, rl, Mathf.Max(1, rl.MinTier), "itemphoto");
                            if (worn != null && !inv.GetAllItems().Contains(worn)) {
                                Log("itemphoto " + d.Id + ": Give dropped the relic at the feet (inventory full); photographing the base only");
                                worn = null;
                            }
                            if (worn == null) return;
                        } else {
                            // Other kinds are added straight from the prefab name; a null result
                            // fails the step through the check below.
                            worn = inv.AddItem(d.Prefab, 1, 1, 0, 0L, "", true, false);
                        }
                        E(worn != null, "could not add " + d.Prefab + " to the inventory");
                        bool eq = player.EquipItem(worn, false);
                        // Visible equipment is rebuilt right after EquipItem; errors are logged so
                        // the equip diagnostics line still follows.
                        try { player.SetupVisEquipment(player.m_visEquipment, false); player.m_visEquipment.UpdateVisuals(); } catch (Exception vx) { Log("itemphoto vis refresh: " + vx.Message); }
                        ItemDrop.ItemData.SharedData ws = worn.m_shared;
                        // One diagnostic line with the equip results, item type, drop prefab,
                        // whether that prefab has an attach_skin child, and the current helmet,
                        // shoulder and utility hashes.
                        Log("itemphoto " + d.Id + " EquipItem=" + eq + " equipped=" + player.IsItemEquiped(worn) + " type=" + ws.m_itemType + " drop=" + (worn.m_dropPrefab != null ? worn.m_dropPrefab.name : "null") + " attach_skin=" + (worn.m_dropPrefab != null && worn.m_dropPrefab.transform.Find("attach_skin") != null) + " vis=" + (player.m_visEquipment != null) + " helm=" + (player.m_visEquipment != null ? player.m_visEquipment.m_currentHelmetItemHash.ToString() : "-") + " shoulder=" + (player.m_visEquipment != null ? player.m_visEquipment.m_currentShoulderItemHash.ToString() : "-") + " util=" + (player.m_visEquipment != null ? player.m_visEquipment.m_currentUtilityItemHash.ToString() : "-"));
                    }, 2.5f);
                    yield return Step("itemphoto: " + d.Id + " equipped photographed", () => {
                        // Camera height by item kind / worn slot.
                        float height = 1.1f;
                        if (d.Kind == "Armour") height = d.Id.EndsWith("Helm") ? 1.55f : d.Id.EndsWith("Legs") ? 0.7f : 1.3f;
                        else if (d.Kind == "Weapon" || d.Kind == "Shield" || d.Kind == "Relic") height = 1f;
                        if (d.Kind == "Worn" && FefGearModels.Slots.TryGetValue(d.Id, out GearSlot slot)) {
                            switch (slot) {
                                case GearSlot.Head: case GearSlot.Ioun: height = 1.55f; break;
                                case GearSlot.Neck: case GearSlot.Back: case GearSlot.Chest: case GearSlot.Wings: height = 1.3f; break;
                                case GearSlot.Waist: height = 0.95f; break;
                                case GearSlot.Legs: height = 0.7f; break;
                                case GearSlot.Feet: height = 0.15f; break;
                                default: height = 1f; break;
                            }
                        }
                        // Particle systems within 6 m of the player (squared distance 36) are
                        // stopped and their renderers disabled.
                        foreach (ParticleSystem ps in UnityEngine.Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None)) {
                            Vector3 off = ps.transform.position - player.transform.position;
                            if (off.sqrMagnitude >= 36f) continue;
                            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                            Renderer r = ps.GetComponent<Renderer>();
                            if (r != null) r.enabled = false;
                        }
                        try {
                            // Diagnostic probes, all inside one try so a failure only logs: the
                            // body's Spine2 bone, the animator state, and for each gear wear
                            // component its pieces, renderers, follower bones and per-mesh data.
                            SkinnedMeshRenderer body = player.m_visEquipment != null ? player.m_visEquipment.m_bodyModel : null;
                            Transform spine = body != null && body.bones != null ? body.bones.FirstOrDefault(t => t != null && t.name == "Spine2") : null;
                            Animator anim = player.GetComponentInChildren<Animator>();
                            Log("itemphoto " + d.Id + " body probe: body Spine2 " + (spine != null ? spine.position.ToString("0.00") + " root " + spine.root.name : "none") + " animator " + (anim != null ? anim.cullingMode + " enabled " + anim.enabled : "none") + " frame " + Time.frameCount);
                            foreach (FefGearWear w in UnityEngine.Object.FindObjectsByType<FefGearWear>(FindObjectsSortMode.None)) {
                                StringBuilder sb = new StringBuilder("itemphoto " + d.Id + " worn probe: " + w.ItemId + " pieces " + w.Pieces + " problem " + (w.Problem ?? "none") + " under " + w.transform.root.name + " at " + w.transform.position.ToString("0.00") + "; player " + player.transform.position.ToString("0.00"));
                                foreach (Renderer r in w.GetComponentsInChildren<Renderer>(true)) sb.Append("\n   " + r.name + " enabled " + r.enabled + " active " + r.gameObject.activeInHierarchy + " layer " + r.gameObject.layer + " bounds " + r.bounds.center.ToString("0.00") + " size " + r.bounds.size.ToString("0.00"));
                                foreach (FefGearFollow f in w.GetComponentsInChildren<FefGearFollow>(true)) sb.Append("\n   FOLLOW " + f.name + " bone " + (f.Bone != null ? f.Bone.name + " at " + f.Bone.position.ToString("0.00") + " root " + f.Bone.root.name + " underPlayer " + f.Bone.IsChildOf(player.transform) + " activeBone " + f.Bone.gameObject.activeInHierarchy : "null") + " piece at " + f.transform.position.ToString("0.00") + " frame " + Time.frameCount);
                                foreach (MeshRenderer mr in w.GetComponentsInChildren<MeshRenderer>(true)) {
                                    Mesh mesh = mr.GetComponent<MeshFilter>()?.sharedMesh;
                                    if (mesh == null) continue;
                                    Vector3[] vs = mesh.vertices; int[] tris = mesh.triangles;
                                    double vol = 0.0;
                                    // Signed volume as the sum over triangles of the scalar triple
                                    // product of their three vertices divided by 6; its sign flips
                                    // when the winding is reversed. A negative determinant of the
                                    // local-to-world matrix likewise marks a mirroring transform.
                                    for (int i = 0; i + 2 < tris.Length; i += 3) vol += Vector3.Dot(vs[tris[i]], Vector3.Cross(vs[tris[i + 1]], vs[tris[i + 2]])) / 6.0;
                                    Matrix4x4 lw = mr.transform.localToWorldMatrix;
                                    Transform bone = mr.GetComponent<FefGearFollow>()?.Bone;
                                    StringBuilder mats = new StringBuilder();
                                    foreach (Material m in mr.sharedMaterials) mats.Append((m != null ? (m.shader != null ? m.shader.name : "?") + " cull " + (m.HasProperty("_Cull") ? m.GetInt("_Cull").ToString() : "n/a") + " mode " + (m.HasProperty("_Mode") ? m.GetFloat("_Mode").ToString() : "n/a") : "null") + "; ");
                                    sb.Append("\n   DIAG " + mr.name + " tris " + (tris.Length / 3) + " verts " + vs.Length + " signedVol " + vol.ToString("F5") + " det " + lw.determinant.ToString("G4") + " boneDet " + (bone != null ? bone.localToWorldMatrix.determinant.ToString("G4") : "?") + " boneScale " + (bone != null ? bone.lossyScale.ToString("F3") : "?") + " mats " + mats);
                                }
                                Log(sb.ToString());
                            }
                        } catch (Exception vx) { Log("itemphoto worn probe: " + vx.Message); }
                        // Place runs on every follower under the player before any of the equipped
                        // shots are taken.
                        foreach (FefGearFollow f in player.GetComponentsInChildren<FefGearFollow>()) f.Place();
                        Vector3 mid = player.transform.position + Vector3.up * height;
                        Vector3 fwd = player.transform.forward, side = player.transform.right;
                        string[] igs = new string[] { "front", "side", "3q" };
                        // Front is angled 0.4 toward the player's right, side is square on the
                        // right, and 3q is further round and 0.2 up; all at 3.2 m by default.
                        Vector3[] igd = new Vector3[3]; igd[0] = (fwd + side * 0.4f).normalized; igd[1] = side; igd[2] = (fwd + side * 0.7f + Vector3.up * 0.2f).normalized;
                        float dist = 3.2f;
                        // Worn-focus items reflect the three views across the side axis, which
                        // only negates their side component and so moves the cameras to the
                        // player's left, aiming at 1 m from 4 m; chest-focus items then move to
                        // 1.35 m from 2.6 m.
                        if (FefPotionModels.IsWornFocus(d.Id)) {
                            for (int g3 = 0; g3 < 3; g3++) igd[g3] = Vector3.Reflect(igd[g3], side);
                            mid = player.transform.position + Vector3.up * 1f;
                            dist = 4f;
                            if (FefPotionModels.IsChestFocus(d.Id)) { mid = player.transform.position + Vector3.up * 1.35f; dist = 2.6f; }
                        }
                        for (int g = 0; g < 3; g++) FefSelfTest180.Shot(d.Id + "_itemph_eq_" + igs[g] + ".jpg", mid + igd[g] * dist, mid, 30f, FefDevLoop.PhotoPx, dir);
                        // A back shot from 3.2 m behind the target for ids ending in Chest, Legs
                        // or Helm or starting with Robe.
                        if (d.Id.EndsWith("Chest") || d.Id.EndsWith("Legs") || d.Id.EndsWith("Helm") || d.Id.StartsWith("Robe")) FefSelfTest180.Shot(d.Id + "_itemph_eq_back.jpg", mid - fwd * 3.2f, mid, 30f, FefDevLoop.PhotoPx, dir);
                        if (d.Id == "PlateChest") {
                            // The hip dump runs only for the id PlateChest, after the equipped
                            // shots.
                            try { FefSelfTest268.HipDump(player, m => Log(m)); } catch (Exception hx) { Log("hipdump failed: " + hx.Message); }
                        }
                        // Worn renderers, and the front depth profile of those that belong to the item.
                        try {
                            foreach (SkinnedMeshRenderer sm in player.GetComponentsInChildren<SkinnedMeshRenderer>()) {
                                Log("itemphoto worn renderer " + sm.name + " mesh=" + (sm.sharedMesh != null ? sm.sharedMesh.name : "-") + " parent=" + (sm.transform.parent != null ? sm.transform.parent.name : "-"));
                                // Only renderers whose mesh or object name mentions the id or
                                // prefab, or whose object name contains attach_skin, are profiled;
                                // every skinned renderer is still listed.
                                if (sm.sharedMesh != null && (sm.sharedMesh.name.Contains(d.Id) || sm.sharedMesh.name.Contains(d.Prefab) || sm.gameObject.name.Contains(d.Prefab) || sm.gameObject.name.Contains(d.Id) || sm.gameObject.name.Contains("attach_skin"))) {
                                    // The skinned pose is baked into a new mesh and moved into the
                                    // player's local space, so y is height and z is forward
                                    // relative to the player; the mesh is destroyed after its
                                    // profile.
                                    Mesh bk = new Mesh(); sm.BakeMesh(bk);
                                    Matrix4x4 mtx = player.transform.worldToLocalMatrix * sm.transform.localToWorldMatrix;
                                    float ylo = 0f, yhi = 0f; bool first = true;
                                    Vector3[] bakedVerts = bk.vertices;
                                    List<Vector3> pts2 = new List<Vector3>(); foreach (Vector3 p in bakedVerts) pts2.Add(mtx.MultiplyPoint3x4(p));
                                    // Height range of the baked vertices, seeded from the first
                                    // one.
                                    foreach (Vector3 p in pts2) { if (first) { ylo = yhi = p.y; first = false; } ylo = Mathf.Min(ylo, p.y); yhi = Mathf.Max(yhi, p.y); }
                                    StringBuilder prof = new StringBuilder();
                                    for (int k = 0; k <= 4; k++) {
                                        float yy = Mathf.Lerp(ylo, yhi, k / 4f);
                                        float bz = -9f;
                                        // Same five-level profile as the studio one, but around
                                        // the player's centreline (|x| under 8 cm) and with y
                                        // shown in player space instead of from the bottom.
                                        foreach (Vector3 p in pts2) { if (Mathf.Abs(p.y - yy) < 0.02f && Mathf.Abs(p.x) < 0.08f) bz = Mathf.Max(bz, p.z); }
                                        prof.Append(" y" + yy.ToString("0.00") + ":z" + bz.ToString("0.000"));
                                    }
                                    Log("itemphoto " + d.Id + " worn front depth (renderer " + sm.name + ", y " + ylo.ToString("0.00") + ".." + yhi.ToString("0.00") + "):" + prof.ToString());
                                    UnityEngine.Object.Destroy(bk);
                                }
                            }
                        } catch (Exception mx) { Log("itemphoto worn depth: " + mx.Message); }
                        // Only head-height targets of 1.55 m reach 1.5; they get three closer
                        // shots from 2.2 m aimed 0.1 m above a transform named Head, or at 1.55 m
                        // when none is found.
                        if (height >= 1.5f) {
                            Vector3 midH = player.transform.position + Vector3.up * 1.55f;
                            foreach (Transform tr in player.GetComponentsInChildren<Transform>()) if (tr.name == "Head") { midH = tr.position + Vector3.up * 0.1f; break; }
                            for (int g = 0; g < 3; g++) FefSelfTest180.Shot(d.Id + "_itemph_eq_headtall_" + igs[g] + ".jpg", midH + igd[g] * 2.2f, midH, 30f, FefDevLoop.PhotoPx, dir);
                        }
                        Log("itemphoto " + d.Id + " equipped views written");
                    }, 0.2f);
                    // Plate chests: photograph the cheer pose with the arms raised.
                    if ((d.Id == "PlateChest" || d.Id == "HalfPlateChest" || d.Id == "BreastplateChest") && player != null) {
                        bool lagDiag = false;
                        if (lagDiag) FefSelfTest268.LagDiagHeader(player, Log);
                        // The animator is kept from being culled for the cheer, and its previous
                        // mode is put back after the arms are lowered.
                        Animator cheerAnim = player.GetComponentInChildren<Animator>();
                        AnimatorCullingMode cheerCull = cheerAnim != null ? cheerAnim.cullingMode : AnimatorCullingMode.AlwaysAnimate;
                        if (cheerAnim != null) { cheerAnim.cullingMode = AnimatorCullingMode.AlwaysAnimate; Log("lagdiag: animator cullingMode " + cheerCull + " -> AlwaysAnimate for this cheer"); }
                        yield return Step("itemphoto: " + d.Id + " arms raised", () => {
                            // StartEmote's result is only logged; false does not fail the step.
                            bool started = player.StartEmote("cheer", true);
                            Log("itemphoto " + d.Id + " cheer emote started " + started);
                        }, lagDiag ? 0f : 0.8f);
                        if (lagDiag) yield return LagDiagFrames(player, 0.8f, 0f, Log);
                        // Two captures of the raised pose, after 0.6 s and then a further 0.5 s,
                        // each taken at end of frame.
                        for (int ph = 0; ph < 2; ph++) {
                            string upErr = null;
                            if (lagDiag) {
                                yield return LagDiagFrames(player, ph == 0 ? 0.6f : 0.5f, ph == 0 ? 0.8f : 1.4f, Log);
                            } else {
                                yield return new WaitForSeconds(ph == 0 ? 0.6f : 0.5f);
                            }
                            yield return new WaitForEndOfFrame();
                            // The shots run in a try that keeps any error in upErr because C# does
                            // not allow yield return inside a try block with a catch; the next
                            // Step rethrows it so the failure is reported as a step.
                            try {
                                Vector3 m2 = player.transform.position + Vector3.up * 1.3f;
                                Vector3 f2 = player.transform.forward, s2 = player.transform.right;
                                FefSelfTest180.Shot(d.Id + "_itemph_eq_up" + ph + "_front.jpg", m2 + f2 * 3.2f, m2, 30f, FefDevLoop.PhotoPx, dir);
                                FefSelfTest180.Shot(d.Id + "_itemph_eq_up" + ph + "_3q.jpg", m2 + (f2 + s2 * 0.7f + Vector3.up * 0.2f).normalized * 3.2f, m2, 30f, FefDevLoop.PhotoPx, dir);
                            } catch (Exception upx) { upErr = upx.GetType().Name + ": " + upx.Message; }
                            yield return Step("itemphoto: " + d.Id + " arms raised photographed " + ph + " (end of frame)", () => { if (upErr != null) throw new Exception(upErr); }, 0f);
                        }
                        // StopEmote errors are only logged so the culling mode below is still
                        // restored.
                        yield return Step("itemphoto: " + d.Id + " arms lowered", () => {
                            try { player.StopEmote(); } catch (Exception sx) { Log("itemphoto stop emote: " + sx.Message); }
                        }, 1f);
                        if (cheerAnim != null) cheerAnim.cullingMode = cheerCull;
                    }
                    // Weapons, relics and shields: drawn into the hand and photographed there.
                    if ((d.Kind == "Weapon" || d.Kind == "Relic" || d.Kind == "Shield") && player != null && worn != null) {
                        // heldErr carries an exception out of the try below to a later Step, for
                        // the same reason as upErr; the block requires worn, so a relic that Give
                        // dropped is skipped.
                        string heldErr = null;
                        try { ClearMobs(player, Log); } catch { }
                        yield return Step("itemphoto: " + d.Id + " drawn", () => {
                            try {
                                // Draws the equipped items into the hands and rebuilds the visible
                                // equipment.
                                player.ShowHandItems(false, true);
                                player.SetupVisEquipment(player.m_visEquipment, false);
                                player.m_visEquipment.UpdateVisuals();
                            } catch (Exception sx) { Log("itemphoto show hand items: " + sx.Message); }
                        }, 1.5f);
                        Animator heldAnim = player.GetComponentInChildren<Animator>();
                        AnimatorCullingMode heldCull = heldAnim != null ? heldAnim.cullingMode : AnimatorCullingMode.AlwaysAnimate;
                        if (heldAnim != null) heldAnim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                        // Waits 0.8 s and then for end of frame, so measurements and shots use the
                        // pose of a rendered frame after the draw.
                        yield return new WaitForSeconds(0.8f);
                        yield return new WaitForEndOfFrame();
                        try {
                            // HeldMeasure logs grip, shape and shield data and returns the centre
                            // of the held item's bounds, used below as the target of the bow side
                            // shots.
                            Vector3 ba = HeldMeasure(player, d.Id, false, Log);
                            VisEquipment vbv = player.m_visEquipment;
                            // fz is true only when the left hand holds an instance and the right
                            // holds none, which marks a left-held item.
                            bool fz = vbv != null && vbv.m_leftItemInstance != null && vbv.m_rightItemInstance == null;
                            Log("itemphoto held " + d.Id + " hand " + (fz ? "LEFT" : "right"));
                            // Hand clearance is measured for right-held items, and for bows and
                            // RelicStormcaller whichever hand holds them.
                            if (!fz || d.Id.IndexOf("Bow", StringComparison.OrdinalIgnoreCase) >= 0 || d.Id == "RelicStormcaller") FefSelfTest268.HandClear(player, d.Id, fz, Log);
                            // Distance from the right hand bones of every skin to the item's attach point.
                            try {
                                VisEquipment hvq = player.m_visEquipment;
                                GameObject hiq = hvq != null ? hvq.m_rightItemInstance : null;
                                if (hiq != null) {
                                    // The attach point is the right-hand instance's parent
                                    // position, or its own position without a parent; each
                                    // right-hand bone of every skin, finger and attach bones
                                    // excluded by name, is logged with its distance in cm.
                                    Vector3 attach = hiq.transform.parent != null ? hiq.transform.parent.position : hiq.transform.position;
                                    foreach (SkinnedMeshRenderer smr in player.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                                        foreach (Transform bt in smr.bones)
                                            if (bt != null && bt.name.IndexOf("RightHand", StringComparison.OrdinalIgnoreCase) >= 0 && bt.name.IndexOf("Attach", StringComparison.OrdinalIgnoreCase) < 0 && bt.name.IndexOf("Index", StringComparison.OrdinalIgnoreCase) < 0 && bt.name.IndexOf("Thumb", StringComparison.OrdinalIgnoreCase) < 0 && bt.name.IndexOf("Middle", StringComparison.OrdinalIgnoreCase) < 0 && bt.name.IndexOf("Ring", StringComparison.OrdinalIgnoreCase) < 0 && bt.name.IndexOf("Pinky", StringComparison.OrdinalIgnoreCase) < 0)
                                                Log("itemphoto held " + d.Id + " HANDCHECK skin " + smr.name + " bone " + bt.name + " to item attach " + ((bt.position - attach).magnitude * 100f).ToString("F1") + " cm; item parent " + (hiq.transform.parent != null ? hiq.transform.parent.name : "none") + ", animator cull was " + heldCull);
                                } else Log("itemphoto held " + d.Id + " HANDCHECK no right item instance");
                            } catch (Exception hex) { Log("itemphoto held HANDCHECK failed: " + hex.Message); }
                            // Left-hand items are shot from the other side so they are not mirrored.
                            Vector3 mid = player.transform.position + Vector3.up * 1f;
                            Vector3 fwd = player.transform.forward, side = player.transform.right;
                            // hand is the player's right for right-held items and the left
                            // otherwise, so the side and 3q views look from the holding side at
                            // 2.4 m.
                            Vector3 hand = fz ? -side : side;
                            Vector3[] hd = new Vector3[3];
                            hd[0] = fwd;
                            hd[1] = hand;
                            hd[2] = (fwd + hand * 0.7f + Vector3.up * 0.2f).normalized;
                            string[] hg = new string[] { "front", "side", "3q" };
                            for (int g = 0; g < 3; g++) FefSelfTest180.Shot(d.Id + "_itemph_held_" + hg[g] + ".jpg", mid + hd[g] * (2.4f), mid, 30f, FefDevLoop.PhotoPx, dir);
                            // Grip target: 0.3 m toward the hand by default, replaced by the hand
                            // transform when known, then averaged with the held item's parent
                            // position; the camera sits 1 m out on the hand side.
                            Vector3 grip = mid + hand * 0.3f;
                            try {
                                Transform fist = player.m_visEquipment != null ? (fz ? player.m_visEquipment.m_leftHand : player.m_visEquipment.m_rightHand) : null;
                                if (fist != null) grip = fist.position;
                            } catch { }
                            try {
                                GameObject item = fz ? vbv.m_leftItemInstance : vbv.m_rightItemInstance;
                                if (item != null && item.transform.parent != null) grip = (grip + item.transform.parent.position) * 0.5f;
                            } catch { }
                            FefSelfTest180.Shot(d.Id + "_itemph_held_grip.jpg", grip + hand * 1f + fwd * 0.1f + Vector3.up * 0.1f, grip, 30f, FefDevLoop.PhotoPx, dir);
                            // Bows: both sides, aimed at the held bow's centre.
                            if (d.Id.IndexOf("Bow", StringComparison.OrdinalIgnoreCase) >= 0 || d.Id.IndexOf("Stormcaller", StringComparison.OrdinalIgnoreCase) >= 0) {
                                // Bows and Stormcaller are shot from 1.7 m on each side of the
                                // held bounds centre.
                                FefSelfTest180.Shot(d.Id + "_itemph_held_bowside_r.jpg", ba + side * 1.7f, ba, 30f, FefDevLoop.PhotoPx, dir);
                                FefSelfTest180.Shot(d.Id + "_itemph_held_bowside_l.jpg", ba - side * 1.7f, ba, 30f, FefDevLoop.PhotoPx, dir);
                            }
                            Log("itemphoto " + d.Id + " held views written");
                        } catch (Exception hx) { heldErr = hx.GetType().Name + ": " + hx.Message; }
                        // Culling is restored before the step whether or not the try above failed.
                        if (heldAnim != null) heldAnim.cullingMode = heldCull;
                        yield return Step("itemphoto: " + d.Id + " held photographed (end of frame)", () => { if (heldErr != null) throw new Exception(heldErr); }, 0.2f);
                    }
                    // Shield face phase: plain shields, or relics whose equipped item type is
                    // Shield, and only when an item is equipped.
                    if ((d.Kind == "Shield" || (d.Kind == "Relic" && worn != null && worn.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)) && player != null && worn != null) {
                        yield return Step("itemphoto: " + d.Id + " shield drawn", () => {
                            try {
                                player.ShowHandItems(false, true);
                                player.SetupVisEquipment(player.m_visEquipment, false);
                                player.m_visEquipment.UpdateVisuals();
                            } catch (Exception sx) { Log("itemphoto show hand items: " + sx.Message); }
                        }, 1.5f);
                        yield return Step("itemphoto: " + d.Id + " shield face photographed", () => {
                            // HeldMeasure in shield mode looks at the left-hand instance first;
                            // its return value is not needed here.
                            HeldMeasure(player, d.Id, true, Log);
                            Vector3 fwd = player.transform.forward, side = player.transform.right;
                            // Default target 1 m up and 0.25 m to the player's left, replaced by
                            // the left hand's position when known; the camera stands 1.1 m in
                            // front of it.
                            Vector3 mid = player.transform.position + Vector3.up * 1f - side * 0.25f;
                            try {
                                Transform lh = player.m_visEquipment != null ? player.m_visEquipment.m_leftHand : null;
                                if (lh != null) mid = lh.position;
                            } catch { }
                            FefSelfTest180.Shot(d.Id + "_itemph_eq_shieldface.jpg", mid + fwd * 1.1f - side * 0.1f + Vector3.up * 0.05f, mid, 30f, FefDevLoop.PhotoPx, dir);
                            Log("itemphoto " + d.Id + " shield face written");
                        }, 0.2f);
                    }
                    // The equipped item is unequipped and removed so the next item starts with
                    // nothing worn.
                    if (worn != null) {
                        player.UnequipItem(worn, false);
                        player.GetInventory().RemoveItem(worn);
                    }
                }
                if (go != null) {
                    // Objects with a valid network view are removed through ZNetScene, everything
                    // else through Object.Destroy; go is cleared so nothing later refers to the
                    // removed object.
                    ZNetView zv = go.GetComponent<ZNetView>();
                    if (zv != null && zv.IsValid() && ZNetScene.instance != null) ZNetScene.instance.Destroy(go); else UnityEngine.Object.Destroy(go);
                    go = null;
                }
            }
            // The wanted list names every row that passed the filters, including those that failed
            // to register or photograph, so the report shows what was asked for beside what was
            // written.
            report.Append("],\"wanted\":[" + string.Join(",", defs.Select(x => "\"" + x.Id + "\"").ToArray()) + "]}");
            // Report name from the family string with commas turned into underscores: "f3,parts"
            // writes itemph-f3_parts.json.
            File.WriteAllText(Path.Combine(dir, "itemph-" + fam.Replace(',', '_') + ".json"), report.ToString(), new UTF8Encoding(false));
            if (photoAnim != null) photoAnim.cullingMode = photoAnimCull;
            // Passes only when every row was photographed; 7 photographed of 9 rows fails with "7
            // of 9".
            yield return Step("itemphoto: " + ok + " of " + defs.Count + " items photographed", () => E(ok == defs.Count, ok + " of " + defs.Count), 0f);
        }

        /// <summary>
        /// Debug text with the mean and extents of the last FitView call, read by Run's framing log
        /// line.
        /// </summary>
        static string s_fitDbg = "";

        // Frames a point cloud seen along dir so its projected extent fills `fill` of a 30 deg view.
        static void FitView(List<Vector3> pts, Vector3 dir, Vector3 upHint, float fill, out Vector3 eye, out Vector3 aim) {
            // Camera basis: back points toward the eye, right is upHint cross back and up
            // completes it; when upHint is parallel to dir, forward stands in for it when building
            // right.
            dir = dir.normalized;
            Vector3 back = -dir;
            Vector3 right = Vector3.Cross(upHint, back);
            if (right.sqrMagnitude < 0.0001f) right = Vector3.Cross(Vector3.forward, back);
            right.Normalize();
            Vector3 up = Vector3.Cross(back, right).normalized;
            // The mean is the first point plus the average offset from it, which keeps the summed
            // values small when world coordinates are large.
            Vector3 mean = Vector3.zero;
            if (pts.Count > 0) {
                Vector3 p0 = pts[0];
                foreach (Vector3 p in pts) mean += p - p0;
                mean = p0 + mean / pts.Count;
            }
            // Extents of the cloud along right, up and back, measured from the mean.
            float rLo = 1e9f, rHi = -1e9f, uLo = 1e9f, uHi = -1e9f, fLo = 1e9f, fHi = -1e9f;
            foreach (Vector3 p in pts) {
                Vector3 rel = p - mean;
                float pr = Vector3.Dot(rel, right), pu = Vector3.Dot(rel, up), pf = Vector3.Dot(rel, back);
                rLo = Mathf.Min(rLo, pr); rHi = Mathf.Max(rHi, pr);
                uLo = Mathf.Min(uLo, pu); uHi = Mathf.Max(uHi, pu);
                fLo = Mathf.Min(fLo, pf); fHi = Mathf.Max(fHi, pf);
            }
            // An empty cloud returns early with the aim at the zero mean and the eye 1 unit along
            // dir from it.
            if (pts.Count == 0) { eye = mean + dir; aim = mean; return; }
            // The aim is the centre of the projected box, not the mean, so lopsided items are
            // still centred in the view.
            aim = mean + right * ((rLo + rHi) * 0.5f) + up * ((uLo + uHi) * 0.5f);
            s_fitDbg = "mean " + mean.ToString("0.000") + " r[" + rLo.ToString("0.000") + "," + rHi.ToString("0.000") + "] u[" + uLo.ToString("0.000") + "," + uHi.ToString("0.000") + "] f[" + fLo.ToString("0.000") + "," + fHi.ToString("0.000") + "]";
            // Distance so the larger projected side fills fill of the 30-degree view, plus half
            // the depth so the near face rather than the centre sits at that distance. Example:
            // 0.5 wide, 0.3 high, 0.2 deep at 0.7 gives 0.5 / (1.4 x 0.268) ≈ 1.33 plus 0.1 ≈ 1.43
            // m.
            float dist = Mathf.Max(0.02f, Mathf.Max(rHi - rLo, uHi - uLo)) / (fill * 2f * Mathf.Tan(15f * Mathf.Deg2Rad)) + (fHi - fLo) * 0.5f;
            eye = aim + dir * dist;
        }

        /// <summary>
        /// At most three decimals in the invariant culture, so the JSON always uses a dot: 1.23456
        /// gives 1.235 and 2 gives 2.
        /// </summary>
        static string J(float f) { return f.ToString("0.###", CultureInfo.InvariantCulture); }

        /// <summary>
        /// Triangles as the index counts of all submeshes summed in a long, divided by 3 and cast;
        /// submeshes of 300 and 600 indices give 300.
        /// </summary>
        static int SafeTris(Mesh m) { long t = 0; for (int s = 0; s < m.subMeshCount; s++) t += m.GetIndexCount(s); return (int)(t / 3); }

        // Plate chest hips: body vertices in the band of the hip lames that reach the lame
        // surface (or have no lame beside them), and per 15 deg sector the lowest lame ring
        // against the body below it.
        static void HipDump(Player player, System.Action<string> log) {
            // Everything is moved into the player's local space with this matrix, so heights and
            // radii do not depend on where the player stands or faces.
            Matrix4x4 w2l = player.transform.worldToLocalMatrix;
            List<Vector3> lame = new List<Vector3>();
            // Lame vertices come from every mesh filter whose name starts with
            // pelmezo_gear_PlateChest_Hips, inactive ones included.
            foreach (MeshFilter mf in player.GetComponentsInChildren<MeshFilter>(true)) if (mf.name.StartsWith("pelmezo_gear_PlateChest_Hips") && mf.sharedMesh != null) { Matrix4x4 m = w2l * mf.transform.localToWorldMatrix; foreach (Vector3 v in mf.sharedMesh.vertices) lame.Add(m.MultiplyPoint3x4(v)); }
            if (lame.Count == 0) { log("hipdump: no lame vertices (pelmezo_gear_PlateChest_Hips)"); return; }
            float ylo = lame.Min(v => v.y), yhi = lame.Max(v => v.y);
            log("hipdump: " + lame.Count + " lame vertices, y " + ylo.ToString("0.000") + ".." + yhi.ToString("0.000"));
            // Body-named renderers can include the head; size discriminates the torso.
            List<Vector3> bv = new List<Vector3>();
            foreach (SkinnedMeshRenderer smr in player.GetComponentsInChildren<SkinnedMeshRenderer>()) {
                // Skinned renderers with fewer than 500 vertices or a name starting with pelmezo_
                // are skipped, so the gear's own skins never count as body.
                if (smr.sharedMesh == null || smr.sharedMesh.vertexCount < 500 || smr.name.StartsWith("pelmezo_")) continue;
                Mesh bk = new Mesh(); smr.BakeMesh(bk);
                Matrix4x4 mtx = w2l * smr.transform.localToWorldMatrix;
                // Only baked body vertices within 2 cm beyond the lame height range are kept.
                foreach (Vector3 v in bk.vertices) { Vector3 p = mtx.MultiplyPoint3x4(v); if (p.y > ylo - 0.02f && p.y < yhi + 0.02f) bv.Add(p); }
                UnityEngine.Object.Destroy(bk);
            }
            // Angle and radius around the lame's mean vertical axis.
            float cx = lame.Average(v => v.x), cz = lame.Average(v => v.z);
            // Angles from Atan2(x, z), so 0 degrees points along the player's forward and positive
            // angles turn toward +x.
            System.Func<Vector3, float> angleOf = p => Mathf.Atan2(p.x - cx, p.z - cz) * Mathf.Rad2Deg;
            System.Func<Vector3, float> radiusOf = q => Mathf.Sqrt((q.x - cx) * (q.x - cx) + (q.z - cz) * (q.z - cz));
            List<string> ofMatch = new List<string>();
            int viol = 0;
            foreach (Vector3 p in bv) {
                float a = angleOf(p);
                float rb = radiusOf(p);
                float rl = 0f;
                bool hit = false;
                foreach (Vector3 q in lame) {
                    // A body vertex is matched against lame vertices within 3 cm in height and 8
                    // degrees in angle; rl is the largest lame radius among them.
                    if (Mathf.Abs(q.y - p.y) < 0.03f && Mathf.Abs(Mathf.DeltaAngle(angleOf(q), a)) < 8f) {
                        hit = true;
                        rl = Mathf.Max(rl, radiusOf(q));
                    }
                }
                // A violation is a body vertex with no lame beside it, or one not at least 4 mm
                // inside the lame radius; all are counted but only the first 40 are logged in
                // detail.
                if (!hit || rb > rl - 0.004f) {
                    viol++;
                    if (ofMatch.Count < 40) ofMatch.Add("hipdump poke a=" + a.ToString("0") + " y=" + p.y.ToString("0.000") + " rb=" + rb.ToString("0.000") + " rl=" + (hit ? rl.ToString("0.000") : "none"));
                }
            }
            log("hipdump: " + bv.Count + " body vertices in the band, " + viol + " at or past the lame surface");
            foreach (string s in ofMatch) log(s);
            // 24 sectors of 15 degrees from -180; each compares the widest radius of its lowest
            // lame ring (within 3 cm of the lowest lame y) with the widest body vertex less than 6
            // cm above that y. Sector -180 covers -180 to -165, centred on -172.5.
            for (int s = -180; s < 180; s += 15) {
                List<Vector3> sub = lame.Where(q => Mathf.Abs(Mathf.DeltaAngle(angleOf(q), s + 7.5f)) <= 7.5f).ToList();
                if (sub.Count == 0) { log("hipdump sector " + s + ": no lame"); continue; }
                float lowY = sub.Min(q => q.y);
                float r = sub.Where(q => q.y < lowY + 0.03f).Max(radiusOf);
                List<Vector3> bodyLow = bv.Where(p => Mathf.Abs(Mathf.DeltaAngle(angleOf(p), s + 7.5f)) <= 7.5f && p.y < lowY + 0.06f).ToList();
                log("hipdump sector " + s + ": lame low y=" + lowY.ToString("0.000") + " r=" + r.ToString("0.000") + " | body in the low 6 cm: " + (bodyLow.Count != 0 ? "maxr=" + bodyLow.Max(radiusOf).ToString("0.000") : "none"));
            }
        }

        // The bow string: material, mesh channels, and its end points against the limb ends at rest, full draw and the last draw.
        static void HeldBowString(GameObject inst, string id, System.Action<string> Log) {
            try {
                // Nothing is logged when the instance has no string component.
                FefRelicString fs = inst.GetComponentInChildren<FefRelicString>(true);
                if (fs == null) return;
                MeshRenderer fm = fs.GetComponent<MeshRenderer>();
                Material fmv = fm != null ? fm.sharedMaterial : null;
                Mesh sm = fs.GetComponent<MeshFilter>().sharedMesh;
                Texture ft = null;
                try { ft = fmv != null ? fmv.mainTexture : null; } catch { }
                // Logs the string material, its colour and texture and the mesh channel counts;
                // the mainTexture read has its own guard so a shader without one does not stop the
                // line.
                Log("itemphoto held " + id + " STRING material " + (fmv != null ? fmv.name + " shader " + fmv.shader.name + " _Color " + (fmv.HasProperty("_Color") ? fmv.GetColor("_Color").ToString("F3") : "-") + " tex " + (ft != null ? ft.name : "-") : "null") + " mesh uv " + sm.uv.Length + " colors " + sm.colors.Length + " tangents " + sm.tangents.Length + " normals " + sm.normals.Length);
                Log("itemphoto held " + id + " STRING normals length min " + fs.NormalMin.ToString("F3") + " max " + fs.NormalMax.ToString("F3") + " (want about 1); active material path: " + fs.Active);
                Log("itemphoto held " + id + " STRING ours renderer " + FefRelicString.DescribeRenderer(fm) + " | material " + FefRelicString.Describe(fmv));
                // Lists the instance's other renderers, leaving out particles, the arm model and
                // the string itself.
                foreach (Renderer rx in inst.GetComponentsInChildren<Renderer>(true)) {
                    if (rx is ParticleSystemRenderer) continue;
                    if (rx.name == "pelmezo_arm_model" || rx.name == "pelmezo_bowstring") continue;
                    Log("itemphoto held " + id + " STRING vanilla renderer " + FefRelicString.DescribeRenderer(rx) + " enabled=" + rx.enabled + " | material " + FefRelicString.Describe(rx.sharedMaterials.Length > 0 ? rx.sharedMaterials[0] : null));
                }
                Func<Vector3, string> pt = v => "(" + (v.x * 100f).ToString("F1") + "," + (v.y * 100f).ToString("F1") + "," + (v.z * 100f).ToString("F1") + ")";
                // A negative LastDraw is clamped to 0; the string is rebuilt at draw 0, 1 and that
                // value in turn, logging its end points and the limb-end nocks each time.
                float lastD = Mathf.Max(0f, fs.LastDraw);
                Transform par = fs.transform.parent;
                MeshFilter armMf = par != null ? par.GetComponent<MeshFilter>() : null;
                Vector3[] limb = armMf != null && armMf.sharedMesh != null && armMf.sharedMesh.isReadable ? armMf.sharedMesh.vertices : null;
                foreach (float d in new float[] { 0f, 1f, lastD }) {
                    fs.Build(d);
                    string line = "itemphoto held " + id + " STRING ENDS draw " + d.ToString("F2") + " (bow-local cm): string A " + pt(fs.EndA) + " B " + pt(fs.EndB) + ", limb-end nocks A " + pt(fs.NockA) + " B " + pt(fs.NockB);
                    // Only a draw equal to the last one within 0.0001 adds the limb comparison, so
                    // with lastD of 0 or 1 an earlier line gets it too; the limb data needs a
                    // readable mesh on the string's parent.
                    if (limb != null && Mathf.Abs(d - lastD) < 0.0001f) {
                        foreach (Vector3 end in new Vector3[] { fs.EndA, fs.EndB }) {
                            Vector3 ext = Vector3.zero, sum = Vector3.zero; float best = -1f; int nn = 0;
                            // For each string end: the limb vertex farthest along y on the same
                            // side as the end (Mathf.Sign gives 1 for 0), and the centroid of limb
                            // vertices within 2 cm of the end.
                            foreach (Vector3 v in limb) if (Mathf.Sign(v.y) == Mathf.Sign(end.y) && Mathf.Abs(v.y) > best) { best = Mathf.Abs(v.y); ext = v; }
                            foreach (Vector3 v in limb) if ((v - end).magnitude < 0.02f) { sum += v; nn++; }
                            line += " | side " + (end.y < 0f ? "-" : "+") + ": limb extreme vertex " + pt(ext) + " (" + ((ext - end).magnitude * 100f).ToString("F1") + " cm from the string end, tip cap included), limb vertices within 2 cm " + nn + (nn > 0 ? " centroid " + pt(sum / nn) + " (" + ((sum / nn - end).magnitude * 100f).ToString("F1") + " cm)" : "");
                        }
                    }
                    Log(line);
                }
                // The string is left built at the last draw value once the measurements are done.
                fs.Build(lastD);
            } catch (Exception sx) { Log("itemphoto held " + id + " string measure failed: " + sx.Message); }
        }

        // The held bow in its attach frame and in the hand frame: grip centre, tips, bulge direction.
        static void HeldBowSide(GameObject inst, Transform hand, List<Vector3> p, Vector3 ax, System.Action<string> Log, string id) {
            Transform tr = inst.transform;
            Vector3 pivot = tr.position;
            // lp and hp express a world direction in the instance's and the hand's local axes, in
            // cm; InverseTransformDirection ignores scale, so the numbers reflect rotation only.
            Func<Vector3, string> lp = w => { Vector3 l = tr.InverseTransformDirection(w) * 100f; return "(" + l.x.ToString("F1") + "," + l.y.ToString("F1") + "," + l.z.ToString("F1") + ")"; };
            Func<Vector3, string> hp = w => { Vector3 l = hand.InverseTransformDirection(w) * 100f; return "(" + l.x.ToString("F1") + "," + l.y.ToString("F1") + "," + l.z.ToString("F1") + ")"; };
            float lo = 1e9f, hi = -1e9f;
            // Range of the vertices along ax.
            foreach (Vector3 v in p) { float d = Vector3.Dot(v, ax); lo = Mathf.Min(lo, d); hi = Mathf.Max(hi, d); }
            Vector3 la = Vector3.zero, ha = Vector3.zero, fa = Vector3.zero; int nl = 0, nh = 0, nf = 0;
            float along = Vector3.Dot(pivot, ax);
            foreach (Vector3 v in p) {
                float d = Vector3.Dot(v, ax);
                // Lower tip, upper tip and grip are the averages of vertices within 3 cm of the
                // low end, the high end and the pivot's position along ax.
                if (d < lo + 0.03f) { la += v; nl++; }
                if (d > hi - 0.03f) { ha += v; nh++; }
                if (Mathf.Abs(d - along) < 0.03f) { fa += v; nf++; }
            }
            // Any empty group means too few vertices, and the method logs and returns.
            if (nl == 0 || nh == 0 || nf == 0) { Log("itemphoto held " + id + " BOWSIDE too few vertices"); return; }
            la /= nl; ha /= nh; fa /= nf;
            Vector3 mid = (la + ha) * 0.5f, ta = (ha - la).normalized;
            float bulge = 0f; Vector3 bb = Vector3.zero;
            // The bulge is the vertex farthest from the line through the two tips, measured
            // perpendicular to it; bb is that offset's unit direction.
            foreach (Vector3 v in p) { Vector3 dd = v - la; Vector3 off = dd - ta * Vector3.Dot(dd, ta); if (off.magnitude > bulge) { bulge = off.magnitude; bb = off.normalized; } }
            // bb is divided by 100 before lp and hp because both multiply by 100, so the bulge
            // direction prints as a unit vector.
            string msg = "itemphoto held " + id + " BOWSIDE attach-frame cm (hand-frame cm): grip centre from fist " + lp(fa - pivot) + " (" + hp(fa - pivot) + "), grip->tip-line midpoint " + lp(mid - fa) + " (" + hp(mid - fa) + "), grip->upper tip " + lp(ha - fa) + ", grip->lower tip " + lp(la - fa) + ", bulge dir (farthest from tip line, unit) " + lp(bb / 100f) + " (" + hp(bb / 100f) + "), dot(grip->tipmid, bulge) " + (Vector3.Dot(mid - fa, bb) * 100f).ToString("F1") + " cm";
            // Only the first enabled renderer with string in its name adds its bounds centre.
            foreach (Renderer rx in inst.GetComponentsInChildren<Renderer>(true))
                if (rx.name.ToLowerInvariant().Contains("string") && rx.enabled) {
                    msg += ", STRING midpoint from grip " + lp(rx.bounds.center - fa) + " (" + hp(rx.bounds.center - fa) + ")";
                    break;
                }
            Log(msg);
        }

        // The held blade's cross-section over distance from the fist, in 2 cm slices.
        static void HeldBladeProfile(List<Vector3> p0, Vector3 ax, Vector3 fist, System.Action<string> Log, string id) {
            // ax is flipped when the vertex mean lies behind the fist, so positive distances run
            // from the fist toward the blade.
            Vector3 pv = Vector3.zero; foreach (Vector3 v in p0) pv += v; pv /= p0.Count;
            if (Vector3.Dot(pv - fist, ax) < 0f) ax = -ax;
            // The long axis of the points flattened onto the cross-section plane gives the width
            // direction d1; d2, perpendicular to ax and d1, gives the thickness.
            List<Vector3> pl = new List<Vector3>(p0.Count); foreach (Vector3 v in p0) pl.Add(v - ax * Vector3.Dot(v, ax));
            Vector3 d1 = FefRelicGrip.LongAxis(pl);
            Vector3 d2 = Vector3.Cross(ax, d1).normalized;
            float[] lo1 = new float[40], hi1 = new float[40], lo2 = new float[40], hi2 = new float[40];
            for (int i = 0; i < 40; i++) { lo1[i] = lo2[i] = 1e9f; hi1[i] = hi2[i] = -1e9f; }
            float along0 = Vector3.Dot(fist, ax);
            foreach (Vector3 v in p0) {
                // 2 cm bins: the offset from the fist times 50, floored, plus 6, so bin 0 starts
                // at -12 cm and bin 39 at 66 cm. A vertex 10.5 cm out gives floor(5.25) + 6 = 11,
                // printed as 10; vertices outside the 40 bins are dropped.
                int b = (int)Mathf.Floor((Vector3.Dot(v, ax) - along0) * 50f) + 6;
                if (b < 0 || b >= 40) continue;
                float a = Vector3.Dot(v, d1), c = Vector3.Dot(v, d2);
                lo1[b] = Mathf.Min(lo1[b], a); hi1[b] = Mathf.Max(hi1[b], a);
                lo2[b] = Mathf.Min(lo2[b], c); hi2[b] = Mathf.Max(hi2[b], c);
            }
            System.Text.StringBuilder dump = new System.Text.StringBuilder();
            // Each bin prints width x thickness in cm, or - when no vertex fell in it and hi is
            // still below lo.
            for (int b = 0; b < 40; b++) dump.Append(((b - 6) * 2) + ":" + (hi1[b] >= lo1[b] ? ((hi1[b] - lo1[b]) * 100f).ToString("F1") + "x" + ((hi2[b] - lo2[b]) * 100f).ToString("F1") : "-") + ' ');
            Log("itemphoto held " + id + " BLADEPROFILE (cm along the blade axis from the fist: width-by-thickness of the 2 cm slice; bins -12..66): " + dump);
        }

        /// <summary>
        /// PNG bytes for a sprite: when it fills its whole readable texture the texture is encoded
        /// directly, otherwise the texture is drawn into a temporary sRGB render texture and the
        /// sprite's rect read back, which also serves unreadable textures and atlas sprites.
        /// </summary>
        static byte[] IconPng(Sprite sp) {
            Texture2D tex = sp.texture;
            Rect r = sp.textureRect;
            if (tex.isReadable && r.width == tex.width && r.height == tex.height) return tex.EncodeToPNG();
            RenderTexture rt = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            // The previous active render texture is restored and the temporary one released in
            // finally, even if reading or encoding throws.
            RenderTexture prev = RenderTexture.active;
            try {
                Graphics.Blit(tex, rt);
                RenderTexture.active = rt;
                Texture2D t = new Texture2D((int)r.width, (int)r.height, TextureFormat.RGBA32, false);
                // ReadPixels copies the sprite rect from the active render texture into the new
                // texture at its origin.
                t.ReadPixels(r, 0, 0); t.Apply(false, false);
                byte[] png = t.EncodeToPNG();
                UnityEngine.Object.Destroy(t);
                return png;
            } finally { RenderTexture.active = prev; RenderTexture.ReleaseTemporary(rt); }
        }

        // Clearance between the held item and the hand: the closest body vertex (or hand/arm
        // bone proxy) to the item's vertices on the blade side and on the pommel side.
        static void HandClear(Player player, string id, bool leftHeld, System.Action<string> Log) {
            try {
                VisEquipment vis = player.m_visEquipment;
                // leftHeld picks the left or right held instance; without one it logs and returns.
                GameObject inst = leftHeld ? vis.m_leftItemInstance : vis.m_rightItemInstance;
                if (inst == null) { Log("itemphoto held " + id + " HANDCLEAR no item instance"); return; }
                Vector3 attach = inst.transform.parent != null ? inst.transform.parent.position : inst.transform.position;
                List<Vector3> item = new List<Vector3>();
                foreach (Renderer r in inst.GetComponentsInChildren<Renderer>(true))
                    if (!(r is ParticleSystemRenderer) && r.enabled && r.gameObject.activeInHierarchy) FefRelicGrip.WorldVerts(r, item);
                // Fewer than 20 vertices from the enabled renderers is reported as unreadable.
                if (item.Count < 20) { Log("itemphoto held " + id + " HANDCLEAR item vertices unreadable"); return; }
                Vector3 ax = FefRelicGrip.LongAxis(item).normalized;
                Vector3 sum = Vector3.zero;
                // The long axis is oriented toward the bulk of the item as seen from the attach
                // point, so positive along means the blade side.
                foreach (Vector3 v in item) sum += v - attach;
                if (Vector3.Dot(sum, ax) < 0f) ax = -ax;
                List<Vector3> body = new List<Vector3>();
                int smrs = 0, baked = 0;
                string source = "mesh";
                foreach (SkinnedMeshRenderer smr in player.GetComponentsInChildren<SkinnedMeshRenderer>(true)) {
                    smrs++;
                    // Body vertices come from active skinned renderers that are not part of this
                    // item or either held instance, and only those within 30 cm of the attach
                    // point (0.09 is 0.3 squared) are kept.
                    if (smr == null || !smr.gameObject.activeInHierarchy || smr.transform.IsChildOf(inst.transform)) continue;
                    if (vis.m_leftItemInstance != null && smr.transform.IsChildOf(vis.m_leftItemInstance.transform)) continue;
                    if (vis.m_rightItemInstance != null && smr.transform.IsChildOf(vis.m_rightItemInstance.transform)) continue;
                    List<Vector3> sv = new List<Vector3>();
                    if (!FefRelicGrip.WorldVerts(smr, sv)) continue;
                    baked++;
                    foreach (Vector3 v in sv) if ((v - attach).sqrMagnitude < 0.09f) body.Add(v);
                }
                float pad = 0f;
                // With no such vertices the fallback uses hand, arm and finger bones within 30 cm
                // plus the midpoint to each bone's parent, with a 3 cm pad later taken off each
                // distance; the HashSet visits a bone shared by several skins once.
                if (body.Count == 0) {
                    source = "bone proxy (smr " + smrs + ", baked " + baked + ")";
                    pad = 0.03f;
                    HashSet<Transform> seen = new HashSet<Transform>();
                    foreach (SkinnedMeshRenderer smr in player.GetComponentsInChildren<SkinnedMeshRenderer>(true)) {
                        foreach (Transform bone in smr.bones) {
                            if (bone == null || !seen.Add(bone) || bone.IsChildOf(inst.transform)) continue;
                            string bn = bone.name;
                            if (bn.IndexOf("Attach", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                            if (bn.IndexOf("Hand", StringComparison.OrdinalIgnoreCase) < 0 && bn.IndexOf("Arm", StringComparison.OrdinalIgnoreCase) < 0 && bn.IndexOf("Index", StringComparison.OrdinalIgnoreCase) < 0 && bn.IndexOf("Middle", StringComparison.OrdinalIgnoreCase) < 0 && bn.IndexOf("Ring", StringComparison.OrdinalIgnoreCase) < 0 && bn.IndexOf("Pinky", StringComparison.OrdinalIgnoreCase) < 0 && bn.IndexOf("Thumb", StringComparison.OrdinalIgnoreCase) < 0) continue;
                            if ((bone.position - attach).sqrMagnitude > 0.09f) continue;
                            body.Add(bone.position);
                            if (bone.parent != null) body.Add((bone.position + bone.parent.position) * 0.5f);
                        }
                    }
                }
                if (body.Count == 0) { Log("itemphoto held " + id + " HANDCLEAR no body vertices or bones near the hand (smr " + smrs + ", baked " + baked + ")"); return; }
                float bladeMin = 1e9f, wristMin = 1e9f;
                string bladeAt = "-", wristAt = "-";
                // Every second item vertex is tested, skipping those within 3 cm of the axis or
                // more than 45 cm along it; the nearest body point, less the pad and floored at 0,
                // goes to the blade side when along is zero or more and to the wrist side
                // otherwise.
                for (int i = 0; i < item.Count; i += 2) {
                    Vector3 rel = item[i] - attach;
                    float along = Vector3.Dot(rel, ax) * 100f;
                    float radial = (rel - ax * Vector3.Dot(rel, ax)).magnitude * 100f;
                    if (radial < 3f || Mathf.Abs(along) > 45f) continue;
                    float best = 1e9f;
                    foreach (Vector3 q in body) { float dd = (q - item[i]).sqrMagnitude; if (dd < best) best = dd; }
                    best = Mathf.Max(0f, Mathf.Sqrt(best) - pad) * 100f;
                    if (along >= 0f) {
                        if (best < bladeMin) { bladeMin = best; bladeAt = "a " + along.ToString("F1") + " radial " + radial.ToString("F1"); }
                    } else if (best < wristMin) { wristMin = best; wristAt = "a " + along.ToString("F1") + " radial " + radial.ToString("F1"); }
                }
                // A side with no tested vertex keeps its 1e9 start and prints -.
                Log("itemphoto held " + id + " HANDCLEAR (" + source + ") body points " + body.Count + ", item verts " + item.Count + ": guard/blade side min " + (bladeMin > 1e8f ? "-" : bladeMin.ToString("F1")) + " cm (" + bladeAt + "), pommel/wrist side min " + (wristMin > 1e8f ? "-" : wristMin.ToString("F1")) + " cm (" + wristAt + ")");
            } catch (Exception hx) { Log("itemphoto held " + id + " HANDCLEAR failed: " + hx.Message); }
        }

        // Removes creatures within 60 m of the stage character (which is made invulnerable).
        static void ClearMobs(Player player, System.Action<string> Log) {
            if (player == null) return;
            // God mode is requested first, with failures ignored, so the player is not hurt during
            // the photos.
            try { player.SetGodMode(true); } catch { }
            int n = 0;
            // The type check skips every Player, not only the local one.
            foreach (Character c in UnityEngine.Object.FindObjectsOfType<Character>()) {
                if (c == null || c is Player) continue;
                if ((c.transform.position - player.transform.position).sqrMagnitude > 60f * 60f) continue;
                ZNetView zv = c.GetComponent<ZNetView>();
                // Objects with a valid network view go through ZNetScene.Destroy and others
                // through Object.Destroy, the same rule Run uses to end each item.
                if (zv != null && zv.IsValid() && ZNetScene.instance != null) ZNetScene.instance.Destroy(c.gameObject); else UnityEngine.Object.Destroy(c.gameObject);
                n++;
            }
            if (n > 0) Log("itemphoto ClearMobs: removed " + n + " creature(s) near the stage character");
        }

        /// <summary>
        /// Logs renderer, grip, shape and shield measurements of the held item and returns the
        /// centre of its enabled renderers' bounds; on an exception or without an instance or hand
        /// it returns a point 1 m above the player.
        /// </summary>
        static Vector3 HeldMeasure(Player player, string id, bool shield, System.Action<string> Log) {
            try {
                var vis = player.m_visEquipment;
                // Shields are looked for in the left hand and other items in the right, falling
                // back to the other hand when that one holds nothing.
                GameObject armInst = shield ? vis.m_leftItemInstance : vis.m_rightItemInstance;
                Transform hand = shield ? vis.m_leftHand : vis.m_rightHand;
                if (armInst == null) {
                    armInst = shield ? vis.m_rightItemInstance : vis.m_leftItemInstance;
                    hand = shield ? vis.m_rightHand : vis.m_leftHand;
                }
                if (armInst == null || hand == null) { Log("itemphoto held " + id + ": no item instance or hand"); return player.transform.position + Vector3.up; }
                Func<Vector3, string> cmv = v => "(" + (v.x * 100f).ToString("F1") + "," + (v.y * 100f).ToString("F1") + "," + (v.z * 100f).ToString("F1") + ")cm";
                Func<Vector3, string> uv = v => "(" + v.x.ToString("F2") + "," + v.y.ToString("F2") + "," + v.z.ToString("F2") + ")";
                Bounds b = default;
                bool first = true;
                // Every renderer is logged, but only enabled, active ones widen the bounds b;
                // string renderers get one extra line.
                foreach (Renderer rd in armInst.GetComponentsInChildren<Renderer>(true)) {
                    if (rd is ParticleSystemRenderer) continue;
                    SkinnedMeshRenderer skin = rd as SkinnedMeshRenderer;
                    Mesh m = skin != null ? skin.sharedMesh : rd.GetComponent<MeshFilter>()?.sharedMesh;
                    Material[] mats = rd.sharedMaterials;
                    System.Text.StringBuilder sb = new System.Text.StringBuilder();
                    foreach (Material mt in mats) {
                        if (mt == null) { sb.Append("null;"); continue; }
                        Texture tx = null; try { tx = mt.mainTexture; } catch { }
                        sb.Append(mt.name + "/" + (tx != null ? tx.name : "-") + "/" + mt.shader.name + ";");
                    }
                    string ms = "";
                    if (m != null) {
                        Vector3 s = m.bounds.size;
                        int axis = s.x >= s.y && s.x >= s.z ? 0 : s.y >= s.z ? 1 : 2;
                        Vector3 ax = axis == 0 ? Vector3.right : axis == 1 ? Vector3.up : Vector3.forward;
                        ms = " meshLocal " + cmv(s) + " longLocal " + "XYZ"[axis] + " longWorldDir " + uv(rd.transform.TransformDirection(ax).normalized) + " lossy " + uv(rd.transform.lossyScale);
                    }
                    Log("itemphoto held " + id + " renderer " + rd.name + " on " + rd.transform.parent?.name + " enabled=" + rd.enabled + " type=" + rd.GetType().Name + " worldBounds size " + cmv(rd.bounds.size) + " centre " + cmv(rd.bounds.center - hand.position) + ms + " mats " + sb);
                    if (!rd.enabled || !rd.gameObject.activeInHierarchy) continue;
                    if (first) { b = rd.bounds; first = false; } else b.Encapsulate(rd.bounds);
                    if (rd.name.ToLowerInvariant().Contains("string")) Log("itemphoto held " + id + " STRING renderer " + rd.name + " bounds size " + cmv(rd.bounds.size) + " centre " + cmv(rd.bounds.center - hand.position));
                }
                if (first) { Log("itemphoto held " + id + ": no renderer"); return b.center; }
                try {
                    List<Vector3> mp = new List<Vector3>();
                    int missed = 0;
                    List<Vector3> gp = new List<Vector3>();
                    // mp gathers all enabled vertices for the axis and shape; gp leaves out string
                    // renderers and feeds the grip slice, profiles and blade measures.
                    foreach (Renderer rd in armInst.GetComponentsInChildren<Renderer>(true)) {
                        if (rd is ParticleSystemRenderer || !rd.enabled || !rd.gameObject.activeInHierarchy) continue;
                        if (!FefRelicGrip.WorldVerts(rd, mp)) missed++;
                        if (!rd.name.ToLowerInvariant().Contains("string")) FefRelicGrip.WorldVerts(rd, gp);
                    }
                    if (mp.Count < 20) { Log("itemphoto held " + id + " GRIP unreadable meshes (" + missed + "), no vertex measure"); }
                    else {
                        Vector3 ax = FefRelicGrip.LongAxis(mp);
                        // The long axis sign is fixed to point toward +z, or +y when z is zero, so
                        // repeated runs print the same direction.
                        if (ax.z < 0f || (ax.z == 0f && ax.y < 0f)) ax = -ax;
                        Vector3 pivot = armInst.transform.position;
                        // Grip diameters come from the slice of gp within 4 cm either side of the
                        // instance's pivot along ax.
                        bool tapered = FefRelicGrip.Slice(gp, pivot, ax, 0.04f, out float dmax, out float dmin, out int nn);
                        Log("itemphoto held " + id + " GRIP AT FIST (slice +-4 cm of the attach point) diameter max " + (dmax * 100f).ToString("F2") + " cm min " + (dmin * 100f).ToString("F2") + " cm, vertices " + nn + (tapered ? "" : " (too few)") + ", long axis " + uv(ax) + ", unreadable renderers " + missed + ", attach-to-hand " + ((pivot - hand.position).magnitude * 100f).ToString("F1") + " cm");
                        FefRelicGrip.BowStats(mp, ax, out float span, out float depth);
                        // Held shields: the plane of the shield against the hand.
                        if (id.Contains("Shield") || id == "RelicDawnplate" || id == "RelicLastStand" || id == "RelicWyrmscaleAegis") {
                            Vector3 nm = FefRelicGrip.PlaneNormal(mp);
                            // The shield plane normal is turned to face along the hand's forward
                            // before its angle and stand-off are measured.
                            if (Vector3.Dot(nm, hand.forward) < 0f) nm = -nm;
                            Vector3 c = Vector3.zero;
                            foreach (Vector3 v in mp) c += v; c /= mp.Count;
                            Log("itemphoto held " + id + " SHIELD plane normal " + uv(nm) + " angle to hand forward " + Vector3.Angle(nm, hand.forward).ToString("F0") + " deg, plane stand-off from the hand " + (Mathf.Abs(Vector3.Dot(c - hand.position, nm)) * 100f).ToString("F1") + " cm, centre offset in the plane " + ((c - hand.position - nm * Vector3.Dot(c - hand.position, nm))).magnitude.ToString("F3") + " m");
                        }
                        if (id.ToLowerInvariant().Contains("bow") || id.Contains("Storm")) Log("itemphoto held " + id + " PROFILE 12 stations tip to tip, centreline offset from the tip line toward the bulge (cm, string excluded): " + FefRelicGrip.Profile(gp, ax, 12));
                        if (id.ToLowerInvariant().Contains("bow") || id.Contains("Storm")) HeldBowSide(armInst, hand, gp, ax, Log, id);
                        if (id.StartsWith("Sword") || id == "RelicSunBlade" || id == "RelicWyrmfang" || id == "RelicDefender" || id == "RelicLuckBlade" || id == "RelicScimitarOfSpeed" || id == "RelicTidecaller") HeldBladeProfile(gp, ax, pivot, Log, id);
                        HeldBowString(armInst, id, Log);
                        Log("itemphoto held " + id + " SHAPE enabled-only length along axis " + (span * 100f).ToString("F1") + " cm, curve depth (max distance from the tip-to-tip line) " + (depth * 100f).ToString("F1") + " cm, long axis " + uv(ax) + " angle to hand forward " + Vector3.Angle(ax, hand.forward).ToString("F0") + " deg");
                    }
                } catch (Exception gx) { Log("itemphoto held " + id + " grip measure failed: " + gx.Message); }
                // Summary: the bounds centre's offset from the hand in world and hand-local terms,
                // with the hand's axes.
                Vector3 rel = b.center - hand.position;
                Vector3 hloc = hand.InverseTransformDirection(rel);
                Log("itemphoto held " + id + " TOTAL worldBounds size " + cmv(b.size) + " longest " + (Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z)) * 100f).ToString("F1") + " cm, centre offset from hand " + cmv(rel) + " (hand-local " + cmv(hloc) + ") hand " + hand.name + " fwd " + uv(hand.forward) + " up " + uv(hand.up) + " right " + uv(hand.right));
                MeshFilter arm = armInst.GetComponentsInChildren<MeshFilter>(true).FirstOrDefault(f => f.name == "pelmezo_arm_model");
                if (arm != null && arm.sharedMesh != null && arm.sharedMesh.isReadable) {
                    Vector3[] vs = arm.sharedMesh.vertices;
                    Bounds mb = arm.sharedMesh.bounds;
                    Vector3 sc = arm.transform.lossyScale;
                    Vector3 ws = Vector3.Scale(mb.size, new Vector3(Mathf.Abs(sc.x), Mathf.Abs(sc.y), Mathf.Abs(sc.z)));
                    float[] sizes = new float[] { ws.x, ws.y, ws.z }.OrderByDescending(x => x).ToArray();
                    int axis = ws.x >= ws.y && ws.x >= ws.z ? 0 : ws.y >= ws.z ? 1 : 2;
                    float dmin = float.MaxValue;
                    // Arm model cross-sections in 2 cm slices from -25 to +25 cm along its longest
                    // scaled axis; each slice with at least 8 vertices gives its larger cross
                    // extent, and the smallest of those is the grip diameter. Scale is taken by
                    // absolute value per axis.
                    for (float c = -0.25f; c <= 0.25f; c += 0.02f) {
                        float oa = 1e9f, ob = -1e9f, od = 1e9f, oe = -1e9f;
                        int nn = 0;
                        foreach (Vector3 v in vs) {
                            float d = v[axis] * Mathf.Abs(sc[axis]);
                            if (d < c || d > c + 0.02f) continue;
                            int j = (axis + 1) % 3, k = (axis + 2) % 3;
                            float aa = v[j] * Mathf.Abs(sc[j]), ee = v[k] * Mathf.Abs(sc[k]);
                            oa = Mathf.Min(oa, aa); ob = Mathf.Max(ob, aa); od = Mathf.Min(od, ee); oe = Mathf.Max(oe, ee);
                            nn++;
                        }
                        if (nn >= 8) dmin = Mathf.Min(dmin, Mathf.Max(ob - oa, oe - od));
                    }
                    Log("itemphoto held " + id + " MODEL length " + (sizes[0] * 100f).ToString("F1") + " cm, width " + (sizes[1] * 100f).ToString("F1") + " cm, depth " + (sizes[2] * 100f).ToString("F1") + " cm, grip diameter (thinnest slice within 25 cm of the grip) " + (dmin * 100f).ToString("F1") + " cm");
                }
                // Shield mode also takes the renderer with the largest bounds diagonal and treats
                // its thinnest local mesh axis as the plane normal.
                if (shield) {
                    Renderer pr = null;
                    float ps = 0f;
                    foreach (Renderer rd in armInst.GetComponentsInChildren<Renderer>(true)) {
                        if (rd is ParticleSystemRenderer || (rd.GetComponent<MeshFilter>() == null && !(rd is SkinnedMeshRenderer))) continue;
                        float s = rd.bounds.size.magnitude;
                        if (s > ps) { ps = s; pr = rd; }
                    }
                    SkinnedMeshRenderer pskin = pr as SkinnedMeshRenderer;
                    Mesh pm = pskin != null ? pskin.sharedMesh : pr?.GetComponent<MeshFilter>()?.sharedMesh;
                    if (pm != null) {
                        Vector3 s = pm.bounds.size;
                        int axis = s.x <= s.y && s.x <= s.z ? 0 : s.y <= s.z ? 1 : 2;
                        Vector3 n = pr.transform.TransformDirection(axis == 0 ? Vector3.right : axis == 1 ? Vector3.up : Vector3.forward).normalized;
                        // Forearm direction runs from the hand's parent to the hand. A normal at
                        // 90 degrees to it gives a tilt of 0; at 30 degrees, min(30, 150) = 30
                        // gives a tilt of 60.
                        Vector3 fwd = (hand.position - hand.parent.position).normalized;
                        float tilt = Mathf.Abs(90f - Mathf.Min(Vector3.Angle(n, fwd), 180f - Vector3.Angle(n, fwd)));
                        Log("itemphoto held " + id + " SHIELD plane normal " + uv(n) + " (thin local axis " + "XYZ"[axis] + ", thickness " + (s[axis] * 100f).ToString("F1") + " cm local) forearm dir " + uv(fwd) + " normal-vs-forearm angle " + Vector3.Angle(n, fwd).ToString("F0") + " deg (90 = lying flat on the forearm), plane tilt off forearm " + tilt.ToString("F0") + " deg, diameter (world-bounds largest side) " + (Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z)) * 100f).ToString("F1") + " cm, hand offset " + cmv(rel));
                    }
                }
                return b.center;
            } catch (Exception mx) { Log("itemphoto held measure " + id + " failed: " + mx.Message); }
            return player.transform.position + Vector3.up;
        }

        // The follower piece to watch: one under the player, preferably on the left arm.
        static FefGearFollow LagDiagPiece(Player player) {
            // Considers active followers with a bone that are under the player or follow a bone
            // under it; the first found is kept unless a later one follows a bone ending in
            // LeftArm.
            FefGearFollow best = null;
            foreach (FefGearFollow f in UnityEngine.Object.FindObjectsOfType<FefGearFollow>()) {
                if (f == null || f.Bone == null || !f.isActiveAndEnabled) continue;
                if (!f.transform.IsChildOf(player.transform) && !f.Bone.IsChildOf(player.transform)) continue;
                if (best == null || (f.Bone.name.EndsWith("LeftArm") && !best.Bone.name.EndsWith("LeftArm"))) best = f;
            }
            return best;
        }

        /// <summary>
        /// Returns the first bone of this skin with the given name, or null when there is none or
        /// the skin has no bones.
        /// </summary>
        static Transform LagDiagSame(SkinnedMeshRenderer r, string name) {
            if (r == null || r.bones == null) return null;
            foreach (Transform t in r.bones) if (t != null && t.name == name) return t;
            return null;
        }

        static void LagDiagHeader(Player player, System.Action<string> Log) {
            try {
                // Logs whether the player is the local one, each animator's state, the chosen
                // piece and, per skin, whether its same-named bone is the very transform the piece
                // follows.
                FefGearFollow piece = LagDiagPiece(player);
                Animator[] anims = player.GetComponentsInChildren<Animator>(true);
                Log("lagdiag header: local=" + (player == Player.m_localPlayer) + " animators=" + anims.Length + " [" + string.Join("; ", anims.Select(a => a.name + " en=" + a.enabled + " act=" + a.gameObject.activeInHierarchy + " cull=" + a.cullingMode + " upd=" + a.updateMode).ToArray()) + "]");
                if (piece == null) { Log("lagdiag header: no PelmezoGearFollow found under the player"); return; }
                Log("lagdiag header: piece=" + piece.name + " parent=" + (piece.transform.parent != null ? piece.transform.parent.name : "none") + " underPlayer=" + piece.transform.IsChildOf(player.transform) + " bone=" + piece.Bone.name + " boneRoot=" + piece.Bone.root.name + " boneUnderPlayer=" + piece.Bone.IsChildOf(player.transform));
                foreach (SkinnedMeshRenderer smr in player.GetComponentsInChildren<SkinnedMeshRenderer>(true)) {
                    Transform same = LagDiagSame(smr, piece.Bone.name);
                    Log("lagdiag header: smr=" + smr.name + " enabled=" + smr.enabled + " visible=" + smr.isVisible + " active=" + smr.gameObject.activeInHierarchy + " rootBone=" + (smr.rootBone != null ? smr.rootBone.name + " root=" + smr.rootBone.root.name : "none") + " sameBone=" + (same == null ? "none" : same == piece.Bone ? "SAME transform" : "OTHER transform (" + same.GetInstanceID() + " vs " + piece.Bone.GetInstanceID() + ")"));
                }
            } catch (Exception lx) { Log("lagdiag header: " + lx.GetType().Name + ": " + lx.Message); }
        }

        // Per-frame log of the follower piece against its bone and the baked body, for `secs` seconds.
        static IEnumerator LagDiagFrames(Player player, float secs, float t0, System.Action<string> Log) {
            // Runs for secs seconds of game time, logging once per end of frame; t0 is added to
            // the printed time so consecutive calls form one timeline.
            float start = Time.time;
            while (Time.time - start < secs) {
                yield return new WaitForEndOfFrame();
                try {
                    FefGearFollow piece = LagDiagPiece(player);
                    if (piece == null) continue;
                    StringBuilder sb = new StringBuilder();
                    Vector3 placed = piece.transform.position;
                    // The expected position is the translation column of the bone matrix times
                    // Offset times Local; placedMinusExpect is how far the piece sits from it.
                    Vector3 expect = (piece.Bone.localToWorldMatrix * piece.Offset * piece.Local).GetColumn(3);
                    sb.AppendFormat(CultureInfo.InvariantCulture, "lagdiag t={0:F2} f={1} bone={2} boneWorld=({3:F3},{4:F3},{5:F3}) placedMinusExpect={6:F3} boneRot=({7:F1},{8:F1},{9:F1})",
                        t0 + Time.time - start, Time.frameCount, piece.Bone.name, piece.Bone.position.x, piece.Bone.position.y, piece.Bone.position.z, (placed - expect).magnitude,
                        piece.Bone.eulerAngles.x, piece.Bone.eulerAngles.y, piece.Bone.eulerAngles.z);
                    sb.AppendFormat(CultureInfo.InvariantCulture, " timeScale={0:F2} inFixed={1} fixedDt={2:F4}",
                        Time.timeScale, Time.inFixedTimeStep, Time.fixedDeltaTime);
                    foreach (SkinnedMeshRenderer smr in player.GetComponentsInChildren<SkinnedMeshRenderer>(false)) {
                        if (!smr.enabled || smr.name != "body") continue;
                        // The skin named body is baked into the shared scratch mesh each frame to
                        // log its bake bounds and highest vertex beside the renderer bounds.
                        if (s_lagBake == null) s_lagBake = new Mesh();
                        smr.BakeMesh(s_lagBake);
                        Vector3[] vs = s_lagBake.vertices;
                        Vector3 top = Vector3.zero; float topY = float.MinValue;
                        foreach (Vector3 v in vs) if (v.y > topY) { topY = v.y; top = v; }
                        Vector3 bc = smr.bounds.center;
                        sb.AppendFormat(CultureInfo.InvariantCulture,
                            " | bake: bounds=({0:F3},{1:F3},{2:F3}) size=({3:F3},{4:F3},{5:F3}) topVert=({6:F3},{7:F3},{8:F3}) rendererBounds=({9:F3},{10:F3},{11:F3})",
                            s_lagBake.bounds.center.x, s_lagBake.bounds.center.y, s_lagBake.bounds.center.z,
                            s_lagBake.bounds.size.x, s_lagBake.bounds.size.y, s_lagBake.bounds.size.z,
                            top.x, top.y, top.z, bc.x, bc.y, bc.z);
                    }
                    // For every other enabled skin holding a same-named bone that is a different
                    // transform, that bone's position and distance from the followed bone are
                    // added.
                    foreach (SkinnedMeshRenderer smr in player.GetComponentsInChildren<SkinnedMeshRenderer>(false)) {
                        if (!smr.enabled) continue;
                        Transform same = LagDiagSame(smr, piece.Bone.name);
                        if (same == null || same == piece.Bone) continue;
                        sb.AppendFormat(CultureInfo.InvariantCulture, " | {0}.{1}=({2:F3},{3:F3},{4:F3}) d={5:F3}",
                            smr.name, same.name, same.position.x, same.position.y, same.position.z, (same.position - piece.Bone.position).magnitude);
                    }
                    Log(sb.ToString());
                } catch (Exception lx) { Log("lagdiag frame: " + lx.GetType().Name + ": " + lx.Message); }
            }
        }

        // Floating parts of each code-built mesh of the item, appended to floaters.txt (tab-separated: id, part, gap in mm).
        static void FloatersLines(GameObject go, string id, string dir) {
            StringBuilder sb = new StringBuilder();
            int mc = 0; int ac = 0; HashSet<string> dd = new HashSet<string>();
            List<KeyValuePair<Mesh, Transform>> ks = new List<KeyValuePair<Mesh, Transform>>();
            // Meshes of mesh filters and skinned renderers, inactive ones included, each paired
            // with the transform it is drawn under.
            foreach (MeshFilter mf in go.GetComponentsInChildren<MeshFilter>(true)) if (mf.sharedMesh != null) ks.Add(new KeyValuePair<Mesh, Transform>(mf.sharedMesh, mf.transform));
            foreach (SkinnedMeshRenderer smr in go.GetComponentsInChildren<SkinnedMeshRenderer>(true)) if (smr.sharedMesh != null) ks.Add(new KeyValuePair<Mesh, Transform>(smr.sharedMesh, smr.transform));
            foreach (KeyValuePair<Mesh, Transform> ms in ks) {
                // Only meshes whose names are in GearMesh.Built are analysed; others do not count
                // toward mc.
                if (!GearMesh.Built.TryGetValue(ms.Key.name, out GearMesh gm)) continue;
                if (!dd.Add(ms.Key.name)) continue; // a mesh shared by several renderers counts once
                mc++;
                Vector3 sv = ms.Value.lossyScale;
                // Uniform scale for the analysis is the mean absolute lossy scale, at least 1e-6;
                // a scale of (2, 2, -2) gives 2.
                float s = Mathf.Max(1e-6f, (Mathf.Abs(sv.x) + Mathf.Abs(sv.y) + Mathf.Abs(sv.z)) / 3f);
                string note;
                List<GearMesh.FloaterInfo> fs = gm.Floaters(2f, s, out note, id);
                // AllowedLast is summed over the analysed meshes for the allowed count line, and a
                // non-empty note becomes its own line with - in the gap column.
                ac += gm.AllowedLast;
                if (note.Length > 0) sb.Append(id + "\t(" + note + ")\t-\n");
                foreach (GearMesh.FloaterInfo f in fs) {
                    sb.Append(id + "\t" + f.Part + "\t" + f.GapMm.ToString("F1", CultureInfo.InvariantCulture) + "\n");
                }
            }
            // An item with no code-built mesh still gets one marking line, so each item that
            // reaches this call appears in the file.
            if (mc == 0) sb.Append(id + "\t(not code-built)\t-\n");
            if (ac > 0) sb.Append("# allowed\t" + id + "\t" + ac + "\n");
            // Appends in UTF-8 without a byte order mark, relying on Run having emptied the file
            // at its start.
            File.AppendAllText(Path.Combine(dir, "floaters.txt"), sb.ToString(), new UTF8Encoding(false));
        }
    }
}
