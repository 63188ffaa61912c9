using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Jotunn.Entities;
using UnityEngine;
using Logger = Jotunn.Logger;

// Gear: the mod's own wearables (headwear, footwear, capes, robes and more), their models on the item,
// the pieces built on the wearer's body bones, and the worn boots and carried bag shown on the player.
namespace FairyRace
{
    public static class FefGear
    {
        // What got made, and the diagnostics if a piece did not.
        public static readonly List<string> Applied = new List<string>();
        public static readonly List<string> Failed = new List<string>();
        public static readonly Dictionary<string, Sprite> Icons = new Dictionary<string, Sprite>();
        public static int IconsQueued;

        public const string FootwearToken = "$fef_footwear";

        // Builds the item's model: takes a template material from the prefab's own renderers, removes earlier
        // attach children and hides the prefab's renderers, adds the gear mesh and an attach_skin marker that
        // builds the worn pieces, and renders the item icon.
        public static void Apply(CustomItem item, string prefabName)
        {
            string id = FefGearModels.IdFor(prefabName);
            if (id == null || item?.ItemPrefab == null) return;
            try
            {
                GameObject prefab = item.ItemPrefab;
                // A missing ItemDrop throws here, and the catch below records the item as failed.
                ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;

                // The template material: the first non-particle renderer's material that has a colour.
                Material tpl = null;
                foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
                    if (!(r is ParticleSystemRenderer) && r.sharedMaterial != null && r.sharedMaterial.HasProperty("_Color")) { tpl = r.sharedMaterial; break; }
                // The shared template is copied once, from the first item that has one. Every
                // later item uses that copy, even when its own renderer's material differs.
                if (GearMaterials.Template == null && tpl != null)
                    GearMaterials.Template = new Material(tpl);
                Material use = GearMaterials.Template ?? tpl;

                // Remove earlier attach points and gear models, and hide the prefab's own renderers
                // (particles stay).
                foreach (Transform child in prefab.transform.Cast<Transform>().ToList())
                    if (child.name.StartsWith("attach") || child.name == "fef_srd_model" || child.name == "fef_gear_model")
                        Object.DestroyImmediate(child.gameObject);
                // This must run before the gear model is added, or the new MeshRenderer would be
                // disabled too.
                foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
                    if (!(r is ParticleSystemRenderer)) r.enabled = false;

                // The new mesh on the item, centred and with the item's scale countered.
                GearSlot slot;
                GearMesh model = FefGearModels.Show(id, false);
                if (model != null && !model.Empty)
                {
                    Mesh mesh = model.Build("fef_gear_" + id);
                    GameObject mrot = new GameObject("fef_gear_model");
                    mrot.transform.SetParent(prefab.transform, false);
                    Vector3 ls = prefab.transform.lossyScale;
                    // Counters the prefab's world scale, with a 0.001 floor against dividing by
                    // zero. A lossy scale of 0.5 gives a local scale of 2.
                    mrot.transform.localScale = new Vector3(1f / Mathf.Max(0.001f, ls.x), 1f / Mathf.Max(0.001f, ls.y), 1f / Mathf.Max(0.001f, ls.z));
                    Bounds b = mesh.bounds;
                    // An id missing from Slots throws KeyNotFoundException, which lands in Failed.
                    slot = FefGearModels.Slots[id];
                    // Back pieces other than robes, hands and forearms are turned upright.
                    if ((slot == GearSlot.Back && !FefGearCape.IsRobe(id)) || slot == GearSlot.Hands || slot == GearSlot.Forearms)
                        mrot.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
                    // Moves the mesh so its bounds centre, after scaling and rotation, sits on the
                    // item's origin, then lifts it 0.02.
                    mrot.transform.localPosition = mrot.transform.localRotation * Vector3.Scale(-b.center, mrot.transform.localScale) + new Vector3(0f, 0.02f, 0f);
                    mrot.AddComponent<MeshFilter>().sharedMesh = mesh;
                    mrot.AddComponent<MeshRenderer>().sharedMaterials = model.Materials(use);
                    mrot.layer = prefab.layer;
                }

                // An inactive attach_skin marker that builds the worn pieces; held gear gets none.
                slot = FefGearModels.Slots[id];
                if (slot != GearSlot.Held)
                {
                    GameObject skin = new GameObject("attach_skin");
                    // Kept inactive so FefGearWear.Start never runs on the item prefab itself.
                    // Unity calls Start only once an active copy exists, as in FefGearBootsVis.
                    skin.SetActive(false);
                    skin.transform.SetParent(prefab.transform, false);
                    skin.AddComponent<FefGearWear>().ItemId = id;
                }

                if (slot == GearSlot.Head)
                {
                    shared.m_helmetHideHair = FefGearModels.HideHair(id);
                    shared.m_helmetHideBeard = ItemDrop.ItemData.HelmetHairType.Default;
                }
                // Localize maps this token to "Footwear".
                if (slot == GearSlot.Feet) shared.m_subtitle = FootwearToken;
                else if (shared.m_subtitle != null && shared.m_subtitle.Length > 0 && slot == GearSlot.Back)
                    shared.m_subtitle = "";   // back pieces drop the subtitle the prefab came with

                RenderIcon(item.ItemDrop, id, use);
                // An id is added only after the icon step returns, so an exception anywhere above
                // leaves it out of Applied.
                Applied.Add(id);
            }
            catch (System.Exception e) { Failed.Add(id + " (" + e.GetType().Name + ": " + e.Message + ")"); Logger.LogWarning("Gear: " + id + ": " + e); }
        }

        // For an item built on a vanilla prefab: the prefab's own attach_skin gets the gear wearer.
        public static void ApplyVanillaBase(CustomItem item, string prefabName)
        {
            string id = FefGearModels.IdFor(prefabName);
            if (id == null || item?.ItemPrefab == null) return;
            try
            {
                Transform skin = item.ItemPrefab.transform.Find("attach_skin");
                if (skin == null) { Failed.Add(id + " (no attach_skin on the vanilla base)"); return; }
                skin.gameObject.AddComponent<FefGearWear>().ItemId = id;
                Applied.Add(id);
            }
            catch (System.Exception e) { Failed.Add(id + " (" + e.GetType().Name + ": " + e.Message + ")"); Logger.LogWarning("Gear: " + id + ": " + e); }
        }

        // The item's icon: a finished sprite from the kit if there is one, else a render of the gear mesh
        // queued through FefIconFrame.
        public static void RenderIcon(ItemDrop item, string id, Material tpl)
        {
            // A finished kit sprite wins over a render, and it is counted in Icons without being
            // queued. Status can therefore show more icons than were queued.
            if (FefKitIcons.TryApply(item, id, -1, false))
            {
                Icons[id] = item.m_itemData.m_shared.m_icons[0];
                return;
            }
            GearMesh model = FefGearModels.Show(id, true);
            if (model == null || model.Empty) return;
            Mesh mesh = model.Build("fef_gear_icon_" + id);
            // The callback may run after the item is gone, hence the null check. Icons grows only
            // when a sprite actually arrives.
            if (FefIconFrame.Render(id, mesh, model.Materials(tpl), 1f, true, (sprite) =>
            {
                if (sprite != null && item != null)
                {
                    item.m_itemData.m_shared.m_icons = new Sprite[] { sprite };
                    Icons[id] = sprite;
                }
            }))
                IconsQueued++;
            else
                Logger.LogWarning("Gear: couldn't queue the icon of " + id);
        }

        public static void Localize(Dictionary<string, string> loc)
        {
            loc["fef_footwear"] = "Footwear";
        }

        // --- the boots shown on the player model itself ---
        // The worn boots' prefab hash, kept on the owner's ZDO so every client can show them (FefGearBootsVis).
        // No boots: 0.
        public static readonly int ZBoots = "fef_boots_vis".GetStableHashCode();

        public static void SetBoots(Humanoid h, ItemDrop.ItemData boots)
        {
            try
            {
                ZNetView nv = h != null ? h.m_nview : null;
                // Only the owner writes the ZDO; other clients read it in FefGearBootsVis.
                if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
                // GetStableHashCode gives the same value on every client, which
                // ObjectDB.GetItemPrefab in FefGearBootsVis relies on.
                int hash = boots?.m_dropPrefab != null ? boots.m_dropPrefab.name.GetStableHashCode() : 0;
                // Writes only on a change, so an unchanged pair of boots does not touch the ZDO.
                if (nv.GetZDO().GetInt(ZBoots, 0) != hash) nv.GetZDO().Set(ZBoots, hash);
            }
            catch (System.Exception e) { Logger.LogWarning("Gear: boots visual: " + e.Message); }
        }

        // fef gear -- what's aboard and how it's going.
        public static void Commands()
        {
            FefAdmin.Add("gear", "The mod's gear models: what's registered and how the pieces sit on you.").Local = (a) => FefAdmin.Out(Status(Player.m_localPlayer));
            FefAdmin.With(FefAdmin.Add("gear tune", "Nudge where a kind of gear sits: fef gear tune <foot|shin|hand|forearm|ring|neck|waist|head|hood|cape|finger|pouch|ioun|quiver|wings> <x> <y> <z> [pitch] [yaw] [roll] [scale] (metres/degrees; 'reset' clears it)."),
                FefArg.Text, "kind", true, FefArg.Text, "values", false).Local = (a) => FefAdmin.Out(FefGearTune.Command(a));
            FefAdmin.Add("armory", "The 5e weapons, shields and armour sets: what's registered and how the held models were lined up.").Local = (a) => FefAdmin.Out(FefArmory.Status());
            FefAdmin.Add("gear refresh", "Rebuild the gear everyone near you is wearing.").Local = (a) => FefAdmin.Out("Rebuilt " + FefGearWear.RefreshAll() + " pieces of gear.");
        }

        public static string Status(Player p)
        {
            System.Text.StringBuilder s = new System.Text.StringBuilder();
            // Icons/IconsQueued reads as icons arrived over renders queued. For example, 12/14
            // means two renders are still pending, unless kit icons raise the first number.
            s.Append("Gear models: " + Applied.Count + " items, " + Icons.Count + "/" + IconsQueued + " icons" + (Failed.Count > 0 ? "; failed: " + string.Join(", ", Failed.ToArray()) : "") + ".");
            if (p != null && p.m_visEquipment != null)
                s.Append("\nYour body: " + GearBody.Of(p.m_visEquipment).Info + ".");
            // Each worn gear piece, with its piece count and any problem from its last build.
            foreach (FefGearWear w in Object.FindObjectsByType<FefGearWear>(FindObjectsSortMode.None))
                s.Append("\n  worn: " + w.ItemId + " (" + w.Pieces + " pieces" + (w.Problem != null ? ", " + w.Problem : "") + ")");
            s.Append("\nTune: " + FefGearTune.Text());
            return s.ToString();
        }
    }

    // Builds a gear item's pieces on the wearer's body bones, from the design for that body; rebuilt on
    // demand through RefreshAll.
    public class FefGearWear : MonoBehaviour
    {
        public string ItemId;
        public int Pieces;
        public string Problem;     // the last Build()'s trouble, for fef gear's roll-call (null = it built whole)
        public string FootHideLog; // the foot hide's result, for fef gear's roll-call
        private readonly List<GameObject> m_made = new List<GameObject>();

        /// <summary>
        /// Runs when an active copy of attach_skin first appears under a wearer.
        /// </summary>
        void Start() { Build(); }

        // Let go of this piece's foot hide on the body, if it holds one.
        void ReleaseFoot()
        {
            try
            {
                FefRaceModelBody body = GetComponentInParent<FefRaceModelBody>();
                // Passing false with nulls releases this piece's hold. It also runs from
                // OnDestroy, so a removed piece never leaves the feet hidden.
                if (body != null) body.SetFootHide(this, false, null, null);
            }
            catch (System.Exception) { }
            FootHideLog = null;
        }
        void OnDestroy() { ReleaseFoot(); }

        // Tear down the previous build first (foot hide, pieces, cape cloth, mesh and renderer), then build
        // each design piece on its bone.
        public void Build()
        {
            // Released before rebuilding, so a design that no longer hides feet does not keep them
            // hidden.
            ReleaseFoot();
            // Destroy is deferred to the frame's end, while the components below use
            // DestroyImmediate. That way the cloth added later is the only FefCapeCloth on this
            // object.
            foreach (GameObject go in m_made) { if (go != null) Object.Destroy(go); }
            m_made.Clear();
            FefCapeCloth oldCloth = GetComponent<FefCapeCloth>();
            if (oldCloth != null) Object.DestroyImmediate(oldCloth);
            MeshFilter oldMesh = GetComponent<MeshFilter>();
            if (oldMesh != null) Object.DestroyImmediate(oldMesh);
            MeshRenderer oldRender = GetComponent<MeshRenderer>();
            if (oldRender != null) Object.DestroyImmediate(oldRender);
            Pieces = 0;
            Problem = null;
            try
            {
                VisEquipment vis = GetComponentInParent<VisEquipment>();
                if (vis == null) { Problem = "no VisEquipment above it"; return; }
                int tag;
                // The tag feeds the mesh cache key below.
                GearBody body = GearBody.OfWorn(vis, out tag);
                // A chest or leg piece already drawn as the race body's armour shell is left out.
                if (RaceModel.ArmShell && RaceModel.ArmShellOnly && body != null && body.Info != null && body.Info.StartsWith("race body")
                    && (ItemId.EndsWith("Chest") || ItemId.EndsWith("Legs"))
                    && FefArmory.SkinOf.ContainsKey(("FEF_ARM_" + ItemId).GetStableHashCode()))
                { Problem = "drawn as the race body's shell"; return; }
                // Design is given the body as found, and a null design ends the build with a
                // Problem.
                GearDesign design = FefGearModels.Design(ItemId, body);
                if (design == null) { Problem = "no design"; return; }
                Logger.LogInfo("GearWear build " + ItemId + ": body " + tag + " (" + body.Info + "), " + body.Bones.Count + " bones, " + design.Pieces.Count + " pieces, frame " + Time.frameCount);
                Material tpl = GearMaterials.Template;
                // The cache key carries the body's tag, the tune version, and the circlet and robe fit.
                string fit = tag + "|" + FefGearTune.Version + (ItemId.Contains("Circlet") ? "|" + FefGearModels.CircletSig(body.RacePrefab) : "")
                    + (FefGearCape.IsRobe(ItemId) && RaceModel.RobeShrinkFor(body.RacePrefab) ? "|rsh" : "")
                    + (FefGearCape.IsRobe(ItemId) && RaceModel.RobeSpikeRoom ? "|rsp" : "");
                for (int i = 0; i < design.Pieces.Count; i++)
                {
                    GearPiece piece = design.Pieces[i];
                    Transform bone = body.Bone(piece.Bone);
                    // A missing bone skips only that piece. Problem keeps the last such bone, and
                    // the other pieces still build.
                    if (bone == null || !body.Bind.ContainsKey(piece.Bone)) { Problem = "no bone " + piece.Bone; continue; }
                    string ck = ItemId + "|" + fit + "|" + i;
                    KeyValuePair<Mesh, Material[]> rec;
                    // A wing gets a mesh of its own, which is handed to its FefWingGearAnim.
                    if (piece.WingSide != 0)
                    {
                        // A wing's own mesh: never cached.
                        rec = new KeyValuePair<Mesh, Material[]>(piece.Mesh.Build("fef_gear_" + ItemId + "_" + i), piece.Mesh.Materials(tpl));
                    }
                    else if (!s_cache.TryGetValue(ck, out rec) || rec.Key == null)
                    {
                        // One mesh + materials per design piece and fit, shared by everyone wearing it.
                        rec = new KeyValuePair<Mesh, Material[]>(piece.Mesh.Build("fef_gear_" + ItemId + "_" + i), piece.Mesh.Materials(tpl));
                        s_cache[ck] = rec;
                    }
                    FefGearFollow f = FefGearFollow.Make(transform, "fef_gear_" + ItemId + "_" + piece.Bone, rec.Key, rec.Value, bone, body.Bind[piece.Bone], piece.Frame);
                    if (FefGearCape.IsRobe(ItemId))
                    {
                        // Robes draw both faces.
                        Material[] rm = f.GetComponent<MeshRenderer>().materials;
                        foreach (Material mm in rm)
                            if (mm != null && mm.HasProperty("_Cull")) mm.SetInt("_Cull", 0);
                        f.GetComponent<MeshRenderer>().materials = rm;
                    }
                    // Pieces with an orbit swing about their own hinge, each a little out of step.
                    if (piece.Orbit != 0f)
                        f.Orbit(body.Bind[piece.Bone], piece.OrbitCentre, piece.OrbitAxis, piece.Orbit, i * 2.1f);
                    if (piece.WingSide != 0)
                    {
                        FefWingGearAnim wm = f.gameObject.AddComponent<FefWingGearAnim>();
                        wm.Setup(piece.WingSide, body.K, rec.Key);
                    }
                    m_made.Add(f.gameObject);
                    Pieces++;
                }
                // A piece that hides the wearer's feet and legs.
                if (design.HidesFoot)
                {
                    FefRaceModelBody host = GetComponentInParent<FefRaceModelBody>();
                    // The feet and legs of both sides are handed over, and the returned result is
                    // kept for the roll-call.
                    if (host != null) FootHideLog = host.SetFootHide(this, true, design.ShaftHide,
                        new Transform[] { body.Bone("RightFoot"), body.Bone("RightLeg"), body.Bone("LeftFoot"), body.Bone("LeftLeg") });
                }
                // A fitted cape (not a robe) gets cloth on the wearer's body.
                if (design.Cape != null && !FefGearCape.IsRobe(design.Id))
                {
                    FefCapeCloth cloth = gameObject.AddComponent<FefCapeCloth>();
                    // The defaults are applied before Setup reads the cape.
                    FefGearCapeDefaults.Apply(this);
                    cloth.Setup(body, design.Cape, GearMaterials.Make(tpl, design.Cape.Cloth));
                    Pieces++;
                }
            }
            catch (System.Exception e) { Problem = e.GetType().Name + ": " + e.Message; Logger.LogWarning("Gear: wearing " + ItemId + ": " + e); }
        }

        // Rebuild every gear piece in the scene, clearing the mesh cache first.
        public static int RefreshAll()
        {
            // The cache is cleared first so every piece builds fresh meshes. The old cached meshes
            // are only dropped from the dictionary.
            s_cache.Clear();
            int n = 0;
            // The count includes the cape cloth, which Build counts as a piece.
            foreach (FefGearWear w in Object.FindObjectsByType<FefGearWear>(FindObjectsSortMode.None)) { w.Build(); n += w.Pieces; }
            return n;
        }

        private static readonly Dictionary<string, KeyValuePair<Mesh, Material[]>> s_cache = new Dictionary<string, KeyValuePair<Mesh, Material[]>>();
    }

    // The worn boots on the player model: after VisEquipment.UpdateVisuals, a copy of the boots prefab's
    // attach_skin is placed under the body model's root, rebuilt whenever the boots hash changes or the
    // copy is gone. Without a network view the boots are read off the wearer directly.
    [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.UpdateVisuals))]
    public static class FefGearBootsVis
    {
        class State { public int Hash; public GameObject Inst; }
        /// <summary>
        /// A ConditionalWeakTable lets each entry go once its VisEquipment is collected.
        /// </summary>
        static readonly ConditionalWeakTable<VisEquipment, State> s_state = new ConditionalWeakTable<VisEquipment, State>();

        static void Postfix(VisEquipment __instance)
        {
            try
            {
                VisEquipment vis = __instance;
                if (vis.m_bodyModel == null) return;
                int hash = 0;
                ZNetView nv = vis.m_nview;
                // Without a valid network view, the boots are read off the wearer directly instead
                // of from the ZDO.
                if (nv != null && nv.IsValid()) hash = nv.GetZDO().GetInt(FefGear.ZBoots, 0);
                else { Humanoid hh0 = vis.GetComponent<Humanoid>(); ItemDrop.ItemData bw0 = hh0 != null ? FefBootsSlot.Worn(hh0) : null; hash = bw0?.m_dropPrefab != null ? bw0.m_dropPrefab.name.GetStableHashCode() : 0; }
                State st = s_state.GetValue(vis, _ => new State());
                // Up to date: nothing to do unless the hash changed or our copy has been destroyed.
                if (st.Hash == hash && (hash == 0 || st.Inst != null)) return;
                if (st.Inst != null) Object.Destroy(st.Inst);
                st.Inst = null;
                // The hash is stored first. If the prefab or its attach_skin is not found, Inst
                // stays null and the next call tries again.
                st.Hash = hash;
                if (hash == 0 || ObjectDB.instance == null) return;
                GameObject prefab = ObjectDB.instance.GetItemPrefab(hash);
                Transform att = prefab != null ? prefab.transform.Find("attach_skin") : null;
                if (att == null) return;
                // A body model with no parent throws, and the catch only logs it.
                Transform parent = vis.m_bodyModel.transform.parent;   // the model's own root
                // The copy is made under the wearer and only then activated, so FefGearWear.Start
                // finds this VisEquipment through GetComponentInParent.
                st.Inst = Object.Instantiate(att.gameObject, parent.position, parent.rotation, parent);
                st.Inst.name = "fef_boots_" + prefab.name;
                st.Inst.SetActive(true);
            }
            catch (System.Exception e) { Logger.LogWarning("Gear: boots: " + e.Message); }
        }
    }

    // The carried Bag of Holding on the player model: the owner checks the inventory once a second and
    // marks the ZDO; after VisEquipment.UpdateVisuals every client places a copy of the bag's attach_skin
    // under the body model's root, rebuilt whenever the mark changes or the copy is gone.
    [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.UpdateVisuals))]
    public static class FefGearPouchVis
    {
        public static readonly int ZPouch = "fef_pouch_vis".GetStableHashCode();
        /// <summary>
        /// Computed lazily, once, on the first check.
        /// </summary>
        static int s_bagHash;

        // Does the player carry a Bag of Holding anywhere in the inventory?
        public static bool Carries(Player p)
        {
            Inventory inv = p != null ? p.GetInventory() : null;
            if (inv == null) return false;
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
                if (item?.m_dropPrefab != null && item.m_dropPrefab.name == "FEF_BagOfHolding") return true;
            return false;
        }

        sealed class State
        {
            public int Hash = 0;
            public GameObject Inst;
            public float NextCheck = 0f;
            public Player P;
            public bool PSet = false;
        }
        static readonly ConditionalWeakTable<VisEquipment, State> s_state = new ConditionalWeakTable<VisEquipment, State>();

        static void Postfix(VisEquipment __instance)
        {
            try
            {
                VisEquipment vis = __instance;
                if (vis.m_bodyModel == null) return;
                ZNetView nv = vis.m_nview;
                // Unlike the boots, there is no fallback without a network view; the bag is shown
                // only through the ZDO mark.
                if (nv == null || !nv.IsValid()) return;
                State st = s_state.GetValue(vis, _ => new State());
                // P stays null for a VisEquipment without a Player, and PSet stops it being looked
                // up again.
                if (!st.PSet) { st.P = vis.GetComponent<Player>(); st.PSet = true; }   // one GetComponent, not per second
                // Only the owner scans its inventory. NextCheck moves on only when a Player was
                // found.
                if (nv.IsOwner() && Time.time >= st.NextCheck)
                {
                    Player p = st.P;
                    if (p != null)
                    {
                        st.NextCheck = Time.time + 1f;
                        if (s_bagHash == 0) s_bagHash = "FEF_BagOfHolding".GetStableHashCode();
                        int want = Carries(p) ? s_bagHash : 0;
                        // Writes only on a change, so carrying the same bag does not touch the
                        // ZDO.
                        if (nv.GetZDO().GetInt(ZPouch, 0) != want) nv.GetZDO().Set(ZPouch, want);
                    }
                }
                // Every client, the owner included, builds from the mark rather than from the
                // inventory.
                int hash = nv.GetZDO().GetInt(ZPouch, 0);
                // Up to date: nothing to do unless the mark changed or our copy has been destroyed.
                if (st.Hash == hash && (hash == 0 || st.Inst != null)) return;
                // Unity treats a destroyed copy as null, so a vanished copy is rebuilt on the next
                // call.
                if (st.Inst != null) Object.Destroy(st.Inst);
                st.Inst = null;
                st.Hash = hash;
                if (hash == 0 || ObjectDB.instance == null) return;
                GameObject prefab = ObjectDB.instance.GetItemPrefab(hash);
                Transform att = prefab != null ? prefab.transform.Find("attach_skin") : null;
                if (att == null) return;
                Transform parent = vis.m_bodyModel.transform.parent;   // the model's own root
                // The copy is made under the wearer before it is activated, so the wearer found in
                // Start is this player.
                st.Inst = Object.Instantiate(att.gameObject, parent.position, parent.rotation, parent);
                st.Inst.name = "fef_pouch_" + prefab.name;
                st.Inst.SetActive(true);
            }
            catch (System.Exception e) { Logger.LogWarning("Gear: pouch: " + e.Message); }
        }
    }
}
