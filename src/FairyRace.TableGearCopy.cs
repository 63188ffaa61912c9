/*
 * Registers a hammer-built gaming table cloned from the vanilla round table, and turns existing
 * tavern tables into playable ones by adding a collider and a FefGameTable. It also finds chair
 * seat points, either reused from the chair prefab's attach point or created as a fallback. For
 * the mod's gear items it hides the vanilla mesh, adds a built model, adds an inactive attach_skin
 * child holding FefGearWear, and queues a 128x128 icon render. When a copy of that attach_skin
 * becomes active under a character, FefGearWear builds bone-following pieces, caching baked meshes
 * per item, body and tune version. Two UpdateVisuals postfixes read a prefab hash off the wearer's
 * zdo and hang that item's attach_skin beside the body model, keeping per-VisEquipment state in a
 * weak table.
 */
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// The gaming table as a piece built with the hammer.
    /// </summary>
    public static class FefGamePiece
    {
        /// <summary>
        /// Name the clone is registered under.
        /// </summary>
        public const string PrefabName = "FEF_GamingTable";
        /// <summary>
        /// Set only after the piece is added and its strings are in; it stays false when the config
        /// turns the table off, the round table is missing, or anything throws.
        /// </summary>
        public static bool Registered;

        /// <summary>
        /// Must be called before vanilla prefabs become available, or Register never runs.
        /// </summary>
        public static void Init() { PrefabManager.OnVanillaPrefabsAvailable += Register; }

        private static void Register()
        {
            // Unsubscribing first makes this a one-shot, so a later raise of the event cannot
            // clone the table a second time, even after a failed attempt.
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            try
            {
                // A missing config entry counts as enabled; only an explicit false skips the
                // piece.
                if (FefGames.BuildableTable != null && !FefGames.BuildableTable.Value) { return; }
                var config = new PieceConfig
                {
                    Name = "$fef_gamingtable",
                    Description = "$fef_gamingtable_desc",
                    PieceTable = "Hammer",
                    Category = "Furniture",
                    Requirements = new[] { new RequirementConfig("FineWood", 6), new RequirementConfig("Wood", 4), new RequirementConfig("Coins", 10, 0, false) },
                };
                // A straight copy of the vanilla round table
                var piece = new CustomPiece(PrefabName, "piece_table_round", config);
                // Without the source prefab nothing is added and Registered stays false.
                if (piece.PiecePrefab == null) { Jotunn.Logger.LogWarning("Gaming table piece: no piece_table_round"); return; }
                // Built marks hammer-placed tables, while tavern tables set up by Add get a
                // FixedKey instead.
                var game = piece.PiecePrefab.AddComponent<FefGameTable>();
                game.Built = true; game.Title = "Gaming table";
                PieceManager.Instance.AddPiece(piece);
                // Keys are the config's tokens without their leading $.
                FefLoc.AddEnglish(LocalizationManager.Instance.GetLocalization(), new Dictionary<string, string> { ["fef_gamingtable"] = "Gaming table", ["fef_gamingtable_desc"] = "A round table for cards and dice. Press E to play Hold'em, Draw, Blackjack, Liar's Dice and more for coins - with friends, or with the NPC players who sit down. Put chairs round it to sit." });
                Registered = true;
            }
            catch (System.Exception e) { Jotunn.Logger.LogWarning("Gaming table piece: " + e); }
        }
    }

    /// <summary>
    /// Makes a tavern table playable: a BoxCollider and the FefGameTable component.
    /// </summary>
    public static class FefGameTavern
    {
        public static FefGameTable Add(GameObject table, string key, string title)
        {
            // Returns null and leaves the table untouched when there is no table or the games are
            // off.
            if (table == null || !FefGames.On) { return null; }
            // The box spans the local origin up to 1.2 high and 2.2 across, centred 0.6 above the
            // table's pivot, so the table is solid and can be aimed at.
            var coll = table.AddComponent<BoxCollider>();
            coll.center = new Vector3(0f, 0.6f, 0f);
            coll.size = new Vector3(2.2f, 1.2f, 2.2f);
            coll.isTrigger = false;
            // Only a table on layer 0 is moved to the piece layer; any other layer is kept.
            if (table.layer == 0) { table.layer = LayerMask.NameToLayer("piece"); }
            var game = table.AddComponent<FefGameTable>();
            game.FixedKey = key; game.Title = title;
            return game;
        }

        /// <summary>The seat point of one of the mod's chairs: the piece's own attach point, where the vanilla chair components put it.</summary>
        public static Transform SeatOf(GameObject placed, string prefabName)
        {
            // Finds the same child on the placed chair that the prefab's root Chair uses as its
            // attach point, by relative path, and renames it fef_seat; with no scene, no prefab,
            // no Chair on the prefab's root, a missing path or an exception, a new fef_seat 0.45
            // above the placed root is made instead.
            if (placed == null) { return null; }
            try
            {
                var source = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
                var chair = source != null ? source.GetComponent<Chair>() : null;
                if (chair != null && chair.m_attachPoint != null)
                {
                    var path = PathOf(source.transform, chair.m_attachPoint);
                    // An empty path means the attach point is the prefab's root, so the placed
                    // root itself is the seat.
                    var found = path == "" ? placed.transform : placed.transform.Find(path);
                    if (found != null) { found.name = "fef_seat"; return found; }
                }
            }
            catch { }
            var made = new GameObject("fef_seat");
            made.transform.SetParent(placed.transform, false);
            made.transform.localPosition = new Vector3(0f, 0.45f, 0f);
            return made.transform;
        }

        /// <summary>
        /// How high the chair's attach point sits above its own origin.
        /// Read off the chair's own prefab, so a mod that changes the chairs is picked up.
        /// </summary>
        public static float SeatHeight(string prefabName, float fallback)
        {
            // Cached per prefab name, so the lookup only happens on the first call that has a
            // scene.
            if (s_seatY.TryGetValue(prefabName, out var known)) { return known; }
            var value = fallback;
            try
            {
                var source = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
                // Unlike SeatOf, this also searches children, inactive ones included.
                var chair = source != null ? source.GetComponentInChildren<Chair>(true) : null;
                if (chair != null && chair.m_attachPoint != null)
                {
                    // The attach point's height in the prefab root's local space, clamped to
                    // 0.2..0.9: a point at 1.3 gives 0.9, one at 0.05 gives 0.2; the fallback
                    // itself is returned unclamped.
                    value = Mathf.Clamp(source.transform.InverseTransformPoint(chair.m_attachPoint.position).y, 0.2f, 0.9f);
                }
            }
            catch { }
            // Without a scene the fallback is returned but not stored, so a later call tries the
            // prefab again.
            if (ZNetScene.instance != null) { s_seatY[prefabName] = value; }   // only once the scene is actually there
            return value;
        }

        /// <summary>
        /// Walks from t up to root, prepending each name: root/Seat/attach gives "Seat/attach", the
        /// form Transform.Find takes. t equal to root gives ""; if root is not an ancestor, every
        /// ancestor's name ends up in the path.
        /// </summary>
        private static string PathOf(Transform root, Transform t)
        {
            var names = new List<string>();
            for (var cur = t; cur != null && cur != root; cur = cur.parent) { names.Insert(0, cur.name); }
            return string.Join("/", names.ToArray());
        }

        private static readonly Dictionary<string, float> s_seatY = new Dictionary<string, float>();
    }

    /// <summary>
    /// Dresses the mod's gear prefabs in their built models, renders their icons, and writes the worn boots onto the
    /// character's zdo so everyone can show them.
    /// </summary>
    public static class FefGear
    {
        /// <summary>Per-item icons that have been queued; the build finishes them.</summary>
        public static int IconsQueued;
        /// <summary>What got mesh'd.</summary>
        public static readonly List<string> Applied = new List<string>();
        /// <summary>What couldn't be, and why.</summary>
        public static readonly List<string> Failed = new List<string>();
        /// <summary>
        /// Filled by the render callbacks, keyed by gear id; Status compares its count with
        /// IconsQueued to show how many queued renders have finished.
        /// </summary>
        public static readonly Dictionary<string, Sprite> Icons = new Dictionary<string, Sprite>();
        /// <summary>
        /// ZDO key for the worn boots; the value is the stable hash of the boots' prefab name, or 0
        /// for none.
        /// </summary>
        public static readonly int ZBoots = ("fef_boots_vis").GetStableHashCode();

        /// <summary>A boot is told by its subtitle.</summary>
        public const string FootwearToken = "$fef_footwear";

        /// <summary>Dress one of the mod's gear prefabs' ItemDrop as the model it is, and switch its vanilla mesh off.</summary>
        public static void Apply(CustomItem item, string prefabName)
        {
            var id = FefGearModels.IdFor(prefabName);
            // Prefabs without a gear id, or items without a prefab, are left as they are.
            if (id == null || item?.ItemPrefab == null) { return; }
            try
            {
                var go = item.ItemPrefab;
                var data = item.ItemDrop.m_itemData;
                var shared = data.m_shared;
                var template = null as Material;
                // The first renderer whose material has _Color, particle renderers skipped, lends
                // its material as the template.
                foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                {
                    if (r is ParticleSystemRenderer || r.sharedMaterial == null || !r.sharedMaterial.HasProperty("_Color")) { continue; }
                    template = r.sharedMaterial;
                    break;
                }
                // The shared template is a copy taken from the first item that yields one; later
                // items reuse it, and this item's own material is used only while none exists.
                if (GearMaterials.Template == null && template != null) { GearMaterials.Template = new Material(template); }
                var mat = GearMaterials.Template ?? template;
                // Children are copied into a list before destroying, so removal does not disturb
                // the walk; removing attach* and this code's own model holders means a second
                // Apply on the same prefab does not stack models.
                foreach (var child in new List<Transform>(go.transform.Cast<Transform>()))
                {
                    if (child.name.StartsWith("attach") || child.name == "fef_srd_model" || child.name == "fef_gear_model") { Object.DestroyImmediate(child.gameObject); }
                }
                foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                {
                    // Vanilla renderers are switched off rather than destroyed; particle renderers
                    // keep running.
                    if (!(r is ParticleSystemRenderer)) { r.enabled = false; }
                }
                var model = FefGearModels.Show(id, false);
                if (model != null && !model.Empty)
                {
                    var gearMesh = model.Build("fef_gear_" + id);
                    var holder = new GameObject("fef_gear_model");
                    holder.transform.SetParent(go.transform, false);
                    var parentScale = go.transform.lossyScale;
                    // Undoes the prefab's world scale so the model keeps its built size: a prefab
                    // at scale 0.5 gets a holder at 2; the 0.001 floor avoids dividing by zero.
                    holder.transform.localScale = new Vector3(1f / Mathf.Max(0.001f, parentScale.x), 1f / Mathf.Max(0.001f, parentScale.y), 1f / Mathf.Max(0.001f, parentScale.z));
                    var bounds = gearMesh.bounds;
                    var lying = FefGearModels.Slots[id];                 // a cloak lies flat
                    // Back, hand and forearm gear is turned -90 degrees about X so it lies flat on
                    // the ground.
                    if (lying == GearSlot.Back || lying == GearSlot.Hands || lying == GearSlot.Forearms)
                    {
                        holder.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
                    }
                    // Moves the mesh's bounds centre onto the item's origin, then lifts it 0.02:
                    // with no rotation and unit scale, a centre at (0, 0.3, 0) gives (0, -0.28,
                    // 0).
                    holder.transform.localPosition = holder.transform.localRotation * Vector3.Scale(-bounds.center, holder.transform.localScale) + new Vector3(0f, 0.02f, 0f);
                    holder.AddComponent<MeshFilter>().sharedMesh = gearMesh;
                    holder.AddComponent<MeshRenderer>().sharedMaterials = model.Materials(mat);
                    holder.layer = go.layer;
                }
                var slot = FefGearModels.Slots[id];
                // Anything that is not held gets the worn skin the equipment switches on
                if (slot != GearSlot.Held)
                {
                    // Built inactive, so FefGearWear's Start does not run on the prefab, only on
                    // active copies; its name starts with attach, so a repeat Apply removes it
                    // first.
                    var joints = new GameObject("attach_skin");
                    joints.SetActive(false);
                    joints.transform.SetParent(go.transform, false);
                    joints.AddComponent<FefGearWear>().ItemId = id;
                }

                if (slot == GearSlot.Head)
                {
                    // The hair that would show through
                    shared.m_helmetHideHair = FefGearModels.HideHair(id);
                    // Beard hiding is always reset to the default for head gear.
                    shared.m_helmetHideBeard = ItemDrop.ItemData.HelmetHairType.Default;
                }

                // Boots are told apart by their subtitle (see FootwearToken)
                if (slot == GearSlot.Feet) { shared.m_subtitle = FootwearToken; }
                else if (shared.m_subtitle != null && shared.m_subtitle.Length > 0 && slot == GearSlot.Back) { shared.m_subtitle = ""; }

                // Runs after the model setup; the id reaches Applied only if nothing above threw.
                RenderIcon(item.ItemDrop, id, mat);
                Applied.Add(id);
            }
            catch (System.Exception e) { Failed.Add(id + " (" + e.GetType().Name + ": " + e.Message + ")"); Jotunn.Logger.LogWarning("Gear: " + id + ": " + e); }
        }

        /// <summary>Build the icon once, from a throwaway copy of the mesh, and keep it.</summary>
        public static void RenderIcon(ItemDrop item, string id, Material tpl)
        {
            // Builds a separate mesh for the icon, so the dropped item's mesh is not shared with
            // the render.
            var model = FefGearModels.Show(id, true);
            if (model == null || model.Empty) { return; }
            var mesh = model.Build("fef_gear_icon_" + id);
            // Far enough away to be nothing to a character, framed for the thumbnail
            var holder = new GameObject("fef_gear_icon_" + id);
            // Placed 5000 below the origin while the render is pending.
            holder.transform.position = new Vector3(0f, -5000f, 0f);
            var m = new GameObject("model");
            m.transform.SetParent(holder.transform, false);
            // Scales the largest extent to 1 and centres it: a 0.4 x 0.2 x 0.1 mesh gets scale 2.5
            // and its centre moved to the holder's origin.
            var scale = Mathf.Max(0.001f, Mathf.Max(mesh.bounds.size.x, Mathf.Max(mesh.bounds.size.y, mesh.bounds.size.z)));
            m.transform.localScale = Vector3.one * (1f / scale);
            m.transform.localPosition = -mesh.bounds.center * (1f / scale);
            m.AddComponent<MeshFilter>().sharedMesh = mesh;
            m.AddComponent<MeshRenderer>().sharedMaterials = model.Materials(tpl);
            var req = new RenderManager.RenderRequest(holder) { Width = 128, Height = 128, Rotation = Quaternion.identity, FieldOfView = 20f, DistanceMultiplier = 1f };
            // The callback runs once the render is done: it sets the item's only icon, records it,
            // and destroys the staging object; IconsQueued only counts requests the manager
            // accepted.
            if (RenderManager.Instance.EnqueueRender(req, sprite =>
            {
                // The item is checked again because the callback can come after it is gone.
                if (sprite != null && item != null) { item.m_itemData.m_shared.m_icons = new[] { sprite }; Icons[id] = sprite; }
                if (holder != null) { UnityEngine.Object.Destroy(holder); }
            }))
            {
                IconsQueued++;
            }
            else { Object.Destroy(holder); Jotunn.Logger.LogWarning("Gear: couldn't queue the icon of " + id); }
        }

        // The FEF text for the footwear slot, alongside the game's own tokens
        public static void Localize(Dictionary<string, string> loc) { loc["fef_footwear"] = "Footwear"; }

        /// <summary>Write the boots onto a character's zdo, from the owner's client.</summary>
        public static void SetBoots(Humanoid h, ItemDrop.ItemData boots)
        {
            try
            {
                var znv = h != null ? h.m_nview : null;
                // Only the owning client writes; other clients just read the value back in
                // FefGearBootsVis.
                if (znv == null || !znv.IsValid() || !znv.IsOwner()) { return; }
                var hash = boots?.m_dropPrefab != null ? boots.m_dropPrefab.name.GetStableHashCode() : 0;
                // Writes only when the stored hash differs from the new one.
                if (znv.GetZDO().GetInt(ZBoots) != hash) { znv.GetZDO().Set(ZBoots, hash); }
            }
            catch (System.Exception ex) { Jotunn.Logger.LogWarning("Gear: boots visual: " + ex.Message); }
        }

        // ---------------------------------------------------------------- commands

        public static void Commands()
        {
            // Each handler runs on the local client and prints its text.
            FefAdmin.Add("gear", "The mod's gear models: what's registered and how the pieces sit on you.").Local = a => FefAdmin.Out(Status(Player.m_localPlayer));
            // The kind argument is required; the values are optional.
            FefAdmin.With(FefAdmin.Add("gear tune", "Nudge where a kind of gear sits: fef gear tune <foot|shin|hand|forearm|ring|neck|waist|head|hood|cape|finger|pouch|ioun|quiver|wings> <x> <y> <z> [pitch] [yaw] [roll] [scale] (metres/degrees; 'reset' clears it)."),
                FefArg.Text, "kind", true, FefArg.Text, "values", false).Local = a => FefAdmin.Out(FefGearTune.Command(a));
            FefAdmin.Add("armory", "The 5e weapons, shields and armour sets: what's registered and how the held models were lined up.").Local = a => FefAdmin.Out(FefArmory.Status());
            // Reports the total piece count after every worn item is rebuilt.
            FefAdmin.Add("gear refresh", "Rebuild the gear everyone near you is wearing.").Local = a => FefAdmin.Out("Rebuilt " + FefGearWear.RefreshAll() + " pieces of gear.");
        }

        public static string Status(Player p)
        {
            var sb = new System.Text.StringBuilder();
            // Reads like "Gear models: 12 items, 11/12 icons." while one render is still pending,
            // with any failures listed before the full stop.
            sb.Append("Gear models: ").Append(Applied.Count).Append(" items, ").Append(Icons.Count).Append('/').Append(IconsQueued).Append(" icons").Append(Failed.Count > 0 ? "; failed: " + string.Join(", ", Failed.ToArray()) : "").Append('.');
            if (p != null && p.m_visEquipment != null) { sb.Append("\nYour body: ").Append(GearBody.Of(p.m_visEquipment).Info).Append('.'); }
            // Lists every FefGearWear in the scene, not only the local player's.
            foreach (var w in Object.FindObjectsByType<FefGearWear>(FindObjectsSortMode.None))
            {
                sb.Append("\n  worn: ").Append(w.ItemId).Append(" (").Append(w.Pieces).Append(" pieces").Append(w.Problem != null ? ", " + w.Problem : "").Append(')');
            }
            sb.Append("\nTune: ").Append(FefGearTune.Text());
            return sb.ToString();
        }
    }

    /// <summary>
    /// Builds a worn item's pieces onto the bones of the body it hangs under.
    /// </summary>
    public class FefGearWear : MonoBehaviour
    {
        /// <summary>
        /// Set by Apply on the prefab's attach_skin, so each instantiated copy carries it.
        /// </summary>
        public string ItemId;
        /// <summary>
        /// Followers built plus one for a cape; reset at the start of each Build.
        /// </summary>
        public int Pieces;
        /// <summary>
        /// Null on success; when several bones are missing it names the last one.
        /// </summary>
        public string Problem;
        /// <summary>
        /// The followers this component owns, destroyed at the next Build.
        /// </summary>
        private readonly List<GameObject> m_made = new List<GameObject>();

        /// <summary>
        /// Builds once the copy first becomes active; RefreshAll calls Build again.
        /// </summary>
        private void Start() { Build(); }

        public void Build()
        {
            // Followers are destroyed at frame end, but the components below go at once, so the
            // cape added later in this same call is the only one.
            foreach (var g in m_made) { if (g != null) { Object.Destroy(g); } }
            m_made.Clear();
            // Whatever an earlier build left on this object goes first
            var worn = GetComponent<FefCapeCloth>();
            if (worn != null) { Object.DestroyImmediate(worn); }
            var filter = GetComponent<MeshFilter>();
            if (filter != null) { Object.DestroyImmediate(filter); }
            var rend = GetComponent<MeshRenderer>();
            if (rend != null) { Object.DestroyImmediate(rend); }
            Pieces = 0; Problem = null;
            try
            {
                // Needs a VisEquipment on an ancestor, i.e. the copy must hang under a character.
                var visEq = GetComponentInParent<VisEquipment>();
                if (visEq == null) { Problem = "no VisEquipment above it"; return; }
                var body = GearBody.Of(visEq);
                var item = FefGearModels.Design(ItemId, body);
                if (item == null) { Problem = "no design"; return; }
                var template = GearMaterials.Template;
                // Combining the body model's instance id with the tune version means another body,
                // or a tune change, never reuses an older mesh.
                var key = (visEq.m_bodyModel != null ? visEq.m_bodyModel.GetInstanceID() : 0) + "|" + FefGearTune.Version;
                for (var k = 0; k < item.Pieces.Count; k++)
                {
                    var piece = item.Pieces[k];
                    var bone = body.Bone(piece.Bone);
                    // A missing bone skips only that piece; the rest still build.
                    if (bone == null || !body.Bind.ContainsKey(piece.Bone)) { Problem = "no bone " + piece.Bone; continue; }
                    var cacheKey = ItemId + "|" + key + "|" + k;
                    KeyValuePair<Mesh, Material[]> baked;
                    // A wing's flap is animated on the mesh itself, so each wearer gets their own baked copy of it
                    if (piece.WingSide != 0) { baked = new KeyValuePair<Mesh, Material[]>(piece.Mesh.Build("fef_gear_" + ItemId + "_" + k), piece.Mesh.Materials(template)); }
                    else if (!s_cache.TryGetValue(cacheKey, out baked) || baked.Key == null) { baked = new KeyValuePair<Mesh, Material[]>(piece.Mesh.Build("fef_gear_" + ItemId + "_" + k), piece.Mesh.Materials(template)); s_cache[cacheKey] = baked; }
                    var follower = FefGearFollow.Make(transform, "fef_gear_" + ItemId + "_" + piece.Bone, baked.Key, baked.Value, bone, body.Bind[piece.Bone], piece.Frame);
                    // Each piece starts its orbit at its own phase, index times 2.1: the third
                    // piece (k = 2) starts at 4.2.
                    if (piece.Orbit != 0f) { follower.Orbit(body.Bind[piece.Bone], piece.OrbitCentre, piece.OrbitAxis, piece.Orbit, k * 2.1f); }
                    if (piece.WingSide != 0) { follower.gameObject.AddComponent<FefWingGearAnim>().Setup(piece.WingSide, body.K, baked.Key); }
                    m_made.Add(follower.gameObject);
                    Pieces++;
                }
                if (item.Cape != null)
                {
                    // The cape lives on this object itself and counts as one piece.
                    gameObject.AddComponent<FefCapeCloth>().Setup(body, item.Cape, GearMaterials.Make(template, item.Cape.Cloth));
                    Pieces++;
                }
            }
            catch (System.Exception e) { Problem = e.GetType().Name + ": " + e.Message; Jotunn.Logger.LogWarning("Gear: wearing " + ItemId + ": " + e); }
        }

        /// <summary>Everything this script has put on a visual, rebuilt: the tune changed or the file arrived late.</summary>
        public static int RefreshAll()
        {
            // Clearing the cache makes every wearer bake fresh meshes; the count returned sums
            // Pieces across all of them.
            s_cache.Clear();
            var n = 0;
            foreach (var w in Object.FindObjectsByType<FefGearWear>(FindObjectsSortMode.None)) { w.Build(); n += w.Pieces; }
            return n;
        }

        /// <summary>
        /// Shared by all wearers and emptied only by RefreshAll.
        /// </summary>
        private static readonly Dictionary<string, KeyValuePair<Mesh, Material[]>> s_cache = new Dictionary<string, KeyValuePair<Mesh, Material[]>>();
    }

    /// <summary>
    /// The boots, seen by everyone: the wearer's zdo carries the boots' prefab hash (see FefGear.SetBoots), and the
    /// boots' attach_skin is put beside the body model.
    /// </summary>
    [HarmonyPatch(typeof(VisEquipment), "UpdateVisuals")]
    public static class FefGearBootsVis
    {
        /// <summary>
        /// State is tied to each VisEquipment without keeping it alive after it is gone.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<VisEquipment, State> s_state = new System.Runtime.CompilerServices.ConditionalWeakTable<VisEquipment, State>();
        private class State { public int Hash; public GameObject Inst; }

        private static void Postfix(VisEquipment __instance)
        {
            try
            {
                var ve = __instance;
                if (ve.m_bodyModel == null) { return; }
                // What the wearer wears rides the wearer's zdo (see SetBoots)
                var hash = 0;
                var znv = ve.m_nview;
                // The zdo is read first so every client shows the same boots; only without a valid
                // one is the local inventory's boots slot used.
                if (znv != null && znv.IsValid()) { hash = znv.GetZDO().GetInt(FefGear.ZBoots); }
                else
                {
                    // No valid zdo: read it off the inventory, the boots slot
                    var hu = ve.GetComponent<Humanoid>();
                    var boots = hu != null ? FefBootsSlot.Worn(hu) : null;
                    hash = boots?.m_dropPrefab != null ? boots.m_dropPrefab.name.GetStableHashCode() : 0;
                }
                var st = s_state.GetValue(ve, _ => new State());
                // Nothing to do when the hash is unchanged and either nothing is worn or the shown
                // copy still exists; a copy destroyed elsewhere is made again.
                if (st.Hash == hash && (hash == 0 || st.Inst != null)) { return; }
                if (st.Inst != null) { Object.Destroy(st.Inst); }
                // The hash is stored before the lookups below, and the check above then still
                // retries each update while Inst is null.
                st.Inst = null; st.Hash = hash;
                if (hash == 0 || ObjectDB.instance == null) { return; }
                // Looks the item up by the stable hash of its prefab name, the same value SetBoots
                // writes.
                var item = ObjectDB.instance.GetItemPrefab(hash);
                var skin = item != null ? item.transform.Find("attach_skin") : null;
                if (skin == null) { return; }
                // Parented to what holds the body model
                var bodyParent = ve.m_bodyModel.transform.parent;
                // Placed at the body model's parent and activated, since the source is inactive;
                // activation lets its FefGearWear build.
                st.Inst = Object.Instantiate(skin.gameObject, bodyParent.position, bodyParent.rotation, bodyParent);
                st.Inst.name = "fef_boots_" + item.name;
                st.Inst.SetActive(true);
            }
            catch (System.Exception e) { Jotunn.Logger.LogWarning("Gear: boots: " + e.Message); }
        }
    }

    /// <summary>
    /// The Bag of Holding, where it can be seen. The owner's client writes a flag onto the wearer's zdo from the
    /// inventory - now and then, not every update - and everyone reads it back off there and hangs the bag's
    /// attach_skin beside the body model.
    /// </summary>
    [HarmonyPatch(typeof(VisEquipment), "UpdateVisuals")]
    public static class FefGearPouchVis
    {
        /// <summary>
        /// ZDO key for the bag; the value is the stable hash of FEF_BagOfHolding, or 0 when none is
        /// carried.
        /// </summary>
        public static readonly int ZPouch = ("fef_pouch_vis").GetStableHashCode();
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<VisEquipment, State> s_state = new System.Runtime.CompilerServices.ConditionalWeakTable<VisEquipment, State>();
        /// <summary>
        /// P is looked up once per VisEquipment, even when it is null; NextCheck throttles the
        /// inventory scan.
        /// </summary>
        private class State { public int Hash; public GameObject Inst; public Player P; public bool PSet; public float NextCheck; };
        private static int s_bagHash;

        /// <summary>Does this character carry a Bag of Holding - anywhere in the inventory?</summary>
        public static bool Carries(Player p)
        {
            var inv = p != null ? p.GetInventory() : null;
            if (inv == null) { return false; }
            foreach (var x in inv.GetAllItems())
            {
                // Matches on the drop prefab's name, so any stack anywhere in the inventory
                // counts.
                if (x?.m_dropPrefab != null && x.m_dropPrefab.name == "FEF_BagOfHolding") { return true; }
            }
            return false;
        }

        private static void Postfix(VisEquipment __instance)
        {
            try
            {
                var ve = __instance;
                if (ve.m_bodyModel == null) { return; }
                var znv = ve.m_nview;
                // Unlike the boots, the bag is shown only for characters with a valid zdo.
                if (znv == null || !znv.IsValid()) { return; }
                var st = s_state.GetValue(ve, _ => new State());
                if (!st.PSet) { st.P = ve.GetComponent<Player>(); st.PSet = true; }
                // Only the owner scans the inventory, at most once a second; non-player owners
                // never write.
                if (znv.IsOwner() && Time.time >= st.NextCheck)
                {
                    var p = st.P;
                    if (p != null)
                    {
                        st.NextCheck = Time.time + 1f;
                        // Computed lazily once and reused for every character.
                        if (s_bagHash == 0) { s_bagHash = StringExtensionMethods.GetStableHashCode("FEF_BagOfHolding"); }
                        var carried = Carries(p) ? s_bagHash : 0;
                        if (znv.GetZDO().GetInt(ZPouch) != carried) { znv.GetZDO().Set(ZPouch, carried); }
                    }
                }
                // Every client, owner included, reads the flag back from the zdo and rebuilds only
                // when it changes.
                var hash = znv.GetZDO().GetInt(ZPouch);
                if (st.Hash == hash && (hash == 0 || st.Inst != null)) { return; }
                if (st.Inst != null) { Object.Destroy(st.Inst); }
                st.Inst = null; st.Hash = hash;
                if (hash == 0 || ObjectDB.instance == null) { return; }
                var item = ObjectDB.instance.GetItemPrefab(hash);
                var skin = item != null ? item.transform.Find("attach_skin") : null;
                if (skin == null) { return; }
                var bodyParent = ve.m_bodyModel.transform.parent;
                st.Inst = Object.Instantiate(skin.gameObject, bodyParent.position, bodyParent.rotation, bodyParent);
                st.Inst.name = "fef_pouch_" + item.name;
                st.Inst.SetActive(true);
            }
            catch (System.Exception e) { Jotunn.Logger.LogWarning("Gear: pouch: " + e.Message); }
        }
    }
}
