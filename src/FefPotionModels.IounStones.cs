/*
 * Builds the geometry for the ioun-stone ids listed in PC2C5Ioun into a GearMesh, and returns
 * false for any other id. Size comes from RingY scaled by k, and IounPC2C11 gets the first chance
 * to build the id before the local shapes run. The static s_pc2c5Marked flag and s_pc2c5Rhomb set
 * limit the GearMesh.MarkIntentional calls to one per id across all calls. Each case adds balls,
 * tubes or an ellipsoid, or hands off to IounRhomb or IounMarbled.
 */
using System;
using UnityEngine;

namespace FairyRace
{
    public static partial class FefPotionModels
    {
        public static bool PC2CIoun(GearMesh m, string id, float k)
        {
            // An unlisted id leaves m untouched.
            if (Array.IndexOf(PC2C5Ioun, id) < 0) return false;
            float R = RingY * k;
            // When IounPC2C11 handles the id, nothing below runs, including the marking.
            if (IounPC2C11(m, id, R)) return true;
            if (id == "IounInsight" && !s_pc2c5Marked) { s_pc2c5Marked = true; GearMesh.MarkIntentional(id, "Ellipsoid#2", "Ellipsoid#3"); }
            if (id == "IounFortitude" || id == "IounStrength")
            {
                // Registration happens only when Add reports the id as new.
                if (s_pc2c5Rhomb.Add(id)) GearMesh.MarkIntentional(id, "Ellipsoid#1", "Ellipsoid#2");
            }
            switch (id)
            {
                case "IounAgility":
                    m.Ball(Vector3.zero, R, new GearMat(new Color(0.62f, 0.04f, 0.06f), 0.15f, 0.9f, 0.30f), 18);
                    // The highlight's centre sits at 0.93R along a fixed unit direction, so with
                    // radius 0.16R it breaks through the main ball's surface.
                    m.Ball(new Vector3(-0.35f, 0.45f, 0.55f).normalized * R * 0.93f, R * 0.16f, GearMat.Shine(new Color(1f, 0.75f, 0.7f), 1.1f), 6);
                    break;
                case "IounFortitude": IounRhomb(m, R, 1.15f, new Color(0.95f, 0.50f, 0.66f), new Vector3(18, 25, 20)); break;
                case "IounInsight":
                    m.Ball(Vector3.zero, R, new GearMat(new Color(0.16f, 0.36f, 0.92f, 0.5f), 0.1f, 0.96f, 0.08f), 20);
                    m.Ball(Vector3.zero, R * 0.7f, new GearMat(new Color(0.30f, 0.55f, 1f, 0.55f), 0, 0.9f, 0.45f), 16);
                    m.Ball(Vector3.zero, R * 0.36f, GearMat.Shine(new Color(0.75f, 0.9f, 1f), 1.8f), 12);
                    m.Ball(new Vector3(-0.35f, 0.45f, 0.55f).normalized * R * 0.93f, R * 0.14f, GearMat.Shine(new Color(0.85f, 0.95f, 1f), 1.1f), 6);
                    break;
                case "IounIntellect": IounMarbled(m, R, new Color(0.85f, 0.10f, 0.08f), new Color(0.12f, 0.25f, 0.85f)); break;
                case "IounLeadership": IounMarbled(m, R * 1.06f, new Color(0.95f, 0.50f, 0.62f), new Color(0.25f, 0.68f, 0.30f)); break;
                case "IounStrength": IounRhomb(m, R * 0.85f, 1.45f, new Color(0.62f, 0.80f, 0.98f), new Vector3(-14, 40, 24)); break;
                case "IounProtection":
                    {
                        var g = new GearMat(new Color(0.78f, 0.52f, 0.56f), 0.1f, 0.8f, 0.25f);
                        // Push and Pop bracket the three tubes so the 22° roll about z applies to
                        // them alone.
                        m.Push(Matrix4x4.Rotate(Quaternion.Euler(0f, 0f, 22f)));
                        m.Tube(new Vector3(0, -R * 0.6f, 0), new Vector3(0, R * 0.6f, 0), R * 0.6f, R * 0.6f, g);
                        // Each end tube narrows from 0.6R to R*RingR, extending the 1.2R body to
                        // 2.3R in total.
                        m.Tube(new Vector3(0, R * 0.6f, 0), new Vector3(0, R * 1.15f, 0), R * 0.6f, R * RingR, g);
                        m.Tube(new Vector3(0, -R * 0.6f, 0), new Vector3(0, -R * 1.15f, 0), R * 0.6f, R * RingR, g);
                        m.Pop();
                        break;
                    }
                default:
                    {
                        var g = new GearMat(new Color(0.94f, 0.93f, 0.9f), 0.25f, 0.75f, 0.2f);
                        m.Push(Matrix4x4.Rotate(Quaternion.Euler(0f, 0f, 70f)));
                        // The ellipsoid's half-axis is 1.3R along y and 0.7R along x and z, before
                        // the 70° roll.
                        m.Ellipsoid(Vector3.zero, V(0, R * 1.30f, 0), V(R * 0.7f, 0, 0), V(0, 0, R * 0.7f), g);
                        m.Pop();
                        break;
                    }
            }
            return true;
        }
    }
}
