/*
 * Keeps one chest per companion, as a placed container whose contents live on the companion's ZDO
 * rather than on the chest's. StoreRec creates each companion's BagBox and Inventory facade on
 * first request and loads them from a header key and numbered chunk keys. On later requests it
 * re-reads only when the header has changed and no local work is still unsaved. Saves go from the
 * box's Write callback into WriteChest, which writes locally and, when another peer owns the ZDO,
 * also sends each key by RpcStore. Build, Open, Interact, OnDismissed and TakeDown link chest and
 * companion through ids each stores about the other, and Init must run before vanilla prefabs
 * become available.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using Splatform;
using UnityEngine;
using static Jotunn.Logger;

namespace FairyRace
{
    /// <summary>
    /// A companion's own chest. Its hirer builds it from the companion's window, and only that
    /// hirer can open it.
    ///
    /// It has an inventory only so its hirer can use it. Its contents live on the companion's
    /// own ZDO, not on the chest's. The companion carries the chest's id, and the chest carries
    /// the companion's id, so "the chest for this companion" has a single answer wherever the
    /// chest sits.
    ///
    /// When the companion is dismissed, what the chest holds goes into the hirer's Bag of
    /// Holding if the hirer is here. Otherwise it goes into a grave.
    /// </summary>
    public static class FefCompanionChest
    {
        /// <summary>
        /// Register clones the chest prefab from SourcePrefab under this name.
        /// </summary>
        public const string PrefabName = "FEF_CompanionChest";
        public const string SourcePrefab = "piece_chest_private";
        /// <summary>
        /// The grid size of the facade inventory. The temporary inventory used to read the old
        /// format has the same size.
        /// </summary>
        internal const int Width = 10, Height = 2000;

        /// <summary>
        /// Set only after Register has added the cloned prefab. Build, Cost, TakeDown and
        /// BeginPlace treat null as "not registered".
        /// </summary>
        public static GameObject Prefab;

        /// <summary>How full it can get, in stacks.</summary>
        public const int CapStacks = 20000;

        /// <summary>
        /// Per-companion state: the box holding the contents, the Inventory facade shown for it,
        /// and the companion's id.
        /// </summary>
        private class Store
        {
            public BagBox Box;
            public Inventory Facade;
            /// <summary>
            /// WriteChest looks up the companion's ZDO from this id on every save instead of
            /// keeping the ZDO.
            /// </summary>
            public ZDOID Who;
            /// <summary>Writes we made ourselves while the window was open. While there are any,
            /// a new revision is not re-read.</summary>
            public int LocalEdits;
            /// <summary>The header as it was last read or written. This lets an arriving revision be
            /// told apart from the write we have just made.</summary>
            public string Seen = "";
        }

        /// <summary>Their contents, keyed by the companion they belong to.</summary>
        private static readonly Dictionary<ZDOID, Store> s_stores = new Dictionary<ZDOID, Store>();

        /// <summary>
        /// Maps each facade back to its box, so code holding only the Inventory can reach the
        /// contents. StoreRec adds entries and Forget removes them.
        /// </summary>
        internal static readonly Dictionary<Inventory, BagBox> Facades =
            new Dictionary<Inventory, BagBox>();

        /// <summary>An empty inventory, used for a chest that has no companion bound to it.</summary>
        private static Inventory s_none;
        /// <summary>
        /// Created on first use and shared by every unbound chest. Its zero-by-zero grid can hold
        /// nothing.
        /// </summary>
        public static Inventory None => s_none ?? (s_none = new Inventory("$fef_cchest", null, 0, 0));

        /// <summary>
        /// Hashes of the chunk keys, indexed by chunk number.
        /// </summary>
        static readonly List<int> s_chunkHash = new List<int>();
        /// <summary>
        /// Grows the cache up to index i, then returns the stable hash of "fef_cc2:" followed by i.
        /// For example, ChunkHash(2) on an empty cache computes entries 0, 1 and 2. These are the
        /// same keys WriteChest builds from "fef_cc2:" and a chunk number.
        /// </summary>
        internal static int ChunkHash(int i)
        {
            while (s_chunkHash.Count <= i)
                s_chunkHash.Add(("fef_cc2:" + s_chunkHash.Count).GetStableHashCode());
            return s_chunkHash[i];
        }

        /// <summary>
        /// Goes through StoreRec, so a call may also create or reload the store.
        /// </summary>
        public static BagBox StoreOf(ZDOID companion) => StoreRec(companion)?.Box;
        /// <summary>
        /// Returns null when the id is None, ZDOMan is missing, or the companion's ZDO is not
        /// loaded. Callers treat null as "too far away".
        /// </summary>
        static Store StoreRec(ZDOID companion)
        {
            if (companion == ZDOID.None || ZDOMan.instance == null) return null;
            var zdo = ZDOMan.instance.GetZDO(companion);
            if (zdo == null) return null;
            // The header is read once here and used both for a first load and for the change test.
            string header = zdo.GetString(ZHeader, "");
            if (!s_stores.TryGetValue(companion, out var st))
            {
                // The box is a chest capped at CapStacks and saved under key "fef_cc2", with a
                // MinInterval of 5 as BagBox interprets it.
                var box = new BagBox
                {
                    IsChest = true,
                    CapStacks = CapStacks,
                    Title = "Companion's Chest",
                    Key = "fef_cc2",
                    MinInterval = 5f,
                };
                st = new Store { Who = companion, Box = box,
                    Facade = new Inventory("$fef_cchest", null, Width, Height) };
                // The lambda captures st, so every save from this box writes to this companion's
                // ZDO.
                box.Write = (b, kv, chunks) => WriteChest(st, b, kv, chunks);
                Facades[st.Facade] = box;
                s_stores[companion] = st;
                // Forget later undoes this registration.
                FefBagPersist.Register(box);
                LoadFrom(st, zdo, header);
            }
            else if (header != st.Seen)
            {
                // A new revision from elsewhere. It is adopted unless something of ours has not
                // reached the world yet.
                var cb = st.Box;
                // Anything not yet known to the world: a batch being prepared or in the air, or the
                // chest still being read in.
                if (cb.S.Dirty || cb.InFlight != 0 || cb.Loading)
                {
                    // While our own changes have not reached the world, the new revision is
                    // ignored, and it is counted only if the window is open. Seen stays unchanged,
                    // so the same header is tested again on a later call.
                    if (FefChestUse.StoreOpen(cb)) ReloadsSkipped++;
                }
                else if (FefChestUse.StoreOpen(cb) && st.LocalEdits > 0)
                {
                    // Our own write raised the header, so there is nothing new to read.
                    ReloadsSkipped++;
                }
                else LoadFrom(st, zdo, header);
            }
            // Once the window is closed, the local edit count drops to zero, so the next differing
            // header is read in.
            if (!FefChestUse.StoreOpen(st.Box)) st.LocalEdits = 0;
            return st;
        }
        /// <summary>
        /// A null hireling gives null without touching the ZDO.
        /// </summary>
        public static BagBox StoreOf(FefHireling h) => h == null ? null : StoreOf(h.Id);
        public static Inventory FacadeOf(ZDOID companion) => StoreRec(companion)?.Facade;
        public static Inventory FacadeOf(FefHireling h) => h == null ? null : FacadeOf(h.Id);

        /// <summary>Read a chest's contents from its ZDO, in either the chunked or the old format.</summary>
        static void LoadFrom(Store st, ZDO zdo, string header)
        {
            var box = st.Box;
            // Stamped before BeginLoad, so that the next revision is compared against this one.
            st.Seen = header ?? "";
            ++Loads;
            var chunks = new List<string>();
            // Chunks are read from 0 upward until the first empty one. With chunks 0 and 1 set and
            // chunk 2 empty, two chunks are read, and anything after a gap is never reached.
            if (!string.IsNullOrEmpty(header))
                for (int i = 0; ; i++)
                {
                    string chunk = zdo.GetString(ChunkHash(i), "");
                    if (chunk.Length == 0) break;
                    chunks.Add(chunk);
                }
            // Remembers how many chunks exist, so a later save with fewer chunks knows which ones
            // to blank.
            st.Box.WrittenChunks = chunks.Count;
            try
            {
            if (!string.IsNullOrEmpty(header))
            {
                // Chunked format: FefBagPersist gets the header and a lookup that returns null
                // past the last chunk. The method then returns without touching the old key.
                FefBagPersist.BeginLoad(box, header, i => i < chunks.Count ? chunks[i] : null, null);
                return;
            }
            // Old format: the box is cleared first, so a missing old key leaves an empty chest.
            box.RemoveAll();
            var raw = zdo.GetString(ZItems, "");
            if (string.IsNullOrEmpty(raw)) return;
            var loaded = new Inventory("$fef_cchest", null, Width, Height);
            // The old contents are one serialized inventory package. It is loaded into a temporary
            // inventory of the same grid size.
            loaded.Load(new ZPackage(raw));
            {
                // Items are added inside one batch and then all marked dirty, so the next save
                // writes them in chunked form, and WriteChest then blanks the old key.
                box.S.BeginBatch();
                try { foreach (var it in loaded.GetAllItems().ToList()) box.AddItem(it); }
                finally { box.S.EndBatch(); }
                box.S.MarkAllDirty();
            }
                LogInfo("Companion's Chest: moved the old contents (" +
                    loaded.GetAllItems().Count + " stacks) to the new format.");
            }
            catch (Exception ex) { LogWarning("Companion's Chest: couldn't read the contents: " + ex.Message); }
        }

        /// <summary>Write a chest's contents into the companion's ZDO. If someone else owns that
        /// ZDO, the write also goes to the owner through a routed RPC.</summary>
        static bool WriteChest(Store st, BagBox b, Dictionary<string, string> kv, int chunks)
        {
            // kv must contain the empty key, which holds the header. Every other key is appended
            // to "fef_cc2:". Returning false tells the caller that nothing was saved.
            var zdo = ZDOMan.instance?.GetZDO(st.Who);
            if (zdo == null)
            {   // The companion is out of reach, so nothing is written and the contents stay as they are.
                LogWarning("Companion's Chest: the companion went out of reach before its chest " +
                    "could be saved");
                return false;
            }
            bool remote = false; long owner = 0;
            // If another peer owns the ZDO, each value also goes to that owner by RPC. With no
            // owner or no router, this peer takes ownership, but only when it has a non-zero
            // session id.
            if (!zdo.IsOwner())
            {
                owner = zdo.GetOwner();
                // 0 means nobody owns it. In that case, or when there is no router, we claim it ourselves.
                if (owner == 0L || ZRoutedRpc.instance == null)
                {
                    if (ZDOMan.GetSessionID() != 0)
                        zdo.SetOwner(ZDOMan.GetSessionID());
                }
                else remote = true;
            }
            foreach (var kv2 in kv)
                if (kv2.Key.Length > 0) Put(zdo, remote, owner, st.Who, "fef_cc2:" + kv2.Key, kv2.Value);
            // Chunks from the new count up to the count last written are set to empty. For
            // example, if 5 were written before and 3 now, chunks 3 and 4 are blanked, so
            // LoadFrom's scan stops at 3.
            for (int j = chunks; j < b.WrittenChunks; j++)
                Put(zdo, remote, owner, st.Who, "fef_cc2:" + j, "");
            // The header is written after the chunks it describes.
            Put(zdo, remote, owner, st.Who, "fef_cc2", kv[""]);
            if (zdo.GetString(ZItems, "").Length > 0) zdo.Set(ZItems, ""); // an empty chest, not a retired format
            b.WrittenChunks = chunks;
            // Seen takes the header just written, so StoreRec does not treat our own save as a new
            // revision.
            st.Seen = zdo.GetString(ZHeader, "");
            // StoreRec uses this count, while the window stays open, to skip headers raised by our
            // own saves.
            if (FefChestUse.StoreOpen(b)) st.LocalEdits++;
            ++Saves;
            return true;
        }
        /// <summary>
        /// The value is always set locally, and it is also routed to the owner when remote. Both
        /// sides hash the key with the same stable hash that readers use.
        /// </summary>
        static void Put(ZDO zdo, bool remote, long owner, ZDOID who, string key, string val)
        {
            if (remote) { ++RemoteSaves;
                ZRoutedRpc.instance.InvokeRoutedRPC(owner, RpcStore, who, key, val); }
            zdo.Set(key.GetStableHashCode(), val);
        }

        /// <summary>
        /// Counters only; nothing in this class reads them back.
        /// </summary>
        public static int Saves, Loads;

        /// <summary>The routed RPC that asks the owner of a companion's ZDO to store one key of
        /// its chest.</summary>
        public const string RpcStore = "FEF_CCStore2";
        public static int RemoteSaves;

        /// <summary>
        /// Saves the companion's store at once. It does nothing for a companion whose store was
        /// never created.
        /// </summary>
        public static void Flush(ZDOID companion)
        {
            if (s_stores.TryGetValue(companion, out var st)) FefBagPersist.FlushNow(st.Box);
        }

        /// <summary>Registers the store RPC. Registering it a second time is ignored.</summary>
        public static void RegisterRpcs()
        {
            // Nothing is registered without a router, so this must run once ZRoutedRpc exists.
            if (ZRoutedRpc.instance == null) return;
            try
            {
                ZRoutedRpc.instance.Register<ZDOID, string, string>(RpcStore, (sender, who, key, val) =>
                {
                    // The handler applies a value only on the peer that owns the companion's ZDO,
                    // and only for keys starting with "fef_cc2", which covers the header and the
                    // chunks. A null value is stored as empty, which also ends a chunk scan.
                    var zdo = ZDOMan.instance?.GetZDO(who);
                    if (zdo == null || !zdo.IsOwner()) return;
                    // Only this store's own keys are accepted.
                    if (key == null || !key.StartsWith("fef_cc2", StringComparison.Ordinal)) return;
                    zdo.Set(key.GetStableHashCode(), val ?? "");
                });
            }
            catch (ArgumentException) { /* already registered */ }
        }

        /// <summary>The contents in the old format, which predates the chunks.</summary>
        public static readonly int ZItems = "fef_cc_items".GetStableHashCode()
            ;
        /// <summary>
        /// The companion's record of its current chest, split into the user and id parts of a
        /// ZDOID. Zero in both means no chest.
        /// </summary>
        public static readonly int ZCurU = "fef_cc_cu".GetStableHashCode(), ZCurI = "fef_cc_ci".GetStableHashCode();
        /// <summary>Whether it cost anything to build. If so, taking it down refunds the cost.</summary>
        public static readonly int ZPaid = "fef_cc_paid".GetStableHashCode();
        /// <summary>Whose chest it is: the companion's.</summary>
        public static readonly int ZForU = "fef_cc_for_u".GetStableHashCode(),
                                   ZForI = "fef_cc_for_i".GetStableHashCode();
        /// <summary>Who may open it, and the companion's name. Both are copied onto the chest.</summary>
        public static readonly int ZOwner = "fef_cc_owner".GetStableHashCode(), ZWho = "fef_cc_who".GetStableHashCode()
            ;
        /// <summary>The header of its contents, which live on the companion's own ZDO.</summary>
        public static readonly int ZHeader = "fef_cc2".GetStableHashCode();

        /// <summary>
        /// Counters that only increase.
        /// </summary>
        public static int Built, Opened, Moved, TakenDown, ReloadsSkipped;

        public static void Init()
        {
            // Register unsubscribes itself, so the prefab is built once even if the event fires
            // again.
            PrefabManager.OnVanillaPrefabsAvailable += Register;
        }

        static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            try
            {
                var go = PrefabManager.Instance.CreateClonedPrefab(PrefabName, SourcePrefab);
                if (go == null) { LogWarning("Companion's Chest: no " + SourcePrefab); return; }
                var piece = go.GetComponent<Piece>();
                if (piece != null) { piece.m_name = "$fef_cchest"; piece.m_description = "$fef_cchest_desc"; }
                var c = go.GetComponent<Container>();
                if (c != null)
                {
                    c.m_name = "$fef_cchest";
                    // Private, and never auto-destroyed when empty, because the chest's own
                    // inventory is not where its contents live.
                    c.m_privacy = Container.PrivacySetting.Private;
                    c.m_autoDestroyEmpty = false;    // it belongs to the companion, so it is not removed when empty
                }
                // If dressing the model fails, the failure is stored in ChestReport and logged,
                // and the chest is still registered.
                try { FefPieceModels.DressChest(go); }
                catch (Exception exM) { FefPieceModels.ChestReport = "chest model failed: " + exM.Message; LogWarning("Companion's Chest model: " + exM); }
                // Is recognises a companion's chest by this marker.
                go.AddComponent<FefCompanionChestMark>();
                PrefabManager.Instance.AddPrefab(go);
                Prefab = go;
                FefLoc.AddEnglish(LocalizationManager.Instance.GetLocalization(), new Dictionary<string, string>
                {
                    ["fef_cchest"] = "Companion's Chest",
                    ["fef_cchest_desc"] =
                        "A companion's own chest. Build it from the companion's window: it works " +
                        "from here and puts its haul in it. Only you and that companion can open " +
                        "it, and what's inside is kept with the companion - it's never lost.",
                });
            }
            catch (Exception ex) { LogWarning("Companion's Chest: " + ex); }
        }

        // ------------------------------------------------------------------
        // What a placed chest is, and whose.
        // ------------------------------------------------------------------

        /// <summary>True if this container is a companion's chest.</summary>
        public static bool Is(Container c) => c != null && c.GetComponent<FefCompanionChestMark>() != null;

        /// <summary>
        /// The chest's ZDO, or null if the container, its view, or the view's validity is missing.
        /// </summary>
        static ZDO Z(Container c) { var v = c != null ? c.m_nview : null; return v != null && v.IsValid() ? v.GetZDO() : null; }

        /// <summary>The companion it belongs to, as read off the chest.</summary>
        public static ZDOID CompanionOf(Container c)
        {
            var zdo = Z(c);
            if (zdo == null) return ZDOID.None;
            // Both parts zero gives None. Any other pair is rebuilt into a ZDOID, with the id part
            // cast back to uint.
            long cu = zdo.GetLong(ZForU, 0), ci = zdo.GetLong(ZForI, 0);
            return (cu != 0 || ci != 0) ? new ZDOID(cu, (uint)ci) : ZDOID.None;
        }
        public static long OwnerOf(Container c) { var zdo = Z(c); return zdo?.GetLong(ZOwner, 0) ?? 0; }

        /// <summary>The chest a companion currently has. It is recorded on the companion and
        /// cleared when the chest goes.</summary>
        public static ZDOID CurrentChest(ZDO companion)
        {
            if (companion == null) return ZDOID.None;
            // Read from the companion's ZDO. Build sets it, and TakeDown sets both parts to zero.
            long cu = companion.GetLong(ZCurU, 0), ci = companion.GetLong(ZCurI, 0);
            return (cu != 0 || ci != 0) ? new ZDOID(cu, (uint)ci) : ZDOID.None;
        }

        /// <summary>Has this companion built a chest?</summary>
        public static bool HasChest(FefHireling h)
        {
            return h != null && h.View != null && h.View.IsValid() &&
                CurrentChest(h.View.GetZDO()) != ZDOID.None;
        }

        /// <summary>True if this chest is still the one its companion has, and the companion's ZDO
        /// is known.</summary>
        public static bool Bound(Container c, out ZDO companion)
        {
            // Bound needs three things: the chest names a companion, that companion's ZDO is
            // loaded, and the companion's current chest is this one. An older chest left over
            // after a rebuild fails the last test.
            companion = null;
            var who = CompanionOf(c);
            if (who == ZDOID.None || ZDOMan.instance == null) return false;
            companion = ZDOMan.instance.GetZDO(who);
            var zdo = Z(c);
            return companion != null && zdo != null && CurrentChest(companion) == zdo.m_uid;
        }

        /// <summary>The inventory a placed chest shows: its companion's contents, or nothing.</summary>
        public static Inventory InventoryFor(Container c)
        {
            ZDO companion;
            // An unbound chest shows the shared empty inventory, and so does a bound one whose
            // store cannot be built.
            if (!Bound(c, out companion)) return None;
            return FacadeOf(CompanionOf(c)) ?? None;
        }

        /// <summary>What it costs to build.</summary>
        public static Piece.Requirement[] Cost =>
            (Prefab != null && Prefab.GetComponent<Piece>() != null)
                ? Prefab.GetComponent<Piece>().m_resources : new Piece.Requirement[0];

        /// <summary>
        /// Checks run in this order: prefab, companion loaded, player present and the hirer, ward
        /// access, then cost. Only after all of them pass are resources taken, the old chest
        /// removed and the new one placed. On failure it returns null with the reason in why.
        /// </summary>
        public static Container Build(FefHireling h, Player p, Vector3 pos, Quaternion rot,
                                      bool pay, out string why)
        {
            why = null;
            if (Prefab == null) { why = "The Companion's Chest isn't available (it didn't register)."; return null; }
            if (h == null || h.View == null || !h.View.IsValid()) { why = "They're too far away."; return null; }
            if (p == null) { why = "No player."; return null; }
            if (p.GetPlayerID() != h.OwnerId)
            {
                why = "Only " + (h.OwnerName.Length > 0 ? h.OwnerName : "their hirer") +
                      " can build their chest.";
                return null;
            }

            if (!PrivateArea.CheckAccess(pos, 0f, true, false)) { why = "Someone else's ward protects that spot."; return null; }

            var piece = Prefab.GetComponent<Piece>();
            // Payment is skipped when pay is false or the no-cost cheat is on. Requirements are
            // checked before anything is consumed.
            if (pay && !p.NoCostCheat())
            {
                if (!p.HaveRequirements(piece, Player.RequirementMode.CanBuild))
                { why = "You need " + CostText() + " (from your inventory or Bag of Holding)."; return null; }
                p.ConsumeResources(piece.m_resources, 0, -1, 1);
            }

            var old = CurrentChest(h.View.GetZDO());
            // The old chest is removed before the new one is placed. Its contents stay on the
            // companion's ZDO, so the new chest shows them.
            if (old != ZDOID.None) Unbuild(old);

            TerrainModifier.SetTriggerOnPlaced(true);
            var chest = UnityEngine.Object.Instantiate(Prefab, pos, rot);
            TerrainModifier.SetTriggerOnPlaced(false);

            var tmpPiece = chest.GetComponent<Piece>();
            // If SetCreator throws, the creator id is written straight to the chest's ZDO instead.
            try { tmpPiece?.SetCreator(p.GetPlayerID(), PlatformManager.DistributionPlatform.LocalUser.PlatformUserID); }
            catch { tmpPiece?.m_nview?.GetZDO()?.Set(ZDOVars.s_creator, p.GetPlayerID()); }
            chest.GetComponent<WearNTear>()?.OnPlaced();
            try { piece.m_placeEffect.Create(pos, rot, chest.transform); } catch { }

            var c = chest.GetComponent<Container>();
            var zdo = c != null && c.m_nview != null ? c.m_nview.GetZDO() : null;
            // If the placed object has no container or no ZDO, it is destroyed and null is
            // returned.
            if (c == null || zdo == null)
            {
                why = "The chest couldn't be placed.";
                if (chest != null) UnityEngine.Object.Destroy(chest);
                return null;
            }
            var who = h.Id;
            // The chest records the companion's id in two parts, the hirer's id, and the
            // companion's name, so Bound, OwnerOf and Who can answer from the chest alone.
            zdo.Set(ZForU, who.UserID);
            zdo.Set(ZForI, (long)who.ID);
            zdo.Set(ZOwner, h.OwnerId);
            zdo.Set(ZWho, h.Name);
            // Set only when resources were actually taken, so TakeDown refunds only in that case.
            if (pay && !p.NoCostCheat()) zdo.Set(ZPaid, true);

            // Ownership of the companion is claimed before its ZDO and job are updated to point at
            // the new chest.
            if (!h.View.IsOwner()) h.View.ClaimOwnership();
            h.View.GetZDO().Set(ZCurU, zdo.m_uid.UserID);
            h.View.GetZDO().Set(ZCurI, (long)zdo.m_uid.ID);
            var jb = h.Job.Copy();
            jb.HasChest = true; jb.ChestUser = zdo.m_uid.UserID; jb.ChestId = zdo.m_uid.ID;
            jb.ChestPos = chest.transform.position; h.SaveJob(jb);

            try { FefChestTags.SetName(c, FefHire.ChestNameFor(h.Name)); } catch { }
            // Creating the store here also loads any existing contents from the companion's ZDO.
            StoreOf(who);     // build the store now, so its name and handle are ready
            h.Worker?.Restart();
            ++Built;
            h.Log(h.Name + "'s chest was built" +
                (old != ZDOID.None ? " (the old one is gone - nothing in it was lost)." : "."));
            return c;
        }

        /// <summary>
        /// Each requirement becomes its amount followed by the localized item name, and the entries
        /// are joined with commas.
        /// </summary>
        public static string CostText() => string.Join(", ", Cost.Where(r => r != null && r.m_resItem != null)
            .Select(r => r.m_amount + " " + Localization.instance.Localize(r.m_resItem.m_itemData.m_shared.m_name)));

        /// <summary>Remove a placed chest from the world. This works whether or not the chest is
        /// loaded nearby.</summary>
        static void Unbuild(ZDOID chest)
        {
            try
            {
                // A loaded instance is destroyed through its view after claiming ownership.
                // Otherwise the ZDO itself is claimed and destroyed. Errors are logged, not
                // thrown.
                var go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(chest) : null;
                if (go != null)
                {
                    var view = go.GetComponent<ZNetView>();
                    if (view != null && view.IsValid())
                    {
                        if (!view.IsOwner()) view.ClaimOwnership();
                        view.Destroy();
                        return;
                    }
                }
                var zdo = ZDOMan.instance?.GetZDO(chest);
                if (zdo != null)
                {
                    zdo.SetOwner(ZDOMan.GetSessionID());
                    ZDOMan.instance.DestroyZDO(zdo);
                }
            }
            catch (Exception ex) { LogWarning("Companion's Chest: taking the old one down: " + ex.Message); }
        }

        /// <summary>Open a companion's chest from their window, wherever the chest is.</summary>
        public static void Open(FefHireling h, Player p)
        {
            if (h == null || p == null) return;
            // Only the hirer may open it. A null box further down means the companion's ZDO is not
            // loaded.
            if (p.GetPlayerID() != h.OwnerId)
            {
                p.Message(MessageHud.MessageType.Center, FefLoc.L("Only " + h.Name +
                    "'s hirer can open their chest."), 0, null);
                return;
            }
            var box = StoreOf(h);
            if (box == null)
            {
                p.Message(MessageHud.MessageType.Center, FefLoc.L(h.Name +
                    " is too far away for their chest to open."), 0, null);
                return;
            }
            FairyBagOfHolding.OpenStore(box, FefHire.ChestNameFor(h.Name));
            ++Opened;
        }

        /// <summary>Open a placed chest by using it.</summary>
        public static void Interact(Container c, Humanoid user)
        {
            var p = user as Player;
            // Only the local player's own use is handled here.
            if (p == null || p != Player.m_localPlayer) return;
            ZDO companion;
            if (!Bound(c, out companion))
            {
                p.Message(MessageHud.MessageType.Center, FefLoc.L(CompanionOf(c) == ZDOID.None
                    ? "This chest doesn't belong to anyone."
                    : "This chest is empty: its companion has another chest now, has left, or is too far away."), 0, null);
                return;
            }
            // Compared against the hirer id copied onto the chest when it was built.
            if (p.GetPlayerID() != OwnerOf(c))
            {
                p.Message(MessageHud.MessageType.Center, FefLoc.L("Only " + Who(c) +
                    "'s hirer can open this chest."), 0, null);
                return;
            }
            var box = StoreOf(CompanionOf(c));
            if (box == null) return;
            FairyBagOfHolding.OpenStore(box, FefHire.ChestNameFor(Who(c)));
            ++Opened;
        }

        /// <summary>The name of the companion a chest belongs to, as copied onto the chest.</summary>
        public static string Who(Container c)
        {
            var zdo = Z(c);
            return zdo == null ? "a companion" : zdo.GetString(ZWho, "a companion");
        }

        /// <summary>Take down a dismissed companion's chest and move its contents. They go into the
        /// hirer's Bag of Holding if the hirer is here, and into a grave otherwise. Returns how many
        /// items moved.</summary>
        public static int OnDismissed(FefHireling h)
        {
            // TakeDown runs first, and if it fails the failure is logged and the dismissal goes
            // on. Every path that reaches the store ends in Forget, so the store is no longer
            // saved.
            if (h == null || h.View == null || !h.View.IsValid()) return 0;
            try { TakeDown(h); } catch (Exception ex) {
                LogWarning("Companion's Chest: taking it down on dismissal: " + ex.Message); }

            var box = StoreOf(h);
            if (box == null || box.NrOfItems() == 0) { Forget(h.Id); return 0; }
            int moved = 0;
            var local = Player.m_localPlayer;
            // The Bag of Holding is used only when the local player is the hirer and has a bag.
            if (local != null && local.GetPlayerID() == h.OwnerId && FairyBagOfHolding.Bag != null)
            {
                box.S.BeginBatch();
                try
                {
                    foreach (var k in box.S.Counts.Keys.ToList())
                    {
                        // Each counted kind becomes one item through Make, with its count limited
                        // to the int range.
                        var original = box.Make(k, (int)Math.Min(int.MaxValue, box.S.CountOf(k)));
                        if (original != null) { moved += original.m_stack; FairyBagOfHolding.PutInOwnBag(original); }
                    }
                    // Their own records, each exactly as it was
                    foreach (var r in box.S.Recs.ToList())
                    {
                        var original = box.Make(r);
                        if (original != null) { moved += original.m_stack; FairyBagOfHolding.PutInOwnBag(original); }
                    }
                }
                finally { box.S.EndBatch(); }
                // After everything has been handed to the bag, the box is emptied and saved at
                // once, so the companion's ZDO no longer holds the moved items.
                box.RemoveAll();
                FefBagPersist.FlushNow(box);
                local.Message(MessageHud.MessageType.TopLeft, FefLoc.L(moved.ToString() + " item" +
                    (moved == 1 ? "" : "s") + " from " + FefHire.ChestNameFor(h.Name) +
                    " went into your Bag of Holding."), 0, null);
            }
            else
            {
                var gravePrefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Player_tombstone") : null;
                var grave = gravePrefab != null
                    ? UnityEngine.Object.Instantiate(gravePrefab, h.transform.position + h.transform.right, h.transform.rotation)
                    : null;
                var graveBox = grave != null ? grave.GetComponent<Container>() : null;
                // If no grave can be made, nothing moves. The store is forgotten, but the contents
                // remain on the companion's ZDO.
                if (graveBox == null)
                {
                    LogWarning("Companion's Chest: no grave marker for " + h.Name +
                        "'s chest - its contents stay on the companion");
                    Forget(h.Id);
                    return 0;
                }
                var inv = graveBox.GetInventory();
                // Each stack is copied into the grave and removed from the box only if the grave
                // accepted it. Stacks the grave cannot take stay in the box.
                foreach (var it in box.GetAllItems().ToList())
                {
                    int n = it.m_stack;
                    var copy = it.Clone();
                    copy.m_stack = n;
                    if (inv.AddItem(copy)) { box.RemoveItem(it, n); moved += n; }
                }
                try { grave.GetComponent<TombStone>()?.Setup(FefHire.ChestNameFor(h.Name), h.OwnerId); } catch { }
                FefBagPersist.FlushNow(box);
            }
            Forget(h.Id);
            Moved += moved;
            return moved;
        }

        /// <summary>Drop a dismissed companion's store, so nothing tries to save it once their ZDO is gone.</summary>
        static void Forget(ZDOID who)
        {
            // Unregisters the box and drops the facade mapping as well as the store itself.
            if (!s_stores.TryGetValue(who, out var st)) return;
            FefBagPersist.Unregister(st.Box);
            Facades.Remove(st.Facade);
            s_stores.Remove(who);
        }

        /// <summary>Remove the companion's placed chest and forget its id. If it was paid for,
        /// the cost goes back to the hirer.</summary>
        static void TakeDown(FefHireling h)
        {
            var zdo = h.View.GetZDO();
            var chest = CurrentChest(zdo);
            if (chest == ZDOID.None) return;
            var chestZdo = ZDOMan.instance?.GetZDO(chest);
            // The paid flag is read before Unbuild, while the chest's ZDO still exists.
            bool paid = chestZdo != null && chestZdo.GetBool(ZPaid, false);
            Unbuild(chest);
            if (!h.View.IsOwner()) h.View.ClaimOwnership();
            // Both id parts are set to zero, which CurrentChest reads as no chest.
            zdo.Set(ZCurU, 0L);
            zdo.Set(ZCurI, 0L);
            ++TakenDown;
            var p = Player.m_localPlayer;
            var piece = Prefab != null ? Prefab.GetComponent<Piece>() : null;
            // A refund goes only to the local player who is the hirer. Only recoverable
            // requirements with a positive amount are returned, into the bag if one exists and
            // otherwise into the player's inventory.
            if (!paid || p == null || p.GetPlayerID() != h.OwnerId || piece == null) return;
            foreach (var r in piece.m_resources)
            {
                if (r == null || r.m_resItem == null || !r.m_recover || r.m_amount <= 0) continue;
                var item = r.m_resItem.m_itemData.Clone();
                item.m_stack = r.m_amount;
                item.m_dropPrefab = r.m_resItem.gameObject;
                if (FairyBagOfHolding.Bag != null) FairyBagOfHolding.PutInOwnBag(item);
                else p.GetInventory().AddItem(item);
            }
        }

        public static void BeginPlace(FefHireling h)
        {
            var host = Player.m_localPlayer;
            // Does nothing, with no message, when there is no local player or the prefab is not
            // registered.
            if (h == null || host == null || Prefab == null) return;
            if (host.GetPlayerID() != h.OwnerId)
            { host.Message(MessageHud.MessageType.Center, FefLoc.L("Only " + h.Name +
                "'s hirer can build their chest."), 0, null); return; }
            FefCompanionChestPlacer.Begin(h);
        }
    }

    /// <summary>Marks a placed container as a companion's chest.</summary>
    public class FefCompanionChestMark : MonoBehaviour
    {
    }
}
