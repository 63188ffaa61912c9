// ============================================================================
//  FefCompanionChest.cs  v1.8.0 - the companion's OWN chest: a chest built for
//                        one hireling, that lives with THEM. Its contents
//                        are kept in the companion's ZDO, in a 10x2000
//                        inventory of their own.
//
//                        The binding lives ON the companion's ZDO
//                        (fef_cc_cu/fef_cc_ci for the chest) and on the
//                        chest's ZDO (fef_cc_for_* for whose chest it is).
//                        One chest per companion: building a new one takes
//                        the old one down.
//
//                        The piece is a clone of a vanilla chest, marked
//                        with FefCompanionChestMark; the patches at the
//                        bottom of this file replace its vanilla container
//                        behaviour (inventory, load, save, destroy, access,
//                        interact and hover text).
// ============================================================================

using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    /// <summary>The companion's own chest: one per companion, built by their hirer. Its contents live in the companion's ZDO and only the hirer can open it.</summary>
    public static class FefCompanionChest
    {
        public const string PrefabName = "FEF_CompanionChest";
        public const string SourcePrefab = "piece_chest_private"; // the model and placement; everything behavioural is a stand-in

        // The chest's own inventory: 10 wide, 2,000 rows.
        private const int Width = 10;
        private const int Height = 2000;

        public static GameObject Prefab;
        /// <summary>The answer for a chest whose companion isn't bound or in reach: an empty inventory, never anyone's real copy.</summary>
        private static Inventory s_none;
        public static Inventory None
        {
            // The empty inventory is 0x0, so nothing can be put into it. It is shared by every
            // chest that isn't bound, and nothing is ever saved from it.
            get { return s_none ?? (s_none = new Inventory("$fef_cchest", null, 0, 0)); }
        }

        // ---------------- registration ---------------------------------------

        public static void Init()
        {
            PrefabManager.OnVanillaPrefabsAvailable += Register;
        }

        private static void Register()
        {
            // The handler unsubscribes itself first, so the clone is registered only once even if
            // the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            try
            {
                GameObject p = PrefabManager.Instance.CreateClonedPrefab(PrefabName, SourcePrefab);
                if (p == null) { Jotunn.Logger.LogWarning("Companion's Chest: no " + SourcePrefab); return; }
                Piece piece = p.GetComponent<Piece>();
                if (piece != null) { piece.m_name = "$fef_cchest"; piece.m_description = "$fef_cchest_desc"; }
                Container c = p.GetComponent<Container>();
                if (c != null)
                {
                    // private to begin with, and it must never delete itself when emptied
                    c.m_name = "$fef_cchest";
                    c.m_privacy = Container.PrivacySetting.Private;
                    // The chest holds nothing itself, since its contents live on the companion.
                    // With auto-destroy left on, the game would take a bound chest down as empty.
                    c.m_autoDestroyEmpty = false;
                }
                p.AddComponent<FefCompanionChestMark>();
                PrefabManager.Instance.AddPrefab(p);
                Prefab = p;
                FefLoc.AddEnglish(LocalizationManager.Instance.GetLocalization(),
                    new Dictionary<string, string>
                    {
                        {"fef_cchest", "Companion's Chest"},
                        {"fef_cchest_desc", "A companion's own chest. Build it from the companion's window: it works from here and puts its haul in it. Only you and that companion can open it, and what's inside is kept with the companion - it's never lost."},
                    });
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("Companion's Chest: " + e); }
        }

        // ---------------- the chest is real ----------------------------------

        /// <summary>A companion's chest contents: its inventory, keyed by the companion's id so a rebuilt chest finds its keeper's things. Contents are saved in the companion's ZDO under "fef_cc_items" on every change; B64 is the contents as last read or written.</summary>
        private class Store
        {
            public Inventory Inv;
            public ZDOID Who;
            public string B64;
            public bool Loading;
        }
        private static readonly Dictionary<ZDOID, Store> s_stores = new Dictionary<ZDOID, Store>();

        public static readonly int ZItems = "fef_cc_items".GetStableHashCode();

        public static Inventory StoreOf(ZDOID companion)
        {
            // This returns null, not an empty inventory, when the companion's ZDO can't be found.
            // Callers rely on null to tell "out of reach" apart from "bound but empty".
            if (companion == ZDOID.None || ZDOMan.instance == null) return null;
            ZDO zdo = ZDOMan.instance.GetZDO(companion);
            if (zdo == null) return null;
            string b64 = zdo.GetString(ZItems, "");
            if (!s_stores.TryGetValue(companion, out Store st))
            {
                st = new Store { Who = companion, Inv = new Inventory("$fef_cchest", null, Width, Height) };
                Store s = st;
                // The store is captured in a local copy rather than st, so the handler always
                // saves this companion's store.
                st.Inv.m_onChanged += () => Save(s);
                s_stores[companion] = st;
                // The Store is registered in s_stores before Load runs. Load's changes then fire
                // m_onChanged on a store that already exists, and the Loading flag keeps those
                // changes from saving.
                Load(st, b64);
            }
            else if (!ReferenceEquals(st.B64, b64) && st.B64 != b64)
            {
                Load(st, b64); // the ZDO changed elsewhere: read it again
            }
            return st.Inv;
        }

        public static Inventory StoreOf(FefHireling h) { return h != null ? StoreOf(h.Id) : null; }

        private static void Load(Store st, string b64)
        {
            // Loading stays set while the inventory is cleared and refilled, so the m_onChanged
            // events those calls raise don't run Save. Without it, Save would write a half-loaded
            // or empty inventory back over the stored contents.
            st.Loading = true;
            try
            {
                st.Inv.RemoveAll();
                if (!string.IsNullOrEmpty(b64))
                    st.Inv.Load(new ZPackage(b64));
                // B64 is only updated after a successful read. A failed read leaves the old B64 in
                // place, so the next StoreOf sees the mismatch and tries again.
                st.B64 = b64;
                ++Loads;
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("Companion's Chest: couldn't read the contents: " + e.Message); }
            finally { st.Loading = false; }
        }

        private static void Save(Store st)
        {
            if (st.Loading || ZDOMan.instance == null) return;
            ZDO z = ZDOMan.instance.GetZDO(st.Who);
            if (z == null) { Jotunn.Logger.LogWarning("Companion's Chest: the companion went out of reach before its chest could be saved"); return; }
            string b64 = "";
            // An empty inventory is saved as "", the same value StoreOf treats as "nothing
            // stored". Load then skips parsing and simply leaves the inventory cleared.
            if (st.Inv.NrOfItems() > 0)
            {
                ZPackage pkg = new ZPackage();
                st.Inv.Save(pkg);
                b64 = pkg.GetBase64();
            }
            // claim the companion's ZDO before writing to it
            Own(st.Who, z);
            z.Set(ZItems, b64);
            // B64 is read back from the ZDO rather than copied from the local string, so the next
            // StoreOf comparison sees the same value the ZDO holds and doesn't reload for nothing.
            st.B64 = z.GetString(ZItems, "");
            ++Saves;
        }

        /// <summary>Claims the companion's ZDO - through the companion's own ZNetView when one is in reach, else outright</summary>
        private static void Own(ZDOID who, ZDO zdo)
        {
            // The companion's live ZNetView is preferred, so ownership moves through the view the
            // game is already syncing. SetOwner on the raw ZDO is used only when the companion
            // isn't loaded, and never with a session id of 0.
            FefHireling h = FefHireling.All.FirstOrDefault(x => x != null && x.Id == who);
            if (h != null && h.View != null && h.View.IsValid())
            {
                if (!h.View.IsOwner()) h.View.ClaimOwnership();
            }
            else if (!zdo.IsOwner() && ZDOMan.GetSessionID() != 0)
                zdo.SetOwner(ZDOMan.GetSessionID());
        }

        /// <summary>The Inventory behind a companion's chest: the real copy for a bound chest, the empty one otherwise</summary>
        public static Inventory InventoryFor(Container c)
        {
            if (!Bound(c, out _))
                return None;
            return StoreOf(CompanionOf(c)) ?? None;
        }

        // ---------------- property (ZDO) -------------------------------------

        public static readonly int ZCurU = "fef_cc_cu".GetStableHashCode();
        public static readonly int ZCurI = "fef_cc_ci".GetStableHashCode();
        public static readonly int ZPaid = "fef_cc_paid".GetStableHashCode();
        public static readonly int ZForU = "fef_cc_for_u".GetStableHashCode();
        public static readonly int ZForI = "fef_cc_for_i".GetStableHashCode();
        public static readonly int ZOwner = "fef_cc_owner".GetStableHashCode(); public static readonly int ZWho = "fef_cc_who".GetStableHashCode(); // hirer and name, kept on the chest itself

        private static ZDO Z(Container c)
        {
            ZNetView v = c != null ? c.m_nview : null;
            return v != null && v.IsValid() ? v.GetZDO() : null;
        }

        /// <summary>A companion's chest is recognised by holding FefCompanionChestMark, not by name.</summary>
        public static bool Is(Container c) { return c != null && c.GetComponent<FefCompanionChestMark>() != null; }

        /// <summary>The companion this chest belongs to - ZDOID.None when nobody's</summary>
        public static ZDOID CompanionOf(Container c)
        {
            ZDO z = Z(c);
            if (z == null) return ZDOID.None;
            long u = z.GetLong(ZForU), i = z.GetLong(ZForI);
            // A chest whose ZDO has never been given an owner reads back 0 for both halves, and
            // that case maps to ZDOID.None. A real id of user 0 and id 0 can't be told apart from
            // it.
            return u == 0 && i == 0 ? ZDOID.None : new ZDOID(u, (uint)i);
        }

        public static long OwnerOf(Container c) { ZDO z = Z(c); return z != null ? z.GetLong(ZOwner) : 0; }
        public static ZDOID CurrentChest(ZDO companion)
        {
            if (companion == null) return ZDOID.None;
            long u = companion.GetLong(ZCurU), i = companion.GetLong(ZCurI);
            return u == 0 && i == 0 ? ZDOID.None : new ZDOID(u, (uint)i);
        }

        public static bool HasChest(FefHireling h)
        {
            return h != null && h.View != null && h.View.IsValid() && CurrentChest(h.View.GetZDO()) != ZDOID.None;
        }

        /// <summary>True only while the companion's record points at this very chest</summary>
        public static bool Bound(Container c, out ZDO companion)
        {
            companion = null;
            ZDOID w = CompanionOf(c);
            if (w == ZDOID.None || ZDOMan.instance == null) return false;
            companion = ZDOMan.instance.GetZDO(w);
            ZDO z = Z(c);
            // The binding is two-way. An old chest still tagged with a companion stops counting as
            // bound as soon as the companion's record points at a newer chest, so it shows the
            // empty inventory instead of the live one.
            return companion != null && z != null && CurrentChest(companion) == z.m_uid;
        }

        // ---------------- building -------------------------------------------

        /// <summary>What it costs to build one</summary>
        public static Piece.Requirement[] Cost
        {
            get { return Prefab != null && Prefab.GetComponent<Piece>() != null ? Prefab.GetComponent<Piece>().m_resources : new Piece.Requirement[0]; }
        }

        /// <summary>Builds the chest where asked, charges for it if asked, binds it to the companion and takes down any chest they had before (the contents are kept with the companion, so nothing is lost). Needs the companion's own ZNetView in reach</summary>
        public static Container Build(FefHireling h, Player p, Vector3 pos, Quaternion rot, bool pay, out string why)
        {
            why = null;
            if (Prefab == null) { why = "The Companion's Chest isn't available (it didn't register)."; return null; }
            if (h == null || h.View == null || !h.View.IsValid()) { why = "They're too far away."; return null; }
            if (p == null) { why = "No player."; return null; }
            // Only the hirer may build. The name falls back to "their hirer" when OwnerName is
            // empty.
            if (p.GetPlayerID() != h.OwnerId) { why = "Only " + (h.OwnerName.Length > 0 ? h.OwnerName : "their hirer") + " can build their chest."; return null; }
            // refuse in someone else's ward
            if (!PrivateArea.CheckAccess(pos, 0f, true, false)) { why = "Someone else's ward protects that spot."; return null; }
            Piece piece = Prefab.GetComponent<Piece>();
            // With the no-cost cheat on, nothing is charged, and ZPaid is left unset further down,
            // so taking the chest down refunds nothing.
            if (pay && !p.NoCostCheat())
            {
                if (!p.HaveRequirements(piece, Player.RequirementMode.CanBuild))
                { why = "You need " + CostText() + " (from your inventory or Bag of Holding)."; return null; }
                p.ConsumeResources(piece.m_resources, 0);
            }
            ZDOID old = CurrentChest(h.View.GetZDO());
            // The old chest is taken down before the new one is placed, so the companion's record
            // is never left pointing at two chests. Its contents are safe either way, since they
            // stay in the companion's ZDO.
            if (old != ZDOID.None) Unbuild(old); // the companion has one chest - the old one is taken down
            // The trigger is switched off again in finally, so a failed Instantiate can't leave
            // terrain-modifier triggering on for later placements.
            TerrainModifier.SetTriggerOnPlaced(true);
            GameObject chest;
            try { chest = UnityEngine.Object.Instantiate(Prefab, pos, rot); }
            finally { TerrainModifier.SetTriggerOnPlaced(false); }
            Piece pc = chest.GetComponent<Piece>();
            try { if (pc != null) pc.SetCreator(p.GetPlayerID(), Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID); }
            catch { if (pc != null && pc.m_nview != null && pc.m_nview.GetZDO() != null) pc.m_nview.GetZDO().Set(ZDOVars.s_creator, p.GetPlayerID()); }
            WearNTear wnt = chest.GetComponent<WearNTear>();
            if (wnt != null) wnt.OnPlaced();
            try { if (piece != null && piece.m_placeEffect != null) piece.m_placeEffect.Create(pos, rot, chest.transform); } catch { }
            Container c = chest.GetComponent<Container>();
            ZDO mine = c != null && c.m_nview != null ? c.m_nview.GetZDO() : null;
            if (c == null || mine == null)
            {
                why = "The chest couldn't be placed.";
                if (chest != null) UnityEngine.Object.Destroy(chest);
                return null;
            }
            ZDOID who = h.Id;
            mine.Set(ZForU, who.UserID);
            mine.Set(ZForI, (long)who.ID);
            mine.Set(ZOwner, h.OwnerId);
            mine.Set(ZWho, h.Name);
            if (pay && !p.NoCostCheat()) mine.Set(ZPaid, true); // so taking it down gives the materials back (TakeDown)
            // The companion's ZDO is claimed before the chest id is written into it, so the write
            // happens as owner.
            if (!h.View.IsOwner()) h.View.ClaimOwnership();
            h.View.GetZDO().Set(ZCurU, mine.m_uid.UserID);
            h.View.GetZDO().Set(ZCurI, (long)mine.m_uid.ID);
            // the job, too: work runs from that chest now, and it's remembered after relogs
            JobConfig cfg = h.Job.Copy();
            cfg.HasChest = true;
            cfg.ChestUser = mine.m_uid.UserID;
            cfg.ChestId = mine.m_uid.ID;
            cfg.ChestPos = chest.transform.position;
            h.SaveJob(cfg);
            try { FefChestTags.SetName(c, FefHire.ChestNameFor(h.Name)); } catch { }
            // The store is created (or read back from the ZDO) now, so a rebuilt chest shows what
            // the companion already carries the first time it is opened.
            StoreOf(who); // its own inventory exists before anyone opens it
            if (h.Worker != null) h.Worker.Restart(); // it's up NOW
            ++Built;
            h.Log(h.Name + "'s chest was built" + (old != ZDOID.None ? " (the old one is gone - nothing in it was lost)." : "."));
            return c;
        }

        /// <summary>The cost as text, e.g. "10 Wood, 2 Iron" - for the build prompts</summary>
        public static string CostText()
        {
            return string.Join(", ", Cost.Where(r => r != null && r.m_resItem != null).Select(r => r.m_amount + " " + Localization.instance.Localize(r.m_resItem.m_itemData.m_shared.m_name)));
        }

        private static void Unbuild(ZDOID chest)
        {
            try
            {
                GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(chest) : null;
                if (go != null)
                {
                    ZNetView nv = go.GetComponent<ZNetView>();
                    if (nv != null && nv.IsValid())
                    {
                        // ZNetView.Destroy requires ownership, so ownership is claimed first.
                        if (!nv.IsOwner()) nv.ClaimOwnership(); // ZNetView.Destroy requires ownership
                        nv.Destroy();
                        return;
                    }
                }
                // far away or already gone from the scene: destroy the ZDO directly
                ZDO z = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(chest) : null;
                // When the chest isn't in the scene, the ZDO is destroyed directly after this
                // session takes ownership of it.
                if (z != null) { z.SetOwner(ZDOMan.GetSessionID()); ZDOMan.instance.DestroyZDO(z); }
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("Companion's Chest: taking the old one down: " + e.Message); }
        }

        // ---------------- open / touch / say ----------------------------------
        // Opening hands the companion's store to FairyBagOfHolding's store page.

        /// <summary>The window's Open button</summary>
        public static void Open(FefHireling h, Player p)
        {
            if (h == null || p == null) return;
            if (p.GetPlayerID() != h.OwnerId) { p.Message(MessageHud.MessageType.Center, FefLoc.L("Only " + h.Name + "'s hirer can open their chest.")); return; }
            Inventory inv = StoreOf(h);
            if (inv == null) { p.Message(MessageHud.MessageType.Center, FefLoc.L(h.Name + " is too far away for their chest to open.")); return; }
            FairyBagOfHolding.OpenStore(inv, FefHire.ChestNameFor(h.Name));
            ++Opened;
        }

        /// <summary>The world's open action: answered only by the local player's own press</summary>
        public static void Interact(Container c, Humanoid user)
        {
            Player p = user as Player;
            // Interact is answered only on the presser's own client. Other peers return here, so
            // the store is opened just once, by the right player.
            if (p == null || p != Player.m_localPlayer) return; // server and remote clients must never answer
            if (!Bound(c, out _)) { p.Message(MessageHud.MessageType.Center, FefLoc.L(CompanionOf(c) == ZDOID.None ? "This chest doesn't belong to anyone." : "This chest is empty: its companion has another chest now, has left, or is too far away.")); return; }
            if (p.GetPlayerID() != OwnerOf(c)) { p.Message(MessageHud.MessageType.Center, FefLoc.L("Only " + Who(c) + "'s hirer can open this chest.")); return; }
            Inventory inv = StoreOf(CompanionOf(c));
            // The chest was bound a moment ago, but the companion's ZDO may still be missing
            // locally. In that case the press is a silent no-op rather than a second message.
            if (inv == null) return; // out of reach: the press does nothing
            FairyBagOfHolding.OpenStore(inv, FefHire.ChestNameFor(Who(c)));
            ++Opened;
        }

        /// <summary>The companion's name, recorded on the chest for the hover text and messages</summary>
        public static string Who(Container c) { ZDO z = Z(c); return z != null ? z.GetString(ZWho, "a companion") : "a companion"; }

        // ---------------- moving and it being taken down ---------------------

        /// <summary>On dismissal the chest is taken down and its contents go into the hirer's Bag of Holding, or, when that can't be done here, into a tombstone at the companion's feet. Returns the number of items moved</summary>
        public static int OnDismissed(FefHireling h)
        {
            if (h == null || h.View == null || !h.View.IsValid()) return 0;
            // The chest is taken down first, and a failure there is only logged. The contents are
            // still handed out below, because they live on the companion rather than in the chest.
            try { TakeDown(h); } catch (Exception e) { Jotunn.Logger.LogWarning("Companion's Chest: taking it down on dismissal: " + e.Message); }
            Inventory inv = StoreOf(h);
            if (inv == null || inv.NrOfItems() == 0) return 0;
            int moved = 0;
            Player p = Player.m_localPlayer;
            // The items are copied into a list before being handed out, because RemoveAll and
            // MoveAll change the inventory being walked.
            List<ItemDrop.ItemData> all = inv.GetAllItems().ToList();
            // The contents go to the Bag of Holding only when the local player is the hirer and
            // has a bag. Otherwise they go to a grave marker at the companion's side.
            if (p != null && p.GetPlayerID() == h.OwnerId && FairyBagOfHolding.Bag != null)
            {
                foreach (ItemDrop.ItemData it in all) { moved += it.m_stack; FairyBagOfHolding.PutInOwnBag(it.Clone()); }
                inv.RemoveAll();
                // Changed fires m_onChanged, which saves "" to the companion's ZDO, so the
                // contents aren't handed out a second time later.
                inv.Changed(false, false);
                p.Message(MessageHud.MessageType.TopLeft, FefLoc.L(moved + " item" + (moved == 1 ? "" : "s") + " from " + FefHire.ChestNameFor(h.Name) + " went into your Bag of Holding."));
            }
            else
            {
                GameObject pref = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Player_tombstone") : null;
                GameObject grave = pref != null ? UnityEngine.Object.Instantiate(pref, h.transform.position + h.transform.right, h.transform.rotation) : null;
                Container t = grave != null ? grave.GetComponent<Container>() : null;
                // Without a grave marker nothing is moved and the contents stay in the companion's
                // ZDO. The return value is 0 in that case.
                if (t == null) { Jotunn.Logger.LogWarning("Companion's Chest: no grave marker for " + h.Name + "'s chest - its contents stay on the companion"); return 0; }
                // The count is taken before MoveAll. For example, stacks of 20 and 5 report 25
                // moved.
                foreach (ItemDrop.ItemData it in all) moved += it.m_stack;
                t.GetInventory().MoveAll(inv);
                try { grave.GetComponent<TombStone>()?.Setup(FefHire.ChestNameFor(h.Name), h.OwnerId); } catch { }
                inv.Changed(false, false);
            }
            Moved += moved;
            return moved;
        }

        /// <summary>The chest leaves the world (its ZDO destroyed: it can be rebuilt anywhere afterwards) and the companion stops binding it. Paid ones give the materials back when the hirer does it themselves</summary>
        private static void TakeDown(FefHireling h)
        {
            ZDO cz = h.View.GetZDO();
            ZDOID chest = CurrentChest(cz);
            if (chest == ZDOID.None) return;
            ZDO cd = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(chest) : null;
            // ZPaid has to be read before Unbuild destroys the chest's ZDO.
            bool paid = cd != null && cd.GetBool(ZPaid);
            Unbuild(chest);
            if (!h.View.IsOwner()) h.View.ClaimOwnership();
            cz.Set(ZCurU, 0L);
            cz.Set(ZCurI, 0L);
            ++TakenDown;
            Player p = Player.m_localPlayer;
            Piece piece = Prefab != null ? Prefab.GetComponent<Piece>() : null;
            // Materials come back only for a paid chest taken down on the hirer's own client.
            // Requirements marked not to be recovered are skipped.
            if (!paid || p == null || p.GetPlayerID() != h.OwnerId || piece == null) return;
            foreach (Piece.Requirement r in piece.m_resources)
            {
                if (r == null || r.m_resItem == null || !r.m_recover || r.m_amount <= 0) continue;
                ItemDrop.ItemData d = r.m_resItem.m_itemData.Clone();
                // Each refund is one stack of the full requirement amount. For example, 10 Wood
                // comes back as a single stack of 10.
                d.m_stack = r.m_amount;
                d.m_dropPrefab = r.m_resItem.gameObject;
                if (FairyBagOfHolding.Bag != null) FairyBagOfHolding.PutInOwnBag(d);
                else p.GetInventory().AddItem(d);
            }
        }

        public static int Built, Opened, Moved, TakenDown;
        public static int Saves, Loads;
        /// <summary>The window's Build button: starts placing the chest where the player aims.</summary>
        public static void BeginPlace(FefHireling h)
        {
            Player p = Player.m_localPlayer;
            if (h == null || p == null || Prefab == null) return;
            if (p.GetPlayerID() != h.OwnerId) { p.Message(MessageHud.MessageType.Center, FefLoc.L("Only " + h.Name + "'s hirer can build their chest.")); return; }
            FefCompanionChestPlacer.Begin(h);
        }
    }

    /// <summary>Marks the companion's chest: every patch below recognises it by this component</summary>
    public class FefCompanionChestMark : MonoBehaviour { }

    /// <summary>Placing the chest: a translucent copy follows the player's aim; left click or Use builds it, the mouse wheel turns it, Escape or right click cancels.</summary>
    public class FefCompanionChestPlacer : MonoBehaviour
    {
        private static FefCompanionChestPlacer s_inst;
        private FefHireling m_h;
        public static void Begin(FefHireling h)
        {
            if (s_inst == null)
            {
                GameObject g = new GameObject("FEF_CompanionChestPlacer");
                UnityEngine.Object.DontDestroyOnLoad(g);
                s_inst = g.AddComponent<FefCompanionChestPlacer>();
            }
            // Calling Begin again restarts placement for the new companion and destroys any ghost
            // left over from before.
            s_inst.Stop();
            s_inst.m_h = h;
            s_inst.m_started = Time.time;
            s_inst.m_rot = 0f;
            s_inst.MakeGhost();
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, FefLoc.L("Place " + FefHire.ChestNameFor(h.Name) + ": left click or E to build (" + FefCompanionChest.CostText() + "), mouse wheel to turn, Esc to cancel"));
        }

        private GameObject m_ghost;
        private float m_rot, m_started;
        private bool m_ok;

        public static bool Active { get { return s_inst != null && s_inst.m_h != null; } }

        private void MakeGhost()
        {
            GameObject p = FefCompanionChest.Prefab;
            if (p == null) return;
            // Init is disabled while the ghost is created, so the preview never gets a networked
            // ZDO and never shows up in the world or on other clients.
            ZNetView.m_forceDisableInit = true;
            try { m_ghost = UnityEngine.Object.Instantiate(p); }
            finally { ZNetView.m_forceDisableInit = false; }
            foreach (Collider c in m_ghost.GetComponentsInChildren<Collider>()) c.enabled = false;
            foreach (Rigidbody r in m_ghost.GetComponentsInChildren<Rigidbody>()) UnityEngine.Object.Destroy(r);
            int l = LayerMask.NameToLayer("ghost");
            foreach (Transform t in m_ghost.GetComponentsInChildren<Transform>()) t.gameObject.layer = l;
        }

        private void Stop()
        {
            if (m_ghost != null) UnityEngine.Object.Destroy(m_ghost);
            m_ghost = null;
            m_h = null;
        }

        private void Update()
        {
            if (m_h == null) { if (m_ghost != null) Stop(); return; }
            Player p = Player.m_localPlayer;
            // Placement ends on its own after 120 s, on the player's death, or when the companion
            // goes out of reach.
            if (p == null || p.IsDead() || m_h.View == null || !m_h.View.IsValid() || Time.time - m_started > 120f) { Stop(); return; }
            if (Input.GetKeyDown(KeyCode.Escape) || Input.GetMouseButtonDown(1)) { Stop(); p.Message(MessageHud.MessageType.Center, FefLoc.L("Chest not built")); return; }
            Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
            if (cam == null || m_ghost == null) return;
            float w = Input.GetAxis("Mouse ScrollWheel");
            // Each wheel notch turns the chest by 22.5°, one sixteenth of a full turn, whatever
            // the scroll size.
            if (Mathf.Abs(w) > 0.01f) m_rot += Mathf.Sign(w) * 22.5f;
            int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            RaycastHit hit;
            // A spot is accepted only within 50 m of the camera, under 8 m from the player, and on
            // ground steeper-than-flat by no more than about 53° (normal.y > 0.6).
            m_ok = Physics.Raycast(cam.position, cam.forward, out hit, 50f, mask) && Vector3.Distance(hit.point, p.transform.position) < 8f && hit.normal.y > 0.6f;
            if (m_ok)
            {
                m_ghost.SetActive(true);
                m_ghost.transform.position = hit.point;
                // The 180° turn faces the chest's front toward the player before the wheel's extra
                // turn is added.
                m_ghost.transform.rotation = Quaternion.Euler(0f, p.transform.eulerAngles.y + 180f + m_rot, 0f);
            }
            else m_ghost.SetActive(false);
            // For the first 0.3 s, clicks are ignored, so the click that pressed Build doesn't
            // place the chest straight away.
            if (Time.time - m_started < 0.3f) return; // ignore the press that started placing
            if (!(Input.GetMouseButtonDown(0) || ZInput.GetButtonDown("Use"))) return;
            if (!m_ok) { p.Message(MessageHud.MessageType.Center, FefLoc.L("Aim at level ground within 8 m")); return; }
            FefHireling h = m_h;
            string why;
            if (FefCompanionChest.Build(h, p, m_ghost.transform.position, m_ghost.transform.rotation, true, out why) == null)
            { p.Message(MessageHud.MessageType.Center, FefLoc.L(why ?? "The chest couldn't be built.")); return; }
            Stop();
            p.Message(MessageHud.MessageType.Center, FefLoc.L(FefHire.ChestNameFor(h.Name) + " is built: " + h.Name + " works from it now (" + Mathf.RoundToInt(h.Job.Range) + " m around it)."));
        }
    }

    /// <summary>Container.GetInventory: a companion's chest answers with its companion's store (InventoryFor)</summary>
    [HarmonyPatch(typeof(Container), nameof(Container.GetInventory))]
    public static class FefCompanionChest_GetInventory_Patch
    {
        private static bool Prefix(Container __instance, ref Inventory __result)
        {
            if (!FefCompanionChest.Is(__instance)) return true;
            __result = FefCompanionChest.InventoryFor(__instance);
            // Every caller gets the companion's store, or the empty 0x0 inventory, never the
            // vanilla container's own inventory.
            return false;
        }
    }

    /// <summary>Container.Load: the contents are kept in the companion's ZDO, so the vanilla load sits out. Returns false (nothing loaded)</summary>
    [HarmonyPatch(typeof(Container), nameof(Container.Load))]
    public static class FefCompanionChest_Load_Patch
    {
        private static bool Prefix(Container __instance, ref bool __result)
        {
            if (!FefCompanionChest.Is(__instance)) return true;
            __result = false;
            return false;
        }
    }

    /// <summary>Container.Save: the store's m_onChanged does the real saving, into the companion's ZDO, so the vanilla save sits out</summary>
    [HarmonyPatch(typeof(Container), nameof(Container.Save))]
    public static class FefCompanionChest_Save_Patch
    {
        private static bool Prefix(Container __instance) { return !FefCompanionChest.Is(__instance); }
    }

    /// <summary>Container.OnDestroyed: the vanilla handling sits out for a companion's chest; its contents stay with the companion</summary>
    [HarmonyPatch(typeof(Container), nameof(Container.OnDestroyed))]
    public static class FefCompanionChest_Destroyed_Patch
    {
        private static bool Prefix(Container __instance) { return !FefCompanionChest.Is(__instance); }
    }

    /// <summary>Container.CanBeRemoved: a companion's chest can always be removed - its contents are kept with the companion, not in the chest</summary>
    [HarmonyPatch(typeof(Container), nameof(Container.CanBeRemoved))]
    public static class FefCompanionChest_CanRemove_Patch
    {
        private static bool Prefix(Container __instance, ref bool __result)
        {
            if (!FefCompanionChest.Is(__instance)) return true;
            __result = true;
            return false;
        }
    }

    /// <summary>Container.CheckAccess: exactly the hirer</summary>
    [HarmonyPatch(typeof(Container), nameof(Container.CheckAccess))]
    public static class FefCompanionChest_Access_Patch
    {
        private static bool Prefix(Container __instance, long playerID, ref bool __result)
        {
            if (!FefCompanionChest.Is(__instance)) return true;
            // A player id of 0 is refused, so an unset owner never grants access to anyone.
            __result = playerID != 0 && playerID == FefCompanionChest.OwnerOf(__instance);
            return false;
        }
    }

    /// <summary>Container.Interact: a press on a companion's chest opens its companion's store instead of the vanilla container</summary>
    [HarmonyPatch(typeof(Container), nameof(Container.Interact))]
    public static class FefCompanionChest_Interact_Patch
    {
        private static bool Prefix(Container __instance, Humanoid character, bool hold, ref bool __result)
        {
            if (!FefCompanionChest.Is(__instance)) return true;
            // A hold press reports false and does nothing. Only a single press opens the store.
            __result = !hold;
            if (!hold) FefCompanionChest.Interact(__instance, character);
            return false;
        }
    }

    /// <summary>It's named for who it's for, with the number of stacks inside</summary>
    [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
    public static class FefCompanionChest_Hover_Patch
    {
        private static void Postfix(Container __instance, ref string __result)
        {
            if (!FefCompanionChest.Is(__instance)) return;
            string nm = FefHire.ChestNameFor(FefCompanionChest.Who(__instance));
            bool live; int have; ZDO _;
            live = FefCompanionChest.Bound(__instance, out _);
            // The count shows stacks, as returned by NrOfItems, and is looked up only while the
            // chest is bound.
            have = live ? FefCompanionChest.InventoryFor(__instance).NrOfItems() : 0;
            __result = Localization.instance.Localize(FefLoc.L(nm) + (live ? FefLoc.L(" (" + have + " stack" + (have == 1 ? "" : "s") + ")") : FefLoc.L(" (empty)")) + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");
        }
    }
}
