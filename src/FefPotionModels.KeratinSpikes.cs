/*
 * Builds procedural meshes for potion ingredients by appending shapes to a GearMesh. Two entry
 * points take a mesh and an id and return false for ids they do not handle. The first draws a
 * scaled basilisk eye or a domed, ridged chitin plate from fixed shapes. The second fills a
 * SpikeSpec for one of nine horns, tusks or fangs and passes it to KeratinSpike, which samples
 * SpikeAt, SpikeRadius and SpikeCol along the spike. HideR gives a polar outline radius that
 * HideOutline samples into a 2D path and HideWolfHead uses to place the head on the outline's edge
 * at angle zero.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    public static partial class FefPotionModels
    {
        /// <summary>
        /// Height of an ellipsoid's upper surface above (x,z); outside the ellipse the root
        /// argument is clamped to 0, so the result is 0 rather than NaN.
        /// </summary>
        static float DomeY(float rx,float ry,float rz,float x,float z)
        { return ry*Mathf.Sqrt(Mathf.Max(0f,1f-(x/rx)*(x/rx)-(z/rz)*(z/rz))); }

        static bool PotionPartsFix5(GearMesh m, string id)
        {
            if (id != "AnkhegChitin" && id != "BasiliskEye") return false;
            if (id == "BasiliskEye")
            {
                var c = new Vector3(0f,0.034f,0f); float r=0.032f;
                // Upper-front gaze direction.
                var f = new Vector3(-0.25f,0.28f,0.93f).normalized;
                // le and up are built from f by cross products, giving three perpendicular unit
                // axes for the eye's frame; the gaze must not be vertical, or the first cross
                // product is zero.
                var le = Vector3.Cross(f,Vector3.up).normalized;
                var up = Vector3.Cross(le,f).normalized;
                var slit = new GearMat(new Color(0.03f,0.03f,0.04f),0f,0.85f,0f);
                // Orange iris with a dark slit pupil; then a crust of alternating
                // dark and light scales rings the globe.
                EyeBall(m,c,r, f,Matte(0.9f,0.88f,0.78f,0.55f),
                    GearMat.Gem(new Color(0.92f,0.56f,0.08f),0.3f),
                    slit,0.40f,true,0.035f);
                var scaleD = Matte(0.46f,0.5f,0.38f,0.2f);
                var scaleL = Matte(0.32f,0.38f,0.26f,0.2f);
                float sn = r*1.12f;
                // Shell of light scales, set back from the eye centre by 5% of r along the gaze.
                m.Ellipsoid(c-f*(r*0.05f),le*sn,f*sn,up*sn,scaleL,18,-Mathf.PI/2f,0.28f,0,0,2*Mathf.PI);
                for (int i=0;i<14;i++)
                {
                    float az = i/14f*Mathf.PI*2f;
                    var rd = le*Mathf.Cos(az)+up*Mathf.Sin(az);
                    // Tilts each radial direction 0.28 rad towards the gaze, the same angle passed
                    // to the shell above, so the 14 scales lie in a ring around the globe; even
                    // indices take scaleD, odd ones scaleL.
                    var nrm = (f*Mathf.Sin(0.28f)+rd*Mathf.Cos(0.28f)).normalized;
                    var p = c-f*(r*0.05f)+nrm*sn;
                    m.Cabochon(p,nrm,0.0105f,0.0078f,0.0045f, i%2==0?scaleD:scaleL,6);
                }
                // A few big off-axis scales breaking the crown.
                foreach (int k in new[]{-1,1})
                {
                    // k is -1 or 1, so these two scales mirror each other left and right of the
                    // crown and lean upward and slightly forward.
                    var nrm = (le*(k*0.5f)+up*0.9f+f*0.25f).normalized;
                    var p = c-f*(r*0.05f)+nrm*sn;
                    m.Cabochon(p,nrm,0.014f,0.010f,0.006f,scaleD,6);
                }
                // A tuft of small scales behind the crown.
                for (int i=0;i<6;i++)
                {
                    // Azimuths run from 3.4 to 5.65 rad in 0.45 steps; the -f term pushes the tuft
                    // behind the globe, and these scales sit on the unshifted centre c.
                    float az = 3.4f+i*0.45f;
                    var nrm = (-f*0.5f+(le*Mathf.Cos(az)+up*Mathf.Sin(az))*0.85f).normalized;
                    m.Cabochon(c+nrm*sn,nrm,0.009f,0.007f,0.003f,scaleD,6);
                }
                return true;
            }
            var hideD = new GearMat(new Color(0.27f,0.25f,0.11f),0.3f,0.85f,0f);
            var hideLB = new GearMat(new Color(0.12f,0.1f,0.05f),0.3f,0.85f,0f);
            var heavy = Matte(0.52f,0.46f,0.22f,0.5f);
            // A domed chitin plate with a rim.
            float rX = 0.075f, rY = 0.03f, rZ = 0.055f;
            // Arguments 0 to PI/2 appear to limit the ellipsoid to its upper half, giving a dome
            // whose height DomeY reproduces for the ridges and bumps.
            m.Ellipsoid(Vector3.zero,Vector3.right*rX,Vector3.up*rY,Vector3.forward*rZ,hideD,20,0f,Mathf.PI/2f,8);
            // The rim torus is slightly smaller than the dome's footprint (0.073 by 0.053 against
            // 0.075 by 0.055) and raised 0.002.
            m.Torus(new Vector3(0f,0.002f,0f),Vector3.right*0.073f,Vector3.forward*0.053f,0.004f,heavy,24,5);
            // Three ridges running across the dome.
            for (int side=-1;side<=1;side++)
            {
                float x = side*RingY;
                // Half-length of the ridge: the dome's half-depth at this x, with RingR as a floor
                // under the root term, shortened to 93% so the ridge ends inside the rim.
                float zList = rZ*Mathf.Sqrt(Mathf.Max(RingR,1f-(x/rX)*(x/rX)))*0.93f;
                var path = Curve(t =>
                {
                    float z = Mathf.Lerp(-zList,zList,t);
                    // Each ridge point sits 0.0008 above the dome surface so the tube does not
                    // sink into it.
                    return new Vector3(x,DomeY(rX,rY,rZ,x,z)+0.0008f,z);
                },16);
                // The Lerp has equal ends, so the radius is 0.0032 times a sine: about 0.52 of
                // that at u=0, a peak near u=0.4, and about 0.06 of it at u=1, so each ridge
                // tapers towards its far end.
                m.Path(path,u=>Mathf.Lerp(0.0032f,0.0032f,u)*Mathf.Sin(Mathf.Lerp(0.15f,1f,u)*3.14159f*0.95f+0.1f),
                    hideLB,6);
            }
            for (int i=0;i<7;i++)
            {
                // Positions come from Hs with fixed seeds, so the seven bumps land in the same
                // places on every build.
                float x = (Hs(i+70)-0.5f)*0.11f, z = (Hs(i+90)-0.5f)*0.07f;
                // Skips bumps whose x lies within 0.006 of a multiple of RingY, keeping them off
                // the ridges.
                if (Mathf.Abs(x%RingY)<0.006f) continue;
                // Flattened full ellipsoids sunk 0.0003 into the dome so they read as low warts.
                m.Ellipsoid(new Vector3(x,DomeY(rX,rY,rZ,x,z)-0.0003f,z),Vector3.right*0.004f,
                    Vector3.up*0.0012f,Vector3.forward*0.0035f,hideLB,6,
                    -Mathf.PI/2f,Mathf.PI/2f,0,0,2*Mathf.PI);
            }
            return true;
        }
        // A keratin spike: a ringed, tapering, curling cone with a dark core
        // at its root and optional grooves along its length.
        struct SpikeSpec
        {
            /// <summary>
            /// L is the centreline length, R0 and TipR the root and tip radii, Aspect the
            /// height-to-width ratio; Glow is applied only to the tip band and grooves.
            /// </summary>
            public float L,R0,Aspect,Curl,SCurve,TaperPow,TipR,RingDepth,Flare,Smooth,Glow,GrooveTwist;
            public int Rings,Grooves;
            /// <summary>
            /// Colour stops as (t, colour) pairs; SpikeCol reads them in order, so they must be
            /// sorted by t and non-empty.
            /// </summary>
            public (float,Color)[] Stops;
            public Color GrooveCol;
        }
        /// <summary>
        /// Piecewise-linear gradient over the stops, clamped to the first and last colours; for
        /// MinotaurHorn, t=0.15 lies halfway between the stops at 0 and 0.3 and gives their
        /// average.
        /// </summary>
        static Color SpikeCol(SpikeSpec s,float t)
        {
            var st=s.Stops;
            if (t<=st[0].Item1) return st[0].Item2;
            for (int i=1;i<st.Length;i++) if (t<=st[i].Item1)
                return Color.Lerp(st[i-1].Item2,st[i].Item2,Mathf.InverseLerp(st[i-1].Item1,st[i].Item1,t));
            return st[st.Length-1].Item2;
        }
        /// <summary>
        /// Centreline in the XZ plane at y=0. For Curl above 0.05 it is a circular arc of radius
        /// L/Curl swept through Curl radians, so its length is still L; otherwise a straight line
        /// along x.
        /// </summary>
        static Vector3 SpikeAt(SpikeSpec s,float t)
        {
            float th=s.Curl*t;
            float cr=s.Curl>0.05f?s.L/s.Curl:10000f;
            float x=s.Curl>0.05f?cr*Mathf.Sin(th):s.L*t;
            float z=s.Curl>0.05f?cr*(1-Mathf.Cos(th)):0f;
            // SCurve adds a sideways wave of 1.6 half-periods, ending at about -0.95 times SCurve.
            z+=s.SCurve*Mathf.Sin(t*Mathf.PI*1.6f);
            // Shifting by 0.45 L and 0.10 L moves the spike roughly onto the origin;
            // MinotaurHorn's tip, (0.135, 0.087) before the shift, ends at about (0.058, 0.070).
            return new Vector3(x-s.L*0.45f,0,z-s.L*0.10f);
        }
        // Tapering radius with a root flare and Gaussian swellings at the growth rings.
        static float SpikeRadius(SpikeSpec s,float t)
        {
            // Pow shapes the taper; a TaperPow below 1 narrows the spike quickly near the root.
            float r=Mathf.Lerp(s.R0,s.TipR,Mathf.Pow(t,s.TaperPow));
            // The root flare adds Flare at t=0 and falls to about 11% of that by t=0.2.
            r*=1+s.Flare*Mathf.Exp(-t*11);
            if (s.Rings>0&&s.RingDepth>0)
            {
                float gap=0;
                for (int i=0;i<s.Rings;i++)
                {
                    float bt=(i+0.5f)/s.Rings;
                    // Ring centres spread from about 0.07 towards 0.85, bunched slightly near the
                    // root by the 1.25 power, with a small fixed jitter; for 8 rings the first
                    // sits near 0.094.
                    float pos=0.07f+0.78f*Mathf.Pow(bt,1.25f)+0.012f*Mathf.Sin(i*12.9898f*3.1f);
                    float w=0.011f+0.006f*bt;
                    float q=(t-pos)/w; gap+=Mathf.Exp(-q*q);
                }
                // The Gaussian sum is capped at 1.2 so overlapping rings do not stack, and the
                // swelling fades to 45% at the tip.
                r*=1f+s.RingDepth*Mathf.Min(1.2f,gap)*(1-0.55f*t);
            }
            return r;
        }
        // Lofts the spike in colour bands (only the tip band glows), adds a dark
        // core tube at the root and the optional grooves.
        static void KeratinSpike(GearMesh m,SpikeSpec s)
        {
            // N+1 = 57 centreline samples, each ring drawn with SEG sides.
            const int N=56, SEG=14;
            var c=new Vector3[N+1]; var rings=new GearMesh.Ring[N+1];
            for (int i=0;i<=N;i++)
            {
                var t=i/(float)N; c[i]=SpikeAt(s,t);
            }
            for (int i=0;i<=N;i++)
            {
                float t=i/(float)N;
                // Central-difference tangent, clamped to one-sided differences at both ends.
                var tg=(c[Mathf.Min(N,i+1)]-c[Mathf.Max(0,i-1)]).normalized;
                var side=Vector3.Cross(Vector3.up,tg).normalized;
                float rMed=SpikeRadius(s,t), rLat=Mathf.Max(0.0006f,rMed*s.Aspect);
                // Raising the centre by rLat rests the spike's underside on y=0; rLat has a floor
                // of 0.0006 so the tip ring never flattens to nothing.
                var p=c[i]; p.y=rLat;
                rings[i]=new GearMesh.Ring(p,side*rMed,Vector3.up*rLat);
            }
            const int BANDS=9;
            for (int band=0;band<BANDS;band++)
            {
                // Integer division splits the 56 spans into bands starting at 0, 6, 12, 18, 24,
                // 31, 37, 43 and 49; each band includes its end ring, so neighbouring bands share
                // a ring and leave no gap.
                int a=band*N/BANDS,b=(band+1)*N/BANDS;
                var sub=new List<GearMesh.Ring>();
                for (int i=a;i<=b;i++) sub.Add(rings[i]);
                // One flat colour per band, sampled at the band's middle, so the gradient appears
                // as nine steps.
                var sub_col=SpikeCol(s,(a+b)*0.5f/N);
                // Only the first band caps the root and only the last band caps the tip and gets
                // the glow.
                bool isoEnd=band==BANDS-1, bodyRootCap=band==0;
                var gm=new GearMat(sub_col,0f,s.Smooth,isoEnd?s.Glow:0,null);
                m.Loft(sub,gm,SEG,bodyRootCap,isoEnd);
            }
            var tang0=(c[1]-c[0]).normalized;
            float coreR=Mathf.Min(rings[0].X.magnitude,rings[0].Y.magnitude)*0.7f;
            var core=new GearMat(Color.Lerp(SpikeCol(s,0),Color.black,0.72f),0f,0.2f,0f);
            // A thin dark disc just behind the root ring, 70% of its smaller half-axis, set back
            // along the first tangent so it does not fight with the root cap.
            m.Tube(rings[0].C-tang0*0.001f,rings[0].C-tang0*0.0004f,coreR,coreR,core,14,true);
            for (int g=0;g<s.Grooves;g++)
            {
                var gpath=new List<Vector3>();
                // Grooves skip the first 10 and last 6 rings, leaving the flared root and the fine
                // tip bare.
                for (int i=10;i<=N-6;i++)
                {
                    float t=i/(float)N;
                    // A single groove sits at PI/2 on the ring; several are spread evenly, and
                    // GrooveTwist turns them along the length into spirals.
                    float az=(s.Grooves==1?Mathf.PI/2f:g*Mathf.PI*2f/s.Grooves)+s.GrooveTwist*t;
                    gpath.Add(rings[i].At(az));
                }
                bool ins=s.Glow>0;
                // Groove width tapers from 0.0016 to 0.0005 and scales with R0 against a 0.020
                // reference; glowing spikes give their grooves the same glow and a smoother
                // finish.
                m.Path(gpath,u=>Mathf.Lerp(0.0016f,0.0005f,u)*(s.R0/0.020f),new GearMat(s.GrooveCol,0f,ins?0.6f:0.25f,ins?s.Glow:0),5);
            }
        }
        // Builds a spike spec; grooves default to black.
        static SpikeSpec Spike(float L,float R0,float asp,float curl,float scurve,float taper,float tipR,
            float ringDepth,int rings,float flare,float smooth,params (float,Color)[] stops)
        {
            // Fields not set here (Grooves, GrooveTwist, Glow) start at zero, so a case that sets
            // nothing gets no grooves and no glow.
            return new SpikeSpec{L=L,R0=R0,Aspect=asp,Curl=curl,SCurve=scurve,TaperPow=taper,TipR=tipR,
                RingDepth=ringDepth,Rings=rings,Flare=flare,Smooth=smooth,Stops=stops,
                GrooveCol=Color.black};
        }
        static Color Cc(float r,float g,float b) { return new Color(r,g,b); }

        static bool PotionPartsFix6(GearMesh m,string id)
        {
            SpikeSpec s;
            switch(id)
            {
                // A stout curled horn, cream at the root and darkening to a
                // near-black tip.
                case "MinotaurHorn": s=Spike(0.17f,0.024f,0.95f,1.15f,0f,0.85f,0.0018f, 0.05f,8, 0.2f,0.5f,(0,Cc(0.66f,0.6f,0.46f)),(0.3f,Cc(0.84f,0.79f,0.64f)),
                    (0.55f,Cc(0.45f,0.38f,0.28f)),(0.8f,Cc(0.10f,0.085f,0.075f)),(1,Cc(0.07f,0.06f,0.055f))); s.Grooves=0; break;
                case "ImpHorn": s=Spike(0.12f,0.017f,0.9f,1.75f,0,0.8f,0.0014f, 0.03f,5, 0.14f,0.6f,(0,Cc(0.42f,0.12f,0.1f)),
                    (0.5f,Cc(0.58f,0.15f,0.1f)),(1,Cc(0.12f,0.04f,0.04f))); break;
                // A strongly curved tusk with a single groove.
                case "GiantBoarTusk": s=Spike(0.17f,0.025f,0.78f,1.35f,0.012f,0.9f,0.0024f, 0.02f,3, 0.22f,0.4f,
                    (0,Cc(0.50f,0.36f,0.20f)),(0.28f,Cc(0.86f,0.80f,0.64f)),(0.75f,Cc(0.93f,0.89f,0.76f)),(1,Cc(0.8f,0.72f,0.55f))); s.Grooves=1; s.GrooveCol=Cc(0.5f,0.42f,0.3f); break;
                // A long, heavily curled tusk with many close growth rings.
                case "MammothTusk": s=Spike(0.27f,0.032f,0.95f,1.7f,0.012f,0.8f,0.0045f, 0.022f,15, 0.14f,0.35f,
                    (0,Cc(0.38f,0.28f,0.17f)),(0.3f,Cc(0.72f,0.62f,0.44f)),(0.7f,Cc(0.86f,0.78f,0.58f)),(1,Cc(0.92f,0.86f,0.68f))); break;
                // A slightly tan root easing into a cool flat bone.
                case "SabertoothFang": s=Spike(0.2f,0.025f,0.6f,0.42f,0,0.85f,0.0012f, 0,0,0.3f,0.55f,
                    (0,Cc(0.58f,0.48f,0.30f)),(0.25f,Cc(0.88f,0.82f,0.66f)),(0.7f,Cc(0.94f,0.91f,0.82f)),(1,Cc(0.97f,0.96f,0.92f))); s.Grooves=1; s.GrooveCol=Cc(0.7f,0.64f,0.5f); break;
                // A short ringed fang with a dark groove.
                case "GnollFang": s=Spike(0.12f,0.017f,0.88f,0.75f,0.006f,0.9f,0.0012f, 0.03f,3, 0.26f,0.35f,
                    (0,Cc(0.46f,0.34f,0.20f)),(0.3f,Cc(0.76f,0.66f,0.44f)),(0.75f,Cc(0.88f,0.82f,0.62f)),(1,Cc(0.84f,0.74f,0.50f)));
                    s.Grooves=1; s.GrooveCol=Cc(0.38f,0.28f,0.17f); break;
                // Two glowing pale-blue spiral grooves.
                case "BehirFang": s=Spike(0.15f,0.016f,0.85f,0.35f,0f,0.8f,0.001f, 0,0,0.3f,0.6f,(0,Cc(0.64f,0.7f,0.8f)),
                    (0.5f,Cc(0.56f,0.68f,0.88f)),(1,Cc(0.86f,0.94f,1f))); s.Grooves=2; s.GrooveTwist=3.4f; s.GrooveCol=Cc(0.7f,0.9f,1f); s.Glow=0.9f; break;
                // A dark purple root paling towards the tip, deeply ringed.
                case "PurpleWormTooth": s=Spike(0.13f,0.021f,0.9f,0.8f,0f,0.8f,0.0022f, 0.15f,9, 0.3f,0.45f,(0,Cc(0.26f,0.12f,0.3f)),
                    (0.22f,Cc(0.38f,0.22f,0.44f)),(0.42f,Cc(0.66f,0.58f,0.54f)),(0.7f,Cc(0.8f,0.74f,0.6f)),(1,Cc(0.86f,0.8f,0.66f))); break;
                // A needle-sharp fang with a blood-red tip.
                case "VampireFang": s=Spike(0.11f,0.013f,0.8f,0.5f,0f,0.9f,0.0008f, 0,0,0.3f,0.65f,(0,Cc(0.82f,0.78f,0.7f)),(0.4f,Cc(0.96f,0.94f,0.9f)),
                    (0.82f,Cc(0.96f,0.93f,0.89f)),(0.92f,Cc(0.6f,0.07f,0.07f)),(1,Cc(0.45f,0.04f,0.05f))); s.Grooves=1; s.GrooveCol=Cc(0.78f,0.74f,0.66f); break;
                default: return false;
            }
            // Every case assigns s before reaching here; other ids return false above.
            KeratinSpike(m,s); return true;
        }

        static float HideR(HideSpec h,float th)
        {
            // Polar radius of an ellipse with semi-axis A at th=0 and B at th=PI/2; th=0 gives
            // AB/B = A.
            float b=h.A*h.B/Mathf.Sqrt((h.B*Mathf.Cos(th))*(h.B*Mathf.Cos(th))+
                (h.A*Mathf.Sin(th))*(h.A*Mathf.Sin(th))); // ellipse radius
            float n=1f; // one Gaussian lobe per feature:
            foreach (var (dir,amp,sig) in h.Lobes)
            {
                // Atan2 wraps the angular distance into -PI..PI, so a lobe near 0 also bulges
                // angles just below 2PI.
                float d=Mathf.Atan2(Mathf.Sin(th-dir),Mathf.Cos(th-dir))/sig;
                n+=amp*Mathf.Exp(-d*d);
            }
            // Roughness is a multiplicative ripple of 7 and 13 cycles per turn, at most Rough
            // times 1 either way.
            n*=1+h.Rough*(0.6f*Mathf.Sin(th*7+1.3f)+0.4f*Mathf.Sin(th*13+0.4f));
            return b*n;
        }
        /// <summary>
        /// Samples n evenly spaced angles and returns 2D points with y negated, so the path runs
        /// clockwise in those coordinates.
        /// </summary>
        static List<Vector2> HideOutline(HideSpec h,float shrink,int n)
        {
            var path=new List<Vector2>();
            for (int i=0;i<n;i++)
            {
                float th=i*Mathf.PI*2/n; float r=HideR(h,th);
                // Inside the fold band the boundary is instead a secant chord
                // between the band edges, then every point shrinks by the
                // same factor.
                if (h.Fold && Mathf.Abs(th-2*Mathf.PI-FoldC)<FoldW ||
                    h.Fold && Mathf.Abs(th-FoldC)<FoldW)
                {
                    // rChord*cos(FoldW)/cos(a) is the polar form of the straight line through both
                    // band edges at the mean of their radii; Min lets the fold only cut inward.
                    float rLo=HideR(h,FoldC-FoldW), rHi=HideR(h,FoldC+FoldW);
                    float rChord=(rLo+rHi)/2, a=Mathf.Atan2(Mathf.Sin(th-FoldC),Mathf.Cos(th-FoldC));
                    r=Mathf.Min(r,rChord*Mathf.Cos(FoldW)/Mathf.Cos(a));
                }
                r*=shrink; path.Add(new Vector2(r*Mathf.Cos(th),-r*Mathf.Sin(th)));
            }
            return path;
        }
        // A wolf head: a lofted snout with a nose, two eyes and two pointed ears.
        static void HideWolfHead(GearMesh m,HideSpec h,float top,GearMat fur,GearMat fur2)
        {
            // Places the head near the outline's edge at angle zero, 0.028 in from 98% of that
            // radius, on a base just under top.
            float cx=HideR(h,0)*0.98f-0.028f, zb=top-0.001f;
            // Each row is x offset along the snout, half-width across, half-height; rows taper
            // from the skull at -0.012 to the muzzle tip at 0.05.
            float[,] ring={ {-0.012f,0.020f,0.011f},{0,0.027f,0.015f},{0.012f,0.026f,0.015f},
                {0.022f,0.019f,0.012f},{0.032f,0.0135f,0.0095f},{0.042f,0.0105f,0.0075f},{0.05f,0.0085f,0.0055f} };
            var rs=new List<GearMesh.Ring>();
            // Centres are raised by each half-height so every ring's underside rests on the base.
            for (int i=0;i<ring.GetLength(0);i++)
                rs.Add(new GearMesh.Ring(new Vector3(cx+ring[i,0],zb+ring[i,2],0),
                    new Vector3(0,0,ring[i,1]),new Vector3(0,ring[i,2],0)));
            m.Loft(rs,fur,16,true,true);
            // The nose sits just past the last ring at 0.05.
            m.Ball(new Vector3(cx+0.0505f,zb+0.0062f,0),0.0055f,fur2,8);
            GearMat eye=new GearMat(new Color(0.85f,0.6f,0.15f),0,0.4f,0.12f), dark=fur2;
            foreach (float s in new[]{-1f,1f})
            {
                m.Ball(new Vector3(cx+0.020f,zb+0.0215f,s*0.0185f),0.0034f,eye,8);
                // The pupil is offset slightly forward, up and outward from the eyeball so it
                // shows on the surface.
                m.Ball(new Vector3(cx+0.0225f,zb+0.0228f,s*0.0198f),0.0017f,dark,6);
                // ear: an outer fur cone with a darker inner cone
                Vector3 rr=new Vector3(cx+0.003f,zb+0.022f,s*0.019f), ae=new Vector3(cx-0.01f,zb+0.064f,s*0.031f);
                m.Tube(rr,ae,0.0105f,0.0006f,fur,8);
                // The inner cone is thinner and shifted forward and inward of the outer cone so it
                // shows on the ear's front.
                m.Tube(rr+new Vector3(0.004f,0.001f,s*-0.001f),ae+new Vector3(0.0035f,-0.004f,s*-0.0025f),0.0062f,0.0004f,fur2,6);
            }
        }
    }
}
