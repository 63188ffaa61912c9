/*
 * Puts a playable gaming table into the world and mirrors the server's seat state with visible NPC
 * figures. FefGameTable registers itself in a static list and finds six seat positions from nearby
 * chairs, fef_seat children and generated stand spots. Its Update keeps a watch request alive,
 * spawns or replaces a figure for each NPC seat, voices each NPC's latest action in a chat bubble,
 * attaches the player to a chair after sitting, and stands them up when they walk away.
 * FefTablePlayerHover gives the figures a hover card, GameGfx builds the textures, and
 * FefGamesRunner is the persistent object that drives server ticks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// A placed gaming table: sit, play, and NPC folk take the other seats. Step away and your
    /// stack comes home. The NPC folk here are view-only - the server still plays every seat.
    /// </summary>
    public class FefGameTable : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Every live table instance. Entries are added in Awake and removed in OnDestroy, and
        /// Nearest scans this list.
        /// </summary>
        public static readonly List<FefGameTable> All = new List<FefGameTable>();

        public string Title = "Gaming table";
        /// <summary>When set, used as the table's key instead of its placement's id.</summary>
        public string FixedKey;
        /// <summary>Seat positions, in order: chair attach points and fef_seat children, then stand spots.</summary>
        public readonly List<Transform> Seats = new List<Transform>();
        /// <summary>Which seats are real chairs (char sits) as opposed to a stand spot.</summary>
        public readonly List<bool> Chair = new List<bool>();
        /// <summary>Built tables look for chairs again every few seconds.</summary>
        public bool Built;

        /// <summary>
        /// These three arrays are indexed 0-5, like GTable.S. They hold the spawned figure, the NPC
        /// name the figure was built for (so a different NPC in the same seat gets a fresh figure),
        /// and the last action text already seen for that seat.
        /// </summary>
        private readonly GameObject[] m_folk = new GameObject[6];
        private readonly string[] m_folkName = new string[6];
        private readonly string[] m_lastAct = new string[6];
        /// <summary>
        /// Time.time deadlines that throttle Update: the watch is refreshed every 5 s, figures are
        /// refreshed every 0.4 s, and chairs are rescanned every 10 s.
        /// </summary>
        private float m_nextWatch, m_nextFolk, m_nextChairs;
        private ZNetView m_view;
        /// <summary>
        /// Holder for the figures and the stand spots. It is created on first use at the table's
        /// position and destroyed along with the table.
        /// </summary>
        private GameObject m_root;

        /// <summary>
        /// Counts the live figures. Unity's overloaded null check also treats destroyed objects as
        /// null.
        /// </summary>
        public int FolkCount { get { return m_folk.Count(f => f != null); } }

        public string Key
        {
            get
            {
                // FixedKey wins. Otherwise the key comes from the network object's ZDO id, as
                // "built:" plus the uid. With no valid network view the key is null, and other
                // code treats a null key as a table that cannot be played at.
                if (!string.IsNullOrEmpty(FixedKey)) return FixedKey;
                if (m_view == null) m_view = GetComponent<ZNetView>();
                return (m_view != null && m_view.IsValid()) ? ("built:" + m_view.GetZDO().m_uid) : null;
            }
        }

        private void Awake() { All.Add(this); }

        private void OnDestroy()
        {
            All.Remove(this);
            for (int i = 0; i < m_folk.Length; i++)
                if (m_folk[i] != null) UnityEngine.Object.Destroy(m_folk[i]);
            if (m_root != null) UnityEngine.Object.Destroy(m_root);
            // Closing the window when it shows this table keeps the window from holding a
            // destroyed table.
            if (FefGameWindow.Table == this) FefGameWindow.Close();
        }

        public static FefGameTable Nearest(Player p, float range)
        {
            if (p == null) return null;
            FefGameTable best = null;
            // The best distance starts at range, so only tables strictly closer than range can
            // win. Returns null when no table qualifies.
            float bd = range;
            foreach (FefGameTable t in All)
            {
                // A table with no key (the build ghost's copy) is not a table to play at.
                if (t == null || t.Key == null) continue;
                float d = Vector3.Distance(t.transform.position, p.transform.position);
                if (d < bd) { bd = d; best = t; }
            }
            return best;
        }

        private Transform Root()
        {
            if (m_root == null)
            {
                // Created on first need at the table's position. It is not parented to the table.
                m_root = new GameObject("FEF_TableFolk");
                m_root.transform.position = transform.position;
            }
            return m_root.transform;
        }

        /// <summary>Chairs around the table and any fef_seat children, ordered by angle, then
        /// stand spots on the floor until there are six seats.</summary>
        public void FindSeats(float radius = 1.35f)
        {
            // Rebuilds the seat list from scratch. Old stand spots are destroyed, and Unity defers
            // Destroy to the end of the frame.
            Seats.Clear();
            Chair.Clear();
            if (m_root != null)
                foreach (Transform t in m_root.transform)
                    if (t.name == "fef_stand")
                        UnityEngine.Object.Destroy(t.gameObject);

            Vector3 c = transform.position;
            var found = new List<(Transform pt, float ang)>();
            // The search sphere (radius + 1.2) is wider than the accepted ring. A chair is kept
            // only when its attach point lies between 0.4 m and radius + 1.1 m from the centre
            // horizontally, and y is zeroed so height does not count.
            foreach (Collider col in Physics.OverlapSphere(c, radius + 1.2f))
            {
                Chair ch = col != null ? col.GetComponentInParent<Chair>() : null;
                if (ch == null || ch.m_attachPoint == null) continue;
                // One chair can have several colliders, so its attach point is used to drop
                // duplicates.
                if (found.Any(f => f.pt == ch.m_attachPoint)) continue;
                Vector3 d = ch.m_attachPoint.position - c;
                d.y = 0f;
                if (d.magnitude > radius + 1.1f || d.magnitude < 0.4f) continue;
                // Atan2(x, z) gives each seat's direction from the centre, so sorting by this
                // angle orders the seats around the table.
                found.Add((ch.m_attachPoint, Mathf.Atan2(d.x, d.z)));
            }
            // fef_seat children skip the distance filter. Passing true means inactive children are
            // found too.
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
                if (t.name == "fef_seat")
                    found.Add((t, Mathf.Atan2((t.position - c).x, (t.position - c).z)));

            // Only the first six by angle are kept. All of them, fef_seat children included, are
            // flagged as chairs, so the player and the figures sit there.
            foreach (var f in found.OrderBy(f => f.ang).Take(6))
            {
                Seats.Add(f.pt);
                Chair.Add(true);
            }

            // Stand spots fill the list up to six, on a ring radius + 0.25 m out at 30°, 90°, 150°
            // and so on (guard 0 gives 30°, guard 1 gives 90°). After six tries the angles repeat,
            // so the 24-try guard ends the loop with fewer than six seats when every spot is
            // blocked.
            int guard = 0;
            while (Seats.Count < 6 && guard < 24)
            {
                float ang = (guard * 60f + 30f) * Mathf.Deg2Rad;
                guard++;
                Vector3 pos = c + new Vector3(Mathf.Sin(ang), 0f, Mathf.Cos(ang)) * (radius + 0.25f);
                // A spot closer than 0.9 m to a chair or to an earlier stand spot is skipped.
                if (Seats.Any(s => s != null && Vector3.Distance(s.position, pos) < 0.9f)) continue;
                var go = new GameObject("fef_stand");
                go.transform.SetParent(Root(), true);
                float y = c.y;
                // Drops the spot onto the ground with a 4 m ray cast from 1.5 m up, ignoring
                // triggers. If nothing is hit, the spot stays at table height.
                if (Physics.Raycast(pos + Vector3.up * 1.5f, Vector3.down, out RaycastHit h, 4f,
                    LayerMask.GetMask("terrain", "static_solid", "Default", "piece"), QueryTriggerInteraction.Ignore))
                    y = h.point.y;
                go.transform.position = new Vector3(pos.x, y, pos.z);
                // Faces the table centre with y flattened, so a figure placed here stands upright.
                go.transform.rotation = Quaternion.LookRotation(new Vector3(c.x - pos.x, 0f, c.z - pos.z));
                Seats.Add(go.transform);
                Chair.Add(false);
            }
        }

        /// <summary>
        /// Returns null for an index outside the seat list, for example seat 5 when only five spots
        /// could be found.
        /// </summary>
        public Transform SeatT(int i) { return (i < 0 || i >= Seats.Count) ? null : Seats[i]; }

        public string GetHoverText()
        {
            // Reads the client view only. Until the first state arrives, the card shows the
            // generic line.
            GTable v = FefGames.ViewOf(Key);
            string body = Title + "\n<size=80%><color=#c0c0c0>";
            if (v == null) body += "Cards and dice for coins";
            else body += GTable.GameName(v.Game) + " - " + v.Stakes() + "\n"
                         + v.Occupied().Count() + " of " + 6 + " seats taken";
            body += "</color></size>";
            string line;
            // With tables switched off, the card says closed and shows no use prompt, matching
            // Interact's refusal.
            if (!FefGames.On) line = body + "\n(closed)";
            else line = FefRealmNpc.Loc(
                    body + "\n[<color=yellow><b>$KEY_Use</b></color>] "
                    + ((v != null && FefGames.MySeat(v) >= 0) ? "Your seat" : "Join the table"));
            return FefLoc.L(line);
        }
        public string GetHoverName() { return FefLoc.L(Title); }
        public float GetHoverOffset() { return 1.2f; }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only the local player's press counts, never a hold. A table with no key ignores the
            // press.
            if (hold || user != Player.m_localPlayer || Key == null) return false;
            if (!FefGames.On)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, FefLoc.L("The gaming tables are closed on this server"));
                return false;
            }
            // Seats may still be empty here, so they are found now before the window opens on this
            // table.
            if (Seats.Count == 0) FindSeats();
            // The watch request goes out before Open so the server starts sending this table's
            // state.
            FefGames.Watch(Key, Title);
            FefGameWindow.Open(this);
            return true;
        }

        private void Update()
        {
            Player me = Player.m_localPlayer;
            string key = Key;
            if (me == null || key == null) return;
            float d = Vector3.Distance(me.transform.position, transform.position);

            bool open = FefGameWindow.Table == this;
            // The server drops a watcher that stays silent for 15 s. Refreshing every 5 s while
            // within 14 m, or while the window is open, keeps the updates coming.
            if ((d < 14f || open) && Time.time >= m_nextWatch)
            {
                m_nextWatch = Time.time + 5f;
                FefGames.Watch(key, Title);
            }

            // A table without seats retries the scan right away, and built tables also rescan
            // every 10 s to pick up chairs that were placed or removed. The scan itself runs only
            // within 30 m.
            if (Seats.Count == 0 || (Built && Time.time >= m_nextChairs))
            {
                m_nextChairs = Time.time + 10f;
                if (d < 30f) FindSeats();
            }

            if (Time.time < m_nextFolk) return;
            m_nextFolk = Time.time + 0.4f;
            GTable v = FefGames.ViewOf(key);
            // With no state yet, or with the player more than 60 m away, all figures are removed.
            // Later passes rebuild them.
            if (v == null || d > 60f) { ClearFolk(); return; }

            for (int i = 0; i < 6; i++)
            {
                GSeat s = v.S[i];
                bool npc = !s.Empty && s.Npc;
                // A figure is dropped when its seat no longer holds an NPC, or holds an NPC with a
                // different name, so a new NPC gets its own look.
                if (!npc || m_folkName[i] != s.Name)
                {
                    if (m_folk[i] != null) UnityEngine.Object.Destroy(m_folk[i]);
                    m_folk[i] = null;
                    m_folkName[i] = null;
                }
                // A figure is spawned only when townsfolk are on and a seat position exists. Chair
                // seats get a sitting pose.
                if (npc && m_folk[i] == null && FefTownsfolk.On)
                {
                    Transform seat = SeatT(i);
                    if (seat != null)
                    {
                        FolkLook look = FefTownsfolk.LookFromSeat(s.Name, s.Race, s.Female, s.Cls, key);
                        bool sit = i < Chair.Count && Chair[i];
                        m_folk[i] = FefTownsfolk.Make(look, seat.position, seat.rotation, Root(), sit);
                        m_folkName[i] = s.Name;
                        if (m_folk[i] != null)
                        {
                            // A 1.6 m capsule on the character_net layer gives the figure a
                            // collider. The hover component is told which table and seat the
                            // figure stands for.
                            var cap = m_folk[i].AddComponent<CapsuleCollider>();
                            cap.height = 1.6f;
                            cap.radius = 0.35f;
                            cap.center = new Vector3(0f, 0.8f, 0f);
                            m_folk[i].layer = LayerMask.NameToLayer("character_net");
                            m_folk[i].AddComponent<FefTablePlayerHover>().Init(this, i);
                        }
                    }
                }
                // Each NPC says aloud what it just did.
                if (npc && m_folk[i] != null && s.Last != m_lastAct[i] && !string.IsNullOrEmpty(s.Last)
                    && d < 16f && Chat.instance != null)
                {
                    // A bubble appears only when the seat's action text has changed since the last
                    // pass and the player is within 16 m. It floats 2 m up for 3.5 s.
                    try
                    {
                        Chat.instance.SetNpcText(m_folk[i], Vector3.up * 2f, 16f, 3.5f, "",
                            FefLoc.L(Talk(s.Last, v)), false);
                    }
                    catch { /* chat bubbles are cosmetic */ }
                }
                // The action is recorded for every seat even when no bubble is shown. Otherwise an
                // action seen from far away would be voiced later, when the player came near.
                m_lastAct[i] = s.Last;
            }

            // JustSat is a one-shot flag holding this table's key. It is cleared before attaching,
            // so the player is attached once, only at a chair seat, only within 4 m, and only when
            // not already attached.
            int my = FefGames.MySeat(v);
            if (my >= 0 && my < Chair.Count && Chair[my] && !me.IsAttached() && d < 4f
                && FefGameWindow.JustSat == key)
            {
                FefGameWindow.JustSat = null;
                Transform seat = SeatT(my);
                if (seat != null)
                {
                    // Attaches with the attach_chair animation and a 0.5 m upward offset. Any
                    // failure is logged as a warning.
                    try { me.AttachStart(seat, null, false, false, false, "attach_chair", new Vector3(0f, 0.5f, 0f), null); }
                    catch (Exception e) { Jotunn.Logger.LogWarning("Gaming table seat: " + e.Message); }
                }
            }
            // Walking more than 25 m away sends a stand request, which cashes out the stack.
            if (my >= 0 && d > 25f)
            {
                FefGames.Stand(key);
                me.Message(MessageHud.MessageType.TopLeft, FefLoc.L("You leave the table and cash out"));
            }
        }

        /// <summary>The game's verb turned into a remark, for folk around tables.</summary>
        private static string Talk(string last, GTable v)
        {
            // The checks run in order on the lowercased text, so phrases that share a prefix are
            // told apart explicitly: "hit" versus "hits the post", "stands" versus "stands pat",
            // "loses a die" before "loses". Cut pieces come from the original text, so its casing
            // is kept: "bet 20" becomes "Bet 20.". Unknown text returns null.
            string lo = last.ToLowerInvariant();
            if (lo.StartsWith("raise")) return "I raise. " + last.Substring(9).Trim() + ".";
            if (lo.StartsWith("bet ")) return "Bet " + last.Substring(4) + ".";
            if (lo.StartsWith("all in")) return "All in!";
            if (lo == "fold") return "I'm out.";
            if (lo == "check") return "Check.";
            if (lo.StartsWith("call")) return "I'll call.";
            if (lo.StartsWith("wins")) return "Ha! Come to me, coins!";
            if (lo.StartsWith("hit") && !lo.StartsWith("hits the post")) return "Hit me.";
            if (lo.StartsWith("stands") && !lo.StartsWith("stands pat")) return "I'll stay.";
            if (lo.StartsWith("doubles")) return "Double!";
            if (lo == "splits") return "Split 'em.";
            // Any text with " x " is spoken with that part replaced by a space, so "3 x 5" becomes
            // "3 5.".
            if (lo.Contains(" x ")) return last.Replace(" x ", " ") + ".";
            if (lo.StartsWith("caught")) return "Liar! I knew it!";
            if (lo.StartsWith("wrong call")) return "Bah...";
            if (lo.StartsWith("loses a die")) return "Curse these bones.";
            if (lo.StartsWith("cargo")) return "Cargo of " + last.Substring(6) + ".";
            if (lo.StartsWith("main")) return "My main is " + last.Substring(5) + ".";
            if (lo.StartsWith("chance")) return "Chance is " + last.Substring(7) + "...";
            if (lo.StartsWith("passes")) return "Not that one.";
            if (lo.StartsWith("hits the post")) return "The post! Ugh.";
            if (lo.StartsWith("loses")) return "Next time.";
            if (lo == "push") return "Push.";
            if (lo.StartsWith("blackjack")) return "Blackjack!";
            if (lo.StartsWith("draws")) return "Give me " + last.Substring(6) + ".";
            if (lo.StartsWith("stands pat")) return "I'm happy with these.";
            return null;
        }

        /// <summary>
        /// Also forgets the names, so the next pass rebuilds every figure. m_lastAct is kept.
        /// </summary>
        public void ClearFolk()
        {
            for (int i = 0; i < m_folk.Length; i++)
            {
                if (m_folk[i] != null) UnityEngine.Object.Destroy(m_folk[i]);
                m_folk[i] = null;
                m_folkName[i] = null;
            }
        }
    }

    /// <summary>Hover card for NPC folk at the table.</summary>
    public class FefTablePlayerHover : MonoBehaviour, Hoverable
    {
        /// <summary>
        /// The table and seat this figure stands for. The card is read from the live view on every
        /// hover, so stack changes show up.
        /// </summary>
        private FefGameTable m_t;
        private int m_i;
        public void Init(FefGameTable t, int i) { m_t = t; m_i = i; }
        public string GetHoverText()
        {
            GTable v = m_t != null ? FefGames.ViewOf(m_t.Key) : null;
            // Returns empty text when the table or its view is gone or the seat has emptied.
            if (v == null) return "";
            GSeat s = v.S[m_i];
            return s.Empty ? "" : FefLoc.L(s.Name + "\n<size=80%><color=#c0c0c0>"
                + FefTownsfolk.RaceName(s.Race) + " " + s.Cls.ToLowerInvariant()
                + " - " + GRules.Coins(s.Stack) + " on the table</color></size>");
        }
        public string GetHoverName() { return ""; }
        public float GetHoverOffset() { return 0.6f; }
    }

    /// <summary>Generated textures for the table: felt ellipse, circle, suit masks and a hatch.</summary>
    public static class GameGfx
    {
        /// <summary>
        /// Masks built once by Ensure. Every pixel is white, and the shape is carried in alpha.
        /// </summary>
        public static Texture2D Ellipse, Circle;
        public static Texture2D[] Suit;   // spade, heart, diamond, club (alpha masks)
        /// <summary>Tiling 16x16 diagonal cross-hatch.</summary>
        public static Texture2D Hatch;
        public static void Ensure()
        {
            // Ellipse doubles as the built-once flag, because every texture is made in the same
            // call.
            if (Ellipse != null) return;
            // The unit circle test runs in Shape's -1..1 coordinates, and the 256x160 size
            // stretches it into an ellipse.
            Ellipse = Shape(256, 160, (x, y) => x * x + y * y <= 1f);
            Circle = Shape(32, 32, (x, y) => x * x + y * y <= 1f);
            Hatch = new Texture2D(16, 16, TextureFormat.RGBA32, false)
                { wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Point };
            for (int y = 0; y < 16; y++)
                for (int x = 0; x < 16; x++)
                    Hatch.SetPixel(x, y, (x + y) % 6 == 0 || (x - y + 16) % 6 == 0
                        ? Color.white : new Color(1f, 1f, 1f, 0.15f));
            Hatch.Apply();
            // The diamond test |x|·1.35 + |y| ≤ 0.95 reaches 0.95 vertically and about 0.70 across
            // (0.95 / 1.35).
            Suit = new[]
            {
                Shape(64, 64, Spade),
                Shape(64, 64, Heart),
                Shape(64, 64, (x, y) => Mathf.Abs(x) * 1.35f + Mathf.Abs(y) <= 0.95f),
                Shape(64, 64, Club),
            };
        }
        private static bool Heart(float x, float y)
        {
            // Scales x and moves the shape down by 0.12 before testing the curve (x²+y²−1)³ − x²y³
            // ≤ 0.
            float X = x * 1.15f, Y = (y + 0.12f) * 1.2f;   // heart curve, rotated up
            float a = X * X + Y * Y - 1f;
            return a * a * a - X * X * Y * Y * Y <= 0f;
        }
        private static bool Spade(float x, float y)
        {
            // Flipping y turns the heart's point upward. The second test adds a stem from y −0.35
            // to −0.95 whose half-width grows from 0.08 at the top to 0.29 at the bottom.
            if (Heart(x, -y * 1.05f + 0.18f)) return true;  // upside-down heart lobes
            return y < -0.35f && y > -0.95f && Mathf.Abs(x) < 0.08f + (-0.35f - y) * 0.35f;
        }
        private static bool Club(float x, float y)
        {
            bool C(float cx, float cy, float r) { return (x - cx) * (x - cx) + (y - cy) * (y - cy) <= r * r; }
            // Three circles of radius 0.33 (top, left, right) and a 0.2 centre circle make the
            // lobes. The stem's half-width grows from 0.07 at y −0.1 to 0.325 at y −0.95.
            if (C(0f, 0.42f, 0.33f) || C(-0.4f, -0.08f, 0.33f) || C(0.4f, -0.08f, 0.33f) || C(0f, 0.05f, 0.2f)) return true;
            return y < -0.1f && y > -0.95f && Mathf.Abs(x) < 0.07f + (-0.1f - y) * 0.3f;
        }
        private static Texture2D Shape(int w, int h, Func<float, float, bool> inside)
        {
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false)
                { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // Uses 4x4 supersampling: each pixel tests 16 points spread through it and
                    // stores the fraction inside as alpha, so 12 hits give 0.75 and edges come out
                    // soft.
                    int hit = 0;
                    for (int sy = 0; sy < 4; sy++)
                        for (int sx = 0; sx < 4; sx++)
                        {
                            // Maps each sample to −1..1 across the whole texture, so every shape
                            // is defined in the same unit square whatever the texture size.
                            float px = (x + (sx + 0.5f) / 4f) / w * 2f - 1f;
                            float py = (y + (sy + 0.5f) / 4f) / h * 2f - 1f;
                            if (inside(px, py)) hit++;
                        }
                    t.SetPixel(x, y, new Color(1f, 1f, 1f, hit / 16f));
                }
            t.Apply();
            return t;
        }
    }

    /// <summary>Server ticks for all tables, forever (not tied to any window).</summary>
    public class FefGamesRunner : MonoBehaviour
    {
        /// <summary>
        /// A single instance kept across scene loads. Ensure does nothing once the instance exists.
        /// </summary>
        private static FefGamesRunner s_inst;
        public static void Ensure()
        {
            if (s_inst != null) return;
            var go = new GameObject("FEF_GamesRunner");
            UnityEngine.Object.DontDestroyOnLoad(go);
            s_inst = go.AddComponent<FefGamesRunner>();
        }
        private void Update()
        {
            try
            {
                // Ticks only where IsServer holds and ZNet exists. Exceptions are caught and
                // logged as warnings.
                if (FefGames.IsServer && ZNet.instance != null) FefGames.ServerTick();
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("Gaming tables: " + e); }
        }
    }
}
