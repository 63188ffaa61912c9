/*
 * Runs as a chain of self-test steps that spawn each creature listed in FefCreatureModels.Uses in
 * front of the player, photograph it from two angles, then lay out every item prefab that
 * FefSrdItemModels has a model for and photograph each from above. Each photo step appends a
 * markdown table row giving the model's source and licence and a proposed code-built rebuild,
 * taken from Rebuild for creatures or chosen by id prefix for items. The last step writes the rows
 * into external-assets-review.md and throws if too few creatures or items were captured. Setup
 * forces debug midday and god mode, and a restore step puts the saved values back before the items
 * run. The steps share captured locals (go, shot, rows, drops), so each one depends on the earlier
 * steps' actions having already run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using UnityEngine;

namespace FairyRace;

/// <summary>Photographs every creature and item that uses a model from outside the mod (not built in code and
/// not Valheim's own) from the running game, and writes external-assets-review.md with the source and licence
/// of each and a proposed code-built shape to rebuild it with.</summary>
public static class FefSelfTest221
{
    /// <summary>
    /// Assertion helper that throws a plain Exception carrying the message when the check is false;
    /// the review step uses it only after the markdown has been written.
    /// </summary>
    private static void E(bool ok, string what)
    {
        if (!ok)
        {
            throw new Exception(what);
        }
    }

    /// <summary>
    /// Photos and the review file both go under the BepInEx root in fef-photos/external; Steps
    /// creates the folder first.
    /// </summary>
    private static string Dir => Path.Combine(Path.Combine(Paths.BepInExRootPath, "fef-photos"), "external");

    /// <summary>Which creatures to rebuild the code-built way, and how.</summary>
    private static readonly Dictionary<string, string> Rebuild = new()
    {
        { "Rat", "Boar body scaled down, FefCreatureParts: long tail (tube), round ears, whiskers; grey-brown tint. Keeps the boar's run and bite." },
        { "Spider", "There is no spider body in vanilla: a Seeker (Mistlands) rig scaled down with eight jointed leg parts (tubes on the leg bones), or keep the model." },
        { "Wasp", "Deathsquito body scaled up with a fat striped abdomen part and two pairs of membrane wings (FefWingModels)." },
        { "Frog", "No frog body in vanilla: a Neck rig tucked (no tail, wide head part) or keep the model." },
        { "Snake", "A Serpent rig scaled to 2 m, or the Neck with a long tube body - the Serpent fits best (it already swims and coils)." },
        { "Orc", "Goblin (Fuling) body with the race parts the Orc player race already has (tusks, brow ridge, big ears) and green-grey skin." },
        { "MushroomKing", "A Greydwarf Shaman body with a mushroom-cap head part and mossy body parts (FefCreatureParts), green-brown tint." },
        { "Dragon", "The 1.7.2 code-built dragon parts on the Hatchling (Drake) body: horns, frill, wing membranes; recoloured white or red." },
        { "Dragon_Evolved", "Moder or Hatchling rig scaled up with a barbed tail-stinger part and no forelegs (a wyvern stands on two)." },
        { "Ghost", "The Wraith body (Swamp) with a hood part and a trailing cloth; pale for the Banshee." },
        { "Ghost_Skull", "The Wraith body with a skull head part and a dark smoke trail." },
        { "Goleling_Evolved", "A Stone Golem scaled down to man-size with bat-wing parts (FefWingModels) and horns: grey stone." },
        { "Hywirl", "A Leech-style swirl isn't in vanilla: a Wisp/Gjall-light core with a code-built tornado mesh (lathe, twisted) around it." },
        { "GreenBlob", "The Blob body (Swamp) with a transparent cube shell part (FefGearMesh box, glass material) and floating bones inside." },
        { "PinkBlob", "The Blob body tinted ochre, its shell flattened (a spreading jelly)." },
        { "GreenSpikyBlob", "The Oozer body tinted grey with spike parts." },
        { "Owlbear", "Keep: Harrowfen's head (CC BY 4.0, credited) on the vanilla bear. A code-built beak, ruff and eye parts could replace it." },
    };

    /// <summary>
    /// Wraps Steps as an IEnumerator so it can be driven as a coroutine, passing every value that
    /// Step yields through unchanged.
    /// </summary>
    public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
    {
        foreach (object b in Steps(player, Step, Log))
        {
            yield return b;
        }
    }

    private static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
    {
        Directory.CreateDirectory(Dir);
        var rows = new List<string>(); // | creature | source, licence | what it could become code built |
        // Copied to a list so the marker filter below can replace it.
        var creatures = FefCreatureModels.Uses.ToList();
        // Used only as the origin of the item grid, raised 0.2 above the ground; creatures get
        // their own clear spot instead.
        Vector3 spot = player.transform.position + (player.transform.forward * 7f);
        spot.y = ZoneSystem.instance.GetGroundHeight(spot) + 0.2f;
        // Running photo count for the log lines: two per creature and one per item.
        int shot = 0;

        /*
         * A marker file that lists creature ids photographs only those of them, and then skips the items
         * and the review. fef-creatures-only.txt next to the other fef-* markers; no marker file, or "off"
         * as its first id, and nothing changes.
         */
        string only = Path.Combine(Paths.BepInExRootPath, "fef-creatures-only.txt");
        bool onlySet = false;
        if (File.Exists(only))
        {
            // Ids may be separated by commas, spaces or line breaks, and empty pieces are dropped,
            // so "Rat, Wasp\n" gives [Rat, Wasp]; an empty file gives no ids and changes nothing.
            List<string> ids = File.ReadAllText(only).Split(new[] { ',', '\n', '\r', ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            if (ids.Count > 0 && ids[0] != "off")
            {
                // Keys must match exactly and unknown ids are ignored; if none match, no creature
                // steps run, but setup and restore still do before the early exit.
                creatures = creatures.Where(c => ids.Contains(c.Key)).ToList();
                onlySet = true;
            }
        }

        /*
         * Photograph at a fixed midday debug time in god mode; both are restored afterwards.
         */
        bool dbg0 = EnvMan.instance != null && EnvMan.instance.m_debugTimeOfDay;
        // The debug flag and time are saved here so restore can put them back; 0.5 is used when
        // there is no EnvMan.
        float t0 = EnvMan.instance != null ? EnvMan.instance.m_debugTime : 0.5f;

        bool god0 = player.InGodMode();

        yield return Step("v221 setup", () =>
        {
            if (EnvMan.instance != null)
            {
                EnvMan.instance.m_debugTimeOfDay = true;
                EnvMan.instance.m_debugTime = 0.5f;
            }
            player.SetGodMode(true);
        }, 0.5f);

        // ---------------------------------------------------------------- creatures
        foreach (KeyValuePair<string, string> kv in creatures)
        {
            // Declared outside both lambdas so the spawn step can hand its instance to the photo
            // step; it stays null when the prefab is not found, and the photo step then does
            // nothing.
            GameObject? go = null;
            yield return Step("v221 " + kv.Key, () =>
            {
                // Creature keys are matched against bestiary ids; a missing definition or an
                // unregistered prefab only logs and skips this creature.
                FefMonsterDef? m = FefBestiaryData.All.FirstOrDefault(d => d.Id == kv.Key);
                GameObject? proto = m != null ? ZNetScene.instance.GetPrefab(m.PrefabName) : null;
                if (proto == null)
                {
                    Log("  not registered");
                    return;
                }
                Vector3 spot2 = FefSelfTest186.ClearSpot(player, 7f, Log) + (Vector3.up * 0.2f);
                // The facing direction is flattened so the creature turns toward the player
                // without tilting; if the spot is within 0.1 m of the player (sqrMagnitude 0.01),
                // it faces away from the player's forward instead.
                Vector3 toward = player.transform.position - spot2;
                toward.y = 0f;
                go = UnityEngine.Object.Instantiate(proto, spot2, Quaternion.LookRotation(toward.sqrMagnitude > 0.01f ? toward.normalized : -player.transform.forward, Vector3.up));
                FefSelfTest186.Inert(go);
                // The true argument includes inactive children, so every non-particle renderer is
                // switched on before the photo step measures it.
                foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
                {
                    // particle renderers are left as they are
                    if (r is not ParticleSystemRenderer)
                    {
                        r.enabled = true;
                    }
                }
            }, 2f);
            yield return Step("v221 " + kv.Key + " photo", () =>
            {
                if (go == null)
                {
                    return;
                }
                Bounds b = FefSelfTest186.BodyBox(go);
                // the bounds can only include what the pose renders, so when the encapsulated renderers say
                // more than the body box gave (but not wildly more), take that instead
                Bounds all = new(go.transform.position, Vector3.zero);
                bool any = false;
                foreach (Renderer r in go.GetComponentsInChildren<Renderer>())
                {
                    if (r != null && r.enabled && r is not ParticleSystemRenderer)
                    {
                        if (!any)
                        {
                            all = r.bounds;
                            any = true;
                        }
                        else
                        {
                            all.Encapsulate(r.bounds);
                        }
                    }
                }
                // Worked example: a body box of magnitude 2 accepts a renderer box under 5; a tiny
                // body box of 0.3 is floored to 0.6, so the limit becomes 1.5.
                if (any && all.size.magnitude < 2.5f * Mathf.Max(b.size.magnitude, 0.6f))
                {
                    b.Encapsulate(all);
                }
                Vector3 fwd = go.transform.forward;
                Vector3 right = go.transform.right;
                /*
                 * Fill the frame: the camera distance is worked out at the FOV the photo is taken at, so the
                 * whole bounds fits with a little breathing room.
                 */
                const float fov = 40f;
                float k = 1f / Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad);
                // With a 40 degree FOV, k is about 2.75, so bounds with extents of magnitude 1 put
                // the camera about 2.89 m from the centre; it never comes closer than 1.2 m.
                float d = Mathf.Max(1.2f, b.extents.magnitude * k * 1.05f);
                // The first view looks from front-right and above (forward plus 0.65 right plus
                // 0.55 up); the second is a side view from the right, slightly raised.
                FefSelfTest180.Shot(kv.Key + ".jpg", FefSelfTest186.ClearEye(b.center, fwd + (right * 0.65f) + (Vector3.up * 0.55f), d), b.center, fov, 720, Dir);
                FefSelfTest180.Shot(kv.Key + "_side.jpg", FefSelfTest186.ClearEye(b.center, right + (Vector3.up * 0.4f), d), b.center, fov, 720, Dir);
                shot += 2;
                // Instances with a valid network view are removed through ZNetScene so the
                // networked object goes too; anything else is destroyed directly.
                ZNetView? nv = go.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid())
                {
                    ZNetScene.instance.Destroy(go);
                }
                else
                {
                    UnityEngine.Object.Destroy(go);
                }
                // The credit line is chosen from the model name: the Owlbear gets its own CC BY
                // text, the five models Rat, Spider, Wasp, Frog and Snake share one pack label,
                // and every other model gets the other label.
                string source = kv.Value == "Owlbear"
                    ? "\"Owlbear\" by Harrowfen, Sketchfab - **CC BY 4.0** (credited). Only the head, on the vanilla bear."
                    : (new[] { "Rat", "Spider", "Wasp", "Frog", "Snake" }.Contains(kv.Value) ? "Quaternius, Easy Enemy Pack" : "Quaternius, Ultimate Monsters") + " - **CC0**. Model `" + kv.Value + "` in the fefcreatures AssetBundle.";
                // Name, Kind and Cr fall back to the key, null and "?" when there is no bestiary
                // definition.
                FefMonsterDef? rm = FefBestiaryData.All.FirstOrDefault(d => d.Id == kv.Key);
                // Rebuild is keyed by model name, not creature id; models without a plan get "-".
                rows.Add("| ![" + kv.Key + "](" + kv.Key + ".jpg) | **" + (rm?.Name ?? kv.Key) + "** (" + (rm?.Kind ?? null) + ", CR " + (rm?.Cr ?? "?") + ") | " + source + " | " + (Rebuild.TryGetValue(kv.Value, out string? plan) ? plan : "-") + " |");
            }, 0.3f);
        }

        // Runs before the creatures-only exit, so both ways out leave time of day and god mode as
        // they were.
        yield return Step("v221 restore", () =>
        {
            player.SetGodMode(god0);
            if (EnvMan.instance != null)
            {
                EnvMan.instance.m_debugTimeOfDay = dbg0;
                EnvMan.instance.m_debugTime = t0;
            }
        }, 0.2f);

        if (onlySet)
        {
            // the marker file's creatures only, so the item models and the list are skipped
            Log("  " + shot + " photos (creatures only) -> " + Dir);
            yield break;
        }

        // ---------------------------------------------------------------- items
        var itemRows = new List<string>();
        // Holds the spawned items so the photo step can find them and then destroy them.
        var drops = new List<GameObject>();
        yield return Step("v221 the item models", () =>
        {
            // display order, in a grid of eight per row
            int i = 0;
            // Only items that FefSrdItemModels reports a model for are laid out, in the order of
            // FefSrdItemsData.Items.
            foreach (SrdItemDef x in FefSrdItemsData.Items.Where(x => FefSrdItemModels.Has(x.Id)))
            {
                GameObject? proto = ObjectDB.instance.GetItemPrefab(x.Prefab);
                if (proto == null)
                {
                    // A missing prefab is skipped without advancing i, so the grid has no gaps.
                    continue;
                }
                // Eight columns 0.9 apart along world x from -3.2, rows 0.9 apart along world z: i
                // = 10 gives column 2 (x = -1.4) and row 1 (z = 0.9), lifted 0.4.
                Vector3 at = spot + new Vector3((i % 8 * 0.9f) - 3.2f, 0.4f, (i / 8 * 0.9f));
                GameObject go = UnityEngine.Object.Instantiate(proto, at, Quaternion.identity);
                Rigidbody? rb = go.GetComponent<Rigidbody>();
                if (rb != null)
                {
                    // Kinematic bodies stay where they were placed instead of falling or rolling
                    // out of the grid before the photos.
                    rb.isKinematic = true;
                }
                drops.Add(go);
                i++;
            }
            Log("  " + i + " items laid out");
        }, 1f);
        yield return Step("v221 item photos", () =>
        {
            foreach (GameObject go in drops)
            {
                // Items already destroyed by the game compare equal to null in Unity and are
                // skipped.
                if (go == null)
                {
                    continue;
                }
                // Removing the "(Clone)" suffix recovers the prefab name, which is both the photo
                // file name and the key for the item lookup below.
                string id = go.name.Replace("(Clone)", "");
                // Starts as a 0.1 m cube at the item's position so an item without renderers still
                // has a usable box.
                Bounds b = new(go.transform.position, Vector3.one * 0.1f);
                foreach (Renderer r in go.GetComponentsInChildren<Renderer>())
                {
                    if (r != null && r is not ParticleSystemRenderer)
                    {
                        b.Encapsulate(r.bounds);
                    }
                }
                // from a little above, close enough that the mesh fills the frame
                Vector3 eye = b.center + (new Vector3(0f, 0.45f, -0.75f) * Mathf.Max(0.6f, b.size.magnitude * 1.4f));
                FefSelfTest180.Shot(id + ".jpg", eye, b.center, 30f, 360, Dir);
                shot++;
                SrdItemDef? it = FefSrdItemsData.Items.FirstOrDefault(x => x.Prefab == id);
                // Wands are told apart by id prefix and get a different credit line.
                bool wand = it != null && it.Id.StartsWith("Wand");
                // The rebuild plan is picked by the first matching id prefix, in order: Potion,
                // Elixir or Oil, then Rune, then Ring, then wand, otherwise the generic plan.
                itemRows.Add("| ![" + id + "](" + id + ".jpg) | " + (it?.Name ?? id) + " | " + (wand ? "KayKit Character Pack: Adventurers (wand) - **CC0**" : "Quaternius, Ultimate RPG Items Pack - **CC0**") + " | " + (it == null ? "-" : it.Id.StartsWith("Potion") || it.Id.StartsWith("Elixir") || it.Id.StartsWith("Oil") ? "FefPotionModels already builds flasks in code - fold these into it" : it.Id.StartsWith("Rune") ? "a flat stone tablet (FefGearMesh box, bevelled) with the rune glyph as a decal" : it.Id.StartsWith("Ring") ? "a torus with a set stone (FefGearMesh lathe)" : wand ? "a lathe-turned shaft with a crystal tip" : "FefGearMesh primitives (lathe / extrude) in the item's colours") + " |");
                ZNetView? nv = go.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid())
                {
                    ZNetScene.instance.Destroy(go);
                }
                else
                {
                    UnityEngine.Object.Destroy(go);
                }
            }
        }, 0.5f);
        yield return Step("v221 the review", () =>
        {
            var md = new StringBuilder();
            md.AppendLine("# External assets review (round 2026-10-15 §28)");
            md.AppendLine();
            md.AppendLine("Every creature and item in Fifth Edition Fantasy that uses a model from outside the mod (not built in code and not Valheim's own), photographed in game by the selftest `externalassets`. **Handoff:** Rowan picks which to rebuild the code-built way (FefCreatureParts on a vanilla body, FefGearMesh for items), like the 1.7.2 creatures; each pick becomes a later task.");
            md.AppendLine();
            // The creature row count appears next to a count of the non-Owlbear creature entries.
            md.AppendLine("- Creatures on an outside model: " + rows.Count + " (" + creatures.Count(c => c.Value != "Owlbear") + " Quaternius, CC0; 1 Harrowfen, CC BY 4.0).");
            md.AppendLine("- Item meshes: " + itemRows.Count + " (Quaternius Ultimate RPG Items and KayKit wands, CC0), in EmbeddedAssets/models/srd_models.pack.");
            md.AppendLine("- Not on this list: the Fairy race's ears, wings and tail (the fairyrace AssetBundle, built in the Unity project from the mod's own meshes), the 412 icons (painted for the mod), and every creature that reuses and recolours a Valheim monster.");
            md.AppendLine("- The licences are CC0 (no credit needed, credited anyway in wiki page 12) except the Owlbear (CC BY 4.0, credited).");
            md.AppendLine();
            md.AppendLine("## Creatures");
            md.AppendLine();
            md.AppendLine("| Photo | Creature | Source and licence | Rebuilt the code-built way |");
            md.AppendLine("|---|---|---|---|");
            foreach (string r in rows)
            {
                md.AppendLine(r);
            }
            md.AppendLine();
            md.AppendLine("## Items");
            md.AppendLine();
            md.AppendLine("| Photo | Item | Source and licence | Rebuilt the code-built way |");
            md.AppendLine("|---|---|---|---|");
            foreach (string r in itemRows)
            {
                md.AppendLine(r);
            }
            // Written before the checks below, so the review exists even when one of them throws.
            File.WriteAllText(Path.Combine(Dir, "external-assets-review.md"), md.ToString());
            Log("  " + shot + " photos, " + rows.Count + " creatures, " + itemRows.Count + " items -> " + Dir);
            // Compared with the unfiltered Uses count; any creature skipped for a missing
            // definition or prefab makes this throw.
            E(rows.Count >= FefCreatureModels.Uses.Count(), "only " + rows.Count + " of " + FefCreatureModels.Uses.Count() + " creatures photographed");
            // The item run fails when fewer than 100 item rows were produced.
            E(itemRows.Count >= 100, "only " + itemRows.Count + " items photographed");
        }, 0.1f);
    }
}
