/*
 * Runs on the local player's client and drives three undercroft props: a room that wakes its dead
 * the first time the player stands inside it, a pressure plate that rolls once to reveal itself
 * and springs when stepped on, and a wall niche that can be searched. Progress is read through
 * FefRealmPlus.Has flags under the shared Key. The effects themselves are delegated to
 * FefUndercroftDungeon (Wake, Spring, Disarm, OpenCache). Rooms and plates poll on a timer held in
 * m_next rather than every frame.
 */
using UnityEngine;

namespace FairyRace
{
    public class FefUndercroftRoom : MonoBehaviour
    {
        public string Key;
        public int Index;
        public int Level;
        private float m_next;

        private void Update()
        {
            if (Time.time < m_next) return;
            // Rooms check twice a second; the player's position is only sampled on these ticks.
            m_next = Time.time + 0.5f;
            Player p = Player.m_localPlayer;
            if (p == (Object)null || p.IsDead()) return;
            Vector3 d = p.transform.position - transform.position;
            // The trigger is a world-axis box, 6.2 either side in x and z and from 1 below to 5
            // above the room's origin, so it does not turn with the room's rotation.
            if (Mathf.Abs(d.x) > 6.2f || Mathf.Abs(d.z) > 6.2f || d.y < -1f || d.y > 5f) return;
            // The flag name is built from Index, so Index 3 checks "uc_r3"; a room whose flag is
            // already set switches itself off without waking anything.
            if (FefRealmPlus.Has(Key, "uc_r" + Index.ToString()))
            {
                enabled = false;
                return;
            }
            FefRealmBuild.Instance b = FefRealm.Find(Key);
            // With no realm build found the component stays enabled and tries again on the next
            // tick.
            if (b == null) return;
            // Once the player is inside, the room disables itself whether or not Wake reports
            // anything; the message only appears for a positive count.
            if (FefUndercroftDungeon.Wake(b, Index, Level) > 0)
                p.Message(MessageHud.MessageType.Center, FefLoc.L("The dead stir in the dark..."));
            enabled = false;
        }
    }

    public class FefUndercroftTrap : MonoBehaviour, Hoverable, Interactable
    {
        public string Key;
        public int Index;
        public int Level;
        public bool Fire;
        private bool m_spotted;
        private bool m_rolled;
        private float m_next;
        public static bool TestSpot;

        private void Update()
        {
            if (Time.time < m_next) return;
            // Plates poll every 0.15 s, faster than rooms, so a brief step onto the small trigger
            // is still caught.
            m_next = Time.time + 0.15f;
            Player p = Player.m_localPlayer;
            if (p == (Object)null || p.IsDead()) return;
            if (FefRealmPlus.Has(Key, FefUndercroftDungeon.TrapFlag(Index)))
            {
                // A disarmed or sprung plate is lowered 0.05 once, if it still sits at or above
                // local y = -0.01, and the component then stops.
                if (transform.localPosition.y > -0.01f) transform.localPosition += Vector3.down * 0.05f;
                enabled = false;
                return;
            }
            Vector3 d = p.transform.position - transform.position;
            float xz = new Vector2(d.x, d.z).magnitude;
            // The perception check happens only once per component, on the first approach within 5
            // horizontally and 3 vertically; a failed roll is never repeated. TestSpot forces
            // success.
            if (!m_rolled && xz < 5f && Mathf.Abs(d.y) < 3f)
            {
                m_rolled = true;
                if (TestSpot || FefSkills.Passive(p, Skill.Perception) >= FefUndercroftDungeon.Dc(Level))
                {
                    m_spotted = true;
                    Renderer r = GetComponent<Renderer>();
                    if (r != (Object)null && FefUndercroftDungeon.PlateMat != (Object)null) r.sharedMaterial = FefUndercroftDungeon.PlateMat;
                    p.Message(MessageHud.MessageType.Center, FefLoc.L("You spot a pressure plate in the floor ahead."));
                }
            }
            // The trigger radius is 0.7 while crouching and 1.2 otherwise, within a height band of
            // -0.5 to 1.6. Spring is called on every tick the player stays inside, so whether it
            // fires more than once rests on Spring and the flag check above.
            if (xz < (p.IsCrouching() ? 0.7f : 1.2f) && d.y > -0.5f && d.y < 1.6f)
            {
                string res = FefUndercroftDungeon.Spring(p, Key, Index, Level, Fire);
                if (res != null) p.Message(MessageHud.MessageType.Center, FefLoc.L(res));
            }
        }

        public string GetHoverText()
        {
            // An unspotted or already-resolved plate shows no hover text at all.
            if (!m_spotted || FefRealmPlus.Has(Key, FefUndercroftDungeon.TrapFlag(Index))) return "";
            return FefLoc.L(FefRealmNpc.Loc("A pressure plate\n[<color=yellow><b>$KEY_Use</b></color>] Disarm (Sleight of Hand)"));
        }
        public string GetHoverName() { return m_spotted ? FefLoc.L("Pressure plate") : ""; }
        public float GetHoverOffset() { return 0.2f; }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only a tap (not a hold) on a spotted plate by the local player counts; returning
            // false otherwise leaves the interaction unconsumed.
            if (hold || !m_spotted || !(user is Player p) || p != Player.m_localPlayer) return false;
            p.Message(MessageHud.MessageType.Center, FefLoc.L(FefUndercroftDungeon.Disarm(p, Key, Index, Level, Fire)));
            return true;
        }
    }

    public class FefUndercroftCache : MonoBehaviour, Hoverable, Interactable
    {
        public string Key;
        /// <summary>
        /// A single "uc_cache" flag per Key decides between the search prompt and "(empty)".
        /// </summary>
        public string GetHoverText() { return FefLoc.L(FefRealmNpc.Loc("A niche in the wall\n" + (FefRealmPlus.Has(Key, "uc_cache") ? "(empty)" : "[<color=yellow><b>$KEY_Use</b></color>] Search it"))); }
        public string GetHoverName() { return FefLoc.L("Niche"); }
        public float GetHoverOffset() { return 0.4f; }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || !(user is Player p) || p != Player.m_localPlayer) return false;
            p.Message(MessageHud.MessageType.Center, FefLoc.L(FefUndercroftDungeon.OpenCache(p, Key)));
            return true;
        }
    }
}
