using System.Collections.Generic;
using BepInEx;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// One piece of dressing attached to the character: its bone, its shape, its colours
    /// and how it moves.
    /// </summary>
    public class LookPart
    {
        /// <summary>"Head", "LeftArm", "RightArm", "LeftLeg", "Hips", "Spine2", ...</summary>
        public string Bone = "Head";
        /// <summary>
        /// Parse always stores this lowercased, and a part with no tint= also takes it as its Tint.
        /// </summary>
        public string Kind;

        // Attachment, in the bone's local space: position (m), rotation (euler deg).
        public Vector3 Pos;          // "0.085,0.105,0.120" (meters)
        public Vector3 Rot;          // "0,0,-90" (degrees)
        /// <summary>
        /// Set by a bare "mirror" token, or by mirror= with any value other than "0".
        /// </summary>
        public bool Mirror;          // put a second copy on the far side, flipped

        // Primitive: length / radius, or width / thickness for a flat piece (cloak, fin, ear)
        public float Len = 0.20f;
        public float Rad = 0.030f;
        public float Wid = 0.08f;
        public float Thick = 0.020f;
        public float Curl;           // the tip angles backward by this many degrees
        public float Twist;          // the piece twists around its own axis toward the tip
        public float Flat = 1f;      // how thin it tapers at the end (0.3=sharp tip, 1=blunt)
        public float R1;             // end radius
        public string End = "";      // "round" for a rounded cap
        /// <summary>
        /// Read as a float and cast, so "count=2.9" gives 2.
        /// </summary>
        public int Count = 1;        // copies of the piece (a fan of tails, a row of horns)
        public float Spread;         // ...fanned out, in degrees
        public string Shape = "";    // row shape

        // Colour and texture.
        public Color ColorA = Color.white;   // at its root
        public Color ColorB = Color.white;   // at its tip
        /// <summary>
        /// Set when base=, tip= or color= names skin or hair, and that end's colour is then stored
        /// as white.
        /// </summary>
        public bool SkinA, SkinB;            // that end takes the race's skin colour
        public bool HairA, HairB;            // ...or its hair colour
        public string Tex = "plain";         // fur | ripple | clouds | plain
        public Color Glow = Color.black;     // glows in the dark
        public float Light;                  // and gives off a little light
        public float Sway;                   // wags/flaps by itself: a tail wagging, wings beating
        public string Only = "";             // a race tag, or "male"/"female", to show it on just some
        public string Held = "";             // shown only while the wearer is holding something;
                                             // "swim" = while swimming
        public bool Aim;                     // ...and followed along the thing being held
        public bool HasOpen;                 // a second pose at the other end of its travel
        public Vector3 Open;
        public float Flap;                   // ...how far it goes
        public float Hz = 2f;                // ...and how fast
        public float IdleFlap;               // a slow default cycle while holding still
        public string Mat = "";              // a shader, when the texture isn't enough
        public string Hide = "";             // gear kinds that sit where this goes (hair, beard, hat...)
        public string Tint = "";             // recolour what's already there
        /// <summary>
        /// A mul= value with fewer than three comma-separated numbers leaves this white.
        /// </summary>
        public Color MulColor = Color.white;
        public float Alpha = 1f;
        public bool FoldFeathers = true;
        /// <summary>
        /// outline= overrides only the leading components it lists: "outline=0.5,3" gives (0.5, 3,
        /// 1.1, 0.25).
        /// </summary>
        public Vector4 Outline = new Vector4(0.68f, 2f, 1.1f, 0.25f);
        public float Wave;                   // ...a wave running along it
        public string Bone2 = "", Bone3 = "";   // ...across joints
        public string Body1 = "", Body2 = "", Body3 = "";
        public bool Fit = true;
        public bool OwnColour;
        public float Lift;
        public int Bumps;
        public bool Pelvis;
        public bool Mid;
        public bool Level;
        public string Model = "";            // bone shape, or a named mesh
        public string ModelF = "";           // ...a different shape at the far end
        public Vector3 PosF, RotF;           // ...carried to the far end
        /// <summary>
        /// These, like HasOpen, tell a missing posf/rotf/open apart from one given as 0,0,0.
        /// </summary>
        public bool HasPosF, HasRotF;
        public float LenF;
    }

    /// <summary>One race's full look — how she's skinned and dressed — read from the config.</summary>
    public class LookSpec
    {
        /// <summary>
        /// Every public field here and in LookPart feeds RaceLooks.Fingerprint by name, so adding,
        /// renaming or re-defaulting one changes every race's fingerprint.
        /// </summary>
        public string Race;
        public Color? Skin;                          // body (untagged `skin` lines)
        public Color? Hair;
        /// <summary>
        /// Indexed by RaceLooks.SeasonNow, 0..3; SkinNow and HairNow fall back to Skin and Hair for
        /// a null slot.
        /// </summary>
        public readonly Color?[] SeasonSkin = new Color?[4]; // body per season (`season Spring skin 184,157,131`);
        public readonly Color?[] SeasonHair = new Color?[4]; // null = the untagged colour
        public string Face = "";
        public string Shape = "";
        public readonly List<HeadMorph> Morphs = new List<HeadMorph>();
        public readonly Dictionary<string, Vector3>[] Bones =
            { new Dictionary<string, Vector3>(), new Dictionary<string, Vector3>() };
        public readonly float[] BoneDrop = new float[2];
        public readonly List<LookPart> Parts = new List<LookPart>();
    }
}
