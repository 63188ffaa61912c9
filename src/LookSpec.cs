/*
 * Plain data holders for a look: LookSpec carries a race name, an optional face, a list of
 * LookPart props, optional skin and hair colors and HeadMorph entries, while each LookPart keeps
 * one prop's bone, offsets, geometry, coloring, motion, cloth and material settings with defaults.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    // One authored head/face prop, attached to a bone.
    public class LookPart
    {
        public string Kind;
        public string Bone = "Head";
        public Vector3 Pos, Rot;
        // geometry
        public string Shape = "";
        public int Count = 1;
        public float Len = 0.2f, Rad = 0.03f, Wid = 0.08f, Thick = 0.02f, Flat = 1f;
        public bool Mirror;
        public float Curl, Twist, Spread;
        public bool SkinA, SkinB, HairA, HairB;
        public string Tex = "plain";
        public Color ColorA = Color.white, ColorB = Color.white, Glow = Color.black;
        public float Light;
        // vertex motion
        public float Sway;
        public string Only = "";
        public float Hz = 2f;
        public bool Aim;
        // cloth
        public bool HasOpen;
        public Vector3 Open;
        public float Flap, IdleFlap, Wave;
        // live material / scale
        public string Mat = "";
        public string Tint = "";
        public float Alpha = 1f;
        public bool FoldFeathers = true;
        // multi-bone geometry
        public string Bone2 = "", Bone3 = "";
        public string Body1 = "", Body2 = "", Body3 = "";
        public bool Fit = true;
    }

    public class LookSpec
    {
        public string Race;
        public string Face = "";            // empty for none
        /// <summary>
        /// Readonly fixes only the reference, so parts are added or removed in place and the list
        /// itself is never replaced.
        /// </summary>
        public readonly List<LookPart> Parts = new List<LookPart>();
        /// <summary>
        /// Null means no skin color is set; a nullable keeps that apart from any real color,
        /// including white or black.
        /// </summary>
        public Color? Skin;
        public Color? Hair;
        public readonly List<HeadMorph> Morphs = new List<HeadMorph>();
    }
}
