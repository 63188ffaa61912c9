/*
 * Adds content to a generated dungeon. It picks and furnishes a boss room by level, carves rune
 * marks on doors, rolls loot into a player's inventory, and runs two interactive blockers. A rune
 * door opens when a chat line spoken near it matches a riddle chosen from a seed, or when an
 * Arcana check succeeds. A secret wall is noticed by a passive Investigation score and opened by
 * searching, either by crouching still beside it or by interacting with it. Open state is stored
 * as flags through FefRealmPlus under each door's or wall's key, and both components poll that
 * flag to hide themselves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Undercroft dungeon extras: boss rooms, rune doors with riddles, secret walls and loot.
    /// </summary>
    public static class FefUndercroftC1
    {
        public const string RuneFlag = "uc_rune";
        public const string SecretFlag = "uc_secret";

        public static int RuneDoors;
        public static int SecretWalls;
        public static int BossRooms;
        public static string LastBoss = "";
        public static List<string> LastMagic = new List<string>();

        private static Material s_runeMat;

        /// <summary>
        /// Maps dungeon level to a boss prefab name: below 3 gives Skeleton, 3–4 Wight, 5–6 Mummy,
        /// 7–9 VampireSpawn, 10–14 Medusa, and 15 or more Lich.
        /// </summary>
        public static string BossId(int lvl)
        {
            if (lvl < 3)
            {
                return "Skeleton";
            }

            if (lvl <= 4)
            {
                return "FEF_Wight";
            }

            if (lvl <= 6)
            {
                return "FEF_Mummy";
            }

            if (lvl <= 9)
            {
                return "FEF_VampireSpawn";
            }

            if (lvl <= 14)
            {
                return "FEF_Medusa";
            }

            return "FEF_Lich";
        }

        /// <summary>
        /// Returns null until ZNetScene exists. If the chosen prefab is not registered, it falls
        /// back by level: below 4 gives Skeleton, 4–7 Draugr, and 8 or more Draugr_Elite. For
        /// example, level 8 asks for FEF_VampireSpawn and, if that is missing, gets Draugr_Elite.
        /// LastBoss records the name actually returned, or an empty string when nothing was found.
        /// </summary>
        public static GameObject BossPrefab(int lvl)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null)
            {
                return null;
            }

            GameObject prefab = scene.GetPrefab(BossId(lvl));
            if (prefab == null)
            {
                prefab = scene.GetPrefab(lvl < 4 ? "Skeleton" : lvl < 8 ? "Draugr" : "Draugr_Elite");
            }

            LastBoss = prefab != null ? prefab.name : "";
            return prefab;
        }

        /// <summary>
        /// The box callback is called as box(parent, local position, size, name) and returns the
        /// created object. The room is laid out with a half-width of 7, so the four pillars stand
        /// at ±3.85 on both axes.
        /// </summary>
        public static void FurnishBoss(Transform rt, FefUndercroftDungeon.Room r, Func<Transform, Vector3, Vector3, string, GameObject> box)
        {
            float half = 7f;
            float height = 5f;
            for (int i = 0; i < 4; i++)
            {
                float x = (i % 2 == 0 ? -1f : 1f) * half * 0.55f;
                float z = (i < 2 ? -1f : 1f) * half * 0.55f;
                box(rt, new Vector3(x, height / 2f, z), new Vector3(1.1f, height, 1.1f), "uc_pillar");
            }

            // This is the first side without a door; if every side has a door, FirstOrDefault
            // yields 0. Side indices map to directions as follows: 0 is +z, 1 is +x, 2 is -z and 3
            // is -x.
            int wall = Enumerable.Range(0, 4).FirstOrDefault(k => !r.Door[k]);
            int dx = wall == 3 ? -1 : wall == 1 ? 1 : 0;
            int dz = wall == 2 ? -1 : wall == 0 ? 1 : 0;
            Vector3 dir = new Vector3(dx, 0f, dz);
            // The dais sits 4.8 from the centre toward that wall and 0.2 up. Its footprint is 3
            // deep along that direction and 6 wide across it.
            Vector3 dais = dir * (half - 2.2f) + Vector3.up * 0.2f;
            box(rt, dais, new Vector3(Mathf.Abs(dir.x) > 0.5f ? 3f : 6f, 0.4f, Mathf.Abs(dir.z) > 0.5f ? 3f : 6f), "uc_dais");
            for (int side = -1; side <= 1; side += 2)
            {
                // This vector is dir turned 90 degrees in the xz plane, so one brazier stands 2.6
                // to each side of the dais. Each has a point light 0.9 above the brazier's centre.
                Vector3 offset = new Vector3(dir.z, 0f, -dir.x) * 2.6f * side;
                box(rt, dais + offset + Vector3.up * 0.6f, new Vector3(0.7f, 0.8f, 0.7f), "uc_brazier");
                GameObject lightGo = new GameObject("uc_brazier_light");
                lightGo.transform.SetParent(rt, false);
                lightGo.transform.localPosition = dais + offset + Vector3.up * 1.5f;
                Light light = lightGo.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = new Color(1f, 0.3f, 0.12f);
                light.range = 9f;
                light.intensity = 1.6f;
                light.shadows = LightShadows.None;
            }

            BossRooms++;
        }

        /// <summary>
        /// Scatters 14 thin strokes on each of a door's two faces. With alongX the faces are at
        /// local x = ±0.52, otherwise at z = ±0.52. The glowing material is created once and shared
        /// by all doors.
        /// </summary>
        public static void Runes(Transform door, bool alongX, Func<Transform, Vector3, Vector3, string, GameObject> box)
        {
            if (s_runeMat == null)
            {
                s_runeMat = GearMaterials.Make(null, new GearMat(new Color(0.55f, 0.8f, 1f), 0f, 0.6f, 2.2f, null));
            }

            // Seeding from the hash of the door's position gives a door at the same position the
            // same pattern every time it is built.
            System.Random rng = new System.Random(door.position.GetHashCode());
            for (int side = -1; side <= 1; side += 2)
            {
                for (int i = 0; i < 14; i++)
                {
                    // u and v fall in [-0.35, 0.35) across the face, and each stroke is randomly
                    // either tall and narrow or short and wide.
                    float u = (float)(rng.NextDouble() * 0.7 - 0.35);
                    float v = (float)(rng.NextDouble() * 0.7 - 0.35);
                    bool vertical = rng.NextDouble() < 0.5;
                    float w = vertical ? 0.03f : 0.14f;
                    float h = vertical ? 0.16f : 0.025f;
                    Vector3 pos = alongX ? new Vector3(side * 0.52f, v, u) : new Vector3(u, v, side * 0.52f);
                    Vector3 size = alongX ? new Vector3(0.04f, h, w) : new Vector3(w, h, 0.04f);
                    box(door, pos, size, RuneFlag).GetComponent<Renderer>().sharedMaterial = s_runeMat;
                }
            }
        }

        /// <summary>
        /// Three levels per tier, clamped to 1–7: levels 1–3 are tier 1, 4–6 tier 2, and 19 or more
        /// tier 7. Levels of 0 or below count as 1.
        /// </summary>
        public static int Tier(int lvl)
        {
            return Mathf.Clamp(1 + (Mathf.Max(1, lvl) - 1) / 3, 1, 7);
        }

        /// <summary>
        /// Makes n attempts. A roll that throws is logged and skipped, and an item the inventory
        /// won't take is not listed, so the returned names can be fewer than n. Names are localized
        /// when Localization is available.
        /// </summary>
        public static List<string> GiveLoot(Player p, int tier, int n)
        {
            List<string> names = new List<string>();
            for (int i = 0; i < n; i++)
            {
                ItemDrop.ItemData item = null;
                try
                {
                    item = FefSrdItems.RollLoot(tier);
                }
                catch (Exception e)
                {
                    Jotunn.Logger.LogWarning("undercroft loot: " + e.Message);
                }

                if (item != null && p.GetInventory().AddItem(item))
                {
                    names.Add(Localization.instance != null ? Localization.instance.Localize(item.m_shared.m_name) : item.m_shared.m_name);
                }
            }

            return names;
        }

        /// <summary>
        /// Builds a hash of h*31 + c over the seed, treating null as empty, in int arithmetic that
        /// may wrap. Abs of the remainder is always below the array length. For example, "ab" gives
        /// 97*31 + 98 = 3105, then 3105 % length.
        /// </summary>
        public static FefDmScenes.Riddle RiddleFor(string seed)
        {
            FefDmScenes.Riddle[] riddles = FefDmScenes.Riddles;
            int hash = 0;
            foreach (char ch in seed ?? "")
            {
                hash = hash * 31 + ch;
            }

            return riddles[Mathf.Abs(hash % riddles.Length)];
        }

        /// <summary>
        /// Normalizes both sides with FefDmScenes.Norm. A line matches if it equals an answer, or
        /// contains the answer as whole words with an optional trailing s; for example, the answer
        /// "candle" matches "a candle" and "candles".
        /// </summary>
        public static bool IsAnswer(FefDmScenes.Riddle r, string raw)
        {
            string said = FefDmScenes.Norm(raw);
            if (said.Length == 0 || r == null)
            {
                return false;
            }

            return r.A.Any(answer =>
            {
                string norm = FefDmScenes.Norm(answer);
                return said == norm || Regex.IsMatch(" " + said + " ", "\\s" + Regex.Escape(norm) + "s?\\s");
            });
        }

        /// <summary>
        /// Does nothing if the flag is already set; otherwise sends "set|key|flag|how" and writes a
        /// campaign log line. The callers pass "answered" or "read" as how.
        /// </summary>
        public static void OpenRune(string key, string how)
        {
            if (FefRealmPlus.Has(key, RuneFlag))
            {
                return;
            }

            FefRealmPlus.Send("set|" + key + "|" + RuneFlag + "|" + how);
            FefCampaign.Log("REALM", new string[] { "The rune door below opens (" + how + ")." });
        }

        /// <summary>
        /// Integer division: level 1 gives 10, level 9 gives 14, and level 20 gives 20.
        /// </summary>
        public static int SecretDc(int lvl)
        {
            return 10 + Mathf.Max(1, lvl) / 2;
        }

        public static void RevealSecret(string key)
        {
            if (FefRealmPlus.Has(key, SecretFlag))
            {
                return;
            }

            FefRealmPlus.Send("set|" + key + "|" + SecretFlag + "|1");
            FefCampaign.Log("REALM", new string[] { "A hidden passage is found below." });
        }
    }

    /// <summary>
    /// Live holds doors that are enabled and not yet seen open; the chat patch searches it for
    /// nearby doors. Riddle and Open are recomputed from Seed and the shared flag on every read.
    /// </summary>
    public class FefRuneDoor : MonoBehaviour, Hoverable, Interactable
    {
        public static readonly List<FefRuneDoor> Live = new List<FefRuneDoor>();

        public string Key;
        public string Seed;
        public int Level;

        private float m_next;
        private float m_nextRead;

        public FefDmScenes.Riddle Riddle => FefUndercroftC1.RiddleFor(Seed);

        public bool Open => FefRealmPlus.Has(Key, FefUndercroftC1.RuneFlag);

        /// <summary>
        /// The Contains check stops duplicates if an object is re-enabled. A door hidden by
        /// TryAnswer or Read stays in the list, which is why the chat patch also checks
        /// isActiveAndEnabled.
        /// </summary>
        private void OnEnable()
        {
            if (!Live.Contains(this))
            {
                Live.Add(this);
            }
        }

        private void OnDestroy()
        {
            Live.Remove(this);
        }

        /// <summary>
        /// Polls twice a second. Once the flag is set, however it was set, the door leaves Live and
        /// hides itself.
        /// </summary>
        private void Update()
        {
            if (Time.time < m_next)
            {
                return;
            }

            m_next = Time.time + 0.5f;
            if (Open)
            {
                Live.Remove(this);
                gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Fails if the door is already open or the answer does not match. On success it sets the
        /// flag and hides the door at once, without waiting for the Update poll.
        /// </summary>
        public bool TryAnswer(Player p, string raw)
        {
            if (Open || !FefUndercroftC1.IsAnswer(Riddle, raw))
            {
                return false;
            }

            FefUndercroftC1.OpenRune(Key, "answered");
            if (p != null)
            {
                p.Message(MessageHud.MessageType.Center, FefLoc.L("The runes flare and the door grinds open."));
            }

            gameObject.SetActive(false);
            return true;
        }

        /// <summary>
        /// The Arcana DC is 12 + level/2, so level 6 gives 15. The 60 s cooldown starts before the
        /// roll, so both success and failure start it. force skips both the cooldown and the check.
        /// Plain strings are returned, and Interact localizes them.
        /// </summary>
        public string Read(Player p, bool force = false)
        {
            if (Open)
            {
                return "The door stands open.";
            }

            if (!force && Time.time < m_nextRead)
            {
                return "The runes swim before your eyes. Give it a moment (or say the answer).";
            }

            m_nextRead = Time.time + 60f;
            int dc = 12 + Mathf.Max(1, Level) / 2;
            if (!force && !FefSkills.Check(p, Skill.Arcana, dc, "Reading the rune lock", out string _, 0, false))
            {
                return "The runes won't give up their meaning. (Answer the riddle, or try again in a minute.)";
            }

            FefUndercroftC1.OpenRune(Key, "read");
            gameObject.SetActive(false);
            return "You trace the runes in the right order: the door grinds open.";
        }

        public string GetHoverText()
        {
            if (Open)
            {
                return "";
            }

            return FefLoc.L(FefRealmNpc.Loc("A door of carved runes. They read:\n<i>" + Riddle.Q +
                                            "</i>\nSay the answer in chat\n[<color=yellow><b>$KEY_Use</b></color>] Read the runes (Arcana)"));
        }

        public string GetHoverName()
        {
            return FefLoc.L("Rune door");
        }

        public float GetHoverOffset()
        {
            return 1.2f;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        /// <summary>
        /// Only a tap, not a hold, by the local player reads the runes; the result appears at
        /// screen centre.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || !(user is Player player) || player != Player.m_localPlayer)
            {
                return false;
            }

            player.Message(MessageHud.MessageType.Center, FefLoc.L(Read(player)));
            return true;
        }
    }

    /// <summary>
    /// Polls four times a second. The first time the player comes within 5 m horizontally and 4 m
    /// vertically, one passive Investigation comparison against SecretDc decides whether the wall
    /// is noticed. Only a noticed wall shows hover text and accepts Interact, but a crouched search
    /// works either way.
    /// </summary>
    public class FefSecretWall : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// When true, the one-time notice test passes regardless of skill.
        /// </summary>
        public static bool TestNotice;

        public string Key;
        public int Level;
        /// <summary>
        /// Activated when the wall opens; it may be left null.
        /// </summary>
        public GameObject Doorway;

        private bool m_noticed;
        /// <summary>
        /// Makes the passive notice test happen once per component.
        /// </summary>
        private bool m_rolled;
        private float m_next;
        /// <summary>
        /// Seconds spent crouched and still, counted in 0.25 steps to match the poll rate.
        /// </summary>
        private float m_still;
        private float m_nextSearch;

        private void Open()
        {
            if (Doorway != null)
            {
                Doorway.SetActive(true);
            }

            gameObject.SetActive(false);
        }

        private void Update()
        {
            if (Time.time < m_next)
            {
                return;
            }

            m_next = Time.time + 0.25f;
            if (FefRealmPlus.Has(Key, FefUndercroftC1.SecretFlag))
            {
                Open();
                return;
            }

            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead())
            {
                return;
            }

            Vector3 delta = player.transform.position - transform.position;
            float flat = new Vector2(delta.x, delta.z).magnitude;
            if (flat > 5f || Mathf.Abs(delta.y) > 4f)
            {
                m_still = 0f;
                return;
            }

            if (!m_rolled)
            {
                m_rolled = true;
                if (TestNotice || FefSkills.Passive(player, Skill.Investigation) >= FefUndercroftC1.SecretDc(Level))
                {
                    m_noticed = true;
                    player.Message(MessageHud.MessageType.Center, FefLoc.L("A draught whistles through the cracks in this wall..."));
                }
            }

            // Eight polls in a row, 2 s in all, crouched within 3 m and moving slower than 0.3
            // trigger a search. The count resets whenever a condition fails or the player leaves
            // range, and searches are at least 10 s apart.
            if (flat < 3f && player.IsCrouching() && player.GetVelocity().magnitude < 0.3f)
            {
                m_still += 0.25f;
            }
            else
            {
                m_still = 0f;
            }

            if (m_still >= 2f && Time.time >= m_nextSearch)
            {
                m_nextSearch = Time.time + 10f;
                m_still = 0f;
                player.Message(MessageHud.MessageType.Center, FefLoc.L(Search(player)));
            }
        }

        /// <summary>
        /// If the flag is already set, only reports that the passage is open. A failed search still
        /// marks the wall noticed, so hover text and Interact become available. While noticed, the
        /// check gets 1 instead of 0 as its sixth argument. force opens the wall without a check.
        /// </summary>
        public string Search(Player p, bool force = false)
        {
            if (FefRealmPlus.Has(Key, FefUndercroftC1.SecretFlag))
            {
                return "The passage is open.";
            }

            if (!force && !FefSkills.Check(p, Skill.Investigation, FefUndercroftC1.SecretDc(Level), "Searching the wall", out string _, m_noticed ? 1 : 0, false))
            {
                m_noticed = true;
                return "Solid stone... or is it?";
            }

            FefUndercroftC1.RevealSecret(Key);
            Open();
            return "A stretch of wall swings inward on a hidden pivot - a passage!";
        }

        public string GetHoverText()
        {
            if (!m_noticed)
            {
                return "";
            }

            return FefLoc.L(FefRealmNpc.Loc("A draughty stretch of wall\n[<color=yellow><b>$KEY_Use</b></color>] Search it (Investigation)"));
        }

        public string GetHoverName()
        {
            return m_noticed ? FefLoc.L("Wall") : "";
        }

        public float GetHoverOffset()
        {
            return 1f;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || !m_noticed || !(user is Player player) || player != Player.m_localPlayer)
            {
                return false;
            }

            player.Message(MessageHud.MessageType.Center, FefLoc.L(Search(player)));
            return true;
        }
    }

    /// <summary>
    /// A chat line spoken near a rune door is tried as the riddle's answer.
    /// </summary>
    [HarmonyPatch(typeof(Chat), "InputText")]
    public static class FefRuneDoor_Chat_Patch
    {
        /// <summary>
        /// Runs before Chat handles the line. It reads the private m_input field through Traverse
        /// and its text property by reflection, so it works with any input type that has a text
        /// property.
        /// </summary>
        private static void Prefix(Chat __instance)
        {
            try
            {
                Player player = Player.m_localPlayer;
                if (player == null || FefRuneDoor.Live.Count == 0)
                {
                    return;
                }

                object input = Traverse.Create(__instance).Field("m_input").GetValue();
                string text = input?.GetType().GetProperty("text")?.GetValue(input, null) as string;
                // Lines starting with "/" are treated as commands and never tried as answers.
                if (string.IsNullOrEmpty(text) || text.StartsWith("/"))
                {
                    return;
                }

                // Tries each active door within 9 m on a copy of the list and stops at the first
                // that accepts. Errors are logged so that chat input still goes through.
                foreach (FefRuneDoor door in FefRuneDoor.Live.ToList())
                {
                    if (door != null && door.isActiveAndEnabled &&
                        Vector3.Distance(door.transform.position, player.transform.position) < 9f && door.TryAnswer(player, text))
                    {
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("rune door: " + e.Message);
            }
        }
    }
}
