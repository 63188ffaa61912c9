/*
 * Runs the swinging house doors. Place builds a hinge object in the doorway, gives it a scaled
 * door model as a child and adds FefDoor to the hinge. Each FefDoor registers in All while enabled
 * and makes sure one persistent FefDoorTicker exists. The ticker's Update calls Tick on every
 * registered door. Tick rechecks at most four times a second whether any living character is near,
 * using a position list built once per frame and shared by all doors, then eases the hinge toward
 * open or shut.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace FairyRace;

// The doors on Realm Forge houses. A door swings open when anyone living comes near and closes
// again shortly after they leave. [E] holds it open.
public class FefDoor : MonoBehaviour, Hoverable, Interactable
{
    public static ConfigEntry<bool> On;
    public static int Placed;
    public static readonly List<FefDoor> All = new();
    public bool HeldOpen;
    public float Angle;
    public float Width = 2f;
    private float m_next;
    private bool m_near;
    private float m_lastNear = -10f;

    private void OnEnable()
    {
        All.Add(this);
        FefDoorTicker.Ensure();
    }

    private void OnDisable()
    {
        All.Remove(this);
    }

    internal void Tick(float now, float dt)
    {
        if (now >= m_next)
        {
            m_next = now + 0.25f;
            // The test point lies Width/2 along the hinge's local X and 1 m up, in the middle of
            // the leaf, and it turns with the door.
            Vector3 hinge = transform.TransformPoint(new Vector3(Width / 2f, 1f, 0f));
            m_near = false;
            foreach (Vector3 p in FefDoor.FefDoorTicker.LivePositions())
            {
                Vector3 d = p - hinge;
                // Height counts half. A squared distance under 6.25 means within 2.5 m, so someone
                // 3 m straight above the point still counts, at 1.5 m after halving.
                d.y *= 0.5f;
                if (d.sqrMagnitude < 6.25f)
                {
                    m_near = true;
                    break;
                }
            }

            if (m_near)
            {
                m_lastNear = now;
            }
        }

        // Open is -95 degrees. The door stays open while held, while anyone is near, and for 1.5 s
        // after the last check that found someone.
        float target = HeldOpen || m_near || now - m_lastNear < 1.5f ? -95f : 0f;
        if (Mathf.Abs(target - Angle) < 0.01f)
        {
            return;
        }

        // At 240 degrees per second, a full 95 degree swing takes about 0.4 s. The early return
        // above stops rewriting the rotation once the door arrives.
        Angle = Mathf.MoveTowards(Angle, target, 240f * dt);
        transform.localRotation = Quaternion.Euler(0f, Angle, 0f);
    }

    public string GetHoverText()
    {
        return FefLoc.L(FefRealmNpc.Loc("Door\n[<color=yellow><b>$KEY_Use</b></color>] "
                                        + (HeldOpen ? "Let it close" : "Hold it open")));
    }

    public string GetHoverName()
    {
        return FefLoc.L("Door");
    }

    public float GetHoverOffset()
    {
        return 0.5f;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Holding the use key does nothing; each single press toggles HeldOpen.
        if (hold)
        {
            return false;
        }

        HeldOpen = !HeldOpen;
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    public static void Init(ConfigFile cfg)
    {
        On = cfg.Bind("3 Realm Forge", "RealDoors", true,
            FairyRacePlugin.AdminOnly(
                "Realm Forge houses get wooden doors that swing open as anyone comes near (E holds one open). Applies to places built or rebuilt after the change."));
    }

    // Puts a door in the house's doorway, sized to the doorway's width and the wall's height.
    public static void Place(Transform house, float half, float d, float wallH)
    {
        if (On != null && !On.Value)
        {
            return;
        }

        RealmTpl tpl = FefRealmBuild.Tpl("wood_door", "darkwood_gate");
        if (tpl == null)
        {
            return;
        }

        var root = new GameObject("fef_door");
        root.transform.SetParent(house, false);
        // The hinge sits at the doorway's -X edge, since the doorway spans -half to +half, at -d/2
        // on Z and 0.12 m up.
        root.transform.localPosition = new Vector3(-half, 0.12f, -d / 2f);
        root.transform.localRotation = Quaternion.identity;
        // Stretch the panel to the doorway's width and the wall's height, measuring the width
        // along whichever horizontal axis is the long one.
        Bounds b = tpl.B;
        bool xWide = b.size.x >= b.size.z;
        // Example: half = 1 with a template 2 m long on X gives width 1.92 and s = 0.96, and a 3 m
        // wall clamps the height to 2.6. The Max(0.1, ...) keeps a flat bound from dividing by
        // nearly zero.
        float width = 2f * half - 0.08f;
        float height = Mathf.Clamp(wallH - 0.4f, 1.9f, 2.6f);
        float s = width / Mathf.Max(0.1f, xWide ? b.size.x : b.size.z);
        float yScale = height / Mathf.Max(0.1f, b.size.y);
        // Turn the panel so its long axis runs along local X, the wall it's set in; the root's
        // origin is the hinge.
        Quaternion frame = root.transform.rotation * Quaternion.Euler(0f, xWide ? 0f : 90f, 0f);
        // The leaf is centred half a doorway out from the hinge. Only the long axis and the height
        // are scaled, so the depth keeps its size.
        GameObject obj = FefRealmBuild.PlaceBase(tpl, root.transform.TransformPoint(new Vector3(half, 0f, 0f)), frame, new Vector3(xWide ? s : 1f, yScale, xWide ? 1f : s), root.transform);
        obj.name = "door_leaf";
        // Add the FefDoor component on its parent to hinge from there.
        FefDoor door = root.AddComponent<FefDoor>();
        // Width is the full doorway, so Tick's Width/2 test point is the doorway's centre.
        door.Width = 2f * half;
        Placed++;
    }

    public class FefDoorTicker : MonoBehaviour
    {
        private static FefDoorTicker s_inst;
        private static readonly List<Vector3> s_live = new();
        private static int s_liveFrame = -1;
        private static float s_warnAt;

        public static void Ensure()
        {
            if (s_inst != null)
            {
                return;
            }

            var go = new GameObject("FEF_Doors");
            DontDestroyOnLoad(go);
            s_inst = go.AddComponent<FefDoorTicker>();
        }

        public static List<Vector3> LivePositions()
        {
            // The list is cached by frame number, so however many doors tick in a frame, the
            // characters are walked once.
            if (s_liveFrame == Time.frameCount)
            {
                return s_live;
            }

            s_liveFrame = Time.frameCount;
            s_live.Clear();
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c != null && !c.IsDead())
                {
                    s_live.Add(c.transform.position);
                }
            }

            return s_live;
        }

        private void Update()
        {
            float now = Time.time;
            float dt = Time.deltaTime;
            List<FefDoor> l = FefDoor.All;
            // Walking backward lets RemoveAt drop an entry without skipping the next one. The
            // bounds check covers the list shrinking during a Tick, and a null entry is a
            // destroyed door.
            for (int i = l.Count - 1; i >= 0; i--)
            {
                if (i >= l.Count)
                {
                    continue;
                }

                FefDoor x = l[i];
                if (x == null)
                {
                    l.RemoveAt(i);
                    continue;
                }

                try
                {
                    x.Tick(now, dt);
                }
                catch (System.Exception e)
                {
                    // A failing door is skipped for that frame, and at most one warning is logged
                    // every 30 s.
                    if (Time.time > s_warnAt)
                    {
                        s_warnAt = Time.time + 30f;
                        Jotunn.Logger.LogWarning("doors: " + e.Message);
                    }
                }
            }
        }
    }
}
