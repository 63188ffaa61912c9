/*
 * Lets a Genie warlock step into a small private room far above the world and back out, optionally
 * taking up to five invited players along. All inside/outside state lives in per-player values
 * under InKey, ReturnKey and GuestsKey, so Enter must record the return point and owner before
 * Leave can reverse them. Entering the room is started by UseRespite or the item-use patch, and
 * guests are pulled in by a routed "in|owner|ownerName|guestName" message that each peer's OnRpc
 * checks against its own player. Rooms are built on demand by Ensure, cached per owner in s_rooms,
 * and kept consistent by Tick and AfterSpawn.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    public static class FefGenieVessel
    {
        public const string Prefab = "FEF_GeniesVessel";
        public const string InKey = "fef_vessel_in";       // owner's id while inside, else unset
        public const string ReturnKey = "fef_vessel_ret";  // "x,y,z"
        public const string GuestsKey = "fef_vessel_guests";
        public const string Rpc = "FEF_Vessel";
        public const int SanctuaryLevel = 10;              // warlock level: invited guests come along
        public const int MaxGuests = 5;
        public const float Half = 4f;                      // half the room's width
        /// <summary>
        /// Text of the most recent centre message shown by Enter or Leave.
        /// </summary>
        public static string LastMessage;

        // ---- the item ----
        public static void Register(Dictionary<string, string> loc)
        {
            var cfg = new Jotunn.Configs.ItemConfig
            {
                Name = "$fef_item_geniesvessel",
                Description = "$fef_item_geniesvessel_desc",
                Enabled = false
            };
            // Clones an existing mead item as the base, then strips every food and consume effect
            // below so using the vessel does nothing by itself beyond the use patch.
            var item = new Jotunn.Entities.CustomItem(Prefab, "MeadHealthMinor", cfg);
            var sh = item.ItemDrop.m_itemData.m_shared;
            sh.m_itemType = ItemDrop.ItemData.ItemType.Misc;
            sh.m_consumeStatusEffect = null;
            sh.m_food = 0f; sh.m_foodStamina = 0f; sh.m_foodEitr = 0f;
            sh.m_foodBurnTime = 0f; sh.m_foodRegen = 0f;
            sh.m_maxStackSize = 1;
            sh.m_weight = 0.5f;
            sh.m_value = 0;
            sh.m_teleportable = true;
            Jotunn.Managers.ItemManager.Instance.AddItem(item);
            // Localisation keys are stored without the leading "$" used in the config names above.
            loc["fef_item_geniesvessel"] = "Genie's Vessel";
            loc["fef_item_geniesvessel_desc"] = "A Genie warlock's bottle, home of their patron's power. Use it "
                + "(or the class feature Bottled Respite) to step into the little room inside, once per long "
                + "rest; use it again inside to step back out where you were.";
        }
        /// <summary>
        /// Matches by drop prefab name, so any stack spawned from the vessel prefab counts, whoever
        /// made it.
        /// </summary>
        public static bool IsVessel(ItemDrop.ItemData it) => it != null && it.m_dropPrefab != null && it.m_dropPrefab.name == Prefab;
        public static bool Carries(Player p)
        {
            var inv = p?.GetInventory();
            return inv != null && inv.GetAllItems().Any(IsVessel);
        }
        public static bool IsGenie(Player p)
            => p != null && PlayerClass.Get(p) == "Warlock" && Subclass.Get(p) == "Genie";

        // ---- class feature (Genies' line) ----
        public static void AddFeatures(Player p, List<FefClassFeatures.Feature> r)
        {
            // The replacement-vessel feature is offered only while the player carries none, which
            // is also what GiveVessel checks.
            if (!Carries(p)) r.Add(new FefClassFeatures.Feature { Id = "GeniesVessel", Name = "Genie's Vessel",
                Text = "Your patron gives you a new vessel (you don't carry one).", Use = GiveVessel });
            r.Add(new FefClassFeatures.Feature { Id = "BottledRespite", Name = "Bottled Respite",
                Text = InVessel(p) ? "Step back out of your vessel, to where you went in."
                    : "Step into the little room inside your vessel (once per long rest)"
                      + (PlayerLevel.Level(p) >= SanctuaryLevel ? "; invited friends next to you come along (fef vessel invite <name>)." : ".")
                , Use = UseRespite });
        }
        public static bool GiveVessel(Player p)
        {
            if (Carries(p)) return false;
            // A null result means the inventory had no room; nothing is spent in that case.
            var item = p.GetInventory().AddItem(Prefab, 1, 1, 0, p.GetPlayerID(), p.GetPlayerName());
            if (item == null)
            {
                p.Message(MessageHud.MessageType.Center, FefLoc.L("No room in your pack for the vessel."));
                return false;
            }
            p.Message(MessageHud.MessageType.Center, FefLoc.L("Your patron's vessel is in your pack."));
            return true;
        }

        // Use in hand: outside -> in (gathered friends among them), inside -> back out.
        public static bool UseRespite(Player p)
        {
            if (p == null) return false;
            // Leaving is checked first and costs no resource, so a player who is no longer a Genie
            // or lost the vessel can still get out.
            if (InVessel(p)) { Leave(p, true); return true; }
            if (!IsGenie(p)) { p.Message(MessageHud.MessageType.Center, FefLoc.L("Only the Genie's warlock can open this vessel.")); return false; }
            if (!Carries(p)) { p.Message(MessageHud.MessageType.Center, FefLoc.L("You need your Genie's Vessel.")); return false; }
            if (p.IsTeleporting()) return false;
            // The once-per-long-rest charge is spent only after every refusal above has passed, so
            // a refused use keeps the charge.
            if (!FifthEd.TrySpendResource(p, "BottledRespite", 1)) return false;
            // Below warlock level 10 the guest list is ignored entirely, even if it has names.
            var guests = PlayerLevel.Level(p) >= SanctuaryLevel ? Guests(p) : new List<string>();
            // The owner enters before guests are messaged; guests are matched against the owner's
            // position as it was before the teleport takes effect.
            Enter(p, p.GetPlayerID());
            // Mark those of the guests who are nearby to come in too.
            foreach (var o in Player.GetAllPlayers())
            {
                // Only players within 6 units of the owner are considered; each matching guest
                // gets its own message naming them in the fourth field.
                if (o == null || o == p || Vector3.Distance(o.transform.position, p.transform.position) > 6f) continue;
                var n = o.GetPlayerName();
                if (guests.Any(g => g.Equals(n, StringComparison.OrdinalIgnoreCase)))
                    Send("in|" + p.GetPlayerID() + "|" + Clean(p.GetPlayerName()) + "|" + Clean(n));
            }
            return true;
        }

        // ---- guests (persist on the warlock) ----
        public static List<string> Guests(Player p)
            => (CD.Get(p, GuestsKey, "") ?? "").Split(',').Where(s => s.Length > 0).ToList();
        /// <summary>
        /// Strips the two separators used by this code: "|" splits RPC fields and "," splits the
        /// stored guest list, so a name containing either cannot shift fields or add entries.
        /// </summary>
        static string Clean(string s) => (s ?? "").Replace("|", "").Replace(",", "");
        public static string Invite(Player p, string name)
        {
            name = Clean(name).Trim();
            if (name.Length == 0) return "Name a player.";
            var list = Guests(p);
            if (list.Any(g => g.Equals(name, StringComparison.OrdinalIgnoreCase))) return name + " is already invited.";
            // Duplicates are rejected before the cap, so re-inviting a listed name on a full list
            // reports "already invited" rather than "full".
            if (list.Count >= MaxGuests) return "Your vessel holds five guests at most (fef vessel uninvite <name>).";
            list.Add(name);
            CD.Set(p, GuestsKey, string.Join(",", list));
            return name + " is invited into your vessel." + (IsGenie(p) && PlayerLevel.Level(p) >= SanctuaryLevel
                ? "" : " (Guests come along from warlock level " + SanctuaryLevel + ", Sanctuary Vessel.)");
        }
        public static string Uninvite(Player p, string name)
        {
            var list = Guests(p);
            int n = list.RemoveAll(g => g.Equals((name ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
            // An empty list stores null instead of an empty string; Guests treats both as no
            // guests.
            CD.Set(p, GuestsKey, list.Count == 0 ? null : string.Join(",", list));
            return n > 0 ? name + " is no longer invited." : name + " wasn't invited.";
        }

        // ---- inside/outside ----
        public static bool InVessel(Player p) => !string.IsNullOrEmpty(CD.Get(p, InKey, null));
        /// <summary>
        /// Returns 0 when the value is missing or not a number, which matches no player id in the
        /// "out" handling.
        /// </summary>
        public static long OwnerOf(Player p) => long.TryParse(CD.Get(p, InKey, ""), out var v) ? v : 0;

        /// <summary>
        /// Owner is the warlock whose room is entered: the player's own id when stepping in,
        /// another id when drawn in as a guest.
        /// </summary>
        public static void Enter(Player p, long owner)
        {
            // Re-entering while inside is ignored, so the saved return point is never overwritten
            // with a spot inside the room.
            if (InVessel(p)) return;
            var here = p.transform.position;
            // Two decimals with the invariant culture so ReturnPoint can parse it back with the
            // same culture on any locale, e.g. "12.50,33.00,-7.25".
            CD.Set(p, ReturnKey, here.x.ToString("0.00", CultureInfo.InvariantCulture) + ","
                + here.y.ToString("0.00", CultureInfo.InvariantCulture) + "," + here.z.ToString("0.00", CultureInfo.InvariantCulture));
            CD.Set(p, InKey, owner.ToString());
            var room = Ensure(owner);
            // One shared timestamp, not per player; Tick uses it to hold off its checks for 15
            // seconds after the teleport.
            s_enteredAt = Time.time;
            FairySpellFx.Flash(p.transform.position + Vector3.up, new Color(0.5f, 0.75f, 1f), 4f, 0.8f);
            p.TeleportTo(room.Entry, Quaternion.identity, true);
            LastMessage = owner == p.GetPlayerID() ? "You slip into your vessel." : "You are drawn into the genie's vessel.";
            p.Message(MessageHud.MessageType.Center, FefLoc.L(LastMessage));
        }

        public static Vector3? ReturnPoint(Player p)
        {
            // Anything other than exactly three parseable numbers yields null, which makes Leave
            // fall back to a spawn point.
            var parts = (CD.Get(p, ReturnKey, "") ?? "").Split(',');
            if (parts.Length == 3 && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y)
                && float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var z))
                return new Vector3(x, y, z);
            return null;
        }

        // tellGuests: the owner stepping out sends everyone back; a guest leaving alone doesn't.
        public static void Leave(Player p, bool tellGuests)
        {
            if (!InVessel(p)) return;
            // Owner and return point are read before the keys are cleared below, since both come
            // from those keys.
            long owner = OwnerOf(p);
            var ret = ReturnPoint(p);
            CD.Set(p, InKey, null); CD.Set(p, ReturnKey, null);
            // Only the owner with tellGuests set broadcasts "out"; a guest leaving, or an owner
            // removed via the RPC path, sends nothing.
            if (tellGuests && owner == p.GetPlayerID()) Send("out|" + owner);
            // Fallback order when no return point is stored: the profile's custom spawn, else its
            // home point, else the world origin.
            var to = ret ?? (Game.instance?.GetPlayerProfile() is { } pr
                ? (pr.HaveCustomSpawnPoint() ? pr.GetCustomSpawnPoint() : pr.GetHomePoint()) : Vector3.zero);
            p.TeleportTo(to + Vector3.up * 0.3f, p.transform.rotation, true);
            LastMessage = "You step out of the vessel.";
            p.Message(MessageHud.MessageType.Center, FefLoc.L(LastMessage));
        }

        // ---- rpc: invite-in / send-home across players ----
        public static void RegisterRpcs()
        {
            if (ZRoutedRpc.instance == null) return;
            // An ArgumentException from Register is swallowed, so calling this more than once
            // doesn't throw from that call.
            try { ZRoutedRpc.instance.Register<string>(Rpc, OnRpc); } catch (ArgumentException) { }
        }
        /// <summary>
        /// Routed with target 0L, the broadcast target, so every peer's OnRpc sees the message and
        /// decides for itself whether it applies.
        /// </summary>
        static void Send(string msg) { if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, msg); }
        static void OnRpc(long sender, string msg)
        {
            var me = Player.m_localPlayer;
            if (me == null || string.IsNullOrEmpty(msg)) return;
            var f = msg.Split('|');
            try
            {
                // An "in" message applies only to the player whose name matches the fourth field
                // case-insensitively, and never to the owner, someone already inside or a dead
                // player.
                if (f[0] == "in" && f.Length >= 4 && f[3].Equals(me.GetPlayerName(), StringComparison.OrdinalIgnoreCase)
                    && long.TryParse(f[1], out var owner) && owner != me.GetPlayerID() && !InVessel(me) && !me.IsDead())
                {
                    me.Message(MessageHud.MessageType.TopLeft, FefLoc.L(f[2] + " takes you into their Genie's Vessel (fef vessel leave to step out)."));
                    Enter(me, owner);
                }
                else if (f[0] == "out" && f.Length >= 2 && long.TryParse(f[1], out var own) && InVessel(me) && OwnerOf(me) == own && own != me.GetPlayerID())
                {
                    Leave(me, false);
                }
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("Genie's Vessel: " + e.Message); }
        }

        // ---- the built-in building blocks, assembled into the little room ----
        public static Vector3 AnchorFor(long id)
        {
            // Mixes the player id into a 64-bit value so each owner gets a stable, scattered slot;
            // the same id always yields the same anchor.
            long h = id * unchecked((long)0x9E3779B97F4A7C15) ^ (long)((ulong)(id * unchecked((long)0x9E3779B97F4A7C15)) >> 29);
            // Picks a cell and row in a 400 by 400 grid; e.g. an unsigned h of 1205 gives cell 5
            // and row 3, so the anchor is (-3900, 4500, -3940).
            int cell = (int)((ulong)h % 400ul), row = (int)((ulong)h / 400ul % 400);
            return new Vector3(-4000f + cell * 20f, 4500f, -4000f + row * 20f);
        }
        public class Room
        {
            public long Owner;
            public GameObject Root;
            public Vector3 Anchor;
            /// <summary>
            /// Spawn spot 0.3 above the floor and 1.5 toward the -z wall from the centre.
            /// </summary>
            public Vector3 Entry => Anchor + new Vector3(0f, 0.3f, -1.5f);
        }
        /// <summary>
        /// Cache of built rooms keyed by owner id; Clear empties it and destroys every room.
        /// </summary>
        static readonly Dictionary<long, Room> s_rooms = new Dictionary<long, Room>();
        public static Room Find(long owner)
        {
            // A destroyed Root compares equal to null in Unity, so a cached room whose objects are
            // gone counts as missing and Ensure rebuilds it.
            if (!s_rooms.TryGetValue(owner, out var r) || r.Root == null) return null;
            return r;
        }
        public static Room Ensure(long owner)
        {
            var r = Find(owner);
            if (r != null) return r;
            r = Build(owner);
            s_rooms[owner] = r;
            return r;
        }
        public static void Clear()
        {
            foreach (var r in s_rooms.Values) if (r.Root != null) UnityEngine.Object.Destroy(r.Root);
            s_rooms.Clear();
        }

        static Room Build(long owner)
        {
            var anchor = AnchorFor(owner);
            var root = new GameObject("FEF_GenieVessel_" + owner);
            root.transform.position = anchor;
            var room = new Room { Owner = owner, Root = root, Anchor = anchor };
            // The invisible box colliders use this layer so players stand on and are blocked by
            // them even if no decorative piece loads.
            int solid = LayerMask.NameToLayer("static_solid");

            void Box(Vector3 pos, Vector3 size)
            {
                var c = new GameObject("shell"); c.transform.SetParent(root.transform, false);
                c.transform.position = pos; c.layer = solid;
                c.AddComponent<BoxCollider>().size = size;
            }
            void Put(Vector3 local, float yaw, string[] names)
            {
                var t = FefRealmBuild.Tpl(names);
                if (t != null) FefRealmBuild.PlaceBase(t, anchor + local, Quaternion.Euler(0f, yaw, 0f), Vector3.one, root.transform);
            }
            // floor, ceiling
            Box(anchor + new Vector3(0f, -0.25f, 0f), new Vector3(9f, 0.5f, 9f));
            // Floor top sits at the anchor height and ceiling bottom at Half above it, leaving 4
            // units of headroom.
            Box(anchor + new Vector3(0f, Half + 0.25f, 0f), new Vector3(9f, 0.5f, 9f));
            // the four walls
            Box(anchor + new Vector3(Half + 0.25f, Half / 2f, 0f), new Vector3(0.5f, 4.5f, 9f));
            Box(anchor + new Vector3(-(Half + 0.25f), Half / 2f, 0f), new Vector3(0.5f, 4.5f, 9f));
            Box(anchor + new Vector3(0f, Half / 2f, Half + 0.25f), new Vector3(9f, 4.5f, 0.5f));
            Box(anchor + new Vector3(0f, Half / 2f, -(Half + 0.25f)), new Vector3(9f, 4.5f, 0.5f));

            // Everything visual sits in this block; a failure here is logged and the room keeps
            // its collider shell and light.
            try
            {
                var fl = FefRealmBuild.Tpl(new[] { "stone_floor_2x2", "wood_floor" });
                var wall = FefRealmBuild.Tpl(new[] { "stone_wall_2x1", "stone_wall_1x1", "woodwall" });
                if (fl != null)
                    for (int x = 0; x < 4; x++)
                        for (int z = 0; z < 4; z++)
                        {
                            // Tile centres at -3, -1, 1 and 3 on each axis, a 4 by 4 grid spaced 2
                            // apart across the 8-unit floor.
                            var cell = anchor + new Vector3(-3f + x * 2f, 0f, -3f + z * 2f);
                            // The floor tile is sunk by its own height so its top meets the anchor
                            // level.
                            FefRealmBuild.PlaceGrid(fl, cell - Vector3.up * fl.G.size.y,
                                Quaternion.identity, Vector3.one, root.transform);            // floor
                            FefRealmBuild.PlaceGrid(fl, cell + Vector3.up * Half,
                                Quaternion.identity, Vector3.one, root.transform);            // ceiling
                        }
                // Walls straight off the tile's own size, as many across and up as the room's inner face needs.
                if (wall != null)
                {
                    float unit = Mathf.Max(0.5f, wall.G.size.y);
                    float span = Mathf.Max(1f, wall.G.size.x);
                    // Counts come from the tile's size: a tile 2 wide and 1 high gives 4 across
                    // and 4 high, 16 per side.
                    int across = Mathf.Max(1, Mathf.RoundToInt(Half * 2f / span));
                    int high = Mathf.Max(1, Mathf.CeilToInt(Half / unit));
                    for (int side = 0; side < 4; side++)
                    {
                        // Each side rotates the same local placement by a further 90 degrees of
                        // yaw, so one loop lays out all four walls.
                        var face = Quaternion.Euler(0f, side * 90f, 0f);
                        for (int i = 0; i < across; i++)
                            for (int k = 0; k < high; k++)
                            {
                                // Tiles are centred along the face from -Half and sit at z = Half,
                                // the inner wall face, before rotation.
                                var local = new Vector3(-Half + span * (i + 0.5f), k * unit, Half);
                                FefRealmBuild.PlaceGrid(wall, anchor + face * local,
                                    face, Vector3.one, root.transform);
                            }
                    }
                }

                // Each Put takes the first template it finds from the list of names and skips the
                // piece if none exists.
                Put(new Vector3(0f, 0.02f, 0.5f), 0f, new[] { "rug_fur", "rug_deer", "rug_wolf" });
                Put(new Vector3(0f, 0f, 1.5f), 0f, new[] { "piece_table_round", "piece_table" });
                Put(new Vector3(-2.6f, 0f, 2.6f), 45f, new[] { "piece_bed02", "bed" });
                Put(new Vector3(2.8f, 0f, 2.8f), 0f, new[] { "piece_brazierfloor01", "piece_groundtorch_wood" });
                Put(new Vector3(-2.8f, 0f, -2.8f), 0f, new[] { "piece_brazierfloor01", "piece_groundtorch_wood" });
                Put(new Vector3(2.6f, 0f, -0.5f), -90f, new[] { "piece_chair03", "piece_chair", "piece_bench01" });
                Put(new Vector3(2.9f, 0f, 1.2f), -90f, new[] { "piece_chest_wood", "piece_chest" });
                Put(new Vector3(0f, 0f, -2.9f), 0f, new[] { "piece_banner05", "piece_banner01" });
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("Genie's Vessel: building the room: " + e.Message); }

            // a warm light
            var lg = new GameObject("light"); lg.transform.SetParent(root.transform, false);
            // Light hangs 3.2 above the floor, with a range of 12, three room widths.
            lg.transform.position = anchor + new Vector3(0f, Half / 2f + 1.2f, 0f);
            var l = lg.AddComponent<Light>();
            l.type = LightType.Point; l.color = new Color(1f, 0.8f, 0.55f); l.range = Half * 3f; l.intensity = 1.6f;
            return room;
        }

        static float s_enteredAt = -99f;

        // ---- upkeep: back to the entry if you fall, drop the state if you are far away ----
        public static void Tick(Player p)
        {
            if (p == null || !InVessel(p)) return;
            // Rebuilding happens here even during the grace period, so a cleared room is restored
            // before the player can fall.
            var room = Ensure(OwnerOf(p));
            if (p.IsTeleporting() || Time.time - s_enteredAt < 15f) return;
            var local = p.transform.position - room.Anchor;
            // Being more than 60 units sideways or 200 vertically from the anchor means the player
            // left by other means; the state is dropped without teleporting.
            bool drift = new Vector2(local.x, local.z).magnitude > 60f || Mathf.Abs(local.y) > 200f;
            if (drift) { CD.Set(p, InKey, null); CD.Set(p, ReturnKey, null); return; }
            // Falling more than 20 units below the floor puts the player back at the entry.
            if (local.y < -20f) p.TeleportTo(room.Entry, p.transform.rotation, false);
        }

        public static void AfterSpawn(Player p)   // rebuild, don't re-teleport
        {
            if (p == null || !InVessel(p)) return;
            Ensure(OwnerOf(p));
            // Restarts the grace timer so Tick does not judge position before the respawned player
            // has settled.
            s_enteredAt = Time.time;
        }
    }

    // Use the vessel to step in - the same thing Bottled Respite does.
    [HarmonyPatch(typeof(Humanoid), "UseItem")]
    public static class FefGenieVessel_UseItem_Patch
    {
        static bool Prefix(Humanoid __instance, ItemDrop.ItemData item)
        {
            // Only the local player's vessel is handled; any other user or item falls through to
            // the normal UseItem.
            if (__instance != Player.m_localPlayer || !FefGenieVessel.IsVessel(item)) return true;
            try { FefGenieVessel.UseRespite((Player)__instance); }
            catch (Exception e) { Jotunn.Logger.LogWarning("Genie's Vessel: " + e.Message); }
            // Returning false skips the original UseItem even when UseRespite refuses or throws.
            return false;
        }
    }
}
