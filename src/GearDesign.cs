using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    /// <summary>One piece of a gear design: a mesh placed in a bone's frame,
    /// with an optional orbiting motion.</summary>
    public class GearPiece
    {
        /// <summary>
        /// Bone names the skeleton bone whose frame the piece is placed in.
        /// </summary>
        public string Bone;
        public string Tune;
        public Matrix4x4 Frame;
        public GearMesh Mesh;
        /// <summary>
        /// Orbit is in degrees per second; zero, the default from Add, means the piece stays still.
        /// </summary>
        public float Orbit;
        public Vector3 OrbitCentre;
        public Vector3 OrbitAxis;
        public int WingSide;
    }

    public class GearDesign
    {
        public string Id;
        public readonly List<GearPiece> Pieces = new List<GearPiece>();
        public CapeSpec Cape;
        /// <summary>
        /// Null or empty meshes are dropped silently, so Pieces may hold fewer entries than calls
        /// made.
        /// </summary>
        public void Add(string bone, string tune, Matrix4x4 frame, GearMesh mesh)
        { if (mesh != null && !mesh.Empty) Pieces.Add(new GearPiece { Bone = bone, Tune = tune, Frame = frame, Mesh = mesh }); }
        public void AddOrbit(string bone, string tune, Matrix4x4 frame, GearMesh mesh, Vector3 centre, Vector3 axis, float degPerSec)
        { if (mesh != null && !mesh.Empty) Pieces.Add(new GearPiece { Bone = bone, Tune = tune, Frame = frame, Mesh = mesh, Orbit = degPerSec, OrbitCentre = centre, OrbitAxis = axis }); }
    }

    /// <summary>Shape parameters, feature switches and materials of a boot.</summary>
    public class BootStyle
    {
        public GearMat Main, Sole, Trim;
        public float Pointy, Curl, Heel, Flare;
        /// <summary>
        /// Shaft defaults to 0.5, while the other shape values start at zero.
        /// </summary>
        public float Shaft = 0.5f;
        public bool FurCuff, FoldCuff, Wings, Spring, Laces, Bolt, Spikes, RuneRing,
            SpiderLegs, Straps, Buckle;
        /// <summary>
        /// Nullable because these materials are optional; callers must check HasValue before using
        /// them.
        /// </summary>
        public GearMat? Accent, Lace;   // optional secondary materials
    }
}
